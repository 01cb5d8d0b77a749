/*
 * Contract for a disposable axis mapping values to screen pixels and back, over MinValue to
 * MaxValue and a pixel Length.
 */
using System;

namespace Libraries.Signals
{
    public interface IAxis : IDisposable
    {
        double ValueToScreen(double value);
        double ValueToScreenSaturated(double value);
        double ScreenToValue(double pixel);
        double GetPixelWeight(double axisValue);
                
        int Length { get; }
        double MinValue { get; }
        double MaxValue { get; }
        bool Disposed { get; }
    }
}
