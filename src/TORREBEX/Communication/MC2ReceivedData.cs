/*
 * Holds one received message: a subscription number, a private copy of the message bytes and a
 * cloned SubscribeRecvData. The Buffer and AppendData setters copy or clone what they are given,
 * so an instance does not keep the caller's array or appendix object. AppendData disposes the
 * object it replaces. Dispose drops the buffer and releases the appended data.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;

using hundsun.t2sdk;
using hundsun.mcapi;
using System.Runtime.CompilerServices;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 多结点消息中间件接收消息信息。
    /// </summary>
    public class MC2ReceivedData : IDisposable
    {
        private int subscribeID;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2ReceivedData() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2ReceivedData(int subcribeID, byte[] buffer, SubscribeRecvData appendData)
        {
            // Each assignment goes through the setters, so buffer is copied and appendData is
            // cloned rather than stored by reference.
            this.SubcribeID = subcribeID;
            this.Buffer = buffer;
            this.AppendData = appendData;
        }

        /// <summary>
        /// 释放MC2ReceivedData实例。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (this.tempBuffer != null)
            {
                this.tempBuffer = null;
            }
            // Disposes the stored clone, not the object originally passed in, which stays the
            // caller's to dispose.
            if (this.AppendData != null)
            {
                this.AppendData.Dispose();
                this.AppendData = null;
            }
        }


        public int SubcribeID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.subscribeID; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.subscribeID = value; }
        }

        private byte[] tempBuffer;
        /// <summary>
        /// 获取接收数据缓冲区。
        /// </summary>
        public byte[] Buffer
        {
            // Returns the stored array itself, so writes through it change this instance's data.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.tempBuffer; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Assigning null clears the buffer. A non-null array is copied into a new array of
                // the same length.
                this.tempBuffer = null;
                if (value != null)
                {
                    this.tempBuffer = new byte[value.Length];
                    value.CopyTo(this.tempBuffer, 0);
                }
            }
        }
        private SubscribeRecvData tempAppendData;
        /// <summary>
        /// 获取接收辅助数据，它不同于发端设置的接收数据缓冲区Buffer，无需解析。
        /// </summary>
        public SubscribeRecvData AppendData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.tempAppendData; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set 
            {
                // Disposes the previous clone before replacing it, so each instance owns at most
                // one SubscribeRecvData.
                if (this.tempAppendData != null)
                {
                    this.tempAppendData.Dispose();
                }
                if (value != null)
                    this.tempAppendData = value.Clone();
                else
                    this.tempAppendData = null;
            }
        }
        /// <summary>
        /// 返回MC2ReceivedData实例的克隆。
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2ReceivedData Clone()
        {
            MC2ReceivedData result = new MC2ReceivedData();
            result.SubcribeID = this.SubcribeID;
            if (this.Buffer != null)
            {
                // The setter copies this new zero-filled array. CopyTo then writes into that
                // stored copy, reached through the getter, so the clone ends up with its own copy
                // of the bytes.
                result.Buffer = new byte[this.Buffer.Length];
                this.Buffer.CopyTo(result.Buffer, 0);
            }
            // The AppendData setter stores its own clone.
            if (this.AppendData != null)
                result.AppendData = this.AppendData;
            return result;
        }
    }
}
