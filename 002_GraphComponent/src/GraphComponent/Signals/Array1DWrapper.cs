/*
 * Exposes a float array as the Y series for BaseArrayWrapper. Setting Array swaps the reference
 * under SyncObj, marks the data range stale under the OnSetData strategy, and then raises
 * DataChanged outside the lock.
 */
using Libraries.Signals;

namespace GraphComponent.Signals {
    public class Array1DWrapper : BaseArrayWrapper {
        private float[] _array;

        public override int Length => _array?.Length ?? 0;

        public override float GetY(int idx) {
            return _array[idx];
        }

        public float[] Array {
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
