/*
 * Holds a list of Share entries to be saved as one request.
 */
using System.Collections.Generic;
using NodeNet;
using Newtonsoft.Json;

namespace PriviTro
{
    public class CmdShareSaveRequest
    {
        public List<Share> shares;
    }
    
}
