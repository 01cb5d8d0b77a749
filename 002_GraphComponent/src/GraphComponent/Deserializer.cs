using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace GraphComponent
{
	/// <summary>
	/// A wrapper class around BinaryReader that provides methods
	/// for easier deserialization of reference type objects.
	/// </summary>
	/// <remarks>
	/// You cannot create an instance of this class using its constructor.
	/// Call the static Create method instead. Objects derived from
	/// ISerializer are then restored by invoking the Read method of the
	/// Deserializer object for each respective ISerializer.
	/// </remarks>
	public class Deserializer : BinaryReader
	{
		/// <summary>
		/// The type ID of the object being Deserialized.
		/// </summary>
		public readonly int TypeId;

		#region Private Class
		/// <summary>
		/// Maps each type ID to a concrete ISerializer class so that Deserialize can build an empty
		/// instance before reading its properties.
		/// </summary>
		private class Factory
		{
			public static Factory Instance
			{
				get
				{
					// The lock makes sure that only one thread builds the table; every later call
					// returns the same instance.
					lock (_syncObj)
					{
						if (_inst == null)
						{
							_inst = new Factory();
							_inst.Initialize();
						}
						return _inst;
					}
				}
			}

			private static volatile object _syncObj = new object();
			private static Factory _inst;
			private readonly Dictionary<int, Type> _types = new Dictionary<int, Type>();

			private Factory()
			{
			}

			private void Initialize()
			{
				// Only types in the assembly that calls Initialize are registered. Because this
				// call is made from inside Factory, that is the assembly holding Deserializer.
				Type[] types = Assembly.GetCallingAssembly().GetTypes();
				foreach (Type type in types)
				{
					if (type.IsClass && !type.IsAbstract)
					{
						if (type.GetInterface("ISerializer") != null)
						{
							// One throwaway instance is created for each type just to ask its ID,
							// so every serializable class needs a constructor that takes no
							// arguments, though it may be non-public.
							ISerializer serializable = CreateInstance(type);
							// Dictionary.Add throws if two classes report the same type ID, so IDs
							// must be unique across the assembly.
							_types.Add(serializable.GetTypeId(), type);
							if (serializable is IDisposable)
								((IDisposable) serializable).Dispose();
						}
					}
				}
			}

			public ISerializer CreateInstance(int id)
			{
				if (!_types.ContainsKey(id))
				{
					throw new ArgumentException("Deserializer.Factory error: requested type is not registered.", "id");
				}
				return CreateInstance(_types[id]);
			}

			private ISerializer CreateInstance(Type type)
			{
				if (type == null)
				{
					throw new Exception("Deserializer.Factory internal error: type is not defined.");
				}
				// Passing true lets Activator use a non-public parameterless constructor.
				ISerializer result = Activator.CreateInstance(type, true) as ISerializer;
				if (result == null)
				{
					throw new Exception("Deserializer.Factory internal error: failed to create instance.");
				}
				return result;
			}
		}
		#endregion Private Class

		protected Deserializer(Stream stream, int typeId)
			: base(stream)
		{
			TypeId = typeId;
		}

		/// <summary>
		/// Creates an internal Deserializer object which will later need
		/// to be used in the Read method call.
		/// </summary>
		/// <remarks>This method should not be called directly.</remarks>
		public static Deserializer Create(BinaryReader reader)
		{
			// The record layout is the type ID, then the payload size, then the payload bytes,
			// then a CRC32 of the payload. This matches Serializer.Flush.
			int typeId = reader.ReadInt32();
			int size = reader.ReadInt32();
			if (size <= 0)
			{
				throw new SerializationException("Load failed (invalid data size).");
			}
			byte[] buff = new byte[size];
			// The return value is ignored. If the stream ends early, the unfilled bytes stay zero,
			// and the CRC check below is what rejects the record.
			reader.Read(buff, 0, size);
			int incomingCRC = reader.ReadInt32();
			int computedCRC = CRC32.Compute(buff);
			if (incomingCRC != computedCRC)
			{
				throw new SerializationException("Load failed (data CRC error).");
			}
			// The payload is read from its own read-only memory stream, so reading properties can
			// never go past this object's bytes into the outer stream.
			return new Deserializer(new MemoryStream(buff, false), typeId);
		}


		#region Overridden Base Class Functions
		#region Options Disabling
		/// <summary>
		/// These raw overloads are blocked at compile time because the writer prefixes arrays with
		/// a null flag and a length, and reading without that prefix would misalign the stream.
		/// </summary>
		[Obsolete("Use byte[] ReadByteArray() instead.", true)]
		public override int Read(byte[] buffer, int index, int count)
		{
			return base.Read(buffer, index, count);
		}

		[Obsolete("Use char[] ReadCharArray() instead.", true)]
		public override int Read(char[] buffer, int index, int count)
		{
			return base.Read(buffer, index, count);
		}

		[Obsolete("Use byte[] ReadByteArray() instead.", true)]
		public override byte[] ReadBytes(int count)
		{
			return base.ReadBytes(count);
		}

		[Obsolete("Use char[] ReadCharArray() instead.", true)]
		public override char[] ReadChars(int count)
		{
			return base.ReadChars(count);
		}
		#endregion Options Disabling

		/// <summary>
		/// Reads a string from the current stream.
		/// </summary>
		/// <returns>
		/// The string read from current stream or null.
		/// </returns>
		public override string ReadString()
		{
			// The leading flag is true when the written string was null, which matches
			// Serializer.Write(string).
			if (ReadBoolean())
				return null;
			return base.ReadString();
		}
		#endregion Overridden Base Class Functions


		#region Custom Read Methods
		/// <summary>
		/// Reads an array of bytes from the current stream.
		/// </summary>
		/// <returns>
		/// The array of bytes read from current stream or null, in case
		/// the array was null while serializing.
		/// </returns>
		public byte[] ReadByteArray()
		{
			// The flag layout is null, then length, then elements. A length of zero yields an
			// empty array rather than null.
			if (base.ReadBoolean())
				return null;
			int length = ReadInt32();
			if (length < 0)
				throw new SerializationException(
					"Deserialization error (negative byte array length).");
			if (length == 0)
				return new byte[0];
			return base.ReadBytes(length);
		}

		/// <summary>
		/// Reads an array of char from the current stream.
		/// </summary>
		/// <returns>
		/// The array of char read from current stream or null, in case
		/// the array was null while serializing.
		/// </returns>
		public char[] ReadCharArray()
		{
			if (base.ReadBoolean())
				return null;
			int length = ReadInt32();
			if (length < 0)
				throw new SerializationException(
					"Deserialization error (negative char array length).");
			if (length == 0)
				return new char[0];
			return base.ReadChars(length);
		}

		/// <summary>
		/// Reads the <see cref="Color"/> value from the current stream.
		/// </summary>
		/// <returns>The <see cref="Color"/> read from current stream.</returns>
		/// <seealso cref="Serializer.Write(Color)"/>
		public Color ReadColor()
		{
			// This matches Serializer.Write(Color): a named color is stored as its name, and any
			// other color as a 32-bit ARGB value.
			if (ReadBoolean())
				return Color.FromName(ReadString());
			return Color.FromArgb(ReadInt32());
		}

		/// <summary>
		/// Reads the enumeration value from the current stream.
		/// </summary>
		/// <returns>
		/// The <see cref="Enum"/> value read from current stream as 64 bit unsigned integer.
		/// Caller is responsible for casting it to the target enumeration type.
		/// </returns>
		/// <seealso cref="Serializer.Write(System.Enum)"/>
		public ulong ReadEnum()
		{
			return base.ReadUInt64();
		}

		/// <summary>
		/// Reads an <see cref="ISerializer"/> derived object of the specified type from 
		/// the current stream.
		/// </summary>
		/// <typeparam name="T">The type of the object to be read. Must implement the <see cref="ISerializer"/> 
		/// interface.</typeparam>
		/// <returns>
		/// Reference to a new object of the given type or a null reference.
		/// </returns>
		public T Read<T>() where T : ISerializer
		{
			return Deserialize<T>(this);
		}

		/// <summary>
		/// Reads an <see cref="ISerializer"/> derived object from the current stream.
		/// </summary>
		/// <returns>
		/// Reference to a new object of the type read from the stream or a null reference.
		/// </returns>
		public ISerializer ReadISerializer()
		{
			return Deserialize(this);
		}
		#endregion Custom Read Methods


		#region Static Convenience Functionality
		#region Deserialization (Load) Methods
		/// <summary>
		/// Reads (deserializes) an object from the specified stream.
		/// </summary>
		/// <typeparam name="T">The type (or its base type) of the object to be deserialized.</typeparam>
		/// <param name="reader">The stream to read data from. Can't be null.</param>
		/// <returns>
		/// An object of the specified type read from the stream
		/// or a null reference.
		/// </returns>
		public static T Deserialize<T>(BinaryReader reader) where T : ISerializer
		{
			return (T) Deserialize(reader);
		}

		/// <summary>
		/// Reads (deserializes) an object from the specified stream.
		/// </summary>
		/// <param name="reader">The stream to read data from. Can't be null.</param>
		/// <returns>
		/// An <see cref="ISerializer"/> object read from the stream
		/// or a null reference.
		/// </returns>
		public static ISerializer Deserialize(BinaryReader reader)
		{
			ISerializer result = null;
			// A leading true means a null object was written, and no record follows it.
			if (!reader.ReadBoolean())
			{
				// Disposing the nested reader also closes its private memory stream.
				using (Deserializer deserializer = Create(reader))
				{
					result = Factory.Instance.CreateInstance(deserializer.TypeId);
					if (result == null)
					{
						throw new SerializationException("Load failed (instance creation error).");
					}
					// The properties must be read in the same order that SerializeProperties wrote
					// them.
					result.DeserializeProperties(deserializer);
				}
			}
			return result;
		}
		#endregion Static Load Methods
		#endregion Static Convenience Functionality
	}
}
