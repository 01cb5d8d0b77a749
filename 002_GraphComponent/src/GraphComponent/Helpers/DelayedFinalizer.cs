/*
 * Holds optional finalize and abort callbacks; each Raise method invokes its callback only when
 * one is assigned.
 */
namespace GraphComponent.Helpers
{
    public class DelayedFinalizer
    {
        public delegate void ActionDeleg();

        public ActionDeleg		OnFinalize;
        public ActionDeleg		OnAbort;

        public void RaiseFinalize() { if (this.OnFinalize != null) this.OnFinalize(); }
        public void RaiseAbort() { if (this.OnAbort != null) this.OnAbort(); }
    }
}
