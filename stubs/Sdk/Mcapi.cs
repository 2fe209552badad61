// Stand-in for the vendor SDK's message-centre (publish/subscribe) interfaces, written from the
// library's calls (MC2Adapter, MC2Subscriber, MC2Publisher, MC2Filter, MC2SubscribeParameter,
// SubscribeCallback, SubscribeRecvData). Filters and subscribe parameters hold their values.
// Subscribing and publishing go to the server the connection reaches; until a server offers a
// message centre, creating a subscriber or publisher fails with ERR_NOSERVICE.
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
    public class CT2SubscribeInterface : IDisposable
    {
        public int SubscribeTopicEx(CT2SubscribeParamInterface param, uint timeout, ref CT2UnPacker bizUnPack, CT2Packer bizPack) { return CT2Connection.ERR_NOSERVICE; }
        public int BatchSubscribeTopic(CT2UnPacker request, CT2Packer result, uint timeout) { return CT2Connection.ERR_NOSERVICE; }
        public int CancelSubscribeTopic(int subscribeIndex) { return CT2Connection.ERR_NOSERVICE; }
        public int CancelSubscribeTopicEx(string topicName, CT2FilterInterface filter) { return CT2Connection.ERR_NOSERVICE; }
        /// <summary>Writes the subscribed list into a packer the caller has not begun.</summary>
        public int GetSubcribeTopic(CT2Packer result) { return CT2Connection.ERR_NOSERVICE; }
        public CT2UnPacker GetTopic(bool force, int timeout) { return null; }
        public int GetSessionStatus() { return 0; }
        public void Dispose() { }
    }

    /// <summary>A publisher on one connection.</summary>
    public class CT2PublishInterface : IDisposable
    {
        public int PubMsgEx(string topicName, CT2FilterInterface filter, byte[] data, int timeout, ref CT2UnPacker bizUnPack, bool addTimeStamp) { return CT2Connection.ERR_NOSERVICE; }
        public int PubMsgByPackerEx(string topicName, CT2UnPacker data, int timeout, ref CT2UnPacker bizUnPack, bool addTimeStamp) { return CT2Connection.ERR_NOSERVICE; }
        public uint GetMsgNoByTopicName(string topicName) { return 0; }
        public void Dispose() { }
    }
}

namespace hundsun.t2sdk
{
    using hundsun.mcapi;

    public partial class CT2Connection
    {
        private string mcLastError = "";

        public CT2SubscribeInterface NewSubscriber(CT2SubCallbackInterface callback, string name, int timeout, int initRecvQLen, int stepRecvQLen)
        {
            return NewSubscriberEx(callback, name, null, timeout, initRecvQLen, stepRecvQLen);
        }

        public CT2SubscribeInterface NewSubscriberEx(CT2SubCallbackInterface callback, string name, CT2SubRouteInfo route, int timeout, int initRecvQLen, int stepRecvQLen)
        {
            mcLastError = GetErrorMsg(Link == null ? ERR_NOTCONNECTED : ERR_NOSERVICE);
            return null;
        }

        public CT2PublishInterface NewPublisher(string name, int msgCount, int timeout, bool resetNo)
        {
            mcLastError = GetErrorMsg(Link == null ? ERR_NOTCONNECTED : ERR_NOSERVICE);
            return null;
        }

        /// <summary>The server's topic list; null when it offers no message centre.</summary>
        public CT2UnPacker GetTopic(bool force, int timeout)
        {
            mcLastError = GetErrorMsg(Link == null ? ERR_NOTCONNECTED : ERR_NOSERVICE);
            return null;
        }

        public string GetMCLastError()
        {
            return mcLastError;
        }
    }
}
