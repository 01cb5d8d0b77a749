/*
 * A typed layer over FileMapperStorage that sets the record size from the struct type and adds
 * factory methods, batch appends and a typed cursor. The self-referencing second type argument
 * lets the static factories create and return the concrete subclass, which must have a
 * parameterless constructor. The subclasses at the end bind each record struct to storage and tell
 * the base how to find a point's time. Fixed-step types return the point index, and types that
 * carry their own time decode it from the record bytes.
 */
using System;
using System.Collections.Generic;
using static Libraries.Signals.FileIntf;

namespace Libraries.Signals
{
   internal abstract class FileMapperStorage<TDataStruct, TFileMapperStorage> : FileMapperStorage
      where TDataStruct : IDataStruct, new()
      where TFileMapperStorage : FileMapperStorage<TDataStruct, TFileMapperStorage>, new()
   {
      /// <summary>
      /// The record size is taken from a default-constructed instance, so every record of a given
      /// type takes the same number of bytes.
      /// </summary>
      protected FileMapperStorage() : base(new TDataStruct().SizeOf()) { }

      public static TFileMapperStorage OpenMappingStorage(string fileName, bool allowTestResume,
         SignalType typeToVerif, long iMinPointsBeforeStore, out long revealedPtsCnt)
      {
         TFileMapperStorage rez = new TFileMapperStorage();
         // On any failure the partly built storage is disposed before the exception is rethrown,
         // so the caller never receives it.
         try
         {
            // Permission to resume selects Append mode; otherwise the file is opened for reading
            // only.
            InitStoredMappingStorage(rez, fileName, allowTestResume ? OpenMode.Append : OpenMode.Read, typeToVerif,
               iMinPointsBeforeStore, out revealedPtsCnt);
            return rez;
         }
         catch { rez.Dispose(); throw; }
      }
      public static TFileMapperStorage CreateNewMemoryStorage()
      {
         TFileMapperStorage rez = new TFileMapperStorage();
         InitNewMemoryStorage(rez);
         return rez;
      }
      public static TFileMapperStorage CreateNewFileMappingStorage(string FileName, SignalType signalType, long iMinPointsBeforeStore,
         out Exception createFileException)
      {
         TFileMapperStorage rez = new TFileMapperStorage();
         // createFileException is filled in by InitNewFileMappingStorage. Unlike
         // OpenMappingStorage, nothing is disposed here, and the storage is returned as it stands.
         InitNewFileMappingStorage(rez, FileName, signalType, iMinPointsBeforeStore, true, out createFileException);
         return rez;
      }

      public static TFileMapperStorage OpenStorageForRestore(string fileNameMask, out long revealedPtsCnt, out byte[] exHeaderInfo)
      {
         TFileMapperStorage rez = new TFileMapperStorage();
         // Opens for reading with SignalType.Invalid and a minimum of zero. The extra header bytes
         // read by the base are handed back as exHeaderInfo.
         InitStoredMappingStorage(rez, fileNameMask, OpenMode.Read, SignalType.Invalid, 0, out revealedPtsCnt);
         exHeaderInfo = rez.dataStoredEx;
         return rez;
      }

      /// <summary>
      /// Serializes every sample into one contiguous buffer of StructSize bytes each and appends it
      /// in a single call. For example, 3 samples of 12 bytes fill offsets 0, 12 and 24 of a
      /// 36-byte buffer. An empty list returns true without touching storage.
      /// </summary>
      public bool AddPoints(List<TDataStruct> samples)
      {
         if (samples.Count == 0) return true;
         Byte[] data = new Byte[StructSize * samples.Count];
         for (int i = 0; i < samples.Count; i++)
            samples[i].GetAsByte(ref data, i * (int)StructSize);
         return AddPoints(data);
      }

      /// <summary>
      /// Creates a cursor bound to this storage and lets the base class position it at index.
      /// </summary>
      public PointerInFile GetPointIterator(long index)
      {
         PointerInFile rez = new PointerInFile(this);
         GetPointIterator(index, rez);
         return rez;
      }
      
      internal class PointerInFile : FileMapperStorage.PointerInFile
      {
         public PointerInFile(FileMapperStorage storage) : base(storage) { }

         /// <summary>
         /// Moves first and then reads. A false result means the move failed and rng was left
         /// unchanged.
         /// </summary>
         public bool GetPrevPoint(ref TDataStruct rng)
         {
            if (!MovePrev()) return false;
            return GetCurPoint(ref rng);
         }
         public bool GetNextPoint(ref TDataStruct rng)
         {
            if (!MoveNext()) return false;
            return GetCurPoint(ref rng);
         }
         /// <summary>
         /// A negative _curIndex means there is no current point. The page starts at global index
         /// _PageLimitMin, so subtracting it gives the offset within the page.
         /// </summary>
         public bool GetCurPoint(ref TDataStruct rng)
         {
            if (_curIndex < 0) return false;
            _curPage.GetPoint((uint)(_curIndex - _PageLimitMin), ref rng);
            return true;
         }
         /// <summary>
         /// When there is no current point, this returns a discontinuity value instead of false.
         /// </summary>
         public TDataStruct GetCurPoint()
         {
            TDataStruct rez = new TDataStruct();
            rez.ClearToDiscontinuity();
            if (_curIndex < 0) return rez;
            _curPage.GetPoint((uint)(_curIndex - _PageLimitMin), ref rez);
            return rez;
         }
      }
   }
   
   internal class FileMapperStorage_DataRangeFixProb : FileMapperStorage<DataRangeFixProb, FileMapperStorage_DataRangeFixProb>
   {
      /// <summary>
      /// Fixed-step records hold no time, so the point index is returned as the time.
      /// </summary>
      protected override double _GetPointTime(long pointIndex, Byte[] data) { return pointIndex; }
   }
   internal class FileMapperStorage_DataSampleFixProb : FileMapperStorage<DataSampleFixProb, FileMapperStorage_DataSampleFixProb>
   {
      protected override double _GetPointTime(long pointIndex, Byte[] data) { return pointIndex; }
   }
   internal class FileMapperStorage_DataSampleFix : FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>
   {
      protected override double _GetPointTime(long pointIndex, Byte[] data) { return pointIndex; }
   }

   internal class FileMapperStorage_DataRangeProb : FileMapperStorage<DataRangeProb, FileMapperStorage_DataRangeProb>
   {
      /// <summary>
      /// A range is timed by its MaxTime, which is decoded from the record bytes.
      /// </summary>
      protected override double _GetPointTime(long pointIndex, Byte[] data)
      {
         return (new DataRangeProb(data)).MaxTime;
      }
   }
   internal class FileMapperStorage_DataSampleProb : FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>
   {
      protected override double _GetPointTime(long pointIndex, Byte[] data)
      {
         return (new DataSampleProb(data)).Time;
      }
   }

   internal class FileMapperStorage_DataRange : FileMapperStorage<DataRange, FileMapperStorage_DataRange>
   {
      protected override double _GetPointTime(long pointIndex, Byte[] data)
      {
         return (new DataRange(data)).MaxTime;
      }
   }
   internal class FileMapperStorage_DataSample : FileMapperStorage<DataSample, FileMapperStorage_DataSample>
   {
      protected override double _GetPointTime(long pointIndex, Byte[] data)
      {
         return (new DataSample(data)).Time;
      }
   }
}
