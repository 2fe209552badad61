/*
 * Implements the internal machinery of the T2 data handler: building and cloning SDK
 * configuration, turning an old-format license file into a license number, creating the connection
 * and wiring its callback, and running an automatic reconnect loop. The callback's close, register
 * and receive events flow into OnConnectionClosed, OnRegistered and OnMessageReceived, which pass
 * replies to general handlers and to per-packet callbacks looked up by packet ID.
 * RebuildConnection has to run before RegisterCallback, because the latter calls Create on the
 * connection the former builds. activeConfig is the configuration handed to the connection, while
 * fileConfig only receives values explicitly mirrored into it, and SaveConfigs writes both.
 * ResumeReconnect and PauseReconnect drive ReconnectLoop through reconnectSignal and the
 * reconnectPaused flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using TORREBEX.Log;
using hundsun.t2sdk;

namespace TORREBEX.Communication
{
    /// <summary>
    /// T2数据处理的封装类
    /// </summary>
    public partial class T2DataHandler : IT2DataHandler, IDisposable
    {
        #region --- 成员变量与类属性 ---

        /// <summary>
        /// 是否使用UTF8编码
        /// </summary>
        public static bool IsUseUTF8
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return useUTF8; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { useUTF8 = value; }
        }

        /// <summary>
        /// The trace and verbose flags are static, so every handler instance in the process shares
        /// them. suppressErrorLog below is per instance and only changes which unmatched replies
        /// OnMessageReceived logs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool GetTraceEnabled()
        {
            return traceEnabled;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetTraceEnabled(bool value)
        {
            traceEnabled = value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool GetVerboseEnabled()
        {
            return verboseEnabled;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetVerboseEnabled(bool value)
        {
            verboseEnabled = value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool GetSuppressErrorLog()
        {
            return suppressErrorLog;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetSuppressErrorLog(bool value)
        {
            suppressErrorLog = value;
        }

        #endregion

        #region --- 初始配制与获取 ---

        /// <summary>
        /// 通过临时文件复制一份T2配置
        /// </summary>
        /// <param name="source">源配置</param>
        /// <returns>复制得到的配置</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private hundsun.t2sdk.CT2Configinterface CloneConfigViaFile(hundsun.t2sdk.CT2Configinterface source)
        {
            // The copy is created up front so the file written by source can be loaded into it. If
            // both saves fail, it is disposed before the exception is thrown.
            hundsun.t2sdk.CT2Configinterface copy = new hundsun.t2sdk.CT2Configinterface();
            // The temporary path joins the log directory and a fixed file name by plain
            // concatenation, so LogDir needs its trailing separator for the file to land inside
            // that directory.
            string fileName = string.Format("{0}{1}", LogHelper.LogT2.LogDir, "tj4n30ARBO");

            // A Save result of 0 is taken as success. Any other value sends control to the
            // fallback directory below instead of loading the file.
            int result = source.Save(fileName);
            if (result == 0)
            {
                copy.Load(fileName);
                // The temporary file is deleted right after loading, so nothing is left on disk
                // and the next clone reuses the same name.
                File.Delete(fileName);
                return copy;
            }
            //若无权限写日志文件则输出到bin下
            fileName = string.Format("{0}{1}", Environment.CurrentDirectory, "tj4n30ARBO");

            result = source.Save(fileName);
            if (result == 0)
            {
                copy.Load(fileName);
                File.Delete(fileName);
                return copy;
            }
            // Reached only when both saves returned nonzero. The unused copy is released, the
            // failure is logged, and a T2CommunicationException with the CloneMgrConfig code ends
            // the call.
            copy.Dispose();


            string location = "T2DataHandler.cs#CopyFormalConfig";
            string logInfo = string.Format("{0} {1}", Properties.Resources.LocalizedString44(), Properties.Resources.LocalizedString09());
            LogHelper.LogT2.LogError(logInfo, location);

            throw new T2CommunicationException((int)T2DataHandlerErrorNo.CloneMgrConfig, logInfo);
        }

        /// <summary>
        /// 复制连接参数
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CopySettings(T2DataHandler source, T2DataHandler target)
        {
            // Only the reconnect, message-recording and async-receive settings are copied. The
            // configuration objects, the connection and the callbacks of either instance are not
            // touched here.
            target.MultiServers = source.MultiServers;
            target.NeedAutoReconnect = source.NeedAutoReconnect;
            target.AutoReconnectTimeOut = source.AutoReconnectTimeOut;
            target.AutoReconnectInterval = source.AutoReconnectInterval;

            target.NeedRecordMsg = source.NeedRecordMsg;
            target.RecordCount = source.RecordCount;
            target.PauseRecord = source.PauseRecord;

            target.AsyncRecvMultiThread = source.AsyncRecvMultiThread;
            target.AsyncThreadCount = source.AsyncThreadCount;
        }

        /// <summary>
        /// 从授权文件提取授权码字符串，如果提取不成功，返回空字符串。
        /// </summary>
        /// <param name="licenseFilename">授权文件名</param>
        /// <returns>授权码字符串</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string ExtractLicenseNo(string licenseFilename)
        {
            string licenseNo;
            byte[] buffer;

            // Every rejection below returns this empty string rather than throwing, so the result
            // alone does not tell a missing file from a malformed one.
            licenseNo = string.Empty;

            if (string.IsNullOrWhiteSpace(licenseFilename)) return licenseNo;
            if (!File.Exists(licenseFilename)) return licenseNo;

            buffer = File.ReadAllBytes(licenseFilename);
            if (buffer == null || buffer.Length == 0) return licenseNo;

            // Files shorter than 1024 bytes are rejected and longer ones are cut to their first
            // 1024 bytes, so every index used below falls inside a fixed 1024-byte buffer.
            if (buffer.Length < 1024) return licenseNo;

            if (buffer.Length > 1024)
            {
                Array.Resize(ref buffer, 1024);
            }

            // The first three bytes must be the ASCII letters L, I, C. buffer[3] is not checked.
            if (buffer[0] != 'L' || buffer[1] != 'I' || buffer[2] != 'C') return licenseNo;

            // Bytes 4 and 5 select two 256-byte windows that start between 256 and 511. For
            // example, buffer[4] = 10 gives firstOffset 266, so bytes 266 to 521 are used. The
            // largest reachable index is 511 + 255 = 766, below the block that starts at 768.
            uint firstOffset = buffer[4] + 256u;
            uint secondOffset = buffer[5] + 256u;

            // Each of the 256 bytes from 768 to 1023 is XORed in place with the byte at the same
            // position in both windows, so the result depends on both selector bytes.
            for (uint i = 0; i < 256; i++)
            {
                buffer[768 + i] = (byte)(buffer[768 + i] ^ buffer[firstOffset + i] ^ buffer[secondOffset + i]);
            }

            // Forcing the final byte to zero gives the buffer a terminator, although the read
            // below stops after 89 bytes (last index 856) anyway.
            buffer[buffer.Length - 1] = 0;

            // Bytes are read from index 768 up to the first zero byte or up to 89 bytes, whichever
            // comes first. Each byte becomes one char with the same code, so the result holds at
            // most 89 characters.
            for (int i = 0; i < 89; i++)
            {
                byte c = buffer[768 + i];
                if (c == 0)
                {
                    break;
                }
                licenseNo += ((char)c).ToString();
            }

            return licenseNo;
        }

        /// <summary>
        /// 网络中断事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnConnectionClosed(object sender, EventArgs e)
        {
            string logInfo = Properties.Resources.LocalizedString12();
            string location = "T2DataHandler.cs#T2Callback_OnCloseEvents";
            LogHelper.LogT2.LogInfo(logInfo, location);

            // This resets ConnectID and serverId first; they are filled again only if Connected
            // still reports a live link.
            RefreshConnectionInfo();

            // The pending requests are answered and the tracker is freed on a separate thread. That
            // thread also sets reconnectOnClose, so the reconnect check just below may run before it
            // and miss the new value.
            if (ackTracker != null)
            {
                Thread thread = new Thread(o =>
                {
                    // Because this runs on its own thread, the close notification below is raised
                    // without waiting for the pending replies to be flushed or for the tracker to
                    // shut down.
                    new PendingFlusher { owner = this, location = location }.FlushPending(null);
                    this.ackTracker.Shutdown();
                    // Clearing ackTracker makes OnMessageReceived skip its Remove call, and a
                    // later close finds no tracker and starts no further flush thread.
                    this.ackTracker = null;
                    this.reconnectOnClose = true;
                });
                thread.Start();
            }

            // Reconnect starts only when a prior registration set reconnectOnClose. The flag is
            // cleared first, so a repeated close does not trigger a second reconnect.
            if (reconnectOnClose && NeedAutoReconnect)
            {
                reconnectOnClose = false;
                ResumeReconnect();
            }

            // 触发连接关闭通知事件
            if (closeHandler != null)
            {
                logInfo = "调用关闭事件的托管实例";
                LogHelper.LogT2.LogInfo(logInfo, location);

                // The handler runs synchronously on the thread raising the close event, after any
                // reconnect has been signalled. An exception from it is not caught here.
                closeHandler.Invoke(this, e);

                logInfo = "关闭事件的托管实例调用完毕";
                LogHelper.LogT2.LogInfo(logInfo, location);
            }
        }

        /// <summary>
        /// 网络连接成功
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnRegistered(object sender, EventArgs e)
        {
            // This is set before anything else, so once a registration has happened, the next
            // close event is allowed to start an automatic reconnect.
            reconnectOnClose = true;
            string logInfo = Properties.Resources.CAQ4lduaVN();
            string location = "T2DataHandler.cs#T2Callback_OnRegisterEvents";
            LogHelper.LogT2.LogInfo(logInfo, location);

            if (registerHandler != null)
            {
                logInfo = "调用注册事件的托管实例";
                LogHelper.LogT2.LogInfo(logInfo, location);

                // This runs before RefreshConnectionInfo at the end, so the ConnectID and server
                // node name read inside the handler are not yet refreshed for this registration.
                registerHandler.Invoke(this, e);

                logInfo = "注册事件的托管实例调用完毕";
                LogHelper.LogT2.LogInfo(logInfo, location);
            }

            RefreshConnectionInfo();
        }

        /// <summary>
        /// 报文回应处理
        /// </summary>
        /// <param name="pendingList"></param>
        /// <param name="returnCode"></param>
        /// <param name="errorInfo"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DispatchPendingReplies(List<Statistics.TrafficCounters> pendingList, int returnCode, string errorInfo)
        {
            // A null or empty list returns at once. Otherwise every entry gets a synthetic reply,
            // and the list is cleared at the end so the same requests are not answered twice.
            if (pendingList == null || pendingList.Count == 0) return;

            string location = "T2DataHandler.cs#OnReceiveMsgEventForReplys";
            string logInfo = "";
            foreach (Statistics.TrafficCounters pending in pendingList)
            {
                logInfo = string.Format("在收到回应时提取到包和函数号 [{0}]-[{1}]", pending.GetBytesReceived(), pending.GetElapsedMilliseconds());
                LogHelper.LogT2.LogWarn(logInfo, location);
                // The entry's GetBytesReceived value serves as the packet ID used to find the
                // callback, and GetElapsedMilliseconds supplies the function ID written into the
                // reply.
                string packetID = pending.GetBytesReceived().ToString();
                if (packetID.Length != 0)
                {
                    Delegate callback = callbackContainer.GetOnReceivedCallbackHandler(packetID);
                    if (callback != null)
                    {
                        // The reply is a fresh message from GetT2Esbmsg carrying the IDs,
                        // returnCode and errorInfo set below, which tells the waiting callback how
                        // its request ended.
                        IT2ESBMessage message = GetT2Esbmsg(0, -1, -1, -1, -1);
                        message.FunctionID = (int)pending.GetElapsedMilliseconds();
                        message.PacketID = (int)pending.GetBytesReceived();
                        message.ReturnCode = returnCode;
                        message.ErrorInfo = errorInfo;

                        OnReceivedEventHandler handler = callback as OnReceivedEventHandler;
                        try
                        {
                            // A throwing callback is logged and the loop continues with the next
                            // entry. The finally block returns the message through ReleaseT2Esbmsg
                            // whether or not the callback succeeded.
                            try
                            {
                                handler.Invoke(this, message);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.LogT2.LogException(ex, location, HSLogLevel.Normal);
                            }
                        }
                        finally
                        {
                            ReleaseT2Esbmsg(message);
                        }
                    }
                    else
                    {
                        logInfo = string.Format("在收到回应时提取到包但找不到回调函数 [{0}]-[{1}]", pending.GetBytesReceived(), pending.GetElapsedMilliseconds());
                        LogHelper.LogT2.LogError(logInfo, location);
                    }
                }
            }

            pendingList.Clear();
        }

        /// <summary>
        /// 数据接收相关事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnMessageReceived(object sender, IT2ESBMessage message)
        {
            try
            {
                // Removing the packet ID first tells the ack tracker this request has been
                // answered. Null or disposed messages skip the removal.
                if (ackTracker != null && message != null && !message.IsDisposed)
                {
                    ackTracker.Remove(message.PacketID);
                }

                // 触发通用的T2回报事件
                if (receivedHandler != null)
                {
                    // An exception from the general handler is caught by the outer catch, which
                    // skips recording and the per-packet callback for this message.
                    receivedHandler(this, message);
                }

                // Recording runs after the general handler and before the per-packet callback. A
                // null message fails here and lands in the outer catch.
                RecordMessage(message.MsgBuffer);

                // 如果传入的包头不为空
                string packetID = message.PacketID.ToString();
                if (packetID.Length != 0)
                {
                    // 触发此包头对应的回调方法
                    Delegate callback = null;
                    // The callback container is read under sendLock, so this lookup is serialized
                    // with any other code holding that lock.
                    lock (sendLock)
                    {
                        callback = callbackContainer.GetOnReceivedCallbackHandler(packetID);
                    }
                    if (callback != null)
                    {
                        OnReceivedEventHandler handler = callback as OnReceivedEventHandler;
                        try
                        {
                            handler.Invoke(this, message);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogT2.LogException(ex, "OnT2Receive", HSLogLevel.Normal);
                        }
                    }
                    else
                    {
                        //在收到回应时提取到包但找不到回调函数
                        string info = string.Format("在收到回应时提取到包但找不到回调函数 [{0}]-[{1}]", message.PacketID, message.FunctionID);
                        // With suppression on, an unmatched reply is logged only when field 305
                        // reads 2 or 3 (0 when absent). With suppression off, every unmatched
                        // reply is logged except those for function 620006.
                        if (GetSuppressErrorLog())
                        {
                            int signType = message.GetInt(305, 0);
                            if (signType == 2 || signType == 3)
                                LogHelper.LogT2.LogError(info, "OnT2Receive");
                        }
                        else
                        {
                            if (message.FunctionID != 620006)
                                LogHelper.LogT2.LogError(info, "OnT2Receive");
                        }
                    }
                }
                else
                {
                    string info = string.Format("在收到服务端主动推送的信息时，未能从包中提取到FID_PACKRT4BP，函数号=[{0}]", message.FunctionID);
                    LogHelper.LogT2.LogWarn(info, "OnT2Receive");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogT2.LogException(ex, "OnT2Receive", HSLogLevel.Normal);
            }
        }



        #endregion

        #region --- 连接与连接管理 ---

        /// <summary>
        /// 重新创建连接使用的配置
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RecreateMirrorConfig()
        {
            // The new configuration is assigned before the old one is disposed, so activeConfig
            // never refers to a disposed object. Afterwards it holds only the auth type set below;
            // earlier settings were in the disposed object.
            hundsun.t2sdk.CT2Configinterface oldConfig = activeConfig;
            activeConfig = new hundsun.t2sdk.CT2Configinterface();
            activeConfig.SetInt(CONFIG_SECTION_CONNECTION, CONFIGITEM_AUTHTYPE, 1);

            if (oldConfig != null)
            {
                oldConfig.Dispose();
                oldConfig = null;
            }
        }

        /// <summary>
        /// 为配置项设定默认值，如果已经有值就不设定了。
        /// </summary>
        /// <param name="defaultValue">取值失败时使用的默认值</param>
        /// <param name="overwrite">保留参数</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void EnsureDefaultValue(string defaultValue, bool overwrite = false)
        {
            // A missing or empty value is replaced by defaultValue. For example, an item stored as
            // an empty string counts as unset and is overwritten, while any non-empty value stays.
            string currentValue = activeConfig.GetString(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_SOURCERESTORETYPE, null);
            if (string.IsNullOrEmpty(currentValue))
                activeConfig.SetString(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_SOURCERESTORETYPE, defaultValue);
        }

        /// <summary>
        /// 初始化连接类，需先执行一次
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RebuildConnection()
        {
            // The previous connection is closed and disposed before a new one is built, so any
            // live link ends here before its replacement exists.
            if (connection != null)
            {
                connection.Close();
                connection.Dispose();
                connection = null;
            }

            if (!string.IsNullOrWhiteSpace(Configuration.LicenseDir))
            {
                // 新版写法
                activeConfig.SetString(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_LICENSEFILE, Configuration.LicenseDir + Configuration.LicenseFile);
            }
            else
            {
                // 如果LicenseDir为空则向前兼容，使用全路径，即配置文件必须指定全路径
                activeConfig.SetString(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_LICENSEFILE, Configuration.LicenseFile);
            }

            // This reads back the path just stored, so the check covers whichever of the two forms
            // was written.
            string licenseFile = activeConfig.GetString(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_LICENSEFILE, "");
            if (File.Exists(licenseFile))
            {
                System.IO.FileInfo license = new System.IO.FileInfo(licenseFile);
                // Files of 1024 bytes or more are treated as the old format. The extracted license
                // number is stored and the file item is cleared, so the connection is built from
                // the number instead of the file. A failed extraction stores an empty string.
                if (license.Length >= 1024)
                {
                    //旧授权文件
                    string logInfo = "检测到旧授权文件，提取授权码";
                    LogHelper.LogT2.LogWarn(logInfo, "UpdateConnectionConfig");

                    string license_No = ExtractLicenseNo(licenseFile);
                    activeConfig.SetString(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_LICENSENO, license_No);
                    activeConfig.SetString(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_LICENSEFILE, "");
                }
            }

            // The connection takes activeConfig as it stands now, so configuration changes have to
            // precede this call. RegisterCallback then calls Create on this object.
            connection = new CT2Connection(activeConfig);
        }

        /// <summary>
        /// 初始化回调类，需先执行一次
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InitializeCallback(T2DataHandler handler)
        {
            // The callback is built only once per instance. Later calls keep the existing callback
            // and ignore their handler argument, so the three events are never subscribed twice.
            if (callback == null)
            {
                callback = new T2Callback();
                callback.SetDataHandler(handler);
                callback.OnCloseEvents += new OnCloseEventHandler(OnConnectionClosed);
                callback.OnRegisterEvents += new OnRegisterEventHandler(OnRegistered);
                callback.OnReceivedEvents += new OnReceivedEventHandler(OnMessageReceived);
            }
        }

        /// <summary>
        /// 创建一个连接
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RegisterCallback()
        {
            // 回调类初始化
            InitializeCallback(this);

            // Any nonzero result is logged, then turned into a T2CommunicationException carrying
            // that code and the SDK's message for it.
            int nRet = connection.Create(callback);
            if (nRet != 0)
            {
                string strError = connection.GetErrorMsg(nRet);
                string location = string.Format("T2DataHandler.cs#UpdateConnection[Line:{0}]", CommonFunction.FileLineNumber);
                
                LogHelper.LogT2.LogError(strError, location);
                throw new T2CommunicationException(nRet, strError);
            }
        }

        /// <summary>
        /// 启动自动重连（通知重连线程）
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ResumeReconnect()
        {
            // When automatic reconnect is disabled, this does nothing and leaves reconnectPaused
            // and the signal untouched.
            if (!NeedAutoReconnect) return;

            string logInfo = Properties.Resources.LocalizedString22();
            string location = "T2DataHandler.cs#DoAutoReconnect";
            LogHelper.LogT2.LogInfo(logInfo, location);
            
            // Clears reconnectPaused before setting the signal, so the woken loop does not see the pause
            // flag and exit at once.
            reconnectSignal.Reset();
            reconnectPaused = false;

            reconnectSignal.Set();
        }

        /// <summary>
        /// 停止自动重连
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void PauseReconnect()
        {
            string logInfo = Properties.Resources.LocalizedString23();
            string location = "T2DataHandler.cs#StopAutoReconnect";
            LogHelper.LogT2.LogInfo(logInfo, location);

            // Setting the pause flag before resetting the signal lets a loop already inside its
            // retry pass break out, after which it blocks again in WaitOne.
            reconnectPaused = true;
            reconnectSignal.Reset();
        }

        /// <summary>
        /// 自动重连线程
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ReconnectLoop()
        {
            int ret = 0;
            string logInfo = string.Empty;
            string location = "T2DataHandler.cs#AutoReconnectThread";

            //线程循环体
            while (reconnectSignal.WaitOne())
            {
                // A signal raised after disposal ends the thread here instead of starting another
                // reconnect pass.
                if (isDisposed) return;

                int attempt = 0;

                // 如果未连接成功，则一直连接
                while ((ConnectStatus & (int)T2ConnectionStatus.Registered) != (int)T2ConnectionStatus.Registered)
                {
                    // Retries continue until the Registered bit is set in ConnectStatus. The pause
                    // flag is checked at the start of each pass, so pausing takes effect before
                    // the next connect rather than in the middle of one.
                    if (reconnectPaused)
                    {
                        break;
                    }

                    // attempt counts passes within one wake-up, so the error handler below fires
                    // only on the first failed pass, not on each retry.
                    attempt++;
                    // Tries the servers up to ServerCount times in one pass, which a success ends.
                    // On failure it moves on only when MultiServers is set and reconnect has not
                    // been paused. Otherwise it stops the pass, and ret keeps the last error.
                    for (int index = 0; index < ServerCount; index++)
                    {
                        lock (connectLock)
                        {
                            //不需要重连
                            if (connection == null) break;

                            logInfo = string.Format("{0} {1}...", Properties.Resources.LocalizedString82(), ServerAddress);
                            LogHelper.LogT2.LogInfo(logInfo, location);

                            // Connect is given AutoReconnectTimeOut and runs while connectLock is
                            // held, so other code taking connectLock waits for the attempt to
                            // finish.
                            ret = Connection.Connect(AutoReconnectTimeOut);
                            if (ret != 0)
                            {
                                logInfo = string.Format("{0} {1}... {2} [{3}]{4}", Properties.Resources.LocalizedString82(), ServerAddress, Properties.Resources.LocalizedString09(), ret, Connection.GetErrorMsg(ret));
                                LogHelper.LogT2.LogError(logInfo, location);
                                if (MultiServers && !reconnectPaused)
                                    continue;
                                break;
                            }
                        }
                        // Reached only when Connect returned 0; it ends the pass without trying
                        // further servers.
                        break;
                    }

                    if (ret != 0)
                    {
                        if (attempt == 1)
                        {
                            if (autoReconnectErrorHandler != null)
                                autoReconnectErrorHandler.Invoke(this, null);
                        }
                        // The loop waits AutoReconnectInterval milliseconds, cast to int, before
                        // the next pass. For example, an interval of 3000 gives a three-second
                        // pause between rounds.
                        Thread.Sleep((int)AutoReconnectInterval);
                    }
                    else
                    {
                        logInfo = string.Format("{0} {1}... {2}", Properties.Resources.LocalizedString82(), ServerAddress, Properties.Resources.LocalizedString41());
                        LogHelper.LogT2.LogInfo(logInfo, location);
                        // Success leaves the retry loop and the thread returns to WaitOne. On a
                        // later wake-up, the Registered check decides whether to retry.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 取服务端地址
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private unsafe string GetServerAddressInfo()
        {
            int port = 0;
            string host = "";
            // The SDK writes the port through the pointer to the local, and the result joins host
            // and port as host:port.
            host = this.connection.GetServerAddress(&port);
            return host + ":" + port.ToString();
        }

        /// <summary>
        /// 刷新连接信息
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RefreshConnectionInfo()
        {
            // Both values are reset even when the connection is down, so after a close ConnectID
            // reads 0 and serverId is empty.
            ConnectID = 0;

            serverId = string.Empty;

            if (!Connected) return;

            try
            {
                if (this.connection != null)
                {
                    serverId = this.connection.GetServerNodeName();
                }

                //ConnectID
                if (!string.IsNullOrEmpty(SelfAddress))
                {
                    // ConnectID is parsed from the second colon-separated part of SelfAddress; for
                    // example, an address ending in :5120 gives 5120. A parse failure is
                    // swallowed, leaving ConnectID at 0 while serverId may already be set.
                    string[] arrAddress = SelfAddress.Split(':');
                    if (arrAddress.Length > 1)
                        ConnectID = int.Parse(arrAddress[1]);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 取连接状态的描述文字
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetStatusText()
        {
            // For values above 2 the loop keeps only the highest set bit: 12 (binary 1100) shifts
            // right three times to 1 and back up to 8, and 3 becomes 2. Values 0, 1 and 2 pass
            // through unchanged, so a status with several flags maps to the text of its highest
            // flag.
            int shift = 0;
            int status = ConnectStatus;
            if (status > 2)
            {
                do
                {
                    status >>= 1;
                    shift++;
                } while (status > 1);
                status <<= shift;
            }

            switch ((T2ConnectionStatus)status)
            {
                case T2ConnectionStatus.Disconnected://断开状态, 尚未建立网络连接
                    return Properties.Resources.LocalizedString36();
                case T2ConnectionStatus.Connecting://正在建立网络连接中
                    return Properties.Resources.LocalizedString35();
                case T2ConnectionStatus.Connected://已经建立网络连接
                    return Properties.Resources.LocalizedString34();
                case T2ConnectionStatus.SafeConnecting://正在进行身份验证协议
                    return Properties.Resources.LocalizedString38();
                case T2ConnectionStatus.SafeConnected://已经完成身份验证协议
                    return Properties.Resources.LocalizedString40();
                case T2ConnectionStatus.Registering://正在进行注册
                    return Properties.Resources.LocalizedString38();
                case T2ConnectionStatus.Registered://已经完成注册
                    return Properties.Resources.LocalizedString37();
                case T2ConnectionStatus.Rejected://注册失败
                    return Properties.Resources.LocalizedString39();
            }
            // A value that matches no listed case produces an empty string.
            return "";
        }

        #endregion

        #region --- 工具函数 ---

        /// <summary>
        /// 根据区域名称获取语言ID
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int GetLanguageId(string cultureName)
        {
            // Matching is exact and case-sensitive, so en-GB or an empty name falls to the default
            // and maps to zh_CN, like any unknown culture.
            switch (cultureName)
            {
                case "zh-CN"://中文
                    return LanguageCode.zh_CN;
                case "en-US"://英文
                    return LanguageCode.en;
                default:
                    return LanguageCode.zh_CN;
            }
        }

        /// <summary>
        /// 获取当前程序的语言,刷新T2配置表的语言
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool SyncLanguage()
        {
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            int intLang = 0;
            intLang = GetLanguageId(culture.Name);

            // A missing language item reads as zh_CN. For example, with UI culture en-US and no
            // stored value, en differs from zh_CN, so all three places are updated and true is
            // returned.
            int T2ConfigLang = activeConfig.GetInt(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_LANG, LanguageCode.zh_CN);
            if (intLang != T2ConfigLang)
            {
                Configuration.Lang = intLang;
                activeConfig.SetInt(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_LANG, Configuration.Lang);

                // fileConfig is updated too, so a later SaveConfigs writes the new language into
                // the saved file.
                fileConfig.SetInt(CONFIG_SECTION_CONNECTION, CONFIG_ITEM_LANG, Configuration.Lang);

                return true;
            }
            return false;
        }


        /// <summary>
        /// 检查License
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ValidateLicense()
        {
            int errCode = 0;
            string strMsg = "";
            string logInfo = "";
            string location = "T2DataHandler.cs#CheckLicenseConfig";

            // Either a license number without a file, or a file that exists at LicenseDir +
            // LicenseFile, is accepted. Both failures are logged and throw with error 10002.
            if (string.IsNullOrEmpty(Configuration.LicenseFile))
            {
                if (string.IsNullOrEmpty(Configuration.LicenseNo))
                {
                    errCode = 10002;
                    strMsg = Properties.Resources.LocalizedString03();
                    logInfo = string.Format("[{0}]{1}", errCode, strMsg);
                    LogHelper.LogT2.LogError(logInfo, location);

                    throw new T2CommunicationException(errCode, strMsg);
                }
            }
            else if (!System.IO.File.Exists(Configuration.LicenseDir + Configuration.LicenseFile))
            {
                LogHelper.LogT2.LogInfo(string.Format("输出信息：当前LicenseDir是:{0},LicenseFile是:{1}", Configuration.LicenseDir, Configuration.LicenseFile), location);
                errCode = 10002;
                strMsg = Properties.Resources.LocalizedString02();
                logInfo = string.Format("[{0}]{1}", errCode, strMsg);
                LogHelper.LogT2.LogError(logInfo, location);
                throw new T2CommunicationException(errCode, strMsg);
            }
        }

        /// <summary>
        /// 读取int信息值
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool TryGetInt(string section, string item, ref int value)
        {
            // On failure, value keeps what the caller passed in, so the caller can preset its
            // default. Convert.ToInt32 rejects text that is non-numeric or outside the int range,
            // such as 3000000000, and that also returns false.
            string text = activeConfig.GetString(section, item, null);
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            try
            {
                value = Convert.ToInt32(text);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 读取string信息值
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool GetStr(string section, string item, ref string value)
        {
            // An empty string counts as absent, so an item stored as empty leaves value unchanged
            // and returns false.
            string text = activeConfig.GetString(section, item, null);
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            value = text;
            return true;
        }

        /// <summary>
        /// 检查int信息值
        /// </summary>
        private bool CheckConfigInt(string section, string item, ref string value)
        {
            string text = activeConfig.GetString(section, item, null);
            int number;
            // int.TryParse also fails on null. On success, value gets the raw text rather than the
            // parsed number, so text with surrounding spaces such as ' 12' passes the check and
            // keeps its spaces.
            if (!int.TryParse(text, out number))
            {
                return false;
            }

            value = text;
            return true;
        }

        /// <summary>
        /// 设置int信息值
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void WriteInt(string section, string item, int value, bool enabled = true, bool syncFileConfig = false)
        {
            // With enabled false nothing is written. With syncFileConfig true, the same value also
            // goes into fileConfig, which otherwise stays as it was.
            if (enabled)
            {
                activeConfig.SetInt(section, item, value);
                if (syncFileConfig) fileConfig.SetInt(section, item, value);
            }
        }

        /// <summary>
        /// 设置string信息值
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void WriteString(string section, string item, string value, bool enabled = true, bool syncFileConfig = false)
        {
            // This follows the same rules as WriteInt, for string items.
            if (enabled)
            {
                activeConfig.SetString(section, item, value);
                if (syncFileConfig) fileConfig.SetString(section, item, value);
            }
        }


        /// <summary>
        /// 保存配置信息到文件
        /// </summary>
        /// <param name="fileName"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SaveConfigs(string fileName)
        {
            // An empty or null name skips saving. Otherwise activeConfig and then fileConfig are
            // saved to the same path, in that order.
            if (!string.IsNullOrEmpty(fileName))
            {
                activeConfig.Save(fileName);
                fileConfig.Save(fileName);
            }
        }

        #endregion
    }
}
