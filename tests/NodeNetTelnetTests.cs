using System.Collections.Generic;
using System.Net;
using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetTelnetTests
{
    [Fact]
    public void TelnetServerAnswersALine()
    {
        var got = new List<string>();
        Loop.Run(() =>
        {
            var server = new TelnetServer();
            server.Listen(server, "connect", o =>
            {
                TelnetConnection conn = ((TelnetConnectArgs)o).Connection;
                conn.Listen(server, "input", i => conn.WriteLine("you said " + ((TelnetInputArgs)i).Line.ToUpper()));
            });
            server.Listen(IPAddress.Loopback, 0);
            var client = new TelnetConnection();
            client.Connect("127.0.0.1:" + server.Sockets[0].LocalEndPoint.Port, 5000);
            client.Listen(server, "connect", o => client.WriteLine("status\r\nhelp"));
            client.Listen(server, "input", o =>
            {
                got.Add(((TelnetInputArgs)o).Line);
                if (got.Count == 2)
                {
                    client.Close();
                    server.Close();
                    Loop.Done();
                }
            });
        });
        Assert.Equal(new[] { "you said STATUS", "you said HELP" }, got);
    }
}
