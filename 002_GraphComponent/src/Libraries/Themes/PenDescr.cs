using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries.Serialization;
using Libraries.Cryptography;

namespace Libraries.Themes
{
	/// <summary>
	/// Describes single pen
	/// </summary>
	public class PenDescr : ISerializer
	{
		/// @cond HIDDEN_FROM_SHADOW
		protected Color _color;
		/// <summary>
		/// Width is not validated; zero or negative values reach the Pen constructor unchanged.
		/// </summary>
		protected float _width;
		protected DashStyle _style;
		/// <summary>
		/// Set once a Pen is created; from then on the descriptor is an immutable cache key.
		/// </summary>
		protected bool _locked;
		/// @endcond
		/// <summary>
		/// User defined temporary storage
		/// </summary>
		public Pen Tag;

		const int Version=1;
		/// <summary>
		/// Gets or sets color associated with the pen
		/// </summary>
		public Color Color
		{
			get
			{
				return _color;
			}
			set
			{
				// Modifying a locked descriptor would change its hash code while it sits in a
				// cache.
				if(_locked)throw new Exception("Object modification locked");
				_color=value;
			}
		}

		/// <summary>
		/// Gets or sets pen width
		/// </summary>
		public float Width
		{
			get
			{
				return _width;
			}
			set
			{
				if(_locked)throw new Exception("Object modification locked");
				_width=value;
			}
		}

		/// <summary>
		/// Gets or sets pen dash style
		/// </summary>
		public DashStyle Style
		{
			get
			{
				return _style;
			}
			set
			{
				if(_locked)throw new Exception("Object modification locked");
				_style=value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.PenDescr"/> class.
		/// </summary>
		/// <param name="color">The color.</param>
		public PenDescr(Color color)
			:this(color,1.0f,DashStyle.Solid)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.PenDescr"/> class.
		/// </summary>
		/// <param name="color">The color.</param>
		/// <param name="width">The width.</param>
		/// <param name="style">The style.</param>
		public PenDescr(Color color,float width,DashStyle style)
		{
			_color=color;
			_width=width;
			_style=style;
		}

		/// <summary>
		/// Clones this instance
		/// </summary>
		/// <returns>Cloned instance</returns>
		public virtual PenDescr Clone()
		{
			// The copy is unlocked and has no Tag, so it can be edited and cached separately.
			return new PenDescr(_color,_width,_style);
		}

		/// <summary>
		/// Converts pen into brush of same color
		/// </summary>
		/// <returns>Brush</returns>
		public virtual BrushDescr ToBrush()
		{
			// Only the color carries over; width and dash style are dropped.
			return new BrushDescr(_color);
		}

		/// <summary>
		/// Creates pen from descriptor
		/// </summary>
		/// <returns>New pen</returns>
		public virtual Pen CreatePen()
		{
			// Each descriptor creates at most one pen; later users must share the cached one via
			// Tag.
			if(_locked)throw new Exception("Pen already created - cached value should be used");
			_locked=true;
			// DashStyle is set after construction because the Pen constructor takes only color and
			// width.
			return new Pen(_color,_width){DashStyle=_style};
		}

		/// <summary>
		/// Describes this instance
		/// </summary>
		/// <returns>Description string</returns>
		public override string ToString()
		{
			return string.Format("{0} W{1}, {2}",this._color,this._width,this._style);
		}

		/// <summary>
		/// Returns hash code based on values of description properties
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Uses the same fields as Equals so equal descriptors land in the same cache bucket.
			return HashCoder.GetHashCode(this._color,this._width,this._style);
		}

		/// <summary>
		/// Tests if given object is equal to this one
		/// </summary>
		/// <param name="a"></param>
		/// <returns></returns>
		public override bool Equals(object a)
		{
			PenDescr dsc=a as PenDescr;
			if(dsc==null)return false;

 			// Color equality compares named-color state as well as ARGB, so a named color and the
 			// same ARGB value are different keys.
 			return dsc._color==this._color &&
				dsc._width==this._width &&
				dsc._style==this._style;
		}

		/// @cond UNDOCUMENTED
		#region ISerializer Members
		protected PenDescr(){}

		virtual public int GetVersion()
		{
			return Version;
		}

		static readonly int TypeID="GraphComponent.PenInf".GetHashCode();
		virtual public int GetTypeId()
		{
			return TypeID;
		}

		/// <summary>
		/// Calculates size of serialized instance
		/// </summary>
		/// <returns>Serialized size</returns>
		public virtual int GetSize()
		{
			int size=0;
			size+=Serializer.GetSize(Version);
			size+=Serializer.GetSize(_color);
			size+=Serializer.GetSize(_width);
			// Dash style is stored as a single byte.
			size+=Serializer.GetSize((byte)_style);
			return size;
		}

		/// <summary>
		/// Serializes instance
		/// </summary>
		/// <param name="s">Serializer</param>
		public virtual void SerializeProperties(Serializer s)
		{
			//Write version
			s.Write(Version);
			s.Write(_color);
			s.Write(_width);
			s.Write((byte)_style);
		}

		/// <summary>
		/// Deserializes instance
		/// </summary>
		/// <param name="s">Deserializer</param>
		public virtual void DeserializeProperties(Deserializer s)
		{
			// The field order must match SerializeProperties exactly; older versions read nothing
			// more.
			int ver=s.ReadInt32();if(ver<Version)return;
			_color=s.ReadColor();
			_width=s.ReadSingle();
			// The byte is cast back without range checks.
			_style=(DashStyle)s.ReadByte();
		}

		/// <summary>
		/// Stube for old framework dependent serializer.
		/// Wraps call to global static serializer.
		/// </summary>
		/// <param name="binWriter">The bin writer.</param>
		public void Serialize(System.IO.BinaryWriter binWriter)
		{
			Serializer.Serialize(this,binWriter);
		}

		#endregion
		/// @endcond
	}
}
