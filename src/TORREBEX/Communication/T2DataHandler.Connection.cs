/*
 * Wraps the SDK connection for one T2DataHandler instance: it keeps tunable settings, builds
 * file-update, subscriber and publisher helpers on the live connection, and runs the init,
 * connect, reconnect and disconnect sequence. Init loads the SDK configuration file into both the
 * file and active config objects, saves it back when needed, and restarts the background workers.
 * The Connect overloads run under connectLock: they rebuild or reuse the connection, register the
 * callback, try the configured servers in turn, and then start the workers. GenerateKey sets the
 * keyGenerated flag, so the next certificate-based Connect reuses the connection that produced the
 * key instead of rebuilding it.
 */
using System;
using System.Text;
using hundsun.t2sdk;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using TORREBEX.Communication.Properties;
using App.Callbacks;
using BackgroundQueue;
using Caching.Expiring;
using FileUpdate;
namespace TORREBEX.Communication
{
    /// <summary>
    /// SDK实例对象，对SDK客户端做基础包装，用于传统的发送、订阅、推送和反订阅等功能
    /// </summary>
    public partial class T2DataHandler : IT2DataHandler, IDisposable
    {
        /// <summary>
        /// 使用默认. NET ThreadPool时的最小线程数
        /// </summary>
        [Obsolete("已废弃", true)]
        public static int ThreadPoolMinThreads
        {
            // The property is marked obsolete with error set to true, so any caller still
            // compiling against it gets a build error; the getter reads the pool's current minimum
            // into the shared static minThreads field and returns it.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                ThreadPool.GetMinThreads(out minThreads, out minThreads);
                return (minThreads);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The requested size is clamped to the MIN_THREADPOOLSIZE..MAX_THREADPOOLSIZE
                // range before it is applied. The same clamped value is used for both worker and
                // completion-port threads.
                if (value < Constants.MIN_THREADPOOLSIZE) minThreads = Constants.MIN_THREADPOOLSIZE;
                else if (value > Constants.MAX_THREADPOOLSIZE) minThreads = Constants.MAX_THREADPOOLSIZE;
                else minThreads = value;
                ThreadPool.SetMinThreads(minThreads, minThreads);
            }
        }
        /// <summary>
        /// 使用默认. NET ThreadPool时的最大线程数
        /// </summary>
        [Obsolete("已废弃", true)]
        public static int ThreadPoolMaxThreads
        {
            // This is also an obsolete-as-error property; the getter stores the pool's maximum in
            // the static maxThreads field and returns it.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                ThreadPool.GetMaxThreads(out maxThreads, out maxThreads);
                return (maxThreads);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The value is clamped to the same constants as the minimum, and the one clamped
                // number is used for both thread kinds.
                if (value < Constants.MIN_THREADPOOLSIZE) maxThreads = Constants.MIN_THREADPOOLSIZE;
                else if (value > Constants.MAX_THREADPOOLSIZE) maxThreads = Constants.MAX_THREADPOOLSIZE;
                else maxThreads = value;
                ThreadPool.SetMaxThreads(maxThreads, maxThreads);
            }
        }
        /// <summary>
        /// 是否需要自动重连主站
        /// </summary>
        public bool NeedAutoReconnect
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return autoReconnectEnabled; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { autoReconnectEnabled = value; }
        }
        /// <summary>
        /// 自动重连主站的重试间隔
        /// </summary>
        public uint AutoReconnectInterval
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return reconnectInterval; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Values outside the allowed range are ignored silently, so the previous interval
                // stays in force and no error is raised.
                if (value < Constants.MIN_AUTO_RECONNECT_INTERVAL || value > Constants.MAX_AUTO_RECONNECT_INTERVAL) return;
                // Integer division rounds the value down to a whole multiple of 500 ms; for
                // example, 1234 gives 1234 / 500 = 2, and 2 * 500 = 1000.
                reconnectInterval = value / 500 * 500;
            }
        }
        /// <summary>
        /// 自动重连主站的综合超时时间
        /// </summary>
        public uint AutoReconnectTimeOut
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return reconnectTimeout; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // As with the interval, an out-of-range timeout is dropped without any notice, and
                // an accepted one is rounded down to a multiple of 500; for example, 7999 is
                // stored as 7500.
                if (value < Constants.MIN_AUTO_RECONNECT_TIMEOUT || value > Constants.MAX_AUTO_RECONNECT_TIMEOUT) return;
                reconnectTimeout = value / 500 * 500;
            }
        }
        /// <summary>
        /// 设置接收超时的时间(单位是毫秒)
        /// </summary>
        [Obsolete("已废弃", true)]
        public uint SendTimeout
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return recvTimeoutMs; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The setter stores into recvTimeoutMs, and only when the value is within the
                // MIN_SYNSEND_TIMEOUT..MAX_SYNSEND_TIMEOUT range; any other value leaves the old
                // timeout unchanged.
                if (value < Constants.MIN_SYNSEND_TIMEOUT || value > Constants.MAX_SYNSEND_TIMEOUT) return;
                recvTimeoutMs = value;
            }
        }
        /// <summary>
        /// 获取是否已初始化
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool GetInitialed()
        {
            return initialed;
        }
        /// <summary>
        /// 设置是否已初始化
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetInitialed(bool value)
        {
            initialed = value;
        }
        /// <summary>
        /// 获取心跳间隔
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int GetHeartbeatInterval()
        {
            return heartbeatInterval;
        }
        /// <summary>
        /// 设置心跳间隔，取值限制在5000到180000之间
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetHeartbeatInterval(int value)
        {
            // The heartbeat is clamped rather than rejected. For example, 3000 is stored as 5000,
            // 200000 is stored as 180000, and 60000 is kept as it is.
            if (value > 180000) heartbeatInterval = 180000;
            else if (value < 5000) heartbeatInterval = 5000;
            else heartbeatInterval = value;
        }
        /// <summary>
        /// 获取文件服务对象
        /// </summary>
        public T2FileService FileService
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return fileService; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { fileService = value; }
        }
        /// <summary>
        /// 获取文件更新对象
        /// </summary>
        public T2FileUpdater FileUpdater
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return fileUpdater; }
        }
        /// <summary>
        /// 获取会话管理对象
        /// </summary>
        public SessionManager SessionManager
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The session manager is created on the first read and bound to this handler, so
                // every later read returns that same instance.
                if (sessionManager == null) sessionManager = new SessionManager(this);
                return sessionManager;
            }
        }
        /// <summary>
        /// 请求响应时的压缩类型
        /// </summary>
        public int CompressType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return compressType; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { compressType = value; }
        }
        /// <summary>
        /// 是否需要记录数据交互
        /// </summary>
        public bool NeedRecordMsg
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return recordMessages; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The flag is stored before the worker check. Setting it to false only clears the
                // flag; the existing recordWorker is neither stopped nor released here.
                recordMessages = value;
                if (recordMessages)
                {
                    // The worker is created and started only once. Later true assignments reuse
                    // it, so SetBufferLoop is never registered twice as a chunk handler.
                    if (recordWorker == null)
                    {
                        recordWorker = new ByteQueueWorker();
                        recordWorker.AddChunkHandler(new MessageCallback(SetBufferLoop));
                        recordWorker.Start();
                    }
                }
            }
        }

        /// <summary>
        /// 获取已记录的消息数据总数
        /// </summary>
        public int RecordCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return queueCapacity; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The record capacity is held to 1..1000; for example, 0 becomes 1, 2500 becomes
                // 1000, and 300 stays 300.
                if (value < 1) queueCapacity = 1;
                else if (value > 1000) queueCapacity = 1000;
                else queueCapacity = value;
            }
        }
        /// <summary>
        /// 是否暂停消息记录
        /// </summary>
        public bool PauseRecord
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return recordPaused; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { recordPaused = value; }
        }
        /// <summary>
        /// 是否需要将交互消息记录到文件中
        /// </summary>
        public bool NeedRecordMsgToFile
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return recordToFile; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { recordToFile = value; }
        }
        /// <summary>
        /// 消息记录存放目录，可以是绝对路径也可以是相对路径
        /// </summary>
        public string MsgRecordDirecotory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return recordDirectory; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { recordDirectory = value; }
        }
        /// <summary>
        /// 每个消息记录文件的大小，单位是KByte
        /// </summary>
        public int MsgRecordFileSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return maxFileSize; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { maxFileSize = value; }
        }
        /// <summary>
        /// 是否采用人工方式回收异步应答或广播的内存，需要业务自行在合适的时候调用CT2Buffer的Free接口来完成
        /// </summary>
        public bool ManualRecycleSyncAnswer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return manualRecycle; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { manualRecycle = value; }
        }
        /// <summary>
        /// 设置SDK与MC2连接上的消息监测周期
        /// </summary>
        public uint AsyncMonitorInterval
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return asyncMonitorInterval; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // EnsureAckTracker runs first so the tracker exists before the assignment.
                EnsureAckTracker();
                ackTracker.IntervalSeconds = value;
                // The value is read back from the tracker instead of copying the argument, so the
                // cached field always matches what the tracker actually holds after the
                // assignment.
                asyncMonitorInterval = ackTracker.IntervalSeconds;
            }
        }
        /// <summary>
        /// 获取文件更新对象
        /// </summary>
        /// <param name="topicName">监听系统消息的主题名称，缺省使用 secu.file_update</param>
        /// <param name="scanDir">扫描目录，缺省使用 .\ </param>
        /// <param name="updateDir">更新下载目录，缺省使用 update\download </param>
        /// <param name="filterDir">过滤目录，缺省使用空 </param>
        /// <param name="routerInfo">T2的子系统</param>
        /// <param name="timeout">通讯超时（单位是毫秒）</param>
        /// <returns>T2文件更新对象</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T2FileUpdater InitFileUpdater(string topicName = "secu.file_update",
                                             string scanDir = ".\\", string updateDir = "update\\download",
                                             string filterDir = "", int timeout = 30000,SubRouteInfo routerInfo = null)
        {
            // Any previous updater is disposed before the checks below. A call that later throws
            // still leaves the handler with no file updater.
            if (fileUpdater != null)
            {
                fileUpdater.Dispose();
                fileUpdater = null;
            }
            // File update is created on the live connection, so an unconnected handler fails with
            // T2UnConnected before any directory work is done.
            if (!Connected)
            {
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.T2UnConnected, Resources.LocalizedString85());
            }
            // A null, empty or whitespace-only download directory is rejected here. The scan
            // directory, by contrast, has a default and is not checked the same way.
            if (string.IsNullOrWhiteSpace(updateDir))
            {
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.IllegalPath, string.Format("{0}失败：更新目录参数无效", Resources.LocalizedString71()));
            }
            try
            {
                // NormalizeDirectory takes the path by reference and may rewrite it. The rewritten
                // scanDir is the value passed to the SDK and stored in ScanPath.
                NormalizeDirectory(ref scanDir);
            }
            catch (Exception ex)
            {
                // Any failure while preparing the scan directory is rethrown as an IllegalPath
                // error, with the original exception kept as the inner exception.
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.IllegalPath, string.Format("{0}失败：无法创建扫描目录 {1}", Resources.LocalizedString71(), ex.Message), ex);
            }
            try
            {
                // The download directory goes through the same normalization; any failure is
                // reported with its own download-directory message.
                NormalizeDirectory(ref updateDir);
            }
            catch (Exception ex)
            {
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.IllegalPath, string.Format("{0}失败：无法创建下载目录 {1}", Resources.LocalizedString71(), ex.Message), ex);
            }
            // pInfo stays null when no route is given, so NewFileUpdateEx then receives null
            // routing information.
            CT2SubRouteInfo pInfo = null;
            if(null != routerInfo)
            {
                // The public SubRouteInfo is copied field by field into the SDK's CT2SubRouteInfo
                // type, which is the type NewFileUpdateEx expects.
                pInfo = new CT2SubRouteInfo();
                pInfo.iSystemNo = routerInfo.SystemNo;
                pInfo.iSubSystemNo = routerInfo.SubSystemNo;
                pInfo.szBranchNo = routerInfo.BranchNo;
                pInfo.szCompanyNo = routerInfo.CompanyNo;
                pInfo.szOspfName = routerInfo.OspfName;
            }
            // The callback must exist before the SDK object is created, because NewFileUpdateEx
            // takes it as an argument.
            FileUpdateCallback cb = new FileUpdateCallback();
            hundsun.fileupdate.CT2FileUpdateInterface ptr =
            connection.NewFileUpdateEx(topicName, cb, scanDir, updateDir, (uint)timeout, filterDir, pInfo);
            if (ptr == null)
            {
                // A null interface from the SDK means creation failed, and the SDK's own last
                // file-update error text becomes the exception message.
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.CreateFileUpdateError, connection.GetFileUpdateLastError());
            }
            // The updater needs the callback, and the callback is told its updater right
            // afterwards. This links the two so callback events can reach the updater.
            fileUpdater = new T2FileUpdater(this, ptr, cb);
            cb.SetUpdater(fileUpdater);
            // The stored paths are the normalized ones, not the arguments as the caller passed
            // them.
            fileUpdater.ScanPath = scanDir;
            fileUpdater.SavePath = updateDir;
            return fileUpdater;
        }
        /// <summary>
        /// 获取文件更新对象（此接口对旧版本兼容，不建议使用。新版本扫描目录建议使用绝对路径）
        /// </summary>
        /// <param name="timeout">通讯超时（单位是毫秒）</param>
        /// <returns>T2文件更新对象</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T2FileUpdater InitFileUpdater(int timeout)
        {
            // As in the other overload, the old updater is released before any validation, so a
            // failure below still leaves no updater.
            if (fileUpdater != null)
            {
                fileUpdater.Dispose();
                fileUpdater = null;
            }
            if (!Connected)
            {
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.T2UnConnected, Resources.LocalizedString85());
            }
            // The topic, scan, update and filter directories all come from the "secu" section of
            // the active configuration. Only the topic has a fallback value given here.
            string szTopic = activeConfig.GetString("secu", "file_update", "secu.file_update");
            string scanDir = activeConfig.GetString("secu", "scan_dir");
            // An empty or missing scan directory falls back to the current directory.
            if (string.IsNullOrEmpty(scanDir)) scanDir = @".\";
            string updateDir = activeConfig.GetString("secu", "update_dir"); 
            string filterDir = activeConfig.GetString("secu", "filter_dir");
            // Unlike the parameter overload, this check only rejects null or empty values. A
            // whitespace-only update_dir passes on to NormalizeDirectory.
            if (string.IsNullOrEmpty(updateDir))
            {
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.IllegalPath, string.Format("{0}失败：更新目录参数无效", Resources.LocalizedString71()));
            }
            try
            {
                // Normalization may rewrite scanDir; any exception it raises is reported as an
                // IllegalPath error about the scan directory.
                NormalizeDirectory(ref scanDir);
            }
            catch (Exception ex)
            {
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.IllegalPath, string.Format("{0}失败：无法创建扫描目录 {1}", Resources.LocalizedString71(), ex.Message), ex);
            }
            try
            {
                // updateDir is normalized the same way, and a failure is reported as an
                // IllegalPath error about the download directory.
                NormalizeDirectory(ref updateDir);
            }
            catch (Exception ex)
            {
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.IllegalPath, string.Format("{0}失败：无法创建下载目录 {1}", Resources.LocalizedString71(), ex.Message), ex);
            }
            FileUpdateCallback cb = new FileUpdateCallback();
            hundsun.fileupdate.CT2FileUpdateInterface ptr = null;
            // A SubSystemNo of 0 from the file_update section selects the plain SDK call without
            // routing. Any other number is sent as subsystem-only route information.
            int subSysNo = GetConfigItemInt("file_update", "SubSystemNo");
            if (subSysNo == 0)
            {
                ptr = connection.NewFileUpdate(szTopic, cb, scanDir, updateDir, (uint)timeout, filterDir);
            }
            else
            {
                // Only iSubSystemNo is filled in. The system, branch, company and OSPF fields of
                // the route keep their defaults.
                hundsun.t2sdk.CT2SubRouteInfo subInfo = new hundsun.t2sdk.CT2SubRouteInfo();
                subInfo.iSubSystemNo = subSysNo;
                ptr = connection.NewFileUpdateEx(szTopic, cb, scanDir, updateDir, (uint)timeout, filterDir, subInfo);
            }
            
            // A null result is turned into a CreateFileUpdateError carrying the SDK's last
            // file-update error.
            if (ptr == null)
            {
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.CreateFileUpdateError, connection.GetFileUpdateLastError());
            }
            // The wiring is the same as in the other overload: the updater is built with the
            // callback, the callback is pointed back at the updater, and the normalized paths are
            // recorded.
            fileUpdater = new T2FileUpdater(this, ptr, cb);
            cb.SetUpdater(fileUpdater);
            fileUpdater.ScanPath = scanDir;
            fileUpdater.SavePath = updateDir;
            return fileUpdater;
        }
        /// <summary>
        /// 获取T2实例对象下的消息服务订阅者（在配置文件不存在的情况下根据传入参数进行相关设置）
        /// </summary>
        /// <param name="name">订阅者的参数前缀，例如MrrOutWay、MrrInWay等</param>
        /// <param name="timeout">失败重新连接MC2的间隔，单位是毫秒</param>
        /// <param name="initRecvQLen">初始的接收队列大小，至少是256</param>
        /// <param name="stepRecvQLen">接收队列步长，至少是512</param>
        /// <returns>T2实例对象下的消息服务订阅者</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2Subscriber GetSubscriber(string name, int timeout = 30000, int initRecvQLen = 256, int stepRecvQLen = 512)
        {
            // One MC2Adapter is created on first use and shared by both subscriber overloads and
            // the publisher. It is bound to this handler.
            if (mc2Adapter == null) mc2Adapter = new MC2Adapter(this);
            return (mc2Adapter.GetSubscriber(name, timeout, initRecvQLen, stepRecvQLen));
        }
        /// <summary>
        /// 获取T2实例对象下的某个订阅SubRouteInfo参数（在配置文件不存在的情况下根据传入参数进行相关设置）
        /// </summary>
        /// <param name="name">订阅者的参数前缀，例如MrrOutWay、MrrInWay等</param>
        /// <param name="subRouteInfo">订阅者的子系统路由信息</param>
        /// <param name="timeout">失败重新连接MC2的间隔，单位是毫秒</param>
        /// <param name="initRecvQLen">初始的接收队列大小，至少是256</param>
        /// <param name="stepRecvQLen">接收队列步长，至少是512</param>
        /// <returns>T2实例对象下的消息服务订阅者</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2Subscriber GetSubscriber(string name, SubRouteInfo subRouteInfo, int timeout = 30000, int initRecvQLen = 256, int stepRecvQLen = 512)
        {
            // This uses the same lazily created adapter as the other overload; only the routing
            // information passed on differs.
            if (mc2Adapter == null) mc2Adapter = new MC2Adapter(this);
            return mc2Adapter.GetSubscriber(name, subRouteInfo, timeout, initRecvQLen, stepRecvQLen);
        }

        /// <summary>
        /// 获取当前T2实例对象下的消息服务发布者（在配置文件不存在的情况下根据传入参数进行相关设置）
        /// </summary>
        /// <param name="name">发布者的参数前缀，例如MrrOutWay、MrrInWay等</param>
        /// <param name="msgCount">累计处理的消息条数，缺省情况取值10条</param>
        /// <param name="timeout">累计处理的等候时间，缺省情况取值10000毫秒</param>
        /// <param name="resetNo">是否对消息流水号整体重置，缺省情况不启动该功能</param>
        /// <returns>T2实例对象下的消息服务发布者</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2Publisher GetPublisher(string name, int msgCount = 10, int timeout = 10000, bool resetNo = false)
        {
            // The publisher is obtained from the same shared adapter that the subscriber calls
            // use.
            if (mc2Adapter == null) mc2Adapter = new MC2Adapter(this);
            return (mc2Adapter.GetPublisher(name, msgCount, timeout, resetNo));
        }
        /// <summary>
        /// 通过配置文件执行T2 SDK组件的安全链接初始化
        /// </summary>
        /// <param name="configFile">SDK配置文件</param>
        /// <param name="checkLicense">是否执行授权检查</param> 
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(string configFile = "t2sdk.ini", bool checkLicense = true)
        {
            string strModule = "初始化功能号";
            string strMsg = string.Empty;
            string strMsgLog = Resources.LocalizedString72();
            LogHelper.LogT2.LogInfo(strMsgLog, strModule);
            // Initialed is set at the start of the method, before the configuration loads. A load
            // failure below is only logged, so the handler still counts as initialized.
            Initialed = true;
            RecreateMirrorConfig();
            // The same file is loaded twice, into fileConfig and into activeConfig. Only the
            // active load's return code decides the warning and the save below.
            fileConfig.Load(configFile);
            int ret = activeConfig.Load(configFile);
            string strv = "0";
            // strv starts as "0". When CheckConfigInt reports false, the value left in strv is
            // written to servers/heartbeat_interval in the active config.
            if (!CheckConfigInt("servers", "heartbeat_interval", ref strv))
                activeConfig.SetString("servers", "heartbeat_interval", strv);
            // A nonzero load result is logged as a warning and nothing is thrown, so
            // initialization goes on with whatever the active config holds.
            if (ret != 0)
            {
                strMsg = Resources.LocalizedString48();
                strMsgLog = string.Format("初始化时，配置文件加载失败，返回值[{0}]，原因[{1}]", ret, strMsg);
                LogHelper.LogT2.LogWarn(strMsgLog, strModule);
            }
            // ConfigFile is set only after the load attempts, so SaveConfiguration below has the
            // file name to use.
            ConfigFile = configFile;
            EnsureDefaultValue(t2SdkLogDir, false);
            LoadConfiguration();
            bool bChanged = SyncLanguage();
            // The configuration is saved when the load failed or SyncLanguage reported a change;
            // otherwise the file is left untouched.
            if (ret != 0 || bChanged)
            {
                SaveConfiguration(true, null);
            }
            // License validation runs only when checkLicense is true; the single-argument Connect
            // overload calls Init with its default of true.
            if (checkLicense) ValidateLicense();            
            // Workers are stopped before they are started, so calling Init a second time always
            // stops the workers before starting them afresh.
            StopWorkers();
            StartWorkers();
        }
        /// <summary>
        /// 生成当前环境的账户密钥证书密码（原安全证书起名暂不更改，兼容老版本）
        /// </summary>
        /// <returns>当前环境的账户密钥证书密码</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GenerateKey()
        {
            // The connection is rebuilt here, and keyGenerated tells the next certificate-based
            // Connect to keep this same connection object.
            RebuildConnection();
            keyGenerated = true;
            return connection.GeneraterKey();
        }
        /// <summary>
        /// 通过账户密钥证书内容、密钥连接主站，若需要登录，必须先启动T2建立连接
        /// </summary>
        /// <param name="certBuffer">安全证书buffer内存地址</param>
        /// <param name="certPwd">安全证书密码</param>
        /// <param name="timeout">连接超时大小，缺省情况部分取值10秒</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect(byte[] certBuffer, string certPwd, uint timeout = 10000)
        {
            // A null certificate buffer or an empty password fails at once with error 1, before
            // any logging or change to reconnect state.
            if (certBuffer == null || string.IsNullOrEmpty(certPwd))
                throw new T2CommunicationException(1, "参数无效");
            string strModule = Resources.LocalizedString74();
            string strMsg = string.Empty;
            String strMsgLog = string.Format("连接T2接口参数", new object[] { });
            LogHelper.LogT2.LogInfo(strModule, strMsgLog);
            // Reconnect is paused before the lock is taken; every failure path below calls
            // ResumeReconnect before it throws.
            PauseReconnect();
            lock (connectLock)
            {
                // The connection is rebuilt only when GenerateKey has not just done so. The flag
                // is cleared right after, so the following Connect rebuilds again.
                if (!keyGenerated)
                {
                    RebuildConnection();
                }
                keyGenerated = false;
                InitializeCallback(this);
                // The connection is created from the in-memory certificate with the callback set
                // up just above. A nonzero code stops the method with the SDK's error text.
                int iResult = connection.CreateByMemCert(callback, certBuffer, certPwd);
                if (iResult != 0)
                {
                    strModule = connection.GetErrorMsg(iResult);
                    LogHelper.LogT2.LogError(strModule, strMsgLog);
                    ResumeReconnect();
                    throw new T2CommunicationException(iResult, strModule);
                }
                ConnectErrorEventArgs args = new ConnectErrorEventArgs();
                // The server list is read once for the error event arguments; the loop below then
                // updates the per-attempt fields on the same object.
                args.Servers = activeConfig.GetString("servers", "addr_list");
                int i = 0;
                // The loop makes at most ServerCount connect attempts and stops at the first
                // success. For example, with three servers where the first fails and the second
                // succeeds, Connect runs twice. With a ServerCount of 0 the loop is skipped, and
                // iResult keeps the 0 from creation.
                while (i < ServerCount)
                {
                    iResult = connection.Connect(timeout);
                    if (iResult == 0)
                    {
                        break;
                    }
                    /// 连接主站失败
                    strModule = connection.GetErrorMsg(iResult);
                    strMsg = string.Format("{0}[{1}]{2}，错误号[{3}]，{4}", new object[] { Resources.LocalizedString46(), ServerAddress, Resources.LocalizedString09(), iResult, strModule });
                    LogHelper.LogT2.LogError(strMsg, strMsgLog);
                    // With a single server, the first failure ends the loop without calling the
                    // error handler.
                    if (!MultiServers)
                    {
                        break;
                    }
                    // The handler is called once for each failed server. Its ErrorNo, ErrorInfo
                    // and Server fields are overwritten on each pass.
                    if (connectErrorHandler != null)
                    {
                        args.ErrorNo = iResult;
                        args.ErrorInfo = strModule;
                        args.Server = ServerAddress;
                        // Any nonzero return from the handler aborts the remaining attempts. The
                        // last error code is kept, so the check below throws.
                        bool bBreak = connectErrorHandler(this, args) != 0;
                        if (bBreak)
                        {
                            strModule = "人工中断连接";
                            LogHelper.LogT2.LogWarn(strModule, strMsgLog);
                            break;
                        }
                    }
                    i++;
                }
                // A nonzero iResult here means the last server attempt failed or was aborted.
                // Reconnect is resumed, and the SDK error for that code is thrown.
                if (iResult != 0)
                {
                    strModule = connection.GetErrorMsg(iResult);
                    ResumeReconnect();
                    throw new T2CommunicationException(iResult, strModule);
                }
                strMsg = string.Format("{0}[{1}]{2}", Resources.LocalizedString46(), ServerAddress, Resources.LocalizedString41());
                LogHelper.LogT2.LogInfo(strMsg, strMsgLog);
            }
            // Workers start only after a successful connect, and outside the lock.
            StartWorkers();
        }
        /// <summary>
        /// 通过安全证书连接主站，若需要登录，必须先启动T2建立连接
        /// </summary>
        /// <param name="timeout">连接超时大小，缺省情况部分取值10秒</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect(uint timeout = 10000)
        {
            // This overload follows the same steps as the certificate version, except that the
            // connection is always rebuilt and created without a certificate.
            string strModule = Resources.LocalizedString74();
            string strMsg = string.Empty;
            String strMsgLog = string.Format("连接T2接口参数", new object[] { });
            LogHelper.LogT2.LogInfo(strModule, strMsgLog);
            PauseReconnect();
            lock (connectLock)
            {
                // The rebuild here is unconditional, so any connection kept by GenerateKey is
                // replaced.
                RebuildConnection();
                InitializeCallback(this);
                // A nonzero result from Create resumes reconnect and throws before any server is
                // tried.
                int iResult = connection.Create(callback);
                if (iResult != 0)
                {
                    strModule = connection.GetErrorMsg(iResult);
                    LogHelper.LogT2.LogError(strModule, strMsgLog);
                    ResumeReconnect();
                    throw new T2CommunicationException(iResult, strModule);
                }
                ConnectErrorEventArgs args = new ConnectErrorEventArgs();
                args.Servers = activeConfig.GetString("servers", "addr_list");
                int i = 0;
                // The server loop works the same way: at most ServerCount attempts, a stop after
                // one failure when there is a single server, and an abort when the handler returns
                // nonzero.
                while (i < ServerCount)
                {
                    iResult = connection.Connect(timeout);
                    if (iResult == 0)
                    {
                        break;
                    }
                    /// 连接主站失败
                    strModule = connection.GetErrorMsg(iResult);
                    strMsg = string.Format("{0}[{1}]{2}，错误号[{3}]，{4}", new object[] { Resources.LocalizedString46(), ServerAddress, Resources.LocalizedString09(), iResult, strModule });
                    LogHelper.LogT2.LogError(strMsg, strMsgLog);
                    if (!MultiServers)
                    {
                        break;
                    }
                    if (connectErrorHandler != null)
                    {
                        args.ErrorNo = iResult;
                        args.ErrorInfo = strModule;
                        args.Server = ServerAddress;
                        bool bBreak = connectErrorHandler(this, args) != 0;
                        if (bBreak)
                        {
                            strModule = "人工中断连接";
                            LogHelper.LogT2.LogWarn(strModule, strMsgLog);
                            break;
                        }
                    }
                    i++;
                }
                // The last attempt's code decides the outcome. A failure resumes reconnect and
                // throws the SDK's error text.
                if (iResult != 0)
                {
                    strModule = connection.GetErrorMsg(iResult);
                    ResumeReconnect();
                    throw new T2CommunicationException(iResult, strModule);
                }
                strMsg = string.Format("{0}[{1}]{2}", Resources.LocalizedString46(), ServerAddress, Resources.LocalizedString41());
                LogHelper.LogT2.LogInfo(strMsg, strMsgLog);
            }
            // Workers are started once the connection is up, after the lock is released.
            StartWorkers();
        }
        /// <summary>
        /// 通过配置文件启动连接主站，若需要登录，必须先启动T2建立连接
        /// </summary>
        /// <param name="configFile">SDK配置文件</param>
        /// <param name="timeout">连接超时大小，缺省情况部分取值10秒</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect(string configFile, uint timeout = 10000)
        {
            // Init runs with license checking on, and a failed config load does not stop the
            // connect. Any exception from Init or the license check ends the call before a
            // connection is tried.
            Init(configFile);
            Connect(timeout);
        }
        /// <summary>
        /// 使用T2的重连方法，可能会修改旧T2连接对象属性，如机构号、操作员号、连接状态等
        /// </summary>
        /// <param name="timeout">连接超时大小，缺省情况部分取值10000毫秒</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReConnect(uint timeout)
        {
            string strModule = string.Format("使用T2的重连方法", new object[] { });
            string strMsgLog = Resources.LocalizedString20();
            LogHelper.LogT2.LogInfo(strMsgLog, strModule);
            // reconnectOnClose is cleared first, so closing the old connection below is not
            // handled as a drop that should reconnect on its own.
            reconnectOnClose = false;
            PauseReconnect();
            lock (connectLock)
            {
                // SyncLanguage is always evaluated first. When it or configChangedFlag reports a
                // change, the connection is rebuilt and the callback registered again, and the
                // flag is reset.
                if (SyncLanguage() || configChangedFlag)
                {
                    configChangedFlag = false;
                    RebuildConnection();
                    RegisterCallback();
                }
                else
                {
                    // Without a change, the existing connection object is closed and then
                    // reconnected, keeping its current settings.
                    Connection.Close();
                }
                // There is a single attempt with the given timeout. Unlike Connect, it does not
                // walk the server list or call the connect-error handler.
                int iResult = Connection.Connect(timeout);
                if (iResult != 0)
                {
                    // On failure, reconnect is resumed and the exception carries the full
                    // formatted log message instead of the bare SDK text.
                    string strTipsMsg = connection.GetErrorMsg(iResult);
                    strMsgLog = string.Format("{0}[{1}]{2}，错误号[{3}]，{4}", new object[] { Resources.LocalizedString82(), ServerAddress, Resources.LocalizedString09(), iResult, strTipsMsg });
                    LogHelper.LogT2.LogError(strMsgLog, strModule);
                    ResumeReconnect();
                    throw new T2CommunicationException(iResult, strMsgLog);
                }
            }
            // A successful reconnect only logs. It does not call ResumeReconnect or StartWorkers.
            strMsgLog = string.Format("{0}[{1}]{2}", Resources.LocalizedString82(), ServerAddress, Resources.LocalizedString41());
            LogHelper.LogT2.LogInfo(strMsgLog, strModule);
        }
        /// <summary>
        /// 断开当前T2的连接
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disconnect()
        {
            string strModule = Resources.LocalizedString11();
            String strMsgLog = string.Format("断开当前T2的连接", new object[] { });
            LogHelper.LogT2.LogInfo(strModule, strMsgLog);
            // A handler with no connection logs the request and returns, leaving the reconnect
            // flags as they were.
            if (Connection == null) return;
            // The flag is cleared and reconnect paused before Close, so that the close is not
            // followed by an automatic reconnect.
            reconnectOnClose = false;
            PauseReconnect();
            Connection.Close();
        }
        /// <summary>
        /// 设置用户令牌
        /// </summary>
        /// <param name="userToken">用户令牌</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUserToken(string userToken)
        {
            // The token is passed straight to the connection field, so a connection must already
            // exist.
            connection.SetUserToken(userToken);
        }
    }
}
