/*
 * Shares read-error state among storages whose files sit in the same directory. One process-wide
 * instance maps directory names to reference-counted entries under a lock. Get creates or reuses
 * an entry and counts the caller, and Free uncounts it and drops the entry at zero, so each Get
 * should be paired with a Free for the same path. Each entry remembers when the last read error
 * happened and reports how long ago that was, forgetting errors older than ten minutes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using static Libraries.Signals.FileIntf;

namespace Libraries.Signals
{
   internal class StorageErrorsMan
   {
      private static StorageErrorsMan Inst = new StorageErrorsMan();

      private SortedList<string, StorageErrorsSingleDirMan> _dirMans =
         new SortedList<string, StorageErrorsSingleDirMan>(StringComparer.Ordinal);

      public static StorageErrorsSingleDirMan GetErrorLockerForPath(string filePath)
      {
         // Paths with no directory part all share the entry keyed by the empty string.
         var dir = Path.GetDirectoryName(filePath) ?? "";
         lock (Inst)
         {
            StorageErrorsSingleDirMan singleDirMan;

            if (!Inst._dirMans.TryGetValue(dir, out singleDirMan))
            {
               singleDirMan = new StorageErrorsSingleDirMan();
               Inst._dirMans.Add(dir, singleDirMan);
            }
            singleDirMan.storagesConnected++;
            return singleDirMan;
         }
      }
      public static void FreeErrorLockerForPath(string filePath)
      {
         var dir = Path.GetDirectoryName(filePath) ?? "";
         lock (Inst)
         {
            var indx = Inst._dirMans.IndexOfKey(dir);
            if (indx < 0) return;

            var man = Inst._dirMans.Values[indx];
            man.storagesConnected--;
            // Once the count reaches zero the entry is removed. A later Get for the same directory
            // starts a fresh entry with no error recorded.
            if (man.storagesConnected <= 0)
               Inst._dirMans.RemoveAt(indx);
         }
      }

      public class StorageErrorsSingleDirMan
      {
         public int storagesConnected;

         /// <summary>
         /// Holds milliseconds since local midnight at the last error, or -1 for none. It is
         /// volatile because it is read and written without the lock.
         /// </summary>
         private volatile int _lastReadErrorTime = -1;

         public TimeSpan GetTimeAfterLastReadError()
         {
            var timeStart = _lastReadErrorTime;
            if (-1 == timeStart) return TimeSpan.MaxValue;
            var time = (int)(DateTime.Now - DateTime.Today).TotalMilliseconds;
            // Adding one day before the modulo covers a check made after midnight. For example, an
            // error at 86,399,000 ms checked at 1,000 ms gives 2,000 ms.
            var dif = ((time - timeStart) + (3600 * 24 * 1000)) % (3600 * 24 * 1000);

            if (timeStart < 0 || timeStart >= (3600 * 24 * 1000))
            {
               _lastReadErrorTime = -1;
               return TimeSpan.MaxValue;
            }
            // Errors more than ten minutes old are cleared and reported as if none had happened.
            if (dif > 10 * 60 * 1000)
            {
               _lastReadErrorTime = -1;
               return TimeSpan.MaxValue;
            }
            return TimeSpan.FromMilliseconds(dif);
         }
         public void RegReadErrorNow()
         {
            _lastReadErrorTime = (int)(DateTime.Now - DateTime.Today).TotalMilliseconds;
         }
      }
   }
}
