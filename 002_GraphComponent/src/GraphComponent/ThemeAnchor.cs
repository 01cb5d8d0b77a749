/*
 * Stores an anchor value as a named theme element that can be cloned, copied and serialized after
 * the base fields. Changing Anchor sets Modified only when the value differs and the element is
 * not disposed.
 */
namespace GraphComponent
{
	public class ThemeAnchor : ThemeElement
	{
		private AnchorXY _anchor;

		public ThemeAnchor(string id, string name, AnchorXY anchor)
			: base(id, name)
		{
			_anchor = anchor;
		}

		/// <summary>
		/// Calls the base id/name constructor, so the copy starts unmodified even when the template
		/// was modified.
		/// </summary>
		public ThemeAnchor(ThemeAnchor template)
			: base(template._id, template._name)
		{ 
			_anchor = template._anchor; 
		}

		public override ThemeElement Clone()
		{
			return new ThemeAnchor(this);
		}

		public override void CopyFrom(ThemeElement src)
		{
			ThemeAnchor srcAnchor = src as ThemeAnchor;
			if(srcAnchor == null)
				throw new System.ArgumentException( "Not allowed type for src", "src" );

			// Assigning through the property keeps the disposed check and the modified tracking.
			Anchor = srcAnchor.Anchor;
		}

		public AnchorXY Anchor
		{
			get { return _anchor; }
			set
			{
				if(!_disposed && _anchor != value)
				{
					_anchor = value;
					_modified = true;
				}
			}
		}

		#region Serializable

		private const int Version = 1;
		private static readonly int TypeID = "GraphComponent.ThemeAnchor".GetHashCode();

		protected ThemeAnchor() {}
		public override int GetVersion() { return Version; }
		public override int GetTypeId() { return TypeID; }

		public override int GetSize()
		{
			return base.GetSize()
				+ Serializer.GetSize(Version)
				+ Serializer.GetSize((int)_anchor);
		}

		public override void SerializeProperties(Serializer s)
		{
			base.SerializeProperties(s);
			s.Write(Version);
			s.Write((int)_anchor);
		}

		public override void DeserializeProperties(Deserializer s)
		{
			base.DeserializeProperties(s);
			// The anchor int is read only when the stored version is at least 1, and the base
			// fields have already been read.
			if(s.ReadInt32() >= Version)
			{
				_anchor = (AnchorXY)s.ReadInt32();
			}
		}
		#endregion
	}
}
