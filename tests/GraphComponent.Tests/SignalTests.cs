using System.Collections.Generic;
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
				Assert.Equal(100u, signal.AddSamples(10, 0.1, samples));
				Assert.Equal(100, signal.PointsCnt);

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
	}
}
