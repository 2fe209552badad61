using System;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 在线升级异常
    /// </summary>
#if !SILVERLIGHT
    [Serializable]
#endif
    public class T2FileUpdateException : T2Exception
    {
        #region [ Constructor ]

        /// <summary>
        /// 在线升级异常
        /// </summary>
        /// <param name="errorNo">异常代码</param>
        /// <param name="errorInfo">异常信息</param>
        public T2FileUpdateException(int errorNo, string errorInfo)
            : base(errorNo, errorInfo)
        {
        }

        /// <summary>
        /// 在线升级异常
        /// </summary>
        /// <param name="errorNo">异常代码</param>
        /// <param name="errorInfo">异常信息</param>
        /// <param name="innerException">内部异常</param>
        public T2FileUpdateException(int errorNo, string errorInfo, System.Exception innerException)
            : base(errorNo, errorInfo, innerException)
        {
        }

        #endregion

        #region [ Public Method ]

        /// <summary>
        /// 获取简短的异常描述
        /// </summary>
        public string ToShortString()
        {
            return string.Format("{0}:{1}", ErrorNo, ErrorInfo);
        }

        #endregion
    }
}
