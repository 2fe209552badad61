/*
 * Defines the public data types a session hands to callers: a topic description whose properties
 * only this assembly can set, event arguments carrying an error number and text, and an exception
 * carrying the same pair. The exception passes its error text to the base class as Message, while
 * ErrorNo and ErrorInfo stay separately settable afterwards.
 */
using TopicModel;

using System;

namespace TORREBEX.Communication
{
    /// <summary>
    /// Holds one topic's settings; the internal setters let outside code read the values but not
    /// fill them in.
    /// </summary>
    public class TopicInfo
    {
        /// <summary>
        ///主题名
        /// </summary>
        public string TopicName { get; internal set; }
        /// <summary>
        ///主题号
        /// </summary>
        public int TopicNo { get; internal set; }
        /// <summary>
        ///可靠性等级
        /// </summary>
        public int ReliableLevel { get; internal set; }
        /// <summary>
        ///缺省发布优先级
        /// </summary>
        public int IssuePriority { get; internal set; }
        /// <summary>
        ///缺省的消息生存期
        /// </summary>
        public int MsgLifetime { get; internal set; }
        /// <summary>
        ///状态发布级别
        /// </summary>
        public int Stutas { get; internal set; }
        /// <summary>
        /// 发布策略|订阅图位串| 1 HZS_BIT_MODE
        /// </summary>
        public int TickStrategy { get; internal set; }
        /// <summary>
        ///业务校验标志
        /// </summary>
        public int BusinessVerify { get; internal set; }

        /// <summary>
        ///业务级校验标志
        /// </summary>
        public int Local { get; internal set; }

        /// <summary>
        /// Sixteen filter fields numbered 1 to 16, each stored as a plain string with no check on
        /// its content.
        /// </summary>
        public string FilterField1 { get; internal set; }
        public string FilterField2 { get; internal set; }
        public string FilterField3 { get; internal set; }
        public string FilterField4 { get; internal set; }
        public string FilterField5 { get; internal set; }
        public string FilterField6 { get; internal set; }
        public string FilterField7 { get; internal set; }
        public string FilterField8 { get; internal set; }
        public string FilterField9 { get; internal set; }
        public string FilterField10 { get; internal set; }
        public string FilterField11 { get; internal set; }
        public string FilterField12 { get; internal set; }
        public string FilterField13 { get; internal set; }
        public string FilterField14 { get; internal set; }
        public string FilterField15 { get; internal set; }
        public string FilterField16 { get; internal set; }

        public string SubscribeStr { get; internal set; }
        public string PublishStr { get; internal set; }
    }
    /// <summary>
    /// 异常信息
    /// </summary>
    public class SessionEventArgs : EventArgs
    {
        /// <summary>
        /// 异常编号
        /// </summary>
        public int ErrorNo { get; set; }

        /// <summary>
        /// 异常信息
        /// </summary>
        public string ErrorInfo { get; set; }

        /// <summary>
        /// Internal, so only this assembly creates these arguments; both values are stored exactly
        /// as given, null text included.
        /// </summary>
        internal SessionEventArgs(int errorNo, string errorInfo)
        {
            ErrorNo = errorNo;
            ErrorInfo = errorInfo;
        }
    }

    public class SessionException : Exception
    {
        private int errorNo;

        private string errorInfo;

        /// <summary>
        /// The error text also becomes the base Message, so Message and ErrorInfo agree until
        /// ErrorInfo is reassigned.
        /// </summary>
        public SessionException(int errNo, string errInfo)
            : base(errInfo)
        {
            errorNo = errNo;
            errorInfo = errInfo;
        }

        /// <summary>
        /// Same as the constructor above, but also keeps the causing exception as InnerException.
        /// </summary>
        public SessionException(int errNo, string errInfo, Exception innerException)
            : base(errInfo, innerException)
        {
            errorNo = errNo;
            errorInfo = errInfo;
        }

        /// <summary>
        /// The setters change only the stored fields; the base Message set in the constructor keeps
        /// its original text.
        /// </summary>
        public int ErrorNo { get { return errorNo; } set { errorNo = value; } }

        public string ErrorInfo { get { return errorInfo; } set { errorInfo = value; } }

        public string ToShortString()
        {
            // With ErrorNo 12 and ErrorInfo "timeout" this gives two lines split by CR LF: the
            // error-number label followed by [12], then the error-info label followed by
            // [timeout].
            return (string.Format("错误编号：[{0}]\r\n错误信息：[{1}]", ErrorNo, ErrorInfo));
        }

    }
}
