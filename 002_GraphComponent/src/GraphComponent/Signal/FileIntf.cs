/*
 * Stores a signal as fixed-size records on disk, laid out as pages of PageSize bytes after a
 * header page. Once a part reaches FileFragmentSize bytes, the data continues in numbered part
 * files. CreateFile starts a new file set; OpenFile parses and validates the header, derives the
 * page layout from the file version and checks every part's length against the stored point count.
 * LoadPage and StorePage map a page index to a part and an offset through GetFileForAccess, which
 * creates missing parts in order and reopens closed streams with the access the open mode needs.
 * The small FileMapperStorage subclasses only tell the paged storage how to read a time value out
 * of one raw record.
 */
namespace GraphComponent.Signal
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;



    /// <summary>
    /// Reads a record's time as the MaxTime of the DataRangeProb decoded from its bytes; the base
    /// storage uses it to learn the time of the last stored point.
    /// </summary>
    class FileMapperStorage_DataRangeProb : FileMapperStorage<DataRangeProb, FileMapperStorage_DataRangeProb>
    {
        protected override double _GetPointTime(byte[] data)
        {
            DataRangeProb dr = new DataRangeProb(data);
            return dr.MaxTime;
        }
    }

    /// <summary>
    /// Reads a record's time as the Time field of the DataSampleProb decoded from the raw record
    /// bytes.
    /// </summary>
    class FileMapperStorage_DataSampleProb : FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>
    {
        protected override double _GetPointTime(byte[] data)
        {
            DataSampleProb dr = new DataSampleProb(data);
            return dr.Time;
        }
    }

    /// <summary>
    /// Reads a record's time as the MaxTime of the DataRange decoded from the raw record bytes.
    /// </summary>
    class FileMapperStorage_DataRange : FileMapperStorage<DataRange, FileMapperStorage_DataRange>
    {
        protected override double _GetPointTime(byte[] data)
        {
            DataRange dr = new DataRange(data);
            return dr.MaxTime;
        }
    }

    /// <summary>
    /// Reads a record's time as the Time field of the DataSample decoded from the raw record bytes.
    /// </summary>
    class FileMapperStorage_DataSample : FileMapperStorage<DataSample, FileMapperStorage_DataSample>
    {
        protected override double _GetPointTime(byte[] data)
        {
            DataSample dr = new DataSample(data);
            return dr.Time;
        }
    }




    class FileMapperStorage_DataRangeFixProb : FileMapperStorage<DataRangeFixProb, FileMapperStorage_DataRangeFixProb>
    {
        protected override double _GetPointTime(byte[] data)
        {
            throw new Exception();
        }
    }

    class FileMapperStorage_DataSampleFix : FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>
    {
        protected override double _GetPointTime(byte[] data)
        {
            throw new Exception();
        }
    }

    class FileMapperStorage_DataSampleFixProb : FileMapperStorage<DataSampleFixProb, FileMapperStorage_DataSampleFixProb>
    {
        protected override double _GetPointTime(byte[] data)
        {
            throw new Exception();
        }
    }





    /// <summary>
    /// Owns the open part streams in _files, kept index for index with their paths in _usedFiles;
    /// part 0 holds the header followed by data. Clear, StoreHeader, Dispose, LoadPage and
    /// StorePage all lock on the instance.
    /// </summary>
    public class FileIntf : IDisposable
    {
        /// <summary>
        /// Read opens parts read-only. Append opens part 0 read-write and keeps the existing
        /// header. Restore stops OpenFile right after the header checks, so no length checks run,
        /// and LoadPage then returns zeroed pages instead of throwing.
        /// </summary>
        public enum OpenMode
        {
            Read,
            Append,
            Restore,
        }

        /// <summary>
        /// Version of file with header. 
        ///   In V0 file padding is off.
        ///   In V1 file padding is on and page size assigned to this header.
        ///   In V3 added file version itself and GraphComponent.Signal.SignalType field to file format.
        /// </summary>
        private byte _fileVersion = 3;

        /// <summary>
        /// Point count written by the last successful StoreHeader. It is -1 while a header write is
        /// under way, after one fails, or when nothing is known, so Clear rewrites the header
        /// unless it already holds 0.
        /// </summary>
        private long _LastStoredPtsCnt = -1;

        /// <summary>
        /// Extended header bytes read by OpenFile; an empty array when the file has none or when
        /// they were cut short.
        /// </summary>
        public byte[] dataStoredEx = new byte[0];
        public SignalType SignalType { get { return _signalType; } }
        public uint StructSize { get { return _structSize; } }
        private SignalType _signalType;
        private uint _structSize;
        /// <summary>
        /// Path template: "{0}" is removed for part 0 and replaced by ".1", ".2" and so on for
        /// later parts.
        /// </summary>
        private string _fileNameMask = "";
        private readonly List<string> _usedFiles = new List<string>(10);
        private readonly List<FileStream> _files = new List<FileStream>(10);
        private uint _pageSize = FileIntf.DefaultPageSize;
        private bool _pagePadding = true;
        /// <summary>
        /// Set once part 0 is known to hold a header, so GetFileForAccess writes a header only the
        /// first time it reopens a headerless part 0 for writing.
        /// </summary>
        private bool _headerFirstlyStored = false;

        /// <summary>
        /// Target byte size of one part file. Each part holds ceil(FileFragmentSize / pageSize)
        /// pages, e.g. 262144 pages of 4096 bytes.
        /// </summary>
        private const double FileFragmentSize = 1024 * 1024 * 1024;
        private OpenMode _openMode;

        private FileIntf()
        {
        }

        /// <summary>
        /// Builds a version 3 writer with the default page size and padding on. With
        /// delayFileCreation no file is touched, and GetFileForAccess creates part 0 on the first
        /// StorePage. This method never throws: errors come back in openError, and the instance is
        /// returned anyway, possibly holding no stream or a closed one.
        /// </summary>
        public static FileIntf CreateFile(string fileNameMask, uint structSize, SignalType signalType, bool delayFileCreation, out Exception openError)
        {
            FileIntf ret = new FileIntf();
            ret._openMode = OpenMode.Append;

            ret._signalType = signalType;
            ret._structSize = structSize;
            ret._pageSize = DefaultPageSize;
            ret._pagePadding = true;
            ret._fileVersion = 3;
            ret._fileNameMask = fileNameMask;

            if (delayFileCreation)
            {
                openError = null;
                return ret;
            }

            FileStream file = null;
            try
            {
                // Part 0's name is the mask with "{0}" removed, e.g. "sig{0}.dat" becomes
                // "sig.dat".
                string fileName = fileNameMask.Replace("{0}", "");
                string fileDir = System.IO.Path.GetDirectoryName(fileName);
                if (!System.IO.Directory.Exists(fileDir)) System.IO.Directory.CreateDirectory(fileDir);

                file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                ret._usedFiles.Add(fileName);
                ret._files.Add(file);
            }
            catch (Exception fileOpenError)
            {
                if (file != null) file.Close();
                openError = fileOpenError;
                return ret;
            }

            try
            {
                // Writes a header with a zero count and pads part 0 to one page, so the first data
                // page starts at offset pageSize.
                ret.StoreHeader(0);
                openError = null;
            }
            catch (Exception firstStoreError)
            {
                openError = firstStoreError;
            }
            return ret;
        }


        public uint PageSize
        {
            get { return _pageSize; }
        }

        /// <summary>
        /// Opens an existing file set and returns the header point count through pointsCnt. It
        /// validates the signature, struct size, signal type and, from version 2 on, the extended
        /// data; outside Restore mode it also checks the exact length of every part. Any failure
        /// disposes every stream opened so far and rethrows.
        /// </summary>
        public static FileIntf OpenFile(string fileNameMask, uint structSize, SignalType expectedType, OpenMode openMode, out long pointsCnt)
        {
            FileIntf ret = new FileIntf();
            ret._openMode = openMode;
            ret._fileNameMask = fileNameMask;
            ret._structSize = structSize;

            FileStream file = null;
            try
            {
                string fileName = fileNameMask.Replace("{0}", "");
                // Append needs write access so that later StorePage and StoreHeader calls can
                // reuse this stream; Read and Restore open read-only.
                file = new FileStream(fileName, FileMode.Open, openMode == OpenMode.Append ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read);
                ret._usedFiles.Add(fileName);
                ret._files.Add(file);
                // The stream now belongs to ret and is closed by ret.Dispose in the catch, so the
                // local reference is dropped to keep the catch from closing it separately.
                file = null;

                // Reads at most 4096 bytes. That covers the 18-byte fixed part plus the length
                // prefix and up to 4000 extended bytes that StoreHeader can write.
                byte[] headerBuff = new byte[Math.Min(4096, ret._files[0].Length)];
                ret._files[0].Read(headerBuff, 0, headerBuff.Length);

                Header sigInfo;
                if (!FileIntf.ParseHeader(headerBuff, out sigInfo)) throw new InvalidDataException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), fileName));
                ret._fileVersion = sigInfo.FileVersion;
                // Version 0 files are unpadded: data follows a 12-byte header, and pages are 65536
                // bytes rounded down to a whole number of records, e.g. structSize 24 gives 65520.
                if (sigInfo.FileVersion == 0)
                {
                    ret._pagePadding = false;
                    ret._pageSize = 65536;
                    ret._pageSize = ret._pageSize / structSize * structSize;
                }
                else if (sigInfo.FileVersion == 1)
                {
                    ret._pagePadding = true;
                    ret._pageSize = FileIntf.DefaultPageSize;
                }
                else if (sigInfo.FileVersion >= 2)
                {
                    ret._pagePadding = true;
                    ret._pageSize = FileIntf.DefaultPageSize;
                }

                // A struct size differing from the caller's record size means the file holds
                // another record type, so opening fails.
                if (sigInfo.StructSize != structSize) throw new InvalidDataException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), fileName));
                // Files before version 3 store no type and parse as FreeTimeSingleValue. The
                // UpperIndexer flag the caller expects is added so that the type comparison on the
                // next line can still match.
                if(sigInfo.FileVersion < 3 && (expectedType & SignalType.UpperIndexer) != 0) sigInfo.Type |= SignalType.UpperIndexer;
                if (expectedType != SignalType.Invalid && expectedType != sigInfo.Type) throw new InvalidDataException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), fileName));
                if (sigInfo.FileVersion > 1 && !sigInfo.ExtendedDataCorrect) throw new InvalidDataException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), fileName));
                // Versions 0 and 1 may lack extended data; they then get an empty array instead of
                // failing.
                if (!sigInfo.ExtendedDataCorrect) ret.dataStoredEx = new byte[0]; else ret.dataStoredEx = sigInfo.ExtendedData;

                ret._headerFirstlyStored = true;

                // The count is returned before any length checks, but on failure the exception
                // replaces the return value anyway.
                pointsCnt = sigInfo.PointsCnt;
                ret._LastStoredPtsCnt = sigInfo.PointsCnt;

                if (openMode == OpenMode.Restore)
                    return ret;

                // Expected length is the header area (12 bytes unpadded, one page padded) plus
                // full pages plus the filled part of the last page. A count that is an exact
                // multiple keeps the last page full rather than adding an empty page. E.g.
                // pageSize 4096 and structSize 16 give 256 points per page; 512 points give 1 full
                // page plus 256 records, i.e. 4096 + 4096 + 4096 = 12288 bytes.
                long shouldBeSize = 12;
                if (ret._pagePadding)
                    shouldBeSize = ret._pageSize;

                int priPageCnt = (int)(ret._pageSize / ret._structSize);
                uint pagesCnt = (uint)(pointsCnt / priPageCnt);
                uint ostPtsCnt = (uint)(pointsCnt % priPageCnt);
                if (ostPtsCnt == 0 && pagesCnt > 0)
                {
                    pagesCnt--;
                    ostPtsCnt = (uint)priPageCnt;
                }
                shouldBeSize += ret._structSize * ostPtsCnt + ret._pageSize * pagesCnt;

                if (ret._fileVersion < 2)
                {
                    if (ret._files[0].Length != shouldBeSize)
                        throw new InvalidDataException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), fileName));
                }
                else
                {
                    //with a multi part storage ret._files[0].Length will be != shouldBeSize, but all other parts will be of the filePartSize length
                    int filePartPgCnt = (int)Math.Ceiling(FileIntf.FileFragmentSize / ret._pageSize);
                    // Total page count includes the header page. E.g. 513 points at 256 per page
                    // give 2 full pages + 1 partial + 1 header = 4; the part count is that total
                    // divided by pages per part, rounded up.
                    long ttlPageCnt = pointsCnt / priPageCnt;
                    if (pointsCnt > 0 && pointsCnt % priPageCnt > 0) ttlPageCnt++;
                    ttlPageCnt++;

                    int countOfFileParts = (int)(ttlPageCnt / filePartPgCnt + (ttlPageCnt % filePartPgCnt > 0 ? 1 : 0));
                    for (int i = 0; i < countOfFileParts; i++)
                    {
                        if (i == 0)
                        {
                            file = ret._files[0];
                        }
                        else
                        {
                            string fileName2 = fileNameMask.Replace("{0}", "." + i);
                            file = new FileStream(fileName2, FileMode.Open, openMode == OpenMode.Append ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read);
                            ret._usedFiles.Add(fileName2);
                            ret._files.Add(file);
                        }

                        // The last part must hold exactly what is left of shouldBeSize after
                        // subtracting the full parts. An earlier part must be full up to less than
                        // one record short of filePartPgCnt pages, because a page of full records
                        // can end a few bytes before the page end.
                        if (i == countOfFileParts - 1)
                        {
                            if (file.Length != shouldBeSize)
                                throw new InvalidDataException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), fileName));
                        }
                        else
                        {
                            long pgSizeFree = filePartPgCnt * ret._pageSize - file.Length;
                            if (pgSizeFree < 0 || pgSizeFree >= ret._structSize)
                                throw new InvalidDataException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), fileName));
                            // Each full part accounts for filePartPgCnt pages of the expected
                            // total.
                            shouldBeSize -= filePartPgCnt * ret._pageSize;
                        }
                    }
                }

                return ret;
            }
            catch
            {
                if (file != null) file.Close();
                ret.Dispose();
                throw;
            }
        }


        /// <summary>
        /// Attempts to determine the number of measured points sufficient to prevent data loss in the file.
        /// Used in case of emergency recovery.
        /// </summary>
        public long Restore_SuggestPointsCount()
        {
            // Derives the count from file lengths rather than from the header. Bytes past the
            // header area are split into whole pages, and the leftover bytes into whole records.
            // E.g. version 1, pageSize 4096, structSize 16 and a length of 10000: 5904 data bytes
            // give 1 page (256 points) plus 1808 / 16 = 113 records, so 369.
            if (_fileVersion < 2)
            {
                if (_files.Count < 1) return 0;
                long sz = _files[0].Length;
                if (_fileVersion == 0) sz -= 12;
                else if (_fileVersion == 1) sz -= _pageSize;
                if (sz <= 0) return 0;
                int priPageCnt = (int)(_pageSize / _structSize);
                long fullPages = sz / (long)_pageSize;
                sz -= fullPages * _pageSize;
                long ostPts = sz / (long)_structSize;
                return fullPages * priPageCnt + ostPts;
            }
            else if (_fileVersion >= 2)
            {
                if (_files.Count < 1) return 0;
                long sz = _files[0].Length;
                sz -= _pageSize;
                if (sz <= 0) return 0;
                int priPageCnt = (int)(_pageSize / _structSize);
                int filePartPgCnt = (int)Math.Ceiling(FileIntf.FileFragmentSize / _pageSize);

                // For multi-part files it also opens parts .1, .2 and so on as long as they exist,
                // stopping at the first missing or unopenable one. Opened parts stay in _files for
                // later reads.
                int idx = 1;
                long freeSz = filePartPgCnt * _pageSize - _files[0].Length;
                while (true)
                {
                    if (_files.Count < idx + 1)
                    {
                        string nextFileName = _fileNameMask.Replace("{0}", "." + idx);
                        FileStream nextFile = null;
                        try
                        {
                            if (!File.Exists(nextFileName)) break;
                            nextFile = new FileStream(nextFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                            _usedFiles.Add(nextFileName);
                            _files.Add(nextFile);
                        }
                        catch
                        {
                            if (nextFile != null) nextFile.Dispose();
                            break;
                        }
                    }
                    // Before a part's length is counted, the unused tail of the previous part is
                    // added, so a part that ended short of its page count does not shift the page
                    // boundaries in the parts after it.
                    sz += freeSz;

                    sz += _files[idx].Length;
                    freeSz = filePartPgCnt * _pageSize - _files[idx].Length;
                    idx++;
                }
                long fullPages = sz / (long)_pageSize;
                sz -= fullPages * _pageSize;
                long ostPts = sz / (long)_structSize;
                return fullPages * priPageCnt + ostPts;
            }

            return 0;
        }

        /// <summary>
        /// Raised by StoreHeader so the owner can append extended header bytes after the two length
        /// bytes already in the list.
        /// </summary>
        public event delegOnNeedAdditionalInfoForHeader OnNeedAdditionalInfoForHeader;
        public delegate void delegOnNeedAdditionalInfoForHeader(List<byte> exInfo);

        public string FileNameMask { get { return _fileNameMask; } }
        /// <summary>
        /// Returns a new list with as many paths as there are open streams.
        /// </summary>
        public List<string> UsedFiles { get { return _usedFiles.GetRange(0, _files.Count); } }

        /// <summary>
        /// Throws FileLoadException if the needed file part is not opened and cannot be created.
        /// </summary>
        private void GetFileForAccess(long pageIndex, bool writeAccess, out FileStream file, out long inFilePos, out bool justOpened)
        {
            // Maps a page index to a part and a byte offset. Before version 2 every page lives in
            // part 0, one page past the padded header or 12 bytes past an unpadded one; e.g.
            // padded page 3 starts at 4 * pageSize.
            int fileIndex = 0;
            justOpened = false;
            if (_fileVersion < 2)
            {
                if (_pagePadding)
                    inFilePos = _pageSize * (pageIndex + 1);
                else
                    inFilePos = 12 + pageIndex * _pageSize;

                // Only a write may create part 0; a delayed CreateFile reaches this point with no
                // streams open.
                if (_files.Count == 0 & writeAccess)
                {
                    string fileName = _fileNameMask.Replace("{0}", "");
                    string fileDir = System.IO.Path.GetDirectoryName(fileName);
                    if (!System.IO.Directory.Exists(fileDir)) System.IO.Directory.CreateDirectory(fileDir);

                    file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    justOpened = true;
                    _usedFiles.Add(fileName);
                    _files.Add(file);
                    StoreHeader(0);
                    _headerFirstlyStored = true;
                }
            }
            else
            {
                int filePartPgCnt = (int)Math.Ceiling(FileFragmentSize / _pageSize);
                // Data page 0 follows the header page, so positions count pageIndex + 1 pages.
                // With 262144 pages per part, pageIndex 0 lands in part 0 at offset pageSize, and
                // pageIndex 262143 lands in part 1 at offset 0.
                fileIndex = (int)((pageIndex + 1) / filePartPgCnt);
                inFilePos = pageIndex + 1 - fileIndex * filePartPgCnt;
                inFilePos = inFilePos * _pageSize;

                if (_files.Count <= fileIndex)
                {
                    // Parts are created only in order. Asking for a part beyond the next one, or
                    // for any missing part while reading, throws FileLoadException, which LoadPage
                    // and StorePage catch.
                    if (_files.Count != fileIndex) throw new FileLoadException();
                    if (!writeAccess) throw new FileLoadException();

                    string fileName;
                    if (fileIndex == 0)
                        fileName = _fileNameMask.Replace("{0}", "");
                    else
                        fileName = _fileNameMask.Replace("{0}", "." + fileIndex);

                    string fileDir = System.IO.Path.GetDirectoryName(fileName);
                    if (!System.IO.Directory.Exists(fileDir)) System.IO.Directory.CreateDirectory(fileDir);

                    file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    justOpened = true;
                    _usedFiles.Add(fileName);
                    _files.Add(file);

                    // Part 0 created here (delayed creation) gets its header before any data page
                    // is written after it.
                    if (fileIndex == 0)
                    {
                        StoreHeader(0);
                        _headerFirstlyStored = true;
                    }
                }
            }

            file = _files[fileIndex];

            // Streams closed after an earlier error report CanRead or CanWrite as false, so they
            // are reopened here. Read mode reopens read-only; Append and Restore reopen read-write
            // with OpenOrCreate, recreating the folder if needed. justOpened tells the caller that
            // a fresh stream has already been tried.
            if (_openMode == OpenMode.Read)
            {
                if (!file.CanRead)
                {
                    _files[fileIndex].Close();
                    file = new FileStream(_usedFiles[fileIndex], FileMode.Open, FileAccess.Read, FileShare.Read);
                    justOpened = true;
                    _files[fileIndex].Dispose();
                    _files[fileIndex] = file;
                }
            }
            else
            {
                if (!file.CanWrite)
                {
                    _files[fileIndex].Close();

                    string folder = Path.GetDirectoryName(_usedFiles[fileIndex]);
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    file = new FileStream(_usedFiles[fileIndex], FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    justOpened = true;
                    _files[fileIndex].Dispose();
                    _files[fileIndex] = file;
                    // The first reopen of a headerless part 0 for writing stores the header before
                    // the caller writes data.
                    if (fileIndex == 0 && !_headerFirstlyStored)
                    {
                        StoreHeader(0);
                        _headerFirstlyStored = true;
                    }
                }
            }
        }

        /// <summary>
        /// Shrinks the file set back to an empty signal. Extra parts are disposed and deleted,
        /// ignoring delete errors; part 0 gets a zero-count header and is truncated to one page. If
        /// part 0 cannot be written, the header flags are reset, so the next write through
        /// GetFileForAccess rewrites the header.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                if (_files.Count > 1)
                {
                    for (int i = 1; i < _files.Count; i++)
                    {
                        _files[i].Dispose();
                        try { File.Delete(_usedFiles[i]); }
                        catch { }
                    }
                    _files.RemoveRange(1, _files.Count - 1);
                    _usedFiles.RemoveRange(1, _usedFiles.Count - 1);
                }
                if (_files.Count == 0) return;

                try
                {
                    if (!_files[0].CanWrite)
                    {
                        _headerFirstlyStored = false;
                        _LastStoredPtsCnt = -1;
                        return;
                    }
                    else
                    {
                        if (_LastStoredPtsCnt != 0) StoreHeader(0);
                        if (_files[0].Length > _pageSize) _files[0].SetLength(_pageSize);
                    }
                }
                catch
                {
                    _headerFirstlyStored = false;
                    _LastStoredPtsCnt = -1;
                }
            }
        }



        /// <summary> pageIndex + 1 - адрес заголовка в файле </summary>
        internal void LoadPage(PageInFile page, int pageSize)
        {
            // Reads pageSize bytes into the page buffer and zeroes the rest. A failure closes the
            // stream and is retried once, unless that stream had just been opened; the retry goes
            // through GetFileForAccess, which reopens the closed stream. In Restore mode a failure
            // instead retries with a length of 0, so the whole page comes back zeroed.
            FileStream file = null;
            lock (this)
            {
                bool jrst = false;
                for (int iter = 0; iter < 2; iter++)
                {
                    try
                    {
                        long inFilePos;
                        this.GetFileForAccess(page.IndexInStorage, false, out file, out inFilePos, out jrst);
                        file.Seek(inFilePos, SeekOrigin.Begin);
                        file.Read(page.LoadedPage, 0, pageSize);
                    }
                    catch
                    {
                        if (file != null) file.Close();
                        if (_openMode == OpenMode.Restore) { pageSize = 0; continue; }
                        if (iter == 0 && !jrst) continue;
                        throw;
                    }
                    break;
                }
            }

            // Zeroes everything past the bytes read, e.g. a last page holding 100 records of 16
            // bytes is cleared from byte 1600 on.
            Array.Clear(page.LoadedPage, pageSize, page.LoadedPage.Length - pageSize);
        }

        

        /// <summary> pageIndex + 1 - адрес заголовка в файле </summary>
        internal void StorePage(PageInFile page, int pageSize)
        {
            // Writes pageSize bytes at the page's offset, flushes, and sets the part length to end
            // exactly there, which truncates any bytes beyond that point. Failures follow the same
            // close-and-retry-once rule as LoadPage.
            FileStream file = null;
            lock (this)
                for (int iter = 0; iter < 2; iter++)
                {
                    bool jrst = false;
                    try
                    {
                        long inFilePos;
                        this.GetFileForAccess(page.IndexInStorage, true, out file, out inFilePos, out jrst);
                        file.Seek(inFilePos, SeekOrigin.Begin);
                        file.Write(page.LoadedPage, 0, pageSize);
                        file.Flush();
                        if (file.Length != inFilePos + pageSize) file.SetLength(inFilePos + pageSize);
                        return;
                    }
                    catch
                    {
                        if (file != null) file.Close();
                        if (iter == 0 && !jrst) continue;
                        throw;
                    }
                }
        }


        public static uint DefaultPageSize = 4096;  // 4Kb

        /// <summary>
        /// Parsed header fields. Length is the size of the version 3 fixed part: 4 signature + 8
        /// count + 4 struct size + 1 version + 1 type = 18 bytes.
        /// </summary>
        internal struct Header
        {
            /// <summary> Must be Initialized before use </summary>
            public void Init() { FileVersion = 0; Type = SignalType.Invalid; PointsCnt = 0; StructSize=0; HeaderCorrect = false; ExtendedData = null; ExtendedDataCorrect = false; }
            public const int Length = 18;

            public byte FileVersion;    // after initialization contains 0
            public SignalType Type;  // after initialization contains SignalType.Invalid
            public long PointsCnt;      // after initialization contains 0

            public uint StructSize;      // after initialization contains 0
            public bool HeaderCorrect;  // after initialization contains false
            public byte[] ExtendedData;
            public bool ExtendedDataCorrect;
        }

        /// <summary>
        /// This needed to determine the type of the opened file.
        /// PARAMS: buffer - incoming array of bytes. result - signalInfo structure with filled fields which will be read from storage file.
        /// Return value: true if the main part of the header has been successfully read, otherwise - false.
        /// </summary>
        static internal bool ParseHeader(byte[] buffer, out Header result)
        {
            // Layout: a 4-byte signature that selects the version; the point count (4 bytes for
            // versions 0 and 1, 8 bytes after); a 4-byte struct size; for version 3 a version byte
            // and a type byte; then an optional 2-byte length followed by extended data. Integers
            // are read with BitConverter, so in machine byte order.
            result = new Header();
            result.Init();

            if (buffer == null || buffer.Length < 12)
            {
                return false;
            }

            int ptr = 0;
            // read signature from first 4 bytes and pointsCnt
            uint signature = BitConverter.ToUInt32(buffer, ptr);
            ptr += 4;
            if (signature == 0x345BDC)
            {
                result.FileVersion = 0;
            }
            else if (signature == 0x345BD4)
            {
                result.FileVersion = 1;
            }
            else if (signature == 0x345BDF)
            {
                result.FileVersion = 2;
                if (buffer.Length < 16)
                    return false;
            }
            else if (signature == 0x345BAD)
            {
                result.FileVersion = 3;
                if (buffer.Length < 18)
                    return false;
            }
            else return false;

            // Versions 0 and 1 store the count as an unsigned 32-bit value; later versions use a
            // signed 64-bit value.
            if (result.FileVersion == 0 || result.FileVersion == 1)
            {
                result.PointsCnt = BitConverter.ToUInt32(buffer, ptr);
                ptr += 4;
            }
            else
            {
                result.PointsCnt = BitConverter.ToInt64(buffer, ptr);
                ptr += 8;
            }

            // read StructSize
            result.StructSize = BitConverter.ToUInt32(buffer, ptr);
            ptr += 4;

            if (result.FileVersion == 2 || result.FileVersion == 1 || result.FileVersion == 0)
            {
                result.Type = SignalType.FreeTimeSingleValue;//for FileVersions 0, 1, 2
            }
            else if (result.FileVersion == 3)
            {
                // Version 3 files also carry an explicit version byte, and any value other than 3
                // rejects the file.
                result.FileVersion = buffer[ptr++];//read actual file version
                if (result.FileVersion < 3 || result.FileVersion > 3) return false;

                byte bt = buffer[ptr++];
                result.Type = (SignalType)bt;//read signalType FileVersion==3
            }
            result.HeaderCorrect = true;

            // Extended data is optional. HeaderCorrect stays true when it is missing or truncated,
            // and only ExtendedDataCorrect reports it.
            if (buffer.Length >= ptr + 2)
            {
                int extLen = BitConverter.ToUInt16(buffer, ptr);
                ptr += 2;
                if (extLen == 0)
                {
                    result.ExtendedData = new byte[0];
                    result.ExtendedDataCorrect = true;
                }
                else
                {
                    if (buffer.Length >= ptr + extLen)
                    {
                        result.ExtendedData = new byte[extLen];
                        Array.Copy(buffer, ptr, result.ExtendedData, 0, extLen);
                        result.ExtendedDataCorrect = true;
                    }
                }
            }
            return result.HeaderCorrect;
        }


        /// <summary>
        /// Rewrites the header at the start of part 0 with the given count, reopening part 0
        /// read-write when its stream cannot write. On failure part 0 is closed, _LastStoredPtsCnt
        /// stays -1 and the exception is rethrown.
        /// </summary>
        public void StoreHeader(long pointsCnt)
        { lock (this) {
            if(_files.Count == 0) throw new FileLoadException();

            _LastStoredPtsCnt = -1;
            try
            {
                if (!_files[0].CanWrite)
                {
                    _files[0].Close();
                    FileStream file = new FileStream( _usedFiles[0], FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    _files[0].Dispose();
                    _files[0] = file;
                }

                _files[0].Seek(0, SeekOrigin.Begin);
                byte[] signature, pointsCntBytes;

                // The signature and the width of the count follow the version the file was opened
                // or created with, so an opened old file keeps its format.
                if (_fileVersion == 0)
                {
                    signature = BitConverter.GetBytes((uint)0x345BDC);
                    pointsCntBytes = BitConverter.GetBytes((uint)pointsCnt);
                }
                else if(_fileVersion == 1)
                {
                    signature = BitConverter.GetBytes((uint)0x345BD4);
                    pointsCntBytes = BitConverter.GetBytes((uint)pointsCnt);
                }
                else if (_fileVersion == 2)
                {
                    signature = BitConverter.GetBytes((uint)0x345BDF);
                    pointsCntBytes = BitConverter.GetBytes(pointsCnt);
                }
                else if (_fileVersion >= 3)
                {
                    signature = BitConverter.GetBytes((uint)0x345BAD);
                    pointsCntBytes = BitConverter.GetBytes(pointsCnt);
                }
                else throw new InvalidDataException();

                _files[0].Write(signature, 0, signature.Length);
                _files[0].Write(pointsCntBytes, 0, pointsCntBytes.Length);


                byte[] structSizeBytes = BitConverter.GetBytes(_structSize);
                _files[0].Write(structSizeBytes, 0, 4);

                // Only version 3 writes the version and type bytes, matching what ParseHeader
                // reads after the struct size.
                if (_fileVersion >= 3)
                {
                    _files[0].WriteByte(_fileVersion);//version
                    _files[0].WriteByte((byte)_signalType);//sigtype
                }

                List<byte> exInfo = new List<byte>(4000);
                // Two placeholder bytes reserve the length prefix, and handlers append after them.
                // The data is capped at 4000 bytes, and the prefix stores the list size minus 2,
                // e.g. 10 appended bytes give a length of 10.
                exInfo.Add(0); exInfo.Add(0);// for length
                if (OnNeedAdditionalInfoForHeader != null)
                    OnNeedAdditionalInfoForHeader(exInfo);

                if (exInfo.Count < 2)
                {
                    exInfo.Add(0); exInfo.Add(0);
                }
                else
                {
                    if (exInfo.Count > 4002)
                        exInfo.RemoveRange(4002, exInfo.Count - 4002);

                    byte[] exInfoLen = BitConverter.GetBytes((ushort)(exInfo.Count - 2));
                    exInfo[0] = exInfoLen[0];
                    exInfo[1] = exInfoLen[1];
                }
                // Extended data and padding are written only when padding is on; unpadded version
                // 0 files keep their 12-byte header with data right after it.
                if (_pagePadding) _files[0].Write(exInfo.ToArray(), 0, exInfo.Count);

                _files[0].Flush();
                // Extends part 0 to at least one page, so the first data page at offset pageSize
                // lines up even before any data is written.
                if (_pagePadding && _files[0].Length < _pageSize) _files[0].SetLength(_pageSize);

                _LastStoredPtsCnt = pointsCnt;
            }
            catch
            {
                _files[0].Close();
                throw;
            }
        } }

        /// <summary>
        /// Disposes all part streams and empties both lists under the lock.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                foreach (var s in _files)
                    s.Dispose();
                _files.Clear();
                _usedFiles.Clear();
            }
        }
    }
}
