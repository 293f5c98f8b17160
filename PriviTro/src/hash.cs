/*
 * Reads and writes a file through a cache of fixed-size chunks, which all ChunkyFiles opened on
 * the same name within an account share through one ChunkList. Open, Read and Close only queue
 * operations. The ChunkList's thread hands each one to Execute, which calls the abstract X_
 * methods of a concrete store. The store reports back through OnOpened, OnChunkReaded,
 * OnChunkWritten and OnClosed, each of which ends with chunkList.OpCompleted. Write runs on the
 * caller's thread and either copies into cached chunks or parks the bytes until a chunk has been
 * read. Init must come before Open, and a file opens only once.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using NodeNet;

namespace PriviTro
{
  public abstract class ChunkyFile {
    static object objLocker = new object();
    public static int _nFilesOpen = 0;
    /// <summary>
    /// Counts successfully opened files across all instances. An n of 0 reads the count, and any
    /// other n is added under the lock. OnOpened adds 1 and OnClosed subtracts 1.
    /// </summary>
    public static int nFilesOpen(int n=0) {
      lock (objLocker) {
        if (n==0) return _nFilesOpen;
        _nFilesOpen += n;
        if (_nFilesOpen < 0) Assert.Fail("nFilesOpen was < 0");
        return _nFilesOpen;
      }
    }

    /// <summary>
    /// Calls to methods marked Conditional("EnableLogging") are dropped unless that symbol is
    /// defined, while the error loggers always write.
    /// </summary>
    [System.Diagnostics.Conditional("EnableLogging")]
    static protected void StaticLog(string t) {
      Node.Log(t);
    }
    [System.Diagnostics.Conditional("EnableLogging")]
    static protected void StaticDebug(string t) {
      Node.Log(t);
    }
    static protected void StaticLogError(string t) {
      Node.Log(t);
    }
    [System.Diagnostics.Conditional("EnableLogging")]
    protected void Log(string t) {
        Node.Log("ChunkyFile" + id + ":" + t);
    }
    [System.Diagnostics.Conditional("EnableLogging")]
    public void Debug(string t) {
      Node.Log("ChunkyFile" + id + ":" + t);
    }
    protected void LogError(string t) {
      Node.Log("ChunkyFile" + id + ":" + t);
    }


    public bool ForCreate;
    public bool ForWriting;
    protected FileShare Sharing;
    public Account Account;
    public string FileName;
    protected string UtcModified;
    internal long CurPosition = 0;
    public ChunkyFileState State = ChunkyFileState.NotOpen;
    Promise pOpen;
    Promise pClose;
    Promise pRead;

    public static ChunkyFile Create(Account account, string fileName) {
      // The name must be a full path, and only a local implementation is tried. A null result
      // means that implementation did not accept the name.
      Assert.AreEqual(true, Path.IsPathRooted(fileName), "Wrong fileName [" + fileName + "]");
      ChunkyFile f = null;
      if ((object)f == null) f = LocalChunkyFile.TryCreate(account, fileName);
      return f;
    }

    ChunkList chunkList;

    internal long id;
    public ChunkyFile() {
      id = Node.GetObjectID();
    }

    /// <summary>
    /// Files whose names match ignoring case share one ChunkList. The list is found or created
    /// under a lock on the account, so two Init calls cannot create two lists. segmentSize is used
    /// only when a new list is made, and joining an existing list keeps that list's segment size.
    /// </summary>
    public void Init(Account account, string fileName, int segmentSize) {
      Account = account;
      FileName = fileName;

      if (account.ChunkLists == null) account.ChunkLists = new System.Collections.Generic.List<ChunkList>();

      fileName = fileName.ToUpper();
      lock (account) {
        foreach (ChunkList cl in account.ChunkLists) {
          if (cl.FileName.ToUpper() == fileName) {
            chunkList = cl;
            break;
          }
        }
        if (chunkList==null) {
          chunkList = new ChunkList();
          chunkList.Account = account;

          Node.Log("  Creating new ChunkList(" + chunkList.id + " for " + FileName);
          chunkList.FileName = FileName;
          chunkList.SegmentSize = segmentSize;
          account.ChunkLists.Add(chunkList);

          foreach (ChunkList i in account.ChunkLists) {
            Node.Log("Account has " + i.id + " " + i.FileName);
          }
        }
        chunkList.AddFile(this);
      }
    }

    /// <summary>
    /// Shared by every file on the list, so writes through one file change the size the others see.
    /// </summary>
    public long Size {
      get {
        return chunkList.FileSize;
      }
    }
    public void SetUtcModified(string utcModified) {
      UtcModified = utcModified;
    }

    public Promise OpenForRead(FileShare sharing = FileShare.Read) {
      return Open(false, false, sharing);
    }
    public Promise CreateForUpdate(FileShare sharing = FileShare.Read) {
      return Open(true, true, sharing);
    }
    public Promise OpenForUpdate(FileShare sharing = FileShare.Read) {
      return Open(false, true, sharing);
    }
    /// <summary>
    /// Asserts NotOpen, so a ChunkyFile opens only once. The promise resolves with the error string
    /// that OnOpened receives.
    /// </summary>
    Promise Open(bool create, bool forWriting, FileShare sharing = FileShare.Read) {
      ForCreate = create;
      ForWriting = forWriting;
      Sharing = sharing;
      Assert.AreEqual(ChunkyFileState.NotOpen, State);
      Promise p = new Promise();
      pOpen = p;
      State = ChunkyFileState.Opening;
      chunkList.QueueOpen(this);
      return p;
    }

    /// <summary>
    /// Runs on the ChunkList thread, as the assert checks, and dispatches one queued operation.
    /// </summary>
    public void Execute(ChunkyFileOperation op) {
      Assert.AreEqual(ChunkList.ThreadName, Node.CurrentThreadName);
      if (op.OpType == ChunkyFileOperationType.OpenFile) {
        X_DoOpen(ForCreate, ForWriting);
      } else
      if (op.OpType == ChunkyFileOperationType.Read) {
        ExecuteRead(op.Offset, op.Length);
      } else
      if (op.OpType == ChunkyFileOperationType.ReadChunk) {
        op.Chunk.State = ChunkyFileChunkState.Reading;
        op.Chunk.OrigLength = -1;
        // OrigLength stays -1 until OnChunkReaded stores the size that was read.
        X_DoReadChunk(op.Chunk, chunkList.SegmentSize); // This will call OnChunkReaded
      } else
      if (op.OpType == ChunkyFileOperationType.WriteChunk) {
        // The write operation first gives up its own reference. The chunk is written only when it
        // is Ready and no reader or pending write still holds it, and otherwise the operation ends
        // without writing. While writing, one reference is held, and OnChunkWritten releases it.
        op.Chunk.RefCount(-1);
        if (op.Chunk.RefCount() != 0 || op.Chunk.State != ChunkyFileChunkState.Ready) {
          // Somebody else is still using the data., or another write is pending on this chunk
          chunkList.OpCompleted();
        } else {
          op.Chunk.State = ChunkyFileChunkState.Writing;
          op.Chunk.RefCount(1);
          X_DoWriteChunk(op.Chunk); // This will call OnChunkWritten
        }
      } else
      if (op.OpType == ChunkyFileOperationType.CloseFile) {
        Assert.AreEqual(ChunkyFileState.Closing, op.File.State);
        X_DoClose(); // This will call OnClosed
      }
    }

    protected abstract void X_DoOpen(bool create, bool forWriting);

    protected abstract void X_DoReadChunk(ChunkyFileChunk chunk, int length);
    protected abstract void X_DoWriteChunk(ChunkyFileChunk chunk);
    protected abstract void X_DoClose();
    protected abstract void X_SetLength(long length);

    public void FailOpen(string err) {
      OnOpened(err);
    }
    /// <summary>
    /// On success, only the first open fills the shared FileSize from -1, and a create must report
    /// size 0 and sets it. A failure marks the file Error and removes it from the list. In both
    /// cases the open promise gets err and the queue moves on.
    /// </summary>
    protected void OnOpened(string err, long size = -1, string utcModified = null) {
      lock (this) {
        if (err == "OK") {
          if (State == ChunkyFileState.Opening) State = ChunkyFileState.Open;

          Assert.AreNotEqual(-1, size);
          if (ForCreate) {
            Assert.AreEqual(0, (decimal)size);
            chunkList.FileSize = size;
          } else {
            if (chunkList.FileSize==-1) chunkList.FileSize = size;
          }

          UtcModified = utcModified;
          nFilesOpen(1);
        } else {
          LogError("Error opening ChunkyFile " + FileName + ", error=" + err);
          State = ChunkyFileState.Error;
          chunkList.RemoveFile(this);
        }

        pOpen.ResolveString(err);
        pOpen = null;
        chunkList.OpCompleted();
      }
    }

    /// <summary>
    /// Valid from Open through Closed, and other states fail the assert.
    /// </summary>
    public string GetUtcModified() {
      if (State == ChunkyFileState.Open || State == ChunkyFileState.PendingClose || State == ChunkyFileState.Closing || State == ChunkyFileState.Closed) {
        return UtcModified;
      }
      Assert.Fail("State must be Open or Closed to call GetUtcModified. It was " + State);
      return null;
    }

    public long GetSize() {
      if (State == ChunkyFileState.Open || State == ChunkyFileState.PendingClose || State == ChunkyFileState.Closing || State == ChunkyFileState.Closed) {
        return Size;
      }
      Assert.Fail(id + " State must be Open or Closed to call GetSize. It was " + State);
      return -1;
    }
    public long Position {
      get {
        return CurPosition;
      }
      set {
        SeekFromStart(value);
      }
    }
    public int SeekFromStart(long offset) {
      return Seek(offset);
    }
    public int SeekFromCurrent(long offset) {
      return Seek(CurPosition + offset);
    }
    public int UnusedSeekFromEnd(long offset) {
      return Seek(-offset);
    }

    /// <summary>
    /// Only moves the position. Read clamps it to the file, and Write extends the file from it.
    /// </summary>
    protected int Seek(long offset) {
      CurPosition = offset;
      return 0;
    }
    NodeByteArray readBuffer;
    bool isReading;

    void ReleaseReadBuffer() {
      if (readBuffer == null) return;
      readBuffer.Release();
      readBuffer = null;
    }
    public Promise Read(int length) {
      return Read(CurPosition, length);
    }
    /// <summary>
    /// Only one read may be outstanding. A negative offset counts from the end, and the length is
    /// clipped to the file. With Size 100, offset -10 becomes 90 and length 20 becomes 10. An
    /// offset at or past Size reads 0 bytes.
    /// </summary>
    public Promise Read(long offset, int length) {
      lock (this) {
        if (length < 0) Assert.Fail("Length " + length + " is not valid");
        Assert.IsNull(pRead);

        if (offset < 0) offset = Size + offset;
        if (offset + length > Size) length = (int)(Size - offset);
        if (!(offset < Size)) length = 0;

        Promise p = new Promise();
        pRead = p;
        chunkList.QueueRead(this, offset, length);
        return p;
      }
    }
    /// <summary>
    /// Works in two passes. The first pass makes sure every chunk covering the range is cached or
    /// queued for reading, and on its first run takes one reference on each. If any chunk is still
    /// Reading, the same read is queued again, and isReading keeps the retry from taking references
    /// twice. The second pass copies the bytes and releases those references.
    /// </summary>
    void ExecuteRead(long offset, int length) {
      Assert.AreEqual(ChunkList.ThreadName, Node.CurrentThreadName);

      // The position moves past the clamped range before the data is ready.
      CurPosition = offset + length;
      if (length == 0) {
        Assert.AreEqual(false, isReading);
        Promise p = pRead;
        pRead = null;
        MemoryBuffer b = new MemoryBuffer();
        b.Init(new byte[0], 0, 0);
        p.ResolveObject(b);
        chunkList.OpCompleted();
        return;
      }

      int firstIndex = PositionToChunkIndex(offset);
      int lastIndex = PositionToChunkIndex(offset + length - 1);

      int nReading = 0;
      while (true) {
        if (firstIndex > lastIndex) break;
        ChunkyFileChunk chunk = FindChunk(firstIndex);
        if (chunk==null) chunk = chunkList.QueueReadChunk(this, firstIndex);
        if (chunk.State == ChunkyFileChunkState.Reading) nReading++;
        if (!isReading) chunk.RefCount(1);
        firstIndex++;
      }
      if (nReading > 0) {
        // Wait untill all chunks are loaded
        Assert.AreEqual(false, isReading);
        isReading = true;
        chunkList.QueueRead(this, offset, length);
        chunkList.OpCompleted();
        return;
      }
      isReading = false;

      Assert.IsNotNull(pRead);
      Promise p1 = pRead;
      pRead = null;

      // The buffer behind the previous result is released only here or in OnClosed.
      ReleaseReadBuffer();
      readBuffer = NodeByteArrays.GetBytes(length);

      long end = offset + length;
      long pos = offset;
      // Example with SegmentSize 4096, offset 4000 and length 200: chunk 0 gives 96 bytes from its
      // offset 4000, then chunk 1 gives 104 bytes from offset 0.
      while (pos < end) {
        ChunkyFileChunk chunk = FindChunkAt(pos);
        int o = (int)(pos - chunk.Offset);
        int l = chunkList.SegmentSize - o;
        int l2 = (int)(end - pos);
        if (l > l2) l = l2;
        readBuffer.Append(chunk.Data.Buffer, o, l);
        chunk.RefCount(-1);
        pos += l;
      }
      MemoryBuffer mb = new MemoryBuffer();
      mb.Init(readBuffer.Buffer, 0, length);
      p1.ResolveObject(mb);
      chunkList.OpCompleted();

    }

    /// <summary>
    /// Marks the chunk Ready and applies, in order, every pending write for its index. Each one
    /// grows CurLength to cover it, marks the chunk Dirty and drops the reference that the write
    /// took. The i-- after RemoveAt keeps the loop from skipping the next entry.
    /// </summary>
    protected void OnChunkReaded(ChunkyFileChunk chunk, int chunkSize) {
      lock (this) {
        chunk.CurLength = chunkSize;
        chunk.OrigLength = chunkSize;
        chunk.State = ChunkyFileChunkState.Ready;

        if (chunk.pendingWrites != null) {
          for (int i = 0; i < chunk.pendingWrites.Count; i++) {
            ChunkyFilePendingWrite pendingWrite = chunk.pendingWrites[i];
            if (pendingWrite.Index == chunk.Index) {
              chunk.pendingWrites.RemoveAt(i);
              i--;
              if (chunk.CurLength < pendingWrite.ChunkOffset + pendingWrite.Length) chunk.CurLength = pendingWrite.ChunkOffset + pendingWrite.Length;
              Array.Copy(pendingWrite.Data.Buffer, 0, chunk.Data.Buffer, pendingWrite.ChunkOffset, pendingWrite.Length);
              pendingWrite.Data.Release();
              chunk.Dirty = true;
              chunk.RefCount(-1);
            }
          }
        }

        chunkList.OpCompleted();
      }
    }

    public void Write(byte[] buffer) {
      Write(buffer, 0, buffer.Length);
    }
    public void Write(byte[] buffer, int length) {
      Write(buffer, 0, length);
    }
    /// <summary>
    /// Checks that the write starts at the current position and ends length bytes later.
    /// </summary>
    public void Write(byte[] buffer, int bufferOffset, int length, long offset) {
      long finalPos = offset + length;
      Assert.AreEqual((decimal)offset, (decimal)CurPosition, "Start position is wrong");
      Write(buffer, bufferOffset, length);
      Assert.AreEqual((decimal)finalPos, (decimal)CurPosition, "Final position is wrong");
    }

    /// <summary>
    /// Runs on the caller's thread while the ChunkList is paused. Bytes go straight into a Ready
    /// chunk, or are copied into a pending write that OnChunkReaded applies once the chunk arrives.
    /// Each pending write holds a chunk reference.
    /// </summary>
    public void Write(byte[] buffer, int bufferOffset, int length) {
      Assert.AreEqual(true, ForWriting);
      lock (this) {
        chunkList.Pause();

        if (State != ChunkyFileState.Open) {
          Assert.AreEqual(ChunkyFileState.Open, State);
        }

        int firstIndex = PositionToChunkIndex(CurPosition);
        int lastIndex = PositionToChunkIndex(CurPosition + length - 1);
        long finalPos = CurPosition + length;
        // finalSize keeps the size from before this write extends it, so new chunks can be told
        // apart from existing ones.
        long finalSize = chunkList.FileSize;
        if (finalPos > chunkList.FileSize) chunkList.FileSize = finalPos;



        long pos = CurPosition;
        while (true) {
          if (firstIndex > lastIndex) break;
          ChunkyFileChunk chunk = FindChunk(firstIndex);
          if (chunk == null) {
            chunk = FindChunk(firstIndex);
            if (chunk == null) {
              long chunkOffset = (long)firstIndex * chunkList.SegmentSize;
              // A chunk that starts at or past the old end has no stored data, so it is created
              // empty and Ready. Otherwise it must be read first. With SegmentSize 4096 and old
              // size 5000, a write at 8192 makes chunk 2 fresh, while a write at 4096 queues chunk
              // 1 for reading.
              if (chunkOffset >= finalSize) {
                chunk = new ChunkyFileChunk();
                chunk.Index = firstIndex;
                chunk.Offset = chunkOffset;
                chunk.State = ChunkyFileChunkState.Ready;
                chunk.Data = NodeByteArrays.GetBytes(chunkList.SegmentSize);
                chunkList.AddChunk(chunk);
              } else {
                chunk = chunkList.QueueReadChunk(this, firstIndex);
              }
            }
          }
          // Example: at pos 5000 in chunk 1 (offset 4096), writing 4000 bytes puts 3192 bytes here
          // from offset 904. The remaining 808 bytes go to offset 0 of chunk 2 on the next pass.
          int chunkWriteOffset = (int)(pos - chunk.Offset);
          int chunkWriteLength = chunkList.SegmentSize - chunkWriteOffset;
          int length1 = (int)(finalPos - pos);
          if (chunkWriteLength > length1) chunkWriteLength = length1;

          if (chunk.State == ChunkyFileChunkState.Ready) {
            if (chunk.CurLength < chunkWriteOffset + chunkWriteLength) chunk.CurLength = chunkWriteOffset + chunkWriteLength;
            Array.Copy(buffer, bufferOffset, chunk.Data.Buffer, chunkWriteOffset, chunkWriteLength);
            chunk.Dirty = true;
          } else {
            // Chunk is not ready, cache data to be written, when chunk is readed
            ChunkyFilePendingWrite pendingWrite = new ChunkyFilePendingWrite();
            pendingWrite.Index = firstIndex;
            pendingWrite.ChunkOffset = chunkWriteOffset;
            pendingWrite.Data = NodeByteArrays.GetBytes(chunkWriteLength);
            Array.Copy(buffer, bufferOffset, pendingWrite.Data.Buffer, 0, chunkWriteLength);
            if (chunk.pendingWrites == null) chunk.pendingWrites = new System.Collections.Generic.List<ChunkyFilePendingWrite>();
            chunk.pendingWrites.Add(pendingWrite);
            pendingWrite.Length = chunkWriteLength;
            chunk.RefCount(1);
          }
          bufferOffset += chunkWriteLength;
          pos += chunkWriteLength;
          firstIndex++;
        }

        CurPosition += length;
        chunkList.Resume();
      }
    }
    /// <summary>
    /// Releases the reference that Execute took before writing.
    /// </summary>
    protected void OnChunkWritten(ChunkyFileChunk chunk) {
      lock (this) {
        chunk.State = ChunkyFileChunkState.Ready;
        chunk.Dirty = false;
        chunk.RefCount(-1);
        chunkList.OpCompleted();
      }
    }

    /// <summary>
    /// The state moves to PendingClose and X_DoPreClose runs under the lock. The close itself is
    /// queued afterwards, and Execute expects the file to be Closing by the time it runs.
    /// </summary>
    public Promise Close() {
      Promise p = new Promise();
      lock (this) {
        Assert.IsNull(pClose);
        Assert.AreEqual(ChunkyFileState.Open, State);

        pClose = p;
        State = ChunkyFileState.PendingClose;
        X_DoPreClose();
      }
      chunkList.QueueClose(this);
      return p;
    }
    protected virtual void X_DoPreClose() {
      // Optional override
    }
    /// <summary>
    /// Undoes what a successful open added: the open count, the read buffer and the file's place on
    /// the ChunkList.
    /// </summary>
    protected void OnClosed() {
      nFilesOpen(-1);
      ReleaseReadBuffer();
      State = ChunkyFileState.Closed;
      chunkList.RemoveFile(this);
      pClose.Resolve();
      pClose = null;
      chunkList.OpCompleted();
    }

    /// <summary>
    /// Uses integer division, so with SegmentSize 4096, position 8191 is chunk 1 and 8192 is chunk
    /// 2.
    /// </summary>
    int PositionToChunkIndex(long pos) {
      return (int)(pos / chunkList.SegmentSize);
    }
    ChunkyFileChunk FindChunkAt(long position) {
      return FindChunk(PositionToChunkIndex(position));
    }
    /// <summary>
    /// The lookup goes through the shared ChunkList and passes ForWriting.
    /// </summary>
    ChunkyFileChunk FindChunk(int index) {
      return chunkList.FindChunk(index, ForWriting);
    }

    protected abstract int X_SetFileTime(string createTime, string lastAccessTime, string lastWriteTime);
    public void SetLength(long length) {
      X_SetLength(length);
    }
    public int SetFileTime(string createTime, string lastAccessTime, string lastWriteTime) {
      return X_SetFileTime(createTime, lastAccessTime, lastWriteTime);
    }



  }
  /// <summary>
  /// Bytes written into a chunk that was still being read. ChunkOffset is where they start inside
  /// the chunk.
  /// </summary>
  public class ChunkyFilePendingWrite {
    public int Index;
    public int ChunkOffset;
    public NodeByteArray Data;
    public int Length;

    public ChunkyFilePendingWrite() {
    }
  }
  /// <summary>
  /// One cached segment of the file. CurLength counts the bytes in use and grows with writes.
  /// OrigLength is the size as read, and -1 while reading.
  /// </summary>
  public class ChunkyFileChunk {
    public long id;
    public int Index;
    public int _RefCount;
    public long _Offset;
    public ChunkyFileChunkState State;
    public NodeByteArray Data;
    public int CurLength;
    public int OrigLength;
    public bool Dirty;
    public bool InUse;
    public System.Collections.Generic.List<ChunkyFilePendingWrite> pendingWrites;


    public ChunkyFileChunk() {
      id = Node.GetObjectID();
    }

    /// <summary>
    /// A delta of 0 only reads the count. Any other delta adjusts it and logs the calling member
    /// and its source position.
    /// </summary>
    public int RefCount(int delta=0, [System.Runtime.CompilerServices.CallerMemberName] string name ="",
      [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) {
      if (delta == 0) return _RefCount;
      _RefCount += delta;
      Node.Log("Chunk " + id + ", Index" + Index + " RefCount set to " + _RefCount + "(" + delta + "), Dirty=" + Dirty + ", State=" + State + " by " + name+":"+line);
      return _RefCount;
    }

    /// <summary>
    /// A negative offset fails the assert.
    /// </summary>
    public long Offset {
      get {
        return _Offset;
      }
      set {
        if (value < 0) {
          Assert.Fail("Trying to set ChunkyFileChunk.Offset from " + _Offset + " to " + value);
        }
        _Offset = value;
      }
    }

  }

}
