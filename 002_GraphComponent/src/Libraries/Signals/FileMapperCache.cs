/*
 * Keeps one process-wide, size-bounded memory cache of file pages and runs a background thread
 * that writes changed storages to disk and fires periodic autosaves. Pages sit in two
 * most-recent-first linked lists, read-only and writable. Allocation, release and moves between
 * the lists update byte counters under a lock on the cache, and eviction drops the oldest
 * read-only pages once a soft limit is passed. Moving between the Ok and Overflow states raises
 * events outside that lock. Storages queue themselves by file name; the write thread drains that
 * queue and parks failing files for a ten-second retry, while WaitWriteEnd lets callers cancel a
 * pending write, force it or wait for it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using Libraries.Globalization;

namespace Libraries.Signals {
    #region Cache
    public class FileMapperCache : IDisposable {
        #region Static Instance     
        /// <summary>
        /// Created when the type is first used, so the constructor's write thread starts at that
        /// moment.
        /// </summary>
        public  static FileMapperCache Inst = new FileMapperCache();
        #endregion
        #region Private properties and declarations
        public delegate void CacheLimitDelegate();
        /// <summary>
        /// Owned by the cache: Dispose disposes it after the write thread has stopped.
        /// </summary>
        public SeparateThreadDataUpdater _SeparateUpdater = new SeparateThreadDataUpdater();
        /// <summary>
        /// Read-only pages, most recently used at the head; _OptimizeCache evicts from the tail.
        /// </summary>
        private LinkedList<PageInFile> _pagesReadonly = new LinkedList<PageInFile>();
        /// <summary>
        /// Writable pages are never evicted by _OptimizeCache; their bytes count in both
        /// _lockedPagesSize and _curCacheSize.
        /// </summary>
        private LinkedList<PageInFile> _pagesWritable = new LinkedList<PageInFile>();
        /// <summary>
        /// Soft limit that triggers eviction. The CacheSize setter sets it to 90% of the hard
        /// limit, as the defaults show: 90% of 100,000,000 is 90,000,000.
        /// </summary>
        private long _maxCacheSize = 90000000;
        /// <summary>
        /// Bytes of all pages in both lists, clamped at zero on removal.
        /// </summary>
        private long _curCacheSize = 0;
        private long _curReadOnlyCacheSize = 0;
        /// <summary>
        /// Eviction stops once read-only bytes fall to this floor, so some read-only pages stay
        /// cached even above the soft limit.
        /// </summary>
        private long _minSpaceForReadOnlyPages = 50000000;
        private long _lockedPagesSize = 0;
        /// <summary>
        /// Running totals that are reset to zero when they come within 1,000,000 of Int64.MaxValue.
        /// </summary>
        private long _allocatedPagesSize = 0;
        private long _releasedPagesSize = 0;
        /// <summary>
        /// Pool of recycled nodes with their buffers. _ReleaseFreePage pushes only 4096-byte
        /// buffers, and _GetFreePage reuses the top node only if its length matches the request.
        /// </summary>
        private Stack<LinkedListNode<PageInFile>> _freePages = new Stack<LinkedListNode<PageInFile>>();
        /// <summary>
        /// A push is refused only when the pool already exceeds this size, so the pool can end up
        /// one page above it.
        /// </summary>
        private const int _maxFreePagesSize = 10 * 1024 * 1024;
        private volatile int _curFreePagesSize = 0;
        enum _State { Ok, Overflow };
        _State _state = _State.Ok;
        /// <summary>
        /// Hard limit: above it the state becomes Overflow.
        /// </summary>
        private long _cacheOverflowLimit = 100000000;
        public const long MinCacheSize = 100 * 1024 * 1024;      //100 MB
        public const long MaxCacheSize = 1500L * 1024 * 1024;  //1.5 GB
        /// <summary>
        /// Counts cached pages plus buffers held in the free pool.
        /// </summary>
        public long CurMemoryUsage {
            get {
                return _curCacheSize + _curFreePagesSize;
            }
        }
        public long LockedPagesSize { get { return _lockedPagesSize; } }
        public long AllocatedPagesSize { get { return _allocatedPagesSize; } }
        public long ReleasedPagesSize { get { return _releasedPagesSize; } }
        public long CacheSize {
            get {
                return _cacheOverflowLimit;
            }
            set {
                // Starts from the current state, so SetState does nothing when unloading is locked
                // and no eviction ran.
                _State newState = _state;
                lock ( this ) {
                    if ( value < MinCacheSize || value > MaxCacheSize ) {
                        // Shifting right by 20 turns bytes into MB, giving the range 100..1500.
                        string mes = string.Format("Invalid cache size, expected [{0}..{1}] MB", MinCacheSize>>20, MaxCacheSize>>20 );
                        throw new System.ArgumentOutOfRangeException("value", mes);
                    }
                    _cacheOverflowLimit = value;
                    // Example: 200 MB = 209,715,200 bytes; /10 = 20,971,520; *9 = 188,743,680 as
                    // the soft limit.
                    _maxCacheSize = value / 10 * 9; //10%

                    if ( _LockUnload == 0 ) 
                        newState = _OptimizeCache();
                }
                // Called outside the lock so event handlers don't run while holding the cache
                // lock.
                SetState(newState);
            }
        }
        public event CacheLimitDelegate CacheLimitReached;
        public event CacheLimitDelegate CacheLimitReleased;
        public bool CacheOverflowed { get { return _state == _State.Overflow; } }
        /// <summary>
        /// Raises an event only on a change of state; setting the same state again is silent.
        /// </summary>
        private void SetState(_State state) {
            if ( _state == state )
                return;
            _state = state;

            if ( _state == _State.Overflow ) {
                if ( CacheLimitReached != null )
                    CacheLimitReached();
            } else if ( _state == _State.Ok ) {
                if ( CacheLimitReleased != null )
                    CacheLimitReleased();
            }
        }
        /// <summary>Optimizes cache: removes pages from cache</summary>
        /// <returns>Cache state</returns>
        private _State _OptimizeCache() {
            // Example with a soft limit of 90,000,000, a total of 90,004,096 and 60,000,000
            // read-only bytes: evicting one 4096-byte page leaves 90,000,000, still not below the
            // limit, so a second page goes and the total is 89,995,904.
            while ( _curCacheSize >= _maxCacheSize ) {
                if ( _curReadOnlyCacheSize <= _minSpaceForReadOnlyPages || _pagesReadonly.Count == 0 )
                    break;
                LinkedListNode<PageInFile> lru = _pagesReadonly.Last;
                RemoveFromCache(lru);
            }

            // Between the soft and hard limits the state stays Ok even if eviction couldn't get
            // below the soft limit.
            if ( _curCacheSize > _cacheOverflowLimit )
                return _State.Overflow;

            return _State.Ok;
        }
        /// <summary>
        /// Takes a pooled or new buffer, adds it at the head of the matching list and updates the
        /// counters. Writable pages add to _lockedPagesSize, read-only ones to
        /// _curReadOnlyCacheSize. Eviction then runs unless unloading is locked, and the resulting
        /// state is published after the lock is released.
        /// </summary>
        internal LinkedListNode<PageInFile> AllocPage(int pageSize , bool Writeable, FileMapperStorage parentStorage, int pageIndex ) {
            if ( !_inited ) {
                _inited = true;
            }

            _State newState = _state;
            LinkedListNode<PageInFile> ret;
            lock ( this ) {
                // The only caller of _GetFreePage, so pool access is always under the cache lock.
                ret = _GetFreePage(pageSize, parentStorage,pageIndex);

                if ( Writeable ) {
                    _pagesWritable.AddFirst(ret);
                    _lockedPagesSize += pageSize;
                }else{
                    _pagesReadonly.AddFirst(ret);
                    _curReadOnlyCacheSize += pageSize;
                }
                _curCacheSize += pageSize;

                if ( _LockUnload == 0 ) {
                    newState =  _OptimizeCache();
                }
            }
            SetState(newState);
            return ret;
        }

        /// <summary>
        /// Moves each node from the writable list to the head of the read-only list and shifts its
        /// length from the locked counter to the read-only counter. _curCacheSize stays the same
        /// because the page remains cached. Eviction then runs, since these pages can now be
        /// evicted.
        /// </summary>
        internal void RemoveWriteableAttribute(LinkedListNode<PageInFile>[] Pages){
            _State newState = _state;
            lock ( this ){
                foreach ( LinkedListNode<PageInFile> ele in Pages){
                    _pagesWritable.Remove(ele);
                    _lockedPagesSize -= ele.Value.LoadedPage.Length;
                    _pagesReadonly.AddFirst(ele);
                    _curReadOnlyCacheSize += ele.Value.LoadedPage.Length;
                }
                if ( _LockUnload == 0 )
                    newState = _OptimizeCache();
            }
            SetState(newState);
        }
        /// <summary>
        /// The reverse move. No eviction or state change follows, because the cached total is
        /// unchanged and writable pages can't be evicted.
        /// </summary>
        internal void RestoreWriteableAttribute(LinkedListNode<PageInFile> page){
            lock ( this ) {
                _pagesReadonly.Remove(page);
                _curReadOnlyCacheSize -= page.Value.LoadedPage.Length;
                _pagesWritable.AddFirst(page);
                _lockedPagesSize += page.Value.LoadedPage.Length;
            }
        }
        /// <summary>
        /// Moves a read-only page to the head so it is evicted last. Writable pages, pages already
        /// at the head and nodes in no list are left alone.
        /// </summary>
        internal void MarkPageLastAccessed( LinkedListNode<PageInFile>  Page ) {
            lock ( this ) {
                if ( Page.List == _pagesReadonly && _pagesReadonly.First != Page ) {
                    _pagesReadonly.Remove(Page);
                    _pagesReadonly.AddFirst(Page);
                }
            }
        }
        /// <summary>
        /// Evicts one page: subtracts its length from both totals, removes it from the read-only
        /// list and releases its buffer. _OptimizeCache calls this while already holding the lock;
        /// Monitor locks are re-entrant, so the nested lock doesn't block.
        /// </summary>
        internal void RemoveFromCache( LinkedListNode<PageInFile> Page ) {
            lock ( this ) {
                _curCacheSize -= Page.Value.LoadedPage.Length;
                _curReadOnlyCacheSize -= Page.Value.LoadedPage.Length;   

                // These clamps keep read-only bytes within the total and both counters at zero or
                // more.
                if ( _curReadOnlyCacheSize > _curCacheSize ) {
                    _curReadOnlyCacheSize = _curCacheSize;
                }
                if ( _curCacheSize < 0 ) {
                    _curCacheSize = 0;
                }
                if ( _curReadOnlyCacheSize < 0 ) {
                    _curReadOnlyCacheSize = 0;
                }
                

                _pagesReadonly.Remove(Page);
                // Detaches the page from its storage and then pools or drops the buffer.
                _ReleaseFreePage(Page);
            }
        }
        /// <summary>
        /// Removes each node from whichever list holds it and adjusts that list's counter and the
        /// total; null entries are skipped. No eviction or state change happens here.
        /// </summary>
        internal void RemoveFromCache(LinkedListNode<PageInFile>[] Pages, bool bRemoveWriteablePages){
            lock ( this ) {
                foreach ( LinkedListNode<PageInFile> page in Pages ) {
                    if ( page == null )
                        continue;
                    if ( page.List == _pagesWritable ) {
                        _pagesWritable.Remove(page);
                        _lockedPagesSize -= page.Value.LoadedPage.Length;
                    }else {
                        _pagesReadonly.Remove(page);
                        _curReadOnlyCacheSize -= page.Value.LoadedPage.Length;
                    }
                    _curCacheSize -= page.Value.LoadedPage.Length;
                    if( _curReadOnlyCacheSize > _curCacheSize ) {
                        _curReadOnlyCacheSize = _curCacheSize;
                    }
                    if ( _curCacheSize < 0 ) {
                        _curCacheSize = 0;
                    }
                    if ( _curReadOnlyCacheSize < 0 ) {
                        _curReadOnlyCacheSize = 0;
                    }
                    

                    _ReleaseFreePage(page);
                }
            }
        }

        /// <summary>
        /// Nesting count of LockPageUnload calls; while it is above zero every path skips
        /// _OptimizeCache.
        /// </summary>
        private volatile int _LockUnload = 0;
        /// <summary>Locks page unloading to avoid multiple repeat unloading</summary>
        public void LockPageUnload() {
            lock ( this ) 
                _LockUnload++;
        }

        public bool IsPageUnloadLocked {
            get { return _LockUnload > 0; }
        }

        /// <summary>Unlocks page unloading</summary>
        public void UnlockPageUnload() {
            _State newState = _state;
            lock ( this ) {
                _LockUnload--;
                if ( _LockUnload > 0 )
                    return;
                _LockUnload = 0;
                newState = _OptimizeCache();
            }
            SetState(newState);
        }

        /// <summary>
        /// Reuses the top pooled node only when its buffer length equals the request; otherwise it
        /// allocates a new array and adds its size to _allocatedPagesSize. Because only 4096-byte
        /// buffers are pooled, any other size always allocates. A reused buffer is not cleared
        /// here.
        /// </summary>
        private LinkedListNode<PageInFile> _GetFreePage( int BytesLength, FileMapperStorage parentStorage, int indexInStorage ) 
        {
            if ( _freePages.Count == 0 || _freePages.Peek().Value.LoadedPage.Length != BytesLength ) {
                if ( _allocatedPagesSize > Int64.MaxValue - 1000000L ) {
                    _allocatedPagesSize = 0;
                }
                _allocatedPagesSize += BytesLength;
                return  new LinkedListNode<PageInFile>(
                    new PageInFile() { LoadedPage = new byte[BytesLength], ParentStorage = parentStorage, IndexInStorage = indexInStorage });
            }
            LinkedListNode<PageInFile> ret = _freePages.Pop(); 
            ret.Value.ParentStorage = parentStorage;
            ret.Value.IndexInStorage = indexInStorage;
            _curFreePagesSize -= ret.Value.LoadedPage.Length;
            return ret;
        }
        public static LocalizSentence localiz_Err_LoadSignalFail;
        public static LocalizSentence localiz_DbgInfErr_LoadSignalFail;
        

        /// <summary>
        /// First tells the owning storage its slot is empty, then clears the link to it. If the
        /// pool is already over its cap, the buffer is dropped and counted in _releasedPagesSize. A
        /// buffer that isn't 4096 bytes is dropped without being counted, and anything else is
        /// pooled.
        /// </summary>
        private void _ReleaseFreePage( LinkedListNode<PageInFile> Data ) {
            if ( Data.Value.ParentStorage != null )
                Data.Value.ParentStorage.MarkPageAsEmpty(Data.Value.IndexInStorage);
            Data.Value.ParentStorage = null;
            Data.Value.IndexInStorage = 0;
            if ( _curFreePagesSize > _maxFreePagesSize ) {
                if ( _releasedPagesSize > Int64.MaxValue - 1000000L ) {
                    _releasedPagesSize = 0;
                }
                _releasedPagesSize += Data.Value.LoadedPage.Length;
                Data.Value.LoadedPage = null;//Free memory
                Data.Value = null;
                return;
            } else if ( Data.Value.LoadedPage.Length != 4096 ) {
                Data.Value.LoadedPage = null;//Free memory
                Data.Value = null;
                return;
            }
            _curFreePagesSize += Data.Value.LoadedPage.Length;
            _freePages.Push(Data);
        }
        /// <summary>
        /// True only for nodes now in the writable list; the check takes no lock.
        /// </summary>
        public bool IsPageOnWrite(LinkedListNode<PageInFile> page) {
            if ( page == null )
                return false;
            return page.List == _pagesWritable;
        }

        #endregion
        #region Common
        private System.TimeSpan _AutoSaveCheckInterval = System.TimeSpan.FromSeconds(10);
        /// <summary>
        /// Wakes the write thread when a file is queued or on exit; it resets itself after each
        /// wake-up.
        /// </summary>
        private AutoResetEvent _ThreadCmdReadyEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the write thread after each pass and reset by WaitWriteEnd before it waits on the
        /// file being written; it starts signaled.
        /// </summary>
        private ManualResetEvent _CurWriteOperEnded = new ManualResetEvent(true);                     //Means current write job is done
        /// <summary>
        /// Pending storages by file name. _writeQueue keeps their order and may hold names already
        /// removed here; the write thread skips those.
        /// </summary>
        private SortedDictionary<string, FileMapperStorage> _writeQueueFiles = new SortedDictionary<string, FileMapperStorage>();
        private Queue<string> _writeQueue = new Queue<string>();   //Queue of file names to write to
        /// <summary>
        /// Ordinal-sorted names whose last write failed, kept sorted for BinarySearch; they are
        /// skipped until the retry time.
        /// </summary>
        private List<String> _writeQueueFault = new List<String>();
        /// <summary>
        /// Guards the queue, the dictionary, the fault list, _currentWriteFile and the autosave
        /// list.
        /// </summary>
        private object _WriteThreadLocker = new object();                       //Locker object
        /// <summary>
        /// Name of the file being written, or null when the thread is idle.
        /// </summary>
        private string _currentWriteFile;
        bool _exiting;

        /// <summary>
        /// Returns or sets time between autosaves of signals
        /// </summary>
        public System.TimeSpan AutoSaveCheckInterval {
            get { return _AutoSaveCheckInterval; }
            set {
                // Intervals shorter than 2 seconds are raised to 2 seconds.
                if ( value < System.TimeSpan.FromSeconds(2) )
                    value = System.TimeSpan.FromSeconds(2);
                _AutoSaveCheckInterval = value;
            }
        }

        private Thread _WriteThread;
        /// <summary>
        /// Initializes write thread
        /// </summary>
        public FileMapperCache() {
            // Starts the write thread at once.
            _InitializeLocalizations();
            _WriteThread = new Thread(_WriteThreadRoutine);
            _WriteThread.Name = "GraphControl.Signal.WriteToDiskThread";
            _WriteThread.Start();
        }
        bool _inited;
        bool _disposed;
        /// <summary>
        /// Initializes cache.
        /// </summary>
        public void Init () {
            // Only the flags are reset; the write thread and the events are created only in the
            // constructor.
            _inited = true;
            _exiting = false;
            _disposed = false;
        }
        public void Dispose () {
            if ( _disposed )
                return;
            _inited = false;
            _disposed = true;
            // _exiting is set before the event so the woken thread sees it. The events are closed
            // only after the thread has ended or been aborted, so it never waits on a closed
            // handle.
            _exiting = true;
            _ThreadCmdReadyEvent.Set();
            if ( !_WriteThread.Join(5000) )
                _WriteThread.Abort();
            _SeparateUpdater.Dispose();
            _ThreadCmdReadyEvent.Close();
            _CurWriteOperEnded.Close();

        }
        /// <summary>
        /// Main background thread routing
        /// </summary>
        private void _WriteThreadRoutine() {
            // Time of the last autosave check.
            DateTime recentAutoSaveCheckTime = DateTime.Now;
            // MinValue means no retry is pending; otherwise it holds the time the first failure
            // was seen.
            DateTime FaultsTryAgainTimer = DateTime.MinValue;
            int FaultyCount = 0;
            while ( !_exiting ) {
                #region Getting current write job
                // Waits until the next autosave or the fault retry, whichever is sooner, but at
                // least 50 ms. Example: with a 10 s interval, the last check at t=0 and the first
                // failure at t=3, the retry is at 13, so the wait ends at 10.
                DateTime NextAutoSave = recentAutoSaveCheckTime + _AutoSaveCheckInterval;
                TimeSpan waitinterval = NextAutoSave - DateTime.Now;
                DateTime FaultsTryAgainTimeout = DateTime.MaxValue;
                if ( FaultsTryAgainTimer != DateTime.MinValue ) {
                    FaultsTryAgainTimeout = FaultsTryAgainTimer + TimeSpan.FromSeconds(10.0);
                    if ( FaultsTryAgainTimeout < NextAutoSave )
                        waitinterval = FaultsTryAgainTimeout - DateTime.Now;
                }
                if ( waitinterval < TimeSpan.FromMilliseconds(50) )
                    waitinterval = TimeSpan.FromMilliseconds(50);

                // A timeout with an autosave due runs the autosave and loops. A timeout before
                // that, such as a fault retry, goes on to the drain loop, which re-queues the
                // failed names.
                if ( ! _ThreadCmdReadyEvent.WaitOne(waitinterval) && DateTime.Now >= NextAutoSave ) {
                    _CallAutoSave();
                    recentAutoSaveCheckTime = DateTime.Now;
                    continue;
                }

                
                if ( _exiting ) // Means Exiting
                    break;
                #endregion
                FileMapperStorage storage = null;
                // Each pass retries faults if they are due, records the last failure, marks the
                // thread idle and dequeues the next valid name under the lock. The write itself
                // runs outside the lock.
                while ( true ) {
                    lock( _WriteThreadLocker ) {
                        string FName;
                        if ( DateTime.Now >= FaultsTryAgainTimeout ) {
                            foreach ( string s in _writeQueueFault )
                                _writeQueue.Enqueue(s);
                            _writeQueueFault.Clear();
                            FaultyCount = 0;
                            FaultsTryAgainTimer = DateTime.MinValue;
                            FaultsTryAgainTimeout = DateTime.MaxValue;
                        }
                        
                        // A non-null storage here means the last WriteCache returned false. It
                        // goes back into the dictionary unless it was queued again meanwhile, and
                        // its name enters the fault list. FaultyCount counts distinct failing
                        // names.
                        if ( storage != null ) {
                            if ( !_writeQueueFiles.ContainsKey(_currentWriteFile) )       //Returns storage to try again
                                _writeQueueFiles.Add(_currentWriteFile, storage);

                            int Index = _writeQueueFault.BinarySearch(_currentWriteFile, StringComparer.Ordinal);
                            if ( Index < 0 ) {
                                _writeQueueFault.Insert( ~Index , _currentWriteFile );
                                ++FaultyCount;
                            }
                        }
                        #region  Interprocess synchronization routines, please leave them untouched
                        _currentWriteFile = null;                             //Marks finishing oper
                        // Set on every pass, even when nothing was written, so WaitWriteEnd
                        // callers waiting on the finished file are released.
                        _CurWriteOperEnded.Set();          
                        #endregion

                        //Dequeue next writing task
                        FName = null;
                        // Skips names that are faulted or no longer in the dictionary, such as
                        // ones cancelled by WaitWriteEnd.
                        while ( _writeQueue.Count > 0 ) {                       //Searching for next queue elements
                            FName = _writeQueue.Dequeue();              //Next file
                            if ( _writeQueueFault.BinarySearch(FName, StringComparer.Ordinal) < 0 && _writeQueueFiles.TryGetValue(FName, out storage) )
                                break;
                            FName = null;
                        }
                        if ( string.IsNullOrEmpty(FName) )
                            break;
                        // Removed before the write, so an AddToWriteQueue during the write queues
                        // the file again.
                        _writeQueueFiles.Remove(FName); 
                        _currentWriteFile = FName;                 //Marks working oper
                    }
                    // True clears storage; false keeps it for fault handling on the next pass.
                    if ( storage.WriteCache() )
                        storage = null;
                    // Autosave also runs between writes, so a long queue doesn't delay it.
                    if ( DateTime.Now > recentAutoSaveCheckTime + _AutoSaveCheckInterval ) {
                        _CallAutoSave();
                        recentAutoSaveCheckTime = DateTime.Now;
                    }
                }
                // The 10-second retry clock starts at the first failure and is cleared when the
                // faults are re-queued.
                if ( FaultyCount > 0 && FaultsTryAgainTimer == DateTime.MinValue )
                    FaultsTryAgainTimer = DateTime.Now;
            }
        }

        /// <summary>
        /// Queues the storage cache to be written to FS
        /// </summary>
        /// <param name="element"></param>
        internal void AddToWriteQueue ( FileMapperStorage element ) {
            // Only one queue entry per file name; the thread is woken even when the name was
            // already queued.
            string FName = element.FileNameMask;
            lock ( _WriteThreadLocker ) {  //Interprocess synchronization routines
                FileMapperStorage tmp;
                if ( !_writeQueueFiles.TryGetValue(FName, out tmp) ) {
                    _writeQueueFiles.Add(FName, element);
                    _writeQueue.Enqueue(FName);
                }
                _ThreadCmdReadyEvent.Set();
            }
        }
        internal enum WaitWriteEndParams
        {
            CancelOperIfInQueue = 0,
            ForceWriteIfNotInQueue
        }
        /// <summary>
        /// Suspends current thread until stream queue becomes empty (all caches are written to real files).
        /// If FileMapperStorage is not in queue, function won't wait for anything.
        /// </summary>
        internal void WaitWriteEnd( FileMapperStorage element, WaitWriteEndParams waitParams ) {
            WaitWriteEnd(new FileMapperStorage[] { element }, waitParams);
        }


        /// <summary>
        /// Handles the elements one at a time, each step under the lock. A failed element with no
        /// name is skipped. A file being written causes a wait. A queued file is removed from the
        /// queue and the fault list, then either cancelled or written now. A file not in the queue
        /// is written only with ForceWriteIfNotInQueue. Forced writes run on the caller's thread
        /// outside the lock.
        /// </summary>
        internal void WaitWriteEnd( FileMapperStorage[] elements, WaitWriteEndParams waitParams ) {
            bool Needed = false;
            foreach ( FileMapperStorage ele in elements ){
                FileMapperStorage.StorageModeEx Mode = ele.CurMode;
                // Returns at once when no element has a file name.
                Needed |= !string.IsNullOrEmpty(ele.FileNameMask);
            }
            if ( !Needed )                               //If no signal is file-based, no need to wait       
                return;
            int i = 0;
            while ( i < elements.Length ) {
                bool ForceWrite = false;
                bool Wait = false;
                FileMapperStorage ForceWriteLId = null;
                lock ( _WriteThreadLocker ) { //Thhis synchronization is necessary!
                    for ( ; i < elements.Length; ++i ) {
                        string FName = elements[i].FileNameMask;
                        if ( elements[i].CurMode == FileMapperStorage.StorageModeEx.Failed && string.IsNullOrEmpty(FName) ) {
                            #region Skip if signal is new and no filename is assigned
                            continue;
                            #endregion
                        } if ( !string.IsNullOrEmpty(_currentWriteFile) && FName == _currentWriteFile ) {
                            #region The signal is being written to - no matter it is in queue or not - just wait until write is finished
                            Wait = true;
                            // The reset happens under the lock while this file is current, and the
                            // write thread sets the event under the same lock only after
                            // finishing, so the wait below can't miss the signal.
                            _CurWriteOperEnded.Reset();
                            break;
                            #endregion
                        } else {
                            FileMapperStorage ElementInWriteQueue;
                            if ( _writeQueueFiles.TryGetValue(FName, out ElementInWriteQueue ) ) {
                                #region The signal is in queue - remove it from queue and decide: write or cancel
                                _writeQueueFiles.Remove( FName );
                                int index = _writeQueueFault.BinarySearch(FName, StringComparer.Ordinal);
                                if ( index >= 0 )
                                    _writeQueueFault.RemoveAt(index);
                                // The cancelled name may still be in _writeQueue; the write thread
                                // skips it.
                                if ( waitParams == WaitWriteEndParams.CancelOperIfInQueue )
                                    continue; //Otherwice - just remove it from queue
                                #endregion
                                ForceWrite = true;
                                ForceWriteLId = ElementInWriteQueue;
                                break;
                            } else {
                                #region There is no signal in write-queue - either it was froce-written or has not been changed 
                                if ( waitParams == WaitWriteEndParams.ForceWriteIfNotInQueue ) {
                                    ForceWrite = true;
                                    ForceWriteLId = elements[i];
                                    break;
                                }
                                #endregion
                            }
                        }
                    }
                }
                // After a wait, i is not advanced, so the same element is checked again.
                if ( Wait )
                    _CurWriteOperEnded.WaitOne();
                else if ( ForceWrite ) {
                    // A failed forced write is handed back to the background queue.
                    if ( !ForceWriteLId.WriteCache() )
                        AddToWriteQueue(ForceWriteLId);
                    i++;
                }
            }
        }
        /// <summary>
        /// Runs the delegate while holding the write lock, so it doesn't interleave with queue
        /// changes.
        /// </summary>
        public  void ExecuteInWriteThreadLock( MethodInvoker method  ) {
            lock ( _WriteThreadLocker ) 
                method();
        }

        private SortedDictionary<string, IAutoSave> _autoSaveList = new SortedDictionary<string, IAutoSave>();
        /// <summary>
        /// The first registration for an id wins; later ones are ignored.
        /// </summary>
        internal void RegForAutoSave ( string id, IAutoSave signal ) {
            lock ( _WriteThreadLocker )  {
                if ( _autoSaveList.ContainsKey(id) )
                    return;
                _autoSaveList.Add(id, signal);
            }
        }
        internal void UnregAutoSave ( string id ) {
            lock ( _WriteThreadLocker )
                _autoSaveList.Remove(id);
        }
        /// <summary>
        /// Copies the list under the lock and calls AutoSave outside it, so other threads aren't
        /// blocked while the saves run.
        /// </summary>
        private void _CallAutoSave () {
            IAutoSave[] list = null;
            lock ( _WriteThreadLocker ) {
                list = new IAutoSave[_autoSaveList.Count];
                _autoSaveList.Values.CopyTo(list, 0);
            }
            foreach ( IAutoSave signal in list )
                signal.AutoSave();
        }
        #endregion

        /// <summary>
        /// Builds the shared messages once; the null check under the lock on LocalizationMan.Inst
        /// keeps later instances from rebuilding them.
        /// </summary>
        private static void _InitializeLocalizations () {
            lock (LocalizationMan.Inst) {
                if (localiz_Err_LoadSignalFail != null)
                    return;
                localiz_Err_LoadSignalFail = new LocalizSentence("en", "Can't load signal {0}. File is damaged.", 
                    "ru", "Не удалось загрузить сигнал {0}. Файл повреждён.", "de", "Signal {0} kann nicht geladen werden. Datei ist beschädigt.");
                localiz_DbgInfErr_LoadSignalFail = new LocalizSentence("en", "Can't load signal data. File is damaged.", 
                    "ru", "Не удалось загрузить сигнал: файл повреждён", "de", "Signaldaten können nicht geladen werden. Datei ist beschädigt.");

            }
        }
    }
    #endregion
}
