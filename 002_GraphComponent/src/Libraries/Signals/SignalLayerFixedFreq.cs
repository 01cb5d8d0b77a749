using System;
using System.Collections.Generic;

namespace Libraries.Signals
{
   /// <summary>
   /// Base class for one layer of a fixed-rate signal. The layer's own StartTime and dT are set
   /// from the signal header, and its step is scaled by the compression of the layers below.
   /// </summary>
   public abstract class SignalLayerFixedFreq : SignalLayer
   {
      protected double _startTime = double.NaN; // время первого элемента в слое файла
      protected double _dT = double.NaN; // дискретное время между сигналами
      protected SignalLayerFixedFreq(string FileNameMask, int thisIndexerIndex, long pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
         : base(FileNameMask, thisIndexerIndex, pointsCntBeforeFirstStore, errReger)
      {
      }

      #region public
      public double StartTime { get { return _startTime; } set { _startTime = value; } }
      public double dT { get { return _dT; } set { _dT = value;} }
      #endregion

      #region internal
      internal void RestoreIndexersRecursive(List<SignalLayerFixedFreq> indexers)
      {
         // One more than the number of blocks of 20 in this layer, rounding up. For example, 41
         // points give 2 + 1 + 1 = 4.
         long maxPointsForIndexerRestore = this.ThisIndexerPointsCnt / 20 + (this.ThisIndexerPointsCnt % 20 > 0 ? 1 : 0) + 1; // при малом кол-ве точек в сигнале, последняя свёртка может убить нижние свёртки
         if (indexers.Count > this.ThisIndexerIndex + 1)
         {
            SignalLayerFixedFreq higherIndexer = indexers[this.ThisIndexerIndex + 1];

            // из-за того, что мы выравнием не по последнему пакету, а по кол-ву точек, которые уже в этот последний пакет входили при предыдущих загрузках - мы часть пакетов куда-то теряем
            // чтобы восстановить неполные пакеты, надо вычислить сколько пакетов нижнего уровне полностью и корректно вошло в индексер верхнего уровня
            long ind_pointsCnt_last_imported_packet = Math.Max(indexers[this.ThisIndexerIndex + 1].ThisIndexerPointsCnt - 1, 0);
            
            // The kept count is capped at the number of full blocks of 20 in this layer's storage.
            // This keeps the higher layer from claiming points that are not there.
            if (ind_pointsCnt_last_imported_packet > this.Storage.PointsCnt / 20)
               ind_pointsCnt_last_imported_packet = this.Storage.PointsCnt / 20;
            long pointsBeforeLastImportedPacket = ind_pointsCnt_last_imported_packet * 20;
            long newPointsToAdd = ThisIndexerPointsCnt - pointsBeforeLastImportedPacket;

            // The layer above is cut back to the kept entries. The remaining points of this layer
            // are then added to it again, and restore moves up one level.
            higherIndexer.RestoreAuto_Prepare(ind_pointsCnt_last_imported_packet);

            if (newPointsToAdd > 0)
            {
               _AddPointsFromThisLayerToNextLayer(pointsBeforeLastImportedPacket, newPointsToAdd, indexers);
            }
            higherIndexer.RestoreIndexersRecursive(indexers);
         }
         else
            if (this.Storage.PointsCnt >= 20 * 1000)
            {
               _CreateAndFillNextLevelIndexer(null, indexers, maxPointsForIndexerRestore);
               indexers[this.ThisIndexerIndex + 1].RestoreIndexersRecursive(indexers);
            }
         // Turned off here for each layer once it has been restored.
         this.Storage.InplaceRestoreModeActivated = false;
      }

      internal abstract bool AddSamples(DataPacketFixedFreq samples, List<SignalLayerFixedFreq> indexers);

      internal virtual void ModifyLastSample(DataRangeFixProb newLastSample, List<SignalLayerFixedFreq> indexers)
      {
      }
      protected abstract bool _AddPointsFromThisLayerToNextLayer(long fromPoint, long pointsCnt, List<SignalLayerFixedFreq> indexers);
      internal abstract bool _CreateAndFillNextLevelIndexer(DataPacketFixedFreq lastAddedPacket, List<SignalLayerFixedFreq> indexers, long pointsBeforeFirstStore);

      internal abstract void RestoreAuto_Prepare(long removePointsAfterIndex);

      internal abstract void GetGraphData(IAxis xAxis, double additionalXAxisOffset, AbortFlag asyncAbort, ref List<GraphSampleProb> data_samples);

      internal abstract void GetDataRange(out float minValue, out float maxValue);
      #endregion
   }
}
