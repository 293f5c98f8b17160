/*
 * Caches one file region of sixteen consecutive read-cache chunks, fetching it as a single block
 * and splitting the reply into per-chunk buffers. Callers ask Get for a chunk index and receive a
 * Promise. The first request triggers StartGet, which fetches on a background thread in one of
 * three ways, chosen by the file context's state: a blocking open, the context's locked channel,
 * or a newly obtained channel. Each path ends in GetComplete, which records success or resets to
 * idle on failure, may start preloading the following block, and resolves every queued promise.
 * The status and nextLoaded fields carry this state between the caller, the background thread and
 * the reply handler, and defining EnableLogging here keeps the conditional Log calls compiled in.
 */
#define EnableLogging

using DokanNet;
using PriviTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodeNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DokanNetMirror
{
    public class MegaChunk
    {
        string id;
        ReadCacheFile File;
        ReadCacheChunkList Chunks;
        public int FirstChunk;
        public int LastChunk;
        public long Offset;
        public long Length;
        /// <summary>
        /// Promises waiting for the fetch to finish, each tagged with its chunk index; null when
        /// none are waiting.
        /// </summary>
        List<Promise> promises;
        /// <summary>
        /// Fetch state: 0 idle, 1 fetch in progress, 2 loaded, -1 failed and about to be reset to 0
        /// by GetComplete, so that a later Get retries.
        /// </summary>
        int status;
        public long Used;
        /// <summary>
        /// Preload state: 0 not yet requested, 2 requested while the fetch was still running so
        /// GetComplete starts it, 1 already started or disabled; failures put it back to 0.
        /// </summary>
        int nextLoaded;

        public void Init(ReadCacheFile file, int index, bool enablePreloading)
        {
            this.id = "MC" + Node.GetObjectID();

            // A false flag, or a file name containing NOPRELOAD in any letter case, marks
            // preloading as already done, so FindChunk and GetComplete never start it.
            if (!enablePreloading)
                nextLoaded = 1;
            else if (file.FileName.ToUpper().Contains("NOPRELOAD"))
                nextLoaded = 1;

            Used = 0;
            File = file;
            Chunks = new ReadCacheChunkList();
            Offset = ReadCache.GetChunkOffset(index);
            // The block always spans sixteen chunks, so for index 32 it holds chunks 32 to 47 and
            // the next block begins at LastChunk + 1 = 48.
            Length = 16 * ReadCache.ChunkSize;
            FirstChunk = index;
            LastChunk = index + 15;
            Log("Init megachunk");
        }

        public void Dump()
        {
            for (int i = 0; i < Chunks.Count; i++)
            {
                Log("    " + Chunks[i].Index + " at " + Chunks[i].Offset + ", len=" + Chunks[i].Length);
            }
            if (Chunks.Count == 0)
                Log("    MegaChunk has no chunks");
        }

        /// <summary>
        /// Unloading is refused while a fetch is running or while any chunk is locked; the chunk
        /// list is locked so the check does not interleave with AddChunk.
        /// </summary>
        public bool CanUnload()
        {
            if (status == 1)
                return false;

            lock (Chunks)
            {
                if (Chunks.AreAnyChunksLocked())
                    return false;
            }

            return true;
        }

        public void DebugLocked()
        {
            Log("FirstChunk=" + FirstChunk + ", LastChunk=" + LastChunk + ", Offset=" + Offset + ", Length=" + Length);
            foreach (var chunk in Chunks)
            {
                Log("  " + chunk.Index + " locked=" + chunk.IsLocked());
            }
        }

        /// <summary>
        /// Returns each chunk's buffer through Release and drops the reference, while the chunks
        /// themselves stay in the list.
        /// </summary>
        public void Destroy()
        {
            lock (Chunks)
            {
                for (int i = 0; i < Chunks.Count; i++)
                {
                    var chunk = Chunks[i];
                    chunk.Data.Release();
                    chunk.Data = null;
                }
            }
        }

        /// <summary>
        /// Besides the lookup, the first call on a block requests preloading of the next block:
        /// immediately if this block is already loaded, otherwise by leaving nextLoaded at 2 for
        /// GetComplete.
        /// </summary>
        internal ReadCacheChunk FindChunk(FileContext fc, int index)
        {
            Log("FindChunk index=" + index+", Status="+status+", nextLoaded="+nextLoaded);
            lock (Chunks)
            {
                if (nextLoaded == 0) // not done and not started
                {
                    nextLoaded = 2; // we tried this

                    if (status == 2) // complete
                    {
                        nextLoaded = 1; // done
                        Log(fc, "Preloading next chunk "+(LastChunk+1));
                        var mc=File.GetMegaChunk(LastChunk + 1);
                        mc.StartGet(fc);
                    }
                }
                return Chunks.FindChunk(index);
            }
        }

        /// <summary>
        /// Inclusive range check on the index only; it does not tell whether the chunk data has
        /// been fetched.
        /// </summary>
        public bool HasChunk(int index)
        {
            if (index < FirstChunk || index > LastChunk)
                return false;
            return true;
        }

        private void SetStatus(int v, string t)
        {
            Log("Status changed from " + status + " to " + v + " " + t);
            status = v;
        }

        /// <summary>
        /// The status check under lock(this) returns early unless the block is idle, so only one
        /// fetch runs at a time and a loaded block is not fetched again; the work itself runs on a
        /// background thread.
        /// </summary>
        internal void StartGet(FileContext fc)
        {
            Assert.IsNotNull(fc);

            try
            {
                Log("StartGet " + File.FileName+" "+fc.State);

                lock (this)
                {
                    if (status != 0)
                        return; //busy
                    SetStatus(1, "StartGet1");
                }

                Node.OnBackgroundThread(delegate ()
                {
                    try
                    {
                        // A delayed open reads the block while opening the file, and any data it
                        // returns is split into chunks from the block's start.
                        if (fc.State == FileContextState.DelayOpen)
                        {
                            App.AddStat("DelayOpen");
                            var res = fc.BlockingOpen(Offset,(int)Length);
                            if (res != DokanResult.Success)
                            {
                                nextLoaded = 0;
                                SetStatus(-1, "StartGet0");
                                this.GetComplete(fc);
                                return;
                            }
                            if (fc.openData != null)
                                AddChunk(Offset, fc.openData, fc.openData.Length);
                            fc.openData = null;

                            this.GetComplete(fc);
                        }
                        else if (fc.State == FileContextState.Opened)
                        {
                            // The context's own channel is locked here and unlocked by the reply
                            // handler in ExecuteGet.
                            var ch = fc.LockChannel();
                            if (ch == null)
                            {
                                nextLoaded = 0;
                                SetStatus(-1, "StartGet2");
                                this.GetComplete(fc);
                                return;
                            }
                            ExecuteGet(fc, ch, false);
                        }
                        else if (fc.State == FileContextState.MemoryMapped)
                        {
                            // Memory-mapped contexts get a separate channel for the fixed-up file
                            // name, which ExecuteGet releases after the reply.
                            var f1 = App.FixFileName(File.FileName);
                            Log("MegaChunk:Get channel to " + f1);
                            App.GetChannel(f1, delegate (ConnectionNewChannelArgs e)
                            {
                                Log("Got channel");
                                if (e.Channel == null)
                                {
                                    Log("Got channel but it was null");
                                    nextLoaded = 0;
                                    SetStatus(-1, "StartGet3");

                                    this.GetComplete(fc);
                                    return;
                                }
                                ExecuteGet(fc, e.Channel, true);
                            });
                        }
                        else
                        {
                            // Any other context state fails the fetch.
                            nextLoaded = 0;
                            SetStatus(-1, "StartGet4");

                            this.GetComplete(fc);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("UnhandledException:"+ex.ToString());
                        nextLoaded = 0;
                        SetStatus(-1, "StartGet5");
                        this.GetComplete(fc);
                    }
                });
            }
            catch (Exception ex)
            {
                Log("UnhandledException:" + ex.ToString());
            }
        }
        /// <summary>
        /// Compiled only when EnableLogging is defined; prefixes the block's id so messages from
        /// different blocks can be told apart.
        /// </summary>
        [Conditional("EnableLogging")]
        void Log(string t)
        {
            t = id + " " + t;
            App.Log(t);
        }
        /// <summary>
        /// Writes to the file context's log when one is given, otherwise to the application log.
        /// </summary>
        [Conditional("EnableLogging")]
        void Log(FileContext fc, string t)
        {
            t = id + " " + t;
            if (fc != null)
                fc.Log(t);
            else
                App.Log(t);
        }
        /// <summary>
        /// Counts the read on the context, attaches a reply handler and sends a dokan.readfile
        /// request for the whole block; the file is named only for memory-mapped reads.
        /// </summary>
        void ExecuteGet(FileContext fc, ApiChannel ch, bool isMemoryMapped)
        {
            fc.nReads++;

            string NameMD = null;
            if (isMemoryMapped)
            {
                string fileName = App.FixFileName(File.FileName);
                NameMD = App.FixFileNameMD(fileName);
            }
            var w = App.GetWaiter("dokan.readfile");
            // The handler is attached before the request is sent, so the reply cannot arrive
            // before there is something to receive it.
            ch.OnInput(delegate (ConnectionInputArgs ia)
            {
                var sd = (StreamDataArgs)ia;
                Mirror.Log("ExecuteGet PayloadType=" + ia.PayloadType + ", PayloadSize=" + ia.PayloadSize + ", PayloadReceived=" + ia.PayloadReceived);
                Mirror.Log("  ia.Offset=" + sd.Offset);
                Mirror.Log("  ia.Length=" + sd.Length);
                Mirror.Log("  File.FileName=" + File.FileName);

                // Binary replies are split into chunks starting at the block's Offset; empty or
                // text replies add nothing, yet the fetch still ends as complete.
                if (ia.IsBinary)
                {
                    if (sd.Length != 0)
                    {
                        AddChunk(Offset, sd.Data, sd.Length);
                    }
                }
                else if (ia.IsText)
                {
                    if (sd.Length == 0)
                    {
                    }
                    else
                    {
                        Mirror.Log("ReadFile:[" + ia.Text + "]");
                    }
                }
                else
                {
                    Assert.Fail("ReadFile got an unexpected payloadType of " + ia.PayloadType);
                }

                // Gives back whichever channel StartGet obtained: the separately opened one, or
                // the context's locked channel.
                if (isMemoryMapped)
                {
                    ch.Release();
                }
                else
                {
                    fc.UnlockChannel();
                }

                w.Release();
                GetComplete(fc);
            }, 0);

            Mirror.Log("ReadFile send dokan.readfile");
            var req = new CmdDokanReadFileRequest();
            req.Length = (int)Length;
            req.Offset = Offset;
            req.Name = NameMD;
            req.Chunk = FirstChunk;
            Mirror.Execute(ch, "dokan.readfile", req);

            Mirror.Log("ReadFile sent dokan.readfile");
        }
        /// <summary>
        /// Runs at the end of every fetch path; a failed fetch returns to 0 so a later Get retries,
        /// and anything else becomes 2. Queued promises are resolved by looking their index up
        /// again, using -1 if the stored index cannot be parsed.
        /// </summary>
        void GetComplete(FileContext fc)
        {
            lock (this)
            {
                if (status == -1)
                {
                    SetStatus(0, "GetComplete");
                }
                else
                {
                    SetStatus(2, "GetComplete"); // done + success
                }

                // FindChunk asked for a preload during the fetch; failure paths set nextLoaded to
                // 0 first, so a failed block never preloads.
                if (nextLoaded == 2) // wanted to preload
                {
                    nextLoaded = 1; // this will result in preload
                    Log(fc, "GetComplete - preloading next chunk " + (LastChunk + 1));
                    var mc = File.GetMegaChunk(LastChunk + 1);
                    mc.StartGet(fc);
                }

                if (promises != null)
                {
                    foreach (var v in promises)
                    {
                        var index = Node.StringToInt32(v.GetStringValue("index", ""), -1);
                        v.ResolveObject(FindChunk(null, index));
                    }
                    promises = null;
                }
            }
        }

        /// <summary>
        /// Resolves at once when the block is loaded; otherwise queues a promise carrying the index
        /// as a string and starts the fetch, or joins the running one because StartGet then returns
        /// early.
        /// </summary>
        internal Promise Get(FileContext fc, int index)
        {
            lock (this)
            {
                if (this.status == 2)
                {
                    var p2 = new Promise();
                    p2.ResolveObject(FindChunk(fc, index));
                    return p2;
                }

                if (promises == null)
                    promises = new List<Promise>();
                var p = new Promise();
                p.SetStringValue("index", index.ToString());
                promises.Add(p);
                StartGet(fc);
                return p;
            }
        }
        /// <summary>
        /// Cuts the data into consecutive pieces of at most ChunkSize, each stored under the chunk
        /// index of its offset; if ChunkSize were 4096, a length of 10000 at offset 0 would give
        /// pieces of 4096, 4096 and 1808 at offsets 0, 4096 and 8192.
        /// </summary>
        void AddChunk(long offset, byte[] data, int length)
        {
            int dataOffset = 0;
            lock (Chunks)
            {
                Log("AddChunk at " + offset + ", len=" + length);

                while (length > 0)
                {
                    var toSend = length;
                    if (toSend > ReadCache.ChunkSize)
                        toSend = ReadCache.ChunkSize;

                    ReadCacheChunk c = new ReadCacheChunk();
                    c.Index = ReadCache.GetChunkAt(offset);
                    c.Offset = offset;
                    Log("Added chunk " + c.Index + " at " + offset + ", len=" + toSend);
                    c.Length = toSend;
                    // Each piece gets its own buffer from NodeByteArrays, which Destroy later
                    // releases.
                    c.Data = NodeByteArrays.GetBytes(data, dataOffset, toSend);
                    Chunks.AddChunk(c);

                    length -= toSend;
                    offset += toSend;
                    dataOffset += toSend;
                }

                Log("Current chunks:");
                for (int i = 0; i < Chunks.Count; i++)
                {
                    Log("  " + Chunks[i].Index + " at " + Chunks[i].Offset + ", len=" + Chunks[i].Length);
                }
            }
        }
    }
}
