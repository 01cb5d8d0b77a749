/*
 * Vertical anchor bit flags starting at 8, so they never collide with AnchorX.
 */
using System;

namespace GraphComponent
{
	[Flags]
	public enum AnchorY
	{
		Bottom = 8,
		Middle = 16,
		Top = 32,
	}
}
