/*
 * Exposes a byte array as the Y series for BaseArrayWrapper, with each byte widened to float by
 * GetY. Setting Array swaps the reference under SyncObj, marks the range stale under OnSetData,
 * and then raises DataChanged outside the lock.
 */
using Libraries.Signals;

namespace GraphComponent.Signals {
    public class ByteArray1DWrapper : BaseArrayWrapper {
        private byte[] _array;

        public override int Length => _array?.Length ?? 0;

        public override float GetY(int idx) {
            return _array[idx];
        }

        public byte[] Array {
            get {
                lock (SyncObj) {
                    return _array;
                }
            }
            set {
                lock (SyncObj) {
                    _array = value;
                }
                if (RefreshDataRangeStrategy == EnumRefreshDataRangeStrategy.OnSetData) {
                    RefreshDataRange();
                }
                DataChanged();
            }
        }
    }
}
