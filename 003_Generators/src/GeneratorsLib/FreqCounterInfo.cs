using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    /// <summary>
    /// Frequency counter limits for measure time and periods.
    /// </summary>
    [Guid("93AB223C-C0F3-45BE-AFBD-F30A5789C3D6")]
    [TypeIdentifier("b168949b-a27c-45f4-9244-946936a09054", "GeneratorsLib.FreqCounterInfo")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct FreqCounterInfo
    {
        public double minTime;
        
        public double maxTime;
        
        public uint maxPeriods;
    }
}
