/*
 * Output voltage range of a channel: ±2, ±3 or ±10 V, or none at 0.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("0C2DD969-3720-4FEA-9833-54125B65987A")]
    public enum DacRange
    {
        NotRange = 0,
        Minus2Plus2 = 1,
        Minus3Plus3 = 2,
        Minus10Plus10 = 3
    }
}
