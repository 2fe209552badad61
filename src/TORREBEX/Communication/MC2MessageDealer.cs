/*
 * Pairs a received message with the handler meant to process it; disposing the dealer disposes the
 * held message and clears the reference.
 */
using System;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 消息处理封装
    /// </summary>
    internal class MC2MessageDealer : IDisposable
    {
        /// <summary>
        /// A public field, not an event, so assigning it replaces any earlier handler.
        /// </summary>
        public OnAsyncDealHandler<MC2ReceivedData> Action;
        private MC2ReceivedData messasge;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MC2MessageDealer() { }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            if (messasge != null)
            {
                messasge.Dispose();
                messasge = null;
            }
        }

        /// <summary>
        /// 消息
        /// </summary>
        public MC2ReceivedData Messasge
        {
            get { return messasge; }
            set { messasge = value; }
        }
    }
}
