// Stand-in for the vendor SDK's network transport: an in-process registry in which a stand-in server
// registers itself at an address ("host:port"), and the links that join one CT2Connection to the
// server's end of it. No sockets: requests and answers travel as byte arrays (ESB message buffers).
// A server offers more services (publish/subscribe, file update, speed query) by implementing further
// interfaces on its IT2Listener; the SDK stand-in finds them with a cast (see T2Link.Listener).
using System;
using System.Collections.Generic;
using System.Threading;

namespace hundsun.t2sdk
{
    /// <summary>What a server registers at an address.</summary>
    public interface IT2Listener
    {
        /// <summary>Name the server reports as its node name.</summary>
        string NodeName { get; }
        /// <summary>Load the server reports (its number of open connections).</summary>
        int Load { get; }
        /// <summary>A client connects: return the server's end of the new link, or null to refuse.</summary>
        IT2Session Accept(T2Link link);
    }

    /// <summary>The server's end of one connection.</summary>
    public interface IT2Session
    {
        /// <summary>A request (an ESB message buffer) came in under the given handle. Answer it with
        /// T2Link.Reply, now or later, from any thread.</summary>
        void OnRequest(int handle, byte[] request);
        /// <summary>The link closed (from either side).</summary>
        void OnClosed();
    }

    /// <summary>Servers by address.</summary>
    public static class T2Registry
    {
        private static readonly Dictionary<string, IT2Listener> listeners = new Dictionary<string, IT2Listener>(StringComparer.OrdinalIgnoreCase);
        private static int nextClientPort = 40000;

        /// <summary>Registers a server; returns false when another one already listens there.</summary>
        public static bool Register(string address, IT2Listener listener)
        {
            lock (listeners)
            {
                string key = Normalize(address);
                if (listeners.ContainsKey(key)) return false;
                listeners[key] = listener;
                return true;
            }
        }

        public static void Unregister(string address, IT2Listener listener)
        {
            lock (listeners)
            {
                string key = Normalize(address);
                IT2Listener current;
                if (listeners.TryGetValue(key, out current) && current == listener) listeners.Remove(key);
            }
        }

        public static IT2Listener Find(string address)
        {
            lock (listeners)
            {
                IT2Listener l;
                return listeners.TryGetValue(Normalize(address), out l) ? l : null;
            }
        }

        internal static int NextClientPort()
        {
            return Interlocked.Increment(ref nextClientPort);
        }

        /// <summary>"host:port" with surrounding blanks removed; "localhost" is 127.0.0.1.</summary>
        public static string Normalize(string address)
        {
            string a = (address ?? "").Trim();
            if (a.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase)) a = "127.0.0.1" + a.Substring(9);
            return a;
        }
    }

    /// <summary>One open link between a CT2Connection and a server session.</summary>
    public sealed class T2Link
    {
        private readonly CT2Connection connection;
        private int open = 1;

        internal T2Link(CT2Connection connection, IT2Listener listener, string serverAddress)
        {
            this.connection = connection;
            Listener = listener;
            ServerAddress = serverAddress;
            ClientPort = T2Registry.NextClientPort();
        }

        /// <summary>The server this link reaches (cast it to a service interface to use one).</summary>
        public IT2Listener Listener { get; private set; }
        /// <summary>The server's end, set once the server accepted.</summary>
        public IT2Session Session { get; internal set; }
        public string ServerAddress { get; private set; }
        public string ClientAddress { get { return "127.0.0.1:" + ClientPort; } }
        public int ClientPort { get; private set; }
        /// <summary>Token the client set with SetUserToken.</summary>
        public string UserToken { get { return connection.userToken; } }
        public bool IsOpen { get { return open == 1; } }

        /// <summary>The server answers the request sent under handle. Ignored once the link is closed.</summary>
        public void Reply(int handle, byte[] answer)
        {
            if (IsOpen) connection.Deliver(this, handle, answer);
        }

        /// <summary>Runs an action on the client's callback thread, in order with answers and events
        /// (services use it to call a client's callback off the server's own call).</summary>
        public void Post(Action action)
        {
            if (IsOpen) connection.Post(action);
        }

        /// <summary>The server drops the link: the client sees OnClose.</summary>
        public void Drop()
        {
            if (Close()) connection.Dropped(this);
        }

        /// <summary>Marks the link closed and tells the session once; true for the call that closed it.</summary>
        internal bool Close()
        {
            if (Interlocked.Exchange(ref open, 0) != 1) return false;
            IT2Session s = Session;
            if (s != null) s.OnClosed();
            return true;
        }
    }
}
