using System;

namespace Libraries.Themes
{
    /// <summary>
    /// Vertical part of anchor
    /// </summary>
    [FlagsAttribute]
    public enum AnchorY
    {
        /// <summary>
        /// Anchored to top
        /// </summary>
        Top = 32,
        /// <summary>
        /// Anchored to middle
        /// </summary>
        Middle = 16,
        /// <summary>
        /// Anchored to bottom
        /// </summary>
        Bottom = 8
    }

    /// <summary>
    /// Horizontal part of anchor
    /// </summary>
    [FlagsAttribute]
    public enum AnchorX
    {
        /// <summary>
        /// Anchored to left
        /// </summary>
        Left = 1,
        /// <summary>
        /// Anchored to center
        /// </summary>
        Center = 2,
        /// <summary>
        /// Anchored to right
        /// </summary>
        Right = 4,

    }

    /// <summary>
    ///    Combination of both vertical and horizontal part of anchor which makes together the full anchor description
    /// </summary>
    public enum AnchorXY
    { 
        /// <summary>
        /// Zero has neither an X nor a Y bit, so it matches no anchor part.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// X bits (1, 2, 4) and Y bits (8, 16, 32) never overlap, so each combination is unique;
        /// LeftBottom is 1 | 8 = 9.
        /// </summary>
        LeftBottom = (int)AnchorX.Left | (int)AnchorY.Bottom,
        LeftMiddle = (int)AnchorX.Left | (int)AnchorY.Middle,
        LeftTop = (int)AnchorX.Left | (int)AnchorY.Top,

        CenterBottom = (int)AnchorX.Center | (int)AnchorY.Bottom,
        /// <summary>
        /// CenterMiddle is 2 | 16 = 18; masking with 7 gives the X part and with 56 the Y part.
        /// </summary>
        CenterMiddle = (int)AnchorX.Center | (int)AnchorY.Middle,
        CenterTop = (int)AnchorX.Center | (int)AnchorY.Top,

        RightBottom = (int)AnchorX.Right | (int)AnchorY.Bottom,
        RightMiddle = (int)AnchorX.Right | (int)AnchorY.Middle,
        /// <summary>
        /// RightTop is 4 | 32 = 36, the largest value.
        /// </summary>
        RightTop = (int)AnchorX.Right | (int)AnchorY.Top
    }
}
