/*
 * Capabilities of one channel as reported by the driver: supported ranges, waveforms and start
 * sources, and limits for frequency, gain, start delay, period count and clock output length.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("C780ED68-F58E-4147-A064-249A104116CA")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct ChannelInfo
    {
        public SupportingChangeTools changeTools;
        
        /// <summary>
        /// Marshaled as a SAFEARRAY of RangeParams records; the other arrays carry no element type
        /// here.
        /// </summary>
        [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_RECORD, SafeArrayUserDefinedSubType=typeof(RangeParams))]
        public Array RangeConfig;
        
        public Array SupportedWaveform;
        
        public Array SupportedStartSource;
        
        public double minFrequency;
        
        public double maxFrequency;
        
        public double minGain;
        
        public double maxGain;
        
        public double maxStartDelay;
        
        public double maxPeriodNumber;
        
        public double minClockOutputLength;
        
        public double maxClockOutputLength;
    }
}
