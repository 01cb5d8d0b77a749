/*
 * Base for theme entries that carry an ID and a display name, with cloning left to subclasses and
 * binary serialization of the shared fields. GetSize, SerializeProperties and
 * DeserializeProperties handle, in the same order, a version number, the ID, the name and an
 * obsolete boolean. They are virtual, so subclasses can extend them, and subclass fields follow
 * these in the stream.
 */
using System;
using System.Drawing.Text;
using System.IO;
using Libraries.Serialization;

namespace Libraries.Themes {
	public abstract class ThemeElement:Serialization.ISerializer {

        protected string _id;
		protected string _name;

		public abstract ThemeElement Clone();
		public abstract void CopyFrom(ThemeElement src);

        protected ThemeElement(string id, string name)
        {
            _id = id;
            _name = name;
        }

		protected ThemeElement(ThemeElement template) {
			_id=template._id;
			_name=template._name;
		}

		protected ThemeElement() {
		}

        #region Serial

        const int Version = 1;
        public abstract int GetTypeId();
        public abstract int GetVersion();

        public virtual int GetSize() {
            int propsSize         = Serializer.GetSize(Version);   // version info
            propsSize           += Serializer.GetSize(_id);
            propsSize           += Serializer.GetSize(_name);
            propsSize           += Serializer.GetSize(false);   // obsolete
            return propsSize;
        }

        public virtual void SerializeProperties(Serializer s) {
            // The Serializer must have been created for this object; any other ParentObject
            // throws.
            if (s.ParentObject != this) throw new ArgumentException("Serializer must be created from this object!", "s");
            s.Write((int)ThemeElement.Version);
            s.Write(_id);
            s.Write(_name);
            s.Write(false); // obsolete
        }

        public virtual void DeserializeProperties(Deserializer s) {
            int version = s.ReadInt32();                    // read version info
            // For a version below 1 nothing more is read, leaving the ID and name unchanged.
            if (version < 1) return;
            _id = s.ReadString();
            _name = s.ReadString();
            // This boolean is still present in stored data, so it is written and read to keep the
            // stream aligned for subclass fields.
            var unusedData = s.ReadBoolean(); // obsolete
        }

        public void Serialize(BinaryWriter binWriter) {
            // Delegates to Serializer.Serialize with this object as the source.
            Serializer.Serialize(this, binWriter);
        }

        #endregion


        #region public properties

        public string ID {
            get { return _id; }
        }
        public string Name {
            get { return _name; }
        }

        #endregion

    }

}
