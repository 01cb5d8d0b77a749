using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries.Drawing;
using Libraries.Themes;
using System.Windows.Forms;
using System.Collections.Generic;

namespace GraphComponent
{
	#region XLabelPixelated

	/// <summary>
	/// X Axis label
	/// Axis has many labels (from start "|________" to end "_______|")
	/// Sample: SEP-16 (with ruler "|")|Y12 Q4|OCT-16 (with ruler "|")|Y13 Q1|NOV-16 (with ruler "|")|Y13 Q2
	/// </summary>
	[DebuggerDisplay("{Row}:({Left},{Right}) {Caption}")]
	public class XLabelPixelated : IComparable<XLabelPixelated>
	{
		#region Private data

		/// <summary>
		/// Shared by all labels; Draw sets its alignment before each use, so every label draws with
		/// centred text.
		/// </summary>
		private static readonly StringFormat _format = new StringFormat(StringFormatFlags.NoWrap);

		// Minimal width to show text instead of a line
		private const float MinWidth = 7f;

		#endregion

		#region Constructor

		/// <summary>
		/// Instance consts
		/// </summary>
		public readonly string Caption;
		public readonly int Left, Right;

		/// <summary>
		/// Instance validation
		/// </summary>
		public int Row;

		public FontDescr Font;
		public PenDescr Pen;

		// Helper object to be able to refill brush from pen quickly
		private readonly BrushDescrModif _brushModif = BrushDescrModif.CreateBrushFromPenModif();

		public XLabelPixelated(string caption, int left, int right)
		{
			Caption = caption;
			// Arguments may come in either order; Left always ends up the smaller and Right the
			// larger.
			Left = Math.Min(left, right);
			Right = Math.Max(left, right);
		}

		#endregion

		#region Styles
		private static FontDescr DefaultFont
		{
			get { return GraphControl.DefaultTheme.FindElementByID<ThemeFont>(GraphControlTheme.XAxisLabelsFontID).Info; }
		}

		private static PenDescr DefaultPen
		{
			get { return GraphControl.DefaultTheme.GetXAxisLabelColor(0).Info; }
		}
		#endregion

		public void Draw(DrawBuffer g, Rectangle clip, Rectangle rect)
		{
			// Assume that left border is greater const
			// Right border offset always makes range shorter
			// So, when range is so short that Left==Right
			// those values work: Left==Right==Using Left

			int clipLeft = clip.Left, clipRight = clip.Right;
			int left = rect.Left, right = rect.Right, top = rect.Top, bottom = rect.Bottom;
			// Vertical centre, rounding halves upward: top 10 and bottom 21 give 16.
			int middle = (int)((top + bottom + 1) / 2);

			// An unset Font or Pen falls back to the theme defaults, read again on each draw.
			FontDescr font = Font ?? DefaultFont;
			PenDescr pen = Pen ?? DefaultPen;
			var brush = _brushModif.GetBrush(pen);

			// Draw ruler line value markers "|" in the axis
			if (left >= clipLeft) g.DrawLine(pen, left, top, left, bottom);
			if (right <= clipRight) g.DrawLine(pen, right, top, right, bottom);

			int cl = Math.Max(left, clipLeft);
			int cr = Math.Min(right, clipRight);

			// Do not draw if there is not enough space
			if (cr - cl < 2) return;

			// Space between the two rulers: left 100 and right 160 leave 59 pixels.
			float textWidth = right - left - 1;
			string text = "";
			// Do not calculate size for 1-2 symbols, we do not show single chars anyway
			if (textWidth >= MinWidth)
				text = GetShortText(g, font, Caption, ref textWidth);

			// Draw line if the label is too short to real text
			if (textWidth < MinWidth)
			{
				g.DrawLine(pen, left, middle, right, middle);
				return;
			}

			int hw = (int)(textWidth / 2);
			int middleX = (int)((left + right) / 2);

			// Sample: SEP-16 (with ruler "|")|Y12 Q4
			// Draw a label at the middle position, in range from middle of right half of the left label
			// to the middle of the left half of the right label

			// Compare the ends of text to clipped range ends, to see if we need to draw a line
			// to the clip rect boundaries. If center of text is outside the clip range,
			// the text borders are beyond any range borders too.
			if (middleX < clipLeft + hw)
				middleX = Math.Min(clipLeft + hw, cr - hw);
			else if (middleX > clipRight - hw)
				middleX = Math.Max(clipRight - hw, cl + hw);

			// The text spans hw on each side of middleX. For a label from -100 to 150, clipped to
			// 0..200, with 60 pixels of text, middleX moves from 25 to 30, so the text covers 0 to
			// 60.
			int leftTestX = middleX - hw, rightTestX = middleX + hw;
			_format.Alignment = _format.LineAlignment = StringAlignment.Center;

			g.DrawString(text, font, brush, middleX + 1, middle, _format);

			// Draw the lines to the ends of available space, if text label has not reached it
			if (cl + 1 < leftTestX) g.DrawLine(pen, cl + 1, middle, leftTestX, middle);
			// The filler lines stop one pixel inside the clipped range, so they leave the ends of
			// that range undrawn.
			if (cr - 1 > rightTestX) g.DrawLine(pen, cr - 1, middle, rightTestX, middle);
		}

		/// <summary>
		/// Returns the caption cut to fit and sets textWidth to its measured width, or to 0 when
		/// nothing is left. Only the text before the first line break is kept, with "..." added.
		/// </summary>
		private static string GetShortText(DrawBuffer g, FontDescr font, string text, ref float textWidth)
		{
			if (string.IsNullOrEmpty(text))
				return string.Empty;

			float maxWidth = textWidth;
			bool hasEllipsis = false;
			int blankIndex = text.IndexOfAny("\r\n".ToCharArray());
			if (blankIndex != -1)
			{
				text = text.Substring(0, blankIndex) + "...";
				hasEllipsis = true;
			}

			// Each pass drops the character just before the ellipsis, so "ABCDE..." becomes
			// "ABCD...". Once the text is shorter than four characters, they go from the front, so
			// it ends empty at worst and the loop always stops.
			while (true)
			{
				if (string.IsNullOrEmpty(text))
				{
					textWidth = 0;
					break;
				}
				textWidth = g.MeasureString(text, font).Width;
				// A width of zero or less means no limit.
				if (textWidth < maxWidth || maxWidth <= 0)
					break;
				if (!hasEllipsis)
				{
					text += "...";
					hasEllipsis = true;
				}
				// For very short text, do not remove last 4 chars - it has been tried and failed
				if (text.Length < 4)
					text = text.Remove(0, 1);
				else
					text = text.Remove(text.Length - 4, 1);
			}

			return text;
		} // GetShortText

		#region IComparable<XLabelPixelated> interface

		/// <summary>
		/// Orders by Row, then by range. Overlapping ranges compare equal and touching ones do not,
		/// so the order is only consistent when labels in one row do not overlap.
		/// </summary>
		public int CompareTo(XLabelPixelated other)
		{
			int c = Row.CompareTo(other.Row);
			if (c != 0) return c;

			// We check if the other ends before this starts
			if (Left >= other.Right) return 1;

			// We check if the other starts after this ends
			// This check also helps when this.Right == other.Left - compare false
			if (Right <= other.Left) return -1;

			return 0;
		}
		#endregion

		public static XLabelPixelated CreateSearchTemplate(int x, int row)
		{
			// Zero-width range at x. It compares equal only to a label in the same row with Left <
			// x < Right.
			return new XLabelPixelated(null, x, x) { Row = row};
		}

	} // class XLabelPixelated
	#endregion
}
