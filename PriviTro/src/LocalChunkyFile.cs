using System;
using System.IO;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// A ChunkyFile on this machine's disk. Each operation does its file work on a background
	/// thread and ends in the matching On... call, which moves the ChunkList queue on.
	/// </summary>
	public class LocalChunkyFile : ChunkyFile
	{
		const int SegmentSize = 64 * 1024;

		FileStream stream;

		/// <summary>
		/// Returns null if fileName is not a full local path.
		/// </summary>
		public static ChunkyFile TryCreate(Account account, string fileName)
		{
			if (string.IsNullOrEmpty(fileName) || !Path.IsPathRooted(fileName))
				return null;
			LocalChunkyFile f = new LocalChunkyFile();
			f.Init(account, fileName, SegmentSize);
			return f;
		}

		static string ErrorCode(Exception e)
		{
			if (e is FileNotFoundException || e is DirectoryNotFoundException)
				return "errNotFound";
			if (e is UnauthorizedAccessException)
				return "errAccessDenied";
			return "errOpenFailed";
		}

		protected override void X_DoOpen(bool create, bool forWriting)
		{
			Node.OnBackgroundThread(delegate ()
			{
				string err = "OK";
				long size = -1;
				string utcModified = null;
				try
				{
					// A folder, or a missing file that is not being created, is "errNotFound".
					if (Directory.Exists(FileName) || (!create && !File.Exists(FileName)))
					{
						err = "errNotFound";
					}
					else
					{
						stream = new FileStream(FileName,
							create ? FileMode.Create : FileMode.Open,
							forWriting ? FileAccess.ReadWrite : FileAccess.Read,
							Sharing);
						size = stream.Length;
						utcModified = Node.GetTimeStamp(File.GetLastWriteTimeUtc(FileName));
					}
				}
				catch (Exception e)
				{
					LogError("Open " + FileName + ": " + e.Message);
					if (stream != null)
					{
						stream.Dispose();
						stream = null;
					}
					err = ErrorCode(e);
				}
				if (err == "OK")
					OnOpened("OK", size, utcModified);
				else
					FailOpen(err);
			});
		}

		protected override void X_DoReadChunk(ChunkyFileChunk chunk, int length)
		{
			Node.OnBackgroundThread(delegate ()
			{
				int n = 0;
				try
				{
					stream.Position = chunk.Offset;
					while (n < length)
					{
						int r = stream.Read(chunk.Data.Buffer, n, length - n);
						if (r <= 0)
							break;
						n += r;
					}
				}
				catch (Exception e)
				{
					LogError("Read " + FileName + " at " + chunk.Offset + ": " + e.Message);
				}
				OnChunkReaded(chunk, n);
			});
		}

		protected override void X_DoWriteChunk(ChunkyFileChunk chunk)
		{
			Node.OnBackgroundThread(delegate ()
			{
				try
				{
					stream.Position = chunk.Offset;
					stream.Write(chunk.Data.Buffer, 0, chunk.CurLength);
					stream.Flush();
				}
				catch (Exception e)
				{
					LogError("Write " + FileName + " at " + chunk.Offset + ": " + e.Message);
				}
				OnChunkWritten(chunk);
			});
		}

		/// <summary>
		/// A file written with a modification time (SetUtcModified) gets that time once closed.
		/// </summary>
		protected override void X_DoClose()
		{
			Node.OnBackgroundThread(delegate ()
			{
				try
				{
					stream.Dispose();
					if (ForWriting && !string.IsNullOrEmpty(UtcModified))
						File.SetLastWriteTimeUtc(FileName, Node.TimeStampToUtcDateTime(UtcModified));
				}
				catch (Exception e)
				{
					LogError("Close " + FileName + ": " + e.Message);
				}
				stream = null;
				OnClosed();
			});
		}

		protected override void X_SetLength(long length)
		{
			stream.SetLength(length);
		}

		/// <summary>Times are UTC time stamps (Node.GetTimeStamp); null or empty ones are left alone.</summary>
		protected override int X_SetFileTime(string createTime, string lastAccessTime, string lastWriteTime)
		{
			try
			{
				if (!string.IsNullOrEmpty(createTime))
					File.SetCreationTimeUtc(FileName, Node.TimeStampToUtcDateTime(createTime));
				if (!string.IsNullOrEmpty(lastAccessTime))
					File.SetLastAccessTimeUtc(FileName, Node.TimeStampToUtcDateTime(lastAccessTime));
				if (!string.IsNullOrEmpty(lastWriteTime))
					File.SetLastWriteTimeUtc(FileName, Node.TimeStampToUtcDateTime(lastWriteTime));
				return 0;
			}
			catch (Exception e)
			{
				LogError("SetFileTime " + FileName + ": " + e.Message);
				return -1;
			}
		}
	}
}
