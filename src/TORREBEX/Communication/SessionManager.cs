/*
 * Manages a login session over a T2 message channel. Login sends a login request, reads the
 * returned user_token, and stores a routing header plus the parameters later requests must carry.
 * A timer then sends heartbeats with those stored values until Logout, a new Login or a heartbeat
 * returning -6 stops it. Every request follows the same path: get a message from the handler, copy
 * header fields onto it, pack merged parameters into its body, send synchronously, check
 * ReturnCode then ErrorNo, and release the message. Reply bodies are unpacked into name/value maps
 * by column type, and failures surface as SessionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using TORREBEX.Log;


namespace TORREBEX.Communication
{
    /// <summary>
    /// Signature of OnSessionInvalid subscribers; the args carry the return code and error text of
    /// the heartbeat reply that ended the session.
    /// </summary>
    public delegate void SessionEventHandler(object sender, SessionEventArgs args);

    public class SessionManager : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Supplies and sends every message, packer and unpacker used here; objects taken from it
        /// are handed back through the matching Release call once used.
        /// </summary>
        private IT2DataHandler t2;
        private IHsLogger logger;

        /// <summary>
        /// Fires OnTimer each heartbeat period. It is started only by a successful Login with
        /// startKeepAlive set, and stopped at the start of Login and Logout and when a heartbeat
        /// returns -6.
        /// </summary>
        private Timer keepAliveTimer;

        private SessionStatus status;

        /// <summary>
        /// Default function IDs for login, logout and heartbeat. A message header's FunctionNo
        /// above zero overrides the login and logout IDs for that one call.
        /// </summary>
        private long loginFuncId;
        private long logoutFuncId;
        private long heartbeatFuncId;
        /// <summary>
        /// Heartbeat period in seconds; the timer gets this times 1000 milliseconds, so 30 gives
        /// 30000.
        /// </summary>
        private long heartbeatInterval;

        private string userToken;

        /// <summary>
        /// Set by Login from a clone of the login header, and reused for heartbeats and for Logout
        /// without a message.
        /// </summary>
        private MessageHeader routerHeader = null;
        /// <summary>
        /// mustParams holds user_token and the session values taken from the login reply;
        /// checkParams holds a copy of the login message's CheckParams. checkParams goes into every
        /// logout and heartbeat body; mustParams goes into heartbeats and into Logout without a
        /// message.
        /// </summary>
        private IDictionary<string, object> mustParams = null;
        private IDictionary<string, object> checkParams = null;

        #endregion

        #region Constructors

        public SessionManager(IT2DataHandler t2)
        {
            this.status = SessionStatus.NotLogin;
            this.loginFuncId = 100001;
            this.logoutFuncId = 100010;
            this.heartbeatFuncId = 100007;
            this.heartbeatInterval = 30;
            this.t2 = t2;
            this.logger = LogHelper.LogT2;
            this.status = SessionStatus.NotLogin;
            this.keepAliveTimer = new Timer(this.heartbeatInterval * 1000);
            this.keepAliveTimer.Elapsed += new ElapsedEventHandler(OnTimer);

            this.routerHeader = null;
            this.mustParams = new Dictionary<string, object>();
            this.checkParams = new Dictionary<string, object>();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Logs out with the stored session values if logged in. Any failure is logged at debug
        /// level and swallowed, so the timer is still disposed and both parameter maps cleared.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (this.status == SessionStatus.LogedIn)
                    this.Logout(null);
            }
            catch (Exception ex)
            {
                this.logger.LogException(ex, "SessionManager.Dispose", HSLogLevel.Debug);
            }
            this.keepAliveTimer.Dispose();
            this.mustParams.Clear();
            this.checkParams.Clear();
        }

        #endregion

        #region Properties

        public SessionStatus Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
            }
        }

        /// <summary>
        /// Read and write the logout function ID that Logout sends by default.
        /// </summary>
        internal long GetLogoutFuncId()
        {
            return this.logoutFuncId;
        }

        internal void SetLogoutFuncId(long value)
        {
            this.logoutFuncId = value;
        }

        internal long ReadLogoutFuncId()
        {
            return this.logoutFuncId;
        }

        internal void WriteLogoutFuncId(long value)
        {
            this.logoutFuncId = value;
        }

        public long HeartBeatFuncID
        {
            get
            {
                return this.heartbeatFuncId;
            }
        }

        /// <summary>
        /// Values of 5 or less are ignored without error and the previous period is kept; an
        /// accepted value also updates the timer, e.g. 60 sets 60000 ms.
        /// </summary>
        public long HeartBeatInterval
        {
            get
            {
                return this.heartbeatInterval;
            }
            set
            {
                if(value>5)
                {
                    this.heartbeatInterval = value;
                    this.keepAliveTimer.Interval = this.heartbeatInterval * 1000;
                }
            }
        }

        public string UserToken
        {
            get 
            { 
                return this.userToken;
            }
            set 
            { 
                this.userToken = value; 
            }
        }

        /// <summary>
        /// Null until the first successful Login.
        /// </summary>
        public MessageHeader Router 
        { 
            get 
            { 
                return this.routerHeader; 
            } 
        }

        /// <summary>
        /// Returns the live map, so changes made by a caller alter what later heartbeats and
        /// logouts send.
        /// </summary>
        public IDictionary<string, object> MustParams 
        { 
            get 
            { 
                return this.mustParams; 
            } 
        }

        public IDictionary<string, object> CheckParams
        {
            get 
            { 
                return this.checkParams; 
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised from the timer callback when a heartbeat reply returns -6, after status has
        /// become KickedOut.
        /// </summary>
        public event SessionEventHandler OnSessionInvalid;

        #endregion

        #region Public Functions

        /// <summary>
        /// On success it stores user_token, rebuilds mustParams from the reply and header, saves
        /// the router header and check parameters, sets status to LogedIn and, if asked, starts
        /// heartbeats. The message's Parameters are replaced by the reply fields. A failure throws
        /// SessionException before any session field changes, and leaves the timer stopped.
        /// </summary>
        public void Login(ref SessionMessage message, uint timeout = 10000, bool startKeepAlive = true)
        {
            string errMessage = string.Empty;
            string func = "SessionManager.Login";

            // Stopped first so no heartbeat fires with the old session values while the new login
            // is in flight.
            this.keepAliveTimer.Stop();

            // Header numbers above zero are then copied over this message's system, subsystem,
            // branch and company values.
            IT2ESBMessage esb = this.t2.GetT2Esbmsg((int)this.loginFuncId, -1, -1, -1, -1);
            if (message.Header.FunctionNo > 0)
                esb.FunctionID = (int)message.Header.FunctionNo;
            this.AttachEsbHeader(esb, message.Header);
            IT2Packer packer = this.t2.GetT2Packer();
            // On a shared key the CheckParams value is sent, because MergeDictionary lets the
            // second map overwrite the first.
            AttachParameters(ref packer, MergeDictionary(message.Parameters, message.CheckParams));
            esb.MsgBody = packer.PackerBuffer;
            this.t2.ReleaseT2Packer(packer);

            try
            {
                this.t2.SyncSend(ref esb, timeout);
            }
            catch (T2CommunicationException ex)
            {
                this.t2.ReleaseT2Esbmsg(esb);
                throw new SessionException(ex.ErrorNo, ex.ErrorInfo, ex);
            }

            // The reply is parsed into message.Parameters before ReturnCode and ErrorNo are
            // checked, so a rejected login still leaves the reply fields there for the caller.
            byte[] body = esb.MsgBody;
            IDictionary<string, object> parameters = message.Parameters;
            parameters.Clear();
            this.ParseBody(body, ref parameters);          

            if (esb.ReturnCode != 0)
            {
                errMessage = string.Format("Connection Faild in t2.GetData, ReturnCode={0}, Message={1}", esb.ReturnCode, esb.ErrorInfo);
                this.logger.LogError(errMessage, func);
                this.t2.ReleaseT2Esbmsg(esb);
                throw new SessionException(esb.ReturnCode, esb.ErrorInfo);
            }

            if (esb.ErrorNo != 0)
            {
                errMessage = string.Format("Connection Faild in t2.GetData, ErrorNo={0}, ErrorMessage={1}", esb.ErrorNo, esb.ErrorInfo);
                this.logger.LogError(errMessage, func);
                this.t2.ReleaseT2Esbmsg(esb);
                throw new SessionException(esb.ErrorNo, esb.ErrorInfo);
            }
            this.t2.ReleaseT2Esbmsg(esb);

            if (body == null)
            {
                errMessage = string.Format("Failed to acquire esb.MsgBody, because the interface return it at null.");
                this.logger.LogError(errMessage, func);
                throw new SessionException(0, "Failed to acquire esb.MsgBody, because the interface return it at null.");
            }

            // The body is opened a second time only to read the user_token column; a missing
            // column or an empty value fails the login.
            IT2UnPacker rs = this.t2.GetT2UnPacker(body);
            int index = rs.FindColIndex("user_token");
            if (index < 0)
            {
                errMessage = string.Format("Failed to acquire 'user_token', because the interface not return it.");
                this.logger.LogError(errMessage, func);
                this.t2.ReleaseT2UnPacker(rs);
                throw new SessionException(0, "Failed to acquire 'user_token', because the interface not return it.");
            }

            string sessionToken = rs.GetStrByIndex(index);
            this.t2.ReleaseT2UnPacker(rs);

            if (string.IsNullOrEmpty(sessionToken))
            {
                errMessage = string.Format("Failed to acquire 'user_token', because it is empty.");
                this.logger.LogError(errMessage, func);
                throw new SessionException(0, "Failed to acquire 'user_token', because it is empty.");
            }
            this.userToken = string.Copy(sessionToken);
            this.mustParams.Clear();
            // mustParams gets user_token plus odm_org_code and second_source, each taken from the
            // reply if present, otherwise from the header's company or subsystem number when above
            // zero, else 0.
            this.ConstructSessionParameters(parameters, this.mustParams, message.Header);
            // This clone drives later heartbeats and logouts. SubSystemNo 1 is above zero, so
            // AttachEsbHeader copies it onto each of those messages.
            this.routerHeader = message.Header.Clone();
            this.routerHeader.FunctionNo = 0;
            this.routerHeader.SubSystemNo = 1;
            this.checkParams.Clear();
            foreach (string key in message.CheckParams.Keys)
            {
                this.checkParams.Add(key, message.CheckParams[key]);
            }
            this.status = SessionStatus.LogedIn;
            // With startKeepAlive false the session is logged in but no heartbeats are sent, since
            // nothing else starts the timer.
            if (startKeepAlive) 
            {
                this.keepAliveTimer.Start();
            }
        }

        /// <summary>
        /// With no message, the stored router header and session parameters are used; with a
        /// message, its header and its function number above zero are used, and its parameters are
        /// replaced by the reply.
        /// </summary>
        public void Logout(SessionMessage message=null, uint timeout=10000)
        {
            string errMessage = string.Empty;
            string func = "SessionManager.Logout";

            // Heartbeats stop even if this logout later fails, and only another Login restarts
            // them.
            this.keepAliveTimer.Stop();

            IT2ESBMessage esb = this.t2.GetT2Esbmsg((int)this.logoutFuncId, -1, -1, -1, -1);
            IT2Packer packer = this.t2.GetT2Packer();
            if (message == null)
            {
                this.AttachEsbHeader(esb, this.routerHeader);              
                this.AttachParameters(ref packer, MergeDictionary(this.mustParams, this.checkParams));
            }
            else
            {
                if (message.Header.FunctionNo > 0)
                    esb.FunctionID = (int)message.Header.FunctionNo;
                this.AttachEsbHeader(esb, message.Header);
                // A caller's message replaces mustParams, so user_token is sent only if the caller
                // put it in Parameters; stored check parameters still override shared keys.
                this.AttachParameters(ref packer, MergeDictionary(message.Parameters, this.checkParams));
            }
            esb.MsgBody = packer.PackerBuffer;
            this.t2.ReleaseT2Packer(packer);
            try
            {
                this.t2.SyncSend(ref esb, timeout);
            }
            catch (T2CommunicationException ex)
            {
                this.t2.ReleaseT2Esbmsg(esb);
                throw new SessionException(ex.ErrorNo, ex.ErrorInfo, ex);
            }
            byte[] body = esb.MsgBody;
            if (message != null)
            {
                IDictionary<string, object> parameters = message.Parameters;
                parameters.Clear();
                this.ParseBody(body, ref parameters);
            }

            if (esb.ReturnCode != 0)
            {
                errMessage = string.Format("Connection Faild in t2.GetData, ReturnCode={0}, Message={1}", esb.ReturnCode, esb.ErrorInfo);
                this.logger.LogError(errMessage, func);
                this.t2.ReleaseT2Esbmsg(esb);
                throw new SessionException(esb.ReturnCode, esb.ErrorInfo);
            }

            if (esb.ErrorNo != 0)
            {
                errMessage = string.Format("Connection Faild in t2.GetData, ErrorNo={0}, ErrorMessage={1}", esb.ErrorNo, esb.ErrorInfo);
                this.logger.LogError(errMessage, func);
                this.t2.ReleaseT2Esbmsg(esb);
                throw new SessionException(esb.ErrorNo, esb.ErrorInfo);
            }

            this.t2.ReleaseT2Esbmsg(esb);
            // Status changes only after both checks pass; after a failed logout it keeps its
            // previous value.
            this.status = SessionStatus.LogedOut;
        }

        #endregion

        #region Events Handlers

        /// <summary>
        /// Heartbeat exceptions are logged at debug level and swallowed, so a failed beat leaves
        /// the timer running unless the reply returned -6.
        /// </summary>
        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            try
            {
                this.KeepAlive();
            }
            catch (Exception ex)
            {
                LogHelper.LogT2.LogException(ex, "SessionManager.OnTimer", HSLogLevel.Debug);
            }          
        }

        #endregion

        #region Internal Use Functions

        /// <summary>
        /// Sends one heartbeat with the router header and merged mustParams and checkParams,
        /// waiting up to 10000 ms; the reply body is not read.
        /// </summary>
        private void KeepAlive()
        {
            IT2ESBMessage esb = this.t2.GetT2Esbmsg((int)this.heartbeatFuncId, -1, -1, -1, -1);
            this.AttachEsbHeader(esb, this.routerHeader);
            IT2Packer packer = this.t2.GetT2Packer();
            this.AttachParameters(ref packer, MergeDictionary(this.mustParams, this.checkParams));
            esb.MsgBody = packer.PackerBuffer;
            this.t2.ReleaseT2Packer(packer);
            try
            {
                this.t2.SyncSend(ref esb, 10000);
            }
            catch (T2CommunicationException ex)
            {
                this.t2.ReleaseT2Esbmsg(esb);
                throw new SessionException(ex.ErrorNo, ex.ErrorInfo, ex);
            }

            if (esb.ReturnCode != 0)
            {
                // -6 is the only return code that ends the session here: the timer stops, status
                // becomes KickedOut and subscribers are told before the exception is thrown. Any
                // other nonzero code only throws.
                if (esb.ReturnCode == -6)
                {
                    this.keepAliveTimer.Stop();
                    this.status = SessionStatus.KickedOut;
                    if(this.OnSessionInvalid!=null)
                    {
                        this.OnSessionInvalid(this, new SessionEventArgs(esb.ReturnCode,esb.ErrorInfo));                       
                    }
                    string errMessage = string.Format("Connection Faild in KeepAlive, ReturnCode={0}, Message={1}", esb.ReturnCode, esb.ErrorInfo);
                    this.logger.LogError(errMessage, "SessionManager.KeepAlive");        
                }
                this.t2.ReleaseT2Esbmsg(esb);
                throw new SessionException(esb.ReturnCode, esb.ErrorInfo);
            }

            if (esb.ErrorNo != 0)
            {
                this.t2.ReleaseT2Esbmsg(esb);
                throw new SessionException(esb.ErrorNo, esb.ErrorInfo);
            }
            
            this.t2.ReleaseT2Esbmsg(esb);
        }

        #region Connection

        /// <summary>
        /// Copies only numbers above zero and a non-empty name, so the message keeps its own values
        /// for unset fields. Reading header.OtherHeaders creates an empty map on the header if it
        /// had none.
        /// </summary>
        private void AttachEsbHeader(IT2ESBMessage esb, MessageHeader header)
        {
            if (header.SystemNo > 0)
                esb.SystemNo = header.SystemNo;
            if (header.SubSystemNo > 0)
                esb.SubSystemNo = header.SubSystemNo;
            if (header.BranchNo > 0)
                esb.BranchNo = header.BranchNo;
            if (header.CompanyNo > 0)
                esb.CompanyNo = header.CompanyNo;
            if (!string.IsNullOrEmpty(header.OspfName))
                esb.OspfName = header.OspfName;
            this.AttachOtherHeaders(esb, header.OtherHeaders);
        }

        private void AttachOtherHeaders(IT2ESBMessage esb, Dictionary<int, object> headers)
        {
            if (esb == null)
                return;
            if (headers == null || headers.Count == 0)
                return;
            foreach (var header in headers)
            {
                AttachObject(esb, header.Key, header.Value);
            }
        }

        /// <summary>
        /// Picks the setter by the runtime type of content. Int and long go through
        /// Convert.ToInt32, which throws OverflowException for a long outside the int range.
        /// Strings and byte arrays are set directly; byte arrays ignore index. Int and string
        /// arrays recurse with each element at its own index, e.g. {7, 9} sets 7 at 0 and 9 at 1.
        /// Any other type is stored as its ToString text. A null content throws at GetType.
        /// </summary>
        private void AttachObject(IT2ESBMessage esb, int fieldID, object content, int index = 0)
        {
            Type type = content.GetType();
            if ((type == typeof(int)) || (type == typeof(long)))
            {
                esb.GetItem(fieldID).SetInt(Convert.ToInt32(content), index);
                return;
            }
            else if (type == typeof(string))
            {
                esb.GetItem(fieldID).SetString((string)content, index);
                return;
            }
            else if (type == typeof(byte[]))
            {
                esb.GetItem(fieldID).SetRawData((byte[])content);
                return;
            }
            else if (type == typeof(int[]))
            {
                int[] intArray = content as int[];
                for (int i = 0; i < intArray.Length; ++i)
                {
                    AttachObject(esb, fieldID, intArray[i], i);
                }
                return;
            }
            else if (type == typeof(string[]))
            {
                string[] strArray = content as string[];
                for (int i = 0; i < strArray.Length; ++i)
                {
                    AttachObject(esb, fieldID, strArray[i], i);
                }
                return;
            }
            else
            {
                string str = content.ToString();
                esb.GetItem(fieldID).SetString(str, index);
                return;
            }
        }

        /// <summary>
        /// Begin and end are always called, so a null or empty map still produces a packed body
        /// with no fields.
        /// </summary>
        private void AttachParameters(ref IT2Packer packer, IDictionary<string, object> parameters)
        {
            packer.BeginPack();
            if (parameters != null)
            {
                foreach (string key in parameters.Keys)
                {
                    packer.AddField(key, parameters[key]);
                }
            }
            packer.EndPack();
        }

        private void ParseBody(byte[] body, ref IDictionary<string, object> parameters)
        {
            if (body == null)
                return;
            IT2UnPacker rs = this.t2.GetT2UnPacker(body);
            unPack(rs, ref parameters);
            this.t2.ReleaseT2UnPacker(rs);
        }

        private void unPack(IT2UnPacker rs, ref IDictionary<string, object> parameters)
        {
            if (rs.IsEmpty)
                return;
            for (int i = 0; i < rs.ColumnCount; ++i)
            {
                sbyte colType = rs.GetColType(i);
                string name = rs.GetColName(i);
                object value;
                switch (colType)
                {
                    case (sbyte)'I':
                    case (sbyte)'L':
                        value = rs.GetIntByIndex(i);
                        break;
                    case (sbyte)'S':
                        value = rs.GetStrByIndex(i);
                        break;
                    case (sbyte)'D':
                    case (sbyte)'F':
                        value = rs.GetDoubleByIndex(i);
                        break;
                    case (sbyte)'P':
                    case (sbyte)'R':
                        value = rs.GetRawByIndex(i);
                        break;
                    case (sbyte)'C':
                        value = rs.GetCharByIndex(i);
                        break;
                    default:
                        value = rs.GetStrByIndex(i);
                        break;
                }
                parameters.Add(name, value);
            }
        }

        /// <summary>
        /// user_token is always set from the stored token; e.g. a reply without odm_org_code and a
        /// header CompanyNo of -1 stores 0 under that key.
        /// </summary>
        private void ConstructSessionParameters(IDictionary<string, object> body, IDictionary<string, object> target, MessageHeader header)
        {
            target["user_token"] = this.userToken;
            this.AttachValue("odm_org_code", body, target,  (header.CompanyNo > 0) ? header.CompanyNo : 0);
            this.AttachValue("second_source",body, target, (header.SubSystemNo > 0) ? header.SubSystemNo : 0);
        }

        /// <summary>
        /// A null target is left alone. A key present in a non-empty body wins; otherwise the
        /// fallback is used when it is not null.
        /// </summary>
        private void AttachValue(string key, IDictionary<string, object> body, IDictionary<string, object> target, object fallback=null)
        {
            if (target == null)
                return;
            else if (body == null || body.Keys.Count==0)
            {
                if(fallback!=null)
                    this.AttachValue(target, key, fallback);
            }
            else if (body.Keys.Contains(key))
            {
                this.AttachValue(target, key, body[key]);
            }
            else if(fallback!=null)
                this.AttachValue(target, key, fallback);
        }

        /// <summary>
        /// Inserts or overwrites, so a key already in the map does not make the call fail.
        /// </summary>
        private void AttachValue(IDictionary<string, object> source, string key, object value)
        {
            if (source == null)
                return;
            if (source.Keys.Contains(key))
                source[key] = value;
            else
                source.Add(key, value);
        }

        /// <summary>
        /// Builds a new map so neither input changes, and either input may be null. Keys from
        /// second overwrite first, e.g. {a:1, b:2} merged with {b:3} gives {a:1, b:3}.
        /// </summary>
        public IDictionary<string, object> MergeDictionary(IDictionary<string, object> first, IDictionary<string, object> second)
        {
            IDictionary<string, object> dict = new Dictionary<string, object>();
            if (first != null)
            {
                foreach (string key in first.Keys)
                {
                    dict.Add(key, first[key]);
                }
            }

            if (second != null)
            {
                foreach (string key in second.Keys)
                {
                    if (!dict.ContainsKey(key))
                        dict.Add(key, second[key]);
                    else
                        dict[key] = second[key];
                }
            }
            return dict;
        }

        #endregion
        #endregion
    }
}
