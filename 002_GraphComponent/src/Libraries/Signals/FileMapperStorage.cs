/*
 * Keeps a growing sequence of fixed-size records in equal pages, each page a node from the shared
 * FileMapperCache, optionally backed by a file through FileIntf. A subclass supplies the record
 * size and a time for each record. Writers append with AddPoints, which fills the last page,
 * allocates new pages and queues full ones for writing; WriteCache later stores complete pages,
 * the partial last page and the header according to the pending command. Readers use GetPoint or a
 * PointerInFile cursor, which reload dropped pages from the file on demand. Appends and write
 * planning share lock(this), and reads hold off page unloading with LockPageUnload.
 */
using System;
using System.IO;


using System.Threading;
using System.Collections.Generic;

namespace Libraries.Signals
{
	public abstract class FileMapperStorage:IDisposable
	{
		public enum StorageModeEx
		{
			/// <summary>
			/// Pages exist only in memory, so a page the cache drops cannot be reloaded and
			/// _AccessPage switches to Failed.
			/// </summary>
			MemoryBased = 0,
			/// <summary>
			/// Set when a file is opened without Append or after a finalizing store; WriteCache and
			/// StoreFile then do nothing.
			/// </summary>
			FileReadOnly = 1,
			FileStored = 2,
			/// <summary>
			/// Set by AddPoints when new records went only into the current last page, so no full
			/// page is waiting.
			/// </summary>
			LastPageModified = 3,
			WriteQueueWaiting = 4, //Page content has changed. Page queued to write to file
			/// <summary>
			/// Initial mode; reads, iterators and AddPoints refuse to work in it.
			/// </summary>
			Failed = 5
		}
		/// <summary>
		/// Receives the time (or index) of the last record written, raised by WriteCache only when
		/// that value grew.
		/// </summary>
		public delegate void delegOnPageStored(double lastPointTime);
		public delegate void delegOnNeedAdditionalInfoForHeader(List<byte> exInfo);

		/// <summary>
		/// Replaced by the file's page size when an existing file is opened.
		/// </summary>
		private uint _pageSize;
		private readonly uint _structSize;
		private long _pointsCnt=0;
		/// <summary>
		/// Fixed at construction from the default page size and record size, e.g. a 4096-byte page
		/// with 12-byte records would hold 341 records with 4 bytes unused.
		/// </summary>
		private readonly uint _pointsPerPage;
		/// <summary>
		/// Indexed by page number in the storage; a null entry is a page not currently loaded,
		/// which _AccessPage loads from the file.
		/// </summary>
		private readonly List<LinkedListNode<PageInFile>> _pages = new List<LinkedListNode<PageInFile>>(1024) ;
		private FileIntf _fileIntf = null;
		#region CachedCommands
		/// <summary>
		/// Pending store request that WriteCache acts on. AddPoints only raises NoCommands or
		/// AutoStoreLastPage to StorePages, and AutoStoreLastPage never replaces either StoreAll
		/// command.
		/// </summary>
		enum CachedCommands : int
		{
			NoCommands = 0,
			StorePages = 1,
			AutoStoreLastPage=2,
			StoreAllData = 3,
			StoreAllAndFinalize = 4
		}
		#endregion
		/// <summary>
		/// Written under lock(this) by the public store methods and AddPoints, read and reset by
		/// WriteCache.
		/// </summary>
		CachedCommands _delayedCmd = CachedCommands.NoCommands;
		StorageModeEx _curMode = StorageModeEx.Failed;
		public StorageModeEx CurMode
		{
			get { return _curMode; }
		}
		bool _readFaultTrapped = false;
		public bool ReadFaultTrapped
		{
			get { return _readFaultTrapped; }
		}
		string _lastReadFaultMessage = null;

		bool _writeFaultTrapped = false;
		public bool WriteFaultTrapped
		{
			get { return _writeFaultTrapped; }
		}
		string _lastWriteFaultMessage = null;



		bool _disposed = false;
		/// <summary>
		/// Number of leading pages already written and made non-writeable in the cache; pages from
		/// here up to the one before the last are waiting to be written.
		/// </summary>
		int _storedPagesCnt = 0;
		/// <summary>
		/// AddPoints does not queue a write job until PointsCnt has reached this count.
		/// </summary>
		public long MinPtsCountBeforeFirstStore = 0;
		public uint StructSize { get { return _structSize; } }
		public long PointsCnt { get { return _pointsCnt; } }
		public int PagesCapacity { get { return _pages.Capacity; } }
		public int PagesCount { get { return _pages.Count; } }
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

		bool _modified = false;
		public bool Modified
		{
			get { return _modified; }
		}
		/// <summary>
		/// While set, AddPoints neither marks the storage modified nor queues any writing.
		/// </summary>
		public bool InplaceRestoreModeActivated = false;
		volatile bool _inWriteCache = false;
		/// <summary>
		/// Result of _GetPointTime for the last record written to the file; WriteCache compares it
		/// before and after to decide whether to raise OnPageStored.
		/// </summary>
		double _lastStoredPointTimeOrIndex = Double.NegativeInfinity;

		public delegOnPageStored OnPageStored = null;

		protected FileMapperStorage(uint structSize)
		{
			_curMode = StorageModeEx.Failed;
			_structSize = structSize;
			_pageSize = FileIntf.DefaultPageSize;
			_pointsPerPage = _pageSize / _structSize;
		}


		protected abstract double _GetPointTime(long pointIndex, byte[] data);
		
		static protected void InitNewMemoryStorage(FileMapperStorage storage)
		{
			// A memory-only storage never writes, so nothing counts as stored and no minimum store
			// size applies.
			storage._curMode = StorageModeEx.MemoryBased;
			storage._storedPagesCnt = 0;
			storage.MinPtsCountBeforeFirstStore = 0;
		}
		static protected void InitNewFileMappingStorage(FileMapperStorage storage, 
			string fileNameMask, SignalType signalType, long iMinFileStoreSizePts, 
			bool bMemoryBasedUntilMinSize, out Exception createFileException)
		{
			storage._curMode = StorageModeEx.FileStored; 
			storage._fileIntf = FileIntf.CreateFile(fileNameMask, storage._structSize, signalType, bMemoryBasedUntilMinSize, out createFileException);
			storage._fileIntf.OnNeedAdditionalInfoForHeader += storage.FileIntf_OnNeedAdditionalInfoForHeader;
			storage.MinPtsCountBeforeFirstStore = iMinFileStoreSizePts;
			// With a positive minimum and memory use allowed until it is reached, writing waits
			// for AddPoints to collect enough records.
			if (bMemoryBasedUntilMinSize && iMinFileStoreSizePts > 0)
			{
				storage._curMode = StorageModeEx.WriteQueueWaiting;
			}
			else
			{
				if (createFileException == null)
				{
					storage._storedPagesCnt = 0;
				}
				else
				{
					// A file that could not be created still leaves the storage usable in memory,
					// with the write fault recorded for callers to see.
					storage._curMode = StorageModeEx.WriteQueueWaiting;
					storage._writeFaultTrapped = true;
				}
			}
		}

		protected void FileIntf_OnNeedAdditionalInfoForHeader(List<byte> exInfo)
		{
			if (OnNeedAdditionalInfoForHeader != null)
			{
				OnNeedAdditionalInfoForHeader(exInfo);
			}
		}


		public event delegOnNeedAdditionalInfoForHeader OnNeedAdditionalInfoForHeader;

		/// <summary>
		/// Opens an existing file and rebuilds the page table without reading data; only in Append
		/// mode is the last page loaded at once.
		/// </summary>
		static protected void InitStoredMappingStorage(FileMapperStorage storage, 
			string fileNameMask, FileIntf.OpenMode openMode, SignalType expectedType, long iMinFileStoreSizePts, out long revealedPtsCnt)
		{
			storage._storedPagesCnt = 0;
			long ptsRemoved;
			storage._fileIntf = FileIntf.OpenFile(fileNameMask, storage._structSize, expectedType, openMode, out ptsRemoved, out storage._pointsCnt);
			// revealedPtsCnt reports how many records remain after FileIntf.OpenFile removed
			// ptsRemoved of them.
			revealedPtsCnt = storage._pointsCnt - ptsRemoved;
			storage._fileIntf.OnNeedAdditionalInfoForHeader += storage.FileIntf_OnNeedAdditionalInfoForHeader;

			storage.MinPtsCountBeforeFirstStore = iMinFileStoreSizePts;
			storage._curMode = StorageModeEx.Failed;

			storage._pageSize = storage._fileIntf.PageSize;
			// Example with 100 records per page: 250 records give 2 full pages, marked stored,
			// plus a partial third page; 300 records give 3 pages of which only 2 count as stored,
			// so the full last page stays the writable one.
			int pagesCnt = (int)(storage._pointsCnt / storage._pointsPerPage);
			storage._storedPagesCnt = pagesCnt;
			if (storage._pointsCnt % storage._pointsPerPage == 0)
			{
				if (storage._storedPagesCnt > 0) storage._storedPagesCnt--;
			}
			else
			{
				pagesCnt++;
			}
			// Append mode reserves room for 100 more page entries to limit list reallocation while
			// records are added.
			storage._pages.Capacity = pagesCnt  + (openMode == FileIntf.OpenMode.Append?100:0);
			for (int i = 0; i < pagesCnt; i++)
			{
				// Pages start unloaded; _AccessPage loads them from the file when first read.
				storage._pages.Add(null);
			}
			storage._curMode = (openMode == FileIntf.OpenMode.Append) ? StorageModeEx.FileStored : StorageModeEx.FileReadOnly;
			if (openMode == FileIntf.OpenMode.Append && pagesCnt > 0) // load last page and get time of last sample
			{
				LinkedListNode<PageInFile> pg = FileMapperCache.Inst.AllocPage((int)storage._pageSize, true, storage, storage._pages.Count - 1);
				if (!storage._LoadPage(pg.Value))
				{
					pg.Value.ParentStorage = null;
					FileMapperCache.Inst.RemoveFromCache(pg);
					storage._readFaultTrapped = true;
					throw new InvalidDataException(FileMapperCache.localiz_DbgInfErr_LoadSignalFail.GetTranslation());
				}
				storage._pages[storage._pages.Count - 1] = pg;
				if (storage._pointsCnt == 0) storage._lastStoredPointTimeOrIndex = Double.NegativeInfinity;
				else
				{
					uint lastIndex = (uint)(storage.PointsCnt % storage._pointsPerPage);
					// The last record's slot in its page: 250 records at 100 per page gives slot
					// 49, and 300 records gives slot 99.
					if (lastIndex == 0) lastIndex = storage._pointsPerPage - 1;
					else lastIndex--;

					byte[] lastPoint = new byte[storage._structSize];
					Array.Copy(pg.Value.LoadedPage, lastIndex * storage._structSize, lastPoint, 0, storage._structSize);
					storage._lastStoredPointTimeOrIndex = storage._GetPointTime(storage._pointsCnt - 1, lastPoint);
				}
			}
		}

		/// <summary>
		/// Ensures a page is in memory. A loaded page is moved to most-recently-used in the cache;
		/// a missing one is loaded from the file, and on a load failure the new cache node is
		/// detached and discarded so the slot stays null.
		/// </summary>
		private bool _AccessPage(int PageIndex)
		{
			if (_curMode == StorageModeEx.Failed) return false;
			if (_pages[PageIndex] != null)
			{
				FileMapperCache.Inst.MarkPageLastAccessed(_pages[PageIndex]);
				return true;
			}
			// A memory-based page that is no longer present has no copy anywhere, so the storage
			// becomes Failed.
			if(_curMode == StorageModeEx.MemoryBased)
			{
				_curMode = StorageModeEx.Failed;
				return false;
			}
			LinkedListNode<PageInFile> p = FileMapperCache.Inst.AllocPage((int)_pageSize, false, this, PageIndex);
			if (!_LoadPage(p.Value))
			{
				p.Value.ParentStorage = null;
				FileMapperCache.Inst.RemoveFromCache(p);
				return false;
			}
			_pages[PageIndex] = p;
			return true;
		}
		public byte[] GetPoint(long index)
		{
			// Page unloading is blocked so the page loaded by GetPointInternal cannot be dropped
			// before the record is copied out.
			FileMapperCache.Inst.LockPageUnload();
			byte[] res = GetPointInternal(index);
			FileMapperCache.Inst.UnlockPageUnload();
			return res;
		}

		internal byte[] GetPointInternal(long index)
		{
			// With 100 records per page, index 250 lies on page 2 at slot 50; a page number beyond
			// int range returns null.
			long pgIndLong = index / (long)_pointsPerPage;
			if (pgIndLong > int.MaxValue) return null;
			int PageIndex = (int)pgIndLong;
			if (!_AccessPage(PageIndex)) return null;
			index -= PageIndex * _pointsPerPage;
			return _pages[PageIndex].Value.GetPoint((uint)index, _structSize);
		}

		internal void MarkPageAsEmpty(int pageIndex)
		{
			_pages[pageIndex] = null;
		}

		/// <summary>
		/// Cursor over records that keeps the current page and its index range [_PageLimitMin,
		/// _PageLimitMax), asking the parent storage for a new page only when the index leaves that
		/// range.
		/// </summary>
		public class PointerInFile
		{
			protected FileMapperStorage _ParentStorage;
			protected PageInFile _curPage;
			protected long _PageLimitMin;
			protected long _PageLimitMax;
			public PointerInFile(FileMapperStorage ParentStorage)
			{
				_ParentStorage = ParentStorage;
				_curPage = null;
				// long.MaxValue marks a cursor not yet positioned; GetPointIterator sets the real
				// index.
				_curIndex = long.MaxValue;
				_PageLimitMax = 0;
				_PageLimitMin = 0;
			}
			protected long _curIndex = long.MaxValue;
			public long CurIndex { get { return _curIndex; } }
			
			internal void SetPage(PageInFile page, long PageLimitMin, long PageLimitMax, long NewCurIndex)
			{
				this._curPage = page;
				this._PageLimitMin = PageLimitMin;
				this._PageLimitMax = PageLimitMax;
				this._curIndex = NewCurIndex;
			}

			public bool MovePrev()
			{
				if (_curIndex == 0) return false;
				_curIndex--;
				if (_curIndex < _PageLimitMin) _ParentStorage.GetPointIterator(_curIndex, this);
				return true;
			}
			public bool MoveNext()
			{
				if (_curIndex == long.MaxValue - 1) return false;
				_curIndex++;
				if (_curIndex >= this._PageLimitMax)
				{
					// At the end of the data the index is stepped back, so the cursor stays on the
					// last record and reports false.
					if (_curIndex == this._ParentStorage.PointsCnt)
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
				// The stored index is absolute, so the page's first index is subtracted to get the
				// slot inside the page.
				Point = _curPage.GetPoint((uint)(_curIndex - _PageLimitMin), this._ParentStorage.StructSize);
				return true;
			}

			/// <summary>
			/// Rebinds the cursor to its current index, reloading the page if the cache has
			/// replaced it.
			/// </summary>
			public void UpdatePointerAfterCacheOptimize()
			{
				_ParentStorage.GetPointIterator(_curIndex, this);
			}
		};

		/// <summary>
		/// Positions a cursor on the page holding index, throwing FileLoadException when the
		/// storage failed or the page cannot be loaded.
		/// </summary>
		public void GetPointIterator(long index, PointerInFile pointer)
		{
			if (_curMode == StorageModeEx.Failed)
			{
				throw new System.IO.FileLoadException();
			}
			long pgIndLong = index / (long)_pointsPerPage;
			if (pgIndLong > int.MaxValue)
			{
				throw new System.IO.FileLoadException();
			}
			int i = (int)pgIndLong;
			if (!_AccessPage(i))
			{
				throw new System.IO.FileLoadException();
			}
			// The last page's range ends at PointsCnt, e.g. 250 records at 100 per page gives page
			// 2 the range [200, 250).
			long maxIndex=Math.Min((long)(i + 1) * _pointsPerPage,_pointsCnt);
			pointer.SetPage(_pages[i].Value, i * _pointsPerPage, maxIndex, index);
		}

		public byte[] GetLastPoint()
		{
			if (_curMode == StorageModeEx.Failed)
			{
				throw new System.IO.FileLoadException();
			}
			if (_pages.Count == 0 || _pointsCnt <= 0) throw new System.IO.FileLoadException();
			if (!_AccessPage(_pages.Count - 1)) throw new System.IO.FileLoadException();
			PageInFile pg = _pages[_pages.Count - 1].Value;
			// Slot of the final record, e.g. 300 records at 100 per page gives slot 99 of the last
			// page.
			uint index = (uint)((_pointsCnt - 1) % _pointsPerPage);
			return pg.GetPoint(index, _structSize);
		}
		/// <summary>
		/// Overwrites the final record in place in the last page, which must be loaded; it changes
		/// no mode and queues no write.
		/// </summary>
		public void ModifyLastPoint(byte[] point)
		{
			PageInFile pg = _pages[_pages.Count - 1].Value;
			uint offset = (uint)((_pointsCnt - 1) % _pointsPerPage * this._structSize);
			point.CopyTo(pg.LoadedPage, offset);
			if (!InplaceRestoreModeActivated) _modified = true;
		}


		/// <summary>
		/// Appends whole records from samples, so its length is expected to be a multiple of
		/// StructSize. Returns false when the storage failed or a write fault is recorded.
		/// </summary>
		protected bool AddPoints(byte[] samples)
		{
			bool queueJobRequired = false;
			bool OK = true;
			lock (this)
			{
				if (_curMode == StorageModeEx.Failed) return false;
				if (!InplaceRestoreModeActivated) _modified = true; //in inplace restore mode - if memory / file KEPT (OK) then modified still false
				uint offset = 0;
				while (true)
				{
					if (_pages.Count > 0)
					{
						PageInFile pg = _pages[_pages.Count - 1].Value;
						uint pointsCntInCurPage = (uint)(_pointsCnt % (int)_pointsPerPage);
						// A remainder of 0 means either a fresh empty last page or a full one; the
						// full case is when the page count times records per page equals
						// PointsCnt.
						if (pointsCntInCurPage == 0 && _pages.Count * (long)_pointsPerPage == _pointsCnt) pointsCntInCurPage = _pointsPerPage;
						uint cpyStartByte = pointsCntInCurPage * this._structSize;
						// Copies as much as fits. Example with 100 per page: 95 records and 10 new
						// ones copy 5 here, then a new page is added and the next pass copies the
						// other 5, ending at 105.
						uint bytesToCopy = (uint)Math.Min((this._pointsPerPage - pointsCntInCurPage) * this._structSize, samples.Length - offset);
						if (bytesToCopy > 0)
						{
							Array.Copy(samples, offset, pg.LoadedPage, cpyStartByte, bytesToCopy);
							cpyStartByte += bytesToCopy;
							this._pointsCnt += bytesToCopy / this._structSize;
							offset += bytesToCopy;
						}
						// All bytes placed; with no pages at all, even an empty array allocates
						// the first page before reaching here.
						if (offset == samples.Length)
						{
							if (_curMode == StorageModeEx.FileStored)
							{
								_curMode = StorageModeEx.LastPageModified;
							}
							OK = !_writeFaultTrapped && !(_curMode == StorageModeEx.Failed);
							break;
						}
						// The last page is full and another is needed, so for file storage the
						// full page becomes due for writing.
						if (_curMode != StorageModeEx.MemoryBased && !InplaceRestoreModeActivated)
						{
							if (_curMode == StorageModeEx.FileStored || _curMode == StorageModeEx.LastPageModified) _curMode = StorageModeEx.WriteQueueWaiting;
							if (MinPtsCountBeforeFirstStore <= _pointsCnt)
							{
								queueJobRequired = true;
							}
							if (_delayedCmd == CachedCommands.AutoStoreLastPage || _delayedCmd == CachedCommands.NoCommands)
							{
								_delayedCmd = CachedCommands.StorePages;
							}
						}

					}
					// Adds a new empty last page and loops to fill it; this is also how the first
					// page is created.
					_pages.Add(FileMapperCache.Inst.AllocPage((int)_pageSize, true, this, _pages.Count));
				}
			}
			// The write job is queued after lock(this) is released.
			if (queueJobRequired) FileMapperCache.Inst.AddToWriteQueue(this);
			return OK;
		}

		/// <summary>
		/// Drops cnt records from the end, clamped at zero, removing pages left empty and telling
		/// the file the new page and record counts.
		/// </summary>
		public void RemoveLastPoints(long cnt)
		{
			lock (this)
			{
				this._pointsCnt -= cnt;
				if (this._pointsCnt < 0) this._pointsCnt = 0;
				// Number of pages still holding data, e.g. 230 records at 100 per page leaves 3,
				// so pages from index 3 are removed.
				int newLastPage = (int)(this._pointsCnt / this._pointsPerPage) + (this._pointsCnt % this._pointsPerPage > 0 ? 1 : 0); //last page with data


				if (_curMode == StorageModeEx.FileStored && _pages.Count - 1 > newLastPage)
				{
					FileMapperCache.Inst.RemoveWriteableAttribute(new LinkedListNode<PageInFile>[] { _pages[_pages.Count - 1] });
				}
				for (int i = _pages.Count - 1; i >= newLastPage; i--)
				{
					if (_pages[i] != null) FileMapperCache.Inst.RemoveFromCache(_pages[i]);
				}
				int removePagesCnt = _pages.Count - newLastPage;
				if (removePagesCnt > 0) _pages.RemoveRange(newLastPage, removePagesCnt);


				if (_pointsCnt == 0)
				{
					_lastStoredPointTimeOrIndex = Double.NegativeInfinity;
					this._storedPagesCnt = 0;
				}
				else
				{
					// The new last record is read back to restore the time of the last stored
					// record, and the new last page becomes the single unstored one.
					_lastStoredPointTimeOrIndex = this._GetPointTime(_pointsCnt - 1, GetPointInternal(_pointsCnt - 1));
					this._storedPagesCnt = _pages.Count - 1;
					if (removePagesCnt > 0 && _curMode == StorageModeEx.FileStored) // activate writeability for last page
					{
						FileMapperCache.Inst.RestoreWriteableAttribute(_pages[_storedPagesCnt]);
					}
				}

				if (_fileIntf != null) _fileIntf.Restore_SetPagesCount(_pages.Count, this.PointsCnt);
			}
		}
		/// <summary>
		/// Requests a full store and waits for the write to finish; bSetReadonlyMode also finalizes
		/// the file so the storage becomes FileReadOnly. Memory-based storage returns false.
		/// </summary>
		public bool StoreFile(bool bSetReadonlyMode)
		{
			if (_curMode == StorageModeEx.MemoryBased) return false;
			lock (this)
			{
				if (_curMode == StorageModeEx.FileReadOnly) return true;
				if (bSetReadonlyMode) _delayedCmd = CachedCommands.StoreAllAndFinalize;
				else _delayedCmd = CachedCommands.StoreAllData;
			}
			FileMapperCache.Inst.WaitWriteEnd(this, FileMapperCache.WaitWriteEndParams.ForceWriteIfNotInQueue);
			if (_curMode == StorageModeEx.Failed || _writeFaultTrapped) return false;
			return true;
		}
		/// <summary>
		/// Queues a write of the partial last page unless a full store is already pending; an
		/// unmodified storage needs nothing.
		/// </summary>
		public bool AutoStoreLastPage()
		{
			if (!_modified) return true;//file is not modified
			lock (this)
			{
				if (_delayedCmd != CachedCommands.StoreAllAndFinalize && _delayedCmd != CachedCommands.StoreAllData)
				{
					_delayedCmd = CachedCommands.AutoStoreLastPage;
					FileMapperCache.Inst.AddToWriteQueue(this);
				}
				return !_writeFaultTrapped && !(_curMode == StorageModeEx.Failed);
			}
		}
		//Returns true in case of success
		public bool WriteCache()
		{
			_inWriteCache = true;
			long lastStoredPointCnt = 0;
			bool allStoredAndFinalized = false;
			double prevLastPointTimeOrIndex = _lastStoredPointTimeOrIndex;
			while (true)
			{
				LinkedListNode<PageInFile>[] pagesToStore = null;
				int storeCnt = 0;

				int endBytes = 0;
				bool removeWriteFlagRequired = false;
				lock (this)
				{
					if (this._disposed || _curMode == StorageModeEx.Failed || this._curMode == StorageModeEx.FileReadOnly) break;
					if (this._curMode == StorageModeEx.MemoryBased) break;
					// The last page is left out because it is still being filled.
					storeCnt = _pages.Count - 1 - this._storedPagesCnt;
					if (storeCnt > 0)
					{
						pagesToStore = new LinkedListNode<PageInFile>[storeCnt];
						int iCopyTo = 0;
						for (int i = this._storedPagesCnt; i < _pages.Count - 1; i++)
						{
							LinkedListNode<PageInFile> pg = _pages[i];
							pagesToStore[iCopyTo] = pg;
							iCopyTo++;
						}
						endBytes = (int)(_structSize * _pointsPerPage);
						removeWriteFlagRequired = true;
					}
					else
					{
						if (_delayedCmd == CachedCommands.NoCommands) break;
						if (_delayedCmd == CachedCommands.StorePages)
						{
							_delayedCmd = CachedCommands.NoCommands;
							break;
						}
						if (lastStoredPointCnt < _pointsCnt)
						{
							// After a finalizing store the last page also becomes non-writeable;
							// otherwise it stays open for more records.
							removeWriteFlagRequired = _delayedCmd == CachedCommands.StoreAllAndFinalize;
							lastStoredPointCnt = _pointsCnt;
							storeCnt = 1;
							pagesToStore = new LinkedListNode<PageInFile>[1];
							pagesToStore[0] = _pages[_pages.Count - 1];
							// Bytes used in the last page, e.g. 30 records of 8 bytes give 240; an
							// exactly full page counts as whole.
							endBytes = (int)((this._pointsCnt % this._pointsPerPage) * _structSize);
							if (endBytes == 0)
							{
								endBytes = (int)(_structSize * _pointsPerPage);
							}
						}
						else
						{
							// Reached after the last page was written in an earlier pass of this
							// call, since lastStoredPointCnt now equals PointsCnt.
							_modified = false;
							storeCnt = 0;
							removeWriteFlagRequired = false;
							if (this._delayedCmd == CachedCommands.AutoStoreLastPage)
							{
								_delayedCmd = CachedCommands.NoCommands;
								break;
							}
							if (allStoredAndFinalized)
							{
								_curMode = this._delayedCmd == CachedCommands.StoreAllAndFinalize ? StorageModeEx.FileReadOnly : StorageModeEx.FileStored;
								_delayedCmd = CachedCommands.NoCommands;
								break;
							}
							// The next pass writes the header instead of pages; the pass after
							// that sets the mode and ends.
							allStoredAndFinalized = true;
						}
					}
				}

				int realyStoredCnt = 0;
				try
				{
					if (!allStoredAndFinalized)
					{
						System.IO.DriveInfo driveInfo = new System.IO.DriveInfo(Path.GetPathRoot(_fileIntf.FileNameMask));
						// freeBytesAv holds how many whole pages fit on the drive; when fewer fit
						// than are due, only that many are written and the write fault is
						// recorded.
						long freeBytesAv = driveInfo.AvailableFreeSpace / _fileIntf.PageSize;
						if (freeBytesAv >= storeCnt)
						{
							freeBytesAv = storeCnt;
						}
						else
						{
							_writeFaultTrapped = true;
							if (freeBytesAv == 0)
							{
								// The break still runs the finally block, which then has no pages
								// to account for.
								break;//not enough place for 1 page at least
							}
						}


						while (realyStoredCnt < freeBytesAv)
						{
							_fileIntf.StorePage(pagesToStore[realyStoredCnt].Value, endBytes);
							realyStoredCnt++;
						}
					}
					else
					{
						_fileIntf.StoreHeader(lastStoredPointCnt);
					}
					_writeFaultTrapped = false;
					_lastWriteFaultMessage = null;
					continue;
				}
				catch (Exception ex)
				{
					_writeFaultTrapped = true;
					// The error event fires only when an earlier failure message is recorded and
					// the new one differs; otherwise only the message is remembered.
					if (!String.IsNullOrEmpty(_lastWriteFaultMessage))
					{
						if (_lastWriteFaultMessage != ex.Message)//mesage changed, register error
						{
							_OnFileAccessError(ex);
						}
					}
					_lastWriteFaultMessage = ex.Message;
					break;
				}
				finally
				{
					if (realyStoredCnt > 0 && endBytes > 0)
					{
						byte[] lastPoint = new byte[_structSize];
						Array.Copy(pagesToStore[realyStoredCnt - 1].Value.LoadedPage, endBytes - this._structSize, lastPoint, 0, _structSize);
						// Absolute index of the last record written, e.g. page 2 at 100 per page
						// with 30 records used gives 229.
						long prevPointInd = pagesToStore[realyStoredCnt - 1].Value.IndexInStorage * this._pointsPerPage + endBytes / this._structSize - 1;
						_lastStoredPointTimeOrIndex = this._GetPointTime(prevPointInd, lastPoint);
					}
					if (removeWriteFlagRequired)
					{
						// Only pages actually written lose their writeable attribute, and
						// _storedPagesCnt moves just past the last of them so unwritten pages are
						// picked up by the next pass.
						int newStoredPagesCnt = (realyStoredCnt == 0) ? -1 : pagesToStore[realyStoredCnt - 1].Value.IndexInStorage + 1;
						if (realyStoredCnt == storeCnt)
						{
							FileMapperCache.Inst.RemoveWriteableAttribute(pagesToStore);
						}
						else if (realyStoredCnt > 0)
						{
							LinkedListNode<PageInFile>[] realStoredPages = new LinkedListNode<PageInFile>[realyStoredCnt];
							for (int i = 0; i < realyStoredCnt; i++) realStoredPages[i] = pagesToStore[i];
							FileMapperCache.Inst.RemoveWriteableAttribute(realStoredPages);
						}
						if (realyStoredCnt > 0)
						{
							this._storedPagesCnt = newStoredPagesCnt;
						}
					}
				}
			}

			_inWriteCache = false;

			if (_lastStoredPointTimeOrIndex > prevLastPointTimeOrIndex && OnPageStored!= null)
			{
				OnPageStored(_lastStoredPointTimeOrIndex);
			}
			return _curMode != StorageModeEx.Failed && !_writeFaultTrapped;
		}


		/// <summary>
		/// Copies every page into a new file: header first with zero records, then each page, then
		/// the header with the real count.
		/// </summary>
		public bool ExportToFile(string fileNameMask, SignalType signalType)
		{
			bool cachedPagesLocked = false;
			try
			{
				Exception expFile;
				using(FileIntf fileIntf=FileIntf.CreateFile(fileNameMask, this.StructSize, signalType, false, out expFile))
				{
					if(expFile!=null)
					{
						_OnFileAccessError(expFile);
						return false;
					}
					fileIntf.OnNeedAdditionalInfoForHeader += FileIntf_OnNeedAdditionalInfoForHeader;
					fileIntf.StoreHeader(0);
					if (_curMode != StorageModeEx.MemoryBased)
					{
						FileMapperCache.Inst.LockPageUnload();
						cachedPagesLocked = true;
					}
					for (int i = 0; i < _pages.Count; i++)
					{
						if (_curMode != StorageModeEx.MemoryBased)
						{
							// Every 2000 pages unloading is briefly allowed so the cache can drop
							// pages already exported.
							if ((i % 2000) == 0)
							{
								FileMapperCache.Inst.UnlockPageUnload();
								FileMapperCache.Inst.LockPageUnload();
							}
							_AccessPage(i);
						}
						PageInFile page = _pages[i].Value;
						// Full pages are written whole; the last page only up to its last record.
						int endBytes = (int)(_structSize * _pointsPerPage); //Last page can fit too
						if (i == _pages.Count - 1)
						{
							endBytes = (int)((this._pointsCnt % this._pointsPerPage) * _structSize);
							if (endBytes == 0)
							{
								endBytes = (int)(_structSize * _pointsPerPage);
							}
						}
						fileIntf.StorePage(page, endBytes);
					}
					if (this._pointsCnt > 0)
					{
						fileIntf.StoreHeader(this._pointsCnt);
					}
					fileIntf.OnNeedAdditionalInfoForHeader -= FileIntf_OnNeedAdditionalInfoForHeader;
					return true;
				}
			}
			catch(Exception ex)
			{
				this._OnFileAccessError(ex);
				return false;
			}
			finally
			{
				if (cachedPagesLocked)
				{
					FileMapperCache.Inst.UnlockPageUnload();
				}
			}
		}

		/// <summary>
		/// Cancels a queued write and waits for a running one, then sets FileReadOnly and _disposed
		/// so WriteCache stops, before the file and all cache pages are released.
		/// </summary>
		public void Dispose()
		{
			_delayedCmd = CachedCommands.NoCommands;
			if (_curMode != StorageModeEx.MemoryBased && this._fileIntf != null)
			{
				if (_fileIntf != null && !String.IsNullOrEmpty(_fileIntf.FileNameMask))
				{
					if (_curMode == StorageModeEx.LastPageModified || _curMode == StorageModeEx.WriteQueueWaiting)
					{
						FileMapperCache.Inst.WaitWriteEnd(this, FileMapperCache.WaitWriteEndParams.CancelOperIfInQueue);
					}
				}
				_curMode = FileMapperStorage.StorageModeEx.FileReadOnly;
			}
			_disposed = true;
			if (_fileIntf != null)
			{
				if (_fileAccessErrMan != null)
				{
					StorageErrorsMan.FreeErrorLockerForPath(this._fileIntf.FileNameMask);
					_fileAccessErrMan = null;
				}
				_fileIntf.Dispose();
			}
			FileMapperCache.Inst.RemoveFromCache(_pages.ToArray(), true);
			_pages.Clear();
		}

		/// <summary>
		/// Empties the storage and its file; a file-backed storage is left in WriteQueueWaiting
		/// unless it has failed.
		/// </summary>
		public void Clear()
		{
			_delayedCmd = CachedCommands.NoCommands;
			if (this._curMode != StorageModeEx.MemoryBased)
			{
				FileMapperCache.Inst.WaitWriteEnd(this, FileMapperCache.WaitWriteEndParams.CancelOperIfInQueue);
				if (_curMode != StorageModeEx.Failed) _curMode = StorageModeEx.WriteQueueWaiting;
			}
			if (this._fileIntf != null)
			{
				this._fileIntf.Clear();
			}
			FileMapperCache.Inst.RemoveFromCache(_pages.ToArray(), true);
			_pages.Clear();
			_storedPagesCnt = 0;
			_pointsCnt = 0;
			_modified = false;
		}

		StorageErrorsMan.StorageErrorsSingleDirMan _fileAccessErrMan = null;

		void _CheckInitedFileAccessErrorsMan()
		{
			if (_fileAccessErrMan != null) return;
			StorageErrorsMan.StorageErrorsSingleDirMan locker = StorageErrorsMan.GetErrorLockerForPath(this._fileIntf.FileNameMask);
			// Exchange keeps one locker; if another was already stored, the extra acquisition for
			// this path is released again.
			locker = Interlocked.Exchange(ref _fileAccessErrMan, locker);
			if (locker != null)
			{
				StorageErrorsMan.FreeErrorLockerForPath(this._fileIntf.FileNameMask);
			}
		}



		/// <summary>
		/// Reads one page from the file, returning false on failure. After a read fault, reads are
		/// refused until 3 seconds have passed since the last recorded read error.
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
				int readBytes = (int)_pointsPerPage * (int)this._structSize;
				if (page.IndexInStorage == _pages.Count - 1)
				{
					// The last page is read only up to its last record, e.g. 250 records at 100
					// per page read 50 records.
					int iLastPointIndex = (int)(_pointsCnt % this._pointsPerPage);
					if (iLastPointIndex == 0) iLastPointIndex = (int)_pointsPerPage;
					readBytes = (int)(iLastPointIndex * this._structSize);
				}
				this._fileIntf.LoadPage(page, readBytes);
				_readFaultTrapped = false;
				_lastReadFaultMessage = null;
			}
			catch (Exception ex)
			{
				_readFaultTrapped = true;

				_CheckInitedFileAccessErrorsMan();
				_fileAccessErrMan.RegReadErrorNow();

				if (!String.IsNullOrEmpty(_lastReadFaultMessage))
				{
					// The error event fires only when the failure message differs from an earlier
					// recorded one.
					if (_lastReadFaultMessage != ex.Message)//mesage changed, register error
					{
						_OnFileAccessError(ex);
					}
				}
				_lastReadFaultMessage = ex.Message;
				return false;
			}
			return true;
		}

		//Stores all signal data. Returns empty array if memory-based
		public byte[] dataStoredEx
		{
			get
			{
				if (_fileIntf != null)
				{
					return _fileIntf.dataStoredEx;
				}
				else
				{
					return new byte[0];
				}
			}
		}

		/// <summary>
		/// This event will raise in worker thread. Do not
		/// directly update UI from it!
		/// </summary>
		public event delegOnFileAccessError OnFileAccessError;

		/// <summary>
		/// Raises OnFileAccessError with the caught exception when a handler is attached.
		/// </summary>
		protected void _OnFileAccessError(Exception ex)
		{
			if (OnFileAccessError != null)
			{
				OnFileAccessError(ex);
			}
		}
	}
}
