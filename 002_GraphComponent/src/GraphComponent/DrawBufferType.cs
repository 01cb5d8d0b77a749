/*
 * Names three drawing buffer kinds: GDIPlus, WinApi and RazorWinApi.
 */
namespace GraphComponent
{
	public enum DrawBufferType
	{
		GDIPlus,
		WinApi,
		RazorWinApi,
	}
}
