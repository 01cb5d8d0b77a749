/*
 * Saves one generator's settings into a Bundle file and loads them into a fresh generator. Also
 * checks that Bundle.Load refuses a JSON $type outside its allowed set. Both tests use a temp file
 * that the finally block deletes.
 */
using System.IO;
using System.Linq;
using Generators.Configuration;
using Generators.Device;
using GeneratorsDevice;
using GeneratorsLib;
using Newtonsoft.Json;
using Xunit;

namespace Generators.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void GeneratorSettingsSurviveTheConfigFile()
		{
			string file = Path.GetTempFileName();
			try
			{
				var generator = new Generator(new VirtualGenerator());
				Channel channel = generator.Channels.First();
				channel.Enabled = true;
				channel.Frequency = 1234;
				channel.StartSource = StartSource.ExternalStart;
				generator.TriggerIn.SyncLevel = -3;
				var config = new Bundle();
				// Settings go into a sub-bundle keyed by the generator type name, and the load at
				// 403 reads the same key.
				generator.SaveSettings(config.GetBundle(generator.Type.ToString()));
				config.Save(file);

				var restored = new Generator(new VirtualGenerator());
				Channel restoredChannel = restored.Channels.First();
				// The restored channel is enabled to match the saved one before the settings are
				// loaded into it.
				restoredChannel.Enabled = true;
				restored.LoadSettings(Bundle.Load(file).GetBundle(restored.Type.ToString()));
				Assert.Equal(1234, restoredChannel.Frequency);
				Assert.Equal(StartSource.ExternalStart, restoredChannel.StartSource);
				Assert.Equal(-3, restored.TriggerIn.SyncLevel);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void LoadRefusesATypeOutsideTheAllowedSet()
		{
			string file = Path.GetTempFileName();
			try
			{
				// The inner $type names System.IO.FileInfo, and Load must throw
				// JsonSerializationException instead of creating it.
				File.WriteAllText(file, "{\"$type\": \"Generators.Configuration.Bundle, Generators\", \"_objects\": {\"$type\": \"System.IO.FileInfo, mscorlib\", \"OriginalPath\": \"x\"}}");
				Assert.Throws<JsonSerializationException>(() => Bundle.Load(file));
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
