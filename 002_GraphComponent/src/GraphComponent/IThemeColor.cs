/*
 * Theme color giving a GDI+ Color with matching Brush and Pen, plus ColorGrayScale and ColorHallow
 * variants.
 */
using System.Drawing;

namespace GraphComponent
{
	public interface IThemeColor
	{
		Color Color { get; }

		Brush Brush { get; }

		Pen Pen { get; }

		IThemeColor ColorGrayScale { get; }

		IThemeColor ColorHallow { get; }

		string ToString();
	}
}
