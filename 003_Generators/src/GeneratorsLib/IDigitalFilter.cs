using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    /// <summary>
    /// Driver digital filter settings as COM properties; declaration order (getter, then setter) is
    /// the vtable order.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("9B6105E4-6CC3-48C5-9E10-FD2276AADB36")]
    public interface IDigitalFilter
    {
        DigitalFilterType TypeFilter
        {
            [DispId(1610678272)]
            get;
            [DispId(1610678273)]
            set;
        }

        uint OrderFilter
        {
            [DispId(1610678274)]
            get;
            [DispId(1610678275)]
            set;
        }
    }
}
