using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetUrlTests
{
    [Fact]
    public void UrlParsesFullUrlsAndRequestTargetsAndRoundTrips()
    {
        var u = new Url("wss://relay.example:8443/my%20drive/ws?user=ann%26bob&x=1#top");
        Assert.Equal("wss", u.Protocol);
        Assert.Equal("relay.example", u.HostName);
        Assert.Equal(8443, u.Port);
        Assert.Equal("/my drive/ws", u.Path);
        Assert.Equal("ann&bob", u.GetQueryValue("user"));
        Assert.Equal("wss://relay.example:8443/my%20drive/ws?user=ann%26bob&x=1#top", u.ToString());
        Assert.Equal("wss://relay.example:8443/my drive/ws?user=ann&bob&x=1#top", u.ToNiceString());

        var t = new Url("/u/a+b%2Fc?q=hello+world&empty");
        Assert.Null(t.Protocol);
        Assert.Equal(-1, t.Port);
        Assert.Equal("/u/a+b/c", t.Path);
        Assert.Equal("hello world", t.GetQueryValue("q"));
        Assert.Equal("", t.GetQueryValue("empty"));
        Assert.Equal("none", t.GetQueryValue("nope", "none"));
        t.SetQueryValue("q", "x y");
        t.Path = "/new path";
        Assert.Equal("/new%20path?empty=&q=x%20y", t.PathQueryHash(true));
        Assert.Equal("http://h/", new Url("http://h/").ToString());
    }

    [Fact]
    public void UrlKeepsSchemesInQueryValuesAndPortsAfterIPv6Hosts()
    {
        var u = new Url("/login?next=https://other:9/x%3Fy");
        Assert.Null(u.Protocol);
        Assert.Equal("/login", u.Path);
        Assert.Equal("https://other:9/x?y", u.GetQueryValue("next"));
        var v6 = new Url("http://[::1]:8080/");
        Assert.Equal("[::1]", v6.HostName);
        Assert.Equal(8080, v6.Port);
    }
}
