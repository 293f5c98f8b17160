using System.Text;
using Xunit;
using Assert = Xunit.Assert;

public class ProxyTests
{
    [Fact]
    public void ProxyOnTheDeviceAnswersStatusHeadersAndBodyAndABadRequestIsInvalid()
    {
        using (var page = new PageServer("<p>page beside B</p>"))
        using (var b = new DeviceProcess("DeviceB"))
        {
            var r = DeviceClient.RunRaw(b.Port, DeviceClient.AliceLogin,
                "proxy {\"Method\":\"GET\",\"Url\":\"http://127.0.0.1:" + page.Port + "/index.html\"}", "proxy notjson");
            Assert.StartsWith("OK {\"StatusCode\":\"200\"", r[1].Text);
            Assert.Contains("\"Content-Type\":\"text/html\"", r[1].Text);
            Assert.Equal("<p>page beside B</p>", Encoding.UTF8.GetString(r[1].Data));
            Assert.StartsWith("errInvalid", r[2].Text);
        }
    }
}
