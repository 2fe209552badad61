/*
 * Sends messages on topics through an SDK publish interface that MC2Adapter.GetPublisher obtains
 * and caches. The Publish overloads form two chains: one for T2 unpacker bodies and one for raw
 * bytes with a filter. Each chain fills in a timeout of -1, a discarded reply and no timestamp
 * until its last overload calls the SDK. A non-zero SDK result is looked up through the adapter,
 * logged and thrown as MC2Exception, and any reply packet is wrapped as a T2UnPacker. Dispose
 * releases the native publisher and removes this instance from the adapter's cache by Name.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;

using hundsun.t2sdk;
using hundsun.mcapi;
using System.Runtime.CompilerServices;
using TORREBEX.Log;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 多结点消息中间件消息发布者 。
    /// </summary>
    public class MC2Publisher : IMC2Publisher, IDisposable
    {
        /// <summary>
        /// Adapter that created this publisher; it supplies the client name, server address,
        /// topics, error text and the cache that Dispose removes this publisher from.
        /// </summary>
        private MC2Adapter owner;
        /// <summary>
        /// Native publish interface; null once disposed.
        /// </summary>
        private CT2PublishInterface pub = null;
        private bool disposed = false;
        private string name;

        /// <summary>
        /// 只用于多结点的MC API的内部初始化。
        /// </summary>
        /// <param name="adapter"></param>
        /// <param name="mgrPublisher"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal MC2Publisher(MC2Adapter adapter, CT2PublishInterface mgrPublisher)
        {
            this.owner = adapter;
            this.pub = mgrPublisher;
            this.disposed = false;
        }

        /// <summary>
        /// 释放MC2Publisher资源。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Only the first Dispose releases the native publisher and unregisters it; later calls
            // just keep Disposed true.
            if (this.pub != null)
            {
                this.pub.Dispose();
                this.pub = null;

                // Removing by Name lets a later GetPublisher with the same name create a fresh
                // publisher instead of returning this disposed one.
                owner.RemovePublisher(Name);
            }

            this.disposed = true;
        }

        public bool Disposed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.disposed; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { this.disposed = value; }
        }

        /// <summary>
        /// 获取自身客户端ID，对应功能表t_mc_client中的ClientID。
        /// </summary>
        public string ClientName 
        { 
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.owner.ClientName; }
        }
        
        /// <summary>
        /// Set by MC2Adapter.GetPublisher right after construction; it is the cache key that
        /// RemovePublisher uses.
        /// </summary>
        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.name; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { this.name = value; }
        }
        /// <summary>
        /// 获取本客户端当前使用的消息中间件可动态变更的IP地址。
        /// </summary>
        public string ServerAddress 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.owner.ServerAddress; } 
        }
        /// <summary>
        /// 获取主题集合。
        /// </summary>
        public List<TopicInfo> Topics 
        { 
            // Asks the adapter for a fresh topic list on every read, with a 5000 ms timeout; the
            // result is null when the SDK returns no rows.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.owner.GetTopics(false, 5000); }
        }
        /// <summary>
        /// 发布消息。
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="unpacker"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Publish(string topicName, IT2UnPacker unpacker)
        {
            // Forwards -1 as the timeout to the SDK; the next overload then discards the reply.
            this.Publish(topicName, unpacker, -1);
        }
        /// <summary>
        /// 发布消息。
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="unpacker"></param>
        /// <param name="timeout"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Publish(string topicName, IT2UnPacker unpacker, int timeout)
        {
            IT2UnPacker outUnPacker;
            // The reply packet, if any, lands in a local variable and is dropped.
            this.Publish(topicName, unpacker, timeout, out outUnPacker);
        }
        /// <summary>
        /// 发布消息，并返回业务数据。
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="unpacker"></param>
        /// <param name="timeout"></param>
        /// <param name="bizUnPack"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Publish(string topicName, IT2UnPacker unpacker, int timeout, out IT2UnPacker bizUnPack)
        {
            // Timestamps are off unless the five-argument overload is called with addTimeStamp
            // set.
            this.Publish(topicName, unpacker, timeout, out bizUnPack, false);
        }
        /// <summary>
        /// 发布消息，并返回业务数据。
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="unpacker"></param>
        /// <param name="timeout"></param>
        /// <param name="bizUnPack"></param>
        /// <param name="addTimeStamp"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Publish(string topicName, IT2UnPacker unpacker, int timeout, out IT2UnPacker bizUnPack, bool addTimeStamp)
        {
            // Receives the SDK's reply packet and stays null when there is none.
            CT2UnPacker unPack = null;
            // The unpacker is expected to be a T2UnPacker, since its internal m_unpacker is what
            // the SDK sends.
            int err = this.pub.PubMsgByPackerEx(topicName, (unpacker as T2UnPacker).m_unpacker, timeout, ref unPack, addTimeStamp);
            // Any non-zero return is an error code. It is translated by the adapter's GetErrorMsg,
            // logged with the topic name and thrown, so bizUnPack is not assigned on this path.
            if (err != 0)
            {
                string dataSrc = TORREBEX.Communication.Properties.Resources.pptk20mlfi();
                string errInfo = this.owner.GetErrorMsg(err);
                string log = String.Format(TORREBEX.Communication.Properties.Resources.i0wy9wdcuu(), 
                    TORREBEX.Communication.Properties.Resources.LocalizedString32(), topicName, err, errInfo);
                LogHelper.LogMC.LogError(log, dataSrc);
                throw new MC2Exception { ErrorNo = err, ErrorInfo = errInfo };
            }
            // A reply packet is handed to the caller wrapped in a T2UnPacker; otherwise bizUnPack
            // is null.
            if (unPack != null)
                bizUnPack = new T2UnPacker(unPack);
            else
                bizUnPack = null;
        }

        /// <summary>
        /// 发布消息。
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="filter"></param>
        /// <param name="data"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Publish(string topicName, IMC2Filter filter, byte[] data)
        {
            // Same default chain as the unpacker overloads: timeout -1, reply discarded, no
            // timestamp.
            this.Publish(topicName, filter, data, -1);
        }
        /// <summary>
        /// 发布消息。
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="filter"></param>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Publish(string topicName, IMC2Filter filter, byte[] data, int timeout)
        {
            IT2UnPacker unpacker;
            this.Publish(topicName, filter, data, timeout, out unpacker);
        }

        /// <summary>
        /// 发布消息，并返回业务数据。
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="filter"></param>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        /// <param name="bizUnPack"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Publish(string topicName, IMC2Filter filter, byte[] data, int timeout, out IT2UnPacker bizUnPack)
        {
            this.Publish(topicName, filter, data, timeout, out bizUnPack, false);
        }
        /// <summary>
        /// 发布消息，并返回业务数据。
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="filter"></param>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        /// <param name="bizUnPack"></param>
        /// <param name="addTimeStamp"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Publish(string topicName, IMC2Filter filter, byte[] data, int timeout, out IT2UnPacker bizUnPack, bool addTimeStamp)
        {
            CT2UnPacker unPack = null;
            // filter is expected to be an MC2Filter. Its native filterInterface and the raw bytes
            // are passed to PubMsgEx.
            int err = this.pub.PubMsgEx(
                topicName, 
                (filter as MC2Filter).filterInterface, 
                data, 
                timeout, 
                ref unPack, 
                addTimeStamp);

            // The error path matches the unpacker overload and differs only in the log source tag.
            if (err != 0)
            {
                string dataSrc = TORREBEX.Communication.Properties.Resources.LD7392JQpF();
                string errInfo = this.owner.GetErrorMsg(err);
                string log = String.Format(TORREBEX.Communication.Properties.Resources.i0wy9wdcuu(), 
                    TORREBEX.Communication.Properties.Resources.LocalizedString32(), topicName, err, errInfo);
                LogHelper.LogMC.LogError(log, dataSrc);
                throw new MC2Exception { ErrorNo = err, ErrorInfo = errInfo };
            }
            if (unPack != null)
                bizUnPack = new T2UnPacker(unPack);
            else
                bizUnPack = null;
        }

        /// <summary>
        /// 获取某一个主题上最新的消息的消息编号 。
        /// </summary>
        /// <param name="topicName"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public uint GetLastPublishNo(string topicName) { return this.pub.GetMsgNoByTopicName(topicName); }
    }
}
