/*
 * Reasons for a load: created in memory, created new, or opened for writing or reading.
 */
namespace GraphComponent.Signal
{
	public enum LoadReason
	{
		CreateMemoryBased,
		CreateNew,
		OpenWrite,
		OpenRead,
	}
}
