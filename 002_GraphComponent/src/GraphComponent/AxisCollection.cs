using System.Collections.Generic;

namespace GraphComponent
{
	/// <summary>
	/// Array of axes
	/// </summary>
	public class AxisCollection : ICollection<Axis>, System.IDisposable
	{
        /// <summary>
        /// Kept sorted by the Axis ordering used in BinarySearch. Axes with equal keys stay in
        /// insertion order.
        /// </summary>
        readonly List<Axis> _items = new List<Axis>();
		private bool _disposed;

        #region Public Accessors

        /// <summary>
        /// Access axis by its index in array
        /// </summary>
        public Axis this[int index]
        {
            get { return _items[index]; }
        }

        /// <summary>
        /// Copy of internal items array
        /// </summary>
        public List<Axis> Items
        {
            // Returns a snapshot; later changes to the collection do not affect it.
            get
            {
                lock (this)
                {
                    if (_disposed)
                        throw new System.ObjectDisposedException("AxisCollection");
                    //
                    return new List<Axis>(_items);
                }
            }
        }

        /// <summary>
        /// Return visible axes and update their IndexVisible variables
        /// </summary>
        public List<Axis> VisibleItems
        {
            get
            {
                lock (this)
                {
                    if (_disposed)
                        throw new System.ObjectDisposedException("AxisCollection");
                    //
                    List<Axis>  visibleAxes = new List<Axis>(_items.Count);
                    // Besides returning the list, this renumbers IndexVisible from 0 in collection
                    // order; hidden axes get -1.
                    int visibleAxesCnt = -1;
                    foreach (Axis axis in _items)
                        if ((axis.IndexVisible = axis.Visible ? ++visibleAxesCnt : -1) != -1)
                            visibleAxes.Add(axis);
                    return visibleAxes;
                }
            }            
        }

        /// <summary>
        /// Count number of visible axes
        /// </summary>
        public int CountVisible
        {
            get
            {
                lock (this)
                {
                    if (_disposed)
                        throw new System.ObjectDisposedException("AxisCollection");
                    //
                    int count = 0;
                    foreach (Axis axis in _items)
                        if(axis.Visible)
                            count++;
                    return count;
                }
            }
        }

        /// <summary>
        /// Find all axes with given conditions
        /// </summary>
        public List<Axis> FindAll(System.Predicate<Axis> match)
        {
            lock (this)
            {
                return _items.FindAll(match);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Detaches the event handler, owner and indexes before the optional dispose. Callers other
        /// than Clear must call _UpdateIndexes afterwards.
        /// </summary>
        private void _RemoveAt(int index, bool dispose)
	    {
			Axis item = _items[index];
	        _items.RemoveAt(index);
			//
			item.ImageModified -= _OnAxisImageModified;
			item.Owner = null;
			item.Index = -1;
            item.IndexVisible = -1;
			if(dispose)
				item.Dispose();
		}
        /// <summary>
        /// Renumbers every axis after any insert or removal.
        /// </summary>
        private void _UpdateIndexes()
	    {
            int iIndex = -1;
            int iIndexVisible = -1;
            foreach (Axis axis in _items)
            {
                // _Add leaves Owner null; it is assigned here.
                if (axis.Owner == null)
                    axis.Owner = this;
                axis.Index = ++iIndex;
                axis.IndexVisible = axis.Visible ? ++iIndexVisible : -1;
            }
        }

        #endregion

        #region Events and Delegates

        /// <summary>
        /// Called when image of one of the axis is updated.
        /// </summary>
        public event Axis.ImageModifiedDelegate AxisImageModified;

        private void _OnAxisImageModified(Axis axis, System.Drawing.Size oldSize, System.Drawing.Size newSize)
        {
            if (AxisImageModified != null)
                AxisImageModified(axis, oldSize, newSize);
        }

        #endregion

        #region ICollection<X> Members

        /// <summary>
        /// The number of items in collection
        /// </summary>
        public int Count
		{
			get
			{
				lock (this)
					return _items.Count;
			}
		}
        /// <summary>
        /// Is array read only?
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }
        /// <summary>
        /// Add several axes. Exception will be thrown if one of them belongs to another collection.
        /// </summary>
		public void AddRange(IEnumerable<Axis> items)
		{
			#region Preconditions
			if (items == null)
				throw new System.ArgumentNullException("items");
			#endregion

            // All items are inserted before indexes are rebuilt once. If an item throws, the ones
            // inserted before it stay in the list without indexes or owner until the next update.
            lock (this)
            {
                foreach(var item in items)
                    _Add(item);
                _UpdateIndexes();
            }
		}
        private void _Add(Axis item)
        {
            // Check the preconditions manually to handle cases when the object is locked
            if (_disposed)
                throw new System.ObjectDisposedException("AxisCollection");
            if (item == null)
                throw new System.ArgumentNullException("item");
            // An axis already owned by this collection is ignored; one owned by another collection
            // throws.
            if (item.Owner != null)
            {
                if (item.Owner == this)
                    return;
                else
                    throw new System.ArgumentException((item.Owner == this) ?
                        "Item is already present in collection." :
                        "Item belongs to another collection.", "item");
            }
            // Insert item in sorted array by key, so that same keys are next to each other.
            int index = _items.BinarySearch(item);
            if (index < 0)
                index = ~index;
            else
                while (index < _items.Count && string.CompareOrdinal(_items[index].SortKey, item.SortKey) == 0)
                    index++;
            _items.Insert(index, item);
            // Removed again in _RemoveAt.
            item.ImageModified += _OnAxisImageModified;
        }

        /// <summary>
		/// Add an axis. Exception will be thrown if the axis belongs to another collection.
		/// </summary>
		public void Add(Axis item)
        {
            lock (this)
            {
                _Add(item);
                _UpdateIndexes();
            }
        }

        /// <summary>
        /// Clear array with repeated calls of <see cref="AxisCollection.Remove"/>.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                if (_disposed)
                    return;
                // Removes from the end so the remaining indexes do not shift. Indexes are not
                // rebuilt because the list ends empty.
                int iIndex = _items.Count;
                while (iIndex-- > 0)
                    _RemoveAt(iIndex, true);
            }
        }

        /// <summary>
        /// Check whether the collection contains the given object
        /// </summary>
        public bool Contains(Axis item)
        {
            lock (this)
            {
                if (_disposed)
                    return false;
                return _items.Contains(item);
            }
        }

        /// <summary>
        /// Copy array elements to another array
        /// </summary>
        public void CopyTo(Axis[] array, int index)
        {
            lock (this)
            {
                if (_disposed)
                    throw new System.ObjectDisposedException("AxisCollection");
                //
                _items.CopyTo(array, index);
            }
        }

        /// <summary>
        /// Remove an axis. Second version of this function contains additional parameter, which allows to dispose deleting axes.
        /// </summary>
        public bool Remove(Axis item)
        {
            return Remove(item, true);
        }
        /// <summary>
        /// Remove an axis and optionally dispose it.
        /// </summary>
        public bool Remove(Axis item, bool dispose)
        {
            #region Preconditions
            if (item == null)
                throw new System.ArgumentNullException("item");
            #endregion

            lock (this)
            {
                if (_disposed)
                    throw new System.ObjectDisposedException("AxisCollection");
                //
                // Check if collection stores the passed object
                int iIndex = item.Index;
				// Fast path through the stored Index, with a linear search when that index is
				// stale or points at another axis.
				if (item.Index < 0 || item.Index >= _items.Count || _items[iIndex] != item)
					iIndex = _items.IndexOf(item);
                if (iIndex < 0)
                    return false;
                // Remove and dispose it
				return RemoveAt(iIndex, dispose);
            }
        }
        /// <summary>
        /// Remove by index and optionally dispose the removed axis
        /// </summary>
        public bool RemoveAt(int index, bool dispose)
        {
            lock (this)
            {
                // The range check comes before the disposed check, so a bad index throws
                // ArgumentOutOfRangeException even after dispose.
                if (index < 0 ||
                    index >= _items.Count)
                    throw new System.ArgumentOutOfRangeException("index");
                if (_disposed)
                    throw new System.ObjectDisposedException("AxisCollection");
                //
                _RemoveAt(index, dispose);
                _UpdateIndexes();
            }
            return true;
        }
        #endregion

        #region IEnumerable<Axis> and IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Enumeration is not locked. The List enumerator throws if the collection changes
            // during iteration.
            if (_disposed)
                throw new System.ObjectDisposedException("AxisCollection");
            return _items.GetEnumerator();
        }

        IEnumerator<Axis> IEnumerable<Axis>.GetEnumerator()
        {
            if (_disposed)
                throw new System.ObjectDisposedException("AxisCollection");
            return _items.GetEnumerator();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// See <see cref="System.IDisposable"/>
        /// </summary>
        public void Dispose()
        {
            // Unlocked shortcut, checked again under the lock.
            if (_disposed)
                return;
            lock (this)
            {
                if (_disposed)
                    return;
                // Clear must run before _disposed is set, because Clear returns early once
                // disposed.
                Clear();
                _disposed = true;
            }
        }
        /// <summary>
        /// See <see cref="System.IDisposable"/>
        /// </summary>
        public bool IsDisposed
        {
            get { return _disposed; }
        }

        #endregion
    }
}
