// Stand-in server: the file service (upload and download in pieces) on the folder FileFolder; while it is
// null, file requests are left to the echo. A request is a file request by its body, not its function
// number: a $_file_pack row with block_content is an upload piece, one with file_offset alone a download
// request. The file on the server's side is named by the caller's own request dataset ($_req_pack), field
// "file_name" (FileNameField; its last path part, under FileFolder).
// Upload: each piece is written at file_offset (a piece sent again is written again), block_size bytes of
// block_content; at the last piece (file_offset + block_size == file_size) the file is cut to file_size and
// its MD5 checked against file_md5: a mismatch deletes it and is an error reply. Each answer's body is one
// row: file_name, file_size (bytes on the server), file_md5 (the checked sum at the last piece, else "").
// Download: answers a $_file_pack row with block_content, block_size and file_size, at most
// DownloadPieceSize bytes from file_offset; an unknown file is an error reply.
using System;
using System.IO;
using hundsun.t2sdk;
using TORREBEX.Communication;

namespace StandInServer
{
    public sealed partial class T2Server
    {
        public const string FileNameField = "file_name";
        public const int DownloadPieceSize = 8192;

        /// <summary>The folder the file service works on; null: no file service.</summary>
        public string FileFolder { get; set; }

        [RequestHandler]
        private bool FileRequest(T2Request r)
        {
            string folder = FileFolder;
            byte[] body = r.Body;
            if (folder == null || body == null) return false;
            CT2UnPacker u;
            try { u = new CT2UnPacker(body); }
            catch (hundsun.t2sdk.T2PackerException) { return false; }
            if (u.SetCurrentDataset(ConstNames.DATASET_SHCH_FILESVR) == 0 || u.IsEOF() != 0) return false;
            int content = u.FindColIndex(ConstNames.REQFIELD_BLOCK_CONTENT), offsetCol = u.FindColIndex(ConstNames.REQFIELD_FILE_OFFSET);
            if (offsetCol < 0 || (content < 0 && u.GetColCount() != 1)) return false;
            long offset = u.GetInt64ByIndex(offsetCol);
            long size = content < 0 ? 0 : u.GetInt64ByIndex(u.FindColIndex(ConstNames.REQFIELD_FILE_SIZE));
            string md5 = content < 0 ? "" : u.GetStrByIndex(u.FindColIndex(ConstNames.REQFIELD_FILE_MD5));
            int len = content < 0 ? 0 : u.GetIntByIndex(u.FindColIndex(ConstNames.REQFIELD_BLOCK_SIZE));
            byte[] data = content < 0 ? null : u.GetRawByIndexEx(content);
            string name = "";
            if (u.SetCurrentDataset(ConstNames.DATASET_SHCH_REQ_PACK) != 0 && u.FindColIndex(FileNameField) >= 0)
                name = Path.GetFileName(u.GetStrByIndex(u.FindColIndex(FileNameField)));
            string path = Path.Combine(folder, name);
            try
            {
                if (name.Length == 0) r.Answer(null, -1, 1, "no " + FileNameField + " in the request");
                else if (content >= 0) Upload(r, path, name, offset, size, md5, data, len);
                else Download(r, path, offset);
            }
            catch (IOException ex) { r.Answer(null, -1, 5, ex.Message); }
            return true;
        }

        private static void Upload(T2Request r, string path, string name, long offset, long size, string md5, byte[] data, int len)
        {
            if (offset < 0 || len < 0 || len > (data == null ? 0 : data.Length) || offset + len > size)
            {
                r.Answer(null, -1, 2, "bad piece at " + offset);
                return;
            }
            bool last = offset + len == size;
            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                fs.Write(data ?? new byte[0], 0, len);
                if (last) fs.SetLength(size);
            }
            string sum = last ? HashHelper.ComputeMD5(path) : "";
            if (last && !string.Equals(sum, md5, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                r.Answer(null, -1, 3, "MD5 mismatch: " + name);
                return;
            }
            CT2Packer p = new CT2Packer(2);
            p.BeginPack();
            p.AddField(FileNameField, (sbyte)'S', 255, 0);
            p.AddField(ConstNames.RESPFIELD_FILE_SIZE, (sbyte)'L', 20, 0);
            p.AddField(ConstNames.REQFIELD_FILE_MD5, (sbyte)'S', 32, 0);
            p.AddStr(name);
            p.AddInt64(new FileInfo(path).Length);
            p.AddStr(sum);
            p.EndPack();
            r.Answer(p.GetPackBufEx());
        }

        private static void Download(T2Request r, string path, long offset)
        {
            if (!File.Exists(path))
            {
                r.Answer(null, -1, 4, "no such file: " + Path.GetFileName(path));
                return;
            }
            byte[] block;
            long size;
            using (FileStream fs = File.OpenRead(path))
            {
                size = fs.Length;
                if (offset < 0 || offset > size)
                {
                    r.Answer(null, -1, 2, "bad offset " + offset);
                    return;
                }
                block = new byte[Math.Min(DownloadPieceSize, size - offset)];
                fs.Seek(offset, SeekOrigin.Begin);
                for (int n = 0, got; n < block.Length; n += got)
                    if ((got = fs.Read(block, n, block.Length - n)) == 0) throw new IOException("file shrank: " + path);
            }
            CT2Packer p = new CT2Packer(2);
            p.BeginPackEx(ConstNames.DATASET_SHCH_FILESVR);
            p.AddField(ConstNames.RESPFIELD_BLOCK_CONTENT, (sbyte)'R', block.Length, 0);
            p.AddField(ConstNames.RESPFIELD_BLOCK_SIZE, (sbyte)'I', 10, 0);
            p.AddField(ConstNames.RESPFIELD_FILE_SIZE, (sbyte)'L', 20, 0);
            p.AddRawEx(block);
            p.AddInt(block.Length);
            p.AddInt64(size);
            p.EndPack();
            r.Answer(p.GetPackBufEx());
        }
    }
}
