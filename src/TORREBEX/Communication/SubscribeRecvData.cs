/*
 * Holds a managed copy of the receive data that comes with a pushed message: the topic name, the
 * filter bytes and the app data bytes. The internal constructor copies them out of the native
 * tagSubscribeRecvData so they outlive the callback. The setters are internal, so code outside
 * this assembly can only read them. Dispose drops the buffers and blanks the topic name, and Clone
 * makes a deep copy.
 */
using System;
using hundsun.mcapi;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TORREBEX.Communication
{
    public class SubscribeRecvData : IDisposable
    {
        private String _topicName;
        private Byte[] _filterBuffer;
        private Byte[] _appendBuffer;

        /// <summary>
        /// 内部构造函数
        /// </summary>
        /// <param name="lpRecvData"></param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        unsafe internal SubscribeRecvData(tagSubscribeRecvData lpRecvData)
        {
            this.TopicName = lpRecvData.szTopicName;

            // A negative iFilterDataLen makes this allocation throw. The copy uses the same
            // length, so the array is filled exactly.
            this.FilterBuffer = new Byte[lpRecvData.iFilterDataLen];
            IntPtr ptr = new IntPtr(lpRecvData.lpFilterData);
            // A length of 0 yields an empty array rather than null, also when no native buffer
            // comes with it.
            if (ptr != IntPtr.Zero)
                Marshal.Copy(ptr, this.FilterBuffer, 0, lpRecvData.iFilterDataLen);

            ptr = new IntPtr(lpRecvData.lpAppData);
            // The same rules apply to the app data length and pointer.
            this.AppendBuffer = new Byte[lpRecvData.iAppDataLen];
            if (ptr != IntPtr.Zero)
                Marshal.Copy(ptr, this.AppendBuffer, 0, lpRecvData.iAppDataLen);
        }

        /// <summary>
        /// 内部公用构造函数
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal SubscribeRecvData()
        {

        }

        /// <summary>
        /// 资源释放函数
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Afterwards both buffers read as null and TopicName as String.Empty, which is what a
            // handler keeping this object sees after synchronous dispatch.
            if (null != this.FilterBuffer)
            {
                this.FilterBuffer = null;
            }

            if(null != this.AppendBuffer)
            {
                this.AppendBuffer = null;
            }

            this.TopicName = String.Empty;
        }

        /// <summary>
        /// 订阅的主题名称
        /// </summary>
        public String TopicName
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _topicName;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            internal set
            {
                _topicName = value;
            }
        }

        /// <summary>
        /// 订阅过滤条件的二进制Buffer
        /// </summary>
        public Byte[] FilterBuffer
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _filterBuffer;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            internal set
            {
                _filterBuffer = value;
            }
        }

        /// <summary>
        /// 订阅附加数据的二进制Buffer
        /// </summary>
        public Byte[] AppendBuffer
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _appendBuffer;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            internal set
            {
                _appendBuffer = value;
            }
        }

        /// <summary>
        /// 复制当前订阅接收数据对象
        /// </summary>
        /// <returns></returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public SubscribeRecvData Clone()
        {
            SubscribeRecvData subscribeRecvData = new SubscribeRecvData();
            // After Dispose the empty TopicName copies without error, but an object from the
            // parameterless constructor whose TopicName was never set makes String.Copy throw.
            subscribeRecvData.TopicName = String.Copy(this.TopicName);
            if (null != this.FilterBuffer)
            {
                subscribeRecvData.FilterBuffer = new Byte[this.FilterBuffer.Length];
                Buffer.BlockCopy(this.FilterBuffer, 0, subscribeRecvData.FilterBuffer, 0, this.FilterBuffer.Length);
            }
            // Null buffers stay null in the clone; non-null ones get new arrays, so the copy
            // shares no bytes with this object.
            if (null != this.AppendBuffer)
            {
                subscribeRecvData.AppendBuffer = new Byte[this.AppendBuffer.Length];
                this.AppendBuffer.CopyTo(subscribeRecvData.AppendBuffer, 0);
            }
            return subscribeRecvData;
        }
    }
}
