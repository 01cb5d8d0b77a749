/*
 * Adds a record type to the byte-level paged storage. The base learns its record size from a fresh
 * TDataStruct, and the static factories build memory-only, new-file, existing-file and restore
 * instances of the concrete subclass TFileMapperStorage. AddPoints and the typed iterator convert
 * records to and from the raw bytes the base stores.
 */
using System;
using System.Collections.Generic;

namespace GraphComponent.Signal
{
    internal abstract class FileMapperStorage<TDataStruct, TFileMapperStorage> : FileMapperStorage
        where TDataStruct : IDataStruct, new()
        where TFileMapperStorage : FileMapperStorage<TDataStruct, TFileMapperStorage>, new()
    {
        /// <summary>
        /// SizeOf of a default record fixes StructSize and, with it, the number of points per page.
        /// </summary>
        protected FileMapperStorage()
            : base(new TDataStruct().SizeOf())
        {
        }

        /// <param name="AllowTestResume">requires major rights</param>
        public static TFileMapperStorage OpenMappingStorage(string FileName, bool AllowTestResume, SignalType typeToVerif, int iMinPointsBeforeStore)
        {
            // Opens in Append mode when resuming is allowed and read-only otherwise. On failure
            // the half-built instance is disposed before the exception is rethrown.
            TFileMapperStorage ret = new TFileMapperStorage();
            try
            {
                InitStoredMappingStorage(ret, FileName, AllowTestResume ? FileIntf.OpenMode.Append : FileIntf.OpenMode.Read, typeToVerif, iMinPointsBeforeStore);
                return ret;
            }
            catch
            {
                ret.Dispose();
                throw;
            }
        }


        public static TFileMapperStorage CreateNewMemoryStorage()
        {
            TFileMapperStorage ret = new TFileMapperStorage();
            InitNewMemoryStorage(ret);
            return ret;
        }



        /// <param name="signalType">As saved</param>
        /// <param name="createFileException">If file create filed, no exceptions will risen, but createFileException will be not null.</param>
        public static TFileMapperStorage CreateNewFileMappingStorage(string FileName, SignalType signalType, int iMinPointsBeforeStore, out Exception createFileException)
        {
            TFileMapperStorage ret = new TFileMapperStorage();
            // Always uses delayed creation, so no file is written until the minimum point count is
            // reached or the first page is stored.
            InitNewFileMappingStorage(ret, FileName, signalType, iMinPointsBeforeStore, true, out createFileException);
            return ret;
        }


        public static TFileMapperStorage OpenStorageForRestore(string fileNameMask, out long pointsCntFromHeader, out long pointsCntRestoreSuggest, out byte[] exHeaderInfo)
        {
            TFileMapperStorage ret = new TFileMapperStorage();
            // Restore mode skips the length checks. The header count is reported first, then
            // Restore_PointsCount replaces it with the estimate derived from file lengths.
            InitStoredMappingStorage(ret, fileNameMask, FileIntf.OpenMode.Restore, SignalType.Invalid, 0);
            exHeaderInfo = ret.dataStoredEx;
            pointsCntFromHeader = ret.PointsCnt;
            ret.Restore_PointsCount();
            pointsCntRestoreSuggest = ret.PointsCnt;
            return ret;
        }



        public bool AddPoints(List<TDataStruct> samples)
        {
            // Records are packed back to back into one buffer, record i at offset i * StructSize,
            // and appended in a single locked call.
            if (samples.Count == 0) return true;
            byte[] buff = new byte[StructSize * samples.Count];
            for (int i = 0; i < samples.Count; i++)
            {
                samples[i].GetAsByte(ref buff, i * (int)StructSize);
            }
            return AddPoints(buff);
        }

        public PointerInFile GetPointIterator(long index)
        {
            PointerInFile ret = new PointerInFile(this);
            GetPointIterator(index, ret);
            return ret;
        }

        /// <summary>
        /// Typed view of the base cursor. The parameterless GetCurPoint returns a record cleared to
        /// a discontinuity when the index is negative.
        /// </summary>
        internal new class PointerInFile : FileMapperStorage.PointerInFile
        {
            public PointerInFile(FileMapperStorage storage) : base(storage) { }

            public bool GetPrevPoint(ref TDataStruct rng)
            { if (!MovePrev()) return false; else return GetCurPoint(ref rng); }
            public bool GetNextPoint(ref TDataStruct rng)
            { if (!MoveNext()) return false; else return GetCurPoint(ref rng); }
            public bool GetCurPoint(ref TDataStruct rng)
            {
                if (_curIndex < 0) return false;
                // The position inside the page is the absolute index minus the first index of that
                // page.
                _curPage.GetPoint((uint)(_curIndex - _PageLimitMin), ref rng);
                return true;
            }
            public TDataStruct GetCurPoint()
            {
                TDataStruct ret = new TDataStruct();
                ret.ClearToDiscontinuity();
                if (_curIndex >= 0) _curPage.GetPoint((uint)(_curIndex - _PageLimitMin), ref ret);
                return ret;
            }
        }
    }
}
