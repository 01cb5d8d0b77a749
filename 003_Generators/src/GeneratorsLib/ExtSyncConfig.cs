/*
 * External sync settings, a level and a mode, exchanged whole through IExternalSync GetConfig and
 * SetConfig.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("B7A5FCA4-B9BF-427B-BE3E-7A1F2104AB08")]
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct ExtSyncConfig
    {
        public double level;
        
        public SyncMode mode;
    }
}
