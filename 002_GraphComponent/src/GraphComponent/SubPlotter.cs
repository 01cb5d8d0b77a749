/*
 * Holds a secondary Plotter and decides how marker searches combine it with the parent plotter.
 * The base class owns the secondary plotter and disposes it. SubPlotterMarkersIgnore sends every
 * search to the parent only. SubPlotterMarkersAsParent searches both and returns the nearer hit,
 * with a configurable winner when the distances are equal.
 */
namespace GraphComponent {
  using System;
  using System.Drawing;
  using System.Drawing.Drawing2D;

  using Libraries.Drawing;
  using Libraries.Signals;
  using Libraries.Themes;
  using GraphComponent.Helpers;

  public abstract class SubPlotterIntf : IDisposable {
    Plotter _subPlotter;

    public abstract SubPlotterIntf Clone();
    public abstract bool FindNearestPoint(IPlotter parentPlotter, Point ptCur, Axis xAxis, GraphWrapper connectedGraph, int spyX, int spyY, out MarkerPosInfo pos, out int dist2);

    public Plotter Plotter {
      get { return _subPlotter; }
      set { _subPlotter = value; }
    }

    public SubPlotterIntf(Plotter subPlotter) {
      _subPlotter = subPlotter;
    }

    /// <summary>
    /// Disposing also disposes the held plotter. Clone passes the same Plotter reference, so a
    /// clone and its source share it, and either one's Dispose disposes it.
    /// </summary>
    public virtual void Dispose() {
      if(_subPlotter != null)
        _subPlotter.Dispose();
      _subPlotter = null;
    }
  }

  public class SubPlotterMarkersIgnore : SubPlotterIntf {
    public SubPlotterMarkersIgnore(Plotter subPlotter)
      : base(subPlotter) { }

    public override SubPlotterIntf Clone()
        { return new SubPlotterMarkersIgnore(this.Plotter); }

    public override bool FindNearestPoint(IPlotter parentPlotter, Point ptCur, Axis xAxis, GraphWrapper connectedGraph, int spyX, int spyY, out MarkerPosInfo pos, out int dist2) {
      // The subplotter is not searched, and no axis name override is passed.
      return parentPlotter.FindNearestPoint(ptCur, xAxis, connectedGraph, spyX, spyY, null, out pos, out dist2);
    }
  }

  public class SubPlotterMarkersAsParent : SubPlotterIntf {
    string _SignalNameOverride;
    public string SignalNameOverride { get {return _SignalNameOverride;} set{_SignalNameOverride = value;} }
    
    /// <summary>
    /// Decides which result wins when the parent and the subplotter report the same squared
    /// distance. The constructor defaults it to true.
    /// </summary>
    readonly bool _ParentPrirityHigher;
    
    public SubPlotterMarkersAsParent(Plotter subPlotter, bool parentPrirityHigher = true, string signalNameOverride = null)
      : base(subPlotter) {
      SignalNameOverride = signalNameOverride;
      _ParentPrirityHigher = parentPrirityHigher;
    }

    public override SubPlotterIntf Clone()
        { return new SubPlotterMarkersAsParent(this.Plotter, _ParentPrirityHigher, SignalNameOverride); }
    
    public override bool FindNearestPoint(IPlotter parentPlotter, Point ptCur, Axis xAxis, GraphWrapper connectedGraph, int spyX, int spyY, out MarkerPosInfo pos, out int dist2) {
      MarkerPosInfo subPlotterPos, parentPlotterPos;
      int subPlotterdist2, parentPlotterdist2;
      
      var parentResult = parentPlotter.FindNearestPoint(ptCur, xAxis, connectedGraph, spyX, spyY, null, out parentPlotterPos, out parentPlotterdist2);
      // Only the subplotter's search receives SignalNameOverride, for its marker text.
      var subPlotterResult = Plotter.FindNearestPoint(ptCur, xAxis, connectedGraph, spyX, spyY, SignalNameOverride, out subPlotterPos, out subPlotterdist2);
      
      // If only one side found a point, that side's result is returned. If neither did, pos is
      // null and dist2 is int.MaxValue.
      if (!parentResult)
      {
          if (!subPlotterResult)
          {
              pos = null;
              dist2 = int.MaxValue;
              return false;
          }
          else
          {
              pos = subPlotterPos;
              dist2 = subPlotterdist2;
              return true;
          }
      }
      else if (!subPlotterResult)
      {
          pos = parentPlotterPos;
          dist2 = parentPlotterdist2;
          return true;
      }
      

      // The smaller squared pixel distance wins. Example: 25 against 16 picks the 16, which is a
      // distance of 4 pixels against 5.
      if (subPlotterdist2 < parentPlotterdist2)
      {
          pos = subPlotterPos;
          dist2 = subPlotterdist2;
      }
      else if (subPlotterdist2 > parentPlotterdist2)
      {
          pos = parentPlotterPos;
          dist2 = parentPlotterdist2;
      }
      else
      {
          if (_ParentPrirityHigher)
          {
              pos = parentPlotterPos;
              dist2 = parentPlotterdist2;
          }
          else
          {
              pos = subPlotterPos;
              dist2 = subPlotterdist2;
          }
      }
      
      return true;
    }
  }

}
