using System;
using System.Collections.Generic;
using GraphComponent.Helpers;

namespace GraphComponent.Signal
{
    /// <summary>Внутренний класс, представляющий целиком хранилище данных простого типа.
    /// Вынесен для удобства разработки - ни один публичный пользователь его видеть не должен.</summary>
    public abstract class SignalLayer : ISignalLayer, IDisposable
    {
        #region ISignalLayer Members

        // внутренний метод, доступен в пределах библиотеки
        internal abstract long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder);
        /// <summary>
        /// Searches the whole range of this layer only, from 0 to ThisIndexerPointsCnt.
        /// </summary>
        internal long FindPointIndexByTime(double time)
        {
            return FindPointIndexByTime(time, 0, this.ThisIndexerPointsCnt);
        }

        /// <summary>Возвращает полное число точек с учётом всех индексеров.</summary>
        public abstract long FullPointsCnt { get; }

        public abstract bool Store(bool setReadonly);

        public event FileMapperStorage.delegOnPageStored OnPageStored
        {
            add { _Storage.OnPageStored += value; }
            remove { _Storage.OnPageStored -= value; }
        }

        #endregion

        /// <summary>
        /// Each index layer holds 1/20 of the points of the layer below.
        /// </summary>
        internal const uint _indexCompression = 20;
        protected abstract FileMapperStorage _Storage { get; }
        public uint GetIndexCompression() { return _indexCompression; }
        public virtual int GetNeededIndexersCnt()
        {
            // Derived layers must override this method. The base version always throws.
            throw new Exception();
        }
        protected const uint _pointsCntToMakeIndexer = 1000;

        public abstract bool ExportToFile(string fileNameMask, SignalType type);

        private readonly string _fileNameMask;
        public string FileNameMask { get { return _fileNameMask; } }
        private readonly int _thisIndexerIndex;
        public int ThisIndexerIndex { get { return _thisIndexerIndex; } }
        public List<string> UsedFiles { get { return _Storage.UsedFiles; } }
        public long ThisIndexerPointsCnt { get { return _Storage.PointsCnt; } }

        protected int _PointsCntBeforeFirstStore;

        protected SignalLayer(string fileNameMask, int thisIndexerIndex, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
        {
            _PointsCntBeforeFirstStore = pointsCntBeforeFirstStore;
            _thisIndexerIndex = thisIndexerIndex;
            _fileNameMask = fileNameMask;
            _fileAccessErrRegistrator = errReger;
        }

        protected IFileAccessErrorRegistrator _fileAccessErrRegistrator = null;

        public bool IsWriteLocked()
        {
            // кидануло происходит тогда, когда писать или невозможно, или же сигнал закрыт на запись,
            // так что внутренняя реакция одинакова.
            return _Storage.WriteFaultTrapped || _Storage.CurMode == FileMapperStorage.StorageModeEx.Failed;
        }
        public bool AutoStoreLastPage() { return _Storage.AutoStoreLastPage(); }

        #region IDisposable Members

        /// <summary>Закрывает хранилище.</summary>
        public void Dispose()
        {
            _Storage.Dispose();
            _fileAccessErrRegistrator = null;
        }
        /// <summary>Очищает хранилище, сохраняя все связанные параметры (маппер, например).
        /// Буфер и т. п. чистит автоматически - всегда и везде.
        /// В случае необходимости полностью перечитывается заново - очень долго.</summary>
        public void Clear()
        {
            _Storage.Clear();
        }
        /// <summary>
        /// Returns an empty array when there is no storage, so ApplyStoredConfig takes its defaults
        /// path.
        /// </summary>
        public byte[] HeaderData { get { if (_Storage != null) return _Storage.dataStoredEx; else return new byte[] {}; } }
        public event delegOnNeedAdditionalInfoForHeader OnNeedAdditionalInfoForHeader;
        protected void _storage_OnNeedAdditionalInfoForHeader(List<byte> exInfo)
        {
            if (OnNeedAdditionalInfoForHeader != null)
                OnNeedAdditionalInfoForHeader(exInfo);
        }

        #endregion







        protected void _storage_OnFileAccessError(Exception ex)
        {
            // The registrator is cleared in Dispose, so errors raised after that are dropped.
            if (_fileAccessErrRegistrator != null)
                _fileAccessErrRegistrator.RaiseFileAccessError(this, ex);
        }
    }
}
