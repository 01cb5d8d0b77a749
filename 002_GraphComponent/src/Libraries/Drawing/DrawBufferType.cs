/*
 * Lists the drawing back ends available for a draw buffer.
 */
namespace Libraries.Drawing
{
    public enum DrawBufferType
    { 
        GDIPlus,
        WinApi,
        RazorWinApi
    }
}
