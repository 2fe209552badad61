/*
 * Exposes a message's serialized bytes and unpackers over its packed contents. Both buffer
 * accessors delegate to the same m_cT2Esbmsg.GetBuffer call. GetUnPacker reads the message body
 * through MsgBody and any other tag through GetRawData.
 */
namespace TORREBEX.Communication
{
    public partial class T2ESBMessage
    {
        /// <summary>
        /// 整个消息的二进制数据（每次返回新的数组）
        /// </summary>
        public byte[] GetBuffer()
        {
            return m_cT2Esbmsg.GetBuffer();
        }

        /// <summary>
        /// 比较消息内容时使用的二进制数据
        /// </summary>
        public byte[] GetInternalBuffer()
        {
            // This is the same call as GetBuffer, so comparing messages uses the same bytes that
            // GetBuffer hands out.
            return m_cT2Esbmsg.GetBuffer();
        }

        /// <summary>
        /// 指定标签（默认为消息体）中的打包数据的解包器；标签不存在时为空解包器。
        /// </summary>
        public IT2UnPacker GetUnPacker(int tag = (int)T2ESBTag.Block_Message)
        {
            if (tag == (int)T2ESBTag.Block_Message)
                return new T2UnPacker(MsgBody);
            // Any tag other than the body is unpacked from its raw data. If those bytes are not
            // valid packed data, the T2UnPacker constructor throws T2UnPackerException.
            return new T2UnPacker(GetRawData(tag));
        }
    }
}
