/*
 * Holds theme elements keyed by ID and kept in ID order, with lookup, add, delete and merge
 * operations. The copy constructor and Clone copy every non-null element with its own Clone, so a
 * copied theme shares no element instances. Lookups return null for unknown IDs and throw
 * ArgumentNullException for a null or empty ID.
 */
using System.Collections.Generic;
using System;

namespace Libraries.Themes {
	public class Theme {
        public enum BuiltIn { Default,Light,Dark,Custom};
        BuiltIn _createdFrom = 0;
        bool _modified = false;

        /// <summary>
        /// X axis label colours are stored under XAxisLabelsForeColorID followed by a number from 1
        /// up to this count.
        /// </summary>
        public static int XAxisLabelsColorCount = 2;
        /// <summary>
        /// Prefix for <c>FindElementByID()</c> method.
        /// ID of XAxisLabels +i, where i = 1..XAxisLabelsColorCount
        /// </summary>
        public static string XAxisLabelsForeColorID = "XAxisLabels/ForeColor";

		public Theme() {
		}

		public Theme(Theme template) {
			if (template == null) throw new ArgumentNullException("template");
			
            _createdFrom = template._createdFrom;
            _modified = template._modified;
            
            if (template._elems!=null) {
				_elems=new SortedDictionary<string,ThemeElement>();
				foreach (System.Collections.Generic.KeyValuePair<string,ThemeElement> it in template._elems) {
					if (it.Value!=null) _elems.Add(it.Key,it.Value.Clone());
				}
			}
		}

		public Theme Clone() {
			return new Theme(this);
		}

		SortedDictionary<string,ThemeElement> _elems=new SortedDictionary<string,ThemeElement>();
		/// <summary>
		/// Returns a new list in ID order; changing it does not affect the theme.
		/// </summary>
		public IList<ThemeElement> Elements {
			get {
				return new List<ThemeElement>(_elems.Values);
			}
		}

        public ThemeElement FindElementByID(string id) {
            return this.FindElementByID<ThemeElement>(id);
        }
        /// <summary>
        /// Returns null when the ID is absent or the element is not of type T.
        /// </summary>
        public T FindElementByID<T>(string id) where T : ThemeElement {
            ThemeElement elm;
            if (string.IsNullOrEmpty(id)) {
                string msg = "Theme doesn't contain theme elements with (ID == null).";
                throw new ArgumentNullException("id", msg);
            }
            if (!_elems.TryGetValue(id, out elm)) return null;
            return elm as T;
        }
        void CheckElementID(string id) {
            if (string.IsNullOrEmpty(id)) {
                string msg = "Theme doesn't contain theme elements with (ID == null or ID == '').";
                throw new ArgumentNullException("id", msg);
            }
        }
        public bool ContainsElement(string id) {
            CheckElementID(id);
            return _elems.ContainsKey(id);
        }
        public ThemeElement GetElement(string id) {
            CheckElementID(id);
            ThemeElement elm;
            if (!_elems.TryGetValue(id, out elm)) return null;
            return elm;
        }
        public T GetElement<T>(string id) where T : ThemeElement {
            return GetElement(id) as T;
        }

		public void AddElement(ThemeElement element) {
			if (element == null) throw new ArgumentNullException("element");

            // SortedDictionary.Add throws ArgumentException when an element with the same ID
            // already exists, so AddElements stops at the first duplicate and keeps the elements
            // added before it.
            _elems.Add(element.ID, element);
        }
		
        public void AddElements(IEnumerable<ThemeElement> elements) {
			foreach(var it in elements) AddElement(it);
		}
		
        public void DeleteElement(string id) {
			// Unknown IDs are ignored; null or empty IDs throw through GetElement.
			if (GetElement(id) != null) _elems.Remove(id);
		}
		
        public void DeleteAllElements() {
			_elems.Clear();
		}

		/// <summary>
		/// Merges one element. A new ID gets a clone, so this path does not store the caller's
		/// instance. An existing element is updated in place with CopyFrom, so references to it
		/// stay valid.
		/// </summary>
		public void Append(ThemeElement src) {
			if (src == null) throw new ArgumentNullException("src");
			
            ThemeElement exist= GetElement(src.ID);
			if (exist == null) AddElement(src.Clone());
			else exist.CopyFrom(src);
		}
		
        public void Append( Theme src) {
			if (src == null) throw new ArgumentNullException("src");
		}

        /// <summary>
        /// Increases index by 1. Minimum index = 1, maximum index = XAxisLabelsColorCount.
        /// </summary>
        /// <param name="index">zero-based index</param>
        public ThemePen GetXAxisLabelColor(int index) {
            // Example with the count at 2: index 0 looks up "XAxisLabels/ForeColor1", and index 1
            // or above is clamped to "XAxisLabels/ForeColor2".
            if (index < 0) throw new ArgumentOutOfRangeException("index");
            index++;
            if (index > XAxisLabelsColorCount) index = XAxisLabelsColorCount;
            return this.FindElementByID<ThemePen>(Theme.XAxisLabelsForeColorID + index.ToString());
        }

        public BuiltIn CreatedFrom {
            get { return _createdFrom; }
            set { _createdFrom = value; }
        }

        public bool Modified {
            get { return _modified; }
        }

    }
}
