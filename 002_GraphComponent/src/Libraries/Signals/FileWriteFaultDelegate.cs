/*
 * Callbacks for restore progress as a long count and for file access exceptions.
 */
using System;

namespace Libraries.Signals
{
    public delegate void OnRestoreProgressUpdate(long nProgress);
    public delegate void delegOnFileAccessError(Exception ex);
}
