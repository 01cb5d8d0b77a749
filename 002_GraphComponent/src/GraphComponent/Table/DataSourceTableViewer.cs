using System;
using System.Collections.Generic;
using Libraries;
using Libraries.Signals;

namespace GraphComponent.Table
{
	/// <summary>
	/// Merges the points of all column signals into one table ordered by time, finds the time at a
	/// given row, and builds the visible window of rows around a chosen time.
	/// </summary>
	public class DataSourceTableViewer : IDataSourceTableViewer
	{
		private readonly object _lockObject;
		private readonly string _noDataString;

		public DataSourceTableViewer(object lockObject, string noDataString)
		{
			// Without a shared lock object the viewer locks on itself, so only calls through this
			// instance are serialized.
			_lockObject = lockObject ?? this;
			_noDataString = noDataString;
		}


		// Функция, определяющая сколько в сигналах точек левее текущего времени. *time - результат всегда левее входного значения, т.е. если
		// входное время не совпадает ни с одной точкой сигналов - то результат будет строго левее.
		// *equalItemsCnt - количество точек совпадающего времени в результирующем сигнале. Например, если два сигнала имеют по две точки с одинаковым временем t1, а остальные точки левее, тогда:
		//		в случае on входного *time==t1 результат *time=t0, а *equalItemsCnt=4
		//		в случае on входного *time==t2 результат *time=t1, а *equalItemsCnt=4
		//		в случае on входного *time==t3 результат *time=t1, а *equalItemsCnt=2; t2 считается lessEqual
		//		в случае on входного *time==t4 результат *time=t2, а *equalItemsCnt=2; t1 и t2 считаются lessEqual
		private static bool GetTableLineCountBeforeTime(ref double time, IList<IDataSourceTable> signals, AbortFlag asyncAbort, out long beforeItemsCnt, out long equalItemsCnt)
		{
			// Counts rows strictly before the returned time in beforeItemsCnt and rows at exactly
			// that time in equalItemsCnt, so a row index r falls at that time when beforeItemsCnt
			// <= r < beforeItemsCnt + equalItemsCnt.
			beforeItemsCnt = 0;
			equalItemsCnt = 0;
			double tlessEqual = double.MinValue;
			foreach (IDataSourceTable s in signals) {
				try {
					long pointIndex = s.FindPointByX(time);

					if (asyncAbort.Aborted) return false;

					// An exact hit on the input time becomes the new latest "less or equal" time
					// once, and each further signal with the same time only adds one to
					// equalItemsCnt.
					if (pointIndex < s.PointsCnt && s.GetPointTime(pointIndex, false) == time) {
						if (tlessEqual == time) {
							equalItemsCnt++;
						} else {
							tlessEqual = time;
							beforeItemsCnt += equalItemsCnt;
							equalItemsCnt = 1;
						}
					} else if (pointIndex > 0) {
						double tLeft = s.GetPointTime(pointIndex - 1, false);
						if (tLeft == tlessEqual) {
							// The left neighbour is moved from the "before" count into the equal
							// group; pointIndex added below still counts it, so one is subtracted
							// first.
							beforeItemsCnt--;
							equalItemsCnt++;
						} else if (tLeft > tlessEqual) {
							beforeItemsCnt--;
							tlessEqual = tLeft;
							// A later left neighbour replaces the group: the old equal points
							// become "before" points and the group restarts with this one.
							beforeItemsCnt += equalItemsCnt;
							equalItemsCnt = 1;
						}
					}

					// Any exception from a signal is swallowed, so that signal then adds nothing
					// to the counts.
					beforeItemsCnt += pointIndex;
				} catch {
				}
			}
			// If no signal has a point at or before the input time, the result is double.MinValue
			// with both counts zero.
			time = tlessEqual;
			return true;
		}


		// Получить время начала таблицы, соответствующего указанному номеру строки таблицы.
		// Время округляется вниз, поэтому на найденное время может приходиться множество точек, из этого множества берется последняя
		public virtual double GetTimeByRow(long rowIndex, List<ColumnConfig> columns, AbortFlag asyncAbort)
		{
			double x1 = double.MaxValue;
			double x2 = double.MinValue;
			var signals = new List<IDataSourceTable>(columns.Count);
			long itemsCnt = 0;

			using (new MonitorLock(_lockObject, -1)) {

				if (asyncAbort.Aborted) return 0;

				// Определяем границы области сигналов, которые подлежат выводу.
				foreach (ColumnConfig c in columns) {
					if (c.DataSource != null) {
						signals.Add(c.DataSource);

						RectD dcSignal, dcErr;
						c.DataSource.GetDataRange(out dcSignal, out dcErr);
						if (dcSignal != null) {
							x1 = (x1 < dcSignal.Left ? x1 : dcSignal.Left);
							x2 = (x2 > dcSignal.Right ? x2 : dcSignal.Right);
						}

						itemsCnt += c.DataSource.PointsCnt;
					}
					if (asyncAbort.Aborted) return 0;
				}

				// Zero is returned for no signals, an aborted search or an empty range, so callers
				// cannot tell it apart from a real time of zero.
				if (signals.Count == 0 || Double.IsPositiveInfinity(x1) || Double.IsNegativeInfinity(x2)) return 0;

				// проекция списка точек, соединенного в общий список с сигналов (без учета задержек и интерполяции)
				// на ось x - может быть произвольна, поэтому находим длину таблицы точек на более позднем времени
				if (rowIndex >= itemsCnt) return x2;
				// The last row, and any row past the end, maps to the latest time of all signals.
				if (rowIndex >= itemsCnt - 1) return x2;

				long beforeCount;
				long equalCnt;
				double time = x2;
				if (!GetTableLineCountBeforeTime(ref time, signals, asyncAbort, out beforeCount, out equalCnt)) return 0;

				if (asyncAbort.Aborted) return 0;

				// Checks the latest time first, since its equal group holds the last rows and the
				// bisection below would move toward it slowly.
				if (beforeCount <= rowIndex && (beforeCount + equalCnt > rowIndex)) return time;

				while (true) {
					// Bisection on time: the row count before a time grows with the time, so the
					// range [x1, x2] is halved until the row falls inside a returned equal group.
					double trialTime = (x1 + x2) / 2;
					double tmpTime = trialTime;
					long lessCount;
					long eqCount;
					if (!GetTableLineCountBeforeTime(ref tmpTime, signals, asyncAbort, out lessCount, out eqCount)) return 0;
					if (asyncAbort.Aborted) return 0;
					if (lessCount <= rowIndex && rowIndex < lessCount + eqCount) return tmpTime;
					// No point at or before the trial time means the range no longer holds the
					// row, and zero is returned to stop the loop.
					if (eqCount <= 0) return 0;

					if (rowIndex < lessCount) {
						// x2 takes the snapped time, not the trial time, so the upper bound always
						// sits on a real point time.
						x2 = tmpTime;
					} else {
						x1 = trialTime;
					}
				}
			}
		}



		// Функция получения точек из всех указанных сигналов, которые упорядочиваются по времени в горизонтальном синхронном представлении
		// startX - число, которое будет штатно попадать в вывод таблицы.
		// Первая точка списка до данного времени не включая (coint = itemsBefore), последняя - после (coint = itemsAfter)
		// после входа в функцию startTimeItemIndex содержит номер строки, соответствующей точке с временем startX
		// в следующие за ней итемы копируются ссылки на объекты соответсвующих сигналов, и точки соответствующих им сигналов до startX
		// в случае равенства времени сигналов - сигналу копируется точка левее startX
		public virtual bool GetTableData(double startTime, int itemsBefore, int itemsAfter, List<ColumnConfig> columns,
										 AbortFlag asyncAbort, out int startTimeItemIndex, out TableScreenData data)
		{
			startTimeItemIndex = 0;
			using (new MonitorLock(_lockObject, -1)) {

				// количество итемов, выводимых на экран; вариант, когда сигналов вообще нет
				long pointCnt = 0;

				// The list keeps one slot per column, null for columns without a data source, so
				// column indexes stay aligned with the formats and cells.
				var signals = new List<SignalHelper>(columns.Count);
				foreach (ColumnConfig s in columns) {
					if (s.DataSource == null) {
						signals.Add(null);
						continue;
					}
					var sh = new SignalHelper { Signal = s.DataSource };

					signals.Add(sh);
					pointCnt += s.DataSource.PointsCnt;
				}


				data = new TableScreenData(pointCnt, columns.Count);
				// With no points at all the table is empty but still counts as success.
				if (pointCnt == 0) return true;
				if (asyncAbort.Aborted) return false;
				// Direction 1 walks forward from startTime and fills rows after it; direction -1
				// walks backward and fills rows before it. The names left and right are swapped
				// relative to that.
				var leftSignals = new HolderRelationList(1, _noDataString);
				var rightSignals = new HolderRelationList(-1, _noDataString);

				// заполняем массивы перемещения из сигналов начиная со времени startTime
				// defaultItem - номер строки в массиве результата, соответствующей точке с временем startTime
				long defaultItem = 0;
				for (int col = 0; col < columns.Count; col++) {
					if (signals[col] == null) {
						leftSignals.AddTimeColumn(columns[col].Format);
						rightSignals.AddTimeColumn(columns[col].Format);
						continue;
					}

					// Попала ли заданная точка или точка после нее в сигнал или нет - не важно. Индекс курсора выбираем как ближайший левее.
					// В режиме синхронизации сигналов csSync индекс точки нам не важен, но список тем не менее строим.
					signals[col].CurIndex = signals[col].Signal.FindPointByX(startTime);

					if (asyncAbort.Aborted) return false;

					// The sum of the cursor indexes over all signals is the table row number of
					// startTime, since every point of every signal is one row.
					defaultItem += signals[col].CurIndex;

					// Near the start of the signal the before window is clipped to index 0 and
					// holds CurIndex + 1 points instead of itemsBefore + 2.
					if (signals[col].CurIndex < itemsBefore + 1) {
						if (!signals[col].Signal.GetTableData(0, (int)signals[col].CurIndex + 1, ref signals[col].Before.Data)) return false;

						//  добавляем к левым точкам точку с  -infinity
						if (signals[col].CurIndex + 1 > signals[col].Signal.PointsCnt) {
							int len = signals[col].BeforeData.Length;
							Array.Resize(ref signals[col].Before.Data, len + 1);
							// When the cursor is past the last point a sentinel with time
							// double.MaxValue and no value is appended. Reversed, it becomes the
							// first element, which the walker skips because it starts at index 1.
							signals[col].BeforeData[len] = new DataSample(double.MaxValue, float.NaN);
						}
					} else {
						if (!signals[col].Signal.GetTableData(signals[col].CurIndex - itemsBefore - 1, itemsBefore + 2, ref signals[col].Before.Data)) return false;

						//  добавляем к левым точкам точку с  -infinity
						if (signals[col].CurIndex + 1 > signals[col].Signal.PointsCnt) {
							int len = signals[col].BeforeData.Length;
							Array.Resize(ref signals[col].Before.Data, len + 1);
							signals[col].BeforeData[len] = new DataSample(double.MaxValue, float.NaN);
						}
					}

					if (asyncAbort.Aborted) return false;

					if (signals[col].CurIndex > 0) {
						// Element 0 of After is the point just left of the cursor and only seeds
						// the held-over value; the walk starts at element 1.
						if (!signals[col].Signal.GetTableData(signals[col].CurIndex - 1, itemsAfter + 2, ref signals[col].After.Data)) return false;
					} else {
						// если указанная точка была первой в сигнале - она должна быть главной, поэтому добавляем к правым точкам точку с -infinity
						if (!signals[col].Signal.GetTableData(signals[col].CurIndex, itemsAfter + 1, ref signals[col].After.Data)) return false;
						var tmp = new DataSample[signals[col].AfterData.Length + 1];

						// At index 0 a sentinel with double.MinValue takes the place of the
						// missing left point, so the real first point stays at element 1.
						tmp[0] = new DataSample(double.MinValue, float.NaN);
						Array.Copy(signals[col].AfterData, 0, tmp, 1, signals[col].AfterData.Length);
						signals[col].After.Data = tmp;
					}

					if (asyncAbort.Aborted) return false;
					// Before is reversed so the backward walker moves from the cursor toward
					// earlier points with the same increasing index.
					Array.Reverse(signals[col].BeforeData);

					// Error flags must be extended after every change to Before or After, because
					// the walkers index them in step with the samples.
					if (!signals[col].UpdateErrFlagArray(columns[col].SubDataSource)) return false;

					// A column without interpolation shows no data between its own points instead
					// of holding over the last value.
					leftSignals.AddColumn(signals[col].After, signals[col].AfterDataErrFlag, columns[col].Format, columns[col].InterpolationType == ColumnConfig.Interpolation.None);
					rightSignals.AddColumn(signals[col].Before, signals[col].BeforeDataErrFlag, columns[col].Format, columns[col].InterpolationType == ColumnConfig.Interpolation.None);
				}

				rightSignals.FinalizeInit();
				leftSignals.FinalizeInit();

				// далее перемещаемся по-очереди только по сигналам, чья точка попала на вывод   
				var lessItems = new List<TableScreenData.TextLine>(itemsAfter);
				var greatItems = new List<TableScreenData.TextLine>(itemsBefore);

				// добавляем сначала в массив результата точки до опорного времени в обратном порядке
				long idx1 = defaultItem;
				bool extendAfter = false;
				for (int i = 0; i < itemsBefore; i++) {
					TableScreenData.TextLine item;
					if (!rightSignals.StoreNextPoint(idx1, out item)) {
						extendAfter = true;
						break;
					}
					// Going backward, lineIndex already marks the first row of the emitted line,
					// so it becomes the start for the next step.
					idx1 = item.lineIndex;
					greatItems.Add(item);
				}

				if (extendAfter) {
					// заказанного числа элементов после временной отметки не оказалось, заполняем этот недостаток устройств из левых остатков
					int needed = itemsBefore - greatItems.Count;
					for (int col = 0; col < columns.Count; col++) {
						if (signals[col] == null) continue;

						// расширяем массив невыбранных точек 
						if (signals[col].AfterData.Length >= itemsAfter + 2) {
							DataSample[] d = null;
							// Reads from the first index past the loaded window, since After
							// starts at CurIndex - 1.
							if (!signals[col].Signal.GetTableData(signals[col].CurIndex + signals[col].AfterData.Length - 1, needed, ref d)) return false;

							if (asyncAbort.Aborted) return false;
							if (d.Length > 0) {
								int prevcount = signals[col].AfterData.Length;
								Array.Resize(ref signals[col].After.Data, prevcount + d.Length);
								Array.Copy(d, 0, signals[col].AfterData, prevcount, d.Length);
							}

							if (!signals[col].UpdateErrFlagArray(columns[col].SubDataSource)) return false;
						}
					}
					itemsAfter += needed;
				}

				// заполняем таблицу точек в обратном порядке
				long idx2 = defaultItem;
				bool extendBefore = false;
				for (int i = 0; i < itemsAfter; i++) {
					TableScreenData.TextLine item;
					if (!leftSignals.StoreNextPoint(idx2, out item)) {
						extendBefore = true;
						break;
					}
					// Going forward the next line starts after all rows this line consumed, its
					// weight being the number of signals that had a point at its time.
					idx2 = item.lineIndex + item.curLineWeight;
					lessItems.Add(item);
				}

				// Missing rows after startTime are made up by earlier rows, unless the earlier
				// side has already run out.
				if (extendBefore && !extendAfter) {
					int needed = itemsAfter - lessItems.Count;
					for (int col = 0; col < columns.Count; col++) {
						// расширяем массив невыбранных точек из правой части
						if (signals[col] == null) continue;
						if (signals[col].BeforeData.Length >= itemsBefore + 2) {
							DataSample[] d = null;
							// Clips the extra read at index 0 when fewer than the needed points
							// lie before the loaded Before window.
							if (signals[col].CurIndex - signals[col].BeforeData.Length + 1 - needed < 0) {
								if (!signals[col].Signal.GetTableData(0, (int)(signals[col].CurIndex - signals[col].BeforeData.Length + 1), ref d)) return false;
							} else {
								if (!signals[col].Signal.GetTableData(signals[col].CurIndex - signals[col].BeforeData.Length + 1 - needed, needed, ref d)) return false;
							}

							if (asyncAbort.Aborted) return false;
							// Reversed to match the newest-first order of Before before it is
							// appended.
							Array.Reverse(d);
							if (d.Length > 0) {
								int prevcount = signals[col].BeforeData.Length;
								Array.Resize(ref signals[col].Before.Data, prevcount + d.Length);
								Array.Copy(d, 0, signals[col].BeforeData, prevcount, d.Length);
							}

							if (!signals[col].UpdateErrFlagArray(columns[col].SubDataSource)) return false;
						}
					}

					// повторяем вывод с начала
					for (int i = itemsBefore; i < itemsBefore + needed; i++) {
						TableScreenData.TextLine item;
						if (!rightSignals.StoreNextPoint(idx1, out item)) {
							extendAfter = true;
							break;
						}
						idx1 = item.lineIndex;
						greatItems.Add(item);
					}
				}


				// формируем итоговый результат - записываем начало массива и указываем начало массива точек
				startTimeItemIndex = greatItems.Count;
				// Jump info is the next point of each signal just past the shown window, and is
				// given only on a side whose data did not run out.
				if (!extendAfter) data.AddJumpInfo(rightSignals.StoreJumpInfo(), -1);
				if (!extendBefore) data.AddJumpInfo(leftSignals.StoreJumpInfo(), +1);

				// левая часть таблицы заполнена перед ссылкой на точку ts в обратном порядке, формируем итоговый массив результата
				greatItems.Reverse();
				greatItems.AddRange(lessItems);

				data.AddData(greatItems);
			}
			return true;
		}




		#region Внутренние классы

		private class ArrayHolder
		{
			public DataSample[] Data;

			public ArrayHolder(DataSample[] data)
			{
				Data = data;
			}

			public int Length
			{
				get { return Data != null ? Data.Length : 0; }
			}
		}

		/// <summary>
		/// Walks one column's samples in one direction and gives its cell value for each table
		/// time, holding over the last value between points when the column interpolates.
		/// </summary>
		private class HolderSignalTransfer
		{
			private readonly bool _separatePointRel;
			private int _curIndex;
			private readonly ArrayHolder _inputData;
			private readonly List<bool> _errFlags;

			private float _prevValue;
			private bool _prevErrFlag;

			private readonly int _direction;


			public HolderSignalTransfer(ArrayHolder input, List<bool> errFlags, bool separatePointRel, int direction)
			{
				_direction = direction;

				_inputData = input;
				_errFlags = errFlags;
				_separatePointRel = separatePointRel;

				// Element 0 only seeds the held-over value and error flag; the walk starts at
				// element 1.
				_curIndex = 1;
				if (_inputData.Length > 0) {
					_prevValue = _inputData.Data[0].Value;
					_prevErrFlag = errFlags[0];
				} else {
					_prevValue = float.NaN;
					_prevErrFlag = false;
				}
			}

			// Получить время точки итого сигнала
			public double GetNextTime()
			{
				if (_curIndex >= _inputData.Length) {
					// An exhausted column reports infinity in its walk direction, so it never wins
					// the nearest-time search.
					return _direction == 1 ? double.PositiveInfinity : double.NegativeInfinity;
				} else {
					return _inputData.Data[_curIndex].Time;
				}
			}

			// Проверка точек списка сигнала и запись в них точки идентификатора
			// идентификаторы записываются в массив data[] начиная с индекса idx
			// если информация закончилась - enoughInfo=false, результат записывается в index.
			// Если при записи информации превышен размер data[] - с result=false.
			public bool StorePoint(double time, out float fVal, out bool errorFlag)
			{
				DataSample[] data = _inputData.Data;
				errorFlag = false;
				if (_curIndex >= data.Length) {
					fVal = float.NaN;
					return false;
				}
				switch (_direction) {
					case 1:
						// A point is consumed only on an exact time match; other times leave the
						// cursor and give a held-over or missing value.
						if (data[_curIndex].Time == time) {
							_prevValue = data[_curIndex].Value;
							fVal = _prevValue;
							_prevErrFlag = _errFlags[_curIndex];
							errorFlag = _prevErrFlag;
							++_curIndex;
							return true;
						}
						if (_separatePointRel) {
							fVal = float.NaN;
						} else if (float.IsNaN(data[_curIndex].Value)) {
							fVal = float.NaN;
						} else {
							fVal = _prevValue;
							errorFlag = _prevErrFlag;
						}
						break;
					default:
						if (data[_curIndex].Time == time) {
							_prevValue = data[_curIndex].Value;
							fVal = _prevValue;
							_prevErrFlag = _errFlags[_curIndex];
							errorFlag = _prevErrFlag;
							++_curIndex;
							return true;
						}
						if (_separatePointRel) {
							fVal = float.NaN;
						} else if (float.IsNaN(_prevValue)) {
							fVal = float.NaN;
						} else {
							fVal = data[_curIndex].Value;
							errorFlag = _errFlags[_curIndex];
						}
						break;
				}
				// True only when this column had its own point at the time, which is what adds to
				// the line weight.
				return false;
			}
		}

		// Перемещатель точек по упорядоченным массивам. StoreNextPoint находит элемент итогового массива с минимальным элементом
		// и записывает его во внешний массив context.Res.
		private class HolderRelationList
		{
			private readonly int _direction;
			private bool _inited;
			private readonly string _noDataString;
			private readonly List<HolderSignalTransfer> _signals = new List<HolderSignalTransfer>(100);
			private readonly List<ValueFormater> _formats = new List<ValueFormater>(100);

			// направление листания массивов - 1 вперед, -1 назад
			public HolderRelationList(int direction, string noDataString)
			{
				_direction = direction;
				_noDataString = noDataString;
			}

			public void AddColumn(ArrayHolder inputData, List<bool> inputErrFlags, ValueFormater dataFormat, bool separatePointRel)
			{
				_signals.Add(new HolderSignalTransfer(inputData, inputErrFlags, separatePointRel, _direction));
				_formats.Add(dataFormat);
			}
			public void AddTimeColumn(ValueFormater dataFormat)
			{
				_signals.Add(null);
				_formats.Add(dataFormat);
			}

			public void FinalizeInit()
			{
				_inited = true;
			}

			// Найти минимальное время среди возможных записей
			private double GetNearestTime()
			{
				// Going backward the next line is the latest of the columns' next times, going
				// forward the earliest.
				if (_direction == -1) {
					double leftTime = double.NegativeInfinity;
					foreach (HolderSignalTransfer s in _signals) {
						if (s != null) {
							double r = s.GetNextTime();
							if (leftTime < r) leftTime = r;
						}
					}
					return leftTime;
				} else {
					double rightTime = double.PositiveInfinity;
					foreach (HolderSignalTransfer s in _signals) {
						if (s != null) {
							double r = s.GetNextTime();
							if (rightTime > r) rightTime = r;
						}
					}
					return rightTime;
				}
			}


			// Запись одной точки в массив результатов. Все массивы документов points заполняются согласно контексту. Все элементы массива
			// всех документов, соответствующих найденной точки, заполняются.
			public bool StoreNextPoint(long pointIndex, out TableScreenData.TextLine line)
			{
				line = new TableScreenData.TextLine();

				double nextTime = GetNearestTime();
				// Infinity means every column is exhausted in this direction, so no line is made.
				if (Double.IsInfinity(nextTime) || Double.IsNaN(nextTime)) return false;

				line.curLineWeight = 0; // если время регистрации у всех сигналов одно - 1
				line.time = nextTime;
				line.cells = new List<TableScreenData.TextLine.CellInfo>(_signals.Count);
				bool hasANumber = false;
				for (int i = 0; i < _signals.Count; i++) {
					var cellInfo = new TableScreenData.TextLine.CellInfo();
					cellInfo.style = TableScreenData.CellStyle.Default;
					if (_signals[i] == null) {
						cellInfo.value = nextTime;
						cellInfo.text = _formats[i].ValueToString(nextTime);
					} else {
						// если временная точка найдена - лист сигналов она пройдена - сдвигаем индекс выпадающих десяток на 1
						float val;
						bool errFlag;
						if (_signals[i].StorePoint(nextTime, out val, out errFlag))
							line.curLineWeight++;

						if (float.IsNaN(val)) {
							cellInfo.value = double.NaN;
							cellInfo.text = _noDataString;
						} else {
							hasANumber = true;
							cellInfo.value = val;
							cellInfo.text = _formats[i].ValueToString(val);
							if (errFlag)
								cellInfo.style = TableScreenData.CellStyle.Error;
						}
					}
					line.cells.Add(cellInfo);
				}

				// A line where every data column is empty or held without a value is shown grayed.
				if (!hasANumber) {
					// в линию не попало ни одного значения - делаем серой
					for (int i = 0; i < _signals.Count; i++) {
						if (_signals[i] != null) line.cells[i].style = TableScreenData.CellStyle.Grayed;
					}
				}

				// в зависимости от направления листания меняем индекс указывающий номер линии, откуда эта пара начинается
				if (_direction < 0)
					line.lineIndex = pointIndex - line.curLineWeight;
				else
					line.lineIndex = pointIndex;

				return true;
			}

			// Записать опорные точки всех сигналов, соответствующих следующим строкам для каждого конкретного результирующего документа.
			// null для документов, без этой зависимости. обычно соответствующих данной точке
			public List<TableScreenData.JumpInfo> StoreJumpInfo()
			{
				var res = new List<TableScreenData.JumpInfo>(_signals.Count);
				for (int i = 0; i < _signals.Count; i++) {
					if (_signals[i] == null) {
						res.Add(null);
						continue;
					}

					double time = _signals[i].GetNextTime();
					if (Double.IsInfinity(time)) {
						res.Add(null);
					} else {
						float val;
						bool errFlag;
						// Reads the value at each column's next time; this moves the walker, so it
						// must run after all lines are stored.
						_signals[i].StorePoint(time, out val, out errFlag);
						res.Add(new TableScreenData.JumpInfo(time, val, errFlag));
					}
				}

				return res;
			}

		}


		/// <summary>
		/// Holds one column's loaded windows around the cursor: After forward from CurIndex - 1,
		/// Before backward, each with one error flag per sample.
		/// </summary>
		private class SignalHelper
		{
			public DataSample[] BeforeData
			{
				get { return Before.Data; }
			}

			public DataSample[] AfterData
			{
				get { return After.Data; }
			}

			public readonly ArrayHolder Before = new ArrayHolder(null);
			public readonly ArrayHolder After = new ArrayHolder(null);
			public List<bool> BeforeDataErrFlag;
			public List<bool> AfterDataErrFlag;
			public long CurIndex;
			public IDataSourceTable Signal;


			public bool UpdateErrFlagArray(IDataSourceTable subSource)
			{
				if (BeforeDataErrFlag == null)
					BeforeDataErrFlag = new List<bool>(BeforeData.Length);
				if (AfterDataErrFlag == null)
					AfterDataErrFlag = new List<bool>(AfterData.Length);

				// With no error sub-source every sample is flagged as not an error.
				if (subSource == null) {
					BeforeDataErrFlag.AddRange(new bool[BeforeData.Length - BeforeDataErrFlag.Count]);
					AfterDataErrFlag.AddRange(new bool[AfterData.Length - AfterDataErrFlag.Count]);
					return true;
				}

				// если были добавлены значения типа +-infinity - добавляем полученные данные "autoString". Для time = -infinity c начала, для time=+infinity - с конца.
				if (AfterDataErrFlag.Count < AfterData.Length) {
					int pos = AfterDataErrFlag.Count;
					for (; pos < AfterData.Length; pos++) {
						// Leading samples with an infinite value get no error flag and are not
						// looked up in the sub-source.
						if (!Double.IsInfinity(AfterData[pos].Value))
							break;
						AfterDataErrFlag.Add(false);
					}

					if (pos == AfterData.Length) {
						AfterDataErrFlag.AddRange(new bool[AfterData.Length - AfterDataErrFlag.Count]);
					} else {
						double time = AfterData[pos].Time;
						long pointIndex = subSource.FindPointByX(time);
						DataSample[] data = null;
						// Reads the sub-source from the first finite sample time; a sample is an
						// error when the sub-source has a non-NaN value at exactly its time.
						if (!subSource.GetTableData(pointIndex, AfterData.Length - AfterDataErrFlag.Count, ref data)) return false;

						// дополняем остаток данных false, там где был autoString, равно как и в другой стороне
						int j = 0;
						while (pos < AfterData.Length) {
							while (j < data.Length && data[j].Time < AfterData[pos].Time) j++;
							if (j >= data.Length) {
								AfterDataErrFlag.AddRange(new bool[AfterData.Length - AfterDataErrFlag.Count]);
								break;
							} else {
								if (data[j].Time > AfterData[pos].Time) {
									AfterDataErrFlag.Add(false);
								} else {
									AfterDataErrFlag.Add(!float.IsNaN(data[j].Value));
								}
								pos++;
							}
						}
					}
				}
				if (BeforeDataErrFlag.Count < BeforeData.Length) {
					var notFilled = new List<bool>();

					// Before is newest first, so trailing infinite samples are set aside and
					// appended after the looked-up flags to keep positions aligned.
					int pos = BeforeData.Length - 1;
					for (; pos >= BeforeDataErrFlag.Count; pos--) {
						if (!Double.IsInfinity(BeforeData[pos].Value))
							break;
						notFilled.Add(false);
					}

					if (pos == BeforeDataErrFlag.Count - 1) {
						BeforeDataErrFlag.AddRange(notFilled);
					} else {
						double time = BeforeData[pos].Time;
						long pointIndex = subSource.FindPointByX(time);
						DataSample[] data = null;
						if (!subSource.GetTableData(pointIndex, BeforeData.Length - BeforeDataErrFlag.Count - notFilled.Count, ref data)) return false;

						// дополняем остаток данных false, там где был autoString, равно как и в другой стороне
						int j = data.Length - 1;
						pos = BeforeDataErrFlag.Count;
						while (pos < BeforeData.Length) {
							while (j >= 0 && data[j].Time > BeforeData[pos].Time) j--;
							if (j < 0) {
								BeforeDataErrFlag.AddRange(new bool[BeforeData.Length - BeforeDataErrFlag.Count - notFilled.Count]);
								break;
							} else {
								if (data[j].Time < BeforeData[pos].Time) {
									BeforeDataErrFlag.Add(false);
								} else {
									BeforeDataErrFlag.Add(!float.IsNaN(data[j].Value));
								}
								pos++;
							}
						}

						BeforeDataErrFlag.AddRange(notFilled);
					}
				}
				return true;
			}

		}

		#endregion
	}
}
