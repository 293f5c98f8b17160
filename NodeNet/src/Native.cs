/*
 * Socket layer with an epoll-style polling interface over .NET sockets, keeping all of its state
 * in static fields. node_init (through Init) must run first to create the socket list, the
 * pending-removal list and the event queue. Sockets are registered on the event thread. Writes are
 * blocking or asynchronous depending on the calling thread. Accepted connections arrive as queued
 * events. node_poll hands out one queued event if there is one; otherwise it pumps sockets
 * round-robin from the index saved in PollArgs.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Net;

namespace NodeNet
{
    public static class Native
    {
        /// <summary>
        /// Registered sockets, scanned by position in node_poll and by handle in
        /// FindSocketByHandle; adds and removals happen under its lock.
        /// </summary>
        private static List<WinSocket> sockets;
        /// <summary>
        /// Sockets passed to socket_destroy; they are taken out of sockets once a node_poll pass
        /// reaches the end of the list.
        /// </summary>
        private static List<WinSocket> closedSockets;
        static long _NextHandle = 1; // 0 is bad because our socket event structure has a 0 initialized event handle for new events
        public static long Session;
        private static AutoResetEvent sleepEvent = new AutoResetEvent(false);
        /// <summary>
        /// Events such as accepted connections, filled by AddEvent. node_poll dequeues one per call
        /// before it pumps any socket.
        /// </summary>
        private static Queue<NativeSocketEvent> Events;
        public static string LastErrorID = null;
        public static string LastErrorMessage = null;
        /// <summary>
        /// Number of FindSocketByHandle loops in progress; adding or removing sockets asserts that
        /// it is zero.
        /// </summary>
        private static int nEnumeratingSockets = 0;

        public static long node_init()
        {
            sockets = new List<WinSocket>();
            closedSockets = new List<WinSocket>();
            Events = new Queue<NativeSocketEvent>();
            return 0;
        }

        public static int node_close()
        {
            return 0;
        }

        /// <summary>
        /// Hands out rising handles from 1, with increments serialised on the Events lock, so
        /// node_init must already have run.
        /// </summary>
        public static long AllocHandle()
        {
            long t;

            lock (Events)
            {
                t = _NextHandle;
                _NextHandle++;
            }

            return t;
        }
        public static int OpenSocketCount
        {
            get
            {
                return sockets.Count;
            }
        }
        public static int PartiallyOpenSocketCount
        {
            get
            {
                int count = 0;

                lock (sockets)
                {
                    foreach (WinSocket s in sockets)
                    {
                        if (!s.canRead || !s.canWrite)
                            count++;
                    }
                }
                return count;
            }
        }
        /// <summary>
        /// Returns 1 when p got an event, 0 when a scan starting at index 0 found nothing, and 2
        /// when a resumed scan reached the end without an event. With three sockets where index 1
        /// yields, SocketIndex becomes 2 and the call returns 1. The next call starts at 2; if that
        /// socket is quiet, the index wraps to 0 and the call returns 2, since sockets 0 and 1 were
        /// not rechecked. A further quiet call returns 0.
        /// </summary>
        public static int node_poll(long session, int timeoutInMilliseconds, PollArgs p)
        {
            Node.AssertIsEventThread();
            bool checkedAll;

            p.Socket = null;
            p.SocketHandle = 0;
            p.Flags = 0;
            p.BufferLength = 0;
            p.NewHandle = 0;
            p.ErrNo = 0;

            // Queued events come before pumping sockets, and only one is dequeued per call.
            if (Events.Count > 0)
            {
                lock (Events)
                {
                    NativeSocketEvent ev = Events.Dequeue();
                    p.Socket = ev.WinSocket.Socket;
                    p.SocketHandle = ev.Handle;
                    p.Flags = ev.Flags;
                    p.NewWinSocket = ev.NewWinSocket;
                    p.NewHandle = ev.NewHandle;
                    p.ErrNo = ev.ErrNo;
                }
                return 1;
            }
            checkedAll = false;
            if (p.SocketIndex == 0)
            {
                checkedAll = true;
            }
            // SocketIndex lives in p, so each call resumes just past the socket that last produced
            // an event instead of always starting with the first sockets.
            while (p.SocketIndex < sockets.Count)
            {
                WinSocket s;
                s = sockets[p.SocketIndex++];

                if (s.Pump(p))
                    return 1;
            }
            // The pass has reached the end, so removing destroyed sockets now cannot shift
            // positions that a scan in progress relies on.
            p.SocketIndex = 0;
            if (closedSockets.Count > 0)
            {
                lock (sockets)
                {                    
                    Assert.AreEqual(0, nEnumeratingSockets);
                    foreach (WinSocket s in closedSockets)
                    {
                        sockets.Remove(s);
                    }
                }
                closedSockets.Clear();
            }

            if (checkedAll)
            {
                return 0;
            }

            return 2;
        }

        /// <summary>
        /// Asserts that it runs on the event thread, so onConnection defers its call through
        /// Node.NextTick.
        /// </summary>
        private static void AddWinSocket(WinSocket s)
        {
            Node.AssertIsEventThread();

            lock (sockets)
            {
                Assert.AreEqual(0, nEnumeratingSockets);
                sockets.Add(s);
            }
        }

        /// <summary>
        /// Linear search under the sockets lock. The counter brackets the loop, including the early
        /// return, so adds and removals can assert that no search is running. Returns null for an
        /// unknown handle.
        /// </summary>
        internal static WinSocket FindSocketByHandle(long handle)
        {
            lock (sockets)
            {
                nEnumeratingSockets++;
                foreach (WinSocket s in sockets)
                {
                    if (s.Handle==handle)
                    {
                        nEnumeratingSockets--;
                        return s;
                    }
                }
                nEnumeratingSockets--;
            }
            return null;
        }

        public static long socket_connect(Socket socket, long session, int port, byte[] ipAddress, int timeoutInMilliseconds)
        {
            WinSocket ws = new WinSocket();
            ws.Socket = socket;

            string log = "socket_connect(Handle=" + ws.Handle.ToString() + ", ipAddress=";
            for (int i = 0; i < ipAddress.Length; i++)
            {
                if (i != 0)
                    log += ".";
                log = log + ipAddress[i].ToString();
            }
            log = log + ":" + port.ToString() + ")";
            Node.Log(log, "socket_connect");


            socket.NativeSocket = ws;
            AddWinSocket(ws);

            IPAddress ip;
            ip = new IPAddress(ipAddress);

            ws.Connect(ip, port, timeoutInMilliseconds);

            return ws.Handle;
        }

        /// <summary>
        /// Queues an event for node_poll and calls Node.Resume while still holding the lock.
        /// newWinSocket and newHandle carry an accepted connection, as in onConnection.
        /// </summary>
        public static void AddEvent(WinSocket socket, long handle, int flags, int errNo=0, WinSocket newWinSocket = null, long newHandle=0)
        {

            lock (Events)
            {
                NativeSocketEvent ev = new NativeSocketEvent();
                ev.WinSocket = socket;
                ev.Handle = handle;
                ev.Flags = flags;
                ev.ErrNo = errNo;
                ev.NewWinSocket = newWinSocket;
                ev.NewHandle = newHandle;
                Events.Enqueue(ev);
                Node.Resume();
            }
        }

        /// <summary>
        /// Blocking send used off the event thread. Returns 1 for an unknown handle. Returns 0
        /// after sending, and also when the socket can no longer write, in which case nothing is
        /// sent. Send errors are logged, not raised.
        /// </summary>
        private static int socket_write_sync(long handle, byte[] buf, int offset, int length)
        {
            Assert.AreNotEqual(0, length);
            WinSocket s = FindSocketByHandle(handle);
            if (s == null)
                return 1;

            if (!s.canWrite)
                return 0;

            Assert.AreEqual(true, s.canWrite);
            s.isDrained = false;
            try
            {
                int c = s.tcp.Client.Send(buf, offset, length, SocketFlags.None);
            }
            catch (SocketException se)
            {
                Node.Log("socket_write got SocketException on handle " + s.Handle.ToString() + ": " + se.ToString(), "socket_write_sync");
            }
            s.isDrained = true;
            return 0;
        }

        /// <summary>
        /// Asynchronous send used on the event thread. pendingWrites counts sends in flight, so
        /// isDrained turns true only when the last one finishes. A given b is released when its
        /// send completes, whether or not it succeeded.
        /// </summary>
        private static int socket_write_async(long handle, byte[] buf, int offset, int length, NodeMemoryStream b)
        {
            WinSocket s = FindSocketByHandle(handle);
            if (s == null)
                return 1;

            if (!s.canWrite)
                return 0;

            Assert.AreEqual(true, s.canWrite);
            Interlocked.Increment(ref s.pendingWrites);
            s.isDrained = false;
            SocketAsyncEventArgs e = new SocketAsyncEventArgs();
            e.SetBuffer(buf, offset, length);
            // Completion runs on an I/O thread rather than the event thread, which is why the
            // counter uses Interlocked.
            e.Completed += (sender, sae) =>
            {
                if (b != null)
                {
                    b.Release();
                }
                Interlocked.Decrement(ref s.pendingWrites);

                if (sae.SocketError == SocketError.Success)
                {
                    // Only the last outstanding send marks the socket drained and calls
                    // Node.Resume.
                    if (s.pendingWrites == 0)
                    {
                        s.isDrained = true;
                        Node.Resume();
                    }
                }
                else
                {
                    Node.Log("socket_write got SocketError: " + sae.SocketError.ToString() + " on handle " + s.Handle.ToString() + ", pendingWrites=" + s.pendingWrites.ToString() , "socket_write_async");
                    // A failed send turns writing off, so later writes on this handle return 0
                    // without sending.
                    s.canWrite = false;
                }
                e.Dispose();
            };
            // SendAsync returns false when it finished synchronously; Completed is then not
            // raised, so the same cleanup runs here, but without Node.Resume.
            if (!s.tcp.Client.SendAsync(e))
            {
                if (b != null)
                    b.Release();
                Interlocked.Decrement(ref s.pendingWrites);
                if (s.pendingWrites == 0)
                {
                    s.isDrained = true;
                }
                e.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Picks a blocking or an asynchronous send by the calling thread, so the event thread
        /// never waits on a send.
        /// </summary>
        public static int socket_write(long handle, byte[] buf, int offset, int length)
        {
            if (!Node.IsEventThread())
            {
                return socket_write_sync(handle, buf, offset, length);
            }

            return socket_write_async(handle, buf, offset, length, null);
        }

        /// <summary>
        /// Sends the stream's unread bytes, starting at ReadPos for Available bytes. The blocking
        /// path releases b after sending; the async path releases it on completion.
        /// </summary>
        public static int socket_write(long handle, NodeMemoryStream b)
        {
            if (!Node.IsEventThread())
            {
                int result;
                result = socket_write_sync(handle, b.GetData(), b.ReadPos, b.Available);
                b.Release();
                return result;
            }

            return socket_write_async(handle, b.GetData(), b.ReadPos, b.Available, b);
        }

        /// <summary>
        /// Shuts the socket but leaves it registered; removal is scheduled only by socket_destroy.
        /// Logs and returns 1 for an unknown handle.
        /// </summary>
        public static int socket_close(long handle)
        {
            Node.AssertIsEventThread();
            WinSocket s = FindSocketByHandle(handle);
            if (s == null)
                Node.Log("WinSocket not found", "socket_close");
            if (s == null)
                return 1;

            s.Close();
            Assert.AreEqual(false, s.canWrite);

            return 0;
        }

        /// <summary>
        /// Schedules removal for the end of the next full node_poll pass; until then the socket
        /// stays in sockets and is still pumped.
        /// </summary>
        public static int socket_destroy(long handle)
        {
            Node.AssertIsEventThread();
            WinSocket s = FindSocketByHandle(handle);
            if (s == null)
                return 1;

            closedSockets.Add(s);

            return 0;
        }

        public static void ClearLastError()
        {
            LastErrorID = null;
            LastErrorMessage = null;
        }
        public static void SetLastError(string id, string text)
        {

            LastErrorID = id;
            LastErrorMessage = text;
        }
        /// <summary>
        /// Returns the new handle on success, 0 when the address is already in use, and -1 for
        /// other socket errors, with LastErrorID and LastErrorMessage set. Accepting starts before
        /// it returns.
        /// </summary>
        public static long socket_listen(Socket socket, long session, System.Net.IPAddress addr, int port)
        {
            try
            {
                ClearLastError();
                WinSocket ws = new WinSocket();
                ws.Socket = socket;

                Node.Log("socket_listen(Handle=" + ws.Handle.ToString() + ")", "socket_listen");

                AddWinSocket(ws);

                Node.Log("2.socket_listen(Handle=" + ws.Handle.ToString() + ")", "socket_listen");

                ws.tcpListener = new System.Net.Sockets.TcpListener(addr, port);
                Node.Log("3.socket_listen(Handle=" + ws.Handle.ToString() + ")", "socket_listen");
                ws.tcpListener.Start();
                Node.Log("4.socket_listen(Handle=" + ws.Handle.ToString() + ")", "socket_listen");
                // Accepts one connection at a time; onConnection starts the next accept.
                ws.tcpListener.BeginAcceptTcpClient(new AsyncCallback(onConnection), ws);
                Node.Log("5.socket_listen(Handle=" + ws.Handle.ToString() + ")", "socket_listen");

                socket.NativeSocket = ws;
                
                return ws.Handle;
            } catch (SocketException se)
            {
                if (se.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    return 0;

                SetLastError("ERROR", se.Message);
                return -1;
            }
        }

        /// <summary>
        /// Accept callback, run outside the event thread. It marks the accepted socket as
        /// connected, readable, writable and non-blocking. Registering it and queuing a flags-0
        /// event on the listening handle go through Node.NextTick, because AddWinSocket asserts the
        /// event thread.
        /// </summary>
        static void onConnection(IAsyncResult ar)
        {
            WinSocket wsListener = (WinSocket)ar.AsyncState;
            try
            {
                WinSocket wsNew = new WinSocket();
                wsNew.tcp = wsListener.tcpListener.EndAcceptTcpClient(ar);
                if (wsNew.tcp == null)
                    Assert.Fail("EndAcceptTcpClient returned null from listening handle " + wsListener.Handle.ToString());
                wsNew.tcp.Client.Blocking = false;
                IPEndPoint remoteEndPoint = (IPEndPoint) wsNew.tcp.Client.RemoteEndPoint;
                Node.Log("Incoming connection from " + IPAddress.Parse(remoteEndPoint.Address.ToString()).ToString() + ":" + remoteEndPoint.Port.ToString() + ", ListeningHandle=" + wsListener.Handle.ToString() + ", NewHandle=" + wsNew.Handle.ToString(), "onConnection");
                wsNew.Status = SocketStatus.Connected;
                wsNew.canRead = true;
                wsNew.canWrite = true;

                Node.NextTick(delegate
                {
                    AddWinSocket(wsNew);
                    AddEvent(wsListener, wsListener.Handle, 0, 0, wsNew, wsNew.Handle);
                });
            }
            catch (ObjectDisposedException )
            {
                // This can happen if we start shutting down while there is an
                // incoming connection
                return;
            }
            catch (Exception e)
            {
                Node.Log("Error in Native.onConnection: " + e.ToString(), "onConnection");
            }
            // Starts the next accept after a success or a logged error. The
            // ObjectDisposedException path returns before this line, which ends the accept chain.
            wsListener.tcpListener.BeginAcceptTcpClient(new AsyncCallback(onConnection), wsListener);
        }

        /// <summary>
        /// Must run before any other member; stores node_init's result in Session.
        /// </summary>
        public static void Init()
        {
            Session = node_init();
        }

        public static int Poll(int timeoutInMilliseconds, PollArgs p)
        {
            return node_poll(Session, timeoutInMilliseconds, p);
        }
    }
}
