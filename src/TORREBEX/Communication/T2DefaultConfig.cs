/*
 * Groups default values for login, license, server endpoint, buffers, reconnect, proxy, security,
 * certificates and file updates as public constants.
 */
namespace TORREBEX.Communication;

/// <summary>
/// Because these are const members, their values are copied into each calling assembly at build
/// time, so a change reaches a caller only after that caller is rebuilt.
/// </summary>
public static class T2DefaultConfig
{
	public const string LOGINNAME = "";

	public const string LICENSENO = "";

	public const string LICENSEDIR = "";

	public const string LICENSEFILE = "license.dat";

	public const string IP = "127.0.0.1";

	public const int PORT = 8001;

	public const int INITRECVBUFSIZE = 1024;

	public const int INITSENDBUFSIZE = 1024;

	public const int SENDQUEUESIZE = 100;

	public const int Lang = 2052;

	public const int MULTI_SERVERS = 0;

	public const int AUTO_RECONNECT = 1;

	public const int AUTO_RECONNECT_INTERVAL = 5000;

	public const int AUTO_RECONNECT_TIMEOUT = 3000;

	/// <summary>
	/// Matches the 10000 default timeout used throughout IT2DataHandler.
	/// </summary>
	public const int SENDTIMEOUT = 10000;

	public const string PROXYTYPE = "";

	public const string PROXYIP = "";

	public const int PROXYPORT = 0;

	public const string PROXYUSERAME = "";

	public const string PROXYPWD = "";

	public const string SAFELEVEL = "none";

	public const string CLINETID = "";

	public const string COMMPWD = "";

	public const string CERTFILE = "";

	public const string CERTPWD = "";

	public const string UPDATESERVER = "";

	public const string CLIENT_NAME = "";

	/// <summary>
	/// Same topic as the default topicName of IT2DataHandler.InitFileUpdater.
	/// </summary>
	public const string UPDATE_TOPIC = "secu.file_update";

	public const string UPDATE_FILTERDIR = "";

	public const string UPDATE_SCANDIR = "";

	public const string UPDATE_SAVEDIR = "update";

	public const string UPDATE_MATCHVERSION = "0";
}
