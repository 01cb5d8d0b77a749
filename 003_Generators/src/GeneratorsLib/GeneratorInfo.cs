/*
 * Device description returned by GetGeneratorInfo: type, channel count, memory size, trigger in
 * and out support flags, and nested trigger, sync and counter info embedded by value.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("9476207F-5F30-48F1-A577-2AE1893CED87")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct GeneratorInfo
    {
        public GeneratorType GeneratorType;
        
        public uint channelsCount;
        
        public uint memorySize;
        
        public TriggerInfo TriggerInfo;
        
        public short isTriggerOutSupport;
        
        public short isTriggerInSupport;
        
        public SyncInfo SyncInfo;
        
        public FreqCounterInfo FreqCounterInfo;
    }
}
