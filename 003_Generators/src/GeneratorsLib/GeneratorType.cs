using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    /// <summary>
    /// Hardware model codes reported by the driver; values must match it.
    /// </summary>
    [Guid("E36C21A9-E984-4B6D-B1DB-CEECD6FD5723")]
    [TypeIdentifier("b168949b-a27c-45f4-9244-946936a09054", "GeneratorsLib.GeneratorType")]
    public enum GeneratorType
    {
        VirtualGenerator = 0,
        B450Generator = 1,
        B330Generator = 2,
        B331Generator = 3,
        B333Generator = 4
    }
}
