/*
 * Timing counter with two modes. Set stores the current tick count in Value. Start and End add
 * each measured interval to Value and keep the longest one in MaxTime. HitCount counts calls to
 * Set and Start; End without a prior Start measures from Temp's old value.
 */
using System;
using System.Net.Sockets;

namespace NodeNet
{
    public class TimingMarker
    {
        public int Type;
        public string Name;
        public long Value;
        public int HitCount;
        public long Temp;
        public long MaxTime;

        public void Set()
        {
            Type = 0;
            Value = Node.TickCount;
            HitCount++;
        }

        public void Start()
        {
            Type = 1;
            Temp = Node.TickCount;
            HitCount++;
        }

        public void End()
        {
            long used = Node.TickCount - Temp;
            Value += used;
            if (used > MaxTime)
                MaxTime = used;
        }

    }
}
