/*
 * Waveform given by points. SetPoint takes x and y arrays, the interpolation mode can be set and
 * read, and Copy returns an IWaveform. As an IUnknown interface, its calls follow declaration
 * order.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [ComImport]
    [Guid("7F2B3C1F-AFC4-4542-9771-58EB94510A0E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IArrayForm : IWaveform
    {
        [DispId(1610678273)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IWaveform Copy();

        [DispId(1610743808)]
        void SetInterpolate([In] InterpolateType value);

        [DispId(1610743809)]
        InterpolateType GetInterpolate();

        [DispId(1610743810)]
        void SetPoint([In] Array x_value, [In] Array y_value);
    }
}
