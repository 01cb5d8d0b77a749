using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries.Drawing;
using Libraries.Themes;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;

namespace GraphComponent
{
	#region GraphCollection

	/// <summary>
	/// Keeps graphs in SortKey order and maintains each graph's Owner, Index and IndexVisible.
	/// Public members lock the collection, and events are raised after the lock is released.
	/// </summary>
	public class GraphCollection : ICollection<GraphWrapper>, IDisposable
	{
		#region Private data

		/// Graphs are sorted by SortKey. First shown graph is active.
		private readonly List<GraphWrapper> _items = new List<GraphWrapper>();

		// Active item
		private GraphWrapper _activeItem = null;

		private bool _disableEvents;
		private bool _disposed;

		#endregion

		#region Query
		/// <summary>
		/// Reads without the lock or a disposed check.
		/// </summary>
		public GraphWrapper this[int index]
		{
			// This collection does not know null
			get { return (_items[index]); }
		}

		/// <summary>
		/// Gets the list of all items sorted by SortKey
		/// </summary>
		public List<GraphWrapper> Items
		{
			get
			{
				lock (this)
				{
					if (_disposed) throw new ObjectDisposedException("GraphCollection");
					// Returns a copy; changing it does not change the collection.
					return new List<GraphWrapper> (_items);
				}
			}
			set
			{
				// Replaces the whole set. Graphs in both the old and new lists are removed and
				// re-added without disposal; graphs only in the old list are disposed. An empty
				// list clears and disposes everything.
				List<GraphWrapper> added, removed;
				GraphWrapper oldActive, newActive;
				lock (this)
				{
					if (_disposed) throw new ObjectDisposedException("GraphCollection");
					if (value == null) throw new ArgumentNullException("value");
					if (value.Count == 0)
					{
						Clear();
						return;
					}

					// Find new graphs to add
					// No simple "except", because there maybe multiple graphs with same sort key
					added = new List<GraphWrapper>(value.Count);
					foreach(var vi in value)
					{
						if (!_items.Contains(vi))
							added.Add(vi);
					}
					// Find old graphs to remove
					removed = new List<GraphWrapper>(_items.Count);
					// A graph that leaves cannot stay active; Add below picks the first visible one.
					oldActive = _activeItem;
					if (_activeItem != null && !value.Contains(_activeItem))
						_activeItem = null;
					// Runs backwards so each removal does not shift indexes still to be visited.
					// Every graph is removed, which clears Owner so the kept ones can be added
					// again.
					for (int i = _items.Count; i-- > 0; )
					{
						bool dispose = !value.Contains(_items[i]);
						if (dispose) removed.Add(_items[i]);
						_RemoveAt(i, dispose);
					}
					try
					{
						// Per-item events from Add are held back during the rebuild. ItemRemoved
						// and then ItemAdded are raised once after the lock, only for graphs that
						// really left or arrived.
						_disableEvents = true;
						foreach(var vi in value)
						{
							Add(vi);  // Adds and reindexes
						}
					}
					finally
					{
						_disableEvents = false;
					}
					UpdateIndexes();
					newActive = _activeItem;
				} // lock(this)
				if (ItemRemoved != null)
				{
					foreach(var r in removed)
						ItemRemoved(this, new GraphChangedEventArgs(r));
				}
				if (ItemAdded != null)
				{
					foreach(var a in added)
						ItemAdded(this, new GraphChangedEventArgs(a));
				}
				if (!_disableEvents && ActiveItemChanged != null && oldActive != newActive)
					ActiveItemChanged(this, new ActiveGraphChangedEventArgs(oldActive, newActive));
			}
		} // Items{ set }
        /// <summary>
        /// Gets the list of all visible items sorted by SortKey
        /// </summary>
		public List<GraphWrapper> VisibleItems
		{
			get
			{
				lock (this)
				{
					if (_disposed) throw new ObjectDisposedException("GraphCollection");
					var lst = new List<GraphWrapper>(_items.Count);
					// Starts at -1 so the first visible graph gets 0. The getter also rewrites
					// IndexVisible on every graph.
					int viscnt = -1;	// Gradually counting visible counter

					foreach (var gw in _items)
					{
						bool b = gw.Visible;
						gw.IndexVisible = b ? ++viscnt : -1;
						if (b) lst.Add(gw);
					}
					return lst;
				}
			}
		} // VisibleItems
		/// <summary>
		/// Total count of visible graphs
		/// </summary>
		public int CountVisible
		{
			get
			{
				lock (this)
				{
					if (_disposed) throw new ObjectDisposedException("GraphCollection");
					int cnt = 0;
					foreach (var gw in _items)
					{
						if (gw.Visible) cnt++;
					}
					return cnt;
				}
			}
		}
		/// <summary>
		/// Find graph based on its SortKey - BinarySearch inside
		/// Returns null if not found
		/// </summary>
		public GraphWrapper FindGraph(string sortKey)
		{
			// Probe graph carrying only the sort key. When several graphs share a key, any one of
			// them may be returned. Runs without the lock.
			var test = new GraphWrapper(
				new SimpleGraph(
					(IPlotter)null, (string)null, (string)null, sortKey));
			int i = _items.BinarySearch(test);
			if (i >= 0) return _items[i]; // found
			return null; // not found
		}

		/// <summary>
		/// Finds all graphs matching predicate
		/// Slow
		/// </summary>
		public List<GraphWrapper> FindAll(Predicate<GraphWrapper> match)
		{
			lock (this)
			{
				// match runs while the lock is held.
				return _items.FindAll(match);
			}
		}

		#endregion

		#region Active Item

		public GraphWrapper ActiveItem
		{
			get
			{
				return (_activeItem);
			}
			set
			{
				GraphWrapper oldItem, newItem;

				// Lock anyway - because we returns value in same lock
				lock (this)
				{
					// Assigning the current item again raises no event.
					if (value == _activeItem) return;

					if (value != null)
					{
						if (value.Owner != this)
							throw new ArgumentException(
								"Collection doesn't contain specified item.", "value");
						if (!value.Visible)
							throw new ArgumentException(
								"Active item must be visible.", "value");
						// An item whose Index is out of range becomes null instead of active.
						if (value.Index < 0 || value.Index >= _items.Count)
							value = null;
					}

					// Remember values in same lock, old active and new active
					oldItem = _activeItem;
					_activeItem = value;
					newItem = _activeItem;
				}

				// Invoke events after assigning new active inside the lock
				if (!_disableEvents && ActiveItemChanged != null
					&& oldItem != newItem)
					ActiveItemChanged(this, new ActiveGraphChangedEventArgs(oldItem, newItem));
			}
		} // ActiveItem { set }

		/// <summary>
		/// Gets collection of visible graphs sorted by draw order (you see the last item first)
		/// Now the active item is always last visible
		/// </summary>
		internal List<GraphWrapper> GetByDrawOrder()
		{
			lock (this)
			{
				var visible = VisibleItems;
				// The active graph moves to the end so it is drawn last, on top of the others.
				if (_activeItem != null && visible.Contains (_activeItem))
				{
					visible.Remove(_activeItem);
					visible.Add(_activeItem);
				}
				return visible;
			}
		}
		#endregion

		/// <summary>
		/// Removes item at index. Updates Index and Owner. Does not check INPC.
		/// </summary>
		private void _RemoveAt(int index, bool dispose)
		{
			// The caller holds the lock and reindexes afterwards. Clearing Owner lets the graph be
			// added again.
			var gw = _items[index];
			_items.RemoveAt(index);
			gw.ImageModified -= _OnGraphImageModified;
			gw.Owner = null;
			gw.Index = -1;
			gw.IndexVisible = -1;
			if (dispose) gw.Dispose ();
		}  // _RemoveAt

		/// <summary>
		/// Called when filters have changed and active item could disappear from UI now
		/// </summary>
		public void UpdateActiveItem()
		{
			GraphWrapper oldItem, newItem;
			lock(this)
			{
				if (_disposed) throw new ObjectDisposedException("GraphCollection");
				// Nothing to do while the active graph is still visible.
				if (_activeItem != null && _activeItem.Visible) return;
				oldItem = _activeItem;
				_activeItem = _FindNextActiveItem();
				newItem = _activeItem;
			}
			if (!_disableEvents && ActiveItemChanged != null && oldItem != newItem)
				ActiveItemChanged(this, new ActiveGraphChangedEventArgs(oldItem, newItem));
		}

		/// <summary>
		/// Finds next active item, returns null - when no more visible items at all.
		/// </summary>
		private GraphWrapper _FindNextActiveItem()
		{
			// Search order is: other visible graphs on the same visible axis, then later indexes,
			// then earlier ones, wrapping around. The index scans never pick the current graph.
			// With no active graph, scanning starts at 0. Must run before the active graph is
			// removed, while its Index still holds.
			int x = -1;
			if (_activeItem != null)
			{
				x = _activeItem.Index;
				// If current item is Axis Distributed Graph, try to find next/previous one
				if (_activeItem.Axis != null && _activeItem.Axis.Visible)
				{
					foreach (var gw in _activeItem.Axis.Graphs)
					{
						if (gw.Visible && gw != _activeItem) return gw;
					}
				}
			}
			// check forward (index > current - to circular)
			for (int i = x + 1; i < _items.Count; i++)
				if (_items[i].Visible) return _items[i];
			// check backward (index < current)
			for (int i = 0; i < x; i++)
				if (_items[i].Visible) return _items[i];
			// we did not find new active item
			return null;
		} // _FindNextActiveItem
		#region Private data

		/// <summary>
		/// Updates indices in array (Index and IndexVisible) - call after adds, removes and clear
		/// </summary>
		private void UpdateIndexes()
		{
			// Starts at -1 so the first item gets 0. Also assigns Owner to graphs just inserted by
			// _Add.
			int index = -1, indexVisible = -1;
			foreach (var item in _items)
			{
				if (item.Owner == null) item.Owner = this;
				item.Index = ++index;
				item.IndexVisible = item.Visible ? ++indexVisible : -1;
			}
		} // UpdateIndexes
		#endregion
		#region Events

		public event EventHandler<GraphChangedEventArgs> ItemAdded, ItemRemoved;
		public event EventHandler<ActiveGraphChangedEventArgs> ActiveItemChanged;

		/// <summary>
		/// Signal to reset graph to process, e.g. when new statistics is set
		/// </summary>
		public event GraphWrapper.ImageModifiedDelegate GraphImageModified;
		/// <summary>
		/// Propagate event - our collection cares about set of graphs
		/// </summary>
		private void _OnGraphImageModified(GraphWrapper gw, Size oldSize, Size newSize)
		{
			if (GraphImageModified != null)
				GraphImageModified(gw, oldSize, newSize);
		}
		#endregion

		#region ICollection<GraphWrapper> interface
		public int Count
		{
			get
			{
				lock (this)
				{
					return _items.Count;
				}
			}
		}
		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}
		/// <summary>
		/// Adds a collection of items to this collection
		/// </summary>
		public void AddRange(IEnumerable<GraphWrapper> items)
		{
			if (items == null)
				throw new ArgumentNullException("item");

			bool activeChanged = false;
			lock (this)
			{
				foreach (var gw in items)
				{
					_Add(gw);
					// The first visible graph becomes active when none is.
					if (_activeItem == null && gw.Visible)
					{
						activeChanged = true;
						_activeItem = gw;
					}
				}
				UpdateIndexes();
			}

			// "Added" events
			if (!_disableEvents)
			{
				if (ItemAdded != null)
				{
					foreach (var gw in items)
						ItemAdded(this, new GraphChangedEventArgs(gw));
				}
				if (ActiveItemChanged != null && activeChanged)
					// _activeItem cannot be null here
					ActiveItemChanged(this, new ActiveGraphChangedEventArgs(null, _activeItem));
			}
		}
		private void _Add (GraphWrapper item)
		{
			if (_disposed) throw new ObjectDisposedException("GraphCollection");
			if (item == null) throw new ArgumentNullException("item");
			if (item.Owner != null)
				throw new ArgumentException(item.Owner == this
					? "Item is already present in collection."
					: "Item belongs to another collection.",
					"item");

			// When equal keys are already present, the new graph goes after all of them. Adding B
			// to keys A, B, B, C inserts it before C, so equal keys keep insertion order.
			int pos = _items.BinarySearch(item);
			if (pos < 0)
				pos = ~pos;
			else
			{
				// Found an item - iterate until sort key is different - adding more same items
				while (pos < _items.Count)
				{
					if (string.CompareOrdinal(_items[pos].SortKey, item.SortKey) != 0)
						break;
					pos++;
				}
			}
			_items.Insert (pos, item);
			item.ImageModified += _OnGraphImageModified;
		}
		public void Add(GraphWrapper item)
		{
			bool activeChanged = false;
			lock (this)
			{
				_Add(item);
				if (_activeItem == null && item.Visible)
				{
					activeChanged = true;
					_activeItem = item;
				}
				UpdateIndexes();
			}

			// "Added" events
			if (!_disableEvents)
			{
				if (ItemAdded != null)
					ItemAdded(this, new GraphChangedEventArgs(item));
				if (ActiveItemChanged != null && activeChanged)
					ActiveItemChanged(this, new ActiveGraphChangedEventArgs(null, item));
			}
		}

		public void Clear()
		{
			List<GraphWrapper> oldItems;
			GraphWrapper oldActive;

			lock (this)
			{
				if (_disposed) return;

				oldActive = _activeItem;
				_activeItem = null;
				// Snapshot taken before removal so ItemRemoved can report every graph.
				oldItems = Items;
				// Each removed item is disposed if not disabled
				for (int i = _items.Count; i-- > 0;)
					_RemoveAt(i, true);
			}

			// "Removed" events
			if (ActiveItemChanged != null && oldActive != null)
				ActiveItemChanged(this, new ActiveGraphChangedEventArgs(oldActive, null));
			if (ItemRemoved != null)
			{
				foreach (var gw in oldItems)
					ItemRemoved(this, new GraphChangedEventArgs(gw));
			}
		} // Clear

		public bool Contains(GraphWrapper item)
		{
			lock (this)
			{
				if (_disposed) return false;
				return _items.Contains(item);
			}
		}
		public void CopyTo(GraphWrapper[] array, int index)
		{
			lock (this)
			{
				if (_disposed) throw new ObjectDisposedException("GraphCollection");
				_items.CopyTo(array, index);
			}
		}
		public bool Remove(GraphWrapper item)
		{
			return Remove(item, true);
		}
		public bool Remove(GraphWrapper item, bool dispose)
		{
			if (item == null) throw new ArgumentNullException("item");

			GraphWrapper oldItem, newItem;
			bool result = false;
			lock (this)
			{
				if (_disposed) throw new ObjectDisposedException("GraphCollection");
				int index = item.Index;
				// Index is a fast path; if it is stale, a linear search is used instead.
				if (item.Index == -1 || _items[index] != item)
					index = _items.IndexOf(item);
				if (index < 0) return false;
				// Update active item
				oldItem = _activeItem;
				// The next active graph is chosen before removal, while indexes still hold.
				if (_activeItem == item)
					_activeItem = _FindNextActiveItem();
				newItem = _activeItem;
				// RemoveAt's own events are suppressed so this method raises them once. The lock
				// is reentrant, so the nested call proceeds, and it then finds the active graph
				// already moved.
				_disableEvents = true;
				result = RemoveAt(index, dispose);
				_disableEvents = false;
			}
			// After removal there is a new item ALREADY, we would not need
			// setting item and search it again inside method above. Problem
			// is instance method calls, taking lock() and call again etc
			if (!_disableEvents)
			{
				if (ActiveItemChanged != null && oldItem != newItem)
					ActiveItemChanged(this, new ActiveGraphChangedEventArgs(oldItem, newItem));
				if (ItemRemoved != null)
					ItemRemoved(this, new GraphChangedEventArgs(item));
			}
			return result;
		} // Remove
		/// <summary>
		/// Removes the graph at given position
		/// </summary>
		public bool RemoveAt(int index, bool dispose)
		{
			GraphWrapper oldItem, newItem;
			GraphWrapper item = null;
			lock (this)
			{
				if (index < 0 || index >= _items.Count)
					throw new ArgumentNullException("item");
				if (_disposed) throw new ObjectDisposedException("GraphCollection");

				// Update active item if necessary
				oldItem = _activeItem;
				// The next active graph is picked while this graph is still in the list.
				if (_activeItem == _items[index])
					_activeItem = _FindNextActiveItem();
				newItem = _activeItem;

				// Remove and - reindex (again there is now a new item at given index)
				item = _items[index];
				_RemoveAt(index, dispose);
				UpdateIndexes();
			}
			if (!_disableEvents)
			{
				if (ActiveItemChanged != null && oldItem != newItem)
					ActiveItemChanged(this, new ActiveGraphChangedEventArgs(oldItem, newItem));
				if (ItemRemoved != null)
					ItemRemoved(this, new GraphChangedEventArgs(item));
			}
			return true;
		} // RemoveAt

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			if (_disposed) throw new ObjectDisposedException("GraphCollection");
			return ((System.Collections.IEnumerator)_items.GetEnumerator());
		}

		IEnumerator<GraphWrapper> IEnumerable<GraphWrapper>.GetEnumerator()
		{
			if (_disposed) throw new ObjectDisposedException("GraphCollection");
			return ((IEnumerator<GraphWrapper>)_items.GetEnumerator());
		}
		#endregion

		#region IDisposable interface

		public void Dispose()
		{
			if (_disposed) return;
			lock (this)
			{
				// Checked again inside the lock in case another thread disposed first.
				if (_disposed) return;
				// Clear runs before the flag is set, because it returns early once disposed.
				Clear();
				_disposed = true;
			}
		} // Dispose

		public bool IsDisposed
		{
			get
			{
				return _disposed;
			}
		}

		#endregion

	} // class GraphCollection

	#endregion

	public class ActiveGraphChangedEventArgs: EventArgs
	{
		public readonly GraphWrapper OldItem, NewItem;

		public ActiveGraphChangedEventArgs(GraphWrapper oldItem, GraphWrapper newItem)
		{
			this.OldItem = oldItem;
			this.NewItem = newItem;
		}
	}

	public class GraphChangedEventArgs : EventArgs
	{
		public readonly GraphWrapper Item;

		public GraphChangedEventArgs(GraphWrapper item)
		{
			this.Item = item;
		}
	}
}
