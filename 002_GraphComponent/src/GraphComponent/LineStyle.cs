namespace GraphComponent
{
	/// <summary>
	/// How a plotter joins the points of a signal
	/// </summary>
	public enum LineStyle
	{
		Undefined,
		/// <summary>Points only</summary>
		None,
		Linear,
		/// <summary>Lines with the points marked</summary>
		LinearDotted,
		/// <summary>Lines, with the points marked when they lie far enough apart</summary>
		LinearAutoDotted,
		Stepwise,
		/// <summary>Plain line, drawn as Linear</summary>
		Solid = Linear,
		/// <summary>Line of a dashed pen, drawn as Linear</summary>
		Dash = Linear,
	}
}
