/*
 * Lets the user pick a CSV or text file of x/y pairs and an interpolation mode, and feeds both
 * into a user-defined array waveform created through the COM waveform factory. The open button
 * leads to LoadFile, which parses the whole file before it touches the waveform. A successful load
 * or an interpolation change updates the waveform and raises ValueChanged, and GetSignalProvider
 * hands out what Copy returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Generators.Configuration;
using Microsoft.Win32;
using GeneratorsLib;
using Generators.Controls.Value;
using Generators.Properties;

namespace Generators.View.SignalProviders
{
	public partial class ArrayProviderPanel: ISignalProviderControl
	{
		private readonly IArrayForm _waveform;

		/// <summary>
		/// Starts with an empty handler so OnValueChanged has a target even with no subscribers.
		/// </summary>
		public event EventHandler ValueChanged = (a,c) => {};

		public ArrayProviderPanel()
		{
			InitializeComponent();
			var factory = (WaveFormFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("CE4DE4EC-43FD-4975-9A4D-B6401C83C24C")));
			_waveform = (IArrayForm) factory.Create(WaveformType.UserDefined);

#pragma warning disable 612
			
			// Offers one entry per InterpolateType for which FactoryInterpolate returns an item;
			// types that give null are left out of the list.
			var list = new List<InterpolateValue>();
			foreach (var e in App.GetEnumValues<InterpolateType>())
			{
				InterpolateValue val = InterpolateValue.FactoryInterpolate(e);
				if (val != null)
					list.Add(val);
			}

			Interpolate.ItemsSource = list;

			// Preselects the entry that matches the waveform's current interpolation; the return
			// leaves the loop at the first match, and if none matches nothing is selected.
			var interpolate = _waveform.GetInterpolate();
			foreach (InterpolateValue value in Interpolate.ItemsSource)
				if (value.GetInterpolateType() == interpolate)
				{
					Interpolate.SelectedValue = value;
					return;
				}

#pragma warning restore 612
		}

		/// <summary>
		/// No settings are kept for this panel, so the loaded points and interpolation are not
		/// written to the bundle.
		/// </summary>
		public void LoadSettings(Bundle bundle)
		{
		}

		public void SaveSettings(Bundle bundle)
		{
		}

		public IWaveform GetSignalProvider()
		{
			return _waveform.Copy();
		}

		public UIElement GetControl()
		{
			return this;
		}


		private void ButtonEdit_OnClick(object sender, RoutedEventArgs e)
		{
			var openFileDialog = new OpenFileDialog
									 {
										 Filter = "CSV file|*.csv|TXT file|*.txt|All files|*.*"
									 };

			var result = openFileDialog.ShowDialog(Window.GetWindow(this));
			if (result.HasValue && result.Value)
			{
				LoadFile(openFileDialog.FileName);
			}
		}

		/// <summary>
		/// Calls SetPoint only when every line parsed; after any bad line or an empty file the
		/// waveform keeps its previous points.
		/// </summary>
		private void LoadFile(string fileName)
		{
			var x = new List<double>();
			var y = new List<double>();

			// Reset first, so the counter reads 0 after any failed load even though the old points
			// stay in the waveform.
			CountPointArray.Text = string.Format("{0}", 0);

			string errorMessage = "";

			try
			{
				using (var sr = File.OpenText(fileName))
				{
					// cnt is the 1-based number of the line just read, used in the error message.
					int cnt = 0;
					while (!sr.EndOfStream)
					{
						string s = sr.ReadLine();
						cnt++;

						if (s == null)
							continue;

						double x1 = 0;
						double y1 = 0;

						// Runs of spaces become one space, then fields split on space, semicolon
						// or tab; a line must give exactly two fields, so "1.5;2" and "1.5  2"
						// pass while a blank line or three values fail.
						s = Regex.Replace(s, @"[ ]+", " ");
						string[] a = s.Trim().Split(new[] {' ', ';', '\t'});
						bool sucefull = false;
						if (a.Length == 2)
						{
							// Commas become dots and parsing uses the invariant culture, so "1,5"
							// reads as 1.5.
							sucefull = double.TryParse(a[0].Trim().Replace(",", "."), NumberStyles.Any,
													   CultureInfo.InvariantCulture, out x1);

							sucefull &= double.TryParse(a[1].Trim().Replace(",", "."), NumberStyles.Any,
														CultureInfo.InvariantCulture, out y1);
						}
						// The first bad line stops reading and empties both lists, which sends
						// control into the x.Count < 1 message below with that line's number and
						// text.
						if (!sucefull)
						{
							errorMessage = string.Format("Ошибка в строке номер {0}.\n\"{1}\" \n", cnt, s);
							x.Clear();
							y.Clear();
							break;
						}
						x.Add(x1);
						y.Add(y1);

					}

				}
			}
			catch (Exception err)
			{
				// Open or read errors are logged and shown with the exception text, and the method
				// returns without touching the waveform.
				ApplicationLog.Warning("Failed to load file", err);
				var message = new ErrorDialog
								  {
									  Message = "Не удалось загрузить файл",
									  Text = err.ToString()
								  };
				message.ShowDialog();
				return;
			}

            // Also reached for an empty file, where errorMessage is still empty and only the
            // separator hint is shown.
            if (x.Count < 1)
            {
                MessageBox.Show(errorMessage + "Проверьте знаки разделители.", Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

			CountPointArray.Text = string.Format("{0}", x.Count);

#pragma warning disable 612
			_waveform.SetPoint(x.ToArray(), y.ToArray());
			FileBlock.Text = Path.GetFileName(fileName);
			OnValueChanged(EventArgs.Empty);
#pragma warning restore 612
		}

		protected void OnValueChanged(EventArgs args)
		{
			if (ValueChanged != null)
				ValueChanged(this, args);
		}

		/// <summary>
		/// Pushes the newly selected interpolation type into the waveform and notifies listeners.
		/// </summary>
		private void Interpolate_OnSelectionChanged_Selected(object sender, SelectionChangedEventArgs e)
		{
			InterpolateValue iv = (InterpolateValue) Interpolate.SelectedItem;

#pragma warning disable 612
			_waveform.SetInterpolate(iv.GetInterpolateType());
			OnValueChanged(EventArgs.Empty);
#pragma warning restore 612			
		}
	}
}
