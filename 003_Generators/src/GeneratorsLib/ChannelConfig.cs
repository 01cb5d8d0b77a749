/*
 * Setup of one generator channel passed to the driver, covering start and repetition, filtering,
 * the signal samples with memory size and sample rate, clock output and DAC range. Because of the
 * sequential layout with 8-byte packing, field order and types must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("E956FC99-6222-48BE-88DE-F71AEE1FA2BB")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct ChannelConfig
    {
        public double startDelay;
        
        public uint numberOfPeriods;
        
        public StartSource source;
        
        public SignalSlope slope;
        
        public LowPassFilter filter;
        
        public Array signal;
        
        public uint memorySize;
        
        public uint SampleRate;
        
        public double clockLength;
        
        public short isClockOutputEnable;
        
        public DacRange rangeChannel;
        
        public uint periodDataSignal;
    }
}
