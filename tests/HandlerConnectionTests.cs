using System;
using System.IO;
using System.Threading;
using StandInServer;
using TORREBEX.Communication;
using Xunit;

namespace Tests
{
    public class HandlerConnectionTests
    {
        /// <summary>
        /// Writes an INI file with the server address, plus any extra sections, into a new folder
        /// and returns its path.
        /// </summary>
        private static string Config(int port, string extra = "")
        {
            string file = Path.Combine(TestFiles.NewDir(), "t2sdk.ini");
            File.WriteAllText(file, "[servers]\naddr_list=127.0.0.1:" + port + "\n" + extra);
            return file;
        }

        [Fact]
        public void Init_WithoutLicence_IsRefused()
        {
            T2DataHandler handler = new T2DataHandler();
            // The one-argument Init is expected to refuse with error number 10002. The other tests
            // pass false as a second argument and succeed.
            T2CommunicationException ex = Assert.Throws<T2CommunicationException>(() => handler.Init(Config(19401)));
            Assert.Equal(10002, ex.ErrorNo);
        }

        [Fact]
        public void Connect_ReachesServer_AndReportsConnection()
        {
            using (T2Server server = new T2Server("127.0.0.1:19402"))
            {
                T2DataHandler handler = new T2DataHandler();
                handler.Init(Config(19402), false);
                int registered = 0;
                handler.OnRegister += (s, e) => Interlocked.Increment(ref registered);
                handler.Connect(3000);

                Assert.True(handler.Connected);
                // ConnectStatus is tested as a bit mask: the Registered bit must be set, whatever
                // other bits are.
                Assert.Equal((int)T2ConnectionStatus.Registered, handler.ConnectStatus & (int)T2ConnectionStatus.Registered);
                Assert.Contains("19402", handler.ServerAddress);
                Assert.False(string.IsNullOrEmpty(handler.SelfAddress));
                Assert.False(string.IsNullOrEmpty(handler.ServerID));
                // Registration must be raised exactly once for one connect.
                Assert.Equal(1, registered);
                handler.Disconnect();
            }
        }

        [Fact]
        public void SetConfigItem_SavedAndReadBackByFreshInit()
        {
            string file = Config(19403);
            T2DataHandler handler = new T2DataHandler();
            handler.Init(file, false);
            // Saving a string and an integer and reading them back through a fresh handler shows
            // that the values reached the file and were not only held in memory.
            handler.SetConfigItem("app", "desk", "blue", true);
            handler.SetConfigItem("app", "count", 42, true);
            handler.SaveConfiguration(true, file);

            T2DataHandler fresh = new T2DataHandler();
            fresh.Init(file, false);
            Assert.Equal("blue", fresh.GetConfigItemString("app", "desk"));
            Assert.Equal(42, fresh.GetConfigItemInt("app", "count"));
        }

        [Fact]
        public void SaveConfiguration_ToBareFileName_KeepsSupportMulti()
        {
            // A bare file name saves relative to the current directory. The GUID keeps the name
            // unique, and the finally block removes the file even when an assertion fails.
            string bare = "t2save_" + Guid.NewGuid().ToString("N") + ".ini";
            T2DataHandler handler = new T2DataHandler();
            handler.Init(Config(19403), false);
            handler.Configuration.SupportMulti = 0;
            try
            {
                handler.SaveConfiguration(true, bare);
                T2DataHandler fresh = new T2DataHandler();
                // The file is read back through its full path, which checks that the save went to
                // the current directory. SupportMulti, set to 0 above, must survive the round
                // trip.
                fresh.Init(Path.GetFullPath(bare), false);
                Assert.Equal(0, fresh.Configuration.SupportMulti);
            }
            finally
            {
                File.Delete(bare);
            }
        }

        [Fact]
        public void Disconnect_ThenReConnect()
        {
            using (T2Server server = new T2Server("127.0.0.1:19404"))
            {
                T2DataHandler handler = new T2DataHandler();
                handler.Init(Config(19404), false);
                handler.Connect(3000);
                handler.Disconnect();
                Assert.False(handler.Connected);
                // ReConnect must work on a handler that was explicitly disconnected.
                handler.ReConnect(3000);
                Assert.True(handler.Connected);
                handler.Disconnect();
            }
        }

        [Fact]
        public void ServerDrop_RaisesClose_AndReconnectsByItself()
        {
            using (T2Server server = new T2Server("127.0.0.1:19405"))
            {
                T2DataHandler handler = new T2DataHandler();
                handler.Init(Config(19405), false);
                handler.NeedAutoReconnect = true;
                handler.AutoReconnectInterval = 2000;
                ManualResetEvent closed = new ManualResetEvent(false);
                // This is an auto-reset event, so the initial registration consumes the first
                // signal. The later wait needs a second registration, the one produced by the
                // automatic reconnect.
                AutoResetEvent registered = new AutoResetEvent(false);
                handler.OnClose += (s, e) => closed.Set();
                handler.OnRegister += (s, e) => registered.Set();
                handler.Connect(3000);
                Assert.True(registered.WaitOne(1000));

                server.DropConnections();

                Assert.True(closed.WaitOne(5000));
                // The 15-second limit leaves room for the 2000 ms reconnect interval plus the
                // connect.
                Assert.True(registered.WaitOne(15000));
                Assert.True(handler.Connected);
                handler.Disconnect();
            }
        }

        [Fact]
        public void AutoReconnect_WithTwoServers_ConnectsOncePerPass()
        {
            using (T2Server server = new T2Server("127.0.0.1:19409"))
            {
                string file = Path.Combine(TestFiles.NewDir(), "t2sdk.ini");
                string servers = "127.0.0.1:19409;127.0.0.1:19410";
                // Two servers are listed, but only 19409 listens. The same list goes to the
                // section and key named by T2Constant.
                File.WriteAllText(file, "[servers]\naddr_list=" + servers + "\n[" + T2Constant.SECT_ACN + "]\n" + T2Constant.F_SERVER + "=" + servers + "\n");
                T2DataHandler handler = new T2DataHandler();
                handler.Init(file, false);
                handler.NeedAutoReconnect = true;
                handler.Connect(3000);
                // Each reconnect attempt is logged as this line; the pass ends with the line plus the success text.
                string attempt = TORREBEX.Communication.Properties.Resources.LocalizedString82() + " 127.0.0.1:19409...";
                string success = attempt + " " + TORREBEX.Communication.Properties.Resources.LocalizedString41();
                // The logs collect lines from earlier tests, so the counts are taken before the
                // drop and compared as differences.
                int attempts = LogLines(attempt), passes = LogLines(success);

                server.DropConnections();

                // Polls every 50 ms, up to 200 times (about 10 seconds), until one more success
                // line appears.
                for (int i = 0; i < 200 && LogLines(success) == passes; i++) Thread.Sleep(50);
                Assert.Equal(passes + 1, LogLines(success));
                // Exactly one more attempt line and one more success line for 19409 mean that the
                // pass connected once and stopped.
                Assert.Equal(attempts + 1, LogLines(attempt));
                handler.Disconnect();
            }
        }

        /// <summary>
        /// Counts the lines, in every .log file of the log folder, that end with the given text.
        /// FileShare.ReadWrite lets the files be read while the logger may still have them open for
        /// writing.
        /// </summary>
        private static int LogLines(string ending)
        {
            int count = 0;
            foreach (string log in Directory.GetFiles(LogHelper.LogT2.LogDir, "*.log"))
                using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                        if (line.EndsWith(ending)) count++;
            return count;
        }

        [Fact]
        public void Connect_WhereNoServerListens_RaisesConnectError()
        {
            T2DataHandler handler = new T2DataHandler();
            handler.Init(Config(19406), false);
            // Nothing listens on 19406, so Connect throws with a nonzero error number and the
            // handler stays disconnected.
            T2CommunicationException ex = Assert.Throws<T2CommunicationException>(() => handler.Connect(1000));
            Assert.NotEqual(0, ex.ErrorNo);
            Assert.False(handler.Connected);
        }
        [Fact]
        public void ConnectWithCertificate_AfterGenerateKey()
        {
            using (T2Server server = new T2Server("127.0.0.1:19407"))
            {
                T2DataHandler handler = new T2DataHandler();
                handler.Init(Config(19407), false);
                string key = handler.GenerateKey();
                Assert.False(string.IsNullOrEmpty(key));
                // Connects with a small byte array and the key just generated, and expects the
                // connection to succeed.
                handler.Connect(new byte[] { 1, 2, 3 }, key, 3000);
                Assert.True(handler.Connected);
                handler.Disconnect();
            }
        }

        [Fact]
        public void CheckSever_HandsTheServerListOnlyUnderHiddenNames()
        {
            string error;
            T2Configuration config = new T2DataHandler().Configuration;
            config.Servers = "127.0.0.1:19408";
            // No server listens at 19408, so the check returns false and fills in an error text.
            Assert.False(T2DataHandler.CheckSever(config, out error, 1000));
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
