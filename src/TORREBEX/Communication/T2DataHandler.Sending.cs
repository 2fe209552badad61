/*
 * Sends T2 requests over a native connection, receives their replies, and keeps pools of messages,
 * packers, unpackers and handlers. Synchronous paths fill a pooled message from a packer or a
 * serialized request object, send it, and check the return code, error number and error info
 * before unpacking the body. Asynchronous paths pin the message buffer, send under sendLock, and
 * register a callback keyed by the returned packet number. The typed, DataTable and DataSet
 * variants also store the caller's callback under a suffixed key. Overloads that take a function
 * number borrow a pooled message and return it in a finally block, so it goes back to the pool
 * even when the call throws. Receive pulls one reply by packet number, GetLastRecordMsg keeps a
 * capped copy of the received subscription records, and serialization is handed to
 * packerSerializer.
 */
using System;
using System.Collections.Generic;
using hundsun.t2sdk;
using System.Data;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using TORREBEX.Log;
using Pooling;

namespace TORREBEX.Communication
{
    /// <summary>
    /// T2数据交互处理类
    /// </summary>
    public partial class T2DataHandler : IT2DataHandler, IDisposable
    {
        #region 方法
        /// <summary>
        /// 接收指定消息包编号的业务应答
        /// </summary>
        /// <param name="packetID">消息包编号</param>
        /// <param name="timeout">超时时间，单位为毫秒，默认为 10000 毫秒</param>
        /// <param name="receiveTag">接收标志</param>
        /// <returns>业务应答消息对象</returns>
        public IT2ESBMessage Receive(int packetID, uint timeout = 10000, T2ReceiveFlags receiveTag = T2ReceiveFlags.JustRemoveHandle)
        {
            string errTxt = string.Empty;
            // The log source name comes from the string table and is used for every error logged
            // in this method.
            string errSourceName = StringTable.StringResources.AVynxQFSHo(12986);

            // The flag is read once on entry, so if manualRecycle changes while the native call is
            // running, this call still makes the same choice about handing the buffer back.
            bool recycleUsed = this.manualRecycle;

            unsafe
            {
                // buff and size are filled by the native Receive through their addresses. ret
                // starts at -1, so it is never 0 unless the call actually reports success.
                void* buff = null;
                int ret = -1, size = 0;
                IT2ESBMessage recvMsg = null;

                // receiveTag is passed as a raw uint. The default, JustRemoveHandle, is used when
                // callers give no flag.
                ret = this.connection.Receive(packetID, &buff, &size, timeout, (uint)receiveTag);

                // Any nonzero return counts as failure. The connection's text for that code is
                // logged and thrown, and the exception carries packetID so the caller can tell
                // which request failed.
                if (ret != 0)
                {
                    errTxt = this.connection.GetErrorMsg(ret);
                    string msg = string.Format(StringTable.StringResources.AVynxQFSHo(13074), Properties.Resources.LocalizedString83(), 0, ret, errTxt);
                    LogHelper.LogT2.LogError(msg, errSourceName);
                    throw new T2CommunicationException(0, ret, ret, errTxt) { PacketID = packetID };
                }

                // While messages are recorded, the reply is first copied into a managed array.
                // The new message then holds only managed bytes and never points at native memory.
                if (this.recordMessages)
                {
                    // The managed array is sized from the byte count the native call reported.
                    // With size 0 the array is empty and Marshal.Copy copies nothing.
                    byte[] msgBuffer = new byte[size];
                    IntPtr msgPointer = new IntPtr(buff);
                    try
                    {
                        Marshal.Copy(msgPointer, msgBuffer, 0, size);
                    }
                    catch (Exception oe)
                    {
                        // A copy failure is logged with the exception text and turned into
                        // ReceivedDataCopyError, so callers only see T2CommunicationException from
                        // this method.
                        errTxt = string.Format(StringTable.StringResources.AVynxQFSHo(13202), Properties.Resources.LocalizedString10(), 0, oe.ToString());
                        LogHelper.LogT2.LogError(errTxt, errSourceName);
                        throw new T2CommunicationException((int)T2DataHandlerErrorNo.ReceivedDataCopyError, errTxt);
                    }
                    finally
                    {
                        // The native buffer is handed back to the connection only when manual recycling
                        // was enabled on entry. This runs in finally, so the buffer goes back even
                        // if the copy throws.
                        if (recycleUsed) this.connection.RecycleDataBuf(buff);
                    }

                    // A pooled message is taken with function number 0 and every routing argument
                    // at -1, so Prepare's defaults stay in place. MsgBuffer then replaces its
                    // content with the reply bytes.
                    recvMsg = this.GetT2Esbmsg(0, -1, -1, -1, -1);
                    recvMsg.MsgBuffer = msgBuffer;

                    // The same array that now backs recvMsg.MsgBuffer is recorded, so the log and
                    // the returned message hold identical bytes.
                    this.RecordMessage(msgBuffer);

                    return recvMsg;
                }
                else
                {
                    // Without recording, the message is filled directly from the native pointer
                    // and size, with no managed staging array.
                    recvMsg = this.GetT2Esbmsg(0, -1, -1, -1, -1);
                    try
                    {
                        (recvMsg as T2ESBMessage).SetBufferRaw(buff, size);
                    }
                    catch (T2EsbMessageException oe)
                    {
                        LogHelper.LogT2.LogError(oe.ToShortString(), errSourceName);
                        // A failure inside SetBufferRaw is logged in short form and rethrown as
                        // ReceivedDataCopyError. The finally below still recycles the native
                        // buffer when manual recycling is on.
                        throw new T2CommunicationException(recvMsg.FunctionID, (int)T2DataHandlerErrorNo.ReceivedDataCopyError, oe.ToShortString());
                    }
                    finally
                    {
                        if (recycleUsed) this.connection.RecycleDataBuf(buff);
                    }

                    return recvMsg;
                }
            }
        }
        #endregion

        #region 发送
        /// <summary>
        /// 发送业务请求并等待服务端返回(服务端有压体，请使用此方法)
        /// </summary>
        /// <param name="functionNo">功能代码</param>
        /// <param name="req">业务请求对象</param>
        /// <param name="packer">打包对象，如果请求不需要任何数据也可以不传</param>
        /// <param name="timeout">超时时间，单位为毫秒，默认为 10000 毫秒</param>
        /// <param name="systemNo">子系统号,可选</param>
        /// <param name="subSystemNo">子系统编号,可选</param>
        /// <param name="branchNo">营业部号,可选</param>
        /// <param name="companyNo">交易所,可选</param>
        /// <returns></returns>
        public TResp SyncSend<TReq, TResp>(int functionNo, TReq req, IT2Packer packer = null, uint timeout = 10000, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1) where TResp : new()
        {
            // Overloads given a function number borrow a pooled message, and the finally returns
            // it to the pool even if sending or deserializing throws.
            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo, systemNo, subSystemNo, branchNo, companyNo);
            if (packer != null)
                esbmsg.MsgBody = packer.PackerBuffer;

            try
            {
                return SyncSend<TReq, TResp>(esbmsg, req, timeout);
            }
            finally
            {
                ReleaseT2Esbmsg(esbmsg);
            }
        }

        /// <summary>
        /// 发送业务请求并等待服务端返回(服务端有压体，请使用此方法)
        /// </summary>
        /// <param name="esbmsg">业务请求消息对象</param>
        /// <param name="req">业务请求对象</param>
        /// <param name="timeout">超时时间，单位为毫秒，默认为 10000 毫秒</param>
        /// <returns></returns>
        public TResp SyncSend<TReq, TResp>(IT2ESBMessage esbmsg, TReq req, uint timeout = 10000) where TResp : new()
        {
            // The compression id is set before the body is serialized. ReleaseT2Esbmsg later
            // resets it to 1 before pooling the message.
            esbmsg.SetCompressID(CompressType);

            try
            {
                esbmsg.MsgBody = SerializeToPacker<TReq>(req);

                // esbmsg is passed by ref, so after this call it may refer to a different message
                // object. The checks below read the reply fields from whatever it now holds.
                SyncSend(ref esbmsg, timeout);

                // A nonzero ReturnCode is checked first. After that, a nonzero ErrorNo or any
                // non-empty ErrorInfo is also treated as failure, even when ReturnCode is 0.
                if (esbmsg.ReturnCode != 0)
                {
                    throw new T2CommunicationException(esbmsg.FunctionID, esbmsg.ReturnCode, esbmsg.ErrorNo, esbmsg.ErrorInfo);
                }

                if (esbmsg.ErrorNo != 0 || !string.IsNullOrEmpty(esbmsg.ErrorInfo))
                {
                    throw new T2CommunicationException(esbmsg.FunctionID, esbmsg.ReturnCode, esbmsg.ErrorNo, esbmsg.ErrorInfo);
                }

                // A body that is missing or shorter than 20 bytes is not deserialized. For
                // example, a 12-byte body returns default(TResp), which is null for a class and a
                // zeroed value for a struct. The unpacker pool uses the same 20-byte threshold.
                if (esbmsg.MsgBody == null || esbmsg.MsgBody.Length < 20)
                {
                    return default(TResp);
                }

                return DeserializeFromPacker<TResp>(esbmsg.MsgBody);
            }
            finally
            {
            }
        }

        /// <summary>
        /// 异步发送业务请求并注册异步回复事件(服务端有压体，请使用此方法)
        /// </summary>
        /// <param name="functionNo">功能代码</param>
        /// <param name="callback">异步处理响应回调</param>
        /// <param name="packer">打包对象，如果请求不需要任何数据也可以不传</param>
        /// <param name="systemNo">子系统号,可选</param>
        /// <param name="subSystemNo">子系统编号,可选</param>
        /// <param name="branchNo">营业部号,可选</param>
        /// <param name="companyNo">交易所,可选</param>
        public void AsyncSend(int functionNo, OnReceivedEventHandler callback, IT2Packer packer = null, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1)
        {
            // The message is released right after the send. The reply is matched later by the
            // packet number registered with the callback, not by this message object.
            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo, systemNo, subSystemNo, branchNo, companyNo);
            if (packer != null)
                esbmsg.MsgBody = packer.PackerBuffer;

            try
            {
                AsyncSend(esbmsg, callback);
            }
            finally
            {
                ReleaseT2Esbmsg(esbmsg);
            }
        }

        /// <summary>
        /// 异步发送业务请求并注册异步回复事件(服务端有压体，请使用此方法)
        /// </summary>
        /// <param name="callback">异步处理响应回调</param>
        /// <param name="esbmsg">业务请求消息对象</param>
        public unsafe void AsyncSend(IT2ESBMessage esbmsg, OnReceivedEventHandler callback)
        {
            // Tag 305 is written only when suppression is on and the message does not already
            // carry it.
            if (GetSuppressErrorLog() && !esbmsg.IsExist(305))
            {
                // This flag is written only when error-log suppression is on. The overloads that
                // take a timeout write the value 3 first, and it is kept instead of 2.
                esbmsg.SetInt(305, 2, 0);
            }

            // MsgBuffer is read once. That same array is recorded and then pinned by fixed, so the
            // native Send reads bytes the garbage collector cannot move.
            byte[] buffer = esbmsg.MsgBuffer;
            RecordMessage(buffer);

            fixed (void* pBuffer = buffer)
            {
                // The send and the callback registration happen under one lock, so no other send
                // can run between getting the packet number and registering its handler.
                lock (this.sendLock)
                {
                    // Send returns the new packet number. Any value below 1 is an error code,
                    // which is looked up, logged and thrown together with the function id.
                    int packetId = this.connection.Send(pBuffer, buffer.Length, 1);
                    if (packetId < 1)
                    {
                        string errTxt = this.connection.GetErrorMsg(packetId);
                        string msg = string.Format(StringTable.StringResources.AVynxQFSHo(13310), Properties.Resources.LocalizedString42(), packetId, errTxt, esbmsg.FunctionID);
                        string errSourceName = StringTable.StringResources.AVynxQFSHo(13416);
                        LogHelper.LogT2.LogError(msg, errSourceName);
                        throw new T2CommunicationException(esbmsg.FunctionID, packetId, errTxt);
                    }
                    // The packet number is stored on the message so callers can read it after this
                    // returns. The callback is keyed by its decimal string, for example "42".
                    esbmsg.PacketID = packetId;
                    this.callbackContainer.AddOnReceivedCallbackHandler(packetId.ToString(), callback);
                }
            }
        }

        /// <summary>
        /// 异步发送业务请求，发送后由订阅主机回报响应。(服务端有压体，请使用此方法)
        /// </summary>
        /// <param name="functionNo">功能代码</param>
        /// <param name="callback">异步处理响应回调</param>
        /// <param name="packer">打包对象，如果请求不需要任何数据也可以不传</param>
        /// <param name="timeout">超时时间，单位为毫秒</param>
        /// <param name="systemNo">子系统号,可选</param>
        /// <param name="subSystemNo">子系统编号,可选</param>
        /// <param name="branchNo">营业部号,可选</param>
        /// <param name="companyNo">交易所,可选</param>
        /// <returns>消息编号</returns>
        public int AsyncSend(int functionNo, OnReceivedEventHandler callback, int timeout, IT2Packer packer = null, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1)
        {
            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo, systemNo, subSystemNo, branchNo, companyNo);
            if (packer != null)
                esbmsg.MsgBody = packer.PackerBuffer;
            // LivingTime takes the caller's timeout in milliseconds before the message is sent.
            esbmsg.LivingTime = timeout;

            if (GetSuppressErrorLog())
            {
                esbmsg.SetInt(305, 3, 0);
            }

            try
            {
                AsyncSend(esbmsg, callback);
                // A counter record is filled from the packet number, the function number and the
                // timeout, then queued. The setter names do not match the values they receive, so
                // check TrackRequest before changing the order or types.
                Statistics.TrafficCounters request = new Statistics.TrafficCounters();
                request.SetBytesReceived(esbmsg.PacketID);
                request.SetElapsedMilliseconds(functionNo);
                request.SetSampleCount(timeout);
                TrackRequest(request);
                // PacketID is read before the finally hands the message back to the pool.
                return esbmsg.PacketID;
            }
            finally
            {
                ReleaseT2Esbmsg(esbmsg);
            }
        }

        /// <summary>
        /// 异步发送业务请求，发送后由订阅主机回报响应。(服务端有压体，请使用此方法)
        /// </summary>
        /// <param name="callback">异步处理响应回调</param>
        /// <param name="esbmsg">业务请求消息对象</param>
        /// <param name="timeout">超时时间，单位为毫秒</param>
        /// <returns>消息编号</returns>
        public int AsyncSend(IT2ESBMessage esbmsg, OnReceivedEventHandler callback, int timeout)
        {
            // The caller owns this message, so it is not released here. Only the timeout, the
            // optional 305 flag and the tracking record are added to the plain send.
            esbmsg.LivingTime = timeout;

            if (GetSuppressErrorLog())
            {
                esbmsg.SetInt(305, 3, 0);
            }

            AsyncSend(esbmsg, callback);
            Statistics.TrafficCounters request = new Statistics.TrafficCounters();
            request.SetBytesReceived(esbmsg.PacketID);
            request.SetElapsedMilliseconds(esbmsg.FunctionID);
            request.SetSampleCount(timeout);
            TrackRequest(request);
            return esbmsg.PacketID;
        }

        /// <summary>
        /// 异步发送业务请求并注册异步回复事件(服务端有压体，请使用此方法)
        /// </summary>
        /// <param name="functionNo">功能代码</param>
        /// <param name="req">业务请求应答对象</param>
        /// <param name="callback">异步处理响应回调</param>
        /// <param name="packer">打包对象，如果请求不需要任何数据也可以不传</param>
        /// <param name="systemNo">子系统号,可选</param>
        /// <param name="subSystemNo">子系统编号,可选</param>
        /// <param name="branchNo">营业部号,可选</param>
        /// <param name="companyNo">交易所,可选</param>
        public void AsyncSend<TReq, TResp>(int functionNo, TReq req, OnReceivedObjectEventHandler callback, IT2Packer packer = null, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1) where TResp : new()
        {
            // A null request or callback is rejected before any pooled message is taken, so
            // nothing has to be released on this path.
            if (req == null || callback == null)
            {
                throw new T2CommunicationException((int)T2DataHandlerErrorNo.IllegalInparameter, StringTable.StringResources.AVynxQFSHo(13554));
            }

            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo, systemNo, subSystemNo, branchNo, companyNo);
            if (packer != null)
                esbmsg.MsgBody = packer.PackerBuffer;

            try
            {
                AsyncSend<TReq, TResp>(esbmsg, req, callback);
            }
            finally
            {
                ReleaseT2Esbmsg(esbmsg);
            }
        }

        /// <summary>
        /// 异步发送业务请求并注册异步回复事件(服务端有压体，请使用此方法)
        /// </summary>
        /// <param name="callback">异步处理响应回调</param>
        /// <param name="esbmsg">业务请求消息对象</param>
        public void AsyncSend<TReq, TResp>(IT2ESBMessage esbmsg, TReq req, OnReceivedObjectEventHandler callback) where TResp : new()
        {
            if (req == null || callback == null)
            {
                throw new T2CommunicationException((int)T2DataHandlerErrorNo.IllegalInparameter, Properties.Resources.LocalizedString73());
            }

            // Compression is set before serialization, as in SyncSend, so the typed asynchronous
            // path uses the same CompressType.
            esbmsg.SetCompressID(CompressType);

            try
            {
                esbmsg.MsgBody = SerializeToPacker<TReq>(req);

                // The reply is first routed to OnObjectReceived. The caller's typed callback is
                // stored under a second key, the packet number plus a fixed suffix, so both
                // handlers can be found for the same packet. sendLock is held until both are
                // registered, so a quick reply waits for them in OnMessageReceived.
                lock (this.sendLock)
                {
                    // C# lock is reentrant for the thread that holds it, so the inner AsyncSend
                    // can take sendLock again without blocking this thread.
                    AsyncSend(esbmsg, new OnReceivedEventHandler(OnObjectReceived));

                    string callbackKey = esbmsg.PacketID.ToString() + StringTable.StringResources.AVynxQFSHo(13568);
                    callbackContainer.AddOnReceivedCallbackHandler(callbackKey, callback);

                    // A fresh TResp is stored under the packet number in pendingReplies, under its
                    // own lock. If a packet number is reused, the indexer overwrites the older
                    // entry instead of throwing.
                    TResp resp = new TResp();
                    lock (this.pendingReplies)
                    {
                        pendingReplies[esbmsg.PacketID] = resp;
                    }
                }
            }
            finally
            {
            }
        }
        #endregion

        #region 资源管理扩展
        /// <summary>
        /// 从缓存中获取可用的连接处理对象实例
        /// </summary>
        /// <param name="timeout">超时时间</param>
        /// <returns>连接处理对象实例</returns>
        public IT2DataHandler GetT2DataHandler(uint timeout = 10000)
        {
            // The pool is asked with a zero timeout. If no pooled handler comes back, a new one is
            // made through Clone, which is the only place the timeout argument is used.
            T2DataHandler t2Handler = handlerPool.AcquireWithTimeout(0);
            if (null != t2Handler)
                return t2Handler;
            return this.Clone(timeout);
        }

        /// <summary>
        /// 将连接处理对象实例返还到缓存中
        /// </summary>
        /// <param name="t2"></param>
        public void ReleaseT2DataHandler(IT2DataHandler t2)
        {
            // The handler is cast back to the concrete T2DataHandler before it is returned to
            // handlerPool.
            handlerPool.Release(t2 as T2DataHandler);
        }

        /// <summary>
        /// 从缓存中获取可用的业务消息对象
        /// </summary>
        /// <param name="functionNo">功能号</param>
        /// <param name="systemNo">子系统号,可选</param>
        /// <param name="subSystemNo">子系统编号,可选</param>
        /// <param name="branchNo">营业部号,可选</param>
        /// <param name="companyNo">交易所,可选</param>
        /// <returns>业务消息对象</returns>
        public IT2ESBMessage GetT2Esbmsg(int functionNo = 0, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1)
        {
            // The pool is asked with a zero timeout. A null result or an already disposed message
            // falls back to a new T2ESBMessage, so the caller always gets a usable object.
            T2ESBMessage esbmsg = esbMessagePool.AcquireWithTimeout(0);
            if (null == esbmsg || true == esbmsg.IsDisposed)
                esbmsg = new T2ESBMessage();

            // Prepare resets the message for functionNo. Each negative routing argument then
            // leaves its field as Prepare set it: -1 skips the field, while 0 or above overwrites
            // it.
            esbmsg.Prepare(0, functionNo);
            if (!(systemNo < 0))
                esbmsg.SystemNo = systemNo;
            if (!(subSystemNo < 0))
                esbmsg.SubSystemNo = subSystemNo;
            if (!(branchNo < 0))
                esbmsg.BranchNo = branchNo;
            if (!(companyNo < 0))
                esbmsg.CompanyNo = companyNo;
            return esbmsg;
        }

		/// <summary>
		/// 从缓存中获取可用的T2压包对象
		/// </summary>
		/// <returns>T2压包对象</returns>
		public IT2Packer GetT2Packer()
        {
            
            T2Packer p = null;
            // The parameterless form always uses version 2. A new version-2 packer is built only
            // when the V2 pool returns none.
            p = packerPoolV2.AcquireWithTimeout(0);
            if (null != p)
                return p;

            return new T2Packer(2);
        }

        /// <summary>
        /// 从缓存中获取可用的T2压包对象
        /// </summary>
        /// <returns>T2压包对象</returns>
        public IT2Packer GetT2Packer(int packerVersion)
        {
            // The requested number is first normalized by ResolvePackVersion. Versions 1 and 3
            // have their own pools, and any other result falls through to the version-2 path.
            int packerVer = T2PackerVersion.ResolvePackVersion(packerVersion);

            if (1 == packerVer)
            {
                T2Packer p = packerPoolV1.AcquireWithTimeout(0);
                if (null != p)
                    return p;

                return new T2Packer(1);
            }
            else if (3 == packerVer)
            {
                T2Packer p = packerPoolV3.AcquireWithTimeout(0);
                if (null != p)
                    return p;

                return new T2Packer(3);
            }
            else
            {
                return this.GetT2Packer();
            }
        }

        /// <summary>
        /// 从缓存中获取可用的T2解包对象
        /// </summary>
        /// <returns>T2解包对象</returns>
        public IT2UnPacker GetT2UnPacker()
        {
            // The cast selects the byte[] overload. A null buffer takes the V2 pool branch there,
            // and Open(null) or new T2UnPacker(null) handles the empty case.
            return this.GetT2UnPacker((byte[])null);
        }

        /// <summary>
        /// 从缓存中获取可用的T2解包对象
        /// </summary>
        /// <param name="buffer">缓冲区</param>
        /// <returns>T2解包对象</returns>
        public IT2UnPacker GetT2UnPacker(byte[] buffer)
        {
            T2UnPacker unpacker = null;

            // The version is read from the first byte only for buffers of at least 20 bytes. Null
            // or shorter buffers go to the V2 pool.
            if (null != buffer && 20 <= buffer.Length)
            {
                int ver = T2PackerVersion.ResolvePackVersion(buffer[0]);

                // If the resolved version is not 1, 2 or 3, no pool is asked, unpacker stays null,
                // and a new T2UnPacker is built from the buffer below.
                if (ver == 1)
                    unpacker = unPackerPoolV1.AcquireWithTimeout(0);
                else if (ver == 2)
                    unpacker = unPackerPoolV2.AcquireWithTimeout(0);
                else if (ver == 3)
                    unpacker = unPackerPoolV3.AcquireWithTimeout(0);
            }
            else
            {
                unpacker = unPackerPoolV2.AcquireWithTimeout(0);
            }
           
            if (null != unpacker)
            {
                // A pooled unpacker is reopened on the new buffer before it is returned, so it
                // does not keep the previous caller's data.
                unpacker.Open(buffer);

                return unpacker;
            }

            return new T2UnPacker(buffer);
        }

        /// <summary>
        /// 将EsbMessage收回缓存，如果不是自己缓存出去的EsbMessage，则先做回收处理再收回缓存中
        /// </summary>
        /// <param name="esbmsg">需要释放的业务消息对象</param>
        public void ReleaseT2Esbmsg(IT2ESBMessage esbmsg)
        {
            // Null and disposed messages are simply dropped. Only live ones go back to the pool,
            // after their compression id is reset to 1 so the next borrower starts from that
            // setting.
            if (null != esbmsg)
            {
                if (!esbmsg.IsDisposed)
                {
                    esbmsg.SetCompressID(1);
                    esbMessagePool.Release(esbmsg as T2ESBMessage);
                }
            }
        }

        /// <summary>
        /// 将Packer收回缓存，如果不是自己缓存出去的Packer，则先做回收处理再收回缓存中
        /// </summary>
        /// <param name="packer">需要释放的Packer</param>
        public void ReleaseT2Packer(IT2Packer packer)
        {

            if (null != packer)
            {
                // The packer returns to the pool that matches its resolved version. A version
                // outside 1 to 3 is not pooled at all.
                int packerVersion = T2PackerVersion.ResolvePackVersion(packer.PackerVersion);

                if (1 == packerVersion)
                    packerPoolV1.Release(packer as T2Packer);
                else if (2 == packerVersion)
                    packerPoolV2.Release(packer as T2Packer);
                else if (3 == packerVersion)
                    packerPoolV3.Release(packer as T2Packer);
            }
        }

        /// <summary>
        /// 将UnPacker收回缓存，如果不是自己缓存出去的Packer，则先做回收处理再收回缓存中
        /// </summary>
        /// <param name="unpacker">需要释放的UnPacker</param>
        public void ReleaseT2UnPacker(IT2UnPacker unpacker)
        {
            if (null != unpacker)
            {
                // The same version routing as packers applies: each version from 1 to 3 has its
                // own unpacker pool, and any other version is not pooled.
                int packerVersion = T2PackerVersion.ResolvePackVersion(unpacker.PackerVersion);

                if (1 == packerVersion)
                    unPackerPoolV1.Release(unpacker as T2UnPacker);
                else if (2 == packerVersion)
                    unPackerPoolV2.Release(unpacker as T2UnPacker);
                else if (3 == packerVersion)
                    unPackerPoolV3.Release(unpacker as T2UnPacker);
            }
        }
        #endregion

        #region 公共接口
        #region DataTable接口
		/// <summary>
		/// 业务请求，返回 DataTable
		/// </summary>
		/// <param name="functionNo">功能号</param>
		/// <param name="fieldNames">字段名数组</param>
		/// <param name="fieldValues">字段值数组</param>
		/// <param name="captions">中文名数组</param>
		/// <param name="timeout">超时时间, 单位：毫秒</param>
		/// <returns></returns>
		public DataTable GetDataTable(int functionNo, List<string> fieldNames = null, List<object> fieldValues = null, List<string> captions = null, int timeout = 10000)
        {
            // The message is borrowed only for this request and always returned in the finally
            // block, even if the inner call throws.
            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo);
            try
            {
                return GetDataTable(esbmsg, fieldNames, fieldValues, captions, timeout);
            }
            finally
            {
                ReleaseT2Esbmsg(esbmsg);
            }
        }

        /// <summary>
        /// 业务请求，返回 DataTable
        /// </summary>
        /// <param name="esbmsg">业务消息对象</param>
        /// <param name="fieldNames">字段名数组</param>
        /// <param name="fieldValues">字段值数组</param>
        /// <param name="captions">中文名数组</param>
        /// <param name="timeout">超时时间, 单位：毫秒</param>
        /// <returns>DataTable</returns>
        public DataTable GetDataTable(IT2ESBMessage esbmsg, List<string> fieldNames = null, List<object> fieldValues = null, List<string> captions = null, int timeout = 10000)
        {
            // SendRequest packs the optional fields, sends, and waits up to timeout milliseconds.
            // It takes esbmsg by ref, so the reply is read from the message it leaves there.
            SendRequest(ref esbmsg, fieldNames, fieldValues, timeout);

            // A reply with no body yields null instead of an empty table.
            if (esbmsg.MsgBody == null) return null;

            IT2UnPacker unpacker = GetT2UnPacker(esbmsg.MsgBody);
            try
            {
                // CheckResultError inspects the unpacked reply. On failure the unpacker goes back
                // to its pool before the exception is rethrown.
                CheckResultError(unpacker);
            }
            catch (Exception ex)
            {
                ReleaseT2UnPacker(unpacker);
                throw ex;
            }
            // The table is built before the unpacker goes back to the pool, because once released,
            // another caller may take and reopen it.
            DataTable dt = unpacker.ToDataTable(captions);
            ReleaseT2UnPacker(unpacker);
            return dt;
        }

        /// <summary>
        /// 异步业务请求，返回 DataTable。
        /// </summary>
        /// <param name="functionNo">功能号</param>
        /// <param name="callback">异步回调委托</param>
        /// <param name="fieldNames">字段名数组</param>
        /// <param name="fieldValues">字段值数组</param>
        public void AsyncGetDataTable(int functionNo, OnReceivedDataTableDelegate callback, List<string> fieldNames = null, List<object> fieldValues = null)
        {
            // The message goes back to the pool once the send is registered. The reply is
            // delivered by packet number, not through this object.
            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo);
            try
            {
                AsyncGetDataTable(esbmsg, callback, fieldNames, fieldValues);
            }
            finally
            {
                ReleaseT2Esbmsg(esbmsg);
            }
        }

        /// <summary>
        /// 业务请求，返回 DataTable
        /// </summary>
        /// <param name="esbmsg">业务消息对象</param>
        /// <param name="callback">异步回调委托</param>
        /// <param name="fieldNames">字段名数组</param>
        /// <param name="fieldValues">字段值数组</param>
        public void AsyncGetDataTable(IT2ESBMessage esbmsg, OnReceivedDataTableDelegate callback, List<string> fieldNames = null, List<object> fieldValues = null)
        {
            string errSourceName = StringTable.StringResources.AVynxQFSHo(13574);
            int errNo = 0;
            string errText = string.Empty;
            string logText = string.Empty;
            // Names and values must both be null or both be present with equal Count. For example,
            // three names with two values is rejected, as is a null message, a negative FunctionID
            // or a null callback.
            if (esbmsg == null || esbmsg.FunctionID < 0 || callback == null || ((fieldNames == null && fieldValues != null) || (fieldNames != null && fieldValues == null) || (fieldNames != null && fieldValues != null && fieldNames.Count != fieldValues.Count)))
            {
                errNo = (int)T2DataHandlerErrorNo.IllegalInparameter;
                errText = Properties.Resources.LocalizedString73();
                logText = errText;
                LogHelper.LogT2.LogWarn(logText, errSourceName);
                // With a null message the exception reports function id 0, because there is no
                // FunctionID to read.
                throw new T2CommunicationException(esbmsg == null ? 0 : esbmsg.FunctionID, errNo, errText);
            }

            if (fieldNames != null)
            {
                // Request fields are packed with a version-2 packer from the pool. When fieldNames
                // is null, whatever MsgBody the message already holds is sent unchanged.
                T2Packer p = GetT2Packer() as T2Packer;

                try
                {
                    p.BeginPack();
                    p.AddFields(fieldNames, fieldValues);
                    p.EndPack();
                }
                catch (T2PackerException ex)
                {
                    // A packing failure returns the packer to its pool before reporting
                    // BuildPackerError.
                    ReleaseT2Packer(p);
                    errNo = (int)T2DataHandlerErrorNo.BuildPackerError;
                    errText = string.Format(StringTable.StringResources.AVynxQFSHo(13794), Properties.Resources.LocalizedString43(), ex.ToShortString());
                    logText = errText;
                    LogHelper.LogT2.LogError(logText, errSourceName);
                    throw new T2CommunicationException(esbmsg.FunctionID, errNo, errText);
                }

                // PackerBuffer is taken before the packer is released, since the pooled packer can
                // be reused by another caller.
                esbmsg.MsgBody = p.PackerBuffer;
                ReleaseT2Packer(p);
            }

            // OnDataTableReceived handles the raw reply. The DataTable callback is stored under
            // the packet number plus the suffix, the same key scheme the typed object path uses.
            // sendLock is held until the caller's callback is registered too, so a quick reply
            // waits for it.
            lock (this.sendLock)
            {
                // OnDataTableReceived is the handler registered under the bare packet number. The
                // DataTable callback is stored next to it under the suffixed key.
                AsyncSend(esbmsg, new OnReceivedEventHandler(OnDataTableReceived));

                string callbackKey = esbmsg.PacketID.ToString() + StringTable.StringResources.AVynxQFSHo(13568);
                callbackContainer.AddOnReceivedCallbackHandler(callbackKey, callback);
            }
        }
        #endregion

        #region DataSet接口
        /// <summary>
        /// 业务请求，返回 DataSet
        /// </summary>
        /// <param name="functionNo">功能号</param>
        /// <param name="fieldNames">字段名数组</param>
        /// <param name="fieldValues">字段值数组</param>
        /// <param name="captionss">中文名数组</param>
        /// <param name="timeout">超时时间, 单位：毫秒</param>
        /// <returns></returns>
        public DataSet GetDataSet(int functionNo, List<string> fieldNames = null, List<object> fieldValues = null, List<List<string>> captionss = null, int timeout = 10000)
        {
            // The message is borrowed for the duration of the request and returned in finally,
            // matching the DataTable form.
            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo);
            try
            {
                return GetDataSet(esbmsg, fieldNames, fieldValues, captionss, timeout);
            }
            finally
            {
                ReleaseT2Esbmsg(esbmsg);
            }
        }

        /// <summary>
        /// 业务请求，返回 DataSet
        /// </summary>
        /// <param name="esbmsg">业务消息对象</param>
        /// <param name="fieldNames">字段名数组</param>
        /// <param name="fieldValues">字符值数组</param>
        /// <param name="captionss">中文名数组</param>
        /// <param name="timeout">超时时间, 单位：毫秒</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataSet(IT2ESBMessage esbmsg, List<string> fieldNames = null, List<object> fieldValues = null, List<List<string>> captionss = null, int timeout = 10000)
        {
            // This form sends the same way as GetDataTable but unpacks every result set into a
            // DataSet instead of a single table.
            SendRequest(ref esbmsg, fieldNames, fieldValues, timeout);

            IT2UnPacker unpacker = GetT2UnPacker(esbmsg.MsgBody);
            try
            {
                CheckResultError(unpacker);
            }
            catch (Exception exp)
            {
                ReleaseT2UnPacker(unpacker);
                throw exp;
            }
            // Captions are given per result set as a list of lists. The DataSet is built before
            // the unpacker returns to its pool.
            DataSet dataSet = unpacker.ToDataSet(captionss);
            ReleaseT2UnPacker(unpacker);
            return dataSet;
        }

        /// <summary>
        /// 异步业务请求，返回 DataSet
        /// </summary>
        /// <param name="functionNo">功能号</param>
        /// <param name="callback">异步回调委托</param>
        /// <param name="fieldNames">字段名数组</param>
        /// <param name="fieldValues">字段值数组</param>
        public void AsyncGetDataSet(int functionNo, OnReceivedDataSetDelegate callback, List<string> fieldNames = null, List<object> fieldValues = null)
        {
            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo);
            try
            {
                AsyncGetDataSet(esbmsg, callback, fieldNames, fieldValues);
            }
            finally
            {
                ReleaseT2Esbmsg(esbmsg);
            }
        }

        /// <summary>
        /// 业务请求，返回 DataSet
        /// </summary>
        /// <param name="esbmsg">业务消息对象</param>
        /// <param name="callback">异步回调委托</param>
        /// <param name="fieldNames">字段名数组</param>
        /// <param name="fieldValues">字段值数组</param>
        public void AsyncGetDataSet(IT2ESBMessage esbmsg, OnReceivedDataSetDelegate callback, List<string> fieldNames = null, List<object> fieldValues = null)
        {
            string errSourceName = StringTable.StringResources.AVynxQFSHo(13816);
            int errNo = 0;
            string errText = string.Empty;
            string logText = string.Empty;
            // The same argument rules as AsyncGetDataTable apply: names and values must be both
            // null or paired with equal Count, and the message and callback must be present.
            if (esbmsg == null || esbmsg.FunctionID < 0 || callback == null || ((fieldNames == null && fieldValues != null) || (fieldNames != null && fieldValues == null) || (fieldNames != null && fieldValues != null && fieldNames.Count != fieldValues.Count)))
            {
                errNo = (int)T2DataHandlerErrorNo.IllegalInparameter;
                errText = Properties.Resources.LocalizedString73();
                logText = errText;
                LogHelper.LogT2.LogWarn(logText, errSourceName);
                throw new T2CommunicationException(esbmsg == null ? 0 : esbmsg.FunctionID, errNo, errText);
            }

            if (fieldNames != null)
            {
                // Optional fields are packed with a pooled version-2 packer, which is released on
                // both the failure and success paths.
                T2Packer p = GetT2Packer() as T2Packer;

                try
                {
                    p.BeginPack();
                    p.AddFields(fieldNames, fieldValues);
                    p.EndPack();
                }
                catch (T2PackerException ex)
                {
                    ReleaseT2Packer(p);
                    errNo = (int)T2DataHandlerErrorNo.BuildPackerError;
                    errText = string.Format(StringTable.StringResources.AVynxQFSHo(13794), Properties.Resources.LocalizedString43(), ex.ToShortString());
                    logText = errText;
                    LogHelper.LogT2.LogError(logText, errSourceName);
                    throw new T2CommunicationException(esbmsg.FunctionID, errNo, errText);
                }

                esbmsg.MsgBody = p.PackerBuffer;
                ReleaseT2Packer(p);
            }

            // sendLock is held until the caller's callback is registered too, so a quick reply
            // waits for it.
            lock (this.sendLock)
            {
                // OnDataSetReceived handles the raw reply, and the DataSet callback is stored
                // under the packet number plus the suffix, the same scheme the DataTable path
                // uses.
                AsyncSend(esbmsg, new OnReceivedEventHandler(OnDataSetReceived));

                string callbackKey = esbmsg.PacketID.ToString() + StringTable.StringResources.AVynxQFSHo(13568);
                callbackContainer.AddOnReceivedCallbackHandler(callbackKey, callback);
            }
        }
        #endregion

        /// <summary>
        /// 业务请求操作
		/// </summary>
		/// <param name="functionNo">功能号</param>
		/// <param name="fieldNames">字段名数组，可选</param>
		/// <param name="fieldValues">字段值数组，可选</param>
		/// <param name="timeout">超时时间，单位：毫秒，可选</param>
		public void OperateData(int functionNo, List<string> fieldNames = null, List<object> fieldValues = null, int timeout = 10000)
        {
            // The message is released in finally, whether the operation succeeds or
            // CheckResultError throws.
            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo);
            try
            {
                OperateData(esbmsg, fieldNames, fieldValues, timeout);
            }
            finally
            {
                ReleaseT2Esbmsg(esbmsg);
            }
        }

        /// <summary>
        /// 业务请求操作
        /// </summary>
        /// <param name="esbmsg">业务消息对象</param>
        /// <param name="fieldNames">字段名数组，可选</param>
        /// <param name="fieldValues">字段值数组，可选</param>
        /// <param name="timeout">超时时间，单位：毫秒，可选</param>
        public void OperateData(IT2ESBMessage esbmsg, List<string> fieldNames = null, List<object> fieldValues = null, int timeout = 10000)
        {
            // The reply body is only checked for errors and then discarded; nothing is returned to
            // the caller.
            SendRequest(ref esbmsg, fieldNames, fieldValues, timeout);

            // The finally releases the unpacker on both success and failure.
            IT2UnPacker unpacker = GetT2UnPacker(esbmsg.MsgBody);
            try
            {
                CheckResultError(unpacker);
            }
            finally
            {
                ReleaseT2UnPacker(unpacker);
            }
        }
        #endregion

        #region 订阅接口
        /// <summary>
        /// 清空订阅记录缓冲队列，同时清空可引用记录缓冲队列。
        /// </summary>
        public void ClearRecord()
        {
            // receivedMessages is the lock object shared with GetLastRecordMsg, so clearing and
            // snapshotting never overlap.
            lock (receivedMessages)
            {
                // The pause flag's earlier value is saved and restored, so a nested call under
                // the same lock does not turn it off early.
                bool wasPaused = recordPaused;
                recordPaused = true;

                // lastRecords and esbMessageQueue hold the same message objects, because
                // GetLastRecordMsg adds each copy to both. The messages are released once, through
                // lastRecords, and then the list is cleared.
                while (lastRecords.Count > 0)
                {
                    ReleaseT2Esbmsg(lastRecords[0].GetMessage());
                    lastRecords.RemoveAt(0);
                }

                esbMessageQueue.Clear();

                while (receivedMessages.Count > 0)
                {
                    ReleaseT2Esbmsg(receivedMessages[0].GetMessage());
                    receivedMessages.RemoveAt(0);
                }

                recordPaused = wasPaused;
            }
        }

        /// <summary>
        /// 获取订阅记录缓冲队列中的最新记录列表。
        /// </summary>
        /// <returns>订阅记录缓冲队列中的最新记录列表</returns>
        public List<IT2ESBMessage> GetLastRecordMsg()
        {
            // The snapshot is rebuilt under the same lock as ClearRecord. The returned list is the
            // shared esbMessageQueue field, so every call hands back the same object.
            lock (receivedMessages)
            {
                // When nothing has been received, the snapshot is emptied, its messages are
                // released, and the now empty list is returned.
                if (receivedMessages.Count == 0)
                {
                    esbMessageQueue.Clear();

                    while (lastRecords.Count > 0)
                    {
                        ReleaseT2Esbmsg(lastRecords[0].GetMessage());
                        lastRecords.RemoveAt(0);
                    }

                    return esbMessageQueue;
                }

                // Equal counts and a matching first timestamp are taken to mean the snapshot is
                // current, so it is returned without copying anything.
                if (lastRecords.Count == receivedMessages.Count && lastRecords[0].GetTimestamp() == receivedMessages[0].GetTimestamp())
                    return esbMessageQueue;

                // isSyncingRecords is true only while the snapshot is being rebuilt.
                isSyncingRecords = true;

                // Leading snapshot records older than the first received record are dropped in
                // step from both lists. For example, snapshot [t1,t2,t3] against received
                // [t2,t3,t4] drops t1, and the next loop appends t4.
                while (lastRecords.Count > 0 && lastRecords[0].GetTimestamp() != receivedMessages[0].GetTimestamp())
                {
                    ReleaseT2Esbmsg(lastRecords[0].GetMessage());
                    esbMessageQueue.RemoveAt(0);
                    lastRecords.RemoveAt(0);
                }

                // Records are copied from the received list, starting at the index equal to the
                // snapshot's current length, until the snapshot reaches queueCapacity or matches
                // the received count.
                while (lastRecords.Count < queueCapacity && lastRecords.Count < receivedMessages.Count)
                {
                    IT2ESBMessage newest = GetT2Esbmsg();

                    // Each snapshot entry is a separate pooled message loaded from the received
                    // message's buffer, so releasing it never releases the received record itself.
                    newest.SetBuffer(receivedMessages[lastRecords.Count].GetMessage().MsgBuffer);

                    QueuedMessage record = new QueuedMessage();
                    record.SetTimestamp(receivedMessages[lastRecords.Count].GetTimestamp());
                    record.SetMessage(newest);
                    lastRecords.Add(record);

                    esbMessageQueue.Add(newest);
                }

                isSyncingRecords = false;
            }

            return esbMessageQueue;
        }
        #endregion

        #region 序列化扩展
        /// <summary>
        /// 将自定义类型对象序列化为T2压包数据
        /// </summary>
        /// <typeparam name="T">指定类型</typeparam>
        /// <param name="obj">指定类型的源对象</param>
        /// <returns>序列化压包结果</returns>
        public byte[] SerializeToPacker<T>(T obj)
        {
            // Each serialization member passes its arguments straight to packerSerializer; this
            // class adds no pooling or locking around these calls.
            return this.packerSerializer.SerializeToPacker<T>(obj);
        }

        /// <summary>
        /// 将自定义类型对象序列化为T2压包数据
        /// </summary>
        /// <typeparam name="T">指定类型</typeparam>
        /// <param name="obj">指定类型的源对象</param>
        /// <param name="packer">序列化压包结果</param>
        public void SerializeToPacker<T>(T obj, ref IT2Packer packer)
        {
            this.packerSerializer.SerializeToPacker<T>(obj, ref packer);
        }

        /// <summary>
        /// 将自定义类型集合序列化为T2压包数据
        /// </summary>
        /// <typeparam name="T">指定类型</typeparam>
        /// <param name="objs">指定类型的源对象集合</param>
        /// <returns>各序列化压包结果拼接形成的最终的字节数组</returns>
        public byte[] SerializeToPacker<T>(List<T> objs)
        {
            return this.packerSerializer.SerializeToPacker<T>(objs);
        }

        /// <summary>
        /// 将T2压包数据反序列化为自定义类型对象
        /// </summary>
        /// <typeparam name="T">指定自定义类型</typeparam>
        /// <param name="buffer">压包数据缓冲区</param>
        /// <returns>根据指定类型和压包数据结果生成的对象集合中的第一项，若第一项为空则返回类型默认值，若对象集合为空也返回类型默认值</returns>
        public T DeserializeFromPacker<T>(byte[] buffer) where T : new()
        {
            // Within this file, SyncSend calls this only for bodies of at least 20 bytes, so
            // shorter replies never reach the serializer from that path.
            return this.packerSerializer.DeserializeFromPacker<T>(buffer);
        }

        /// <summary>
        /// 将T2压包数据反序列化为自定义类型对象
        /// </summary>
        /// <typeparam name="T">指定自定义类型</typeparam>
        /// <param name="obj">根据指定类型和压包数据结果生成的对象</param>
        /// <param name="buffer">压包数据缓冲区</param>
        public void DeserializeFromPacker<T>(ref T obj, byte[] buffer)
        {
            this.packerSerializer.DeserializeFromPacker<T>(ref obj, buffer);
        }

        /// <summary>
        /// 预处理程序集相关类型反射信息
        /// </summary>
        /// <param name="path">程序集路径</param>
        public void PretreatFromAssembly(string path)
        {
            // Pretreat calls hand reflection preparation for an assembly path or a single type to
            // packerSerializer, ahead of later serialization.
            this.packerSerializer.PretreatFromAssembly(path);
        }

        /// <summary>
        /// 预处理制定类型
        /// </summary>
        /// <param name="type">类型</param>
        public void PretreatFromType(System.Type type)
        {
            this.packerSerializer.PretreatFromType(type);
        }
        #endregion
    }
}
