/*
 * Tracks read errors per folder, so storages in the same folder share one last-error time.
 * Storages register through GetErrorLockerForPath, which counts connections, and release through
 * FreeErrorLockerForPath, which removes the folder entry when the count drops to zero; both lock
 * the single static instance. Error times are kept as milliseconds since local midnight and are
 * forgotten after 10 minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GraphComponent.Signal
{
    internal class StorageErrorsMan
    {
        private static StorageErrorsMan Inst = new StorageErrorsMan();

        /// <summary>
        /// Keyed by the directory name of the file path, so every file in one folder maps to the
        /// same entry.
        /// </summary>
        private SortedList<string, StorageErrorsSingleDirMan> _dirMans = new SortedList<string, StorageErrorsSingleDirMan>();

        public static StorageErrorsSingleDirMan GetErrorLockerForPath(string filePath)
        {
            string dirPath = Path.GetDirectoryName(filePath);
            StorageErrorsSingleDirMan dirMan;
            lock (Inst)
            {
                if (!Inst._dirMans.TryGetValue(dirPath, out dirMan))
                {
                    dirMan = new StorageErrorsSingleDirMan();
                    Inst._dirMans.Add(dirPath, dirMan);
                }
                dirMan.storagesConnected++;
                return dirMan;
            }
        }

        public static void FreeErrorLockerForPath(string filePath)
        {
            string dirPath = Path.GetDirectoryName(filePath);
            lock (Inst)
            {
                int idx = Inst._dirMans.IndexOfKey(dirPath);
                if (idx < 0) return;

                StorageErrorsSingleDirMan dirMan = Inst._dirMans.Values[idx];
                dirMan.storagesConnected = dirMan.storagesConnected - 1;
                if (dirMan.storagesConnected <= 0)
                    Inst._dirMans.RemoveAt(idx);
            }
        }

        public class StorageErrorsSingleDirMan
        {
            private const int MsInDay = 24 * 60 * 60 * 1000;
            private const int ReadErrorMemoryMs = 10 * 60 * 1000;

            /// <summary>
            /// Number of storages holding this entry; changed only under the static lock.
            /// </summary>
            public int storagesConnected;

            /// <summary> Milliseconds since midnight of the last read error, -1 if none. </summary>
            private volatile int _lastReadErrorTime = -1;

            public TimeSpan GetTimeAfterLastReadError()
            {
                int lastErrorTime = _lastReadErrorTime;
                if (lastErrorTime == -1) return TimeSpan.MaxValue;

                // Elapsed time wraps across midnight, e.g. an error at 86,000,000 ms with the time
                // now at 1,000 ms gives (1000 - 86000000 + 86400000) % 86400000 = 401,000 ms.
                int elapsed = ((int)(DateTime.Now - DateTime.Today).TotalMilliseconds - lastErrorTime + MsInDay) % MsInDay;
                if (lastErrorTime < 0 || lastErrorTime >= MsInDay)
                {
                    _lastReadErrorTime = -1;
                    return TimeSpan.MaxValue;
                }
                // Errors older than ReadErrorMemoryMs are cleared and reported as if none had
                // happened.
                if (elapsed > ReadErrorMemoryMs)
                {
                    _lastReadErrorTime = -1;
                    return TimeSpan.MaxValue;
                }
                return TimeSpan.FromMilliseconds(elapsed);
            }

            public void RegReadErrorNow()
            {
                // Stored as whole milliseconds since local midnight; volatile makes the latest
                // value visible to readers on other threads.
                _lastReadErrorTime = (int)(DateTime.Now - DateTime.Today).TotalMilliseconds;
            }
        }
    }
}
