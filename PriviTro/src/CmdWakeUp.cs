/*
 * Request naming a device to wake, with an empty response.
 */
namespace PriviTro
{
    public class CmdWakeUpRequest
    {
        public string device;
    }
    public class CmdWakeUpResponse
    {
    }
}
