/*
 * Holds the settings of one subscription request as plain get/set properties with no validation:
 * ID, topic, filter bytes, app data, send interval, return fields and flags. Clone returns a deep
 * copy of all twelve fields, with new arrays and a new topic string. Dispose only drops the three
 * array references and leaves the numeric, flag and topic values in place.
 */
using System;
using hundsun.mcapi;
using System.Runtime.CompilerServices;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 订阅属性信息类
    /// </summary>
    public class SubscribeInfo : IDisposable
    {
        /// <summary>
        /// Backing fields; every one of them is copied by Clone.
        /// </summary>
        private Int32 _subcribeID;
        private Boolean _isBornTopic;
        private String _topicName;
        private Int32 _topicNo;
        private Byte[] _filterRaw;
        private Byte[] _appdata;
        private Int32 _sendInterval;
        private String[] _returnFileds;
        private Boolean _isReplace;
        private Boolean _isFromNow;
        private Int32 _status;
        private Int32 _queueCount;

        /// <summary>
        /// 构造函数
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public SubscribeInfo()
        {
        }

        /// <summary>
        /// 资源释放函数
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // After this the three array properties return null, while the other properties keep
            // their values. Arrays already shared with a caller are not cleared, only released
            // from this object.
            this.FilterRaw = null;
            this.Appdata = null;
            this.ReturnFileds = null;
        }

        /// <summary>
        /// 克隆函数
        /// </summary>
        /// <returns>订阅属性副本</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public SubscribeInfo Clone()
        {
            // The clone shares no arrays with this object, so changing the filter, app data or
            // return fields of either one leaves the other unchanged.
            SubscribeInfo subscribeInfo = new SubscribeInfo();
            subscribeInfo.SubcribeID = this.SubcribeID;
            // String.Copy throws ArgumentNullException for a null TopicName, so TopicName must be
            // set before cloning.
            subscribeInfo.TopicName = String.Copy(this.TopicName);
            subscribeInfo.TopicNo = this.TopicNo;
            subscribeInfo.IsBornTopic = this.IsBornTopic;
            subscribeInfo.IsReplace = this.IsReplace;
            subscribeInfo.IsFromNow = this.IsFromNow;
            subscribeInfo.QueueCount = this.QueueCount;
            subscribeInfo.SendInterval = this.SendInterval;
            subscribeInfo.Status = this.Status;

            // A null array stays null in the clone rather than becoming empty.
            if (null != this.FilterRaw)
            {
                subscribeInfo.FilterRaw = new Byte[this.FilterRaw.Length];
                Buffer.BlockCopy(this.FilterRaw, 0, subscribeInfo.FilterRaw, 0, this.FilterRaw.Length);
            }

            if (null != this.Appdata)
            {
                subscribeInfo.Appdata = new Byte[this.Appdata.Length];
                Buffer.BlockCopy(this.Appdata, 0, subscribeInfo.Appdata, 0, this.Appdata.Length);
            }

            if (null != this.ReturnFileds)
            {
                subscribeInfo.ReturnFileds = new String[this.ReturnFileds.Length];
                // Copying the array is enough, since the strings in it cannot be changed.
                this.ReturnFileds.CopyTo(subscribeInfo.ReturnFileds, 0);
            }

            return subscribeInfo;
        }

        /// <summary>
        /// 订阅ID，用于唯一确定一个订阅请求包，在向act发送订阅、取消订阅等请求前设置，如果主题订阅者（非原生主题推送者）想单独设置订阅ID，也需要在订阅前设置为指定大小的非负数（如4字节，非负数即>=0），避免由act生成的id重复后对推送端产生影响。
        /// </summary>
        public Int32 SubcribeID
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _subcribeID;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                // Any value is stored; the non-negative rule in the summary is left to the caller.
                _subcribeID = value;
            }
        }

        /// <summary>
        /// 标识是否是原生订阅, TRUE - 原生订阅主题，FALSE - 调用者自定义主题,订阅TOPIC的数据
        /// </summary>
        public Boolean IsBornTopic
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _isBornTopic;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                _isBornTopic = value;
            }
        }

        /// <summary>
        /// 主题名称
        /// </summary>
        public String TopicName
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _topicName;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                _topicName = value;
            }
        }

        /// <summary>
        /// 主题编码
        /// </summary>
        public Int32 TopicNo
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _topicNo;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                _topicNo = value;
            }
        }

        /// <summary>
        /// 过滤条件其序列化字节
        /// </summary>
        public Byte[] FilterRaw
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _filterRaw;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                // The reference is stored as given, so later changes to the caller's array show
                // through here; Clone is the way to get an independent copy.
                _filterRaw = value;
            }
        }

        /// <summary>
        /// 个性化定制数据
        /// </summary>
        public Byte[] Appdata
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _appdata;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                // Stored by reference like FilterRaw and not copied on set.
                _appdata = value;
            }
        }

        /// <summary>
        /// 推送数据时间间隔
        /// </summary>
        public Int32 SendInterval
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _sendInterval;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                _sendInterval = value;
            }
        }

        /// <summary>
        /// 推送数据回传字段
        /// </summary>
        public String[] ReturnFileds
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _returnFileds;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                // Stored by reference; Clone gives the copy its own array.
                _returnFileds = value;
            }
        }

        /// <summary>
        /// 获取或设置订阅请求策略
        /// </summary>
        public Boolean IsReplace
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _isReplace;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                _isReplace = value;
            }
        }

        /// <summary>
        /// 获取或设置推送请求开始时间，是否是从当前开始推送
        /// </summary>
        public Boolean IsFromNow
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _isFromNow;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                _isFromNow = value;
            }
        }

        /// <summary>
        /// Plain stored value with no range check; Clone copies it as is.
        /// </summary>
        public Int32 Status
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _status;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                _status = value;
            }
        }

        /// <summary>
        /// Plain stored value with no range check; Clone copies it as is.
        /// </summary>
        public Int32 QueueCount
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _queueCount;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                _queueCount = value;
            }
        }
    }
}
