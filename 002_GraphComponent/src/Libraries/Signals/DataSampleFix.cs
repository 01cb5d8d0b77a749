/*
 * Holds one float sample of a fixed-rate signal and converts it to and from four bytes with
 * BitConverter, in the machine's byte order. A value that fails Check.Valid counts as a gap
 * (discontinuity), and NaN is the value used to create one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Libraries.Signals {
    [DebuggerDisplay("({Value})")]
    public struct DataSampleFix : IDataStruct
    {
        public float Value;

        #region IDataStruct Members

        /// <summary>
        /// The instance and static forms report the same 4-byte record size used by the byte
        /// conversions below.
        /// </summary>
        public uint SizeOf()
        {
            return SizeOfStatic();
        }

        public static uint SizeOfStatic()
        {
            return 4;
        }

        #endregion

        public DataSampleFix(float value)
        {
            Value = value;
        }

        public DataSampleFix(byte[] buffer)
            : this(buffer, 0) { }

        /// <summary>
        /// BitConverter.ToSingle throws when fewer than four bytes remain after offset.
        /// </summary>
        public DataSampleFix(byte[] buffer, int offset)
        {
            Value = BitConverter.ToSingle(buffer, offset);
        }

        public void Reinit(byte[] buffer)
        {
            Reinit(buffer, 0);
        }

        public void Reinit(byte[] buffer, int offset)
        {
            Value = BitConverter.ToSingle(buffer, offset);
        }

        /// <summary>
        /// CopyTo throws if the buffer holds fewer than offset + 4 bytes.
        /// </summary>
        public void GetAsByte(ref byte[] buffer, int offset)
        {
            BitConverter.GetBytes(Value).CopyTo(buffer, offset);
        }

        public bool IsDiscontinuity
        {
            get
            {
                return !Check.Valid(Value);
            }
        }

        /// <summary>
        /// This property and ClearToDiscontinuity both use NaN as the gap marker.
        /// </summary>
        public static DataSampleFix Discontinuity
        {
            get
            {
                return new DataSampleFix(float.NaN);
            }
        }

        public void ClearToDiscontinuity()
        {
            Value = float.NaN;
        }
    }
}
