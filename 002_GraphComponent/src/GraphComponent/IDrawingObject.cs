using System.Drawing;
using Libraries.Drawing;
using Libraries.Themes;

namespace GraphComponent
{
	/// <summary>
	/// Layer of the graph panel an additional drawing object is drawn in
	/// </summary>
	public enum DrawingOrder
	{
		/// <summary>Over the background, under the grid</summary>
		UnderGrid,
		/// <summary>Over the background and grid, under the graphs</summary>
		UnderGraphs,
		/// <summary>Over the graphs, under the cursors and markers</summary>
		OverGraphs,
		/// <summary>Over everything</summary>
		Topmost,
	}

	/// <summary>
	/// Object drawn on the graph panel by the host (see GraphControl.AddAdditionalDrawing)
	/// </summary>
	public interface IDrawingObject
	{
		void Draw(DrawBuffer g, Rectangle clip);
		void UpdateStyleFromTheme(Theme theme);
	}
}
