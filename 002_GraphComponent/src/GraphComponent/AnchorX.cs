/*
 * Horizontal anchor bit flags (1, 2, 4), kept apart from AnchorY's bits.
 */
using System;

namespace GraphComponent
{
	[Flags]
	public enum AnchorX
	{
		Left = 1,
		Center = 2,
		Right = 4,
	}
}
