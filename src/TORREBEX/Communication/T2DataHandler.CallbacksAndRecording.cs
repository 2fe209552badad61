/*
 * Turns incoming T2 message buffers into queued message objects, optionally writing each raw
 * buffer to a daily binary record file, and delivers parsed replies to the callback registered for
 * their packet ID. SetBufferLoop parses a buffer and queues it in receivedMessages, which is
 * trimmed to queueCapacity. When recording is on, it first encrypts selected fields for matching
 * function IDs, then calls AppendToLogFile, which picks or rolls the file through PrepareLogFile.
 * The three On*Received handlers share one validation order: callback lookup, return code, error
 * number and body size, then a stackinfo/errormsg column check, before converting the body into a
 * DataTable, DataSet or a pre-registered object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace TORREBEX.Communication
{
    /// <summary>
    /// T2数据处理句柄类
    /// </summary>
    public partial class T2DataHandler : IT2DataHandler, IDisposable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDataTableReceived(object sender, IT2ESBMessage e)
        {
            string location = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            string loginfo = String.Empty;
            // The callback key is the packet ID followed by a fixed suffix from the string table;
            // all three receive handlers build it the same way, so they must match whatever key
            // was used when the callback was registered.
            string callMapKey = e.PacketID.ToString() + StringTable.StringResources.AVynxQFSHo(13568);

            //获取关联指定包ID的委托，进行回调
            OnReceivedDataTableDelegate cb = callbackContainer.GetOnReceivedCallbackHandler(callMapKey) as OnReceivedDataTableDelegate;
            // With no registered callback the reply is only logged as a warning; nothing is parsed
            // or delivered.
            if (cb == null)
            {
                //没有回调函数处理消息应答
                loginfo = String.Format(Properties.Resources.IHMZ1GvMg15(), e.PacketID);
                LogHelper.LogT2.LogWarn(loginfo, location);
                return;
            }
            else if (e.ReturnCode != 0)
            {
                //返回码非0,有错误			
                loginfo = String.Format(Properties.Resources.IFHa4ISfTo(), Properties.Resources.LocalizedString75(), e.ReturnCode, e.ErrorInfo);
                // Return code 990000 still reaches the callback with a null table but is not
                // written to the error log.
                if (e.ReturnCode != 990000)
                {
                    LogHelper.LogT2.LogError(loginfo, location);
                }

                // Error callbacks fire only after initialisation; before that, a failed reply is
                // logged and dropped.
                if (GetInitialed())
                {
                    cb(e, null);
                }
                return;
            }
            else if (e.ErrorNo != 0 || e.MsgBody == null || e.MsgBody.Length < 20)
            {
                //返回包错误
                loginfo = String.Format(Properties.Resources.IhNZ2nEiF8b(), Properties.Resources.LocalizedString76(), e.ErrorNo, e.ErrorInfo);
                LogHelper.LogT2.LogError(loginfo, location);
                if (GetInitialed())
                {
                    cb(e, null);
                }
                return;
            }

            //解析数据包
            IT2UnPacker unpacker = GetT2UnPacker(e.MsgBody);
            // A first column named stackinfo or errormsg (in any case) marks a status result: any
            // first value other than the exact lowercase "ok" is an error, and the second column
            // holds its message. With "ok", the packet falls through and is converted normally.
            if (unpacker.ColumnCount > 0)
            {
                String name = unpacker.GetColName(0).ToLower();
                if (name == "stackinfo" || name == "errormsg")
                {
                    String stackinfo = unpacker.GetStrByIndex(0);
                    if ("ok" != stackinfo)
                    {
                        String errMsg = unpacker.GetStrByIndex(1);
                        // The unpacker is released before the error callback, so it is not leaked
                        // on this early return.
                        ReleaseT2UnPacker(unpacker);
                        loginfo = String.Format(Properties.Resources.IVYY2Aw1XSs(), Properties.Resources.LocalizedString77(), stackinfo, errMsg);
                        LogHelper.LogT2.LogError(loginfo, location);
                        if (GetInitialed())
                        {
                            cb(e, null);
                        }
                        return;
                    }
                }
            }
            // The table is built and the unpacker released before the callback runs, so the
            // callback sees only the DataTable.
            DataTable dt = unpacker.ToDataTable(null);
            ReleaseT2UnPacker(unpacker);
            // Exceptions thrown by the application callback are logged and swallowed, so one
            // faulty handler does not break the receive path.
            try
            {
                //调用应用程序处理委托
                cb(e, dt);
            }
            catch (Exception ex)
            {
                loginfo = String.Format(Properties.Resources.IcBh4gJP215(), ex.ToString());
                LogHelper.LogT2.LogError(loginfo, location);
            }
            finally
            {
                // The table is disposed as soon as the callback returns; a callback that needs the
                // rows later must copy them.
                if (dt != null)
                {
                    dt.Dispose();
                }
            }
        }

        /// <summary>
        /// Same validation order as OnDataTableReceived, but the body becomes a DataSet and the
        /// unpacker stays alive until the callback has finished.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDataSetReceived(object sender, IT2ESBMessage e)
        {
            string location = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            string loginfo = String.Empty;
            string callMapKey = e.PacketID.ToString() + StringTable.StringResources.AVynxQFSHo(13568);

            //获取关联指定包ID的委托，进行回调
            OnReceivedDataSetDelegate cb = callbackContainer.GetOnReceivedCallbackHandler(callMapKey) as OnReceivedDataSetDelegate;
            if (cb == null)
            {
                //没有回调函数处理消息应答
                loginfo = String.Format(Properties.Resources.IN8X8AyKPU9(), e.PacketID);
                LogHelper.LogT2.LogWarn(loginfo, location);
                return;
            }
            else if (e.ReturnCode != 0)
            {
                //返回码非0,有错误			
                loginfo = String.Format(Properties.Resources.IFHa4ISfTo(), Properties.Resources.LocalizedString75(), e.ReturnCode, e.ErrorInfo);
                if (e.ReturnCode != 990000)
                {
                    LogHelper.LogT2.LogError(loginfo, location);
                }

                if (GetInitialed())
                {
                    cb(e, null);
                }
                return;
            }
            else if (e.ErrorNo != 0 || e.MsgBody == null || e.MsgBody.Length < 20)
            {
                //返回包错误
                loginfo = String.Format(Properties.Resources.IhNZ2nEiF8b(), Properties.Resources.LocalizedString76(), e.ErrorNo, e.ErrorInfo);
                LogHelper.LogT2.LogError(loginfo, location);
                if (GetInitialed())
                {
                    cb(e, null);
                }
                return;
            }

            //解析数据包
            IT2UnPacker unpacker = GetT2UnPacker(e.MsgBody);
            if (unpacker.ColumnCount > 0)
            {
                String name = unpacker.GetColName(0).ToLower();
                if (name == "stackinfo" || name == "errormsg")
                {
                    String stackinfo = unpacker.GetStrByIndex(0);
                    if ("ok" != stackinfo)
                    {
                        String errMsg = unpacker.GetStrByIndex(1);
                        ReleaseT2UnPacker(unpacker);
                        loginfo = String.Format(Properties.Resources.IVYY2Aw1XSs(), Properties.Resources.LocalizedString77(), stackinfo, errMsg);
                        LogHelper.LogT2.LogError(loginfo, location);
                        if (GetInitialed())
                        {
                            cb(e, null);
                        }
                        return;
                    }
                }
            }
            DataSet ds = unpacker.ToDataSet(null);
            try
            {
                //调用应用程序处理委托
                cb(e, ds);
            }
            catch (Exception ex)
            {
                loginfo = String.Format(Properties.Resources.IrdZYwY4r4z(), ex.ToString());
                LogHelper.LogT2.LogError(loginfo, location);
            }
            finally
            {
                // The DataSet is disposed and the unpacker released only after the callback, in
                // that order, whether or not the callback threw.
                ds.Dispose();
                ReleaseT2UnPacker(unpacker);
            }
        }

        /// <summary>
        /// Delivers a reply as an object: the sender must have stored an object for this packet ID
        /// in pendingReplies, and that object is filled from the body and passed to the callback.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnObjectReceived(object sender, IT2ESBMessage e)
        {
            string location = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            string loginfo = String.Empty;
            string callMapKey = e.PacketID.ToString() + StringTable.StringResources.AVynxQFSHo(13568);

            //获取关联指定包ID的委托，进行回调
            OnReceivedObjectEventHandler cb = callbackContainer.GetOnReceivedCallbackHandler(callMapKey) as OnReceivedObjectEventHandler;
            if (cb == null)
            {
                //没有回调函数处理消息应答
                loginfo = String.Format(Properties.Resources.IAoazxuuQxOKmN6sJo(), e.PacketID);
                LogHelper.LogT2.LogWarn(loginfo, location);
                return;
            }

            object obj = null;
            // Taking the entry out under the lock means each packet ID is consumed once; a second
            // reply with the same ID finds nothing and only logs a warning.
            lock (pendingReplies)
            {
                if (!pendingReplies.Contains(e.PacketID))
                {
                    //发送时候未做数据类型声明
                    loginfo = String.Format(Properties.Resources.IIfE4djZmrPzePoPJq(), e.PacketID);
                    LogHelper.LogT2.LogWarn(loginfo, location);
                    return;
                }
                // The entry is removed before the error checks below, so it is gone even when the
                // reply turns out to be an error.
                obj = pendingReplies[e.PacketID];
                pendingReplies.Remove(e.PacketID);
            }
            // A stored null cannot be filled, so the reply is dropped without calling back.
            if (obj == null)
            {
                loginfo = String.Format(Properties.Resources.IRdbH4CRh6Y(), e.PacketID);
                LogHelper.LogT2.LogWarn(loginfo, location);
                return;
            }
            else if (e.ReturnCode != 0)
            {
                //返回码非0,有错误			
                loginfo = String.Format(Properties.Resources.IFHa4ISfTo(), Properties.Resources.LocalizedString75(), e.ReturnCode, e.ErrorInfo);
                LogHelper.LogT2.LogError(loginfo, location);
                if (GetInitialed())
                {
                    cb(e, null);
                }
                return;
            }
            else if (e.ErrorNo != 0 || e.MsgBody == null || e.MsgBody.Length < 20)
            {
                //返回包错误
                loginfo = String.Format(Properties.Resources.IhNZ2nEiF8b(), Properties.Resources.LocalizedString76(), e.ErrorNo, e.ErrorInfo);
                LogHelper.LogT2.LogError(loginfo, location);
                if (GetInitialed())
                {
                    cb(e, null);
                }
                return;
            }

            //解析数据包
            IT2UnPacker unpacker = GetT2UnPacker(e.MsgBody);
            if (unpacker.ColumnCount > 0)
            {
                String name = unpacker.GetColName(0).ToLower();
                if (name == "stackinfo" || name == "errormsg")
                {
                    String stackinfo = unpacker.GetStrByIndex(0);
                    if ("ok" != stackinfo)
                    {
                        String errMsg = unpacker.GetStrByIndex(1);
                        ReleaseT2UnPacker(unpacker);
                        loginfo = String.Format(Properties.Resources.IVYY2Aw1XSs(), Properties.Resources.LocalizedString77(), stackinfo, errMsg);
                        LogHelper.LogT2.LogError(loginfo, location);
                        if (GetInitialed())
                        {
                            cb(e, null);
                        }
                        return;
                    }
                }
            }

            // The unpacker is used only for the status check; deserialisation below reads MsgBody
            // directly.
            ReleaseT2UnPacker(unpacker);

            try
            {
                // obj is passed by ref, so DeserializeFromPacker may fill the stored object or
                // replace it; a failure here returns without calling the callback at all.
                this.DeserializeFromPacker(ref obj, e.MsgBody);
            }
            catch (Exception ex)
            {
                loginfo = String.Format(Properties.Resources.IiGars850xHYzNHd2X(), e.PacketID, ex.ToString());
                LogHelper.LogT2.LogError(loginfo, location);
                return;
            }

            try
            {
                //调用应用程序处理委托
                cb(e, obj);
            }
            catch (Exception ex)
            {
                loginfo = String.Format(Properties.Resources.IAWhdiL8SmOarsRQoZ(), e.PacketID, ex.ToString());
                LogHelper.LogT2.LogError(loginfo, location);
            }
            finally
            {
                //Do nothing here!
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RecordMessage(byte[] buffer)
        {
            // Raw buffers are queued for the record worker only while recordMessages is set and
            // recording is not paused. Otherwise they are discarded.
            if (!recordMessages || recordPaused)
            {
                return;
            }
            recordWorker.Enqueue(buffer);
        }

        /// <summary>
        /// Decides whether a message's listed fields are encrypted before recording: false when no
        /// filters are set or the function ID is empty, otherwise true on the first filter that
        /// MatchesFilter accepts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ShouldRecord(string functionId)
        {
            if (recordFunctionFilters == null || recordFunctionFilters.Count == 0)
            {
                return false;
            }
            else if (String.IsNullOrEmpty(functionId))
            {
                return false;
            }

            foreach (String filter in recordFunctionFilters)
            {
                if (MatchesFilter(functionId, filter))
                {
                    return true;
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool MatchesFilter(string value, string filter)
        {
            if (!filter.Contains("") && !filter.Contains(""))
            {
                return value.Equals(filter);
            }

            String pattern = filter.Replace("", "");
            pattern = pattern.Replace("", "");
            pattern = "" + pattern + "";
            Regex regex = new Regex(pattern);
            return regex.IsMatch(value);
        }

        /// <summary>
        /// Returns null when there is no body or no field names, which SetBufferLoop takes as "keep
        /// the original buffer".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] EncryptFields(byte[] msgBody, List<string> fieldNames)
        {
            if (msgBody == null)
            {
                return null;
            }
            else if (fieldNames == null || fieldNames.Count == 0)
            {
                return null;
            }

            IT2UnPacker unpacker = GetT2UnPacker(msgBody);
            // The cast requires GetT2UnPacker to hand back the concrete T2UnPacker class; any
            // other IT2UnPacker implementation raises an InvalidCastException here.
            byte[] encryptBuffer = ((T2UnPacker)unpacker).EncryptFields(fieldNames);
            ReleaseT2UnPacker(unpacker);
            return encryptBuffer;
        }

        #region 构造函数与析构函数

        /// <summary>
        /// Sets static defaults shared by every handler instance; it runs once, before the first
        /// instance or static member is used.
        /// </summary>
        static T2DataHandler()
        {
            instanceCount = 0;
            t2SdkLogDir = "";
            mcAsyncProcessorCount = Constants.DEFAULT_MCASYTHREADCOUNT;
            mcThresholdCount = 1;
            threadPoolEnabled = true;
            traceEnabled = false;
            verboseEnabled = false;
            useUTF8 = false;
        }

        #endregion

        /// <summary>
        /// Receive path for one raw buffer: parse it into an IT2ESBMessage, optionally record it to
        /// file, then append it to receivedMessages with a new sequence number and this
        /// connection's ID.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetBufferLoop(object state)
        {
            byte[] buffer = state as byte[];
            // A fresh message object is taken before parsing. On a parse failure the method
            // releases it and returns before queuing it.
            IT2ESBMessage esbMsg = GetT2Esbmsg(0, -1, -1, -1, -1);
            try
            {
                esbMsg.SetBuffer(buffer);
            }
            catch (T2EsbMessageException ex)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(ex.ToShortString() + Properties.Resources.IGr0sHGlCIxV());
                string strBuffer = string.Empty;
                if (buffer != null && buffer.Length != 0)
                {
                    // The whole raw buffer is logged as Base64 so the unparsable packet can be
                    // inspected later; an empty or null buffer logs an empty string.
                    strBuffer = Convert.ToBase64String(buffer);
                }
                sb.Append(strBuffer);//NOTE:此消息非常重要，请维护人员保留
                LogHelper.LogT2.LogError(sb.ToString(), Properties.Resources.IX1lOUk5uj9OLbl06xv());
                ReleaseT2Esbmsg(esbMsg);
                return;
            }

            if (NeedRecordMsgToFile)
            {
                if (ShouldRecord(esbMsg.FunctionID.ToString()))
                {
                    // Only messages whose function ID matches a filter get their listed fields
                    // encrypted. After replacing the body, the full buffer is rebuilt from
                    // MsgBuffer so the file holds the encrypted form; the plain body is then put
                    // back, so the queued message keeps its fields.
                    byte[] plainBody = esbMsg.MsgBody;
                    byte[] encryptBuffer = EncryptFields(plainBody, encryptFieldNames);
                    if (encryptBuffer != null)
                    {
                        esbMsg.MsgBody = encryptBuffer;
                        buffer = esbMsg.MsgBuffer;
                        esbMsg.MsgBody = plainBody;
                    }
                }

                // A failed file write is logged but does not stop the message from being queued.
                try
                {
                    AppendToLogFile(buffer);
                }
                catch (Exception ex)
                {
                    LogHelper.LogT2.LogException(ex, Properties.Resources.IEb46CEsHYvb3IIZY7v());
                }
            }

            T2DataHandler.QueuedMessage cbInfo = new T2DataHandler.QueuedMessage();
            // The value from NextSequenceId goes into the timestamp slot, so queue entries are
            // ordered by that counter rather than by clock time.
            cbInfo.SetTimestamp(NextSequenceId());
            cbInfo.SetMessage(esbMsg);
            cbInfo.SetConnectId(ConnectID);
            lock (receivedMessages)
            {
                receivedMessages.Add(cbInfo);
                // While isSyncingRecords is set the queue may grow past queueCapacity; otherwise
                // the oldest entries are released and removed first. For example, with a capacity
                // of 100, adding the 101st message drops and releases entry 0.
                if (!isSyncingRecords)
                {
                    while (receivedMessages.Count > queueCapacity)
                    {
                        ReleaseT2Esbmsg(receivedMessages[0].GetMessage());
                        receivedMessages.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses recordFilePath for the next write, creating the directory if needed and moving
        /// to a new sequence number once the current file exceeds maxFileSize.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PrepareLogFile()
        {
            DateTime now = DateTime.Now;

            // recordFileDay holds the date as month*100+day, for example 7 March gives 307. The file
            // name is therefore recomputed once per day, or whenever no name has been set yet.
            if (String.IsNullOrWhiteSpace(recordFilePath) || now.Month * 100 + now.Day != recordFileDay)
            {
                String directory = recordDirectory;
                if (String.IsNullOrWhiteSpace(directory))
                {
                    directory = Environment.CurrentDirectory;
                }
                else if (directory.Length < 2 || directory[1] != ':')
                {
                    directory = Environment.CurrentDirectory + @"\" + directory;
                }

                if (!directory.EndsWith(@"\"))
                {
                    directory += @"\";
                }

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                String fileMask = String.Format(Properties.Resources.TestzX0XGG6Fz97GEuPdsz(), now.ToString("yyyyMMdd"));
                // The starting sequence number is the count of existing "_*.gdt" files for today,
                // or 1 when there are none, so a restart continues near the last file instead of
                // starting over.
                String[] files = Directory.GetFiles(directory, fileMask + "_*.gdt");
                recordFileDay = now.Month * 100 + now.Day;
                recordFilePath = String.Format(Properties.Resources.THfB2wuGTjiC6nbEJ9(), directory, DateTime.Now.ToString("yyyyMMdd"), files.Length != 0 ? files.Length : 1);
            }

            String final = recordFilePath;

            // Rolls forward until it finds a file that is missing or still small enough. For a
            // name ending "_3.gdt", pos finds the '_', the substring of length Length-pos-5 is
            // "3", and the next name uses 4. This relies on the name ending in a single
            // underscore, a number and a four-character extension.
            while (File.Exists(final))
            {
                FileInfo fileInfo = new FileInfo(final);
                if (fileInfo.Length > maxFileSize)
                {
                    int pos = final.LastIndexOf('_');
                    int seq = int.Parse(final.Substring(pos + 1, final.Length - pos - 5));
                    final = String.Format(Properties.Resources.TeVza1FqLJH3bs_aHp(), final.Substring(0, pos), ++seq);
                    recordFilePath = final;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Appends one record: a type byte of 4, the buffer length as four big-endian bytes, then
        /// the buffer itself. For example, a length of 300 (0x0000012C) is written as 00 00 01 2C.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AppendToLogFile(byte[] buffer)
        {
            // Must run first so that recordFilePath is set for today and rolled past any oversized
            // file.
            PrepareLogFile();

            int type = 4;
            int length = buffer.Length;
            // FileMode.Append creates the file if it does not exist, and the stream is closed
            // after every record.
            using (FileStream fs = File.Open(recordFilePath, FileMode.Append))
            {
                fs.WriteByte((byte)type);
                fs.WriteByte((byte)((length >> 24) & 0xff));
                fs.WriteByte((byte)((length >> 16) & 0xff));
                fs.WriteByte((byte)((length >> 8) & 0xff));
                fs.WriteByte((byte)((length >> 0) & 0xff));
                fs.Write(buffer, 0, length);
            }
        }

        /// <summary>
        /// Cleans up a directory path in place: forward slashes become backslashes, repeated
        /// backslashes are collapsed, a trailing backslash is added, and then the result is turned
        /// into a full path through DirectoryInfo. A null or empty path skips the cleanup and
        /// reaches DirectoryInfo unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NormalizeDirectory(ref String path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                if (path.Contains("/"))
                {
                    path = path.Replace('/', '\\');
                }

                while (path.Contains(@"\\"))
                {
                    path = path.Replace(@"\\", @"\");
                }

                if (!path.EndsWith(@"\"))
                {
                    path += @"\";
                }
            }

            DirectoryInfo pathInfo = new DirectoryInfo(path);
            path = pathInfo.FullName;
            pathInfo = null;
        }

        /// <summary>
        /// One entry in receivedMessages: the parsed message together with the connection it came
        /// from and the ordering number set by SetBufferLoop.
        /// </summary>
        private class QueuedMessage
        {
            private long timestamp;
            private int sequence;
            private int connectId;
            /// <summary>
            /// The queue entry holds the message until it is trimmed, and the trimming code
            /// releases it back through ReleaseT2Esbmsg.
            /// </summary>
            private IT2ESBMessage message;

            public long GetTimestamp()
            {
                return timestamp;
            }

            public void SetTimestamp(long value)
            {
                timestamp = value;
            }

            public int GetSequence()
            {
                return sequence;
            }

            public void SetSequence(int value)
            {
                sequence = value;
            }

            public int GetConnectId()
            {
                return connectId;
            }

            public void SetConnectId(int value)
            {
                connectId = value;
            }

            public IT2ESBMessage GetMessage()
            {
                return message;
            }

            public void SetMessage(IT2ESBMessage value)
            {
                message = value;
            }
        }

        /// <summary>
        /// Windows locale identifiers: 2052 is Chinese (PRC) and 1033 is English (United States).
        /// </summary>
        public class LanguageCode
        {
            public const int zh_CN = 2052;
            public const int en = 1033;
        }

        /// <summary>
        /// Holds the owner and log location for a call to FlushPending, which fails every item
        /// still tracked by owner.ackTracker.
        /// </summary>
        private sealed class PendingFlusher
        {
            public string logInfo;
            public string location;
            public T2DataHandler owner;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void FlushPending(object state)
            {
                try
                {
                    logInfo = "";
                    LogHelper.LogT2.LogInfo(logInfo, location);
                    var pending = owner.ackTracker.GetAllItems();
                    int errorCode = -17;
                    // Every pending item is completed with error code -17 and the text the
                    // connection returns for that code; owner and its connection must be set
                    // before this runs.
                    owner.DispatchPendingReplies(pending, errorCode, owner.connection.GetErrorMsg(errorCode));
                    logInfo = "";
                    LogHelper.LogT2.LogInfo(logInfo, location);
                }
                catch (Exception ex)
                {
                    // Any failure while flushing is logged instead of thrown, so it cannot escape
                    // the calling thread.
                    LogHelper.LogT2.LogException(ex, location);
                }
            }
        }
    }
}
