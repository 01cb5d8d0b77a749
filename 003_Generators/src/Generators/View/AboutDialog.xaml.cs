/*
 * Shows the assembly version and a build time read from the PE header of the assembly file on
 * disk; its button closes the dialog.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Generators.View
{
	public partial class AboutDialog : Window
	{
		public AboutDialog()
		{
			InitializeComponent();
			Owner = Application.Current.MainWindow;
			VersionBlock.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			DateBlock.Text = GetBuildDateTime(Assembly.GetExecutingAssembly()).ToString(CultureInfo.CurrentCulture);
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private static DateTime GetBuildDateTime(Assembly assembly)
		{
			string filePath = assembly.Location;
			byte[] b = new byte[2048];
			Stream s = null;

			try
			{
				s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
				s.Read(b, 0, 2048);
			}
			finally
			{
				s?.Close();
			}

			// Offset 60 of the DOS header holds the PE header's offset; the link timestamp, in
			// seconds since 1970 UTC, sits 8 bytes past it.
			int i = BitConverter.ToInt32(b, 60);
			int secondsSince1970 = BitConverter.ToInt32(b, i + 8);
			DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
			dt = dt.AddSeconds(secondsSince1970);
			// Converts to local time by adding only the whole-hour part of the current UTC offset.
			dt = dt.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(dt).Hours);

			return dt;
		}
	}
}
