/*
 * Declares the callback type whose handlers receive one ISignal instance.
 */
namespace GraphComponent.Signal
{
	public delegate void SignalEventDelegate(ISignal signal);

}
