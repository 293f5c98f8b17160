/*
 * An EventEmitter that adds "data" to its supported events.
 */
using Microsoft.Win32;

namespace NodeNet
{
    public class ReadableStream : EventEmitter
    {
        public ReadableStream()
        {
            AddSupportedEvents("data");
        }
    }
}
