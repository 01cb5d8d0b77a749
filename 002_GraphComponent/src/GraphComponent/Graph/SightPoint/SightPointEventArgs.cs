/*
 * Carries a sight-point position and the readings found there to event handlers. Each
 * SightPointInfo ties a SimpleGraph to a time and a value, and its Vector starts as
 * SightPointVector.None.
 */
using System;
using System.Collections.Generic;

namespace GraphComponent.Graph.SightPoint
{
    public class SightPointEventArgs : EventArgs
    {
        public readonly double Position;
        public readonly List<SightPointInfo> Data;

        public SightPointEventArgs(double position, List<SightPointInfo> data)
        {
            Position = position;
            Data = data;
        }
    }

    public struct SightPointInfo
    {
        public SimpleGraph Graph;
        public double Time;
        public double Value;
        public SightPointVector Vector;

        public SightPointInfo(SimpleGraph graph, double time, double value)
        {
            Graph = graph;
            Time = time;
            Value = value;
            Vector = SightPointVector.None;
        }

        /// <summary>
        /// Two infos are equal when Graph, Vector, Time and Value all match.
        /// </summary>
        public override bool Equals(object obj)
        {
            SightPointInfo spi = (SightPointInfo)obj;
            if (Graph != spi.Graph)
                return false;
            if (Vector != spi.Vector)
                return false;
            if (Time != spi.Time)
                return false;
            if (Value != spi.Value)
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// E.g. a graph named Speed with units km/h and value 5 gives "Speed = 5 (km/h)"; null or
        /// empty units leave off the parentheses.
        /// </summary>
        public override string ToString()
        {
            string s = String.Format("{0} = {1}", Graph.Name, Value);
            if (!String.IsNullOrEmpty(Graph.Units))
                s += " (" + Graph.Units + ")";
            return s;
        }
    }
}
