/*
 * Handler told the signal and the sample time when a page is stored.
 */
namespace GraphComponent.Signal
{
	public delegate void PageStoredDelegate(ISignal signal, double sampleTime);
}
