/*
 * Wraps the SDK's configuration and connection objects for the T2DataHandler class. Static helpers
 * measure a server's network speed, test whether a configuration can connect, and pass byte
 * buffers through the SDK's encoders. Instance methods read and write items in activeConfig and
 * can also write them into fileConfig, while SaveConfiguration pushes every field of Configuration
 * into the store, refreshes runtime fields such as ServerCount and the reconnect settings, and can
 * write the result to a file. The SyncSend overloads send an ESB message's buffer over connection,
 * block on the matching reply and load it back into the same message object. Most failing SDK
 * calls are raised as T2CommunicationException; CheckSever instead reports failure through its
 * return value and errorInfo.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace TORREBEX.Communication
{
    public partial class T2DataHandler : IT2DataHandler, IDisposable
    {
        /// <summary>
        /// Measures network speed to address:port through the SDK, which writes its answer into a
        /// packer. When the caller passes result, that packer is reused and left open for the
        /// caller to read or dispose. Otherwise a temporary packer is created here and disposed on
        /// both the success and the error path. A zero return code yields a T2SpeedInfo built from
        /// three fields of the unpacked reply; any other code throws with the error number and
        /// message that the SDK packed instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T2SpeedInfo GetNetWorkSpeed(string address, Int32 port, T2Packer result = null)
        {
            hundsun.t2sdk.CT2Packer resultpack;
            if (result != null)
                resultpack = result.packer;
            else
                resultpack = new hundsun.t2sdk.CT2Packer(33);

            // BeginPack and EndPack bracket the SDK call so the packer is open for writing while
            // the SDK fills it, and UnPack is only taken afterwards, once the content is complete.
            resultpack.BeginPack();
            int res = hundsun.t2sdk.CClbT2sdk.GetNetWorkSpeedCSharp(address, port, resultpack);
            resultpack.EndPack();
            hundsun.t2sdk.CT2UnPacker unpack = resultpack.UnPack();
            if (res == 0)
            {
                T2SpeedInfo speedInfo = new T2SpeedInfo();
                speedInfo.ConnectCount = unpack.GetInt(StringTable.StringResources.AVynxQFSHo(11380));
                speedInfo.NetDelay = unpack.GetDouble(StringTable.StringResources.AVynxQFSHo(11404));
                speedInfo.NetSpeed = unpack.GetDouble(StringTable.StringResources.AVynxQFSHo(11426));

                // Dispose only the packer this method created; a caller-supplied packer stays
                // owned by the caller.
                if (result == null) resultpack.Dispose();
                return speedInfo;
            }
            else
            {
                // On failure the reply carries an error code and message in place of the speed
                // fields, and these become the exception's code and text.
                int iRetCode = unpack.GetInt(StringTable.StringResources.AVynxQFSHo(11448));
                string strMessage = unpack.GetStr(StringTable.StringResources.AVynxQFSHo(11468));
                if (result == null) resultpack.Dispose();
                throw new T2CommunicationException(iRetCode, strMessage);
            }
        }

        /// <summary>
        /// Tests whether config can reach a server by building a throwaway SDK configuration from
        /// its server list, license, language, security and proxy values, then opening a connection
        /// with a timeout in milliseconds. Returns true only when Connect returns 0, and in that
        /// case errorInfo stays empty; otherwise errorInfo holds the SDK's message for the failing
        /// code. A negative timeout is cast to uint and becomes a very large wait. The connection
        /// and configuration are disposed before returning on both outcomes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckSever(T2Configuration config, out string errorInfo, int timeout = 10000)
        {
            errorInfo = "";
            hundsun.t2sdk.CT2Configinterface tconfig = new hundsun.t2sdk.CT2Configinterface();
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(11118), config.Servers);
            tconfig.SetString("", "", config.Servers);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(11492), config.LicenseNo);
            // Without LicenseDir the license file name is used as given. With it, the directory
            // and file name are joined by a separator taken from the string table, so a directory
            // "lic" and a file "a.dat" become "lic", then the separator, then "a.dat".
            if (string.IsNullOrEmpty(config.LicenseDir))
                tconfig.SetString(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(11516), config.LicenseFile);
            else
                tconfig.SetString(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(11516), config.LicenseDir + StringTable.StringResources.AVynxQFSHo(4048) + config.LicenseFile);
            tconfig.SetInt(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(11544), config.Lang);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11568), config.SafeLevel);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11592), config.ClientId);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11614), config.CommPwd);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11634), config.CertFile);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11656), config.CertPwd);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11690), config.ProxyType);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11714), config.ProxyServer);
            tconfig.SetInt(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11722), config.ProxyPort);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11734), config.ProxyUsername);
            tconfig.SetString(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11756), config.ProxyPassword);

            hundsun.t2sdk.CT2Connection conn = new hundsun.t2sdk.CT2Connection(tconfig);
            // The connection must be created before Connect is called; Connect returns 0 on
            // success and an error code otherwise.
            conn.Create(null);
            Int32 res = conn.Connect((uint)timeout);
            if (res != 0)
            {
                errorInfo = conn.GetErrorMsg(res);
            }
            conn.Dispose();
            tconfig.Dispose();
            return res == 0;
        }

        /// <summary>
        /// Passes buffer and flag straight to the SDK encoder and returns its output; nothing is
        /// checked here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Byte[] Encode(Byte[] buffer, int flag = 0)
        {
            return hundsun.t2sdk.CClbT2sdk.EncodeCSharp(buffer, flag);
        }

        /// <summary>
        /// Same as Encode but through the SDK's extended encoder, which takes no flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Byte[] EncodeEx(Byte[] buffer)
        {
            return hundsun.t2sdk.CClbT2sdk.EncodeExCSharp(buffer);
        }

        /// <summary>
        /// Returns the SDK's version information as an integer, unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetSdkVersionInfo()
        {
            return hundsun.t2sdk.CClbT2sdk.GetT2sdkVersionInfo();
        }

        #region IT2DataHandler 成员
        /// <summary>
        /// Reads from the in-memory activeConfig, not from fileConfig, with null as the default
        /// argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetConfigItemString(string section, string entry)
        {
            return activeConfig.GetString(section, entry, null);
        }

        /// <summary>
        /// Integer counterpart of GetConfigItemString, with 0 as the default argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetConfigItemInt(string section, string entry)
        {
            return activeConfig.GetInt(section, entry, 0);
        }

        /// <summary>
        /// Two entries of the connection section also hold ';'-separated lists that are cached in
        /// memory. Empty items are dropped, so "a;;b;" gives ["a", "b"]. value must not be null for
        /// these entries, because Split is called on it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConfigItem(string section, string entry, string value, bool saveToFile = false)
        {
            string errormsg = String.Empty;
            string source = StringTable.StringResources.AVynxQFSHo(11776);

            // Only two entries of this section are mirrored into in-memory lists; other sections
            // and entries go straight to the stores below.
            if (section == StringTable.StringResources.AVynxQFSHo(10978))
            {
                if (entry == StringTable.StringResources.AVynxQFSHo(11882))
                {
                    // The old list is cleared before it is replaced, so any code still holding a
                    // reference to it sees an empty list rather than the previous filters.
                    if (recordFunctionFilters != null) recordFunctionFilters.Clear();
                    recordFunctionFilters = new List<string>(value.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries));
                }
                else if (entry == StringTable.StringResources.AVynxQFSHo(11906))
                {
                    if (encryptFieldNames != null) encryptFieldNames.Clear();
                    encryptFieldNames = new List<string>(value.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries));
                }
            }

            // With saveToFile the value also goes to fileConfig; the running configuration is
            // updated through activeConfig in every case.
            if(saveToFile)
                fileConfig.SetString(section,entry,value);

            // A nonzero result means activeConfig rejected the value. The error is logged with
            // section, entry and value, res becomes the exception code, and configChangedFlag is
            // not set.
            Int32 res = activeConfig.SetString(section, entry, value);
            if (res != 0)
            {
                errormsg = StringTable.StringResources.AVynxQFSHo(11952) + section + StringTable.StringResources.AVynxQFSHo(11984) + entry + StringTable.StringResources.AVynxQFSHo(11984) + value + StringTable.StringResources.AVynxQFSHo(11992);
                LogHelper.LogT2.LogError(errormsg, source);
                throw new T2CommunicationException(res, errormsg);
            }
            // Set only after a successful write to activeConfig.
            configChangedFlag = true;
        }

        /// <summary>
        /// Integer overload with the same order of steps: an optional write to fileConfig, the
        /// write to activeConfig, a throw on a nonzero result, and then configChangedFlag. No
        /// cached lists are touched here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConfigItem(string section, string entry, int value, bool saveToFile = false)
        {
            string errormsg = String.Empty;
            string source = StringTable.StringResources.AVynxQFSHo(12014);

            if (saveToFile)
                fileConfig.SetInt(section, entry, value);

            Int32 res = activeConfig.SetInt(section, entry, value);
            if (res != 0)
            {
                errormsg = StringTable.StringResources.AVynxQFSHo(11952) + section + StringTable.StringResources.AVynxQFSHo(11984) + entry + StringTable.StringResources.AVynxQFSHo(11984) + value.ToString() + StringTable.StringResources.AVynxQFSHo(11992);
                LogHelper.LogT2.LogError(errormsg, source);
                throw new T2CommunicationException(res, errormsg);
            }
            configChangedFlag = true;
        }

        /// <summary>
        /// Copies every field of Configuration into the config store through WriteString and
        /// WriteInt, passing each value together with its changed flag and save-to-file flag, and
        /// refreshes the runtime fields derived from those values. Does nothing when activeConfig
        /// is null. Configuration.Servers must not be null, since Contains is called on it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveConfiguration(bool saveToFile = true, string configFile = null)
        {
            if (activeConfig == null) return;

            WriteString(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(11118), Configuration.Servers, Configuration.GetServersChanged(), Configuration.ServersSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(12114), Configuration.LoginName, Configuration.GetLoginNameChanged(), Configuration.LoginNameSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(11492), Configuration.LicenseNo, Configuration.GetLicenseNoChanged(), Configuration.LicenseNoSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(11516), Configuration.LicenseFile, Configuration.GetLicenseFileChanged(), Configuration.LicenseFileSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(12138), Configuration.LicenseDir, Configuration.GetLicenseDirChanged(), Configuration.LicenseDirSaveToFile);

            // ServerCount defaults to 1 and is only recomputed when Servers contains the
            // string-table marker. The count is then the number of ';'-separated pieces, empty
            // ones included, so "a;b" gives 2 and "a;b;" gives 3.
            ServerCount = 1;
            if (Configuration.Servers.Contains(StringTable.StringResources.AVynxQFSHo(12164)))
                ServerCount = Configuration.Servers.Split(';').Length;

            WriteInt(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(12170), Configuration.InitRecvBufSize, Configuration.GetInitRecvBufSizeChanged(), Configuration.InitRecvBufSizeSaveToFile);
            WriteInt(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(12210), Configuration.InitSendBufSize, Configuration.GetInitSendBufSizeChanged(), Configuration.InitSendBufSizeSaveToFile);
            WriteInt(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(12250), Configuration.SendQueueSize, Configuration.GetSendQueueSizeChanged(), Configuration.SendQueueSizeSaveToFile);
            WriteInt(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(11544), Configuration.Lang, Configuration.GetLangChanged(), Configuration.LangSaveToFile);
            WriteInt(StringTable.StringResources.AVynxQFSHo(10978), StringTable.StringResources.AVynxQFSHo(10992), Configuration.SupportMulti, Configuration.GetSupportMultiChanged(), Configuration.SupportMultiSaveToFile);
            // MultiServers is true only when Configuration.MultiServers is exactly 1; 0, 2 or any
            // other value gives false.
            MultiServers = Configuration.MultiServers == 1 ? true : false;

            WriteInt(StringTable.StringResources.AVynxQFSHo(10848), StringTable.StringResources.AVynxQFSHo(12284), Configuration.AutoReconnect, Configuration.GetAutoReconnectChanged(), Configuration.AutoReconnectSaveToFile);
            WriteInt(StringTable.StringResources.AVynxQFSHo(10848), StringTable.StringResources.AVynxQFSHo(12316), (Int32)Configuration.AutoReconnectInterval, Configuration.GetAutoReconnectIntervalChanged(), Configuration.AutoReconnectIntervalSaveToFile);
            WriteInt(StringTable.StringResources.AVynxQFSHo(10848), StringTable.StringResources.AVynxQFSHo(12366), (Int32)Configuration.AutoReconnectTimeout, Configuration.GetAutoReconnectTimeoutChanged(), Configuration.AutoReconnectTimeoutSaveToFile);
            WriteInt(StringTable.StringResources.AVynxQFSHo(10848), StringTable.StringResources.AVynxQFSHo(12414), (Int32)Configuration.SendTimeout, Configuration.GetSendTimeoutChanged(), Configuration.SendTimeoutSaveToFile);

            // Runtime reconnect settings are taken from Configuration itself, not read back from
            // the store. Any nonzero AutoReconnect, such as 2 or -1, enables reconnection.
            NeedAutoReconnect = (Configuration.AutoReconnect == 0 ? false : true);
            AutoReconnectInterval = Configuration.AutoReconnectInterval;
            AutoReconnectTimeOut = Configuration.AutoReconnectTimeout;

            WriteString(StringTable.StringResources.AVynxQFSHo(10848), StringTable.StringResources.AVynxQFSHo(12442), Configuration.UpdateServer, Configuration.GetUpdateServerChanged(), Configuration.UpdateServerSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(10848), StringTable.StringResources.AVynxQFSHo(12472), Configuration.UpdateSafeLevel, Configuration.GetUpdateSafeLevelChanged(), Configuration.UpdateSafeLevelSaveToFile);

            WriteString(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11690), Configuration.ProxyType, Configuration.GetProxyTypeChanged(), Configuration.ProxyTypeSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11714), Configuration.ProxyServer, Configuration.GetProxyServerChanged(), Configuration.ProxyServerSaveToFile);
            WriteInt(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11722), Configuration.ProxyPort, Configuration.GetProxyPortChanged(), Configuration.ProxyPortSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11734), Configuration.ProxyUsername, Configuration.GetProxyUsernameChanged(), Configuration.ProxyUsernameSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11756), Configuration.ProxyPassword, Configuration.GetProxyPasswordChanged(), Configuration.ProxyPasswordSaveToFile);

            WriteString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11568), Configuration.SafeLevel, Configuration.GetSafeLevelChanged(), Configuration.SafeLevelSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11592), Configuration.ClientId, Configuration.GetClientIdChanged(), Configuration.ClientIdSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11614), Configuration.CommPwd, Configuration.GetCommPwdChanged(), Configuration.CommPwdSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11634), Configuration.CertFile, Configuration.GetCertFileChanged(), Configuration.CertFileSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11656), Configuration.CertPwd, Configuration.GetCertPwdChanged(), Configuration.CertPwdSaveToFile);

            WriteString(StringTable.StringResources.AVynxQFSHo(4222), StringTable.StringResources.AVynxQFSHo(4230), Configuration.ClienName, Configuration.GetClienNameChanged(), Configuration.ClienNameSaveToFile);

            WriteString(StringTable.StringResources.AVynxQFSHo(10740), StringTable.StringResources.AVynxQFSHo(10764), Configuration.UpdateTopic, Configuration.GetUpdateTopicChanged(), Configuration.UpdateTopicSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(10740), StringTable.StringResources.AVynxQFSHo(10826), Configuration.UpdateFilterDir, Configuration.GetUpdateFilterDirChanged(), Configuration.UpdateFilterDirSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(10740), StringTable.StringResources.AVynxQFSHo(10778), Configuration.UpdateScanDir, Configuration.GetUpdateScanDirChanged(), Configuration.UpdateScanDirSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(10740), StringTable.StringResources.AVynxQFSHo(10804), Configuration.UpdateSaveDir, Configuration.GetUpdateSaveDirChanged(), Configuration.UpdateSaveDirSaveToFile);
            WriteString(StringTable.StringResources.AVynxQFSHo(10740), StringTable.StringResources.AVynxQFSHo(12510), Configuration.UpdateMatchVersion, Configuration.GetUpdateMatchVersionChanged(), Configuration.UpdateSaveDirSaveToFile);

            // With a non-empty configFile, its directory is created first (CreateDirectory does
            // nothing when it already exists). The path is then kept in configFilePath so later
            // saves without a path reuse it. Without configFile, the last stored path is used.
            if (saveToFile)
            {
                if (!string.IsNullOrEmpty(configFile)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configFile)));
                    configFilePath = string.Copy(configFile);
                }
                SaveConfigs(configFilePath);
            }
            // Set whether or not a file was written.
            configChangedFlag = true;
        }

        /// <summary>
        /// Writes the stores to configFile, or to the last remembered configFilePath when none is
        /// given, and then calls LoadConfiguration. Unlike SaveConfiguration, it does not create
        /// the file's directory.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveConfigItems(string configFile = null)
        {
            if (!string.IsNullOrEmpty(configFile))
                configFilePath = string.Copy(configFile);

            SaveConfigs(configFilePath);

            LoadConfiguration();
        }

        /// <summary>
        /// After the decode key changes, the three password fields in Configuration are read back
        /// from activeConfig so they hold what the store returns under the new key. An absent entry
        /// gives an empty string. The key must be set before these reads for them to use it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDecodeKey(string key)
        {
            activeConfig.SetDecodeKey(key);
            Configuration.CertPwd = activeConfig.GetString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11656), "");
            Configuration.CommPwd = activeConfig.GetString(StringTable.StringResources.AVynxQFSHo(11556), StringTable.StringResources.AVynxQFSHo(11614), "");
            Configuration.ProxyPassword = activeConfig.GetString(StringTable.StringResources.AVynxQFSHo(11676), StringTable.StringResources.AVynxQFSHo(11756), "");
        }

        /// <summary>
        /// Marks section/entry in activeConfig as an item that must be decoded. A nonzero result is
        /// logged with the section and entry and thrown with that code.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMustDecodeItem(string section, string entry)
        {
            int res = activeConfig.SetMustDecodeItem(section, entry);
            if (res != 0)
            {
                string errormsg = StringTable.StringResources.AVynxQFSHo(12550) + section + StringTable.StringResources.AVynxQFSHo(11984) + entry + StringTable.StringResources.AVynxQFSHo(11992);
                string source = StringTable.StringResources.AVynxQFSHo(12592);
                LogHelper.LogT2.LogError(errormsg, source);
                throw new T2CommunicationException(res, errormsg);
            }
        }

        /// <summary>
        /// Builds a message for functionNo with GetT2Esbmsg and attaches the packer's buffer as the
        /// body when one is given. It then sends the message synchronously and returns the same
        /// message, which now holds the reply. The routing arguments default to -1 and are passed
        /// to GetT2Esbmsg unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IT2ESBMessage SyncSend(int functionNo, IT2Packer packer = null, uint timeout = 10000, int systemNo = -1, int subSystemNo = -1, int branchNo = -1, int companyNo = -1)
        {
            IT2ESBMessage esbmsg = GetT2Esbmsg(functionNo, systemNo, subSystemNo, branchNo, companyNo);
            if(packer != null) esbmsg.MsgBody = packer.PackerBuffer;
            SyncSend(ref esbmsg, timeout);
            return esbmsg;
        }

        /// <summary>
        /// Sends with no SendSettings, so the reply is received with flag 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncSend(ref IT2ESBMessage esbmsg, uint timeout = 10000)
        {
            SyncSend(ref esbmsg, timeout, null);
        }

        /// <summary>
        /// Sends esbmsg's buffer over connection and blocks until the matching reply arrives or
        /// timeout expires, then loads the reply into esbmsg. Send failures, receive errors and
        /// copy failures are logged and thrown as T2CommunicationException carrying the message's
        /// function number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncSend(ref IT2ESBMessage esbmsg, uint timeout, SendSettings settingss)
        {
            string errormsg = String.Empty;
            string source = StringTable.StringResources.AVynxQFSHo(12682);
            // The timeout is written into item 15 only when that item is absent, so a value the
            // caller already set takes precedence over the timeout argument.
            if (!esbmsg.IsExist(15))
                esbmsg.GetItem(15).SetInt((Int32)timeout, 0);

            Int32 receiveCode = -1;
            Int32 receiveLen;

            // The outgoing buffer is captured once and passed to RecordMessage before sending; the
            // same variable is reused later for the copied reply.
            byte[] sendBuffer = esbmsg.MsgBuffer;
            RecordMessage(sendBuffer);

            unsafe {
                // fixed pins sendBuffer so the pointer given to Send stays valid while the SDK
                // reads from it.
                fixed (void *p = sendBuffer) {
                    Int32 requestID = 0;
                    // With manual recycling enabled, the request is sent with flag 2048u. The reply
                    // buffer handed back by Receive must then be returned with RecycleDataBuf once
                    // it has been copied or consumed. Both reply branches below do this in their
                    // finally blocks, so the buffer is released even when copying fails.
                    bool recycleUsed = this.manualRecycle;
                    if (!recycleUsed)
                    {
                        requestID = connection.Send(p, sendBuffer.Length, 0);
                    }
                    else
                    {
                        requestID = connection.Send(p, sendBuffer.Length, 2048u);
                    }

                    // A positive value is the request id used to match the reply; zero or a
                    // negative value is an error code handled in the else branch.
                    if (requestID > 0)
                    {
                        void* result = null;
                        // Receive waits up to timeout milliseconds for the reply that matches
                        // requestID. A nonzero return is an error code, not a function number.
                        if (settingss == null) receiveCode = connection.Receive(requestID, &result, &receiveLen, timeout, 0u);
                        else receiveCode = connection.Receive(requestID, &result, &receiveLen, timeout, (UInt32)settingss.ReceiveFlag);
                        // The exception carries requestID as PacketID so the failed request can be
                        // told apart from others.
                        if (receiveCode != 0)
                        {
                            errormsg = connection.GetErrorMsg(receiveCode);
                            string errmsg = String.Format(StringTable.StringResources.AVynxQFSHo(12790), Properties.Resources.LocalizedString83(), esbmsg.FunctionID, receiveCode, errormsg);
                            LogHelper.LogT2.LogError(errmsg, source);
                            throw new T2CommunicationException(esbmsg.FunctionID, receiveCode, receiveCode, errormsg) { PacketID = requestID };
                        }

                        // When messages are recorded, the reply is copied into a managed array,
                        // which then becomes the message buffer and is recorded as well. Otherwise
                        // the reply is loaded into the message directly from the SDK pointer.
                        if (recordMessages)
                        {
                            // For example, a reply with receiveLen 120 gives a new 120-byte array
                            // that Marshal.Copy fills from result.
                            sendBuffer = new byte[receiveLen];
                            IntPtr intPtr = new IntPtr(result);
                            try
                            {
                                Marshal.Copy(intPtr, sendBuffer, 0, receiveLen);
                            }
                            catch (Exception ex)
                            {
                                errormsg = string.Format(StringTable.StringResources.AVynxQFSHo(12896), Properties.Resources.LocalizedString10(), esbmsg.FunctionID, ex.ToString());
                                LogHelper.LogT2.LogError(errormsg, source);
                                throw new T2CommunicationException(esbmsg.FunctionID, (int)T2DataHandlerErrorNo.ReceivedDataCopyError, errormsg);
                            }
                            finally
                            {
                                if (recycleUsed)
                                {
                                    connection.RecycleDataBuf(result);
                                }
                            }
                            esbmsg.MsgBuffer = sendBuffer;
                            RecordMessage(sendBuffer);
                        }
                        else
                        {
                            // esbmsg must be a T2ESBMessage here; the as cast yields null for any
                            // other implementation of IT2ESBMessage.
                            T2ESBMessage _esbmsg = esbmsg as T2ESBMessage;
                            try
                            {
                                // SetBufferRaw takes receiveLen bytes from result. A
                                // T2EsbMessageException it raises is logged and rethrown as a
                                // received-data copy error with the function number.
                                _esbmsg.SetBufferRaw(result, receiveLen);
                            }
                            catch (T2EsbMessageException t2e)
                            {
                                LogHelper.LogT2.LogError(t2e.ToShortString(), source);
                                throw new T2CommunicationException(esbmsg.FunctionID, (int)T2DataHandlerErrorNo.ReceivedDataCopyError, t2e.ToShortString());
                            }
                            finally
                            {
                                if (recycleUsed)
                                {
                                    connection.RecycleDataBuf(result);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Here requestID is the error code returned by Send, so it is passed to
                        // GetErrorMsg and used as the exception code.
                        errormsg = connection.GetErrorMsg(requestID);
                        string errmsg = String.Format(StringTable.StringResources.AVynxQFSHo(12790), Properties.Resources.LocalizedString84(), esbmsg.FunctionID, requestID, errormsg);
                        LogHelper.LogT2.LogError(errmsg, source);
                        throw new T2CommunicationException(esbmsg.FunctionID, requestID, errormsg);
                    }
                }
            }
        }
        #endregion
    }
}
