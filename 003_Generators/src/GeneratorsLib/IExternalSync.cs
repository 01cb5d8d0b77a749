/*
 * External sync control. Mode and level can be set one at a time or together as an ExtSyncConfig,
 * and FindSyncLevel returns a level from the driver.
 */
using System;
using System.Runtime.InteropServices;

namespace GeneratorsLib
{
    [ComImport]
    [Guid("B2B8005B-78E2-431C-A7B5-76B375BBA8A3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IExternalSync
    {
        SyncMode GetSyncMode();

        void SetSyncMode([In] SyncMode mode);

        double GetSyncLevel();

        void SetSyncLevel([In] double level);

        double FindSyncLevel();

        ExtSyncConfig GetConfig();

        void SetConfig([In] ExtSyncConfig newConfig);
    }
}
