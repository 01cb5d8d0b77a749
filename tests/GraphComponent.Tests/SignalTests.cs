/*
 * Checks that signals give back their samples and time range. One test uses memory, the other
 * stores fixed-step and free-time signals to files in a temp folder and reopens them. Parallel
 * test runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Libraries.Signals;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GraphComponent.Tests
{
	public class SignalTests
	{
		[Fact]
		public void MemorySignalGivesBackItsSamplesAndTimeRange()
		{
			using (var signal = SignalFixedFreq.CreateNewSignalMemoryBased("s", "g"))
			{
				List<DataSampleFix> samples = Enumerable.Range(0, 100).Select(i => new DataSampleFix(i * 0.5f)).ToList();
				// There are 100 samples starting at time 10 with a 0.1 step. Sample 42 is at 10 +
				// 4.2 = 14.2 with value 42 × 0.5 = 21, and the range ends at 10 + 99 × 0.1 = 19.9.
				Assert.Equal(100u, signal.AddSamples(10, 0.1, samples));
				Assert.Equal(100, signal.PointsCnt);

				// GetTableData fills the array passed by ref, so it can start as null.
				DataSample[] data = null;
				Assert.True(signal.GetTableData(0, 100, ref data));
				Assert.Equal(100, data.Length);
				Assert.Equal(10 + 42 * 0.1, data[42].Time, 9);
				Assert.Equal(21f, data[42].Value);

				RectD range, sensorRange;
				signal.GetDataRange(out range, out sensorRange);
				Assert.Equal(10, range.Left, 9);
				Assert.Equal(19.9, range.Right, 9);
			}
		}
	
		[Fact]
		public void FileSignalsGiveBackTheirSamplesWhenReopened()
		{
			// The file mapper cache is initialized before any file-based signal is created.
			FileMapperCache.Inst.Init();
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			string fixedMask = Path.Combine(dir, "fix{0}.sig"), freeMask = Path.Combine(dir, "free{0}.sig");
			// more points than one layer holds, so the index layers are written too
			const int count = 30000;
			// Times rise by 0.5 with an extra 0, 0.1 or 0.2 in turn. The extra is always below
			// 0.5, so the times stay increasing.
			var free = Enumerable.Range(0, count).Select(i => new DataSample(10 + i * 0.5 + (i % 3) * 0.1, i * 1.5f)).ToList();
			try
			{
				using (var signal = SignalFixedFreq.CreateNewSignal("fix", "g", fixedMask, 0))
				{
					signal.AddSamples(5, 0.01, Enumerable.Range(0, count).Select(i => new DataSampleFix(i * 0.25f)).ToList());
					// Store(true) runs before the signal is disposed, so the files are complete
					// when they are reopened below.
					Assert.True(signal.Store(true));
				}
				using (var signal = SignalFreeTime.CreateNewSignal("free", "g", freeMask, 0))
				{
					signal.AddSamples(new List<DataSample>(free));
					Assert.True(signal.Store(true));
				}
				bool restored;
				DataSample[] data = null;
				using (var signal = SignalFixedFreq.OpenSignal("fix", "g", fixedMask, false, 0, out restored))
				{
					Assert.True(signal.GetTableData(0, count, ref data));
					Assert.Equal(Enumerable.Range(0, count).Select(i => i * 0.25f), data.Select(d => d.Value));
					// The last point is at 5 + 29999 × 0.01 = 304.99.
					Assert.Equal(5 + (count - 1) * 0.01, data[count - 1].Time, 9);
				}
				using (var signal = SignalFreeTime.OpenSignal("free", "g", freeMask, false, 0, out restored))
				{
					Assert.True(signal.GetTableData(0, count, ref data));
					Assert.Equal(free, data);
				}
			}
			finally
			{
				// The recursive delete removes the folder together with every signal file written
				// into it.
				Directory.Delete(dir, true);
			}
		}
	}
}
