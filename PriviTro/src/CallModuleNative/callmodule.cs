/*
 * Wraps a native library's context, encoder and decoder objects in small managed classes that pass
 * a raw handle to static P/Invoke entry points declared in rc. rc keeps one process-wide context
 * handle. NativeContext.Create must succeed before CreateEncoder or CreateDecoder, because both
 * pass rc.hContext, which stays zero until then. Each encoder or decoder holds the handle the
 * library returned. These classes have no finalizer, so every wrapper must be passed to Release
 * explicitly.
 */
using System;
using System.Runtime.InteropServices;

namespace PriviTro.CallModuleNative
{
	public class NativeContext
	// A 'supervisor' for calling functions in native.dll
	{	public IntPtr Context			// Get
		{	get{ return rc.hContext; }
			}
		
		/// <summary>
		/// Can be called more than once: after the first success it returns true at once without
		/// creating another context.
		/// </summary>
		public bool Create()
		{	return rc.CreateContext();
			}
			
		/// <summary>
		/// Returns null rather than a wrapper with a zero handle when the native call fails, so
		/// callers must check for null before using the encoder.
		/// </summary>
		public NativeEncoder CreateEncoder(string encoderID)
		{	NativeEncoder e = new NativeEncoder();
			e.Handle = rc.CreateEncoder(Context, encoderID);
			if(e.Handle==IntPtr.Zero)
				return null;
			return e;
			}
		
		/// <summary>
		/// The parameter named encoderID is passed as the decoder id. A zero handle again gives
		/// null instead of a wrapper.
		/// </summary>
		public NativeDecoder CreateDecoder(string encoderID)
		{	NativeDecoder e = new NativeDecoder();
			e.Handle = rc.CreateDecoder(Context, encoderID);
			if(e.Handle==IntPtr.Zero)
				return null;
			return e;
			}
		}
	
	public class NativeEncoder
	// A wrapper for IEncoder
	{	public IntPtr Handle;

		/// <summary>
		/// The five ints are passed by reference, so the native call can write values back into the
		/// caller's variables. The native status code is returned unchanged.
		/// </summary>
		public int Begin(ref int screen, ref int x, ref int y, ref int w, ref int h)
		{	return rc.BeginEncode(Handle, ref screen, ref x, ref y, ref w, ref h);
			}
		/// <summary>
		/// data receives a native pointer, not a managed array. The bytes at data plus offset, len
		/// long, have to be copied out with Marshal before managed code can use them.
		/// </summary>
		public int GetFrame(ref IntPtr data, ref int offset, ref int len)
		{	return rc.EncodeFrame(Handle, ref data, ref offset, ref len);
			}
		public void Release()
		{	rc.Release(Handle);
			}
		
		public int SetValue(string key, string value) // See IEncoder.SetValue
		{	return rc.Encoder_SetValue(Handle, key, value);
			}
		/// <summary>
		/// Any nonzero native status becomes null, so a null result does not say why the lookup
		/// failed.
		/// </summary>
		public string GetValue(string key)				// See IEncoder.GetValue
		{	string value = null;
			if(rc.Encoder_GetValue(Handle, key, ref value) != 0)
				return null;
			return value;
			}
		}

	public class NativeDecoder
	// A wrapper for IDecoder
	{	public IntPtr Handle;
		
		/// <summary>
		/// title is marshalled as an ANSI string because BeginDecode declares CharSet.Ansi.
		/// </summary>
		public int Begin(ref int x, ref int y, ref int w, ref int h, string title, int videoWidth, int videoHeight)
		{	return rc.BeginDecode(Handle, ref x, ref y, ref w, ref h, title, videoWidth, videoHeight);
			}
		public int SetWindowTitle(string title)
		{	return rc.SetWindowTitle(Handle, title);
			}
		/// <summary>
		/// The managed array, offset and len are passed straight through to the native call.
		/// </summary>
		public int DecodeFrame(byte[] data, int offset, int len)
		{	return rc.DecodeFrame(Handle, data, offset, len);
			}
		public int Pump(ref uint msg, ref uint p1, ref uint p2, ref uint p3, ref uint p4)
		{	return rc.Pump(Handle, ref msg, ref p1, ref p2, ref p3, ref p4);
			}
		public void Release()
		{	rc.Release(Handle);
			}
		}

	/// <summary>
	/// Static holder for the native entry points, the message codes and the one shared context
	/// handle.
	/// </summary>
	public class rc
	// A wrapper around native.dll
	{	public const int RCMSG_NONE = 0;
		public const int RCMSG_CLOSE = 1;
		public const int RCMSG_LBUTTONDOWN = 2;
		public const int RCMSG_LBUTTONUP = 3;
		public const int RCMSG_LBUTTONDBLCLK = 4;
		public const int RCMSG_RBUTTONDOWN = 5;
		public const int RCMSG_RBUTTONUP = 6;
		public const int RCMSG_RBUTTONDBLCLK = 7;
		public const int RCMSG_MOUSEMOVE = 8;


		/// <summary>
		/// This is the raw native call. CreateContext below wraps it so the handle is created only
		/// once and then cached.
		/// </summary>
		[DllImport("native.dll", EntryPoint = "rc_CreateContext")]
		public static extern IntPtr rc_CreateContext();
		
		[DllImport("native.dll", EntryPoint = "rc_AddRef")]
		public static extern void AddRef(IntPtr obj);
		/// <summary>
		/// Both NativeEncoder.Release and NativeDecoder.Release end here with their own handle.
		/// </summary>
		[DllImport("native.dll", EntryPoint = "rc_Release")]
		public static extern void Release(IntPtr obj);
		
		/// <summary>
		/// CharSet.Ansi makes the id string marshal as ANSI.
		/// </summary>
		[DllImport("native.dll", EntryPoint = "rc_CreateEncoder", CharSet = CharSet.Ansi)]
		public static extern IntPtr CreateEncoder(IntPtr context, string id);
		
		[DllImport("native.dll", EntryPoint = "rc_BeginEncode")]
		public static extern int BeginEncode(IntPtr e, ref int screen, ref int x, ref int y, ref int w, ref int h);
		[DllImport("native.dll", EntryPoint = "rc_EncodeFrame")]
		public static extern int EncodeFrame(IntPtr e, ref IntPtr data, ref int offset, ref int len);

		[DllImport("native.dll", EntryPoint = "rc_CreateDecoder", CharSet = CharSet.Ansi)]
		public static extern IntPtr CreateDecoder(IntPtr context, string id);

		[DllImport("native.dll", EntryPoint = "rc_BeginDecode", CharSet = CharSet.Ansi)]
		public static extern int BeginDecode(IntPtr e, ref int x, ref int y, ref int w, ref int h, string title, int videoWidth, int videoHeight);
		[DllImport("native.dll", EntryPoint = "rc_SetWindowTitle", CharSet = CharSet.Ansi)]
		public static extern int SetWindowTitle(IntPtr e, string title);
		[DllImport("native.dll", EntryPoint = "rc_DecodeFrame")]
		public static extern int DecodeFrame(IntPtr e, byte[] data, int offset, int len);
		[DllImport("native.dll", EntryPoint = "rc_Pump")]
		public static extern int Pump(IntPtr e, ref uint msg, ref uint p1, ref uint p2, ref uint p3, ref uint p4);
		
		[DllImport("native.dll", EntryPoint = "rc_Encoder_GetValue", CharSet = CharSet.Ansi)]
		public static extern int Encoder_GetValue(IntPtr e, string key, ref string value);
		[DllImport("native.dll", EntryPoint = "rc_Encoder_SetValue", CharSet = CharSet.Ansi)]
		public static extern int Encoder_SetValue(IntPtr e, string key, string value);

		/// <summary>
		/// Static, so all NativeContext instances and all encoders and decoders they create share
		/// this one context.
		/// </summary>
		public static IntPtr hContext = IntPtr.Zero;

		/// <summary>
		/// On failure it calls Assert.Fail, returns false and leaves hContext zero, so a later call
		/// tries again.
		/// </summary>
		public static bool CreateContext()
		{	if(hContext!=IntPtr.Zero)
				return true;
			hContext = rc_CreateContext();
			if(hContext==IntPtr.Zero)
			{	NodeNet.Assert.Fail();
				return false;
				}
			return true;
			}
		}
	}
