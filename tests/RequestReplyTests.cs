/*
 * Drives a T2DataHandler against an in-process T2Server on loopback and checks that requests come
 * back as replies through several send styles: synchronous, raw, asynchronous with callbacks and
 * events, typed objects, and DataTable/DataSet helpers. Each test writes its own ini file and
 * connects a handler to a server on a port no other test uses. It disposes the handler inside the
 * server's using block, so the client closes before the server. As the assertions expect, the
 * server's reply carries the request's fields, so tests compare what was packed with what comes
 * back. HoldReplies and DropConnections stall or cut replies to reach the timeout and
 * closed-connection paths, and further tests cover timeout bookkeeping, cloning and pooling,
 * recording, sessions and the speed probe.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using StandInServer;
using TORREBEX.Communication;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Typed request for the generic SyncSend and AsyncSend overloads; because the server echoes
    /// its fields, it also serves as the reply type.
    /// </summary>
    public class ReqQuote
    {
        public string Code { get; set; }
        public int Qty { get; set; }
    }

    /// <summary>
    /// Request whose Size goes out as a string; it is paired with RespSize, which reads the same
    /// property name back as a long.
    /// </summary>
    public class ReqSize
    {
        public string Size { get; set; }
        public byte Side { get; set; }
    }

    /// <summary>
    /// Reply type whose Size is 64-bit, so a value above int's maximum of 2147483647 can be read.
    /// </summary>
    public class RespSize
    {
        public long Size { get; set; }
        public byte Side { get; set; }
    }

    public class RequestReplyTests
    {
        private static string Config(int port, string extra)
        {
            string file = Path.Combine(TestFiles.NewDir(), "t2sdk.ini");
            File.WriteAllText(file, "[servers]\naddr_list=127.0.0.1:" + port + "\n" + extra);
            return file;
        }

        /// <summary>
        /// Builds a handler from that config and connects with a 3000 timeout before returning it;
        /// each caller disposes it.
        /// </summary>
        private static T2DataHandler Open(int port, string extra = "")
        {
            T2DataHandler handler = new T2DataHandler();
            handler.Init(Config(port, extra), false);
            handler.Connect(3000);
            return handler;
        }

        /// <summary>
        /// Packs exactly one field with one value, and EndPack closes the pack before callers send
        /// it or read PackerBuffer.
        /// </summary>
        private static IT2Packer Pack(T2DataHandler h, string name, object value)
        {
            IT2Packer p = h.GetT2Packer();
            p.BeginPack();
            p.AddField(name, value);
            p.EndPack();
            return p;
        }

        [Fact]
        public void SyncSend_ReplyCarriesRequestFields()
        {
            using (new T2Server("127.0.0.1:19500"))
            {
                T2DataHandler h = Open(19500);
                // Covers three send styles in one test: a packer with a 3000 timeout, a prebuilt
                // message by ref, and a raw buffer on the connection. Here the reply is returned
                // and must echo the function number and the packed code field.
                IT2ESBMessage reply = h.SyncSend(331100, Pack(h, "code", "600000"), 3000, 1, 2);
                Assert.Equal(0, reply.ReturnCode);
                Assert.Equal(331100, reply.FunctionID);
                IT2UnPacker u = h.GetT2UnPacker(reply.MsgBody);
                Assert.Equal("600000", u.GetStr("code"));
                h.ReleaseT2UnPacker(u);

                IT2ESBMessage msg = h.GetT2Esbmsg(331101);
                msg.MsgBody = Pack(h, "qty", 7).PackerBuffer;
                // The asserts after this call read the function number and qty from msg, so the
                // by-ref SyncSend is expected to leave the reply in msg.
                h.SyncSend(ref msg, 3000, new SendSettings());
                Assert.Equal(331101, msg.FunctionID);
                Assert.Equal(7, h.GetT2UnPacker(msg.MsgBody).GetInt("qty"));

                byte[] raw = h.GetT2Esbmsg(331102).MsgBuffer;
                int packet;
                // fixed pins raw so the pointer stays valid while Send reads raw.Length bytes; the
                // returned packet number is the key that Receive then waits on.
                unsafe { fixed (byte* b = raw) packet = h.Connection.Send(b, raw.Length, 0); }
                Assert.Equal(331102, h.Receive(packet, 3000).FunctionID);
                h.Dispose();
            }
        }

        [Theory]
        [InlineData(19501, "")]
        [InlineData(19502, "needpush=0\n")]
        public void AsyncSend_ReplyReachesCallbackAndEvent(int port, string app)
        {
            using (new T2Server("127.0.0.1:" + port))
            {
                // An empty app leaves the ini without an application section; otherwise needpush=0
                // goes into that section, and the next assertion expects this to turn
                // AsyncRecvMultiThread off.
                T2DataHandler h = Open(port, app.Length == 0 ? "" : "[" + T2Constant.SECT_APPLICATION + "]\n" + app);
                Assert.Equal(app.Length == 0, h.AsyncRecvMultiThread);
                ManualResetEvent got = new ManualResetEvent(false);
                string code = null, thread = null;
                int events = 0;
                // Interlocked keeps the count exact if OnReceived fires on a worker thread; the
                // test expects one event alongside the callback for the single reply.
                h.OnReceived += (s, m) => Interlocked.Increment(ref events);
                h.AsyncSend(331200, (s, m) =>
                {
                    code = h.GetT2UnPacker(m.MsgBody).GetStr("code");
                    thread = Thread.CurrentThread.Name;
                    got.Set();
                }, Pack(h, "code", "000001"));
                Assert.True(got.WaitOne(3000));
                Assert.Equal("000001", code);
                Assert.Equal(1, events);
                // With multi-threaded receive, the callback is expected to run off the
                // connection's own callback thread; with needpush=0 it runs on that thread.
                Assert.Equal(h.AsyncRecvMultiThread, thread != "CT2Connection callbacks");
                h.Dispose();
            }
        }

        [Fact]
        public void AsyncSend_WithTimeout_NoReplyInTime_GetsMinus5()
        {
            using (T2Server server = new T2Server("127.0.0.1:19503"))
            {
                T2DataHandler h = Open(19503);
                // Holding replies after connecting means neither request is answered, so only the
                // local timeouts can complete them.
                server.HoldReplies = true;
                ManualResetEvent got = new ManualResetEvent(false);
                int rc = 0, longRc = 0;
                // This request's 300000 timeout is far beyond the test's wait, so its callback
                // must not run and longRc stays 0, showing that each request keeps its own
                // deadline.
                h.AsyncSend(331300, (s, m) => longRc = m.ReturnCode, 300000);
                int packet = h.AsyncSend(331300, (s, m) => { rc = m.ReturnCode; got.Set(); }, 300);
                Assert.True(packet > 0);
                // The request with the 300 timeout is expected to complete with -5 within the 8000
                // ms wait.
                Assert.True(got.WaitOne(8000));
                Assert.Equal(-5, rc);
                Assert.Equal(0, longRc);
                server.HoldReplies = false;
                h.Dispose();
            }
        }

        [Fact]
        public void TimeoutMonitor_LongTimeout_ExpiresThatLongAfter()
        {
            MonitorUnit unit = new MonitorUnit { PacketID = 1, Timeout = 300000 };
            // Ticks are 100 ns, so dividing by 1000000 counts tenths of a second. The assertion
            // expects a 300000 timeout to place TimeStamp 3000 of these units ahead, with 2 units
            // of slack for the clock moving on.
            long now = DateTime.Now.Ticks / 1000000;
            new TimeoutMonitor().Add(unit);
            Assert.InRange(unit.TimeStamp - now, 3000, 3002);
        }

        [Fact]
        public void ConnectionClosed_PendingAsyncRequestsGetMinus17()
        {
            using (T2Server server = new T2Server("127.0.0.1:19512"))
            {
                T2DataHandler h = Open(19512);
                // Auto-reconnect is off, so dropping the connection ends it for good. The pending
                // request, allowed 30000 to wait, is expected to finish early with -17 instead.
                h.NeedAutoReconnect = false;
                server.HoldReplies = true;
                ManualResetEvent got = new ManualResetEvent(false);
                int rc = 0;
                h.AsyncSend(h.GetT2Esbmsg(331310), (s, m) => { rc = m.ReturnCode; got.Set(); }, 30000);
                server.DropConnections();
                Assert.True(got.WaitOne(5000));
                Assert.Equal(-17, rc);
                h.Dispose();
            }
        }

        [Fact]
        public void TypedSend_RoundTrip_SyncAndAsync()
        {
            using (new T2Server("127.0.0.1:19504"))
            {
                T2DataHandler h = Open(19504);
                // The typed overload maps ReqQuote's properties to fields and back, so Code and
                // Qty survive the echo.
                ReqQuote back = h.SyncSend<ReqQuote, ReqQuote>(331400, new ReqQuote { Code = "600036", Qty = 300 });
                Assert.Equal("600036", back.Code);
                Assert.Equal(300, back.Qty);

                ManualResetEvent got = new ManualResetEvent(false);
                object obj = null;
                h.AsyncSend<ReqQuote, ReqQuote>(331401, new ReqQuote { Code = "000002", Qty = 5 }, (s, o) => { obj = o; got.Set(); });
                Assert.True(got.WaitOne(3000));
                Assert.Equal("000002", ((ReqQuote)obj).Code);
                h.Dispose();
            }
        }

        [Fact]
        public void TypedReply_LongAndByte_ReadWithoutPretreatment()
        {
            using (new T2Server("127.0.0.1:19513"))
            {
                T2DataHandler h = Open(19513);
                // Size goes out as the string 9000000000, above int's maximum of 2147483647, and
                // must come back into a long without pre-conversion; Side 66 round-trips as a
                // byte.
                RespSize back = h.SyncSend<ReqSize, RespSize>(331402, new ReqSize { Size = "9000000000", Side = 66 });
                Assert.Equal(9000000000L, back.Size);
                Assert.Equal(66, back.Side);
                h.Dispose();
            }
        }

        [Fact]
        public void SecondInit_MoreWorkers_StillAnswersAndDisposes()
        {
            using (new T2Server("127.0.0.1:19514"))
            {
                string app = "[" + T2Constant.SECT_APPLICATION + "]\n" + T2Constant.F_ASYNCTHREADCNT + "=";
                T2DataHandler h = Open(19514, app + "7\n");
                // Re-running Init on a live handler with 9 async workers instead of 7 must take
                // effect. The handler must still deliver an async reply afterwards.
                h.Init(Config(19514, app + "9\n"), false);
                Assert.Equal(9, h.AsyncThreadCount);
                ManualResetEvent got = new ManualResetEvent(false);
                h.AsyncSend(331410, (s, m) => got.Set(), Pack(h, "code", "1"));
                Assert.True(got.WaitOne(3000));
                h.Dispose();
            }
        }

        [Fact]
        public void DataTableAndDataSet_TwoRows()
        {
            using (new T2Server("127.0.0.1:19505"))
            {
                T2DataHandler h = Open(19505);
                // Declares both columns first, then feeds values row by row in column order, so
                // two rows of code and qty take four AddValue calls.
                IT2Packer p = h.GetT2Packer();
                p.BeginPack();
                p.AddFieldStr("code");
                p.AddFieldInt("qty");
                p.AddValue("600000"); p.AddValue(1);
                p.AddValue("600001"); p.AddValue(2);
                p.EndPack();

                IT2ESBMessage m = h.GetT2Esbmsg(331500);
                m.MsgBody = p.PackerBuffer;
                DataTable dt = h.GetDataTable(m);
                Assert.Equal(2, dt.Rows.Count);
                // Rows[1] is the second packed row, which shows that both rows arrive and stay in
                // order.
                Assert.Equal("600001", dt.Rows[1]["code"].ToString());

                m = h.GetT2Esbmsg(331501);
                m.MsgBody = p.PackerBuffer;
                DataSet ds = h.GetDataSet(m);
                Assert.Equal(2, ds.Tables[0].Rows.Count);

                // OperateData has no result to check; the test only requires that it does not
                // throw.
                h.OperateData(331502, new List<string> { "code" }, new List<object> { "600000" });

                DataTable adt = null;
                DataSet ads = null;
                // Both async helpers must signal before Wait returns, and the callbacks keep
                // copies of the tables they receive.
                CountdownEvent both = new CountdownEvent(2);
                m = h.GetT2Esbmsg(331503);
                m.MsgBody = p.PackerBuffer;
                h.AsyncGetDataTable(m, (e, t) => { adt = t.Copy(); both.Signal(); });
                // This overload builds its request from field and value lists, so the echoed code
                // 1 comes back in the first row.
                h.AsyncGetDataSet(331504, (e, s) => { ads = s.Copy(); both.Signal(); }, new List<string> { "code" }, new List<object> { "1" });
                Assert.True(both.Wait(3000));
                Assert.Equal(2, adt.Rows.Count);
                Assert.Equal("1", ads.Tables[0].Rows[0]["code"].ToString());
                h.Dispose();
            }
        }

        [Fact]
        public void GetDataTable_ErrorReply_Throws()
        {
            using (new T2Server("127.0.0.1:19506"))
            {
                T2DataHandler h = Open(19506);
                // Putting the error number and info fields in the request makes the echoed reply
                // an error. The sync helper turns it into a T2CommunicationException carrying 47
                // and the text.
                T2CommunicationException ex = Assert.Throws<T2CommunicationException>(() => h.GetDataTable(331600,
                    new List<string> { T2Constant.F_ERRORNO, T2Constant.F_ERRORINFO }, new List<object> { 47, "refused" }));
                Assert.Equal(47, ex.ErrorNo);
                Assert.Contains("refused", ex.ErrorInfo);

                ManualResetEvent got = new ManualResetEvent(false);
                DataTable table = new DataTable();
                // table starts non-null, so Assert.Null shows that the callback ran and received
                // null for a reply built from stackinfo and msg fields.
                h.AsyncGetDataTable(331601, (e, t) => { table = t; got.Set(); }, new List<string> { "stackinfo", "msg" }, new List<object> { "bad", "x" });
                Assert.True(got.WaitOne(3000));
                Assert.Null(table);
                h.Dispose();
            }
        }

        [Fact]
        public void Clone_AndHandlerPool()
        {
            using (T2Server server = new T2Server("127.0.0.1:19507"))
            {
                T2DataHandler h = Open(19507);
                // Clone yields a separately connected handler that answers a body-less SyncSend
                // with return code 0.
                IT2DataHandler clone = h.Clone(3000);
                Assert.True(clone.Connected);
                Assert.Equal(0, clone.SyncSend(331700).ReturnCode);

                IT2DataHandler pooled = h.GetT2DataHandler(3000);
                Assert.True(pooled.Connected);
                h.ReleaseT2DataHandler(pooled);
                // A handler released back to the pool is handed out again by the next
                // GetT2DataHandler, so the same instance comes back.
                Assert.Same(pooled, h.GetT2DataHandler(3000));
                // The expected load of 3 matches the three connected handlers here: the original,
                // the clone and the pooled one.
                Assert.Equal(3, server.Load);
                clone.Dispose();
                pooled.Dispose();
                h.Dispose();
            }
        }

        [Fact]
        public void Recording_LastRecordMsgAndFile()
        {
            using (new T2Server("127.0.0.1:19508"))
            {
                T2DataHandler h = Open(19508);
                h.NeedRecordMsg = true;
                h.NeedRecordMsgToFile = true;
                h.MsgRecordDirecotory = "t2records";
                // The record file's name comes from a hidden format string; it lands in the current directory.
                FileInfo file = new FileInfo(string.Format(TORREBEX.Communication.Properties.Resources.THfB2wuGTjiC6nbEJ9(), "", "", 1));
                // Only bytes appended after this offset belong to this test's record, because the
                // file may already hold earlier records.
                long before = file.Exists ? file.Length : 0;
                h.SyncSend(331800, Pack(h, "code", "600000"));
                List<IT2ESBMessage> records = null;
                // Records may lag behind the send, so this polls every 50 ms for up to 50 tries,
                // about 2.5 s, until two records appear.
                for (int i = 0; i < 50 && (records == null || records.Count < 2); i++)
                {
                    Thread.Sleep(50);
                    records = h.GetLastRecordMsg();
                }
                Assert.Equal(2, records.Count);
                Assert.All(records, r => Assert.Equal(331800, r.FunctionID));
                file.Refresh();
                byte[] all = File.ReadAllBytes(file.FullName);
                // The appended record is expected to start with byte 4, and the bytes at offsets 3
                // and 4 from there hold the message length big-endian. For example, a 300-byte
                // buffer is stored as 1 then 44.
                Assert.Equal(4, all[before]);
                Assert.Equal(records[0].MsgBuffer.Length, (all[before + 3] << 8) | all[before + 4]);

                // While recording is paused, the send of 331801 adds nothing, so the count stays
                // at 2 after a short wait; ClearRecord then empties the list.
                h.PauseRecord = true;
                h.SyncSend(331801);
                Thread.Sleep(200);
                Assert.Equal(2, h.GetLastRecordMsg().Count);
                h.ClearRecord();
                Assert.Empty(h.GetLastRecordMsg());
                h.Dispose();
            }
        }

        [Fact]
        public void Session_LoginHeartbeatLogout()
        {
            using (T2Server server = new T2Server("127.0.0.1:19509"))
            {
                T2DataHandler h = Open(19509);
                SessionManager sm = h.SessionManager;
                // A short heartbeat interval lets the heartbeat handler below fire within the
                // 10000 ms wait.
                sm.HeartBeatInterval = 6;
                ManualResetEvent beat = new ManualResetEvent(false);
                server.AddHandler(r => { if (r.FunctionID == sm.HeartBeatFuncID) beat.Set(); return false; });
                SessionMessage login = new SessionMessage();
                login.Parameters["op"] = "trader";
                // Login goes by ref; the asserts after it expect logged-in status, a non-empty
                // token and the caller's op parameter still in place.
                sm.Login(ref login, 3000);
                Assert.Equal(SessionStatus.LogedIn, sm.Status);
                Assert.False(string.IsNullOrEmpty(sm.UserToken));
                Assert.Equal("trader", login.Parameters["op"]);
                Assert.True(beat.WaitOne(10000));
                sm.Logout();
                Assert.Equal(SessionStatus.LogedOut, sm.Status);

                // A logout message whose header keeps the default function number goes out as a logout.
                int logouts = 0;
                server.AddHandler(r => { if (r.FunctionID == T2Server.LogoutFunction) logouts++; return false; });
                sm.Login(ref login, 3000);
                SessionMessage bye = new SessionMessage();
                // Logout with an explicit message carries the token from the second login.
                bye.Parameters["user_token"] = sm.UserToken;
                sm.Logout(bye, 3000);
                Assert.Equal(1, logouts);
                h.Dispose();
            }
        }

        [Fact]
        public void Session_Kicked_RaisesSessionInvalid()
        {
            using (T2Server server = new T2Server("127.0.0.1:19510"))
            {
                T2DataHandler h = Open(19510);
                SessionManager sm = h.SessionManager;
                sm.HeartBeatInterval = 6;
                ManualResetEvent invalid = new ManualResetEvent(false);
                sm.OnSessionInvalid += (s, e) => invalid.Set();
                SessionMessage login = new SessionMessage();
                sm.Login(ref login, 3000);
                // Emptying the items of the server's first session is expected to make the next
                // heartbeat fail, which raises OnSessionInvalid and sets the status to KickedOut.
                server.Sessions[0].Items.Clear();
                Assert.True(invalid.WaitOne(10000));
                Assert.Equal(SessionStatus.KickedOut, sm.Status);
                h.Dispose();
            }
        }

        [Fact]
        public void NetWorkSpeed_AnsweredByServerAtAddress()
        {
            using (new T2Server("127.0.0.1:19511"))
            {
                T2DataHandler h = Open(19511);
                // The static probe takes a host and port rather than using h. It is expected to
                // report one connection, a non-negative delay and a positive speed.
                T2SpeedInfo info = T2DataHandler.GetNetWorkSpeed("127.0.0.1", 19511);
                Assert.Equal(1, info.ConnectCount);
                Assert.True(info.NetDelay >= 0);
                Assert.True(info.NetSpeed > 0);
                h.Dispose();
            }
        }
    }
}
