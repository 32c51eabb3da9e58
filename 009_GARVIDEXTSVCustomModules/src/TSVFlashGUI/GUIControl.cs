/*
 * Module that sets up the application's windows. Start registers the assembly's name, version and
 * linker timestamp with the component manager. It then sets the main window as both the startup
 * and the initial screen, and starts a background worker that checks _bDone every 10 ms.
 * DetermineNextWindow builds the window for a requested screen name. Exit clears the heartbeat
 * setting before shutting down.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;
using Module = GARVIDEX.TSV.ModuleManagement.Module;

namespace GARVIDEX.TSV.CustomModules.TSVFlashGUI
{
	using System.ComponentModel;

	public class GUIControl : Module
	{
		private readonly bool _bDone = false;
		private BackgroundWorker _bgrdWorker = null;

		protected int UiWritten1 = 0;
		protected int UiWritten2 = 0;

		public override void Start()
		{
			Assembly currentAssembly = Assembly.GetExecutingAssembly();
			TSV.ComponentMgr.Register(currentAssembly.GetName().Name,
									  currentAssembly.GetName().Version.ToString(),
									  AppInfo.RetrieveLinkerTimestamp(currentAssembly.Location).ToString(CultureInfo.CurrentCulture));

			this._bgrdWorker = new BackgroundWorker();

			this._startupWindow = Screens.MainWindow;
           
			this._initialScreen = Screens.MainWindow;

			this._bgrdWorker.DoWork += (param0, param1) =>
				{
					while (!this._bDone)
					{
						System.Threading.Thread.Sleep(10);
					}
				};

			this._bgrdWorker.RunWorkerAsync();

 		}

		/// <summary>
		/// Only Screens.MainWindow is handled. Any other name, ConfigWindow included, leaves
		/// _nextWindow as it was.
		/// </summary>
		public override void DetermineNextWindow(string nextWindow)
		{
			Log.Info("Determining next window[" + nextWindow + "]");
			switch (nextWindow)
			{
				case Screens.MainWindow: _nextWindow = new MainWindow(this) { AllowsTransparency = false }; break;
			}
		}

		public bool Topmost
		{
			get { return _topmost; }
		}

		public void Exit()
		{
			Log.Info("Exit()");
			TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("heartbeatTimer", "");

			Shutdown();
		}
	}
}
