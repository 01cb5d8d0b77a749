/*
 * Keeps an unsorted list of time/value samples with their running bounds and an optional sensor
 * range, and serves them by index or in blocks. AddSample, AddSamples and Clear change the list
 * and bounds under a lock on the instance, then raise OnDataChanged outside it. GetDataRange and
 * GetTableData pass results through Transform when it is not empty; GetPointTime and GetPointValue
 * return raw values.
 */
using System;
using System.Collections.Generic;

using Libraries;
using Libraries.Signals;

//-----------------
namespace GraphComponent
{
	namespace Signals
	{

		public class SignalSimple : IDataSourceTable, IDataSourceSimple, IDisposable
		{
			protected bool _disposed = false;

			/// <summary>
			/// NaN in any edge means that edge is unset; GetDataRange then takes the edge from the
			/// data bounds instead.
			/// </summary>
			protected RectD _sensRect = new RectD( double.NaN, double.NaN, double.NaN, double.NaN );		// структура заполнена значениями double.NaN
			public RectD SensorRange
			{get{return new RectD(this._sensRect);} set{this._sensRect = new RectD(value);}}

			/// <summary>
			/// Bounds of stored samples; only meaningful while the list is non-empty, because Clear
			/// resets it to zeros.
			/// </summary>
			protected RectD _dataRect = new RectD(0,0,0,0);

			//-- data storage -------
			//---------------------
			public void		Clear( bool raiseDataChanged )
			{ 
				if( _disposed ) return;
				lock( this )
				{
					this._data.Clear();
					this._dataRect = new RectD( 0, 0, 0, 0 );
				}

				if( raiseDataChanged ) this._DataChanged();
			}

			protected List<DataSample> _data = new List<DataSample>();

			public LinearTransform Transform = new LinearTransform();

			public virtual void AddSample( DataSample data )
			{
				if( this._disposed ) return;
				if( !Check.Valid(data.Time) ) return;

				lock( this )
				{
					// The first sample seeds the bounds rather than being unioned with the zeroed
					// rectangle; if its value is invalid it is dropped and no event is raised.
					if( _data.Count == 0 )
					{
						if( !Check.Valid(data.Value) ) return;
						this._dataRect.Top = this._dataRect.Bottom = data.Value;
						this._dataRect.Left = this._dataRect.Right = data.Time;
					}
					else
						this._dataRect.Union( new PointD(data.Time, data.Value) );
					this._data.Add( data );
				}
				
				this._DataChanged();
			}

			public virtual void AddSamples( List<DataSample> data )
			{
				if( this._disposed ) return;

				int index = data.Count;

				// Walks backward so RemoveAt cannot skip entries; this edits the caller's list and
				// removes only infinite times.
				while( index-- > 0 )
				{
					if( Double.IsInfinity(data[index].Time) )
						data.RemoveAt( index );
				}

				lock( this )
				{
					int i = 0;

					if( _data.Count == 0 )
					{
						// Leading invalid samples are trimmed; if none is valid, nothing is stored
						// and no event is raised.
						if( !this._CheckInvalidLeadingSamples(ref data) ) return;
						this._dataRect.Top = this._dataRect.Bottom = data[0].Value;
						this._dataRect.Left = this._dataRect.Right = data[0].Time;
						// Index 0 already seeded the bounds, so the union loop starts at 1.
						i = 1;
					}
					for(  ; i < data.Count; ++i )
						this._dataRect.Union( new PointD(data[i].Time, data[i].Value) );
					this._data.AddRange( data );
				}

				this._DataChanged();
			}

			// проверяем, не валидные ли сэмлы вначале
			// возвращает false, если в данных совсем нет валидных данных. При этом samples всегда будут очищены
			// true - в остальных случаях. При этом в samples будут только валидные семплы
			protected bool _CheckInvalidLeadingSamples( ref List<DataSample> samples )
			{
				// With data already stored no trimming happens; the result only reports whether
				// there is anything to add.
				if(this._data.Count > 0) return samples.Count>0;

				// обрубаем невалидные значения вначале
				int i = 0;
				// Example: values NaN, NaN, 3, NaN give i = 2, leaving 3, NaN; later invalid
				// samples stay.
				for( ; i < samples.Count; ++i ) if( Check.Valid(samples[i].Value) && Check.Valid(samples[i].Time) ) break;
				if( i == samples.Count ) {samples = new List<DataSample>(); return false;} // все данные невалидны
				if( i != 0 ) samples.RemoveRange( 0, i );
				return true;
			}

			public void GetDataRange( out RectD dataRange, out RectD sensorRange )
			{
				lock( this )
				{
					if( this.PointsCnt == 0 )
					{
						dataRange = null;
						// With no samples, a sensor range is returned only when both vertical
						// edges are set.
						if( Check.Valid(this._sensRect.Bottom) && Check.Valid(this._sensRect.Top) )
							sensorRange = new RectD( this._sensRect );
						else
							sensorRange = null;
					}
					else
					{
						dataRange = new RectD( this._dataRect );

						// Each unset sensor edge falls back to the matching data edge.
						sensorRange = new RectD( Check.Valid(this._sensRect.Left) ? this._sensRect.Left : dataRange.Left,
							Check.Valid(this._sensRect.Right) ? this._sensRect.Right : dataRange.Right,
							Check.Valid(this._sensRect.Bottom) ? this._sensRect.Bottom : dataRange.Bottom,
							Check.Valid(this._sensRect.Top) ? this._sensRect.Top : dataRange.Top );
					}

					if( !this.Transform.IsEmpty() )
					{
						if( dataRange != null ) Transform.RectTransform( ref dataRange  );
						if( sensorRange != null ) Transform.RectTransform( ref sensorRange );
					}
				}
			}

			#region event OnDataChanged
			public event SignalAbstractEventDelegate OnDataChanged;

			protected void _DataChanged()
			{
				if( OnDataChanged != null ) OnDataChanged();
			}  
			#endregion


			//----------------------
			#region IDataSourceSimple implementation

			public long PointsCnt
			{
				get
				{ 
					lock( this )
					{
						return this._data.Count;
					}
				}
			}
			//arr read region
			public double GetPointTime( long nIndex, bool assumeOptimizedLockCall )
			{
				// Out-of-range indexes yield 0 instead of throwing; GetPointTime and GetPointValue
				// read without the lock.
				if( nIndex >= this._data.Count || nIndex < 0 ) return 0;

				return this._data[(int)nIndex].Time;
			}

			public double GetPointValue( long nIndex )
			{
				if( nIndex >= this._data.Count || nIndex < 0 ) return 0;
				return this._data[(int)nIndex].Value;
			}

			public virtual long FindPointByX( double x )
			{
				throw new System.NotSupportedException( "SignalSimple does not support FindPointByX. It contains unsorted data and should not be used in Table or PlotterX_t" );
			}
			#endregion

			//----------------------
			#region IDataSourceTable implementation

			public virtual bool GetTableData( long index, int count, ref DataSample[] data )
			{
				if( count == 0 || index >= this._data.Count )
				{
					if( data == null )
						data = new DataSample[0];
					else
						Array.Resize( ref data, 0 );
					
					return true;
				}

				// Clamps to what remains: with 10 samples, index 8 and count 5 copy 2 samples.
				count = Math.Max( 0, Math.Min( count, this._data.Count - (int)index ) );
				if( data == null )
					data = new DataSample[count];
				else if( data.Length != count )
					Array.Resize( ref data, count );
				
				this._data.CopyTo( (int)index, data, 0, count );

				// Transform is applied to the copy only, never to stored samples.
				if( !this.Transform.IsEmpty() ) this.Transform.ListTransform( data );

				return true;
			}

			public string DefaultCommentForMarkers = "";

			public virtual string GetPointAdditionalInfo( long nIndex )
			{
				return this.DefaultCommentForMarkers;
			}
			#endregion

			public virtual void Dispose()
			{
				// Repeated calls return at once.
				if( this._disposed ) return;
				this._disposed = true;

				this._data.Clear();
				this._data = null;
			}
		}
	}
}
