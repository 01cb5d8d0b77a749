/*
 * Holds a growing list of fixed-size records as pages shared through FileMapperCache; _pages[i] is
 * null while page i is not in memory. AddPoints fills the last page, and when that page is full it
 * allocates a new one and queues the storage for writing. WriteCache, run through the cache's
 * write queue, writes finished pages, then on store commands the partial last page and the header,
 * tracking pages already on disk in _storedPagesCnt. Reads go through _AccessPage, which reloads
 * an evicted page from the file, and PointerInFile walks points across page boundaries. _curMode
 * and _delayedCmd together record pending writes and whether the storage is memory-only, read-only
 * or failed.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Threading;

namespace GraphComponent.Signal
{
    public abstract class FileMapperStorage: IDisposable
    {
        public uint StructSize { get { return _structSize; } }
        uint _pageSize;
        readonly uint _structSize;

        long _pointsCnt;
        public long PointsCnt { get { return _pointsCnt; } }
        /// <summary>
        /// Cache nodes for each page in order; null means the page is not loaded. The last entry is
        /// the page being filled.
        /// </summary>
        readonly List<LinkedListNode<PageInFile>> _pages = new List<LinkedListNode<PageInFile>>(1024);
        public int PagesCapacity { get { return _pages.Capacity; } }
        public int PagesCount { get { return _pages.Count; } }

        /// <summary>
        /// Records per page, e.g. 4096 / 24 = 170 records, with 16 bytes unused at each page end.
        /// </summary>
        readonly uint _pointsPerPage;

        private FileIntf _fileIntf;

        /// <summary>
        /// Pending write request read by WriteCache. StorePages writes only finished pages;
        /// AutoStoreLastPage also writes the partial last page; StoreAllData and
        /// StoreAllAndFinalize also write the header, and the latter then switches to FileReadOnly.
        /// </summary>
        enum CachedCommands
        {
            NoCommands,
            StorePages, AutoStoreLastPage,
            StoreAllData, StoreAllAndFinalize
        }
        CachedCommands _delayedCmd = CachedCommands.NoCommands;

        /// <summary>
        /// MemoryBased never touches disk. FileReadOnly accepts no writes from WriteCache.
        /// FileStored means nothing is pending since the last full store or open. LastPageModified
        /// and WriteQueueWaiting mark unwritten data. Failed makes reads and AddPoints return
        /// false.
        /// </summary>
        public enum StorageModeEx
        {
            MemoryBased, FileReadOnly, FileStored,
            LastPageModified, WriteQueueWaiting,
            Failed
        }
        StorageModeEx _curMode;
        public StorageModeEx CurMode { get { return _curMode; } }

        /// <summary>
        /// Set after a failed page read. While set, _LoadPage refuses reads for 3 seconds after the
        /// folder's last read error.
        /// </summary>
        bool _readFaultTrapped;
        string _lastReadFaultMessage;
        public bool ReadFaultTrapped { get { return _readFaultTrapped; } }

        bool _writeFaultTrapped;
        string _lastWriteFaultMessage;
        public bool WriteFaultTrapped { get { return _writeFaultTrapped; } }

        bool _disposed;

        /// <summary>
        /// Starts as Failed until one of the Init methods assigns a real mode.
        /// </summary>
        protected FileMapperStorage(uint structSize)
        {
            _curMode = StorageModeEx.Failed;

            _structSize = structSize;
            _pageSize = FileIntf.DefaultPageSize;
            _pointsPerPage = _pageSize / _structSize;
        }

        /// <summary>
        /// Memory-only: with no file to reload from, a missing page makes _AccessPage switch to
        /// Failed.
        /// </summary>
        protected static void InitNewMemoryStorage(FileMapperStorage storage)
        {
            storage._curMode = StorageModeEx.MemoryBased;
            storage._storedPagesCnt = 0;
            storage._minStoreSizePts = 0;
        }

        public List<string> UsedFiles
        {
            get
            {
                if (_fileIntf == null) return new List<string>();
                return _fileIntf.UsedFiles;
            }
        }

        public string FileNameMask
        {
            get
            {
                if (_fileIntf == null) return "";
                return _fileIntf.FileNameMask;
            }
        }

        /// <summary>
        /// With delayed creation and a positive minimum, no file exists yet and the mode is
        /// WriteQueueWaiting; AddPoints queues writes only once _pointsCnt reaches
        /// _minStoreSizePts, and GetFileForAccess then creates the file. A create error also leaves
        /// WriteQueueWaiting, but with _writeFaultTrapped set.
        /// </summary>
        protected static void InitNewFileMappingStorage(FileMapperStorage storage, string fileNameMask, SignalType signalType, int iMinFileStoreSizePts, bool bMemoryBasedUntilMinSize, out Exception createFileException)
        {
            storage._curMode = StorageModeEx.FileStored;
            storage._fileIntf = FileIntf.CreateFile(fileNameMask, storage._structSize, signalType, bMemoryBasedUntilMinSize, out createFileException);
            storage._fileIntf.OnNeedAdditionalInfoForHeader += storage.FileIntf_OnNeedAdditionalInfoForHeader;
            storage._minStoreSizePts = iMinFileStoreSizePts;
            if (bMemoryBasedUntilMinSize && (iMinFileStoreSizePts > 0))
            {
                storage._curMode = StorageModeEx.WriteQueueWaiting;
                return;
            }
            if (createFileException == null) storage._storedPagesCnt = 0;
            else
            {
                storage._curMode = StorageModeEx.WriteQueueWaiting;
                storage._writeFaultTrapped = true;
            }
        }

        public delegate void delegOnNeedAdditionalInfoForHeader(List<byte> exInfo);
        public event delegOnNeedAdditionalInfoForHeader OnNeedAdditionalInfoForHeader;
        protected void FileIntf_OnNeedAdditionalInfoForHeader(List<byte> exInfo)
        {
            if (OnNeedAdditionalInfoForHeader != null) OnNeedAdditionalInfoForHeader(exInfo);
        }

        public byte[] dataStoredEx
        {
            get
            {
                if (_fileIntf != null) return _fileIntf.dataStoredEx;
                return new byte[0];
            }
        }

        /// <summary>
        /// Rebuilds _pages as null placeholders for every stored page and counts all but the last
        /// as already on disk, so WriteCache rewrites the last page when it grows. E.g. at 256
        /// points per page, 512 points give 2 pages with _storedPagesCnt 1, and 513 points give 3
        /// pages with _storedPagesCnt 2.
        /// </summary>
        protected static void InitStoredMappingStorage(FileMapperStorage storage, string fileNameMask, FileIntf.OpenMode openMode, SignalType expectedType, int iMinFileStoreSizePts)
        {
            storage._storedPagesCnt = 0;
            storage._fileIntf = FileIntf.OpenFile(fileNameMask, storage._structSize, expectedType, openMode, out storage._pointsCnt);
            storage._fileIntf.OnNeedAdditionalInfoForHeader += storage.FileIntf_OnNeedAdditionalInfoForHeader;

            storage._minStoreSizePts = iMinFileStoreSizePts;
            storage._curMode = StorageModeEx.Failed;
            storage._pageSize = storage._fileIntf.PageSize;

            int iStoredPagesCnt = (int)(storage._pointsCnt / storage._pointsPerPage);
            storage._storedPagesCnt = iStoredPagesCnt;
            if (storage._pointsCnt % storage._pointsPerPage == 0)
            {
                if (storage._storedPagesCnt > 0) storage._storedPagesCnt--;
            }
            else iStoredPagesCnt++;
            // Append reserves room for 100 more pages.
            storage._pages.Capacity = iStoredPagesCnt + ((openMode == FileIntf.OpenMode.Append) ? 100 : 0);

            for (int i = 0; i < iStoredPagesCnt; i++)
            {
                storage._pages.Add(null);
            }
            storage._curMode = (openMode == FileIntf.OpenMode.Append) ? StorageModeEx.FileStored : StorageModeEx.FileReadOnly;

            // Load last point
            if ((openMode == FileIntf.OpenMode.Append) && (iStoredPagesCnt > 0))
            {
                LinkedListNode<PageInFile> lastPage = FileMapperCache.Inst.AllocPage((int)storage._pageSize, true, storage, storage._pages.Count - 1);
                if (!storage._LoadPage(lastPage.Value))
                {
                    lastPage.Value.ParentStorage = null;
                    FileMapperCache.Inst.RemoveFromCache(lastPage);
                    storage._readFaultTrapped = true;
                    throw new InvalidDataException(LocalizableResources.GetString("ErrDbgInf_LoadSignalFail"));
                }
                storage._pages[storage._pages.Count - 1] = lastPage;

                // Index of the last record within its page, e.g. at 256 per page, 512 points give
                // 255 and 513 points give 0.
                uint Pos = (uint)(storage.PointsCnt % storage._pointsPerPage);
                if (Pos == 0) Pos = storage._pointsPerPage - 1;
                else Pos--;
                byte[] lastPoint = new byte[storage._structSize];
                Array.Copy(lastPage.Value.LoadedPage, Pos * storage._structSize, lastPoint, 0, storage._structSize);
                storage._lastStoredPointTime = storage._GetPointTime(lastPoint);
            }
        }

        protected abstract double _GetPointTime(byte[] data);

        /// <summary>
        /// Replaces the header count with the file-length estimate and resizes _pages to match,
        /// dropping trailing pages from the cache. Returns whether the header count already agreed
        /// with the estimate.
        /// </summary>
        protected bool Restore_PointsCount()
        {
            long pointsFileCnt = _fileIntf.Restore_SuggestPointsCount();
            bool validPointsCountStored = _pointsCnt == pointsFileCnt;
            _pointsCnt = pointsFileCnt;
            int pagesCount = (int)(_pointsCnt / _pointsPerPage);
            if (_pointsCnt % _pointsPerPage > 0) pagesCount++;

            if (_pages.Capacity < pagesCount) _pages.Capacity = pagesCount;

            if (_pages.Count < pagesCount)
            {
                for (int i = _pages.Count; i < pagesCount; i++) _pages.Add(null);
            } else if (_pages.Count > pagesCount)
            {
                int delCount = _pages.Count - pagesCount;
                LinkedListNode<PageInFile>[] removedPages = new LinkedListNode<PageInFile>[delCount];
                for (int i = _pages.Count - 1; i >= pagesCount; i--)
                {
                    removedPages[(_pages.Count - 1) - i] = _pages[i];
                    _pages[i] = null;
                }
                FileMapperCache.Inst.RemoveFromCache(removedPages, true);
                _pages.RemoveRange(pagesCount, delCount);
            }
            return validPointsCountStored;
        }

        /// <summary>
        /// Ensures page PageIndex is in memory. A cached page is marked as recently used; a missing
        /// one is allocated from FileMapperCache and loaded from the file, and if loading fails the
        /// cache slot is released and false returned.
        /// </summary>
        private bool _AccessPage(int PageIndex)
        {
            if (_curMode == StorageModeEx.Failed) return false;

            if (_pages[PageIndex] != null)
            {
                FileMapperCache.Inst.MarkPageLastAccessed(_pages[PageIndex]);
                return true;
            }
            
            if (_curMode == StorageModeEx.MemoryBased)
            {
                _curMode = StorageModeEx.Failed;
                return false;
            }
            LinkedListNode<PageInFile> findNode = FileMapperCache.Inst.AllocPage((int)_pageSize, false, this, PageIndex);
            if (!_LoadPage(findNode.Value))
            {
                findNode.Value.ParentStorage = null;
                FileMapperCache.Inst.RemoveFromCache(findNode);
                return false;
            }
            _pages[PageIndex] = findNode;
            return true;
        }

        public byte[] GetPoint(long Index)
        {
            // A page index beyond int range returns null instead of overflowing the cast.
            long pageIndexLong = Index / _pointsPerPage;
            if (pageIndexLong > Int32.MaxValue) return null;
            int PageIndex = (int)pageIndexLong;
            if (!_AccessPage(PageIndex)) return null;
            Index -= (PageIndex * _pointsPerPage);
            byte[] res = _pages[PageIndex].Value.GetPoint((uint)Index, _structSize);
            if (res == null) { return null; }
            return res;
        }

        /// <summary>
        /// Clearing the slot makes the next _AccessPage reload the page from the file.
        /// </summary>
        internal void MarkPageAsEmpty(int pageIndex)
        {
            _pages[pageIndex] = null;
        }

        public void GetPointIterator(long Index, PointerInFile Pointer)
        {
            if (_curMode == StorageModeEx.Failed) throw new FileLoadException();
            long pageIndexLong = Index / _pointsPerPage;
            if (pageIndexLong > Int32.MaxValue) throw new FileLoadException();
            int PageIndex = (int)pageIndexLong;
            if (!_AccessPage(PageIndex))
            {
                throw new FileLoadException();
            }
            // The cursor's window ends at the page end, or at the point count on the last page,
            // e.g. page 1 at 256 per page with 300 points gives [256, 300).
            long PageLimitMax = Math.Min((PageIndex+1L) * _pointsPerPage, _pointsCnt);
            Pointer.SetPage(_pages[PageIndex].Value, PageIndex * _pointsPerPage, PageLimitMax, Index);
        }

        public byte[] GetLastPoint()
        {
            if (_curMode == StorageModeEx.Failed) throw new FileLoadException();
            if ((_pages.Count == 0) || (_pointsCnt <= 0)) throw new FileLoadException();
            if (!_AccessPage(_pages.Count - 1)) throw new FileLoadException();
            PageInFile page = _pages[_pages.Count - 1].Value;
            uint PointPos = (uint)((_pointsCnt - 1) % _pointsPerPage);
            return page.GetPoint(PointPos, _structSize);
        }

        /// <summary>
        /// Copies the bytes over the last record's offset in the last page; _modified lets a later
        /// AutoStoreLastPage queue the write.
        /// </summary>
        public void ModifyLastPoint(byte[] point)
        {
            PageInFile page = _pages[_pages.Count - 1].Value;
            uint PointPos = (uint)((_pointsCnt - 1) % _pointsPerPage) * _structSize;
            point.CopyTo(page.LoadedPage, PointPos);
            _modified = true;
        }

        /// <summary>
        /// Leading pages already written to the file; the pages from here up to the one before last
        /// are the next ones WriteCache writes.
        /// </summary>
        private int _storedPagesCnt;
        /// <summary>
        /// Point count needed before AddPoints queues writes for a delayed-creation file.
        /// </summary>
        private int _minStoreSizePts;

        bool _modified;
        volatile bool _inWriteCache;

        /// <summary>
        /// Time of the last record written, reported through OnPageStored when a WriteCache call
        /// moves it forward.
        /// </summary>
        double _lastStoredPointTime = double.NegativeInfinity;
        public delegate void delegOnPageStored(double lastPointTime);
        public delegOnPageStored OnPageStored;

        /// <summary>
        /// Copies raw record bytes into the last page and allocates a new page whenever the current
        /// one is full. Each time a full page is left behind in file modes, StorePages is recorded
        /// unless a store-all command is pending, and the storage is queued for writing once
        /// _minStoreSizePts is reached. Returns false when Failed or when a write fault is pending.
        /// </summary>
        protected bool AddPoints(byte[] Samples)
        {
            bool fNeedWriteQueue = false;
            bool fNotFailed = true;
            lock (this)
            {
                if (_curMode == StorageModeEx.Failed) return false;
                uint Pos = 0;
                _modified = true;
                while (true)
                {
                    if (_pages.Count > 0)
                    {
                        // Fill existing page
                        PageInFile Pg = _pages[_pages.Count - 1].Value;
                        uint Offs = (uint)(_pointsCnt % _pointsPerPage);
                        // Offset of the next free record. A count that fills every allocated page
                        // means the last page is full, so nothing is copied and a new page
                        // follows. E.g. at 256 per page, 256 points with 1 page is full, while 256
                        // points with 2 pages write at the start of page 2.
                        if ((Offs == 0) && ((_pages.Count * _pointsPerPage) == _pointsCnt)) Offs = _pointsPerPage;
                        uint PageOffset = Offs * _structSize;
                        // Copies as many bytes as fit in the page or remain in the input,
                        // whichever is less.
                        uint Length = Math.Min((_pointsPerPage - Offs) * _structSize, (uint)(Samples.Length - Pos));

                        if (Length > 0)
                        {
                            Array.Copy(Samples, Pos, Pg.LoadedPage, PageOffset, Length);
                            PageOffset += Length;

                            _pointsCnt += Length / _structSize;
                            Pos += Length;
                        }

                        if (Pos == Samples.Length)
                        {
                            // All samples loaded - finish processing
                            if (_curMode == StorageModeEx.FileStored) _curMode = StorageModeEx.LastPageModified;
                            fNotFailed = !_writeFaultTrapped && (_curMode != StorageModeEx.Failed);
                            break;
                        }
                        // Last page is full - store it
                        if (_curMode != StorageModeEx.MemoryBased)
                        {
                            if ((_curMode == StorageModeEx.FileStored) || (_curMode == StorageModeEx.LastPageModified)) _curMode = StorageModeEx.WriteQueueWaiting;
                            if ((_delayedCmd != CachedCommands.StoreAllData) && (_delayedCmd != CachedCommands.StoreAllAndFinalize)) _delayedCmd = CachedCommands.StorePages;

                            if (_minStoreSizePts <= _pointsCnt) fNeedWriteQueue = true;

                            // This check always fails, because _delayedCmd was set to StorePages
                            // just above unless a store-all command is pending.
                            if ((_delayedCmd == CachedCommands.AutoStoreLastPage) || (_delayedCmd == CachedCommands.NoCommands)) _delayedCmd = CachedCommands.StorePages;
                        }
                    }

                    // Alloc new page
                    _pages.Add(FileMapperCache.Inst.AllocPage((int)_pageSize, true, this, _pages.Count));
                }
            }
            if (fNeedWriteQueue) FileMapperCache.Inst.AddToWriteQueue(this);

            return fNotFailed;
        }

        /// <summary>
        /// Requests a full store, plus a switch to read-only when bSetReadonlyMode is set, and
        /// blocks until the cache's write ends, forcing a write if the storage is not queued.
        /// Memory-only storage returns false; already read-only storage returns true.
        /// </summary>
        public bool StoreFile(bool bSetReadonlyMode)
        {
            if (_curMode == StorageModeEx.MemoryBased) return false;
            lock (this)
            {
                // Already writen
                if (_curMode == StorageModeEx.FileReadOnly) return true;

                if (bSetReadonlyMode) _delayedCmd = CachedCommands.StoreAllAndFinalize;
                else _delayedCmd = CachedCommands.StoreAllData;
            }
            FileMapperCache.Inst.WaitWriteEnd(this, FileMapperCache.WaitWriteEndParams.ForceWriteIfNotInQueue);
            if ((_curMode == StorageModeEx.Failed) || (_writeFaultTrapped)) return false;
            return true;
        }

        /// <summary>
        /// Does nothing if nothing changed since the last full pass. Otherwise it queues a write of
        /// finished pages plus the partial last page, without overriding a pending store-all.
        /// </summary>
        public bool AutoStoreLastPage()
        {
            if (!_modified) return true;
            lock (this)
            {
                if ((_delayedCmd != CachedCommands.StoreAllAndFinalize) &&
                    (_delayedCmd != CachedCommands.StoreAllData))
                {
                    _delayedCmd = CachedCommands.AutoStoreLastPage;
                    FileMapperCache.Inst.AddToWriteQueue(this);
                }

                return !_writeFaultTrapped && (_curMode != StorageModeEx.Failed);
            }
        }

        /// <summary>
        /// Runs in passes; each pass picks its work under the lock and writes outside it. First
        /// come all finished pages from _storedPagesCnt on; then, for last-page and store-all
        /// commands, the last page up to _pointsCnt; then, for store-all, the header with that
        /// count; finally the new mode. It stops on disposal, on Failed, read-only or memory mode,
        /// or on any write error, which sets _writeFaultTrapped.
        /// </summary>
        public bool WriteCache()
        {
            _inWriteCache = true;
            long finalPointsCountWriteIntoFile = 0;
            bool modificationDone = false;
            double oldLastStoredPointTime = _lastStoredPointTime;
            while (true)
            {
                LinkedListNode<PageInFile>[] toStorePages = null;
                int toStorePagesCntLeft = 0;
                int toStorePageBytesCntLast = 0;
                bool finalWriteIntoFileFlag = false;
                int i = -1;
                lock (this)
                {
                    if (_disposed) break;

                    if ((_curMode == StorageModeEx.Failed) || (_curMode == StorageModeEx.FileReadOnly)) break;

                    if (_curMode == StorageModeEx.MemoryBased) break;

                    // Finished pages not yet written are all pages but the last, minus those
                    // already stored, e.g. 5 pages with 2 stored leave 2.
                    toStorePagesCntLeft = _pages.Count - 1 - _storedPagesCnt;
                    if (toStorePagesCntLeft <= 0)
                    {
                        if (_delayedCmd == CachedCommands.NoCommands) break;

                        if (_delayedCmd == CachedCommands.StorePages)
                        {
                            _delayedCmd = CachedCommands.NoCommands;
                            break;
                        }

                        // The last page is written with the count at that moment. If AddPoints
                        // adds more meanwhile, a later pass writes it again before the header.
                        if (finalPointsCountWriteIntoFile < _pointsCnt)
                        {
                            finalWriteIntoFileFlag = _delayedCmd == CachedCommands.StoreAllAndFinalize;
                            finalPointsCountWriteIntoFile = _pointsCnt;
                            toStorePagesCntLeft = 1;
                            toStorePages = new LinkedListNode<PageInFile>[1];
                            toStorePages[0] = _pages[_pages.Count - 1];
                            // Bytes of the last page to write, e.g. 300 points at 256 per page and
                            // 16 bytes each give 44 * 16 = 704; a full last page writes all its
                            // records.
                            toStorePageBytesCntLast = (int)(_pointsCnt % _pointsPerPage * _structSize);
                            if (toStorePageBytesCntLast == 0)
                                toStorePageBytesCntLast = (int)(_structSize * _pointsPerPage);
                        }
                        else
                        {
                            _modified = false;

                            toStorePagesCntLeft = 0;
                            finalWriteIntoFileFlag = false;

                            if (_delayedCmd == CachedCommands.AutoStoreLastPage)
                            {
                                _delayedCmd = CachedCommands.NoCommands;
                                break;
                            }
                            // The first pass that finds the last page up to date writes the
                            // header; the pass after that applies the final mode and ends.
                            if (!modificationDone)
                            {
                                modificationDone = true;
                            }
                            else
                            {
                                if (_delayedCmd == CachedCommands.StoreAllAndFinalize) _curMode = StorageModeEx.FileReadOnly;
                                else _curMode = StorageModeEx.FileStored;
                                _delayedCmd = CachedCommands.NoCommands;
                                break;
                            }
                        }
                    }
                    else
                    {
                        toStorePages = new LinkedListNode<PageInFile>[toStorePagesCntLeft];
                        int fillPos = 0;
                        for (int p = _storedPagesCnt; p < _pages.Count - 1; p++, fillPos++)
                        {
                            LinkedListNode<PageInFile> pg = _pages[p];
                            toStorePages[fillPos] = pg;
                        }
                        toStorePageBytesCntLast = (int)(_structSize * _pointsPerPage);
                        // Finished-page batches always set this. The last-page write sets it only
                        // for StoreAllAndFinalize, which then counts that page as stored as well.
                        finalWriteIntoFileFlag = true;
                    }
                }

                i = 0;
                try
                {
                    if (!modificationDone)
                    {
                        // Free space on the target drive caps how many pages are written. A
                        // shortfall sets _writeFaultTrapped, and if not even one page fits the
                        // pass ends.
                        DriveInfo driveInfo = new DriveInfo(Path.GetDirectoryName(_fileIntf.FileNameMask));
                        long pagesCanWrite = driveInfo.AvailableFreeSpace / (long)_fileIntf.PageSize;
                        if (pagesCanWrite < toStorePagesCntLeft)
                        {
                            _writeFaultTrapped = true;
                            if (pagesCanWrite == 0) break;
                        }
                        else pagesCanWrite = toStorePagesCntLeft;
                        for (; i < pagesCanWrite; i++)
                        {
                            _fileIntf.StorePage(toStorePages[i].Value, toStorePageBytesCntLast);
                        }
                    }
                    else
                    {
                        _fileIntf.StoreHeader(finalPointsCountWriteIntoFile);
                    }
                    _writeFaultTrapped = false;
                    _lastWriteFaultMessage = null;
                }
                catch (Exception ex)
                {
                    _writeFaultTrapped = true;
                    // OnFileAccessError fires only when a message was already recorded and the new
                    // one differs; otherwise the message is just recorded.
                    if ((!string.IsNullOrEmpty(_lastWriteFaultMessage)) && (_lastWriteFaultMessage != ex.Message))
                        _OnFileAccessError(ex);
                    _lastWriteFaultMessage = ex.Message;
                    break;
                }
                finally
                {
                    // Runs even after an error. The last record of the last page written gives the
                    // new stored point time, and written pages lose their writable attribute and
                    // are counted into _storedPagesCnt.
                    if ((i > 0) && (toStorePageBytesCntLast > 0))
                    {
                        byte[] lastStoredPoint = new byte[_structSize];
                        Array.Copy(toStorePages[i - 1].Value.LoadedPage, toStorePageBytesCntLast - _structSize, lastStoredPoint, 0, _structSize);
                        _lastStoredPointTime = _GetPointTime(lastStoredPoint);
                    }
                    if (finalWriteIntoFileFlag)
                    {
                        // The next page to store follows the last one written, e.g. writing pages
                        // 2 and 3 sets _storedPagesCnt to 4.
                        int storeToPageIndex = i == 0 ? -1 : toStorePages[i - 1].Value.IndexInStorage + 1;
                        if (i == toStorePagesCntLeft)
                        {
                            FileMapperCache.Inst.RemoveWriteableAttribute(toStorePages);
                        }
                        else if (i > 0)
                        {
                            LinkedListNode<PageInFile>[] isStoredPages = new LinkedListNode<PageInFile>[i];
                            for (int k = 0; k < i; k++)
                            {
                                isStoredPages[k] = toStorePages[k];
                            }
                            FileMapperCache.Inst.RemoveWriteableAttribute(isStoredPages);
                        }
                        if (i > 0) _storedPagesCnt = storeToPageIndex;
                    }
                }
            }
            _inWriteCache = false;
            
            // OnPageStored is raised at most once per call, after the loop, and only if the stored
            // time moved forward.
            if (_lastStoredPointTime > oldLastStoredPointTime)
            {
                if (OnPageStored != null) OnPageStored(_lastStoredPointTime);
            }

            return (_curMode != StorageModeEx.Failed) && (!_writeFaultTrapped);
        }

        /// <summary>
        /// Copies all points into a new file set through a separate FileIntf: a zero-count header
        /// first, then every page (the last trimmed to the records it holds), then the header with
        /// the real count. Page unloading is locked during the copy and briefly unlocked every 2000
        /// pages. Errors are reported through OnFileAccessError and return false.
        /// </summary>
        public bool ExportToFile(string fileNameMask, SignalType signalType)
        {
            bool isLockCallFlag = false;
            try
            {
                using (FileIntf ff = FileIntf.CreateFile(fileNameMask, StructSize, signalType, false, out Exception createEx))
                {
                    if (createEx != null)
                    {
                        _OnFileAccessError(createEx);
                        return false;
                    }
                    ff.OnNeedAdditionalInfoForHeader += FileIntf_OnNeedAdditionalInfoForHeader;
                    ff.StoreHeader(0);

                    if (_curMode != StorageModeEx.MemoryBased)
                    {
                        FileMapperCache.Inst.LockPageUnload(); isLockCallFlag = true;
                    }
                    for (int loop = 0; loop < _pages.Count; loop++)
                    {
                        if (_curMode != StorageModeEx.MemoryBased)
                        {
                            if (loop % 2000 == 0)
                            {
                                FileMapperCache.Inst.UnlockPageUnload();
                                FileMapperCache.Inst.LockPageUnload();
                            }
                            _AccessPage(loop);
                        }
                        PageInFile pageSource = _pages[loop].Value;
                        int bytesLength = (int)(_structSize * _pointsPerPage);
                        if (loop == _pages.Count - 1)
                        {
                            // Bytes in the last page, e.g. 300 points at 256 per page and 16 bytes
                            // each give 704; an exact multiple keeps the full page length.
                            bytesLength = (int)(_pointsCnt % _pointsPerPage * _structSize);
                            if (bytesLength == 0) bytesLength = (int)(_structSize * _pointsPerPage);
                        }

                        ff.StorePage(pageSource, bytesLength);
                    }
                    if (_pointsCnt > 0) ff.StoreHeader(_pointsCnt);
                    ff.OnNeedAdditionalInfoForHeader -= FileIntf_OnNeedAdditionalInfoForHeader;
                    return true;
                }
            }
            catch (Exception ex) { _OnFileAccessError(ex); return false; }
            finally
            {
                if (isLockCallFlag) FileMapperCache.Inst.UnlockPageUnload();
            }
        }

        /// <summary>
        /// Cancels pending writes still in the queue and switches file modes to FileReadOnly, so a
        /// later WriteCache pass writes nothing. It then releases the folder error entry, closes
        /// the streams and drops every page from the cache.
        /// </summary>
        public void Dispose()
        {
            _delayedCmd = CachedCommands.NoCommands;
            if ((_curMode != StorageModeEx.MemoryBased) && (_fileIntf != null))
            {
                if ((_fileIntf != null) && (!string.IsNullOrEmpty(_fileIntf.FileNameMask)))
                {
                    if ((_curMode == StorageModeEx.LastPageModified) || (_curMode == StorageModeEx.WriteQueueWaiting))
                        FileMapperCache.Inst.WaitWriteEnd(this, FileMapperCache.WaitWriteEndParams.CancelOperIfInQueue);
                }
                _curMode = StorageModeEx.FileReadOnly;
            }
            _disposed = true;
            if (_fileIntf != null)
            {
                if (_fileAccessErrMan != null)
                {
                    StorageErrorsMan.FreeErrorLockerForPath(_fileIntf.FileNameMask);
                    _fileAccessErrMan = null;
                }
                _fileIntf.Dispose();
            }
            FileMapperCache.Inst.RemoveFromCache(_pages.ToArray(), true);
            _pages.Clear();
        }

        /// <summary>
        /// Cancels queued writes, empties the file set through FileIntf.Clear and drops every page,
        /// leaving zero points. File modes that have not failed become WriteQueueWaiting.
        /// </summary>
        public void Clear()
        {
            _delayedCmd = CachedCommands.NoCommands;
            if (_curMode != StorageModeEx.MemoryBased)
            {
                FileMapperCache.Inst.WaitWriteEnd(this, FileMapperCache.WaitWriteEndParams.CancelOperIfInQueue);
                if (_curMode != StorageModeEx.Failed) _curMode = StorageModeEx.WriteQueueWaiting;
            }

            if (_fileIntf != null)
            {
                _fileIntf.Clear();
            }

            FileMapperCache.Inst.RemoveFromCache(_pages.ToArray(), true);
            _pages.Clear();
            _storedPagesCnt = 0;
            _pointsCnt = 0;
            _modified = false;
        }

        public event delegOnFileAccessError OnFileAccessError;
        protected void _OnFileAccessError(Exception ex)
        {
            if (OnFileAccessError != null) OnFileAccessError(ex);
        }
        StorageErrorsMan.StorageErrorsSingleDirMan _fileAccessErrMan = null;
        /// <summary>
        /// Registers this storage with its folder's error entry once. Interlocked.Exchange keeps a
        /// single registration if two threads get here together, and the replaced one's count is
        /// released.
        /// </summary>
        void _CheckInitedFileAccessErrorsMan()
        {
            if (_fileAccessErrMan != null) return;
            StorageErrorsMan.StorageErrorsSingleDirMan newLocker = StorageErrorsMan.GetErrorLockerForPath(_fileIntf.FileNameMask);
            StorageErrorsMan.StorageErrorsSingleDirMan wasLocker = Interlocked.Exchange(ref _fileAccessErrMan, newLocker);
            if (wasLocker != null)
                StorageErrorsMan.FreeErrorLockerForPath(_fileIntf.FileNameMask);
        }

        /// <summary>
        /// Loads one page from the file, reading only the filled part of the last page. After a
        /// read error, reads are refused while the folder's last error is less than 3 seconds old.
        /// </summary>
        bool _LoadPage(PageInFile page)
        {
            if (_curMode == StorageModeEx.Failed) return false;

            if (_readFaultTrapped)
            {
                _CheckInitedFileAccessErrorsMan();

                if (_fileAccessErrMan.GetTimeAfterLastReadError() < TimeSpan.FromSeconds(3)) return false;
            }

            try
            {
                int dataLength = (int)(_pointsPerPage * _structSize);
                if (page.IndexInStorage == _pages.Count - 1)
                {
                    int realLength = (int)(_pointsCnt % _pointsPerPage);
                    if (realLength == 0) realLength = (int)_pointsPerPage;
                    dataLength = (int)(realLength * _structSize);
                }
                _fileIntf.LoadPage(page, dataLength);
                _readFaultTrapped = false;
                _lastReadFaultMessage = null;
            }
            catch (Exception ex)
            {
                _readFaultTrapped = true;

                _CheckInitedFileAccessErrorsMan();
                _fileAccessErrMan.RegReadErrorNow();

                if ((!string.IsNullOrEmpty(_lastReadFaultMessage)) && (_lastReadFaultMessage != ex.Message))
                    _OnFileAccessError(ex);
                _lastReadFaultMessage = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cursor over points that holds one page and its index window [_PageLimitMin,
        /// _PageLimitMax); stepping outside the window asks the storage for the neighbouring page.
        /// A new cursor has index long.MaxValue and no page until GetPointIterator sets one.
        /// </summary>
        public class PointerInFile
        {
            public PointerInFile(FileMapperStorage ParentStorage)
            {
                _ParentStorage = ParentStorage;
                _curPage = null;
                _curIndex = long.MaxValue;
                _PageLimitMax = 0;
                _PageLimitMin = 0;
            }

            public long CurIndex { get { return _curIndex; } }

            internal void SetPage(PageInFile page, long PageLimitMin, long PageLimitMax, long NewCurIndex)
            {
                _curPage = page;
                _PageLimitMin = PageLimitMin;
                _PageLimitMax = PageLimitMax;
                _curIndex = NewCurIndex;
            }

            public bool MovePrev()
            {
                // Index 0 cannot move back. Crossing below the window loads the previous page,
                // which throws FileLoadException if it cannot be read.
                if (_curIndex == 0) return false;
                _curIndex--;
                if (_curIndex < _PageLimitMin)
                {
                    _ParentStorage.GetPointIterator(_curIndex, this);
                }
                return true;
            }

            public bool MoveNext()
            {
                if (_curIndex == long.MaxValue - 1) return false;
                _curIndex++;
                if (_curIndex >= _PageLimitMax)
                {
                    // Reaching PointsCnt restores the index and returns false, so the cursor stays
                    // on the last point.
                    if (_curIndex == _ParentStorage.PointsCnt)
                    {
                        _curIndex--;
                        return false;
                    }
                    _ParentStorage.GetPointIterator(_curIndex, this);
                }
                return true;
            }

            public bool GetPrevPoint(out byte[] Point)
            {
                if (!MovePrev())
                {
                    Point = null;
                    return false;
                }
                return GetCurPoint(out Point);
            }

            public bool GetNextPoint(out byte[] Point)
            {
                if (!MoveNext())
                {
                    Point = null;
                    return false;
                }
                return GetCurPoint(out Point);
            }

            public bool GetCurPoint(out byte[] Point)
            {
                if (_curIndex < 0)
                {
                    Point = null;
                    return false;
                }
                Point = _curPage.GetPoint((uint)(_curIndex - _PageLimitMin), _ParentStorage.StructSize);
                return true;
            }

            /// <summary>
            /// Reloads the page for the current index through GetPointIterator, which also resets
            /// the window.
            /// </summary>
            public void UpdatePointerAfterCacheOptimize()
            {
                _ParentStorage.GetPointIterator(_curIndex, this);
            }

            protected FileMapperStorage _ParentStorage;

            protected PageInFile _curPage;
            protected long _curIndex = long.MaxValue;

            protected long _PageLimitMin;
            protected long _PageLimitMax;
        }
    }
}
