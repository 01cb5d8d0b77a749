/*
 * P/Invoke declarations for gdi32: creating a memory device context and selecting objects into it.
 * It also declares copying between contexts with BitBlt, writing raw bitmap bits to a device from
 * a BITMAPINFO description, and releasing the objects and contexts created. The structures mirror
 * their Win32 layouts, so field order and sizes must not change.
 */
using System;
using System.Runtime.InteropServices;

namespace GraphComponent.Helpers.WinAPI
{
	/// <summary>
	/// The gdi32 calls and structures the WinApi draw buffers use (Windows only).
	/// </summary>
	internal static class WinApi
	{
		public enum TernaryRasterOperations : uint
		{
			/// <summary>
			/// Raster operation that copies the source rectangle to the destination unchanged.
			/// </summary>
			SRCCOPY = 0x00CC0020
		}

		/// <summary>
		/// Sequential layout matches the 40-byte Win32 BITMAPINFOHEADER; bihSize must hold that
		/// size for GDI to accept it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct BITMAPINFOHEADER
		{
			public int bihSize;
			public int bihWidth;
			public int bihHeight;
			public short bihPlanes;
			public short bihBitCount;
			public int bihCompression;
			public int bihSizeImage;
			public int bihXPelsPerMeter;
			public int bihYPelsPerMeter;
			public int bihClrUsed;
			public int bihClrImportant;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct BITMAPINFO
		{
			public BITMAPINFOHEADER biHeader;
			/// <summary>
			/// Marshals a single inline colour entry, like the one-element colour table that
			/// follows the header in Win32 BITMAPINFO.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
			public uint[] biColors;
		}

		[DllImport("gdi32.dll")]
		public static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, uint rop);

		[DllImport("gdi32.dll")]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hObject);

		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr hObject);

		[DllImport("gdi32.dll")]
		public static extern bool DeleteDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		public static extern int SetDIBitsToDevice(IntPtr hdc, int xDest, int yDest, int width, int height, int xSrc, int ySrc,
			uint startScan, int scanLines, IntPtr bits, ref BITMAPINFO bmi, uint colorUse);
	}
}
