/*
 * Wraps a T2 data handler's middleware connection to read the topic list and to create subscribers
 * and publishers, turning native failures into logged MC2Exception throws. Publishers are cached
 * by name in a dictionary. MC2Publisher.Dispose removes its own entry from that dictionary through
 * RemovePublisher. Subscribers are created anew on each call and are not tracked. Both
 * GetSubscriber overloads, and GetPublisher on a cache miss, call EnsureConnected first, so they
 * throw on a disconnected handler before reaching the SDK. Dispose tears down every cached
 * publisher and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Permissions;

using hundsun.t2sdk;
using hundsun.mcapi;
using System.Runtime.CompilerServices;
using TORREBEX.Log;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 多结点消息中间件客户端连接器。
    /// （-1,"初始化接口对象失败,组件内部错误"）
    /// （-2,"接口输出内存缓冲区溢出"）
    /// （-3,"连接消息中间件失败"）
    /// （-4,"无可用配置服务器消息中间件地址"）
    /// （-5,"HTTP无法接收远程数据"）
    /// （-6,"远程HTTP调用无返回内容"）
    /// （-7,"HTTP无法传送数据到远程接收端"）
    /// （-8,"无有效的客户端会话消息中间件地址或端口"）
    /// （-9,"已经做了接口初始化设置"）
    /// （-10,"接口参数不匹配"）
    /// （-101,"从配置服务器获取地址时SOCKET连接失败"）
    /// （-102,"从配置服务器获取地址时SOCKET应答超时"）
    /// （-103,"从配置服务器获取地址时SOCKET通信失败"）
    /// （-104,"返回的消息中间件地址格式不正确"）
    /// （-105,"与消息中间件交互的消息格式不正确"）
    /// （-106,"解析配置文件失败"）
    /// （-107,"发送支持XA的redo-undo命令失败"）
    /// （-108,"发送不支持XA的redo命令失败"）
    /// （-109,"发送不支持XA的undo命令失败"）
    /// （-110,"执行事务超时自动回滚"）
    /// （-50,"连接消息中间件超时"）
    /// （-51,"发送消息中间件超时"）
    /// （-52,"接收消息中间件超时"）
    /// （22123,"登陆消息中间件失败,表结构错误"）
    /// （22124,"登陆消息中间件失败,表数据为空"）
    /// （22125,"登陆消息中间件失败,表数据错误"）
    /// （22126,"登陆消息中间件失败,功能表缺失"）
    /// （22127,"登陆消息中间件失败,功能表记录为空"）
    /// （22128,"登陆消息中间件失败,功能表记录错误"）
    /// （22129,"登陆消息中间件失败,功能表未实例化"）
    /// （22130,"远程消息中间件未找到匹配的ClientID"）
    /// （10803,"创建订阅者失败"）
    /// （10804,"创建发布者失败"）
    /// （10805,"订阅者未定义"）
    /// （10806,"发布者未定义"）
    /// （10807,"过滤器未实例化"）
    /// （10808,"订阅主题未定义"）
    /// （10809,"拥塞状态未定义"）
    /// （10810,"指定消息不存在"）
    /// （10812,"信箱数量已达到配置文件中定义的最大值"）
    /// （10813,"发送间隔错误"）
    /// （10814,"没有匹配的客户端"）
    /// （10815,"主题同步中"）
    /// （10816,"手工流水特性不允许发布"）
    /// （10817,"本地同步主题不允许外部发布"）
    /// （10818,"特殊处理特性不允许发布"）
    /// （10819,"指定消息个数小于最小值"）
    /// （10820,"同一终端号已经被当前用户使用"）
    /// （10821,"创建订阅者时订阅者类型错误"）
    /// （10822,"ospf路由器不存在"）
    /// （10823,"ospf路由不在路由表中"）
    /// （10824,"已经存在终端号设置为0的订阅"）
    /// （10825,"ospf与路由方向不匹配"）
    /// （10826,"请求的方法没有定义"）
    /// （10827,"调用时没有设置回调接口"）
    /// （10828,"消息量已经达到接收队列的最大值"）
    /// （10829,"当前没有最新消息"）
    /// （10830,"Spoe匹配失败"）
    /// （10831,"消息过多"）
    /// </summary>
    public class MC2Adapter
    {
        /// <summary>
        /// Cache of publishers keyed by the name passed to GetPublisher, holding one publisher per
        /// name; an entry disappears when its publisher is disposed.
        /// </summary>
        private IDictionary<string, MC2Publisher> m_dicPublisher = null;

        /// <summary>
        /// Concrete data handler that every member delegates to. It is set through an as-cast in
        /// the constructor, so it is null when the argument is some other IT2DataHandler
        /// implementation.
        /// </summary>
        private T2DataHandler t2 = null;

        /// <summary>
        /// Starts with an empty publisher cache; no connection is made or checked here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2Adapter(IT2DataHandler t2)
        {
            this.t2 = t2 as T2DataHandler;
            this.m_dicPublisher = new Dictionary<string, MC2Publisher>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Iterates over a copied list because each MC2Publisher.Dispose calls back into
            // RemovePublisher. Removing from the dictionary while enumerating its live Values
            // collection would throw InvalidOperationException.
            foreach (MC2Publisher pub in this.m_dicPublisher.Values.ToList())
            {
                if (pub != null) pub.Dispose();
            }
            // Empties the cache even for entries that no Dispose callback removed.
            this.m_dicPublisher.Clear();
        }

        /// <summary>
        /// 获取自身客户端ID，对应功能表t_mc_client中的ClientID。
        /// </summary>
        public string ClientName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Reads the client ID from the active configuration, passing the machine's host
                // name from Dns.GetHostName as the third argument to GetString.
                return this.t2.GetActiveConfig().GetString(TORREBEX.Communication.Properties.Resources.Gr911K3ZvQ(),
                                                        TORREBEX.Communication.Properties.Resources.Rr911K3ZvQ(), Dns.GetHostName());
            }
        }

        /// <summary>
        /// 获取本客户端当前使用的消息中间件可动态变更的IP地址 。
        /// </summary>
        public string ServerAddress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return t2.ServerAddress; }
        }

        /// <summary>
        /// 是否已与消息中间件连接。
        /// </summary>
        public bool Connected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.t2.Connected; }
        }

        /// <summary>
        /// 创建订阅者的超时时间(ms)
        /// </summary>
        public int CreateSubscriberTimeout
        {
            // Returns the handler's heartbeat interval as this timeout value.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.t2.GetHeartbeatInterval(); }
        }

        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <param name="errorNo"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetErrorMsg(int errorNo)
        {
            // Translates an SDK error number, such as the non-zero result of a publish call, into
            // text through the current connection.
            return this.t2.Connection.GetErrorMsg(errorNo);
        }
        /// <summary>
        /// 获取主题集合。
        /// </summary>
        /// <param name="force"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<TopicInfo> GetTopics(bool force, int timeout)
        {
            // Stays null when the SDK reports an empty result, so callers receive null rather than
            // an empty list.
            List<TopicInfo> result = null;

            CT2UnPacker unPack = this.t2.Connection.GetTopic(force, timeout);
            // IsEmpty, IsEOF and similar SDK calls return an int flag, which is compared with 1
            // for true.
            if (unPack.IsEmpty() != 1)
            {
                // Pre-sizes the list with the row count reported by the unpacker.
                result = new List<TopicInfo>((int)unPack.GetRowCount());
                // Reads one row per pass; the Next call at the end advances the cursor until IsEOF
                // reports 1.
                while (unPack.IsEOF() != 1)
                {
                    TopicInfo topic = new TopicInfo();
                    // Each field is read from the current row by the column name that its resource
                    // method returns. String columns use GetStr and numeric ones use GetInt.
                    topic.TopicName = unPack.GetStr(TORREBEX.Communication.Properties.Resources.gmc5y76XLd());
                    topic.TopicNo = unPack.GetInt(TORREBEX.Communication.Properties.Resources.wqx1loLqbT());
                    topic.ReliableLevel = unPack.GetInt(TORREBEX.Communication.Properties.Resources.oTB8SwLMya());
                    topic.IssuePriority = unPack.GetInt(TORREBEX.Communication.Properties.Resources.jGLsVELt9Q());
                    topic.MsgLifetime = unPack.GetInt(TORREBEX.Communication.Properties.Resources.UESZbNL4r4());
                    topic.Stutas = unPack.GetInt(TORREBEX.Communication.Properties.Resources.ti6tiLlP7j());
                    topic.TickStrategy = unPack.GetInt(TORREBEX.Communication.Properties.Resources.Smu9vg9vXu());
                    topic.BusinessVerify = unPack.GetInt(TORREBEX.Communication.Properties.Resources.pCHf7HfVPy());
                    topic.Local = unPack.GetInt(TORREBEX.Communication.Properties.Resources.ZhR7z5xxfC());

                    // The sixteen filter fields and the subscribe and publish strings of the topic
                    // are all read as strings.
                    topic.FilterField1 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.UXFR7PGNCZ());
                    topic.FilterField2 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.IHcT2xYBch());
                    topic.FilterField3 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.E4BcbN9Bg1());
                    topic.FilterField4 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.mXdmOt3KsU());
                    topic.FilterField5 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.uPhXZznUWj());
                    topic.FilterField6 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.JfwCziZHMO());
                    topic.FilterField7 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.XxCE1Ysytr());
                    topic.FilterField8 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.XSxGSCk4nK());
                    topic.FilterField9 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.ARE9Zkq0ew());
                    topic.FilterField10 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.XwEdwpbNSC());
                    topic.FilterField11 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.P9oQIHQIi0());
                    topic.FilterField12 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.UKPg6YgIdu());
                    topic.FilterField13 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.Pccx6ctDkp());
                    topic.FilterField14 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.A2TZGVTbq4());
                    topic.FilterField15 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.HgutvGujHc());
                    topic.FilterField16 = unPack.GetStr(TORREBEX.Communication.Properties.Resources.rFLU8ftkpH());
                    topic.SubscribeStr = unPack.GetStr(TORREBEX.Communication.Properties.Resources.WQPUiCHymZ());
                    topic.PublishStr = unPack.GetStr(TORREBEX.Communication.Properties.Resources.rWdRKEf9kQ());

                    result.Add(topic);
                    unPack.Next();
                }
            }
            // The native unpacker is disposed on both the empty and the populated path, after its
            // rows have been copied into TopicInfo objects.
            unPack.Dispose();
            return result;
        }

        /// <summary>
        /// 创建订阅者。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="timeout"></param>
        /// <param name="initRecvQLen"></param>
        /// <param name="stepRecvQLen"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2Subscriber GetSubscriber(string name,
                                           int timeout = 30000,
                                           int initRecvQLen = 256,
                                           int stepRecvQLen = 512)
        {
            // Throws MC2Exception before any SDK call when the handler is not connected.
            EnsureConnected(true, false);

            int errorNo = 0;
            string errorInfo = string.Empty;
            string log = string.Empty;
            // Source tag passed to the logger together with the failure message.
            string dataSrc = TORREBEX.Communication.Properties.Resources.Xa9WiqM4fA(); 

            // A new callback object is created for each subscriber. It is handed both to the SDK
            // and to the MC2Subscriber wrapper, so both refer to the same instance.
            SubscribeCallback cb = new SubscribeCallback();

            CT2SubscribeInterface sub = this.t2.Connection.NewSubscriber(
                    cb, name, timeout, initRecvQLen, stepRecvQLen);

            // A null subscriber is the SDK's failure signal. The detail comes from GetMCLastError
            // and is logged, then thrown with this adapter's CreateSubscriberError number.
            if (sub == null)
            {
                errorNo = (int)MC2AdapterErrorNo.CreateSubscriberError;
                errorInfo = this.t2.Connection.GetMCLastError();
                log = string.Format(TORREBEX.Communication.Properties.Resources.bCPNA0ThFq(), 
                    TORREBEX.Communication.Properties.Resources.a9TZSkkKcJ1YXZE4p4(), errorNo, errorInfo);
                LogHelper.LogMC.LogError(log, dataSrc);
                throw new MC2Exception { ErrorNo = errorNo, ErrorInfo = errorInfo };
            }

            MC2Subscriber result = new MC2Subscriber(this, sub, cb, name);
            // Queries topics through the new subscriber with a 1000 ms timeout before returning
            // it. The result is not kept here, and the route overload below skips this step.
            result.GetTopics(false, 1000);

            return result;
        }

        /// <summary>
        /// 创建订阅者，并显式指定连接到路由信息。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="subRouteInfo"></param>
        /// <param name="timeout"></param>
        /// <param name="initRecvQLen"></param>
        /// <param name="stepRecvQLen"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2Subscriber GetSubscriber(string name,
                                           SubRouteInfo subRouteInfo,
                                           int timeout = 30000,
                                           int initRecvQLen = 256,
                                           int stepRecvQLen = 512)
        {
            EnsureConnected(true, false);

            int errorNo = 0;
            string errorInfo = string.Empty;
            string log = string.Empty;
            string dataSrc = TORREBEX.Communication.Properties.Resources.z4GBVv0f0t();

            SubscribeCallback cb = new SubscribeCallback();
            // With a null subRouteInfo, the route object goes to NewSubscriberEx with its default
            // field values.
            CT2SubRouteInfo route = new CT2SubRouteInfo();
            if (subRouteInfo != null)
            {
                // Copies the system, subsystem, branch, company and OSPF name into the SDK route
                // structure field by field.
                route.iSystemNo = subRouteInfo.SystemNo;
                route.iSubSystemNo = subRouteInfo.SubSystemNo;
                route.szBranchNo = subRouteInfo.BranchNo;
                route.szCompanyNo = subRouteInfo.CompanyNo;
                route.szOspfName = subRouteInfo.OspfName;
            }

            CT2SubscribeInterface sub = this.t2.Connection.NewSubscriberEx(
                    cb, name, route, timeout, initRecvQLen, stepRecvQLen);

            // Failure handling matches the overload above: an error is logged, then MC2Exception
            // is thrown with CreateSubscriberError.
            if (sub == null)
            {
                errorNo = (int)MC2AdapterErrorNo.CreateSubscriberError;
                errorInfo = this.t2.Connection.GetMCLastError();
                log = string.Format(TORREBEX.Communication.Properties.Resources.bCPNA0ThFq(), 
                    TORREBEX.Communication.Properties.Resources.a9TZSkkKcJ1YXZE4p4(), errorNo, errorInfo);
                LogHelper.LogMC.LogError(log, dataSrc);
                throw new MC2Exception { ErrorNo = errorNo, ErrorInfo = errorInfo };
            }

            return new MC2Subscriber(this, sub, cb, name);
        }

        /// <summary>
        /// 创建发布者。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="msgCount"></param>
        /// <param name="timeout"></param>
        /// <param name="resetNo"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2Publisher GetPublisher(string name, int msgCount = 10, int timeout = 10000, bool resetNo = false)
        {
            // A cached publisher is returned as is, ignoring the msgCount, timeout and resetNo of
            // this call. This happens before the connection check below, so the cached publisher
            // is returned even while disconnected.
            if (this.m_dicPublisher.ContainsKey(name))
                return this.m_dicPublisher[name];

            EnsureConnected(false, true);

            int errorNo = 0;
            string errorInfo = string.Empty;
            string log = string.Empty;
            string dataSrc = TORREBEX.Communication.Properties.Resources.AsVMA51QLV();

            // Arguments go straight to NewPublisher; the defaults are 10 for msgCount and 10000 ms
            // for timeout.
            CT2PublishInterface pub = this.t2.Connection.NewPublisher(name, msgCount, timeout, resetNo);

            // Null means creation failed. Nothing is cached, so a later call with the same name
            // tries again.
            if (pub == null)
            {
                errorNo = (int)MC2AdapterErrorNo.CreatePublisherError;
                errorInfo = this.t2.Connection.GetMCLastError();
                log = string.Format(TORREBEX.Communication.Properties.Resources.m2cj1YB1ep(), 
                    TORREBEX.Communication.Properties.Resources.oBpKaddjj7dcjOsjJC(), errorNo, errorInfo);
                LogHelper.LogMC.LogError(log, dataSrc);
                throw new MC2Exception { ErrorNo = errorNo, ErrorInfo = errorInfo };
            }

            // Name is set on the wrapper after construction because MC2Publisher.Dispose uses it
            // to remove this very entry through RemovePublisher.
            this.m_dicPublisher[name] = new MC2Publisher(this, pub);
            this.m_dicPublisher[name].Name = name;

            return this.m_dicPublisher[name];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RemovePublisher(string name)
        {
            // Called from MC2Publisher.Dispose; a name that is not in the cache is ignored.
            if (this.m_dicPublisher.ContainsKey(name))
                this.m_dicPublisher.Remove(name);
        }

        /// <summary>
        /// 确保连接的有效性。
        /// </summary>
        /// <param name="checkSubscribe"></param>
        /// <param name="checkPublisher"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnsureConnected(bool checkSubscribe = true, bool checkPublisher = false)
        {
            int errorNo = 0;
            string errorInfo = string.Empty;
            string log = string.Empty;
            string dataSrc = TORREBEX.Communication.Properties.Resources.Yhq71s81Lm();

            // Only the handler's Connected flag is checked. When it is false, a warning is logged
            // and MC2Exception is thrown with the IstConnected error number and a resource
            // message.
            if (!this.t2.Connected)
            {
                errorNo = (int)MC2AdapterErrorNo.IstConnected;
                errorInfo = TORREBEX.Communication.Properties.Resources.Ug0SCHU7Vc();
                log = string.Format(TORREBEX.Communication.Properties.Resources.WtCY69psiS(), 
                    TORREBEX.Communication.Properties.Resources.IOEXJcWIDrV1WEiYh(), errorNo, errorInfo);
                LogHelper.LogMC.LogWarn(log, dataSrc);
                throw new MC2Exception { ErrorNo = errorNo, ErrorInfo = errorInfo };
            }
        }
    }

    /// <summary>
    /// 多结点消息中间件异常。
    /// </summary>
    public class MC2Exception : Exception
    {
        private int nErrorNo;
        /// <summary>
        /// 获取异常类型的错误序号。
        /// </summary>
        public int ErrorNo 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return nErrorNo; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { nErrorNo = value; }
        }

        /// <summary>
        /// Used with object initializers by the adapter and the publisher. Exception.Message then
        /// keeps its default text, and ErrorInfo carries the detail.
        /// </summary>
        public MC2Exception()
        {
        }

        /// <summary>
        /// Passes errorInfo to the base class as well, so Message and ErrorInfo hold the same text.
        /// </summary>
        public MC2Exception(int errorNo, string errorInfo) : base(errorInfo)
        {
            nErrorNo = errorNo;
            szErrorInfo = errorInfo;
        }

        private string szErrorInfo;
        /// <summary>
        /// 获取异常类型的错误提示信息。
        /// </summary>
        public string ErrorInfo 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return szErrorInfo; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { szErrorInfo = value; }
        }
        /// <summary>
        /// 仅返回字段ErrorNo与ErrorInfo。
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ToShortString() { return string.Format(TORREBEX.Communication.Properties.Resources.tMdVGRyg4tsX(), this.ErrorNo, this.ErrorInfo); }
    }
}
