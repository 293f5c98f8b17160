/*
 * Request and response shapes for an API login command.
 */
namespace PriviTro
{
    public class CmdApiLoginRequest
    {
        public string token;
        public string appID;
        public string deviceName;
    }
    public class CmdApiLoginResponse
    {
        public string deviceName;
    }
}
