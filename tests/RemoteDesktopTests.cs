using System;
using System.Runtime.InteropServices;
using PriviTro;
using PriviTro.CallModuleNative;
using Xunit;
using Assert = Xunit.Assert;

public class RemoteDesktopTests
{
    [Fact]
    public void AnEncodedFrameDecodesBackThroughTheNativeLibrary()
    {
        var stream = new RemoteDesktopStream { type = "screen", encoder = "rle", decoder = "rle" };
        stream.Init();
        stream.AddValue("width", "320");
        stream.AddValue("height", "200");

        var context = new NativeContext();
        Assert.True(context.Create());
        Assert.Null(context.CreateEncoder("nosuchencoder"));
        NativeEncoder encoder = context.CreateEncoder(stream.encoder);
        NativeDecoder decoder = context.CreateDecoder(stream.decoder);
        int screen = 0, x = 10, y = 20, w = stream.FindIntValue("width"), h = stream.FindIntValue("height");
        Assert.Equal(0, encoder.Begin(ref screen, ref x, ref y, ref w, ref h));
        Assert.Equal(0, encoder.SetValue("quality", "80"));
        Assert.Equal("80", encoder.GetValue("quality"));
        Assert.Null(encoder.GetValue("nosuchkey"));

        IntPtr data = IntPtr.Zero;
        int offset = 0, len = 0;
        Assert.Equal(0, encoder.GetFrame(ref data, ref offset, ref len));
        byte[] frame = new byte[len + 5];
        Marshal.Copy(data + offset, frame, 5, len);

        int vx = 0, vy = 0, vw = 0, vh = 0;
        Assert.Equal(0, decoder.Begin(ref vx, ref vy, ref vw, ref vh, "DeviceA", w, h));
        Assert.Equal(0, decoder.DecodeFrame(frame, 5, len));
        frame[5 + len / 2] ^= 1;
        Assert.NotEqual(0, decoder.DecodeFrame(frame, 5, len));
        uint msg = 99, p1 = 0, p2 = 0, p3 = 0, p4 = 0;
        Assert.Equal(0, decoder.Pump(ref msg, ref p1, ref p2, ref p3, ref p4));
        Assert.Equal((uint)rc.RCMSG_NONE, msg);
        encoder.Release();
        decoder.Release();
    }
}
