/*
 * Each value joins one horizontal and one vertical anchor by OR-ing their bits, which never
 * overlap, so both parts can be recovered. For example LeftTop is 1 | 32 = 33 and RightBottom is 4
 * | 8 = 12; Undefined is zero.
 */
namespace GraphComponent
{
	public enum AnchorXY
	{
		Undefined = 0,
		LeftBottom = (int)AnchorX.Left | (int)AnchorY.Bottom,
		LeftMiddle = (int)AnchorX.Left | (int)AnchorY.Middle,
		LeftTop = (int)AnchorX.Left | (int)AnchorY.Top,

		CenterBottom = (int)AnchorX.Center | (int)AnchorY.Bottom,
		CenterMiddle = (int)AnchorX.Center | (int)AnchorY.Middle,
		CenterTop = (int)AnchorX.Center | (int)AnchorY.Top,

		RightBottom = (int)AnchorX.Right | (int)AnchorY.Bottom,
		RightMiddle = (int)AnchorX.Right | (int)AnchorY.Middle,
		RightTop = (int)AnchorX.Right | (int)AnchorY.Top,
	}
}
