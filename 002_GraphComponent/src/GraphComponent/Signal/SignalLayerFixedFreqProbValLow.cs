/*
 * Keeps the bottom layer of a fixed-step signal, where each stored point is a min/avg/max sample,
 * and serves it for tables and drawing. AddSamples appends raw samples. If an upper layer exists,
 * it forwards the same packet there. Otherwise, once 20000 points are stored, it builds the first
 * SignalLayerFixedFreqProbValIndexer and feeds it all stored points. GetGraphData and GetTableData
 * read through storage iterators, and FindPointIndexByTime maps a time to an index for the layers
 * above, which call it with their borders scaled by 20.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GraphComponent.Signal
{
	/// <summary>
	/// Класс-индексатор для потока данных парных сэмплов
	/// </summary>
	public class SignalLayerFixedFreqProbValLow : SignalLayerFixedFreq
	{
		/// <summary>
		/// Raw samples of this layer; the base class reaches them through _Storage.
		/// </summary>
		readonly FileMapperStorage_DataSampleFixProb _storage;



        protected override FileMapperStorage _Storage { get { return _storage; } }


        internal SignalLayerFixedFreqProbValLow(string FileNameMask, LoadReason reason, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger) 
                : base(FileNameMask, 0, pointsCntBeforeFirstStore, errReger)
		{
			if (reason == LoadReason.CreateMemoryBased)
			{
				this._storage = FileMapperStorage_DataSampleFixProb.CreateNewMemoryStorage();
			}
			else
			{
				// The layer index is put in front of the {0} placeholder, so every layer gets its
				// own file from one mask; with index 0, "data{0}" becomes "data0{0}".
				string newFileName = this.FileNameMask.Replace("{0}", this.ThisIndexerIndex.ToString("0") + "{0}");
				SignalType newSignalType = SignalType.FixedFreqProbVal;
				if (reason == LoadReason.CreateNew)
				{
                    Exception createException;
					this._storage = FileMapperStorage_DataSampleFixProb.CreateNewFileMappingStorage(
						newFileName,
						newSignalType,
						pointsCntBeforeFirstStore,
                        out createException);
                    // A creation failure does not throw: it is reported through errReger when one
                    // is given, and the returned storage is kept.
                    if (createException != null && errReger != null)
                        errReger.RaiseFileAccessError(this, createException);
				}
				else if (reason == LoadReason.OpenWrite)
				{
					this._storage = FileMapperStorage_DataSampleFixProb.OpenMappingStorage(
						newFileName,
						true,
						newSignalType,
						pointsCntBeforeFirstStore);
				}
				else if (reason == LoadReason.OpenRead)
				{
					// A read-only open passes 0 as the point count before the first store.
					this._storage = FileMapperStorage_DataSampleFixProb.OpenMappingStorage(
						newFileName,
						false,
						newSignalType,
						0);
				}
			} // endif
            // Handlers are attached after storage is chosen, so each creation path shares them.
            this._storage.OnNeedAdditionalInfoForHeader += new FileMapperStorage.delegOnNeedAdditionalInfoForHeader(_storage_OnNeedAdditionalInfoForHeader);
            this._storage.OnFileAccessError += new delegOnFileAccessError(_storage_OnFileAccessError);
		}


		public override long FullPointsCnt
		{
			// The bottom layer owns every point, so its own count is the full count; upper layers
			// return this value through their previous layer.
			get { return this.ThisIndexerPointsCnt; }
		}


		internal DataSampleFixProb GetSample(long index)
		{
			// GetPoint returning null is turned into a FileLoadException.
			byte[] buf = _storage.GetPoint(index);
            if (buf == null)
                throw new FileLoadException();
			return new DataSampleFixProb(buf);
		}

        /// <summary>
        /// Количество индексаторов, которые гарантированно покроют 
        /// всю длину этого индексатора
        /// </summary>
        public override int GetNeededIndexersCnt()
        {
            // Кошмар начинается, если число точек в индексаторе начинает переваливать за 20000.
            int result = 1;
            // Each extra layer holds ceil(n / 20) points: 450000 gives 22500 (2 layers), then 1125
            // (3 layers), and the loop stops below 20000.
            long pointsRest = ThisIndexerPointsCnt;
            while (pointsRest >= 20000L)
            {
                pointsRest = pointsRest / 20L + (pointsRest % 20 > 0 ? 1u : 0u);
                result++;
            } // endwhile
            return result;
        }

		// can be used for inserting new values
		internal override bool AddSamples(DataPacketFixedFreq samples, List<SignalLayerFixedFreq> Indexers)
		{
			// Only packets of DataSampleFixProb are accepted; any other packet returns false
			// without storing anything.
			DataPacket_DataSampleFixProb p = samples as DataPacket_DataSampleFixProb;
			if (p == null)
				return false;

			if (p.PointsCnt == 0)
				return true;
			// Start time and step come from the first packet only; later packets are appended
			// without checking their own StartTime or dT.
			if (this.FullPointsCnt == 0)
			{
				this._startTime = p.StartTime;
                this._dT = p.dT;
			}
			// Здесь складываем!
			bool res = true;
			res = this._storage.AddPoints(p._data);
			// With an upper layer present, the same packet goes up so that layer can fold the new
			// points into its 20-point groups.
			if (Indexers.Count > 1)
			{
				res &= Indexers[1].AddSamples(samples, Indexers);
				 return res;
			}

			// Below 20000 stored points no upper layer is built.
			if (_storage.PointsCnt < 20000)
                return res;

            List<DataSampleFixProb> dataFromMem = new List<DataSampleFixProb>((int)_storage.PointsCnt);

            // Выгрузим текущий последний пакет данных
            int pointsToRead = (int)_storage.PointsCnt - p.PointsCnt;
            if (pointsToRead > 0)
            {
                // Чтобы кэша не выгрузил файл, где у меня держится итератор
                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    FileMapperStorage.PointerInFile iter = _storage.GetPointIterator( 0);
                    byte[] val;
                    if (!iter.GetCurPoint(out val))
                        throw new FileLoadException();
                    dataFromMem.Add(new DataSampleFixProb(val, 0));
                    for (int i = 1; i < pointsToRead; i++)
                    {
                        if (!iter.GetNextPoint(out val))
                            throw new FileLoadException();
                        dataFromMem.Add(new DataSampleFixProb(val));
                    } // endfor
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            } // endif
            // The re-read points form a packet starting at index 0 and at the layer's start time.
            DataPacket_DataSampleFixProb toAdd = new DataPacket_DataSampleFixProb(_startTime, _dT, 0, dataFromMem);

            // The new layer is listed before it is fed, so its list position matches its
            // ThisIndexerIndex. Its AddSamples uses that index to find the layer above.
            SignalLayerFixedFreqProbValIndexer newIndexer = _CreateNextIndexer();
			Indexers.Add(newIndexer);

            // Old points go first and the new packet second, so the upper layer receives samples
            // in time order.
            res &= newIndexer.AddSamples(toAdd, Indexers);
            res &= newIndexer.AddSamples(p, Indexers);

            return res;
		} // end of AddSamples

        protected virtual SignalLayerFixedFreqProbValIndexer _CreateNextIndexer()
        {
            // A memory-backed layer gets a memory-backed upper layer. A file-based one gets a new
            // file whose first-store threshold is 20 times smaller. The true flag marks that the
            // lower layer holds min/avg/max samples.
            if (_storage.CurMode == FileMapperStorage.StorageModeEx.MemoryMemory)
                return new SignalLayerFixedFreqProbValIndexer("", this, LoadReason.CreateMemoryBased, true, 0, _fileAccessErrRegistrator);
            else
                return new SignalLayerFixedFreqProbValIndexer(FileNameMask, this, LoadReason.CreateNew, true, _PointsCntBeforeFirstStore / 20, _fileAccessErrRegistrator);
        }

		/// <summary>
		/// Ищет индекс точки (для нижних уровень - просто округление), находящейся рядом с заданным временем. Не важно, левее или правее стоит эта точка.
		/// </summary>
		internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
		{
			// With no data, the left border is returned.
			if (this._storage.PointsCnt == 0)
				return nLeftBorder;
			// The index is rounded up and clamped to the borders: start 0, dT 0.5 and time 1.2
			// give 2.4, which becomes 3.
			double res = Math.Ceiling((time - _startTime) / _dT);
			if (res < nLeftBorder)
				return nLeftBorder;
			if (res >= nRightBorder)
				return nRightBorder;
			return (long)res;
		}

        /// <summary>
        /// Получить сэмплы с данными
        /// </summary>
        /// <param name="valueType">При выборе, например, ValueMin, инициализируется конструкторм, использующий только ValueMin</param>
        internal bool GetTableData(
            long fromIndex, int count, double xAxisAdditionalOffset, 
            RequestGoal valueType, ref DataSample[] data)
        {
            // A start exactly at the end, or outside the data, yields an empty array and still
            // reports success.
            if (fromIndex == this.ThisIndexerPointsCnt) // запросили пустые значения
            {
                Array.Resize(ref data, 0);
                return true;
            }
            if (fromIndex < 0 || fromIndex > ThisIndexerPointsCnt) // выход за пределы
            {
                Array.Resize(ref data, 0);
                return true;
            }
            // A request running past the end is shortened to the points that exist.
            if (fromIndex + count > ThisIndexerPointsCnt) // кусок за правой границей
                count = (int)(ThisIndexerPointsCnt - fromIndex);

            // Array.Resize creates the array when data is null; otherwise it keeps the old
            // contents up to the new length.
            Array.Resize(ref data, count);
            
			FileMapperStorage_DataSampleFixProb.PointerInFile iterator = this._storage.GetPointIterator(fromIndex);
            DataSampleFixProb curValue = iterator.GetCurPoint();
            double startTime = this._startTime + xAxisAdditionalOffset;
            
            for (int i = 0; i < count; i++)
            {
                double time = startTime + (fromIndex + i) * this._dT;
                // valueType selects which of min, average or max goes into each DataSample; if the
                // iterator ends early, later slots keep their previous contents.
                data[i] = new DataSample(time, curValue.Value(valueType));
				if (!iterator.GetNextPoint(ref curValue))
				{
					break;
				}
            } // endfor

            return true;
        }

		/// <summary>
		/// Получить сэмплы с данными
		/// </summary>
		internal bool GetTableData(long fromIndex, int count, double xAxisAdditionalOffset, ref DataSampleProb[] data)
		{
			if (fromIndex == this.ThisIndexerPointsCnt) // запросили пустые значения
			{
				Array.Resize(ref data, 0);
				return true;
			}
			if (fromIndex < 0 || fromIndex > ThisIndexerPointsCnt) // выход за пределы
			{
				Array.Resize(ref data, 0);
				return true;
			}
			if (fromIndex + count > ThisIndexerPointsCnt) // кусок за правой границей
				count = (int)(ThisIndexerPointsCnt - fromIndex);

			Array.Resize(ref data, count);

			FileMapperStorage_DataSampleFixProb.PointerInFile iterator = this._storage.GetPointIterator(fromIndex);
			DataSampleFixProb curValue = DataSampleFixProb.Discontinuity;
			double startTime = this._startTime + xAxisAdditionalOffset;

			for (int i = 0; i < count; i++)
			{
                // This variant copies all three values of each point; it reads the current point
                // and then advances with MoveNext.
                iterator.GetCurPoint(ref curValue);
				data[i].Time = startTime + (fromIndex + i) * this._dT;
				data[i].ValueMin = curValue.ValueMin;
				data[i].ValueMax = curValue.ValueMax;
				data[i].ValueAverage = curValue.ValueAverage;

				if (!iterator.MoveNext())
				{
					break;
				}
			} // endfor

			return true;
		}

		/// <summary>
		/// Сохранить индексатор в файл
		/// </summary>
		/// <param name="setReadonly">Perform marking file as readonly</param>
        public override bool Store(bool setReadonly)
		{
            if (this._storage == null)
                return false;

            return this._storage.StoreFile(setReadonly);
		}

		/// <summary>
		/// Сохраняет индексатор в fileName, но ничего не меняет в текущем индексаторе
		/// </summary>
        public override bool ExportToFile(string fileNameMask, SignalType type)
		{
            // The export type always carries the Memory and FixedFreqProbVal flags, whatever the
            // caller passes.
            type |= SignalType.Memory | SignalType.FixedFreqProbVal;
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

            // Nothing is drawn when storage failed or when the layer is empty.
            long realPointsCnt = this.FullPointsCnt;
            if (realPointsCnt == 0)
                return;

            // pixelsWeight is the axis time covered by one pixel; if the first and last pixels
            // differ, nothing is drawn.
            double pixelsWeight = xAxis.GetPixelWeight(0);

            // проверка того, что мы BS-битом не ошиблись и рассчитали pixelsWeight как надо?
            if (pixelsWeight != xAxis.GetPixelWeight(xAxis.Length))
                return;

            int DiagrammPixelsMinIndex = 0;
            int DiagrammPixelsMaxIndex = (int)(xAxis.Length - 1);

            if (DiagrammPixelsMaxIndex < DiagrammPixelsMinIndex)
                return;

            // Unlike the upper layers, no half-step is added, because each point sits exactly at
            // its own time.
            double minHValue = this._startTime + additionalXAxisOffset; // начало графика данных на оси графика
            double minHVisValue = xAxis.ScreenToValue(0); // начало видимой части графика на оси графика

            double pixelsPerDataPointWidth = pixelsWeight / this._dT; // "ширина" одной точки диаграммы в пикселах. Должна быть >= 1.
            double dataPointsPerPixelWidth = this._dT / pixelsWeight;

            // When data begins right of the visible start, leading pixels are skipped: data at 10,
            // view at 7 and weight 2 give floor(1.5) = 1 skipped pixel, and the view start moves
            // to 9.
            if (minHVisValue < minHValue)
            {
                DiagrammPixelsMinIndex = (int)Math.Floor((minHValue - minHVisValue) / pixelsWeight);
                minHVisValue += DiagrammPixelsMinIndex * pixelsWeight;
            }

            double minContDataIndex = (minHVisValue - minHValue) / this._dT; // начинать будем оттуда
							// pixelsWeight / _dT is the number of data points per pixel. At one or
							// more, points are merged per pixel; below one, each point is placed
							// at its own x.
							if (pixelsPerDataPointWidth >= 1)
							{
								// случай диаграммного отображения
								// Находим последнюю точку
								long minIndex = (long)Math.Ceiling(minContDataIndex);
								if (minIndex < 0)
									minIndex = 0;
								if (minIndex >= this.FullPointsCnt)
									return;
								// leftCutOff is the fraction of a pixel by which the first point
								// lies right of the pixel's left edge.
								double leftCutOff = (minHValue + minIndex * this._dT - minHVisValue) / pixelsWeight;

								FileMapperStorage_DataSampleFixProb.PointerInFile iter = _storage.GetPointIterator( minIndex);

								DataSampleFixProb curPointMinMax = DataSampleFixProb.Discontinuity;
								DataRangeFixProb curSample = DataRangeFixProb.CreateNaN();
								for (int i = DiagrammPixelsMinIndex; i <= DiagrammPixelsMaxIndex; i++)
								{
									if (!iter.GetCurPoint(ref curPointMinMax))
										break;

									// Each pixel starts a new range at the time of its first
									// point.
									curSample = new DataRangeFixProb(minHValue + iter.CurIndex * _dT, curPointMinMax);

									// With 3 points per pixel and leftCutOff 0, the first pixel
									// merges 4 points and leftCutOff becomes 4/3 − 1 ≈ 0.33; the
									// next pixel then merges 1 + floor(0.67 × 3) = 3.
									int adjacientValsCnt = 1 + (int)Math.Floor((1 - leftCutOff) * pixelsPerDataPointWidth);

									// The merge count is clamped so it never runs past the last
									// stored point.
									if (adjacientValsCnt + minIndex > realPointsCnt)
										adjacientValsCnt = (int)(realPointsCnt - minIndex);

									for (int j = 1; j < adjacientValsCnt; j++)
									{
										if (!iter.GetNextPoint(ref curPointMinMax))
											break;
										curSample.Union(minHValue + iter.CurIndex * _dT, ref curPointMinMax);
									}

									minIndex += adjacientValsCnt;
									leftCutOff += adjacientValsCnt * dataPointsPerPixelWidth - 1;

									// Pixels whose range has Cnt greater than 1 are flagged
									// differently from single-point pixels.
									data_samples.Add(curSample.CreateGraphSampleProb(i, curSample.Cnt > 1));

									// MoveNext steps past the last merged point, so the next pixel
									// starts on a fresh point.
									if (!iter.MoveNext())
										break;
								} // endfor
							}
							else
							{	// случай точечного отображения диаграммы
								// Находим первую точку
								long minIndex = (long)Math.Floor(minContDataIndex);
								if (minIndex < 0)
									minIndex = 0;
								if (minIndex >= realPointsCnt)
									return;

								// curXCoord is the fractional pixel x of the first point; every
								// later point adds dT / pixelsWeight pixels.
								double curXCoord = (minHValue + minIndex * this._dT - minHVisValue) / pixelsWeight
									+ DiagrammPixelsMinIndex;

								FileMapperStorage_DataSampleFixProb.PointerInFile iter = _storage.GetPointIterator(minIndex);

								DataSampleFixProb curPointMinMax = DataSampleFixProb.Discontinuity;
								while (true)
								{
									if (!iter.GetCurPoint(ref curPointMinMax))
										break;
									data_samples.Add(new GraphSampleProb(
										(int)Math.Floor(curXCoord),
										minHValue + iter.CurIndex * _dT,
										ref curPointMinMax,
										false));

									// Drawing stops after the first point at or beyond the last
									// pixel.
									if (curXCoord >= DiagrammPixelsMaxIndex)
										break;

									if (!iter.MoveNext())
										break;

									curXCoord += dataPointsPerPixelWidth;
								} // endwhile
							} // endif
        }

		internal override void GetDataRange(out float minValue, out float maxValue)
		{
			if (this.ThisIndexerPointsCnt == 0)
			{
				minValue = float.NaN;
				maxValue = float.NaN;
				return;
			}

			// An empty layer yields NaN for both bounds; a layer made only of gaps also ends with
			// NaN.
			FileMapperStorage_DataSampleFixProb.PointerInFile iterator = this._storage.GetPointIterator(0);
			DataSampleFixProb data = DataSampleFixProb.Discontinuity;
            iterator.GetCurPoint(ref data);

			minValue = data.ValueMin;
			maxValue = data.ValueMax;

			// Leading points with a NaN bound are skipped, so a real value can seed both limits.
			while (float.IsNaN(minValue) || float.IsNaN(maxValue))
			{
				if (!iterator.GetNextPoint(ref data))
					break;

				minValue = data.ValueMin;
				maxValue = data.ValueMax;
			} // endwhile

			// Later NaN values are ignored, since comparisons with NaN are false.
			while (iterator.GetNextPoint(ref data))
			{
				if (minValue > data.ValueMin)
					minValue = data.ValueMin;
				if (maxValue < data.ValueMax)
					maxValue = data.ValueMax;
			} // endwhile
		}
    } // end of class SignalLayerFixedFreqProbValLow

} // end of namespace GraphComponent.Signal
