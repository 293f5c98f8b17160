/*
 * Holds three helpers for TLS sockets: an IAsyncResult for reads that finish later through
 * SetComplete, a holder that loads a certificate from a PFX file on demand, and a plain argument
 * bag for server certificate checks. SslReadAsyncResult keeps its completion flag, byte count and
 * wait handle under one lock, so a wait handle obtained before or after completion ends up
 * signalled. SocketCertificate loads lazily through GetCertificate, and all four date properties
 * go through it, so reading any of them may trigger a file load.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Timers;
using System.Net.Mime;
using System.Net.Security;
using System.Runtime.ConstrainedExecution;

namespace NodeNet
{
	/// <summary>
	/// IAsyncResult for a read that completes later through SetComplete; it never completes
	/// synchronously.
	/// </summary>
	public class SslReadAsyncResult : IAsyncResult
	{
		/// <summary>
		/// Guards isCompleted, bytesRead and asyncWaitHandle, which the completing thread and any
		/// waiting thread both touch.
		/// </summary>
		private object locker = null;
		private AsyncCallback userCallback = null;
		private object userState = null;
		private System.Threading.ManualResetEvent asyncWaitHandle = null;
		private bool isCompleted = false;

		/// <summary>
		/// The caller's destination range; this class only stores and exposes it, and the count of
		/// bytes actually read comes in through SetComplete.
		/// </summary>
		private byte[] buffer = null;
		private int offset = 0;
		private int count = 0;
		private int bytesRead = 0;
		public int Position = 0;

		public SslReadAsyncResult(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			this.buffer = buffer;
			this.offset = offset;
			this.count = count;

			userCallback = callback;
			userState = state;

			locker = new object();
		}

		public byte[] Buffer { get { return buffer; } }

		public int Offset { get { return offset; } }

		public int Count { get { return count; } }

		public int BytesRead { get { return bytesRead; } }

		public object AsyncState { get { return userState; } }

		public System.Threading.WaitHandle AsyncWaitHandle
		{
			get
			{
				lock(locker)
				{
					if(asyncWaitHandle == null)
					{
						// Created on first request, already signalled if the read has finished.
						asyncWaitHandle = new System.Threading.ManualResetEvent(isCompleted);
					}
				}
				// Returned outside the lock, which is fine because the field is never replaced
				// once created, so every caller gets the same handle.
				return asyncWaitHandle;
			}
		}

		public bool CompletedSynchronously
		{
			get { return false; }
		}

		public bool IsCompleted
		{
			get
			{
				lock(locker)
				{
					return isCompleted;
				}
			}
		}

		public void SetComplete(int bytesRead)
		{
			lock(locker)
			{
				// Only the first completion counts; later calls are ignored.
				if(isCompleted)
					return;
				isCompleted = true;
					
				// Stored before the handle is set, so a thread woken by the handle already sees
				// the final byte count.
				this.bytesRead = bytesRead;

				if(asyncWaitHandle != null)
				{
					asyncWaitHandle.Set();
				}
			}
			if(userCallback != null)
			{
				// The callback is invoked asynchronously and outside the lock, so it cannot
				// deadlock on the lock.
				userCallback.BeginInvoke(this, null, null);
			}
		}
	}

	/// <summary>
	/// Represents a TLS/SSL certificate
	/// </summary>
	public class SocketCertificate
	{
		public string PfxFileName;
		public string Password;
		/// <summary>
		/// Null means not yet loaded or the last load failed, which makes GetCertificate try
		/// loading again.
		/// </summary>
		public System.Security.Cryptography.X509Certificates.X509Certificate Certificate;
		/// <summary>
		/// Returns 0 on success and 1 on failure or when no file name is given; Certificate is null
		/// after a failure.
		/// </summary>
		public int Load(string pfxFileName, string password)
		{
			Certificate = null;
			try
			{
				if(pfxFileName == null)
					return 1;
				Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(pfxFileName, password);
				// PfxFileName changes only on success; Password is never set here, so
				// GetCertificate later reuses whatever is in the Password field.
				PfxFileName = pfxFileName;
			}
			catch(Exception ex)
			{
				Node.Log(ex.ToString());
				return 1;
			}
			return 0;
		}
		public System.Security.Cryptography.X509Certificates.X509Certificate GetCertificate()
		{
			// With PfxFileName still null, Load returns 1 at once, so this returns null and the
			// date properties fall back to DateTime.MinValue.
			if(Certificate == null)
				Load(PfxFileName, Password);
			return Certificate;
		}
		public DateTime FromDate
		{
			get
			{
				System.Security.Cryptography.X509Certificates.X509Certificate c = GetCertificate();
				System.Security.Cryptography.X509Certificates.X509Certificate2 c2 = (c as System.Security.Cryptography.X509Certificates.X509Certificate2);
				if(c2 != null)
					return c2.NotBefore;
				// MinValue is returned when the certificate is not an X509Certificate2.
				return DateTime.MinValue;
			}
		}

		public string FromDateString
		{
			get
			{
				System.Security.Cryptography.X509Certificates.X509Certificate c = GetCertificate();
				System.Security.Cryptography.X509Certificates.X509Certificate2 c2 = (c as System.Security.Cryptography.X509Certificates.X509Certificate2);
				if(c2 != null)
					return c2.NotBefore.ToString();
				// A certificate that is not an X509Certificate2 falls back on its own
				// effective-date string; a null certificate gives MinValue as text.
				return c != null ? c.GetEffectiveDateString() : DateTime.MinValue.ToString();
			}
		}
		public DateTime ToDate
		{
			get
			{
				System.Security.Cryptography.X509Certificates.X509Certificate c = GetCertificate();
				System.Security.Cryptography.X509Certificates.X509Certificate2 c2 = (c as System.Security.Cryptography.X509Certificates.X509Certificate2);
				if(c2 != null)
					return c2.NotAfter;
				return DateTime.MinValue;
			}
		}

		public string ToDateString
		{
			get
			{
				System.Security.Cryptography.X509Certificates.X509Certificate c = GetCertificate();
				System.Security.Cryptography.X509Certificates.X509Certificate2 c2 = (c as System.Security.Cryptography.X509Certificates.X509Certificate2);
				if(c2 != null)
					return c2.NotAfter.ToString();
				return c != null ? c.GetExpirationDateString() : DateTime.MinValue.ToString();
			}
		}
	}

	/// <summary>
	/// Groups what a server certificate check needs: the socket, the presented certificate, its
	/// chain and the policy errors that were found.
	/// </summary>
	public class ValidateServerCertificateArgs
	{
		public SslSocketStream Socket;
		public System.Security.Cryptography.X509Certificates.X509Certificate Certificate;
		public System.Security.Cryptography.X509Certificates.X509Chain Chain;
		public System.Net.Security.SslPolicyErrors PolicyErrors;
	}
}
