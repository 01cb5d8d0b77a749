/*
 * Keeps byte pages loaded from file storages in two most-recently-used lists, readonly and
 * writable, counts their bytes, and evicts readonly pages from the tail once the total reaches a
 * threshold. Released 4096-byte buffers are kept on a bounded stack for reuse. Size bookkeeping
 * happens under lock(this). The resulting Ok or Overflow state is applied afterwards by SetState,
 * outside the lock, and raises CacheLimitReached or CacheLimitReleased on each change. A
 * background thread started in the constructor takes storages from a name-keyed write queue and
 * calls WriteCache on each, retrying failed ones after ten seconds, and it runs the registered
 * IAutoSave callbacks at a configurable interval. WaitWriteEnd uses the same lock as that thread
 * to cancel, force or wait for a storage's write.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

using GraphComponent.Helpers;

#pragma warning disable 0618
namespace GraphComponent.Signal
{
	/// <summary>
	/// Holds one loaded page buffer together with its owning storage and slot index, so the cache
	/// can tell the storage when the buffer is taken back.
	/// </summary>
	public class PageInFile
	{
		public int IndexInStorage = 0; //индекс в FileMapperCache.PagesFromFile
		public FileMapperStorage ParentStorage;
		public byte[] LoadedPage;

		public PageInFile() { }

		/// <summary>
		/// Copies record number IndexInPage out of the page; for example, IndexInPage 3 with
		/// StructSize 16 copies bytes 48 to 63.
		/// </summary>
		public byte[] GetPoint(uint IndexInPage, uint StructSize)
		{
			//Делим страницу в T-части соответствии с размерами
			//Вытаскием необходимые данные
			byte[] result = new byte[StructSize];
			uint StartPos = IndexInPage * StructSize;

			Array.Copy(LoadedPage, StartPos, result, 0, StructSize);

			return result;
		}

		/// <summary>
		/// Uses the same offset arithmetic, but the struct reads itself from the shared page buffer
		/// without a copy; ref lets a value-type struct come back updated to the caller.
		/// </summary>
		public void GetPoint<_T>(uint IndexInPage, ref _T rng) where _T: IDataStruct
        {
			uint StartPos = IndexInPage * rng.SizeOf();

			rng.Reinit(LoadedPage, (int)StartPos);
		}
	}

	public class FileMapperCache : IDisposable
	{
		enum State
		{
			Ok,
			Overflow
		}

		public delegate void CacheLimitDelegate();

		/// <summary>
		/// Shared instance; every constructed instance starts its own write thread.
		/// </summary>
		public static FileMapperCache Inst = new FileMapperCache();

		/// <summary>
		/// _curCacheSize counts the bytes of pages in both lists, and _lockedPagesSize counts only
		/// the writable share; the allocated and released totals only grow and are reset to zero
		/// when they come near Int64.MaxValue.
		/// </summary>
		long _curCacheSize;
		long _lockedPagesSize; //размер страниц, доступных для записи
		long _allocatedPagesSize;
		long _releasedPagesSize;

		private readonly LinkedList<PageInFile> _pagesReadonly = new LinkedList<PageInFile>();
		private readonly LinkedList<PageInFile> _pagesWritable = new LinkedList<PageInFile>();

		/// <summary>
		/// Eviction threshold; the CacheSize setter sets it to nine tenths of the overflow limit.
		/// </summary>
		long _maxCacheSize = 90L * 1000 * 1000;
		private readonly Stack<LinkedListNode<PageInFile>> _freePages = new Stack<LinkedListNode<PageInFile>>();
		/// <summary>
		/// Compared before each push, so the free stack can go past this cap by one page.
		/// </summary>
		private const int _maxFreePagesSize = 10 * 1024 * 1024;	//(на кванты) не делает смысла в большей памяти => если больше => обрезается память (размер в байтах)
		private volatile int _curFreePagesSize;

		public const long MinCacheSize = 100L * 1024 * 1024;
		public const long MaxCacheSize = 1500L * 1024 * 1024;
		long _cacheOverflowLimit = 100L * 1000 * 1000; //set from 100Mb to 1500 Mb.
		State _state;
		/// <summary>
		/// Nesting count for LockPageUnload; while it is above zero, nothing is evicted.
		/// </summary>
		int _LockUnload;

		bool _inited;
		bool _disposed;

		Thread _WriteThread;
		AutoResetEvent _ThreadCmdReadyEvent = new AutoResetEvent(false);
		ManualResetEvent _CurWriteOperEnded = new ManualResetEvent(true);
		private readonly object _WriteThreadLocker = new object();
		TimeSpan _AutoSaveCheckInterval = TimeSpan.FromSeconds(10);
		private bool _exiting;
		/// <summary>
		/// The dictionary maps each pending file name to its storage and blocks duplicates, the
		/// queue keeps their order, and the fault list is kept sorted so BinarySearch works on it.
		/// </summary>
		private SortedDictionary<string, FileMapperStorage> _writeQueueFiles = new SortedDictionary<string, FileMapperStorage>();
		private Queue<string> _writeQueue = new Queue<string>();
		private List<string> _writeQueueFault = new List<string>();
		private string _currentWriteFile;

		private readonly SortedDictionary<string, IAutoSave> _autoSaveList = new SortedDictionary<string, IAutoSave>();

		//Такая реализация позволит асинхронно заполнять буффер
		//и делать SeparateThreadDataUpdater.AnnounceWork одним заходом.
		internal SeparateThreadDataUpdater _SeparateUpdater = new SeparateThreadDataUpdater();

		public FileMapperCache()
		{
			_WriteThread = new Thread(_WriteThreadRoutine);
			_WriteThread.Name = "GraphControl.Signal.WriteToDiskThread";
			_WriteThread.Start();
		}

		#region Properties

		public long CurMemoryUsage
		{
			get { return _curCacheSize + _curFreePagesSize; }
		}

		public long LockedPagesSize
		{
			get { return _lockedPagesSize; }
		}

		public long AllocatedPagesSize
		{
			get { return _allocatedPagesSize; }
		}

		public long ReleasedPagesSize
		{
			get { return _releasedPagesSize; }
		}

		/// <summary>
		/// Lockable cache size in bytes.
		/// </summary>
		public long CacheSize
		{
			get
			{
				return _cacheOverflowLimit;
			}
			set
			{
				// The state is read before taking the lock so that SetState, and the event
				// handlers it calls, run without holding the cache lock.
				var curState = _state;

				lock (this)
				{
					if (value < MinCacheSize || value > MaxCacheSize)
					{
						string NewMessage = string.Format("Invalid cache size, expected [{0}..{1}] MB", MinCacheSize / 1024 / 1024, MaxCacheSize / 1024 / 1024);
						throw new ArgumentOutOfRangeException("value", NewMessage);
					}
					else
					{
						_cacheOverflowLimit = value;
						// Integer arithmetic, so a value of 200 MB starts eviction at 180 MB.
						_maxCacheSize = value / 10 * 9;
						if (_LockUnload == 0)
						{
							// While unloading is locked, the state stays as it is until the last
							// UnlockPageUnload.
							curState = _OptimizeCache();
						}
					}
				}

				SetState(curState);
			}
		}

		#endregion

		#region CacheLimitReached Event

		public event CacheLimitDelegate CacheLimitReached;
		public event CacheLimitDelegate CacheLimitReleased;

		public bool CacheOverflowed
		{
			get { return _state == State.Overflow; }
		}

		/// <summary>
		/// Raises an event only when the state actually changes.
		/// </summary>
		void SetState(State state)
		{
			if (_state == state)
			{
				return;
			}
			_state = state;
			if (_state == State.Overflow)
			{
				if (CacheLimitReached != null)
				{
					CacheLimitReached();
				}
			}
			else if (_state == State.Ok)
			{
				if (CacheLimitReleased != null)
				{
					CacheLimitReleased();
				}
			}
		}
		#endregion

		#region Cache Management

		/// <summary>
		/// Must run under lock(this). Eviction takes Last, the least recently used page, because
		/// new and touched pages go to First. Writable pages are never evicted, so if they alone
		/// exceed the threshold, the loop stops when the readonly list is empty.
		/// </summary>
		State _OptimizeCache()
		{
			//Если размер кэша или размер доступном для записи данных больше _maxCacheSize
			//удаляем readonly страницы до тех пор, пока размер кэша не уменьшится до приемлемого значения
			while ((_curCacheSize) >= _maxCacheSize)
			{
				if (_pagesReadonly.Count == 0)
				{
					break;
				}

				LinkedListNode<PageInFile> fileName = _pagesReadonly.Last;
				RemoveFromCache(fileName);
			}

			// Between the threshold and the limit, for example 190 MB with a 200 MB limit, the
			// result is still Ok.
			if (_curCacheSize > _cacheOverflowLimit)
			{
				return FileMapperCache.State.Overflow;
			}
			return FileMapperCache.State.Ok;
		}

		/// <summary>
		/// New pages go to the head of their list. A writable page is also counted in
		/// _lockedPagesSize until RemoveWriteableAttribute releases it.
		/// </summary>
		internal LinkedListNode<PageInFile> AllocPage(int pageSize, bool Writeable, FileMapperStorage parentStorage, int pageIndex)
		{
			if (!_inited)
			{
				_inited = true;
			}

			var curState = _state;

			LinkedListNode<PageInFile> lln;
			lock (this)
			{
				lln = _GetFreePage(pageSize, parentStorage, pageIndex);
				if (Writeable)
				{
					_pagesWritable.AddFirst(lln);
					_lockedPagesSize += pageSize;
				}
				else
				{
					_pagesReadonly.AddFirst(lln);
				}
				_curCacheSize += pageSize;

				if (_LockUnload == 0)
				{
					curState = _OptimizeCache();
				}
			}
			
			SetState(curState);
			return lln;
		}

		/// <summary>
		/// Once moved to the readonly list, these pages can be evicted, so eviction is run again.
		/// </summary>
		internal void RemoveWriteableAttribute(LinkedListNode<PageInFile>[] Pages)
		{
			var curState = _state;

			lock (this)
			{
				foreach (LinkedListNode<PageInFile> page in Pages)
				{
					_pagesWritable.Remove(page);
					_lockedPagesSize -= page.Value.LoadedPage.Length;
					_pagesReadonly.AddFirst(page);
				}
                
				if (_LockUnload == 0)
				{
					curState = _OptimizeCache();
				}
			}
			
			SetState(curState);
		}

		/// <summary>
		/// Moves a readonly page to the head so that eviction from the tail passes it over; pages
		/// in the writable list are left where they are.
		/// </summary>
		internal void MarkPageLastAccessed(LinkedListNode<PageInFile> Page)
		{
			lock (this)
			{
				if (Page.List == _pagesReadonly && _pagesReadonly.First != Page)
				{
					_pagesReadonly.Remove(Page);
					_pagesReadonly.AddFirst(Page);
				}
			} // lock close
		}

		/// <summary>
		/// Removes the page only from the readonly list, and returns its buffer to the free pool or
		/// drops it.
		/// </summary>
		internal void RemoveFromCache(LinkedListNode<PageInFile> Page)
		{
			lock (this)
			{
				_curCacheSize -= Page.Value.LoadedPage.Length;
				if (_curCacheSize < 0)
				{
					_curCacheSize = 0;
				}

				_pagesReadonly.Remove(Page);

				_ReleaseFreePage(Page);
			}
		}

		/// <summary>
		/// Skips null entries and takes each page out of whichever list holds it, subtracting
		/// locked bytes for writable pages.
		/// </summary>
		internal void RemoveFromCache(LinkedListNode<PageInFile>[] Pages, bool bRemoveWriteablePages)
		{
			//Шаг 1. Lock

			lock (this)
			{
				//Шаг 2. Перебираем страницы
				foreach (LinkedListNode<PageInFile> page in Pages)
				{
					if (page == null)
					{
						continue;
					}

					//Шаг 3 . Определяем RO или Writable
					if (page.List == _pagesWritable)
					{
						_pagesWritable.Remove(page);
						_lockedPagesSize -= page.Value.LoadedPage.Length;
					}
					else
					{
						_pagesReadonly.Remove(page);
					}

					_curCacheSize -= page.Value.LoadedPage.Length;
					if (_curCacheSize < 0)
					{
						_curCacheSize = 0;
					}

					_ReleaseFreePage(page);
				}
			} // lock close
		}

		public void LockPageUnload()
		{
			lock (this)
			{
				_LockUnload++;
			}
		}

		public bool IsPageUnloadLocked
		{
			get
			{
				return _LockUnload > 0;
			}
		}

		/// <summary>
		/// Only the call that brings the count to zero runs eviction; the earlier return inside the
		/// lock also skips SetState.
		/// </summary>
		public void UnlockPageUnload()
		{
			var curState = _state;

			lock (this)
			{
				_LockUnload--;
				if (_LockUnload > 0)
				{
					return;
				}

				_LockUnload = 0;
				curState = _OptimizeCache();
			}

			SetState(curState);
		}

		#region FreePages
		//contains unused pages 4096 in size
		private LinkedListNode<PageInFile> _GetFreePage(int BytesLength, FileMapperStorage parentStorage, int indexInStorage)
		{
			// Only the top of the stack is checked; if its size does not match, a new buffer is
			// allocated.
			if (_freePages.Count == 0 || _freePages.Peek().Value.LoadedPage.Length != BytesLength)
			{
				if (_allocatedPagesSize > Int64.MaxValue - 1000000)
				{
					_allocatedPagesSize = 0;
				}
				_allocatedPagesSize += BytesLength;
				return new LinkedListNode<PageInFile>(new PageInFile { LoadedPage = new byte[BytesLength], ParentStorage = parentStorage, IndexInStorage = indexInStorage });
			}
			else
			{
				LinkedListNode<PageInFile> node = _freePages.Pop();
				node.Value.ParentStorage = parentStorage;
				node.Value.IndexInStorage = indexInStorage;
				_curFreePagesSize -= node.Value.LoadedPage.Length;
				return node;
			}
		}

		/// <summary>
		/// Tells the owning storage that its slot is empty, then either drops the buffer or pushes
		/// the node for reuse. When the buffer is dropped, the node's Value becomes null, so the
		/// node must not be used again.
		/// </summary>
		private void _ReleaseFreePage(LinkedListNode<PageInFile> Data)
		{
			if (Data.Value.ParentStorage != null)
			{
				Data.Value.ParentStorage.MarkPageAsEmpty(Data.Value.IndexInStorage);
			}

			Data.Value.ParentStorage = null;
			Data.Value.IndexInStorage = 0;

			// @инфо - тут изменения не страшны, т.к. страница пересоздается
			if (_curFreePagesSize > _maxFreePagesSize)
			{
				if (_releasedPagesSize > Int64.MaxValue - 1000000)
				{
					_releasedPagesSize = 0;
				}
				_releasedPagesSize += Data.Value.LoadedPage.Length;

				Data.Value.LoadedPage = null;
				Data.Value = null;
			}
            else if (Data.Value.LoadedPage.Length != 4096) //Because our pages can't be smaller in this case
            {
				Data.Value.LoadedPage = null;
				Data.Value = null;
            }
            else
			{
				_curFreePagesSize += Data.Value.LoadedPage.Length;
				_freePages.Push(Data);
			}
		}
		#endregion

		#region PageAccessInterface

		public bool IsPageOnWrite(LinkedListNode<PageInFile> page)
		{
			if (page == null)
			{
				return false;
			}
			return page.List == _pagesWritable;
		}

		#endregion

		#endregion

		#region Init-Deinit

		public void Init()
		{
			_inited = true;
			_exiting = false;
			_disposed = false;
		}

		/// <summary>
		/// Waits up to five seconds for the write thread before aborting it, then disposes the
		/// shared GraphControl.DefaultTheme.
		/// </summary>
		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}
			_inited = false;

			//Шаг 2. Останавливаем ThreadWriter
			_disposed = true;
			_exiting = true;
			_ThreadCmdReadyEvent.Set();
			if (!_WriteThread.Join(5000))
				_WriteThread.Abort();

			//Шаг 3. Стоп тик для подзагрузки данных
			_SeparateUpdater.Dispose();

			_ThreadCmdReadyEvent.Close();
			_CurWriteOperEnded.Close();

			//Dispose all beznes, fonts - вызываем один раз, как в Shutdown()
			GraphControl.DefaultTheme.Dispose();
			GraphControl.DefaultTheme = null;
		}

		#endregion

		#region AutoSave

		public TimeSpan AutoSaveCheckInterval
		{
			get { return _AutoSaveCheckInterval; }
			set {
				// Intervals shorter than two seconds are raised to two seconds.
				if (value < TimeSpan.FromSeconds(2))
					value = TimeSpan.FromSeconds(2);

				_AutoSaveCheckInterval = value;
			}
		}


		/// <summary>
		/// Thread Procedure for writing RO(never) and new files (by timeout)
		/// </summary>
		private void _WriteThreadRoutine()
		{
			// Each pass sleeps until the next autosave or, while in error state, the fault retry,
			// and never less than 50 ms. A timeout that reaches nextSave runs autosave only. A
			// signal, or an earlier wake for the fault retry, drains the write queue.
			DateTime lastCheckSave = DateTime.Now;
			DateTime? errorStateStarted = null;
			int faultedItems = 0;
			while (!_exiting)
			{
				DateTime nextSave = lastCheckSave + _AutoSaveCheckInterval;
				TimeSpan sleepInterval = nextSave - DateTime.Now;
				DateTime faultCheck = DateTime.MaxValue;
				if (errorStateStarted != null)
				{
					faultCheck = errorStateStarted.Value + TimeSpan.FromSeconds(10);
					if (faultCheck < nextSave)
					{
						sleepInterval = faultCheck - DateTime.Now;
					}
				}
				if (sleepInterval < TimeSpan.FromMilliseconds(50))
				{
					sleepInterval = TimeSpan.FromMilliseconds(50);
				}
				if (!_ThreadCmdReadyEvent.WaitOne(sleepInterval) && DateTime.Now >= nextSave)
				{
					_CallAutoSave();
					lastCheckSave = DateTime.Now;
					continue;
				}
				if (_exiting)
				{
					break;
				}

				FileMapperStorage storage = null;
				// At the start of each pass, a non-null storage means the previous WriteCache
				// returned false, so its name goes back into the map and into the sorted fault
				// list.
				while (true)
				{
					lock (_WriteThreadLocker)
					{
						// Ten seconds after errors began, the faulted names are queued again and
						// the error state is cleared.
						if (DateTime.Now >= faultCheck)
						{
							//write faulted
							foreach (string file in _writeQueueFault)
							{
								_writeQueue.Enqueue(file);
							}
							_writeQueueFault.Clear();
							faultedItems = 0;
							errorStateStarted = null;
							faultCheck = DateTime.MaxValue;
						}
						if (storage != null)
						{
							//add to faulted
							if (!_writeQueueFiles.ContainsKey(_currentWriteFile))
							{
								_writeQueueFiles.Add(_currentWriteFile, storage);
							}
							int searchFaulted = _writeQueueFault.BinarySearch(_currentWriteFile);
							if (searchFaulted < 0)
							{
								_writeQueueFault.Insert(~searchFaulted, _currentWriteFile);
								faultedItems++;
							}
						}
						_currentWriteFile = null;
						// Wakes any WaitWriteEnd caller waiting on the file that has just
						// finished.
						_CurWriteOperEnded.Set();
						string filename = null;
						while (_writeQueue.Count > 0)
						{
							filename = _writeQueue.Dequeue();
							//dequeue from faulted queue if requested before timeout to write.
							if (_writeQueueFault.BinarySearch(filename) < 0 &&
								_writeQueueFiles.TryGetValue(filename, out storage))
							{
								break;
							}
							filename = null;
						}
						if (string.IsNullOrEmpty(filename))
						{
							break;
						}
						_writeQueueFiles.Remove(filename);
						_currentWriteFile = filename;
					}
					// The write runs outside the lock so that AddToWriteQueue and WaitWriteEnd are
					// not blocked during disk I/O.
					if (storage.WriteCache())
					{
						storage = null;
					}
					if (DateTime.Now > lastCheckSave + _AutoSaveCheckInterval)
					{
						_CallAutoSave();
						lastCheckSave = DateTime.Now;
					}
				}
				// The error timer starts once, after the queue has drained with faults.
				if (faultedItems > 0 && errorStateStarted == null)
				{
					errorStateStarted = DateTime.Now;
				}
			}
		}

		/// <summary>
		/// If a name is already pending, the storage queued first stays in place; the thread is
		/// signalled either way.
		/// </summary>
		internal void AddToWriteQueue(FileMapperStorage element)
		{
			string filename = element.FileNameMask;
			lock (_WriteThreadLocker)
			{
				FileMapperStorage storage;
				if (!_writeQueueFiles.TryGetValue(filename, out storage))
				{
					_writeQueueFiles.Add(filename, element);
					_writeQueue.Enqueue(filename);
				}
				//Start Write if needed
				_ThreadCmdReadyEvent.Set();
			}
		}

		internal enum WaitWriteEndParams
		{
			CancelOperIfInQueue = 0,
			ForceWriteIfNotInQueue = 1,
		}
		internal void WaitWriteEnd(FileMapperStorage element, WaitWriteEndParams waitParams)
		{
			WaitWriteEnd(new FileMapperStorage[] { element }, waitParams);
		}

		/// <summary>
		/// Returns at once if no element has a file name. For each element, under the lock: if it
		/// is being written, the caller waits and checks the same index again. If it is queued, it
		/// is taken out of the queue and the fault list and then either cancelled or written on the
		/// caller's thread. If it is not queued, it is written only when ForceWriteIfNotInQueue is
		/// given.
		/// </summary>
		internal void WaitWriteEnd(FileMapperStorage[] elements, WaitWriteEndParams waitParams)
		{
			bool NeedToWait = false;
			foreach (FileMapperStorage element in elements)
			{
				var mode = element.CurMode;
				NeedToWait |= !string.IsNullOrEmpty(element.FileNameMask);
			}
			if (!NeedToWait) return;

			for (int i = 0; i < elements.Length; )
			{
				bool writeNow = false;
				bool waitWork = false;
				FileMapperStorage storage = null;

				lock (_WriteThreadLocker)
				{
					for (; i < elements.Length; i++)
					{
						string filename = elements[i].FileNameMask;
						if (elements[i].CurMode == FileMapperStorage.StorageModeEx.Failed && string.IsNullOrEmpty(filename))
						{
							continue;
						}
						if (!string.IsNullOrEmpty(_currentWriteFile))
						{
							if (filename == _currentWriteFile)
							{
								//then use event witout lock;
								waitWork = true;
								// Reset happens inside the lock the thread holds when it calls
								// Set, so the thread's Set after the write is guaranteed to come
								// later and release the wait.
								_CurWriteOperEnded.Reset();
								break;
							}
						}
						if (_writeQueueFiles.TryGetValue(filename, out storage))
						{
							//дождаться, когда текущий write закончится
							_writeQueueFiles.Remove(filename);
							int search = _writeQueueFault.BinarySearch(filename);
							if (search >= 0)
							{
								_writeQueueFault.RemoveAt(search);
							}
							if (waitParams == WaitWriteEndParams.CancelOperIfInQueue)
							{
								continue;
							}
							writeNow = true;
							break;
						}
						if (waitParams == WaitWriteEndParams.ForceWriteIfNotInQueue)
						{
							writeNow = true;
							storage = elements[i];
							break;
						}
					}
				}
				if (waitWork)
				{
					_CurWriteOperEnded.WaitOne();
				}
				else if (writeNow)
				{
					storage.WriteCache();
					i++;
				}
			}
		}

		public void ExecuteInWriteThreadLock(MethodInvoker method)
		{
			lock (_WriteThreadLocker)
			{
				method();
			}
		}

		/// <summary>
		/// Copies the callbacks under the lock and calls them without it, so AutoSave can register
		/// or unregister without deadlock.
		/// </summary>
		void _CallAutoSave()
		{
			IAutoSave[] arrList = null;
			lock (_WriteThreadLocker)
			{
				arrList = new IAutoSave[_autoSaveList.Count];
				_autoSaveList.Values.CopyTo(arrList, 0);
			}
			foreach (IAutoSave autoSave in arrList)
			{
				autoSave.AutoSave();
			}
		}

		/// <summary>
		/// The first registration for an id is kept, and later ones are ignored.
		/// </summary>
		internal void RegForAutoSave(string id, IAutoSave signal)
		{
			lock (_WriteThreadLocker)
			{
				if (_autoSaveList.ContainsKey(id))
				{
					return;
				}
				_autoSaveList.Add(id, signal);
			}
		}

		internal void UnregAutoSave(string id)
		{
			lock (_WriteThreadLocker)
			{
				_autoSaveList.Remove(id);
			}
		}
		#endregion
	}
}
