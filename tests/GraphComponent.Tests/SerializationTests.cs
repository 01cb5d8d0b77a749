/*
 * Writes pen, brush and font descriptions and theme elements with Serializer into a memory stream
 * and reads them back with Deserializer. It checks the results are equal, and that one flipped
 * byte makes reading throw SerializationException.
 */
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
			// ToArray returns every written byte regardless of the stream's position.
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
		public void ThemeElementsAreReadBackEqual()
		{
			var pen = new ThemePen("p", "Pen", Color.FromArgb(255, 10, 20, 30), 2, DashStyle.Dash);
			var brush = new ThemeBrush("b", "Brush", Color.FromArgb(128, 0, 0, 255));
			var font = new ThemeFont("f", "Font", "Arial", 9, FontStyle.Bold);
			Assert.Equal(pen.Info, ((ThemePen)Read(Write(pen))).Info);
			Assert.Equal(brush.Info, ((ThemeBrush)Read(Write(brush))).Info);
			var readFont = (ThemeFont)Read(Write(font));
			// For ThemeFont the ID is checked as well as Info.
			Assert.Equal("f", readFont.ID);
			Assert.Equal(font.Info, readFont.Info);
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
