/*
 * Wraps a TcpClient in a poll-style interface. Connect and receive run asynchronously, and their
 * results are reported as EPOLLIN and EPOLLOUT flags with an errno. Connect outcomes are posted
 * through Native.AddEvent. Receive progress is tracked in state, separately from the connection's
 * Status, and is turned into events only when the caller invokes Pump with a PollArgs to fill.
 * Completion callbacks run on other threads: they set state and call Node.Resume so that Pump runs
 * and reports the result.
 */
using System;
using System.Net;
using System.Net.Sockets;
using NodeNet;

namespace NodeNet {
public class WinSocket
{
    public Socket Socket;

    internal long Handle;
    internal TcpClient tcp;
    internal TcpListener tcpListener;
    internal bool canRead;
    internal bool canWrite;
    internal SocketStatus Status;

    /// <summary>
    /// Receive states: no read issued, read pending, data ready, peer closed, or failed.
    /// </summary>
    const int StateNotWaiting = 0;
    const int StateWaiting = 1;
    const int StateHasData = 2;
    const int StateClosed = 3;
    const int StateError = 4;
    int state;
    private int bufferSize;
    internal int pendingWrites;
    /// <summary>
    /// Set from outside this class; Pump reports it as an EPOLLOUT event and clears it.
    /// </summary>
    internal bool isDrained;

    /// <summary>
    /// Guards against issuing a second ReceiveAsync on saea while one is still outstanding.
    /// </summary>
    private bool isReading = false;

    private NodeByteArray buffer;
    private byte[] readBuffer;
    private SocketAsyncEventArgs saea;

    /// <summary>
    /// Deadline in Node ticks. It is the connect timeout while connecting, long.MaxValue once
    /// connected, and a 30-second grace period after Close while reads stay open. 0 disables it.
    /// </summary>
    private long nextPump;

    private long closeTime;

    public WinSocket ()
    {
        nextPump = 0;
        closeTime = 0;

        bufferSize = 80000;
        // The pooled buffer is the receive target for every read and is returned to the pool in
        // dispose.
        buffer = NodeByteArrays.GetBytes(bufferSize);
        readBuffer = buffer.Buffer;
        Status = SocketStatus.Disconnected;

        saea = new SocketAsyncEventArgs();
        saea.SetBuffer(readBuffer, 0, bufferSize);

        state = StateNotWaiting;
        saea.Completed += saeaCompleted;

        Handle = Native.AllocHandle();
    }

    public void Connect (System.Net.IPAddress addr, int port, int timeoutInMilliseconds)
    {
        Status = SocketStatus.Connecting;
        // A zero timeout means 30 seconds.
        if (timeoutInMilliseconds == 0) timeoutInMilliseconds = 30 * 1000;
        closeTime = Node.TickCount + Node.MsToTicks(timeoutInMilliseconds);
        TcpClient otcp = new TcpClient(addr.AddressFamily);
        // otcp is captured so onConnected can tell whether this attempt is still current.
        // AbortConnect sets tcp to null and a later Connect replaces it, so a late callback then
        // sees otcp != tcp.
        tcp = otcp;
        tcp.BeginConnect(addr, port, (IAsyncResult ar) => {
            onConnected(ar, otcp);
        }, null);
    }

    public void AbortConnect ()
    {
        closeTime = 0;
        Status = SocketStatus.Disconnected;
        canRead = false;
        canWrite = false;
        // Reports the aborted connect as a write-ready event carrying EHOSTUNREACH.
        Native.AddEvent(this, Handle,
                                PollArgs.EPOLLOUT, ERRNO.EHOSTUNREACH, null, 0);
        tcp = null;
    }

    private void onConnected(IAsyncResult ar, TcpClient otcp)
    {
        try {
            Node.Log("WinSocket.onConnected: handle=" + Handle);
            Assert.IsNotNull(otcp, "WinSocket.tcp is null");

            try {
                otcp.EndConnect(ar);
            } catch (ObjectDisposedException) {
                Node.Log("WinSocket.onConnected: handle=" + Handle + " got ObjectDisposedException (ignore)");
                // A stale attempt is dropped silently; only the current one is reported as
                // aborted.
                if (otcp != tcp) return;
                Assert.AreEqual(SocketStatus.Connecting, Status);
                AbortConnect();
                return;
            } catch (NullReferenceException) {
                Node.Log("WinSocket.onConnected: handle=" + Handle + " got NullReferenceException (ignore)");
                if (otcp != tcp) return;
                Assert.AreEqual(SocketStatus.Connecting, Status);
                AbortConnect();
                return;
            }

            // The connect succeeded but was superseded, so its socket is closed without any event.
            if (otcp != tcp) {
                otcp.Client.Shutdown(SocketShutdown.Both);
                otcp.Client.Close();
                otcp.Close();
                return;
            }

            tcp.Client.Blocking = false;

            // Pump already reported a timeout for this connect, so the late connection is just
            // closed.
            if (Status == SocketStatus.Disconnected) {
                Node.Log("WinSocket.onConnected: handle=" + Handle + " it timed out");
                // This connection timed out and we closed it
                // so the connection websocket will not act upon it at all.
                // Just be sure to close it here.
                Close();
                return;
            }

            canRead = true;
            canWrite = true;
            // Disables the deadline check while connected.
            closeTime = long.MaxValue;
            Status = SocketStatus.Connected;

            // EPOLLOUT with errno 0 tells the owner the connect succeeded.
            Native.AddEvent(this, Handle, PollArgs.EPOLLOUT, 0, null, 0);
        } catch (SocketException e) {
            Node.Log("WinSocket.onConnected SocketException(Handle=" + Handle + ") Status=" + Status);
            Node.Log(e.ToString());
            // Failures are reported only for the current attempt, and only once: a timed-out
            // attempt was already reported.
            if (otcp != tcp) return;

            if (Status == SocketStatus.Disconnected) {
                return;
            }

            Status = SocketStatus.Disconnected;
            canRead = false;
            canWrite = false;
            Native.AddEvent(this, Handle,
                                  PollArgs.EPOLLOUT, ERRNO.ECONNREFUSED, null, 0);
            return;
        } catch (Exception e) {
            Node.UnhandledException(e);
        }
    }

    private void saeaCompleted (object sender, SocketAsyncEventArgs sae)
    {
        if (sae.SocketError == System.Net.Sockets.SocketError.Success) {
            // Zero bytes with Success means the peer closed its side.
            if (saea.BytesTransferred == 0) {
                state = StateClosed;
            } else {
                state = StateHasData;
            }
        } else if (sae.SocketError == System.Net.Sockets.SocketError.TimedOut) {
            state = StateClosed;
        } else if (sae.SocketError == System.Net.Sockets.SocketError.ConnectionAborted) {
            state = StateClosed;
        } else if (sae.SocketError == System.Net.Sockets.SocketError.ConnectionReset) {
            state = StateClosed;
        } else if (sae.SocketError == System.Net.Sockets.SocketError.OperationAborted) {
            state = StateClosed;
        } else {
            Node.Log("WinSocket::saeaCompleted got SocketError: " + sae.SocketError + " on handle " + Handle);
            state = StateError;
        }
        // Wakes the event loop so Pump picks up the new state.
        Node.Resume();
    }

    private void dispose ()
    {
        if (saea != null) {
            saea.Completed -= saeaCompleted;
            saea.Dispose();
            saea = null;
        }
        if (readBuffer != null) {
            buffer.Release();
            buffer = null;
            readBuffer = null;
        }
    }

    /// <summary>
    /// Logs socket details for any exception from _Pump and rethrows it.
    /// </summary>
    public bool Pump (PollArgs p)
    {
        try {
            return _Pump(p);
        } catch (System.Exception e) {
            Node.Log("Got exception in WinSocket.Pump");
            Node.Log("  state=" + state);
            Node.Log("  Status=" + Status);
            Node.Log("  Handle=" + Handle);
            Node.Log(e.ToString());
            throw e;
        }
    }

    private bool _Pump (PollArgs p)
    {
        if (state == StateNotWaiting) {
            if (Status == SocketStatus.Connecting) {
                // The connect timeout is reported here as ECONNREFUSED. onConnected then sees
                // Disconnected and closes any late connection.
                if (Node.TickCount >= closeTime) {
                    Node.Log("Socket timeout: handle=" + Handle);
                    Status = SocketStatus.Disconnected;
                    canRead = false;
                    canWrite = false;
                    p.Socket = Socket;
                    p.SocketHandle = Handle;
                    p.Flags = PollArgs.EPOLLOUT;
                    p.ErrNo = ERRNO.ECONNREFUSED;
                    return true;
                }
            } else if (Status == SocketStatus.Connected && (canRead || isDrained)) {
                // A pending drain notice is reported before a new read is started.
                if (isDrained) {
                    isDrained = false;
                    p.Socket = Socket;
                    p.SocketHandle = Handle;
                    p.Flags = PollArgs.EPOLLOUT;
                    return true;
                }
                state = StateWaiting;
                Assert.IsNotNull(tcp, "tcp is null");
                Assert.IsNotNull(tcp.Client, "tcp.Client is null");
                if (!isReading) {
                    isReading = true;
                    // True means the receive is pending and saeaCompleted will run later. False
                    // means it completed synchronously and Completed will not fire, so state is
                    // set here and handled by the branches below in this same call.
                    if (tcp.Client.ReceiveAsync(saea)) {
                        return false;
                    }
                    if (saea.BytesTransferred == 0 || saea.SocketError == System.Net.Sockets.SocketError.ConnectionReset)
                    {
                        state = StateClosed;
                        Node.Log("Setting state = StateClosed since ReceiveAsync had BytesTransferred=" + saea.BytesTransferred + " and SocketError=" + saea.SocketError + "  Handle=" + Handle);
                    } else state = StateHasData;
                }
            } else {
                // Status == DISCONNECTED or (Status == CONNECTED and !canRead)
                return false;
            }
        }
        if (state == StateWaiting) {
            if (isDrained) {
                isDrained = false;
                p.Socket = Socket;
                p.SocketHandle = Handle;
                p.Flags = PollArgs.EPOLLOUT;
                return true;

            }
            // closeTime expires either after a Close grace period or because of a stalled read.
            // The socket is then torn down and an EOF is reported as EPOLLIN with length 0.
            if (closeTime != 0) {
                if (Node.TickCount >= closeTime) {
                    // Kill the socket
                    Node.Log("Killing zombie socket handle=" + Handle);
                    p.Flags = PollArgs.EPOLLIN;
                    p.Socket = Socket;
                    p.SocketHandle = Handle;
                    p.BufferLength = 0;
                    tcp.Client.Close();
                    tcp.Close();
                    tcp = null;
                    dispose();
                    closeTime = 0;
                    return true;
                }
            }
            return false;
        } else if (state == StateHasData) {
            p.Flags = 0;
            state = StateNotWaiting;

            bool hasEvent = false;

            // The next Pump in StateNotWaiting starts a new receive into the same readBuffer, so
            // the consumer must use p.Buffer before then.
            isReading = false;

            // EOF and reset completions are set to StateClosed, never StateHasData, so reaching
            // here with them fails the assert.
            if (saea.BytesTransferred == 0 && saea.SocketError == System.Net.Sockets.SocketError.Success ||
                saea.SocketError == System.Net.Sockets.SocketError.ConnectionReset)
            {
                Node.Log("State should be StateClosed but was StateNotWaiting  Handle=" + Handle);
                Node.Log("  saea.BytesTransferred=" + saea.BytesTransferred);
                Node.Log("  saea.SocketError=" + saea.SocketError);
                Assert.Fail("State should be StateClosed");
            } else if (saea.BytesTransferred > 0) {
                p.Flags = PollArgs.EPOLLIN;
                p.Socket = Socket;
                p.SocketHandle = Handle;
                p.Buffer = readBuffer;
                p.BufferLength = saea.BytesTransferred;
                hasEvent = true;
            }
            if (isDrained) {
                isDrained = false;
                p.Socket = Socket;
                p.SocketHandle = Handle;
                // Data and a drain notice are reported together as EPOLLIN plus EPOLLOUT.
                p.Flags += PollArgs.EPOLLOUT;
                hasEvent = true;
            }
            return hasEvent;
        } else if (state == StateClosed) {
            // saea is null once dispose has run, so a closed socket reports its EOF only once.
            if (saea == null) {
                Assert.AreEqual(false, canRead);
                return false;
            }
            Node.Log("WinSocket: The socket " + Handle + " has been closed: SocketError=" + saea.SocketError);

            closeTime = 0;
            isDrained = false;
            p.Flags = PollArgs.EPOLLIN;
            p.Socket = Socket;
            p.SocketHandle = Handle;
            p.BufferLength = 0;
            canRead = false;
            // The TcpClient is closed only when the write side is already shut as well. Otherwise
            // the owner can still write, and Close finishes the teardown.
            if (!canWrite) {
                tcp.Client.Close();
                tcp.Close();
                tcp = null;
            }
            dispose();

            return true;

        } else if (state == StateError) {

            // Reported to the owner exactly like a close: EPOLLIN with zero length.
            Node.Log("WinSocket: The socket " + Handle + " has been closed due to error: SocketError=" + saea.SocketError);

            closeTime = 0;
            isDrained = false;
            p.Flags = PollArgs.EPOLLIN;
            p.Socket = Socket;
            p.SocketHandle = Handle;
            p.BufferLength = 0;
            canRead = false;
            if (!canWrite) {
                tcp.Client.Close();
                tcp.Close();
                tcp = null;
            }
            dispose();

            return true;

        } else return false;
    }

    public void Close ()
    {
        try {
            try {
                // A listening socket only needs stopping.
                if (tcpListener != null) {
                    tcpListener.Stop();
                    return;
                }
                if (tcp != null) {
                    // Shutting down Send sends EOF to the peer while incoming data can still be
                    // read.
                    tcp.Client.Shutdown(SocketShutdown.Send);
                }
            } catch (SocketException) {
            }

            canWrite = false;
            // With reads still open, the socket stays alive until the peer's EOF arrives. If none
            // comes within 30 seconds, Pump's StateWaiting branch closes it.
            if (!canRead) {
                tcp.Client.Close();
                tcp.Close();
                tcp = null;
            } else {
                // Gracefully close the socket when the client
                // sends us an EOF
                closeTime = Node.TickCount + Node.MsToTicks(30 * 1000);
            }
        } catch (Exception e) {
            // Any failure still marks the write side closed so no further writes are attempted.
            canWrite = false;
            Node.Log("Exception in WinSocket.Close for " + Handle + ": " + e);
        }
    }

}

}
