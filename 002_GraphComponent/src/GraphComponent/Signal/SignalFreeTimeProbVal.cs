using GraphComponent.Helpers;
using System;
using System.Collections.Generic;
using System.IO;

namespace GraphComponent.Signal
{
	/// <summary>
	/// Класс, используемый для относительно медленно изменяющихся бинарных значений, с неравномерным расположением
	/// точек по времени.
	/// </summary>
	public class SignalFreeTimeProbVal : Signal<SignalLayerFreeTime>, IDataSourceWithProbPoint
	{
		protected DataSampleProb _LastAddedPoint;
		private SignalLayerProbValLow _MyLowIndexer;

		protected SignalFreeTimeProbVal(string name, string group, string fileNameMask)
			: base(name, group, fileNameMask)
		{
			// A time of negative infinity lets any first sample pass the "newer than last" check.
			_LastAddedPoint = DataSampleProb.Discontinuity;
			_LastAddedPoint.Time = Double.NegativeInfinity;
			_LastAddedPoint.ValueMin = _LastAddedPoint.ValueMax = _LastAddedPoint.ValueAverage = 0;
		}

		protected override SignalLayerFreeTime CreateLayer(string fileNameMask, SignalLayerFreeTime previousIndexer, LoadReason reason, int pointsCntBeforeFirstStore)
		{
			// Layer 0 is always the low layer that holds the raw samples. Every other layer is an
			// index over the one below.
			if (previousIndexer == null)
				return new SignalLayerProbValLow(fileNameMask, reason, pointsCntBeforeFirstStore, this);
			return new SignalLayerProbValIndexer(fileNameMask, previousIndexer, reason, true, pointsCntBeforeFirstStore, this);
		}

		#region Конструктор\Деструктор

		/// <summary>
		/// Открывает сигнал из имеющийся в директории файлов, созданных необходимых для загрузки сигнала с диска
		///	в случае чтерезчур старого формата файлов сигнала файлы должны быть заблаговременно приведены к необходимому
		///	формату
		/// </summary>
		/// <param name="name">Имя сигнала</param>
		/// <param name="group">Группа сигнала</param>
		/// <param name="FileNameMask">Маска файлов. Им должен соответствовать существующий файл(ы) сигнала на диске.
		/// Функция попытается загрузить из того файла(ов), который(е) созданы именно текущей версией
		/// программы. Фактически это означает, что файлы могут не существовать вообще или иметь
		/// подстановку нуля в соответствие тому, как это сделал метод CreateNewSignal(). </param>
		/// <param name="AllowTestResume">Если true - то при попытке обнаружить сбойный индексатор
		/// попробовать первое соединение о нижним индексатором</param>
		/// <param name="pointsCntForFirstStore">Размер очереди для создания первой порции данных
		/// отдаваемой в нижний индексатор.</param>
		/// <returns>Созданный с помощью факторного метода сигнал</returns>
		/// <exception cref="ArgumentException">Если процесс загрузки не смог обнаружить файлы сигнала в указанной директории,
		/// или файлы не могут быть использованы для загрузки сигнала по не установленным причинам.</exception>
		/// <exception cref="Exception">Если файлы сигнала сильно повреждены или отсутствуют (что из них точно не 
		/// восстановить сигнал в целом), но могут представлять существенную ценность как последовательность для Import-а.</exception>
		/// <exception cref="System.IOException">Если произошла ошибка ввода/вывода, которая не привела к 
		/// повреждению данных сигнала.</exception>
		/// <exception cref="SignalOpenException">Если произошла ошибка при загрузке 
		/// сигнала с диска, но имеется ненулевая вероятность восстановить данные сигнала
		/// с помощью обычного открытия, как последовательности.</exception>
		public static SignalFreeTimeProbVal OpenSignal(string name, string group, string FileNameMask, bool AllowTestResume, int pointsCntForFirstStore)
		{
			SignalFreeTimeProbVal sig = null;
			try
			{
				// Под такими именами файлов должны быть сохранены её индексаторы
				sig = new SignalFreeTimeProbVal(name, group, FileNameMask);

				sig.InitOpenSignal(AllowTestResume, pointsCntForFirstStore);

				return sig;
			}
			catch
			{
				// A partly constructed signal is disposed so its file handles are released before
				// the exception propagates.
				if (sig != null)
					sig.Dispose();
				throw;
			}
		}

		protected override void InitOpenSignal(bool AllowTestResume, int pointsCntForFirstStore)
		{
			base.InitOpenSignal(AllowTestResume, pointsCntForFirstStore);


			SignalLayerProbValLow LowIndexer = _GetMyLowIndexer();

			// After opening, the last stored sample becomes the baseline for rejecting older
			// samples in AddSamples.
			if (PointsCnt > 0)
				_LastAddedPoint = LowIndexer.GetSample(LowIndexer.FullPointsCnt - 1);
			else
				_LastAddedPoint.Time = Double.NegativeInfinity;
		}

		/// <summary>
		/// Создает новый сигнал и совершенно пустые файлы для него на диске.
		/// </summary>
		/// <param name="name">Имя сигнала</param>
		/// <param name="Group">Группа сигнала</param>
		/// <param name="FileNameMask">Маска файлов сигнала. Подстроку "{0}" в ней будет заменено числом '0' - для
		/// первого слоя индексаторов, именно первый и будет создан этой функцией.</param>
		/// <param name="sensorMin">Начальное значение нулевого канала сигнала. May be NaN.</param>
		/// <param name="sensorMax">Начальное значение первого канала сигнала. May be NaN.</param>
		/// <param name="pointsCntForFirstStore">Размер очереди для создания первой порции данных
		///	отдаваемой в нижний индексатор.</param>
		/// <returns>Созданный с помощью факторного метода сигнал</returns>
		/// <exception cref="System.IO.IOException">Если файл, необходимый для создания сигнала, не существует.</exception>
		/// <exception cref="ArgumentNullException">Если одна из указанных строк - null или пустая строка.</exception>
		/// <exception cref="ArgumentOutOfRangeException">Если size - меньше десяти.</exception>
		/// <exception cref="ArgumentException">Если FileNameMask равна уже существующей на диске маске.</exception>
		public static SignalFreeTimeProbVal CreateNewSignal(string name, string group, string FileNameMask, double sensorMin, double sensorMax, int pointsCntForFirstStore)
		{
			SignalFreeTimeProbVal sig;

			sig = new SignalFreeTimeProbVal(name, group, FileNameMask);

			sig.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);
			// Caches the low layer, which holds the raw samples, for fast access.
			sig._MyLowIndexer = sig._indexers[0] as SignalLayerProbValLow;

			return sig;
		}

		/// <summary>
		/// Создает новый сигнал, хранимый только в памяти.
		/// </summary>
		/// <param name="name">Имя сигнала</param>
		/// <param name="group">Группа сигнала</param>
		/// <param name="sensorMin">Начальное значение нулевого канала сигнала. May be NaN.</param>
		/// <param name="sensorMax">Начальное значение первого канала сигнала. May be NaN.</param>
		/// <returns>Созданный с помощью факторного метода сигнал</returns>
		/// <exception cref="System.IO.IOException">Если файл, необходимый для создания сигнала, не существует.</exception>
		/// <exception cref="ArgumentNullException">Если одна из указанных строк - null или пустая строка.</exception>
		/// <exception cref="ArgumentOutOfRangeException">Если size - меньше десяти.</exception>
		/// <exception cref="ArgumentException">Если FileNameMask равна уже существующей на диске маске.</exception>
		public static SignalFreeTimeProbVal CreateNewSignalMemoryBased(string name, string group, double sensorMin, double sensorMax)
		{
			SignalFreeTimeProbVal sig;

			// An empty mask selects a memory-only signal.
			sig = new SignalFreeTimeProbVal(name, group, "");

			// Zero is passed because a memory signal has no first-store queue.
			sig.InitNewSignal(sensorMin, sensorMax, 0);
			sig._MyLowIndexer = sig._indexers[0] as SignalLayerProbValLow;

			return sig;
		}

		/// <summary>
		/// Создает новый сигнал и совершенно пустые файлы для него на диске.
		/// </summary>
		/// <param name="name">Имя сигнала</param>
		/// <param name="Group">Группа сигнала</param>
		/// <param name="FileNameMask">Маска файлов сигнала. Подстроку "{0}" в ней будет заменено числом '0' - для
		/// первого слоя индексаторов, именно первый и будет создан этой функцией.</param>
		/// <param name="pointsCntForFirstStore">Размер очереди для создания первой порции данных
		///	отдаваемой в нижний индексатор.</param>
		/// <returns>Созданный с помощью факторного метода сигнал</returns>
		/// <exception cref="System.IO.IOException">Если файл, необходимый для создания сигнала, не существует.</exception>
		/// <exception cref="ArgumentNullException">Если одна из указанных строк - null или пустая строка.</exception>
		/// <exception cref="ArgumentOutOfRangeException">Если size - меньше десяти.</exception>
		/// <exception cref="ArgumentException">Если FileNameMask равна уже существующей на диске маске.</exception>
		public static SignalFreeTimeProbVal CreateNewSignal(string name, string group, string FileNameMask, int pointsCntForFirstStore)
		{
			return CreateNewSignal(name, group, FileNameMask, Double.NaN, Double.NaN, pointsCntForFirstStore);
		}

		/// <summary>
		/// Создает новый сигнал, хранимый только в памяти.
		/// </summary>
		/// <param name="name">Имя сигнала</param>
		/// <param name="group">Группа сигнала</param>
		/// <returns>Созданный с помощью факторного метода сигнал</returns>
		/// <exception cref="System.IO.IOException">Если файл, необходимый для создания сигнала, не существует.</exception>
		/// <exception cref="ArgumentNullException">Если одна из указанных строк - null или пустая строка.</exception>
		/// <exception cref="ArgumentOutOfRangeException">Если size - меньше десяти.</exception>
		/// <exception cref="ArgumentException">Если FileNameMask равна уже существующей на диске маске.</exception>
		public static SignalFreeTimeProbVal CreateNewSignalMemoryBased(string name, string group)
		{
			return CreateNewSignalMemoryBased(name, group, Double.NaN, Double.NaN);
		}

		#endregion
		#region IDataSourceGraphWithProb

		public override SignalType Type
		{
			get
			{
				SignalType Type = SignalType.FreeTimeProbVal;
				if (IsMemoryBased)
					Type |= SignalType.Memory;
				return Type;
			}
		}

		/// <summary>
		/// Запрашивает последнюю данную, добавленную в этот сигнал. Результат - ложь, если у сигнала нет индексаторов.
		/// </summary>
		/// <param name="sample">Последняя данная, добавленная в этот сигнал, или DataSampleProb.Discontinuity
		/// если у сигнала нет индексаторов.</param>
		/// <returns>Истина, если получить данные удалось, и они доступны по ссылке sample</returns>
		public bool TryGetLastSample(out DataSampleProb sample)
		{
			// Without indexers the signal holds no data, so the cached point is not returned.
			if (_indexers.Count == 0)
			{
				sample = DataSampleProb.Discontinuity;
				return false;
			}

			sample = _LastAddedPoint;

			return true;
		}

		#endregion

		protected override bool UpdateBoundsInfo()
		{
			bool fileReadFaultRaised = false;
			bool res = true;

			using (new SetLockRW(_locker, SetLockRW.Access.Write))
			{
				try
				{
					// The page lock keeps the mapped pages loaded while indexers are read. Every
					// path releases it in finally.
					FileMapperCache.Inst.LockPageUnload();

					bool bEmpty;
					// Infinite bounds ask the top layer for the range of the whole signal.
					FuzzyPoint l = new FuzzyPoint(Double.NegativeInfinity), r = new FuzzyPoint(Double.PositiveInfinity);
					DataRangeProb range = _indexers[_indexers.Count - 1].CreateDataRangeProb(ref l, ref r, _indexers, out bEmpty);
					if (bEmpty)
					{
						_dataRect = new RectD(0, 0, 0, 0);
					}
					else
					{
						_dataRect = new RectD(range.MinTime, range.MaxTime, range.MinSample.Value, range.MaxSample.Value);
						
						// Проверим, что нулевой момент в верхнем равен нулевому моменту в теоретически минимальном существующем, но
						// проверки всей последовательности нет никакой.
						SignalLayerProbValLow LowIndexer = _GetMyLowIndexer();
						// Only the first and last times of the low layer are compared with each
						// upper layer's overall range. Nothing between them is checked here.
						Double t1 = LowIndexer.GetSample(0).Time, t2 = LowIndexer.GetSample(_indexers[0].FullPointsCnt - 1).Time;
						// A NaN or infinite end time means the stored low layer is unreadable.
						// Throwing routes it to the read-fault handling below.
						if (Double.IsNaN(t1) || Double.IsInfinity(t1) || Double.IsNaN(t2) || Double.IsInfinity(t2))	// Необходимая диагностика
							throw new FileLoadException();
						for (int i = 1; i < _indexers.Count; i++)
						{
							SignalLayerProbValIndexer Indexer = _indexers[i] as SignalLayerProbValIndexer;
							if (t1 != Indexer.GetRangeX(0).MinTime || t2 != Indexer.GetRangeX(Indexer.ThisIndexerPointsCnt - 1).MaxTime)
							{
								throw new FileLoadException();
							}
						}
					}
				}
				catch
				{
					// Only the first fault since the flag was cleared raises the event. Later
					// faults just return false.
					fileReadFaultRaised = !_fileReadFault;
					_fileReadFault = true;
					res = false;
				}
				finally
				{
					FileMapperCache.Inst.UnlockPageUnload();
				}
			}

			if (fileReadFaultRaised)
				_RaiseFileReadFault();
			return res;
		}

		public override bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged)
		{
			bool ret = true;
			using (new SetLockRW(_locker, SetLockRW.Access.Write))
			{
				// The baseline is reset so that samples of any time are accepted after the clear.
				_LastAddedPoint.Time = Double.NegativeInfinity;
				_LastAddedPoint.ValueMin = _LastAddedPoint.ValueMax = _LastAddedPoint.ValueAverage = 0;
				// Base notification is suppressed, so the event is raised once, after the lock is
				// released.
				ret = base.Clear(sensorMin, sensorMax, false);
			}
			if (notifyDataChanged)
				_RaiseDataChanged();
			return ret;
		}

		#region IDataSourceGraphWithProb

		public virtual bool GetGraphData(Axis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort)
		{
			bool fileReadFaultRaised = false;
			bool res = false;
			try
			{
				using (new SetLockRW(_locker, SetLockRW.Access.Read))
				{
					if (_disposed)
						return true;

					if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue)
						return true;

					int numPoints = xAxis.Length;

					if (numPoints == 0)
						return true;

					if (_indexers.Count <= 0)
						return true;

					// Capacity is twice the pixel count, because a pixel can add extra edge or gap
					// samples besides its own.
					List<GraphSampleProb> sample_list = new List<GraphSampleProb>(numPoints * 2);
					FileMapperCache.Inst.LockPageUnload();

					try
					{
						_InternalGetGraphData(xAxis, asyncAbort, ref sample_list);
						res = true;
					}
					catch
					{
						fileReadFaultRaised = !_fileReadFault;
						_fileReadFault = true;
						res = false;
					}

					// Released before the results are copied, because the copy no longer touches
					// mapped pages.
					FileMapperCache.Inst.UnlockPageUnload();

					// An aborted run is reported as failure and its partial samples are discarded.
					res &= !asyncAbort.Aborted;

					if (res)
					{
						Array.Resize(ref data, sample_list.Count);
						sample_list.CopyTo(data, 0);
						Transform.ListTransform(data);
					}
				}
			}
			finally
			{
				if (!res)
					Array.Resize(ref data, 0);

				if (fileReadFaultRaised)
					_RaiseFileReadFault();
			}

			return res;
		}

		#endregion

		#region IDataSourceGraph

		/// <summary>
		/// Производит получение данных для отображения этого сигнала в компоненте рисования
		///	графиков.
		/// </summary>
		/// <returns>true, если было успешное завершение, false, если прервано (без исключения)</returns>
		/// <param name="xAxis">Ось X (времени), по которой производится получение данных</param>
		/// <param name="data">Массив данных для отображения</param>
		/// <param name="asyncAbort">Параметр, прерывание расчёта по которому не вырабатывает исключения.</param>
		public override bool GetGraphData(Axis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
		{
			bool fileReadFaultRaised = false;
			bool res = false;
			try
			{
				using (new SetLockRW(_locker, SetLockRW.Access.Read))
				{
					if (_disposed)
						return true;

					if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue)
						return true;

					int numPoints = xAxis.Length;

					if (numPoints == 0)
						return true;

					if (_indexers.Count <= 0)
						return true;

					List<GraphSample> sample_list = new List<GraphSample>(numPoints * 2);
					FileMapperCache.Inst.LockPageUnload();

					try
					{
						#region Внутренняя функция _InternalGetGraphData

						{
							// Builds min/max/average samples and then keeps only the screen
							// position and the min and max points.
							List<GraphSampleProb> sample_list_prob = new List<GraphSampleProb>(xAxis.Length + 2);
							_InternalGetGraphData(xAxis, asyncAbort, ref sample_list_prob);
							if (sample_list_prob == null || sample_list_prob.Count == 0 || asyncAbort.Aborted)
							{
								sample_list.Clear();
							}
							else
							{
								if (sample_list.Capacity < sample_list_prob.Count)
									sample_list.Capacity = sample_list_prob.Count;
								sample_list.Clear();
								foreach (GraphSampleProb prob in sample_list_prob)
									sample_list.Add(new GraphSample(prob.ScreenPosX, prob.MinPoint, prob.MaxPoint));
							}
						}

						#endregion

						res = true;
					}
					catch
					{
						fileReadFaultRaised = !_fileReadFault;
						_fileReadFault = true;
						res = false;
					}

					FileMapperCache.Inst.UnlockPageUnload();

					res &= !asyncAbort.Aborted;

					if (res)
					{
						Array.Resize(ref data, sample_list.Count);
						sample_list.CopyTo(data, 0);
						Transform.ListTransform(data);
					}
				}
			}
			finally
			{
				if (!res)
					Array.Resize(ref data, 0);

				if (fileReadFaultRaised)
					_RaiseFileReadFault();
			}

			return res;
		}

		/// <summary>
		/// Производит получение данных для отображения этого сигнала в компоненте рисования
		///	графиков.
		/// </summary>
		internal void _InternalGetGraphData(Axis xAxis, AbortFlag asyncAbort, ref List<GraphSampleProb> data_samples)
		{
			// The offset is subtracted from screen-derived times to search stored times. It is
			// added back to every time placed into the output.
			double AdditionalOffset = _xAxisAdditionalOffset;
			
			SignalLayerProbValLow LowIndexer = _GetMyLowIndexer();
			SignalLayerFreeTime HighIndexer = _indexers[_indexers.Count - 1];

			// Для первой точки ищем начальную границу через поиск.

			FuzzyPoint l, r;
			l.Value = xAxis.ScreenToValue(0) - AdditionalOffset;
			// The fuzzy edges reach one third of a pixel to each side. A point near a pixel
			// boundary is then matched without spilling into the neighbouring pixel.
			l.FuzzyMin = xAxis.ScreenToValue(0 - 1.0 / 3.0) - AdditionalOffset;	// Не заходим в предыдущий пиксел
			l.FuzzyMax = xAxis.ScreenToValue(0 + 1.0 / 3.0) - AdditionalOffset;	// Не заходим в следующий пиксел

			double LastLeftTime = xAxis.MinValue - AdditionalOffset;
			double AxisTimeEnd = xAxis.MaxValue;
			// Index of the first point at or after the left edge of the axis. The point before it,
			// if any, is drawn so the line enters from off-screen.
			long CurPointIndex = HighIndexer.FindPointIndexByTime(LastLeftTime);
			if (asyncAbort.Aborted)	// На таком низком уровне прерывания не выкидываем исключений, а молча выходим.
				return;

			// Слева границы может не быть, если индексатор пуст, или пиксел левее, чем первая точка.
			DataSampleProb DiscontinuityPoint;
			if (CurPointIndex > 0)
				DiscontinuityPoint = LowIndexer.GetSample(CurPointIndex - 1);
			else
				DiscontinuityPoint = DataSampleProb.Discontinuity;
			bool CurRangeIsDiscrtnty = DiscontinuityPoint.IsDiscontinuity;
			bool NeedToAdd = !CurRangeIsDiscrtnty;
			if (NeedToAdd)
			{
				// A point far to the left is clamped to Int16.MinValue so the screen position fits
				// in an int and stays usable for drawing.
				int posx = (int)Math.Max(Int16.MinValue, Math.Floor(xAxis.ValueToScreen(DiscontinuityPoint.Time + AdditionalOffset)));
				data_samples.Add(new GraphSampleProb(posx, new GraphComponent.PointD(DiscontinuityPoint.Time + AdditionalOffset, DiscontinuityPoint.ValueMin),
					new GraphComponent.PointD(DiscontinuityPoint.Time + AdditionalOffset, DiscontinuityPoint.ValueMax), DiscontinuityPoint.ValueAverage, false));
			}

			long CurRangeLength = 1;
			int i;

			for (i = 0; i < xAxis.Length; i++)
			{
				long CurLeftPointIndex = CurPointIndex;
				// Stops once all stored points have been consumed. Pixels to the right get no
				// samples.
				if (CurLeftPointIndex >= LowIndexer.FullPointsCnt)
					break;

				LastLeftTime = xAxis.ScreenToValue(0 + i + 1) - AdditionalOffset;

				r.Value = LastLeftTime;
				r.FuzzyMin = xAxis.ScreenToValue(0 + i + 1 - 1.0 / 3.0) - AdditionalOffset;	// Не заходим в предыдущий пиксел
				r.FuzzyMax = xAxis.ScreenToValue(0 + i + 1 + 1.0 / 3.0) - AdditionalOffset;	// Не заходим в следующий пиксел

				// В CurPointIndex запишется индекс правой по времени границы диапазона.
				bool HasOneMoreSpbIndexerPoint;
				DataRangeProb CurRange = HighIndexer.CreateDataRangeProb(ref l, ref r, _indexers, CurLeftPointIndex, out CurPointIndex, out HasOneMoreSpbIndexerPoint);
				if (asyncAbort.Aborted)
					return;

				// When the upper layer reports one more point to resolve, nothing is emitted for
				// this pixel. NeedToAdd stays false so the tail code adds the next point.
				if (HasOneMoreSpbIndexerPoint)
				{
					NeedToAdd = false;
				}
				else
				{
					// A discontinuity in the pixel ends the current run. The next non-empty pixel
					// then emits a gap marker.
					if (CurRange.IsDiscontinuity)
					{
						CurRangeIsDiscrtnty = true;
						CurRangeLength = 0;
						NeedToAdd = false;
					}
					else
					{
						if (!NeedToAdd && CurLeftPointIndex > 0)
						{
							// The gap marker is placed halfway between the last emitted sample and
							// this pixel, so lines break visibly between them.
							if (CurRangeIsDiscrtnty)
							{
								// Вставим разрыв - иначе линии будут тянуться без разрывов и будет казаться, что присутвующие разрывы и не все.
								// Вставлять имеет смысл только если предыдущий пиксел - не пуст.
								int prev_posx = i;
								if (data_samples.Count > 0)
									prev_posx = (prev_posx + data_samples[data_samples.Count - 1].ScreenPosX) / 2;
								data_samples.Add(GraphSampleProb.Discontinuity(prev_posx));
							}
							else
							{
								DataSampleProb p;
								// After a multi-point pixel, the last point before this range is
								// emitted at its own screen position. The line then joins real
								// points rather than pixel extremes.
								if (data_samples.Count > 0 && CurRangeLength > 1)
								{
									p = LowIndexer.GetSample(CurLeftPointIndex - 1);
									int ss = (int)xAxis.ValueToScreenSaturated(p.Time + AdditionalOffset);
									if (ss >= 0)
										data_samples.Add(new GraphSampleProb(ss, new GraphComponent.PointD(p.Time + AdditionalOffset, p.ValueMin),
											new GraphComponent.PointD(p.Time + AdditionalOffset, p.ValueMax), p.ValueAverage));
								}
								// When this pixel holds more than one point, its first point is
								// also emitted, for the same reason.
								if (CurPointIndex > CurLeftPointIndex + 1)
								{
									p = LowIndexer.GetSample(CurLeftPointIndex);
									data_samples.Add(new GraphSampleProb(i + 0, new GraphComponent.PointD(p.Time + AdditionalOffset, p.ValueMin),
										new GraphComponent.PointD(p.Time + AdditionalOffset, p.ValueMax), p.ValueAverage));
								}
							}
						}
						// The last flag marks a pixel that aggregates several points. The tail
						// code below relies on it.
						data_samples.Add(new GraphSampleProb(i, new GraphComponent.PointD(CurRange.MinSample.Time + AdditionalOffset, CurRange.MinSample.Value),
							new GraphComponent.PointD(CurRange.MaxSample.Time + AdditionalOffset, CurRange.MaxSample.Value), CurRange.Average, (CurPointIndex - CurLeftPointIndex > 1)));
						NeedToAdd = true;
						CurRangeIsDiscrtnty = false;
						CurRangeLength = CurPointIndex - CurLeftPointIndex;
					}
				}
				// The right edge of this pixel becomes the left edge of the next one, so pixels
				// tile with no gaps.
				l = r;
			}
			// If the last pixel was an aggregated range, the last point inside it is added at its
			// real position. ss > 0 keeps it off the left edge.
			if (CurPointIndex > 0 && data_samples.Count > 0 && !CurRangeIsDiscrtnty)
			{
				if (data_samples[data_samples.Count - 1].IsRange)						// Попал подиапазон
				{
					DiscontinuityPoint = LowIndexer.GetSample(CurPointIndex - 1);
					int ss = (int)xAxis.ValueToScreenSaturated(DiscontinuityPoint.Time + AdditionalOffset);
					if (ss > 0)
					{
						data_samples.Add(new GraphSampleProb(ss, new GraphComponent.PointD(DiscontinuityPoint.Time + AdditionalOffset, DiscontinuityPoint.ValueMin),
							new GraphComponent.PointD(DiscontinuityPoint.Time + AdditionalOffset, DiscontinuityPoint.ValueMax), DiscontinuityPoint.ValueAverage));
					}
				}
			}

			// Adds the first point past the visible area, so the line continues to the right edge
			// instead of stopping short.
			if (!NeedToAdd && !CurRangeIsDiscrtnty)
			{
				if (CurPointIndex < LowIndexer.FullPointsCnt)
				{
					DataSampleProb AfterTimeValidityPoint_p = LowIndexer.GetSample(CurPointIndex);
					// The screen position is capped at Int32.MaxValue so the cast does not
					// overflow for points far to the right.
					int ss = (int)Math.Min(Int32.MaxValue, xAxis.ValueToScreen(AfterTimeValidityPoint_p.Time + AdditionalOffset));
					data_samples.Add(new GraphSampleProb(ss, new GraphComponent.PointD(AfterTimeValidityPoint_p.Time + AdditionalOffset, AfterTimeValidityPoint_p.ValueMin),
						new GraphComponent.PointD(AfterTimeValidityPoint_p.Time + AdditionalOffset, AfterTimeValidityPoint_p.ValueMax), AfterTimeValidityPoint_p.ValueAverage));
				}
			}
		}

		#endregion

		#region IDataSourceTable

		public override bool GetTableData(long index, int count, ref DataSample[] data)
		{
			return GetTableData(index, count, RequestGoal.Average, ref data);
		}

		/// <summary>
		/// Производит получение данных в виде массива отсчётов, а не так, как для графиков с делением на пиксели.
		///	Используется в таблице просмотра текущих данных.
		/// </summary>
		/// <returns>Истина, если конец данных достигнут успешно, ложь,
		///	если данные прерваны до конца.</returns>
		/// <param name="index">Индекс номера первого отражаемого в таблице значения</param>
		/// <param name="count">Количество значений для отражения в таблице</param>
		/// <param name="valueType">Требования к данным: усреднённые, минимум или максимум</param>
		/// <param name="data">Данные для отображения в таблице. Имеющееся в параметре
		///	содержимое будет заменено, даже если массив слишком маленький или пустой, ссылка в
		/// параметре data на будет аккуратно подменена на вновь созданный массив.</param>
		public bool GetTableData(long index, int count, RequestGoal valueType, ref DataSample[] data)
		{
			bool bRes = true;
			bool fileReadFaultRaised = false;

			using (new SetLockRW(_locker, SetLockRW.Access.Read))
			{
				data = null;
				// An index past the end yields an empty array and true. An index equal to
				// PointsCnt is allowed and gives zero rows.
				if (index < 0 || index > PointsCnt)
				{
					data = new DataSample[0];
					return true;
				}
				else
				{
					// Count is trimmed so the request never reads past the last stored point.
					if (index + count > PointsCnt)
						count = (int)(PointsCnt - index);

					FileMapperCache.Inst.LockPageUnload();
					try
					{
						bRes &= _GetMyLowIndexer().GetTableData(index, count, valueType, ref data);
					}
					catch
					{
						bRes = false;
						fileReadFaultRaised = !_fileReadFault;
						_fileReadFault = true;
					}
					FileMapperCache.Inst.UnlockPageUnload();

					if (bRes)
					{
						if (!Transform.IsEmpty())
							Transform.ListTransform(data);

						// Stored times are shifted by the display offset only after the transform
						// has been applied.
						if (_xAxisAdditionalOffset != 0)
						{
							for (int i = 0; i < data.Length; i++)
							{
								data[i].ShiftTime(_xAxisAdditionalOffset);
							}
						}
					}
				}
			}

			if (fileReadFaultRaised)
				_RaiseFileReadFault();

			return bRes;
		}

		public bool GetTableData(long index, int count, ref DataSampleProb[] data)
		{
			bool bRes = true;
			bool fileReadFaultRaised = false;

			using (new SetLockRW(_locker, SetLockRW.Access.Read))
			{
				data = null;
				// Same bounds rules as the table overload above.
				if (index < 0 || index > PointsCnt)
				{
					data = new DataSampleProb[0];
					return true;
				}
				else
				{
					if (index + count > PointsCnt)
						count = (int)(PointsCnt - index);

					FileMapperCache.Inst.LockPageUnload();
					try
					{
						bRes &= _GetMyLowIndexer().GetTableData(index, count, ref data);
					}
					catch
					{
						bRes = false;
						fileReadFaultRaised = !_fileReadFault;
						_fileReadFault = true;
					}
					FileMapperCache.Inst.UnlockPageUnload();

					if (bRes)
					{
						if (!Transform.IsEmpty())
							Transform.ListTransform(data);

						if (_xAxisAdditionalOffset != 0)
						{
							for (int i = 0; i < data.Length; i++)
							{
								data[i].ShiftTime(_xAxisAdditionalOffset);
							}
						}
					}
				}
			}

			if (fileReadFaultRaised)
				_RaiseFileReadFault();

			return bRes;
		}

		#endregion

		public override double GetPointTime(long nIndex)
		{
			// No lock is taken here. The index must already be valid for the low layer.
			return _GetMyLowIndexer().GetSample(nIndex).Time + _xAxisAdditionalOffset;
		}

		public override long FindPointByX(double x)
		{
			bool fileReadFaultRaised = false;
			long res = 0;
			using (new SetLockRW(_locker, SetLockRW.Access.Read))
			{
				x -= _xAxisAdditionalOffset;
				// Times at or before the left bound map to index 0, and times past the right bound
				// map to PointsCnt, without searching.
				if (x <= _dataRect.Left)// Небольшую проблему внесёт попадание в правую границу...
					return 0;
				else if (x > _dataRect.Right)
					return PointsCnt;

				FileMapperCache.Inst.LockPageUnload();
				try
				{
					res = _indexers[_indexers.Count - 1].FindPointIndexByTime(x);
				}
				catch
				{
					fileReadFaultRaised = !_fileReadFault;
					_fileReadFault = true;
					res = 0;
				}
				FileMapperCache.Inst.UnlockPageUnload();
			}

			if (fileReadFaultRaised)
				_RaiseFileReadFault();
			return res;
		}

		#region IDataSourceTableProb

		private SignalLayerProbValLow _GetMyLowIndexer()
		{
			// The low indexer is looked up lazily, because opening from disk does not set
			// _MyLowIndexer.
			lock (this)
			{
				if (_MyLowIndexer == null)
					_MyLowIndexer = _indexers[0] as SignalLayerProbValLow;
			}
			return _MyLowIndexer;
		}

		#endregion

		/// <summary>
		/// Добавляет в верхнюю границу сигнала новую данную.
		/// </summary>
		/// <param name="sample">Данная для добавления в сигнал</param>
		/// <returns>Количество успешно добавленных данных. Если не удалось
		/// записать данные из-за ошибки записи на диск, то будет возвращено число больше нуля, определяющее
		/// количество записанных данных с учётом тех, что есть в памяти.</returns>
		public uint AddSamples(DataSampleProb sample)
		{
			List<DataSampleProb> samples = new List<DataSampleProb>(1);
			samples.Add(sample);
			return AddSamples(samples);
		}

		/// <summary>
		/// Добавляет в верхнюю границу сигнала новую порцию данных. Точки, время которых не больше
		/// времени последней добавленной точки, добавлены не будут.
		/// </summary>
		/// <param name="samples">Порция данных для добавления в сигнал. Список будет изменён вызовом добавления данных.</param>
		/// <returns>Количество успешно добавленных данных. Если не удалось
		/// записать данные из-за ошибки записи на диск, то будет возвращено число больше нуля, определяющее
		/// количество записанных данных с учётом тех, что есть в памяти.</returns>
		public UInt32 AddSamples(List<DataSampleProb> samples)
		{
			if (samples.Count == 0)
				return 0;

			uint res = 0;
			bool fileWriteFaultRaised = false;
			bool writeRestoredRaised = false;
			bool readFaultRaised = false;

			using (new SetLockRW(_locker, SetLockRW.Access.Write))
			{
				if (_disposed)
					return 0;

				// Quick exit when both the first and the last sample are not newer than the last
				// added point. If only one end is older, the batch still goes through the filter
				// below.
				if (samples[samples.Count - 1].Time <= _LastAddedPoint.Time && samples[0].Time <= _LastAddedPoint.Time)
					return 0;

				// NaN marks Top and Bottom as unset, so the first real sample sets them instead of
				// being compared with 0.
				if (_indexers[0].FullPointsCnt == 0)
					_dataRect.Top = _dataRect.Bottom = Double.NaN;

				// Удалим точки, добавление которых будет нарушать порядок увеличения времени точек.
				// Если удалим все точки - то получим нулевой счётчик элементов и тогда выйдем по этому условию.
				// Так как итоговое число удалённых элементов будет равно 0, то логически будет показано,
				// что нет перезаписанных данных.
				// Из-за предыдущего условия гарантируется, что samples.Count > 0 в начале.
				for (int i = 0; i < samples.Count; i++)
				{
					if (samples[i].Time <= _LastAddedPoint.Time)
					{
						int NextElemIndex = i + 1;
						for (; NextElemIndex < samples.Count; NextElemIndex++)
						{
							if (samples[NextElemIndex].Time > _LastAddedPoint.Time)
								break;
						}
						// Removes the whole run at once, so index i now points to the first newer
						// sample, or past the end if there is none.
						samples.RemoveRange(i, NextElemIndex - i);
						if (samples.Count == i)
							break;
					}
					// _LastAddedPoint moves forward with each accepted sample. Later samples in
					// the same batch are compared against it, not against the value before the
					// call.
					_LastAddedPoint = samples[i];
					// Discontinuity samples carry no values, so they never widen the vertical
					// bounds.
					if (!_LastAddedPoint.IsDiscontinuity)
					{
						if (Double.IsNaN(_dataRect.Top) || _LastAddedPoint.ValueMax > _dataRect.Top)
							_dataRect.Top = _LastAddedPoint.ValueMax;
						if (Double.IsNaN(_dataRect.Bottom) || _LastAddedPoint.ValueMin < _dataRect.Bottom)
							_dataRect.Bottom = _LastAddedPoint.ValueMin;
					}
				}

				if (samples.Count == 0)
					return 0;

				// On an empty signal the horizontal bounds start at the first surviving sample.
				// Right is moved to the last one after the write.
				if (_indexers[0].FullPointsCnt == 0)
					_dataRect.Right = _dataRect.Left = samples[0].Time;

				try
				{
					// A false result counts as a write fault, not an exception. The samples are
					// still counted below, because the indexer keeps them in memory.
					if (!_GetMyLowIndexer().AddSamples(new DataPacket_DataSampleProb(samples), _indexers))
					{
						// Only a change of state is reported, so a fault that lasts over many
						// calls raises one event.
						if (!_fileWriteFault)
						{
							_fileWriteFault = true;
							fileWriteFaultRaised = true;
						}
					}
					else if (_fileWriteFault)
					{
						_fileWriteFault = false;
						writeRestoredRaised = true;
					}
					_dataRect.Right = _LastAddedPoint.Time;
					res += (UInt32)samples.Count;
				}
				catch
				{
					readFaultRaised = !_fileReadFault;
					_fileReadFault = true;
				}
			}
			// Data-changed and fault events are raised outside the write lock, so handlers can
			// call back into the signal.
			_RaiseDataChanged();

			if (readFaultRaised)
				_RaiseFileReadFault();
			if (fileWriteFaultRaised)
				_RaiseFileWriteFault();
			else if (writeRestoredRaised)
				_RaiseFileWriteRestored();

			return res;
		}

		#region Дополнительные функции

		/// <summary>
		/// Метод, вызываемый инспектирующим сигнал обработчиком с шагом днных 1000000 (один миллион) значений.
		/// </summary>
		/// <param name="nVerifiedPointsCnt">Количество уже проверенных данных</param>
		/// <returns>ложь, если проверка должна быть прервана, истина, если проверка должна быть продолжена</returns>
		public delegate bool VerifyIndexerProgressDelegate(Int64 nVerifiedPointsCnt);

		/// <summary>
		/// Производит сверку данных, находящихся в нижнем индексаторе, с данными в верхних индексаоторах.
		///	Это для однозначного расчёта осей максимума и минимума в графиках и таблицах значений.
		/// </summary>
		/// <param name="progressFunc">Функция обратного вызова. Вызывается для вывода прогресса и запроса
		///	о возможности дальнейшей проверки. Параметры см. в делегате.</param>
		/// <exception cref="System.Exception">При обнаружении повреждений индесаторов.</exception>
		public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc)
		{
			SignalLayerProbValLow LowIndexer = _GetMyLowIndexer();
			SignalLayerProbValIndexer[] Indexers = new SignalLayerProbValIndexer[_indexers.Count];
			// Slot 0 stays null. The low indexer is handled separately through LowIndexer.
			for (int i = 1; i < _indexers.Count; i++)
			{
				Indexers[i] = _indexers[i] as SignalLayerProbValIndexer;
			}

			DataRangeProb[] ranges = new DataRangeProb[_indexers.Count];
			for (int i = 0; i < _indexers.Count; i++)
				ranges[i] = DataRangeProb.CreateNaN();

			Int64 cur_pointIndex = 0;
			// Для проверки упорядоченности в момент времени точек нижнего индексатора.
			double PrevDataTime = -1;

			ranges[0] = DataRangeProb.CreateNaN();

			bool fileReadFaultRaised = false;

			try
			{
				// Verification runs in steps of one million points. Between steps the page lock is
				// briefly released, and progressFunc may stop the check by returning false.
				Int64 nNextGetPoints = Math.Min(1000000, LowIndexer.FullPointsCnt);
				FileMapperCache.Inst.LockPageUnload();
				while (cur_pointIndex < LowIndexer.FullPointsCnt)
				{
					if (cur_pointIndex >= nNextGetPoints)
					{
						// Периодически снимаем блокировку, чтобы кэш мог выгрузить страницы.
						FileMapperCache.Inst.UnlockPageUnload();
						FileMapperCache.Inst.LockPageUnload();
						nNextGetPoints = Math.Min(nNextGetPoints + 1000000, LowIndexer.FullPointsCnt);
						if (progressFunc != null && !progressFunc(cur_pointIndex))
							return;
					}

					// Reads one group of GetIndexCompression() low-level points. Each time must be
					// finite and strictly greater than the previous one. PrevDataTime starts at
					// -1, so a first point at time -1 or earlier fails the check.
					for (int i = 0; i < LowIndexer.GetIndexCompression(); i++)
					{
						DataSampleProb pprev = LowIndexer.GetSample(cur_pointIndex);
						if (Double.IsNaN(pprev.Time) || Double.IsInfinity(pprev.Time) || pprev.Time <= PrevDataTime)
							throw new Exception(String.Format(LocalizableResources.GetString("Sig_RstrWrn_PartlyDamagedIndexer"), cur_pointIndex));
						PrevDataTime = pprev.Time;
						// ranges[0] collects the min, max and average of the current group. The
						// next layer up must hold exactly this range at the group's index.
						ranges[0].Union(ref pprev);
						cur_pointIndex++;
						if (cur_pointIndex >= LowIndexer.FullPointsCnt)
							break;
					}

					// Index of the group just finished in the layer above. For example, with
					// compression 8, points 0..7 map to index 0 and points 8..15 to index 1.
					Int64 nextPointIndex = (cur_pointIndex - 1) / LowIndexer.GetIndexCompression();
					int nLevel = 0;
					while (nLevel + 1 < Indexers.Length)
					{
						DataRangeProb test = Indexers[nLevel + 1].GetRangeX(nextPointIndex);
						// Every field must match exactly, including the average. Any difference is
						// treated as a damaged indexer.
						if (test.MaxTime != ranges[nLevel].MaxTime || test.MinTime != ranges[nLevel].MinTime ||
							test.MaxSample.Time != ranges[nLevel].MaxSample.Time ||
							test.MaxSample.Value != ranges[nLevel].MaxSample.Value ||
							test.MinSample.Time != ranges[nLevel].MinSample.Time ||
							test.MinSample.Value != ranges[nLevel].MinSample.Value ||
							test.Average != ranges[nLevel].Average)
							throw new Exception(String.Format(LocalizableResources.GetString("Sig_RstrWrn_PartlyDamagedIndexer"), cur_pointIndex));
						ranges[nLevel + 1].Union(ref test);
						// Moves up a level only when the group at this level is complete (the next
						// index is a multiple of the compression) or the data has ended. A partial
						// last group is then still checked against the levels above.
						if (cur_pointIndex < LowIndexer.FullPointsCnt && (nextPointIndex + 1) % Indexers[nLevel + 1].GetIndexCompression() != 0)
							break;
						++nLevel;
						nextPointIndex = nextPointIndex / Indexers[nLevel].GetIndexCompression();
					}
					// Resets the accumulated ranges of all levels just checked, so the next group
					// starts fresh.
					while (nLevel >= 0)
						ranges[nLevel--] = DataRangeProb.CreateNaN();
				}
			}
			catch
			{
				fileReadFaultRaised = !_fileReadFault;
				_fileReadFault = true;
				throw;
			}
			finally
			{
				FileMapperCache.Inst.UnlockPageUnload();
				if (fileReadFaultRaised)
					_RaiseFileReadFault();
			}
		}

		/// <summary>
		/// Обработчик читает данные из файла sourcePathAndFileMask и добавляет
		/// их в конец пустого сигнала.
		/// Если данные кончились (реально или по причине уничтоженности заголовка), то
		/// конец считается достигнутым успешно. Во время выполнения RestoreProgressUpdate
		/// вызывается для отображения прогресса.
		/// </summary>
		/// <param name="sourcePathAndFileMask">Маска файлов, подлежащих восстановлению. Содержит подстановку "{0}", в которую интересующий файл
		///	будет подставлен</param>
		/// <param name="allowEmptyFile">Если false - то исключение будет выброшено, если в исходном файле не было данных</param>
		/// <param name="RestoreProgressUpdate">Функция обратного вызова для отображения прогресса восстановления</param>
		/// <param name="logLine">Строка, в которую будет отражаться ход восстановления сигнала</param>
		/// <exception cref="Exception">Если сигнал уже содержит данные, или исходный файл пуст, а это не разрешено.</exception>
		public override void ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate RestoreProgressUpdate, out string logLine)
		{
			// Import only appends to an empty signal. Existing data would break the time ordering
			// of the imported points.
			if (PointsCnt > 0)
			{
				logLine = LocalizableResources.GetString("Sig_RstrErr_InvalidDestSignal");
				throw new Exception(logLine);
			}
			logLine = "";
			bool bDataLoss = false;	// В каком-то файле данные потеряны - из-за неожиданного его конца.
			Int64 nPointBytesCnt = 0;
			Int64 nLastOffset = 0;
			Int64 nSkippedPointsCnt = 0;	// Пропущенные нулевые точки.
			FileMapperStorage_DataSampleProb storage = null;
			bool lockActive = false;
			try
			{
				// The layer number is inserted before "0". For example, "sig{0}.dat" becomes
				// "sig0{0}.dat", so the lowest layer's file is the one opened.
				sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}");
				Int64 CanReadCnt, ExpectedCanReadCnt;
				byte[] StoredConfig;
				storage = FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>.OpenStorageForRestore(
					sourcePathAndFileMask, out CanReadCnt, out ExpectedCanReadCnt, out StoredConfig);

				int nPos = 0;
				// A config that fails to apply, is not fully consumed, or comes with zero readable
				// points is logged as a damaged header. Import still goes on, using
				// ExpectedCanReadCnt.
				if (!ApplyStoredConfig(StoredConfig, ref nPos) || nPos != StoredConfig.Length || CanReadCnt == 0)
					logLine = String.Format(LocalizableResources.GetString("Sig_RstrErr_HeaderDamaged"), Name);
				if (CanReadCnt == 0)
					bDataLoss = true;

				if (ExpectedCanReadCnt > 0)
				{
					const int PointsCntPerLoop = 100000;
					Int64 nPointsReadCnt = 0;

					List<GraphComponent.Signal.DataSampleProb> points = new List<GraphComponent.Signal.DataSampleProb>(PointsCntPerLoop);

					FileMapperCache.Inst.LockPageUnload();
					lockActive = true;

					FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>.PointerInFile itr = storage.GetPointIterator(0);
					while (nPointsReadCnt < ExpectedCanReadCnt)
					{
						// The page lock is dropped after each batch so AddSamples and the cache
						// can work. The iterator must be refreshed after the lock is taken again.
						if (!lockActive)
						{
							FileMapperCache.Inst.LockPageUnload();
							lockActive = true;
							itr.UpdatePointerAfterCacheOptimize();
						}

						Int64 nPointsInLoop = Math.Min(PointsCntPerLoop, ExpectedCanReadCnt - nPointsReadCnt);
						points.Clear();
						GraphComponent.Signal.DataSampleProb point = GraphComponent.Signal.DataSampleProb.Discontinuity;
						// The exception is held until the page lock is released and the points
						// read so far are added. They are not lost when the read fails partway.
						Exception InnerCacheExc = null;	// Чтобы это можно было перенести за пределы try-catch для блокировки отображения
						try
						{
							for (Int64 i = 0; i < nPointsInLoop; i++)
							{
								if (!itr.GetCurPoint(ref point))
								{
									// A failed read truncates the expected count, so the outer
									// loop stops after this batch.
									ExpectedCanReadCnt = nPointsReadCnt;
									break;
								}
								// A sample with zero time and zero average after the first point
								// is treated as an empty record and skipped. Decrementing i and
								// extending nPointsInLoop keeps the batch size counted in kept
								// points. nPointsReadCnt still advances, because it tracks the
								// position in the file.
								if (nPointsReadCnt > 0 && point.Time == 0 && point.ValueAverage == 0)
								{
									// Нулевую точку пропускаем.
									++nSkippedPointsCnt;
									--i;
									++nPointsInLoop;	// Чтобы выборка продолжилась ещё на одну точку
								}
								else
								{
									points.Add(point);
								}
								++nPointsReadCnt;

								if (!itr.MoveNext())
								{
									ExpectedCanReadCnt = nPointsReadCnt;
									break;
								}
							}
						}
						catch (Exception ex)
						{
							InnerCacheExc = ex;
						}
						FileMapperCache.Inst.UnlockPageUnload();
						lockActive = false;
						// AddSamples drops points that are not newer than the last one. Any
						// shortfall against nPointsInLoop is recorded as data loss. Skipped zero
						// points also raise nPointsInLoop, so they count toward the shortfall.
						if ((UInt32)AddSamples(points) != nPointsInLoop)
							bDataLoss = true;

						// Progress is reported in bytes of the source. The window is updated only
						// when this exceeds 16 * 125000 = 2,000,000 bytes past nLastOffset.
						nPointBytesCnt = nPointsReadCnt * DataSampleProb.SizeOfStatic();
						if (nPointBytesCnt - nLastOffset > 16 * 125000 && RestoreProgressUpdate != null)	// Обновлять окно прогресса
							RestoreProgressUpdate(nPointBytesCnt);

						if (InnerCacheExc != null)
							throw InnerCacheExc;
					}
				}

				if (PointsCnt == 0 && !allowEmptyFile)
					throw new Exception(LocalizableResources.GetString("Sig_RstrErr_EmptySignalFile"));

				// The log reports the difference between the count the header promised and the
				// count actually stored. More stored than promised means extra points were
				// recovered.
				if (bDataLoss || CanReadCnt != PointsCnt)
				{
					if (logLine.Length > 0)
						logLine += "\r\n";
					logLine += String.Format(LocalizableResources.GetString("Sig_RstrInf_SignalRestored"), Name);
					// With a damaged header, the expected count stands in for the readable count
					// in the report.
					if (CanReadCnt == 0)
						CanReadCnt = ExpectedCanReadCnt;
					if (CanReadCnt != PointsCnt)
					{
						if (CanReadCnt > PointsCnt)
							logLine += "(" + String.Format(LocalizableResources.GetString("Sig_RstrInf_NotRestorablePointsInfo"), (CanReadCnt - PointsCnt)) + ")";
						else
							logLine += "(" + String.Format(LocalizableResources.GetString("Sig_RstrInf_AdditionalRestoredPointsInfo"), (PointsCnt - CanReadCnt)) + ")";
					}
				}
			}
			catch
			{
				// The file list is taken before the indexers are cleared, because it is read from
				// them.
				List<string> DataFilesNames = UsedFiles;
				using (new GraphComponent.Helpers.SetLockRW(_locker, GraphComponent.Helpers.SetLockRW.Access.Write))
				{
					foreach (SignalLayerFreeTime signalIndexer in _indexers)
						signalIndexer.Dispose();
					_indexers.Clear();
				}

				foreach (string f in DataFilesNames)
				{
					try
					{
						File.Delete(f);
					}
					catch { }
				}

				throw;
			}
			finally
			{
				if (lockActive)
					FileMapperCache.Inst.UnlockPageUnload();
				lockActive = false;
				if (storage != null)
					storage.Dispose();
			}
		}

		#endregion
	}
}
