using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using StandInServer;
using TORREBEX.Communication;
using Xunit;

namespace Tests
{
    public class FileUpdateTests
    {
        private sealed class Fixture : System.IDisposable
        {
            /// <summary>
            /// The catalogue holds a.txt and sub/b.txt. The scan folder holds only an older
            /// sub/b.txt, so a.txt is missing locally and b.txt is out of date.
            /// </summary>
            public readonly string Catalogue, Scan, Update, Ini;
            public readonly T2Server Server;
            public readonly T2DataHandler Handler = new T2DataHandler();

            public Fixture(int port, bool connect = true)
            {
                string dir = TestFiles.NewDir();
                Catalogue = Path.Combine(dir, "catalogue");
                Scan = Path.Combine(dir, "scan");
                Update = Path.Combine(dir, "update");
                Directory.CreateDirectory(Path.Combine(Catalogue, "sub"));
                Directory.CreateDirectory(Path.Combine(Scan, "sub"));
                File.WriteAllText(Path.Combine(Catalogue, "a.txt"), "new a");
                File.WriteAllText(Path.Combine(Catalogue, "sub", "b.txt"), "new b, longer");
                File.WriteAllText(Path.Combine(Scan, "sub", "b.txt"), "old b");
                Ini = Path.Combine(dir, "t2.ini");
                // The [secu] section names the update service and the scan, update and filter
                // folders. The test that calls InitFileUpdater with only a timeout depends on
                // these settings.
                File.WriteAllText(Ini, "[servers]\naddr_list=127.0.0.1:" + port + "\n[secu]\nfile_update=secu.file_update\nscan_dir=" + Scan
                    + "\nupdate_dir=" + Update + "\nfilter_dir=\n[file_update]\nSubSystemNo=0\n");
                Server = new T2Server("127.0.0.1:" + port) { UpdateCatalogue = Catalogue };
                Handler.Init(Ini, false);
                // The connect flag exists so that one test can open an updater on a handler that
                // never connected.
                if (connect) Handler.Connect();
            }

            /// <summary>
            /// Opens an updater with the service name and folders given explicitly, and a 5000
            /// timeout.
            /// </summary>
            public T2FileUpdater Open() { return Handler.InitFileUpdater("secu.file_update", Scan, Update, "", 5000); }

            public void Dispose()
            {
                Handler.Dispose();
                Server.Dispose();
            }
        }

        /// <summary>
        /// Subscribes to the list event and blocks for up to 5 seconds until a list arrives. The
        /// assertion fails if no list arrives in that time.
        /// </summary>
        private static List<T2UpdateFileInfo> AwaitList(T2FileUpdater updater)
        {
            List<T2UpdateFileInfo> received = null;
            ManualResetEvent done = new ManualResetEvent(false);
            updater.OnReceiveFileList += (s, list) => { received = list; done.Set(); };
            Assert.True(done.WaitOne(5000));
            return received;
        }

        [Fact]
        public void ListArrivesByItself_WithMissingAndOutOfDateFiles()
        {
            using (Fixture f = new Fixture(19801))
            {
                T2FileUpdater updater = f.Handler.InitFileUpdater(5000);
                List<T2UpdateFileInfo> list = AwaitList(updater);

                // Both files appear: a.txt because the scan folder lacks it, b.txt because its
                // local content differs. Both have status Update.
                Assert.Equal(new[] { "a.txt", "b.txt" }, list.Select(i => i.FileName).OrderBy(n => n));
                Assert.All(list, i => Assert.Equal(T2UpdateFileInfo.FileStatus.Update, i.Status));
                Assert.Equal(2, updater.LastUpdateFilelist.Count);
                // The updater created through the handler also becomes the handler's FileUpdater.
                Assert.Equal(f.Handler.FileUpdater, updater);
            }
        }

        [Fact]
        public void List_CarriesFilesToDelete_AndFilesMissingOnTheServer()
        {
            using (Fixture f = new Fixture(19806))
            {
                // gone.txt exists locally and the server marks it as withdrawn, so it belongs on
                // the delete list. local.txt exists only locally, so it belongs on the invalid
                // list.
                File.WriteAllText(Path.Combine(f.Scan, "gone.txt"), "withdrawn");
                File.WriteAllText(Path.Combine(f.Scan, "local.txt"), "only here");
                f.Server.UpdateWithdrawn.Add("gone.txt");
                T2FileUpdater updater = f.Open();
                List<T2UpdateFileInfo> invalid = null;
                ManualResetEvent invalidDone = new ManualResetEvent(false);
                // This handler is attached before waiting for the main list, so the invalid list
                // is not missed.
                updater.OnReceiveInvalidFileList += (s, list) => { invalid = list; invalidDone.Set(); };
                AwaitList(updater);

                Assert.True(invalidDone.WaitOne(5000));
                Assert.Equal(new[] { "local.txt" }, invalid.Select(i => i.FileName));
                Assert.Equal(new[] { "gone.txt" }, updater.LastDeleteFilelist.Select(i => i.FileName));
            }
        }

        [Fact]
        public void UpdateFile_FetchesIntoUpdateFolder_ThenNothingToUpdate()
        {
            using (Fixture f = new Fixture(19802))
            {
                T2FileUpdater updater = f.Open();
                AwaitList(updater);
                List<T2UpdateFileInfo> list = updater.GetUpdateFileList();
                Assert.Equal(2, list.Count);
                // The total size 18B is "new a" (5 bytes) plus "new b, longer" (13 bytes).
                Assert.Equal("18B", updater.GetTotalSize(list));

                ManualResetEvent finished = new ManualResetEvent(false);
                // Overall progress reaching 100 marks the end of the whole update.
                updater.OnProgressChange += (one, all, info) => { if (all == 100) finished.Set(); };
                updater.UpdateFile(list);
                Assert.True(finished.WaitOne(5000));
                Assert.Equal("new a", File.ReadAllText(Path.Combine(f.Update, "a.txt")));
                Assert.Equal("new b, longer", File.ReadAllText(Path.Combine(f.Update, "sub", "b.txt")));

                // The application applies the update; the next run finds nothing to update.
                File.Copy(Path.Combine(f.Update, "a.txt"), Path.Combine(f.Scan, "a.txt"));
                // The overwrite flag is needed here because the scan folder already holds an older
                // sub/b.txt. The a.txt copy above has nothing to overwrite.
                File.Copy(Path.Combine(f.Update, "sub", "b.txt"), Path.Combine(f.Scan, "sub", "b.txt"), true);
                // ClearFiles must leave the update folder empty. After that, a fresh updater lists
                // nothing, and the handler's current updater reports no files.
                updater.ClearFiles();
                Assert.Empty(Directory.GetFileSystemEntries(f.Update));
                Assert.Empty(AwaitList(f.Open()));
                Assert.Empty(f.Handler.FileUpdater.GetUpdateFileList());
            }
        }

        [Fact]
        public void CancelUpdateFile_RaisesCanceled()
        {
            using (Fixture f = new Fixture(19803))
            {
                T2FileUpdater updater = f.Open();
                ManualResetEvent canceled = new ManualResetEvent(false);
                updater.OnCanceld += () => canceled.Set();
                // Cancelling is expected to raise OnCanceld even though no update was started.
                updater.CancelUpdateFile();
                Assert.True(canceled.WaitOne(5000));
            }
        }

        [Fact]
        public void UpdateFile_ReportsErrorWhenFileFailsItsMd5Check()
        {
            using (Fixture f = new Fixture(19804))
            {
                T2FileUpdater updater = f.Open();
                AwaitList(updater);
                List<T2UpdateFileInfo> list = updater.GetUpdateFileList();
                // The server file changes after the list was taken, so the fetched a.txt no longer
                // matches what the list announced. The update must report a nonzero error and
                // leave no a.txt in the update folder.
                File.WriteAllText(Path.Combine(f.Catalogue, "a.txt"), "changed since the list");

                int errorNo = 0;
                ManualResetEvent failed = new ManualResetEvent(false);
                updater.OnUpdateError += (s, no, info) => { errorNo = no; failed.Set(); };
                updater.UpdateFile(list);
                Assert.True(failed.WaitOne(5000));
                Assert.NotEqual(0, errorNo);
                Assert.False(File.Exists(Path.Combine(f.Update, "a.txt")));
            }
        }

        [Fact]
        public void InitFileUpdater_BeforeConnect_Throws()
        {
            using (Fixture f = new Fixture(19805, connect: false))
            {
                // The handler was initialised but never connected, so opening an updater fails
                // with T2UnConnected.
                T2FileUpdateException e = Assert.Throws<T2FileUpdateException>(() => f.Open());
                Assert.Equal((int)T2FileUpdateErrorNo.T2UnConnected, e.ErrorNo);
            }
        }
    }
}
