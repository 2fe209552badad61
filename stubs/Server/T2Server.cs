// Stand-in server, in-process: the core. A T2Server registers itself at an address ("host:port") in
// the SDK stand-in's registry; the SDK's connections configured with that address reach it. Every
// request is handled on the server's own thread: the first handler that takes it answers it, and a
// request no handler takes is echoed (same packet id and function, return code 0, the request's body
// as the answer's body).
// Extension points, for the services built on this core:
//  - a method `bool Name(T2Request request)` marked [RequestHandler] in a part of this partial class
//    (or a delegate passed to AddHandler) answers the requests it takes and returns true;
//  - a method `void Name(T2Session session)` marked [SessionClosedHandler] hears every closed link;
//  - the SDK stand-in finds further services (message centre, file update, speed query) as interfaces
//    this class implements in its other parts (T2Link.Listener is this server).
// HoldReplies keeps every answer back until it is turned off; DropConnections drops every link.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using hundsun.t2sdk;
using TORREBEX.Communication;

namespace StandInServer
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RequestHandlerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SessionClosedHandlerAttribute : Attribute { }

    public sealed partial class T2Server : IT2Listener, IDisposable
    {
        private readonly object sync = new object();
        private readonly List<T2Session> sessions = new List<T2Session>();
        private readonly List<Func<T2Request, bool>> handlers = new List<Func<T2Request, bool>>();
        private readonly List<Action<T2Session>> closedHandlers = new List<Action<T2Session>>();
        private readonly Queue<Action> work = new Queue<Action>();
        private readonly List<KeyValuePair<T2Session, KeyValuePair<int, byte[]>>> held = new List<KeyValuePair<T2Session, KeyValuePair<int, byte[]>>>();
        private readonly Thread worker;
        private bool holdReplies;
        private bool stopped;

        /// <summary>Starts a server listening at address ("host:port"); throws when one already listens there.</summary>
        public T2Server(string address, string nodeName = null)
        {
            Address = T2Registry.Normalize(address);
            NodeName = nodeName ?? "stand-in@" + Address;
            foreach (MethodInfo m in typeof(T2Server).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.IsDefined(typeof(RequestHandlerAttribute), false))
                    handlers.Add((Func<T2Request, bool>)Delegate.CreateDelegate(typeof(Func<T2Request, bool>), this, m));
                if (m.IsDefined(typeof(SessionClosedHandlerAttribute), false))
                    closedHandlers.Add((Action<T2Session>)Delegate.CreateDelegate(typeof(Action<T2Session>), this, m));
            }
            worker = new Thread(Work) { IsBackground = true, Name = "T2Server " + Address };
            worker.Start();
            if (!T2Registry.Register(Address, this))
            {
                Stop();
                throw new InvalidOperationException("a server already listens at " + Address);
            }
        }

        public string Address { get; private set; }
        public string Host { get { return Address.Substring(0, Address.LastIndexOf(':')); } }
        public int Port { get { return int.Parse(Address.Substring(Address.LastIndexOf(':') + 1)); } }
        public string NodeName { get; private set; }
        public int Load { get { lock (sync) return sessions.Count; } }

        /// <summary>The open sessions, a copy.</summary>
        public List<T2Session> Sessions { get { lock (sync) return new List<T2Session>(sessions); } }

        /// <summary>Adds a handler tried before all earlier ones; it returns true when it took the request.</summary>
        public void AddHandler(Func<T2Request, bool> handler)
        {
            lock (sync) handlers.Insert(0, handler);
        }

        /// <summary>While true, answers are kept back; turning it off sends the kept ones in order.</summary>
        public bool HoldReplies
        {
            get { lock (sync) return holdReplies; }
            set
            {
                List<KeyValuePair<T2Session, KeyValuePair<int, byte[]>>> release;
                lock (sync)
                {
                    holdReplies = value;
                    if (value) return;
                    release = new List<KeyValuePair<T2Session, KeyValuePair<int, byte[]>>>(held);
                    held.Clear();
                }
                foreach (var r in release) r.Key.Link.Reply(r.Value.Key, r.Value.Value);
            }
        }

        /// <summary>Drops every open link; each client sees its connection close.</summary>
        public void DropConnections()
        {
            foreach (T2Session s in Sessions) s.Drop();
        }

        /// <summary>Stops listening and drops every link.</summary>
        public void Dispose()
        {
            T2Registry.Unregister(Address, this);
            DropConnections();
            Stop();
        }

        IT2Session IT2Listener.Accept(T2Link link)
        {
            T2Session s = new T2Session(this, link);
            lock (sync)
            {
                if (stopped) return null;
                sessions.Add(s);
            }
            return s;
        }

        internal void Received(T2Session session, int handle, byte[] request)
        {
            Post(() => Handle(new T2Request(session, handle, request)));
        }

        internal void Closed(T2Session session)
        {
            lock (sync)
            {
                sessions.Remove(session);
                held.RemoveAll(h => h.Key == session);
            }
            Post(() => { foreach (Action<T2Session> h in closedHandlers) h(session); });
        }

        internal void Send(T2Session session, int handle, byte[] answer)
        {
            lock (sync)
            {
                if (holdReplies)
                {
                    held.Add(new KeyValuePair<T2Session, KeyValuePair<int, byte[]>>(session, new KeyValuePair<int, byte[]>(handle, answer)));
                    return;
                }
            }
            session.Link.Reply(handle, answer);
        }

        /// <summary>Runs an action on the server's thread, in order with the requests.</summary>
        public void Post(Action action)
        {
            lock (work)
            {
                if (stopped) return;
                work.Enqueue(action);
                Monitor.Pulse(work);
            }
        }

        private void Handle(T2Request request)
        {
            Func<T2Request, bool>[] list;
            lock (sync) list = handlers.ToArray();
            foreach (Func<T2Request, bool> h in list)
                if (h(request)) return;
            request.Answer(request.Body);
        }

        private void Work()
        {
            while (true)
            {
                Action a;
                lock (work)
                {
                    while (work.Count == 0 && !stopped) Monitor.Wait(work);
                    if (work.Count == 0) return;
                    a = work.Dequeue();
                }
                try { a(); }
                catch (Exception ex) { Console.Error.WriteLine("T2Server: " + ex); }
            }
        }

        private void Stop()
        {
            lock (sync) stopped = true;
            lock (work)
            {
                stopped = true;
                Monitor.Pulse(work);
            }
        }
    }

    /// <summary>The server's end of one client connection.</summary>
    public sealed class T2Session : IT2Session
    {
        internal T2Session(T2Server server, T2Link link)
        {
            Server = server;
            Link = link;
            Items = new Dictionary<string, object>();
        }

        public T2Server Server { get; private set; }
        public T2Link Link { get; private set; }
        /// <summary>Per-connection state kept by the services (for instance a login token).</summary>
        public Dictionary<string, object> Items { get; private set; }
        public bool IsOpen { get { return Link.IsOpen; } }

        /// <summary>Drops this link from the server's side.</summary>
        public void Drop()
        {
            Link.Drop();
        }

        void IT2Session.OnRequest(int handle, byte[] request)
        {
            Server.Received(this, handle, request);
        }

        void IT2Session.OnClosed()
        {
            Server.Closed(this);
        }
    }

    /// <summary>One request, with what is needed to answer it.</summary>
    public sealed class T2Request
    {
        internal T2Request(T2Session session, int handle, byte[] buffer)
        {
            Session = session;
            Handle = handle;
            Buffer = buffer;
            Message = new CT2Esbmsg();
            Message.SetBuffer(buffer);
        }

        public T2Session Session { get; private set; }
        /// <summary>The SDK's handle of the request (also its packet id).</summary>
        public int Handle { get; private set; }
        /// <summary>The request as sent.</summary>
        public byte[] Buffer { get; private set; }
        /// <summary>The request, parsed (changes here do not alter Buffer).</summary>
        public CT2Esbmsg Message { get; private set; }
        public int FunctionID { get { return Message.GetItem(T2TagDef.TAG_FUNCTION_ID).GetInt(0); } }
        /// <summary>The request's body (its packer buffer), null when it has none.</summary>
        public byte[] Body { get { return Message.IsExist(T2TagDef.TAG_MESSAGE_BODY) == 0 ? null : Message.GetItem(T2TagDef.TAG_MESSAGE_BODY).GetRawDataEx(0); } }
        public bool Answered { get; private set; }

        /// <summary>Answers with the request turned into its answer, the given return code, error and
        /// body (null: no body). A request is answered once; later calls are ignored.</summary>
        public void Answer(byte[] body, int returnCode = 0, int errorNo = 0, string errorInfo = null)
        {
            CT2Esbmsg m = new CT2Esbmsg();
            m.SetBuffer(Buffer);
            m.ChangeReq2AnsMessage();
            m.GetItem(T2TagDef.TAG_RETURN_CODE).SetInt(returnCode, 0);
            if (errorNo != 0 || errorInfo != null)
            {
                m.GetItem(T2TagDef.TAG_ERROR_NO).SetInt(errorNo, 0);
                m.GetItem(T2TagDef.TAG_ERROR_INFO).SetString(errorInfo ?? "", 0);
            }
            if (body != null) m.GetItem(T2TagDef.TAG_MESSAGE_BODY).SetRawDataEx(body);
            else m.RemoveTag(T2TagDef.TAG_MESSAGE_BODY);
            AnswerRaw(m.GetBuffer());
        }

        /// <summary>Answers with a whole message buffer as given.</summary>
        public void AnswerRaw(byte[] message)
        {
            lock (this)
            {
                if (Answered) return;
                Answered = true;
            }
            Session.Server.Send(Session, Handle, message);
        }
    }
}
