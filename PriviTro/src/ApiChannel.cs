using System;
using System.Text;
using System.Collections.Generic;
using NodeNet;

namespace PriviTro
{
    public class ApiChannel : EventEmitter
    {
        public int uniq;
        public ApiChannel()
        {
            uniq = nuniq++;
            Status = ApiChannelStatus.Opening;
            nPaused = 0;
            recvFrameNumber = 0;
            sendFrameNumber = 0;
            Mode = ChannelMode.Buffered;
            AutoPong = true;

            AddSupportedEvents("connect");
            AddSupportedEvents("input");
            AddSupportedEvents("close");
        }

        public static int nuniq = 1;

        private int _NetworkID;
        public ApiChannelStatus Status;
        private ApiConnection _Connection;
        private int Hops;
        private bool _RoutedThroughCloud;
        private Destination _LocalDestination;
        private Destination _RemoteDestination;
        private ChannelMode _Mode;
        private int _ChannelID;

        public bool IsNew;
        private RefByteBuffer _readBuffer;
        private int bufferedPayloadType;
        private RefByteBuffer _writeBuffer;

        public ApiConnection Connection
        {
            get { return _Connection; }
            set { _Connection = value; }
        }
        public int NetworkID
        {
            get { return _NetworkID; }
            set { _NetworkID = value; }
        }
        private object _UserData;
        public object UserData
        {
            get { return _UserData; }
            set { _UserData = value; }
        }
        public int CurrentPayloadSize;
        public int PayloadRemaining;
        public int recvFrameNumber;
        public int sendFrameNumber;

        public ChannelMode Mode
        {
            get { return _Mode; }
            set { _Mode = value; }
        }

        public bool RoutedThroughCloud
        {
            get { return _RoutedThroughCloud; }
            set { _RoutedThroughCloud = value; }
        }


        public int ChannelID
        {
            get { return _ChannelID; }
            set 
            { 
                _ChannelID = value;
                if (value == 0)
                {
                    if (Connection != null)
                    {
                        if (Connection.IsFreeChannel(this))
                            Assert.Fail("Trying to set ChannelID=0 on a channel in the freeChannels list");
                    }
                }
            }
        }

        public int TheirChannelID
        {
            get
            {
                // Before the channel is fully open this reports 0 instead of the stored id.
                if (Status != ApiChannelStatus.Open)
                    return 0;
                return _ChannelID;
            }
        }

        private RefByteBuffer GetReadBuffer()
        {
            if (_readBuffer == null)
            {
                _readBuffer = RefByteBuffer.GetBuffer();
            }

            return _readBuffer;
        }
        private void ReleaseReadBuffer()
        {
            if (_readBuffer != null)
            {
                _readBuffer.Release();
                _readBuffer = null;
            }
        }

        private RefByteBuffer GetWriteBuffer()
        {
            if (_writeBuffer == null)
            {
                _writeBuffer = RefByteBuffer.GetBuffer();
                // Reserves 9 bytes of placeholder header that Flush overwrites with the real frame
                // prefix. Any change to this length must be matched by the 9s in Flush.
                _writeBuffer.AddAscii("XCCCCLLLL");
            }

            return _writeBuffer;
        }
        private void ReleaseWriteBuffer()
        {
            if (_writeBuffer != null)
            {
                _writeBuffer.Release();
                _writeBuffer = null;
            }
        }


        // mode: sets the semantics for 'input' events that are delivered by the channel
        //
        // Buffered: buffers input data until an EOF is encountered, then
        // FireInput is called with an ECHandlerArgs
        // with the complete request, and IsEOF set
        //
        // Line: buffers input data until it encounters an LF, then fires an input event,
        // with the buffered data up until the LF.  It does so every time an LF is encountered
        // - each time with its args.Input containing a buffer from the previous terminator
        // to the current terminator
        //
        // Packet: this is so that we can debug ripping a packet from one VPN network and
        // sending it out on another.  The whole packet is buffered up.  When the end of
        // the packet is reached, the entire data for the packet is sent on via FireInput
        public void SetBufferedMode()
        {
            Mode = ChannelMode.Buffered;
        }
        public void SetLineMode()
        {
            Mode = ChannelMode.Line;
        }
        public void SetPacketMode()
        {
            Mode = ChannelMode.Packet;
        }
        public void SetFullPacketMode()
        {
            Mode = ChannelMode.FullPacket;
        }


        private Channel_OnInput nextInput;
        private Channel_OnInput cbInput;
        private int nPaused;
        private Queue<ForwardBuffer> forwardBuffers;

        public void Pause()
        {
            nPaused++;
        }

        /// <summary>
        /// Pause calls nest; input flows again only when every Pause has been matched. Extra Resume
        /// calls clamp at zero. Returns false while still paused.
        /// </summary>
        public bool Resume()
        {
            nPaused--;
            if (nPaused < 0)
                nPaused = 0;
            if (nPaused > 0)
                return false;

            if (forwardBuffers == null)
                return true;
            if (forwardBuffers.Count == 0)
                return true;

            // need to drain the buffer, but nextTick - otherwise the caller
            // will still be on the stack!
            Node.NextTick(delegate()
                    {
                        drainBuffer();
                    });

            return true;
        }

        public void EOF()
        {
            if (Connection == null)
                return;

            // Autoflush is turned off so the pending payload frame and the EOF frame go out
            // together, with the payload first.
            Connection.SetAutoFlush(false);
            Flush();
            sendFrameNumber++;
            Connection.Log("[sendFrame#]=[" + sendFrameNumber + "] Sending EOF on " + TheirChannelID);
            Connection.WriteTextFrame("E" + Base62.ToString(TheirChannelID, 4));
            Connection.SetAutoFlush(true);
        }

        public void EOC(string payload = null) // End Of Command
        {
            if (payload != null)
                Write(payload);

            // The input handler is cleared and the mode reset before the end-of-command frame is
            // sent, so later input reaches listeners under Buffered mode.
            OnInput(null);
            IsExecutingCommand = false;
            SetBufferedMode();

            if (Connection == null)
                return;

            Connection.SetAutoFlush(false);
            Flush();
            sendFrameNumber++;
            Connection.Log("[sendFrame#]=[" + sendFrameNumber + "] Sending EOC on " + TheirChannelID);
            Connection.WriteTextFrame("e" + Base62.ToString(TheirChannelID, 4));
            Connection.SetAutoFlush(true);
        }

        public void ClosedByOtherSide()
        {
            if (Connection == null)
            {
                Assert.AreEqual(false, HasListeners);
                return;
            }

            Node.Log("Channel " + Connection.ObjectID + " " + IDString + " ClosedByOtherSide: ChannelID=" + ChannelID, "ClosedByOtherSide");

            // A channel closed while still opening emits 'connect' with a null Channel, so a
            // waiting opener sees the failure.
            if (Status == ApiChannelStatus.Opening)
            {
                Status = ApiChannelStatus.Closed;
                ConnectionNewChannelArgs evargs = new ConnectionNewChannelArgs();
                evargs.Connection = Connection;
                evargs.Channel = null;
                Emit("connect", evargs);
            }

            Status = ApiChannelStatus.Closed;

            ConnectionInputArgs oldargs = new ConnectionInputArgs();
            oldargs.IsClosed = true;
            oldargs.Channel = this;
            FireInput(oldargs);


            ChannelClosedArgs cargs = new ChannelClosedArgs();
            cargs.Channel = this;
            Emit("close", cargs);
            RemoveAllListeners(null);
            OnInput(null);

            // it turns out that the writeBuffer should be released here
            // even though a call to Write() might succeed after this point
            // they go squish.  I think we get away with that.
            //
            ReleaseWriteBuffer();

            // don't Connection.ReleaseChannel(this) any more, channel id's base on counters
            // conid 3 will cycle at about 1.8e19 disconnects when conid goes to 0x00100000
            // or about 4.8e12 disconnects when conid only goes to 0xFFFF
            if (ChannelID != 0)
            {
                Node.Log("Channel ClosedByOtherSide: ChannelID=" + ChannelID, "ClosedByOtherSide");
                // Setting ChannelID to 0 before RemoveChannel matters: the ChannelID setter
                // asserts the channel is not in the free list.
                ChannelID = 0;
                Connection.RemoveChannel(this);
                Assert.IsNull(Connection);
            }

        }

        public void Release()
        {
            OnInput(null);
            RemoveAllListeners();
            ReleaseWriteBuffer();
            SetBufferedMode();

            if (Connection != null)
                Connection.ReleaseChannel(this);
        }

        public void Close()
        {
            if (Connection == null)
                return;

            if (Connection.IsFreeChannel(this))
                Assert.Fail("Trying to call Channel.Close on a channel in the freeChannels list");

            // can only do this if the channel was fully opened between us and the remote end
            if (ChannelID != 0)
            {
                Node.Log("Channel Close: conid=" + Connection.ObjectID + ", uniq=" + uniq + ", ChannelID=" + ChannelID, "Close");
                ChannelClosedPacket pkt = new ChannelClosedPacket();
                pkt.ChannelID = ChannelID;
                Connection.WriteTextFrame(pkt.Serialize());
                ChannelID = 0;
                Connection.RemoveChannel(this);
            }

            RemoveAllListeners(null);
            OnInput(null);
            ReleaseWriteBuffer();

            Assert.IsNull(ForwardingChannel, "ForwardingChannel was not null");
        }

        public bool IsOpen
        {
            get
            {
                if (ChannelID == 0)
                    return false;
                return true;
            }
        }

        // public and debug functions
        public bool AutoPong;
        public bool IsWritingBinaryPayload;
        public bool IsExecutingCommand;
        public bool ForceCloudRouting;

        public void Execute(string t)
        {
            if (!IsOpen)
            {
                Node.Log("Called Execute on closed channel");
                Node.Log(t);
                Node.Log(Environment.StackTrace);
            }

            // Off the event thread, the call is re-posted to the event thread, because writes and
            // Flush require it.
            if (!Node.IsEventThread() )
            {
                Node.NextTick(delegate()
                {
                    Execute(t);
                });
                return;
            }
            IsExecutingCommand = true;
            Write(">" + t);
            EOF();
        }

        public void Execute(string cmd, object arg )
        {
            if (arg == null)
            {
                Execute( cmd );
                return;
            }
            else
                Execute(cmd + " " + Json.Stringify(arg));
        }

        Promise exePromise;
        long inputTimerID;

        public Promise ExecuteCommand(string cmd, object arg = null)
        {
            Assert.IsNull(nextInput);
            // Only one command can wait at a time. The assertion above fails if an earlier
            // one-shot handler is still pending.
            exePromise = new Promise();
            nextInput = onExecuteCommandResponse;
            SetBufferedMode();
            Execute(cmd, arg);
            return exePromise;
        }

        private void onExecuteCommandResponse(ConnectionInputArgs e)
        {
            // The payload type is stored on the promise before it resolves, so it can be read
            // during resolution.
            exePromise.SetStringValue("payloadtype", e.PayloadType.ToString() );
            if (e.IsText)
            {
                exePromise.ResolveString(e.Text);
            } else {
                exePromise.Resolve();
            }
        }

        public void Write(ConnectionInputArgs e)
        {
            if (IsOpen)
            {
                if (e.IsBinary)
                {
                    Write(e.Data, e.Offset, e.Length);
                } else if (e.IsText) {
                    Write(e.Text);
                } else {
                    Assert.Fail();
                }
            }
        }

        public void Write(string s)
        {
            if (IsOpen)
                GetWriteBuffer().Add(Encoding.UTF8.GetBytes(s.ToCharArray()));
        }

        public void Write(ByteBuffer b)
        {
            Write(b.Data, b.Offset, b.Length );
        }

        public void Write(ByteBuffer b, int length )
        {
        	Write(b.Data, b.Offset, length );
        }
        
        public void Write(byte[] b )
        {
            Write(b, 0, b.Length);
        }

        public void Write(byte[] b, int length )
        {
            Write(b, 0, length);
        }

        public void Write(byte[] b, int offset, int length)
        {
            if (length <= 0) return;
            // This flag is set even when the channel is closed, and stays set until Flush clears
            // it. Text written later in the same frame is then sent as binary.
            IsWritingBinaryPayload = true;
            if (IsOpen)
                GetWriteBuffer().Add(b, offset, length);
        }

        public bool Flush()
        {
            Node.AssertIsEventThread();

            if (_writeBuffer == null)
                return true;

            // empty write 
            if (_writeBuffer.Length == 9)
                return true;

            sendFrameNumber++;
            if( ! IsOpen )
            {
                Connection.Log("connection has been closed:");
                Connection.Log("        frame " + sendFrameNumber + ":");
                Connection.Log("         Handle=" + Connection.SocketHandle );
                Connection.Log("    [channelID]=[" + ChannelID + "]");
                Connection.Log("nothing sent");
                IsWritingBinaryPayload = false;
                ReleaseWriteBuffer();
                return false;
            }

            Connection.Log("sending [Handle]=[" + Connection.SocketHandle + "], [sendFrame#]=[" + sendFrameNumber + "], [channelID]=[" + ChannelID + "], [payloadSize]=[" + _writeBuffer.Length + "]");

            Assert.AreNotEqual(0, ChannelID, "Channel is not open");

            if (IsWritingBinaryPayload)
            {
                // The 9-byte header reserved by GetWriteBuffer is overwritten in place: kind
                // letter, 4-char Base62 channel id, 4-char Base62 payload length. For a 100-byte
                // payload on channel 7 the length field encodes 100 (Length 109 minus 9).
                string s = "B" + Base62.ToString(ChannelID, 4) + Base62.ToString(_writeBuffer.Length - 9, 4);
                byte[] ar = Encoding.ASCII.GetBytes(s);
                Array.Copy(ar, 0, _writeBuffer.Data, _writeBuffer.Offset, 9);
                Connection.WriteBinaryFrame(_writeBuffer);
            }
            else
            {
                string s = "T" + Base62.ToString(ChannelID, 4) + Base62.ToString(_writeBuffer.Length - 9, 4);
                byte[] ar = Encoding.ASCII.GetBytes(s);
                Array.Copy(ar, 0, _writeBuffer.Data, _writeBuffer.Offset, 9);
                Connection.Log("   [sendpayload]=[" + _writeBuffer.GetUtf8() + "]");
                Connection.WriteTextFrame(_writeBuffer);
            }
            IsWritingBinaryPayload = false;
            ReleaseWriteBuffer();
            return true;
        }

        public void OnInput(Channel_OnInput cb, int inputTimeoutMs = 0 )
        {
            if (cb == null)
            {
            	Node.Log("OnInput(" + ChannelID + ") = null " + Environment.StackTrace);
            } else {
            	Node.Log("OnInput(" + ChannelID + ") != null " + Environment.StackTrace);
            }

            ClearInputTimeout();
            if( inputTimeoutMs != 0 )
                inputTimerID = Node.SetTimeout(inputTimeoutMs, onInputTimeout);
            cbInput = cb;
        }

        private void ClearInputTimeout()
        {
            if (inputTimerID != 0)
                Node.ClearTimeout(inputTimerID);
            inputTimerID = 0;
        }


        /// <summary>
        /// A timer that has already been cleared, or a channel with no input callback, ignores the
        /// timeout.
        /// </summary>
        private void onInputTimeout()
        {
            if (inputTimerID == 0)
                return;
            if (cbInput == null)
                return;
            ConnectionInputArgs e = new ConnectionInputArgs();
            e.IsTimeout = true;
            _FireInput(e);
        }


        public void OnNextInput(Channel_OnInput cb )
        {
            Assert.IsNull(nextInput);
            nextInput = cb;
        }

        public void FireInput(ConnectionInputArgs e)
        {
            if (Connection == null)
            {
                e.ConsumeAll();
                return;
            }

            e.AssertIsValid();

            // they did something, so no point having the timeout any more
            ClearInputTimeout();

            // Timeout, close and pong notices skip both mode buffering and the pause queue and go
            // straight to the handlers.
            if (e.IsTimeout || e.IsClosed || e.IsPong )
            {
                __FireInput(e);
                return;
            }

            ConnectionInputArgs oldargs;

            if (Mode == ChannelMode.Buffered || Mode == ChannelMode.Text)
            {
                if (e.IsEOF)
                {
                    Connection.Log(IDString + " FireInput:Buffered(EOF)");
                    // don't emit if we're executing a command
                    if (!IsExecutingCommand)
                    {
                        // With no buffered data and no 'input' listener, the EOF is dropped. Emit
                        // is not reached in that case.
                        if (_readBuffer == null)
                        {
                            // and we didn't get any data to send
                            if( !HasListenerForEvent("input") )
                                // and Emit() will die in a horrid way
                                return;
                        }
                    }


                    oldargs = new ConnectionInputArgs();
                    oldargs.Buffer = GetReadBuffer();
                    oldargs.PayloadType = bufferedPayloadType;
                    oldargs.PayloadSize = oldargs.Buffer.Length;
                    oldargs.PayloadReceived = oldargs.Buffer.Length;

                    _FireInput(oldargs);

                    ReleaseReadBuffer();
                }
                else
                {
                    Connection.Log(IDString + " FireInput:Buffered");
                    if (e.IsText)
                    {
                        Connection.Log("  [" + e.Text + "]");
                        GetReadBuffer().Add(e.Buffer);
                        bufferedPayloadType = e.PayloadType;
                    }
                    else if (e.IsBinary)
                    {
                        Connection.Log("  " + e.Buffer.Length + " binary bytes");
                        GetReadBuffer().Add(e.Buffer);
                        bufferedPayloadType = e.PayloadType;
                    }
                    e.ConsumeAll();
                }
                return;
            }

            // if we get here, we're not buffered
            if (Mode == ChannelMode.Line)
            {
                Connection.Log(IDString + " FireInput:Line");
                ByteBuffer buf = GetReadBuffer();
                if (e.IsText)
                {
                    Connection.Log("  [" + e.Text + "]");
                    buf.Add(e.Buffer);
                    bufferedPayloadType = e.PayloadType;
                    e.ConsumeAll();
                }
                else if(e.IsBinary)
                { 
                    Connection.Log("  " + e.Buffer.Length + " binary bytes");
                    buf.Add(e.Buffer);
                    bufferedPayloadType = e.PayloadType;
                    e.ConsumeAll();
                }

                while (true)
                {
                    Connection.Log("  readBuffer is " + buf.Length);
                    int lfmarker = buf.FindMarker((byte)'\n', 0);
                    Connection.Log("  marker at " + lfmarker);
                    if (lfmarker != -1)
                    {
                        oldargs = new ConnectionInputArgs();
                        oldargs.Buffer = new ByteBuffer(buf, 0, lfmarker);
                        oldargs.PayloadType = bufferedPayloadType;
                        Connection.Log("    FireInput - buffer size is " + oldargs.Buffer.Length);
                        _FireInput(oldargs);

                        // by removing up to and including the LF, the new READ buffer will
                        // contain just data after 0xA0
                        buf.Move(lfmarker + 1);
                        // The handler may switch mode while handling a line; the rest of the input
                        // is then re-dispatched under the new mode instead of being split into
                        // lines.
                        if (Mode != ChannelMode.Line)
                        {
                            // mode was set to buffered or packet in response
                            FireInput(e);
                            return;
                        }
                    }
                    else
                    {
                        if (e.IsEOF)
                        {
                            if (buf.Length > 0)
                            {
                                oldargs = new ConnectionInputArgs();
                                oldargs.Buffer = buf;
                                oldargs.PayloadType = bufferedPayloadType;
                                Connection.Log("    FireInput EOF - buffer size is " + oldargs.Buffer.Length);
                                _FireInput(oldargs);
                            }
                            if (Connection != null)
                            {
                                oldargs = new ConnectionInputArgs();
                                oldargs.IsEOF = true;
                                Connection.Log("    FireInput EOF");
                                _FireInput(oldargs);
                            }
                            ReleaseReadBuffer();
                        }
                        return;
                    }

                }
            } // line

            if (Mode == ChannelMode.Packet)
            {
                // if we get here, we're in packet mode
                if (_readBuffer != null)
                {
                    if (_readBuffer.Length > 0)
                    {
                        oldargs = new ConnectionInputArgs();
                        oldargs.Buffer = _readBuffer;
                        oldargs.PayloadType = bufferedPayloadType;
                        _FireInput(oldargs);
                        ReleaseReadBuffer();
                    }
                }

                // squirelly state here especially if we're in the middle of a command

                if (e.IsEOF || e.Length > 0)
                {
                	int a = e.Length;
                	string s = "";
                	Delegate d = null;
                	if( nextInput != null)
                	{
                		d = nextInput;
                		s = "nextInput != null";
                	} else if( cbInput != null)
                	{
                		d = cbInput;
                		s = "cbInput != null";
                	}
                	else s = "Emit('input')";
                	if( d != null )
                	{
                		s = s + " " + d.Method.DeclaringType.Name + "::" + d.Method.Name;
                	}
                    _FireInput(e);
                    // In Packet mode a handler must consume something from a non-empty input;
                    // otherwise the recursive FireInput below would repeat forever.
                    if (a != 0 && a == e.Length)
                    {
                    	Assert.Fail("No data was consumed - length is still " + a + ". " + s);
                    }
                }


                // Leftover bytes are re-dispatched through FireInput rather than looped here,
                // because the handler may have changed the mode.
                if (e.Length != 0)
                    // we have to do it this way with the length
                    // consideration because the other guy may have changed our 
                    // mode from Packet to Line in the event handler.
                    FireInput(e);

                // but the input() handler might switch us to line mode
            }
            else if (Mode == ChannelMode.FullPacket || Mode == ChannelMode.TextRW)
            {
                if (e.IsEOF)
                {
                    Connection.Log(IDString + " FireInput:FullPacket(EOF)");
                    if (_readBuffer != null)
                    {
                        if (_readBuffer.Length > 0)
                        {
                            oldargs = new ConnectionInputArgs();
                            oldargs.Buffer = _readBuffer;
                            oldargs.PayloadType = bufferedPayloadType;
                            _FireInput(oldargs);
                            ReleaseReadBuffer();
                        }
                    }
                    _FireInput(e);
                }
                else if (e.IsText || e.IsBinary)
                {
                    Connection.Log(IDString + " FireInput:FullPacket");
                    if (e.IsText)
                        Connection.Log("  [" + e.Text + "]");
                    else
                        Connection.Log("  " + e.Buffer.Length + " binary bytes");

                    GetReadBuffer().Add(e.Buffer);
                    bufferedPayloadType = e.PayloadType;
                    e.ConsumeAll();

                    // A full packet is delivered only when the whole payload has arrived and the
                    // accumulated buffer matches its declared size. Partial pieces stay buffered.
                    if (e.PayloadSize == e.PayloadReceived && _readBuffer.Length == e.PayloadSize )
                    {
                        Connection.Log("FireInput:FullPacket(FullPacket) size=" + e.PayloadSize);
                        oldargs = new ConnectionInputArgs();
                        oldargs.Buffer = _readBuffer;
                        Assert.AreEqual(e.PayloadSize, oldargs.Length );
                        oldargs.PayloadType = bufferedPayloadType;
                        _FireInput(oldargs);
                        ReleaseReadBuffer();
                    }

                }
            }
        }

        private int BufferCount
        {
            get
            {
                if (forwardBuffers == null)
                    return 0;
                return forwardBuffers.Count;
            }
        }

        private void _FireInput(ConnectionInputArgs e)
        {
            e.AssertIsValid();
            // Once anything is queued, later input must queue too even after resume, otherwise new
            // input would overtake the queued items and break ordering.
            if (nPaused > 0 || BufferCount > 0)
            {
                if (forwardBuffers == null)
                    forwardBuffers = new Queue<ForwardBuffer>();
                forwardBuffers.Enqueue(new ForwardBuffer(e));
                Connection.Log("#" + ChannelID + " queued packet " + forwardBuffers.Count + " now in queue, nPaused=" + nPaused);
                // The args are consumed here so the caller's length checks see the data as
                // handled; the queued ForwardBuffer carries it instead.
                e.ConsumeAll();
                return;
            }
            __FireInput(e);
        }

        private void __FireInput(ConnectionInputArgs e)
        {
            if (ChannelID == 0)
                return;
            
            e.Channel = this;

            if (nextInput != null)
            {
                Channel_OnInput temp = nextInput;
                // this is the magic:
                // null it here so that if they call OnNextInput() in the handler
                // it'll work
                nextInput = null;
                try
                {
                    temp(e);
                }
                catch (Exception x)
                {
                    Node.EmitError("UnhandledException", x.ToString() );
                }
            }
            else if (cbInput != null)
            {
                try
                {
                    cbInput(e);
                } 
                catch (Exception x)
                {
                    Node.EmitError("UnhandledException", x.ToString());
                }
            }
            else
            {
                if (e.IsText || e.IsBinary)
                {
                    if( ! HasListenerForEvent("input") )
                    {
                        Node.Error("Channel received PayloadType " + e.PayloadType + " PayloadSize=" + e.PayloadSize + " PayloadReceived=" + e.PayloadReceived + " but had no 'input' listener");
                        if( e.IsText )
                            Node.Error("Payload was [" + e.Text + "]");
                        Assert.AreEqual(true, HasListenerForEvent("input") );
                    }
                }
                try
                {
                    Emit("input", e);
                }
                catch (Exception x)
                {
                    Node.EmitError("UnhandledException", x.ToString() );
                }
            }
        }

        private void drainBuffer()
        {
            while (true)
            {
                if (nPaused > 0)
                    return;
                if (forwardBuffers == null)
                    return;
                if (forwardBuffers.Count == 0)
                    return;

                ForwardBuffer fb = forwardBuffers.Dequeue();
                __FireInput(fb.a);
                fb.Destroy();
            }
        }

        public void SetHopCount(int hopCount)
        {
            RoutedThroughCloud = false;
            // Bit 256 flags cloud routing and is stripped off. The remaining hop count may be at
            // most 5. Example: 258 gives cloud routing with 2 hops.
            if ((hopCount & 256) == 256)
            {
                RoutedThroughCloud = true;
                hopCount -= 256;
            }
            if (hopCount > 5)
            {
                Assert.Fail("HopCount was " + hopCount);
            }
            Hops = hopCount;
        }
        public int GetHopCount()
        {
            if (RoutedThroughCloud)
                return Hops + 256;
            return Hops;
        }
        public int GetActualHopCount()
        {
            return Hops;
        }

        public void Ping()
        {
            if (Connection == null)
                return;
            Connection.Ping(this);
        }

        public void Pong()
        {
            if (Connection == null)
                return;
            Connection.Pong(this);
        }

        public string LocalUserNameUpper
        {
            get
            {
                return X_LocalUserNameUpper();
            }
        }

        protected virtual string X_LocalUserNameUpper()
        {
            if (Connection == null)
                return null;
            return Connection.LocalUserNameUpper;
        }


        public string RemoteUserNameUpper
        {
            get
            {
                if (Connection == null)
                    return null;
                
                string un = null;
                if (RemoteDestination != null)
                    un = RemoteDestination.User;
                else
                    un = _Connection.RemoteUserNameUpper;
                
                if( un == null )
                    return null;
                
                return un.ToUpper();
            }
        }

       public Destination LocalDestination
        {
            get { return _LocalDestination; }
            set { _LocalDestination = value; }
        }
        public Destination RemoteDestination
        {
            get { return _RemoteDestination; }
            set { _RemoteDestination = value; }
        }

        public string IDString
        {
            get
            {
                return uniq + "/" + ChannelID;
            }
        }


        //  A Connection is an end point between our our process
        //  and another processor.  It may be aliveWith.remote device
        //  or with our own cloud device, that may or may not by VTP
        //
        //  Channels are every other protocol that rides on top of VTP,
        //  including SOCKS, DAT, M2M, NET, and STR
        //  and their maximum number of hop counts is 5
        //  What this means is that we can multi-channel the connection
        //  to spy on the connection (all channels get payloads,
        //  except for payloads on the spy channel)
        //  we can also tunnel from a client device to another client device
        //  or from a client device to another cloud device i.e. our CE forwarder
        //  or it may even be tunneled from a cloud device to another client device
        //  these channel types can also be forwarded end to end from one Connection
        //  to another Connection on the same device, allowing us to reflectively forward
        //  them
        //
        //  VTP automatically synchronizes the flow control between connections
        //  regardless of whether a channel is buffered, line, or packet
        //  between two connected ends.
        //
        //  Tunneling a VPN will incorporate the tunneled VPN's packet payload and transport
        //  within an existing connection.  The channel used as the host channel
        //  for the tunneled packet payload is called the VPN Host Channel
        //
        //  When a VPN Host channel (just a VTP channel) references the tunneled
        //  channel with which it is paired, it informs the the other host channel
        //  that packet or datagram frames are being sent through.  When the host sends
        //  it's EOF, the remote tunneled channel is sent an EOF and no longer receives
        //  data through the host.  In other words, The host is setup as if it is a null
        //  switch and converts remote host packets into packets out the tunneled channel,
        //  and vice versa.
        //
        // So....
        // If we have Cloud Bridges working:
        //  Buffered Input:
        //      (1) Reads the entire payload into bufferedInput and delivers it with formReadForwardChannelBufferded
        //      (2) The remote channel echos what is written to it.
        //
        //  Packet Input:
        //      (1) when payload it arrives, compose a read channel packet, build a new write VTP packet
        //      (2) when the other channel gets the read chanel packet it will output the write VTP packet
        // 
        //  Line Input:
        //      (1) Some channels like NET digest the input into lines.
        //      (2) They need the forwarded channel to only output lines
        //
        //
        public ApiChannel ForwardingChannel;

        public void RemoveForwardingChannel()
        {
            if (ForwardingChannel == null)
                return;

            // Each removal is asserted to have matched exactly one registration.
            Assert.AreEqual(1, Connection.RemoveListener(ForwardingChannel));
            Assert.AreEqual(1, RemoveListener(Connection, "close"));
            ForwardingChannel.RemoveAllListeners();
            ForwardingChannel.OnInput(null);
            ForwardingChannel = null;
        }

        public void ForwardChunk(bool isBinary, ByteBuffer b, int chunkSize)
        {
            // Deducts the chunk from the outstanding payload count. The binary flag is set after
            // the write so it replaces the flag Write sets.
            PayloadRemaining -= chunkSize;
            Assert.IsNotNull(b);
            ForwardingChannel.Write(b, chunkSize);
            ForwardingChannel.IsWritingBinaryPayload = isBinary;
        }


        public bool IsBetween(Destination destA, Destination destB)
        {
            if (!Involves(destA))
                return false;

            return Involves(destB);
        }


        public bool Involves(Destination dest)
        {
            // Both destinations must be set, or this dereferences null.
            if (RemoteDestination.IsSameAs(dest))
                return true;

            if (LocalDestination.IsSameAs(dest))
                return true;

            return false;
        }

    }
}
