using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeLoadTests
{
    [Fact]
    public void NodeLoads()
    {
        Assert.Equal("100ms", Node.NiceTime(100));
    }
}
