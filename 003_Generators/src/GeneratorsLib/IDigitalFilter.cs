using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    /// <summary>
    /// Driver digital filter settings as COM accessor pairs; declaration order is the vtable order.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("9B6105E4-6CC3-48C5-9E10-FD2276AADB36")]
    [TypeIdentifier()]
    public interface IDigitalFilter
    {
        [DispId(1610678272)]
        DigitalFilterType get_TypeFilter();

        [DispId(1610678273)]
        void set_TypeFilter([In] DigitalFilterType type);

        [DispId(1610678274)]
        uint get_OrderFilter();

        [DispId(1610678275)]
        void set_OrderFilter([In] uint order);
    }
}
