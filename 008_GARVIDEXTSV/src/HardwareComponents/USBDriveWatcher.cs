/*
 * Tracks the drive letters of volumes that Windows reports as attached, by watching device-change
 * messages sent to this Windows Forms control's window. On each volume arrival or removal, WndProc
 * reads the broadcast structure and turns its unit mask into a letter with UnitName. It then adds
 * that letter to DriveList or removes it, and raises DriveListChanged. Every message, handled or
 * not, goes on to the base handler. Messages arrive only once the control's window handle exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
	public class USBDriveWatcher: UserControl
    {
        public static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Mirrors the Windows volume broadcast layout: size, device type, a reserved field, then
        /// the unit mask, whose bits stand for drive letters with A in bit 0.
        /// </summary>
        public struct DEV_BROADCAST_VOLUME
		{
			public int dbcv_size;
			public int dbcv_devicetype;
			public int dbcv_reserved;
			public int dbcv_unitmask;
		}
		
		/// <summary>
		/// Filled only by arrivals seen while this control exists, so volumes already present at
		/// start are not listed. Arrivals are added without a duplicate check.
		/// </summary>
		private readonly List<string> _driveList = new List<string>();
		
		public List<string> DriveList
		{
			// Returns the live list, so callers see later changes and can also alter it.
			get { return _driveList; }
		}
		
		public delegate void DriveListChangedHandler();
		public event DriveListChangedHandler DriveListChanged;

		public USBDriveWatcher()
		{
			log4net.Config.XmlConfigurator.Configure();
			Log.Debug("::USBDriveWatcher()");

			try
			{
				//
				// Required for Windows Form Designer support
				//
				InitializeComponent();
			}
			catch(Exception exception)
			{
                Log.Error("Caught Exception in USBDriveWatcher():" + exception.Message, exception);
			}
		}
		
		protected virtual void OnDriveListChanged()
		{
			Log.Debug("OnDriveChanged()");
			try
			{
				// Handlers run during message handling in WndProc. An exception from any of them
				// is logged here and does not reach WndProc.
				if(DriveListChanged != null)
				{
					DriveListChanged();
				}
				else 
				{
					Log.Debug("... No one to tell");
				}
			}
			catch(Exception exception) 
			{
				Log.Error("Caught Exception in OnDriveChanged: " + exception.Message, exception);
			}
		}
		
		protected override void WndProc(ref Message m)
		{
            Log.Info("WndProc()");
            Log.Info("Drive info changed");
            const int wmDevicechange = 0x219;

            if (m.Msg == wmDevicechange)
            {
                int wParam = m.WParam.ToInt32();
                const int dbtDevicearrival = 0x8000;

                if (wParam == dbtDevicearrival)
                {
                    // Reads the device-type field at byte offset 4 before reading the full
                    // structure. Type 2 is the volume type this structure matches, and other
                    // device types are ignored.
                    int devType = Marshal.ReadInt32(m.LParam, 4);
                    if (devType == 2)
                    {
                        Log.Info("Drive info changed");
                        var vol = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_VOLUME));

                        try
                        {
                            // A failure here is logged, and DriveListChanged is still raised
                            // below.
                            _driveList.Add(UnitName(vol.dbcv_unitmask).ToString());
                        }
                        catch (Exception exception)
                        {
                            Log.Error("Caught Exception in WndProc: " + exception.Message, exception);
                        }
                        OnDriveListChanged();
                    }
                }
                else
                {
                    const int dbtDeviceremovecomplete = 0x8004;
                    if (wParam == dbtDeviceremovecomplete)
                    {
                        int devType = Marshal.ReadInt32(m.LParam, 4);
                        if (devType == 2)
                        {
                            var vol = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_VOLUME));

                            try
                            {
                                // List.Remove drops only the first matching letter and does
                                // nothing if the letter is absent.
                                _driveList.Remove(UnitName(vol.dbcv_unitmask).ToString());
                            }
                            catch (Exception exception)
                            {
                                Log.Error("Caught Exception in WndProc: " + exception.Message, exception);
                            }
                            OnDriveListChanged();
                        }
                    }
                }
            }
            // Called for every message so the control's normal handling still runs.
            base.WndProc(ref m);
		}
		
		private static char UnitName(int unitmask)
		{
			char[] driveLetters = {'A','B','C','D','E','F','G','H','I','J','K','L','M','N','O','P','Q','R','S','T','U','V','W','X','Y','Z'};
	        // Counts false bits from the lowest bit up, which gives the index of the lowest set
	        // bit; for example, mask 0x10 gives 4, so 'E'. Only that lowest letter is returned
	        // when several bits are set. A zero mask gives 32, which is past the array's end and
	        // throws.
	        var bitarray = new BitArray(BitConverter.GetBytes(unitmask));
	        int count = bitarray.Cast<Boolean>().TakeWhile(var => !var).Count();
	        return driveLetters[count];
		}

		protected override void Dispose(bool disposing)
		{
			// The designer container is disposed only on an explicit Dispose, and then the base
			// class releases the window.
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		// Required method for Designer support - do not modify
		// the contents of this method with the code editor
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		private void InitializeComponent()
		{
			this.components = new Container();
			this.AutoScaleMode = AutoScaleMode.Font;
		}
		#endregion
		
	} 
}
