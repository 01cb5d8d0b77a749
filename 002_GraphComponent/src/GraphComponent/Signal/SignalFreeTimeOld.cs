/*
 * Stores a single-value signal whose samples have free, strictly increasing times, on a stack of
 * layers: _indexers[0] holds the raw samples, and each later layer summarises the one below it.
 * Range queries go to the top layer, and single samples are read from the bottom one. New samples
 * go through AddSamples, which drops anything not later than _LastAddedPoint and widens _dataRect.
 * GetGraphData turns the visible time window into per-pixel min/max columns. Most methods take
 * _locker and hold FileMapperCache's page-unload lock while touching stored data. Read or write
 * errors flip _fileReadFault or _fileWriteFault, and the matching event is raised once per change,
 * after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace GraphComponent.Signal
{
	public class SignalFreeTimeOld : Signal<SignalLayerFreeTime>, ISignalFreeTime
	{
		/// <summary>
		/// Time of the newest accepted sample. It starts at negative infinity so that any first
		/// time is accepted, and AddSamples rejects every sample whose time is not greater than it.
		/// </summary>
		protected DataSample _LastAddedPoint;

		/// <summary>
		/// Cached bottom layer. The CreateNewSignal factories set it directly; otherwise
		/// _GetMyLowIndexer fills it on first use.
		/// </summary>
		private SignalLayerLow _MyLowIndexer;

		protected SignalFreeTimeOld(string name, string group, string fileNameMask)
			: base(name, group, fileNameMask)
		{
			_LastAddedPoint.Time = double.NegativeInfinity;
			_LastAddedPoint.Value = 0;
		}

		/// <summary>
		/// Builds the stack from the bottom up. With no previous layer it creates the raw-sample
		/// SignalLayerLow; otherwise it creates a SignalLayerIndexer that summarises
		/// previousIndexer.
		/// </summary>
		protected override SignalLayerFreeTime CreateLayer(string fileNameMask, SignalLayerFreeTime previousIndexer, LoadReason reason, int pointsCntBeforeFirstStore)
		{
			SignalLayerFreeTime newLayer;

			if (previousIndexer == null)
			{
				newLayer = new SignalLayerLow(fileNameMask, reason, false, pointsCntBeforeFirstStore, this);
			}
			else
			{
				newLayer = new SignalLayerIndexer(fileNameMask, previousIndexer, reason, pointsCntBeforeFirstStore, this);
			}

			return newLayer;
		}


		/// <summary>
		/// Runs after the base has opened the stored layers. It restores _LastAddedPoint from the
		/// last raw sample, so appends after reopening must come later than the stored data; an
		/// empty signal keeps negative infinity.
		/// </summary>
		protected override void InitOpenSignal(bool AllowTestResume, int pointsCntForFirstStore)
		{
			base.InitOpenSignal(AllowTestResume, pointsCntForFirstStore);

			SignalLayerLow ll = _GetMyLowIndexer();

			if (PointsCnt > 0)
			{
				_LastAddedPoint = ll.GetSample(ll.FullPointsCnt - 1);
			}
			else
			{
				_LastAddedPoint.Time = double.NegativeInfinity;
			}
		}

		/// <summary>
		/// If opening fails, the half-built signal is disposed before the exception is rethrown, so
		/// its layers are not left open.
		/// </summary>
		public static SignalFreeTimeOld OpenSignal(string name, string group, string FileNameMask, bool AllowTestResume, int pointsCntForFirstStore)
		{
			SignalFreeTimeOld ret = null;
			try
			{
				ret = new SignalFreeTimeOld(name, group, FileNameMask);
				ret.InitOpenSignal(AllowTestResume, pointsCntForFirstStore);
				return ret;
			}
			catch
			{
				if (ret != null)
				{
					ret.Dispose();
				}

				throw;
			}
		}

		/// <summary>
		/// InitNewSignal must run first, because it creates _indexers[0], which is then cached.
		/// </summary>
		public static SignalFreeTimeOld CreateNewSignal(string name, string group, string FileNameMask, double sensorMin, double sensorMax, int pointsCntForFirstStore)
		{
			SignalFreeTimeOld ret = new SignalFreeTimeOld(name, group, FileNameMask);

			ret.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);
			ret._MyLowIndexer = ret._indexers[0] as SignalLayerLow;
			return ret;
		}

		/// <summary>
		/// Memory-based variant: it passes an empty file mask and zero points before the first
		/// store.
		/// </summary>
		public static SignalFreeTimeOld CreateNewSignalMemoryBased(string name, string group, double sensorMin, double sensorMax)
		{
			SignalFreeTimeOld ret = new SignalFreeTimeOld(name, group, "");

			ret.InitNewSignal(sensorMin, sensorMax, 0);
			ret._MyLowIndexer = ret._indexers[0] as SignalLayerLow;
			return ret;
		}

		public static SignalFreeTimeOld CreateNewSignal(string name, string group, string FileNameMask, int pointsCntForFirstStore)
		{
			return CreateNewSignal(name, group, FileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
		}

		public static SignalFreeTimeOld CreateNewSignalMemoryBased(string name, string group)
		{
			return CreateNewSignalMemoryBased(name, group, double.NaN, double.NaN);
		}

		/// <summary>
		/// The value is always FreeTimeSingleValue, with the Memory flag added when the signal is
		/// memory-based.
		/// </summary>
		public override SignalType Type
		{
			get
			{
				SignalType ret = SignalType.FreeTimeSingleValue;

				if (IsMemoryBased)
				{
					ret |= SignalType.Memory;
				}

				return ret;
			}
		}

		/// <summary>
		/// Returns false with a NaN sample only while no layers exist. An empty signal that has
		/// layers returns true with time negative infinity.
		/// </summary>
		public bool TryGetLastSample(out DataSample sample)
		{
			if (this._indexers.Count == 0)
			{
				sample = new DataSample(double.NaN, float.NaN);
				return false;
			}
			else
			{
				sample = _LastAddedPoint;
				return true;
			}
		}

		/// <summary>
		/// Recomputes _dataRect from all layers and checks that the layers agree on the first and
		/// last times. On any mismatch or read error it returns false and marks a read fault.
		/// </summary>
		protected override bool UpdateBoundsInfo()
		{
			bool raiseFileFault = false;
			bool ret = true;

			using (new Helpers.SetLockRW(_locker, Helpers.SetLockRW.Access.Write))
			{
				try
				{
					FileMapperCache.Inst.LockPageUnload();

					bool noPointsFound;

					FuzzyPoint allRangeBorder_L = new FuzzyPoint(double.NegativeInfinity);
					FuzzyPoint allRangeBorder_R = new FuzzyPoint(double.PositiveInfinity);

					// Borders at minus and plus infinity make the top layer summarise every stored
					// point.
					DataRange newUsedRect = this._indexers[this._indexers.Count - 1].CreateDataRange(ref allRangeBorder_L, ref allRangeBorder_R, _indexers, out noPointsFound);

					if (noPointsFound)
					{
						_dataRect = new RectD(0, 0, 0, 0);
					}
					else
					{
						_dataRect = new RectD(newUsedRect.MinTime, newUsedRect.MaxTime, newUsedRect.MinSample.Value, newUsedRect.MaxSample.Value);

						//Проверка границ данных. Если в прочитанных файлах есть следы незавершенного или неверно завершенного процесса записи в файл - обрубит неправильные участки. Нужно для последующего рестора и устойчивости интерфейса
						SignalLayerLow thisIndexer = _GetMyLowIndexer();
						// The first and last raw times must be finite; otherwise the stored data
						// is treated as damaged.
						double minTime = thisIndexer.GetSample(0).Time;
						double maxTime = thisIndexer.GetSample(thisIndexer.FullPointsCnt - 1).Time;
						if (double.IsNaN(minTime) || double.IsInfinity(minTime) ||
							double.IsNaN(maxTime) || double.IsInfinity(maxTime))
						{
							throw new FileLoadException();
						}
						// Each summary layer's first range must start, and its last range must
						// end, at exactly the raw first and last times.
						for (int i = 1; i < this._indexers.Count; i++)
						{
							SignalLayerIndexer indexer = this._indexers[i] as SignalLayerIndexer;
							if (minTime != indexer.GetRangeX(0).MinTime || maxTime != indexer.GetRangeX(indexer.ThisIndexerPointsCnt - 1).MaxTime)
							{
								throw new FileLoadException();
							}
						}
					}
				}
				catch
				{
					// The flag is raised only on the false-to-true change, so repeated failures
					// fire the event once, and only after the write lock is released.
					raiseFileFault = !this._fileReadFault;
					this._fileReadFault = true;
					ret = false;
				}
				finally
				{
					FileMapperCache.Inst.UnlockPageUnload();
				}
			}

			if (raiseFileFault)
			{
				this._RaiseFileReadFault();
			}

			return ret;
		}

		/// <summary>
		/// Resets _LastAddedPoint so that samples with any time are accepted again. The
		/// data-changed event is raised outside the write lock, and only when asked for.
		/// </summary>
		public override bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged)
		{
			bool ret = true;
			using (new Helpers.SetLockRW(this._locker, Helpers.SetLockRW.Access.Write))
			{
				this._LastAddedPoint.Value = float.NaN;
				this._LastAddedPoint.Time = double.NegativeInfinity;

				ret = base.Clear(sensorMin, sensorMax, false);
			}
			if (notifyDataChanged)
			{
				this._RaiseDataChanged();
			}

			return ret;
		}

		#region Get Graph Data

		/// <summary>
		/// Fills data with screen-ready samples for xAxis. Any failure or abort leaves data as an
		/// empty array.
		/// </summary>
		public override bool GetGraphData(Axis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
		{
			bool raiseFileFault = false;
			bool ret = false;
			
			try
			{
				int getsCnt = xAxis.Length;

				// Capacity for about two samples per pixel column, since a column can add a
				// transition point besides its range.
				List<GraphSample> data_samples = new List<GraphSample>(getsCnt * 2);

				using (new Helpers.SetLockRW(this._locker, Helpers.SetLockRW.Access.Read))
				{
					if (this._disposed)
					{
						// Early returns inside the try still have ret false, so the finally
						// empties data even though the method returns true.
						return true;
					}

					if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue || getsCnt == 0)
					{
						return true;
					}

					if (_indexers.Count <= 0)
					{
						return true;
					}

					FileMapperCache.Inst.LockPageUnload();
					try
					{
						this._InternalGetGraphData(xAxis, asyncAbort, ref data_samples);

						ret = true;
					}
					catch
					{
						raiseFileFault = !this._fileReadFault;
						this._fileReadFault = true;
						ret = false;
					}
					FileMapperCache.Inst.UnlockPageUnload();

					// An aborted request counts as a failure, so stale partial results are never
					// copied out.
					ret &= !asyncAbort.Aborted;

					if (ret)
					{
						Array.Resize(ref data, data_samples.Count);
						data_samples.CopyTo(data, 0);
						Transform.ListTransform(data);
					}
				}
			}
			finally
			{
				if (!ret)
				{
					Array.Resize(ref data, 0);
				}

				if (raiseFileFault)
				{
					this._RaiseFileReadFault();
				}
			}

			return ret;
		}
	
		/// <summary>
		/// Walks the pixel columns of xAxis from left to right. For each column it asks the top
		/// layer for the min/max of the points whose times fall inside it, and emits one range
		/// sample. It also adds single transition points and discontinuity markers so that
		/// consecutive columns join correctly. searchIndex carries the raw index where the next
		/// column's search starts.
		/// </summary>
		internal void _InternalGetGraphData(Axis xAxis, AbortFlag asyncAbort, ref List<GraphSample> data_samples)
		{
			// Searches use times with the offset subtracted, and every emitted point has the
			// offset added back.
			double tm_shift = this._xAxisAdditionalOffset;
			SignalLayerLow minIndexer = this._GetMyLowIndexer();
			SignalLayerFreeTime thisIndexer = this._indexers[this._indexers.Count - 1];

			//Первая точка - ближайшая к левой границе отрезка или позже
			double leftScreenRangeBorderValue = xAxis.MinValue - tm_shift;

			// Index of the first point at or after the left edge; the point just before it is the
			// off-screen neighbour handled next.
			long searchIndex = thisIndexer.FindPointIndexByTime(leftScreenRangeBorderValue);
			if (asyncAbort.Aborted) return;
			
			//Получаем точку до первой видимой (важно - при этом учитывается разрыв между этой точкой и первой видимой - см. код ниже)
			DataSample prevPr;
			if (searchIndex > 0)
			{
				prevPr = minIndexer.GetSample(searchIndex - 1);
			}
			else
			{
				prevPr = DataSample.Discontinuity;
			}

			bool wasDiscont = prevPr.IsDiscontinuity;
			//Если первая видимая точка не в разрыве с предыдущей - то запишем её координаты. Ниже точка это или отрезок - не важно, первоначально делаем вывод только одной точки, и только если не в разрыве (в любом случае точка была не на экране, т.е. если это разрыв то отображать нечего)
			bool fillFirst = !wasDiscont;
			if (fillFirst)
			{
				// This point lies left of the screen and can map far off it, so x is clamped at
				// Int16.MinValue.
				int screenXCoord = (int)Math.Max(Int16.MinValue, Math.Floor(xAxis.ValueToScreen(prevPr.Time + tm_shift)));

				//первая точка при добавлении всегда не отрезок, так что можем добавить её сразу.
				data_samples.Add(new GraphSample(screenXCoord, new PointD(prevPr.Time + tm_shift, prevPr.Value)));
			}


			DataRange currPr;

			//Левая граница отображаемого отрезка
			FuzzyPoint searchRangeX_L;
			// Column borders are fuzzy by a third of a pixel on each side, and each right border
			// is reused as the next column's left border.
			searchRangeX_L.Value = xAxis.ScreenToValue(0) - tm_shift;
			searchRangeX_L.FuzzyMin = xAxis.ScreenToValue(0 - 1.0/3) - tm_shift;
			searchRangeX_L.FuzzyMax = xAxis.ScreenToValue(0 + 1.0/3) - tm_shift;

			// Number of raw points consumed by the previous column; it starts at 1 so the first
			// column never draws a transition point from before the screen.
			long prevPointsCnt = 1;

			//Цикл по всем отображаемым областям
			for (int getSampleIndex = 0; getSampleIndex < xAxis.Length; getSampleIndex++)
			{
				//поиск возможен только если не произошло достижения конца файлового хранилища
				//ищем только если файл не кончился (отображаемый диапазон может выходить за его пределы)
				long curSearchIndex = searchIndex;
				// Once the search index passes the last raw point, the remaining columns are left
				// empty.
				if (curSearchIndex >= minIndexer.FullPointsCnt)
				{
					break;
				}

				//следующая область, чтобы выяснить какой длины должна быть текущая
				double rightScreenRangeBorderValue = xAxis.ScreenToValue(getSampleIndex + 1) - tm_shift;

				FuzzyPoint searchRangeX_R;
				searchRangeX_R.Value = rightScreenRangeBorderValue;
				searchRangeX_R.FuzzyMin = xAxis.ScreenToValue(getSampleIndex + 1 - 1.0/3) - tm_shift;
				searchRangeX_R.FuzzyMax = xAxis.ScreenToValue(getSampleIndex + 1 + 1.0/3) - tm_shift;

				//текущая область - поиск данных в xAxisNum  диапазоне
				//время начала и окончания текущей области
				bool noPoints;
				// Searches from curSearchIndex and returns in searchIndex the first point after
				// this column, so each column resumes where the previous one stopped.
				currPr = thisIndexer.CreateDataRange(ref searchRangeX_L, ref searchRangeX_R, this._indexers, curSearchIndex, out searchIndex, out noPoints);
				if (asyncAbort.Aborted) return;

				//Нет точек для данного диапазона
				if (noPoints)
				{
					//убираем отрисовку для предыдущей (возможно, последней) точки
					fillFirst = false;
				}
				//разрыв
				else if (currPr.IsDiscontinuity)
				{
					prevPointsCnt = 0;//каждый разрыв, в любом месте исходит из точки, появившейся в предыдущей функции необходимым образом
					fillFirst = false;//убираем то, что добавили выше, причем здесь всгда, из-за разрыва - сюда попадаем только при появлении экрана изображения или когда есть FuzzyRange размер на экране, и нет прямоугольника - что является разрывом
					wasDiscont = true;
				}
				else
				{
					// Extra points are needed only when this column follows an empty column or a
					// discontinuity and data exists before it.
					if (!fillFirst && curSearchIndex > 0)//Важно!  это происходит не всегда
					{
						if (wasDiscont)//если раньше была выведена отметка разрыва 
						{
							int x_positionForDiscont = getSampleIndex;
							if (data_samples.Count > 0)
							{
								// The marker is placed midway between the last emitted x and this
								// column; for example, last x 30 and column 40 give 35.
								x_positionForDiscont = (x_positionForDiscont + data_samples[data_samples.Count - 1].ScreenPosX) / 2;
							}

							GraphSample gs = GraphSample.Discontinuity(x_positionForDiscont);
							data_samples.Add(gs);
						}
						else
						{
							// When the previous column held several points, its last point is
							// drawn at its own x. When this column holds more than one point, its
							// first point is drawn at this column so the two lie on one vertical
							// line.
							DataSample prev;

							//предыдущая экранная область имела более одной точки и предыдущая точка еще не выводилась а на экране есть разница между этой точкой и предыдущей
							if (data_samples.Count > 0 && prevPointsCnt > 1)
							{
								prev = minIndexer.GetSample(curSearchIndex - 1);
								int x_positionForPrev = (int)xAxis.ValueToScreenSaturated(prev.Time + tm_shift);
								//Важно: Проверка на валидность сохраненной точки в случае если выводимый отрезок сильно меньше одного пиксела. В этом случае возможна ситуация, когда prev попадает ниже начала прорисовки. Но альтернативного решения не видно.
								if (x_positionForPrev >= 0)
								{
									//рисуем точку перехода
									data_samples.Add(new GraphSample(x_positionForPrev, new PointD(prev.Time + tm_shift, prev.Value)));
								}
							}

							//если последняя точка индекса не первая, то она может отличаться от первой найденой точки текущей области
							if (searchIndex > curSearchIndex + 1)
							{
								//первая точка текущего диапазона - curSearchIndex
								prev = minIndexer.GetSample(curSearchIndex);
								//важно, рисуем в текущей координате на экране getSampleIndex, т. к. должны лежать на вертикальной линии
								data_samples.Add(new GraphSample(getSampleIndex, new PointD(prev.Time + tm_shift, prev.Value)));
							}
						}
					}

					//текущая точка отрезок
					data_samples.Add(new GraphSample(getSampleIndex, new PointD(currPr.MinSample.Time + tm_shift, currPr.MinSample.Value), new PointD(currPr.MaxSample.Time + tm_shift, currPr.MaxSample.Value)));
					fillFirst = true;
					wasDiscont = false;
					// For example, curSearchIndex 120 and a returned searchIndex 125 mean this
					// column used five points.
					prevPointsCnt = searchIndex - curSearchIndex;


				}

				searchRangeX_L = searchRangeX_R;
				leftScreenRangeBorderValue = rightScreenRangeBorderValue;
			}//end for (getSampleIndex)

			//если в последней точке есть отрезок, добавляем и последнюю точку данных за и после отрезка исключительно для обеспечения лучшей кликабельности мыши
			if (searchIndex > 0 && data_samples.Count > 0 && !wasDiscont)
			{
				// After the loop, a trailing range gets its last raw point appended at its own x,
				// but only when that x is right of the screen start.
				if (data_samples[data_samples.Count - 1].IsRange)
				{
					prevPr = minIndexer.GetSample(searchIndex - 1);
					int x_positionForPrev = (int)xAxis.ValueToScreenSaturated(prevPr.Time + tm_shift);
					//Важно: Проверка на валидность сохраненной точки в случае если выводимый отрезок сильно меньше одного пиксела. В этом случае возможна ситуация, когда prev попадает ниже начала прорисовки. Но альтернативного решения не видно.
					if (x_positionForPrev > 0)
					{
						//рисуем точку перехода
						data_samples.Add(new GraphSample(x_positionForPrev, new PointD(prevPr.Time + tm_shift, prevPr.Value)));
					}
				}
			}

			//если в последней видимой точке нет отрезков, добавляетм и первую точку за и после этой видимой, исключительно для обеспечения лучшей кликабельности мыши
			if (!fillFirst && !wasDiscont && searchIndex < minIndexer.FullPointsCnt)
			{
				// When the last column was empty, the first point beyond it is appended. Its x may
				// be off screen, capped at Int32.MaxValue.
				prevPr = minIndexer.GetSample(searchIndex);
				int screenXCoord = (int)Math.Min(Int32.MaxValue, xAxis.ValueToScreen(prevPr.Time + tm_shift));

				data_samples.Add(new GraphSample(screenXCoord, new PointD(prevPr.Time + tm_shift, prevPr.Value)));
			}
		}

		#endregion
		#region Get Table Data

		/// <summary>
		/// Copies raw samples from the bottom layer, then applies Transform and the time offset. An
		/// index outside 0..PointsCnt gives an empty array and true.
		/// </summary>
		public override bool GetTableData(long index, int count, ref DataSample[] data)
		{
			bool ret = true;
			bool raiseFileFault = false;
			using (new Helpers.SetLockRW(this._locker, Helpers.SetLockRW.Access.Read))
			{
				data = null;
				if (index < 0 || index > PointsCnt)
				{
					if (data == null)
					{
						data = new DataSample[0];
					}
					else if (data.Length != 0)
					{
						Array.Resize(ref data, 0);
					}

					return true;
				}
				// count is clipped to what exists; for example, PointsCnt 100, index 95 and count
				// 10 give count 5.
				if (index + count > PointsCnt)
				{
					count = (int)(PointsCnt - index);
				}

				FileMapperCache.Inst.LockPageUnload();
				try
				{
					ret &= (this._indexers[0] as SignalLayerLow).GetTableData(index, count, ref data);
				}
				catch
				{
					ret = false;
					raiseFileFault = !this._fileReadFault;
					this._fileReadFault = true;
				}
				FileMapperCache.Inst.UnlockPageUnload();

				if (ret)
				{
					if (!this.Transform.IsEmpty())
					{
						Transform.ListTransform(data);
					}
					if (this._xAxisAdditionalOffset != 0)
					{
						for (int i = 0; i < data.Length; i++)
						{
							data[i].ShiftTime(this._xAxisAdditionalOffset);
						}
					}
				}
			}

			if (raiseFileFault)
			{
				this._RaiseFileReadFault();
			}

			return ret;
		}

		#endregion

		/// <summary>
		/// Reads the bottom layer directly and shifts the time by the display offset.
		/// </summary>
		public override double GetPointTime(long nIndex)
		{
			//не ставим блокировок на запись ААА
			return _GetMyLowIndexer().GetSample(nIndex).Time + _xAxisAdditionalOffset;
		}

		/// <summary>
		/// Returns the index of the first point at or after display time x. Times left of the data
		/// give 0, times right of it give PointsCnt, and a read failure also gives 0.
		/// </summary>
		public override long FindPointByX(double x)
		{
			bool raiseReadFault = false;
			long ret = 0;

			using (new Helpers.SetLockRW(this._locker, Helpers.SetLockRW.Access.Read))
			{
				x -= _xAxisAdditionalOffset; //сдвиг для синхронизации совпадает с порядком в Get Grpah Data (Add then Search)
				if (x <= this._dataRect.Left)
				{
					return 0;
				}
				if (x > this._dataRect.Right)
				{
					return this.PointsCnt;
				}

				FileMapperCache.Inst.LockPageUnload();
				try
				{
					ret = this._indexers[this._indexers.Count - 1].FindPointIndexByTime(x);
				}
				catch
				{
					raiseReadFault = !this._fileReadFault;
					this._fileReadFault = true;
					ret = 0;
				}
				FileMapperCache.Inst.UnlockPageUnload();
			}

			if (raiseReadFault)
			{
				this._RaiseFileReadFault();
			}
			return ret;
		}

		/// <summary>
		/// Lazily caches _indexers[0] as the bottom layer. lock(this) only guards this caching; it
		/// does not take _locker.
		/// </summary>
		private SignalLayerLow _GetMyLowIndexer()
		{
			lock (this)
			{
				if (this._MyLowIndexer == null)
				{
					this._MyLowIndexer = _indexers[0] as SignalLayerLow;
				}
			}

			return this._MyLowIndexer;
		}

		/// <summary>
		/// Min and max samples, with the offset applied, over the raw points fromPoint up to but
		/// excluding fromPoint+count. Returns false when there are no layers, no points or a read
		/// error.
		/// </summary>
		public bool CreateDataRange(long fromPoint, long count, out DataSample minPoint, out DataSample maxPoint)
		{
			bool raiseFileFault = false;
			bool ret = false;
			minPoint = new DataSample();
			maxPoint = new DataSample();

			using (new Helpers.SetLockRW(this._locker, Helpers.SetLockRW.Access.Read))
			{
				if (_indexers.Count <= 0)
				{
					return false;
				}

				long toPoint = fromPoint + count;

				//Значения по X = времени для точек отображаемого диапазона
				double fromTime = this._GetMyLowIndexer().GetSample(fromPoint).Time;
				// When the range reaches the end of the data, the right border is positive
				// infinity so the last points are included.
				double toTime = double.PositiveInfinity;

				if (toPoint < PointsCnt)
				{
					toTime = this._GetMyLowIndexer().GetSample(toPoint).Time;
				}

				FuzzyPoint x_left = new FuzzyPoint(fromTime);
				FuzzyPoint x_right = new FuzzyPoint(toTime);

				AbortFlag asyncAbort = new AbortFlag();

				FileMapperCache.Inst.LockPageUnload();
				try
				{
					bool noPoints = true;
					// toPoint is overwritten with the index where the search stopped; it is not
					// used afterwards.
					DataRange resProb = _indexers[_indexers.Count - 1].CreateDataRange(ref x_left, ref x_right, _indexers, fromPoint, out toPoint, out noPoints);

					ret = !noPoints;
					if (ret)
					{
						minPoint = resProb.MinSample;
						maxPoint = resProb.MaxSample;

						minPoint.ShiftTime(this._xAxisAdditionalOffset);
						maxPoint.ShiftTime(this._xAxisAdditionalOffset);
					}
				}
				catch
				{
					raiseFileFault = !this._fileReadFault;
					this._fileReadFault = true;
					ret = false;
				}
				FileMapperCache.Inst.UnlockPageUnload();
			}

			if (raiseFileFault)
			{
				this._RaiseFileReadFault();
			}
			return ret;
		}

		//------------------------------------------------------------------------------

		public uint AddSamples(DataSample sample)
		{
			// Wraps a single sample in a list so that it goes through the same filtering as a
			// batch.
			List<DataSample> samples = new List<DataSample>(1);
			samples.Add(sample);
			return this.AddSamples(samples);
		}




		/// <summary>
		/// Appends samples in time order and returns how many were passed to the bottom layer.
		/// Returns 0 for an empty list, a disposed signal, an all-old batch or a read failure. The
		/// caller's list is edited in place: stale samples are removed from it.
		/// </summary>
		public uint AddSamples(List<DataSample> samples)
		{
			if (samples.Count == 0)
			{
				return 0;
			}

			uint sampleAdded = 0;
			bool raiseFileWriteFault = false;
			bool raiseFileWriteRestored = false;
			bool raiseFileFault = false;

			using (new Helpers.SetLockRW(this._locker, Helpers.SetLockRW.Access.Write))
			{
				if (this._disposed)
				{
					return 0;
				}

				// Quick exit when both the first and the last sample are not newer than the last
				// accepted point.
				if (this._LastAddedPoint.Time >= samples[samples.Count - 1].Time &&
					this._LastAddedPoint.Time >= samples[0].Time)
				{
					return 0;
				}

				// NaN marks the vertical bounds as unset, so the first real value sets both Top
				// and Bottom.
				if (this._indexers[0].FullPointsCnt == 0)
				{
					this._dataRect.Top = this._dataRect.Bottom = double.NaN;
				}

				//Контроль двойного добавления
				for (int sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
				{
					// Removes each run of samples not newer than the last accepted time. For
					// example, last time 5 and times [3,6,4,7]: 3 is dropped, last becomes 6, then
					// 4 is dropped, leaving [6,7] and last time 7.
					if (this._LastAddedPoint.Time >= samples[sampleIndex].Time)
					{
						int removeUpTo = sampleIndex + 1;
						for (; removeUpTo < samples.Count; removeUpTo++)
						{
							if (this._LastAddedPoint.Time < samples[removeUpTo].Time)
								break;
						}

						samples.RemoveRange(sampleIndex, removeUpTo - sampleIndex);

						if (samples.Count == sampleIndex)
							break;
					}


					this._LastAddedPoint = samples[sampleIndex];//Сохраняем последнюю добавленую точку

					// A discontinuity still becomes the last point, but its value does not widen
					// the vertical bounds.
					if (this._LastAddedPoint.IsDiscontinuity)
					{
						continue;
					}

					if (double.IsNaN(this._dataRect.Top) || this._dataRect.Top < this._LastAddedPoint.Value)
					{
						this._dataRect.Top = this._LastAddedPoint.Value;
					}

					if (double.IsNaN(this._dataRect.Bottom) || this._dataRect.Bottom > this._LastAddedPoint.Value)
					{
						this._dataRect.Bottom = this._LastAddedPoint.Value;
					}
				}

				if (samples.Count == 0)
				{
					return 0;
				}

				// Left is set from the first sample only when the signal was empty; Right is set
				// below to the newest time.
				if (this._indexers[0].FullPointsCnt == 0)
				{
					this._dataRect.Right = this._dataRect.Left = samples[0].Time;
				}


				try
				{
					// A false return from the bottom layer means a write fault. The flag flips
					// once in each direction, so the fault and restored events each fire only on a
					// change.
					if (!_GetMyLowIndexer().AddSamples(new DataPacket_DataSample(samples), this._indexers))
					{
						if (!this._fileWriteFault)
						{
							this._fileWriteFault = true;
							raiseFileWriteFault = true;
						}
					}
					else if (this._fileWriteFault)
					{
						this._fileWriteFault = false;
						raiseFileWriteRestored = true;
					}

					this._dataRect.Right = this._LastAddedPoint.Time;

					sampleAdded += (uint)samples.Count;
				}
				catch
				{
					raiseFileFault = !this._fileReadFault;
					this._fileReadFault = true;
				}
			}

			// The data-changed event and the fault events are raised after the write lock is
			// released.
			this._RaiseDataChanged();

			if (raiseFileFault)
			{
				this._RaiseFileReadFault();
			}
			if (raiseFileWriteFault)
			{
				this._RaiseFileWriteFault();
			}
			else if (raiseFileWriteRestored)
			{
				this._RaiseFileWriteRestored();
			}

			return sampleAdded;
		}

		public delegate bool VerifyIndexerProgressDelegate(long nVerifiedPointsCnt);
		/// <summary>
		/// Rescans all raw samples and checks that times are finite and strictly increasing, and
		/// that every summary entry equals the min/max recomputed from the level below. A mismatch
		/// throws after marking a read fault.
		/// </summary>
		public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc)
		{
			SignalLayerLow minInd = this._GetMyLowIndexer();
			SignalLayerIndexer[] Indx = new SignalLayerIndexer[this._indexers.Count];

			for (int i = 1; i < this._indexers.Count; i++)
			{
				Indx[i] = this._indexers[i] as SignalLayerIndexer;
			}


			DataRange[] TimesStats = new DataRange[this._indexers.Count];
			for (int i = 0; i < _indexers.Count; i++)
			{
				TimesStats[i] = DataRange.CreateNaN();
			}

			// prevTime starts at -1, so the first raw time must be greater than -1.
			long lowInd = 0;
			double prevTime = -1;

			TimesStats[0] = DataRange.CreateNaN();

			bool raiseFileFault = false;

			try
			{
				// The page-unload lock is released and taken again every 1,000,000 points. At that
				// point progressFunc may stop the check by returning false.
				long restoredPointsCnt = Math.Min(1000000, minInd.FullPointsCnt);

				FileMapperCache.Inst.LockPageUnload();

				while (lowInd < minInd.FullPointsCnt)
				{
					if (lowInd >= restoredPointsCnt)
					{
						FileMapperCache.Inst.UnlockPageUnload();
						FileMapperCache.Inst.LockPageUnload();

						restoredPointsCnt = Math.Min(restoredPointsCnt + 1000000, minInd.FullPointsCnt);

						if (progressFunc != null && !progressFunc.Invoke(lowInd))
						{
							return;
						}
					}


					// Reads one block of raw points, as many as the bottom layer's compression,
					// and accumulates them in TimesStats[0].
					for (long lowElCnt = 0; lowElCnt < minInd.GetIndexCompression(); lowElCnt++)
					{

						DataSample sample = minInd.GetSample(lowInd);

						if (double.IsNaN(sample.Time) || double.IsInfinity(sample.Time) || sample.Time <= prevTime)
						{
							throw new Exception(String.Format(LocalizableResources.GetString("Sig_RstrWrn_PartlyDamagedIndexer"), lowInd));
						}

						prevTime = sample.Time;

						TimesStats[0].Union(ref sample);
						lowInd++;

						if (lowInd >= minInd.FullPointsCnt)
						{
							break;
						}
					}

					// Index of the first-level entry covering the block just read; for example,
					// compression 4 and lowInd 8 give (8-1)/4 = 1.
					long curLowVal = (lowInd - 1) / minInd.GetIndexCompression();

					int CurHightLevel = 0;

					while (CurHightLevel + 1 < Indx.Length)
					{
						DataRange val = Indx[CurHightLevel + 1].GetRangeX(curLowVal);

						if (val.MaxTime != TimesStats[CurHightLevel].MaxTime ||
							val.MinTime != TimesStats[CurHightLevel].MinTime ||
							val.MaxSample.Time != TimesStats[CurHightLevel].MaxSample.Time ||
							val.MaxSample.Value != TimesStats[CurHightLevel].MaxSample.Value ||
							val.MinSample.Time != TimesStats[CurHightLevel].MinSample.Time ||
							val.MinSample.Value != TimesStats[CurHightLevel].MinSample.Value)
						{
							throw new Exception(String.Format(LocalizableResources.GetString("Sig_RstrWrn_PartlyDamagedIndexer"), lowInd));
						}

						// Climbs one level only when this entry completes a block of the next
						// level, or at the end of data; otherwise checking stops at this level.
						TimesStats[CurHightLevel + 1].Union(ref val);

						if (lowInd < minInd.FullPointsCnt && (curLowVal + 1) % Indx[CurHightLevel + 1].GetIndexCompression() != 0)
						{
							break;
						}

						CurHightLevel++;
						curLowVal /= Indx[CurHightLevel].GetIndexCompression();
					}

					// Clears the accumulated stats for every level whose block has just been
					// checked.
					while (CurHightLevel >= 0)
					{
						TimesStats[CurHightLevel] = DataRange.CreateNaN();

						CurHightLevel--;
					}
				}
			}
			catch
			{
				raiseFileFault = !this._fileReadFault;
				this._fileReadFault = true;
				throw;
			}
			finally
			{
				FileMapperCache.Inst.UnlockPageUnload();
				if (raiseFileFault)
				{
					this._RaiseFileReadFault();
				}
			}
		}

		/// <summary>
		/// Rebuilds an empty signal from a restore-source storage. It copies the raw samples
		/// through AddSamples and writes a log line about damage or point-count differences. Any
		/// failure removes all layers, deletes the signal's files and rethrows.
		/// </summary>
		public override void ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate RestoreProgressUpdate, out string logLine)
		{
			if (PointsCnt > 0)
			{
				logLine = LocalizableResources.GetString("Sig_RstrErr_InvalidDestSignal");
				throw new Exception(logLine);
			}

			logLine = "";

			bool badFile = false;
			long pointsImported = 0;
			long dataImported = 0;
			long pointsSkipped = 0;

			FileMapperStorage_DataSample Indexer_sourceStorage = null;
			bool FileMapperCacheLocked = false;
			try
			{
				// The {0} placeholder in the mask is rewritten before the source storage is
				// opened.
				sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}");

				long sourceHeaderStoredDataCnt;
				long storedDataCountInFile;
				byte[] configData;
				Indexer_sourceStorage = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.OpenStorageForRestore(sourcePathAndFileMask, out sourceHeaderStoredDataCnt, out storedDataCountInFile, out configData);

				int configOffset = 0;
				// The header counts as damaged if the stored config is not accepted, is not read
				// to its exact end, or the header point count is 0.
				if (!this.ApplyStoredConfig(configData, ref configOffset) || configOffset != configData.Length || sourceHeaderStoredDataCnt == 0)
				{
					logLine = String.Format(LocalizableResources.GetString("Sig_RstrErr_HeaderDamaged"), Name);
				}

				if (sourceHeaderStoredDataCnt == 0)
				{
					badFile = true;
				}

				//Переносим данные в индексатор - первый канал (чтобы добавилось ровно столько точек, сколько записалось в физическом файле)
				if (storedDataCountInFile > 0)
				{
					long prevTime = 0;
					List<DataSample> dataPrev = new List<DataSample>(100000);

					FileMapperCache.Inst.LockPageUnload();
					FileMapperCacheLocked = true;

					FileMapperStorage<DataSample, FileMapperStorage_DataSample>.PointerInFile pointIter = Indexer_sourceStorage.GetPointIterator(0);

					// Reads the source in chunks of up to 100,000 samples. prevTime counts file
					// positions read, not times.
					while (prevTime < storedDataCountInFile)
					{
						if (!FileMapperCacheLocked)
						{
							FileMapperCache.Inst.LockPageUnload();
							FileMapperCacheLocked = true;
							pointIter.UpdatePointerAfterCacheOptimize();
						}

						long dataFound = Math.Min(100000, storedDataCountInFile - prevTime);

						dataPrev.Clear();

						DataSample sample = new DataSample();
						Exception cachEx = null;

						try
						{
							for (long dataPointer = 0; dataPointer < dataFound; dataPointer++)
							{
								if (!pointIter.GetCurPoint(ref sample))
								{
									storedDataCountInFile = prevTime;
									break;
								}

								// Samples with time 0 and value 0 are skipped and do not count
								// toward the chunk size, but they still advance the position
								// count.
								if (sample.Time == 0 && sample.Value == 0)
								{
									pointsSkipped++;
									dataPointer--;
									dataFound++;
								}
								else
								{
									dataPrev.Add(sample);
								}

								prevTime++;

								if (!pointIter.MoveNext())
								{
									storedDataCountInFile = prevTime;
									break;
								}
							}
						}
						catch (Exception ex)
						{
							cachEx = ex;
						}


						// The page-unload lock is released before AddSamples, which takes the
						// signal's own locks. Samples already read are added even when the read
						// failed, and the saved exception is thrown afterwards.
						FileMapperCache.Inst.UnlockPageUnload();
						FileMapperCacheLocked = false;

						//Для части файла - записываем, что считали
						if (AddSamples(dataPrev) != dataFound)
						{
							badFile = true;
						}

						// Progress is reported as bytes read, positions times the sample size,
						// once that figure exceeds 2,000,000.
						dataImported = prevTime * DataSample.SizeOfStatic();

						if (dataImported - pointsImported > 2000000 && RestoreProgressUpdate != null)
						{
							RestoreProgressUpdate(dataImported);
						}

						if (cachEx != null)
						{
							throw cachEx;
						}

					}
				}

				// Unless an empty file is allowed, a restore with no points is an error and
				// triggers cleanup.
				if (PointsCnt == 0 && !allowEmptyFile)
				{
					throw new Exception(LocalizableResources.GetString("Sig_RstrErr_EmptySignalFile"));
				}

				// The log reports the gap between the header count and the points restored; for
				// example, header 1000 and 990 restored report 10 points not restorable. A header
				// count of 0 is replaced by the number of positions read.
				if (badFile || sourceHeaderStoredDataCnt != PointsCnt)
				{
					if (logLine.Length > 0)
						logLine += "\r\n";

					logLine += String.Format(LocalizableResources.GetString("Sig_RstrInf_SignalRestored"), this.Name);
					if (sourceHeaderStoredDataCnt == 0)
					{
						sourceHeaderStoredDataCnt = storedDataCountInFile;
					}

					if (sourceHeaderStoredDataCnt != PointsCnt)
					{
						if (sourceHeaderStoredDataCnt > PointsCnt)
						{
							logLine += "(" + String.Format(LocalizableResources.GetString("Sig_RstrInf_NotRestorablePointsInfo"), sourceHeaderStoredDataCnt - PointsCnt) + ")";
						}
						else
						{
							logLine += "(" + String.Format(LocalizableResources.GetString("Sig_RstrInf_AdditionalRestoredPointsInfo"), PointsCnt - sourceHeaderStoredDataCnt) + ")";
						}
					}
				}
			}
			catch
			{
				// UsedFiles is read before the layers are disposed and cleared, and each file is
				// then deleted, ignoring errors.
				List<String> usedFiles = this.UsedFiles;

				using (new Helpers.SetLockRW(this._locker, Helpers.SetLockRW.Access.Write))
				{
					foreach (SignalLayerFreeTime ind in this._indexers)
					{
						ind.Dispose();
					}
					this._indexers.Clear();
				}

				foreach (String fName in usedFiles)
				{
					try
					{
						File.Delete(fName);
					}
					catch
					{
					}
				}
				throw;
			}
			finally
			{
				// Releases the page-unload lock only if the read loop still holds it, then closes
				// the source storage.
				if (FileMapperCacheLocked)
				{
					FileMapperCache.Inst.UnlockPageUnload();
				}
				FileMapperCacheLocked = false;

				if (Indexer_sourceStorage != null)
				{
					Indexer_sourceStorage.Dispose();
				}
			}
		}
	}
}
