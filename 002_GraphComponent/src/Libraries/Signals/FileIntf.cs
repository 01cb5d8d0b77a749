/*
 * Stores a signal as fixed-size point records in one or more paged files and reads them back page
 * by page. CreateFile or OpenFile builds an instance. OpenFile parses the header with ParseHeader,
 * takes page size and padding from the file version, and checks file lengths against the stored
 * points count; when they differ, Restore_SuggestPointsCount offers a recovered count. LoadPage
 * and StorePage go through GetFileForAccess, which maps a page index to a fragment file and byte
 * offset and creates or reopens files as needed. StoreHeader rewrites the header at the start of
 * the first file, and Clear and Restore_SetPagesCount trim the fragment files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace Libraries.Signals {

    public class FileIntf : IDisposable { 
        /// <summary>
        /// Parsed form of a file header. Length is the fixed part of a version 3 header: a 4-byte
        /// identifier, an 8-byte points count, a 4-byte struct size, then a version byte and a type
        /// byte, 18 bytes in all. Versions 0 and 1 use a 4-byte count and no trailing bytes (12
        /// bytes); version 2 uses an 8-byte count (16 bytes).
        /// </summary>
        internal struct Header {
            public const int Length = 4 + 2 + 12;

            public byte FileVersion;
            public SignalType Type;
            public long PointsCnt;
            public uint StructSize;

            /// <summary>
            /// HeaderCorrect is set once the fixed part has parsed; ExtendedDataCorrect is set only
            /// when the length-prefixed extended block that follows was read in full.
            /// </summary>
            public bool HeaderCorrect;
            public byte[] ExtendedData;
            public bool ExtendedDataCorrect;

            /// <summary>
            /// Resets every field, since ParseHeader hands the struct back through an out parameter
            /// even when parsing fails.
            /// </summary>
            public void Init() {
                FileVersion = 0; Type = SignalType.Invalid;
                PointsCnt = 0; StructSize = 0;
                HeaderCorrect = false; ExtendedData = null;
                ExtendedDataCorrect = false;
            }
        }

        /// <summary>
        /// Identifier values written as the first four bytes; each one selects the header layout of
        /// one file version in ParseHeader and StoreHeader.
        /// </summary>
        const uint FileIntfHeaderNumberV0 = 3431388u;
        const uint FileIntfHeaderNumberV1 = 3431380u;
        const uint FileIntfHeaderNumberV2 = 3431391u;
        const uint FileIntfHeaderNumberV3 = 3431341u;

        const byte FileIntfFileVersion_0 = 0;
        const byte FileIntfFileVersion_1 = 1;
        const byte FileIntfFileVersion_2 = 2;
        const byte FileIntfFileVersion_3 = 3;
        /// <summary>
        /// Version used for newly created files; OpenFile replaces it with the version read from
        /// disk, so existing files keep their layout.
        /// </summary>
        const byte FileIntfFileVersion = FileIntfFileVersion_3;

        /// <summary>
        /// Size of the version 0 and 1 fixed header; version 0 data starts right after it.
        /// </summary>
        const int FileIntfHeaderLength = 12;
        /// <summary>
        /// Cap on the extended header bytes supplied by OnNeedAdditionalInfoForHeader. With the
        /// 18-byte fixed header and the 2-byte length prefix, the largest header is 4020 bytes,
        /// which fits in the 4096 bytes OpenFile reads.
        /// </summary>
        const int MaxAdditionalDataSize = 4000;

        /// <summary>
        /// Decodes a header from the start of a file. Returns false for a null or short buffer, an
        /// unknown identifier, or a version 3 header whose version byte is not 3. Otherwise it
        /// returns true even when the extended block is missing or truncated, leaving
        /// ExtendedDataCorrect false.
        /// </summary>
        internal static bool ParseHeader(byte[] buffer, out Header result) {
            result = new Header();
            result.Init();
            // 12 bytes is the smallest fixed header (versions 0 and 1); the larger versions check
            // their own sizes once the identifier is known.
            if (buffer == null || buffer.Length < Header.Length - 6) return false;
            int pos = 0; uint foutId;

            foutId = BitConverter.ToUInt32(buffer, pos) ; pos += 4;
            if (foutId == FileIntfHeaderNumberV0) result.FileVersion = 0;
            else if (foutId == FileIntfHeaderNumberV1) result.FileVersion = 1;
            else if (foutId == FileIntfHeaderNumberV2) {
                result.FileVersion = 2;
                if (buffer.Length < Header.Length - 2)
                    return false;
            } else if (foutId == FileIntfHeaderNumberV3) {
                result.FileVersion = 3;
                if (buffer.Length < Header.Length)
                    return false;
            } else return false;


            // Example: a version 2 buffer has the count as an Int64 at offset 4, so the struct
            // size is read at offset 12 and pos ends at 16.
            if (result.FileVersion == 0 || result.FileVersion == 1) {
                result.PointsCnt = BitConverter.ToUInt32(buffer, pos);
                pos += 4;
            } else {
                result.PointsCnt = BitConverter.ToInt64(buffer, pos);
                pos += 8;
            }
            result.StructSize = BitConverter.ToUInt32(buffer, pos);
            pos += 4;

            // Headers before version 3 carry no type, so they are reported as FreeTimeSingleValue;
            // OpenFile may add UpperIndexer to this.
            if (result.FileVersion < 3) {
                result.Type = SignalType.FreeTimeSingleValue;
            } else if (result.FileVersion == 3) {
                result.FileVersion = buffer[pos++];
                if (result.FileVersion < 3 || result.FileVersion > 3) return false;
                byte b = buffer[pos++];
                result.Type = (SignalType)b;
            }

            result.HeaderCorrect = true;

            // Extended block: a UInt16 length followed by that many bytes. If the buffer ends
            // before the prefix or the data, ExtendedData stays null and ExtendedDataCorrect stays
            // false.
            if (buffer.Length >= pos + 2) {
                int ext_len = BitConverter.ToUInt16(buffer, pos);
                pos += 2;
                if (ext_len == 0) {
                    result.ExtendedData = new byte[0];
                    result.ExtendedDataCorrect = true;
                }
                else if (buffer.Length >= pos + ext_len) {
                    result.ExtendedData = new byte[ext_len];
                    Array.Copy(buffer, pos, result.ExtendedData, 0, ext_len);
                    result.ExtendedDataCorrect = true;
                }
            }

            return true;
        }

        SignalType _signalType;
        uint _pageSize = DefaultPageSize;
        uint _structSize;
        byte _fileVersion = FileIntfFileVersion;
        /// <summary>
        /// True means the header fills a whole page, so data pages start at _pageSize; false
        /// (version 0) means data starts right after the 12-byte header.
        /// </summary>
        bool _pagePadding = true;
        /// <summary>
        /// Whether the first file's header has been written or read since the instance was opened;
        /// GetFileForAccess checks it when it reopens the first file for writing.
        /// </summary>
        bool _headerFirstlyStored = false;
        /// <summary>
        /// Points count last written to the header; -1 when unknown or after a failed header write.
        /// </summary>
        long _LastStoredPtsCnt = -1;

        public SignalType SignalType {
            get {return _signalType;}
        }
        public uint StructSize {
            get {return _structSize;}
        }

        string _fileNameMask = string.Empty;
        /// <summary>
        /// _usedFiles and _files run in parallel. Index 0 is the base file, named by the mask with
        /// "{0}" removed; index N is the fragment with "{0}" replaced by ".N".
        /// </summary>
        readonly List<string> _usedFiles = new List<string>(10);
        readonly List<FileStream> _files = new List<FileStream>(10);
        /// <summary>
        /// Size of one fragment file, 1 GiB. It is kept as a double so that dividing by the page
        /// size and rounding up gives the pages per file, 262144 for 4096-byte pages.
        /// </summary>
        const double FileFragmentSize = 1024*1024*1024;
        public uint PageSize{
            get {return _pageSize;}
        }

        public string FileNameMask {
            get { return _fileNameMask; }
        }

        /// <summary>
        /// Returns a copy of the names of the open files, so callers cannot change the internal
        /// list.
        /// </summary>
        public List<string> UsedFiles {
            get { return _usedFiles.GetRange(0, _files.Count); }
        }

        /// <summary>
        /// Writes the header at offset 0 of the first file with the given points count, in the
        /// layout of _fileVersion, followed by any extended bytes. Throws FileLoadException when no
        /// file is open. On failure the first file is closed and the exception rethrown, leaving
        /// _LastStoredPtsCnt at -1 so the count is treated as not stored.
        /// </summary>
        public void StoreHeader(long pointsCnt) {
            lock (this) {
                if (_files.Count == 0) throw new FileLoadException();

                _LastStoredPtsCnt = -1;
                try { 
                    byte[] fid1;
                    byte[] fid2;
                    // The first file may have been opened read-only or closed. A closed FileStream
                    // reports CanWrite false, so it is reopened for writing under the name
                    // recorded in _usedFiles.
                    if (_files[0].CanWrite == false) {
                        _files[0].Close();
                        FileStream newFileStream = new FileStream(
                            _usedFiles[0], FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                        _files[0].Dispose();
                        _files[0]=newFileStream;
                    }
                    _files[0].Seek(0, SeekOrigin.Begin);

                    // Versions 0 and 1 store the count in four bytes; versions 2 and later store
                    // it in eight.
                    if (_fileVersion == 0) {
                        fid1 = BitConverter.GetBytes(FileIntfHeaderNumberV0);
                        fid2 = BitConverter.GetBytes((uint)pointsCnt);
                    } else if (_fileVersion == 1) {
                        fid1 = BitConverter.GetBytes(FileIntfHeaderNumberV1);
                        fid2 = BitConverter.GetBytes((uint)pointsCnt);
                    } else if (_fileVersion == 2) {
                        fid1 = BitConverter.GetBytes(FileIntfHeaderNumberV2);
                        fid2 = BitConverter.GetBytes((long)pointsCnt);
                    } else if (_fileVersion >= 3) {
                        fid1 = BitConverter.GetBytes(FileIntfHeaderNumberV3);
                        fid2 = BitConverter.GetBytes((long)pointsCnt);
                    } else throw new InvalidDataException();

                    _files[0].Write(fid1, 0, fid1.Length);
                    _files[0].Write(fid2, 0, fid2.Length);

                    byte[] b;
                    b = BitConverter.GetBytes(_structSize);
                    _files[0].Write(b, 0, 4);
                    
                    // Only version 3 and later carry the version and signal type bytes, matching
                    // what ParseHeader reads after the struct size.
                    if (_fileVersion >= 3) {
                        _files[0].WriteByte(_fileVersion);
                        _files[0].WriteByte((byte)_signalType);
                    }

                    // The first two bytes hold the block length, filled in after the handler has
                    // appended its data.
                    List<byte> exInfo = new List<byte>(FileIntf.MaxAdditionalDataSize);
                    
                    exInfo.Add(0); exInfo.Add(0); // reserved place for Length

                    if (OnNeedAdditionalInfoForHeader != null)
                        OnNeedAdditionalInfoForHeader(exInfo);

                    // If the handler left fewer than two bytes, two zero bytes are appended.
                    // Otherwise data past 4000 bytes is cut off and the remaining count is written
                    // as a UInt16; for example, 5 appended bytes give a list of 7 and a length of
                    // 5.
                    if (exInfo.Count < 2) {
                        exInfo.Add(0);
                        exInfo.Add(0);
                    } else {
                        if (exInfo.Count > FileIntf.MaxAdditionalDataSize + 2) 
                            exInfo.RemoveRange(
                                FileIntf.MaxAdditionalDataSize + 2, exInfo.Count 
                                - (FileIntf.MaxAdditionalDataSize + 2));
                        byte[] lenBytes = BitConverter.GetBytes((ushort)(exInfo.Count - 2));
                        exInfo[0] = lenBytes[0];
                        exInfo[1] = lenBytes[1];
                    }
                    
                    // Version 0 data starts right after the fixed header, so it takes no extended data.
                    if (_fileVersion != FileIntfFileVersion_0)
                        _files[0].Write(exInfo.ToArray(), 0, exInfo.Count);
                    _files[0].Flush();

                    // From version 1 on, the header occupies a whole page, so data pages start at _pageSize.
                    if (_fileVersion != FileIntfFileVersion_0 && _files[0].Length < _pageSize) _files[0].SetLength(_pageSize);																
                    // The count is recorded only after the header has been fully written and
                    // flushed.
                    _LastStoredPtsCnt = pointsCnt;
                } catch {
                    _files[0].Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Read when an instance is created or opened, so a change applies only to instances made
        /// afterwards.
        /// </summary>
        public static uint DefaultPageSize = 4096u;

        /// <summary>
        /// Instances are made only through CreateFile and OpenFile.
        /// </summary>
        FileIntf() {}

        /// <summary>
        /// Creates a new signal file in append mode with the current file version. With
        /// delayFileCreation nothing is opened; the first write through GetFileForAccess creates
        /// the file and writes its header. Otherwise the base file is created, replacing any
        /// existing one, and a header with zero points is written. Errors are returned in openError
        /// instead of thrown, and the instance is returned in every case.
        /// </summary>
        public static FileIntf CreateFile(string fileNameMask, uint structSize,
            SignalType signalType, bool delayFileCreation, out Exception openError)
        {
            FileIntf res = new FileIntf();
            res._openMode = OpenMode.Append;
            res._signalType = signalType;
            res._structSize = structSize; res._pageSize = DefaultPageSize;
            res._pagePadding = true;
            res._fileVersion = FileIntfFileVersion;
            res._fileNameMask = fileNameMask;

            if (delayFileCreation) {
                openError = null; return res;
            }

            FileStream s = null;
            try {
                // Example: the mask "sig{0}.dat" gives "sig.dat" here and "sig.1.dat" for the
                // second fragment.
                string name_0 = fileNameMask.Replace("{0}", "");
                string dirName_0 = Path.GetDirectoryName(name_0) ?? "";
                if (!string.IsNullOrEmpty(dirName_0) && !Directory.Exists(dirName_0)) Directory.CreateDirectory(dirName_0);
                s = new FileStream(name_0, FileMode.Create,
                    FileAccess.ReadWrite, FileShare.Read);
                res._usedFiles.Add(name_0);
                res._files.Add(s);
            } catch (Exception ex) {
                if (s != null) s.Close();
                openError = ex; return res;
            }
            try {
                res.StoreHeader(0);
                openError = null;
            } catch (Exception ex) {
                openError = ex;
            }
            return res;
        }

        public delegate void delegOnNeedAdditionalInfoForHeader(List<byte> exInfo);
        public event delegOnNeedAdditionalInfoForHeader OnNeedAdditionalInfoForHeader;

        /// <summary>
        /// Opens an existing signal file, checks its header against structSize and expectedType,
        /// and sets the page layout from the stored version. pointsCnt is the count from the
        /// header. alternativePointsCnt equals it unless the file lengths disagree, in which case
        /// it holds the count Restore_SuggestPointsCount derives from the lengths, leaving the
        /// choice to the caller. Any failure disposes the instance and rethrows.
        /// </summary>
        public static FileIntf OpenFile(string fileNameMask, uint structSize,
            SignalType expectedType, OpenMode openMode, 
            out long pointsCnt, out long alternativePointsCnt) {
            FileIntf res = new FileIntf();
            res._openMode = openMode;
            res._fileNameMask = fileNameMask;
            res._structSize = structSize;

            FileStream s = null;

            try {
                string name_0 = fileNameMask.Replace("{0}", "");
                // Append mode needs write access so later StorePage calls can extend the file;
                // Read mode opens it read-only.
                s = new FileStream(name_0, FileMode.Open, openMode == OpenMode.Append ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read);
                res._usedFiles.Add(name_0);
                res._files.Add(s);
                // The stream is now owned by _files and is closed through Dispose on failure.
                s = null;

                // Up to 4096 bytes covers the largest header, 4020 bytes. A shorter file gives a
                // shorter buffer, which ParseHeader rejects if it lacks the fixed part.
                int fDataLen = (int)Math.Min(4096L, res._files[0].Length);
                byte[] fileData = new byte[fDataLen];
                res._files[0].Read(fileData,  0, fileData.Length);
                Header fileHeader;
                
                if (ParseHeader(fileData, out fileHeader) == false)
                    throw new InvalidDataException(string.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), name_0));
                
                res._fileVersion = fileHeader.FileVersion;

                // Version 0 has no stored page size and no header page. 65536 is rounded down to a
                // whole number of records, e.g. 65532 for 12-byte records.
                if (fileHeader.FileVersion == FileIntfFileVersion_0) {
                    res._pagePadding = false;
                    res._pageSize = 65536; // It was never persisted... (ver 0)
                    res._pageSize = (res._pageSize / structSize) * structSize;
                } else if (fileHeader.FileVersion == FileIntfFileVersion_1) {
                    res._pagePadding = true;
                    res._pageSize = DefaultPageSize;
                } else if (fileHeader.FileVersion >= FileIntfFileVersion_2) {
                    res._pagePadding = true;
                    res._pageSize = DefaultPageSize;
                }

                if (fileHeader.StructSize != structSize)
                    throw new InvalidDataException(string.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), name_0));
                
                // Files before version 3 always parse as FreeTimeSingleValue, so the UpperIndexer
                // flag the caller expects is added before comparing.
                if (fileHeader.FileVersion < FileIntfFileVersion_3 
                    && (expectedType & SignalType.UpperIndexer) != 0) 
                    fileHeader.Type |= SignalType.UpperIndexer;

                // Passing SignalType.Invalid as expectedType skips the type check, and the type
                // read from the file is used.
                if (expectedType != SignalType.Invalid
                    && expectedType != fileHeader.Type)
                    throw new InvalidDataException(string.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), name_0));

                // Versions 2 and later must carry a complete extended block. For versions 0 and 1
                // a missing one is accepted and dataStoredEx is left empty.
                if (fileHeader.FileVersion > FileIntfFileVersion_1
                    && !fileHeader.ExtendedDataCorrect) {
                    throw new InvalidDataException(string.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), name_0));
                }

                if (!fileHeader.ExtendedDataCorrect) res.dataStoredEx = new byte[0];
                else res.dataStoredEx = fileHeader.ExtendedData;
                
                res._headerFirstlyStored = true;
                pointsCnt = fileHeader.PointsCnt;
                res._LastStoredPtsCnt = fileHeader.PointsCnt;

                res._signalType = fileHeader.Type; 

                alternativePointsCnt = pointsCnt;
                //check whether file has enough data
                long reqiredStorage = 12; //4+8
                // With padding the header takes a whole page; without it (version 0) the 12-byte
                // header is the only overhead.
                if (res._pagePadding) reqiredStorage = res._pageSize;

                // Expected length is the header, then the full pages, then a last page holding
                // only its records; an exact multiple counts its last page as full. Example: 512
                // records of 16 bytes with 4096-byte pages give pageCharge 256, fullPageCnt 1 and
                // lastPotsCount 256, so 4096 + 4096 + 16*256 = 12288 bytes.
                int pageCharge = (int)(res._pageSize / res._structSize);
                uint fullPageCnt = (uint)(pointsCnt / pageCharge);
                uint lastPotsCount = (uint)(pointsCnt % pageCharge);
                if (lastPotsCount == 0 && fullPageCnt > 0) {
                    fullPageCnt--;
                    lastPotsCount = (uint)pageCharge;
                }

                reqiredStorage += res._structSize*lastPotsCount + res._pageSize*fullPageCnt;


                // Versions 0 and 1 use a single file, whose length must match exactly.
                if (res._fileVersion < FileIntfFileVersion_2) {
                    if (res._files[0].Length != reqiredStorage) {
                        alternativePointsCnt = res.Restore_SuggestPointsCount();
                    }
                } else {
                    // Versions 2 and later split storage into fragment files of newFilesLimit
                    // pages each, and the header page counts as the first page of the first file.
                    // Example: with 262144 pages per file, 300000 records at 256 per page need
                    // 1172 data pages plus 1 header page, so one file.
                    int newFilesLimit = (int)Math.Ceiling(FileFragmentSize / res._pageSize);
                    long requiredPageCount = pointsCnt / pageCharge;
                    if (pointsCnt > 0 && pointsCnt % pageCharge > 0)
                        requiredPageCount++;
                    requiredPageCount++; // 1 more page for start header
                    long requiredFileCount = requiredPageCount / newFilesLimit + (requiredPageCount % newFilesLimit > 0 ? 1: 0);

                    // Opens each fragment the count calls for; a missing fragment throws from the
                    // FileStream constructor and fails the open.
                    for (int fileIndex = 0; fileIndex < requiredFileCount; fileIndex++) {
                        if (fileIndex == 0) {
                            s = res._files[0];
                        } else {
                            string new_file = fileNameMask.Replace("{0}", "." + fileIndex);
                            s = new FileStream(new_file, FileMode.Open,
                                openMode == OpenMode.Append ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read);
                            res._usedFiles.Add(new_file);
                            res._files.Add(s);
                        }
                        // The last fragment must match the remaining expected length exactly.
                        // Earlier fragments must be full, with a shortfall smaller than one record
                        // allowed.
                        if (fileIndex == requiredFileCount - 1) {
                            if (s.Length != reqiredStorage) {
                                alternativePointsCnt = res.Restore_SuggestPointsCount();
                            }
                        }
                        else {
                            long residue = newFilesLimit * res._pageSize - s.Length;
                            if (residue < 0 || residue >= res._structSize) {
                                alternativePointsCnt = res.Restore_SuggestPointsCount();
                                break;
                            }
                            // A full fragment's size is subtracted, so the last fragment is
                            // compared with the remainder only.
                            reqiredStorage -= newFilesLimit * res._pageSize;
                        }
                    }
                }
                return res;
            } catch {
                if (s != null) s.Close();
                res.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Derives a points count from the actual file sizes. It subtracts the header, counts whole
        /// pages at pageCharge records each, and adds the records that fit in the remainder.
        /// Example for version 1 with 4096-byte pages and 16-byte records: an 8292-byte file leaves
        /// 4196 bytes, which is one full page plus 100 bytes, so 256 + 6 = 262 records.
        /// </summary>
        long Restore_SuggestPointsCount() {
            if (_fileVersion < FileIntfFileVersion_2) {
                if (_files.Count < 1) return 0;
                long s_length = _files[0].Length;
                if (_fileVersion == FileIntfFileVersion_0) s_length -= FileIntfHeaderLength;
                else if (_fileVersion == FileIntfFileVersion_1) s_length -= _pageSize;

                if (s_length <= 0) return 0;

                // using integer cast is categorically forbidden (large int loss)
                int pageCharge = (int)(_pageSize / _structSize);
                long fullPageCnt = (s_length / _pageSize);
                s_length -=  fullPageCnt * _pageSize;
                long reqPointCount = s_length / _structSize;
                
                return  fullPageCnt * pageCharge + reqPointCount;                 
            } else  if (_fileVersion >= FileIntfFileVersion_2) {
                if (_files.Count < 1) return 0;
                // Version 2 and later: the header page of the first file is subtracted, then later
                // fragments are added.
                long s_length = _files[0].Length;
                s_length -= _pageSize;
                if (s_length <= 0) return 0;

                // using integer cast is categorically forbidden (large int loss)
                int pageCharge = (int)(_pageSize / _structSize);
                int newFilesLimit = (int)Math.Ceiling(FileFragmentSize / _pageSize);

                // Fragments already in _files are reused. Others are opened read-only and kept in
                // _files, until one is missing or cannot be opened; GetFileForAccess reopens them
                // read-write when writing in append mode. Each fragment before the current one is
                // counted as if full, by adding its shortfall (residue) before adding the next
                // fragment's length.
                int currFile = 1;
                long residue = newFilesLimit * _pageSize - _files[0].Length;
                while (true) {
                    if (_files.Count < currFile + 1) {
                        string new_file = _fileNameMask.Replace("{0}", "." + currFile.ToString(CultureInfo.InvariantCulture));
                        FileStream new_s = null;
                        try {
                            if (!File.Exists(new_file)) break;
                            new_s = new FileStream(new_file, FileMode.Open, FileAccess.Read, FileShare.Read);
                            _usedFiles.Add(new_file);
                            _files.Add(new_s);
                        } catch {
                            if (new_s != null) new_s.Dispose();
                            break;
                        }
                    }
                    s_length += residue;
                    s_length += _files[currFile].Length;
                    residue = newFilesLimit * _pageSize - _files[currFile].Length;
                    currFile++;
                }

                long fullPageCnt = (s_length / _pageSize);
                s_length -= fullPageCnt * _pageSize;
                long reqPointCount = s_length / _structSize;

                return fullPageCnt * pageCharge + reqPointCount;   
            }
            return 0;
        }

        /// <summary>
        /// Records newPointsCnt as the stored count without rewriting the header. For version 2 and
        /// later it closes and deletes fragment files past the one holding page newPagesCnt - 1 (at
        /// least 1), using the page-to-file mapping of GetFileForAccess; failed deletions are
        /// ignored. Example with 262144 pages per file and newPagesCnt 262144: 262143 plus the
        /// header page gives 262144, so fragment 1 is kept and fragments 2 and up are removed.
        /// </summary>
        public void Restore_SetPagesCount(int newPagesCnt, long newPointsCnt) {
            _LastStoredPtsCnt = newPointsCnt;
            int totalLastPage = newPagesCnt - 1;
            if (totalLastPage <= 0) totalLastPage=1;

            if (_fileVersion < FileIntfFileVersion_2) {
                return;
            }
            if (_fileVersion >= FileIntfFileVersion_2) {
                int newFilesLimit = (int)Math.Ceiling(FileFragmentSize / _pageSize);
                int newLastFileNum = (totalLastPage+1) / newFilesLimit;
                
                for (int file_num = _files.Count - 1; file_num > newLastFileNum; file_num--) {
                    _files[file_num].Close();
                    try {
						File.Delete(_usedFiles[file_num]);
					} catch {}
                }
                if (_files.Count-1 > newLastFileNum) {
                    _files.RemoveRange(newLastFileNum+1,_files.Count-1-newLastFileNum);
                    _usedFiles.RemoveRange(newLastFileNum+1,_usedFiles.Count-1-newLastFileNum);
                }
            }
        }

        /// <summary>
        /// Extended header bytes read by OpenFile; empty for created files or when the file had no
        /// complete block.
        /// </summary>
        public byte[] dataStoredEx = new byte[0];

        public enum OpenMode {
            Read, Append
        }

        /// <summary>
        /// In Read mode GetFileForAccess reopens files read-only; in Append mode it reopens them
        /// read-write.
        /// </summary>
        OpenMode _openMode;

        /// <summary>
        /// Empties the signal. Fragment files after the first are closed and deleted, with deletion
        /// errors ignored. The header is rewritten with zero points unless that is already the
        /// stored count, and the first file is cut back to one page. If the first file is not
        /// writable, or any step fails, the header flags are reset so a later reopen for writing
        /// rewrites the header.
        /// </summary>
        public void Clear() {
            lock (this) {
                if (_files.Count > 1) {
                    for (int i = 1; i < _files.Count; i++) {
                        _files[i].Dispose();
                        try {
                            File.Delete(_usedFiles[i]);
                        } catch { };
                    }
                    _files.RemoveRange(1, _files.Count - 1);
                    _usedFiles.RemoveRange(1, _usedFiles.Count - 1);
                }
                if (_files.Count == 0) return;
                try { 
                    if (!_files[0].CanWrite) {
                        _headerFirstlyStored = false;
                        _LastStoredPtsCnt = -1;
                        return;
                    }

                    if (_LastStoredPtsCnt != 0) StoreHeader(0);

                    // storage optimization
                    if (_files[0].Length > _pageSize)
                        _files[0].SetLength(_pageSize);
                } catch {
                    _headerFirstlyStored = false;
                    _LastStoredPtsCnt = -1;
                }
            }
            return;
        }

        /// <summary>
        /// Maps a page index to the file that holds it and the page's byte offset, creating and
        /// opening files as needed. Versions 0 and 1 use one file: with padding, page k is at
        /// _pageSize*(k+1), e.g. 12288 for page 2 of 4096 bytes; without padding it is at 12 +
        /// k*_pageSize. For later versions the header page shifts every page by one, so page k sits
        /// in file (k+1)/newFilesLimit; page 262143 with 262144 pages per file lands at offset 0 of
        /// file 1. justOpened reports whether a stream was created or reopened in this call.
        /// </summary>
        void GetFileForAccess(long pageIndex, bool writeAccess, 
            out FileStream file, out long inFilePos, out bool justOpened) {
            file = null; inFilePos = 0; justOpened = false;
            int curIndex = 0;
            if (_fileVersion < FileIntfFileVersion_2) {
                if (_pagePadding) inFilePos = _pageSize * (pageIndex + 1);
                else inFilePos = FileIntfHeaderLength + pageIndex * _pageSize;
                // file version 0 and 1

                // create first file if it does not exists
                if (_files.Count == 0 & writeAccess) {
                    string fileName = _fileNameMask.Replace("{0}", "");
                    string fileDir = Path.GetDirectoryName(fileName) ?? "";
                    if (!string.IsNullOrEmpty(fileDir) && !Directory.Exists(fileDir)) Directory.CreateDirectory(fileDir);
                    file = new FileStream(fileName, FileMode.Create,
                                            FileAccess.ReadWrite, FileShare.Read);
                    justOpened = true;
                    _usedFiles.Add(fileName);
                    _files.Add(file);
                    StoreHeader(0);
                    _headerFirstlyStored = true;
                }
            } else {
                int newFilesLimit = (int)Math.Ceiling(FileFragmentSize / _pageSize);
                curIndex = (int)((pageIndex+1) / newFilesLimit);
                inFilePos = pageIndex + 1 - newFilesLimit * curIndex;
                inFilePos = inFilePos * _pageSize;

                // Files can only be created in order. A page two or more files past the last one
                // throws, and so does reading a page in a file not yet opened.
                if (_files.Count <= curIndex) {
                    if (_files.Count != curIndex)
                        throw new FileLoadException();
                    if (writeAccess == false)
                        throw new FileLoadException();
                    // create new file
                    string fileName;
                    if (curIndex == 0) {
                        fileName = _fileNameMask.Replace("{0}", "");
                    } else {
                        fileName = _fileNameMask.Replace("{0}", "." + curIndex.ToString(CultureInfo.InvariantCulture));
                    }

                    string fileDir = Path.GetDirectoryName(fileName) ?? "";
                    if (!string.IsNullOrEmpty(fileDir) && !Directory.Exists(fileDir)) Directory.CreateDirectory(fileDir);

                    file = new FileStream(fileName, FileMode.Create,
                                            FileAccess.ReadWrite, FileShare.Read);
                    justOpened = true;
                    _usedFiles.Add(fileName);
                    _files.Add(file);

                    // Only the first file carries a header; later fragments hold data pages only.
                    if (curIndex == 0) {
                        StoreHeader(0);
                        _headerFirstlyStored = true;
                    }
                }
            }
            file = _files[curIndex];
            // A stream closed after an error, or opened with the wrong access, reports CanRead or
            // CanWrite false and is reopened here under its recorded name. This is what lets the
            // retry in LoadPage and StorePage succeed.
            if (_openMode == OpenMode.Read) {
                if (!file.CanRead) {
                    _files[curIndex].Close();
                    file = new FileStream(_usedFiles[curIndex], FileMode.Open, FileAccess.Read, FileShare.Read);
                    justOpened = true;
                    _files[curIndex].Dispose();
                    _files[curIndex] = file;
                }
            } else if (!file.CanWrite) {
                _files[curIndex].Close();
                string fileDir = Path.GetDirectoryName(_usedFiles[curIndex]) ?? "";
                if (!string.IsNullOrEmpty(fileDir) && !Directory.Exists(fileDir)) Directory.CreateDirectory(fileDir);
                file = new FileStream(_usedFiles[curIndex], FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                justOpened = true;
                _files[curIndex].Dispose();
                _files[curIndex] = file;
                // A reopened first file gets a zero-point header while _headerFirstlyStored is
                // false, as it is after CreateFile and after Clear resets it.
                if (curIndex == 0 && !_headerFirstlyStored) {
                    StoreHeader(0);
                    _headerFirstlyStored = true;
                }
            }
        }

        /// <summary>
        /// Reads pageSize bytes of the page into page.LoadedPage and zeroes the rest of the buffer.
        /// A failure closes the stream and is retried once, so GetFileForAccess can reopen it. The
        /// exception is rethrown on the second failure, or when the stream had just been opened in
        /// that attempt.
        /// </summary>
        internal void LoadPage(PageInFile page, int pageSize) {
            FileStream file = null;
            lock (this) {
                long inFilePos; bool jOpen = false;
                for (int repeat = 0; repeat < 2; repeat++) {
                    try {
                        GetFileForAccess(page.IndexInStorage, false, out file, out inFilePos, out jOpen);
                        file.Seek(inFilePos, SeekOrigin.Begin);
                        file.Read(page.LoadedPage, 0, pageSize);
                        break;
                    } catch {
                        if (file != null) file.Close();
                        if (repeat != 0 || jOpen) throw;
                    }
                }
            }
            // Bytes past pageSize are cleared, so the part of the buffer not read from disk is
            // always zero.
            Array.Clear(page.LoadedPage, pageSize, page.LoadedPage.Length - pageSize);
        }

        /// <summary>
        /// Writes pageSize bytes of the page at its offset, then sets the file length to end
        /// exactly there, dropping anything stored after this page. This matches OpenFile's check
        /// that the last file ends after the last record. Failures follow the same one-retry rule
        /// as LoadPage.
        /// </summary>
        internal void StorePage(PageInFile page, int pageSize) {
            FileStream file = null;
            lock (this) {
                for (int repeat = 0; repeat < 2; repeat++) {
                    bool jOpen = false;
                    try {
                        long inFilePos;
                        GetFileForAccess(page.IndexInStorage, true, out file, out inFilePos, out jOpen);
                        file.Seek(inFilePos, SeekOrigin.Begin);
                        file.Write(page.LoadedPage, 0, pageSize);
                        file.Flush();
                        if (file.Length != inFilePos + pageSize)
                            file.SetLength(inFilePos + pageSize);
                    } catch {
                        if (file != null) file.Close();
                        if (repeat != 0 || jOpen) throw;
                        continue;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Closes every stream and empties both lists, so UsedFiles returns nothing afterwards.
        /// </summary>
        public void Dispose() {
            lock (this) {
                foreach (FileStream f in _files) {
                    f.Dispose();
                }
                _files.Clear();
                _usedFiles.Clear();
            }
        }

    }
}
