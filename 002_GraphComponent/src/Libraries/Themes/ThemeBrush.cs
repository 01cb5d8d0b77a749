using System;
using System.Drawing;
using Libraries.Serialization;

namespace Libraries.Themes
{
	/// <summary>
	/// Represents brush as a single theme element.
	/// Internally uses <see cref="BrushDescr"/> to make brush
	/// thread safe, cachable and serializable
	/// </summary>
	public class ThemeBrush : ThemeElement
	{
		/// <summary>
		/// Container object
		/// </summary>
		public BrushDescr Info;

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemeBrush"/> class.
		/// </summary>
		/// <param name="color">The color.</param>
		public ThemeBrush(Color color)
			:base(null,"")
		{
			// Constructors without an id pass null id and an empty name to the base.
			this.Info=new BrushDescr(color);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemeBrush"/> class.
		/// </summary>
		/// <param name="inf">The description.</param>
		public ThemeBrush(BrushDescr inf)
			:base(null,"")
		{
			// The description is cloned so later edits by the caller do not reach this element;
			// null inf throws.
			this.Info=inf.Clone();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemeBrush"/> class.
		/// </summary>
		/// <param name="color">The color.</param>
		public ThemeBrush(string id,string name,Color color)
			:base(id,name)
		{
			this.Info=new BrushDescr(color);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemeBrush"/> class.
		/// </summary>
		/// <param name="inf">The description.</param>
		public ThemeBrush(string id,string name,BrushDescr inf)
			:base(id,name)
		{
			this.Info=inf.Clone();
		}

		public override ThemeElement Clone()
		{
			// Passing Info through the constructor clones it, so the copy shares no descriptor.
			return new ThemeBrush(ID,Name,Info);
		}

		public override void CopyFrom(ThemeElement src)
		{
			// Throws InvalidCastException for other element types; only Info is copied.
			ThemeBrush srcp=(ThemeBrush)src;
			this.Info=srcp.Info.Clone();
		}

		public override string ToString()
		{
			return string.Format("{0} ({1})",this._id,this.Info);
		}

		/// @cond UNDOCUMENTED
		#region ISerializer Members
		const int Version=1;
		protected ThemeBrush(){Info=new BrushDescr(Color.Empty);}
		public override int GetVersion()
		{
			return Version;
		}
		static readonly int TypeID="GraphComponent.ThemeBrush".GetHashCode();
		public override int GetTypeId()
		{
			return TypeID;
		}

		public override int GetSize()
		{
			int size=0;
			// Written as base block, then version, then the descriptor's own versioned block.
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
			// An older version keeps the Info set up by construction; Info must not be null here.
			int ver=s.ReadInt32();if(ver<Version)return;
			Info.DeserializeProperties(s);
		}

		#endregion
		/// @endcond
	}
}
