/*
 * Represents one fixed-step point as a float minimum, average and maximum, with no time of its
 * own. It converts to and from a 12-byte layout of the three floats. It counts as a gap when its
 * average fails Check.Valid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Libraries.Signals
{
   [DebuggerDisplay("({ValueAverage};({ValueMin}-{ValueMax}))")]
   public struct DataSampleFixProb : IDataStruct
   {
      public float ValueMin;
      public float ValueAverage;
      public float ValueMax;
      /// <summary>
      /// Any goal other than Min or Max returns the average.
      /// </summary>
      public float Value(RequestGoal type)
      {
         switch (type)
         {
            case RequestGoal.Min: return ValueMin;
            case RequestGoal.Max: return ValueMax;
            default: return ValueAverage;
         }
      }
      
      public UInt32 SizeOf() { return SizeOfStatic(); }
      /// <summary>
      /// Three 4-byte floats, the same amount that GetAsByte writes.
      /// </summary>
      public static UInt32 SizeOfStatic() { return 12; }

      /// <summary>
      /// A single value fills all three fields. Discontinuity passes NaN here so that every field
      /// becomes NaN.
      /// </summary>
      public DataSampleFixProb(float value) : this(value, value, value) { }
      public DataSampleFixProb(float valueMin, float valueAver, float valueMax)
      {
         this.ValueMin = valueMin;
         this.ValueAverage = valueAver;
         this.ValueMax = valueMax;
      }
      public DataSampleFixProb(byte[] buffer) : this(buffer, 0) { }
      /// <summary>
      /// Reads min, average and max in that order, the same order GetAsByte writes them.
      /// </summary>
      public DataSampleFixProb(byte[] buffer, int offset)
      {
         ValueMin = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         ValueAverage = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         ValueMax = BitConverter.ToSingle(buffer, offset);
      }
      public void Reinit(byte[] buffer) { Reinit(buffer, 0); }
      public void Reinit(byte[] buffer, int offset)
      {
         ValueMin = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         ValueAverage = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         ValueMax = BitConverter.ToSingle(buffer, offset);
      }
      public void GetAsByte(ref byte[] buffer, int offset)
      {
         BitConverter.GetBytes(ValueMin).CopyTo(buffer, offset); offset += sizeof(float);
         BitConverter.GetBytes(ValueAverage).CopyTo(buffer, offset); offset += sizeof(float);
         BitConverter.GetBytes(ValueMax).CopyTo(buffer, offset);
      }

      
      /// <summary>
      /// Only the average is checked; min and max play no part in the gap test.
      /// </summary>
      public bool IsDiscontinuity { get { return !Check.Valid(ValueAverage); } }
      public static DataSampleFixProb Discontinuity { get { return new DataSampleFixProb(float.NaN); } }
      public void ClearToDiscontinuity()
      {
         ValueMin = ValueMax = ValueAverage = float.NaN;
      }
   }
}
