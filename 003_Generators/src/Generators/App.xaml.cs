/*
 * Starts and stops the application and persists its configuration. Startup forces software
 * rendering, upgrades user settings when the assembly version changes, initialises the file mapper
 * cache and then creates the device manager; exit disposes the two in the reverse order.
 * LoadConfig and SaveConfig move one sub-bundle per generator type, plus one for the main window,
 * between a shared bundle and a file under the local application data folder unless a path is
 * given. Unhandled dispatcher exceptions are logged and shown in a queued error dialog instead of
 * ending the process.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Generators.Configuration;
using Generators.Device;
using Generators.Properties;
using Generators.View;
using Libraries.Signals;

namespace Generators
{
	public partial class App : Application
	{
		/// <summary>
		/// Shared by LoadConfig and SaveConfig; starts empty so a null result from Bundle.Load
		/// still leaves a usable bundle.
		/// </summary>
		private Bundle _config = new Bundle();

		public DeviceManager DeviceManager { get; private set; }

		public static App CurrentApp => Current as App;

		public new MainWindow MainWindow => base.MainWindow as MainWindow;

		private void App_OnStartup(object sender, StartupEventArgs e)
		{
			RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

			UpdateSettings();

			// The cache is ready before the device manager exists, and App_OnExit disposes it only
			// after the device manager.
			FileMapperCache.Inst.Init();
			DeviceManager = new DeviceManager();
		}

		private void App_OnExit(object sender, ExitEventArgs e)
		{
			DeviceManager.Dispose();
			FileMapperCache.Inst.Dispose();
		}

		public static void BackgroundInvoke(Action target)
		{
			Current.Dispatcher?.BeginInvoke(DispatcherPriority.Background, target);
		}

		public static void BackgroundInvokeWaitResult(Action target)
		{
			// Unlike BackgroundInvoke, this waits until the queued action has run; with no
			// dispatcher nothing is queued and nothing waits.
			Current.Dispatcher?.BeginInvoke(DispatcherPriority.Background, target).Wait();
		}

		private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			// Marking it handled keeps the application running; the dialog is queued so it opens
			// after this handler returns.
			e.Handled = true;
			ApplicationLog.Error("Unhandled exception", e.Exception);

			BackgroundInvoke(() => new ErrorDialog { Text = e.Exception.ToString() }.ShowDialog());
		}

		private void UpdateSettings()
		{
			try
			{
				string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				// Settings.Upgrade copies values from the previous version's settings, so it runs
				// once per new assembly version, and App_Version records the version that last did
				// it.
				if (Settings.Default.App_Version != version)
				{
					Settings.Default.Upgrade();
					Settings.Default.App_Version = version;
					Settings.Default.Save();
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.Error("Settings update failed", ex);
			}
		}

		public void LoadConfig(string fileName = null)
		{
			// Stays true only for a caller-supplied file, so only those failures show a dialog;
			// failures on the default file are just logged.
			bool ignoreError = true;
			try
			{
				if (string.IsNullOrEmpty(fileName))
				{
					ignoreError = false;
					string config = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
					string subDir = System.IO.Path.Combine(config, Assembly.GetExecutingAssembly().GetName().Name);
					fileName = System.IO.Path.Combine(subDir, Generators.Properties.Resources.App_ConfigFile);
				}

				// A null result keeps the bundle already held.
				_config = Bundle.Load(fileName) ?? _config;

				foreach (Generator generator in DeviceManager.Generators)
				{
					if (generator.Disposed == false)
					{
						// Each live generator reads the sub-bundle named after its Type; disposed
						// generators are skipped.
						generator.LoadSettings(_config.GetBundle(generator.Type.ToString()));
					}
				}

				MainWindow?.LoadSettings(_config.GetBundle(nameof(MainWindow)));
			}
			catch (Exception ex)
			{
				ApplicationLog.Error("Failed to load config", ex);

				if (ignoreError)
				{
					BackgroundInvoke(() => new ErrorDialog { Text = ex.ToString() }.ShowDialog());
				}
			}
		}

		public void SaveConfig(string fileName = null)
		{
			try
			{
				if (string.IsNullOrEmpty(fileName))
				{
					string config = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
					string subDir = System.IO.Path.Combine(config, Assembly.GetExecutingAssembly().GetName().Name);
					// Only saving creates the folder, since writing the file needs it to exist.
					System.IO.Directory.CreateDirectory(subDir);
					fileName = System.IO.Path.Combine(subDir, Generators.Properties.Resources.App_ConfigFile);
				}

				foreach (Generator generator in DeviceManager.Generators)
				{
					if (generator.Disposed == false)
					{
						generator.SaveSettings(_config.GetBundle(generator.Type.ToString()));
					}
				}

				MainWindow?.SaveSettings(_config.GetBundle(nameof(MainWindow)));

				_config.Save(fileName);
			}
			catch (Exception ex)
			{
				ApplicationLog.Error("Failed to save config", ex);
				// Shown directly rather than queued, so it blocks the caller until dismissed.
				new ErrorDialog { Text = ex.ToString() }.ShowDialog();
			}
		}

		/// <summary>
		/// Typed form of Enum.GetValues; for example GetEnumValues&lt;DayOfWeek&gt;() returns the
		/// seven DayOfWeek values.
		/// </summary>
		public static TEnum[] GetEnumValues<TEnum>() where TEnum : struct => (TEnum[])Enum.GetValues(typeof(TEnum));
	}
}
