/*
 * Copies settings from the active configuration into Configuration and the handler's own fields.
 * It also runs a pool of MessageDispatcher workers that take incoming messages in parallel, and
 * tracks outstanding requests in an expiring cache whose expiry answers them with an error.
 * Synchronous sends validate their arguments, pack the body, send, and turn each failure into a
 * T2CommunicationException. Workers and the tracker share handler state: receiveWorkers,
 * roundRobinCounter and ackTracker. Workers must be started before DispatchMessage is used, and
 * StopWorkers resets them so StartWorkers can build them again.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using App.Dispatching;
using App.Messaging;
using App.Units;
using Caching.Expiring;
using TORREBEX.Communication.Properties;
using TORREBEX.Log;
using hundsun.t2sdk;

namespace TORREBEX.Communication
{
    /// <summary>
    /// T2数据接口处理，使用该类可简单的向T2系统发送报文并接收响应
    /// </summary>
    public partial class T2DataHandler : IT2DataHandler, IDisposable
    {
        #region private methods

        /// <summary>
        /// Each setting is assigned only when GetStr or TryGetInt reports that the key was read, so
        /// absent keys leave earlier values in place; iv and sv are reused as scratch for every
        /// read.
        /// </summary>
        private void LoadConfiguration()
        {
            // Without an active configuration nothing is loaded and all current values stay.
            if (activeConfig == null)
            {
                return;
            }
            int iv = 0;
            string sv = string.Empty;

            if (GetStr(T2Constant.SECT_ACN, T2Constant.F_OPERATORNO, ref sv)) Configuration.LoginName = sv;
            if (GetStr(T2Constant.SECT_ACN, T2Constant.F_LICENSENO, ref sv)) Configuration.LicenseNo = sv;
            if (GetStr(T2Constant.SECT_ACN, T2Constant.F_LICENSEDIR, ref sv)) Configuration.LicenseDir = sv;
            // Gives a non-empty license directory a trailing separator unless it already ends with
            // DOT_DIR or the separator, so a file name can be appended directly; "lic" becomes
            // "lic" followed by CommonFunction.Sep.
            if (!String.IsNullOrEmpty(Configuration.LicenseDir))
            {
                if (!Configuration.LicenseDir.EndsWith(Constants.DOT_DIR) && !Configuration.LicenseDir.EndsWith(CommonFunction.Sep))
                {
                    Configuration.LicenseDir += CommonFunction.Sep;
                }
                CommonFunction.IsValidFilePath(Configuration.LicenseDir);
            }
            if (GetStr(T2Constant.SECT_ACN, T2Constant.F_LICENSEFILE, ref sv)) Configuration.LicenseFile = sv;
            if (GetStr(T2Constant.SECT_ACN, T2Constant.F_SERVER, ref sv)) Configuration.Servers = sv;

            // Counts servers by splitting on ';', so "a;b;c" gives 3, while a value with no ';'
            // counts as one server.
            ServerCount = 1;
            if (Configuration.Servers.Contains(";"))
            {
                ServerCount = Configuration.Servers.Split(';').Length;
            }
            if (TryGetInt(T2Constant.SECT_ACN, T2Constant.F_INITRECVBUFSIZE, ref iv)) Configuration.InitRecvBufSize = iv;
            if (TryGetInt(T2Constant.SECT_ACN, T2Constant.F_INITSENDBUFSIZE, ref iv)) Configuration.InitSendBufSize = iv;
            if (TryGetInt(T2Constant.SECT_ACN, T2Constant.F_SENDQUEUESIZE, ref iv)) Configuration.SendQueueSize = iv;
            if (TryGetInt(T2Constant.SECT_ACN, T2Constant.F_LANG, ref iv)) Configuration.Lang = iv;
            if (TryGetInt(T2Constant.SECT_ACN, T2Constant.F_SUPPORTMULTI, ref iv)) Configuration.SupportMulti = iv;
            // The existing filter list is cleared first and replaced only when the key is present,
            // so a missing key leaves it empty (or null if it never existed); "x;;y" yields the
            // two entries x and y because empty entries are removed.
            if (recordFunctionFilters != null) recordFunctionFilters.Clear();
            if (GetStr(T2Constant.SECT_ACN, T2Constant.F_CLIENTSUBJECT_EXCLUDEFN, ref sv)) {
                recordFunctionFilters = new List<string>(sv.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries));
            }
            // Same clear-then-replace pattern as the filter list; this list is filled from the
            // F_AUTORECONNECT_EXCLUDEFN key.
            if (encryptFieldNames != null) { encryptFieldNames.Clear(); }

            if (GetStr(T2Constant.SECT_ACN, T2Constant.F_AUTORECONNECT_EXCLUDEFN, ref sv))
            {
                encryptFieldNames = new List<string>(sv.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }

            // Any nonzero value is stored as 1, so 5 means enabled; the MultiServers flag is then
            // taken from Configuration even when the key was absent.
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_APP_MULTISERVER, ref iv)) Configuration.MultiServers = iv == 0 ? 0 : 1;
            MultiServers = (Configuration.MultiServers == 1);
            // Only exactly 1 turns auto-reconnect on; 2 turns it off, and Configuration mirrors
            // the resulting flag.
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_AUTORECONNECT, ref iv))
            {
                NeedAutoReconnect = (iv == 1);
                Configuration.AutoReconnect = NeedAutoReconnect ? 1 : 0;
            }
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_AUTORECONNECTINTERVAL, ref iv))
            {
                AutoReconnectInterval = (uint)iv;
                Configuration.AutoReconnectInterval = AutoReconnectInterval;
            }
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_AUTORECONNECTTIMEOUT, ref iv))
            {
                AutoReconnectTimeOut = (uint)iv;
                Configuration.AutoReconnectTimeout = AutoReconnectTimeOut;
            }
            // These three flags treat any positive value as on and zero or negative as off.
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_NEEDPUSHSERVICECONFIRM, ref iv))
            {
                SetTraceEnabled(iv > 0);
            }
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_NEEDPUSHSERVICERESPONSE, ref iv))
            {
                SetSuppressErrorLog(iv > 0);
            }
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_NEEDPUSHSERVICECLOSE, ref iv))
            {
                SetVerboseEnabled(iv > 0);
            }
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_USEUTF8, ref iv))
            {
                IsUseUTF8 = iv > 0;
            }
            // The same flag goes to the handler and to SubscribeCallback, and Configuration stores
            // what GetThreadPoolEnabled reports back rather than the raw value.
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_USETHREADPOOL, ref iv))
            {
                SetThreadPoolEnabled(iv > 0);
                SubscribeCallback.SetThreadPoolEnabled(iv > 0);
                Configuration.UseThreadPool = GetThreadPoolEnabled();
            }
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_NEEDPUSH, ref iv)) asyncRecvMultiThread = (iv == 1);
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_ASYNCTHREADCNT, ref iv)) AsyncThreadCount = iv;
            // Unlike the reads above, these use defaults, so they are always reset: recording is
            // on only for exactly 1, and the count falls back to 100.
            NeedRecordMsg = activeConfig.GetInt(T2Constant.SECT_APPLICATION, T2Constant.F_RECORDMSG, 0) == 1;
            RecordCount = activeConfig.GetInt(T2Constant.SECT_APPLICATION, T2Constant.F_RECORDCOUNT, 100);

            if (GetStr(T2Constant.SECT_APPLICATION, T2Constant.F_UPDATESERVER, ref sv)) Configuration.UpdateServer = sv;
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_LOBALARYHEARTBEAT, ref iv)) SetHeartbeatInterval(iv);

            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_MCAYSNCPROCESSORCOUNT, ref iv))
            {
                MCAsyncProcessorCount = iv;
            }
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_MCTHREADHOLDCOUNT, ref iv))
            {
                MCThresholdCnt = iv;
            }
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_HEARTBEATINTERVAL, ref iv))
            {
                SessionManager.HeartBeatInterval = iv;
            }
            if (TryGetInt(T2Constant.SECT_APPLICATION, T2Constant.F_NEEDCONFIGUPDATE, ref iv))
            {
                manualRecycle = (iv == 1);
            }

            // Proxy settings use literal key names instead of T2Constant fields.
            if (GetStr(T2Constant.SECT_PROXY, "proxy_type", ref sv)) Configuration.ProxyType = sv;
            if (GetStr(T2Constant.SECT_PROXY, "proxy_server", ref sv)) Configuration.ProxyServer = sv;
            if (TryGetInt(T2Constant.SECT_PROXY, "proxy_port", ref iv)) Configuration.ProxyPort = iv;
            if (GetStr(T2Constant.SECT_PROXY, "proxy_username", ref sv)) Configuration.ProxyUsername = sv;
            if (GetStr(T2Constant.SECT_PROXY, "proxy_password", ref sv)) Configuration.ProxyPassword = sv;
            if (GetStr(T2Constant.SECT_SELFDEFINESUBSCRIBER, T2Constant.F_SAFELEVEL, ref sv)) Configuration.SafeLevel = sv;
            if (GetStr(T2Constant.SECT_SELFDEFINESUBSCRIBER, T2Constant.F_CLIENTID, ref sv)) Configuration.ClientId = sv;
            if (GetStr(T2Constant.SECT_SELFDEFINESUBSCRIBER, T2Constant.F_COMMPWD, ref sv)) Configuration.CommPwd = sv;
            if (GetStr(T2Constant.SECT_SELFDEFINESUBSCRIBER, T2Constant.F_CERTFILE, ref sv)) Configuration.CertFile = sv;
            if (GetStr(T2Constant.SECT_SELFDEFINESUBSCRIBER, T2Constant.F_CERTPWD, ref sv)) Configuration.CertPwd = sv;
            if (GetStr(T2Constant.SECT_UPDATE, T2Constant.F_TOPICNO, ref sv)) Configuration.UpdateTopic = sv;
            if (GetStr(T2Constant.SECT_UPDATE, T2Constant.F_FILTERDIR, ref sv)) Configuration.UpdateFilterDir = sv;
            if (GetStr(T2Constant.SECT_UPDATE, T2Constant.F_SCANDIR, ref sv)) Configuration.UpdateScanDir = sv;
            if (GetStr(T2Constant.SECT_UPDATE, T2Constant.F_SAVEDIR, ref sv)) Configuration.UpdateSaveDir = sv;
            if (GetStr(T2Constant.SECT_UPDATE, T2Constant.F_MATCHVERSION, ref sv)) Configuration.UpdateMatchVersion = sv;
        }

        /// <summary>
        /// Builds asyncThreadCount dispatchers keyed 0 to n-1, but only when multi-threaded
        /// receiving is on. Both handlers are attached before Start, so each worker begins with
        /// them in place.
        /// </summary>
        private void StartWorkers()
        {
            // With multi-threaded receiving off, no workers are created.
            if (!AsyncRecvMultiThread) return;
            // Workers are created only once; a second call does nothing until StopWorkers sets
            // receiveWorkers back to null.
            if (receiveWorkers != null) return;

            receiveWorkers = new Dictionary<int, MessageDispatcher>(asyncThreadCount);
            for (int i = 0; i < asyncThreadCount; i++)
            {
                MessageDispatcher worker = new MessageDispatcher();
                worker.Id = i;
                receiveWorkers[i] = worker;
            }

            foreach (MessageDispatcher worker in receiveWorkers.Values)
            {
                worker.OnReceived += new OnReceivedEventHandler(OnMessageReceived);
                worker.AfterReceived += new ReceivedMessageHandler(ReleaseDoneMessage);
                worker.Start();
            }
        }

        /// <summary>
        /// Stops each worker before disposing it; nulling the dictionary lets a later StartWorkers
        /// build a fresh set.
        /// </summary>
        private void StopWorkers()
        {
            if (receiveWorkers == null) return;
            foreach (MessageDispatcher worker in receiveWorkers.Values)
            {
                worker.Stop();
                worker.Dispose();
            }
            receiveWorkers.Clear();
            receiveWorkers = null;
        }

        /// <summary>
        /// Picks a worker and queues the message. When field 11 exists, the worker is chosen from
        /// PacketID, so equal packet IDs always reach the same worker; otherwise it uses a
        /// thread-safe round-robin counter.
        /// </summary>
        internal void DispatchMessage(IT2ESBMessage msg)
        {
            MessageDispatcher worker = null;
            int i = 0;
            if (msg.IsExist(11))
            {
                // With 4 threads, PacketID 10 gives worker 2.
                i = msg.PacketID % AsyncThreadCount;
            }
            else
            {
                // Interlocked keeps concurrent callers from reading the same count; the first call
                // returns 1, so with 4 threads it picks worker 1.
                long count = Interlocked.Increment(ref this.roundRobinCounter);
                i = (int)(count % AsyncThreadCount);
            }
            // Any index without a worker falls back to worker 0; for example, PacketID -3 with 4
            // threads gives -3 in C#, which is not a key.
            if (receiveWorkers.ContainsKey(i))
            {
                worker = receiveWorkers[i];
            }
            else
            {
                worker = receiveWorkers[0];
            }
            worker.Enqueue(msg);
        }

        /// <summary>
        /// Runs after a worker has handled a message and returns it through ReleaseT2Esbmsg,
        /// skipping null or already disposed messages.
        /// </summary>
        private void ReleaseDoneMessage(object s, IT2ESBMessage msg)
        {
            if (msg != null && !msg.IsDisposed) ReleaseT2Esbmsg(msg);
        }

        /// <summary>
        /// Creates the expiring cache lazily with asyncMonitorInterval and hooks its expiry handler
        /// once, on creation only.
        /// </summary>
        private void EnsureAckTracker()
        {
            if (ackTracker == null)
            {
                ackTracker = new ExpiringItemCache(asyncMonitorInterval);
                ackTracker.RemoveExpiredHandler += new UnitsChangedHandler(OnRequestsExpired);
            }
        }

        /// <summary>
        /// The sender carries the list of expired request counters. Each one is answered through
        /// DispatchPendingReplies with error -5 and the connection's text for that code, with a
        /// warning logged before and after.
        /// </summary>
        private void OnRequestsExpired(object s, EventArgs e)
        {
            List<Statistics.TrafficCounters> expired = s as List<Statistics.TrafficCounters>;
            if (expired == null || expired.Count == 0) return;

            int err = -5;
            string errmsg = "CancelSubscribeInfo... ";
            string title = "CancelSubscribeInfo";
            LogHelper.LogT2.LogWarn(errmsg, title);
            DispatchPendingReplies(expired, err, connection.GetErrorMsg(err));
            errmsg = "CancelSubscribeInfo Success!";
            LogHelper.LogT2.LogWarn(errmsg, title);
        }

        /// <summary>
        /// The tracker is started, and created if needed, before the request is added, so expiry
        /// checking is running for it.
        /// </summary>
        private void TrackRequest(Statistics.TrafficCounters request)
        {
            StartAckTracker();
            ackTracker.Add(request);
        }

        private void StartAckTracker()
        {
            EnsureAckTracker();
            if (ackTracker != null)
            {
                ackTracker.Start();
            }
        }

        /// <summary>
        /// Pausing keeps the cache and its tracked requests; StartAckTracker resumes it.
        /// </summary>
        private void PauseAckTracker()
        {
            if (ackTracker != null)
            {
                ackTracker.Pause();
            }
        }

        /// <summary>
        /// Sends and checks the reply without requiring a result set in the body.
        /// </summary>
        private void SendRequest(ref IT2ESBMessage msg, List<string> fieldNames, List<object> values, int timeout)
        {
            SendAndCheck(ref msg, fieldNames, values, timeout, false);
        }

        /// <summary>
        /// Sends a request synchronously and throws T2CommunicationException on bad input, packing
        /// failure, a nonzero return code, a nonzero error number or, when checkResultSet is set, a
        /// missing or short body.
        /// </summary>
        private void SendAndCheck(ref IT2ESBMessage msg, List<string> fieldNames, List<object> values, int timeout, bool checkResultSet)
        {
            const string MethodName = "DoSyncSend";
            int errn = 0;
            string errmsg = string.Empty;
            string errLog = string.Empty;
            // Accepts only a non-null message with FunctionID above 0, a timeout above 0, and
            // fieldNames and values both null or both non-null with equal counts; 3 names with 2
            // values, or names with null values, are rejected as IllegalInparameter.
            if (!(msg != null && msg.FunctionID > 0 && ((fieldNames != null || values == null) && (fieldNames == null || values != null) && (fieldNames == null || values == null || fieldNames.Count == values.Count)) && timeout > 0))
            {
                errn = (int)T2DataHandlerErrorNo.IllegalInparameter;
                errmsg = Resources.LocalizedString73();
                errLog = errmsg;
                LogHelper.LogT2.LogError(errLog, MethodName);
                throw new T2CommunicationException(msg != null ? msg.FunctionID : 0, errn, errmsg);
            }
            // A body is packed only when field names are given; otherwise the message's existing
            // MsgBody is sent unchanged.
            if (fieldNames != null)
            {
                T2Packer packer = GetT2Packer() as T2Packer;
                try
                {
                    packer.BeginPack();
                    packer.AddFields(fieldNames, values);
                    packer.EndPack();
                }
                catch (hundsun.t2sdk.T2PackerException e)
                {
                    // The packer is released on the failure path too, before the exception is
                    // thrown.
                    ReleaseT2Packer(packer);
                    errn = (int)T2DataHandlerErrorNo.BuildPackerError;
                    errmsg = string.Format("{0}:{1}", Resources.LocalizedString43(), e.ToShortString());
                    errLog = errmsg;
                    LogHelper.LogT2.LogError(errLog, MethodName);
                    throw new T2CommunicationException(msg.FunctionID, errn, errmsg);
                }
                msg.MsgBody = packer.PackerBuffer;
                ReleaseT2Packer(packer);
            }
            // SyncSend takes msg by ref, so the checks below read the message it leaves there.
            SyncSend(ref msg, (uint)timeout);
            if (msg.ReturnCode != 0)
            {
                // Error details are taken from the reply body when it parses as an error packet,
                // and otherwise from the message's ErrorNo and ErrorInfo.
                if (msg.MsgBody == null || !TryParseErrorPacket(msg.MsgBody, out errn, out errmsg))
                {
                    errn = msg.ErrorNo;
                    errmsg = msg.ErrorInfo;
                }
                errLog = string.Format("{0}:ReturnCode:{1},ErrorNo:{2},Errmsg:{3}", Resources.LocalizedString75(), msg.ReturnCode, errn, errmsg);
                LogHelper.LogT2.LogError(errLog, MethodName);
                throw new T2CommunicationException(msg.FunctionID, msg.ReturnCode, errn, errmsg);
            }
            // A zero return code with a nonzero error number still counts as failure.
            if (msg.ErrorNo != 0)
            {
                errn = msg.ErrorNo;
                errmsg = msg.ErrorInfo;
                errLog = string.Format("{0}:ReturnCode:{1},ErrorNo:{2},Errmsg:{3}", Resources.LocalizedString76(), msg.ReturnCode, errn, errmsg);
                LogHelper.LogT2.LogError(errLog, MethodName);
                throw new T2CommunicationException(msg.FunctionID, msg.ReturnCode, errn, errmsg);
            }
            if (checkResultSet)
            {
                // A body shorter than 20 bytes is rejected as empty or illegal, the same minimum
                // TryParseErrorPacket uses.
                if (msg.MsgBody == null || msg.MsgBody.Length < 20)
                {
                    errn = (int)T2DataHandlerErrorNo.EmptyOrIllegalMsgBody;
                    errmsg = string.Format("{0}", Resources.LocalizedString47());
                    errLog = errmsg;
                    LogHelper.LogT2.LogError(errLog, MethodName);
                    throw new T2CommunicationException(msg.FunctionID, errn, errmsg);
                }
            }
        }

        /// <summary>
        /// Inspects only the current row of a non-empty unpacker. If its first column, lowercased,
        /// is one of the two error-number names and holds a nonzero value, column 1 is read as the
        /// message and an exception is thrown; a value of 0 passes.
        /// </summary>
        private void CheckResultError(IT2UnPacker iUnPack)
        {
            if (iUnPack != null && !iUnPack.IsEmpty && !iUnPack.IsEOF && iUnPack.ColumnCount > 0)
            {
                string columnName = iUnPack.GetColName(0).ToLower();
                if (columnName == T2Constant.F_T2RETERRNO || columnName == T2Constant.F_ERRORNO)
                {
                    int errn = iUnPack.GetIntByIndex(0);
                    if (errn != 0)
                    {
                        string errmsg1 = iUnPack.GetStrByIndex(1);
                        string errinfo = string.Format("{0}:{1}", Resources.LocalizedString77(), errmsg1);
                        string errlog = string.Format("{0}:{1},{2}", Resources.LocalizedString77(), errn, errmsg1);
                        string title = "ProcReturnMsg";
                        LogHelper.LogT2.LogError(errlog, title);
                        throw new T2CommunicationException(errn, errinfo);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the error number and message from a reply packet of at least 20 bytes with more
        /// than one column. It returns true once the error-number column is found, even when the
        /// value is 0 or there is no info column, in which case errmsg stays empty.
        /// </summary>
        private bool TryParseErrorPacket(byte[] packet, out int errn, out string errmsg)
        {
            errn = 0;
            errmsg = "";
            if (packet == null || packet.Length < 20) return false;
            IT2UnPacker unpacker = null;
            try
            {
                unpacker = GetT2UnPacker(packet);
                if (unpacker != null && unpacker.ColumnCount > 1 && !unpacker.IsEOF)
                {
                    int errNoIndex = unpacker.FindColIndex(T2Constant.F_ERRORNO, false);
                    if (errNoIndex >= 0)
                    {
                        errn = unpacker.GetIntByIndex(errNoIndex);
                        int errInfoIndex = unpacker.FindColIndex(T2Constant.F_ERRORINFO, false);
                        if (errInfoIndex >= 0)
                        {
                            errmsg = unpacker.GetStrByIndex(errInfoIndex);
                        }
                        return true;
                    }
                }
            }
            finally
            {
                // The unpacker is released even when reading it throws.
                if (unpacker != null) ReleaseT2UnPacker(unpacker);
            }
            return false;
        }

        #endregion private methods
    }
}
