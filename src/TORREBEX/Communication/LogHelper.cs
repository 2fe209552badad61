/*
 * Holds three process-wide loggers behind settable static properties, so callers can replace any
 * of them with their own IHsLogger. Before first use, the static constructor gives each one a
 * default HsLogger: Application type for the T2 and MC loggers, and Upgrade type for the upgrade
 * logger. InitLogService later clears only the T2 and MC loggers.
 */
using TORREBEX.Log;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 日志记录帮助类
    /// </summary>
    public static class LogHelper
    {
        #region 静态属性
        private static IHsLogger _logT2;
        private static IHsLogger _logMC;
        private static IHsLogger _logUpgrade;

        public static IHsLogger LogT2
        {
            get { return _logT2; }
            set { _logT2 = value; }
        }

        public static IHsLogger LogMC
        {
            get { return _logMC; }
            set { _logMC = value; }
        }

        public static IHsLogger LogUpgrade
        {
            get { return _logUpgrade; }
            set { _logUpgrade = value; }
        }

        #endregion

        #region  静态构造函数
        static LogHelper()
        {
            if (_logT2 == null)
            {
                _logT2 = new HsLogger(HSLogType.Application);
            }

            if (_logMC == null)
            {
                _logMC = new HsLogger(HSLogType.Application);
            }

            if (_logUpgrade == null)
            {
                _logUpgrade = new HsLogger(HSLogType.Upgrade);
            }
        }
        #endregion


        #region 静态方法
        #region InitLogService
        /// <summary>
        /// Sets the T2 and MC loggers to null and leaves LogUpgrade untouched. After this call,
        /// LogT2 and LogMC return null until a caller assigns new loggers through the setters.
        /// </summary>
        internal static void InitLogService()
        {
            if (_logT2 != null)
            {
                _logT2 = null;
            }
            if (_logMC != null)
            {
                _logMC = null;
            }
        }
        #endregion
        #endregion 
    }
}
