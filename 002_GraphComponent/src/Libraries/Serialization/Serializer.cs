using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Runtime.Serialization;
using Libraries.Cryptography;

namespace Libraries.Serialization
{
    /// <summary>
    /// .NET objects serializer implementation
    /// </summary>
    public class Serializer : BinaryWriter
    {
        // Parent object
        public readonly ISerializer ParentObject;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="obj">Parent object, which will use the serializer.</param>
        public Serializer(ISerializer obj) : 
            base(new MemoryStream())
        {
            ParentObject = obj;
        }
        #region Predefined types size definition

        /// <summary>
        /// Get bool size
        /// </summary>
        public static int GetSize(bool value)
        {
            return 1;
        }

        /// <summary>
        /// Get one byte size.
        /// </summary>
        public static int GetSize(byte value)
        {
            return 1;
        }

        /// <summary>
        /// Get char size.
        /// </summary>
        public static int GetSize(char value)
        {
            // A lone surrogate char is encoded as a replacement character, three bytes in UTF-8.
            return Encoding.UTF8.GetByteCount(new char[] { value });
        }

        /// <summary>
        /// Get decimal size.
        /// </summary>
        public static int GetSize(decimal value)
        {
            return 16;
        }

        /// <summary>
        /// Get double precision float size.
        /// </summary>
        public static int GetSize(double value)
        {
            return 8;
        }

        /// <summary>
        /// Get single precision float size.
        /// </summary>
        public static int GetSize(float value)
        {
            return 4;
        }

        /// <summary>
        /// Get signed int size.
        /// </summary>
        public static int GetSize(int value)
        {
            return 4;
        }

        /// <summary>
        /// Get signed int size.
        /// </summary>
        public static int GetSize(long value)
        {
            return 8;
        }

        /// <summary>
        /// Get signed byte size.
        /// </summary>
        public static int GetSize(sbyte value)
        {
            return 1;
        }

        /// <summary>
        /// Get signed short size.
        /// </summary>
        public static int GetSize(short value)
        {
            return 2;
        }

        /// <summary>
        /// Get unsigned integer size.
        /// </summary>
        public static int GetSize(uint value)
        {
            return 4;
        }

        /// <summary>
        /// Get unsigned long integer size.
        /// </summary>
        public static int GetSize(ulong value)
        {
            return 8;
        }

        /// <summary>
        /// Get unsigned short integer size.
        /// </summary>
        public static int GetSize(ushort value)
        {
            return 2;
        }

        /// <summary>
        /// Get byte array size.
        /// </summary>
        public static int GetSize(byte[] buffer)
        {
            // Every nullable value starts with a one-byte null flag, so a null array is 1 byte.
            // Example: a 10-byte array is 1 + 4 + 10 = 15.
            int length = GetSize(buffer != null);
            if (buffer != null)
            {
                length += GetSize(buffer.Length);
                length += buffer.Length;
            }
            return length;
        }

        /// <summary>
        /// Get size of part of the byte array.
        /// </summary>
        /// <param name="buffer">Buffer containing data.</param>
        /// <param name="index">Index of the first character inside the array.</param>
        /// <param name="count">The number of characters from the array to get size.</param>
        /// <returns>Ammount of bytes, which the array contains.</returns>
        public static int GetSize(byte[] buffer, int index, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (index < 0 || index >= buffer.Length)
            {
                throw new ArgumentOutOfRangeException("index", index, "Start index exceeds buffer bounds.");
            }
            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException("count", count, "Expected positive integer value.");
            }
            if (index + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("count", count, "Value (index + count) exceeds buffer length.");
            }
            // The null check is always true here, since null already threw; the result is 1 + 4 +
            // count.
            return GetSize(buffer != null) + GetSize(count) + count;
        }

        /// <summary>
        /// Get char array size.
        /// </summary>
        public static int GetSize(char[] chars)
        {
            int length = GetSize(chars != null);
            if (chars != null)
            {
                length += GetSize(chars.Length);
                // Written as flag, char count, then UTF-8 bytes; "ab" gives 1 + 4 + 2 = 7.
                length += Encoding.UTF8.GetByteCount(chars);
            }
            return length;
        }

        /// <summary>
        /// Get size of part of the characters array.
        /// </summary>
        /// <param name="chars">Character array.</param>
        /// <param name="index">Index of the first character inside the array.</param>
        /// <param name="count">The number of characters from the array to get size.</param>
        /// <returns>Ammount of bytes, which the characters contain.</returns>
        public static int GetSize(char[] chars, int index, int count)
        {
            if (chars == null)
            {
                throw new ArgumentNullException("chars");
            }
            if (index < 0 || index >= chars.Length)
            {
                throw new ArgumentOutOfRangeException("index", index, "Start index exceeds characters array bounds.");
            }
            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException("count", count, "Expected positive integer value.");
            }
            if (index + count > chars.Length)
            {
                throw new ArgumentOutOfRangeException("count", count, "Value (index + count) exceeds characters array length.");
            }
            return GetSize(chars != null) + GetSize(count) + Encoding.UTF8.GetByteCount(chars, index, count);
        }

        /// <summary>
        /// Get string size.
        /// </summary>
        public static int GetSize(string value)
        {
            int length = GetSize(value != null);
            if (value != null)
            {
                int dataLength = Encoding.UTF8.GetByteCount(value);
                // BinaryWriter writes the string length as a 7-bit variable integer of 1 to 5
                // bytes, so "abc" is written as 1 + 1 + 3 = 5.
                int prefixLength = 1;
                for (uint rest = (uint)dataLength; rest >= 0x80; rest >>= 7)
                {
                    prefixLength++;
                }
                length += prefixLength;
                length += dataLength;
            }
            return length;
        }

        /// <summary>
        /// Get color definition size.
        /// </summary>
        public static int GetSize(Color color)
        {
            // Named colors are stored by name so that system colors keep their identity when read
            // back.
            int length = GetSize(color.IsNamedColor);
            if (color.IsNamedColor)
            {
                length += GetSize(color.Name);
            }
            else
            {
                length += GetSize(color.ToArgb());
            }
            return length;
        }

        /// <summary>
        /// Get enum size.
        /// </summary>
        /// <param name="value">Enum value.</param>
        /// <returns>Size of enum (will be converted to ulong).</returns>
        public static int GetSize(Enum value)
        {
            return sizeof(ulong);
        }

        /// <summary>
        /// Get ISerializer object size.
        /// </summary>
        public static int GetSize(ISerializer value)
        {
            // Object type + data len + CRC32 + values should be added here.
            int length = sizeof(int) + sizeof(int) + sizeof(uint);
            // Check
            int dataLength = GetSize(value != null);
            // Values
            if (value != null)
            {
                dataLength += value.GetSize();
            }
            return value != null ? length + dataLength : dataLength;
        }

        #endregion
        #region Main methods that can be called from Serialize

        /// <summary>
        /// Write byte array into the stream.
        /// </summary>
        /// <param name="buffer">Buffer to write.</param>
        public override void Write(byte[] buffer)
        {
            // Writes true for null, matching the flag Deserializer checks before reading a length.
            Write(buffer == null);
            if (buffer != null)
            {
                Write(buffer.Length);
                // Empty arrays get only the zero length; the reader returns an empty array without
                // reading data.
                if (buffer.Length != 0)
                {
                    base.Write(buffer);
                }
            }
        }

        /// <summary>
        /// Write character array into the stream.
        /// </summary>
        /// <param name="chars">Character array to write.</param>
        public override void Write(char[] chars)
        {
            Write(chars == null);
            if (chars != null)
            {
                Write(chars.Length);
                if (chars.Length != 0)
                {
                    // BinaryWriter encodes the chars in UTF-8, so the stored count is characters,
                    // not bytes.
                    base.Write(chars);
                }
            }
        }

        /// <summary>
        /// Write string into the stream.
        /// </summary>
        /// <param name="value">String value to write.</param>
        public override void Write(string value)
        {
            Write(value == null);
            if (value != null)
            {
                base.Write(value);
            }
        }

        /// <summary>
        /// Write Enum into the stream.
        /// </summary>
        /// <param name="value">Enum value to write.</param>
        public void Write(Enum value)
        {
            // Every enum is widened to an unsigned 64-bit value so the reader can use one format;
            // Convert.ToUInt64 throws for negative values.
            Write(Convert.ToUInt64(value));
        }

        /// <summary>
        /// Write Color into the stream.
        /// </summary>
        /// <param name="color">Color value to write.</param>
        public void Write(Color color)
        {
            Write(color.IsNamedColor);
            if (color.IsNamedColor)
            {
                Write(color.Name);
            }
            else
            {
                Write(color.ToArgb());
            }
        }

        /// <summary>
        /// Write ISerializer object into the stream.
        /// </summary>
        /// <param name="obj">ISerializer object.</param>
        public void Write(ISerializer obj)
        {
            // A null object is written as the null flag alone; any other object writes its own
            // flag and record, as Deserialize reads them.
            if (obj == null)
            {
                Write(true);
                return;
            }
            obj.Serialize(this);
        }

        /// <summary>
        /// Serialize object. Each variable of the object should be written into BinaryWriter using 
        ///  Write(&lt;value&gt;) method.
        /// </summary>
        /// <param name="obj">Serializable object.</param>
        /// <param name="writer">Output target.</param>
        public static void Serialize(ISerializer obj, BinaryWriter writer)
        {
            // Check
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // Null check
            writer.Write(obj == null);
            // Nothing to do
            if (obj == null)
            {
                return;
            }
            // Properties go into a private memory stream first, so the length and CRC can be
            // written before the data.
            using (Serializer dw = new Serializer(obj))
            {
                // Convert
                obj.SerializeProperties(dw);
                // Flush result
                dw.Flush(writer);
            }
        }
        #endregion

        #region Overriden saving binary data into worker

        /// <summary>
        /// Flush current state, closing access to write into the stream.
        /// </summary>
        /// <remarks>
        /// To complete object serialization this method should be called. 
        /// Without this method call, the serializer will not produce any result.
        /// </remarks>
        [Obsolete("Use Flush(BinaryWriter) istead.", true)]
        public override void Flush()
        {
            base.Flush();
        }

        /// <summary>
        /// Flush current state, closing access to write into the stream.
        /// </summary>
        /// <param name="binWriter">Binary stream to write header, object's ID, size and CRC. 
        /// Serialized data is written at the place, where the object's properties were written 
        /// (including objects of child types).</param>
        /// <remarks>
        /// To complete object serialization this method should be called. 
        /// Without this method call, the serializer will not produce any result.
        /// </remarks>
        public void Flush(BinaryWriter binWriter)
        {
            // Uses Position, not the buffer size, because GetBuffer returns the whole backing
            // array, which may be larger.
            int dataLength = (int)OutStream.Position;
            if (dataLength == 0)
            {
                // An object with no data would produce a zero-length record, which
                // Deserializer.Create rejects.
                throw new SerializationException("Nothing to flush! No data written!");
            }
            // Perform CRC32 check
            byte[] data = ((MemoryStream)OutStream).GetBuffer();
            // CRC covers only the data bytes, not the type id or length.
            int crc = CRC32.Compute(data, 0, dataLength);
            // Write object type identifier
            binWriter.Write(ParentObject.GetTypeId());
            // Write data length
            binWriter.Write(dataLength);
            // Write data
            binWriter.Write(data, 0, dataLength);
            // Write control data
            binWriter.Write(crc);
        }
        #endregion
    } // Serializer
}
