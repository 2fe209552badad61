/*
 * Receives topic push messages from the native subscribe interface and hands them to
 * OnReceivedPubMsgEvent handlers, either on the callback thread or through a static pool of
 * AsyncProcessor workers shared by all instances. OnReceived copies the native payload and receive
 * data into managed objects. It then either raises the event directly or wraps the message in a
 * ReceivedDataHolder, which a worker picked by topic-name hash passes back through
 * DealMessageAsyncHanlder, DealMessageWithAsync and DealMessageWithSync. The pool is reference
 * counted: each constructor counts one start and builds the pool if none exists, and each Dispose
 * counts one stop, with the last one stopping and dropping every worker. Worker count and
 * threshold settings only reach workers when the pool is next built.
 */
using System;
using System.Collections.Generic;
using hundsun.mcapi;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using TORREBEX.Log;
using System.Threading;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 订阅主题回调函数
    /// </summary>
    public class SubscribeCallback : CT2SubCallbackInterface, IDisposable
    {
        /// <summary>
        /// 推送消息回调通知
        /// </summary>
        public event OnReceivedPubMsgEventHandler OnReceivedPubMsgEvent;

        /// <summary>
        /// 推送Tick、Bar、Trend、TickAbroad等的回调通知（目前仅支持Tick行情）
        /// </summary>
        public event OnRecvTickMsgEventHandler OnRecvTickMsgEvent;

        /// <summary>
        /// 异步处理器
        /// </summary>
        private static IDictionary<Int32, AsyncProcessor<Buffering.ReceivedDataHolder>> _AsyncProcessors = null;

        /// <summary>
        /// 异步处理器锁对象
        /// </summary>
        private static readonly object _AsyncProcessorLockObject = new object();

        /// <summary>
        /// 异步处理器的启动次数
        /// </summary>
        private static Int32 _CallNumber = 0;

        /// <summary>
        /// 已接收推送消息的次数
        /// </summary>
        private Double _TestSubscriberCount;

        /// <summary>
        /// 获取是否开启异步通知
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static Boolean GetThreadPoolEnabled()
        {
            return SubscribeCallback._IsUseAsyncDeal;
        }

        /// <summary>
        /// 设置是否开启异步通知
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void SetThreadPoolEnabled(Boolean value)
        {
            SubscribeCallback._IsUseAsyncDeal = value;
        }
        /// <summary>
        /// Global default for whether messages go to the worker pool. SetWorkerCount forces it to
        /// false for a count below 1, and only SetThreadPoolEnabled sets it back to true.
        /// </summary>
        private static Boolean _IsUseAsyncDeal = true;

        /// <summary>
        /// 获取进行集合处理推送数据的个数
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static Int32 GetWorkerCount()
        {
            return SubscribeCallback._AsyncProcessorCount;
        }

        /// <summary>
        /// 设置进行集合处理推送数据的个数
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void SetWorkerCount(Int32 value)
        {
            // Settings are silently ignored while any instance is alive (_CallNumber above 0),
            // because the pool size is fixed when it is built and StopAsyncProcessor walks indices
            // 0 to _AsyncProcessorCount - 1. For example, 25 is stored as 20, and -3 is stored as
            // 0, which also turns async handling off.
            lock(_AsyncProcessorLockObject)
            {
                // 当异步处理类已经启动时，需要停止之后，才可以设置数值
                // 否则会导致设置的数值不生效
                if (_CallNumber > 0)
                {
                    return;
                }

                // 入参不正确时，将使用框架默认数值
                if (value < 0)
                {
                    SubscribeCallback._AsyncProcessorCount = 0;
                }
                else if(value > 20)
                {
                    SubscribeCallback._AsyncProcessorCount = 20;
                }
                else
                {
                    SubscribeCallback._AsyncProcessorCount = value;
                }

                // 当异步处理个数小于1的时候， 强制使用不异步。
                if (_AsyncProcessorCount < 1)
                {
                    _IsUseAsyncDeal = false;
                }
            }
        }
        /// <summary>
        /// Default of 5 workers; also the modulus used to map a topic name to a worker.
        /// </summary>
        private static Int32 _AsyncProcessorCount = 5;

        /// <summary>
        /// Returns the stored per-worker threshold, which reaches workers only when
        /// StartAsyncProcessor builds the pool.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static Int32 GetWorkerThreshold()
        {
            return SubscribeCallback._AsyncProcessorThreshold;
        }

        /// <summary>
        /// Unlike SetWorkerCount this is not blocked while the pool exists, but the new value only
        /// reaches workers when the pool is next built.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void SetWorkerThreshold(Int32 value)
        {
            lock(_AsyncProcessorLockObject)
            {                    
                SubscribeCallback._AsyncProcessorThreshold = value;
            }
        }
        /// <summary>
        /// Values of 1 or less leave each AsyncProcessor's own Threshold untouched.
        /// </summary>
        private static Int32 _AsyncProcessorThreshold = 1;

        /// <summary>
        /// 构造函数
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public SubscribeCallback()
        {
            this._TestSubscriberCount = 0d;
            this.OnReceivedPubMsgEvent = null;
            this.OnRecvTickMsgEvent = null;

            // Counts this instance as a pool user; it must be matched by one Dispose call or the
            // shared workers keep running.
            StartAsyncProcessor();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Only the last live instance actually stops the workers; earlier calls just decrement
            // the count.
            StopAsyncProcessor();
        }

        /// <summary>
        /// 推送主题消息
        /// </summary>
        /// <param name="lpSub">订阅接口对象</param>
        /// <param name="subscribeIndex">订阅索引号</param>
        /// <param name="lpData">订阅数据的地址指针</param>
        /// <param name="nLength">订阅数据的长度</param>
        /// <param name="lpRecvData">订阅的定制属性信息</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        unsafe public override void OnReceived(CT2SubscribeInterface lpSub, Int32 subscribeIndex, void *lpData, Int32 nLength, tagSubscribeRecvData lpRecvData)
        {
            // With no handler attached, the message is dropped without copying the native data.
            if (null != this.OnReceivedPubMsgEvent)
            {
                /* 将数据拷出来，供处理模块处理（用户自行定义） */
                Byte[] buffer = new Byte[nLength];
                IntPtr ptr = new IntPtr(lpData);
                // The native buffer is only valid during this callback, so it is copied first. The
                // copy is what gets queued when the message is handled later on a worker. Empty
                // data may come without a buffer, and then stays an empty array.
                if (ptr != IntPtr.Zero)
                    Marshal.Copy(ptr, buffer, 0, nLength);

                // Copies the native topic name, filter and app data now, for the same lifetime
                // reason as the payload.
                SubscribeRecvData recvData = new SubscribeRecvData(lpRecvData);

                if (T2DataHandler.GetTraceEnabled())
                {
                    String sbCallbackAppenderInfo = String.Format(T2DataHandler.ContextLogMsg.LogMsg_FileLineNumber, CommonFunction.FileLineNumber);
                    LogHelper.LogMC.LogInfo(String.Format("已接收到主题 [TopicName:{0}] Id为 [Index:{1}] 的推送消息!.", recvData.TopicName, subscribeIndex), sbCallbackAppenderInfo);
                }

                if (T2DataHandler.GetVerboseEnabled())
                {
                    // Per-instance count of messages seen while verbose logging is on; it is only
                    // used in the log line below.
                    _TestSubscriberCount = _TestSubscriberCount + 1;

                    String topicName = T2DataHandler.ContextLogMsg.LogMsg_NoData;
                    if (null != recvData && false == String.IsNullOrEmpty(recvData.TopicName))
                    {
                        topicName = recvData.TopicName;
                    }
                    LogHelper.LogMC.LogInfo(String.Format("已接收到主题 [Index:{0}] 【 {1} 】数据【 {2} 】次", subscribeIndex, topicName, _TestSubscriberCount), null);
                }
                // --------------------------------------------[测试接收端消息]

                Boolean isUseAsyncThread = _IsUseAsyncDeal;
                if (null != MC2Subscriber.WhetherUseThreadPool)
                {
                    // A per-topic decision from MC2Subscriber overrides the global switch. If it
                    // returns true while async handling was turned off, the message is still sent
                    // to the workers, unless a worker count of 0 left none to send it to.
                    isUseAsyncThread = MC2Subscriber.WhetherUseThreadPool(recvData.TopicName);
                }

                // The count check also keeps AddMsessageToAsyncProcessor from taking a modulus by
                // zero or indexing an empty pool after SetWorkerCount stored 0 workers.
                if (isUseAsyncThread && _AsyncProcessorCount > 0)
                {
                    // 异步处理通知
                    MC2ReceivedData receivedData = new MC2ReceivedData(subscribeIndex, buffer, recvData);

                    // The holder carries this instance's DealMessageWithAsync, so the static
                    // worker handler can route the message back to the callback object that
                    // received it.
                    Buffering.ReceivedDataHolder context = new Buffering.ReceivedDataHolder();
                    context.SetData(receivedData);
                    context.OnDataReceived = new OnAsyncDealHandler<MC2ReceivedData>(DealMessageWithAsync);

                    // recvData is not disposed on this path; it travels with the message to the
                    // handler.
                    this.AddMsessageToAsyncProcessor(recvData.TopicName, context);
                }
                else
                {
                    // 同步处理通知
                    this.OnReceivedPubMsgEvent(subscribeIndex, buffer, recvData);
                    // Handlers run on the native callback thread here, and their exceptions are
                    // not caught. After they return, recvData is disposed, so a handler that keeps
                    // the SubscribeRecvData object later finds null buffers and an empty
                    // TopicName; the byte arrays themselves are untouched.
                    recvData.Dispose();

                    recvData = null;
                    buffer = null;
                }
            }

        }

        /// <summary>
        /// 订阅收到推送消息，同步处理方式
        /// </summary>
        /// <param name="state">推送数据</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void DealMessageWithSync(Object state)
        {
            // Handlers are read when the worker runs, so a message queued before all handlers were
            // removed is dropped here.
            if(null == this.OnReceivedPubMsgEvent)
            {
                return;
            }

            MC2ReceivedData data = state as MC2ReceivedData;

            // 同步处理接收到的数据
            if (null == data)
            {
                LogHelper.LogMC.LogWarn("不能处理null的推送消息.", "SubscribeCallback.DealMessageWithSync()");
                return;
            }

            // Handler exceptions are logged and swallowed, so they do not leave this method and
            // reach the worker that called it.
            try
            {
                this.OnReceivedPubMsgEvent(data.SubcribeID, data.Buffer, data.AppendData);
            }
            catch(Exception ex)
            {
                LogHelper.LogMC.LogError(String.Format("调用用户注入的订阅主题业务响应接口引发异常[{0}]", ex.ToString()), "SubscribeCallback.DealMessageWithSync()");
            }
        }

        /// <summary>
        /// 推送Tick、Bar、Trend行情、TickAbroad等行情（目前仅支持Tick行情）
        /// </summary>
        /// <param name="lpSub">订阅接口对象</param>
        /// <param name="subscribeIndex">订阅索引号</param>
        /// <param name="TickMsgInfo">推送的Tick行情信息</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override void OnRecvTickMsg(CT2SubscribeInterface lpSub, Int32 subscribeIndex, String TickMsgInfo)
        {
            // Tick messages bypass the copying, logging and worker pool, and reach handlers
            // directly on the callback thread.
            if (null != this.OnRecvTickMsgEvent)
            {
                this.OnRecvTickMsgEvent(subscribeIndex, TickMsgInfo);
            }
        }

        /// <summary>
        /// 开启异步推送线程
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void StartAsyncProcessor()
        {
            // Started whatever the switch says, so every instance counts one start for its Dispose,
            // and a per-topic override or a later switch can still queue to the workers.
            lock (_AsyncProcessorLockObject)
            {
                _CallNumber = Interlocked.Increment(ref _CallNumber);

                // Later instances share the existing workers; the size and threshold of an
                // existing pool are not revisited.
                if (null != _AsyncProcessors)
                {
                    return;
                }

                // Keys are 0 to _AsyncProcessorCount - 1, matching the values the modulus in
                // AddMsessageToAsyncProcessor can produce. With a count of 0 the pool stays empty.
                _AsyncProcessors = new Dictionary<int, AsyncProcessor<Buffering.ReceivedDataHolder>>(_AsyncProcessorCount);
                for (Int32 index = 0; index < _AsyncProcessorCount; index++)
                {
                    AsyncProcessor<Buffering.ReceivedDataHolder> processer = new AsyncProcessor<Buffering.ReceivedDataHolder>();
                    processer.Index = index;
                    processer.Name = "AsyncProcessor";
                    if (_AsyncProcessorThreshold > 1)
                    {
                        processer.Threshold = _AsyncProcessorThreshold;
                    }

                    _AsyncProcessors[index] = processer;
                }

                foreach (AsyncProcessor<Buffering.ReceivedDataHolder> processer in _AsyncProcessors.Values)
                {
                    // The static handler is attached, so workers hold no reference to the instance
                    // that built the pool and keep serving other instances after it is disposed.
                    processer.OnReceived += new OnAsyncDealHandler<Buffering.ReceivedDataHolder>(DealMessageAsyncHanlder);
                    processer.Start();
                }
            }
        }

        /// <summary>
        /// 停止异步推送线程
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void StopAsyncProcessor()
        {
            lock (_AsyncProcessorLockObject)
            {
                // Each Dispose undoes one constructor start; workers stay up while any instance
                // still counts.
                _CallNumber = Interlocked.Decrement(ref _CallNumber);

                if (_CallNumber > 0)
                {
                    return;
                }

                if (null == _AsyncProcessors)
                {
                    return;
                }

                // Indexing by _AsyncProcessorCount matches the pool's keys because SetWorkerCount
                // cannot change the count while instances are alive.
                for (Int32 index = 0; index < _AsyncProcessorCount; index++)
                {
                    AsyncProcessor<Buffering.ReceivedDataHolder> processer = _AsyncProcessors[index];
                    processer.Stop();
                    processer.Dispose();
                }

                _AsyncProcessors.Clear();
                // Nulling the pool lets the next constructor rebuild it with the current count and
                // threshold.
                _AsyncProcessors = null;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void AddMsessageToAsyncProcessor(String szTopicName, Buffering.ReceivedDataHolder context)
        {
            AsyncProcessor<Buffering.ReceivedDataHolder> processer = null;

            // The cast to UInt32 keeps a negative hash non-negative before the modulus. With 5
            // workers, a hash of -7 becomes 4294967289, and 4294967289 % 5 = 4, so that topic goes
            // to worker 4 each time within this process. Messages of one topic thus stay on one
            // worker. szTopicName must not be null.
            UInt32 hashcode = (UInt32)szTopicName.GetHashCode();
            Int32 index = (Int32)(hashcode % _AsyncProcessorCount);

            lock (_AsyncProcessorLockObject)
            {
                if (_AsyncProcessors.ContainsKey(index))
                {
                    processer = _AsyncProcessors[index];
                }
                else
                {
                    processer = _AsyncProcessors[0];
                }

                // Pushing inside the lock keeps StopAsyncProcessor from disposing the pool while a
                // message is being queued.
                processer.PushMessage(context);
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void DealMessageWithAsync(Object sender, MC2ReceivedData data)
        {
            // Runs on a worker thread; data.AppendData is the SubscribeRecvData built in
            // OnReceived.
            if (T2DataHandler.GetTraceEnabled())
            {
                String sbCallbackAppenderInfo = String.Format(T2DataHandler.ContextLogMsg.LogMsg_FileLineNumber, CommonFunction.FileLineNumber);
                LogHelper.LogMC.LogInfo(String.Format("异步线程处理已接收到主题 [ID:{0}] [Name:{1}] 的推送消息!.", data.SubcribeID, data.AppendData.TopicName), sbCallbackAppenderInfo);
            }

            // 触发推送消息通知
            this.DealMessageWithSync(data);
        }

        /// <summary>
        /// Attached to every worker's OnReceived. It only unpacks the holder and calls the
        /// per-message delegate, so it needs no instance state.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private static void DealMessageAsyncHanlder(Object sender, Buffering.ReceivedDataHolder data)
        {
            if (T2DataHandler.GetTraceEnabled())
            {
                String sbCallbackAppenderInfo = String.Format(T2DataHandler.ContextLogMsg.LogMsg_FileLineNumber, CommonFunction.FileLineNumber);
                LogHelper.LogMC.LogInfo(String.Format("异步线程集合处理已接收到主题 [ID:{0}] [名称:{1}] 的推送消息!.", data.GetData().SubcribeID, data.GetData().AppendData.TopicName), sbCallbackAppenderInfo);
            }

            if (null != data.OnDataReceived)
            {
                data.OnDataReceived(sender, data.GetData());
            }
        }

    }
}
