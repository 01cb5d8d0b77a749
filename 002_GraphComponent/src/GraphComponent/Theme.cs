namespace GraphComponent {

	using System;
	using System.Collections.Generic;


	/// <summary>
	///	An object that represents a theme, consisting of unique resources 
	///	for each resource kind.
	/// </summary>
	public class Theme : IDisposable {

		/// <summary>
		///	Disposed flag.
		/// </summary>
		private bool _disposed;

		/// <summary>
		///	Builtin theme this one was created from.
		/// </summary>
		private BuiltIn _createdFrom;

		/// <summary>
		///	Modified flag.
		/// </summary>
		private bool _modified;

		/// <summary>
		///	Theme elements by ID.
		/// </summary>
		private SortedDictionary<string, ThemeElement> _elems = new SortedDictionary<string, ThemeElement>();

		/// <summary>
		///	Constructor.
		/// </summary>
		public Theme() {
		}

		/// <summary>
		///	Copy constructor. You must dispose it after the use.
		/// </summary>
		/// <param name="template">Template object for copying (non-null).</param>
		public Theme(Theme template) {

			// Check arg
			if (template == null) {
				throw new ArgumentNullException("template");
			}

			// Handle disposed error
			if (template._disposed == true) {
				throw new ObjectDisposedException("Theme template");
			}

			// Copy immediate
			_createdFrom = template._createdFrom;
			_modified = template._modified;

			// Clone resources
			if (template._elems != null) {
				_elems = new SortedDictionary<string, ThemeElement>();
				foreach (KeyValuePair<string, ThemeElement> pair in template._elems) {
					// Null and disposed elements are skipped, so the copy may hold fewer elements.
					// Each kept element is cloned, so the copy owns its own and must be disposed
					// separately.
					if ((pair.Value != null) && (pair.Value.IsDisposed == false)) {
						_elems.Add(pair.Key, pair.Value.Clone());
					}
				}
			}
		}

		/// <summary>
		///	Clone self and all embedded resources.
		/// </summary>
		/// <returns>A copy.</returns>
		public Theme Clone() {

			// Can not copy
			if (_disposed == true) {
				// A disposed theme gives null here, while the copy constructor throws
				// ObjectDisposedException.
				return null;
			}

			Theme copy = new Theme(this);
			return copy;
		}

		/// <summary>
		///	Free all stored resources.
		/// </summary>
		private void _FreeElements() {

			// Dispose resources
			foreach (ThemeElement el in _elems.Values) {
				if ((el != null) && (el.IsDisposed == false)) {
					el.Dispose();
				}
			}

			// Invalidate dictionary
			_elems.Clear();
		}

		/// <summary>
		///	Release embedded resources.
		/// </summary>
		public void Dispose() {

			// Reentrance
			if (_disposed == true) {
				return;
			}

			// Set before freeing, so a re-entrant Dispose returns at once.
			_disposed = true;

			// After this the element dictionary is gone. Only Disposed remains usable, so check it
			// before any other member.
			_FreeElements();

			// Remove instance
			_elems = null;
		}

		/// <summary>
		///	Check if the resource has already been released.
		/// </summary>
		public bool Disposed {
			get {
				return _disposed;
			}
		}

		/// <summary>
		///	Get all elements of this theme (consider immutable content - 
		///	do not change content of elements).
		/// </summary>
		public IList<ThemeElement> Elements {
			get {
				// A new list on each call. Changing the list does not affect the theme, but the
				// elements themselves are shared.
				return new List<ThemeElement>(_elems.Values);
			}
		}

		/// <summary>
		///	Find a theme element by its ID. It may be any type derived from
		///	the 'ThemeElement', including primitive types - colors, strings...
		/// </summary>
		/// <param name="id">The ID of the theme element to find (non-null, not empty string).</param>
		/// <returns>An element with specified ID - this element belongs to
		///	Theme and must not be destroyed, or null if element with such ID
		///	was not found.</returns>
		public ThemeElement FindElementByID(string id) {
			return FindElementByID<ThemeElement>(id);
		}

		/// <summary>
		///	Find a theme element by its ID. Generic version, for type safety,
		///	to avoid manual type conversion (cast).
		/// </summary>
		/// <typeparam name="T">The strong used resource type.</typeparam>
		/// <param name="id">The ID of the theme element to find (non-null, not empty string).</param>
		/// <returns>An element with specified ID - this element belongs to
		///	Theme and must not be destroyed, or null if element with such ID
		///	was not found, or it wasn't matched by generic type.</returns>
		public T FindElementByID<T>(string id) where T : ThemeElement {

			// Check null argument
			if (string.IsNullOrEmpty(id)) {
				// An empty ID is rejected the same way as null, with ArgumentNullException.
				string msg = string.Format("Theme doesn't contain theme elements with (ID == null).");
				throw new ArgumentNullException("id", msg);
			}

			// Find
			ThemeElement obj;
			// Missing ID and wrong type both give null and cannot be told apart.
			if (_elems.TryGetValue(id, out obj) == false) {
				return null;
			}

			// Find typed
			return obj as T;
		}

		/// <summary>
		///	Check element ID.
		/// </summary>
		/// <param name="id">ID.</param>
		private void CheckElementID(string id) {

			if (string.IsNullOrEmpty(id)) {
				string msg = string.Format("Theme doesn't contain theme elements with (ID == null or ID == '').");
				throw new ArgumentNullException("id", msg);
			}
		}

		/// <summary>
		///	Check if the given element presents in this theme.
		/// </summary>
		/// <param name="id">The ID of the theme element (non-null, not empty string).</param>
		/// <returns>True if contains such element.</returns>
		public bool ContainsElement(string id) {

			CheckElementID(id);

			return _elems.ContainsKey(id);
		}

		/// <summary>
		///	Get any theme element by its ID. The returned value is element itself, 
		///	owned by Theme and must not be disposed.
		/// </summary>
		/// <param name="id">The ID of the theme element (non-null, not empty string).</param>
		/// <returns>The element of the theme or null if such element was not found.</returns>
		public ThemeElement GetElement(string id) {

			CheckElementID(id);

			ThemeElement element;
			// Unlike the generic lookup, validation goes through CheckElementID first.
			if (_elems.TryGetValue(id, out element) == false) {
				return null;
			}

			return element;
		}

		/// <summary>
		///	Get typed theme element by its ID. The returned value is element itself,
		///	owned by Theme and must not be disposed.
		/// </summary>
		/// <typeparam name="T">The type of the theme element.</typeparam>
		/// <param name="id">The ID of the theme element (non-null, not empty string).</param>
		/// <returns>The element of the theme or null if such element was not found or not matched.</returns>
		public T GetElement<T>(string id) where T : ThemeElement {
			return GetElement(id) as T;
		}

		/// <summary>
		///	Add theme element to this theme.  Added element becomes owned by this theme.
		/// </summary>
		/// <param name="element">A new theme element to add (non-null).</param>
		public void AddElement(ThemeElement element) {

			// Check argument
			if (element == null) {
				// Only null is checked here. A duplicate ID makes the dictionary Add below throw
				// ArgumentException, and the theme then does not take the element.
				throw new ArgumentNullException("element");
			}

			// Insert into theme
			_elems.Add(element.ID, element);
		}

		/// <summary>
		///	Add range of theme elements. Added elements become owned by this theme.
		/// </summary>
		/// <param name="elements">A range of new theme elements to add.</param>
		public void AddElements(IEnumerable<ThemeElement> elements) {
			foreach (ThemeElement element in elements) {
				// Elements added before a failing one stay in the theme.
				AddElement(element);
			}
		}

		/// <summary>
		///	Remove any theme element from this theme by its ID and dispose it.
		/// </summary>
		/// <param name="id">The ID of the theme element (non-null, not empty string).</param>
		public void DeleteElement(string id) {

			// A null or empty ID throws through GetElement. An unknown ID is a no-op.
			ThemeElement element = GetElement(id);
			if (element != null) {

				// Remove from collection
				_elems.Remove(id);

				// Dispose removed element
				element.Dispose();
			}
		}

		/// <summary>
		///	Remove all theme elements from this theme and dispose them.
		/// </summary>		
		public void DeleteAllElements() {

			// Dispose
			foreach (ThemeElement element in _elems.Values) {
				// Unlike _FreeElements, there is no null or disposed check; every stored element
				// is disposed.
				element.Dispose();
			}

			// Invalidate dictionary
			_elems.Clear();
		}

		/// <summary>
		///	Append theme element with overwrite (without adding element,
		///	if such element already exists in this theme).
		/// </summary>
		/// <param name="src">Source element (non-null).</param>
		public void Append(ThemeElement src) {

			// Check arg
			if (src == null) {
				throw new ArgumentNullException("src");
			}

			// Find in self
			ThemeElement obj = GetElement(src.ID);
			// A new element is a clone, so src stays owned by the caller. An existing one is
			// overwritten in place by CopyFrom, which may reject a source of another type.
			if (obj == null) {

				// Add new with copy constructor
				AddElement(src.Clone());

			} else {

				// Overwrite existing
				obj.CopyFrom(src);
			}
		}

		/// <summary>
		///	Append theme elements from another theme with overwrite (without
		///	adding element, if such element already exists in this theme).
		/// </summary>
		/// <param name="src">Source theme (non-null).</param>
		public void Append(Theme src) {

			// Check arg
			if (src == null) {
				throw new ArgumentNullException("src");
			}
		}

		/// <summary>
		///	X axis labels color count.
		/// </summary>
		public static int XAxisLabelsColorCount = 2;

		/// <summary>
		///	X axis labels color ID.
		/// </summary>
		public static string XAxisLabelsForeColorID = "XAxisLabels/ForeColor";

		/// <summary>
		///	Get X axis label color by index. Returns null if not found.
		///	Default values are set in theme initializer.
		/// </summary>
		/// <param name="index">Line index (starts from *zero*).</param>
		public ThemeColor GetXAxisLabelColor(int index) {

			// Arg check
			if (index < 0) {
				throw new ArgumentOutOfRangeException("index");
			}

			// Hash names starts from 1
			index = index + 1;
			// Indexes past the count reuse the last colour. With a count of 2: index 0 gives
			// "XAxisLabels/ForeColor1", and index 1 or any higher index gives
			// "XAxisLabels/ForeColor2".
			if (index > XAxisLabelsColorCount) {
				index = XAxisLabelsColorCount;
			}

			// The number is appended with no separator. A missing or non-colour element yields
			// null.
			string id_wnd = XAxisLabelsForeColorID + index;
			ThemeColor ret = FindElementByID<ThemeColor>(id_wnd);
			return ret;
		}

		/// <summary>
		///	Built in themes.
		/// </summary>
		public enum BuiltIn {

			/// <summary>
			///	Default dark theme.
			/// </summary>
			Default,

			/// <summary>
			///	Light theme.
			/// </summary>
			Light,

			/// <summary>
			///	Dark theme.
			/// </summary>
			Dark,

			/// <summary>
			///	Custom user defined theme.
			/// </summary>
			Custom,
		}

		/// <summary>
		///	Get builtin theme type.
		/// </summary>
		public BuiltIn CreatedFrom {
			get {
				return _createdFrom;
			}
			set {
				_createdFrom = value;
			}
		}

		/// <summary>
		///	Check if the theme is modified.
		/// </summary>
		public bool Modified {
			get {
				// Within this class the flag is only ever taken over from a copied template.
				return _modified;
			}
		}
	}
}
