// Stand-in for the vendor SDK's message-centre (publish/subscribe) interfaces, written from the
// library's calls (MC2Adapter, MC2Subscriber, MC2Publisher, MC2Filter, MC2SubscribeParameter,
// SubscribeCallback, SubscribeRecvData). Filters and subscribe parameters hold their values.
// Subscribing and publishing go to the message centre of the server the connection reaches (a
// server offers one by implementing IT2MessageCentre on its listener); the centre calls back
// through Deliver/DeliverTick, which run the subscriber's callback on the connection's callback
// thread, with valid pointers even for empty data.
using System;
using System.Collections.Generic;
using hundsun.t2sdk;

namespace hundsun.mcapi
{
    public unsafe abstract class CT2SubCallbackInterface
    {
        public abstract void OnReceived(CT2SubscribeInterface lpSub, int subscribeIndex, void* lpData, int nLength, tagSubscribeRecvData lpRecvData);
        public abstract void OnRecvTickMsg(CT2SubscribeInterface lpSub, int subscribeIndex, string tickMsgInfo);
    }

    /// <summary>What comes with a published message: topic, filter data and application data.</summary>
    public unsafe struct tagSubscribeRecvData
    {
        public string szTopicName;
        public void* lpFilterData;
        public int iFilterDataLen;
        public void* lpAppData;
        public int iAppDataLen;
    }

    /// <summary>One subscription as the SDK hands it to a server's message centre, which keeps it.</summary>
    public sealed class T2Subscription
    {
        public CT2SubscribeInterface Subscriber;
        /// <summary>The link the subscription was made on; deliveries go through it.</summary>
        public T2Link Link;
        /// <summary>Set by the message centre.</summary>
        public int Id;
        public string Topic;
        public List<KeyValuePair<string, string>> Filter = new List<KeyValuePair<string, string>>();
        public bool FromNow;
        public bool Replace;
        public int SendInterval;
        public byte[] AppData = new byte[0];
        public List<string> ReturnFields = new List<string>();
    }

    /// <summary>What a server offers as a message centre. Errors are the CT2Connection.ERR_* codes.</summary>
    public interface IT2MessageCentre
    {
        /// <summary>Returns the new subscription's id (above 0) or an error code; bizReply answers bizCheck.</summary>
        int Subscribe(T2Subscription subscription, byte[] bizCheck, out byte[] bizReply);
        /// <summary>Subscribes every row of the request; writes each row's result into the begun packer.</summary>
        int BatchSubscribe(CT2SubscribeInterface subscriber, T2Link link, CT2UnPacker request, CT2Packer result);
        int Cancel(CT2SubscribeInterface subscriber, int subscribeIndex);
        int Cancel(CT2SubscribeInterface subscriber, string topicName, CT2FilterInterface filter);
        /// <summary>Drops every subscription of the subscriber.</summary>
        void Release(CT2SubscribeInterface subscriber);
        /// <summary>Writes the subscriber's subscriptions into a packer not yet begun.</summary>
        void WriteSubscribed(CT2SubscribeInterface subscriber, CT2Packer result);
        /// <summary>The topic list, in the subscriber's columns or in the connection's.</summary>
        CT2UnPacker GetTopics(bool forSubscriber);
        /// <summary>Publishes data (a packer buffer when packed) on a topic; 0 or an error code.</summary>
        int Publish(string topicName, CT2FilterInterface filter, byte[] data, bool packed, bool addTimeStamp, out byte[] reply);
        uint GetMsgNo(string topicName);
        void ResetMsgNo();
    }

    /// <summary>Filter fields by name, in the order first set.</summary>
    public class CT2FilterInterface : IDisposable
    {
        internal readonly List<KeyValuePair<string, string>> filters = new List<KeyValuePair<string, string>>();

        public int SetFilter(string filterName, string value)
        {
            if (string.IsNullOrEmpty(filterName)) return CT2Connection.ERR_PARAM;
            int i = filters.FindIndex(f => f.Key == filterName);
            if (i >= 0) filters[i] = new KeyValuePair<string, string>(filterName, value ?? "");
            else filters.Add(new KeyValuePair<string, string>(filterName, value ?? ""));
            return 0;
        }

        public int GetCount() { return filters.Count; }

        public string GetFilterNameByIndex(int index) { return index >= 0 && index < filters.Count ? filters[index].Key : null; }

        public string GetFilterValueByIndex(int index) { return index >= 0 && index < filters.Count ? filters[index].Value : null; }

        public string GetFilterValue(string filterName)
        {
            int i = filters.FindIndex(f => f.Key == filterName);
            return i >= 0 ? filters[i].Value : null;
        }

        public void Dispose() { filters.Clear(); }
    }

    /// <summary>The parameters of one subscription.</summary>
    public class CT2SubscribeParamInterface : IDisposable
    {
        internal readonly CT2FilterInterface filter = new CT2FilterInterface();
        internal readonly List<string> returnFields = new List<string>();
        internal string topicName;
        internal bool fromNow;
        internal bool replace;
        internal int sendInterval;
        internal byte[] appData;
        internal bool updateMsgNo;

        public void SetTopicName(string name) { topicName = name; }
        public void SetFromNow(bool value) { fromNow = value; }
        public void SetReplace(bool value) { replace = value; }
        public void SetSendInterval(int value) { sendInterval = value; }
        public void SetAppDataEx(byte[] data) { appData = data == null ? null : (byte[])data.Clone(); }
        public int SetFilter(string filterName, string value) { return filter.SetFilter(filterName, value); }
        public int GetFilterCount() { return filter.GetCount(); }
        public string GetFilterNameByIndex(int index) { return filter.GetFilterNameByIndex(index); }
        public string GetFilterValueByIndex(int index) { return filter.GetFilterValueByIndex(index); }
        public string GetFilterValue(string filterName) { return filter.GetFilterValue(filterName); }
        public int SetReturnFiled(string fieldName) { if (!returnFields.Contains(fieldName)) returnFields.Add(fieldName); return 0; }
        public void SetUpdateMsgNo(bool update) { updateMsgNo = update; }
        public bool GetUpdateMsgNo() { return updateMsgNo; }
        public void Dispose() { filter.Dispose(); returnFields.Clear(); }
    }

    /// <summary>A subscriber on one connection.</summary>
    public unsafe class CT2SubscribeInterface : IDisposable
    {
        private readonly CT2Connection conn;
        private readonly CT2SubCallbackInterface callback;

        internal CT2SubscribeInterface(CT2Connection conn, CT2SubCallbackInterface callback)
        {
            this.conn = conn;
            this.callback = callback;
        }

        public int SubscribeTopicEx(CT2SubscribeParamInterface param, uint timeout, ref CT2UnPacker bizUnPack, CT2Packer bizPack)
        {
            T2Link link;
            IT2MessageCentre mc = conn.Centre(out link);
            if (mc == null) return conn.McFail(CT2Connection.ERR_NOTCONNECTED);
            if (param == null) return conn.McFail(CT2Connection.ERR_PARAM);
            T2Subscription s = new T2Subscription
            {
                Subscriber = this, Link = link, Topic = param.topicName, FromNow = param.fromNow, Replace = param.replace,
                SendInterval = param.sendInterval, AppData = param.appData ?? new byte[0],
                Filter = new List<KeyValuePair<string, string>>(param.filter.filters), ReturnFields = new List<string>(param.returnFields)
            };
            byte[] reply;
            int id = mc.Subscribe(s, bizPack == null ? null : bizPack.GetPackBufEx(), out reply);
            if (id <= 0) return conn.McFail(id);
            bizUnPack = reply == null ? null : new CT2UnPacker(reply);
            return id;
        }

        public int BatchSubscribeTopic(CT2UnPacker request, CT2Packer result, uint timeout)
        {
            T2Link link;
            IT2MessageCentre mc = conn.Centre(out link);
            if (mc == null) return conn.McFail(CT2Connection.ERR_NOTCONNECTED);
            return conn.McFail(mc.BatchSubscribe(this, link, request, result));
        }

        public int CancelSubscribeTopic(int subscribeIndex)
        {
            T2Link link;
            IT2MessageCentre mc = conn.Centre(out link);
            return conn.McFail(mc == null ? CT2Connection.ERR_NOTCONNECTED : mc.Cancel(this, subscribeIndex));
        }

        public int CancelSubscribeTopicEx(string topicName, CT2FilterInterface filter)
        {
            T2Link link;
            IT2MessageCentre mc = conn.Centre(out link);
            return conn.McFail(mc == null ? CT2Connection.ERR_NOTCONNECTED : mc.Cancel(this, topicName, filter));
        }

        /// <summary>Writes the subscribed list into a packer the caller has not begun.</summary>
        public int GetSubcribeTopic(CT2Packer result)
        {
            T2Link link;
            IT2MessageCentre mc = conn.Centre(out link);
            if (mc == null) return conn.McFail(CT2Connection.ERR_NOTCONNECTED);
            mc.WriteSubscribed(this, result);
            return 0;
        }

        public CT2UnPacker GetTopic(bool force, int timeout)
        {
            T2Link link;
            IT2MessageCentre mc = conn.Centre(out link);
            return mc == null ? null : mc.GetTopics(true);
        }

        public int GetSessionStatus()
        {
            T2Link link;
            return conn.Centre(out link) == null ? 0 : 2;
        }

        public void Dispose()
        {
            T2Link link;
            IT2MessageCentre mc = conn.Centre(out link);
            if (mc != null) mc.Release(this);
        }

        /// <summary>For the message centre: hands a message to the callback on the subscription's link.</summary>
        public void Deliver(T2Subscription s, byte[] data, byte[] filterData)
        {
            s.Link.Post(() =>
            {
                fixed (byte* d = NonEmpty(data), f = NonEmpty(filterData), a = NonEmpty(s.AppData))
                {
                    tagSubscribeRecvData r = new tagSubscribeRecvData
                    {
                        szTopicName = s.Topic, lpFilterData = f, iFilterDataLen = filterData.Length, lpAppData = a, iAppDataLen = s.AppData.Length
                    };
                    callback.OnReceived(this, s.Id, d, data.Length, r);
                }
            });
        }

        /// <summary>For the message centre: hands a tick to the callback on the subscription's link.</summary>
        public void DeliverTick(T2Subscription s, string tickInfo)
        {
            s.Link.Post(() => callback.OnRecvTickMsg(this, s.Id, tickInfo));
        }

        /// <summary>A buffer to pin: empty data still gets a valid address.</summary>
        private static byte[] NonEmpty(byte[] b) { return b.Length == 0 ? new byte[1] : b; }
    }

    /// <summary>A publisher on one connection.</summary>
    public class CT2PublishInterface : IDisposable
    {
        private readonly CT2Connection conn;

        internal CT2PublishInterface(CT2Connection conn)
        {
            this.conn = conn;
        }

        public int PubMsgEx(string topicName, CT2FilterInterface filter, byte[] data, int timeout, ref CT2UnPacker bizUnPack, bool addTimeStamp)
        {
            return Publish(topicName, filter, data ?? new byte[0], false, ref bizUnPack, addTimeStamp);
        }

        public int PubMsgByPackerEx(string topicName, CT2UnPacker data, int timeout, ref CT2UnPacker bizUnPack, bool addTimeStamp)
        {
            if (data == null) return conn.McFail(CT2Connection.ERR_PARAM);
            return Publish(topicName, null, data.GetPackBuf(), true, ref bizUnPack, addTimeStamp);
        }

        public uint GetMsgNoByTopicName(string topicName)
        {
            T2Link link;
            IT2MessageCentre mc = conn.Centre(out link);
            return mc == null ? 0 : mc.GetMsgNo(topicName);
        }

        public void Dispose() { }

        private int Publish(string topicName, CT2FilterInterface filter, byte[] data, bool packed, ref CT2UnPacker bizUnPack, bool addTimeStamp)
        {
            T2Link link;
            IT2MessageCentre mc = conn.Centre(out link);
            if (mc == null) return conn.McFail(CT2Connection.ERR_NOTCONNECTED);
            byte[] reply;
            int r = mc.Publish(topicName, filter, data, packed, addTimeStamp, out reply);
            if (r != 0) return conn.McFail(r);
            bizUnPack = reply == null ? null : new CT2UnPacker(reply);
            return 0;
        }
    }
}

namespace hundsun.t2sdk
{
    using hundsun.mcapi;

    public partial class CT2Connection
    {
        /// <summary>The message centre holds no such topic.</summary>
        public const int ERR_NOTOPIC = -30;
        /// <summary>The subscriber holds no such subscription.</summary>
        public const int ERR_NOSUBSCRIPTION = -31;

        private string mcLastError = "";

        public CT2SubscribeInterface NewSubscriber(CT2SubCallbackInterface callback, string name, int timeout, int initRecvQLen, int stepRecvQLen)
        {
            return NewSubscriberEx(callback, name, null, timeout, initRecvQLen, stepRecvQLen);
        }

        public CT2SubscribeInterface NewSubscriberEx(CT2SubCallbackInterface callback, string name, CT2SubRouteInfo route, int timeout, int initRecvQLen, int stepRecvQLen)
        {
            T2Link l;
            if (Centre(out l) == null)
            {
                mcLastError = GetErrorMsg(l == null ? ERR_NOTCONNECTED : ERR_NOSERVICE);
                return null;
            }
            if (callback == null)
            {
                mcLastError = GetErrorMsg(ERR_PARAM);
                return null;
            }
            return new CT2SubscribeInterface(this, callback);
        }

        public CT2PublishInterface NewPublisher(string name, int msgCount, int timeout, bool resetNo)
        {
            T2Link l;
            IT2MessageCentre mc = Centre(out l);
            if (mc == null)
            {
                mcLastError = GetErrorMsg(l == null ? ERR_NOTCONNECTED : ERR_NOSERVICE);
                return null;
            }
            if (resetNo) mc.ResetMsgNo();
            return new CT2PublishInterface(this);
        }

        /// <summary>The server's topic list; null when it offers no message centre.</summary>
        public CT2UnPacker GetTopic(bool force, int timeout)
        {
            T2Link l;
            IT2MessageCentre mc = Centre(out l);
            if (mc == null)
            {
                mcLastError = GetErrorMsg(l == null ? ERR_NOTCONNECTED : ERR_NOSERVICE);
                return null;
            }
            return mc.GetTopics(false);
        }

        public string GetMCLastError()
        {
            return mcLastError;
        }

        /// <summary>The message centre of the open link (null when closed or not offered); link is null when closed.</summary>
        internal IT2MessageCentre Centre(out T2Link l)
        {
            l = Link;
            if (l != null && !l.IsOpen) l = null;
            return l == null ? null : l.Listener as IT2MessageCentre;
        }

        /// <summary>Records an error code of the message centre (with its text) and returns it; 0 passes.</summary>
        internal int McFail(int code)
        {
            if (code >= 0) return code;
            string text = code == ERR_NOTOPIC ? "no such topic" : code == ERR_NOSUBSCRIPTION ? "no such subscription" : null;
            mcLastError = text ?? GetErrorMsg(code);
            return Fail(code, text);
        }
    }
}
