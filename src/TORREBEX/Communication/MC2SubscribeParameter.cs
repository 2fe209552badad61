/*
 * Wraps a native subscription-parameter object from hundsun.mcapi so that a subscription request
 * can be described from managed code. Each property setter keeps the value in a managed field and
 * also forwards it to the native object. The getters return the managed copy, while filter counts,
 * filter lookups and the message-number flag are read back from the native object. Dispose
 * releases the native object and sets it to null, so the object must not be used afterwards.
 */
using System;
using hundsun.mcapi;
using System.Collections.Generic;
using TORREBEX.Log;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 主推请求参数类
    /// </summary>
    public class MC2SubscribeParameter:IMC2SubscribeParameter, IDisposable
    {
        /// <summary>
        /// FromNow and Replace are pushed to the native object only when their setters run; this
        /// constructor assigns the private fields directly. SendInterval and AppendData are sent to
        /// the native object only when they are assigned.
        /// </summary>
        public MC2SubscribeParameter()
        {
            m_fromNow = false;
            m_replace = false;
            NativeParam = new CT2SubscribeParamInterface();

        }

        public string TopicName
        {
            get
            {
                // This returns the cached managed string and does not read the native object, so
                // the two agree only when the value is set through this property.
                return topicName;
            }

            set
            {
                topicName = value;
                NativeParam.SetTopicName(value);
            }
        }

        public  bool FromNow
        {
            get
            {
                return m_fromNow;
            }

            set
            {
                m_fromNow = value;
                NativeParam.SetFromNow(value);
            }
        }

        public bool Replace
        {
            get
            {
                return m_replace;
            }

            set
            {
                m_replace = value;
                NativeParam.SetReplace(value);
            }
        }

        public int SendInterval
        {
            get
            {
                return m_sendInterval;
            }
            set
            {
                m_sendInterval = value;
                NativeParam.SetSendInterval(value);
            }
        }

        public int FilterCount
        {
            get
            {
                // The count comes from the native object, so it includes every filter added
                // through either SetFilter overload.
                return NativeParam.GetFilterCount();
            }
        }

        public byte[] AppendData
        {
            get
            {
                return m_AppendData;
            }

            set
            {
                m_AppendData = value;
                // The array reference is stored as is, so changing its contents later changes what
                // this getter returns.
                NativeParam.SetAppDataEx(value);
            }
        }

        /// <summary>
        /// 设置单个过滤条件名和过滤条件值
        /// </summary>
        /// <param name="filterName">过滤条件名</param>
        /// <param name="filterValue">过滤条件值</param>
        public void SetFilter(string filterName, string filterValue)
        {
            NativeParam.SetFilter(filterName,filterValue);
        }

        /// <summary>
       /// 设置单个过滤条件名和过滤条件值
      /// </summary>
     /// <param name="filterName">过滤条件名</param>
    /// <param name="filterValues">过滤条件值</param>
        public void SetFilter(string filterName, IEnumerable<string> filterValues)
        {
            // A null sequence returns without setting anything, so no filter entry is created for
            // that name.
            if (filterValues == null)
                return;

            // The values are joined into one comma-separated string. For example,
            // ["600000","600036"] builds "600000,600036," and then the trailing comma is removed
            // to give "600000,600036". An empty sequence passes "" to the native filter.
            string values = "";
            foreach (string value in filterValues)
            {
                values += value;
                values += ',';
            }

            if (values.Length != 0)
                values = values.Remove(values.Length - 1);
            NativeParam.SetFilter(filterName,values);
        }

        /// <summary>
        /// 根据索引获取过滤条件名
        /// </summary>
        /// <param name="index">过滤条件索引</param>
        /// <returns>过滤条件名</returns>
        public string GetFilterName(int index)
        {
            // The index is passed straight through, and valid indexes run from 0 to FilterCount -
            // 1.
            return NativeParam.GetFilterNameByIndex(index);
        }

        /// <summary>
        /// 根据索引获取过滤条件值
        /// </summary>
        /// <param name="index">过滤条件索引</param>
        /// <returns>过滤条件值</returns>
        public string GetFilterValue(int index)
        {
            return NativeParam.GetFilterValueByIndex(index);
        }

        /// <summary>
        /// 根据过滤条件名获取过滤条件值
        /// </summary>
        /// <param name="fieldName">过滤条件名</param>
        /// <returns>过滤条件值，如未找到，将返回null</returns>
        public string GetFilterValue(string fieldName)
        {
            return NativeParam.GetFilterValue(fieldName);
        }

        /// <summary>
        /// 设置主推请求返回数据中包含的字段名
        /// </summary>
        /// <param name="fieldName">字段名</param>
        public void SetReturnField(string fieldName)
        {
            NativeParam.SetReturnFiled(fieldName);
        }

        /// <summary>
        /// 设置推送时是否更新消息号
        /// </summary>
        /// <param name="update">是否更新,true更新,false不更新</param>
        public void SetUpdateMsgNo(bool update)
        {
            NativeParam.SetUpdateMsgNo(update);
        }

        /// <summary>
        /// 获取请求的主推数据是否需要使用新的消息号推送
        /// </summary>
        /// <returns>true是使用新的消息号,false为获取原始主推消息的消息号进行推送</returns>
        public bool GetUpdateMsgNo()
        {
            return NativeParam.GetUpdateMsgNo();
        }


        public void Dispose()
        {
            // Because of the null check and the reset to null, calling Dispose again does nothing.
            if (NativeParam != null)
            {
                NativeParam.Dispose();
                NativeParam = null;
            }
            
        }

        /// <summary>
        /// This is internal, so it can be reached from elsewhere in this assembly. It becomes null
        /// after Dispose.
        /// </summary>
        internal hundsun.mcapi.CT2SubscribeParamInterface NativeParam;

        /// <summary>
        /// This is the backing value for TopicName.
        /// </summary>
        public string topicName;

        /// <summary>
        /// 由当前时间开始
        /// </summary>
        private bool m_fromNow;

        /// <summary>
        /// 重置
        /// </summary>
        private bool m_replace;

        /// <summary>
        /// 发送间隔
        /// </summary>
        private int  m_sendInterval;

        /// <summary>
        /// 附加数据
        /// </summary>
        private byte[] m_AppendData;
        
    }
}
