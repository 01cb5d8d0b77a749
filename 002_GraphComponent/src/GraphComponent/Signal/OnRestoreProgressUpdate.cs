/*
 * Callback receiving import progress as a long while a signal restores from files.
 */
namespace GraphComponent.Signal
{
	public delegate void OnRestoreProgressUpdate(long nProgress);
}
