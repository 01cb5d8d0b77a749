/*
 * Run state of a channel; the explicit values pin the numbers seen through COM.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("B84C4962-EFC7-4528-B76E-3E8586B49CBE")]
    public enum ChannelStatus
    {
        StartedStatus = 0,
        StoppedStatus = 1,
        WaitStatus = 2,
        DelayedStatus = 3,
        PausedStatus = 4
    }
}
