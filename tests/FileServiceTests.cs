using System;
using System.Collections.Generic;
using System.IO;
using StandInServer;
using TORREBEX.Communication;
using Xunit;

namespace Tests
{
    public class FileReq { public string file_name { get; set; } }

    public class FileResp
    {
        public string file_name { get; set; }
        public int file_size { get; set; }
        public string file_md5 { get; set; }
    }

    public class FileServiceTests : IDisposable
    {
        private readonly string dir = TestFiles.NewDir();
        private readonly T2Server server;
        private readonly T2DataHandler handler = new T2DataHandler();
        private readonly List<PieceDoneInfo> pieces = new List<PieceDoneInfo>();

        public FileServiceTests()
        {
            // The constructor throws when a server already listens at the address, so this class
            // keeps a port of its own, different from the other test classes.
            server = new T2Server("127.0.0.1:19707") { FileFolder = Directory.CreateDirectory(Path.Combine(dir, "server")).FullName };
            string config = Path.Combine(dir, "t2.ini");
            File.WriteAllText(config, "[servers]\naddr_list=127.0.0.1:19707\n");
            handler.Init(config, false);
            handler.Connect();
            // With 8192-byte pieces, a 20000-byte file goes up as 8192 + 8192 + 3616 bytes, which
            // gives cumulative DoneLength values of 8192, 16384 and 20000.
            handler.FileService.UpLoadPieceSize = 8192;
        }

        public void Dispose()
        {
            handler.Disconnect();
            server.Dispose();
        }

        /// <summary>
        /// Stores a copy of each reported piece's fields, not the info object itself. Returning 0
        /// lets the transfer continue; the cancel test returns 1 through this method and the
        /// download stops.
        /// </summary>
        private int Record(PieceDoneInfo info)
        {
            pieces.Add(new PieceDoneInfo { FileName = info.FileName, FileSize = info.FileSize, DoneLength = info.DoneLength, AllPieceDone = info.AllPieceDone });
            return 0;
        }

        private string NewFile(string folder, string name, int length)
        {
            byte[] data = new byte[length];
            // Seeding with the length makes the content repeat for a given size, while the data is
            // still random-looking.
            new Random(length).NextBytes(data);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void UpLoadFile_SendsPiecesAndServerHoldsWholeFile()
        {
            string local = NewFile(dir, "up.bin", 20000);

            handler.FileService.UpLoadFile(600100, new FileReq { file_name = "stored.bin" }, local, Record);

            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(server.FileFolder, "stored.bin")));
            // The three cumulative lengths follow from the piece size set in the constructor, and
            // only the last piece reports AllPieceDone.
            Assert.Equal(new long[] { 8192, 16384, 20000 }, pieces.ConvertAll(p => p.DoneLength));
            Assert.True(pieces[2].AllPieceDone);
        }

        [Fact]
        public void UpLoadFile_OfFileHeldOpenForReading()
        {
            string local = NewFile(dir, "held.bin", 9000);

            // The local file stays open for reading while the upload runs, so the service has to
            // be able to read a file another stream already holds.
            using (File.OpenRead(local))
                handler.FileService.UpLoadFile(600100, new FileReq { file_name = "held.bin" }, local, Record);

            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(server.FileFolder, "held.bin")));
        }

        [Fact]
        public void UpLoadFile_OfFileGrowingDuringUploadSendsTheRecordedSize()
        {
            string local = NewFile(dir, "grow.bin", 20000);
            byte[] before = File.ReadAllBytes(local);

            handler.FileService.UpLoadFile(600100, new FileReq { file_name = "grow.bin" }, local, info =>
            {
                // After the first piece only, the callback appends 5000 zero bytes. The server
                // copy must still equal the original 20000 bytes, and the lengths must stop at
                // 20000, so the upload uses the size taken at its start.
                if (pieces.Count == 0) using (FileStream fs = new FileStream(local, FileMode.Append)) fs.Write(new byte[5000], 0, 5000);
                return Record(info);
            });

            Assert.Equal(before, File.ReadAllBytes(Path.Combine(server.FileFolder, "grow.bin")));
            Assert.Equal(new long[] { 8192, 16384, 20000 }, pieces.ConvertAll(p => p.DoneLength));
            Assert.True(pieces[2].AllPieceDone);
        }

        [Fact]
        public void TypedUpLoadFile_ReturnsServersReplyToLastPiece()
        {
            string local = NewFile(dir, "typed.bin", 9000);
            IT2ESBMessage msg = handler.GetT2Esbmsg(600100);

            // The typed overload takes a prepared message for function 600100. It returns the
            // server's answer to the last piece, parsed into FileResp, with the stored name, size
            // and MD5. A null callback is accepted.
            FileResp resp = handler.FileService.UpLoadFile<FileReq, FileResp>(msg, new FileReq { file_name = "typed.bin" }, local, null);

            Assert.Equal("typed.bin", resp.file_name);
            Assert.Equal(9000, resp.file_size);
            Assert.Equal(HashHelper.ComputeMD5(local), resp.file_md5);
        }

        [Fact]
        public void DownLoadFile_FetchesPiecesAndChecksMd5()
        {
            string remote = NewFile(server.FileFolder, "down.bin", 20000);
            string target = Path.Combine(dir, "got", "down.bin");

            // The expected MD5 of the server's file is passed in. The test expects three progress
            // callbacks for 20000 bytes, and the last one reports completion.
            handler.FileService.DownLoadFile(600101, new FileReq { file_name = "down.bin" }, target, Record, HashHelper.ComputeMD5(remote));

            Assert.Equal(File.ReadAllBytes(remote), File.ReadAllBytes(target));
            Assert.Equal(3, pieces.Count);
            Assert.True(pieces[2].AllPieceDone);
        }

        [Fact]
        public void UpLoadFile_OfMissingLocalFileFails()
        {
            // The local path does not exist, so the upload fails with FileNotExistsError.
            var ex = Assert.Throws<FileServiceException>(() => handler.FileService.UpLoadFile(600100, new FileReq { file_name = "x" }, Path.Combine(dir, "none.bin"), null));
            Assert.Equal((int)FileServiceErrorNo.FileNotExistsError, ex.ErrorNo);
        }

        [Fact]
        public void DownLoadFile_OfFileServerLacksFailsAndLeavesNoFile()
        {
            string target = Path.Combine(dir, "none.bin");
            // The server has no such file, so the download fails at a piece (DownloadPieceFail),
            // and no target file may remain.
            var ex = Assert.Throws<FileServiceException>(() => handler.FileService.DownLoadFile(600101, new FileReq { file_name = "none.bin" }, target, null, null));
            Assert.Equal((int)FileServiceErrorNo.DownloadPieceFail, ex.ErrorNo);
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void DownLoadFile_WithWrongMd5FailsAndLeavesNoFile()
        {
            NewFile(server.FileFolder, "md5.bin", 100);
            string target = Path.Combine(dir, "md5.bin");
            // The given digest does not match the 100-byte file. The download ends with
            // FileMD5UnmatchedError, and the file already fetched must be removed.
            var ex = Assert.Throws<FileServiceException>(() => handler.FileService.DownLoadFile(600101, new FileReq { file_name = "md5.bin" }, target, null, "00000000000000000000000000000000"));
            Assert.Equal((int)FileServiceErrorNo.FileMD5UnmatchedError, ex.ErrorNo);
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void DownLoadFile_CancelledByCallbackLeavesNoFile()
        {
            NewFile(server.FileFolder, "cancel.bin", 20000);
            string target = Path.Combine(dir, "cancel.bin");
            // Record returns 0, and adding 1 makes the callback return 1. The first piece's
            // callback stops the download with DownloadCanceled, so only one piece is recorded and
            // no partial file is left.
            var ex = Assert.Throws<FileServiceException>(() => handler.FileService.DownLoadFile(600101, new FileReq { file_name = "cancel.bin" }, target, info => Record(info) + 1, null));
            Assert.Equal((int)FileServiceErrorNo.DownloadCanceled, ex.ErrorNo);
            Assert.Single(pieces);
            Assert.False(File.Exists(target));
        }
    }
}
