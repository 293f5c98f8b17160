/*
 * Polls the console for key presses while anything listens and emits each one as a "data" event
 * carrying the key and its character. The worker ends when the process-wide "terminate" event
 * fires.
 */
using System;

namespace NodeNet
{
    public class ConsoleDataArgs : GCallbackArgs
    {
        public ConsoleKeyInfo KeyInfo;
        public string Data;
    }
    public class ConsoleWorker : ProcessWorker
    {
        public ConsoleWorker()
        {
            AddSupportedEvents("data");
            Name = "ConsoleWorker";
            nextPump = 0;
            Node.Events.Listen(this, "terminate", onProcessTerminate);
        }

        private void onProcessTerminate(object unused)
        {
            End();
        }

        private long nextPump;

        /// <summary>
        /// Returns the tick time it next wants to run. That is long.MaxValue with no listeners, 0
        /// right after a key so remaining keys are read at once, and otherwise now plus 20 ms;
        /// redirected input is never read.
        /// </summary>
        public override long Pump()
        {
            if (!HasListeners) return long.MaxValue;
            long now = DateTime.Now.Ticks;
            if (nextPump > now) return nextPump;
            if (Console.IsInputRedirected)
            {
            }
            else
            {
                if (Console.KeyAvailable)
                {
                    ConsoleKeyInfo info = Console.ReadKey(true);
                    ConsoleDataArgs e = new ConsoleDataArgs();
                    e.KeyInfo = info;
                    e.Data = info.KeyChar.ToString();
                    Emit("data", e);
                    return 0;
                }
            }
            nextPump = now + Node.MsToTicks(20);
            return nextPump;
        }
    }
}
