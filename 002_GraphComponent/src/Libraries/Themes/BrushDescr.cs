using System.Drawing;
using Libraries.Serialization;
using Libraries.Cryptography;

namespace Libraries.Themes
{
	/// <summary>
	/// Describes solid brush
	/// </summary>
	public class BrushDescr : ISerializer
	{
		/// @cond HIDDEN_FROM_SHADOW
		protected Color _color;
		/// <summary>
		/// Set by CreateBrush; afterwards the color cannot change, keeping the hash code stable.
		/// </summary>
		protected bool _locked;
		/// @endcond
		/// <summary>
		/// User defined temporary storage
		/// </summary>
		public Brush Tag;

		const int Version=1;
		/// <summary>
		/// Gets or sets color associated with the brush
		/// </summary>
		public Color Color
		{
			get
			{
				return _color;
			}
			set
			{
				// Changing the color of a cached key would break dictionary lookups.
				if(_locked)throw new System.Exception("Object modification locked");
				_color=value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.BrushDescr"/> class.
		/// </summary>
		/// <param name="Color">The color.</param>
		public BrushDescr(Color Color)
		{
			_color=Color;
		}

		/// <summary>
		/// Clones this instance
		/// </summary>
		/// <returns>Cloned instance</returns>
		public virtual BrushDescr Clone()
		{
			return new BrushDescr(_color);
		}

		/// <summary>
		/// Describes this instance
		/// </summary>
		/// <returns>Description string</returns>
		public override string ToString()
		{
			return string.Format("{0}",_color);
		}

		/// <summary>
		/// Converts brush into pen of same color, width=1, DashStyle=Solid
		/// </summary>
		/// <returns>Pen</returns>
		public virtual PenDescr ToPen()
		{
			// The pen gets width 1 and solid style from the one-argument PenDescr constructor.
			return new PenDescr(_color);
		}

		/// <summary>
		/// Creates brush from descriptor
		/// </summary>
		/// <returns>New brush</returns>
		public virtual Brush CreateBrush()
		{
			// Each descriptor creates one brush; repeated use must go through a cache.
			if(_locked)throw new System.Exception("Brush already created - cached value should be used");
			_locked=true;
			return new SolidBrush(_color);
		}

		/// <summary>
		/// Returns hash code based on values of description properties
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Hashes the color only, matching Equals; subclasses override both.
			return this._color.GetHashCode();
		}

		/// <summary>
		/// Tests if given object is equal to this one
		/// </summary>
		/// <param name="a"></param>
		/// <returns></returns>
		public override bool Equals(object a)
		{
			BrushDescr dsc=a as BrushDescr;
			if(dsc==null)return false;

			// An instance of a subclass passes the cast, so a plain brush and a hatched brush of
			// the same color compare as equal from this side.
			return dsc._color==this._color;
		}

		/// @cond UNDOCUMENTED
		#region ISerializer Members
		protected BrushDescr(){}

		virtual public int GetVersion()
		{
			return Version;
		}

		static readonly int TypeID="GraphComponent.BrushInf".GetHashCode();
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
			// Only the version and the color are stored for a solid brush.
			size+=Serializer.GetSize(_color);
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
		}

		/// <summary>
		/// Deserializes instance
		/// </summary>
		/// <param name="s">Deserializer</param>
		public virtual void DeserializeProperties(Deserializer s)
		{
			// The read order must mirror SerializeProperties; an older version reads no color.
			int ver=s.ReadInt32();if(ver<Version)return;
			_color=s.ReadColor();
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
