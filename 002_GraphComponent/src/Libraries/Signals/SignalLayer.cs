/*
 * Base for one layer of a signal's stack, wrapping a FileMapperStorage that the subclass supplies.
 * Page-store subscriptions attach to the storage, and header requests and storage errors are
 * passed on to the owning signal. Storing, clearing, disposing and point counts delegate to the
 * storage.
 */
using System;
using System.Collections.Generic;

namespace Libraries.Signals
{
    public abstract class SignalLayer : ISignalLayer
    {
        readonly string _fileNameMask;
        readonly int _thisIndexerIndex;

        protected long _PointsCntBeforeFirstStore;

        protected IFileAccessErrorRegistrator _fileAccessErrRegistrator;

        public abstract FileMapperStorage Storage { get; }

        /// <summary>
        /// Ratio returned by GetIndexCompression; InitOpenSignal divides the point threshold by it
        /// for each upper layer.
        /// </summary>
        internal const uint _indexCompression = 20;
        protected const UInt32 _pointsCntToMakeIndexer = 1000;

        public abstract int LastPointCompression { get; }

        /// <summary>
        /// Handlers attach to the storage itself, so Storage must already exist when a handler
        /// subscribes.
        /// </summary>
        public event FileMapperStorage.delegOnPageStored OnPageStored
        {
            add { Storage.OnPageStored += value; }
            remove { Storage.OnPageStored -= value; }
        }

        public uint GetIndexCompression() { return _indexCompression; }
        /// <summary>
        /// The base version throws, so a layer type used by InitOpenSignal must override it.
        /// </summary>
        public virtual int GetNeededIndexersCnt() { throw new Exception(); }

        public string FileNameMask { get { return _fileNameMask; } }
        public int ThisIndexerIndex { get { return _thisIndexerIndex; } }

        public List<string> UsedFiles { get { return Storage.UsedFiles; } }

        public long ThisIndexerPointsCnt { get { return Storage.PointsCnt; } }
        public abstract long FullPointsCnt { get; }
        /// <summary>
        /// Searches the whole layer, from index 0 up to this layer's own point count.
        /// </summary>
        internal long FindPointIndexByTime(double time) { return FindPointIndexByTime(time, 0, ThisIndexerPointsCnt); }
        internal abstract long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder);

        protected SignalLayer(string fileNameMask, int thisIndexerIndex, long pointsCntBeforeFirstStore,
            IFileAccessErrorRegistrator errReger)
        {
            _PointsCntBeforeFirstStore = pointsCntBeforeFirstStore;
            _thisIndexerIndex = thisIndexerIndex;
            _fileNameMask = fileNameMask;
            _fileAccessErrRegistrator = errReger;
        }

        public bool IsWriteLocked()
        {
            return Storage.WriteFaultTrapped || Storage.CurMode == FileMapperStorage.StorageModeEx.Failed;
        }

        public abstract bool Store(bool setReadonly);
        public bool AutoStoreLastPage() { return Storage.AutoStoreLastPage(); }
        public abstract bool ExportToFile(string fileNameMask, SignalType type);

        /// <summary>
        /// Drops the error sink after disposing the storage, so later storage errors are no longer
        /// forwarded.
        /// </summary>
        public void Dispose()
        {
            Storage.Dispose();
            _fileAccessErrRegistrator = null;
        }

        public void Clear()
        {
            Storage.Clear();
        }

        /// <summary>
        /// Returns an empty array when there is no storage, which ApplyStoredConfig accepts as a
        /// header without configuration.
        /// </summary>
        public byte[] HeaderData { get { if (Storage != null) return Storage.dataStoredEx; return new byte[0]; } }

        public event delegOnNeedAdditionalInfoForHeader OnNeedAdditionalInfoForHeader;
        protected void _storage_OnNeedAdditionalInfoForHeader(List<byte> exInfo)
        {
            if (OnNeedAdditionalInfoForHeader != null) OnNeedAdditionalInfoForHeader(exInfo);
        }

        #region ISignalLayer Members


        /// <summary>
        /// Forwards storage errors to the owning signal until Dispose clears the sink.
        /// </summary>
        protected void _storage_OnFileAccessError(Exception ex)
        {
            if (_fileAccessErrRegistrator != null)
                _fileAccessErrRegistrator.RaiseFileAccessError(this, ex);
        }

        #endregion
    }
}
