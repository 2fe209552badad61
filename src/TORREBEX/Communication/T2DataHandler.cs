/*
 * Holds the state of one connection handler for the T2 messaging SDK: its connection,
 * configuration objects, callback and event delegates, message and record queues, and a background
 * reconnect thread. The constructor sets defaults, creates the shared static object pools if they
 * do not exist yet, builds the configs, callback container and queues, and then starts the
 * reconnect loop, which begins paused and waits on reconnectSignal. Clone builds a new handler
 * from a copy of the active configuration and connects it, disposing that handler if any step
 * throws. Dispose tears things down in a fixed order: it first turns reconnection off and wakes
 * the loop, then releases sessions, ack tracking, the connection, the configs, the workers and the
 * queues. Events are stored in delegate fields that are updated by compare-and-swap, and most
 * status properties return a neutral value when there is no connection.
 */
namespace TORREBEX.Communication 
{ 
using System; 
using System.Collections; 
using System.Collections.Generic; 
using System.Runtime.Remoting; 
using System.Runtime.Remoting.Lifetime; 
using System.Security; 
using System.Threading; 
using hundsun.t2sdk;
public partial class T2DataHandler : IT2DataHandler, IDisposable { 
private bool isDisposed;
private long roundRobinCounter;
/// <summary>
/// Serializes connection teardown in Dispose with any other code that takes this lock.
/// </summary>
private readonly object connectLock;
private DelegateContainer callbackContainer;
private readonly object sendLock;
private Hashtable pendingReplies;
private bool reconnectOnClose;
private bool configChangedFlag;
private bool reconnectPaused;
private Thread workerThread;
private AutoResetEvent reconnectSignal;
/// <summary>
/// Incremented by each constructor and decremented by Dispose; when it reaches zero, Dispose drains
/// handlerPool.
/// </summary>
private static int instanceCount;
/// <summary>
/// These pools are static, so all instances share them; the first constructor to find one null
/// creates it.
/// </summary>
private static Pooling.ObjectPool<T2DataHandler> handlerPool;
private static Pooling.ObjectPool<T2ESBMessage> esbMessagePool;
private static Pooling.ObjectPool<T2Packer> packerPoolV1;
private static Pooling.ObjectPool<T2Packer> packerPoolV2;
private static Pooling.ObjectPool<T2UnPacker> unPackerPoolV2;
private static Pooling.ObjectPool<T2UnPacker> unPackerPoolV1;
private static Pooling.ObjectPool<T2Packer> packerPoolV3;
private static Pooling.ObjectPool<T2UnPacker> unPackerPoolV3;
/// <summary>
/// Advanced only through NextSequenceId, so the first id handed out is 1.
/// </summary>
private long sequenceId;
private List<QueuedMessage> receivedMessages;
private List<QueuedMessage> lastRecords;
private List<IT2ESBMessage> esbMessageQueue;
private bool isSyncingRecords;
private BackgroundQueue.ByteQueueWorker recordWorker;
private IDictionary<int, App.Dispatching.MessageDispatcher> receiveWorkers;
private MC2Adapter mc2Adapter;
private Caching.Expiring.ExpiringItemCache ackTracker;
private CT2Configinterface fileConfig;
/// <summary>
/// The configuration the handler actually runs with; Clone copies this one, not fileConfig.
/// </summary>
private CT2Configinterface activeConfig;
private T2Callback callback;
private CT2Connection connection;
private OnRegisterEventHandler registerHandler;
private OnCloseEventHandler closeHandler;
private OnReceivedEventHandler receivedHandler;
private OnAutoReconnectErrorEventHandler autoReconnectErrorHandler;
private OnConnectErrorEventHandler connectErrorHandler;
private static string t2SdkLogDir;
private T2Configuration configuration;
private bool initialized;
private string configFilePath;
/// <summary>
/// An empty value means it has not been fetched yet; ServerID refreshes it lazily.
/// </summary>
private string serverId;
/// <summary>
/// Zero means not yet fetched; ConnectID refreshes it lazily.
/// </summary>
private int connectId;
private bool asyncRecvMultiThread;
private int asyncThreadCount;
private static int mcAsyncProcessorCount;
private static int mcThresholdCount;
private static bool threadPoolEnabled;
private static int minThreads;
private static int maxThreads;
private bool autoReconnectEnabled;
private uint reconnectInterval;
private uint reconnectTimeout;
private uint recvTimeoutMs;
private bool initialed;
private int heartbeatInterval;
private T2FileService fileService;
private T2FileUpdater fileUpdater;
private SessionManager sessionManager;
private int compressType;
private bool recordMessages;
private int queueCapacity;
private bool recordPaused;
private string recordFilePath;
private int recordFileDay;
private bool recordToFile;
private string recordDirectory;
private int maxFileSize;
private bool manualRecycle;
private uint asyncMonitorInterval;
private bool keyGenerated;
private T2PackerSerializer packerSerializer;
private static bool traceEnabled;
private static bool verboseEnabled;
private static bool useUTF8;
private bool suppressErrorLog;
private List<string> recordFunctionFilters;
private List<string> encryptFieldNames;
public T2DataHandler()
{
this.isDisposed = false;
this.roundRobinCounter = 0;
this.connectLock = new object();
this.sendLock = new object();
this.reconnectOnClose = false;
this.configChangedFlag = false;
// The reconnect loop starts paused, so nothing tries to reconnect before a connection has been
// made.
this.reconnectPaused = true;
this.workerThread = null;
this.reconnectSignal = null;
this.receivedMessages = null;
this.lastRecords = null;
this.esbMessageQueue = null;
this.isSyncingRecords = false;
this.recordWorker = null;
this.receiveWorkers = null;
this.callback = null;
this.connection = null;
this.configuration = null;
this.initialized = false;
this.configFilePath = null;
this.serverId = string.Empty;
this.connectId = 0;
this.asyncRecvMultiThread = true;
this.asyncThreadCount = Constants.DEFAULT_ASYTHREADCOUNT;
this.autoReconnectEnabled = true;
this.reconnectInterval = Constants.DEFAULT_AUTO_RECONNECT_INTERVAL;
this.reconnectTimeout = Constants.DEFAULT_AUTO_RECONNECT_TIMEOUT;
this.recvTimeoutMs = Constants.DEFAULT_SYNSEND_TIMEOUT;
this.initialed = true;
this.heartbeatInterval = 30000;
this.compressType = 1;
this.recordMessages = false;
this.queueCapacity = 100;
this.recordFilePath = null;
this.recordFileDay = 0;
this.recordToFile = false;
this.recordDirectory = string.Empty;
// 10485760 is 10 × 1024 × 1024.
this.maxFileSize = 10485760;
this.manualRecycle = false;
this.asyncMonitorInterval = 2;
this.keyGenerated = false;
this.suppressErrorLog = true;
// Checked for null so that handlers built later reuse the pools instead of replacing them.
if (esbMessagePool == null)
{
esbMessagePool = new Pooling.ObjectPool<T2ESBMessage>();
}

if (packerPoolV1 == null)
{
packerPoolV1 = new Pooling.ObjectPool<T2Packer>();
}

if (packerPoolV2 == null)
{
packerPoolV2 = new Pooling.ObjectPool<T2Packer>();
}

if (unPackerPoolV1 == null)
{
unPackerPoolV1 = new Pooling.ObjectPool<T2UnPacker>();
}

if (unPackerPoolV2 == null)
{
unPackerPoolV2 = new Pooling.ObjectPool<T2UnPacker>();
}

if (handlerPool == null)
{
handlerPool = new Pooling.ObjectPool<T2DataHandler>(100);
}

if (packerPoolV3 == null)
{
packerPoolV3 = new Pooling.ObjectPool<T2Packer>();
}

if (unPackerPoolV3 == null)
{
unPackerPoolV3 = new Pooling.ObjectPool<T2UnPacker>();
}

this.RecreateMirrorConfig();
this.fileConfig = new CT2Configinterface();
this.configuration = new T2Configuration();
this.EnsureDefaultValue(t2SdkLogDir, false);
this.callbackContainer = new DelegateContainer();
this.pendingReplies = new Hashtable(100);
this.packerSerializer = new T2PackerSerializer();
this.FileService = new T2FileService(this);
// The queues are presized to queueCapacity, which is 100 at this point.
this.esbMessageQueue = new List<IT2ESBMessage>(this.queueCapacity);
this.receivedMessages = new List<QueuedMessage>(this.queueCapacity);
this.lastRecords = new List<QueuedMessage>(this.queueCapacity);
// Set to paused again right before the thread starts, so the loop's first check sees the paused
// state.
this.reconnectPaused = true;
this.reconnectSignal = new AutoResetEvent(false);
// Started last, once every field the loop may touch exists; as a background thread it does not
// keep the process alive.
this.workerThread = new Thread(this.ReconnectLoop);
this.workerThread.IsBackground = true;
this.workerThread.Start();
Interlocked.Increment(ref instanceCount);
}

/// <summary>
/// The new handler gets its own copy of the config, passed through a file, so the two handlers
/// never share one config object. Settings are copied over before Connect is called, so the
/// connection uses them.
/// </summary>
public IT2DataHandler Clone(uint timeout = 10000)
{
const string category = @"T2HandlerClone";
string message = string.Format(@"{0}正在Clone模式进入通讯服务器。。。", Properties.Resources.LocalizedString45());
LogHelper.LogT2.LogInfo(message, category);
T2DataHandler t2Handler = new T2DataHandler();
try
{
t2Handler.activeConfig = this.CloneConfigViaFile(this.activeConfig);
t2Handler.LoadConfiguration();
this.CopySettings(this, t2Handler);
t2Handler.Connect(timeout);
}

catch (Exception ex)
{
// Releases the half-built handler's thread and instance count before the exception is rethrown.
t2Handler.Dispose();
throw ex;
}

return t2Handler;
}

public void Dispose()
{
// Makes repeated Dispose calls do nothing.
if (this.isDisposed == true)
return;
this.isDisposed = true;
// Reconnection is switched off and paused before the signal is set, so when the loop wakes it
// finds reconnection disabled.
this.reconnectOnClose = false;
this.NeedAutoReconnect = false;
this.PauseReconnect();
this.reconnectSignal.Set();
if (this.sessionManager != null)
{
this.sessionManager.Dispose();
this.sessionManager = null;
}

if (this.ackTracker != null)
{
this.ackTracker.Shutdown();
this.ackTracker = null;
}

lock (this.connectLock)
{
if (this.connection != null)
{
this.connection.Close();
this.connection.Dispose();
this.connection = null;
}
}

if (this.activeConfig != null)
{
this.activeConfig.Dispose();
this.activeConfig = null;
}

if (this.fileConfig != null)
{
this.fileConfig.Dispose();
this.fileConfig = null;
}

if (this.callback != null)
{
this.callback = null;
}

if (this.configuration != null)
this.configuration = null;
if (this.callbackContainer != null)
{
this.callbackContainer.Dispose();
this.callbackContainer = null;
}

// Workers are stopped before pendingReplies is cleared and set to null.
this.StopWorkers();
if (this.pendingReplies != null)
{
this.pendingReplies.Clear();
this.pendingReplies = null;
}

// Recording is paused before ClearRecord so that no new records arrive while the queues are being
// emptied.
this.recordPaused = true;
this.ClearRecord();
if (this.receivedMessages != null)
{
this.receivedMessages.Clear();
this.receivedMessages = null;
}

if (this.lastRecords != null)
{
this.lastRecords.Clear();
this.lastRecords = null;
}

if (this.esbMessageQueue != null)
{
this.esbMessageQueue.Clear();
this.esbMessageQueue = null;
}

if (this.recordWorker != null)
{
this.recordWorker.Stop();
this.recordWorker.Dispose();
this.recordWorker = null;
}

if (this.fileUpdater != null)
{
this.fileUpdater.Dispose();
this.fileUpdater = null;
}

Interlocked.Decrement(ref instanceCount);
// When this was the last live instance, each pooled handler is taken with a zero timeout and
// disposed, until the pool returns null.
if (instanceCount == 0)
{
T2DataHandler t2Handler = handlerPool.AcquireWithTimeout(0);
while (t2Handler != null)
{
t2Handler.Dispose();
t2Handler = null;
t2Handler = handlerPool.AcquireWithTimeout(0);
}
}

}

[Obsolete(@"该属性只用于通信设置界面，请不用另作他用")] public bool ConfigChanged
{
get
{
return this.configChangedFlag;
}

set
{
this.configChangedFlag = value;
}
}

/// <summary>
/// Uses an atomic increment so that concurrent callers always get distinct ids.
/// </summary>
private long NextSequenceId()
{
return Interlocked.Increment(ref this.sequenceId);
}

internal CT2Configinterface GetActiveConfig()
{
return this.activeConfig;
}

public CT2Connection Connection
{
get
{
return this.connection;
}

}

/// <summary>
/// Lock-free subscribe. If another thread replaces the field between the read and CompareExchange,
/// the call returns that newer value, which differs from snapshot, so the loop combines again with
/// it and no subscription is lost.
/// </summary>
private static void AddHandler<T>(ref T field, T value) where T : class
{
T current = field;
T snapshot;
do
{
snapshot = current;
T combined = Delegate.Combine(snapshot as Delegate, value as Delegate) as T;
current = Interlocked.CompareExchange(ref field, combined, snapshot);
}
while (current != snapshot);
}

/// <summary>
/// Works the same way as AddHandler. Removing a delegate that is not subscribed leaves the list
/// unchanged, and removing the last one leaves null.
/// </summary>
private static void RemoveHandler<T>(ref T field, T value) where T : class
{
T current = field;
T snapshot;
do
{
snapshot = current;
T remaining = Delegate.Remove(snapshot as Delegate, value as Delegate) as T;
current = Interlocked.CompareExchange(ref field, remaining, snapshot);
}
while (current != snapshot);
}

/// <summary>
/// Each event routes add and remove through the compare-and-swap helpers, so subscribing from
/// several threads at once stays consistent.
/// </summary>
public event OnRegisterEventHandler OnRegister
{
add
{
AddHandler(ref this.registerHandler, value);
}

remove
{
RemoveHandler(ref this.registerHandler, value);
}
}

public event OnCloseEventHandler OnClose
{
add
{
AddHandler(ref this.closeHandler, value);
}

remove
{
RemoveHandler(ref this.closeHandler, value);
}
}

public event OnReceivedEventHandler OnReceived
{
add
{
AddHandler(ref this.receivedHandler, value);
}

remove
{
RemoveHandler(ref this.receivedHandler, value);
}
}

public event OnAutoReconnectErrorEventHandler OnAutoReconnectError
{
add
{
AddHandler(ref this.autoReconnectErrorHandler, value);
}

remove
{
RemoveHandler(ref this.autoReconnectErrorHandler, value);
}
}

public event OnConnectErrorEventHandler OnConnectError
{
add
{
AddHandler(ref this.connectErrorHandler, value);
}

remove
{
RemoveHandler(ref this.connectErrorHandler, value);
}
}

public static string T2SdkLogDir
{
get
{
return t2SdkLogDir;
}

set
{
t2SdkLogDir = value;
}
}

public T2Configuration Configuration
{
get
{
return this.configuration;
}

set
{
this.configuration = value;
}
}

public bool Initialed
{
get
{
return this.initialized;
}

internal set
{
this.initialized = value;
}
}

/// <summary>
/// True only when a connection exists and the Registered bit is set in its status. Other bits may
/// be set alongside it and it still counts.
/// </summary>
public bool Connected
{
get
{
if (this.connection != null && (this.ConnectStatus & (int)T2ConnectionStatus.Registered) == (int)T2ConnectionStatus.Registered)
return true;
else
return false;
}

}

public string ConfigFile
{
get
{
return this.configFilePath;
}

internal set
{
this.configFilePath = value;
}
}

/// <summary>
/// Reports Disconnected when there is no connection object, without calling into the SDK.
/// </summary>
public int ConnectStatus
{
get
{
try
{
if (this.connection == null)
return (int)T2ConnectionStatus.Disconnected;
return this.connection.GetStatus();
}

catch (Exception ex)
{
throw ex;
}

}

}

public string StatusDescription
{
get
{
return this.GetStatusText();
}

}

/// <summary>
/// Returns 0 when there is no connection.
/// </summary>
public int ServerLoad
{
get
{
if (this.connection == null)
return 0;
else
return this.connection.GetServerLoad();
}

}

/// <summary>
/// Returns an empty string without a connection; otherwise GetServerAddressInfo builds the text.
/// </summary>
public string ServerAddress
{
get
{
if (this.connection == null)
return "";
else
return this.GetServerAddressInfo();
}

}

public string RealAddress
{
get
{
if (this.connection == null)
return "";
else
return this.connection.GetRealAddress();
}

}

public string SelfAddress
{
get
{
if (this.connection == null)
return "";
else
return this.connection.GetSelfAddress();
}

}

public string SelfMac
{
get
{
if (this.connection == null)
return "";
else
return this.connection.GetSelfMac();
}

}

/// <summary>
/// Refreshes only while the cached value is empty. If the refresh leaves it empty, every later read
/// tries again.
/// </summary>
public string ServerID
{
get
{
if (string.IsNullOrEmpty(this.serverId))
RefreshConnectionInfo();
return this.serverId;
}

}

/// <summary>
/// Works the same way as ServerID, with 0 as the not-yet-fetched marker.
/// </summary>
public int ConnectID
{
get
{
if (this.connectId == 0)
RefreshConnectionInfo();
return this.connectId;
}

internal set
{
this.connectId = value;
}
}

public int ServerCount
{
get;
internal set;
}

public bool MultiServers
{
get;
set;
}

public bool AsyncRecvMultiThread
{
get
{
return this.asyncRecvMultiThread;
}

internal set
{
this.asyncRecvMultiThread = value;
}
}

public int AsyncThreadCount
{
get
{
return this.asyncThreadCount;
}

// Clamps the value into the range MIN_ASYTHREADCOUNT to MAX_ASYTHREADCOUNT, so values outside it
// are stored as the nearest bound.
internal set
{
if (value < Constants.MIN_ASYTHREADCOUNT)
this.asyncThreadCount = Constants.MIN_ASYTHREADCOUNT;
else if (value > Constants.MAX_ASYTHREADCOUNT)
this.asyncThreadCount = Constants.MAX_ASYTHREADCOUNT;
else
this.asyncThreadCount = value;
}
}

public static int MCAsyncProcessorCount
{
get
{
return mcAsyncProcessorCount;
}

// Stores the count that SubscribeCallback reports after the set, not the requested value, so any
// adjustment it makes shows here.
set
{
SubscribeCallback.SetWorkerCount(value);
mcAsyncProcessorCount = SubscribeCallback.GetWorkerCount();
}

}

public static int MCThresholdCnt
{
get
{
return mcThresholdCount;
}

// Unlike MCAsyncProcessorCount, this stores the requested value directly.
set
{
SubscribeCallback.SetWorkerThreshold(value);
mcThresholdCount = value;
}
}

/// <summary>
/// The flag is static, so one setting applies to every handler.
/// </summary>
internal static bool GetThreadPoolEnabled()
{
return threadPoolEnabled;
}

internal static void SetThreadPoolEnabled(bool value)
{
threadPoolEnabled = value;
}
}
}
