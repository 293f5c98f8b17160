using System.IO;
using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetFileTests
{
    [Fact]
    public void BinaryFileAnswersErrorsInsteadOfThrowing()
    {
        string file = Path.Combine(Loop.TempDir(), "data.bin");
        var f = new BinaryFile();
        Assert.Equal(NodeError.NotFound, f.OpenForRead(file, FileShare.Read));
        Assert.Equal(NodeError.None, f.Create(file, false, FileShare.None));
        f.WriteString("hello");
        f.Close();
        Assert.Equal(NodeError.FileAlreadyExists, new BinaryFile().Create(file, false, FileShare.None));
        Assert.Equal(NodeError.None, f.OpenForAppend(file, false, FileShare.None));
        f.Write(new byte[] { 33 });
        f.SeekFromStart(1);
        Assert.Equal("ello!", System.Text.Encoding.ASCII.GetString(f.ReadBytes(100)));
        f.Close();

        // A write that fails (here to a device that can neither seek nor store) answers -1, and the
        // file still closes.
        string result = null;
        Loop.Run(() =>
        {
            var full = new NodeFile();
            full.OpenForWrite("/dev/full", true);
            full.WriteBytes(new byte[65536], 0, -1, w => result = "written " + w.Written);
            full.Close(c => Node.Exit(0));
        });
        Assert.Equal("written -1", result);
    }
}
