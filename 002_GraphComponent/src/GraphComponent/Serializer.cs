using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace GraphComponent
{
	/// <summary>
	/// A wrapper class around BinaryWriter that provides methods
	/// for easier serialization of reference type objects.
	/// </summary>
	/// <remarks>
	/// For a class to be serializable with this system it must implement the
	/// <see cref="ISerializer"/> interface.
	/// </remarks>
	public class Serializer : BinaryWriter
	{
		/// <summary>
		/// The logical parent to all objects to be serialized. Used internally.
		/// </summary>
		public readonly ISerializer ParentObject;

		/// <summary>
		/// Initializes a new instance of the <see cref="Serializer"/> class.
		/// </summary>
		/// <param name="obj">
		/// The top-level object being serialized.
		/// </param>
		public Serializer(ISerializer obj)
			: base(new MemoryStream())
		{
			ParentObject = obj;
		}

		#region GetSize and static Write methods
		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(bool value)
		{
			return sizeof (Boolean);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(byte value)
		{
			return sizeof (Byte);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(char value)
		{
			// This is the UTF-8 byte count of one char; a lone surrogate is counted by the
			// encoder's replacement.
			return Encoding.UTF8.GetByteCount(new char[] { value });
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(decimal value)
		{
			return sizeof (Decimal);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(double value)
		{
			return sizeof (Double);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(float value)
		{
			return sizeof (Single);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(int value)
		{
			return sizeof (Int32);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(long value)
		{
			return sizeof (Int64);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(sbyte value)
		{
			return sizeof (SByte);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(short value)
		{
			return sizeof (Int16);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(uint value)
		{
			return sizeof (UInt32);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(ulong value)
		{
			return sizeof (UInt64);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(ushort value)
		{
			return sizeof (UInt16);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(byte[] buffer)
		{
			int sum = GetSize(buffer != null);
			if (buffer != null)
			{
				sum += GetSize(buffer.Length);
				sum += buffer.Length;
			}
			return sum;
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(byte[] buffer, int index, int count)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			// With these checks, an empty buffer always fails, even when count would be zero.
			if (index < 0 || index >= buffer.Length)
				throw new ArgumentOutOfRangeException("index", index, 
					"Start index exceeds buffer bounds.");
			if (count <= 0)
				throw new ArgumentOutOfRangeException("count", count,
					"Expected positive integer value.");
			if (index + count > buffer.Length)
				throw new ArgumentOutOfRangeException("count", count,
					"Value (index + count) exceeds buffer length.");
			// The null flag, the length and the bytes are counted, in the same layout as
			// Write(byte[]).
			return GetSize(buffer != null) + GetSize(count) + count;
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(char[] chars)
		{
			int sum = GetSize(chars != null);
			if (chars != null)
			{
				sum += GetSize(chars.Length);
				sum += Encoding.UTF8.GetByteCount(chars);
			}
			return sum;
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(char[] chars, int index, int count)
		{
			if (chars == null)
				throw new ArgumentNullException("chars");
			if (index < 0 || index >= chars.Length)
				throw new ArgumentOutOfRangeException("index", index, 
					"Start index exceeds characters array bounds.");
			if (count <= 0)
				throw new ArgumentOutOfRangeException("count", count,
					"Expected positive integer value.");
			if (index + count > chars.Length)
				throw new ArgumentOutOfRangeException("count", count,
					"Value (index + count) exceeds characters array length.");

			// The length field stores the char count, while the body size is the UTF-8 byte count.
			return GetSize(chars != null) + GetSize(count) + Encoding.UTF8.GetByteCount(chars, index, count);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(string value)
		{
			int sum = GetSize(value != null);
			if (value != null)
			{
				// BinaryWriter stores a string's length as a 7-bit encoded prefix, so a fixed 4
				// bytes can differ from the real size. For example, a 10-byte string takes 1
				// prefix byte here, not 4.
				int count = Encoding.UTF8.GetByteCount(value);
				sum += count < 0x80 ? 1 : count < 0x4000 ? 2 : count < 0x200000 ? 3 : count < 0x10000000 ? 4 : 5;
				sum += count;
			}
			return sum;
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(Color color)
		{
			// The null flag for the string inside Write(Color) is also counted, because
			// GetSize(string) includes it.
			int sum = GetSize(color.IsNamedColor);
			if (color.IsNamedColor)
				sum += GetSize(color.Name);
			else
				sum += GetSize(color.ToArgb());
			return sum;
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(Enum value)
		{
			// Every enum is written as a ulong, so the size is always 8 bytes, whatever the
			// underlying type.
			return GetSize(0UL);
		}

		/// <summary>
		/// Returns the size that a given value would take when serialized.
		/// </summary>
		public static int GetSize(ISerializer value)
		{
			int size = GetSize(value != null);
			if (value == null)
				return size;
			size += value.GetSize();
			// The count is the type ID, the size field, the object's own properties, and one more
			// int that lines up with the trailing CRC written by Flush.
			return GetSize(0)		// for the 'TypeId'  property
			       + GetSize(0)     // for the 'Length'  property
				   + size			// for all the other properties of the given object
			       + GetSize(0);    // for the nested objects
		}


		/// <summary>
		/// <para>Writes a null terminated array of bytes to the current stream
		/// respecting the null values and updating the stream position.</para>
		/// </summary>
		public override void Write(byte[] buffer)
		{
			// The flag is true for null, and the reader returns null when it reads true.
			base.Write(buffer == null);
			if (buffer != null)
			{
				base.Write(buffer.Length);
				// When the length is zero, no body follows the length field.
				if (buffer.Length != 0)
				{
					base.Write(buffer);
				}
			}
		}

		/// <summary>
		/// <para>Writes a null terminated array of characters to the current stream
		/// respecting the null values and updating the stream position.</para>
		/// </summary>
		public override void Write(char[] chars)
		{
			base.Write(chars == null);
			if (chars != null)
			{
				base.Write(chars.Length);
				if (chars.Length != 0)
				{
					base.Write(chars);
				}
			}
		}

		/// <summary>
		/// <para>Writes a string to the current stream respecting the null
		/// values and updating the stream position.</para>
		/// </summary>
		public override void Write(string value)
		{
			// The base call then writes a length-prefixed UTF-8 string after this flag.
			base.Write(value == null);
			if (value != null)
			{
				base.Write(value);
			}
		}

		/// <summary>
		/// <para>
		/// Writes a <see cref="Color"/> value to the current stream and advances
		/// the current position of the stream by 4 (named=false) or N(maxChar + 1) bytes.
		/// </para>
		/// </summary>
		/// <param name="color">The <see cref="Color"/> to write to the stream.</param>
		/// <seealso cref="Deserializer.ReadColor"/>
		public void Write(Color color)
		{
			Write(color.IsNamedColor);
			if (color.IsNamedColor)
				Write(color.Name);
			else
				Write(color.ToArgb());
		}

		/// <summary>
		/// <para>
		/// Writes an enumeration value to the current stream and advances
		/// the current position of the stream by 8 bytes.<br/>
		/// </para>
		/// </summary>
		/// <param name="value">The <see cref="Enum"/> value to write to the stream. Must not be null.</param>
		/// <seealso cref="Deserializer.ReadEnum()"/>
		public void Write(Enum value)
		{
			// Convert.ToUInt64 throws OverflowException for negative values of a signed enum.
			Write(Convert.ToUInt64(value));
		}

		/// <summary>
		/// Writes the current object to the stream.
		/// </summary>
		/// <param name="obj">The object to write to the stream.</param>
		/// <remarks>
		/// Because we're using the current stream to write in extra data is not written.
		/// </remarks>
		public void Write(ISerializer obj)
		{
			// This writes into the current stream, not a nested record, so the object is not
			// wrapped with a type ID, size or CRC.
			obj.Serialize(this);
		}
		#endregion GetSize and static Write methods

		/// <summary>
		/// Serializes specific object's properties and writes them to the current stream.
		/// </summary>
		/// <param name="obj">The object to be serialized. Can be null.</param>
		/// <param name="writer">
		/// A binary writer serving as a final destination for the serialized data.
		/// If the object contains nested ISerializer object references all of those
		/// will be properly serialized as well - including the null ones. Can't be null.
		/// </param>
		/// <exception cref="ArgumentNullException">The writer can't be null.</exception>
		public static void Serialize(ISerializer obj, BinaryWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			// The null flag comes first so that Deserializer.Deserialize can skip a null object
			// without reading a record.
			writer.Write(obj == null);
			if (obj != null)
			{
				using (Serializer serializer = new Serializer(obj))
				{
					obj.SerializeProperties(serializer);
					serializer.Flush(writer);
				}
			}
		}

		/// <summary>
		/// Do not use this method. Use <see cref="Flush(System.IO.BinaryWriter)"/> instead.
		/// </summary>
		[Obsolete("Use Flush(BinaryWriter) istead.", true)]
		public override void Flush()
		{
			base.Flush();
		}

		/// <summary>
		/// <para>
		/// Flushes the binary stream and writes the data to the specified
		/// <see cref="BinaryWriter"/>. Incoming data is preceded by the object's
		/// type Id (32bit ingeter) and extra CRC information.
		/// </para>
		/// </summary>
		/// <param name="binWriter">The binary writer to write the data to. Can't be null.</param>
		/// <exception cref="SerializationException">Nothing has been written to the
		/// serializer output stream.</exception>
		public void Flush(BinaryWriter binWriter)
		{
			// Position, not the length of GetBuffer, is the count of bytes written, because the
			// internal buffer may be larger than the data.
			int size = (int) OutStream.Position;
			if (size == 0)
			{
				// An object that writes no properties cannot be stored, because the reader rejects
				// a size of zero or less.
				throw new SerializationException("Nothing to flush! No data written!");
			}
			byte[] buff = ((MemoryStream) OutStream).GetBuffer();
			int crc = CRC32.Compute(buff, 0, size);
			// The order is the type ID, the size, the payload and then the CRC, and
			// Deserializer.Create reads it back in that order.
			binWriter.Write(ParentObject.GetTypeId());
			binWriter.Write(size);
			binWriter.Write(buff, 0, size);
			binWriter.Write(crc);
		}
	}
}
