using System;
using System.Drawing;
using Libraries.Serialization;

namespace Libraries.Themes
{
	/// <summary>
	/// Represents font as single theme element.
	/// Internally uses <see cref="FontDescr"/> class
	/// as thread safe and cacheable container.
	/// </summary>
	public class ThemeFont : ThemeElement
	{
		/// <summary>
		/// Shared static instance; if it is ever passed to CreateFont it becomes locked for every
		/// user.
		/// </summary>
		private static readonly FontDescr _defaultFont=new FontDescr("Tahoma",8.0f,FontStyle.Regular);
		/// <summary>
		/// Container object
		/// </summary>
		public FontDescr Info;

		/// <summary>
		/// Default font used when font is not defined or couldn't be created
		/// </summary>
		/// <value>The default font.</value>
		static public FontDescr DefaultFont
		{
			get
			{
				return _defaultFont;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemeFont"/> class.
		/// </summary>
		/// <param name="font">The font sample.</param>
		public ThemeFont(Font font)
			:this(null,null,font)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemeFont"/> class.
		/// </summary>
		/// <param name="id">The unique ID of the font.</param>
		/// <param name="name">The name of the font.</param>
		/// <param name="fontFamilyName">Name of the font family.</param>
		/// <param name="fontSize">Size of the font.</param>
		/// <param name="fontStyle">The font style.</param>
		public ThemeFont(string id, string name,
			 string fontFamilyName, float fontSize, FontStyle fontStyle)
			:base(id,name)
		{
			// Repeats the FontDescr checks so the argument names point at this constructor.
			if(fontFamilyName==null) throw new ArgumentNullException("fontFamilyName");
			if(fontSize<=0) throw new ArgumentOutOfRangeException("fontSize");

			Info=new FontDescr(fontFamilyName,fontSize,fontStyle);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemeFont"/> class.
		/// </summary>
		/// <param name="id">The unique ID of the font.</param>
		/// <param name="name">The name of the font.</param>
		/// <param name="font">The font sample.</param>
		public ThemeFont(string id, string name, Font font)
			:base(id,name)
		{
			if(font==null)throw new ArgumentNullException();
			// Only family name, size and style are taken from the sample; the sample font is not
			// kept.
			Info=new FontDescr(font);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemeFont"/> class.
		/// </summary>
		/// <param name="id">The unique ID of the font.</param>
		/// <param name="name">The name of the font.</param>
		/// <param name="font">The font sample.</param>
		public ThemeFont(string id, string name, FontDescr font)
			:base(id,name)
		{
			if(font==null)throw new ArgumentNullException();
			// Cloned so a locked or shared descriptor from the caller is never modified through
			// this element.
			Info=font.Clone();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemeFont"/> class.
		/// </summary>
		/// <param name="template">The template.</param>
		public ThemeFont(ThemeFont template)
			:base(template)
		{
			if(template==null)throw new ArgumentNullException("template");
			// Clone gives an unlocked copy, so the new element can be edited even if the
			// template's font was created.
			Info=template.Info.Clone();
		}

		public override ThemeElement Clone()
		{
			return new ThemeFont(this);
		}

		public override void CopyFrom(ThemeElement src)
		{
			// Throws InvalidCastException when src is another element type; ID and name are not
			// copied.
			ThemeFont srcp=(ThemeFont)src;
			Info=srcp.Info.Clone();
		}

		public override string ToString()
		{
			return string.Format("{0} ({1})",_id,Info.ToString());
		}

		/// @cond UNDOCUMENTED
		#region ISerializer Members
		const int Version=1;
		protected ThemeFont(){Info=DefaultFont.Clone();}
		public override int GetVersion()
		{
			return Version;
		}
		static readonly int TypeID="GraphComponent.ThemeFont".GetHashCode();
		public override int GetTypeId()
		{
			return TypeID;
		}

		public override int GetSize()
		{
			int size=0;
			// Layout is base data, then this class's version, then the descriptor's own versioned
			// block.
			size+=base.GetSize();
			size+=Serializer.GetSize(Version);
			size+=Info.GetSize();
			return size;
		}

		public override void SerializeProperties(Serializer s)
		{
			base.SerializeProperties(s);
			//Write version
			s.Write(Version);
			Info.SerializeProperties(s);
		}

		public override void DeserializeProperties(Deserializer s)
		{
			base.DeserializeProperties(s);
			// An older version stops here, leaving Info as constructed; Info must already exist
			// before deserializing.
			int ver=s.ReadInt32();if(ver<Version)return;
			Info.DeserializeProperties(s);
		}

		#endregion
		/// @endcond
	}
}
