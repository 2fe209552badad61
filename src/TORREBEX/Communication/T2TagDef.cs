/*
 * Names integer tag numbers and, placed after many of them, the value codes and item positions
 * grouped under each tag; the type holds no state and has no behavior beyond compile-time
 * constants. Three numbering schemes sit side by side: TAG_ numbers, FUNCTION_ codes, and IDX_ or
 * INDEX_ positions that restart at 0 in each group. Values repeat across schemes (FUNCTION_T2_REG
 * and TAG_LICENSE_DATA are both 32), so a constant has to be read within its own group. Because
 * these are const, each value is copied into a calling assembly when it compiles, so changing one
 * here requires rebuilding its callers.
 */
namespace TORREBEX.Communication
{
	public class T2TagDef
	{
		//标签的ID范围限制在0-99之间，之外的是系统内部使用的。

		public const int INTERNAL_TAG_BEGIN = 100;

		/// <summary>
		/// With INTERNAL_TAG_BEGIN this gives the span 100 to 199. TAG_INTERNAL_ROUTE through
		/// TAG_CONNECT_ID (100–106) and TAG_MCMSGCENTER_INFO through TAG_MC_CHILDFLAG (110–112)
		/// fall inside it, while the 300-range tags near the end lie above it.
		/// </summary>
		public const int INTERNAL_TAG_END = 199;

		//为兼容业务系统的标签ID，下面3个标签尽量不要动。
		//打包中会根据value的类型将TAG_RAWDATALEN和TAG_ARRAYLEN自动放入MessageHead
		public const int TAG_RAWDATALEN = 1;

		public const int TAG_ARRAYLEN = 2;

		public const int TAG_PACKET_TYPE = 3;

		//包类型
		public const int REQUEST_PACKET = 0;

		/// <summary>
		/// Packet-type codes run from 0 to 3, and the internal pair at 2 and 3 follows the same
		/// request-then-answer order as 0 and 1.
		/// </summary>
		public const int ANSWER_PACKET = 1;

		public const int INTERNAL_REQUEST_PACKET = 2;

		public const int INTERNAL_ANSWER_PACKET = 3;

		//软子系统。
		public const int TAG_SUB_SYSTEM_NO = 4;

		public const int TAG_FUNCTION_ID = 5;

		//内部方法ID
		public const int FUNCTION_PLUGIN_REGISTER = 2;

		/// <summary>
		/// FUNCTION_ codes are numbered separately from the tags and leave gaps between their
		/// groups, which cover 2–11, 20–22, 30–33, 40–44 and 59–61.
		/// </summary>
		public const int FUNCTION_NBR_CHANGED = 3;

		public const int FUNCTION_OSPF = 4;

		public const int FUNCTION_NBR_PAUSE = 5;

		public const int FUNCTION_PUBLISH = 6;

		public const int FUNCTION_SUBSCIBE = 7;

		public const int FUNCTION_PLUGIN_MANAGE = 8;

		public const int FUNCTION_SVR_STATUS = 9;

		public const int FUNCTION_SVR_RESET = 10;

		public const int FUNCTION_MEMBER_ACTIVE = 11;

		//F2相关的方法
		public const int FUNCTION_F2_REG = 20;

		public const int FUNCTION_F2_EXCHPWD = 21;

		public const int FUNCTION_F2_VALIDATE_CERT = 22;

		//T2相关的方法
		public const int FUNCTION_T2_DATAPWD = 30;

		public const int FUNCTION_T2_CHG_COMMPWD = 31;

		public const int FUNCTION_T2_REG = 32;

		public const int FUNCTION_T2_HEARTBEAT = 33;

		//批量相关方法
		public const int FUNCTION_BULK_BEGIN = 40;

		public const int FUNCTION_BULK_DATA = 41;

		public const int FUNCTION_BULK_END = 42;

		public const int FUNCTION_BULK_CANCEL = 43;

		//链路状态
		public const int FUNCTION_LINK_STATUS = 44;

		public const int FUNCTION_RELIABLE_TRANS = 59;

		public const int FUNCTION_UFX_NOTIFY = 60;

		public const int FUNCTION_PROC_LOAD = 61;

		/// <summary>
		/// Tag numbering resumes here at 6, carrying on from TAG_FUNCTION_ID after the block of
		/// function codes.
		/// </summary>
		public const int TAG_BRANCH_NO = 6;

		public const int TAG_RETURN_CODE = 7;

		public const int RT_ERR_NONE = 0;

		/// <summary>
		/// These codes are not ordered by severity: success is 0, one failure is negative and the
		/// other positive, so a check such as code &gt; 0 misses RT_ERR_PROCESS.
		/// </summary>
		public const int RT_ERR_PROCESS = -1;

		public const int RT_ERR_TRANSFER = 1;

		public const int TAG_MESSAGE_BODY = 8;

		//路由
		public const int TAG_ROUTE_INFO = 9;

		/// <summary>
		/// These are positions 0 to 5 grouped under TAG_ROUTE_INFO; they have nothing to do with
		/// tag numbers of the same value.
		/// </summary>
		public const int IDX_OSPF_NAME = 0;

		public const int IDX_NBR_NAME = 1;

		public const int IDX_SVR_NAME = 2;

		public const int IDX_PLUGIN_ID = 3;

		public const int IDX_CONNECT_ID = 4;

		public const int IDX_MEMBER_NO = 5; //服务器编号
		                                    //路径信息
		public const int TAG_SENDER_PATH = 10;

		public const int TAG_PACKET_ID = 11;

		public const int TAG_SENDERID = 12;

		public const int TAG_PRIORITY = 13;

		public const int TAG_TTL = 14;

		//生存时间
		public const int TAG_LIVE_TIME = 15;

		public const int TAG_LOAD = 16;

		public const int TAG_F1_SENDER = 17;

		//安全类型
		public const int TAG_SAFE_TYPE = 18;

		public const int ENM_ST_NONE = 0;

		public const int ENM_ST_PWD = 1;

		public const int ENM_ST_SSL = 2;

		public const int TAG_ERROR_NO = 19;

		public const int TAG_ERROR_INFO = 20;

		public const int TAG_PASSWORD = 21;

		public const int TAG_CERT = 22;

		public const int TAG_SERVICE_STATUS = 23;

		public const int ENM_CS_NONE = 0;

		public const int ENM_CS_OK = 1;

		public const int TAG_CLIENT_ID = 24;

		public const int TAG_EN_CLIENT_ID = 25;

		public const int TAG_DATA_PWD = 26;

		public const int TAG_CHANGE_PWD = 27;

		/// <summary>
		/// Here 0 means yes and 1 means no, the reverse of a bool-style flag, and ENM_NP_YES and
		/// ENM_NP_NO further down use the same pattern.
		/// </summary>
		public const int ENM_CP_YES = 0;

		public const int ENM_CP_NO = 1;

		public const int TAG_OLD_COMM_PWD = 28;

		public const int TAG_COMM_PWD = 29;

		public const int TAG_IDENTITY_NAME = 30;

		public const int TAG_LICENSE_NO = 31;

		public const int TAG_LICENSE_DATA = 32;

		/// <summary>
		/// A new run of positions starting at 0 follows TAG_LICENSE_DATA; IDX_BULK_SEND at 3 is a
		/// position and is unrelated to the bulk FUNCTION_ codes 40–43.
		/// </summary>
		public const int IDX_MAX_SEND_PACKETS = 0;

		public const int IDX_MAX_SEND_BYTES = 1;

		public const int IDX_ROUTE_BY_NAME = 2;

		public const int IDX_BULK_SEND = 3;

		//批量传输标签定义
		public const int TAG_BULK_COMMENT = 33;

		public const int TAG_TOTAL_LEN = 34;

		public const int TAG_PIECES_SIZE = 35;

		public const int TAG_RECE_SESSION_ID = 36;

		public const int TAG_PIECES_NUMBER = 37;

		public const int TAG_PIECES_DATA = 38;

		public const int TAG_MISS_PIECES = 39;

		public const int TAG_ROUTE_TYPE = 40;

		public const int TAG_ROUTE_VALUE = 41;

		public const int TAG_F1_ROUTE = 42;

		public const int TAG_COMPRESS_ID = 43;

		/// <summary>
		/// IDX_COMPRESS_ID is position 0 within the TAG_COMPRESS_ID group, while the tag itself is
		/// 43, so the two cannot stand in for each other.
		/// </summary>
		public const int IDX_COMPRESS_ID = 0;

		public const int IDX_ORG_PACK_LEN = 1;

		public const int TAG_INTERNAL_LICENSE_NO = 44;

		/// <summary>
		/// TAG_BIZTYPE_ID further down is also 45, so both names denote the same tag number and
		/// cannot be told apart by value.
		/// </summary>
		public const int TAG_T1_HEAD = 45;

		public const int TAG_SYSTEM_NO = 46;

		public const int TAG_F1_APPEND_FLAG = 47;

		public const int TAG_F1_RESERVED = 48;

		public const int TAG_F1_APPEND_LEN = 49;

		public const int TAG_SEQUECE_NO = 50;

		public const int TAG_MSG_CENTER_RESERVED = 51;

		public const int TAG_TIMESTAMP = 52;

		public const int TAG_ISSUE_TYPE = 53;

		public const int TAG_KEY_INFO = 54;

		public const int TAG_FILE_HEAD = 55;

		public const int TAG_F1_APPEND_DATA = 56;

		public const int TAG_UNCOMPRESS_MSGBODY = 57;

		/// <summary>
		/// Under TAG_UNCOMPRESS_MSGBODY the value 0 is ENM_COMPRESS and 1 is ENM_UNCOMPRESS, so the
		/// tag's name matches the value 1, not 0.
		/// </summary>
		public const int ENM_COMPRESS = 0;

		public const int ENM_UNCOMPRESS = 1;

		public const int TAG_RELIABLE_BODY = 58;

		public const int TAG_APP_RESERVED = 59;

		//MDB rpc相关
		public const int TAG_MDB_RPC = 60;

		/// <summary>
		/// Seven positions, 0 to 6, are grouped under TAG_MDB_RPC, with ARG1 to ARG4 at positions 3
		/// to 6.
		/// </summary>
		public const int IDX_MDB_RPC_REQUESTID = 0;

		public const int IDX_MDB_RPC_PROCEDURE = 1;

		public const int IDX_MDB_RPC_RETCODE = 2;

		public const int IDX_MDB_RPC_ARG1 = 3;

		public const int IDX_MDB_RPC_ARG2 = 4;

		public const int IDX_MDB_RPC_ARG3 = 5;

		public const int IDX_MDB_RPC_ARG4 = 6;

		public const int TAG_MULT_PROC = 61;

		public const int IDX_DEST_SUBPROC_ID = 0;

		public const int IDX_PROC_PACKET_ID = 1;

		public const int IDX_SOUR_SUBPROC_ID = 2;

		public const int IDX_SEND_MODE = 3;

		public const int IDX_DEST_SERVER_ID = 4;

		//3.5.1版本新增
		public const int TAG_IDENTITY_TYPE = 62;

		public const int TAG_ASYN_REGISTER_ID = 63;

		//SDK FIX兼容
		public const int TAG_JAVA_SENDID = 64;

		public const int TAG_FIX_INFO = 65;

		public const int IDX_FIX_SENDID = 0;

		public const int IDX_FIX_DEST_NAME = 1;

		public const int IDX_FIX_MODE = 2;

		public const int IDX_FIX_ARG2 = 3;

		//c++侧新加入的tag
		public const int TAG_BYPASS_ORGREQ = 66;

		public const int TAG_BRIDGE_ORGREQ = 67;

		public const int TAG_BRIDGE_SEND = 68;

		public const int TAG_MOBILE_RESERVED = 69;

		public const int TAG_MOBILE_NV = 70;

		public const int TAG_COMP_ID = 71; //3.15+

		public const int TAG_MULTI_CONVERSATION = 72;

		public const int IDX_CONVER_FLAG = 0;

		public const int IDX_CONVER_NO = 1;

		public const int IDX_CONVER_APP_FLAG = 2;

		public const int IDX_CONVER_SEQ_NO = 3;

		public const int IDX_CONVER_ACK_NO = 4;

		//3.18+
		public const int TAG_BIZTYPE_ID = 45; //与T1同

		/// <summary>
		/// Tag numbering continues at 73 from TAG_MULTI_CONVERSATION (72), because TAG_BIZTYPE_ID
		/// reuses 45 instead of taking the next number.
		/// </summary>
		public const int TAG_JRES_SENDER_INFO = 73;

		public const int IDX_JRES_NODE_NAME = 0;

		public const int IDX_JRES_NODE_NO = 1;

		public const int IDX_JRES_CONNECT_ID = 2;

		public const int IDX_JRES_PLUGIN_NAME = 3;

		public const int IDX_JRES_MEMBER_NO = 4;

		public const int TAG_JRES_ROUTE_INFO = 74;

		public const int TAG_JRES_SERVICE_ID = 75;

		public const int TAG_JRES_PASSED_NODES = 76;

		public const int TAG_NODE_TYPE = 77;

		/// <summary>
		/// Node-type codes start at 1 rather than 0, so a value of 0 matches neither NODE_TYPE_JRES
		/// nor NODE_TYPE_CRES.
		/// </summary>
		public const int NODE_TYPE_JRES = 1;

		public const int NODE_TYPE_CRES = 2;

		/// <summary>
		/// The number 80 skips 78 and 79; 78 is TAG_SEE_KEY, declared further down. The positions
		/// grouped under this tag run from 0 to 20.
		/// </summary>
		public const int TAG_SYSTEM_INFO = 80;

		public const int IDX_SDK_VER = 0;

		public const int IDX_SDK_CHECKSUM = 1;

		public const int IDX_SDK_IP_MAC = 2;

		public const int IDX_SDK_HEARTBEAT = 3;

		/// <summary>
		/// SDK_DEADLINE has no IDX_ prefix, yet it holds position 4 in this run, between
		/// IDX_SDK_HEARTBEAT and IDX_UFX_TIME.
		/// </summary>
		public const int SDK_DEADLINE = 4;

		public const int IDX_UFX_TIME = 5;

		public const int IDX_COMM_INDEX = 6;

		public const int IDX_COMM_CHANNELID = 7;

		public const int IDX_COMM_CONNECTID = 8;

		public const int IDX_HD_SERIALNO = 9;

		public const int IDX_CPU_SERIALNO = 10;

		public const int IDX_MACHINE_CODE = 11;

		/// <summary>
		/// The run steps from 11 to 13 here, and no constant in this group has the value 12.
		/// </summary>
		public const int IDX_WIDE_IP_MAC = 13;

		public const int IDX_USER_CODE = 14;

		public const int IDX_SESSION_NO = 15;

		public const int IDX_USER_PARAM1 = 16;

		public const int IDX_USER_PARAM2 = 17;

		public const int IDX_USER_PARAM3 = 18;

		public const int IDX_AUTH_PRODUCT_TYPE = 19;

		public const int IDX_AUTH_KEY = 20;

		//定义综合前置兼容2.0协议所用定制TAG
		public const int TAG_CLIENTFIX_PWD = 81;

		public const int TAG_CLIENTDYN_PWD = 82;

		public const int TAG_COMMPRI_PWD = 83;

		public const int TAG_COMMPUB_PWD = 84;

		public const int TAG_SYN_FLAG = 85;

		//压缩比率
		public const int TAG_COMMPRESS_RATE = 86;

		//MCS支持的Tag
		//订阅话题号
		public const int TAG_MC_TOPICNO = 87;

		//订阅话题名
		public const int TAG_MC_TOPICNAME = 88;

		//MCS ID编号信息
		public const int TAG_MCSESSION_CONNECT = 89;

		//会话信息
		public const int TAG_MCSESSION_INFO = 90;

		//为兼容1.6定义
		public const int IDX_SELF_CONNECTNO = 0;

		public const int IDX_OPPOSITE_CONNECTNO = 1;

		public const int IDX_SEND_SEQUENO = 2;

		public const int IDX_NEXTRECV_SEQUENO = 3;

		public const int IDX_SUBCRIBE_INDEX = 4;

		public const int IDX_HEART_TIME = 5;

		//话题定义
		public const int TAG_MCSUBCRIBE_INFO = 91;

		public const int IDX_MCSUBCRIBE_INDEX = 0;

		public const int IDX_SENDINTERVAL = 1;

		public const int IDX_RETURNFILEDS = 2;

		public const int IDX_REPLACE = 3;

		public const int IDX_REBULID = 4;

		public const int IDX_BORN_SUBSCRIBE = 5;

		public const int IDX_RECOVER_SUBSCRIBE = 6;

		//保留字段数据，对于订阅消息，返回字段缺省数据 对于发布消息， 一般为空 对于点对点，一般为空
		public const int TAG_MCADDITION_DATA = 92;

		//发布消息或者点对点消息，如果topic没被订阅，MCS会回应
		public const int TAG_MCNOTIFY_STATUS = 93;

		//过滤期信息头
		public const int TAG_MCFILTER_INFO = 94;

		/// <summary>
		/// Filter positions are numbered from 1 in their names but from 0 in value:
		/// IDX_FILTERINDEX_1 is 0 and IDX_FILTERINDEX_6 is 5.
		/// </summary>
		public const int IDX_FILTERINDEX_1 = 0;

		public const int IDX_FILTERINDEX_2 = 1;

		public const int IDX_FILTERINDEX_3 = 2;

		public const int IDX_FILTERINDEX_4 = 3;

		public const int IDX_FILTERINDEX_5 = 4;

		public const int IDX_FILTERINDEX_6 = 5;

		//MCS应用名
		public const int TAG_MCAPPLICATION_NAME = 95;

		//MC消息ID,记录发布消息的ID号(解决MC缓存数据)
		public const int TAG_MCMSG_ID = 96;

		//MC消息统一标识符
		public const int TAG_MCTOKEN_ID = 97;

		//标记是不是兼容2.0MCS的消息
		public const int TAG_MCCOMPATIBLE_FLAG = 98;

		//复位MCS消息编号
		public const int TAG_MCRESET_MSGNO = 99;

		//定义消息中心的tag
		public const int TAG_MCMSGCENTER_INFO = 110;

		//消息中心的信息
		public const int IDX_MSGCENTER_FUNCID = 0;

		/// <summary>
		/// These are positions 0 to 7 grouped under TAG_MCMSGCENTER_INFO, whose tag value 110 lies
		/// inside the internal span.
		/// </summary>
		public const int IDX_MSGCENTER_PACKTYPE = 1;

		public const int IDX_MSGCENTER_PACKID = 2;

		public const int IDX_MSGCENTER_SENDERPATH = 3;

		public const int IDX_MSGCENTER_LOGINCNT = 4;

		public const int IDX_MSGCENTER_SENDERID = 5;

		public const int IDX_MSGCENTER_RECVERID = 6;

		public const int IDX_MSGCENTER_GROUPNO = 7;

		public const int TAG_MCPERSIS_INFO = 111;

		public const int IDX_PERSIS_INTERNELNO = 0;

		public const int IDX_PERSIS_MSGLIFE = 1;

		public const int IDX_MSG_TIME = 2;

		public const int IDX_PUBLISHER_NO = 3;

		public const int IDX_MSG_OPPOTIME = 4;

		public const int TAG_MC_CHILDFLAG = 112;

		//内部路由信息
		public const int TAG_INTERNAL_ROUTE = 100;

		/// <summary>
		/// These routing positions differ from those under TAG_ROUTE_INFO: the server name is at 1
		/// here (IDX_IR_SVR_NAME) but at 2 there (IDX_SVR_NAME), and the member number is at 4 here
		/// but at 5 there.
		/// </summary>
		public const int IDX_IR_IPC_CHANNEL = 0;

		public const int IDX_IR_SVR_NAME = 1;

		public const int IDX_IR_PLUGIN_ID = 2;

		public const int IDX_IR_CONNECT_ID = 3;

		public const int IDX_IR_MEMBER_NO = 4; //服务器编号
		                                       //邻居节点的状态标签
		public const int TAG_NBR_FLAG = 101;

		/// <summary>
		/// Neighbour states are 0 for up, 1 for down and 2 for unknown, so a value of zero reads as
		/// up rather than unknown.
		/// </summary>
		public const int ENM_NF_UP = 0;

		public const int ENM_NF_DOWN = 1;

		public const int ENM_NF_UNKNOWN = 2;

		//邻居节点的是否支持代理重传
		public const int TAG_NBR_PROXY = 102;

		public const int ENM_NP_YES = 0;

		public const int ENM_NP_NO = 1;

		//邻居网络状态改变标记
		public const int TAG_CHANGE_FLAG = 103;

		public const int ENM_CF_CONNECT = 0;

		public const int ENM_CF_DISCONNECT = 1;

		//消息来自
		public const int TAG_FROM = 104;

		public const int ENM_FROM_DOWN = 0;

		public const int ENM_FROM_UP = 1;

		public const int TAG_PUSH_QUEUE_TIME = 105;

		/// <summary>
		/// Tag 106 is separate from the connect-id positions IDX_CONNECT_ID (4), IDX_IR_CONNECT_ID
		/// (3) and IDX_JRES_CONNECT_ID (2).
		/// </summary>
		public const int TAG_CONNECT_ID = 106;

		//密钥
		public const int TAG_SEE_KEY = 78;

		//语言
		public const int TAG_LANGUAGE_ID = 300;

		//操作员
		public const int TAG_OPERATORPERSON = 301;

		/// <summary>
		/// The operator positions use the INDEX_ prefix instead of IDX_, but they likewise start at
		/// 0, grouped under TAG_OPERATORPERSON (301).
		/// </summary>
		public const int INDEX_OP_ID = 0;

		public const int INDEX_OP_PWD = 1;

		public const int INDEX_HOLDER_ACCOUNT = 2;

		//证书ID
		public const int TAG_CERTFILE_ID = 302;

		//序列号
		public const int TAG_SERIAL_NO = 303;

		//服务ID
		public const int TAG_SERVICE_PATH = 305;

		/// <summary>
		/// Every member is a const, so an instance carries nothing and the values are read through
		/// the type name.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public T2TagDef()
		{
		}
	}
}
