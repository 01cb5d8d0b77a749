using System;
using System.Collections.Generic;
using System.Linq;

namespace GraphComponent
{
    /// <summary>
    /// Named set of graphs keyed by UniqueID. While ShowGraphs is false, each member's
    /// FilteredMarksCnt is raised by exactly one, so several filters can hide the same graph.
    /// </summary>
    public class GraphFilter
	{
		#region members

		// key is unique ID of graph
		private SortedList <int,GraphWrapper> _graphs = new SortedList<int,GraphWrapper>(100);

		private string _name;
		private string _description;
		private bool _showGraphs = true;
		private int _index;
		#endregion

		public string Name { get { return _name; } }
		public string Description { get { return _description; } }
		public int Index { get { return _index; } internal set { _index = value; } }
		public IList<GraphWrapper> Graphs { get { return _graphs.Values; } }

		#region Events

		public delegate void GraphsShownDelegate(List<GraphWrapper> visibilityChangedList, bool visible);
		public event GraphsShownDelegate OnGraphShown;

		#endregion

		public GraphFilter(string name,string description,int index)
		{
			_name = name;
			_index = index;
			_description = description ?? "";
		}

		public bool ShowGraphs
		{
			get { return _showGraphs; }
			set
			{
				// Assigning the same value again must not change the counters twice.
				if (_showGraphs == value)
					return;
				_showGraphs = value;
				// cache list of graphs affected, so we will invoke onshowgraphs because of them
				List<GraphWrapper> affectedGraphCash = new List<GraphWrapper>(_graphs.Count);
				// this method is more optimized for case Hide graph1, hide graph2, ...
				// compared to _graphs[5].FilteredMarksCnt--.Bla(), _graphs[8].FilteredMarksCnt--
				// because each FilteredMarksCnt-- involves full recalculation of graph W.Visible property
				// and if event graph was already visible, we will unnecessrily run the same code
				if (value)
				{
					foreach (var g in _graphs.Values)
					{
						// A graph still hidden by another filter is not reported; only graphs
						// visible after the decrement are passed on.
						g.FilteredMarksCnt--;
						if (g.Visible) // visibility has changed
							affectedGraphCash.Add(g);
					}
				}
				else
				{
					foreach (var g in _graphs.Values)
					{
						// Visibility is read before the increment, so only graphs that actually
						// disappear are reported.
						var oldVisible = g.Visible;
						g.FilteredMarksCnt ++;
						if (oldVisible) // visibility has changed
							affectedGraphCash.Add(g);
					}
				}
				if (OnGraphShown != null && affectedGraphCash.Count > 0)
					OnGraphShown(affectedGraphCash, value);
			}
		}

		public void AddGraph(GraphWrapper graph)
		{
			GraphWrapper old;
			// A graph already present is ignored so its counter is not raised twice.
			if (_graphs.TryGetValue(graph.UniqueID, out old))
				return;
			_graphs.Add(graph.UniqueID, graph);
			if (_showGraphs) return;
			var oldVisible = graph.Visible;
			graph.FilteredMarksCnt++;
			if (oldVisible && OnGraphShown != null)
			{
				List<GraphWrapper> affected = new List<GraphWrapper>(1);
				affected.Add(graph);
				OnGraphShown(affected,false);
			}
		}

		public void AddGraph(List<GraphWrapper> graphs)
		{
			foreach (var g in graphs)
			{
				AddGraph(g);
			}
		}

		public void RemoveGraph(GraphWrapper graph)
		{
			int index = _graphs.IndexOfKey(graph.UniqueID);
			if (index == -1) return;
			_graphs.RemoveAt(index); // remove by index is faster
			// The counter is lowered only while this filter is hiding, matching the raise in
			// AddGraph.
			if (_showGraphs) return;
			graph.FilteredMarksCnt--;
			if (graph.Visible && OnGraphShown != null)
			{
				List<GraphWrapper> affected = new List<GraphWrapper>(1);
				affected.Add(graph);
				OnGraphShown(affected, true);
			}
		}

		public void RemoveGraph(List<GraphWrapper> graphs)
		{
			// Collects all changes into one OnGraphShown call.
			List<GraphWrapper> affected = new List<GraphWrapper>(graphs.Count);
			foreach (var graph in graphs)
			{
				int index = _graphs.IndexOfKey(graph.UniqueID);
				if (index == -1) continue;
				_graphs.RemoveAt(index); // remove by index is faster
				if (_showGraphs) continue;
				graph.FilteredMarksCnt--;
				if (graph.Visible && OnGraphShown != null)
				{
					affected.Add(graph);
				}
			}
			if (OnGraphShown != null && affected.Count > 0)
				OnGraphShown(affected, true);
		}

		/// <summary>
		/// Call this when filter has been eliminated completely
		/// or at least put to lower priority (behind other filter in chain of the same type)
		/// </summary>
		public void Destroy()
		{
			// Counters are released before the list is emptied. Otherwise hidden graphs would stay
			// hidden with no filter left to lower them.
			if (!_showGraphs)
				ShowGraphs = true;
			_graphs.Clear();
		}
	}
}
