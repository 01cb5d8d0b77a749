/*
 * Names the three kinds of value a table request can ask for: Min, Average or Max.
 */
namespace GraphComponent
{
	public enum RequestGoal
	{
		Min,
		Average,
		Max,
	}
}
