/*
 * Contract for reporting a file access exception together with the signal layer it came from.
 */
using System;

namespace Libraries.Signals
{
    public interface IFileAccessErrorRegistrator
    {
        void RaiseFileAccessError(ISignalLayer source, Exception ex);
    }
}
