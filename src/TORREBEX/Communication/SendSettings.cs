namespace TORREBEX.Communication
{
    /// <summary>
    /// 发送参数
    /// </summary>
    public class SendSettings
    {
        /// <summary>
        /// 接收报文的参数
        /// </summary>
        public T2ReceiveFlags ReceiveFlag { get; set; }

        /// <summary>
        /// 初始化发送参数
        /// </summary>
        public SendSettings()
        {
            // Default receive option for sending is JustRemoveHandle.
            ReceiveFlag = T2ReceiveFlags.JustRemoveHandle;
        }
    }
}
