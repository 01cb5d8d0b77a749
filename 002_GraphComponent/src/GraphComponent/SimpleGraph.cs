/*
 * Describes one graph apart from its data: name, group path, units, the plotter that draws it,
 * markers, visibility and a sort key fixed at construction. The Plotter property owns its plotter.
 * Assigning disposes the previous one, except the shared Plotter.Empty, and null is replaced by
 * Plotter.Empty. The copy constructor clones the plotter and every marker, so the copy shares
 * neither with the template. The localized default name is built once under a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Libraries;
using Libraries.Globalization;
using Libraries.Serialization;
using Libraries.Themes;
using Libraries.MenuBuilderLib;
using Serializer = Libraries.Serialization.Serializer;

namespace GraphComponent
{
	public class SimpleGraph : IDisposable
	{
		// Property Tag user can asign any object to graph
		public object	Tag;

		public SimpleGraph(string name, string units)
			: this(null, name, units)
		{
		}
		private string						_group = "";
		private string						_name  = "";
		private string						_units = "";
		private IPlotter					_plotter;
		public string						Description = "";
		public List<Marker>					Markers = new List<Marker>();

		public bool							Visible = true;

		public readonly string				SortKey;


		public SimpleGraph(IPlotter plotter, string name, string units)
		{
			_InitializeLocalizations();

			Plotter	= plotter;

			_name	= name;
			_units	= units;
			// _group is still "" at this point, so FullName is just the name and the key comes
			// from the name alone.
			SortKey = MenuBuilder.GetSortName(FullName);
		}
		public SimpleGraph(IPlotter plotter, string name, string units, string sortKey)
		{
			_InitializeLocalizations();

			Plotter	= plotter;

			_name	= name;
			_units	= units;
			SortKey = MenuBuilder.GetSortName(sortKey);
		}

		public SimpleGraph(SimpleGraph template)
		{
			Tag = template.Tag;
			// The template's plotter is cloned, because this graph disposes whatever plotter it
			// holds.
			Plotter = template._plotter.Clone();

			_name	= template._name;
			_units	= template._units;
			Group	= template.Group;
			// The sort key is copied as it is and not computed again from the name.
			SortKey = template.SortKey;
			Description = template.Description;

			Visible = template.Visible;

			// Copy values marker-by-marker
			foreach (Marker marker in template.Markers)
			{
				Markers.Add((Marker) marker.Clone());
			}
		}

		public IPlotter Plotter
		{
		    get { return _plotter; }
            set
			{ 
				// Plotter.Empty is shared by all graphs without a plotter, so it is never disposed
				// here.
				if (_plotter != null && _plotter != GraphComponent.Plotter.Empty) {
					_plotter.Dispose();
				}
                if (value == null) {
                    _plotter = GraphComponent.Plotter.Empty;
                } else {
				    _plotter = value;
                }
			}
		}

		public string	Group
		{
			get { return _group; }
			set
			{
				// Spaces and slashes are trimmed from both ends; e.g. " /a/b/ " becomes "a/b".
				char[] chrs = new char[] { ' ', '/' };
				_group = value.Trim(chrs);
			}
		}

		public string	Name
		{
			get { return _name; }
			set { _name = (value ?? "").Trim(); }
		}

		public string	FullName
		{
			get
			{
				// E.g. group "a" and name "x" give "a/x"; an empty group gives just the name.
				if (_group.Length > 0)
					return _group + "/" + _name;
				else
					return _name;
			}
		}

		public string	Units
		{
			get { return _units; }
			set { _units = (value ?? "").Trim(); }
		}

		public void	ClearMarkers()
		{
			Markers.Clear();
		}

		[Obsolete("Assign color to plotter directly (it allows assigning ThemeColor)", true)]
		public Color	Color
		{
			get { return _plotter.Color; }
			set { _plotter.Color = value; }
		}

		internal ThemePen	ThemePen
		{
			get { return _plotter.ThemePen; }
		}
		internal BrushDescr	ThemePenToBrush
		{
			get { return _plotter.ThemePenToBrush; }
		}

		public override string ToString()
		{
			// An empty name falls back to the localized default; units are appended after a comma,
			// e.g. "Speed, m/s".
			string name = String.IsNullOrEmpty(_name) ? localiz_DefName.GetTranslation() : _name;
			if (String.IsNullOrEmpty(_units)) return name;
			return String.Format("{0}, {1}", name, _units);
		}

		public void Dispose()
		{
			// The plotter field is left null and the marker list is emptied.
			if (_plotter != null) _plotter.Dispose();
			_plotter = null;
			ClearMarkers();
		}

		#region Localization support

			private static LocalizSentence localiz_DefName;

			private static void _InitializeLocalizations()
			{
				// The null check is made inside the lock, so only the first caller creates the
				// sentence.
				lock (LocalizationMan.Inst)
				{
					if (localiz_DefName != null) return;
					localiz_DefName = new LocalizSentence("en", "Graph",
						"ru", "График",
						"de", "Graph");
				}
			}
		#endregion
	}
}
