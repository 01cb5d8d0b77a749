/*
 * Exponential waveform settings: phase, inversion and a time value, each with a getter and a
 * setter, plus Copy returning an IWaveform. Calls go through vtable slots in declaration order, so
 * members must not be reordered.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [ComImport]
    [Guid("2E297BA1-4434-4FBB-B761-6C703D968B6E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IExponentForm : IWaveform
    {
        [DispId(1610678273)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IWaveform Copy();

        [DispId(1610678275)]
        double GetPhase();

        [DispId(1610743808)]
        void SetPhase([In] double value);

        [DispId(1610743809)]
        void SetInverted([In] bool value);

        [DispId(1610743810)]
        bool GetInverted();

        [DispId(1610743811)]
        void SetTime([In] double value);

        [DispId(1610743812)]
        double GetTime();
    }
}
