using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries.Serialization;
using Libraries.Cryptography;

namespace Libraries.Themes
{
	/// <summary>
	/// Describes hatched brush
	/// </summary>
	public class HatchedBrushDescr : BrushDescr
	{
		/// <summary>
		/// Part of equality, hashing and serialization next to the base color.
		/// </summary>
		private HatchStyle _style;

		const int Version=1;
		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.HatchedBrushDescr"/> class.
		/// </summary>
		/// <param name="color">Color of the brush.</param>
		/// <param name="style">Hatch style of the brush</param>
		public HatchedBrushDescr(Color color,HatchStyle style)
			:base(color)
		{
			// The hatch style is not range-checked.
			_style=style;
		}

		/// <summary>
		/// Clones this instance
		/// </summary>
		/// <returns>Cloned instance</returns>
		public override BrushDescr Clone()
		{
			return new HatchedBrushDescr(_color,_style);
		}

		/// <summary>
		/// Creates brush from descriptor
		/// </summary>
		/// <returns>New brush</returns>
		public override Brush CreateBrush()
		{
			if(_locked)throw new Exception("Brush already created - cached value should be used");
			_locked=true;
			// The foreground is the color; the background is HatchBrush's default.
			return new HatchBrush(_style,_color);
		}

		/// <summary>
		/// Describes this instance
		/// </summary>
		/// <returns>Description string</returns>
		public override string ToString()
		{
			return string.Format("{0} HatchStyle: {1}",_color,_style.ToString());
		}

		/// <summary>
		/// Returns hash code based on values of description properties
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Both the color and the style are hashed, matching Equals.
			return HashCoder.GetHashCode(this._color,this._style);
		}

		/// <summary>
		/// Tests if given object is equal to this one
		/// </summary>
		/// <param name="a"></param>
		/// <returns></returns>
		public override bool Equals(object a)
		{
			HatchedBrushDescr dsc=a as HatchedBrushDescr;
			if(dsc==null)return false;

			// A plain BrushDescr never equals a hatched one from this side.
			return dsc._color==this._color && dsc._style==this._style;
		}

		/// @cond UNDOCUMENTED
		#region ISerializer Members
		protected HatchedBrushDescr(){}

		override public int GetVersion()
		{
			return Version;
		}

		static readonly int TypeID="GraphComponent.HatchedBrushInf".GetHashCode();
		override public int GetTypeId()
		{
			return TypeID;
		}

		/// <summary>
		/// Calculates size of serialized instance
		/// </summary>
		/// <returns>Serialized size</returns>
		public override int GetSize()
		{
			int size=base.GetSize();
			size+=Serializer.GetSize(Version);
			// The style is stored as a full int, unlike the byte used for pen dash styles.
			size+=Serializer.GetSize((int)_style);
			return size;
		}

		/// <summary>
		/// Serializes instance
		/// </summary>
		/// <param name="s">Serializer</param>
		public override void SerializeProperties(Serializer s)
		{
			base.SerializeProperties(s);
			//Write version
			s.Write(Version);
			s.Write((int)_style);
		}

		/// <summary>
		/// Deserializes instance
		/// </summary>
		/// <param name="s">Deserializer</param>
		public override void DeserializeProperties(Deserializer s)
		{
			base.DeserializeProperties(s);
			// The base block is read first; an older version keeps the constructed style.
			int ver=s.ReadInt32();if(ver<Version)return;
			// The int is cast back without validation.
			_style=(HatchStyle)s.ReadInt32();
		}

		#endregion
		/// @endcond
	}
}
