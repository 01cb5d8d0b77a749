using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace GraphComponent.Signal
{
	/// <summary>
	/// Класс-индексатор для потока данных парных сэмплов
	/// </summary>
	public class SignalLayerFixedFreqProbValIndexer : SignalLayerFixedFreq
	{
		/// <summary>
		/// Storage for this layer; each stored point is a range that condenses up to twenty points
		/// of the layer below.
		/// </summary>
		readonly FileMapperStorage_DataRangeFixProb _storage;

		protected override FileMapperStorage _Storage { get { return _storage; } }


		/// <summary>
		/// величина, в которую раз сжимается изображение нижнего уровня
		/// </summary>
		readonly long LayerMultiplicator;

		/// <summary>
		/// использует ли нижний уровень вероятностные сэмплы
		/// </summary>
		readonly bool _lowLayerUsesProbSamples;

		/// <summary>
		/// На сколько пикселей до конца до конца изображения нижнего уровня мы дошли
		/// </summary>
		int LastPointCompress;

		readonly SignalLayerFixedFreq _prevLevelIndexer;



		/// <summary>
		/// Builds the layer above previousIndexer, so its index is one higher. CreateMemoryBased,
		/// CreateNew, OpenWrite and OpenRead each assign a storage; any other reason leaves it null
		/// and the handler subscription at the end throws.
		/// </summary>
		internal SignalLayerFixedFreqProbValIndexer(string FileNameMask, SignalLayerFixedFreq previousIndexer, LoadReason reason, bool lowLayerUsesProbSamples, 
            int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
            : base(FileNameMask, previousIndexer.ThisIndexerIndex + 1, pointsCntBeforeFirstStore, errReger)
		{
			_lowLayerUsesProbSamples = lowLayerUsesProbSamples;
			this._prevLevelIndexer = previousIndexer;
			// Running compression relative to the layer below. When the layer below is itself an
			// upper layer, its own multiplier is folded in.
			this.LayerMultiplicator = previousIndexer.GetIndexCompression();
			if (this._prevLevelIndexer is SignalLayerFixedFreqProbValIndexer)
				this.LayerMultiplicator *= ((SignalLayerFixedFreqProbValIndexer)this._prevLevelIndexer).LayerMultiplicator;

			// обработка случая, когда требуется создать индексатор в памяти
			if (reason == LoadReason.CreateMemoryBased)
			{
				this._storage = FileMapperStorage_DataRangeFixProb.CreateNewMemoryStorage();
			}
			else if (reason == LoadReason.CreateNew)
			{
				// The layer index goes in front of the "{0}" placeholder and the placeholder is
				// kept for the storage. Example: mask "sig{0}" at layer 2 becomes "sig2{0}".
				string newFileName = this.FileNameMask.Replace("{0}", this.ThisIndexerIndex.ToString("0") + "{0}");
				SignalType newSignalType = SignalType.FixedFreq | SignalType.ProbabilityRanges | SignalType.UpperIndexer;
				if (lowLayerUsesProbSamples)
					newSignalType |= SignalType.ProbabilitySamples;
				else
					newSignalType |= SignalType.SingleValues;

                Exception createException;
				this._storage = FileMapperStorage_DataRangeFixProb.CreateNewFileMappingStorage(
					newFileName,
					newSignalType,
					pointsCntBeforeFirstStore,
                    out createException);
                // A creation failure is only reported, not thrown, and construction carries on
                // with whatever storage was returned.
                if (createException != null && errReger != null)
                    errReger.RaiseFileAccessError(this, createException);
			}
			else if (reason == LoadReason.OpenWrite)
			{
				string newFileName = this.FileNameMask.Replace("{0}", this.ThisIndexerIndex.ToString("0") + "{0}");
				SignalType newSignalType = SignalType.FixedFreq | SignalType.ProbabilityRanges | SignalType.UpperIndexer;
				if (lowLayerUsesProbSamples)
					newSignalType |= SignalType.ProbabilitySamples;
				else
					newSignalType |= SignalType.SingleValues;

				this._storage = FileMapperStorage_DataRangeFixProb.OpenMappingStorage(
					newFileName,
					true,
					newSignalType,
					pointsCntBeforeFirstStore);
			}
			else if (reason == LoadReason.OpenRead)
			{
				string newFileName = this.FileNameMask.Replace("{0}", this.ThisIndexerIndex.ToString("0") + "{0}");
				SignalType newSignalType = SignalType.FixedFreq | SignalType.ProbabilityRanges | SignalType.UpperIndexer;
				if (lowLayerUsesProbSamples)
					newSignalType |= SignalType.ProbabilitySamples;
				else
					newSignalType |= SignalType.SingleValues;

				// A read-only open passes 0 as the point count before the first store, since
				// nothing will be appended.
				this._storage = FileMapperStorage_DataRangeFixProb.OpenMappingStorage(
					newFileName,
					false,
					newSignalType,
					0);
			}
			// endif

			// Проверим, как надо заполнить кеширующие поля
			if (reason == LoadReason.OpenRead || reason == LoadReason.OpenWrite)
			{
				// An opened layer must agree with the layer below: ceil(lower count / 20) points.
				// Example: 45 lower points give 2 full groups plus a partial group of 5, so 3
				// points are expected and LastPointCompress is 5.
				LastPointCompress = (int)(previousIndexer.ThisIndexerPointsCnt % 20L);
				long ptsCnt = previousIndexer.ThisIndexerPointsCnt / 20L;
				if (LastPointCompress > 0)
					ptsCnt++;
				// A mismatch means the two files are out of step, and loading is refused.
				if (ptsCnt != this.ThisIndexerPointsCnt)
					throw new InvalidOperationException(LocalizableResources.GetString("Sig_Err_IndexerLoadFailed"));
			}
			// endif

			this._storage.OnNeedAdditionalInfoForHeader += new FileMapperStorage.delegOnNeedAdditionalInfoForHeader(_storage_OnNeedAdditionalInfoForHeader);
			this._storage.OnFileAccessError += new delegOnFileAccessError(_storage_OnFileAccessError);
		}



		/// <summary>
		/// Always reports the point count of the lowest layer, reached through the chain.
		/// </summary>
		public override long FullPointsCnt
		{
			get { return this._prevLevelIndexer.FullPointsCnt; }
		}


		/// <summary>
		/// Appends lower-layer ranges in groups of twenty. The first few samples top up the last,
		/// partial group. When this is the top layer and it reaches 20000 points, it spawns a new
		/// upper layer.
		/// </summary>
		internal override bool AddSamples(DataPacketFixedFreq samples, List<SignalLayerFixedFreq> Indexers)
		{
			if (samples.PointsCnt == 0)
				return true;

			// На входе - массив значений. Нам надо вычислить начальные/конечные точки для этих значений и добавить их
			int indexInSource = 0; // индекс первой точки, по которой мы считаем диапазон
			if (ThisIndexerPointsCnt == 0)
			{
				// Time origin and step are fixed on the first append. The step is the lower step
				// times the lower layer's compression.
				this._startTime = samples.StartTime;
				this._dT = samples.dT * this._prevLevelIndexer.GetIndexCompression();
			} // endif

			// Проверим необходимость слияния последнего значения в уже имеющейся точкой в индексаторе
			if (LastPointCompress > 0)
			{
				// Сравниваем текущую последнюю точку с входным значением
				int minCountOfNewPointsToTake = (int)(20 - LastPointCompress);
                // С учетом того, что может прийти всего компоненты, которые не образуют точку целиком
                indexInSource = Math.Min(minCountOfNewPointsToTake, samples.PointsCnt);

                DataRangeFixProb rng = samples.GetRange(0, indexInSource);
				// The partial tail is merged into the last stored point and passed up through
				// every higher layer by ModifyLastSample.
				ModifyLastSample(rng, Indexers);
				// If the group is still short of twenty, every input point was used. Nothing new
				// is appended at any layer.
				if (indexInSource + LastPointCompress < 20)
				{
					// не хватит, чтоб обновить верхние слои - больше не будет ничего добавлено, выходим
					LastPointCompress += indexInSource;
					return true;
				}
				LastPointCompress = 0;
			} // endif
			
			// Продолжим добавлять значения в индексатор
			if (indexInSource == samples.PointsCnt)
				return true;

			// One range per twenty input points; the extra slot covers a trailing partial group.
			List<DataRangeFixProb> rangesForAppending = new List<DataRangeFixProb>(samples.PointsCnt / (int)GetIndexCompression() + 1);
			while (indexInSource < samples.PointsCnt)
			{
				int ptsCnt = Math.Min(20, samples.PointsCnt - indexInSource);
				DataRangeFixProb rng = samples.GetRange(indexInSource, ptsCnt);

				rangesForAppending.Add(rng);

				indexInSource += ptsCnt;
                // Records how full the last appended group is. It stays 0 when every group is
                // full.
                LastPointCompress = (LastPointCompress + ptsCnt) % 20;
			} // endwhile

            bool res = _storage.AddPoints(rangesForAppending);

            // A layer already exists above, so only the new ranges go to it; the new-layer logic
            // below runs only on the top layer.
            if (Indexers.Count > ThisIndexerIndex + 1)
            {
                // Обновляем более верхний индексатор
                res &= Indexers[ThisIndexerIndex + 1].AddSamples(
                    new DataPacket_DataRangeFixProb(samples.StartTime, _dT, rangesForAppending), Indexers);
                return res;
            }

            // Below 20000 points, the chart can still be drawn from this layer without a coarser
            // one.
            if (_storage.PointsCnt < 20000L)
                return res;

            List<DataRangeFixProb> lastValues = new List<DataRangeFixProb>((int)_storage.PointsCnt);

            // Выгрузим текущий последний пакет данных
            int pointsToRead = (int)_storage.PointsCnt - rangesForAppending.Count;
            if (pointsToRead > 0)
            {
                // Чтобы кэша не выгрузил файл, где у меня держится итератор
                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    FileMapperStorage_DataRangeFixProb.PointerInFile iter = _storage.GetPointIterator( 0);
                    DataRangeFixProb val = default(DataRangeFixProb);
                    if (!iter.GetCurPoint(ref val))
                        throw new FileLoadException();
                    lastValues.Add(val);
                    for (int i = 1; i < pointsToRead; i++)
                    {
                        if (!iter.GetNextPoint(ref val))
                            throw new FileLoadException();
                        lastValues.Add(val);
                    } // endfor
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            } // endif
            // lastValues now holds the whole layer in order, which seeds the new layer.
            lastValues.AddRange(rangesForAppending);
            SignalLayerFixedFreqProbValIndexer newIndexer;
            // The new layer stays in memory if this one does. Otherwise it is file-based, and its
            // threshold before the first store is divided by the same factor of twenty.
            if (_storage.CurMode == FileMapperStorage.StorageModeEx.MemoryMemory)
                newIndexer = new SignalLayerFixedFreqProbValIndexer("", this, LoadReason.CreateMemoryBased, _lowLayerUsesProbSamples, 0, _fileAccessErrRegistrator);
            else
                newIndexer = new SignalLayerFixedFreqProbValIndexer(FileNameMask, this, LoadReason.CreateNew, _lowLayerUsesProbSamples, _PointsCntBeforeFirstStore / 20, _fileAccessErrRegistrator);

            // The new layer must be in the list before AddSamples, which looks it up by
            // ThisIndexerIndex + 1.
            Indexers.Add(newIndexer);

            res &= newIndexer.AddSamples(new DataPacket_DataRangeFixProb(_startTime, _dT, lastValues), Indexers);

			return res;

		} // end of AddSamples

		/// <summary>
		/// Merges NewLastSample into the last stored range by Union, then passes the same sample,
		/// not the merged result, to the layer above.
		/// </summary>
		internal override void ModifyLastSample(DataRangeFixProb NewLastSample, List<SignalLayerFixedFreq> Indexers)
		{
			// получаем последнюю точку и корректируем её
			byte[] storedLastPercent;
			SignalType storeSignalType;
			long pointsCntControl;
			// storedLastPercent is reused as the write buffer, so GetAsByte overwrites it in place
			// at the same size.
			storedLastPercent = _storage.GetLastPoint(out storeSignalType, out pointsCntControl);
			DataRangeFixProb actLastPercent = new DataRangeFixProb(storedLastPercent);
			actLastPercent.Union(ref NewLastSample);
			actLastPercent.GetAsByte(ref storedLastPercent, 0);
			_storage.ModifyLastPoint(storedLastPercent);

			// Обновляем более верхний индексатор
			if (Indexers.Count > ThisIndexerIndex + 1)
				Indexers[ThisIndexerIndex + 1].ModifyLastSample(NewLastSample, Indexers);
		}

		internal DataRangeFixProb GetRangeX(long index)
		{
			FileMapperStorage_DataRangeFixProb.PointerInFile p = _storage.GetPointIterator( index);
			return p.GetCurPoint();
		}

		/// <summary>
		/// One point here covers twenty points of the layer below, so the borders are scaled by 20
		/// and the search is handed down. The returned index is in lower-layer units.
		/// </summary>
		internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
		{
			return this._prevLevelIndexer.FindPointIndexByTime(
				time, 
				nLeftBorder * 20L, 
				nRightBorder * 20L);
		}

		/// <summary>
		/// Сохранить индексатор в файл
		/// </summary>
		/// <param name="setReadonly">Perform marking as ReadOnly file</param>
        public override bool Store(bool setReadonly)
		{
            if (_storage == null)
                return false;
            return _storage.StoreFile(setReadonly);
		}

		/// <summary>
		/// Сохраняет индексатор в fileName, но ничего не меняет в текущем индексаторе
		/// </summary>
        public override bool ExportToFile(string fileNameMask, SignalType type)
		{
            // The layer flags are always added, whatever type the caller passes.
            type |= SignalType.Memory | SignalType.FixedFreq | SignalType.ProbabilityRanges | SignalType.UpperIndexer;
            fileNameMask = fileNameMask.Replace("{0}", this.ThisIndexerIndex.ToString("0") + "{0}");
            return _storage.ExportToFile(fileNameMask, type);
		}




        /// <summary>
        /// Метод, используемый для отрисовки. 
        /// Решает, какие данные получить для прорисовывания изображения key_samples длины skipped, используя шкалу xAxis,
        /// на которую смещены по времени данные на additionalXAxisOffset. 
        /// Если данных для прорисовывания будет длиннее, чем xAxis.Length, хвост просто игнорируется
        /// </summary>
        /// <param name="data_samples">Выходной массив точек</param>
        internal override void GetGraphData(Axis xAxis, double additionalXAxisOffset, AbortFlag asyncAbort, ref List<GraphSampleProb> data_samples)
        {
            int axisLength = xAxis.Length;
            if (data_samples == null)
                data_samples = new List<GraphSampleProb>(axisLength);
            else
            {
                data_samples.Clear();
                if (data_samples.Capacity < axisLength)
                    data_samples.Capacity = axisLength;
            }
            if (_Storage.CurMode == FileMapperStorage.StorageModeEx.Failed)
                return;

            long realPointsCnt = this.ThisIndexerPointsCnt;
            if (realPointsCnt == 0)
                return;

            double pixelsWeight = xAxis.GetPixelWeight(0);

            // проверка того, что мы BS-битом не ошиблись и рассчитали pixelsWeight как надо?
            if (pixelsWeight != xAxis.GetPixelWeight(xAxis.Length))
                return;

            int DiagrammPixelsMinIndex = 0;
            int DiagrammPixelsMaxIndex = (int)(xAxis.Length - 1);

            if (DiagrammPixelsMaxIndex < DiagrammPixelsMinIndex)
                return;

            // переделаем все для "резких" диаграмм, безо всяких '+1', '-1'
            double minHValue = this._startTime + this._dT / 2.0 + additionalXAxisOffset; // начало графика данных на оси графика
            double minHVisValue = xAxis.ScreenToValue(0); // начало видимой части графика на оси графика

            double pixelsPerDataPointWidth = pixelsWeight / this._dT; // "ширина" одной точки диаграммы в пикселах. Должна быть >= 1.
            double dataPointsPerPixelWidth = this._dT / pixelsWeight; // "сколько времени" на оси графика уместится на 1 пиксела на экране. Должна быть <= 1.

            if (minHVisValue < minHValue)
            {
                // When the data starts to the right of the visible area, drawing starts from that
                // pixel column. The visible start is moved to match.
                DiagrammPixelsMinIndex = (int)Math.Floor((minHValue - minHVisValue) / pixelsWeight);
                minHVisValue += DiagrammPixelsMinIndex * pixelsWeight;
            }

            double minContDataIndex = (minHVisValue - minHValue) / this._dT; // начинать будем оттуда
            double visibleDataPointsCnt = pixelsPerDataPointWidth;
            // This layer draws only when each range is at least one pixel wide; denser data needs
            // a coarser layer.
            if (visibleDataPointsCnt < 1)
                return;

            // находим границы данных, которые надо обработать
            long minIndex = (long)Math.Ceiling(minContDataIndex);
            if (minIndex < 0)
                minIndex = 0;
            if (minIndex >= realPointsCnt)
                return;

            // Fraction of a pixel between the left edge of the current column and the first range.
            double leftCutOff = (minHValue + minIndex * this._dT - minHVisValue) / pixelsWeight;

            FileMapperStorage_DataRangeFixProb.PointerInFile iter = _storage.GetPointIterator( minIndex);

            DataRangeFixProb nextPoint = default(DataRangeFixProb);
            for (int i = DiagrammPixelsMinIndex; i <= DiagrammPixelsMaxIndex; i++)
            {
                DataRangeFixProb curSample = DataRangeFixProb.CreateNaN();
                if (!iter.GetCurPoint(ref curSample))
                    break;

                // Number of ranges that fall into this column, counting the current one. It is
                // clipped below so it does not read past the last point.
                int adjacientValsCnt = 1 + (int)Math.Floor((1.0 - leftCutOff) * pixelsPerDataPointWidth);

                if (adjacientValsCnt + minIndex > realPointsCnt)
                    adjacientValsCnt = (int)(realPointsCnt - minIndex);

                for (int j = 1; j < adjacientValsCnt; j++)
                {
                    if (!iter.GetNextPoint(ref nextPoint))
                        break;
                    curSample.Union(ref nextPoint);
                }

                minIndex += adjacientValsCnt;
                // Carries the leftover fraction over to the next column, so rounding error does
                // not build up.
                leftCutOff += adjacientValsCnt * dataPointsPerPixelWidth - 1;

                data_samples.Add(curSample.CreateGraphSampleProb(i, false));

                if (!iter.MoveNext())
                    break;
            } // endfor
        }

		/// <summary>
		/// Min and max over all stored ranges. Both are NaN when the layer is empty or every point
		/// is NaN.
		/// </summary>
		internal override void GetDataRange(out float minValue, out float maxValue)
		{
			if (this.ThisIndexerPointsCnt == 0)
			{
				minValue = float.NaN;
				maxValue = float.NaN;
				return;
			}

			FileMapperStorage_DataRangeFixProb.PointerInFile iterator = this._storage.GetPointIterator(0);
			DataRangeFixProb data = default(DataRangeFixProb);
            iterator.GetCurPoint(ref data);

			minValue = data.MinSample.Value;
			maxValue = data.MaxSample.Value;

			// Leading points whose min or max is NaN are skipped until a valid start value is
			// found.
			while (float.IsNaN(minValue) || float.IsNaN(maxValue))
			{
				if (!iterator.GetNextPoint(ref data))
					break;

				minValue = data.MinSample.Value;
				maxValue = data.MaxSample.Value;
			} // endwhile

			while (iterator.GetNextPoint(ref data))
			{
				if (minValue > data.MinSample.Value)
					minValue = data.MinSample.Value;
				if (maxValue < data.MaxSample.Value)
					maxValue = data.MaxSample.Value;
			} // endwhile
		}

    } // end of class SignalLayerFixedFreqProbValIndexer

} // end of namespace GraphComponent.Signal
