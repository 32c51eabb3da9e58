/*
 * Hosts the WinForms USBDriveWatcher inside a WindowsFormsHost placed in the XAML grid
 * USBInsertGrid and relays its drive-list changes to WPF subscribers. On each change notification
 * it copies the watcher's DriveList reference into its own field, then raises its own
 * DriveListChanged event. If building the host or watcher throws, the error is logged and the
 * control raises no events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Interaction logic for WPFUSBDriveWatcher.xaml
    /// </summary>
    public partial class WPFUSBDriveWatcher : UserControl
    {
        #region class static variables
        
        public static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region class instance variables

        /// <summary>
        /// Hardware device class for USBDriveWatcher
        /// </summary>
        readonly USBDriveWatcher _usb;
        
        /// <summary>
        /// This stays null until the watcher's first change notification.
        /// </summary>
        List<string> _driveList;

        #endregion

        #region event handlers and delegates

        public delegate void DriveListChangedHandler();
        public event DriveListChangedHandler DriveListChanged;

        #endregion

        /// <summary>
        /// Returns the driveList perview
        /// </summary>
        public List<string> DriveList
        {
            get { return _driveList; }
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        public WPFUSBDriveWatcher()
        {
            // This must run first, because USBInsertGrid is created by the XAML initialization.
            InitializeComponent();
            Log.Info("WPFUSBDriveWatcher()");

            log4net.Config.XmlConfigurator.Configure();

            try
            {
                System.Windows.Forms.Integration.WindowsFormsHost host = new System.Windows.Forms.Integration.WindowsFormsHost();
                _usb = new USBDriveWatcher();
                host.Child = _usb;
                USBInsertGrid.Children.Add(host);

                _usb.DriveListChanged += new USBDriveWatcher.DriveListChangedHandler(usb_DriveListChanged);

            }
            catch (Exception Ex)
            {
                Log.Error("Caught Error initializing USBInsert: " + Ex.Message, Ex);
            }
        }

        private void usb_DriveListChanged()
        {
            // The field is updated before the event is raised, so subscribers reading DriveList
            // see the new list.
            _driveList = _usb.DriveList;

            try
            {
                // If there are subscribers, then call them
                if (DriveListChanged != null)
                {
                    DriveListChanged();
                }
                else
                {
                    Log.Debug("... No one to tell");
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by subscribers are logged and do not propagate back into the
                // watcher.
                Log.Error("Caught Exception in usb_DriveListChanged: " + ex.Message, ex);
            }
        }
    }
}
