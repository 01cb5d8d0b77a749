/*
 * Waveform defined by a formula string passed as a BSTR. Evalute computes the formula at one input
 * value and returns error text in outError, and Copy returns an IWaveform.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [ComImport]
    [Guid("73C8E17B-D4EE-47B2-AED4-3F0B51DF785E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFormulaForm : IWaveform
    {
        [DispId(1610678273)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IWaveform Copy();

        [DispId(1610743808)]
        void SetFormula([In] [MarshalAs(UnmanagedType.BStr)] string value);

        [DispId(1610743809)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetFormula();

        [DispId(1610743810)]
        double Evalute([In] double value, [MarshalAs(UnmanagedType.BStr)] out string outError);
    }
}
