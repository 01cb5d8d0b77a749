using System;
using System.Drawing;
using Libraries.Serialization;
using Libraries.Cryptography;

namespace Libraries.Themes
{
	/// <summary>
	/// Describes font
	/// </summary>
	public class FontDescr : ISerializer
	{
		/// <summary>
		/// Family, size and style are the identity used by Equals, GetHashCode and serialization.
		/// </summary>
		private string _fontFamily;
		private float _fontSize;
		private FontStyle _fontStyle;
		/// @cond HIDDEN_FROM_SHADOW
		protected bool _locked;
		/// @endcond
		/// <summary>
		/// User defined temporary storage
		/// </summary>
		public Font Tag;

		const int Version=1;
		/// <summary>
		/// Gets or sets font family name
		/// </summary>
		public string FontFamily
		{
			get
			{
				return _fontFamily;
			}
			set
			{
				// Locked descriptors are cache keys; changing one would corrupt the dictionary
				// lookup.
				if(_locked)throw new Exception("Object modification locked");
				if(value==null)throw new ArgumentNullException();
				_fontFamily=value;
			}
		}

		/// <summary>
		/// Gets or sets font size
		/// </summary>
		public float FontSize
		{
			get
			{
				return _fontSize;
			}
			set
			{
				if(_locked)throw new Exception("Object modification locked");
				// Zero or negative sizes are rejected here and in the constructor, so a created
				// font always has a positive size.
				if(value<=0)throw new ArgumentOutOfRangeException();
				_fontSize=value;
			}
		}

		/// <summary>
		/// Gest or sets font style
		/// </summary>
		public FontStyle FontStyle
		{
			get
			{
				return _fontStyle;
			}
			set
			{
				if(_locked)throw new Exception("Object modification locked");
				_fontStyle=value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.FontDescr"/> class
		/// with specified font sample as prototype.
		/// </summary>
		/// <param name="fontSample">The font sample.</param>
		public FontDescr(Font fontSample)
			:this(fontSample.FontFamily.Name,fontSample.Size,fontSample.Style)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.FontDescr"/> class.
		/// </summary>
		/// <param name="fontFamilyName">Name of the font family.</param>
		/// <param name="fontSize">Size of the font.</param>
		/// <param name="fontStyle">The font style.</param>
		public FontDescr(string fontFamilyName,float fontSize,FontStyle fontStyle)
		{
			if(fontFamilyName==null)throw new ArgumentNullException("fontFamilyName");
			if(fontSize<=0)throw new ArgumentOutOfRangeException("fontSize");
			_fontFamily=fontFamilyName;
			_fontSize=fontSize;
			_fontStyle=fontStyle;
		}

		/// <summary>
		/// Clones this instance
		/// </summary>
		/// <returns>Cloned instance</returns>
		public virtual FontDescr Clone()
		{
			return new FontDescr(_fontFamily,_fontSize,_fontStyle);
		}

		/// <summary>
		/// Describes this instance
		/// </summary>
		/// <returns>Description string</returns>
		public override string ToString()
		{
			return string.Format("{0}, H{1}, {2}",this._fontFamily,this._fontSize,this._fontStyle);
		}

		/// <summary>
		/// Creates font from descriptor
		/// </summary>
		/// <returns>New font</returns>
		public virtual Font CreateFont()
		{
			// A descriptor may produce only one font; further requests must go through a cache and
			// Tag.
			if(_locked)throw new Exception("Font already created - cached value should be used");
			_locked=true;
			// Size is in points, e.g. 8.0 means 8 pt regardless of screen DPI.
			return new Font(_fontFamily,_fontSize,_fontStyle,GraphicsUnit.Point);
		}

		/// <summary>
		/// Returns hash code based on values of description properties
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Must agree with Equals: same three fields, so equal descriptors share a cache slot.
			return HashCoder.GetHashCode(this._fontSize,this._fontStyle,this._fontFamily);
		}

		/// <summary>
		/// Tests if given object is equal to this one
		/// </summary>
		/// <param name="a"></param>
		/// <returns></returns>
		public override bool Equals(object a)
		{
			FontDescr dsc=a as FontDescr;
			if(dsc==null)return false;

			return dsc._fontSize==this._fontSize &&
				dsc._fontStyle==this._fontStyle &&
					dsc._fontFamily==this._fontFamily;
		}

		/// @cond UNDOCUMENTED
		#region ISerializer Members
		protected FontDescr(){}

		virtual public int GetVersion()
		{
			return Version;
		}

		/// <summary>
		/// String hash codes are not guaranteed stable across runtimes, so this id may differ
		/// between processes or platforms.
		/// </summary>
		static readonly int TypeID="GraphComponent.FontInf".GetHashCode();
		public virtual int GetTypeId()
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
			size+=Serializer.GetSize(_fontFamily);
			size+=Serializer.GetSize(_fontSize);
			// Style is stored as one byte; all FontStyle flags fit in the low bits.
			size+=Serializer.GetSize((byte)_fontStyle);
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
			s.Write(_fontFamily);
			s.Write(_fontSize);
			s.Write((byte)_fontStyle);
		}

		/// <summary>
		/// Deserializes instance
		/// </summary>
		/// <param name="s">Deserializer</param>
		public virtual void DeserializeProperties(Deserializer s)
		{
			// Older versions leave the fields untouched and read nothing further; the read order
			// must match SerializeProperties.
			int ver=s.ReadInt32();if(ver<Version)return;
			_fontFamily=s.ReadString();
			_fontSize=s.ReadSingle();
			// Byte is cast back without validation; unknown bits pass through to the style.
			_fontStyle=(FontStyle)s.ReadByte();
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
