namespace TORREBEX.Communication
{
    /// <summary>
    /// Each setting carries two independent flags. The Get/Set...Changed pair records that the
    /// value was assigned since the flag was last cleared. The ...SaveToFile property says whether
    /// the value may be written to the configuration file.
    /// </summary>
    public class T2Configuration
    {
        #region Ctor & Init

        /// <summary>
        /// Defaults are written to the backing fields, not through the properties. Because of this,
        /// every Changed flag starts false, and only assignments made after construction mark a
        /// setting as changed.
        /// </summary>
        public T2Configuration()
        {
            mLoginName = "";
            mLicenseNo = "";
            mLicenseDir = "";
            mLicenseFile = "license.dat";
            mServers = string.Empty;
            mInitRecvBufSize = 1024;
            mInitSendBufSize = 1024;
            mSendQueueSize = 100;
            mLang = 2052;
            mSupportMulti = 1;
            mMultiServers = 0;
            mAutoReconnect = 1;
            mAutoReconnectInterval = 5000;
            mAutoReconnectTimeout = 3000;
            mSendTimeout = 10000;
            mUseThreadPool = false;
            mUpdateServer = "";
            mUpdateSafeLevel = "NONE";
            mProxyType = "";
            mProxyServer = "";
            mProxyPort = 0;
            mProxyUsername = "";
            mProxyPassword = "";
            mSafeLevel = "NONE";
            mClientId = "";
            mCommPwd = "";
            mCertFile = "";
            mCertPwd = "";
            mClienName = "";
            mUpdateTopic = "";
            mUpdateFilterDir = "";
            mUpdateScanDir = "";
            // This is a comma-separated list of wildcard file patterns, kept as one string. Code
            // that edits it has to keep the comma separators.
            mUpdateMatchVersion = "*.dll,*.jar,*.exe,*.xml,*.bin,*.dat,*.so,*.sy";
            mUpdateSaveDir = "..";
            mConfig = null;
            // This runs last so that every listed setting ends construction marked as writable to
            // the file. It leaves the Changed flags untouched.
            InitFlags();
        }

        /// <summary>
        /// This only stores the reference. No setting is read from or pushed to the interface here,
        /// so values assigned before or after this call are handled the same way.
        /// </summary>
        internal void SetConfigInterface(hundsun.t2sdk.CT2Configinterface conf)
        {
            this.mConfig = conf;
        }

        /// <summary>
        /// Every setting listed here starts as writable to the file. A caller that wants to keep a
        /// value out of the file must clear its SaveToFile property after construction.
        /// </summary>
        private void InitFlags()
        {
            LoginNameSaveToFile = true;
            LicenseNoSaveToFile = true;
            LicenseDirSaveToFile = true;
            LicenseFileSaveToFile = true;
            ServersSaveToFile = true;
            InitRecvBufSizeSaveToFile = true;
            InitSendBufSizeSaveToFile = true;
            SendQueueSizeSaveToFile = true;
            LangSaveToFile = true;
            SupportMultiSaveToFile = true;
            MultiServersSaveToFile = true;
            AutoReconnectSaveToFile = true;
            AutoReconnectIntervalSaveToFile = true;
            AutoReconnectTimeoutSaveToFile = true;
            SendTimeoutSaveToFile = true;
            UseThreadPoolSaveToFile = true;
            UpdateServerSaveToFile = true;
            UpdateSafeLevelSaveToFile = true;
            ProxyTypeSaveToFile = true;
            ProxyServerSaveToFile = true;
            ProxyPortSaveToFile = true;
            ProxyUsernameSaveToFile = true;
            ProxyPasswordSaveToFile = true;
            SafeLevelSaveToFile = true;
            ClientIdSaveToFile = true;
            CommPwdSaveToFile = true;
            CertFileSaveToFile = true;
            CertPwdSaveToFile = true;
            ClienNameSaveToFile = true;
            UpdateTopicSaveToFile = true;
            UpdateFilterDirSaveToFile = true;
            UpdateScanDirSaveToFile = true;
            UpdateSaveDirSaveToFile = true;
        }

        hundsun.t2sdk.CT2Configinterface mConfig;

        #endregion
        
        public string LoginName
        {
            get
            {
                return mLoginName;
            }
            // This setter, like every setting setter below, marks the value as changed on any
            // assignment. That includes assigning the value it already holds and assigning null,
            // so the flag means "assigned", not "different".
            set
            {
                mLoginName = value;
                mLoginName_SaveToFile = true;
            }
        }
        string mLoginName;

        bool mLoginName_SaveToFile;

        /// <summary>
        /// This reports the flag that the setter raises. It stays true until
        /// SetLoginNameChanged(false) clears it, for example once the value has been handled.
        /// </summary>
        internal bool GetLoginNameChanged()
        {
            return mLoginName_SaveToFile;
        }

        /// <summary>
        /// The caller can clear the flag after consuming the value, or raise it to force a write
        /// without assigning.
        /// </summary>
        internal void SetLoginNameChanged(bool value)
        {
            mLoginName_SaveToFile = value;
        }

        /// <summary>
        /// This is independent of the Changed flag. A value can be changed yet excluded from the
        /// file, or unchanged yet allowed.
        /// </summary>
        public bool LoginNameSaveToFile
        {
            get
            {
                return mLoginNameSaveToFile;
            }
            set
            {
                mLoginNameSaveToFile = value;
            }
        }
        bool mLoginNameSaveToFile;
        public string LicenseNo
        {
            get
            {
                return mLicenseNo;
            }
            set
            {
                mLicenseNo = value;
                mLicenseNo_SaveToFile = true;
            }
        }
        string mLicenseNo;

        bool mLicenseNo_SaveToFile;

        internal bool GetLicenseNoChanged()
        {
            return mLicenseNo_SaveToFile;
        }

        internal void SetLicenseNoChanged(bool value)
        {
            mLicenseNo_SaveToFile = value;
        }

        public bool LicenseNoSaveToFile
        {
            get
            {
                return mLicenseNoSaveToFile;
            }
            set
            {
                mLicenseNoSaveToFile = value;
            }
        }
        bool mLicenseNoSaveToFile;
        public string LicenseDir
        {
            get
            {
                return mLicenseDir;
            }
            set
            {
                mLicenseDir = value;
                mLicenseDir_SaveToFile = true;
            }
        }
        string mLicenseDir;

        bool mLicenseDir_SaveToFile;

        internal bool GetLicenseDirChanged()
        {
            return mLicenseDir_SaveToFile;
        }

        internal void SetLicenseDirChanged(bool value)
        {
            mLicenseDir_SaveToFile = value;
        }

        public bool LicenseDirSaveToFile
        {
            get
            {
                return mLicenseDirSaveToFile;
            }
            set
            {
                mLicenseDirSaveToFile = value;
            }
        }
        bool mLicenseDirSaveToFile;
        public string LicenseFile
        {
            get
            {
                return mLicenseFile;
            }
            set
            {
                mLicenseFile = value;
                mLicenseFile_SaveToFile = true;
            }
        }
        string mLicenseFile;

        bool mLicenseFile_SaveToFile;

        internal bool GetLicenseFileChanged()
        {
            return mLicenseFile_SaveToFile;
        }

        internal void SetLicenseFileChanged(bool value)
        {
            mLicenseFile_SaveToFile = value;
        }

        public bool LicenseFileSaveToFile
        {
            get
            {
                return mLicenseFileSaveToFile;
            }
            set
            {
                mLicenseFileSaveToFile = value;
            }
        }
        bool mLicenseFileSaveToFile;
        public string Servers
        {
            get
            {
                return mServers;
            }
            set
            {
                mServers = value;
                mServers_SaveToFile = true;
            }
        }
        string mServers;

        bool mServers_SaveToFile;

        internal bool GetServersChanged()
        {
            return mServers_SaveToFile;
        }

        internal void SetServersChanged(bool value)
        {
            mServers_SaveToFile = value;
        }

        public bool ServersSaveToFile
        {
            get
            {
                return mServersSaveToFile;
            }
            set
            {
                mServersSaveToFile = value;
            }
        }
        bool mServersSaveToFile;
        public int InitRecvBufSize
        {
            get
            {
                return mInitRecvBufSize;
            }
            set
            {
                mInitRecvBufSize = value;
                mInitRecvBufSize_SaveToFile = true;
            }
        }
        int mInitRecvBufSize;

        bool mInitRecvBufSize_SaveToFile;

        internal bool GetInitRecvBufSizeChanged()
        {
            return mInitRecvBufSize_SaveToFile;
        }

        internal void SetInitRecvBufSizeChanged(bool value)
        {
            mInitRecvBufSize_SaveToFile = value;
        }

        public bool InitRecvBufSizeSaveToFile
        {
            get
            {
                return mInitRecvBufSizeSaveToFile;
            }
            set
            {
                mInitRecvBufSizeSaveToFile = value;
            }
        }
        bool mInitRecvBufSizeSaveToFile;
        public int InitSendBufSize
        {
            get
            {
                return mInitSendBufSize;
            }
            set
            {
                mInitSendBufSize = value;
                mInitSendBufSize_SaveToFile = true;
            }
        }
        int mInitSendBufSize;

        bool mInitSendBufSize_SaveToFile;

        internal bool GetInitSendBufSizeChanged()
        {
            return mInitSendBufSize_SaveToFile;
        }

        internal void SetInitSendBufSizeChanged(bool value)
        {
            mInitSendBufSize_SaveToFile = value;
        }

        public bool InitSendBufSizeSaveToFile
        {
            get
            {
                return mInitSendBufSizeSaveToFile;
            }
            set
            {
                mInitSendBufSizeSaveToFile = value;
            }
        }
        bool mInitSendBufSizeSaveToFile;
        public int SendQueueSize
        {
            get
            {
                return mSendQueueSize;
            }
            set
            {
                mSendQueueSize = value;
                mSendQueueSize_SaveToFile = true;
            }
        }
        int mSendQueueSize;

        bool mSendQueueSize_SaveToFile;

        internal bool GetSendQueueSizeChanged()
        {
            return mSendQueueSize_SaveToFile;
        }

        internal void SetSendQueueSizeChanged(bool value)
        {
            mSendQueueSize_SaveToFile = value;
        }

        public bool SendQueueSizeSaveToFile
        {
            get
            {
                return mSendQueueSizeSaveToFile;
            }
            set
            {
                mSendQueueSizeSaveToFile = value;
            }
        }
        bool mSendQueueSizeSaveToFile;
        public int Lang
        {
            get
            {
                return mLang;
            }
            set
            {
                mLang = value;
                mLang_SaveToFile = true;
            }
        }
        int mLang;

        bool mLang_SaveToFile;

        internal bool GetLangChanged()
        {
            return mLang_SaveToFile;
        }

        internal void SetLangChanged(bool value)
        {
            mLang_SaveToFile = value;
        }

        public bool LangSaveToFile
        {
            get
            {
                return mLangSaveToFile;
            }
            set
            {
                mLangSaveToFile = value;
            }
        }
        bool mLangSaveToFile;
        public int SupportMulti
        {
            get
            {
                return mSupportMulti;
            }
            set
            {
                mSupportMulti = value;
                mSupportMulti_SaveToFile = true;
            }
        }
        int mSupportMulti;

        bool mSupportMulti_SaveToFile;

        internal bool GetSupportMultiChanged()
        {
            return mSupportMulti_SaveToFile;
        }

        internal void SetSupportMultiChanged(bool value)
        {
            mSupportMulti_SaveToFile = value;
        }

        public bool SupportMultiSaveToFile
        {
            get
            {
                return mSupportMultiSaveToFile;
            }
            set
            {
                mSupportMultiSaveToFile = value;
            }
        }
        bool mSupportMultiSaveToFile;
        public int MultiServers
        {
            get
            {
                return mMultiServers;
            }
            // The stored value is forced to 0 or 1. For example, 5 becomes 1, while 0 and -3
            // become 0, so readers only ever see these two values.
            set
            {
                // The value is normalised before the flag is raised, so the value marked as
                // changed is already the clamped one.
                mMultiServers = value > 0 ? 1 : 0;
                mMultiServers_SaveToFile = true;
            }
        }
        int mMultiServers;

        bool mMultiServers_SaveToFile;

        internal bool GetMultiServersChanged()
        {
            return mMultiServers_SaveToFile;
        }

        internal void SetMultiServersChanged(bool value)
        {
            mMultiServers_SaveToFile = value;
        }

        public bool MultiServersSaveToFile
        {
            get
            {
                return mMultiServersSaveToFile;
            }
            set
            {
                mMultiServersSaveToFile = value;
            }
        }
        bool mMultiServersSaveToFile;
        public int AutoReconnect
        {
            get
            {
                return mAutoReconnect;
            }
            set
            {
                mAutoReconnect = value;
                mAutoReconnect_SaveToFile = true;
            }
        }
        int mAutoReconnect;

        bool mAutoReconnect_SaveToFile;

        internal bool GetAutoReconnectChanged()
        {
            return mAutoReconnect_SaveToFile;
        }

        internal void SetAutoReconnectChanged(bool value)
        {
            mAutoReconnect_SaveToFile = value;
        }

        public bool AutoReconnectSaveToFile
        {
            get
            {
                return mAutoReconnectSaveToFile;
            }
            set
            {
                mAutoReconnectSaveToFile = value;
            }
        }
        bool mAutoReconnectSaveToFile;
        /// <summary>
        /// This is unsigned, so negative values cannot be stored. The default is 5000.
        /// </summary>
        public uint AutoReconnectInterval
        {
            get
            {
                return mAutoReconnectInterval;
            }
            set
            {
                mAutoReconnectInterval = value;
                mAutoReconnectInterval_SaveToFile = true;
            }
        }
        uint mAutoReconnectInterval;

        bool mAutoReconnectInterval_SaveToFile;

        internal bool GetAutoReconnectIntervalChanged()
        {
            return mAutoReconnectInterval_SaveToFile;
        }

        internal void SetAutoReconnectIntervalChanged(bool value)
        {
            mAutoReconnectInterval_SaveToFile = value;
        }

        public bool AutoReconnectIntervalSaveToFile
        {
            get
            {
                return mAutoReconnectIntervalSaveToFile;
            }
            set
            {
                mAutoReconnectIntervalSaveToFile = value;
            }
        }
        bool mAutoReconnectIntervalSaveToFile;
        /// <summary>
        /// This is unsigned. The default is 3000, which is smaller than the default
        /// AutoReconnectInterval.
        /// </summary>
        public uint AutoReconnectTimeout
        {
            get
            {
                return mAutoReconnectTimeout;
            }
            set
            {
                mAutoReconnectTimeout = value;
                mAutoReconnectTimeout_SaveToFile = true;
            }
        }
        uint mAutoReconnectTimeout;

        bool mAutoReconnectTimeout_SaveToFile;

        internal bool GetAutoReconnectTimeoutChanged()
        {
            return mAutoReconnectTimeout_SaveToFile;
        }

        internal void SetAutoReconnectTimeoutChanged(bool value)
        {
            mAutoReconnectTimeout_SaveToFile = value;
        }

        public bool AutoReconnectTimeoutSaveToFile
        {
            get
            {
                return mAutoReconnectTimeoutSaveToFile;
            }
            set
            {
                mAutoReconnectTimeoutSaveToFile = value;
            }
        }
        bool mAutoReconnectTimeoutSaveToFile;
        /// <summary>
        /// This is unsigned. The default is 10000.
        /// </summary>
        public uint SendTimeout
        {
            get
            {
                return mSendTimeout;
            }
            set
            {
                mSendTimeout = value;
                mSendTimeout_SaveToFile = true;
            }
        }
        uint mSendTimeout;

        bool mSendTimeout_SaveToFile;

        internal bool GetSendTimeoutChanged()
        {
            return mSendTimeout_SaveToFile;
        }

        internal void SetSendTimeoutChanged(bool value)
        {
            mSendTimeout_SaveToFile = value;
        }

        public bool SendTimeoutSaveToFile
        {
            get
            {
                return mSendTimeoutSaveToFile;
            }
            set
            {
                mSendTimeoutSaveToFile = value;
            }
        }
        bool mSendTimeoutSaveToFile;
        /// <summary>
        /// The default is false. The constructor sets it directly, so its Changed flag starts false
        /// too.
        /// </summary>
        public bool UseThreadPool
        {
            get
            {
                return mUseThreadPool;
            }
            set
            {
                mUseThreadPool = value;
                mUseThreadPool_SaveToFile = true;
            }
        }
        bool mUseThreadPool;

        bool mUseThreadPool_SaveToFile;

        internal bool GetUseThreadPoolChanged()
        {
            return mUseThreadPool_SaveToFile;
        }

        internal void SetUseThreadPoolChanged(bool value)
        {
            mUseThreadPool_SaveToFile = value;
        }

        public bool UseThreadPoolSaveToFile
        {
            get
            {
                return mUseThreadPoolSaveToFile;
            }
            set
            {
                mUseThreadPoolSaveToFile = value;
            }
        }
        bool mUseThreadPoolSaveToFile;
        public string UpdateServer
        {
            get
            {
                return mUpdateServer;
            }
            set
            {
                mUpdateServer = value;
                mUpdateServer_SaveToFile = true;
            }
        }
        string mUpdateServer;

        bool mUpdateServer_SaveToFile;

        internal bool GetUpdateServerChanged()
        {
            return mUpdateServer_SaveToFile;
        }

        internal void SetUpdateServerChanged(bool value)
        {
            mUpdateServer_SaveToFile = value;
        }

        public bool UpdateServerSaveToFile
        {
            get
            {
                return mUpdateServerSaveToFile;
            }
            set
            {
                mUpdateServerSaveToFile = value;
            }
        }
        bool mUpdateServerSaveToFile;
        public string UpdateSafeLevel
        {
            get
            {
                return mUpdateSafeLevel;
            }
            set
            {
                mUpdateSafeLevel = value;
                mUpdateSafeLevel_SaveToFile = true;
            }
        }
        string mUpdateSafeLevel;

        bool mUpdateSafeLevel_SaveToFile;

        internal bool GetUpdateSafeLevelChanged()
        {
            return mUpdateSafeLevel_SaveToFile;
        }

        internal void SetUpdateSafeLevelChanged(bool value)
        {
            mUpdateSafeLevel_SaveToFile = value;
        }

        public bool UpdateSafeLevelSaveToFile
        {
            get
            {
                return mUpdateSafeLevelSaveToFile;
            }
            set
            {
                mUpdateSafeLevelSaveToFile = value;
            }
        }
        bool mUpdateSafeLevelSaveToFile;
        public string ProxyType
        {
            get
            {
                return mProxyType;
            }
            set
            {
                mProxyType = value;
                mProxyType_SaveToFile = true;
            }
        }
        string mProxyType;

        bool mProxyType_SaveToFile;

        internal bool GetProxyTypeChanged()
        {
            return mProxyType_SaveToFile;
        }

        internal void SetProxyTypeChanged(bool value)
        {
            mProxyType_SaveToFile = value;
        }

        public bool ProxyTypeSaveToFile
        {
            get
            {
                return mProxyTypeSaveToFile;
            }
            set
            {
                mProxyTypeSaveToFile = value;
            }
        }
        bool mProxyTypeSaveToFile;
        public string ProxyServer
        {
            get
            {
                return mProxyServer;
            }
            set
            {
                mProxyServer = value;
                mProxyServer_SaveToFile = true;
            }
        }
        string mProxyServer;

        bool mProxyServer_SaveToFile;

        internal bool GetProxyServerChanged()
        {
            return mProxyServer_SaveToFile;
        }

        internal void SetProxyServerChanged(bool value)
        {
            mProxyServer_SaveToFile = value;
        }

        public bool ProxyServerSaveToFile
        {
            get
            {
                return mProxyServerSaveToFile;
            }
            set
            {
                mProxyServerSaveToFile = value;
            }
        }
        bool mProxyServerSaveToFile;
        /// <summary>
        /// Zero is the default, set together with an empty ProxyType and ProxyServer.
        /// </summary>
        public int ProxyPort
        {
            get
            {
                return mProxyPort;
            }
            set
            {
                mProxyPort = value;
                mProxyPort_SaveToFile = true;
            }
        }
        int mProxyPort;

        bool mProxyPort_SaveToFile;

        internal bool GetProxyPortChanged()
        {
            return mProxyPort_SaveToFile;
        }

        internal void SetProxyPortChanged(bool value)
        {
            mProxyPort_SaveToFile = value;
        }

        public bool ProxyPortSaveToFile
        {
            get
            {
                return mProxyPortSaveToFile;
            }
            set
            {
                mProxyPortSaveToFile = value;
            }
        }
        bool mProxyPortSaveToFile;
        public string ProxyUsername
        {
            get
            {
                return mProxyUsername;
            }
            set
            {
                mProxyUsername = value;
                mProxyUsername_SaveToFile = true;
            }
        }
        string mProxyUsername;

        bool mProxyUsername_SaveToFile;

        internal bool GetProxyUsernameChanged()
        {
            return mProxyUsername_SaveToFile;
        }

        internal void SetProxyUsernameChanged(bool value)
        {
            mProxyUsername_SaveToFile = value;
        }

        public bool ProxyUsernameSaveToFile
        {
            get
            {
                return mProxyUsernameSaveToFile;
            }
            set
            {
                mProxyUsernameSaveToFile = value;
            }
        }
        bool mProxyUsernameSaveToFile;
        /// <summary>
        /// Assigning the password raises its Changed flag. Whether it reaches the file is governed
        /// only by ProxyPasswordSaveToFile, which starts true.
        /// </summary>
        public string ProxyPassword
        {
            get
            {
                return mProxyPassword;
            }
            set
            {
                mProxyPassword = value;
                mProxyPassword_SaveToFile = true;
            }
        }
        string mProxyPassword;

        bool mProxyPassword_SaveToFile;

        internal bool GetProxyPasswordChanged()
        {
            return mProxyPassword_SaveToFile;
        }

        internal void SetProxyPasswordChanged(bool value)
        {
            mProxyPassword_SaveToFile = value;
        }

        public bool ProxyPasswordSaveToFile
        {
            get
            {
                return mProxyPasswordSaveToFile;
            }
            set
            {
                mProxyPasswordSaveToFile = value;
            }
        }
        bool mProxyPasswordSaveToFile;
        /// <summary>
        /// The default is the string "NONE". UpdateSafeLevel has the same default but is tracked
        /// separately.
        /// </summary>
        public string SafeLevel
        {
            get
            {
                return mSafeLevel;
            }
            set
            {
                mSafeLevel = value;
                mSafeLevel_SaveToFile = true;
            }
        }
        string mSafeLevel;

        bool mSafeLevel_SaveToFile;

        internal bool GetSafeLevelChanged()
        {
            return mSafeLevel_SaveToFile;
        }

        internal void SetSafeLevelChanged(bool value)
        {
            mSafeLevel_SaveToFile = value;
        }

        public bool SafeLevelSaveToFile
        {
            get
            {
                return mSafeLevelSaveToFile;
            }
            set
            {
                mSafeLevelSaveToFile = value;
            }
        }
        bool mSafeLevelSaveToFile;
        public string ClientId
        {
            get
            {
                return mClientId;
            }
            set
            {
                mClientId = value;
                mClientId_SaveToFile = true;
            }
        }
        string mClientId;

        bool mClientId_SaveToFile;

        internal bool GetClientIdChanged()
        {
            return mClientId_SaveToFile;
        }

        internal void SetClientIdChanged(bool value)
        {
            mClientId_SaveToFile = value;
        }

        public bool ClientIdSaveToFile
        {
            get
            {
                return mClientIdSaveToFile;
            }
            set
            {
                mClientIdSaveToFile = value;
            }
        }
        bool mClientIdSaveToFile;
        /// <summary>
        /// The same two-flag rule applies. Writing this value to the file depends on
        /// CommPwdSaveToFile, which InitFlags sets to true.
        /// </summary>
        public string CommPwd
        {
            get
            {
                return mCommPwd;
            }
            set
            {
                mCommPwd = value;
                mCommPwd_SaveToFile = true;
            }
        }
        string mCommPwd;

        bool mCommPwd_SaveToFile;

        internal bool GetCommPwdChanged()
        {
            return mCommPwd_SaveToFile;
        }

        internal void SetCommPwdChanged(bool value)
        {
            mCommPwd_SaveToFile = value;
        }

        public bool CommPwdSaveToFile
        {
            get
            {
                return mCommPwdSaveToFile;
            }
            set
            {
                mCommPwdSaveToFile = value;
            }
        }
        bool mCommPwdSaveToFile;
        public string CertFile
        {
            get
            {
                return mCertFile;
            }
            set
            {
                mCertFile = value;
                mCertFile_SaveToFile = true;
            }
        }
        string mCertFile;

        bool mCertFile_SaveToFile;

        internal bool GetCertFileChanged()
        {
            return mCertFile_SaveToFile;
        }

        internal void SetCertFileChanged(bool value)
        {
            mCertFile_SaveToFile = value;
        }

        public bool CertFileSaveToFile
        {
            get
            {
                return mCertFileSaveToFile;
            }
            set
            {
                mCertFileSaveToFile = value;
            }
        }
        bool mCertFileSaveToFile;
        /// <summary>
        /// Like the other password-like settings, this starts writable to the file through
        /// InitFlags.
        /// </summary>
        public string CertPwd
        {
            get
            {
                return mCertPwd;
            }
            set
            {
                mCertPwd = value;
                mCertPwd_SaveToFile = true;
            }
        }
        string mCertPwd;

        bool mCertPwd_SaveToFile;

        internal bool GetCertPwdChanged()
        {
            return mCertPwd_SaveToFile;
        }

        internal void SetCertPwdChanged(bool value)
        {
            mCertPwd_SaveToFile = value;
        }

        public bool CertPwdSaveToFile
        {
            get
            {
                return mCertPwdSaveToFile;
            }
            set
            {
                mCertPwdSaveToFile = value;
            }
        }
        bool mCertPwdSaveToFile;
        public string ClienName
        {
            get
            {
                return mClienName;
            }
            set
            {
                mClienName = value;
                mClienName_SaveToFile = true;
            }
        }
        string mClienName;

        bool mClienName_SaveToFile;

        internal bool GetClienNameChanged()
        {
            return mClienName_SaveToFile;
        }

        internal void SetClienNameChanged(bool value)
        {
            mClienName_SaveToFile = value;
        }

        public bool ClienNameSaveToFile
        {
            get
            {
                return mClienNameSaveToFile;
            }
            set
            {
                mClienNameSaveToFile = value;
            }
        }
        bool mClienNameSaveToFile;
        public string UpdateTopic
        {
            get
            {
                return mUpdateTopic;
            }
            set
            {
                mUpdateTopic = value;
                mUpdateTopic_SaveToFile = true;
            }
        }
        string mUpdateTopic;

        bool mUpdateTopic_SaveToFile;

        internal bool GetUpdateTopicChanged()
        {
            return mUpdateTopic_SaveToFile;
        }

        internal void SetUpdateTopicChanged(bool value)
        {
            mUpdateTopic_SaveToFile = value;
        }

        public bool UpdateTopicSaveToFile
        {
            get
            {
                return mUpdateTopicSaveToFile;
            }
            set
            {
                mUpdateTopicSaveToFile = value;
            }
        }
        bool mUpdateTopicSaveToFile;
        public string UpdateFilterDir
        {
            get
            {
                return mUpdateFilterDir;
            }
            set
            {
                mUpdateFilterDir = value;
                mUpdateFilterDir_SaveToFile = true;
            }
        }
        string mUpdateFilterDir;

        bool mUpdateFilterDir_SaveToFile;

        internal bool GetUpdateFilterDirChanged()
        {
            return mUpdateFilterDir_SaveToFile;
        }

        internal void SetUpdateFilterDirChanged(bool value)
        {
            mUpdateFilterDir_SaveToFile = value;
        }

        public bool UpdateFilterDirSaveToFile
        {
            get
            {
                return mUpdateFilterDirSaveToFile;
            }
            set
            {
                mUpdateFilterDirSaveToFile = value;
            }
        }
        bool mUpdateFilterDirSaveToFile;
        public string UpdateScanDir
        {
            get
            {
                return mUpdateScanDir;
            }
            set
            {
                mUpdateScanDir = value;
                mUpdateScanDir_SaveToFile = true;
            }
        }
        string mUpdateScanDir;

        bool mUpdateScanDir_SaveToFile;

        internal bool GetUpdateScanDirChanged()
        {
            return mUpdateScanDir_SaveToFile;
        }

        internal void SetUpdateScanDirChanged(bool value)
        {
            mUpdateScanDir_SaveToFile = value;
        }

        public bool UpdateScanDirSaveToFile
        {
            get
            {
                return mUpdateScanDirSaveToFile;
            }
            set
            {
                mUpdateScanDirSaveToFile = value;
            }
        }
        bool mUpdateScanDirSaveToFile;
        /// <summary>
        /// The default is "..", a relative path that is resolved against whatever working directory
        /// applies at the time of use.
        /// </summary>
        public string UpdateSaveDir
        {
            get
            {
                return mUpdateSaveDir;
            }
            set
            {
                mUpdateSaveDir = value;
                mUpdateSaveDir_SaveToFile = true;
            }
        }
        string mUpdateSaveDir;

        bool mUpdateSaveDir_SaveToFile;

        internal bool GetUpdateSaveDirChanged()
        {
            return mUpdateSaveDir_SaveToFile;
        }

        internal void SetUpdateSaveDirChanged(bool value)
        {
            mUpdateSaveDir_SaveToFile = value;
        }

        public bool UpdateSaveDirSaveToFile
        {
            get
            {
                return mUpdateSaveDirSaveToFile;
            }
            set
            {
                mUpdateSaveDirSaveToFile = value;
            }
        }
        bool mUpdateSaveDirSaveToFile;
        /// <summary>
        /// The setter raises the Changed flag just as the others do. The default set in the
        /// constructor leaves that flag false.
        /// </summary>
        public string UpdateMatchVersion
        {
            get
            {
                return mUpdateMatchVersion;
            }
            set
            {
                mUpdateMatchVersion = value;
                mUpdateMatchVersion_SaveToFile = true;
            }
        }
        string mUpdateMatchVersion;

        bool mUpdateMatchVersion_SaveToFile;

        /// <summary>
        /// This returns true only after the property has been assigned or the flag has been raised
        /// through SetUpdateMatchVersionChanged.
        /// </summary>
        internal bool GetUpdateMatchVersionChanged()
        {
            return mUpdateMatchVersion_SaveToFile;
        }

        internal void SetUpdateMatchVersionChanged(bool value)
        {
            mUpdateMatchVersion_SaveToFile = value;
        }

    }
}
