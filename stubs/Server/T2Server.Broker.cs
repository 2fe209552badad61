// Stand-in server: the message centre (publish/subscribe broker), reached by the SDK stand-in's
// subscribers and publishers through IT2MessageCentre. It holds the topics it is given (AddTopic),
// each with its filter fields, its message number and the messages published on it; the
// subscriptions with their filters; routes each published message to the subscriptions whose filters
// it matches (a subscription's value may list several, comma-separated) and delivers it through the
// subscriber's callback on the subscriber's connection, off the publishing call. A subscription not
// "from now" first gets the topic's kept messages; one with return fields gets a packed message cut
// to those columns. Columns, flags and fields the library reads by a hidden name are written through
// the library's own accessors. SendTick sends a tick to a topic's subscribers.
using System;
using System.Collections.Generic;
using hundsun.mcapi;
using hundsun.t2sdk;
using R = TORREBEX.Communication.Properties.Resources;

namespace StandInServer
{
    public sealed partial class T2Server : IT2MessageCentre
    {
        private sealed class Topic
        {
            public string Name;
            public int No;
            public string[] Filters;
            public uint MsgNo;
            public readonly List<Message> Kept = new List<Message>();
        }

        private sealed class Message
        {
            public byte[] Data;
            public bool Packed;
            public List<KeyValuePair<string, string>> Filter;
            public byte[] FilterData;
        }

        private const int KeptPerTopic = 1000;
        private readonly object broker = new object();
        private readonly List<Topic> topics = new List<Topic>();
        private readonly List<T2Subscription> subscriptions = new List<T2Subscription>();
        private int lastSubscriptionId;

        /// <summary>Adds a topic to the message centre, with its filter fields (16 at most); returns its number.</summary>
        public int AddTopic(string topicName, params string[] filterFields)
        {
            lock (broker)
            {
                Topic t = new Topic { Name = topicName, No = topics.Count + 1, Filters = filterFields ?? new string[0] };
                topics.Add(t);
                return t.No;
            }
        }

        /// <summary>Sends a tick to every subscription of the topic; returns how many got it.</summary>
        public int SendTick(string topicName, string tickInfo)
        {
            List<T2Subscription> to;
            lock (broker) to = subscriptions.FindAll(s => s.Topic == topicName);
            foreach (T2Subscription s in to) s.Subscriber.DeliverTick(s, tickInfo);
            return to.Count;
        }

        int IT2MessageCentre.Subscribe(T2Subscription subscription, byte[] bizCheck, out byte[] bizReply)
        {
            // The business check is answered as every request is: echoed.
            bizReply = bizCheck;
            return Subscribe(subscription);
        }

        int IT2MessageCentre.BatchSubscribe(CT2SubscribeInterface subscriber, T2Link link, CT2UnPacker request, CT2Packer result)
        {
            // The answer repeats the request's columns and adds each row's id, error number and text.
            int cols = request.GetColCount();
            for (int c = 0; c < cols; c++) result.AddField(request.GetColName(c), request.GetColType(c), request.GetColWidth(c), request.GetColScale(c));
            result.AddField(S(7754), (sbyte)'I', 10, 0);
            result.AddField(S(7786), (sbyte)'I', 10, 0);
            result.AddField(S(7804), (sbyte)'S', 255, 0);
            int filter = request.FindColIndex(S(4472));
            for (request.First(); request.IsEOF() == 0; request.Next())
            {
                T2Subscription s = new T2Subscription
                {
                    Subscriber = subscriber, Link = link, Topic = request.GetStr(S(4256)), SendInterval = request.GetInt(S(7162)),
                    FromNow = request.GetStr(S(7218)) == S(6956), AppData = request.GetRawByIndexEx(request.FindColIndex(S(7240))) ?? new byte[0]
                };
                s.ReturnFields.AddRange(request.GetStr(S(7190)).Split(new[] { ',', '\u0002' }, StringSplitOptions.RemoveEmptyEntries));
                for (int k = 0; filter >= 0 && k < 16; k++)
                    if (request.GetStrByIndex(filter + 2 * k).Length > 0)
                        s.Filter.Add(new KeyValuePair<string, string>(request.GetStrByIndex(filter + 2 * k), request.GetStrByIndex(filter + 2 * k + 1)));
                int id = Subscribe(s);
                for (int c = 0; c < cols; c++) result.AddRawEx(request.GetRawByIndexEx(c));
                result.AddInt(Math.Max(id, 0));
                result.AddInt(id > 0 ? 0 : id);
                result.AddStr(id > 0 ? "" : id == CT2Connection.ERR_NOTOPIC ? "no such topic" : "error " + id);
            }
            return 0;
        }

        int IT2MessageCentre.Cancel(CT2SubscribeInterface subscriber, int subscribeIndex)
        {
            lock (broker)
                return subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Id == subscribeIndex) > 0 ? 0 : CT2Connection.ERR_NOSUBSCRIPTION;
        }

        int IT2MessageCentre.Cancel(CT2SubscribeInterface subscriber, string topicName, CT2FilterInterface filter)
        {
            List<KeyValuePair<string, string>> f = Pairs(filter);
            lock (broker)
                return subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Topic == topicName
                    && s.Filter.Count == f.Count && f.TrueForAll(s.Filter.Contains)) > 0 ? 0 : CT2Connection.ERR_NOSUBSCRIPTION;
        }

        void IT2MessageCentre.Release(CT2SubscribeInterface subscriber)
        {
            lock (broker) subscriptions.RemoveAll(s => s.Subscriber == subscriber);
        }

        void IT2MessageCentre.WriteSubscribed(CT2SubscribeInterface subscriber, CT2Packer result)
        {
            // Read by position: id, born, topic, topic no, filter, app data, interval, return fields,
            // replace, from now, status, queued.
            result.BeginPack();
            string[] names = { "subscribe_id", "born", "topic_name", "topic_no", "filter", "app_data", "send_interval", "return_fields", "replace", "from_now", "status", "queued" };
            for (int i = 0; i < names.Length; i++) result.AddField(names[i], (sbyte)"ISSIRRISSSII"[i], 255, 0);
            lock (broker)
            {
                foreach (T2Subscription s in subscriptions)
                {
                    if (s.Subscriber != subscriber) continue;
                    result.AddInt(s.Id);
                    result.AddStr(Flag(false, 6944));
                    result.AddStr(s.Topic);
                    result.AddInt(Find(s.Topic).No);
                    result.AddRawEx(Pack(s.Filter));
                    result.AddRawEx(s.AppData);
                    result.AddInt(s.SendInterval);
                    result.AddStr(string.Join("\u0002", s.ReturnFields.ToArray()));
                    result.AddStr(Flag(s.Replace, 6956));
                    result.AddStr(Flag(s.FromNow, 6956));
                    result.AddInt(0);
                    result.AddInt(0);
                }
            }
            result.EndPack();
        }

        CT2UnPacker IT2MessageCentre.GetTopics(bool forSubscriber)
        {
            // A subscriber reads the list by plain names, the connection by hidden ones: the name,
            // eight numbers, sixteen filter fields and two texts.
            List<string> names = new List<string>(forSubscriber
                ? new[] { "PUBLISHER", "SUB_SYSID", "PUB_SYSID", "STATUS", "FILTERTYPE", "HISDATATYPE", "ISREPAIR", "TYPE", "RELIABLE" }
                : new[] { R.gmc5y76XLd(), R.wqx1loLqbT(), R.oTB8SwLMya(), R.jGLsVELt9Q(), R.UESZbNL4r4(), R.ti6tiLlP7j(), R.Smu9vg9vXu(), R.pCHf7HfVPy(), R.ZhR7z5xxfC() });
            for (int i = 1; i <= 16 && forSubscriber; i++) names.Add("FILTERFIELD" + i);
            if (!forSubscriber)
                names.AddRange(new[] { R.UXFR7PGNCZ(), R.IHcT2xYBch(), R.E4BcbN9Bg1(), R.mXdmOt3KsU(), R.uPhXZznUWj(), R.JfwCziZHMO(), R.XxCE1Ysytr(), R.XSxGSCk4nK(),
                    R.ARE9Zkq0ew(), R.XwEdwpbNSC(), R.P9oQIHQIi0(), R.UKPg6YgIdu(), R.Pccx6ctDkp(), R.A2TZGVTbq4(), R.HgutvGujHc(), R.rFLU8ftkpH() });
            names.AddRange(forSubscriber ? new[] { "WATCHSTR", "CMPSTR" } : new[] { R.WQPUiCHymZ(), R.rWdRKEf9kQ() });
            CT2Packer p = new CT2Packer(2);
            p.BeginPack();
            for (int i = 0; i < names.Count; i++) p.AddField(names[i], (sbyte)(i >= 1 && i <= 8 ? 'I' : 'S'), 255, 0);
            lock (broker)
            {
                foreach (Topic t in topics)
                {
                    p.AddStr(t.Name);
                    p.AddInt(t.No);
                    for (int i = 0; i < 7; i++) p.AddInt(0);
                    for (int i = 0; i < 16; i++) p.AddStr(i < t.Filters.Length ? t.Filters[i] : "");
                    p.AddStr("");
                    p.AddStr("");
                }
            }
            p.EndPack();
            return p.UnPack();
        }

        int IT2MessageCentre.Publish(string topicName, CT2FilterInterface filter, byte[] data, bool packed, bool addTimeStamp, out byte[] reply)
        {
            reply = null;
            lock (broker)
            {
                Topic t = Find(topicName);
                if (t == null) return CT2Connection.ERR_NOTOPIC;
                Message m = new Message { Data = data, Packed = packed, Filter = packed ? PackedFilter(t, data) : Pairs(filter) };
                m.FilterData = Pack(m.Filter);
                t.MsgNo++;
                t.Kept.Add(m);
                if (t.Kept.Count > KeptPerTopic) t.Kept.RemoveAt(0);
                foreach (T2Subscription s in subscriptions)
                    if (s.Topic == t.Name) Deliver(s, m);
                // The answer tells the message's number (and the time it was stamped with).
                CT2Packer p = new CT2Packer(2);
                p.BeginPack();
                p.AddField("msg_no", (sbyte)'I', 10, 0);
                if (addTimeStamp) p.AddField("time_stamp", (sbyte)'S', 17, 0);
                p.AddInt((int)t.MsgNo);
                if (addTimeStamp) p.AddStr(DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                p.EndPack();
                reply = p.GetPackBufEx();
                return 0;
            }
        }

        uint IT2MessageCentre.GetMsgNo(string topicName)
        {
            lock (broker)
            {
                Topic t = Find(topicName);
                return t == null ? 0 : t.MsgNo;
            }
        }

        void IT2MessageCentre.ResetMsgNo()
        {
            lock (broker) foreach (Topic t in topics) t.MsgNo = 0;
        }

        [SessionClosedHandler]
        private void DropSubscriptions(T2Session session)
        {
            lock (broker) subscriptions.RemoveAll(s => s.Link == session.Link);
        }

        private int Subscribe(T2Subscription s)
        {
            lock (broker)
            {
                Topic t = Find(s.Topic);
                if (t == null) return CT2Connection.ERR_NOTOPIC;
                // Replacing drops the subscriber's earlier subscriptions.
                if (s.Replace) subscriptions.RemoveAll(o => o.Subscriber == s.Subscriber);
                s.Id = ++lastSubscriptionId;
                subscriptions.Add(s);
                if (!s.FromNow) foreach (Message m in t.Kept) Deliver(s, m);
                return s.Id;
            }
        }

        /// <summary>Under the broker's lock: hands the message over when the subscription's filter matches it.</summary>
        private static void Deliver(T2Subscription s, Message m)
        {
            foreach (KeyValuePair<string, string> f in s.Filter)
            {
                int i = m.Filter.FindIndex(x => x.Key == f.Key);
                if (i < 0 || Array.IndexOf(f.Value.Split(','), m.Filter[i].Value) < 0) return;
            }
            s.Subscriber.Deliver(s, m.Packed && s.ReturnFields.Count > 0 ? Cut(m.Data, s.ReturnFields) : m.Data, m.FilterData);
        }

        private Topic Find(string topicName)
        {
            return topics.Find(t => t.Name == topicName);
        }

        /// <summary>A packed message's filter: the first row's values of the topic's filter fields.</summary>
        private static List<KeyValuePair<string, string>> PackedFilter(Topic t, byte[] data)
        {
            List<KeyValuePair<string, string>> r = new List<KeyValuePair<string, string>>();
            CT2UnPacker u = new CT2UnPacker(data);
            foreach (string f in t.Filters)
                if (u.FindColIndex(f) >= 0 && u.IsEOF() == 0) r.Add(new KeyValuePair<string, string>(f, u.GetStr(f)));
            return r;
        }

        private static List<KeyValuePair<string, string>> Pairs(CT2FilterInterface filter)
        {
            List<KeyValuePair<string, string>> r = new List<KeyValuePair<string, string>>();
            for (int i = 0; filter != null && i < filter.GetCount(); i++)
                r.Add(new KeyValuePair<string, string>(filter.GetFilterNameByIndex(i), filter.GetFilterValueByIndex(i)));
            return r;
        }

        /// <summary>A filter as filter data: a packer of one row, one column per field; none gives no bytes.</summary>
        private static byte[] Pack(List<KeyValuePair<string, string>> filter)
        {
            if (filter.Count == 0) return new byte[0];
            CT2Packer p = new CT2Packer(2);
            p.BeginPack();
            foreach (KeyValuePair<string, string> f in filter) p.AddField(f.Key, (sbyte)'S', 255, 0);
            foreach (KeyValuePair<string, string> f in filter) p.AddStr(f.Value);
            p.EndPack();
            return p.GetPackBufEx();
        }

        /// <summary>A packed message cut to the given columns (those it has), every row kept.</summary>
        private static byte[] Cut(byte[] data, List<string> fields)
        {
            CT2UnPacker u = new CT2UnPacker(data);
            CT2Packer p = new CT2Packer(u.GetVersion());
            p.BeginPack();
            List<int> cols = new List<int>();
            foreach (string f in fields)
            {
                int c = u.FindColIndex(f);
                if (c < 0) continue;
                cols.Add(c);
                p.AddField(f, u.GetColType(c), u.GetColWidth(c), u.GetColScale(c));
            }
            for (; cols.Count > 0 && u.IsEOF() == 0; u.Next())
                foreach (int c in cols) p.AddRawEx(u.GetRawByIndexEx(c));
            p.EndPack();
            return p.GetPackBufEx();
        }

        private static string S(int n)
        {
            return StringTable.StringResources.GetString(n);
        }

        /// <summary>A flag as the library reads it: yes is the given text, no the one it packs for "not from now".</summary>
        private static string Flag(bool value, int yes)
        {
            return value ? S(yes) : S(7748);
        }
    }
}
