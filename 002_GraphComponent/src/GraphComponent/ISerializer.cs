/*
 * Binary serialization contract: an object reports its type id, version and size, writes itself to
 * a BinaryWriter, and moves its properties through Serializer and Deserializer.
 */
using System.IO;

namespace GraphComponent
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
