using System;
using System.Drawing;
using Libraries.Serialization;
using System.Drawing.Drawing2D;

namespace Libraries.Themes
{
	/// <summary>
	/// Represents pen as single theme element.
	/// Internally uses <see cref="PenDescr"/> as thread safe, cacheable and serializable entity.
	/// </summary>
	public class ThemePen : ThemeElement
	{
		/// <summary>
		/// Container object
		/// </summary>
		public PenDescr Info;

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemePen"/> class.
		/// </summary>
		/// <param name="color">The color.</param>
		public ThemePen(Color color)
			:base(null,"")
		{
			// Default pen is width 1 and solid, matching the other short constructors.
			this.Info=new PenDescr(color,1,DashStyle.Solid);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemePen"/> class.
		/// </summary>
		/// <param name="id">The unique ID of the pen.</param>
		/// <param name="name">The display name of the pen.</param>
		/// <param name="color">The color.</param>
		public ThemePen(string id,string name,Color color)
			:this(id,name,color,1.0f,DashStyle.Solid)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemePen"/> class.
		/// </summary>
		/// <param name="id">The unique ID of the pen.</param>
		/// <param name="name">The display name of the pen.</param>
		/// <param name="color">The color.</param>
		/// <param name="width">The width.</param>
		public ThemePen(string id,string name,Color color,float width)
			:this(id,name,color,width,DashStyle.Solid)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemePen"/> class.
		/// </summary>
		/// <param name="id">The unique ID of the pen.</param>
		/// <param name="name">The display name of the pen.</param>
		/// <param name="color">The color.</param>
		/// <param name="width">The width.</param>
		/// <param name="style">The dash style.</param>
		public ThemePen(string id,string name,Color color,float width,DashStyle style)
			:base(id,name)
		{
			// Width and style are not checked here; PenDescr accepts any values.
			this.Info=new PenDescr(color,width,style);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.ThemePen"/> class.
		/// </summary>
		/// <param name="id">The unique ID of the pen.</param>
		/// <param name="name">The display name of the pen.</param>
		/// <param name="info">The pen description.</param>
		public ThemePen(string id,string name,PenDescr info)
			:base(id,name)
		{
			// Cloned so the caller's descriptor, possibly locked, is never shared.
			this.Info=info.Clone();
		}

		public override ThemeElement Clone()
		{
			// Info is cloned by the constructor, which also keeps its real type through the
			// virtual Clone.
			return new ThemePen(ID,Name,Info);
		}

		public override void CopyFrom(ThemeElement src)
		{
			// Throws InvalidCastException for other element types; ID and name are kept.
			ThemePen srcp=(ThemePen)src;
			this.Info=srcp.Info.Clone();
		}

		public override string ToString()
		{
			return string.Format("{0} ({1})",this._id,Info);
		}

		/// @cond UNDOCUMENTED
		#region ISerializer Members
		const int Version=1;
		protected ThemePen(){Info=new PenDescr(Color.Empty);}
		public override int GetVersion()
		{
			return Version;
		}
		static readonly int TypeID="GraphComponent.ThemePen".GetHashCode();
		public override int GetTypeId()
		{
			return TypeID;
		}

		public override int GetSize()
		{
			int size=0;
			// Order matters: base data, this version, then the pen's own versioned block.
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
			// An older version skips the pen data and keeps the constructed Info.
			int ver=s.ReadInt32();if(ver<Version)return;
			Info.DeserializeProperties(s);
		}

		#endregion
		/// @endcond
	}
}
