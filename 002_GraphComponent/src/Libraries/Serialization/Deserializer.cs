using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Libraries.Cryptography;

namespace Libraries.Serialization
{
    /// <summary>
    /// Binary .NET objects deserializer
    /// </summary>
    public class Deserializer : BinaryReader
    {
        // Constructor
        protected Deserializer(Stream stream, int typeId) : base(stream)
        {
            TypeId = typeId;
        }

        /// <summary>
        /// Creates Deserializer instance basing on BinaryReader contents.
        /// Initialization occures here.
        /// </summary>
        /// <param name="reader">Reader containing data.</param>
        /// <returns>New Deserializer instance.</returns>
        public static Deserializer Create(BinaryReader reader)
        {
            // Record layout, matching Serializer.Flush: type id (int32), data length (int32), data
            // bytes, CRC32 (int32). The null flag before it is consumed by Deserialize, not here.
            int objType = reader.ReadInt32();
            int dataLength = reader.ReadInt32();
            // A zero length is rejected too, because Flush refuses to write an empty record.
            if (dataLength <= 0)
            {
                throw new SerializationException("Load failed (invalid data size).");
            }
            Stream source = reader.BaseStream;
            // On seekable streams an oversized length prefix fails here before any buffer is
            // allocated; non-seekable streams rely on ReadBlock hitting end of data.
            if (source != null && source.CanSeek && dataLength > source.Length - source.Position)
            {
                throw new SerializationException("Load failed (invalid data size).");
            }
            // The data is read in full before the CRC is compared, so a CRC mismatch leaves the
            // source reader positioned after the whole record.
            byte[] data = ReadBlock(reader, dataLength);
            int expectedCRC = reader.ReadInt32();
            int computedCRC = CRC32.Compute(data);
            if (expectedCRC != computedCRC)
            {
                throw new SerializationException("Load failed (data CRC error).");
            }
            // The returned reader wraps only this record's bytes, so nested reads cannot run past
            // its end into the parent stream.
            return new Deserializer(new MemoryStream(data, false), objType);
        }

        // Reads exactly count bytes, growing the result only as data actually arrives
        private static byte[] ReadBlock(BinaryReader reader, int count)
        {
            using (MemoryStream block = new MemoryStream())
            {
                // Buffer is capped at 81920 bytes, so a forged length of, say, 2,000,000,000 costs
                // at most one 80 KB chunk until data really arrives.
                byte[] chunk = new byte[Math.Min(count, 81920)];
                int remaining = count;
                while (remaining > 0)
                {
                    // Read may return fewer bytes than asked, so the loop keeps going until count
                    // bytes are collected.
                    int read = reader.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                    // Zero means the stream ended before count bytes, which would otherwise loop
                    // forever.
                    if (read <= 0)
                    {
                        throw new SerializationException("Load failed (unexpected end of data).");
                    }
                    block.Write(chunk, 0, read);
                    remaining -= read;
                }
                return block.ToArray();
            }
        }

        // Checks that a length prefix does not exceed the data left in the stream
        private void CheckRemaining(int count, string message)
        {
            Stream source = BaseStream;
            // Same rule as in Create: only seekable streams can be checked ahead; otherwise the
            // base read returns fewer items.
            if (source != null && source.CanSeek && count > source.Length - source.Position)
            {
                throw new SerializationException(message);
            }
        }

        // Type identifier
        public readonly int TypeId;

        /// <summary>
        /// Read bytes from stream.
        /// </summary>
        /// <param name="buffer">Buffer for data.</param>
        /// <param name="index">Index of first byte in the buffer.</param>
        /// <param name="count">Number of bytes to read.</param>
        /// <returns>Number of actually read bytes. It can be less than required.</returns>
        [Obsolete("Use byte[] ReadByteArray() instead.", true)]
        public override int Read(byte[] buffer, int index, int count)
        {
            // Marked obsolete with error so callers use the length-prefixed ReadByteArray, which
            // matches what Serializer.Write(byte[]) emits.
            return base.Read(buffer, index, count);
        }

        /// <summary>
        /// Read chars from stream.
        /// </summary>
        /// <param name="buffer">Buffer for data.</param>
        /// <param name="index">Index of first character in the buffer.</param>
        /// <param name="count">Number of characters to read.</param>
        /// <returns>Number of actually read characters. It can be less than required.</returns>
        [Obsolete("Use char[] ReadCharArray() instead.", true)]
        public override int Read(char[] buffer, int index, int count)
        {
            return base.Read(buffer, index, count);
        }

        /// <summary>
        /// Read bytes into the array from the stream.
        /// </summary>
        /// <param name="count">Number of bytes to read.</param>
        /// <returns>Read array. Count of returned bytes can be less than required!</returns>
        [Obsolete("Use byte[] ReadByteArray() instead.", true)]
        public override byte[] ReadBytes(int count)
        {
            return base.ReadBytes(count);
        }

        /// <summary>
        /// Read chars into the array from the stream.
        /// </summary>
        /// <param name="count">Number of characters to read.</param>
        /// <returns>Read array. Count of returned characters can be less than required!</returns>
        [Obsolete("Use char[] ReadCharArray() instead.", true)]
        public override char[] ReadChars(int count)
        {
            return base.ReadChars(count);
        }

        /// <summary>
        /// Read next string from the stream.
        /// </summary>
        /// <returns>Read string.</returns>
        public override String ReadString()
        {
            // The leading flag is true for a null string, as written by Serializer.Write(string);
            // false is followed by a normal length-prefixed string.
            if (!ReadBoolean())
            {
                return base.ReadString();
            }
            return null;
        }

        /// <summary>
        /// Read next byte array from the current stream.
        /// </summary>
        /// <returns>Read array. Can be null if the source value was null.</returns>
        public byte[] ReadByteArray()
        {
            // Flag true means null; otherwise an int32 count follows, then that many bytes.
            if (ReadBoolean())
            {
                return null;
            }
            int count = ReadInt32();
            if (count < 0)
            {
                throw new SerializationException("Deserialization error (negative byte array length).");
            }
            if (count == 0)
            {
                return new byte[0];
            }
            // Checks the count against bytes remaining; for chars this is a lower bound, since one
            // UTF-8 char takes 1 to 4 bytes.
            CheckRemaining(count, "Deserialization error (byte array length exceeds data size).");
            return base.ReadBytes(count);
        }

        /// <summary>
        /// Read next characters array from the stream.
        /// </summary>
        /// <returns>Read array. Can be null if the source array was null.</returns>
        public char[] ReadCharArray()
        {
            if (ReadBoolean())
            {
                return null;
            }
            int count = ReadInt32();
            if (count < 0)
            {
                throw new SerializationException("Deserialization error (negative char array length).");
            }
            if (count == 0)
            {
                return new char[0];
            }
            CheckRemaining(count, "Deserialization error (char array length exceeds data size).");
            // The count is in characters, while the record holds their encoded bytes, so the
            // reader's encoding must match the writer's UTF-8.
            return base.ReadChars(count);
        }

        /// <summary>
        /// Read next color from the stream.
        /// </summary>
        /// <returns>Read color.</returns>
        public Color ReadColor()
        {
            // Flag false means an ARGB int32; true means a color name, matching
            // Serializer.Write(Color).
            if (!ReadBoolean())
            {
                // A null name here would come from the string null flag; FromName then receives
                // null.
                return Color.FromArgb(ReadInt32());
            }
            return Color.FromName(ReadString());
        }

        /// <summary>
        /// Read next enum from the stream.
        /// </summary>
        /// <returns>Read enum value converted to ulong.</returns>
        public ulong ReadEnum()
        {
            return ReadUInt64();
        }

        /// <summary>
        /// Deserialize object of given type.
        /// </summary>
        /// <typeparam name="T">Serializer type.</typeparam>
        /// <returns>Deserialized object. Can be null.</returns>
        public T Read<T>() where T : ISerializer
        {
            return Deserialize<T>(this);
        }

        /// <summary>
        /// Deserialize ISerializer instance.
        /// </summary>
        /// <returns>Deserialized object's instance. Can be null.</returns>
        public ISerializer ReadISerializer()
        {
            return Deserialize(this);
        }

        /// <summary>
        /// Deserialize instance of specified type from source reader.
        /// </summary>
        /// <typeparam name="T">Serializer type.</typeparam>
        /// <param name="reader">Reader.</param>
        /// <returns>Deserialized instance. Can be null.</returns>
        public static T Deserialize<T>(BinaryReader reader) where T : ISerializer
        {
            return (T)Deserialize(reader);
        }

        /// <summary>
        /// Deserialize instance of specified type from source reader.
        /// </summary>
        /// <param name="reader">Data source.</param>
        /// <returns>Read instance.</returns>
        public static ISerializer Deserialize(BinaryReader reader)
        {
            ISerializer result = null;
            // The leading flag is true for a null object, written by Serializer.Serialize before
            // the record.
            if (!reader.ReadBoolean()) // Object's instance is not null
            {
                // Disposing the converter releases only its private MemoryStream, not the outer
                // reader.
                using (Deserializer converter = Create(reader))
                {
                    // Create instance of next object.
                    result = Deserializer.Factory.Instance.CreateInstance(converter.TypeId);
                    // CreateInstance throws for unknown ids, so this branch is reached only if
                    // creation yields null.
                    if (result == null)
                    {
                        throw new SerializationException("Load failed (instance creation error).");
                    }
                    // Populate result with data using ISerializer.DeserializeProperties implemented by it.
                    result.DeserializeProperties(converter);
                }
            }
            return result;
        }
        #region Private

        private class Factory
        {
            // Lock
            private static volatile object _syncObj = new object();
            // Singleton instance
            private static Factory _inst = null;
            // Mapping of type IDs to .NET types
            private readonly Dictionary<int, Type> _types = new Dictionary<int, Type>();
            // Constructor
            private Factory()
            {

            }
            // Scan calling assembly for types implementing ISerializer interface
            private void Initialize()
            {
                // Types are taken from the assembly calling Initialize, which is this one, so
                // ISerializer types elsewhere are not registered.
                Assembly dataSource = Assembly.GetCallingAssembly();
                Type[] assemblyTypes = dataSource.GetTypes();
                foreach (Type type in assemblyTypes)
                {
                    // The interface is matched by simple name, so any interface named ISerializer
                    // qualifies.
                    if (type.IsClass && !type.IsAbstract &&
                        type.GetInterface("ISerializer") != null)
                    {
                        // Obtain new instance
                        ISerializer newInstance = this.CreateInstance(type);
                        // Add mapping
                        _types.Add(newInstance.GetTypeId(), type);
                        // Dispose if required
                        IDisposable disposable = newInstance as IDisposable;
                        if (disposable != null) { disposable.Dispose(); }
                    }
                }
            }

            // Public instance getter
            public static Factory Instance
            {
                get
                {
                    // Building happens inside the lock, so every caller sees a fully registered
                    // map.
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
            public ISerializer CreateInstance(int id)
            {
                if (!_types.ContainsKey(id))
                {
                    throw new ArgumentException("Deserializer.Factory error: requested type is not registered.", "id");
                }
                return CreateInstance(_types[id]);
            }
            // Iternal method to create new instance
            private ISerializer CreateInstance(Type type)
            {
                // Check
                if (type == null)
                {
                    throw new Exception("Deserializer.Factory internal error: type is not defined.");
                }
                // Create new instance
                ISerializer newInstance = Activator.CreateInstance(type, true) as ISerializer;
                // Check
                if (newInstance == null)
                {
                    throw new Exception("Deserializer.Factory internal error: failed to create instance.");
                }
                return newInstance;
            }

        } // Factory
        #endregion

    } // Deserializer
}
