/*
 * Holds one client's connection, proxy, security, license and auto-update settings for the
 * communication layer, each as a value plus two flags. Setting any value through its property
 * marks that value as changed, and code in the same assembly reads and resets that mark through
 * the paired internal Get…Changed and Set…Changed methods. A separate public …SaveToFile flag sits
 * beside most values and is set independently of the value. The constructor fills in defaults by
 * writing fields directly, so a new instance reports nothing as changed until a caller assigns a
 * property. An SDK configuration interface can be attached with SetConfigInterface.
 */
namespace TORREBEX.Communication
{
    /// <summary>
    /// Each setting follows the same three-part shape: a backing field with a public property, a
    /// changed flag that only the property setter raises, and a SaveToFile flag with its own public
    /// property. Of the 34 settings, only UpdateMatchVersion has no SaveToFile part.
    /// </summary>
    public class T2Configuration
    {
        #region Ctor & Init

        /// <summary>
        /// Writes every default straight into the backing fields rather than through the
        /// properties, so all changed flags keep their default of false after construction.
        /// InitFlags then sets every SaveToFile flag to true.
        /// </summary>
        public T2Configuration()
        {
            // The string settings start as empty strings rather than null, so callers reading them
            // before any assignment get "" and not a null reference.
            mLoginName = "";
            mLicenseNo = "";
            mLicenseDir = "";
            // LicenseFile is the one license setting with a non-empty default file name; LicenseNo
            // and LicenseDir start empty.
            mLicenseFile = "license.dat";
            // string.Empty has the same value as the "" used for the other strings.
            mServers = string.Empty;
            // The buffer, queue, language, reconnect, timeout and proxy port defaults come from
            // T2DefaultConfig, so changing a default there changes it for every new instance.
            mInitRecvBufSize = T2DefaultConfig.INITRECVBUFSIZE;
            mInitSendBufSize = T2DefaultConfig.INITSENDBUFSIZE;
            mSendQueueSize = T2DefaultConfig.SENDQUEUESIZE;
            mLang = T2DefaultConfig.Lang;
            // SupportMulti gets a literal default here instead of a T2DefaultConfig constant.
            mSupportMulti = 1;
            // Assigned to the field directly, so the >0 → 1 mapping in the MultiServers setter is
            // not applied to this default; the stored value is whatever the constant holds.
            mMultiServers = T2DefaultConfig.MULTI_SERVERS;
            mAutoReconnect = T2DefaultConfig.AUTO_RECONNECT;
            mAutoReconnectInterval = T2DefaultConfig.AUTO_RECONNECT_INTERVAL;
            mAutoReconnectTimeout = T2DefaultConfig.AUTO_RECONNECT_TIMEOUT;
            mSendTimeout = T2DefaultConfig.SENDTIMEOUT;
            mUseThreadPool = false;
            mUpdateServer = "";
            // Both security levels start as the text "NONE", not as an empty string like the other
            // string settings.
            mUpdateSafeLevel = "NONE";
            mProxyType = "";
            mProxyServer = "";
            mProxyPort = T2DefaultConfig.PROXYPORT;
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
            // A comma-separated list of wildcard file patterns, kept as one string; nothing in
            // this class splits or checks it.
            mUpdateMatchVersion = "*.dll,*.jar,*.exe,*.xml,*.bin,*.dat,*.so,*.sy";
            // ".." is a relative path to the parent of whatever directory it is later resolved
            // against.
            mUpdateSaveDir = "..";
            // No SDK interface is attached until SetConfigInterface is called, so mConfig is null
            // on a freshly built instance.
            mConfig = null;
            // InitFlags only touches the SaveToFile flags, so calling it after the field defaults
            // does not disturb any value or changed flag.
            InitFlags();
        }

        /// <summary>
        /// Stores the given interface reference as is, replacing any earlier one; null is accepted
        /// and simply clears it.
        /// </summary>
        internal void SetConfigInterface(hundsun.t2sdk.CT2Configinterface conf)
        {
            this.mConfig = conf;
        }

        /// <summary>
        /// Turns on the SaveToFile flag for 33 settings by going through their public properties.
        /// UpdateMatchVersion is the one setting left out because it has no such flag. None of
        /// these assignments touch the changed flags.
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

        /// <summary>
        /// Holds the interface passed to SetConfigInterface; the constructor sets it to null.
        /// </summary>
        hundsun.t2sdk.CT2Configinterface mConfig;

        #endregion
        
        /// <summary>
        /// The setter stores the value and raises the changed flag without comparing against the
        /// old value, so assigning the current value again still counts as a change. Null is stored
        /// as given.
        /// </summary>
        public string LoginName
        {
            get
            {
                return mLoginName;
            }
            set
            {
                mLoginName = value;
                mLoginNameChanged = true;
            }
        }
        string mLoginName;

        /// <summary>
        /// Starts false and only becomes true through the LoginName setter; it goes back to false
        /// only through SetLoginNameChanged.
        /// </summary>
        bool mLoginNameChanged;

        /// <summary>
        /// Lets assembly code check whether LoginName was assigned since the flag was last cleared.
        /// </summary>
        internal bool GetLoginNameChanged()
        {
            return mLoginNameChanged;
        }

        /// <summary>
        /// Passing false clears the mark, for example after the new value has been applied; passing
        /// true marks the value as changed without assigning it.
        /// </summary>
        internal void SetLoginNameChanged(bool value)
        {
            mLoginNameChanged = value;
        }

        /// <summary>
        /// Independent of the changed flag: assigning LoginName does not alter this flag, and
        /// setting this flag does not mark LoginName as changed.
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
        /// <summary>
        /// Unlike most settings, the setter raises the field named mLicenseNo_SaveToFile, and that
        /// field is what GetLicenseNoChanged and SetLicenseNoChanged read and write.
        /// </summary>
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

        /// <summary>
        /// Serves as the changed flag for LicenseNo. It is a separate field from
        /// mLicenseNoSaveToFile, the one behind the public LicenseNoSaveToFile property.
        /// </summary>
        bool mLicenseNo_SaveToFile;

        internal bool GetLicenseNoChanged()
        {
            return mLicenseNo_SaveToFile;
        }

        internal void SetLicenseNoChanged(bool value)
        {
            mLicenseNo_SaveToFile = value;
        }

        /// <summary>
        /// Reads and writes mLicenseNoSaveToFile only, so toggling it has no effect on
        /// GetLicenseNoChanged.
        /// </summary>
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
        /// <summary>
        /// Same arrangement as LicenseNo: the setter raises mLicenseDir_SaveToFile, which the
        /// Get/SetLicenseDirChanged pair reads and writes.
        /// </summary>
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

        /// <summary>
        /// Changed flag for LicenseDir, separate from mLicenseDirSaveToFile behind
        /// LicenseDirSaveToFile.
        /// </summary>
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
        /// <summary>
        /// Same arrangement as LicenseNo: the setter raises mLicenseFile_SaveToFile, which the
        /// Get/SetLicenseFileChanged pair reads and writes.
        /// </summary>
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

        /// <summary>
        /// Changed flag for LicenseFile, separate from mLicenseFileSaveToFile behind
        /// LicenseFileSaveToFile.
        /// </summary>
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
        /// <summary>
        /// Kept as a single string with no parsing or format check, so any text, including empty or
        /// null, is stored and marked as changed.
        /// </summary>
        public string Servers
        {
            get
            {
                return mServers;
            }
            set
            {
                mServers = value;
                mServersChanged = true;
            }
        }
        string mServers;

        bool mServersChanged;

        internal bool GetServersChanged()
        {
            return mServersChanged;
        }

        internal void SetServersChanged(bool value)
        {
            mServersChanged = value;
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
        /// <summary>
        /// Accepts any int, including zero or negative values. No range is enforced here, and a new
        /// value is only marked as changed.
        /// </summary>
        public int InitRecvBufSize
        {
            get
            {
                return mInitRecvBufSize;
            }
            set
            {
                mInitRecvBufSize = value;
                mInitRecvBufSizeChanged = true;
            }
        }
        int mInitRecvBufSize;

        bool mInitRecvBufSizeChanged;

        internal bool GetInitRecvBufSizeChanged()
        {
            return mInitRecvBufSizeChanged;
        }

        internal void SetInitRecvBufSizeChanged(bool value)
        {
            mInitRecvBufSizeChanged = value;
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
        /// <summary>
        /// Like InitRecvBufSize, takes any int without a range check.
        /// </summary>
        public int InitSendBufSize
        {
            get
            {
                return mInitSendBufSize;
            }
            set
            {
                mInitSendBufSize = value;
                mInitSendBufSizeChanged = true;
            }
        }
        int mInitSendBufSize;

        bool mInitSendBufSizeChanged;

        internal bool GetInitSendBufSizeChanged()
        {
            return mInitSendBufSizeChanged;
        }

        internal void SetInitSendBufSizeChanged(bool value)
        {
            mInitSendBufSizeChanged = value;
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
        /// <summary>
        /// Any int is stored as given; this class puts no lower or upper bound on the queue size.
        /// </summary>
        public int SendQueueSize
        {
            get
            {
                return mSendQueueSize;
            }
            set
            {
                mSendQueueSize = value;
                mSendQueueSizeChanged = true;
            }
        }
        int mSendQueueSize;

        bool mSendQueueSizeChanged;

        internal bool GetSendQueueSizeChanged()
        {
            return mSendQueueSizeChanged;
        }

        internal void SetSendQueueSizeChanged(bool value)
        {
            mSendQueueSizeChanged = value;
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
        /// <summary>
        /// Stored as a plain int code, with no check that the number is one the rest of the program
        /// understands.
        /// </summary>
        public int Lang
        {
            get
            {
                return mLang;
            }
            set
            {
                mLang = value;
                mLangChanged = true;
            }
        }
        int mLang;

        bool mLangChanged;

        internal bool GetLangChanged()
        {
            return mLangChanged;
        }

        internal void SetLangChanged(bool value)
        {
            mLangChanged = value;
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
        /// <summary>
        /// Stored exactly as given. Unlike MultiServers, the setter does not map the value onto 0
        /// or 1, so 5 stays 5.
        /// </summary>
        public int SupportMulti
        {
            get
            {
                return mSupportMulti;
            }
            set
            {
                mSupportMulti = value;
                mSupportMultiChanged = true;
            }
        }
        int mSupportMulti;

        bool mSupportMultiChanged;

        internal bool GetSupportMultiChanged()
        {
            return mSupportMultiChanged;
        }

        internal void SetSupportMultiChanged(bool value)
        {
            mSupportMultiChanged = value;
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
        /// <summary>
        /// The only setter in this class that rewrites its input before storing it.
        /// </summary>
        public int MultiServers
        {
            get
            {
                return mMultiServers;
            }
            set
            {
                // Any positive value becomes 1 and anything else becomes 0: setting 7 stores 1,
                // while 0 or -3 stores 0. Reading MultiServers after an assignment therefore
                // yields 0 or 1, even if a different number was assigned.
                mMultiServers = value > 0 ? 1 : 0;
                mMultiServersChanged = true;
            }
        }
        int mMultiServers;

        bool mMultiServersChanged;

        internal bool GetMultiServersChanged()
        {
            return mMultiServersChanged;
        }

        internal void SetMultiServersChanged(bool value)
        {
            mMultiServersChanged = value;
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
        /// <summary>
        /// An int stored unchanged, with no mapping onto 0 or 1 as MultiServers has.
        /// </summary>
        public int AutoReconnect
        {
            get
            {
                return mAutoReconnect;
            }
            set
            {
                mAutoReconnect = value;
                mAutoReconnectChanged = true;
            }
        }
        int mAutoReconnect;

        bool mAutoReconnectChanged;

        internal bool GetAutoReconnectChanged()
        {
            return mAutoReconnectChanged;
        }

        internal void SetAutoReconnectChanged(bool value)
        {
            mAutoReconnectChanged = value;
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
        /// Declared as uint, so negative intervals cannot be assigned; 0 is accepted and stored
        /// like any other value.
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
                mAutoReconnectIntervalChanged = true;
            }
        }
        uint mAutoReconnectInterval;

        bool mAutoReconnectIntervalChanged;

        internal bool GetAutoReconnectIntervalChanged()
        {
            return mAutoReconnectIntervalChanged;
        }

        internal void SetAutoReconnectIntervalChanged(bool value)
        {
            mAutoReconnectIntervalChanged = value;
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
        /// uint like the interval, so values run from 0 up to uint.MaxValue with no further check.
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
                mAutoReconnectTimeoutChanged = true;
            }
        }
        uint mAutoReconnectTimeout;

        bool mAutoReconnectTimeoutChanged;

        internal bool GetAutoReconnectTimeoutChanged()
        {
            return mAutoReconnectTimeoutChanged;
        }

        internal void SetAutoReconnectTimeoutChanged(bool value)
        {
            mAutoReconnectTimeoutChanged = value;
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
        /// uint, so it cannot be negative; 0 is stored as given.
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
                mSendTimeoutChanged = true;
            }
        }
        uint mSendTimeout;

        bool mSendTimeoutChanged;

        internal bool GetSendTimeoutChanged()
        {
            return mSendTimeoutChanged;
        }

        internal void SetSendTimeoutChanged(bool value)
        {
            mSendTimeoutChanged = value;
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
        /// Assigning false marks the setting as changed just as assigning true does, because the
        /// setter does not compare the values.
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
                mUseThreadPoolChanged = true;
            }
        }
        bool mUseThreadPool;

        bool mUseThreadPoolChanged;

        internal bool GetUseThreadPoolChanged()
        {
            return mUseThreadPoolChanged;
        }

        internal void SetUseThreadPoolChanged(bool value)
        {
            mUseThreadPoolChanged = value;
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
        /// <summary>
        /// Any string is accepted; the setter checks neither format nor reachability.
        /// </summary>
        public string UpdateServer
        {
            get
            {
                return mUpdateServer;
            }
            set
            {
                mUpdateServer = value;
                mUpdateServerChanged = true;
            }
        }
        string mUpdateServer;

        bool mUpdateServerChanged;

        internal bool GetUpdateServerChanged()
        {
            return mUpdateServerChanged;
        }

        internal void SetUpdateServerChanged(bool value)
        {
            mUpdateServerChanged = value;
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
        /// <summary>
        /// Starts as "NONE"; the setter stores any text without checking it against a set of
        /// allowed levels.
        /// </summary>
        public string UpdateSafeLevel
        {
            get
            {
                return mUpdateSafeLevel;
            }
            set
            {
                mUpdateSafeLevel = value;
                mUpdateSafeLevelChanged = true;
            }
        }
        string mUpdateSafeLevel;

        bool mUpdateSafeLevelChanged;

        internal bool GetUpdateSafeLevelChanged()
        {
            return mUpdateSafeLevelChanged;
        }

        internal void SetUpdateSafeLevelChanged(bool value)
        {
            mUpdateSafeLevelChanged = value;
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
        /// <summary>
        /// Starts empty; stored as free text with no check on which proxy kinds are valid.
        /// </summary>
        public string ProxyType
        {
            get
            {
                return mProxyType;
            }
            set
            {
                mProxyType = value;
                mProxyTypeChanged = true;
            }
        }
        string mProxyType;

        bool mProxyTypeChanged;

        internal bool GetProxyTypeChanged()
        {
            return mProxyTypeChanged;
        }

        internal void SetProxyTypeChanged(bool value)
        {
            mProxyTypeChanged = value;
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
        /// <summary>
        /// Stored as given; whether it pairs with ProxyPort is not checked here.
        /// </summary>
        public string ProxyServer
        {
            get
            {
                return mProxyServer;
            }
            set
            {
                mProxyServer = value;
                mProxyServerChanged = true;
            }
        }
        string mProxyServer;

        bool mProxyServerChanged;

        internal bool GetProxyServerChanged()
        {
            return mProxyServerChanged;
        }

        internal void SetProxyServerChanged(bool value)
        {
            mProxyServerChanged = value;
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
        /// An int with no range check, so values outside the usual port range or negative values
        /// are stored and marked as changed.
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
                mProxyPortChanged = true;
            }
        }
        int mProxyPort;

        bool mProxyPortChanged;

        internal bool GetProxyPortChanged()
        {
            return mProxyPortChanged;
        }

        internal void SetProxyPortChanged(bool value)
        {
            mProxyPortChanged = value;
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
        /// <summary>
        /// Stored and marked as changed like any other string, independent of ProxyType.
        /// </summary>
        public string ProxyUsername
        {
            get
            {
                return mProxyUsername;
            }
            set
            {
                mProxyUsername = value;
                mProxyUsernameChanged = true;
            }
        }
        string mProxyUsername;

        bool mProxyUsernameChanged;

        internal bool GetProxyUsernameChanged()
        {
            return mProxyUsernameChanged;
        }

        internal void SetProxyUsernameChanged(bool value)
        {
            mProxyUsernameChanged = value;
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
        /// Held as a plain string and, by default, included in SaveToFile like every other setting,
        /// since InitFlags turns its flag on.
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
                mProxyPasswordChanged = true;
            }
        }
        string mProxyPassword;

        bool mProxyPasswordChanged;

        internal bool GetProxyPasswordChanged()
        {
            return mProxyPasswordChanged;
        }

        internal void SetProxyPasswordChanged(bool value)
        {
            mProxyPasswordChanged = value;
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
        /// Starts as "NONE", as UpdateSafeLevel does, and the two are tracked separately; assigning
        /// one does not mark the other as changed.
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
                mSafeLevelChanged = true;
            }
        }
        string mSafeLevel;

        bool mSafeLevelChanged;

        internal bool GetSafeLevelChanged()
        {
            return mSafeLevelChanged;
        }

        internal void SetSafeLevelChanged(bool value)
        {
            mSafeLevelChanged = value;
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
        /// <summary>
        /// Free text, stored and marked as changed on every assignment.
        /// </summary>
        public string ClientId
        {
            get
            {
                return mClientId;
            }
            set
            {
                mClientId = value;
                mClientIdChanged = true;
            }
        }
        string mClientId;

        bool mClientIdChanged;

        internal bool GetClientIdChanged()
        {
            return mClientIdChanged;
        }

        internal void SetClientIdChanged(bool value)
        {
            mClientIdChanged = value;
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
        /// Held as a plain string with its own changed and SaveToFile flags; InitFlags turns on its
        /// SaveToFile flag like all the others.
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
                mCommPwdChanged = true;
            }
        }
        string mCommPwd;

        bool mCommPwdChanged;

        internal bool GetCommPwdChanged()
        {
            return mCommPwdChanged;
        }

        internal void SetCommPwdChanged(bool value)
        {
            mCommPwdChanged = value;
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
        /// <summary>
        /// Stored as a path string; this class does not check that the file exists.
        /// </summary>
        public string CertFile
        {
            get
            {
                return mCertFile;
            }
            set
            {
                mCertFile = value;
                mCertFileChanged = true;
            }
        }
        string mCertFile;

        bool mCertFileChanged;

        internal bool GetCertFileChanged()
        {
            return mCertFileChanged;
        }

        internal void SetCertFileChanged(bool value)
        {
            mCertFileChanged = value;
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
        /// Stored as given and tracked separately from CertFile, so assigning one does not mark the
        /// other as changed.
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
                mCertPwdChanged = true;
            }
        }
        string mCertPwd;

        bool mCertPwdChanged;

        internal bool GetCertPwdChanged()
        {
            return mCertPwdChanged;
        }

        internal void SetCertPwdChanged(bool value)
        {
            mCertPwdChanged = value;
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
        /// <summary>
        /// The name is used as spelled throughout, including its flags and accessor methods.
        /// </summary>
        public string ClienName
        {
            get
            {
                return mClienName;
            }
            set
            {
                mClienName = value;
                mClienNameChanged = true;
            }
        }
        string mClienName;

        bool mClienNameChanged;

        internal bool GetClienNameChanged()
        {
            return mClienNameChanged;
        }

        internal void SetClienNameChanged(bool value)
        {
            mClienNameChanged = value;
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
        /// <summary>
        /// Free text with the usual changed and SaveToFile flags.
        /// </summary>
        public string UpdateTopic
        {
            get
            {
                return mUpdateTopic;
            }
            set
            {
                mUpdateTopic = value;
                mUpdateTopicChanged = true;
            }
        }
        string mUpdateTopic;

        bool mUpdateTopicChanged;

        internal bool GetUpdateTopicChanged()
        {
            return mUpdateTopicChanged;
        }

        internal void SetUpdateTopicChanged(bool value)
        {
            mUpdateTopicChanged = value;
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
        /// <summary>
        /// Stored as a path string with no existence check.
        /// </summary>
        public string UpdateFilterDir
        {
            get
            {
                return mUpdateFilterDir;
            }
            set
            {
                mUpdateFilterDir = value;
                mUpdateFilterDirChanged = true;
            }
        }
        string mUpdateFilterDir;

        bool mUpdateFilterDirChanged;

        internal bool GetUpdateFilterDirChanged()
        {
            return mUpdateFilterDirChanged;
        }

        internal void SetUpdateFilterDirChanged(bool value)
        {
            mUpdateFilterDirChanged = value;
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
        /// <summary>
        /// Stored as a path string with no existence check.
        /// </summary>
        public string UpdateScanDir
        {
            get
            {
                return mUpdateScanDir;
            }
            set
            {
                mUpdateScanDir = value;
                mUpdateScanDirChanged = true;
            }
        }
        string mUpdateScanDir;

        bool mUpdateScanDirChanged;

        internal bool GetUpdateScanDirChanged()
        {
            return mUpdateScanDirChanged;
        }

        internal void SetUpdateScanDirChanged(bool value)
        {
            mUpdateScanDirChanged = value;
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
        /// Default is "..", set in the constructor; any assigned string, empty included, replaces
        /// it and marks it as changed.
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
                mUpdateSaveDirChanged = true;
            }
        }
        string mUpdateSaveDir;

        bool mUpdateSaveDirChanged;

        internal bool GetUpdateSaveDirChanged()
        {
            return mUpdateSaveDirChanged;
        }

        internal void SetUpdateSaveDirChanged(bool value)
        {
            mUpdateSaveDirChanged = value;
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
        /// Has a value and a changed flag but no SaveToFile property, so InitFlags has nothing to
        /// set for it.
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
                mUpdateMatchVersionChanged = true;
            }
        }
        string mUpdateMatchVersion;

        bool mUpdateMatchVersionChanged;

        internal bool GetUpdateMatchVersionChanged()
        {
            return mUpdateMatchVersionChanged;
        }

        /// <summary>
        /// Clears or sets the changed mark for UpdateMatchVersion, the same way the other
        /// Set…Changed methods do for their settings.
        /// </summary>
        internal void SetUpdateMatchVersionChanged(bool value)
        {
            mUpdateMatchVersionChanged = value;
        }

    }
}
