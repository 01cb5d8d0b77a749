/*
 * Describes a font by family, point size and style, and builds the real Font only when Font is
 * first read. That instance is cached until the description changes or the element is disposed.
 * The static default font is shared: it is the only caller-supplied Font kept directly, and
 * _ClearFont never disposes it. GetHeight caches a pixel height for the last dpi, and clearing the
 * font resets that cache.
 */
using System;
using System.Drawing;

namespace GraphComponent
{
	public class ThemeFont : ThemeElement
	{
		private Font _font;
		private string _fontFamily;
		private float _fontSize;
		private FontStyle _fontStyle;

		private int _height;
		private float _dpi;

		private static readonly Font _defaultFont = new Font("Tahoma", 8, FontStyle.Regular);

		public ThemeFont(Font font) : this(null, null, font) { }

		public ThemeFont(string id, string name, string fontFamilyName, float fontSize, FontStyle fontStyle)
			: base(id, name)
		{
			if(fontFamilyName == null)
				throw new ArgumentNullException("fontFamilyName");
			if(fontSize <= 0.0)
				throw new ArgumentOutOfRangeException("fontSize");

			_fontFamily = fontFamilyName;
			_fontSize = fontSize;
			_fontStyle = fontStyle;
		}

		public ThemeFont(string id, string name, Font font)
			: base(id, name)
		{
			if(font == null)
				throw new ArgumentNullException();

			// Other fonts are not held, so the caller keeps ownership of them, and a matching font
			// is rebuilt from the description on demand.
			if(font == _defaultFont)
				_font = font;

			_fontFamily = font.FontFamily.Name;
			_fontSize = font.SizeInPoints;
			_fontStyle = font.Style;
		}

		public ThemeFont( ThemeFont template )
			: base( template )
		{
			if(template == null)
				throw new ArgumentNullException("template");

			if(template._font == _defaultFont)
				_font = template._font;

			_fontFamily = template._fontFamily;
			_fontSize = template._fontSize;
			_fontStyle = template._fontStyle;
		}

		public override ThemeElement Clone()
		{
			if(_disposed)
				throw new ObjectDisposedException(Name);

			return new ThemeFont(this);
		}

		public override void CopyFrom(ThemeElement src)
		{
			ThemeFont srcFont = src as ThemeFont;
			if( srcFont == null )
				throw new ArgumentException("Not allowed type for src", "src");

			Font = srcFont.Font;
		}

		public static Font DefaultFont
		{
			get { return _defaultFont; }
		}

        public Font Font
		{
			get
			{
				// After disposal the shared default is returned and no new font is built.
				if(_disposed)
					return DefaultFont;
					
				if(_font == null)
					_font = new Font(_fontFamily, _fontSize, _fontStyle, GraphicsUnit.Point);

				return _font;
			}
			set
			{
				if(_disposed)
					return;

				if(value == null)
					throw new ArgumentNullException();
					
				// If no font has been built yet, Equals against null is false, so the description
				// is replaced.
				if(value.Equals(_font))
					return;

				// The old cached font is disposed, unless it is the default. The new font is
				// rebuilt on the next read.
				_ClearFont();

				if(value == _defaultFont)
					_font = value;
				
				_fontFamily = value.FontFamily.Name;
				_fontSize = value.SizeInPoints;
				_fontStyle = value.Style;

				_modified = true;
			}
		}

		private void _ClearFont()
		{
			if(_font != null && _font != _defaultFont)
				_font.Dispose();
			_font = null;
			// Zero makes the next GetHeight call with a nonzero dpi recompute from the new font.
			_dpi = 0;
		}

		public override void Dispose()
		{
			base.Dispose();
			_ClearFont();
		}

		public string FontFamilyName
		{
			get { return _fontFamily; }
		} 

		public float FontSize
		{
			get { return _fontSize; }
		} 

		public FontStyle FontStyle
		{
			get { return _fontStyle; }
		}

		public override string ToString()
		{
			return string.Format( "{0} ({1})", _id, _font );
		}

		/// <summary>
		/// Recomputes only when dpi differs from the last call. For example, at 96 dpi a height of
		/// 13.2 becomes 14, and later calls at 96 return 14 from the cache.
		/// </summary>
		public int GetHeight(float dpi)
		{
			if(_dpi != dpi)
			{
				_dpi = dpi;
				_height = (int)System.Math.Ceiling( Font.GetHeight(dpi) );
			}

			return _height;
		}

		#region Serializable

		private const int Version = 1;
		private static readonly int TypeID = "GraphComponent.ThemeFont".GetHashCode();

		protected ThemeFont() {}
		public override int GetVersion() { return Version; }
		public override int GetTypeId() { return TypeID; }

		public override int GetSize()
		{
			return base.GetSize()
				+ Serializer.GetSize(Version)
				+ Serializer.GetSize(_fontFamily)
				+ Serializer.GetSize(_fontSize)
				+ Serializer.GetSize((int)_fontStyle);
		}

		public override void SerializeProperties(Serializer s)
		{
			base.SerializeProperties(s);
			s.Write(Version);
			s.Write(_fontFamily);
			s.Write(_fontSize);
			s.Write((int)_fontStyle);
		}

		public override void DeserializeProperties(Deserializer s)
		{
			base.DeserializeProperties(s);
			// Font fields are read only when the stored version is at least 1, and the style is
			// stored as its int value.
			if(s.ReadInt32() >= Version)
			{
				_fontFamily = s.ReadString();
				_fontSize = s.ReadSingle();
				_fontStyle = (FontStyle)s.ReadInt32();
			}
		}
		#endregion
	}
}
