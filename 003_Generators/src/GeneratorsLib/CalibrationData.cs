/*
 * Calibration record holding gain, offset and a minV to maxV voltage range, laid out sequentially
 * with 8-byte packing for marshaling.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("35B77DFA-1153-4248-8149-16AEB6F339C5")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct CalibrationData
    {
        public double gain;
        
        public double offset;
        
        public double minV;
        
        public double maxV;
    }
}
