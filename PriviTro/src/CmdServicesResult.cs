/*
 * Deserialized reply of the services command, listing the devices for a user.
 */
using System.Collections.Generic;

namespace PriviTro
{
    public class CmdServicesResult
    {
        public List<JsonDevice> devices;
    }
}
