/*
 * Internal contract for an object that saves itself automatically, returning a bool.
 */
namespace GraphComponent.Signal
{
	interface IAutoSave
	{
		bool AutoSave();
	}
}
