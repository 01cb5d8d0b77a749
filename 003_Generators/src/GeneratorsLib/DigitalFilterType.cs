/*
 * Digital filter kind, set through IDigitalFilter: none or sinc.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("FDA87050-2817-4E17-9299-5BB0F2E027AD")]
    public enum DigitalFilterType
    {
        None = 0,
        Sinc = 1
    }
}
