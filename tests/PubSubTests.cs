/*
 * Runs publish/subscribe end to end against a local T2Server on the loopback address. Run starts a
 * server with two topics on a port unique to each test, writes an ini file pointing a
 * T2DataHandler at it, and connects. It then runs the test body and disconnects. Listen turns
 * OnPublished callbacks into a BlockingCollection, and Take waits on it with a timeout; a null
 * result lets a test assert that nothing arrived. The tests cover filtering, return fields, ticks,
 * the thread used for delivery, batch subscribe, cancel, the subscriber manager, subscription info
 * and error codes. Tests that change static settings restore them in finally, since those settings
 * outlive the test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using hundsun.t2sdk;
using StandInServer;
using TORREBEX.Communication;
using Xunit;

namespace Tests
{
    public class PubSubTests
    {
        /// <summary>
        /// Snapshot of one callback. Topic also carries the tick text in tick handlers, and Thread
        /// records the delivering thread so tests can compare threads.
        /// </summary>
        private sealed class Got
        {
            public int Id, Thread;
            public byte[] Data, Filter, App;
            public string Topic;
        }

        /// <summary>
        /// The extra text is appended after the servers section, so a test can add its own ini
        /// sections. Disconnect sits in finally so it runs even when an assertion throws, before
        /// the using block disposes the server.
        /// </summary>
        private static void Run(int port, Action<T2Server, T2DataHandler> body, string extra = "")
        {
            using (T2Server server = new T2Server("127.0.0.1:" + port))
            {
                // Each topic is registered with its filter fields: "quotes" filters on code and
                // market, "orders" on account.
                server.AddTopic("quotes", "code", "market");
                server.AddTopic("orders", "account");
                string file = Path.Combine(TestFiles.NewDir(), "t2sdk.ini");
                File.WriteAllText(file, "[servers]\naddr_list=127.0.0.1:" + port + "\n" + extra);
                T2DataHandler handler = new T2DataHandler();
                handler.Init(file, false);
                handler.Connect(3000);
                try { body(server, handler); }
                finally { handler.Disconnect(); }
            }
        }

        private static BlockingCollection<Got> Listen(MC2Subscriber sub)
        {
            BlockingCollection<Got> inbox = new BlockingCollection<Got>();
            sub.OnPublished += (id, data, rd) => inbox.Add(new Got { Id = id, Data = data, Topic = rd.TopicName, Filter = rd.FilterBuffer, App = rd.AppendBuffer, Thread = Thread.CurrentThread.ManagedThreadId });
            return inbox;
        }

        private static Got Take(BlockingCollection<Got> inbox, int ms = 5000)
        {
            Got got;
            // Returns null when nothing arrives within ms milliseconds, which is how tests assert
            // that no message was delivered.
            return inbox.TryTake(out got, ms) ? got : null;
        }

        /// <summary>
        /// Builds subscribe parameters with an optional filter; one field may list several accepted
        /// values.
        /// </summary>
        private static MC2SubscribeParameter Param(string topic, string field = null, params string[] values)
        {
            MC2SubscribeParameter p = new MC2SubscribeParameter { TopicName = topic };
            if (field != null) p.SetFilter(field, values);
            return p;
        }

        /// <summary>
        /// Builds a publish-side filter with at most one field here; callers add more with
        /// SetFilter.
        /// </summary>
        private static MC2Filter Filter(string field = null, string value = null)
        {
            MC2Filter f = new MC2Filter();
            if (field != null) f.SetFilter(field, value);
            return f;
        }

        [Fact]
        public void PublishBytes_ReachesMatchingFilterOnly() => Run(19601, (server, h) =>
        {
            MC2Publisher pub = h.GetPublisher("pub");
            using (MC2Subscriber a = h.GetSubscriber("a"))
            using (MC2Subscriber b = h.GetSubscriber("b"))
            {
                BlockingCollection<Got> inA = Listen(a), inB = Listen(b);
                MC2SubscribeParameter pa = Param("quotes", "code", "600000", "600036");
                pa.AppendData = new byte[] { 1, 2 };
                // a accepts code 600000 or 600036 and attaches append data, while b accepts only
                // 000001. The message below is filtered on code 600036 and market SH, so it must
                // reach a alone.
                int idA = a.Subscribe(pa);
                b.Subscribe(Param("quotes", "code", "000001"));

                MC2Filter f = Filter("code", "600036");
                f.SetFilter("market", "SH");
                IT2UnPacker reply;
                pub.Publish("quotes", f, new byte[] { 7, 8, 9 }, 3000, out reply, true);

                Got got = Take(inA);
                Assert.Equal(idA, got.Id);
                Assert.Equal(new byte[] { 7, 8, 9 }, got.Data);
                // The subscriber's own append data comes back with each message, and the filter
                // arrives as a packed buffer that can be read with T2UnPacker.
                Assert.Equal(new byte[] { 1, 2 }, got.App);
                Assert.Equal("SH", new T2UnPacker(got.Filter).GetStr("market"));
                // A short 300 ms wait confirms that b got nothing.
                Assert.Null(Take(inB, 300));
                // The last publish number for a topic is 1 after its first publish.
                Assert.Equal(1u, pub.GetLastPublishNo("quotes"));
                Assert.NotNull(reply);
            }
        });

        [Fact]
        public void PublishUnpacker_FilteredByItsColumns_CutToReturnFields() => Run(19603, (server, h) =>
        {
            using (MC2Subscriber sub = h.GetSubscriber("s"))
            {
                BlockingCollection<Got> inbox = Listen(sub);
                MC2SubscribeParameter p = Param("quotes", "market", "SZ");
                p.SetReturnField("code");
                // Accepts only market SZ and asks for just the code column in delivered data.
                sub.Subscribe(p);

                MC2Publisher pub = h.GetPublisher("pub");
                foreach (string market in new[] { "SH", "SZ" })
                {
                    T2Packer packer = new T2Packer();
                    packer.BeginPack();
                    packer.AddField("code"); packer.AddField("market");
                    packer.AddValue("000001"); packer.AddValue(market);
                    packer.EndPack();
                    // Publishing a reader uses the values in its own columns for filtering, so
                    // only the SZ row passes.
                    pub.Publish("quotes", packer.UnPack());
                }

                Got got = Take(inbox);
                T2UnPacker data = new T2UnPacker(got.Data);
                // The delivered data is cut to the single return field, while the filter buffer
                // still carries market.
                Assert.Equal(1, data.ColumnCount);
                Assert.Equal("000001", data.GetStr("code"));
                Assert.Equal("SZ", new T2UnPacker(got.Filter).GetStr("market"));
                Assert.Null(Take(inbox, 300));
            }
        });

        [Fact]
        public void Tick_ReachesRoutedSubscriber_MessagesGoToWorkers() => Run(19604, (server, h) =>
        {
            // Subscribes with route info, then checks tick delivery to this subscriber.
            using (MC2Subscriber sub = h.GetSubscriber("s", new SubRouteInfo { SystemNo = 1, OspfName = "node" }))
            {
                BlockingCollection<Got> inbox = Listen(sub), ticks = new BlockingCollection<Got>();
                sub.OnTicked += (id, info) => ticks.Add(new Got { Id = id, Topic = info, Thread = Thread.CurrentThread.ManagedThreadId });
                int id0 = sub.Subscribe(Param("quotes"));

                // With one subscriber on the topic, the test expects SendTick to return 1.
                Assert.Equal(1, server.SendTick("quotes", "tick-1"));
                h.GetPublisher("pub").Publish("quotes", Filter(), new byte[] { 1 });

                Got tick = Take(ticks);
                Assert.Equal(id0, tick.Id);
                Assert.Equal("tick-1", tick.Topic);
                // With default settings the tick and the published message arrive on different
                // threads.
                Assert.NotEqual(tick.Thread, Take(inbox).Thread);
            }
        });

        [Fact]
        public void ThreadPoolOff_DeliversOnCallingThread_UnlessTopicAsks_EmptyArrivesEmpty()
        {
            try
            {
                Run(19605, (server, h) =>
                {
                    // The ini adds a setting with value 0 that switches worker delivery off. This
                    // predicate opts "orders" back into the pool while "quotes" stays on the
                    // calling thread.
                    MC2Subscriber.WhetherUseThreadPool = topic => topic == "orders";
                    using (MC2Subscriber sub = h.GetSubscriber("s"))
                    {
                        BlockingCollection<Got> inbox = Listen(sub), ticks = new BlockingCollection<Got>();
                        sub.OnTicked += (id, info) => ticks.Add(new Got { Thread = Thread.CurrentThread.ManagedThreadId });
                        sub.Subscribe(Param("quotes"));
                        sub.Subscribe(Param("orders"));

                        server.SendTick("quotes", "t");
                        MC2Publisher pub = h.GetPublisher("pub");
                        pub.Publish("quotes", Filter(), new byte[0]);
                        pub.Publish("orders", Filter(), new byte[] { 2 });

                        int tick = Take(ticks).Thread;
                        // The two messages may arrive in either order, so the one for "quotes" is
                        // picked by topic.
                        Got first = Take(inbox), second = Take(inbox), quotes = first.Topic == "quotes" ? first : second;
                        Assert.Equal(tick, quotes.Thread);
                        Assert.NotEqual(tick, (quotes == first ? second : first).Thread);
                        // An empty publish arrives as zero-length arrays, never null.
                        Assert.True(quotes.Data.Length == 0 && quotes.Filter.Length == 0 && quotes.App.Length == 0);
                    }
                }, "[" + T2Constant.SECT_APPLICATION + "]\n" + T2Constant.F_USETHREADPOOL + "=0\n");
            }
            finally
            {
                // Resets the static predicate and re-enables the pool so later tests see the
                // default again.
                MC2Subscriber.WhetherUseThreadPool = null;
                SubscribeCallback.SetThreadPoolEnabled(true);
            }
        }

        [Fact]
        public void NoWorkers_TopicAskingForThem_StillDelivered()
        {
            // Set before Run so that the handler is created with no async processors. The
            // predicate then asks for the pool on every topic, and the message must still be
            // delivered.
            T2DataHandler.MCAsyncProcessorCount = 0;
            MC2Subscriber.WhetherUseThreadPool = topic => true;
            try
            {
                Assert.Equal(0, T2DataHandler.MCAsyncProcessorCount);
                Run(19610, (server, h) =>
                {
                    using (MC2Subscriber sub = h.GetSubscriber("s"))
                    {
                        BlockingCollection<Got> inbox = Listen(sub);
                        sub.Subscribe(Param("orders"));
                        h.GetPublisher("pub").Publish("orders", Filter(), new byte[] { 4 });
                        // The null-conditional lets a timeout fail as an assertion instead of a
                        // NullReferenceException.
                        Assert.Equal(new byte[] { 4 }, Take(inbox)?.Data);
                    }
                });
            }
            finally
            {
                MC2Subscriber.WhetherUseThreadPool = null;
                // Puts the count back to 5 for later tests.
                T2DataHandler.MCAsyncProcessorCount = 5;
                SubscribeCallback.SetThreadPoolEnabled(true);
            }
        }

        [Fact]
        public unsafe void Received_WithoutNativeBuffers_ArrivesEmpty()
        {
            using (SubscribeCallback cb = new SubscribeCallback())
            {
                BlockingCollection<Got> inbox = new BlockingCollection<Got>();
                cb.OnReceivedPubMsgEvent += (id, data, rd) => inbox.Add(new Got { Data = data, Filter = rd.FilterBuffer, App = rd.AppendBuffer });
                // Calls the receive callback directly with null data and zero length, and expects
                // empty arrays rather than null in the event.
                cb.OnReceived(null, 1, null, 0, new hundsun.mcapi.tagSubscribeRecvData { szTopicName = "quotes" });
                Got got = Take(inbox);
                Assert.True(got.Data.Length == 0 && got.Filter.Length == 0 && got.App.Length == 0);
            }
        }

        [Fact]
        public void BatchSubscribe_ReportsEachRow() => Run(19606, (server, h) =>
        {
            using (MC2Subscriber sub = h.GetSubscriber("s"))
            {
                BlockingCollection<Got> inbox = Listen(sub);
                List<BatchSubscribeParam> rows = new List<BatchSubscribeParam>
                {
                    new BatchSubscribeParam { TopicName = "quotes", FilterField1 = "code", FilterValue1 = "600000", AppendData = new byte[] { 9 } },
                    new BatchSubscribeParam { TopicName = "no-such-topic" }
                };
                List<BatchSubscribeResult> results;
                sub.BatchSubscribe(rows, out results);

                // There is one result per row, in row order. Success gives a positive
                // SubscribeIndex and ErrorNo 0; failure gives index 0, a nonzero ErrorNo and a
                // message.
                Assert.Equal(2, results.Count);
                Assert.True(results[0].SubscribeIndex > 0 && results[0].ErrorNo == 0);
                Assert.True(results[1].SubscribeIndex == 0 && results[1].ErrorNo != 0 && results[1].ErrorInfo.Length > 0);
                Assert.True(sub.HasSubscribed("quotes"));
                Assert.False(sub.HasSubscribed("no-such-topic"));

                h.GetPublisher("pub").Publish("quotes", Filter("code", "600000"), new byte[] { 5 });
                Got got = Take(inbox);
                // The batch index is the id passed to OnPublished, and the row's AppendData comes
                // back with the message.
                Assert.Equal(results[0].SubscribeIndex, got.Id);
                Assert.Equal(new byte[] { 9 }, got.App);
            }
        });

        [Fact]
        public void CancelSubscribe_ById_ByTopic_AndAll() => Run(19607, (server, h) =>
        {
            using (MC2Subscriber sub = h.GetSubscriber("s"))
            {
                BlockingCollection<Got> inbox = Listen(sub);
                int id1 = sub.Subscribe(Param("quotes", "code", "1"));
                sub.Subscribe(Param("quotes", "code", "2"));
                sub.Subscribe(Param("orders"));

                // Removing one of the two "quotes" subscriptions by id leaves 2 entries.
                // Cancelling by topic then removes the other, and the no-argument form removes
                // everything.
                sub.CancelSubscribe(id1);
                Assert.Equal(2, sub.SubscribedTopics.Count);
                sub.CancelSubscribe("quotes");
                Assert.False(sub.HasSubscribed("quotes"));
                Assert.Equal("orders", Assert.Single(sub.SubscribedTopics).TopicName);
                sub.CancelSubscribe();
                Assert.Empty(sub.SubscribedTopics);

                h.GetPublisher("pub").Publish("orders", Filter(), new byte[] { 1 });
                Assert.Null(Take(inbox, 300));
                // Once nothing is left, cancelling all throws error 10809, and cancelling the old
                // id throws ERR_NOSUBSCRIPTION.
                Assert.Equal(10809, Assert.Throws<MC2Exception>(() => sub.CancelSubscribe()).ErrorNo);
                Assert.Equal(CT2Connection.ERR_NOSUBSCRIPTION, Assert.Throws<MC2Exception>(() => sub.CancelSubscribe(id1)).ErrorNo);
            }
        });

        [Fact]
        public void CancelSubscribe_ByTopicAndFilter_ForgetsItsIds() => Run(19611, (server, h) =>
        {
            using (MC2Subscriber sub = h.GetSubscriber("s"))
            {
                sub.Subscribe(Param("quotes", "code", "1"));
                sub.Subscribe(Param("orders"));
                // Cancelling by topic and filter removes the matching subscription. The later
                // cancel-all still succeeds and leaves no subscriptions.
                sub.CancelSubscribe("quotes", Filter("code", "1"));
                Assert.False(sub.HasSubscribed("quotes"));
                sub.CancelSubscribe();
                Assert.Empty(sub.SubscribedTopics);
            }
        });

        [Fact]
        public void SubscriberManager_IdSharedByTwo_RemovedTwiceFromOne() => Run(19612, (server, h) =>
        {
            using (MC2Subscriber a = h.GetSubscriber("a"))
            using (MC2Subscriber b = h.GetSubscriber("b"))
            {
                MC2SubscriberManager manager = new MC2SubscriberManager();
                // Registers id 5 twice for a and once for b. The test expects RemoveSubscriber(5,
                // a) to return 1 both times and a to lose "quotes" after the first call.
                manager.AddSubscriber(a, new TopicSummary(5, "quotes"));
                manager.AddSubscriber(a, new TopicSummary(5, "quotes"));
                manager.AddSubscriber(b, new TopicSummary(5, "quotes"));
                Assert.Equal(1, manager.RemoveSubscriber(5, a));
                Assert.False(manager.HasSubscribed(a, "quotes"));
                Assert.Equal(1, manager.RemoveSubscriber(5, a));
            }
        });

        [Fact]
        public void SubscribedList_TopicLists_AndSessionStatus() => Run(19608, (server, h) =>
        {
            using (MC2Subscriber sub = h.GetSubscriber("s"))
            {
                sub.Subscribe(Param("orders"));
                MC2SubscribeParameter p = Param("quotes", "code", "600000");
                p.AppendData = new byte[] { 3 };
                p.SendInterval = 5;
                p.FromNow = true;
                p.Replace = true;
                p.SetReturnField("code");
                int id = sub.Subscribe(p);

                // Replace is set, so subscribing to "quotes" leaves one entry. Its fields echo the
                // parameters; SubcribeID and ReturnFileds are spelled as the API has them.
                SubscribeInfo info = Assert.Single(sub.SubscribedTopics);
                Assert.Equal(id, info.SubcribeID);
                // Topic numbers follow registration order in Run: quotes is 1 and orders is 2, at
                // list indexes 0 and 1.
                Assert.Equal(1, info.TopicNo);
                Assert.Equal("600000", new T2UnPacker(info.FilterRaw).GetStr("code"));
                Assert.Equal(new byte[] { 3 }, info.Appdata);
                Assert.Equal(new[] { "code" }, info.ReturnFileds);
                Assert.True(info.SendInterval == 5 && info.IsFromNow && info.IsReplace && !info.IsBornTopic);

                Assert.True(sub.Topics[1].TopicName == "orders" && sub.Topics[0].FilterField1 == "code");
                TopicInfo orders = h.GetPublisher("pub").Topics[1];
                Assert.True(orders.TopicName == "orders" && orders.TopicNo == 2 && orders.FilterField1 == "account");

                Assert.Equal(MC2SessionStatus.Connected, sub.SessionStatus);
                // Disconnecting here changes SessionStatus at once. Run's finally then calls
                // Disconnect a second time.
                h.Disconnect();
                Assert.Equal(MC2SessionStatus.Disconnected, sub.SessionStatus);
            }
        });

        [Fact]
        public void UnknownTopic_AndLostConnection_RaiseMC2Exception() => Run(19609, (server, h) =>
        {
            using (MC2Subscriber sub = h.GetSubscriber("s"))
            {
                MC2Exception ex = Assert.Throws<MC2Exception>(() => sub.Subscribe(Param("no-such-topic")));
                // An unknown topic fails with ERR_NOTOPIC and a message, and publishing to it also
                // throws.
                Assert.True(ex.ErrorNo == CT2Connection.ERR_NOTOPIC && ex.ErrorInfo.Length > 0);
                Assert.Throws<MC2Exception>(() => h.GetPublisher("pub").Publish("no-such-topic", Filter(), new byte[] { 1 }));
                h.Disconnect();
                // After disconnecting, asking for a new subscriber throws error 10802.
                Assert.Equal(10802, Assert.Throws<MC2Exception>(() => h.GetSubscriber("t")).ErrorNo);
            }
        });
    }
}
