/*
 * Keeps a signal sampled at a fixed rate as a stack of layers: layer 0 holds every point and each
 * higher layer summarizes groups of the layer below. A point's time is never stored per sample; it
 * is derived from the shared _startTime and _dT, so point n lies at _startTime + n * _dT.
 * Factories build the signal and then cache layer 0 as _MyLowIndexer. Writers take the write lock
 * and append through layer 0, which updates the higher layers. Readers take the read lock and pick
 * a layer by zoom or read layer 0 directly. File faults are flagged under the lock, and the
 * matching event is raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Libraries.Signals
{
   /// <summary>
   /// A signal with one value per fixed time step, whose samples carry minimum, maximum and
   /// average. Layers are SignalLayerFixedFreq instances kept in _indexers, ordered from finest
   /// (index 0) to coarsest.
   /// </summary>
   public class SignalFixedFreqProbVal : Signal<SignalLayerFixedFreq>, IDataSourceWithProbPoint
   {
       // мы не можем всегда возвращать _indexers[0], поэтому включаем в этом специализированном классе дополнительный конкретный тип
       private SignalLayerFixedFreqProbValLow _MyLowIndexer = null;
       private double _startTime = double.NaN; // время первой накопленной точки
       /// <summary>
       /// Stays NaN until AddSamples receives valid timing or ApplyStoredConfig reads it from a
       /// file header. Once set, it is written back into every header by
       /// lowLayer_OnNeedAdditionalInfoForHeader.
       /// </summary>
       private double _dT = double.NaN; // период оцифровки сигнала
       /// <summary>
       /// Protected, so instances come only from the static OpenSignal and CreateNewSignal*
       /// factories, which also run the Init* step and cache layer 0.
       /// </summary>
       protected SignalFixedFreqProbVal(string name, string group, string fileNameMask)
          : base(name, group, fileNameMask)
       {
       }

       /// <summary>
       /// Builds the layer chain: with no previous layer it creates the full-resolution low layer,
       /// otherwise an indexer layer stacked on previousIndexer.
       /// </summary>
       protected override SignalLayerFixedFreq CreateLayer(string fileNameMask, SignalLayerFixedFreq previousIndexer, LoadReason reason,
          int pointsCntBeforeFirstStore, out bool somePointsWasAutoRestored)
       {
          if (previousIndexer == null)
             return new SignalLayerFixedFreqProbValLow(fileNameMask, reason, pointsCntBeforeFirstStore, this, out somePointsWasAutoRestored);
          return new SignalLayerFixedFreqProbValIndexer(fileNameMask, previousIndexer, reason, true, pointsCntBeforeFirstStore,
             this, out somePointsWasAutoRestored);
       }

       /// <summary>
       /// In-place restore mode is switched on for layer 0's storage before the recursive rebuild
       /// walks upward from layer 0 through every higher layer.
       /// </summary>
       protected override void RestoreIndexersRecursive()
       {
          _indexers[0].Storage.InplaceRestoreModeActivated = true;
          _indexers[0].RestoreIndexersRecursive(_indexers);
       }

       /// <summary>
       /// Clears any in-place restore flag that is still set on any layer after loading, so no
       /// layer stays in restore mode.
       /// </summary>
       protected override void VerifyThatAutoRestoreModeEnded()
       {
          foreach (SignalLayerFixedFreq ind in _indexers)
             if (ind.Storage.InplaceRestoreModeActivated)
                ind.Storage.InplaceRestoreModeActivated = false;
       }

       /// <summary>
       /// Opens a stored signal. InitOpenSignal loads the header, which fills _startTime and _dT
       /// through ApplyStoredConfig. If either is still invalid afterwards, the load fails. Any
       /// exception disposes the half-built signal before rethrowing, so no file handles are left
       /// open.
       /// </summary>
       public static SignalFixedFreqProbVal OpenSignal(string name, string group, string FileNameMask, bool AllowTestResume,
          int pointsCntForFirstStore, out bool signalAutomaticallyRestored)
       {
          SignalFixedFreqProbVal res = null;
          try
          {
             res = new SignalFixedFreqProbVal(name, group, FileNameMask);

             res.InitOpenSignal(AllowTestResume, pointsCntForFirstStore, out signalAutomaticallyRestored);
             // проверяем на корректность только StartTime и dT. Service полностью проинициализирован внутри InitOpenSignal
             // а по сути опорные данные - только последний из слоёв.
             if (!Check.Valid(res._startTime) || !Check.Valid(res._dT))
                throw new FileLoadException(string.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), res.Name));

             // Layer 0 is cached only after validation succeeds; on failure the object is disposed
             // and never returned.
             res._MyLowIndexer = res._indexers[0] as SignalLayerFixedFreqProbValLow;

             return res;
          }
          catch
          {
             if (res != null)
                res.Dispose();
             throw;
          }
       }
       /// <summary>
       /// Creates a file-backed signal with sensor bounds. Timing stays NaN until the first
       /// AddSamples call that supplies valid startTime and dT.
       /// </summary>
       public static SignalFixedFreqProbVal CreateNewSignal(string name, string group, string FileNameMask, double sensorMin, double sensorMax,
          int pointsCntForFirstStore)
       {
          SignalFixedFreqProbVal res = new SignalFixedFreqProbVal(name, group, FileNameMask);

          res.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);

          res._MyLowIndexer = res._indexers[0] as SignalLayerFixedFreqProbValLow;

          return res;
       }
       /// <summary>
       /// Creates a signal that is held in memory only: it uses an empty file mask and 0 points
       /// before the first store. Type then includes the Memory flag.
       /// </summary>
       public static SignalFixedFreqProbVal CreateNewSignalMemoryBased(string name, string group, double sensorMin, double sensorMax)
       {
          SignalFixedFreqProbVal res = new SignalFixedFreqProbVal(name, group, "");

          res.InitNewSignal(sensorMin, sensorMax, 0);

          res._MyLowIndexer = res._indexers[0] as SignalLayerFixedFreqProbValLow;

          return res;
       }
       /// <summary>
       /// Same as the bounded overload with NaN sensor bounds.
       /// </summary>
       public static SignalFixedFreqProbVal CreateNewSignal(string name, string group, string FileNameMask, int pointsCntForFirstStore)
       {
          return CreateNewSignal(name, group, FileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
       }
       public static SignalFixedFreqProbVal CreateNewSignalMemoryBased(string name, string group)
       {
          return CreateNewSignalMemoryBased(name, group, double.NaN, double.NaN);
       }

       #region IDataSource

       /// <summary>
       /// Combines FixedFreqProbVal with the Memory flag when the signal is memory-based, so
       /// callers can test either bit.
       /// </summary>
       public override SignalType Type
       {
          get
          {
             SignalType res = SignalType.FixedFreqProbVal;
             if (this.IsMemoryBased)
                res |= SignalType.Memory;
             return res;
          }

       }

       #region IDataSourceGraph Members

       /// <summary>
       /// реальное (некорректированное) время первой точки сигнала
       /// </summary>
       public double StartTime
       {
          get { return _startTime; }
       }
       public double dT
       {
          get { return _dT; }
       }
       #endregion

       #region IDataSourceGraphWithProb Members

       /// <summary>
       /// Storage reports the last stored point as an index. This converts it to a time before
       /// passing it on; for example, with _startTime 10 and _dT 0.5, index 4 becomes 12.
       /// </summary>
       protected override void _OnFileStorageStorePage(double lastPointTime)
       {
          lastPointTime = _startTime + _dT * lastPointTime;
          base._OnFileStorageStorePage(lastPointTime);
       }
       #endregion

       /// <summary>
       /// Recomputes _dataRect under the write lock. An empty signal gets a zero rectangle and
       /// returns true without touching storage.
       /// </summary>
       protected override bool UpdateBoundsInfo()
       {
          bool signalRaisedFileReadFailedInThisMethodBeforeEvent = false;
          bool res = true; //так инициализируется для последующего
          using (new SetLockRW(_locker, SetLockRW.Access.Write))
          {
             if (PointsCnt == 0)
             {
                _dataRect = new RectD(0, 0, 0, 0);
                return true;
             }
             try
             {
                // Page unloading is blocked while layer data is read and released in finally, even
                // if the read throws.
                FileMapperCache.Inst.LockPageUnload();
                float minv, maxv;
                // Takes the value range from the top (coarsest) layer, which summarizes all points
                // with the fewest entries. The X span is computed from timing alone.
                _indexers[_indexers.Count - 1].GetDataRange(out minv, out maxv);
                _dataRect.Bottom = minv;
                _dataRect.Top = maxv;
                _dataRect.Left = _startTime;
                _dataRect.Right = _startTime + _dT * (PointsCnt - 1);
             }
             catch
             {
                // The read-fault event is raised only on the first transition into the fault
                // state, and only after the lock is released.
                signalRaisedFileReadFailedInThisMethodBeforeEvent = !_fileReadFault;
                _fileReadFault = true;
                res = false;
             }
             finally
             {
                FileMapperCache.Inst.UnlockPageUnload();
             }
          }
          if (signalRaisedFileReadFailedInThisMethodBeforeEvent)
             _RaiseFileReadFault();
          return res;
       }
       /// <summary>
       /// Appends 17 bytes after the base data: a flag byte of 1, then _startTime and _dT as 8-byte
       /// doubles in the machine's byte order. ApplyStoredConfig reads back exactly this layout.
       /// </summary>
       protected override void lowLayer_OnNeedAdditionalInfoForHeader(List<byte> exInfo)
       {
          base.lowLayer_OnNeedAdditionalInfoForHeader(exInfo);
          exInfo.Add((byte)(0 | (1 << 0)));
          exInfo.AddRange(BitConverter.GetBytes(_startTime));
          exInfo.AddRange(BitConverter.GetBytes(_dT));
       }
       /// <summary>
       /// Reads the 17-byte block written by lowLayer_OnNeedAdditionalInfoForHeader, advancing
       /// readPtr. It returns false for a short buffer, an unknown flag, invalid timing or a dT
       /// that is not positive.
       /// </summary>
       protected override bool ApplyStoredConfig(byte[] storedExData, ref int readPtr)
       {
          bool res = base.ApplyStoredConfig(storedExData, ref readPtr);
          if (storedExData.Length < readPtr + 1 + 16) return false;
          byte flags = storedExData[readPtr++];
          if (flags == 0 || flags > 1) return false;
          if (flags == 1 && storedExData.Length < readPtr + 16) return false;
          _startTime = BitConverter.ToDouble(storedExData, readPtr); readPtr += 8;
          _dT = BitConverter.ToDouble(storedExData, readPtr); readPtr += 8;
          if (!Check.Valid(_startTime) || !Check.Valid(_dT))
             return false;
          if (_dT <= 0)
             return false;
          // Propagates timing to every layer. Each layer's step is _dT times the compressions of
          // all layers below it. With _dT 0.001 and a compression of 20 per layer, layers get
          // 0.001, 0.02 and 0.4.
          double tempDt = _dT;
          foreach (SignalLayerFixedFreq ind in _indexers)
          {
             ind.StartTime = _startTime;
             ind.dT = tempDt;
             tempDt *= ind.GetIndexCompression();
          }
          // If its own block is valid, the result is whatever the base class reported.
          return res;
       }

       /// <summary>
       /// Adapter for plain graph samples: it fetches probability samples and keeps only X, min and
       /// max. data is resized to the fetched length even when the fetch fails.
       /// </summary>
       public override bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
       {
          GraphSampleProb[] tempGraphData = new GraphSampleProb[0];
          bool res = GetGraphData(xAxis, ref tempGraphData, asyncAbort);
          if (data == null || data.Length != tempGraphData.Length)
             Array.Resize(ref data, tempGraphData.Length);
          if (!res)
             return false;
          for (int i = 0; i < tempGraphData.Length; i++)
             data[i] = new GraphSample(tempGraphData[i].ScreenPosX, tempGraphData[i].MinPoint, tempGraphData[i].MaxPoint);
          return true;
       }
       #endregion

       #region IDataSourceGraphWithProb
       /// <summary>
       /// Fills data for the current axis from the layer whose step best matches one pixel. On
       /// failure or abort data is emptied in finally, and a first read fault raises its event
       /// after the lock is released.
       /// </summary>
       public bool GetGraphData(IAxis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort)
       {
          bool signalRaisedFileReadFailedInThisMethodBeforeEvent = false;
          bool ret = true;
          try
          {
             using(new SetLockRW(_locker, SetLockRW.Access.Read))
             {
                int mapCount = xAxis.Length;
                List<GraphSampleProb> list = new List<GraphSampleProb>(mapCount);

                // A disposed axis, a zero-width range or zero pixels returns success with no
                // samples.
                if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue || mapCount == 0)
                   return true; // ошибки нет, но и данных нет
                
                if (_indexers.Count <= 0)
                   return true;

                FileMapperCache.Inst.LockPageUnload();
                try
                {
                   double pixelWeight = xAxis.GetPixelWeight(0);
                   // If the first and last pixel weights differ, the axis is not linear. It
                   // returns without data, and finally empties data because ret is false.
                   if (xAxis.GetPixelWeight(xAxis.Length - 1) != pixelWeight)
                   {// axis is not stable
                      ret = false;
                      FileMapperCache.Inst.UnlockPageUnload();
                      return true; // ошибки нет, но и данных нет
                   }
                   // точек на 1 пиксел * дробь точек
                   // если 1 по формуле, значит шаг дискретизации совпадает с пикселем
                   // если меньше 1 - по нашим данным шаг меньше пикселя, то есть в таком представлении мы можем отобразить даже промежуточные точки, которые лежат между данными
                   // значит, надо брать точки слоя с малым процентом сжатия = нулевой слой
                   double maxZoomRatio = pixelWeight / _dT;
                   // Each pass divides by the next layer's compression, so after index ind the
                   // ratio is pixelWeight divided by layer ind+1's step. The loop stops at the
                   // first layer whose successor is coarser than a pixel. With a 0.001 step,
                   // compression 20 and a pixel of 0.5: 25 and then 1.25 continue, and 0.0625
                   // stops at layer 2, whose 0.4 step fits in a pixel.
                   int ind = 0;
                   for (; ind < _indexers.Count - 1; ind++)
                   {
                      maxZoomRatio /= _indexers[ind].GetIndexCompression();
                      if (maxZoomRatio < 1)
                         break;
                   }

                   // If no ratio drops below 1, ind ends at the top layer.
                   _indexers[ind].GetGraphData(xAxis, this.XAxisAdditionalOffset, asyncAbort, ref list);

                   ret = true;
                   Array.Resize(ref data, list.Count);
                   list.CopyTo(data, 0);
                   Transform.ListTransform(data);
                }
                catch
                {
                   signalRaisedFileReadFailedInThisMethodBeforeEvent = !_fileReadFault;
                   _fileReadFault = true;
                   ret = false;
                }
                FileMapperCache.Inst.UnlockPageUnload();
                // A request aborted while running reports failure even if the data was read.
                ret &= !asyncAbort.Aborted;
                return ret;
             }
          }
          finally
          {
             if (!ret)
                Array.Resize(ref data, 0);
             if (signalRaisedFileReadFailedInThisMethodBeforeEvent)
                _RaiseFileReadFault();
          }
       }
       #endregion

       #region IDataSourceTable Members
       /// <summary>
       /// Plain table requests read averaged values.
       /// </summary>
       public override bool GetTableData(long index, int count, ref DataSample[] data)
       {
          return GetTableData(index, count, RequestGoal.Average, ref data);
       }
       #endregion

       #region IDataSourceTableProb
       /// <summary>
       /// Reads count points from index through layer 0 under the read lock. An index below 0 or
       /// past PointsCnt yields an empty array and true. Index equal to PointsCnt clamps count to
       /// 0. A range running past the end is clamped; for example, index 95, count 10 with 100
       /// points reads 5.
       /// </summary>
       public bool GetTableData(long index, int count, RequestGoal valueType, ref DataSample[] data)
       {
          bool ret = true;
          bool raisedFileReadFaultInSignal = false;

          using (new SetLockRW(_locker, SetLockRW.Access.Read))
          {
             data = null;
             if (index < 0 || index > PointsCnt)
             {
                if (data == null)
                   data = new DataSample[0];
                else if (data.Length != 0)
                   Array.Resize(ref data, 0);
                return true;
             }
             if (index + count > PointsCnt)
                count = (int)(PointsCnt - index);

             FileMapperCache.Inst.LockPageUnload();
             try
             {
                // Always reads layer 0, so every row is a real point rather than a summary.
                ret &= _GetMyLowIndexer().GetTableData(index, count, XAxisAdditionalOffset, valueType, ref data);
             }
             catch
             {
                ret = false;
                raisedFileReadFaultInSignal = !_fileReadFault;
                _fileReadFault = true;
             }
             FileMapperCache.Inst.UnlockPageUnload();
             // The transform is applied only to successful reads, and only when one is configured.
             if (ret && !Transform.IsEmpty())
                Transform.ListTransform(data);
          }
          if (raisedFileReadFaultInSignal)
              _RaiseFileReadFault();
          return ret;
       }
       /// <summary>
       /// Same range handling as the RequestGoal overload, but it returns full probability samples.
       /// </summary>
       public bool GetTableData(long index, int count, ref DataSampleProb[] data)
       {
          bool ret = true;
          bool raisedFileReadFaultInSignal = false;

          using (new SetLockRW(_locker, SetLockRW.Access.Read))
          {
             data = null;
             if (index < 0 || index > PointsCnt)
             {
                if (data == null)
                   data = new DataSampleProb[0];
                else if (data.Length != 0)
                   Array.Resize<DataSampleProb>(ref data, 0);
                return true;
             }
             if (index + count > PointsCnt)
                count = (int)(PointsCnt - index);

             FileMapperCache.Inst.LockPageUnload();
             try
             {
                ret &= _GetMyLowIndexer().GetTableData(index, count, XAxisAdditionalOffset, ref data);
             }
             catch
             {
                ret = false;
                raisedFileReadFaultInSignal = !_fileReadFault;
                _fileReadFault = true;
             }
             FileMapperCache.Inst.UnlockPageUnload();
             if (ret && !Transform.IsEmpty())
                Transform.ListTransform(data);
          }
          if (raisedFileReadFaultInSignal)
             _RaiseFileReadFault();
          return ret;
       }
       #endregion

       #region IDataSourceWithProbPoint Members

       /// <summary>
       /// Indices past the end are clamped to the last point. The returned time does not include
       /// XAxisAdditionalOffset, unlike the times FindPointByX compares against.
       /// </summary>
       public override double GetPointTime(long nIndex, bool assumeOptimizedLockCall)
       {
          if (nIndex >= PointsCnt)
             nIndex = PointsCnt - 1;
          
          return _startTime + nIndex * _dT;
       }
       /// <summary>
       /// Returns the index of the first point whose shifted time is at or after x, clamped to
       /// 0..PointsCnt. With start 10, dT 0.5 and no offset: x 11.2 gives ceil(2.4) = 3, and x 11.0
       /// gives 2. The two checks that follow correct an index pushed one step off by
       /// floating-point rounding.
       /// </summary>
       public override long FindPointByX(double x)
       {
          long ind = (long)Math.Min(Math.Ceiling((x - (this.XAxisAdditionalOffset + _startTime)) / _dT), PointsCnt);
          if (ind <= 0)
             return 0;
          if (ind >= PointsCnt)
             return PointsCnt;
          if (_startTime + this.XAxisAdditionalOffset + ind * _dT < x)
             return ind + 1;
          if (_startTime + this.XAxisAdditionalOffset + (ind - 1) * _dT >= x)
             return ind - 1;
          return ind;
       }
       #endregion

       /// <summary>
       /// Uses lock(this) rather than _locker, so it can be called both inside and outside the
       /// reader/writer lock.
       /// </summary>
       private SignalLayerFixedFreqProbValLow _GetMyLowIndexer()
       {
          lock (this)
          {
             if (_MyLowIndexer == null)
                _MyLowIndexer = _indexers[0] as SignalLayerFixedFreqProbValLow;
          }
          return _MyLowIndexer;
       }

       /// <summary>
       /// Добавить сэмплы к сигналу
       /// </summary>
       /// <param name="startTime">Время первого элемента сэмпла.</param>
       /// <param name="dT">Шаг времени между элементами сэмпла</param>
       /// <param name="sample">Сэмпл для добавления к сигналу</param>
       /// <returns>Количество сэмплов, удачно добавленных к сигналу.</returns>
       public uint AddSamples(double startTime, double dT, DataSampleFixProb sample)
       {
          List<DataSampleFixProb> lst = new List<DataSampleFixProb>(1);
          lst.Add(sample);
          return AddSamples(startTime, dT, lst);
       }

       /// <summary>
       /// Without explicit timing, samples are accepted only if the signal already has reference
       /// timing.
       /// </summary>
       public uint AddSamples(DataSampleFixProb sample)
       {
          List<DataSampleFixProb> lst = new List<DataSampleFixProb>(1);
          lst.Add(sample);
          return AddSamples(double.NaN, double.NaN, lst);
       }

       public uint AddSamples(List<DataSampleFixProb> samples)
       {
          return AddSamples(double.NaN, double.NaN, samples);
       }

       /// <summary>
       /// Добавить сэмплы к сигналу
       /// </summary>
       /// <param name="startTime">Время первой точки [сек]</param>
       /// <param name="dT">Шаг по времени между идущими подряд точками.</param>
       /// <param name="samples">Вектор точек для добавления нового сэмпла.</param>
       /// <returns>Число успешно добавленных точек.</returns>
       public uint AddSamples(double startTime, double dT, List<DataSampleFixProb> samples)
       {
          uint res = 0;
          bool signalRaisedFileWriteFailedInThisMethodBeforeEvent = false;
          bool signalRaisedFileWriteRestoredInThisMethodBeforeEvent = false;
          bool signalRaisedFileReadFailedInThisMethodBeforeEvent = false;

          using (new SetLockRW(_locker, SetLockRW.Access.Write))
          {
             if (_disposed)
                return 0;

             // запоминаем наличие опорных данных до добавления, потому что после добавления они уже могут появиться
             bool hasReference = Check.Valid(_startTime) && Check.Valid(_dT);

             // в сигнал добавляем только если время и бездискретовые данные полностью корректны
             bool has_indicated = Check.Valid(startTime) && Check.Valid(dT);
             // Layer 0's point count before this call; the packet uses it as the position of its
             // first new sample.
             long _PointsCnt = _indexers[0].FullPointsCnt;
             // Supplied timing replaces the reference only when none exists or the signal is
             // empty. Otherwise it is ignored and the new points continue the existing timeline.
             // This happens before the empty-list check, so an empty list can still set the
             // timing.
             if (has_indicated)
             {
                if (!hasReference || _PointsCnt == 0)
                {
                   _startTime = startTime;
                   _dT = dT;
                }
             }
             else if (!hasReference)
             {
                // данные добавить нельзя
                return 0;
             }
             if (samples.Count == 0)
                return 0;

             // если раньше точек не было, надо прибинтовать к текущему моменту левый bound новых точек
             if (_indexers[0].FullPointsCnt == 0)
             {
                _dataRect.Top = _dataRect.Bottom = double.NaN;
                _dataRect.Left = _startTime;
             }

             // Discontinuity markers are skipped so they do not widen the value range.
             for (int i = 0; i < samples.Count; i++)
                if (!samples[i].IsDiscontinuity)
                {
                   if (double.IsNaN(_dataRect.Top) || samples[i].ValueMax > _dataRect.Top)
                      _dataRect.Top = samples[i].ValueMax;
                   if (double.IsNaN(_dataRect.Bottom) || samples[i].ValueMin < _dataRect.Bottom)
                      _dataRect.Bottom = samples[i].ValueMin;
                }

             try
             {
                // A false return from layer 0 marks a write fault, and a later true return clears
                // it; each transition raises its event once. The samples still count as added in
                // either case.
                if (!_GetMyLowIndexer().AddSamples(new DataPacket_DataSampleFixProb(_startTime, _dT, _PointsCnt, samples), _indexers))
                {
                   if (!_fileWriteFault)
                   {
                      _fileWriteFault = true;
                      signalRaisedFileWriteFailedInThisMethodBeforeEvent = true;
                   }
                }
                else
                {
                   if (_fileWriteFault)
                   {
                      _fileWriteFault = false;
                      signalRaisedFileWriteRestoredInThisMethodBeforeEvent = true;

                   }
                }


                // The right edge is recomputed from layer 0's count after the append.
                _dataRect.Right = _startTime + _dT * (_indexers[0].FullPointsCnt - 1);
                res += (uint)samples.Count;

             }
             catch
             {
                signalRaisedFileReadFailedInThisMethodBeforeEvent = !_fileReadFault;
                _fileReadFault = true;
             }
          }
          _RaiseDataChanged();
          if (signalRaisedFileReadFailedInThisMethodBeforeEvent)
             _RaiseFileReadFault();

          if (signalRaisedFileWriteFailedInThisMethodBeforeEvent)
             _RaiseFileWriteFault();
          else if (signalRaisedFileWriteRestoredInThisMethodBeforeEvent)
             _RaiseFileWriteRestored();

          return res;
       }


       /// <summary>
       /// Progress callback; returning false stops VerifyIndexers early without error.
       /// </summary>
       public delegate bool VerifyIndexerProgressDelegate(long nVerifiedPointsCnt);
       /// <summary>
       /// Проверяет корректность индексеров, по нижнему слою. Если проверка не прошла, кидает эксепт.
       /// </summary>
       /// <param name="progressFunc">Функция информирования о прогрессе проверки.</param>
       public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc)
       {
          SignalLayerFixedFreqProbValLow mylow = _GetMyLowIndexer();
          SignalLayerFixedFreqProbValIndexer[] highInd = new SignalLayerFixedFreqProbValIndexer[_indexers.Count];
          for (int i = 1; i < _indexers.Count; i++)
             highInd[i] = _indexers[i] as SignalLayerFixedFreqProbValIndexer;
          DataRangeFixProb[] ranges = new DataRangeFixProb[_indexers.Count];

          for (int i = 0; i < _indexers.Count; i++)
             ranges[i] = DataRangeFixProb.CreateNaN();
          long baseInd = 0;

          // ranges[i] accumulates the summary being rebuilt for one entry of layer i+1. highInd[0]
          // stays null because layer 0 is mylow.
          ranges[0] = DataRangeFixProb.CreateNaN();

          bool signalRaisedFileReadFailedInThisMethodBeforeEvent = false;

          try
          {
             // Every 1,000,000 points the page-unload lock is briefly released so the cache can
             // evict pages, and progress is reported.
             long nextProgressIndex = Math.Min(1000000, mylow.FullPointsCnt);

             FileMapperCache.Inst.LockPageUnload();
             while (baseInd < mylow.FullPointsCnt)
             {
                if (baseInd >= nextProgressIndex)
                {
                   FileMapperCache.Inst.UnlockPageUnload();
                   FileMapperCache.Inst.LockPageUnload();
                   nextProgressIndex = Math.Min(nextProgressIndex + 1000000, mylow.FullPointsCnt);
                   if (progressFunc != null)
                      if (!progressFunc(baseInd))
                         return;
                }

                // Collects one group of layer-0 points. The group is shorter only at the end of
                // the signal.
                for (long i = 0; i < mylow.GetIndexCompression(); i++)
                {
                   DataSampleFixProb tempSamp = mylow.GetSample(baseInd, true);
                   ranges[0].Union(_startTime + _dT * baseInd, ref tempSamp);

                   baseInd++;
                   if (baseInd >= mylow.FullPointsCnt)
                      break;
                }
                // Index in layer 1 of the entry that summarizes the group just collected.
                long lowerInd = (baseInd - 1) / mylow.GetIndexCompression();

                // ранги - для текущего суммируем init_ranges.GetMin, Max, Avg
                int indIndex = 0;
                while (indIndex + 1 < highInd.Length)
                {
                   DataRangeFixProb curLow = highInd[indIndex + 1].GetRangeX(lowerInd);

                   if (curLow.MaxSample.Time != ranges[indIndex].MaxSample.Time
                      || curLow.MaxSample.Value != ranges[indIndex].MaxSample.Value
                      || curLow.MinSample.Time != ranges[indIndex].MinSample.Time
                      || curLow.MinSample.Value != ranges[indIndex].MinSample.Value
                      || curLow.Average != ranges[indIndex].Average)
                   {
                      throw new Exception(string.Format(SignalLocalization.localiz_RstrWrn_PartlyDamagedIndexer.GetTranslation(), baseInd));
                   }

                   ranges[indIndex + 1].Union(ref curLow);

                   // проверка дальнейших индексеров на корректность
                   if (baseInd < mylow.FullPointsCnt && (lowerInd + 1) % highInd[indIndex + 1].GetIndexCompression() != 0)
                      break;
                   lowerInd = lowerInd / highInd[indIndex + 1].GetIndexCompression();

                   indIndex++;
                }
                // Resets only the ranges whose entries have just been verified; the higher ranges
                // keep accumulating.
                for (; indIndex >= 0; indIndex--)
                   ranges[indIndex] = DataRangeFixProb.CreateNaN();
             }
          }
          catch
          {
             signalRaisedFileReadFailedInThisMethodBeforeEvent = !_fileReadFault;
             _fileReadFault = true;
             throw;
          }
          finally
          {
             FileMapperCache.Inst.UnlockPageUnload();
             if (signalRaisedFileReadFailedInThisMethodBeforeEvent)
                _RaiseFileReadFault();
          }
       }

       /// <summary>
       /// Imports into an empty signal only. If AppendFromFile throws, every layer is disposed and
       /// removed, and the files listed in UsedFiles (captured before disposal) are deleted,
       /// ignoring delete errors. The original exception is then rethrown.
       /// </summary>
       public override AddSamplesResult ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine)
       {
          if (this.PointsCnt > 0)
          {
             logLine = SignalLocalization.localiz_RstrErr_InvalidDestSignal.GetTranslation();
             throw new Exception(logLine);
          }
          AddSamplesResult res;
          try
          {
             res = AppendFromFile(sourcePathAndFileMask, restoreProgressUpdate, out logLine);
          }
          catch
          {
             List<string> fName = this.UsedFiles;
             using (new SetLockRW(_locker, SetLockRW.Access.Write))
             {
                foreach (SignalLayerFixedFreq ind in _indexers)
                   ind.Dispose();
                _indexers.Clear();
             }
             foreach (string s in fName)
                try
                {
                   File.Delete(s);
                }
                catch
                {
                }
             throw;
          }
          // An import that added nothing is an error unless allowEmptyFile is set.
          if (res.SamplesAdded == 0 && !allowEmptyFile)
             throw new Exception(SignalLocalization.localiz_RstrErr_EmptySignalFile.GetTranslation());
          return res;
       }
       
       /// <summary>
       /// Добавляет к сигналу точки, прочитанные из файла сигнала.
       /// </summary>
       public override AddSamplesResult AppendFromFile(string sourcePathAndFileMask, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine)
       {
          bool atLeastOneNotRestored = false;
          FileMapperStorage_DataSampleFixProb tempStor = null;
          bool lockCalled = false;
          AddSamplesResult res = new AddSamplesResult();
          logLine = "";
          try
          {
             // Each {0} placeholder in the mask is prefixed with 0 before the storage is opened.
             sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}");
             long flags;
             byte[] exData;
             tempStor = FileMapperStorage<DataSampleFixProb, FileMapperStorage_DataSampleFixProb>.OpenStorageForRestore(sourcePathAndFileMask, out flags, out exData);
             // извлекаем данные из файла сигнала
             int exDataReadIndex = 0;
             // A damaged or over-long header is only logged, provided valid positive timing was
             // read; otherwise the append aborts.
             if (!ApplyStoredConfig(exData, ref exDataReadIndex) || exDataReadIndex != exData.Length)
             {
                logLine = String.Format(SignalLocalization.localiz_RstrErr_HeaderDamaged.GetTranslation(), Name);
                if (!Check.Valid(_startTime) || !Check.Valid(_dT) || _dT <= 0)
                   throw new Exception(logLine);
             }
             if (flags != 0)
                atLeastOneNotRestored = true;

             // добавляем точки в сигнал
             long sampleCnt = tempStor.PointsCnt;
             if (sampleCnt > 0)
             {
                long lastProgressIndex = 0;
                long copied = 0;
                // Capacity equals the 100000-point chunk size used below.
                List<DataSampleFixProb> pointsToCopy = new List<DataSampleFixProb>(20000 * (100000 / 20000));

                FileMapperCache.Inst.LockPageUnload();
                lockCalled = true;

                FileMapperStorage<DataSampleFixProb, FileMapperStorage_DataSampleFixProb>.PointerInFile tempP = tempStor.GetPointIterator(0);
                while (copied < sampleCnt)
                {
                   // When the page-unload lock is taken again for a new chunk, the iterator must
                   // be refreshed, because the cache may have moved pages while it was released.
                   if (!lockCalled)
                   {
                      FileMapperCache.Inst.LockPageUnload();
                      lockCalled = true;
                      tempP.UpdatePointerAfterCacheOptimize();
                   }
                   // Reads at most 100000 points per chunk. A failed read or move shrinks
                   // sampleCnt to the number copied so far, which ends the loop.
                   long pointsCntInPimpl = Math.Min(100000, sampleCnt - copied);

                   pointsToCopy.Clear();
                   DataSampleFixProb curSample = DataSampleFixProb.Discontinuity;
                   Exception toThrowEx = null;
                   try
                   {
                      for (long i = 0; i < pointsCntInPimpl; i++)
                      {
                         if (!tempP.GetCurPoint(ref curSample))
                         {
                            sampleCnt = copied;
                            break;
                         }
                         pointsToCopy.Add(curSample);

                         copied++;
                         if (!tempP.MoveNext())
                         {
                            sampleCnt = copied;
                            break;
                         }
                      }
                   }
                   catch (Exception e)
                   {
                      toThrowEx = e;
                   }
                   // The lock is released before AddSamples, so it is never held across the
                   // signal's own write lock.
                   FileMapperCache.Inst.UnlockPageUnload();
                   lockCalled = false;

                   long addedPointsCnt = this.AddSamples(pointsToCopy);

                   if (addedPointsCnt != pointsCntInPimpl)
                      atLeastOneNotRestored = true;

                   res.SamplesAdded += addedPointsCnt;

                   // информируем о прогрессе возвращалкой вызова
                   long curSize = copied*DataSampleProb.SizeOfStatic();
                   // Progress is reported in bytes, roughly every 2,000,000 bytes copied.
                   if (curSize - lastProgressIndex > 2 * 1000 * 1000)
                   {
                      lastProgressIndex = curSize;
                      if (restoreProgressUpdate != null)
                         restoreProgressUpdate.Invoke(curSize);
                   }
                   if (toThrowEx != null)
                      throw toThrowEx;
                }
             }
             // The stored flags value is subtracted from the stored point count to get the count
             // expected back. The log notes whether fewer or more points were added than that.
             long pointsNotRestoredCount = tempStor.PointsCnt - flags;
             if (atLeastOneNotRestored || pointsNotRestoredCount != res.SamplesAdded)
             {
                if (logLine.Length > 0)
                   logLine += "\r\n";
                logLine += string.Format(SignalLocalization.localiz_RstrInf_SignalRestored.GetTranslation(), Name);

                if (pointsNotRestoredCount != res.SamplesAdded)
                {
                   if (pointsNotRestoredCount > res.SamplesAdded)
                      logLine += "(" + string.Format(SignalLocalization.localiz_RstrInf_NotRestorablePointsInfo.GetTranslation(), pointsNotRestoredCount - res.SamplesAdded) + ")";
                   else
                      logLine += "(" + string.Format(SignalLocalization.localiz_RstrInf_AdditionalRestoredPointsInfo.GetTranslation(), res.SamplesAdded - pointsNotRestoredCount) + ")";
                }
             }
          }
          finally
          {
             // On any exit the page-unload lock is released if it is still held, and the source
             // storage is disposed.
             if (lockCalled)
                FileMapperCache.Inst.UnlockPageUnload();
             lockCalled = false;
             if (tempStor != null)
                tempStor.Dispose();
          }
          return res;
       }
    }
}
