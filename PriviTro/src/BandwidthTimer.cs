/*
 * Keeps a sliding window of timestamped counts as a singly linked list, appending at lastSample
 * and dropping expired entries from firstSample. It reports minimum, maximum, sample count and a
 * per-second rate. Expired samples are removed only inside AddSample, so queries see the window as
 * of the last add.
 */
using System;
using System.Linq;
using NodeNet;

namespace PriviTro
{
	public class BandwidthTimerSample
	{
		public BandwidthTimerSample Next;
		public long Tick;
		public int Count;
	}

	public class BandwidthTimer
	{
		private BandwidthTimerSample firstSample;
		private BandwidthTimerSample lastSample;
		private int nSamples;
		public int DurationMs;

		public BandwidthTimer(int durationMs)
		{
			DurationMs=durationMs;
		}

		private void Prune()
		{
			var expiredMs=Node.TickCount-Node.MsToTicks(DurationMs);
			for(;;){
				if(firstSample==null) break;
				if(firstSample.Tick>=expiredMs)return;
				firstSample=firstSample.Next;
				Node.Log("Prune","Prune");
				nSamples--;
			}
			// Reached only once the list is empty, so the tail is cleared and the next add
			// restarts the list at firstSample.
			lastSample=null;
		}

		public void AddSample(int count)
		{
			Prune();
			var s=new BandwidthTimerSample();
			if(lastSample==null){
				firstSample=s;
			}else{
				lastSample.Next=s;
			}
			lastSample=s;
			s.Tick=Node.TickCount;
			s.Count=count;
			nSamples++;
		}

		public int GetMin()
		{
			int currMin=Int32.MaxValue;
			var s=firstSample;
			// An empty window returns Int32.MinValue here and Int32.MaxValue from GetMax.
			if(s==null)return Int32.MinValue;
			for(;s!=null;s=s.Next){
				if(s.Count<currMin)currMin=s.Count;
			}
			return currMin;
		}

		public int GetMax()
		{
			int currMax=Int32.MinValue;
			var s=firstSample;
			if(s==null)return Int32.MaxValue;
			for(;s!=null;s=s.Next){
				if(s.Count>currMax)currMax=s.Count;
			}
			return currMax;
		}

		public int GetCount()
		{
			return nSamples;
		}

		public int GetAverage()
		{
			int count=0;
			long total=0;
			if(firstSample==null)return 0;
			for(var s=firstSample;s!=null;s=s.Next){
				count++;
				total=total+s.Count;
			}

			Assert.AreEqual(nSamples,count);
			// The rate is the sum over the span from the oldest to the newest sample, scaled to
			// per second: 5000 over 2000 ms gives 2500. A single sample has zero span and returns
			// 0.
			int totalTime=Node.TicksToMs(lastSample.Tick-firstSample.Tick);
			if(totalTime==0)return 0;

			int average=(int)(total*1000/totalTime);
			Node.Log("GetAverage "+total.ToString()+" / "+count.ToString()+" = "+average.ToString()+"  or "+(average/5).ToString(),"GetAverage");
			return average;
		}
	}
}
