/*
 * Starts and stops pulse period measurement, reports whether it is running, and returns the
 * average, minimum and maximum period through out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [ComImport]
    [Guid("5C1059F1-2BFB-4478-9DF4-17BC5703D91E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFreqCounter
    {
        void Start();

        void Stop();

        bool IsRunning();

        void GetMeasuredPulsePeriod(out double average, out double min, out double max);
    }
}
