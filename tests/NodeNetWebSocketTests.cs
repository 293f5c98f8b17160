using System.Collections.Generic;
using System.Net;
using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetWebSocketTests
{
    [Fact]
    public void WebSocketUpgradesFromARouteAndCarriesTextAndBinaryFrames()
    {
        var got = new List<string>();
        Loop.Run(() =>
        {
            var server = new HttpServer();
            server.AddRoute("GET", "/ws", e =>
            {
                var ws = new WebSocket(e);
                ws.Write("hi");
                ws.Listen(server, "data", o =>
                {
                    var d = (WebSocketDataArgs)o;
                    if (d.OpCode == 1)
                        ws.Write("echo " + d.Text);
                    else
                    {
                        System.Array.Reverse(d.Data);
                        ws.BeginBinaryFrame(d.Length);
                        ws.Write(d.Data);
                    }
                    d.ConsumeAll();
                });
            });
            server.Listen(IPAddress.Loopback, 0);
            var client = new WebSocket("ws://127.0.0.1:" + server.Sockets[0].LocalEndPoint.Port + "/ws?u=1", 5000);
            client.Listen(server, "connect", o =>
            {
                got.Add("connect " + ((WebSocketConnectArgs)o).ErrNo);
                client.Write("h\u00e9llo");
                var big = new byte[300];
                big[0] = 1;
                big[299] = 2;
                client.BeginBinaryFrame(big.Length);
                client.Write(big);
            });
            client.Listen(server, "data", o =>
            {
                var d = (WebSocketDataArgs)o;
                got.Add(d.OpCode == 1 ? d.Text : d.OpCode + ":" + d.Length + ":" + d.Data[0] + d.Data[299]);
                d.ConsumeAll();
                if (got.Count == 4)
                {
                    client.Close();
                    server.Close();
                    Loop.Done();
                }
            });
        });
        Assert.Equal(new[] { "connect 0", "hi", "echo h\u00e9llo", "2:300:21" }, got);
    }
}
