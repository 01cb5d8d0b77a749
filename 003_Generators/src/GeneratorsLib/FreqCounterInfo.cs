/*
 * Frequency counter limits: a minimum and a maximum time, and a maximum period count.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("93AB223C-C0F3-45BE-AFBD-F30A5789C3D6")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct FreqCounterInfo
    {
        public double minTime;
        
        public double maxTime;
        
        public uint maxPeriods;
    }
}
