/*
 * Data shapes for setting up UDP traffic with a target: two address/port/token responses of the
 * same layout, and an incoming record that also names the source.
 */
namespace PriviTro
{
    public class CmdUdpInitRequest
    {
        public string target;
    }
    public class CmdUdpInitResponse1
    {
        public string address;
        public int port;
        public string token;
    }
    public class CmdUdpInitResponse2
    {
        public string address;
        public int port;
        public string token;
    }

    public class CmdUdpIncomingRequest
    {
        public string source;
        public string address;
        public int port;
        public string token;
    }
}
