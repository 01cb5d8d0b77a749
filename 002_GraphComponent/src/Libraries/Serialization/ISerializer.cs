/*
 * Contract for objects that report a type id, version and size, and serialize themselves binary or
 * property by property.
 */
using System.IO;

namespace Libraries.Serialization
{
    public interface ISerializer
    {
        int GetTypeId();
        int GetVersion();
        int GetSize();
        void Serialize(BinaryWriter binWriter);
        void SerializeProperties(Serializer s);
        void DeserializeProperties(Deserializer s);
    }
}
