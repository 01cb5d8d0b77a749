/*
 * Holds grid display settings, and the copy constructor copies all four fields from a template.
 */
namespace GraphComponent
{
	public class GraphGrid
	{
		public bool Visible			= true;
		public int GridStep		= 50;
		public int CrossSize;
		public int TickSize;

		public GraphGrid()
		{
		}

		public GraphGrid(GraphGrid template)
		{
			Visible		= template.Visible;
			CrossSize	= template.CrossSize;
			TickSize	= template.TickSize;
			GridStep	= template.GridStep;
		}
	}
}
