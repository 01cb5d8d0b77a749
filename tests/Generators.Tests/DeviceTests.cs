/*
 * Drives the Generators.Device wrappers (DeviceManager, Generator, Channel, calibration and
 * triggers) against a VirtualGenerator and checks each setting by reading it back from the
 * device's own objects. Each test builds its own device. The manager gets that device through
 * VirtualGeneratorsFactory, so UpdateDeviceList finds only it. Test parallelization is turned off
 * for the whole assembly.
 */
using System.Collections.Generic;
using System.Linq;
using Generators.Device;
using GeneratorsDevice;
using GeneratorsLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Generators.Tests
{
	public class DeviceTests
	{
		[Fact]
		public void DeviceManagerListsTheGeneratorAndKeepsIt()
		{
			var device = new VirtualGenerator();
			var manager = new DeviceManager(new VirtualGeneratorsFactory(device));
			manager.UpdateDeviceList();
			Generator generator = manager.Generators.Single();
			Assert.True(device.Initialized);
			Assert.Equal(GeneratorType.VirtualGenerator, generator.Type);
			Assert.Equal(2, manager.Channels.Count());

			// Assert.Same checks reference identity, so a second scan must keep the existing
			// Generator object rather than build a new one for the same device.
			manager.UpdateDeviceList();
			Assert.Same(generator, manager.Generators.Single());
		}

		[Fact]
		public void CloseGeneratorRaisesClosingAndUninitializesTheDevice()
		{
			var device = new VirtualGenerator();
			var manager = new DeviceManager(new VirtualGeneratorsFactory(device));
			manager.UpdateDeviceList();
			Generator generator = manager.Generators.Single();
			var closing = new List<Generator>();
			manager.GeneratorClosing += (s, e) => closing.Add(e.Generator);

			// No channel was enabled in this test, so the generator counts as disabled. The
			// asserts expect one GeneratorClosing event carrying it, an uninitialized device, a
			// disposed wrapper and an empty list.
			manager.CloseAllDisabled();
			Assert.Equal(new[] { generator }, closing);
			Assert.False(device.Initialized);
			Assert.True(generator.Disposed);
			Assert.Empty(manager.Generators);
		}

		[Fact]
		public void ChannelStartsAndClampsItsValues()
		{
			var device = new VirtualGenerator();
			Channel channel = new Generator(device).Channels.First();
			VirtualChannel output = device.Channels[0];

			channel.Enabled = true;
			Assert.True(output.Enabled);
			// The Can* methods judge only the status passed in, so after each step the test passes
			// the device channel's current status.
			Assert.True(channel.CanStart(channel.Status));
			channel.Start(false);
			Assert.True(channel.CanPause(output.GetStatus()));
			Assert.False(channel.CanStart(output.GetStatus()));
			channel.Pause();
			Assert.True(channel.CanStart(output.GetStatus()));
			channel.Stop();
			Assert.False(channel.CanStop(output.GetStatus()));

			// 1e9 is far beyond the channel's limit, and the device must receive exactly
			// ChannlInfo.MaxFreq.
			channel.Frequency = 1e9;
			Assert.Equal(channel.ChannlInfo.MaxFreq, output.GetFrequency());

			// the offset stays in the calibrated range, the amplitude in the span of the range
			channel.Calibration.Min = -1;
			channel.Calibration.Max = 1.5;
			channel.Calibration.Calibrate();
			channel.Offset = 5;
			Assert.Equal(1.5, output.GetOffset());
			channel.Offset = -20;
			Assert.Equal(-1, output.GetOffset());
			channel.Amplitude = 50;
			Assert.Equal(1, output.GetGain());
		}

		[Fact]
		public void CalibrationChangesAreAnnounced()
		{
			var device = new VirtualGenerator();
			ChannelCalibration calibration = new Generator(device).Channels.First().Calibration;
			int changes = 0;
			calibration.CalibrationChanged += (s, e) => changes++;

			// Setting Min and Max raises nothing by itself: only Calibrate counts (1). Reset adds
			// one and restores maxV 10. Calibrate plus Ignored = true add two more, for 4, and
			// Ignored leaves gain 1.
			calibration.Min = -2;
			calibration.Max = 3;
			calibration.Calibrate();
			Assert.Equal(1, changes);
			Assert.Equal(3, calibration.CalibrationData.maxV);
			calibration.ResetCalibration();
			Assert.Equal(2, changes);
			Assert.Equal(10, calibration.CalibrationData.maxV);
			calibration.Calibrate();
			calibration.Ignored = true;
			Assert.Equal(4, changes);
			Assert.Equal(1, calibration.CalibrationData.gain);
		}

		[Fact]
		public void TriggersPassTheirSettingsToTheDevice()
		{
			var device = new VirtualGenerator();
			var generator = new Generator(device);
			int changes = 0;
			generator.TriggerIn.ConfigChanged += (s, e) => changes++;
			// Each of the two setters raises ConfigChanged once, hence the expected count of 2.
			generator.TriggerIn.SyncMode = SyncMode.AC_LOPASS;
			generator.TriggerIn.SyncLevel = 2.5;
			Assert.Equal(SyncMode.AC_LOPASS, device.GetExternalSync().GetSyncMode());
			Assert.Equal(2.5, device.GetExternalSync().GetSyncLevel());
			Assert.Equal(2, changes);

			generator.TriggerOut.Enabled = true;
			// The config is edited as a copy and only reaches the device when it is written back
			// with SetConfig.
			TriggerConfig config = generator.TriggerOut.GetConfig();
			config.period = 0.02;
			config.source = TriggerSource.PulseGenTriggerSource;
			generator.TriggerOut.SetConfig(config);
			Assert.True(device.GetTrigger().GetEnabled());
			Assert.Equal(0.02, device.GetTrigger().GetConfig().period);
			Assert.Equal(TriggerSource.PulseGenTriggerSource, device.GetTrigger().GetConfig().source);
		}
	}
}
