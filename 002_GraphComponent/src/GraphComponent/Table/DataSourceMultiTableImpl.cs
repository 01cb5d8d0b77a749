/*
 * Merges several table sources, one per column, into one time-ordered table; the code expects each
 * source's samples in ascending time. Row indices count points, so a time at which k columns have
 * a sample spans k rows. GetTimeByRow bisects time with _getTableLinesCountBeforeTime to find a
 * row's time. GetTableData loads, per column, a window of samples on each side of a start time
 * into SignalHelper arrays, flags samples against a sub source, then runs a backward and a forward
 * HolderRelationList merge that each emit one line per distinct time; a side that runs out hands
 * its unused lines to the other. Both public methods run under the shared lock object.
 */
using System;
using System.Collections.Generic;
using GraphComponent.Helpers;
using GraphComponent.Signal;

namespace GraphComponent.Table
{
	public class DataSourceMultiTableImpl : IDataSourceMultiTable
	{
		/// <summary>
		/// Guards both public queries; a null argument makes the instance lock on itself, while a
		/// shared object serializes these queries with its other users.
		/// </summary>
		private object _lockObject;

		/// <summary>
		/// Cell text used whenever a column has no value (NaN) for a line's time.
		/// </summary>
		private string _noDataString;

		public DataSourceMultiTableImpl(object lockObject,
			string noDataString)
		{
			_lockObject = (lockObject == null) ? this : lockObject;
			_noDataString = noDataString;
		}

		/// <summary>
		/// Finds the latest point time T not after Time over all signals, writes it back into Time,
		/// and sets equalItemsCnt to the number of signals with a point at T and beforeItemsCnt to
		/// the total number of points strictly before T. Returns false only on abort; an exception
		/// from one signal is swallowed and the loop goes on.
		/// </summary>
		private static bool _getTableLinesCountBeforeTime(ref double Time,
			List<IDataSourceTable> signals,
			AbortFlag AsyncAbort,
			out long beforeItemsCnt,
			out long equalItemsCnt)
		{
			beforeItemsCnt = 0;
			equalItemsCnt = 0;
			double prevTime = double.MinValue;

			foreach (IDataSourceTable signal in signals)
			{
				try
				{
					// The code treats pointIndex as the count of points before Time, with the
					// point at pointIndex being the one that may equal Time.
					long pointIndex = signal.FindPointByX(Time);
					if (AsyncAbort.Aborted)
					{
						return false;
					}
					if ((pointIndex < signal.PointsCnt) &&
						signal.GetPointTime(pointIndex) == Time)
					{
						// Another signal already has a point at Time, so this one joins that
						// group.
						if (prevTime == Time)
						{
							equalItemsCnt++;
						}
						else
						{
							// First point exactly at Time: it is later than the current group,
							// which therefore moves into the before count.
							prevTime = Time;
							beforeItemsCnt += equalItemsCnt;
							equalItemsCnt = 1;
						}
					}
					else
					{
						if (pointIndex > 0)
						{
							// The last point before Time is this signal's candidate for T.
							double prevPointTime = signal.GetPointTime(pointIndex - 1);
							if (prevPointTime == prevTime)
							{
								// That point is counted in pointIndex below but belongs to the
								// equal group, hence the decrement.
								beforeItemsCnt--;
								equalItemsCnt++;
							}
							else
							{
								if (prevPointTime > prevTime)
								{
									// A later candidate: the old group moves into the before count
									// and this point starts a new group, again taken out of
									// pointIndex.
									beforeItemsCnt--;
									prevTime = prevPointTime;
									beforeItemsCnt += equalItemsCnt;
									equalItemsCnt = 1;
								}
							}
						}
					}
					// Example: A at 1,3,5 gives index 2 for Time 4, so T=3, before=-1+2=1,
					// equal=1; B at 3,4 gives index 1 and hits 4, moving the group into before
					// (2), adding 1, so T=4, before=3, equal=1.
					beforeItemsCnt += pointIndex;
				}
				catch
				{
				}
			}
			// Remains double.MinValue when no signal has a point at or before Time, with
			// equalItemsCnt 0.
			Time = prevTime;
			return true;
		}

		/// <summary>
		/// Maps a row, counted in points across all column sources, to its time by bisecting
		/// between the earliest range Left and the latest range Right. Returns 0 on abort, when no
		/// column has a source, when a bound is infinite or when a step finds no point at or before
		/// the midpoint.
		/// </summary>
		public virtual double GetTimeByRow(long rowIndex,
			List<ColumnConfig> columns,
			AbortFlag asyncAbort)
		{
			double start = double.MaxValue;
			double end = double.MinValue;
			List<IDataSourceTable> signals = new List<IDataSourceTable>(columns.Count);

			lock (_lockObject)
			{
				if (asyncAbort.Aborted)
				{
					return 0;
				}

				long totalLines = 0;
				foreach (ColumnConfig column in columns)
				{
					if (column.DataSource != null)
					{
						signals.Add(column.DataSource);
						RectD sensorRange;
						RectD dataRange;
						column.DataSource.GetDataRange(out dataRange, out sensorRange);
						if (dataRange != null)
						{
							start = Math.Min(dataRange.Left, start);
							end = Math.Max(dataRange.Right, end);
						}
						totalLines += column.DataSource.PointsCnt;
					}
					if (asyncAbort.Aborted)
					{
						return 0;
					}
				}

				if (((signals.Count == 0) ||
					double.IsPositiveInfinity(start) ||
					double.IsNegativeInfinity(end)))
				{
					return 0;
				}

				if (rowIndex >= totalLines)
				{
					return end;
				}
				// The last row, and any row past it, maps to the latest range end.
				if (rowIndex >= (totalLines - 1))
				{
					return end;
				}

				// Try end first: the row may lie in the group at the latest time not after end.
				double guessedTime = end;
				long beforeItemsCnt;
				long equalItemsCnt;
				if (!_getTableLinesCountBeforeTime(ref guessedTime, signals, asyncAbort,
					out beforeItemsCnt, out equalItemsCnt))
				{
					return 0;
				}
				if (asyncAbort.Aborted)
				{
					return 0;
				}
				// The group at time T covers rows before through before + equal - 1.
				if (beforeItemsCnt <= rowIndex && beforeItemsCnt + equalItemsCnt > rowIndex)
				{
					return guessedTime;
				}
				while (true)
				{
					double middle = (start + end) / 2;
					long curBeforeItemsCnt;
					long curEqualItemsCnt;
					// The ref call overwrites middle with the snapped time T; the raw midpoint is
					// kept for moving start.
					double saveGuessedTime = middle;
					if (!_getTableLinesCountBeforeTime(ref middle, signals, asyncAbort,
						out curBeforeItemsCnt, out curEqualItemsCnt))
					{
						return 0;
					}
					if (asyncAbort.Aborted)
					{
						return 0;
					}
					if (curBeforeItemsCnt <= rowIndex &&
						rowIndex < curBeforeItemsCnt + curEqualItemsCnt)
					{
						return middle;
					}
					// No point at or before middle, so the row cannot be placed.
					if (curEqualItemsCnt <= 0)
					{
						return 0;
					}
					// A row before T lies before the snapped time, so T becomes the upper bound;
					// otherwise the raw midpoint becomes the lower bound, which keeps the interval
					// shrinking.
					if (rowIndex < curBeforeItemsCnt)
					{
						end = middle;
					}
					else
					{
						start = saveGuessedTime;
					}
				}
			}
		}

		/// <summary>
		/// Per-column working state for GetTableData: curIndex from FindPointByX, the sample arrays
		/// on each side of it and one error flag per loaded sample. The arrays sit in ArrayHolder
		/// objects shared with HolderSignalTransfer, so arrays grown later stay visible to it.
		/// </summary>
		private class SignalHelper
		{
			public ArrayHolder _beforeData = new ArrayHolder(null);
			public ArrayHolder _afterData = new ArrayHolder(null);
			public List<bool> beforeDataErrFlag;
			public List<bool> afterDataErrFlag;
			public long curIndex;
			public IDataSourceTable signal;

			public DataSample[] beforeData
			{
				get { return _beforeData._Data; }
			}
			public DataSample[] afterData
			{
				get { return _afterData._Data; }
			}

			/// <summary>
			/// Appends flags only for samples not yet flagged, so it can run again after the arrays
			/// grow. A flag is true when subSource has a non-NaN sample at exactly the sample's
			/// time; with no subSource every new flag is false. Returns false when a read from
			/// subSource fails.
			/// </summary>
			public bool UpdateErrFlagArray(IDataSourceTable subSource)
			{
				if (beforeDataErrFlag == null)
				{
					beforeDataErrFlag = new List<bool>(beforeData.Length);
				}
				if (afterDataErrFlag == null)
				{
					afterDataErrFlag = new List<bool>(afterData.Length);
				}
				if (subSource == null)
				{
					beforeDataErrFlag.AddRange(new bool[beforeData.Length - beforeDataErrFlag.Count]);
					afterDataErrFlag.AddRange(new bool[afterData.Length - afterDataErrFlag.Count]);
					return true;
				}
				if (afterDataErrFlag.Count < afterData.Length)
				{
					int i = afterDataErrFlag.Count;
					// Leading samples with infinite values get false without a lookup.
					for (; i < afterData.Length; i++)
					{
						if (double.IsInfinity(afterData[i].Value))
						{
							afterDataErrFlag.Add(false);
						}
						else
						{
							break;
						}
					}
					if (i == afterData.Length)
					{
						afterDataErrFlag.AddRange(new bool[afterData.Length - afterDataErrFlag.Count]);
					}
					else
					{
						// The sub read starts at the first finite sample's time and asks for as
						// many points as there are unflagged samples.
						double firstTime = afterData[i].Time;
						long startPointCnt = subSource.FindPointByX(firstTime);
						DataSample[] tmpSamples = null;
						if (!subSource.GetTableData(startPointCnt,
							afterData.Length - afterDataErrFlag.Count, ref tmpSamples))
						{
							return false;
						}
						int j = 0;
						// Two-pointer merge over ascending times: j moves to the first sub sample
						// not earlier than the current one.
						for (; i < afterData.Length; i++)
						{
							for (; j < tmpSamples.Length; j++)
							{
								if (tmpSamples[j].Time >= afterData[i].Time)
								{
									break;
								}
							}
							// Sub source exhausted, so the remaining samples get false.
							if (j >= tmpSamples.Length)
							{
								afterDataErrFlag.AddRange(new bool[afterData.Length - afterDataErrFlag.Count]);
								break;
							}
							if (tmpSamples[j].Time > afterData[i].Time)
							{
								afterDataErrFlag.Add(false);
							}
							else
							{
								afterDataErrFlag.Add(!float.IsNaN(tmpSamples[j].Value));
							}
						}
					}
				}

				// beforeData is already in descending time, so the scan starts from its end (the
				// earliest times); trailing infinite samples collect in tmpList and are appended
				// last.
				if (beforeDataErrFlag.Count < beforeData.Length)
				{
					List<bool> tmpList = new List<bool>();
					int j = beforeData.Length - 1;
					for (; j >= beforeDataErrFlag.Count; j--)
					{
						if (double.IsInfinity(beforeData[j].Value))
						{
							tmpList.Add(false);
						}
						else
						{
							break;
						}
					}
					// Every unflagged sample was infinite.
					if (j == beforeDataErrFlag.Count - 1)
					{
						beforeDataErrFlag.AddRange(tmpList);
					}
					else
					{
						// beforeData[j] is the earliest finite sample, so the sub read starts at
						// its time.
						double firstTime = beforeData[j].Time;
						long startPointCnt = subSource.FindPointByX(firstTime);
						DataSample[] tmpSamples = null;
						if (!subSource.GetTableData(startPointCnt,
							beforeData.Length - beforeDataErrFlag.Count - tmpList.Count, ref tmpSamples))
						{
							return false;
						}
						// Merge in descending time: i walks back to the latest sub sample not
						// later than the current one.
						int i = tmpSamples.Length - 1;
						for (j = beforeDataErrFlag.Count; j < beforeData.Length - tmpList.Count; j++)
						{
							for (; i >= 0; i--)
							{
								if (tmpSamples[i].Time <= beforeData[j].Time)
								{
									break;
								}
							}
							if (i < 0)
							{
								beforeDataErrFlag.AddRange(new bool[beforeData.Length - beforeDataErrFlag.Count - tmpList.Count]);
								break;
							}
							if (tmpSamples[i].Time < beforeData[j].Time)
							{
								beforeDataErrFlag.Add(false);
							}
							else
							{
								beforeDataErrFlag.Add(!float.IsNaN(tmpSamples[i].Value));
							}
						}
						// The flags for the earliest infinite samples go last, matching their
						// positions.
						beforeDataErrFlag.AddRange(tmpList);
					}
				}
				return true;
			}
		}
		/// <summary>
		/// Mutable reference to a sample array, so an Array.Resize on _Data replaces the array for
		/// every user of the holder; Length is 0 for null.
		/// </summary>
		private class ArrayHolder
		{
			public DataSample[] _Data;

			public ArrayHolder(DataSample[] data)
			{
				_Data = data;
			}

			public int Length
			{
				get
				{
					return (_Data == null) ? 0 : _Data.Length;
				}
			}
		}
		/// <summary>
		/// Walks one column's array in its stored order, ascending for the forward pass and
		/// descending for the backward one. Element 0 is the sample just across the start time and
		/// only seeds the previous value and flag, so the walk starts at index 1. Only direction 1
		/// counts as forward.
		/// </summary>
		private class HolderSignalTransfer
		{
			private readonly bool _SeparatePointRel;

			private int _CurIndex;
			private ArrayHolder _InputData;
			private List<bool> _errFlags;

			private float _prevValue;
			private bool _prevErrFlag;

			private int _direction;

			public HolderSignalTransfer(ArrayHolder Input, List<bool> errFlags, bool SeparatePointRel, int direction)
			{
				_direction = direction;
				_InputData = Input;
				_errFlags = errFlags;
				_SeparatePointRel = SeparatePointRel;
				_CurIndex = 1;
				if (_InputData.Length > 0)
				{
					_prevValue = _InputData._Data[0].Value;
					// The flag list must already be as long as the data; UpdateErrFlagArray runs
					// before AddColumn.
					_prevErrFlag = errFlags[0];
				}
				else
				{
					_prevValue = float.NaN;
					_prevErrFlag = false;
				}
			}

			/// <summary>
			/// An exhausted column reports the infinity on the side the merge moves toward, so it
			/// never wins GetNearestTime.
			/// </summary>
			public double GetNextTime()
			{
				if (_CurIndex < _InputData.Length)
				{
					return _InputData._Data[_CurIndex].Time;
				}

				if (_direction == 1)
				{
					return double.PositiveInfinity;
				}
				else
				{
					return double.NegativeInfinity;
				}
			}
			public bool StorePoint(double Time, out float fVal, out bool errorFlag)
			{
				DataSample[] props = _InputData._Data;
				errorFlag = false;
				if (_CurIndex >= props.Length)
				{
					fVal = float.NaN;
					return false;
				}
				// Exact hit: the sample is consumed and counts as a real point of the line.
				if (props[_CurIndex].Time == Time)
				{
					_prevValue = props[_CurIndex].Value;
					fVal = _prevValue;
					_prevErrFlag = _errFlags[_CurIndex];
					errorFlag = _prevErrFlag;
					_CurIndex++;
					return true;
				}
				// With interpolation None a column shows nothing between its own samples.
				if (_SeparatePointRel)
				{
					fVal = float.NaN;
				}
				else if (_direction == 1)
				{
					// Forward: hold the earlier sample's value unless the next, later sample is
					// NaN, which marks a gap.
					if (float.IsNaN(props[_CurIndex].Value))
					{
						fVal = float.NaN;
					}
					else
					{
						fVal = _prevValue;
						errorFlag = _prevErrFlag;
					}
				}
				else
				{
					// Backward: the next array entry is the earlier sample, shown unless the later
					// sample already passed is NaN; both directions thus give a row between
					// samples the earlier value.
					if (float.IsNaN(_prevValue))
					{
						fVal = float.NaN;
					}
					else
					{
						fVal = props[_CurIndex].Value;
						errorFlag = _errFlags[_CurIndex];
					}
				}
				// false means this time is not one of the column's samples, so the line's weight
				// is unchanged.
				return false;
			}
		}
		/// <summary>
		/// Merges the column transfers in one direction, producing one text line per distinct time.
		/// A null entry stands for a time column, whose cell shows the line's time.
		/// </summary>
		private class HolderRelationList
		{
			private readonly int _direction;
			private bool _Inited;
			private string _noDataString;

			private readonly List<HolderSignalTransfer> _signals = new List<HolderSignalTransfer>(100);
			private readonly List<ValueFormater> _formats = new List<ValueFormater>(100);

			public HolderRelationList(int direction, string noDataString)
			{
				_direction = direction;
				_noDataString = noDataString;
			}

			public void AddColumn(ArrayHolder inputData,
				List<bool> inputErrFlags,
				ValueFormater dataFormat,
				bool SeparatePointRel)
			{
				_signals.Add(new HolderSignalTransfer(inputData, inputErrFlags, SeparatePointRel, _direction));
				_formats.Add(dataFormat);
			}
			public void AddTimeColumn(ValueFormater dataFormat)
			{
				_signals.Add(null);
				_formats.Add(dataFormat);
			}

			public void FinalizeInit()
			{
				_Inited = true;
			}

			/// <summary>
			/// Backward takes the largest next time, forward the smallest; when all columns are
			/// exhausted the matching infinity comes back.
			/// </summary>
			private double GetNearestTime()
			{
				switch (_direction)
				{
					case -1:
						{
							double minprop = double.NegativeInfinity;
							foreach (HolderSignalTransfer prop in _signals)
							{
								if (prop != null)
								{
									double prop1 = prop.GetNextTime();
									if (minprop < prop1)
									{
										minprop = prop1;
									}
								}
							}
							return minprop;
						}
					default:
						{
							double minprop = double.PositiveInfinity;
							foreach (HolderSignalTransfer prop in _signals)
							{
								if (prop != null)
								{
									double prop1 = prop.GetNextTime();
									if (minprop > prop1)
									{
										minprop = prop1;
									}
								}
							}
							return minprop;
						}
				}
			}
			/// <summary>
			/// Builds the line for the nearest time and consumes every column sample at that time;
			/// curLineWeight counts those samples, since row indices count points. Returns false
			/// once all columns are exhausted.
			/// </summary>
			public bool StoreNextPoint(long pointIndex, out TableScreenData.TextLine line)
			{
				line = new TableScreenData.TextLine();
				double minTmpTime = GetNearestTime();
				if (double.IsInfinity(minTmpTime) ||
					double.IsNaN(minTmpTime))
				{
					return false;
				}
				line.curLineWeight = 0;
				line.time = minTmpTime;
				line.cells = new List<TableScreenData.TextLine.CellInfo>(_signals.Count);

				bool hasVal = false;
				for (int i = 0; i < _signals.Count; i++)
				{
					TableScreenData.TextLine.CellInfo cell = new TableScreenData.TextLine.CellInfo();
					cell.style = TableScreenData.CellStyle.Default;
					if (_signals[i] == null)
					{
						cell.value = minTmpTime;
						cell.text = _formats[i].ValueToString(minTmpTime);
					}
					else
					{
						float prop;
						bool errorFlag;
						if (_signals[i].StorePoint(minTmpTime, out prop, out errorFlag))
						{
							line.curLineWeight++;
						}
						if (float.IsNaN(prop))
						{
							cell.value = double.NaN;
							cell.text = _noDataString;
						}
						else
						{
							hasVal = true;
							cell.value = prop;
							cell.text = _formats[i].ValueToString(prop);
							if (errorFlag)
							{
								cell.style = TableScreenData.CellStyle.Error;
							}
						}
					}
					line.cells.Add(cell);
				}

				// A line with no value in any data column is shown grayed.
				if (!hasVal)
				{
					for (int i = 0; i < _signals.Count; i++)
					{
						if (_signals[i] != null)
						{
							line.cells[i].style = TableScreenData.CellStyle.Grayed;
						}
					}
				}

				// Backward, pointIndex is the index just after this line, so its first index is
				// pointIndex minus its weight; for example, stepping back from 10 over a time two
				// columns share gives 8. Forward, pointIndex already is the first index.
				if (_direction < 0)
				{
					line.lineIndex = pointIndex - line.curLineWeight;
				}
				else
				{
					line.lineIndex = pointIndex;
				}
				return true;
			}
			/// <summary>
			/// Gives, per column, the next sample beyond the filled window as time, value and flag,
			/// or null for time columns and exhausted ones; the sample is consumed.
			/// </summary>
			public List<TableScreenData.JumpInfo> StoreJumpInfo()
			{
				List<TableScreenData.JumpInfo> data = new List<TableScreenData.JumpInfo>(_signals.Count);
				for (int i = 0; i < _signals.Count; i++)
				{
					if (_signals[i] == null)
					{
						data.Add(null);
					}
					else
					{
						double prop = _signals[i].GetNextTime();
						if (double.IsInfinity(prop))
						{
							data.Add(null);
						}
						else
						{
							float val;
							bool errFlag;
							_signals[i].StorePoint(prop, out val, out errFlag);
							data.Add(new TableScreenData.JumpInfo(prop, val, errFlag));
						}
					}
				}
				return data;
			}
		}

		/// <summary>
		/// Fills data with up to itemsBefore lines before startTime and itemsAfter lines from it,
		/// merged across columns in ascending time; startTimeItemIndex is the position of the first
		/// forward line. Returns false on abort or a failed read, and true with an empty table when
		/// no source has points.
		/// </summary>
		public virtual bool GetTableData(double startTime,
			int itemsBefore,
			int itemsAfter,
			List<ColumnConfig> columns,
			AbortFlag AsyncAbort,
			out int startTimeItemIndex,
			out TableScreenData data)
		{
			startTimeItemIndex = 0;
			lock (_lockObject)
			{
				long cnt = 0;
				List<SignalHelper> signals = new List<SignalHelper>(columns.Count);
				foreach (ColumnConfig layer in columns)
				{
					if (layer.DataSource == null)
					{
						signals.Add(null);
					}
					else
					{
						SignalHelper layer1 = new SignalHelper();
						layer1.signal = layer.DataSource;
						signals.Add(layer1);
						// cnt counts points, the unit in which table rows are measured.
						cnt += layer.DataSource.PointsCnt;
					}
				}
				data = new TableScreenData(cnt, columns.Count);

				if (cnt == 0)
				{
					return true;
				}

				if (AsyncAbort.Aborted)
				{
					return false;
				}

				HolderRelationList HolderRelationBefore = new HolderRelationList(-1, _noDataString);
				HolderRelationList HolderRelationAfter = new HolderRelationList(1, _noDataString);
				long startTimeIndex = 0;
				for (int i = 0; i < columns.Count; i++)
				{
					if (signals[i] == null)
					{
						HolderRelationAfter.AddTimeColumn(columns[i].Format);
						HolderRelationBefore.AddTimeColumn(columns[i].Format);
					}
					else
					{
						// curIndex splits the column: points before it feed the backward pass, the
						// rest the forward pass. Their sum over columns, startTimeIndex, is the
						// row of startTime.
						signals[i].curIndex = signals[i].signal.FindPointByX(startTime);
						if (AsyncAbort.Aborted)
						{
							return false;
						}
						startTimeIndex += signals[i].curIndex;
						// Reads up to itemsBefore+1 points before curIndex plus the point at
						// curIndex, which becomes the backward seed after the reverse; the extra
						// point lets StoreJumpInfo find the time past the window. Example:
						// itemsBefore 3 and curIndex 10 read points 6 to 10.
						if (signals[i].curIndex < (itemsBefore + 1))
						{
							if (!signals[i].signal.GetTableData(0, (int)signals[i].curIndex + 1,
								ref signals[i]._beforeData._Data))
							{
								return false;
							}
							// curIndex is past the last point, so a NaN sample at MaxValue stands
							// in as the seed.
							if (signals[i].curIndex + 1 > signals[i].signal.PointsCnt)
							{
								int ind = signals[i].beforeData.Length;
								Array.Resize(ref signals[i]._beforeData._Data, ind + 1);
								signals[i].beforeData[ind] = new DataSample(double.MaxValue, float.NaN);
							}
						}
						else
						{
							if (!signals[i].signal.GetTableData(signals[i].curIndex - itemsBefore - 1,
								itemsBefore + 2,
								ref signals[i]._beforeData._Data))
							{
								return false;
							}
							if (signals[i].curIndex + 1 > signals[i].signal.PointsCnt)
							{
								int ind = signals[i].beforeData.Length;
								Array.Resize(ref signals[i]._beforeData._Data, ind + 1);
								signals[i].beforeData[ind] = new DataSample(double.MaxValue, float.NaN);
							}
						}
						if (AsyncAbort.Aborted)
						{
							return false;
						}

						// The forward array starts one point before curIndex as its seed, followed
						// by itemsAfter+1 points.
						if (signals[i].curIndex > 0)
						{
							if (!signals[i].signal.GetTableData(signals[i].curIndex - 1,
								itemsAfter + 2,
								ref signals[i]._afterData._Data))
							{
								return false;
							}
						}
						else
						{
							if (!signals[i].signal.GetTableData(signals[i].curIndex,
								itemsAfter + 1,
								ref signals[i]._afterData._Data))
							{
								return false;
							}
							// At index 0 there is no earlier point, so a NaN sample at MinValue is
							// prepended as the seed.
							DataSample[] tmp = new DataSample[signals[i].afterData.Length + 1];
							tmp[0] = new DataSample(double.MinValue, float.NaN);
							Array.Copy(signals[i].afterData, 0, tmp, 1, signals[i].afterData.Length);
							signals[i]._afterData._Data = tmp;
						}
						if (AsyncAbort.Aborted)
						{
							return false;
						}

						// The backward transfer walks from index 0, so the array must be in
						// descending time; flags are computed after the reverse to match.
						Array.Reverse(signals[i].beforeData);

						if (!signals[i].UpdateErrFlagArray(columns[i].SubDataSource))
						{
							return false;
						}
						// Interpolation None makes the column show NaN between its own samples.
						HolderRelationAfter.AddColumn(signals[i]._afterData,
							signals[i].afterDataErrFlag,
							columns[i].Format, columns[i].InterpolationType == ColumnConfig.Interpolation.None);
						HolderRelationBefore.AddColumn(signals[i]._beforeData,
							signals[i].beforeDataErrFlag,
							columns[i].Format, columns[i].InterpolationType == ColumnConfig.Interpolation.None);
					}
				}
				HolderRelationBefore.FinalizeInit();
				HolderRelationAfter.FinalizeInit();

				List<TableScreenData.TextLine> afterLines = new List<TableScreenData.TextLine>(itemsAfter);
				List<TableScreenData.TextLine> beforeLines = new List<TableScreenData.TextLine>(itemsBefore);


				long tmpIndex = startTimeIndex;
				bool beforeTimeLost = false;
				// Each backward line starts at the index where the previous one began.
				for (int i = 0; i < itemsBefore; i++)
				{
					TableScreenData.TextLine line;
					if (!HolderRelationBefore.StoreNextPoint(tmpIndex, out line))
					{
						beforeTimeLost = true;
						break;
					}
					tmpIndex = line.lineIndex;
					beforeLines.Add(line);
				}
				// The backward side ran short, so its unused lines go to the forward side; only
				// columns whose forward array came back full can have more points.
				if (beforeTimeLost)
				{
					int itemsLeft = itemsBefore - beforeLines.Count;
					for (int i = 0; i < columns.Count; i++)
					{
						if ((signals[i] != null) && signals[i].afterData.Length >= (itemsAfter + 2))
						{
							DataSample[] tmpData = null;
							// curIndex + Length - 1 is the index just past the last loaded forward
							// point, both with the seed point and with the MinValue sentinel.
							if (!signals[i].signal.GetTableData(signals[i].curIndex + signals[i].afterData.Length - 1, itemsLeft, ref tmpData))
							{
								return false;
							}
							if (AsyncAbort.Aborted)
							{
								return false;
							}
							if (tmpData.Length > 0)
							{
								int ind = signals[i].afterData.Length;
								// Growing through the holder and updating the same flag list keeps
								// the already registered transfer in step with the new data.
								Array.Resize(ref signals[i]._afterData._Data, ind + tmpData.Length);
								Array.Copy(tmpData, 0, signals[i].afterData, ind, tmpData.Length);
							}
							if (!signals[i].UpdateErrFlagArray(columns[i].SubDataSource))
							{
								return false;
							}
						}
					}
					itemsAfter += itemsLeft;
				}

				long afterTmpIndex = startTimeIndex;
				bool afterTimeLost = false;
				for (int i = 0; i < itemsAfter; i++)
				{
					TableScreenData.TextLine line;
					if (!HolderRelationAfter.StoreNextPoint(afterTmpIndex, out line))
					{
						afterTimeLost = true;
						break;
					}
					// Forward lines advance by their weight.
					afterTmpIndex = line.lineIndex + line.curLineWeight;
					afterLines.Add(line);
				}
				// The forward side ran short, so the unused lines are taken from earlier points;
				// nothing is moved when both sides ran out.
				if (afterTimeLost && !beforeTimeLost)
				{
					int itemsLeft = itemsAfter - afterLines.Count;
					for (int i = 0; i < columns.Count; i++)
					{
						if ((signals[i] != null) && signals[i].beforeData.Length >= (itemsBefore + 2))
						{
							DataSample[] tmpData = null;
							// The earliest loaded backward point is curIndex - Length + 1; the
							// read is clipped at index 0.
							if ((signals[i].curIndex - signals[i].beforeData.Length + 1 - itemsLeft) < 0)
							{
								if (!signals[i].signal.GetTableData(0,
									(int)(signals[i].curIndex - signals[i].beforeData.Length + 1), ref tmpData))
								{
									return false;
								}
							}
							else
							{
								if (!signals[i].signal.GetTableData(signals[i].curIndex - signals[i].beforeData.Length + 1 - itemsLeft,
									itemsLeft, ref tmpData))
								{
									return false;
								}
							}
							if (AsyncAbort.Aborted)
							{
								return false;
							}
							// Reversed so the earlier points continue the descending order.
							Array.Reverse(tmpData);
							if (tmpData.Length > 0)
							{
								int ind = signals[i].beforeData.Length;
								Array.Resize(ref signals[i]._beforeData._Data, ind + tmpData.Length);
								Array.Copy(tmpData, 0, signals[i].beforeData, ind, tmpData.Length);
							}
							if (!signals[i].UpdateErrFlagArray(columns[i].SubDataSource))
							{
								return false;
							}
						}
					}
					// Continues the backward pass from where it stopped.
					for (int i = itemsBefore; i < itemsBefore + itemsLeft; i++)
					{
						TableScreenData.TextLine line;
						if (!HolderRelationBefore.StoreNextPoint(tmpIndex, out line))
						{
							beforeTimeLost = true;
							break;
						}
						tmpIndex = line.lineIndex;
						beforeLines.Add(line);
					}
				}

				// After the reverse below, the before lines come first, so their count is the
				// index of the first forward line.
				startTimeItemIndex = beforeLines.Count;
				// Jump info is added only for a side that did not run out of data.
				if (!beforeTimeLost)
				{
					data.AddJumpInfo(HolderRelationBefore.StoreJumpInfo(), -1);
				}
				if (!afterTimeLost)
				{
					data.AddJumpInfo(HolderRelationAfter.StoreJumpInfo(), 1);
				}

				// Backward lines were gathered newest first; reversing makes the whole list
				// ascending.
				beforeLines.Reverse();
				beforeLines.AddRange(afterLines);
				data.AddData(beforeLines);
			}
			return true;
		}
	}
}
