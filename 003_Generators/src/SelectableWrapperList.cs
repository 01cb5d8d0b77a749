using System;
using System.Collections.Generic;
using GraphComponent;

// <summary>
// Represents an internal implementation of a collection of <see cref="GraphWrapper"/> objects.
// </summary>
[System.Reflection.DefaultMemberAttribute("Item")]
internal sealed partial class SelectableWrapperList : System.Collections.Generic.IEnumerable<GraphComponent.GraphWrapper>, System.Collections.Generic.ICollection<GraphComponent.GraphWrapper>, System.Collections.IEnumerable, System.IDisposable {

    // <summary>
    // Initializes a new instance of the <see cref="SelectableWrapperList"/> class.
    // </summary>
    public SelectableWrapperList() {
        _items = new System.Collections.Generic.List<GraphComponent.GraphWrapper>();
    }
    // <summary>
    // Gets the <see cref="GraphWrapper"/> at the specified index.
    // </summary>
    // <param name="index">A zero-based index of the <see cref="GraphWrapper"/> to get.</param>
    // <returns>The <see cref="GraphWrapper"/> instance at the specified index.</returns>
    // <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is less than zero or 
    // equal or greater than <see cref="Count"/>.</exception>
    public GraphComponent.GraphWrapper GetAt(int index) {
        return _items[index];
    }
    // <summary>
    // Returns all items in this collection.
    // </summary>
    // <returns>A list containing all items in this collection.</returns>
    // <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
    public System.Collections.Generic.List<GraphComponent.GraphWrapper> ToList() {
        // Returns a copy, so callers can enumerate it without holding the lock while the list
        // changes.
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            if (_disposed) {
                throw new ObjectDisposedException(Messages.avx(1454620524));
            }
            return new System.Collections.Generic.List<GraphComponent.GraphWrapper>(_items);
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
    }
    // <summary>
    // Assigns the content of the specified collection to this collection.
    // </summary>
    // <param name="items">The collection containing the items to be copied from.</param>
    // <exception cref="ArgumentNullException"><paramref name="items"/> is null.</exception>
    // <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
    public void ReplaceAll(System.Collections.Generic.List<GraphComponent.GraphWrapper> items) {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        System.Collections.Generic.List<GraphWrapper> added, removed;
        GraphWrapper prev, value;
        try {
            if (_disposed) {
                throw new ObjectDisposedException(Messages.avx(1454620524));
            }
            if (items == null) {
                throw new ArgumentNullException(Messages.avx(1454607931));
            }
            // An empty source goes through Clear, which raises its own selection and removal
            // events, so the events below are not raised for this case.
            if (items.Count == 0) {
                Clear();
                return;
            }
            // Both diff lists are built before anything is changed, so the events can be raised
            // after the lock is released.
            added =
                new System.Collections.Generic.List<GraphWrapper>(items.Count);
            foreach (GraphWrapper wr in items)
                if (!_items.Contains(wr))
                    added.Add(wr);
            removed =
                new System.Collections.Generic.List<GraphWrapper>(_items.Count);
            // Walks backwards so that removing at i never shifts an index still to be visited.
            // Every item is detached, even ones that stay, because InsertSorted rejects an item
            // that still has an owner. Only items missing from the new list are disposed.
            prev = _activeItem;
            for (int i = _items.Count; i-- > 0; )
            {
                bool drop = !items.Contains(_items[i]);
                if (drop)
                    removed.Add(_items[i]);
                if (drop && _items[i] == _activeItem)
                    _activeItem = null;
                DetachAt(i, drop);
            }
            // While set, Add, SetSelected and EnsureSelection raise no events. This method raises
            // the real added and removed events itself from the diff lists. The finally makes sure
            // the flag is cleared even if an Add throws.
            _disableEvents = true;
            try {
                for (int i = 0; i < items.Count; i++)
                    Add(items[i]);
            } finally {
                _disableEvents = false;
            }
            Renumber();
            value = _activeItem;
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
        // Events are raised outside the lock so that handlers can call back into this list or wait
        // on other threads without deadlocking. Removals are reported before additions.
        if (ActiveItemChanged != null && prev != value)
            ActiveItemChanged(this, new SelectionChangedEventArgs(prev, value));
        if (ItemRemoved != null)
            foreach (GraphComponent.GraphWrapper wr in removed)
                ItemRemoved(this, new WrapperEventArgs(wr));
        if (ItemAdded != null)
            foreach (GraphComponent.GraphWrapper wr in added)
                ItemAdded(this, new WrapperEventArgs(wr));
    }
    // <summary>
    // Returns all visible items in this collection.
    // </summary>
    // <returns>A list containing all visible items in this collection.</returns>
    // <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
    public System.Collections.Generic.List<GraphComponent.GraphWrapper> RenumberAndGetSelectable() {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            if (_disposed) {
                throw new ObjectDisposedException(Messages.avx(1454620524));
            }
            // Gives selectable items visible indexes 0, 1, 2... in list order and every other item
            // -1. For example, selectable flags [yes, no, yes] give visible indexes 0, -1, 1.
            List<GraphWrapper> list = new List<GraphWrapper>(_items.Count);
            int vis = -1;
            foreach (GraphWrapper gw in _items) {
                bool visible = gw.cub();
                gw.cgo(visible ? ++vis : -1);
                if (visible) list.Add(gw);
            }
            return list;
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
    }
    // <summary>
    // Returns the number of visible items in this collection.
    // </summary>
    // <returns>Returns the number of visible items in this collection.</returns>
    // <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
    public int CountSelectable() {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            if (_disposed) {
                throw new ObjectDisposedException(Messages.avx(1454620524));
            }
            int visItemCount = 0;
            foreach (GraphWrapper gw in _items) {
                if (gw.cub()) ++visItemCount;
            }
            return visItemCount;
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
    }
    // <summary>
    // Finds items by the specified matching predicate.
    // </summary>
    // <param name="match">The predicate in question.</param>
    // <returns>A list containing the matching items.</returns>
    // <exception cref="ArgumentNullException"><paramref name="match"/> is null.</exception>
    public System.Collections.Generic.List<GraphComponent.GraphWrapper> FindMatching(System.Predicate<GraphComponent.GraphWrapper> match) {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            // The predicate runs while the lock is held, so it must not wait on another thread
            // that uses this list.
            return _items.FindAll(match);
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
    }
    // <summary>
    // Gets the selected <see cref="GraphWrapper"/>.
    // </summary>
    // <returns>The selected <see cref="GraphWrapper"/>, or null if there is none.</returns>
    public GraphComponent.GraphWrapper GetSelected() {
        return _activeItem;
    }
    // <summary>
    // Sets the selected <see cref="GraphWrapper"/>.
    // </summary>
    // <param name="item">The <see cref="GraphWrapper"/> to be set as the selection.</param>
    // <exception cref="ArgumentException">The item belongs to another collection or is not
    // visible.</exception>
    public void SetSelected(GraphComponent.GraphWrapper item) {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        GraphWrapper prev, value;
        try {
            // Selecting the current item again does nothing and raises no event.
            if (item == this._activeItem) return;
            if (item != null) {
                if (item.cug() != this)
                    throw new ArgumentException(Messages.avx(1454620422), Messages.avx(1454607931));
                if (!item.cub())
                    throw new ArgumentException(Messages.avx(1454620471), Messages.avx(1454607931));
                // An item whose stored index lies outside the list clears the selection instead of
                // being selected.
                if (item.cuk() < 0 || item.cuk() >= this._items.Count)
                    item = null;
            }
            prev = this._activeItem;
            this._activeItem = item;
            value = this._activeItem;
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
        // Raised after the lock is released, and only when the selection really changed.
        if (!this._disableEvents && this.ActiveItemChanged != null && prev != value) {
            this.ActiveItemChanged(this, new SelectionChangedEventArgs(prev, value));
        }
    }

    // <summary>
    // Gets the list of visible <see cref="GraphWrapper"/>s, with the selected item last.
    // </summary>
    // <returns>An ordered list of visible <see cref="GraphWrapper"/>s.</returns>
    internal System.Collections.Generic.List<GraphComponent.GraphWrapper> GetItemsWithSelectedLast() {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            // The monitor is reentrant, so calling a locking method here is allowed. This also
            // renumbers the visible indexes.
            List<GraphWrapper> list = this.RenumberAndGetSelectable();
            if (this._activeItem != null) {
                // Moves the selection to the end. For example, [A, B, C] with B selected gives [A,
                // C, B].
                list.Remove(this._activeItem);
                list.Add(this._activeItem);
            }
            return list;
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
    }
    /// <summary>
    /// The caller must hold the lock. This method does not renumber the remaining items, so callers
    /// call Renumber afterwards or detach every item.
    /// </summary>
    private void DetachAt(int index, bool dispose) {
        GraphComponent.GraphWrapper wrapper = _items[index];
        _items.RemoveAt(index);
        // The handler is unsubscribed so a detached item no longer forwards resize notifications
        // through this list.
        wrapper.cgl -= new GraphWrapper.WrapperResizedHandler(OnItemResized);
        wrapper.cgm((SelectableWrapperList)null);
        wrapper.cgn(-1);
        wrapper.cgo(-1);
        if (dispose) wrapper.Dispose();
    }
    // <summary>
    // Selects the next visible item if the selection is empty or not visible.
    // </summary>
    // <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
    public void EnsureSelection() {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        GraphWrapper prev, value;
        try {
            if (_disposed)
                throw new ObjectDisposedException(Messages.avx(1454620524));
            // A selection that is still selectable is kept as is.
            if (_activeItem != null && _activeItem.cub()) return;
            prev = _activeItem;
            _activeItem = FindNextSelectable();
            value = _activeItem;
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
        if (!_disableEvents && ActiveItemChanged != null && prev != value) ActiveItemChanged(this, new SelectionChangedEventArgs(prev, value));
    }

    /// <summary>
    /// The caller must hold the lock and call this before the current selection is detached,
    /// because the search starts from its stored index. The current item itself is never returned.
    /// </summary>
    private GraphComponent.GraphWrapper FindNextSelectable() {
        int startIndex = -1;
        if (_activeItem != null) {
            startIndex = _activeItem.cuk();
            if (_activeItem.cuh() != null && _activeItem.cuh().ctq()) {
                foreach (GraphWrapper gw in _activeItem.cuh().ctg()) {
                    if (gw.cub() && gw != _activeItem) return gw;
                }
            }
        }
        // Scans forward from just after the current item and then wraps around. For example, with
        // 5 items and the selection at 2, it checks 3, 4, 0, 1. With no selection, the start is -1
        // and the scan covers the whole list. Returns null when nothing is selectable.
        for (int i = startIndex + 1; i < _items.Count; ++i) {
            if (_items[i].cub()) return _items[i];
        }
        for (int i = 0; i < startIndex; ++i) {
            if (_items[i].cub()) return _items[i];
        }
        return null;
    }
    private void Renumber() {
        int index = -1, visIndex = -1;
        foreach (GraphWrapper gw in _items) {
            // Newly inserted items have no owner yet. They get one here, after InsertSorted has
            // checked that they were unowned.
            if (gw.cug() == null) gw.cgm(this);
            // Positional indexes follow list order, and visible indexes count only selectable
            // items. Both are -1 on detached items.
            gw.cgn(++index);
            gw.cgo(gw.cub() ? ++visIndex : -1);
        }
    }

    // <summary>
    // Adds a handler to the event raised when an item is added to this collection.
    // </summary>
    public void AddItemAddedHandler(System.EventHandler<WrapperEventArgs> handler) {
        ItemAdded += handler;
    }
    // <summary>
    // Removes a handler from the event raised when a <see cref="GraphWrapper"/> is added to this
    // collection. This method has no effect if the handler is not an element of the event's invokation list.
    // </summary>
    // <param name="handler">The event handler to be removed.</param>
    public void RemoveItemAddedHandler(System.EventHandler<WrapperEventArgs> handler) {
        ItemAdded -= handler;
    }
    // <summary>
    // Adds a handler to the event raised when a <see cref="GraphWrapper"/> is removed from this collection.
    // </summary>
    public void AddItemRemovedHandler(System.EventHandler<WrapperEventArgs> handler) {
        ItemRemoved += handler;
    }
    // <summary>
    // Removes a handler from the event raised when a <see cref="GraphWrapper"/> is removed from this 
    // collection. This method has no effect if the handler is not an element of the event's invokation list.
    // </summary>
    // <param name="handler">The event handler to be removed.</param>
    public void RemoveItemRemovedHandler(System.EventHandler<WrapperEventArgs> handler) {
        ItemRemoved -= handler;
    }
    // <summary>
    // Adds a handler to the event raised when the selected item has changed.
    // </summary>
    public void AddSelectionChangedHandler(System.EventHandler<SelectionChangedEventArgs> handler) {
        ActiveItemChanged += handler;
    }
    // <summary>
    // Removes a handler from the event raised when the selected item has
    // changed. This method has no effect if the handler is not an element of the event's invokation list.
    // </summary>
    // <param name="handler">The event handler to be removed.</param>
    public void RemoveSelectionChangedHandler(System.EventHandler<SelectionChangedEventArgs> handler) {
        ActiveItemChanged -= handler;
    }
    // <summary>
    // Adds a handler to the event raised when a <see cref="GraphWrapper"/>'s visible size has changed.
    // </summary>
    public void AddResizedHandler(GraphComponent.GraphWrapper.WrapperResizedHandler handler) {
        GraphImageModified += handler;
    }
    // <summary>
    // Removes a handler from the event raised when a <see cref="GraphWrapper"/>'s visible size has
    // changed. This method has no effect if the handler is not an element of the event's invokation list.
    // </summary>
    // <param name="handler">The event handler to be removed.</param>
    public void RemoveResizedHandler(GraphComponent.GraphWrapper.WrapperResizedHandler handler) {
        GraphImageModified -= handler;
    }
    // <summary>
    // Passes an item's resize notification on to the registered handlers.
    // </summary>
    private void OnItemResized(GraphComponent.GraphWrapper item, System.Drawing.Size oldSize, System.Drawing.Size newSize) {
        if (GraphImageModified != null) GraphImageModified(item, oldSize, newSize);
    }

    // <inheritdoc/>
    public int Count {
        get { 
            SelectableWrapperList sync = this;
            System.Threading.Monitor.Enter((object)sync);
            try {
                return _items.Count; 
            } finally {
                System.Threading.Monitor.Exit((object)sync);
            }
        }
    }
    // <inheritdoc/>
    public bool IsReadOnly {
        get { return false; }
    }
    // <summary>
    // Adds the specified items to this collection.
    // </summary>
    public void AddRange(System.Collections.Generic.IEnumerable<GraphComponent.GraphWrapper> items) {
        // Checked before taking the lock. The sequence is enumerated twice, once to insert and
        // once to raise events, so it must give the same items both times.
        if (items == null) throw new ArgumentNullException(Messages.avx(1454605833));
        bool activeChanged = false;
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            foreach (GraphWrapper wr in items) {
                InsertSorted(wr);
                // The first selectable item added to a list with no selection becomes the
                // selection.
                if (_activeItem == null && wr.cub()) {
                    activeChanged = true;
                    _activeItem = wr;
                }
            }
            Renumber();
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
        // Inside ReplaceAll these events are suppressed, and ReplaceAll reports additions itself.
        if (!_disableEvents) {
            if (ItemAdded != null)
                foreach (GraphWrapper wr in items)
                    ItemAdded(this, new WrapperEventArgs(wr));
            if (ActiveItemChanged != null & activeChanged)
                ActiveItemChanged(this, new SelectionChangedEventArgs(null, _activeItem));
        }
    }
    // <summary>
    // Inserts an item at its sorted position, after any items that compare equal to it.
    // </summary>
    private void InsertSorted(GraphComponent.GraphWrapper item) {
        if (_disposed)
            throw new ObjectDisposedException(Messages.avx(1454620524));
        if (item == null)
            throw new ArgumentNullException(Messages.avx(1454605833));
        // An item that already has an owner, this list or another, is rejected. The two cases get
        // different messages.
        if (item.cug() != null) 
            throw new ArgumentException(ReferenceEquals(item.cug(), this) ? Messages.avx(1454606018) : 
                Messages.avx(1454605844), Messages.avx(1454605833));
        // Uses GraphWrapper's default comparison, so the list must already be in that order. A
        // miss returns the complement of the insertion point. For example, inserting b into [a, c]
        // gives ~1, so i = 1.
        int i = _items.BinarySearch(item);
        if (i < 0) {
            i = ~i;
        } else {
            while (i < _items.Count && string.CompareOrdinal(_items[i].cgp(), item.cgp()) == 0) ++i; 
        }
        _items.Insert(i, item);
        item.cgl += new GraphWrapper.WrapperResizedHandler(OnItemResized);
    }
    // <inheritdoc/>
    public void Add(GraphComponent.GraphWrapper item) {
        bool activeChanged = false;
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            InsertSorted(item);
            if (_activeItem == null && item.cub()) {
                activeChanged = true;
                _activeItem = item;
            }
            Renumber();
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
        if (!_disableEvents) {
            if (ItemAdded != null) ItemAdded(this, new WrapperEventArgs(item));
            if (ActiveItemChanged != null & activeChanged) ActiveItemChanged(this, new SelectionChangedEventArgs(null, item));
        }
    }
    // <inheritdoc/>
    public void Clear() {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        GraphComponent.GraphWrapper prev;
        List<GraphComponent.GraphWrapper> list;
        try {
            // Clearing a disposed list is silently ignored. Dispose relies on this by calling
            // Clear before it sets the flag.
            if (_disposed) return;
            prev = _activeItem;
            _activeItem = null;
            // The snapshot is taken before detaching so the removed items can be reported after
            // the lock is released.
            list = ToList();
            int count = _items.Count;
            while (count-- > 0) DetachAt(count, true);
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
        // The selection change is reported before the removals.
        if (ActiveItemChanged != null && prev != null) ActiveItemChanged(this, new SelectionChangedEventArgs(prev, null));
        if (ItemRemoved != null)
            foreach (GraphWrapper wr in list)
                ItemRemoved(this, new WrapperEventArgs(wr));
    }
    // <inheritdoc/>
    public bool Contains(GraphComponent.GraphWrapper item) {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            if (_disposed) return false;
            return _items.Contains(item);
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
    }
    // <inheritdoc/>
    public void CopyTo(GraphComponent.GraphWrapper[] array, int arrayIndex) {
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            if (_disposed) throw new ObjectDisposedException(Messages.avx(1454620524));
            _items.CopyTo(array, arrayIndex);
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
    }
    // <inheritdoc/>
    public bool Remove(GraphComponent.GraphWrapper item) {
        return RemoveItem(item, true);
    }
    // <summary>
    // Removes the specified item, optionally disposing it.
    // </summary>
    public bool RemoveItem(GraphComponent.GraphWrapper item, bool dispose) {
        if (item == null) 
            throw new System.ArgumentNullException(Messages.avx(1454605833));
        bool removed = false;
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        GraphComponent.GraphWrapper prev, value;
        try {
            if (_disposed) 
                throw new ObjectDisposedException(Messages.avx(1454620524));
            // Fast path: the stored index is trusted only if it still points to this item.
            // Otherwise IndexOf finds it, or returns -1 when the item is not in this list, and
            // then false is returned with no events.
            int i = item.cuk();
            if (i < 0 || i >= this._items.Count || this._items[i] != item)
                i = _items.IndexOf(item);    // Also checks if 'item' is a valid item in this collection.
            if (i < 0) return false;
            prev = _activeItem;
            // The next selection is chosen while the item is still in the list, because the search
            // starts from its index.
            if (_activeItem == item) _activeItem = FindNextSelectable();
            value = _activeItem;
            // Suppresses RemoveAt's own events so that this method raises each event exactly once,
            // after the lock is released.
            _disableEvents = true;
            removed = RemoveAt(i, dispose);
            _disableEvents = false;
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
        if (!_disableEvents) {
            if (ActiveItemChanged != null && prev != value) ActiveItemChanged(this, new SelectionChangedEventArgs(prev, value));
            if (ItemRemoved != null) ItemRemoved(this, new WrapperEventArgs(item));
        }
        return removed;
    }
    // <summary>
    // Removes the item at the specified index, optionally disposing it.
    // </summary>
    public bool RemoveAt(int index, bool dispose) {
        GraphComponent.GraphWrapper item = null;
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        GraphComponent.GraphWrapper prev, value;
        try {
            // The range is checked before the disposed state.
            if (index < 0 || index >= _items.Count)
                throw new System.ArgumentNullException(Messages.avx(1454605833));
            if (_disposed) 
                throw new ObjectDisposedException(Messages.avx(1454620524));
            prev = _activeItem;
            // The replacement is chosen before detaching, while the index still refers to the
            // selected item.
            if (_activeItem == _items[index]) _activeItem = FindNextSelectable();
            value = _activeItem;
            item = _items[index];
            DetachAt(index, dispose);
            this.Renumber();
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
        if (!_disableEvents) {
            if (ActiveItemChanged != null && prev != value) ActiveItemChanged(this, new SelectionChangedEventArgs(prev, value));
            if (ItemRemoved != null) ItemRemoved(this, new WrapperEventArgs(item));
        }
        // Every path that does not throw removes an item, so this always returns true.
        return true;
    }
    // <inheritdoc/>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        if (_disposed)
            throw new ObjectDisposedException(Messages.avx(1454620524));
        return ((System.Collections.IEnumerable)_items).GetEnumerator();
    }
    // <inheritdoc/>
    System.Collections.Generic.IEnumerator<GraphComponent.GraphWrapper> 
            System.Collections.Generic.IEnumerable<GraphComponent.GraphWrapper>.GetEnumerator() {
        if (_disposed)
            throw new ObjectDisposedException(Messages.avx(1454620524));
        return ((System.Collections.Generic.IEnumerable<GraphComponent.GraphWrapper>)_items).GetEnumerator();
    }
    // <inheritdoc/>
    public void Dispose() {
        // The first check is a quick exit without locking. The second check, under the lock, makes
        // sure only one caller clears the list.
        if (_disposed) return;
        SelectableWrapperList sync = this;
        System.Threading.Monitor.Enter((object)sync);
        try {
            if (_disposed) return;
            // Must run before the flag is set, because Clear does nothing once the list is
            // disposed.
            Clear();
            _disposed = true;
        } finally {
            System.Threading.Monitor.Exit((object)sync);
        }
    }
    // <summary>
    // Gets whether this instance has been disposed.
    // </summary>
    public bool IsDisposed() {
        return _disposed;
    }
}
