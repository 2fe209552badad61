/*
 * Holds the section and entry names under which the library's settings are written and read. Each
 * value built from StringTable.StringResources.AVynxQFSHo is "S" followed by its id; for example,
 * id 10978 gives "S10978". The remaining values are plain lower-case literals. The T2DataHandler
 * part reuses four of the same ids, so the handler and the rest of the library resolve those
 * settings to identical text. All of these are static readonly fields, fixed once when each type
 * is initialised.
 */
namespace TORREBEX.Communication
{
    /// <summary>
    /// Configuration section and entry names. Where the library writes a setting under a hidden name
    /// (SaveConfiguration, CheckSever), the name here is that same accessor, so what is saved is what
    /// is loaded; the others are plain.
    /// </summary>
    internal static class T2Constant
    {
        /// <summary>
        /// The 31 ids used in this class are all different, so no two of these names coincide. A
        /// new entry needs an unused id, or else a literal, to stay distinct.
        /// </summary>
        internal static readonly string SECT_ACN = StringTable.StringResources.AVynxQFSHo(10978);
        internal static readonly string SECT_APPLICATION = StringTable.StringResources.AVynxQFSHo(10848);
        internal static readonly string SECT_PROXY = StringTable.StringResources.AVynxQFSHo(11676);
        internal static readonly string SECT_SELFDEFINESUBSCRIBER = StringTable.StringResources.AVynxQFSHo(11556);
        internal static readonly string SECT_UPDATE = StringTable.StringResources.AVynxQFSHo(10740);
        /// <summary>
        /// A literal cannot equal any generated "S"-plus-digits name. Its text is the key exactly
        /// as spelled, so renaming the field keeps the key while editing the string changes it.
        /// </summary>
        internal static readonly string F_APP_MULTISERVER = "app_multiserver";
        internal static readonly string F_ASYNCTHREADCNT = "asyncthreadcnt";
        /// <summary>
        /// A generated name depends only on the id, so moving a field or reordering the list
        /// changes nothing that is saved or loaded.
        /// </summary>
        internal static readonly string F_AUTORECONNECT = StringTable.StringResources.AVynxQFSHo(12284);
        internal static readonly string F_AUTORECONNECTINTERVAL = StringTable.StringResources.AVynxQFSHo(12316);
        internal static readonly string F_AUTORECONNECTTIMEOUT = StringTable.StringResources.AVynxQFSHo(12366);
        internal static readonly string F_AUTORECONNECT_EXCLUDEFN = StringTable.StringResources.AVynxQFSHo(11906);
        internal static readonly string F_CERTFILE = StringTable.StringResources.AVynxQFSHo(11634);
        internal static readonly string F_CERTPWD = StringTable.StringResources.AVynxQFSHo(11656);
        internal static readonly string F_CLIENTID = StringTable.StringResources.AVynxQFSHo(11592);
        internal static readonly string F_CLIENTSUBJECT_EXCLUDEFN = StringTable.StringResources.AVynxQFSHo(11882);
        internal static readonly string F_COMMPWD = StringTable.StringResources.AVynxQFSHo(11614);
        internal static readonly string F_ERRORINFO = "errorinfo";
        internal static readonly string F_ERRORNO = "errorno";
        internal static readonly string F_FILTERDIR = StringTable.StringResources.AVynxQFSHo(10826);
        internal static readonly string F_HEARTBEATINTERVAL = "heartbeatinterval";
        internal static readonly string F_INITRECVBUFSIZE = StringTable.StringResources.AVynxQFSHo(12170);
        internal static readonly string F_INITSENDBUFSIZE = StringTable.StringResources.AVynxQFSHo(12210);
        internal static readonly string F_LANG = StringTable.StringResources.AVynxQFSHo(11544);
        internal static readonly string F_LICENSEDIR = StringTable.StringResources.AVynxQFSHo(12138);
        internal static readonly string F_LICENSEFILE = StringTable.StringResources.AVynxQFSHo(11516);
        internal static readonly string F_LICENSENO = StringTable.StringResources.AVynxQFSHo(11492);
        internal static readonly string F_LOBALARYHEARTBEAT = "lobalaryheartbeat";
        internal static readonly string F_MATCHVERSION = StringTable.StringResources.AVynxQFSHo(12510);
        internal static readonly string F_MCAYSNCPROCESSORCOUNT = "mcaysncprocessorcount";
        internal static readonly string F_MCTHREADHOLDCOUNT = "mcthreadholdcount";
        internal static readonly string F_NEEDCONFIGUPDATE = "needconfigupdate";
        internal static readonly string F_NEEDPUSH = "needpush";
        internal static readonly string F_NEEDPUSHSERVICECLOSE = "needpushserviceclose";
        internal static readonly string F_NEEDPUSHSERVICECONFIRM = "needpushserviceconfirm";
        internal static readonly string F_NEEDPUSHSERVICERESPONSE = "needpushserviceresponse";
        internal static readonly string F_OPERATORNO = StringTable.StringResources.AVynxQFSHo(12114);
        internal static readonly string F_RECORDCOUNT = "recordcount";
        internal static readonly string F_RECORDMSG = "recordmsg";
        internal static readonly string F_SAFELEVEL = StringTable.StringResources.AVynxQFSHo(11568);
        internal static readonly string F_SAVEDIR = StringTable.StringResources.AVynxQFSHo(10804);
        internal static readonly string F_SCANDIR = StringTable.StringResources.AVynxQFSHo(10778);
        internal static readonly string F_SENDQUEUESIZE = StringTable.StringResources.AVynxQFSHo(12250);
        internal static readonly string F_SERVER = StringTable.StringResources.AVynxQFSHo(11118);
        internal static readonly string F_SUPPORTMULTI = StringTable.StringResources.AVynxQFSHo(10992);
        internal static readonly string F_T2RETERRNO = "t2reterrno";
        internal static readonly string F_TOPICNO = StringTable.StringResources.AVynxQFSHo(10764);
        internal static readonly string F_UPDATESERVER = StringTable.StringResources.AVynxQFSHo(12442);
        internal static readonly string F_USETHREADPOOL = "usethreadpool";
        internal static readonly string F_USEUTF8 = "useutf8";
    }

    public partial class T2DataHandler
    {
        /// <summary>
        /// Id 10978 is the same as for T2Constant.SECT_ACN, so both give "S10978". Likewise 11516,
        /// 11492 and 11544 give the same names as F_LICENSEFILE, F_LICENSENO and F_LANG.
        /// </summary>
        private static readonly string CONFIG_SECTION_CONNECTION = StringTable.StringResources.AVynxQFSHo(10978);
        /// <summary>
        /// Unlike the fields around them, authtype and sourcerestoretype have no counterpart in
        /// T2Constant.
        /// </summary>
        private static readonly string CONFIGITEM_AUTHTYPE = "authtype";
        private static readonly string CONFIG_ITEM_SOURCERESTORETYPE = "sourcerestoretype";
        private static readonly string CONFIG_ITEM_LICENSEFILE = StringTable.StringResources.AVynxQFSHo(11516);
        private static readonly string CONFIG_ITEM_LICENSENO = StringTable.StringResources.AVynxQFSHo(11492);
        private static readonly string CONFIG_ITEM_LANG = StringTable.StringResources.AVynxQFSHo(11544);

        /// <summary>
        /// Texts of the subscriber callback's context log lines.
        /// </summary>
        internal static class ContextLogMsg
        {
            /// <summary>
            /// The {0} is a composite-format slot that string.Format fills with a line number; "no
            /// data" takes no argument.
            /// </summary>
            internal const string LogMsg_FileLineNumber = "line {0}";
            internal const string LogMsg_NoData = "no data";
        }
    }
}
