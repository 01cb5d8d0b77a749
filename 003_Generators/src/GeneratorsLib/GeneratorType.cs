/*
 * Generator model the driver reports through GetGeneratorType, with a virtual one at 0.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [Guid("E36C21A9-E984-4B6D-B1DB-CEECD6FD5723")]
    public enum GeneratorType
    {
        VirtualGenerator = 0,
        B450Generator = 1,
        B330Generator = 2,
        B331Generator = 3,
        B333Generator = 4,
        TripleChannelDds = 5
    }
}
