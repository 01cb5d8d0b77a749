namespace Libraries {
	using Cryptography;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	/// <summary>
	/// Stores a set of objects.
	/// The functions CompareTo and GetHashCode must be defined in the class T.
	/// </summary>
	public class Set<T> : IEnumerable<T> where T : IComparable<T> {
		/// <summary>
		/// Nonzero if the hash code has been computed, 
		/// and zero if it has not been computed.
		/// </summary>
		private int _hashCode;

		/// <summary>
		/// Ordered list of elements.
		/// </summary>
		private readonly List<T> _elems = new List<T>();

		/// <summary>
		/// Construct an empty set.
		/// </summary>
		public Set() {}

		/// <summary>
		/// Construct a set containing the given element.
		/// </summary>
		public Set(T elem) {
			_elems.Add(elem);
		}

		/// <summary>
		/// Construct a set containing a given set of elements.
		/// </summary>
		public Set(IEnumerable<T> elems) {
			_elems.AddRange(elems);
			// Sorting must come before RemoveDuplicates, which only finds equal elements that are
			// adjacent. Every BinarySearch call relies on this ascending, duplicate-free order.
			_elems.Sort();
			RemoveDuplicates();
		}

		/// <summary>
		/// Remove duplicate elements from an ordered list.
		/// </summary>
		private void RemoveDuplicates() {
			// Any mutation must reset the cached hash to zero, or Equals and GetHashCode would use
			// a stale value.
			_hashCode = 0;
			var i = 1;
			while (i < _elems.Count) {
				// Scan for the first adjacent pair that compares equal; everything before it is
				// already unique and stays in place.
				if (_elems[i - 1].CompareTo(_elems[i]) == 0) break;
				++i;
			}
			// j is the write position. The element at i is a duplicate of the one at i - 1, so
			// writing starts there. If no duplicate was found, i and j both equal Count and the
			// loop below exits at once.
			var j = i;
			do {
				// Step past the duplicate just found, then skip the rest of its run. Example:
				// 1,2,2,2,3 gives j = 2 and stops i at 4, the 3.
				++i;
				while (i < _elems.Count) {
					if (_elems[i - 1].CompareTo(_elems[i]) != 0) break;
					++i;
				}
				if (i >= _elems.Count) break;
				// Copy the first element after the run down to j, then keep copying until the next
				// duplicate pair begins.
				_elems[j++] = _elems[i++];
				while (i < _elems.Count) {
					if (_elems[i - 1].CompareTo(_elems[i]) == 0) break;
					_elems[j++] = _elems[i];
					++i;
				}
			} while (i < _elems.Count);
			// Trim the tail that was left over after the unique elements were compacted into the
			// front.
			if (j < _elems.Count) _elems.RemoveRange(j, _elems.Count - j);
		}

		/// <summary>
		/// Remove all elements from a set.
		/// </summary>
		public void Clear() {
			_hashCode = 0;
			_elems.Clear();
		}

		/// <summary>
		/// Returns true if the element is in the set.
		/// </summary>
		public bool Contains(T a) {
			// This is correct only because _elems stays sorted. Elements are matched by CompareTo,
			// not by Equals.
			return _elems.BinarySearch(a) >= 0;
		}

		/// <summary>
		/// Returns -1 if the given element is not in the set.
		/// Otherwise, returns an index to the element in the set.
		/// </summary>
		public int IndexOf(T a) {
			var k = _elems.BinarySearch(a);
			if (k < 0) return -1;
			return k;
		}

		/// <summary>
		/// Returns true if the set is empty.
		/// </summary>
		public bool IsEmpty { get { return _elems.Count == 0; } }

		/// <summary>
		/// Return the number of elements in the set.
		/// </summary>
		public int Count { get { return _elems.Count; } }

		/// <summary>
		/// Positions follow sort order, and they shift whenever an element is inserted or removed.
		/// </summary>
		public T this[int i] { get { return _elems[i]; } }

		/// <summary>
		/// Compute the union of a pair of sets.
		/// </summary>
		public static Set<T> operator +(Set<T> a, Set<T> b) {
			var c = new Set<T>();
			// Capacity is set to the upper bound, reached when the sets share no elements.
			// Example: sets of 3 and 4 elements reserve 7.
			c._elems.Capacity = a._elems.Count + b.Count;
			int i = 0, j = 0;
			while (i < a._elems.Count && j < b._elems.Count) {
				var d = a._elems[i].CompareTo(b._elems[j]);
				if (d < 0) c._elems.Add(a._elems[i++]);
				else if (d > 0) c._elems.Add(b._elems[j++]);
				else {
					// Equal elements are taken from a only once and both cursors advance, which
					// keeps the result free of duplicates.
					c._elems.Add(a._elems[i++]);
					++j;
				}
			}
			// At most one of the two inputs has a remainder left. It is already sorted and greater
			// than everything added so far, so it is appended unchanged.
			if (i < a._elems.Count) c._elems.AddRange(a._elems.GetRange(i, a._elems.Count - i));
			if (j < b._elems.Count) c._elems.AddRange(b._elems.GetRange(j, b._elems.Count - j));
			return c;
		}

		/// <summary>
		/// Compute the difference of a pair of sets.
		/// </summary>
		public static Set<T> operator -(Set<T> a, Set<T> b) {
			var c = new Set<T>();
			c._elems.Capacity = a._elems.Count;
			int i = 0, j = 0;
			while (i < a._elems.Count && j < b._elems.Count) {
				var d = a._elems[i].CompareTo(b._elems[j]);
				if (d < 0) c._elems.Add(a._elems[i++]);
				else if (d > 0) ++j;
				else {
					++i;
					++j;
				}
			}
			// Remaining elements of a are greater than every element of b, so none of them can be
			// excluded.
			if (i < a._elems.Count) c._elems.AddRange(a._elems.GetRange(i, a._elems.Count - i));
			return c;
		}

		/// <summary>
		/// Compute the intersection of a pair of sets.
		/// </summary>
		public static Set<T> operator *(Set<T> a, Set<T> b) {
			var c = new Set<T>();
			c._elems.Capacity = Math.Min(a._elems.Count, b._elems.Count);
			int i = 0, j = 0;
			while (i < a._elems.Count && j < b._elems.Count) {
				var d = a._elems[i].CompareTo(b._elems[j]);
				if (d < 0) ++i;
				else if (d > 0) ++j;
				else {
					c._elems.Add(a._elems[i]);
					++i;
					++j;
				}
			}
			return c;
		}

		/// <summary>
		/// Alter a set to contain the union of itself and a set.
		/// </summary>
		public void Union(Set<T> other) {
			_hashCode = 0;
			// The merge is built in a separate list, because merging into _elems would overwrite
			// elements that have not been read yet.
			var c = new List<T>(_elems.Count + other.Count);
			int i = 0, j = 0;
			while (i < _elems.Count && j < other._elems.Count) {
				var d = _elems[i].CompareTo(other._elems[j]);
				if (d < 0) c.Add(_elems[i++]);
				else if (d > 0) c.Add(other._elems[j++]);
				else {
					c.Add(_elems[i++]);
					++j;
				}
			}
			if (i < _elems.Count) c.AddRange(_elems.GetRange(i, _elems.Count - i));
			if (j < other._elems.Count) c.AddRange(other._elems.GetRange(j, other._elems.Count - j));
			_elems.Clear();
			_elems.AddRange(c);
		}

		/// <summary>
		/// Alter a set to contain the difference of itself and a set.
		/// </summary>
		public void Exclusion(Set<T> other) {
			_hashCode = 0;
			var c = new List<T>(_elems.Count);
			int i = 0, j = 0;
			while (i < _elems.Count && j < other._elems.Count) {
				var d = _elems[i].CompareTo(other._elems[j]);
				if (d < 0) c.Add(_elems[i++]);
				else if (d > 0) ++j;
				else {
					++i;
					++j;
				}
			}
			if (i < _elems.Count) c.AddRange(_elems.GetRange(i, _elems.Count - i));
			_elems.Clear();
			_elems.AddRange(c);
		}

		/// <summary>
		/// Alter a set to contain the intersection of itself and a set.
		/// </summary>
		public void Intersection(Set<T> other) {
			_hashCode = 0;
			var c = new List<T>(Math.Min(_elems.Count, other._elems.Count));
			int i = 0, j = 0;
			while (i < _elems.Count && j < other._elems.Count) {
				var d = _elems[i].CompareTo(other._elems[j]);
				if (d < 0) ++i;
				else if (d > 0) ++j;
				else {
					c.Add(_elems[i]);
					++i;
					++j;
				}
			}
			_elems.Clear();
			_elems.AddRange(c);
		}

		/// <summary>
		/// Compute the union of a pair of sets.
		/// </summary>
		public static Set<T> operator +(Set<T> a, IEnumerable<T> b) { return a + new Set<T>(b); }

		/// <summary>
		/// Compute the difference of a pair of sets.
		/// </summary>
		public static Set<T> operator -(Set<T> a, IEnumerable<T> b) { return a - new Set<T>(b); }

		/// <summary>
		/// Compute the intersection of a pair of sets.
		/// </summary>
		public static Set<T> operator *(Set<T> a, IEnumerable<T> b) { return a * new Set<T>(b); }

		/// <summary>
		/// Alter a set to contain the union of itself and a set.
		/// </summary>
		public void Union(IEnumerable<T> other) { Union(new Set<T>(other)); }

		/// <summary>
		/// Alter a set to contain the difference of itself and a set.
		/// </summary>
		public void Exclusion(IEnumerable<T> other) { Exclusion(new Set<T>(other)); }

		/// <summary>
		/// Alter a set to contain the intersection of itself and a set.
		/// </summary>
		public void Intersection(IEnumerable<T> other) { Intersection(new Set<T>(other)); }

		/// <summary>
		/// Compute the union of an element and a set.
		/// </summary>
		public static Set<T> operator +(T other, Set<T> a) {
			return a + other;
		}

		/// <summary>
		/// Compute the union of a set and an element.
		/// </summary>
		public static Set<T> operator +(Set<T> a, T other) {
			// The copy leaves a unchanged. The complement of a failed BinarySearch is the
			// insertion index that keeps the order.
			var c = new Set<T>(a);
			var d = c._elems.BinarySearch(other);
			if (d < 0) c._elems.Insert(~d, other);
			return c;
		}

		/// <summary>
		/// Compute the difference of a set and an element.
		/// </summary>
		public static Set<T> operator -(Set<T> a, T other) {
			var b = new Set<T>(a);
			var c = b._elems.BinarySearch(other);
			if (c >= 0) b._elems.RemoveAt(c);
			return b;
		}

		/// <summary>
		/// Compute the difference of an element and a set.
		/// </summary>
		public static Set<T> operator -(T other, Set<T> a) {
			// The result is either empty or the single element.
			if (a._elems.BinarySearch(other) >= 0) return new Set<T>();
			return new Set<T>(other);
		}

		/// <summary>
		/// Compute the intersection of an element and a set.
		/// </summary>
		public static Set<T> operator *(T other, Set<T> a) {
			return a * other;
		}

		/// <summary>
		/// Compute the intersection of a set and an element.
		/// </summary>
		public static Set<T> operator *(Set<T> a, T other) {
			if (a._elems.BinarySearch(other) < 0) return new Set<T>();
			return new Set<T>(other);
		}

		/// <summary>
		/// Alter a set to contain the union of itself and an element.
		/// </summary>
		public void Union(T other) {
			// The hash is reset only when the set actually changes.
			var i = _elems.BinarySearch(other);
			if (i < 0) {
				_hashCode = 0;
				_elems.Insert(~i, other);
			}
		}

		/// <summary>
		/// Alter a set to contain the difference of itself and an element.
		/// </summary>
		public void Exclusion(T other) {
			var i = _elems.BinarySearch(other);
			if (i >= 0) {
				_hashCode = 0;
				_elems.RemoveAt(i);
			}
		}

		/// <summary>
		/// Alter a set to contain the intersection of itself and an element.
		/// </summary>
		public void Intersection(T other) {
			var i = _elems.BinarySearch(other);
			// The set is cleared even when the element is absent, which leaves it empty.
			_hashCode = 0;
			_elems.Clear();
			if (i >= 0) _elems.Add(other);
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator() {
			return _elems.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return _elems.GetEnumerator();
		}

		/// <summary>
		/// Determine if two sets are equal.
		/// </summary>
		public override bool Equals(object other) {
			if (this == other) return true;
			var n = other as Set<T>;
			if (n == null) return false;
			// A cached hash of zero means it has not been computed, so hashes are compared only
			// when both are cached. Differing hashes prove the sets differ; equal hashes still
			// need the element scan.
			if (_hashCode != 0 && n._hashCode != 0 && _hashCode != n._hashCode) return false;
			if (n._elems.Count != _elems.Count) return false;
			for (var i = 0; i < _elems.Count; ++i) {
				// Both lists are sorted and unique, so sets are equal exactly when their elements
				// match position by position under CompareTo.
				if (_elems[i].CompareTo(n._elems[i]) != 0) return false;
			}
			return true;
		}

		/// <summary>
		/// Compute a hash code for this class.
		/// </summary>
		public override int GetHashCode() {
			// A zero result from HashCoder is indistinguishable from "not computed", so in that
			// case it is recomputed on every call.
			if (_hashCode == 0) _hashCode = HashCoder.GetHashCode(this);
			return _hashCode;
		}
	}
}
