// Stand-in for the vendor SDK's connection (CT2Connection, its callback, the route info and the static
// helpers of CClbT2sdk), written from the library's calls. Create reads the server list from
// [servers] addr_list ("host:port;host:port"); Connect tries each address and reaches the stand-in
// server registered there (Transport.cs). Send hands the request buffer to the server under a new
// handle (stamped into the message as its packet id); with flag 1 the answer comes back through the
// callback's OnReceived on the connection's own thread, otherwise Receive waits for it.
// The publish/subscribe and file-update members of the connection are in Mcapi.cs and FileUpdate.cs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace hundsun.t2sdk
{
    public class CT2SubRouteInfo
    {
        public int iSystemNo;
        public int iSubSystemNo;
        public string szBranchNo;
        public string szCompanyNo;
        public string szOspfName;
    }

    public unsafe abstract class CT2CallbackInterface
    {
        public abstract void OnConnect(CT2Connection lpConnection);
        public abstract void OnSafeConnect(CT2Connection lpConnection);
        public abstract void OnRegister(CT2Connection lpConnection);
        public abstract void OnClose(CT2Connection lpConnection);
        public abstract void OnReceived(CT2Connection lpConnection, int hSend, void* lpData, int nLength);
        public abstract void OnSent(CT2Connection lpConnection, int hSend, void* lpData, int nLength, int nQueuingData);
    }

    /// <summary>A server answers the network-speed query by implementing this on its listener.</summary>
    public interface IT2SpeedService
    {
        /// <summary>Fills the begun packer with the result; returns 0 or an error code.</summary>
        int QuerySpeed(CT2Packer result);
    }

    public static class CClbT2sdk
    {
        private static readonly byte[] encodeKey = Encoding.ASCII.GetBytes("stand-in encode key");

        public static int GetNetWorkSpeedCSharp(string address, int port, CT2Packer result)
        {
            IT2SpeedService service = T2Registry.Find(address + ":" + port) as IT2SpeedService;
            if (service == null) return CT2Connection.ERR_CONNECT;
            return service.QuerySpeed(result);
        }

        /// <summary>The stand-in's own reversible encoding: each byte XOR a key byte chosen by position and flag.</summary>
        public static byte[] EncodeCSharp(byte[] buffer, int flag)
        {
            if (buffer == null) return new byte[0];
            byte[] r = new byte[buffer.Length];
            for (int i = 0; i < buffer.Length; i++)
                r[i] = (byte)(buffer[i] ^ encodeKey[(i + flag) % encodeKey.Length] ^ (byte)flag);
            return r;
        }

        /// <summary>EncodeCSharp with flag 1, written as upper-case hex text.</summary>
        public static byte[] EncodeExCSharp(byte[] buffer)
        {
            byte[] e = EncodeCSharp(buffer, 1);
            StringBuilder s = new StringBuilder(e.Length * 2);
            foreach (byte b in e) s.Append(b.ToString("X2"));
            return Encoding.ASCII.GetBytes(s.ToString());
        }

        /// <summary>Version of the stand-in SDK.</summary>
        public static int GetT2sdkVersionInfo()
        {
            return 0x01000000;
        }
    }

    public unsafe partial class CT2Connection : IDisposable
    {
        public const int ERR_PARAM = -1;
        public const int ERR_CONNECT = -2;
        public const int ERR_NOTCONNECTED = -3;
        public const int ERR_NOSERVER = -4;
        public const int ERR_TIMEOUT = -5;
        public const int ERR_HANDLE = -7;
        public const int ERR_BADMSG = -8;
        public const int ERR_NOSERVICE = -9;
        public const int ERR_CERT = -10;
        public const int ERR_CLOSED = -17;

        private const int STATUS_CONNECTING = 0x01;
        private const int STATUS_REGISTERED = 0x22;
        private const uint FLAG_ASYNC = 1;
        private const uint FLAG_RECYCLE = 2048;
        private const int TAG_PACKET_ID = 11;

        private sealed class Pending
        {
            public uint flags;
            public byte[] answer;
            public int error;
        }

        private readonly object sync = new object();
        private readonly CT2Configinterface config;
        private CT2CallbackInterface callback;
        private bool created;
        private string[] addresses = new string[0];
        private int current;
        private T2Link link;
        private int status;
        private int nextHandle;
        private readonly Dictionary<int, Pending> pending = new Dictionary<int, Pending>();
        private readonly HashSet<IntPtr> buffers = new HashSet<IntPtr>();
        private readonly ThreadLocal<IntPtr> lastBuffer = new ThreadLocal<IntPtr>();
        private readonly Queue<Action> events = new Queue<Action>();
        private Thread eventThread;
        private bool disposed;
        private int lastError;
        private string lastErrorText;
        private string generatedKey;
        private byte[] cert;
        private string certPwd;
        internal string userToken;

        public CT2Connection(CT2Configinterface config)
        {
            this.config = config;
        }

        /// <summary>The open link to the server, or null (for the service parts of the stand-in).</summary>
        public T2Link Link { get { lock (sync) return link; } }

        public int Create(CT2CallbackInterface callback)
        {
            string list = config == null ? null : config.GetString("servers", "addr_list", "");
            List<string> a = new List<string>();
            foreach (string s in (list ?? "").Split(';'))
                if (s.Trim().Length > 0) a.Add(s.Trim());
            lock (sync)
            {
                this.callback = callback;
                addresses = a.ToArray();
                current = 0;
                created = true;
            }
            return 0;
        }

        public int CreateByMemCert(CT2CallbackInterface callback, byte[] certBuffer, string pwd)
        {
            if (certBuffer == null || certBuffer.Length == 0 || string.IsNullOrEmpty(pwd))
                return Fail(ERR_CERT, null);
            cert = (byte[])certBuffer.Clone();
            certPwd = pwd;
            return Create(callback);
        }

        /// <summary>A key for this machine and user (SHA-1 of both, as hex), kept for the next CreateByMemCert.</summary>
        public string GeneraterKey()
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                generatedKey = BitConverter.ToString(h).Replace("-", "");
            }
            return generatedKey;
        }

        /// <summary>Tries each configured address once, starting with the current one. 0 when registered.</summary>
        public int Connect(uint timeout)
        {
            CT2CallbackInterface cb;
            string[] list;
            int start;
            lock (sync)
            {
                if (disposed || !created) return Fail(ERR_PARAM, "connection not created");
                if (link != null && link.IsOpen) return 0;
                if (addresses.Length == 0) return Fail(ERR_NOSERVER, null);
                cb = callback;
                list = addresses;
                start = current;
                status = STATUS_CONNECTING;
            }
            T2Link opened = null;
            for (int i = 0; i < list.Length && opened == null; i++)
            {
                int index = (start + i) % list.Length;
                IT2Listener listener = T2Registry.Find(list[index]);
                if (listener == null) continue;
                T2Link l = new T2Link(this, listener, T2Registry.Normalize(list[index]));
                l.Session = listener.Accept(l);
                if (l.Session == null) continue;
                start = index;
                opened = l;
            }
            lock (sync)
            {
                if (opened == null)
                {
                    status = 0;
                    return Fail(ERR_CONNECT, "no server listens at " + string.Join(";", list));
                }
                current = start;
                link = opened;
                status = STATUS_REGISTERED;
            }
            if (cb != null)
            {
                cb.OnConnect(this);
                cb.OnRegister(this);
            }
            return 0;
        }

        public int Close()
        {
            T2Link l;
            CT2CallbackInterface cb;
            lock (sync)
            {
                l = link;
                cb = callback;
                if (l == null) return 0;
                Closed(l);
            }
            if (l.Close() && cb != null) cb.OnClose(this);
            return 0;
        }

        public void Dispose()
        {
            Close();
            lock (events)
            {
                disposed = true;
                Monitor.PulseAll(events);
            }
            lock (sync)
            {
                foreach (IntPtr p in buffers) Marshal.FreeHGlobal(p);
                buffers.Clear();
            }
        }

        public int GetStatus()
        {
            lock (sync) return status;
        }

        /// <summary>Sends an ESB message buffer; returns its handle (above 0) or an error code.</summary>
        public int Send(void* lpData, int nLength, uint flags)
        {
            if (lpData == null || nLength <= 0) return Fail(ERR_PARAM, null);
            byte[] request = new byte[nLength];
            Marshal.Copy(new IntPtr(lpData), request, 0, nLength);
            T2Link l;
            int handle;
            lock (sync)
            {
                l = link;
                if (l == null || !l.IsOpen) return Fail(ERR_NOTCONNECTED, null);
                handle = ++nextHandle;
                request = StampPacketId(request, handle);
                if (request == null) return Fail(ERR_BADMSG, null);
                pending[handle] = new Pending { flags = flags };
            }
            try
            {
                l.Session.OnRequest(handle, request);
            }
            catch (Exception ex)
            {
                lock (sync) pending.Remove(handle);
                return Fail(ERR_CLOSED, ex.Message);
            }
            return handle;
        }

        /// <summary>Waits up to timeout ms for the answer to handle. The buffer stays valid until
        /// RecycleDataBuf (sent with flag 2048) or this thread's next Receive.</summary>
        public int Receive(int hSend, void** lppData, int* lpnLength, uint timeout, uint flag)
        {
            byte[] answer;
            Pending p;
            lock (sync)
            {
                if (!pending.TryGetValue(hSend, out p) || (p.flags & FLAG_ASYNC) != 0) return Fail(ERR_HANDLE, null);
                Stopwatch watch = Stopwatch.StartNew();
                while (p.answer == null && p.error == 0)
                {
                    long left = timeout - watch.ElapsedMilliseconds;
                    if (timeout > int.MaxValue) Monitor.Wait(sync);
                    else if (left > 0) Monitor.Wait(sync, (int)left);
                    else break;
                }
                if (p.answer == null && p.error == 0)
                {
                    if (flag == 1) pending.Remove(hSend);
                    return Fail(ERR_TIMEOUT, null);
                }
                pending.Remove(hSend);
                if (p.error != 0) return Fail(p.error, null);
                answer = p.answer;
            }
            IntPtr buf = Marshal.AllocHGlobal(Math.Max(answer.Length, 1));
            Marshal.Copy(answer, 0, buf, answer.Length);
            lock (sync)
            {
                buffers.Add(buf);
                if ((p.flags & FLAG_RECYCLE) == 0)
                {
                    IntPtr previous = lastBuffer.Value;
                    if (previous != IntPtr.Zero && buffers.Remove(previous)) Marshal.FreeHGlobal(previous);
                    lastBuffer.Value = buf;
                }
            }
            *lppData = (void*)buf;
            *lpnLength = answer.Length;
            return 0;
        }

        public int RecycleDataBuf(void* lpData)
        {
            IntPtr p = new IntPtr(lpData);
            lock (sync)
            {
                if (!buffers.Remove(p)) return ERR_PARAM;
            }
            Marshal.FreeHGlobal(p);
            return 0;
        }

        public string GetErrorMsg(int nErrorCode)
        {
            lock (sync)
            {
                if (nErrorCode == lastError && !string.IsNullOrEmpty(lastErrorText)) return lastErrorText;
            }
            switch (nErrorCode)
            {
                case 0: return "ok";
                case ERR_PARAM: return "invalid parameter";
                case ERR_CONNECT: return "connect failed";
                case ERR_NOTCONNECTED: return "not connected";
                case ERR_NOSERVER: return "no server address configured";
                case ERR_TIMEOUT: return "timed out";
                case ERR_HANDLE: return "no such request handle";
                case ERR_BADMSG: return "not a valid message buffer";
                case ERR_NOSERVICE: return "the server does not offer this service";
                case ERR_CERT: return "invalid certificate or password";
                case ERR_CLOSED: return "connection closed";
                default: return "error " + nErrorCode;
            }
        }

        public void SetUserToken(string token)
        {
            userToken = token;
        }

        public string GetServerAddress(int* lpPort)
        {
            string a;
            lock (sync) a = link != null ? link.ServerAddress : (addresses.Length > 0 ? addresses[current] : "");
            int colon = a.LastIndexOf(':');
            int port = 0;
            if (colon >= 0) int.TryParse(a.Substring(colon + 1), out port);
            if (lpPort != null) *lpPort = port;
            return colon >= 0 ? a.Substring(0, colon) : a;
        }

        public string GetRealAddress()
        {
            lock (sync) return link != null && link.IsOpen ? link.ServerAddress : "";
        }

        public string GetSelfAddress()
        {
            lock (sync) return link != null && link.IsOpen ? link.ClientAddress : "";
        }

        public string GetSelfMac()
        {
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    byte[] mac = n.GetPhysicalAddress().GetAddressBytes();
                    if (n.NetworkInterfaceType != NetworkInterfaceType.Loopback && mac.Length == 6)
                        return BitConverter.ToString(mac);
                }
            }
            catch (Exception) { }
            return "";
        }

        public string GetServerNodeName()
        {
            lock (sync) return link != null && link.IsOpen ? link.Listener.NodeName : "";
        }

        public int GetServerLoad()
        {
            lock (sync) return link != null && link.IsOpen ? link.Listener.Load : 0;
        }

        /// <summary>An answer from the server (T2Link.Reply).</summary>
        internal void Deliver(T2Link from, int handle, byte[] answer)
        {
            CT2CallbackInterface cb;
            lock (sync)
            {
                Pending p;
                if (from != link || !pending.TryGetValue(handle, out p)) return;
                if ((p.flags & FLAG_ASYNC) == 0)
                {
                    p.answer = answer ?? new byte[0];
                    Monitor.PulseAll(sync);
                    return;
                }
                pending.Remove(handle);
                cb = callback;
            }
            if (cb == null) return;
            Post(() =>
            {
                fixed (byte* d = answer) cb.OnReceived(this, handle, d, answer == null ? 0 : answer.Length);
            });
        }

        /// <summary>The server dropped the link (T2Link.Drop): fail the waiting requests, report OnClose.</summary>
        internal void Dropped(T2Link from)
        {
            CT2CallbackInterface cb;
            lock (sync)
            {
                if (from != link) return;
                Closed(from);
                cb = callback;
            }
            if (cb != null) Post(() => cb.OnClose(this));
        }

        /// <summary>Under sync: the link is gone; waiting requests fail with ERR_CLOSED.</summary>
        private void Closed(T2Link l)
        {
            link = null;
            status = 0;
            foreach (Pending p in pending.Values) p.error = ERR_CLOSED;
            pending.Clear();
            Monitor.PulseAll(sync);
        }

        /// <summary>Runs an action on the connection's callback thread, in order.</summary>
        internal void Post(Action action)
        {
            lock (events)
            {
                if (disposed) return;
                events.Enqueue(action);
                if (eventThread == null)
                {
                    eventThread = new Thread(EventLoop) { IsBackground = true, Name = "CT2Connection callbacks" };
                    eventThread.Start();
                }
                Monitor.PulseAll(events);
            }
        }

        private void EventLoop()
        {
            while (true)
            {
                Action a;
                lock (events)
                {
                    while (events.Count == 0 && !disposed) Monitor.Wait(events);
                    if (events.Count == 0) { eventThread = null; return; }
                    a = events.Dequeue();
                }
                try { a(); }
                catch (Exception) { }
            }
        }

        private int Fail(int code, string text)
        {
            lock (sync)
            {
                lastError = code;
                lastErrorText = text;
            }
            return code;
        }

        /// <summary>Writes the handle into the message as its packet id; null when the buffer is not a message.</summary>
        private static byte[] StampPacketId(byte[] request, int handle)
        {
            CT2Esbmsg m = new CT2Esbmsg();
            if (m.SetBuffer(request) != 0) return null;
            m.GetItem(TAG_PACKET_ID).SetInt(handle, 0);
            return m.GetBuffer();
        }
    }
}
