/*
 * Wraps one native ESB message object from the T2 SDK and exposes its header tags, routing tags
 * and body as typed properties and tag-level accessors. Every member passes straight through to
 * the single CT2Esbmsg held in m_cT2Esbmsg, which the constructor creates and Dispose releases.
 * Writes to the body, and anything else that can replace it, first drop a cached body copy so
 * MsgBody stays in step with the native buffer. Native calls that return a status code throw
 * T2EsbMessageException on any nonzero result, with a localized message. Sequential reading uses
 * BeginTour to start a cursor that GetItem(bool) and NextItem then advance.
 */
using System;
using System.Text;

using TORREBEX.Log;
using TORREBEX.Communication.Properties;

using CT2Esbmsg = hundsun.t2sdk.CT2Esbmsg;
using CT2TagItem = hundsun.t2sdk.CT2TagItem;
namespace TORREBEX.Communication
{
    public partial class T2ESBMessage : IT2ESBMessage, IDisposable
    {
        /// <summary>
        /// Native message that every property and method reads and writes; Dispose sets it to null,
        /// so any member call after disposal dereferences null and throws NullReferenceException.
        /// </summary>
        private CT2Esbmsg m_cT2Esbmsg;
        /// <summary>
        /// Cached copy of the Block_Message bytes read through MsgBody. ClearBodyCache clears it
        /// whenever the buffer or body is replaced or a tag removed, so a stale body is never returned.
        /// </summary>
        private byte[] m_msgBodyCache;
        /// <summary>
        /// Set to true by Dispose only when a native object was actually released; the public
        /// IsDisposed setter can also change it directly.
        /// </summary>
        private bool m_blnIsDisposed;

        #region Construct and derevative
        public T2ESBMessage() : base()
        {
            m_cT2Esbmsg = null;
            m_msgBodyCache = null;
            m_blnIsDisposed = false;

            m_cT2Esbmsg = new CT2Esbmsg();
        }

        /// <summary>
        /// Only the first call does any work: it disposes the native message and nulls the field,
        /// so later calls see null and return without touching IsDisposed again.
        /// </summary>
        public void Dispose()
        {
            if (m_cT2Esbmsg != null)
            {
                m_cT2Esbmsg.Dispose();
                m_cT2Esbmsg = null;
                IsDisposed = true;
            }
        }
        #endregion

        #region IT2ESBMessage Members

        /// <summary>
        /// Reading returns GetBuffer's result directly and never goes through the body cache;
        /// writing goes through SetBuffer, which clears that cache before loading the new bytes.
        /// </summary>
        public byte[] MsgBuffer
        {
            get
            {
                return GetBuffer();
            }
            set
            {
                SetBuffer(value);
            }
        }
        /// <summary>
        /// 消息体
        /// </summary>
        public byte[] MsgBody
        {
            // The body is fetched once and reused on later reads; when Block_Message is absent
            // GetBody returns null, the cache stays null, and each read queries the native message
            // again.
            get
            {
                if (m_msgBodyCache == null)
                    m_msgBodyCache = GetBody();
                return m_msgBodyCache;
            }
            // SetBody clears the cache first, so the next read fetches the new body instead of the
            // old copy.
            set
            {
                SetBody(value);
            }
        }
        /// <summary>
        /// 包类型
        /// </summary>
        public byte PacketType
        {
            get
            {
                // The native int is cast to byte, which keeps only the low 8 bits: a stored 300
                // reads back as 44. Priority and TTL are read the same way.
                return (byte)m_cT2Esbmsg.GetItem((int)T2ESBTag.Packet_Type).GetInt(0);
            }
            set
            {
                // Getters read the native item directly, but this setter and most others go
                // through the T2TagItem wrapper returned by GetItem(int).
                GetItem((int)T2ESBTag.Packet_Type).SetInt(value,0);
            }
        }
        /// <summary>
        /// 包的id号
        /// </summary>
        public int PacketID
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)T2ESBTag.Packet_ID).GetInt(0);
            }
            set
            {
                GetItem((int)T2ESBTag.Packet_ID).SetInt(value, 0);
            }
        }
        /// <summary>
        /// 功能ID
        /// </summary>
        public int FunctionID
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)T2ESBTag.Function_ID).GetInt(0);
            }
            set
            {
                GetItem((int)T2ESBTag.Function_ID).SetInt(value,0);
            }
        }
        /// <summary>
        /// 应答返回码
        /// </summary>
        public int ReturnCode
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)T2ESBTag.Return_Code).GetInt(0);
            }
            set
            {
                GetItem((int)T2ESBTag.Return_Code).SetInt(value, 0);
            }
        }
        /// <summary>
        /// 错误代码
        /// </summary>
        public int ErrorNo
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)T2ESBTag.Error_No).GetInt(0);
            }
            set
            {
                // Unlike the neighbouring setters, this one writes through the native item
                // directly instead of the T2TagItem wrapper.
                m_cT2Esbmsg.GetItem((int)T2ESBTag.Error_No).SetInt(value, 0);
            }
        }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorInfo
        {
            get
            {
                // The global UTF-8 flag picks the decoder for the error text; the setter below
                // always uses plain SetString, whatever the flag.
                if (T2DataHandler.IsUseUTF8)
                {
                    return m_cT2Esbmsg.GetItem((int)T2ESBTag.Error_Info).GetStringUTF8(0);
                }
                else
                {
                    return m_cT2Esbmsg.GetItem((int)T2ESBTag.Error_Info).GetString(0);
                }
            }
            set
            {
                m_cT2Esbmsg.GetItem((int)T2ESBTag.Error_Info).SetString(value,0);
            }
        }
        /// <summary>
        /// 系统编号
        /// </summary>
        public int SystemNo
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.System_No).GetInt(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.System_No).SetInt(value,0);
            }
        }
        /// <summary>
        /// 子系统编号
        /// </summary>
        public int SubSystemNo
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Sub_System_No).GetInt(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Sub_System_No).SetInt(value,0);
            }
        }
        /// <summary>
        /// 网点号
        /// </summary>
        public int BranchNo
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Branch_No).GetInt(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Branch_No).SetInt(value,0);
            }
        }
        /// <summary>
        /// 网点号字符型
        /// </summary>
        public string BranchNoString
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Branch_No).GetString(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Branch_No).SetString(value, 0);
            }
        }
        /// <summary>
        /// 公司代码
        /// </summary>
        public int CompanyNo
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Company_No).GetInt(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Company_No).SetInt(value,0);
            }
        }
        /// <summary>
        /// 发送方id
        /// </summary>
        public int SenderID
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Sender_ID).GetInt(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Sender_ID).SetInt(value,0);
            }
        }
        /// <summary>
        /// 源节点名称
        /// </summary>
        public string OspfName
        {
            get
            {
                // Data_Route is one tag holding several values by index: strings at 0 to 3 (this
                // name, then NeighborName, ServerName and PluginID) and ints at 4 and 5 (ConnectID
                // and MemberNO).
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Data_Route).GetString(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Data_Route).SetString(value,0);
            }
        }
        /// <summary>
        /// 目的节点名称
        /// </summary>
        public string NeighborName
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Data_Route).GetString(1);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Data_Route).SetString(value,1);
            }
        }
        /// <summary>
        /// 中转节点名称
        /// </summary>
        public string ServerName
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Data_Route).GetString(2);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Data_Route).SetString(value,2);
            }
        }
        /// <summary>
        /// 插件ID
        /// </summary>
        public string PluginID
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Data_Route).GetString(3);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Data_Route).SetString(value,3);
            }
        }
        /// <summary>
        /// 通道ID
        /// </summary>
        public int ConnectID
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Data_Route).GetInt(4);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Data_Route).SetInt(value,4);
            }
        }
        /// <summary>
        /// 设备ID
        /// </summary>
        public int MemberNO
        {
            get
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Data_Route).GetInt(5);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Data_Route).SetInt(value,5);
            }
        }
        /// <summary>
        /// 数据发送的优先级
        /// </summary>
        public byte Priority
        {
            get 
            {
                return (byte)m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Priority).GetInt(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Priority).SetInt(value, 0);
            }
        }
        /// <summary>
        /// 数据存活时间
        /// </summary>
        public int LivingTime
        {
            get 
            {
                return m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.Living_Time).GetInt(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.Living_Time).SetInt(value, 0);
            }
        }
        /// <summary>
        /// 生存周期
        /// </summary>
        public byte TTL
        {
            get 
            {
                return (byte)m_cT2Esbmsg.GetItem((int)HundsunProcotolTag.TTL).GetInt(0);
            }
            set
            {
                GetItem((int)HundsunProcotolTag.TTL).SetInt(value, 0);
            }
        }
        /// <summary>
        /// 语言情况
        /// </summary>
        public string Language
        {
            get 
            {
                return m_cT2Esbmsg.GetItem((int)T2ESBTag.Language).GetString(0);
            }
            set
            {
                GetItem((int)T2ESBTag.Language).SetString(value,0);
            }
        }
        /// <summary>
        /// 包内流水号
        /// </summary>
        public long SerialNumber
        {
            get
            {
                // The getter widens the native int to long; the setter stores the value as decimal
                // text instead, so 42 is written as the string "42".
                return m_cT2Esbmsg.GetItem((int)T2ESBTag.Serial_Number).GetInt(0);
            }
            set
            {
                m_cT2Esbmsg.GetItem((int)T2ESBTag.Serial_Number).SetString(value.ToString(), 0);
            }
        }

        public bool IsDisposed
        {
            get => m_blnIsDisposed;
            set => m_blnIsDisposed = value;
        }

        /// <summary>
        /// Starts the cursor that GetItem(bool) and NextItem use, so call it before walking the
        /// items in order.
        /// </summary>
        public void BeginTour()
        {
            m_cT2Esbmsg.BeginTour();
        }

        /// <summary>
        /// 获得当前包中结构的项
        /// </summary>
        /// <param name="next">是否移向下一个结构</param>
        /// <returns>当前包中的结构项</returns>
        public IT2TagItem GetItem(bool next)
        {
            // Reads the tag at the cursor, wraps its native item and records the tag on the
            // wrapper; when next is true the cursor moves on, so repeated calls walk the message
            // one item at a time.
            T2TagItem ret = null;
            int tag = m_cT2Esbmsg.GetItemTag();
            // A negative tag means no current item, for example after the last item, and the
            // method returns null without moving the cursor.
            if (tag >= 0)
            {
                CT2TagItem item = m_cT2Esbmsg.GetItem(tag);
                ret = new T2TagItem(item);
                ret.Tag = tag;
                if (next)
                    m_cT2Esbmsg.NextItem();
            }
            return ret;
        }
        /// <summary>
        /// 将当前包的结构的指针移向到下一个结构
        /// </summary>
        /// <returns>移动结果</returns>
        public bool NextItem()
        {
            // The native call returns a negative value when no further item exists, so false means
            // the cursor did not advance.
            return m_cT2Esbmsg.NextItem() >= 0;
        }
        /// <summary>
        /// 将当前包的结构的指针移确到指定的结构
        /// </summary>
        /// <param name="fieldTag">要移向的结构的索引值</param>
        /// <returns>移动结果</returns>
        public IT2TagItem GetItem(int fieldTag)
        {
            // Unlike the cursor overload, this wraps the item without setting its Tag, so callers
            // that need the tag must already hold fieldTag.
            CT2TagItem cItem = m_cT2Esbmsg.GetItem(fieldTag);
            return new T2TagItem(cItem);
        }
        /// <summary>
        /// 取得指定结构的整数值
        /// </summary>
        /// <param name="fieldTag">要获得值的结构的索引值</param>
        /// <param name="index">要获得值的结构的某一具体的数值</param>
        /// <returns>结构中整数型的值</returns>
        public int GetInt(int fieldTag, int index = 0)
        {
            return m_cT2Esbmsg.GetItem(fieldTag).GetInt(index);
        }
        /// <summary>
        /// 取得指定结构的字符型的值
        /// </summary>
        /// <param name="fieldTag">要获得值的结构的索引值</param>
        /// <param name="index">要获得值的结构的某一具体的数值</param>
        /// <returns>结构中字符串的值</returns>
        public string GetString(int fieldTag, int index = 0)
        {
            return m_cT2Esbmsg.GetItem(fieldTag).GetString(index);
        }
        /// <summary>
        /// 取得指定结构的UF2字符型的值
        /// </summary>
        /// <param name="fieldTag">要获得值的结构的索引值</param>
        /// <param name="index">要获得值的结构的某一具体的数值</param>
        /// <returns>结构中字符串的值</returns>
        public byte[] GetRawData(int fieldTag, int index = 0)
        {
            // Uses the native GetRawDataEx, the same call GetBody uses for Block_Message.
            return m_cT2Esbmsg.GetItem(fieldTag).GetRawDataEx(index);
        }
        /// <summary>
        /// 设置指定的结构为字符型的值
        /// </summary>
        /// <param name="fieldTag">要设置的结构的索引</param>
        /// <param name="value">要设置的值</param>
        /// <param name="index">要设置的数据下标</param>
        public void SetString(int fieldTag, string value, int index = 0)
        {
            m_cT2Esbmsg.GetItem(fieldTag).SetString(value, index);
        }
        /// <summary>
        /// 设置指定的结构为整型的值
        /// </summary>
        /// <param name="fieldTag">要设置的结构的索引</param>
        /// <param name="value">要设置的值</param>
        /// <param name="index">要设置的数据下标</param>
        public void SetInt(int fieldTag, int value, int index = 0)
        {
            m_cT2Esbmsg.GetItem(fieldTag).SetInt(value, index);
        }

        public void SetRawData(int fieldTag, byte[] value)
        {
            m_cT2Esbmsg.GetItem(fieldTag).SetRawDataEx(value);
        }
        /// <summary>
        /// 获得指定的结构的数量
        /// </summary>
        /// <param name="fieldTag">要设置的结构的索引</param>
        /// <returns>指定结构的数量</returns>
        public int GetCount(int fieldTag)
        {
            return m_cT2Esbmsg.GetItem(fieldTag).GetCount();
        }
        /// <summary>
        /// 判断指定的结构是否存在
        /// </summary>
        /// <param name="fieldTag">要设置的结构的索引</param>
        /// <param name="index">要设置的数据下标</param>
        /// <returns>结构是否存在</returns>
        public bool IsExist(int fieldTag, int index)
        {
            return m_cT2Esbmsg.GetItem(fieldTag).IsExist(index);
        }
        public void SetStringAtTail(int fieldTag, string value)
        {
            m_cT2Esbmsg.GetItem(fieldTag).SetStringAtTail(value);
        }

        public unsafe void SetBuffer(byte[] messageBuffer)
        {
            // The cache is cleared before the native load, so it is already empty even if the load
            // fails and throws.
            ClearBodyCache();

            // 直接从内存缓存，对数据进行设置。
            fixed(byte* pointer = messageBuffer)
            {
                // The fixed block pins the array so the native code sees a stable address for the
                // call; a null array gives a null pointer, and reading its Length then throws
                // NullReferenceException.
                int retCode = m_cT2Esbmsg.SetBuffer(pointer, messageBuffer.Length);
                // Zero means the native message accepted the buffer; any other code becomes a
                // T2EsbMessageException that carries it.
                if( retCode == 0 )
                    return;

                string strError = Resources.LocalizedString18();

                throw new T2EsbMessageException(retCode, strError, null);
            }
        }

        /// <summary>
        /// Internal variant that takes an unmanaged address; the caller must keep addr valid for
        /// length bytes during the call, since nothing is pinned here.
        /// </summary>
        internal unsafe void SetBufferRaw(void* addr, int length)
        {
            ClearBodyCache();

            // 直接从内存缓存，对数据进行设置。
            int retCode = m_cT2Esbmsg.SetBuffer(addr,length);
            if( retCode == 0 )
                return; 

            string strError = Resources.LocalizedString18();

            throw new T2EsbMessageException(retCode, strError, null);
        }

        /// <summary>
        /// 判断消息体中是否存在指定的结构项
        /// </summary>
        /// <param name="tag">结构项的索引值</param>
        /// <returns>结构项是否存在</returns>
        public bool IsExist(int tag)
        {
            // The native call reports presence as an int, and any nonzero value counts as present.
            return m_cT2Esbmsg.IsExist(tag) != 0;
        }

        public void Prepare(int packetType, int funcID)
        {
            // Prepare resets the message for a new packet type and function, so any cached body
            // from earlier content is dropped first.
            ClearBodyCache();
            int retCode = m_cT2Esbmsg.Prepare(packetType, funcID);
            if (retCode == 0)
            {
                // In UTF-8 mode a freshly prepared message gets value 1 at index 1 of
                // TAG_SAFE_TYPE; this runs only after the native Prepare succeeds.
                if (T2DataHandler.IsUseUTF8)
                    this.GetItem(T2TagDef.TAG_SAFE_TYPE).SetInt(1,1);

                return ;
            }

            string strError = Resources.LocalizedString17();

            throw new T2EsbMessageException(retCode,strError, null);
        }


        public void ChangeReq2AnsMessage()
        {
            int retCode = m_cT2Esbmsg.ChangeReq2AnsMessage();
            if (retCode == 0)
                return;

            string strError = Resources.LocalizedString15();

            throw new T2EsbMessageException(retCode,strError, null);
        }

        public void ExpectResponse(bool needResponse)
        {
            int retCode = m_cT2Esbmsg.ExpectResponse(needResponse);
            if (retCode == 0)
                return ;

            string strError = Resources.LocalizedString19();

            throw new T2EsbMessageException(retCode, strError, null);
        }

        public void RemoveTag(int tag)
        {
            // The removed tag may be Block_Message, so the cache is dropped before the native
            // removal rather than checking which tag it is.
            ClearBodyCache();
            int retCode = m_cT2Esbmsg.RemoveTag(tag);
            if (retCode == 0)
                return;

            string strError = Resources.LocalizedString16();

            throw new T2EsbMessageException(retCode, strError, null);
        }

        public void SetCompressID(int compressID)
        {
            int retCode = m_cT2Esbmsg.SetCompressID(compressID);
            if (retCode == 0)
                return;

            // The same localized message as ExpectResponse is used for a failed compression
            // setting.
            string strError = Resources.LocalizedString19();

            throw new T2EsbMessageException(retCode, strError, null);
        }

        public void AddTimeStamp(string text)
        {
            int retCode = m_cT2Esbmsg.AddTimeStamp(text);
            if (retCode == 0)
                return;

            string strError = Resources.LocalizedString14();

            throw new T2EsbMessageException(retCode, strError, null);
        }

        public bool Equals(IT2ESBMessage dest, bool compareContent)
        {
            // base.Equals is object's reference equality, so the same instance is equal without
            // any byte comparison.
            if (base.Equals(dest))
                return true;

            // With compareContent false, distinct instances are always unequal even if their bytes
            // match.
            if (compareContent)
            {
                return JudgeTwoMessageIsSame(dest);
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region  为了有些当时切换时看不到代码的位置
        public string GetErrorInfoUTF8()
        {
            return m_cT2Esbmsg.GetItem((int)T2ESBTag.Error_Info).GetStringUTF8(0);
        }
        #endregion

        private byte[] GetBody()
        {
            // Checking presence first lets a message without a body yield null instead of reading
            // a missing item.
            if (m_cT2Esbmsg.IsExist((int)T2ESBTag.Block_Message) == 0)
                return null;
            return m_cT2Esbmsg.GetItem((int)T2ESBTag.Block_Message).GetRawDataEx(0);
        }
        private void SetBody(byte[] value)
        {
            ClearBodyCache();
            // Clearing before writing means a later MsgBody read returns these bytes rather than
            // the previous body.
            GetItem((int)T2ESBTag.Block_Message).SetRawData(value);
        }
        private void ClearBodyCache()
        {
            // Setting the field to null is all that invalidation needs; the next MsgBody read
            // refetches from the native message.
            if (m_msgBodyCache != null)
                m_msgBodyCache = null;
        }

        private bool JudgeTwoMessageIsSame(IT2ESBMessage dest)
        {
            IT2ESBMessage thisMessage = this;

            // thisMessage is this, so in practice only a null dest decides the outcome here and
            // returns false.
            if (thisMessage == null && dest == null)
                return true;

            if (thisMessage == null || dest == null)
                return false;

            byte[] thisBuffer = thisMessage.GetInternalBuffer();
            byte[] destBuffer = dest.GetInternalBuffer();

            // Buffers of different lengths are unequal without a byte scan.
            if (thisBuffer.Length != destBuffer.Length)
                return false;

            // Compares byte by byte and stops at the first difference: [1,2,3] against [1,2,4]
            // returns false at index 2, while identical arrays run to the end and return true.
            for (int i = 0; i < thisBuffer.Length; i++)
            {
                if (thisBuffer[i] != destBuffer[i])
                    return false;
            }
            
            return true;
        }
    }
}
