/*
 * Wraps an SDK subscribe interface and its callback object so callers can subscribe to and cancel
 * message topics, list the topics the system defines and receive pushed messages through .NET
 * events. The constructor stores the adapter, subscribe interface and callback, then Init creates
 * the local collections and routes the callback's publish and tick events into OnPublished and
 * OnTicked. Two views of subscriptions are kept side by side: subscriptionMap, a local map from
 * subscription number to topic name filled from successful subscribe calls, and subscribedTopics,
 * a list rebuilt from the server by RefreshSubscribedTopics after every subscribe or cancel.
 * Cancelling by name, cancelling everything and HasSubscribed all read the local map, while
 * SubscribedTopics exposes the server's list. Error numbers from the SDK calls are turned into
 * text through the adapter, logged, and rethrown as MC2Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using hundsun.t2sdk;
using hundsun.mcapi;
using System.Diagnostics;
using TORREBEX.Communication.Properties;
using System.Runtime.CompilerServices;
using TopicModel;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 消息系统订阅者对象，封装了消息系统的订阅功能
    /// </summary>
    public class MC2Subscriber : IMC2Subscriber, IDisposable
    {
        #region 私有字段、静态字段

        /// <summary>
        /// 消息系统适配器对象实例
        /// </summary>
        private MC2Adapter adapter;
        /// <summary>
        /// 回调接口对象
        /// </summary>
        private SubscribeCallback callbackInterface;
        /// <summary>
        /// 订阅接口对象
        /// </summary>
        private CT2SubscribeInterface mgrSubscribeInterface;
        /// <summary>
        /// 已订阅主题和主订阅号之间的映射
        /// </summary>
        private IDictionary<int/*索引*/, TopicEntry/*订阅项*/> subscriptionMap;
        /// <summary>
        /// 已被订阅的主题
        /// </summary>
        private List<SubscribeInfo> subscribedTopics;
        /// <summary>
        /// 当前系统中定义的主题
        /// </summary>
        private List<TopicInfo> topics;
        /// <summary>
        /// 委托容器，回调（包括同步回调和异步回调）
        /// </summary>
        private DelegateContainer container = new DelegateContainer();  // 每个订阅者拥有独立的代理队列
        /// <summary>
        /// 订阅名称
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string name;
        /// <summary>
        /// 调试用的收到消息计数
        /// </summary>
        private double index = 0;




        #endregion

        #region 构造函数
        /// <summary>
        /// 创建消息订阅者对象
        /// <para>在消息系统订阅模式下 ，由适配器类方法CreateSubscriber创建</para>
        /// </summary>
        /// <param name="adapter"></param>
        /// <param name="mgrSubscribeInterface"></param>
        /// <param name="callbackInterface"></param>
        /// <param name="bizName">订阅业务别名</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal MC2Subscriber(MC2Adapter adapter, CT2SubscribeInterface mgrSubscribeInterface,
            SubscribeCallback callbackInterface, string bizName)
        {

            // The fields must be set before Init runs, because Init attaches handlers to
            // callbackInterface and would fail on an unassigned field.
            this.adapter = adapter;
            this.callbackInterface = callbackInterface;
            this.mgrSubscribeInterface = mgrSubscribeInterface;
            this.Name = bizName;
            // The verbose switch is read only once, here; turning verbose logging on after
            // construction does not attach the counter to an existing subscriber. Removing before
            // adding keeps GetCounter attached at most once.
            if (T2DataHandler.GetVerboseEnabled())      // 处理日志输出
            {
                this.OnPublished -= GetCounter;
                this.OnPublished += GetCounter;
            }
            Init();
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 内部方法，处理日志预处理函数
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetCounter(int length, byte[] data, SubscribeRecvData subscribeRecvData)
        {
            // Counts every message that reaches OnPublished on this subscriber since construction;
            // the count is used only in the log line and is never reset.
            index++;
            // Falls back to a fixed resource text when the receive data is null or has an empty
            // topic name, so the log line always names a topic.
            string topicName = StringTable.StringResources.GetString(6124);
            if (subscribeRecvData != null && !string.IsNullOrEmpty(subscribeRecvData.TopicName))
                topicName = subscribeRecvData.TopicName;
            // The log line carries the payload's byte length, the topic name and the running
            // count, so the third message of 120 bytes on topic "T" logs 120, T and 3.
            LogHelper.LogMC.LogInfo(string.Format(StringTable.StringResources.GetString(6140), data.Length, topicName, index), null);
        }

        /// <summary>
        /// 初始化订阅者
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Init()
        {
            // Both collections start empty: subscriptionMap is filled only by successful Subscribe
            // and BatchSubscribe calls, subscribedTopics only by RefreshSubscribedTopics. The
            // topics list is not created here but on the first Topics or GetTopics call.
            this.subscriptionMap = new Dictionary<int, TopicEntry>(10);
            this.subscribedTopics = new List<SubscribeInfo>(10);
            // Wiring both callback events at construction means pushes arriving at any later time
            // pass through the private handlers to the public events, even while those events
            // still have no handlers.
            callbackInterface.OnReceivedPubMsgEvent += new OnReceivedPubMsgEventHandler(OnReceivedPubMsgEventforTest);
            callbackInterface.OnRecvTickMsgEvent += new OnRecvTickMsgEventHandler(callbackInterface_OnRecvTickMsgEvent);
        }

        /// <summary>
        /// 刷新已订阅主题
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshSubscribedTopics()
        {
            // Clearing first makes the list mirror only the server's latest answer; if the server
            // returns no rows the list ends up empty.
            subscribedTopics.Clear();
            CT2Packer p = new CT2Packer(33);
            mgrSubscribeInterface.GetSubcribeTopic(p);       // (Get)正常情况下，已订阅主题的方法调用不会失败，故没有进行对错误码的判定将错误信息抛出
            // Each row holds one subscription, read by column position 0 to 11; the order of the
            // reads below has to match the server's column layout, because a shifted index would
            // put values in the wrong properties.
            CT2UnPacker up = p.UnPack();

            // IsEOF returns an int on this unpacker, 1 meaning the cursor is past the last row.
            while (up.IsEOF() != 1)
            {
                SubscribeInfo info = new SubscribeInfo();

                info.SubcribeID = up.GetIntByIndex(0);
                // Flag columns are compared against resource marker strings and any other text
                // reads as false; the born-topic flag uses its own marker while the replace and
                // from-now flags share another.
                info.IsBornTopic = up.GetStrByIndex(1).Equals(StringTable.StringResources.GetString(6944));
                info.TopicName = up.GetStrByIndex(2);
                info.TopicNo = up.GetIntByIndex(3);
                info.FilterRaw = up.GetRawByIndexEx(4);
                info.Appdata = up.GetRawByIndexEx(5);
                info.SendInterval = up.GetIntByIndex(6);
                info.ReturnFileds = up.GetStrByIndex(7).Split('\u0002');
                info.IsReplace = up.GetStrByIndex(8).Equals(StringTable.StringResources.GetString(6956));
                info.IsFromNow = up.GetStrByIndex(9).Equals(StringTable.StringResources.GetString(6956));
                info.Status = up.GetIntByIndex(10);
                info.QueueCount = up.GetIntByIndex(11);
                up.Next();
                subscribedTopics.Add(info);
            }
            p.Dispose();
            p = null;
        }
        #endregion

        #region 事件处理

        /// <summary>
        /// <para>消息系统接收到订阅主题消息后的处理方法</para>
        /// <para>在订阅主题时，订阅对象可以通过订阅参数约定该函数接收到数据的方式。具体参见下述方法：</para>
        /// <para>Subscribe(MC2SubscribeParameter subscribeParam, uint timeout = 10000);</para>
        /// <para>MC2SubscribeParameter类参见公共类文档</para>
        /// </summary>
        /// <param name="subscribeIndex">订阅主键，即订阅时由消息系统分配的订阅号</param>
        /// <param name="data">主题消息的内容，用户可用合适的UnPacker类将其解析，详见订阅方法Subscribe(MC2SubscribeParameter subscribeParam, uint timeout = 10000)注释</param>
        /// <param name="subscribeRecvData">订阅数据结构</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnReceivedPubMsgEventforTest(int subscribeIndex, byte[] data, SubscribeRecvData subscribeRecvData)
        {
            // Tracing is checked on every message, so switching it on or off takes effect at once,
            // unlike the verbose counter fixed at construction; a null receive-data object is
            // logged with a null topic name.
            if (T2DataHandler.GetTraceEnabled())
            {
                string logLocation = string.Format(StringTable.StringResources.GetString(6962), CommonFunction.FileLineNumber);
                LogHelper.LogMC.LogInfo(string.Format(StringTable.StringResources.GetString(7074), subscribeRecvData != null ? subscribeRecvData.TopicName : null, subscribeIndex), logLocation);
            }

            // The null check avoids a NullReferenceException when nothing is attached; messages
            // that arrive with no handler are simply dropped. When verbose logging was on at
            // construction, GetCounter is one of the handlers called here.
            if (OnPublished != null)
                OnPublished(subscribeIndex, data, subscribeRecvData);

        }

        /// <summary>
        /// 回调方法 广播主题通知
        /// </summary>
        /// <param name="subscribeIndex">订阅主键，即订阅时由消息系统分配的订阅号</param>
        /// <param name="data">主题消息的内容，用户可用合适的UnPacker类将其解析，详见订阅方法Subscribe(MC2SubscribeParameter subscribeParam, uint timeout = 10000)注释</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void callbackInterface_OnRecvTickMsgEvent(int subscribeIndex, string data)
        {
            // Tick messages carry a string payload and follow the same rule: dropped when no
            // handler is attached.
            if (this.OnTicked != null)
                OnTicked(subscribeIndex, data);
        }

        #endregion

        #region 接口实现
        #region IMC2Subscriber 成员

        /// <summary>
        /// 收到订阅主题数据的回调事件
        /// </summary>
        public event OnReceivedPubMsgEventHandler OnPublished;
        /// <summary>
        /// 是否是广播通知
        /// </summary>
        public event OnRecvTickMsgEventHandler OnTicked;

        /// <summary>
        /// 获得已订阅主题
        /// </summary>
        public List<SubscribeInfo> SubscribedTopics
        {
            get
            {
                // Returns the field itself rather than a copy, so its contents change under the
                // caller at the next subscribe or cancel; it stays empty until the first
                // successful one.
                return subscribedTopics;
            }
        }

        /// <summary>
        /// 消息系统内定义的主题
        /// </summary>
        public List<TopicInfo> Topics
        {
            get
            {
                // Loads lazily with force false and a 1000 ms timeout. GetTopics always leaves the
                // field non-null, even when the server sends nothing, so an empty result is kept
                // and not retried from here; call GetTopics(true) to reload.
                if (topics == null)
                    GetTopics(false, 1000);
                return topics;
            }
        }

        /// <summary>
        /// 从Adapter类中获取ClientName
        /// <para>
        /// 获取由消息系统分配的本机访问消息系统所使用的名称
        /// </para>
        /// </summary>
        public string ClientName
        {
            // Read through from the adapter on each call; nothing is cached in this object.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return adapter.ClientName; }
        }
        /// <summary>
        /// 获取订阅者名称
        /// </summary>
        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return name; }
            // Only code in this assembly can rename the subscriber; the constructor sets it from
            // bizName.
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { name = value; }
        }
        /// <summary>
        /// 表示消息服务器地址
        /// </summary>
        public string ServerAddress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return adapter.ServerAddress; }
        }

        /// <summary>
        /// 获得当前订阅会话状态
        /// </summary>
        public MC2SessionStatus SessionStatus
        {
            // The SDK's integer status is cast straight to the enum with no range check, so a
            // value outside the enum's named members comes back as a raw number.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (MC2SessionStatus)this.mgrSubscribeInterface.GetSessionStatus(); }
        }
        #endregion

        /// <summary>
        /// 数据处理委托
        /// </summary>
        public static WhetherUseThreadPoolHandler WhetherUseThreadPool
        {
            // Static, so one handler is shared by every subscriber in the process.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return whetherUseThreadPool; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { whetherUseThreadPool = value; }
        }

        /// <summary>
        /// 订阅主题
        /// <para>
        /// 如需订阅广播消息，订阅SubscribeMode.Broadcast模式的自造主题或未被其他订阅者订阅的原始主题
        /// </para>
        /// <para>
        /// 如需订阅非广播消息，订阅SubscribeMode.UnBroadcast模式的自造主题或已被其他订阅者订阅的原始主题
        /// </para>
        /// <para>
        /// 订阅广播消息和非广播消息是两个独立的订阅管道，订阅其中一个通道的主题对另一个通道内的消息收发不产生影响。
        /// </para>
        /// <para>在消息系统订阅模式下，需要为每个订阅者选定一个独立的命名空间。</para>
        /// </summary>
        /// <param name="subscribeParam">
        /// 订阅参数，MC2SubscribeParameter类参见公共类文档
        /// </param>
        /// <param name="timeout">
        /// 订阅操作超时时间（单位毫秒）
        /// </param>
        /// <returns>
        /// 返回订阅号
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Subscribe(IMC2SubscribeParameter subscribeParam, uint timeout = 10000)
        {
            IT2UnPacker bizUnPack;

            // Delegates to the full overload with no business packer; any subscribe failure is
            // thrown from there unchanged.
            int subscribeId = Subscribe(subscribeParam, timeout, out bizUnPack);
            // This overload hands back only the subscription number, so any business reply
            // unpacker is disposed at once instead of being left to the caller.
            if (bizUnPack != null)
            {
                bizUnPack.Dispose();
                bizUnPack = null;
            }

            return subscribeId;

        }

        /// <summary>
        /// 订阅主题
        /// </summary>
        /// <param name="subscribeParam">订阅主题对象，详见公共类文档描述</param>
        /// <param name="timeout">
        /// 订阅操作超时时间（单位毫秒）        
        /// </param>
        /// <param name="bizUnPack">
        /// 订阅主题对象中设置的由用户自行校验订阅权限的订阅参数，是一个CT2UnPacker对象实例。可通过用户自行创建的包解析类解析该对象实例中的内容。如果订阅操作中没有通过订阅参数设置用户自行进行权限校验的相关主题订阅参数，该对象为null。
        /// </param>
        /// <param name="bizPack">
        /// 订阅主题对象中设置的由用户自行校验订阅权限的订阅参数，是一个CT2Packer对象实例。可通过用户自行创建的包解析类解析该对象实例中的内容。如果订阅操作中没有通过订阅参数设置用户自行进行权限校验的相关主题订阅参数，该对象为null。        
        /// </param>
        /// <returns>
        /// 返回订阅号
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Subscribe(IMC2SubscribeParameter subscribeParam, uint timeout, out IT2UnPacker bizUnPack, IT2Packer bizPack = null)
        {
            int errorNo = 0;
            string errorInfo = string.Empty;
            string message = string.Empty;
            // inerrorinfo is the location text passed with the error log entry if the subscribe
            // fails.
            string inerrorinfo = string.Format(StringTable.StringResources.GetString(6220));
            CT2UnPacker up = null;
            // The parameter must be an MC2SubscribeParameter, because the SDK call reads its
            // NativeParam.
            MC2SubscribeParameter mspara = subscribeParam as MC2SubscribeParameter;
            // When a business packer is given it must be a T2Packer, whose inner SDK packer is
            // sent with the request; null sends none.
            CT2Packer p = (bizPack == null ? null : (bizPack as T2Packer).packer);
            // The SDK returns the new subscription number when positive and an error number
            // otherwise, and fills up by reference with any business reply.
            int subscribeID = this.mgrSubscribeInterface.SubscribeTopicEx(mspara.NativeParam, timeout, ref up, p);

            // The caller owns the wrapped unpacker and is responsible for disposing it; it is null
            // when the SDK gave no reply.
            if (up != null)
                bizUnPack = new T2UnPacker(up);
            else
                bizUnPack = null;
            // On success the server list is refreshed first, so SubscribedTopics already shows the
            // new subscription when this method returns.
            if (subscribeID > 0)
            {
                RefreshSubscribedTopics();
                // Replace discards every local entry before the new one is added: with map {5:"A",
                // 7:"B"} and new number 9 for topic "C", the map ends as {9:"C"}.
                if (subscribeParam.Replace)
                {
                    subscriptionMap.Clear();
                }
                TopicEntry subscription = new TopicEntry(subscribeID, subscribeParam.TopicName);
                // Removing then adding avoids the ArgumentException Add throws on a duplicate key,
                // so a reused number ends up holding the newest topic name.
                if (subscriptionMap.Keys.Contains(subscribeID))
                    subscriptionMap.Remove(subscribeID);
                subscriptionMap.Add(subscribeID, subscription);
                return subscribeID;
            }
            else
            {
                // A non-positive return doubles as the error number; its text comes from the
                // adapter, it is logged and thrown, and neither the map nor the server list is
                // touched.
                errorNo = subscribeID;
                errorInfo = this.adapter.GetErrorMsg(errorNo);
                message = string.Format("{0} {1} 订阅异常，错误码：{2}，错误信息： {3}", TORREBEX.Communication.Properties.Resources.LocalizedString33(), subscribeParam.TopicName, errorNo, errorInfo);
                LogHelper.LogMC.LogError(message, inerrorinfo);
                throw new MC2Exception(errorNo, errorInfo);
            }
        }

        /// <summary>
        /// <para>批量订阅主题</para>
        /// </summary>
        /// <param name="topics">批量订阅参数</param>
        /// <param name="results">批量订阅参数结果</param>
        /// <param name="timeout">操作等待超时时间</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BatchSubscribe(List<BatchSubscribeParam> topics, out List<BatchSubscribeResult> results, uint timeout = 30000)
        {
            // The request rows are packed into a T2Packer, then read back through a CT2UnPacker
            // over its buffer because the SDK batch call takes an unpacker as input.
            T2Packer packer = new T2Packer();
            PackBatchSubscribeParams(topics, packer);

            CT2UnPacker cUnpacker = new CT2UnPacker(packer.PackerBuffer);
            packer.Dispose();
            T2Packer pPacker = new T2Packer();
            // pPacker receives the per-topic reply rows between BeginPack and EndPack.
            pPacker.BeginPack();
            // Zero means the batch as a whole succeeded; a non-zero number still leaves per-topic
            // rows to read.
            int errorNo = this.mgrSubscribeInterface.BatchSubscribeTopic(cUnpacker, pPacker.packer, timeout);
            pPacker.EndPack();

            // Results are parsed before pPacker is disposed, since they are read from its
            // contents.
            results = GetBatchSubscribeResults(pPacker.UnPack());

            cUnpacker.Dispose();
            pPacker.Dispose();
            // The server list is refreshed whatever errorNo is, so it reflects any topics accepted
            // before a failure.
            RefreshSubscribedTopics();

            // Every row with a positive subscription number is recorded, including during a failed
            // batch: rows with numbers 12, 0 and 14 add entries 12 and 14 and skip the middle one.
            foreach (var item in results)
            {
                int subscribeIndex = item.SubscribeIndex;
                if (subscribeIndex > 0)
                {
                    TopicEntry subscription = new TopicEntry(subscribeIndex, item.TopicName);
                    if (subscriptionMap.Keys.Contains(subscribeIndex))
                        subscriptionMap.Remove(subscribeIndex);
                    subscriptionMap.Add(subscribeIndex, subscription);
                }
            }
            // Throwing only after the map update keeps the subscriptions the server did accept
            // known locally, so they can still be cancelled by name or through CancelSubscribe().
            if (errorNo != 0)
            {
                string errorInfo = this.adapter.GetErrorMsg(errorNo);
                string message = string.Format("{0} 批量订阅异常，错误码：{1}，错误信息： {2}", TORREBEX.Communication.Properties.Resources.LocalizedString28(), errorNo, errorInfo);
                LogHelper.LogMC.LogError(message, StringTable.StringResources.GetString(6486));
                throw new MC2Exception(errorNo, errorInfo);
            }
        }

        /// <summary>
        /// 根据订阅号取消订阅
        /// </summary>
        /// <param name="subscribeID">订阅号,取消指定订阅号的订阅关系</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelSubscribe(int subscribeID)
        {
            int errorNo = 0;
            string errorInfo = string.Empty;
            string message = string.Empty;
            string inerrorinfo = string.Format(StringTable.StringResources.GetString(6518));
            // The SDK returns 0 on success and an error number otherwise.
            errorNo = this.mgrSubscribeInterface.CancelSubscribeTopic(subscribeID);
            // On failure the method throws before touching local state, so the map and server list
            // stay as they were.
            if (errorNo != 0)
            {
                errorInfo = this.adapter.GetErrorMsg(errorNo);
                message = string.Format("{0} {1} 取消订阅异常,错误码：{2}，错误信息： {3}", Resources.LocalizedString29(), subscribeID, errorNo, errorInfo);
                LogHelper.LogMC.LogError(message, inerrorinfo);
                throw new MC2Exception(errorNo, errorInfo);
            }
            // Remove on a number that was never recorded just returns false, so cancelling an
            // unknown number still succeeds once the server accepts it.
            subscriptionMap.Remove(subscribeID);
            // Refreshed after the removal so SubscribedTopics drops the cancelled entry.
            RefreshSubscribedTopics();
        }

        /// <summary>
        /// <para>根据主题名和订阅条件取消订阅</para>
        /// <para>如订阅时进行了附加条件过滤，则取消订阅时必须输入相同的附加条件</para>
        /// </summary>
        /// <param name="topicName">主题名称</param>
        /// <param name="filter">订阅条件</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelSubscribe(string topicName, MC2Filter filter)
        {
            int errorNo = 0;
            string errorInfo = string.Empty;
            string message = string.Empty;
            string inerrorinfo = string.Format(StringTable.StringResources.GetString(6670));
            // The filter must not be null, since its filterInterface is read for the SDK call.
            errorNo = this.mgrSubscribeInterface.CancelSubscribeTopicEx(topicName, filter.filterInterface);
            if (errorNo != 0)
            {
                errorInfo = this.adapter.GetErrorMsg(errorNo);
                message = string.Format("{0} {1} 取消订阅异常，错误码：{2}，错误信息： {3}", TORREBEX.Communication.Properties.Resources.LocalizedString29(), topicName, errorNo, errorInfo);
                LogHelper.LogMC.LogError(message, inerrorinfo);
                throw new MC2Exception(errorNo, errorInfo);
            }
            // The server list has to be refreshed before the loop below, which compares local
            // entries against it.
            RefreshSubscribedTopics();
            // The ids the server cancelled under this topic are those no longer in its list.
            foreach (int id in subscriptionMap.Keys.ToArray())
            {
                if (subscriptionMap[id].TopicName.Equals(topicName) && !subscribedTopics.Exists(info => info.SubcribeID == id))
                    subscriptionMap.Remove(id);
            }
        }

        /// <summary>
        ///  <para>根据主题名取消订阅</para>
        /// </summary>
        ///  <param name="topicName"> 主题名称 </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelSubscribe(string topicName)
        {
            int errorNo = 0;
            string errorInfo = string.Empty;
            string message = string.Empty;
            string inerrorinfo = string.Format(StringTable.StringResources.GetString(6780));

            // The check reads the local map only, so a topic subscribed elsewhere or never
            // recorded here throws HastSubscribed without any SDK call.
            if (!HasSubscribed(topicName))
            {
                errorNo = (int)MC2AdapterErrorNo.HastSubscribed;
                errorInfo = TORREBEX.Communication.Properties.Resources.LocalizedString30();
                message = string.Format("{0} {1} 取消订阅异常，错误码：{2}，错误信息： {3}", Resources.LocalizedString29(), topicName, errorNo, errorInfo);
                LogHelper.LogMC.LogError(message, inerrorinfo);
                throw new MC2Exception(errorNo, errorInfo);
            }

            // The values are copied first because CancelSubscribe(int) removes entries from the
            // map while this loop runs.
            TopicEntry[] subscriptions = new TopicEntry[subscriptionMap.Values.Count];
            subscriptionMap.Values.CopyTo(subscriptions, 0);

            // Each matching number is cancelled separately, with its own SDK call and refresh; the
            // first failure ends the loop, leaving earlier numbers cancelled and later ones still
            // subscribed.
            foreach (TopicEntry subscription in subscriptions)
            {
                if (subscription.TopicName.Equals(topicName))
                {
                    // 此处不捕获异常，如有异常上层同样需要处理
                    CancelSubscribe(subscription.GetKey());
                }
            }
        }  

        /// <summary>
        /// 取消所有订阅关系
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelSubscribe()
        {
            int errorNo = 0;
            string errorInfo = string.Empty;

            // A null or empty map throws NoneIsSubscribed straight away; no SDK call is made.
            if (this.subscriptionMap == null ||
                this.subscriptionMap.Keys.Count == 0)
            {
                errorNo = (int)MC2AdapterErrorNo.NoneIsSubscribed;
                errorInfo = TORREBEX.Communication.Properties.Resources.LocalizedString31();
                throw new MC2Exception(errorNo, errorInfo);
            }
            // Keys are copied because each CancelSubscribe(int) call removes its entry from the
            // map.
            int[] subscriptionIDArray = new int[subscriptionMap.Keys.Count];
            subscriptionMap.Keys.CopyTo(subscriptionIDArray, 0);
            // Cancels in key order and stops at the first failure: with numbers 3, 4 and 5, a
            // failure on 4 leaves 3 removed and 4 and 5 still subscribed.
            foreach (int subscriptionID in subscriptionIDArray)
            {
                // 此处不捕获异常，如有异常上层同样需要处理
                CancelSubscribe(subscriptionID);
            }
        }

        /// <summary>
        /// <para>订阅者目前是否已经订阅指定主题</para>
        /// </summary>
        /// <param name="topicName">主题名称</param>
        /// <returns>已订阅返回true，否则返回false</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasSubscribed(string topicName)
        {
            // Scans the local map linearly using string.Equals, which is ordinal and
            // case-sensitive, so "abc" does not match "ABC".
            foreach (TopicEntry subscription in subscriptionMap.Values)
            {
                if (subscription.TopicName.Equals(topicName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// <para>获取系统中定义的主题</para>
        /// </summary>
        /// <param name="force">是否强行刷新</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<TopicInfo> GetTopics(bool force = true, int timeout = 10000)
        {
            // With force false and a cached list, the cache is returned without calling the SDK.
            if (!force && topics != null)
                return topics;
            // The same list instance is reused so references obtained earlier through Topics see
            // the new contents; it is cleared before the fetch, so a fetch that yields nothing
            // leaves it empty.
            if (topics != null)
                topics.Clear();
            else
                topics = new List<TopicInfo>();
            
            // Both force and timeout are passed on to the SDK call.
            CT2UnPacker up = this.mgrSubscribeInterface.GetTopic(force, timeout);
            // A null unpacker gives back the cleared, empty list rather than an error.
            if (up == null)
            {
                return topics;
            }
            // An empty result is disposed and returned as an empty list before any field is read.
            if (up.IsEmpty() == 1)
            {
                up.Dispose();
                return topics;
            }//备注：当原为空时，Str之类接口会报没记录错
            // Each row becomes one TopicInfo, with its columns read by name.
            while (up.IsEOF() != 1)
            {
                TopicInfo info = new TopicInfo();
                info.TopicName = up.GetStr("PUBLISHER");
                info.TopicNo = up.GetInt("SUB_SYSID");
                info.ReliableLevel = up.GetInt("PUB_SYSID");
                info.IssuePriority = up.GetInt("STATUS");
                info.MsgLifetime = up.GetInt("FILTERTYPE");
                info.Stutas = up.GetInt("HISDATATYPE");
                info.TickStrategy = up.GetInt("ISREPAIR");
                info.BusinessVerify = up.GetInt("TYPE");
                info.Local = up.GetInt("RELIABLE");
                info.FilterField1 = up.GetStr("FILTERFIELD1");
                info.FilterField2 = up.GetStr("FILTERFIELD2");
                info.FilterField3 = up.GetStr("FILTERFIELD3");
                info.FilterField4 = up.GetStr("FILTERFIELD4");
                info.FilterField5 = up.GetStr("FILTERFIELD5");
                info.FilterField6 = up.GetStr("FILTERFIELD6");
                info.FilterField7 = up.GetStr("FILTERFIELD7");
                info.FilterField8 = up.GetStr("FILTERFIELD8");
                info.FilterField9 = up.GetStr("FILTERFIELD9");
                info.FilterField10 = up.GetStr("FILTERFIELD10");
                info.FilterField11 = up.GetStr("FILTERFIELD11");
                info.FilterField12 = up.GetStr("FILTERFIELD12");
                info.FilterField13 = up.GetStr("FILTERFIELD13");
                info.FilterField14 = up.GetStr("FILTERFIELD14");
                info.FilterField15 = up.GetStr("FILTERFIELD15");
                info.FilterField16 = up.GetStr("FILTERFIELD16");
                info.SubscribeStr = up.GetStr("WATCHSTR");
                info.PublishStr = up.GetStr("CMPSTR");

                this.topics.Add(info);

                up.Next();
            }
            // The unpacker is disposed only after all rows have been read.
            up.Dispose();
            return topics;
        }

        #endregion

        #region 批量订阅辅助方法

        /// <summary>
        /// Lays out a request table of 38 columns, which are topic name, send interval, return
        /// fields, from-now flag, append data, 16 filter field and value pairs, and a business
        /// check pack, then writes one row per item. The AddValue calls must follow the AddField
        /// order column by column; adding a column to one list and not the other shifts every later
        /// value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PackBatchSubscribeParams(List<BatchSubscribeParam> topics, T2Packer packer)
        {
            // BeginPack and EndPack bracket the whole table; fields must be declared before any
            // value is added.
            packer.BeginPack();

            packer.AddField(StringTable.StringResources.GetString(4256), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7162), T2PackerFieldType.INT, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7190), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7218), T2PackerFieldType.STRING, 16000000, 4);
            // Append data and the business check pack are the two RAW columns; send interval is
            // the one INT column and all others are strings.
            packer.AddField(StringTable.StringResources.GetString(7240), T2PackerFieldType.RAW, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4472), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7258), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4500), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7286), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4528), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7314), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4556), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7342), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4584), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7370), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4612), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7398), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4640), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7426), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4668), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7454), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4696), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7482), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4724), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7510), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4754), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7540), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4784), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7570), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4814), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7600), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4844), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7630), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4874), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7660), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(4904), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7690), T2PackerFieldType.STRING, 16000000, 4);
            packer.AddField(StringTable.StringResources.GetString(7720), T2PackerFieldType.RAW, 16000000, 4);

            // An empty list yields a table with its column header and no rows.
            foreach (BatchSubscribeParam item in topics)
            {
                packer.AddValue(item.TopicName);
                packer.AddValue(item.SendInterval);
                packer.AddValue(item.ReturnFileds);
                // The from-now flag is written as one of two resource strings; the first is the
                // same marker RefreshSubscribedTopics and GetBatchSubscribeResults read back as
                // true.
                packer.AddValue(item.IsFromNow ? StringTable.StringResources.GetString(6956) : StringTable.StringResources.GetString(7748));
                packer.AddValue(item.AppendData);
                packer.AddValue(item.FilterField1);
                packer.AddValue(item.FilterValue1);
                packer.AddValue(item.FilterField2);
                packer.AddValue(item.FilterValue2);
                packer.AddValue(item.FilterField3);
                packer.AddValue(item.FilterValue3);
                packer.AddValue(item.FilterField4);
                packer.AddValue(item.FilterValue4);
                packer.AddValue(item.FilterField5);
                packer.AddValue(item.FilterValue5);
                packer.AddValue(item.FilterField6);
                packer.AddValue(item.FilterValue6);
                packer.AddValue(item.FilterField7);
                packer.AddValue(item.FilterValue7);
                packer.AddValue(item.FilterField8);
                packer.AddValue(item.FilterValue8);
                packer.AddValue(item.FilterField9);
                packer.AddValue(item.FilterValue9);
                packer.AddValue(item.FilterField10);
                packer.AddValue(item.FilterValue10);
                packer.AddValue(item.FilterField11);
                packer.AddValue(item.FilterValue11);
                packer.AddValue(item.FilterField12);
                packer.AddValue(item.FilterValue12);
                packer.AddValue(item.FilterField13);
                packer.AddValue(item.FilterValue13);
                packer.AddValue(item.FilterField14);
                packer.AddValue(item.FilterValue14);
                packer.AddValue(item.FilterField15);
                packer.AddValue(item.FilterValue15);
                packer.AddValue(item.FilterField16);
                packer.AddValue(item.FilterValue16);
                packer.AddValue(item.BizCheckPack);
            }
            packer.EndPack();
        }

        /// <summary>
        /// Reads reply rows using the same column resource ids as PackBatchSubscribeParams, plus
        /// three reply-only columns: the subscription number, an error number and error text. The
        /// per-row error values are only copied into the results; BatchSubscribe itself acts on
        /// SubscribeIndex alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<BatchSubscribeResult> GetBatchSubscribeResults(IT2UnPacker var)
        {
            List<BatchSubscribeResult> results = new List<BatchSubscribeResult>();
            // On this wrapper IsEOF is a bool property, unlike the int-returning method on
            // CT2UnPacker.
            while (!var.IsEOF)
            {
                BatchSubscribeResult result = new BatchSubscribeResult();

                result.TopicName = var.GetStr(StringTable.StringResources.GetString(4256));
                result.SendInterval = var.GetInt(StringTable.StringResources.GetString(7162));
                result.ReturnFileds = var.GetStr(StringTable.StringResources.GetString(7190));
                // True only when the column equals the same marker string the request used for a
                // from-now flag.
                result.IsFromNow = var.GetStr(StringTable.StringResources.GetString(7218)) == StringTable.StringResources.GetString(6956);
                result.AppendData = var.GetRaw(StringTable.StringResources.GetString(7240));
                result.FilterField1 = var.GetStr(StringTable.StringResources.GetString(4472));
                result.FilterValue1 = var.GetStr(StringTable.StringResources.GetString(7258));
                result.FilterField2 = var.GetStr(StringTable.StringResources.GetString(4500));
                result.FilterValue2 = var.GetStr(StringTable.StringResources.GetString(7286));
                result.FilterField3 = var.GetStr(StringTable.StringResources.GetString(4528));
                result.FilterValue3 = var.GetStr(StringTable.StringResources.GetString(7314));
                result.FilterField4 = var.GetStr(StringTable.StringResources.GetString(4556));
                result.FilterValue4 = var.GetStr(StringTable.StringResources.GetString(7342));
                result.FilterField5 = var.GetStr(StringTable.StringResources.GetString(4584));
                result.FilterValue5 = var.GetStr(StringTable.StringResources.GetString(7370));
                result.FilterField6 = var.GetStr(StringTable.StringResources.GetString(4612));
                result.FilterValue6 = var.GetStr(StringTable.StringResources.GetString(7398));
                result.FilterField7 = var.GetStr(StringTable.StringResources.GetString(4640));
                result.FilterValue7 = var.GetStr(StringTable.StringResources.GetString(7426));
                result.FilterField8 = var.GetStr(StringTable.StringResources.GetString(4668));
                result.FilterValue8 = var.GetStr(StringTable.StringResources.GetString(7454));
                result.FilterField9 = var.GetStr(StringTable.StringResources.GetString(4696));
                result.FilterValue9 = var.GetStr(StringTable.StringResources.GetString(7482));
                result.FilterField10 = var.GetStr(StringTable.StringResources.GetString(4724));
                result.FilterValue10 = var.GetStr(StringTable.StringResources.GetString(7510));
                result.FilterField11 = var.GetStr(StringTable.StringResources.GetString(4754));
                result.FilterValue11 = var.GetStr(StringTable.StringResources.GetString(7540));
                result.FilterField12 = var.GetStr(StringTable.StringResources.GetString(4784));
                result.FilterValue12 = var.GetStr(StringTable.StringResources.GetString(7570));
                result.FilterField13 = var.GetStr(StringTable.StringResources.GetString(4814));
                result.FilterValue13 = var.GetStr(StringTable.StringResources.GetString(7600));
                result.FilterField14 = var.GetStr(StringTable.StringResources.GetString(4844));
                result.FilterValue14 = var.GetStr(StringTable.StringResources.GetString(7630));
                result.FilterField15 = var.GetStr(StringTable.StringResources.GetString(4874));
                result.FilterValue15 = var.GetStr(StringTable.StringResources.GetString(7660));
                result.FilterField16 = var.GetStr(StringTable.StringResources.GetString(4904));
                result.FilterValue16 = var.GetStr(StringTable.StringResources.GetString(7690));
                result.BizCheckPack = var.GetRaw(StringTable.StringResources.GetString(7720));
                // A positive SubscribeIndex is what BatchSubscribe treats as an accepted topic.
                result.SubscribeIndex = var.GetInt(StringTable.StringResources.GetString(7754));
                result.ErrorNo = var.GetInt(StringTable.StringResources.GetString(7786));
                result.ErrorInfo = var.GetStr(StringTable.StringResources.GetString(7804));

                results.Add(result);
                var.Next();
            }

            return results;
        }
        #endregion

        /// <summary>
        /// One value for the whole process, shared by every subscriber through
        /// WhetherUseThreadPool.
        /// </summary>
        private static WhetherUseThreadPoolHandler whetherUseThreadPool = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // CancelSubscribe() throws when nothing is subscribed and on any cancel failure;
            // swallowing that lets the SDK objects below still be disposed, though subscriptions
            // after the failing one may remain on the server.
            try
            {
                CancelSubscribe();
            }
            catch 
            { }

            // Each object is nulled after disposal so a second Dispose call skips disposing it
            // again.
            if (this.mgrSubscribeInterface != null)
            {
                this.mgrSubscribeInterface.Dispose();
                this.mgrSubscribeInterface = null;
            }
            if (this.callbackInterface != null)
            {
                this.callbackInterface.Dispose();
                this.callbackInterface = null;
            }
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        static MC2Subscriber()
        {
            // Sets the shared handler to null, the same value the field starts with.
            MC2Subscriber.whetherUseThreadPool = null;
        }
    }
}
