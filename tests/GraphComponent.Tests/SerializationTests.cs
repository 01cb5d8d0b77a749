using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.Serialization;
using Libraries.Serialization;
using Libraries.Themes;
using Xunit;

namespace GraphComponent.Tests
{
	public class SerializationTests
	{
		private static byte[] Write(ISerializer item)
		{
			var stream = new MemoryStream();
			Serializer.Serialize(item, new BinaryWriter(stream));
			return stream.ToArray();
		}

		private static ISerializer Read(byte[] data)
		{
			return Deserializer.Deserialize(new BinaryReader(new MemoryStream(data)));
		}

		[Fact]
		public void ThemeDescriptionsAreReadBackEqual()
		{
			var items = new ISerializer[]
			{
				new PenDescr(Color.FromArgb(255, 200, 10, 20), 2, DashStyle.Dash),
				new BrushDescr(Color.FromArgb(128, 0, 0, 255)),
				new FontDescr("Arial", 9, FontStyle.Bold),
			};
			foreach (var item in items)
				Assert.Equal(item, Read(Write(item)));
		}

		[Fact]
		public void DamagedBlockFailsItsCrcCheck()
		{
			byte[] data = Write(new PenDescr(Color.FromArgb(255, 200, 10, 20), 2, DashStyle.Dash));
			// null flag, type id and length come first; the byte after them is data
			data[1 + 4 + 4 + 2] ^= 0x55;
			Assert.Throws<SerializationException>(() => Read(data));
		}
	}
}
