namespace GraphComponent.Graph.SightPoint
{
	/// <summary>
	/// Side of the sight point at which a graph's value was taken
	/// </summary>
	public enum SightPointVector
	{
		None,
		Undefined,
		Left,
		Right,
	}
}
