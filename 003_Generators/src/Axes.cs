using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using GraphComponent;

/// <summary>
/// Container class for <see cref="Axis"/> objects.
/// </summary>
sealed class AxisCollection : IEnumerable<Axis>, ICollection<Axis>, IDisposable
{
	#region Construction/disposition

	/// <summary>
	/// Initializes a new instance of the <see cref="AxisCollection"/> class.
	/// </summary>
	public AxisCollection() { m_axes = new List<Axis>(); }

	#endregion
	#region Fields

	/// <summary>
	/// Kept sorted by the Axis comparison used in BinarySearch; after every change each axis's
	/// AxisIndex equals its position here.
	/// </summary>
	List<Axis> m_axes;
	Axis.ChangeHandler m_enabledstate_change;
	bool m_disposed;

	#endregion
	#region Retrieval

	/// <summary>
	/// Gets Axis with the specified index.
	/// </summary>
	/// <param name="index">The index.</param>
	/// <returns></returns>
	public Axis GetAxis(int index)
	{
		return m_axes[index];
	}

	#endregion
	#region Collection access

	/// <summary>
	/// Gets all axes at given moment.
	/// </summary>
	/// <remarks>
	/// This version of collection snapshot is safe against collection modifications thus can be used safely under threading
	/// tasks.
	/// </remarks>
	public List<Axis> ToList()
	{
		lock (this)
		{
			if (m_disposed)
				throw new ObjectDisposedException("Disposed");

			return new List<Axis>(m_axes);
		}
	}
	public List<Axis> GetVisibleAxes()
	{
		lock (this)
		{
			if (m_disposed)
				throw new ObjectDisposedException("Disposed");

			// project raw indexes to layer ones
			List<Axis> snapshot = new List<Axis>(m_axes.Count);
			int layer_index = -1;
			foreach (Axis axis in m_axes)
			{
				// axis has no meaningful layer index if not even enabled
				bool is_enabled = axis.IsEnabled;
				// Side effect: layout indexes are renumbered. Enabled axes get 0, 1, 2… in list
				// order and disabled ones get -1, so enabled, disabled, enabled gives 0, -1, 1.
				axis._SetLayoutIndex(is_enabled ? ++layer_index : -1);
				if (is_enabled)
					snapshot.Add(axis);
			}

			// done
			return snapshot;
		}
	}
	/// <summary>
	/// Gets the number of visible axes.
	/// </summary>
	/// <returns>The number of visible axes.</returns>
	public int CountVisible()
	{
		lock (this)
		{
			if (m_disposed)
				throw new ObjectDisposedException("Disposed");

			// Unlike GetVisibleAxes, this count leaves layout indexes untouched.
			int count = 0;
			foreach (Axis axis in m_axes)
			{
				if (axis.IsEnabled)
					++count;
			}

			return count;
		}
	}
	/// <summary>
	/// Finds all Axes that match the conditions defined by the specified predicate.
	/// </summary>
	/// <param name="predicate">The predicate.</param>
	[SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
	public List<Axis> Find(Predicate<Axis> predicate)
	{
		lock (this)
		{
			// The predicate runs while the lock is held.
			return m_axes.FindAll(predicate);
		}
	}

	/// <summary>
	/// Removes <paramref name="axis"/> without adjusting its indexes to allow caller to dispose is efficiently.
	/// </summary>
	void _Remove(int index, bool dispose)
	{
		Axis axis = m_axes[index];
		// Leaves the remaining axes with stale indexes; callers that keep items must run
		// _FixUpCollectionChange afterwards.
		m_axes.RemoveAt(index);

		// Detaching the handler stops a removed axis from forwarding its enabled-state changes
		// through this collection.
		axis.EnabledStateChange -= _OnAxisEnabledStateChange;
		axis.m_parent = null;
		axis._SetAxisIndex(-1);
		axis._SetLayoutIndex(-1);

		if (dispose == true)
			axis.Dispose();
	}

	/// <summary>
	/// Fix up items for <see cref="m_axes"/> collection change.
	/// </summary>
	void _FixUpCollectionChange()
	{
		// _Add never sets the parent or the indexes, so every _Add must be followed by this pass
		// before the lock is released.
		int axis_index = -1;
		int layer_index = -1;
		foreach (Axis axis in m_axes)
		{
			if (axis.m_parent == null)
				axis.m_parent = this;

			// project raw local index to global one
			axis._SetAxisIndex(++axis_index);

			// project raw local index to layer one; axis has no meaningful layer index if not
			// even enabled
			bool is_enabled = axis.IsEnabled;
			// Layout index counts only enabled axes, while axis index counts all of them.
			axis._SetLayoutIndex(is_enabled ? ++layer_index : -1);
		}
	}

	#endregion
	#region Axis API

	/// <summary>
	/// Since .NET collections do not support property change notifications, we have to do it in cumbersome way by subscribing to
	/// <see cref="Axis.EnabledStateChange"/> event.
	/// </summary>
	public void AddHandler(Axis.ChangeHandler handler)
	{
		Axis.ChangeHandler expected;
		Axis.ChangeHandler current = m_enabledstate_change;
		do
		{
			expected = current;
			Axis.ChangeHandler updated = (Axis.ChangeHandler)Delegate.Combine(expected, handler);
			// The exchange succeeds only if no other thread swapped the delegate since it was
			// read; otherwise the loop retries with the newer chain.
			current = System.Threading.Interlocked.CompareExchange(ref m_enabledstate_change, updated, expected);
		}
		while (current != expected);
	}
	/// <summary>
	/// Removes the <see cref="Axis"/> enabled state change handler.
	/// </summary>
	/// <seealso cref="AddHandler"/>
	public void RemoveHandler(Axis.ChangeHandler handler)
	{
		Axis.ChangeHandler expected;
		Axis.ChangeHandler current = m_enabledstate_change;
		do
		{
			expected = current;
			Axis.ChangeHandler updated = (Axis.ChangeHandler)Delegate.Remove(expected, handler);
			// Same compare-and-swap retry as AddHandler, so concurrent add and remove calls never
			// lose a handler.
			current = System.Threading.Interlocked.CompareExchange(ref m_enabledstate_change, updated, expected);
		}
		while (current != expected);
	}
	/// <summary>
	/// Dispatches <see cref="Axis.EnabledStateChange"/> event.
	/// </summary>
	void _OnAxisEnabledStateChange(Axis axis, Size oldestimate, Size estimate)
	{
		if (m_enabledstate_change != null)
			m_enabledstate_change(axis, oldestimate, estimate);
	}

	#region ICollection<Axes> methods

	/// <summary>
	/// Gets the number of elements contained in the <see cref="AxisCollection"/>.
	/// </summary>
	public int Count
	{
		get
		{
			lock (this)
			{
				return m_axes.Count;
			}
		}
	}

	/// <summary>
	/// Gets a value indicating whether the <see cref="AxisCollection"/> is read-only.
	/// </summary>
	public bool IsReadOnly
	{
		get { return false; }
	}

	/// <summary>
	/// Bulk list input. Adds all input Axes (their state and count) to stored list (Axes Container),
	/// updates the state of their indexes
	/// </summary>
	/// <param name="newList">List of Axes to add to Axes Container</param>
	/// <exception cref="ArgumentNullException"><paramref name="newList"/> is null.</exception>
	public void AddRange(List<Axis> newList)
	{
		if (newList == null) throw new ArgumentNullException("axis");
		lock (this)
		{
			foreach (Axis item in newList)
			{
				_Add(item);
			}
			_FixUpCollectionChange();
		}
	}

	/// <summary>
	/// Internal usage only. Inserts an axes into <see cref="m_axes"/> collection.
	/// </summary>
	/// <exception cref="ObjectDisposedException">This method cannot be used after object disposal.</exception>
	/// <exception cref="ArgumentNullException"><paramref name="axis"/> is null.</exception>
	/// <exception cref="ArgumentException"><paramref name="axis"/> already belongs to another instance.</exception>
	void _Add(Axis axis)
	{
		if (m_disposed)
			throw new ObjectDisposedException("Disposed");

		if (axis == null)
			throw new ArgumentNullException("axis");

		// check if the axis belongs to somebody
		if (axis.m_parent != null)
		{
			// Adding an axis this collection already owns does nothing.
			if (axis.m_parent == this)
				return;							// nothing to do
			throw (axis.m_parent == this) ? new ArgumentException("Already in container", "axis")
										  : new ArgumentException("Belongs to another container", "axis");
		}

		// find insertion point
		int position = m_axes.BinarySearch(axis);

		// On a miss, the complement of the result is the insertion point that keeps the list
		// sorted.
		if (position < 0)
		{
			position = ~position;
		}
		else			// skip identical axes and insert ours after them
		{
			// On a hit, step past neighbours with the same units (ordinal comparison) so the new
			// axis lands after them.
			while (position < m_axes.Count
				&& String.CompareOrdinal(m_axes[position].AxisUnits, axis.AxisUnits) == 0)
			{
				++position;
			}
		}

		// insert the axis
		m_axes.Insert(position, axis);

		// register with the new parent
		axis.EnabledStateChange += _OnAxisEnabledStateChange;
	}
	public void Add(Axis axis)
	{
		lock (this)
		{
			_Add(axis);
			// The lock is re-entered inside the calls, which Monitor allows on the same thread.
			_FixUpCollectionChange();
		}
	}

	/// <summary>
	/// Removes and disposes all Axes from the <see cref="AxisCollection"/>.
	/// </summary>
	public void Clear()
	{
		lock (this)
		{
			// Clearing a disposed collection is a silent no-op.
			if (m_disposed)
				return;

			int index = m_axes.Count;
			// Walking from the end keeps the lower indexes valid while items are removed, so no
			// renumbering pass is needed.
			while (index-- > 0)
				_Remove(index, true);
		}
	}

	/// <summary>
	/// Determines whether the <see cref="AxisCollection"/> contains a specific value.
	/// </summary>
	/// <param name="axis">The Axes to locate in the <see cref="AxisCollection"/>.</param>
	/// <returns>True if Axes is found in the <see cref="AxisCollection"/>; otherwise, false.</returns>
	public bool Contains(Axis axis)
	{
		lock (this)
		{
			return m_disposed == true ? false : m_axes.Contains(axis);
		}
	}

	/// <summary>
	/// Copies the elements of the <see cref="AxisCollection"/> to an System.Array, starting at a particular index.
	/// </summary>
	/// <param name="array">The one-dimensional Array that is the destination of the elements copied from <see cref="AxisCollection"/>. The Array must have zero-based indexing.</param>
	/// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
	/// <exception cref="ArgumentNullException">Array is null.</exception>
	/// <exception cref="ArgumentOutOfRangeException">Index is less than zero.</exception>
	[SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
	public void CopyTo(Axis[] array, int arrayIndex)
	{
		lock (this)
		{
			if (m_disposed)
				throw new ObjectDisposedException("Disposed");

			m_axes.CopyTo(array, arrayIndex);
		}
	}

	/// <summary>
	/// Removes the first occurrence of a specific Axes from the <see cref="AxisCollection"/>.
	/// </summary>
	/// <param name="axis">The Axes to remove from the <see cref="AxisCollection"/>.</param>
	/// <returns>True if Axes was successfully removed from the <see cref="AxisCollection"/>; otherwise, false. This method also returns false if Axes is not found in the original <see cref="AxisCollection"/>.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="axis"/> is null.</exception>
	public bool Remove(Axis axis)
	{
		return RemoveItem(axis, true);
	}

	/// <summary>
	/// Removes the first occurrence of a specific Axes from the <see cref="AxisCollection"/>.
	/// </summary>
	/// <param name="axis">The Axes to remove from the <see cref="AxisCollection"/>.</param>
	/// <param name="dispose">If set to <c>true</c> the axis will be disposed during removal.</param>
	/// <returns>True if Axes was successfully removed from the <see cref="AxisCollection"/>; otherwise, false. This method also returns false if Axes is not found in the original <see cref="AxisCollection"/>.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="axis"/> is null.</exception>
	public bool RemoveItem(Axis axis, bool dispose)
	{
		if (axis == null)
			throw new ArgumentNullException("axis");

		bool result = false;
		lock (this)
		{
			if (m_disposed)
				throw new ObjectDisposedException("Disposed");

			// The cached AxisIndex is a fast path. It is used only if it still points at this
			// axis; otherwise the list is searched linearly.
			int index = axis.AxisIndex;
			if (axis.AxisIndex == -1 || index >= m_axes.Count || m_axes[index] != axis)
				index = m_axes.IndexOf(axis);

			if (index < 0)					// already removed
				return false;

			// RemoveIndex takes the same lock again, which is allowed on the same thread.
			result = RemoveIndex(index, dispose);
		}
		return result;
	}

	/// <summary>
	/// Removes the axis at the specified index of the axes.
	/// </summary>
	/// <param name="index">The zero-based index of the Axis to remove.</param>
	/// <param name="dispose">If set to <c>true</c> the axis will be disposed during removal.</param>
	/// <returns></returns>
	public bool RemoveIndex(int index, bool dispose)
	{
		lock (this)
		{
			if ((index < 0) || (index >= m_axes.Count))
				throw new ArgumentNullException("axis");

			if (m_disposed)
				throw new ObjectDisposedException("Disposed");


			_Remove(index, dispose);
			_FixUpCollectionChange();
		}
		return true;
	}

	#endregion
	#region IEnumerable<Axis> methods

	/// <summary>
	/// Explicit <see cref="IEnumerable"/> interface method.
	/// </summary>
	/// <seealso cref="GetVisibleAxes"/>
	IEnumerator IEnumerable.GetEnumerator()
	{
		// This returns the live list enumerator without a lock, so a change during enumeration
		// makes it throw; ToList gives a stable snapshot.
		if (m_disposed == true)
			throw new ObjectDisposedException("Disposed");

		return m_axes.GetEnumerator();
	}
	/// <summary>
	/// Explicit <see cref="IEnumerable{Axis}"/> interface method.
	/// </summary>
	/// <remarks>
	/// Caller must dispose the enumerator.
	/// </remarks>
	[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
	IEnumerator<Axis> IEnumerable<Axis>.GetEnumerator()
	{
		if (m_disposed == true)
			throw new ObjectDisposedException("Disposed");

		return m_axes.GetEnumerator();
	}
	#endregion
	#region IDisposable methods

	/// <summary>
	/// Releases all resources used by this instance.
	/// </summary>
	public void Dispose()
	{
		// The unlocked check is only a fast exit; the flag is checked again under the lock.
		if (m_disposed == true)
			return;

		lock (this)
		{
			if (m_disposed == true)
				return;

			// Clear must run before the flag is set, because Clear returns at once on a disposed
			// collection.
			Clear();
			m_disposed = true;
		}
	}

	/// <summary>
	/// Get the value indicating if the object instance was disposed of.
	/// </summary>
	/// <returns>Returns 'true' if object instance was already disposed.</returns>
	/// <remarks>
	/// Disposal of this instance is <b>not</b> protected with lock thus is not guaranteed to be MT safe. This method returning 'false' does not imply
	/// that object instance can be still used.
	/// </remarks>
	/// <seealso cref="Dispose()"/>
	public bool IsDisposed()
	{
		return m_disposed;
	}
	#endregion
	#endregion
}
