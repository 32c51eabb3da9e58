using System.ComponentModel;
using System.Runtime.CompilerServices;
using GARVIDEX.TSV.Administrator;
using GARVIDEX.TSV.BusinessLogicComponents;
using log4net;
using ThreadState = System.Threading.ThreadState;

namespace GARVIDEX.TSV.ModuleManagement
{
    using CoreAudioApi;
    using System;
    using System.Threading;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Windows;
    using System.Configuration;
    using System.Windows.Media.Animation;
    using System.Windows.Input;
    using System.Timers;
    using System.Reflection;
    using System.Windows.Threading;
    using Timer = System.Timers.Timer;
    /// <summary>
    ///  Basic module class for generic module.
    /// </summary>
    public abstract class Module
    {
        protected Window _currentWindow = null;
        protected Window _nextWindow = null;
        protected Queue<Window> _windowQueue = new Queue<Window>();
        protected BackgroundWorker _worker;
        protected Timer _resetTimer;

        //Settings
        protected double _screenTimeout;
        protected bool _hideMouse = true;
        protected double _opacityFadeInSpeed;
        protected Duration _animationDuration;
        protected Dispatcher _currentWindowDispatcher;
        protected string _startupWindow;
        protected string _initialScreen;
        protected bool _topmost;

        //GUI supplied objects
        /// <summary>
        /// Interface implementation provided by GUI
        /// </summary>
        public CustomGUIInterface HostInterface;
        /// <summary>
        /// TSV manager created in Init()
        /// </summary>
        public TSVMgr TSV;

        /// <summary>
        /// Represents the current process - used to log memory usage
        /// </summary>
        protected Process proc;

        /// <summary>
        /// Reference to the local admin window.
        /// </summary>
        protected Admin admin;

        /// <summary>
        /// Flag set while the admin window is open.
        /// </summary>
        public bool InAdminMode = false;
        /// <summary>
        /// Shortcut to accessing default Audio Devices.
        /// </summary>
        public MMDevice AudioDevice;

        /// <summary>
        /// Logging Object "Log"
        /// </summary>
        public readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
 
        /// <summary>
        /// Start should be overridden to launch the module
        /// </summary>
        public abstract void Start();


        /// <summary>
        /// Should be overridden for specific Module operation
        /// </summary>
        /// <param name="nextWindow"></param>
        public abstract void DetermineNextWindow(string nextWindow);
        
        /// <summary>
        /// Reads the configuration, starts the module and shows the startup window
        /// </summary>
        /// <param name="customInterface"></param>

        public void Init(CustomGUIInterface customInterface)
        {
            try
            {
                Log.Info("Module::Init()");
                TSV = new TSVMgr();
                Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

                HostInterface = customInterface;

                // Config seconds become milliseconds for the timer, e.g. 60 gives 60000. A missing
                // key converts to 0, which makes the Timer constructor below throw, so Init stops
                // before Start().
                _screenTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["timeoutInSeconds"]) * 1000;
                _hideMouse = Convert.ToBoolean(ConfigurationManager.AppSettings["hideMouse"]);
                _opacityFadeInSpeed = Convert.ToDouble(ConfigurationManager.AppSettings["opacityFadeInSpeed"]);
                _animationDuration = new Duration(TimeSpan.FromSeconds(_opacityFadeInSpeed));

                string topmost = ConfigurationManager.AppSettings.Get("topmost");
                // An absent or empty "topmost" key counts as true; any other value must parse as a
                // boolean or Init fails here.
                _topmost = (string.IsNullOrEmpty(topmost) ? true : Convert.ToBoolean(topmost));

                Log.Info("Configuration Settings:");
                Log.Info("  timeoutInSeconds: " + Convert.ToInt32(ConfigurationManager.AppSettings["timeoutInSeconds"]));
                Log.Info("  opacityFadeInSpeed: " + _opacityFadeInSpeed);
                Log.Info("  hideMouse: " + _hideMouse);
                Log.Info("  topmost: " + _topmost);

                // The timer starts disabled and is only enabled once a window has been shown by
                // FadeInNewWindow.
                _resetTimer = new Timer { Interval = _screenTimeout };
                _resetTimer.Elapsed += resetTimer_Elapsed;
                _resetTimer.Enabled = false;

                proc = Process.GetCurrentProcess();
                

                // Audio setup failing is logged and tolerated, so AudioDevice can stay null for
                // the life of the module.
                try
                {
                    Log.Info("Assigning Audio Device");
                    var devEnum = new MMDeviceEnumerator();
                    AudioDevice = devEnum.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);
                }
                catch (Exception ex)
                {
                    Log.Debug("Failed to set up audio device control library. Win95?", ex);
                }

                // Start() runs before the first navigation, so it is where a subclass must set
                // _startupWindow and _initialScreen.
                Start();

                GotoNextWindow(_startupWindow);
            }
            catch (Exception ex)
            {
                // Any failure during Init is only logged; the caller gets no exception and may be
                // left without a window.
                Log.Error("Caught Exception in Init()", ex);
            }
        }


        /// <summary>
        /// Closes the current window and reopens the startup window.
        /// </summary>
        public void RestartFlash()
        {
            Log.Debug("Module.RestartFlash");
            
            // restart the flash window
            try
            {
                // While the only window is closed, OnMainWindowClose would end the application, so
                // shutdown is made explicit until a new window is shown.
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                _currentWindow.Close();
                _currentWindow = null;

                GotoNextWindow(_startupWindow);

                if (_currentWindow == null || !_currentWindow.IsVisible)
                    throw new InvalidOperationException("The startup window could not be shown.");

                Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
            catch (Exception e)
            {
                // If the startup window cannot be reopened the kiosk has no screen left, so the
                // whole application is shut down.
                Log.Error("Restarting the flash window failed. Attempting to Shutdown to recover", e);
                Shutdown();
            }
        }

        /// <summary>
        /// Very Basic.   Changes Window to next value
        /// </summary>
        /// <param name="nextWindow"></param>
        public void GotoNextWindow(string nextWindow)
        {
            try
            {
                // The subclass must set _nextWindow here; FadeInNewWindow shows whatever it holds.
                DetermineNextWindow(nextWindow);
                FadeInNewWindow();


                if (_currentWindow == null)
                {
                    _currentWindow = _nextWindow;
                    Application.Current.MainWindow = _currentWindow;
                }
                else
                {
                    // MainWindow is moved to the new window before the old one closes so
                    // OnMainWindowClose does not shut the application down.
                    Application.Current.MainWindow = _nextWindow;                               
                    Log.Debug("Closing Current Window");
                    _currentWindow.Close();
                }
                // After the first call both branches leave _currentWindow pointing at the newly
                // shown window.
                _currentWindow = _nextWindow;

                Log.Debug("WorkingSet Usage: " + proc.WorkingSet64 / 1024 + "kb");
                Log.Debug("PagedMemorySize64 Usage: " + proc.PagedSystemMemorySize64 / 1024 + "kb");
                
            }
            catch (Exception e)
            {
                Log.Error("Caught Exception in GotoNextWindow(): " + e.Message, e);
            }
        }

        /// <summary>
        /// Shows the next window and restarts the reset timer
        /// </summary>
        private void FadeInNewWindow()
        {
            try
            {
                // Disabling and re-enabling the timer restarts the idle countdown for each new
                // window.
                _resetTimer.Enabled = false;

                _nextWindow.Opacity = 1;
                _nextWindow.Show();

                if (_hideMouse)
                    _nextWindow.Cursor = Cursors.None;

                _resetTimer.Enabled = true;
            }
            catch (Exception e)
            {
                Log.Error("Caught Exception in FadeInNewWindow(): " + e.Message, e);
            }
        }

        private delegate void ResetToBeginningDelegate();
        private void resetTimer_Elapsed(Object source, ElapsedEventArgs e)
        {
            try
            {
                // The timer fires once per window; FadeInNewWindow re-arms it on the next
                // navigation.
                _resetTimer.Enabled = false;

                // Elapsed runs on a thread-pool thread, so the UI change must be marshalled
                // through the window's dispatcher.
                _currentWindowDispatcher = _currentWindow.Dispatcher;

                _worker = new BackgroundWorker();
                _worker.DoWork += delegate
                {
                    var resetToBeginning = new ResetToBeginningDelegate(ResetUi);
                    _currentWindowDispatcher.BeginInvoke(resetToBeginning);
                };
                _worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in resetTimer_Elapsed(): " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Called by the timeout event when the GUI times out.   Basically returns the UI to the initial screen.
        /// </summary>
        private void ResetUi()
        {
            try
            {
                // If the customer is already on the initial screen nothing changes and the timer
                // stays off until the next navigation.
                if (_currentWindow.Title != _initialScreen)
                    GotoNextWindow(_initialScreen);
            }
            catch (Exception e)
            {
                Log.Error("Caught Exception in ResetUI(): " + e.Message, e);
            }
        }
        /// <summary>
        /// Generic method to all modules to Shutdown.  It does a Thread safe call to DoShutdown();  which is the native .net shutdown call.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                // BeginInvoke lets Shutdown be called from any thread; the shutdown itself runs on
                // the UI thread.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                            new ThreadStart(DoShutdown));
            }
            catch (Exception e)
            {
                Log.Error("Failed to Shutdown", e);
            }
        }

        /// <summary>
        /// Native call to shutdown a .Net application
        /// </summary>
        private void DoShutdown()
        {
            Application.Current.Shutdown();
        }


        /// <summary>
        /// Generic method that launches the configuration window.
        /// Method creates a background thread to launch the form.
        /// </summary>
        public void LaunchAdminWindow()
        {
            // The admin window runs on its own STA thread so it does not block the kiosk's
            // dispatcher. As a background thread it does not keep the process alive.
            Thread t = new Thread(ShowAdmin);
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Called from LaunchAdminWindow()
        /// </summary>
        private void ShowAdmin()
        {
            try
            {
            // These keys must be present and numeric; int.Parse throws otherwise, and the
            // exception is logged and the admin thread ends.
            int screenHeight = int.Parse(
                TSV.CustomMachineSettings.FetchSettingByKey("ScreenHeight", null));
            int screenWidth = int.Parse(
                TSV.CustomMachineSettings.FetchSettingByKey("screenWidth", null));
            int screenYCordnate = int.Parse(
                TSV.CustomMachineSettings.FetchSettingByKey("yScreenCoord", null));
            int screenXCordnate = int.Parse(
                TSV.CustomMachineSettings.FetchSettingByKey("xScreenCoord", null));
            Log.Info("ShowTSVAdmin(w:(" + screenWidth + ")h:(" + screenHeight + ")x:(" + screenXCordnate + ")y:(" + screenYCordnate + ")");
            // InAdminMode is only cleared once the Admin constructor returns, so it covers the
            // time that constructor blocks.
            InAdminMode = true;
            Log.Info("Launching AdminForm");
            Admin adminForm = new Admin(this, screenWidth, screenHeight, screenXCordnate, screenYCordnate);
            Log.Info("AdminForm Closed");
            InAdminMode = false;
            }
            catch (Exception e)
            {
                InAdminMode = false;
                Log.Error("Caught Exception in ShowAdmin(): " + e.Message, e);
            }

        }
    }
    
}
