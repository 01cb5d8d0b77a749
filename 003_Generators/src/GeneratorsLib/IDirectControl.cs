using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    /// <summary>
    /// Reads a channel's output voltage directly from the device.
    /// </summary>
    [ComImport]
    [Guid("09AE51D5-3526-400F-9729-9FACFFD904B1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier()]
    public interface IDirectControl
    {
        double GetVoltage([In] uint channel);
    }
}
