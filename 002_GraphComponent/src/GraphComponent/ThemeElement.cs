/*
 * Base for theme elements that share an id, a name, a modified flag and a disposed flag, while
 * subclasses supply cloning, copying and a type id. Serialization writes a version and then id,
 * name and modified. Subclasses call these base methods first and then add their own versioned
 * fields, so reads must follow the same order as writes.
 */
using System.IO;

namespace GraphComponent
{
	public abstract class ThemeElement : ISerializer, System.IDisposable
	{
		protected string _id;
		protected string _name;
		protected bool _modified;
		protected bool _disposed;

		public abstract ThemeElement Clone();

		public abstract void CopyFrom( ThemeElement src );

		public string ID { get { return _id; } }
		public string Name { get { return _name; } }

		protected ThemeElement( string id, string name )
		{
			_id = id;
			_name = name;
			_modified = false;
		}

		protected ThemeElement( ThemeElement template )
		{
			_id = template._id;
			_name = template._name;
			_modified = template._modified;
		}

		public bool Modified
		{
			get { return _modified; }
		}

		public virtual void Dispose()
		{
			_disposed = true;
		}

		public bool IsDisposed
		{
			get { return _disposed; }
		}

		#region Serialization
		private const int Version = 1;

		protected ThemeElement() {}

		public abstract int GetTypeId();

		public virtual int GetSize()
		{
			return Serializer.GetSize(Version)
				+ Serializer.GetSize(_id)
				+ Serializer.GetSize(_name)
				+ Serializer.GetSize(_modified);
		}

		public virtual void SerializeProperties(Serializer s)
		{
			// The Serializer must have been built for this element, as Serialize does when it
			// passes this.
			if(s.ParentObject != this)
				throw new System.ArgumentException( "Serializer must be created from this object!", "s" );

			s.Write(Version);
			s.Write(_id);
			s.Write(_name);
			s.Write(_modified);
		}

		public virtual void DeserializeProperties(Deserializer s)
		{
			int version = s.ReadInt32();
			if(version >= Version)
			{
				_id = s.ReadString();
				_name = s.ReadString();
				// The stored modified flag is read to keep the stream in step but is not applied.
				s.ReadBoolean();
			}
		}

		public abstract int GetVersion();

		public void Serialize(BinaryWriter binWriter)
		{
			Serializer.Serialize( this, binWriter );
		}

		#endregion
	}
}
