using System;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TelveVan 
{
	/// <summary>
	/// Class wraps all data and functionality necessary to use the retail library functions. Specifically: Initialize
    /// PINpad-port(s), SwipeKeyBoard, MiniMICR-port and POSPrinter. Repeatedly instantiate your retail-classes with that single
    /// object instead of initializing each of these separately. Data that you want to save with CPOSConfiguration.Save() and 
    /// read back with CPOSConfiguration.Load() should best be stored in the public class CSettings, which implicitly gets serialized
    /// and deserialized when Save() and Load() are called. CPOSConfiguration also has helper functions to detect where corresponding
    /// hardware is present during Init(); to test whether all settings are OK with Test(); or to read the swipe device's track 2 data
    /// with ReadTrackTwoData(). PINpad and MiniMICR connections are closed in Dispose().
	/// </summary>
	public sealed class CPOSConfiguration : IDisposable
	{
		//Internal Objects
		internal CPPApiObj SwipePINPadObj;
		private SJMiniMicr SwipeMiniMicrObj;
		private CPOSPrinter POSPrinterObj;
		private SJEncrypter encrypter;

		//Public __ThreadSafe__
		public CSettings Settings = new CSettings();

		//Instance-Variables
		private bool disposed = false;
		internal bool IsProduction = false;
		internal string HtmlSerialCredit;
		internal string HtmlSerialDebit;
		internal string DeveloperSerialCredit;
		internal string DeveloperSerialDebit;

		//Structs
        /// <summary>
        /// Where all data that needs to be saved across multiple runs of the application belongs.
        /// </summary>
		[Serializable]
		public sealed class CSettings
		{
			public CAuthorize.LANGUAGE_TYPES LanguageType;
            /// <summary>
            /// The defaults below apply when no saved settings have been loaded.
            /// </summary>
            public bool SwipeKeyboardPresent = true;
            /// <summary>
            /// 0 means detect, and a negative value means disabled or not found.
            /// </summary>
            public int SwipePINPadPortNumber = 0;
            public int SwipePINPadPortBaudRate = 0;
            public int SwipePINPadPortDataBits = 0;
            public SwipePINPadPortParities SwipePINPadPortParity = SwipePINPadPortParities.detect;
            public int SwipeMiniMicrPortNumber = 0;
            /// <summary>
            /// "detect" uses the default printer, and an empty string disables the printer.
            /// </summary>
            public string POSPrinterName = "detect";
            public bool POSPrinterDirect = false;
            /// <summary>
            /// The splash messages in this file are shown only when this level is 0 or more. A
            /// negative value hides them all.
            /// </summary>
            public int EnableSplashWindowLevel = 3;
            public bool EnableChangeCursor = true;
            public bool EnableReversals = true;
            public SWIPE_DEVICES SwipeDevice = SWIPE_DEVICES.PINPAD;
            public string MerchantNameAddress = "";

            private MemoryStream ToMS()
            { 
                // XmlSerializer writes the public fields, so any field added to CSettings is saved
                // and loaded, and it needs a public parameterless constructor.
                XmlSerializer serializer = new XmlSerializer(GetType());
                MemoryStream MS = new MemoryStream();
                serializer.Serialize(MS, this);
                // The stream is rewound so the readers below start at the beginning of the XML.
                MS.Position = 0;
                return MS;            
            }
            //Returns the fields as XML text
            public override string ToString()
            {
                StreamReader MSreader = new StreamReader(ToMS());
                return MSreader.ReadToEnd();
            }
            //Returns the fields as an XML document
            public XmlDocument ToXml()
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ToMS());
                return doc;
            }
		}

		//Enums
		public enum OPTIONS : int
		{
			PINPAD,   
			SWIPEKEYBOARD,
			MINIMICR, 
			EXTERNALDATA,
			POSPRINTER
		}
		/// <summary>
		/// This shares its first four values with OPTIONS, so the two line up by number.
		/// </summary>
		public enum SWIPE_DEVICES : int
		{
			PINPAD,
			SWIPEKEYBOARD,
			MINIMICR ,
			EXTERNALDATA
		}
        /// <summary>
        /// detect (-1) tries both 7 data bits with even parity and 8 data bits with no parity. The
        /// other values are passed to the serial layer as they are.
        /// </summary>
        public enum SwipePINPadPortParities : int {detect = -1, none = 0, odd = 1, even = 2, mark = 3, space = 4};

		//Functions
        /// <summary>
        /// Init CPOSConfiguration with standard external data file where custom data will be saved in.
        /// </summary>
		public CPOSConfiguration()
            : this(@"c:\TelveVanConfig.bin")
        {
        }
		
        /// <summary>
        /// Init CPOSConfiguration with custom external data file where custom data will be saved in.
        /// </summary>
        /// <param name="configfile">file to store external data that needs to be in file for instance for POSPrinter detection</param>
		public CPOSConfiguration(string configfile)
		{
            // The settings file given here is the one Load and Save read and write.
            encrypter = new SJEncrypter(configfile, 2u, Encoding.ASCII.GetBytes("<ENCRYPTION-KEY>"), Encoding.ASCII.GetBytes("<ENCRYPTION-KEY>"), false);
            SJLogger.strWrite(1);
            SJLogger.strWrite(1);
            SJLogger.strWrite(1);
            SJLogger.strWrite(1, "CPOSConfiguration object created");
        }

        /// <summary>
        /// Give serial-area and debit-serial to be used when accessing the retail API. Until
        /// this is explicitly called, debug-serial-numbers are used. CPOSConfiguration recognizes what is
        /// what (Debit vs Credit & Test vs Production) and when it is appropriate to use a given serial. 
        /// For Testing, setting Debug to false, but omitting the Serial-strings means to use the 
        /// default-debug-numbers but to simulate a production environment.
        /// </summary>
        /// <param name="htmlSerialCredit">Html-Serial for credit-transactions; "" resets to null, <code>null</code> keeps the current value</param>
        /// <param name="htmlSerialDebit">Html-Serial for debit-transactions; "" resets to null, <code>null</code> keeps the current value</param>
        /// <param name="developerSerialCredit">Developer-Serial for credit-transactions; "" resets to null, <code>null</code> keeps the current value</param>
        /// <param name="developerSerialDebit">Developer-Serial for debit-transactions; "" resets to null, <code>null</code> keeps the current value</param>
        /// <param name="isProduction">Whether this is a production environment(<code>true</code>) or a testing environment(<code>false</code>)</param>
        /// <returns>Number of provided serials that were invalid, 0 on success</returns>
        public uint LoadSerialNumbers(string htmlSerialCredit, string htmlSerialDebit, string developerSerialCredit, string developerSerialDebit, bool isProduction)
        {
            uint failCount = 0;
            // An empty string clears the stored serial and a null keeps it. Any other value is
            // stored only if it validates, and otherwise only adds to the failure count.
            if (htmlSerialCredit == "")
                HtmlSerialCredit = null;
            else if(htmlSerialCredit != null)
            {
                if (RetailLib.ValidHtmlSerial(htmlSerialCredit))
                    HtmlSerialCredit = htmlSerialCredit;
                else
                    failCount++;
            }
            if (htmlSerialDebit == "")
                HtmlSerialDebit = null;
            else if (htmlSerialDebit != null)
            {
                if (RetailLib.ValidHtmlSerial(htmlSerialDebit))
                    HtmlSerialDebit = htmlSerialDebit;
                else
                    failCount++;
            }
            if (developerSerialCredit == "")
                DeveloperSerialCredit = null;
            else if (developerSerialCredit != null)
            {
                if (RetailLib.ValidDeveloperSerial(developerSerialCredit))
                    DeveloperSerialCredit = developerSerialCredit;
                else
                    failCount++;
            }
            if (developerSerialDebit == "")
                DeveloperSerialDebit = null;
            else if (developerSerialDebit != null)
            {
                if (RetailLib.ValidDeveloperSerial(developerSerialDebit))
                    DeveloperSerialDebit = developerSerialDebit;
                else
                    failCount++;
            }
            // The environment flag is set even when some of the serials were rejected.
            IsProduction = isProduction;
            return failCount;
        }

        /// <summary>
        /// Call this to release internal objects that hold on to resources(i.e. serial-ports) 
        /// </summary>
		public void Dispose()
		{
            Dispose(true);
		}
		
        /// <summary>
        /// Custom Implementation of the IDisposable interface
        /// </summary>
        /// <param name="disposing">Whether dispose is called by the object itself or by the user</param>
		private void Dispose(bool disposing)
		{
			// Devices are closed only once. Repeated calls do nothing.
			if(!this.disposed)
			{
                // One splash window is used for both close messages. It is closed at the end even
                // when no device was open.
                SJSplashWindow sw = new SJSplashWindow();
                // IsAvailable for the PINpad waits until the device is ready, so Dispose can block
                // here before it closes the port.
                if (this.IsAvailable( CPOSConfiguration.OPTIONS.MINIMICR ))
                {
                    if (Settings.EnableSplashWindowLevel >= 0)
                        sw.Say(0, "Closing MiniMICR connection, please wait...");
                    SwipeMiniMicrObj.Close();
                }
                if (this.IsAvailable( CPOSConfiguration.OPTIONS.PINPAD ))
                {
                    if (Settings.EnableSplashWindowLevel >= 0)
                        sw.Say(0, "Closing PINpad connection, please wait...");
                    SwipePINPadObj.Close();
                }
                sw.Close();
			}
			this.disposed = true;
		}

        /// <summary>
        /// Initializes a peripheral or external device on its own. For the PINpad or the PosPrinter, automatic detection and setting of port numbers and settings is available.
        /// If you choose detection mode, communication-parameters are first probed with specified port numbers. If they're responsive, they are stored. You should
        /// use detection mode for setup. For detection-mode to work with the PINpad, it should be connected and turned on. For the POSPrinter, the printer has to be
        /// installed in the system under some name. For normal usage, use automatic detection mode, if nothing is found during detection, resort to using settings 
        /// stored from detection sessions, otherwise assume that hardware is not available, but keep running anyway.
        /// </summary>
        /// <param name="option">Device to initialize and set up</param>
        /// <param name="detectAndSet">true: Find correct settings for option while attempting to connect, discard currently set values for option; false: Use values for option for settings currently present in instance of CPOSConfiguration</param>
        /// <returns>true if the device is usable or not requested, false otherwise</returns>
		public bool Init( OPTIONS option, bool detectAndSet )
		{
            switch(option)
            {
                case OPTIONS.PINPAD:
                    {
                        bool detected = false;

                        //Open splash window with some text
                        SJSplashWindow initSW = new SJSplashWindow();
                        // The old connection is closed before probing, so the same port can be
                        // opened again.
                        if (IsAvailable(option))
                        {
                            if (Settings.EnableSplashWindowLevel >= 0)
                                initSW.Say(0, "Closing PINpad connection, please wait...");
                            SwipePINPadObj.Close();
                        }
                        SwipePINPadObj = null;

                        // Port 0 means scan COM1 to COM9, and 1 to 9 means use only that port. A
                        // negative value (set after a failed detection) or anything above 9 skips
                        // the PINpad entirely, and Init then returns false.
                        if (Settings.SwipePINPadPortNumber >= 0 && Settings.SwipePINPadPortNumber <= 9)
                        {
                            if (Settings.EnableSplashWindowLevel >= 0)
                                initSW.Say(0, "Opening/Initializing PINpad, please wait...");

                            //COM ports, most common first
                            foreach (int comPortNum in (Settings.SwipePINPadPortNumber <= 0 ? new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 } : new int[] { Settings.SwipePINPadPortNumber }))
                            {
                                // Set when a port cannot be opened. Probing then stops trying baud
                                // rates and data bits on that port and moves on to the next port,
                                // because another setting will not make a held port open.
                                bool foundBusyPinPad = false;

                                //PINpad supports these baud rates, listed in an order most probable to occur
                                foreach (int baudRate in (Settings.SwipePINPadPortBaudRate <= 0 ? new int[] { 19200, 9600, 1200, 2400, 4800 } : new int[] { Settings.SwipePINPadPortBaudRate }))
                                {
                                    //Base datasize off explicit value or parity: no parity for 8, parity for 7 (defaults to 8);
                                    int dataSize = Settings.SwipePINPadPortDataBits;
                                    // Zero data bits means "derive from parity": none gives 8, an
                                    // explicit parity gives 7, and detect leaves 0 so both 7 and 8
                                    // are probed below.
                                    if (dataSize == 0)
                                    {
                                        if (Settings.SwipePINPadPortParity == SwipePINPadPortParities.none)
                                            dataSize = 8;
                                        else if (Settings.SwipePINPadPortParity != SwipePINPadPortParities.detect)
                                            dataSize = 7;
                                    }
                                    // With detected parity, 7 data bits are probed first, then 8.
                                    // For example, with port, baud and data bits all 0 and parity
                                    // detect, up to 9 ports x 5 baud rates x 2 data-bit sizes = 90
                                    // attempts run.
                                    foreach (int dataBits in (dataSize <= 0 ? new int[] { 7, 8 } : new int[] { dataSize }))
                                    {
                                        //Parity: Settings make 8 datasize none, else derive from datasize
                                        if (Settings.SwipePINPadPortParity == SwipePINPadPortParities.detect)
                                            if (dataBits == 7)
                                                CPPApiObj.m_objSettings.parity = CPPSerial.IPPSerial.Parity.even;
                                            else
                                                CPPApiObj.m_objSettings.parity = CPPSerial.IPPSerial.Parity.none;
                                        else
                                            CPPApiObj.m_objSettings.parity = (CPPSerial.IPPSerial.Parity)Settings.SwipePINPadPortParity;
                                        // These serial parameters live in a static member of
                                        // CPPApiObj, not in the instance, so they must be set
                                        // before the CPPApiObj below is created and opened.
                                        CPPApiObj.m_objSettings.baudRate = baudRate;
                                        CPPApiObj.m_objSettings.dataBits = dataBits;
                                        
                                        //Init COM Port
                                        SwipePINPadObj = new CPPApiObj("c:\\TelveVanSequence.txt");
                                        SwipePINPadObj.SerialPort = comPortNum;
                                        if (Settings.EnableSplashWindowLevel >= 0)
                                            initSW.Add(0, ".");
                                        SJLogger.strWrite(4, "Probing COM" + SwipePINPadObj.SerialPort + " at " + CPPApiObj.m_objSettings.baudRate + " " + CPPApiObj.m_objSettings.dataBits + CPPApiObj.m_objSettings.parity.ToString());
                                        if (SwipePINPadObj.Open())
                                        {
                                            // Only a reply of 1 counts as a found PINpad. Any
                                            // other reply closes the port and probing continues
                                            // with the next combination.
                                            if (SwipePINPadObj.InitializePinPad(200) == 1)
                                            {
                                                detected = true;
                                                SJLogger.strWrite(2, "Found PINpad on COM" + SwipePINPadObj.SerialPort + " at " + CPPApiObj.m_objSettings.baudRate + " " + CPPApiObj.m_objSettings.dataBits + CPPApiObj.m_objSettings.parity.ToString());
                                            }
                                            else
                                            {
                                                SwipePINPadObj.Close();
                                            }
                                        }
                                        else
                                        {
                                            SJLogger.strWrite(4, "Failed to open port - skipping");
                                            foundBusyPinPad = true; //Other program may hold it right now or the detection itself may failed
                                            SwipePINPadObj.Close();
                                        }
                                        // Either a found PINpad or a port that will not open ends
                                        // the data-bits loop for this baud rate.
                                        if (detected == true || foundBusyPinPad == true)
                                            break;
                                    }

                                    //Probing successful?
                                    if (detected == true || foundBusyPinPad == true)
                                        break;
                                }

                                //Probing successful?
                                if (detected == true)
                                    break;
                            }
                            if (detected == true)	//Set the same port, if we wanted to
                            {
                                if (Settings.EnableSplashWindowLevel >= 0)
                                    initSW.Say(0, "PINpad initialized, COM port " + SwipePINPadObj.SerialPort);
                                if (detectAndSet == true)
                                {
                                    Settings.SwipePINPadPortNumber = SwipePINPadObj.SerialPort;
                                    Settings.SwipePINPadPortBaudRate = CPPApiObj.m_objSettings.baudRate;
                                    Settings.SwipePINPadPortParity = (SwipePINPadPortParities)CPPApiObj.m_objSettings.parity;
                                    Settings.SwipePINPadPortDataBits = CPPApiObj.m_objSettings.dataBits;
                                }
                            }
                            else                        
                            {	//probing unsuccessful...
                                // The failure message is shown only when every serial parameter
                                // was given explicitly, so a failed automatic scan stays silent.
                                if (Settings.EnableSplashWindowLevel >= 0 && Settings.SwipePINPadPortNumber != 0 && Settings.SwipePINPadPortBaudRate != 0 && Settings.SwipePINPadPortDataBits != 0 && Settings.SwipePINPadPortParity != SwipePINPadPortParities.detect)
                                    initSW.Say(3000, "PINpad initialization on port" + (Settings.SwipePINPadPortNumber == 0 ? "s 1-4" : " " + Settings.SwipePINPadPortNumber) + " failed, please check the connection and port settings");
                                if (detectAndSet == true)
                                    Settings.SwipePINPadPortNumber = -1;
                                // A null object is what makes IsAvailable and the return below
                                // report the PINpad as missing.
                                SwipePINPadObj = null;
                            }
                        }  //else requested to unset so ignore
                        initSW.SoftClose();
                        if(SwipePINPadObj != null)
                            return true;
                        return false;
                    }
                case OPTIONS.SWIPEKEYBOARD:
                    // Nothing is opened for the swipe keyboard. Its presence is simply what the
                    // settings say.
                    return Settings.SwipeKeyboardPresent;
                case OPTIONS.MINIMICR:
                    {
                        SJSplashWindow initSW = new SJSplashWindow();
                        if (SwipeMiniMicrObj != null)
                        {
                            if (Settings.EnableSplashWindowLevel >= 0)
                                initSW.Say(0, "Closing MiniMICR connection, please wait...");
                            SwipeMiniMicrObj.Close();
                        }
                        SwipeMiniMicrObj = null;
                        // A negative port number skips the MiniMICR. Init then returns true,
                        // because no device was requested.
                        if (Settings.SwipeMiniMicrPortNumber >= 0)
                        {
                            if (Settings.EnableSplashWindowLevel >= 0)
                                initSW.Say(0, "Opening/Initializing MiniMicr, please wait...");
                            SwipeMiniMicrObj = new SJMiniMicr();
                            try
                            {
                                // The port number is cast to uint. The setting is only read back
                                // from SwipeMiniMicrObj.PortNumber on success.
                                SwipeMiniMicrObj.Open((uint)Settings.SwipeMiniMicrPortNumber);
                                if (Settings.EnableSplashWindowLevel >= 0)
                                    initSW.Say(0, "MiniMicr initialized, COM port " + SwipeMiniMicrObj.PortNumber);
                                if (detectAndSet == true)
                                    Settings.SwipeMiniMicrPortNumber = (int)(SwipeMiniMicrObj.PortNumber);
                            }
                            catch (Exception)
                            {	//exception means no COM port
                                // No message is shown when the port number is 0, so only a failure
                                // on an explicit port is reported.
                                if (Settings.EnableSplashWindowLevel >= 0 && Settings.SwipeMiniMicrPortNumber != 0)
                                    initSW.Say(3000, "MiniMicr initialization on port" + (Settings.SwipeMiniMicrPortNumber == 0 ? "s 1-9" : " " + Settings.SwipeMiniMicrPortNumber) + " failed, please check the connection");
                                SwipeMiniMicrObj = null;
                                if (detectAndSet == true)
                                    Settings.SwipeMiniMicrPortNumber = -1;
                            }
                            initSW.SoftClose();
                        }
                        else
                        {
                            initSW.SoftClose();
                            return true;					//requested to unset, so ok
                        }
                        if (SwipeMiniMicrObj != null)
                            return true;
                        return false;
                    }
                case OPTIONS.EXTERNALDATA:
                        return true;
                case OPTIONS.POSPRINTER:
                    {
                        POSPrinterObj = null;
                        // An empty printer name means no printer was requested, and that case
                        // counts as success.
                        if (Settings.POSPrinterName != "")
                        {
                            SJSplashWindow otherSW = new SJSplashWindow();
                            CPOSPrinter.PrintMethod tmpPrintMethod = Settings.POSPrinterDirect ? CPOSPrinter.PrintMethod.Direct : CPOSPrinter.PrintMethod.Draw;
                            string tmpPrinterName = Settings.POSPrinterName;
                            try
                            {
                                // "detect" selects the system's default printer. The print method
                                // still comes from POSPrinterDirect.
                                if (tmpPrinterName == "detect")
                                {
                                    tmpPrinterName = (new System.Drawing.Printing.PrintDocument()).PrinterSettings.PrinterName;
                                    tmpPrintMethod = Settings.POSPrinterDirect ? CPOSPrinter.PrintMethod.Direct : CPOSPrinter.PrintMethod.Draw;
                                }
                                if (Settings.EnableSplashWindowLevel >= 0)
                                    otherSW.Say(0, "Opening " + Settings.POSPrinterName + " for " + tmpPrintMethod.ToString() + " method printing...");
                                POSPrinterObj = new CPOSPrinter(tmpPrintMethod, tmpPrinterName);
                                // Only in detect-and-set mode is the resolved printer name stored,
                                // replacing "detect" with the real name.
                                if (detectAndSet == true)
                                {
                                    Settings.POSPrinterName = tmpPrinterName;
                                    Settings.POSPrinterDirect = (tmpPrintMethod == CPOSPrinter.PrintMethod.Direct);
                                }
                            }
                            catch (Exception e)
                            {
                                if (Settings.EnableSplashWindowLevel >= 0)
                                    otherSW.Say(3000, "Opening POSPRINTER failed with '" + e.Message + "'");
                                POSPrinterObj = null;
                                if (detectAndSet == true)
                                    Settings.POSPrinterName = "";
                            }
                            otherSW.SoftClose();
                        }
                        else
                            return true;	//not requested
                        if (POSPrinterObj != null)
                            return true;
                        return false;
                    }
            }
            return false;
		}
        /// <summary>
        /// As Init For All enabled settings.
        /// </summary>
        /// <param name="detectAndSet">true: Find correct settings for option while attempting to connect, discard currently set values for option; false: Use values for option for settings currently present in instance of CPOSConfiguration</param>
        /// <returns>true on success, false otherwise.</returns>
		public bool Init(bool detectAndSet)
		{
			bool ret = true;
			// Every option is initialized even after one fails. The result is false if any single
			// option failed.
			foreach (OPTIONS tmpOption in Enum.GetValues(typeof(OPTIONS)))
				ret = Init(tmpOption, detectAndSet) ? ret : false;
			return ret;
		}

        /// <summary>
        /// Check whether a device is present. For the PINpad, waits until it is ready.
        /// </summary>
        /// <param name="option">A device</param>
        /// <returns>true if the device is available, false otherwise</returns>
		public bool IsAvailable(OPTIONS option)
		{
            switch(option)
            {
                case OPTIONS.PINPAD:
                    if (SwipePINPadObj == null)
                        return false;
                    SwipePINPadObj.WaitUntilReady();
                    return true;
                case OPTIONS.SWIPEKEYBOARD:
                    return Settings.SwipeKeyboardPresent;
                case OPTIONS.MINIMICR:
                    if (SwipeMiniMicrObj != null)
                        return true;
                    return false;
                case OPTIONS.EXTERNALDATA:
                    return true;
                case OPTIONS.POSPRINTER:
                    if (POSPrinterObj != null)
                        return true;
                    return false;
            }
            return false;
		}

        /// <summary>
        /// Exercises an initialized device.
        /// Prompts user to check out if it works.
        /// </summary>
        /// <param name="option">Device to test</param>
        /// <returns>false if the device is not available or the test failed, true otherwise</returns>
		public bool Test(OPTIONS option)
		{
			// An unavailable device fails the test without any prompt being shown.
			if (IsAvailable(option) == false)
				return false;
            switch(option)
            {
                case OPTIONS.PINPAD:
                    MessageBox.Show("Click Ok, to see scrolling \"PLEASE WAIT\" message on PINpad display");
                    // Four passes of three 500 ms steps make the test last about 6 seconds.
                    for (int i = 0, loopDelayMs = 500; i <= 3; i++)
                    {
                        SwipePINPadObj.SendRequestDisplayGeneralMessageS02("0", CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.PLEASE_WAIT, CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.BLANK);
                        System.Threading.Thread.Sleep(loopDelayMs);
                        SwipePINPadObj.SendRequestDisplayGeneralMessageS02("0", CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.BLANK, CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.PLEASE_WAIT);
                        System.Threading.Thread.Sleep(loopDelayMs);
                        SwipePINPadObj.SendRequestDisplayGeneralMessageS02("0", CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.BLANK, CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.BLANK);
                        System.Threading.Thread.Sleep(loopDelayMs);
                    }
                    // Re-initializes the PINpad after the display test.
                    SwipePINPadObj.InitializePinPad(1000);
                    return true;
                case OPTIONS.SWIPEKEYBOARD:
                    MessageBox.Show("Click Ok, then swipe a card via Swipe Keyboard (timeout: 30 sec)");
                    if (Settings.EnableChangeCursor) SJCursor.Push(SJCursor.CURSORS.WAIT_SWIPE);
                    // The cursor is pushed before reading and popped after it. Keep these calls
                    // paired so the cursor stack stays balanced.
                    MessageBox.Show("Track 2 data received: " + ReadTrackTwoData(30, SWIPE_DEVICES.SWIPEKEYBOARD));
                    if (Settings.EnableChangeCursor) SJCursor.Pop();
                    return true;
                case OPTIONS.MINIMICR:
                    MessageBox.Show("Click Ok, then swipe card via Magtek MiniMICR (timeout: 30 sec)");
                    if (Settings.EnableChangeCursor) SJCursor.Push(SJCursor.CURSORS.WAIT_SWIPE);
                    MessageBox.Show("Track 2 data received: " + ReadTrackTwoData(30, SWIPE_DEVICES.MINIMICR));
                    if (Settings.EnableChangeCursor) SJCursor.Pop();
                    return true;
                case OPTIONS.EXTERNALDATA:
                    return true;
                case OPTIONS.POSPRINTER:
                    MessageBox.Show("Click Ok, to print the test receipt");
                    try
                    {
                        // The test prints the text of a new, default receipt.
                        POSPrinterObj.PrintReceipt((new CPOSReceipt()).ToString());
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                        return false;
                    }
                    return true;
            }
            return false;
		}

        /// <summary>
        /// Attempts to load all external data from an encrypted file
        /// </summary>
        /// <returns>Error message or "" on success</returns>
		public string Load()
		{
			// The object is passed by reference, so the loader may replace it with the
			// deserialized settings.
			object tmp_Settings = new CSettings();
			string ret = encrypter.Load(ref tmp_Settings);
            // If the loader hands back null, the current Settings are kept and only the error text
            // is returned.
            if (tmp_Settings != null)
                Settings = (CSettings)tmp_Settings;
			return ret;
		}

        /// <summary>
        /// Attempts to save all external data to an encrypted file
        /// </summary>
        /// <returns>Error message or "" on success</returns>
		public string Save()
		{
			string ret = "";
            try
            {
                ret += encrypter.Save(Settings);
            }
            catch (Exception e)
            {
                // An exception is turned into its message, so callers only ever check the returned
                // string.
                return e.Message;
            }
            return ret;
		}

        /// <summary>
        /// Attempts to print a receipt on the POS printer, if it is available
        /// </summary>
        /// <param name="rec">Receipt-string-data</param>
        /// <returns>true on success, false otherwise</returns>
		public bool PrintReceipt(string rec)
		{
            if (IsAvailable(OPTIONS.POSPRINTER))
            {
                try
                {
                    // Printer errors are swallowed here and reported only as false.
                    POSPrinterObj.PrintReceipt(rec);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
                return false;
			return true;
		}

        /// <summary>
        /// Calls CPOSConfiguration.PrintReceipt() with the last transaction's receipt, if there was a transaction
        /// </summary>
        /// <returns>true on success, false otherwise</returns>
		public bool PrintLastReceipt()
		{
			string r = CPOSReceipt.LastReceipt();
			// A null receipt means no transaction has happened yet.
			if (r == null)
				return false;
			return PrintReceipt(r);
		}

        /// <summary>
        /// Reads the track 2 data of a swiped card from the given swipe device.
        /// For the PINpad, the track data request is retried up to 20 times.
        /// </summary>
        /// <param name="timeoutSeconds">Maximum time to hold on to the application - although will usually return quicker than that</param>
        /// <param name="swipeDevice">Device to read the card from</param>
        /// <returns>Track 2 Data or "" on failure</returns>
		public string ReadTrackTwoData(uint timeoutSeconds, SWIPE_DEVICES swipeDevice)
		{
            string retData = "";

            switch(swipeDevice)
            {
                case SWIPE_DEVICES.PINPAD:
                    // The PINpad availability check also waits until the device is ready.
                    if (IsAvailable(OPTIONS.PINPAD) == false)
                        return "";

			        int ret = -1;
                    // Only -1 triggers another attempt, up to 20 in total. Any other code ends the
                    // loop, and anything other than 1 is treated as a failed read.
                    for(int i = 0; i < 20; i++) //Sometimes PINpad wont display Swipe-Card
                    {
				        // Each attempt may wait up to timeoutSeconds, so 20 attempts at 30 seconds
				        // can block for as long as 10 minutes.
				        ret = SwipePINPadObj.ObtainTrackDataS20(ref retData, (int)timeoutSeconds);
				        if (ret != -1)
					        break;
			        }
			        if (ret != 1)
				        return "";
                     break;
                case SWIPE_DEVICES.SWIPEKEYBOARD:
                    if (IsAvailable(OPTIONS.SWIPEKEYBOARD) == false)
                        return "";

                    // The swipe keyboard is read through a static helper, not through an instance
                    // field.
                    retData = SJSwipeKbd.ReadTrackTwoData( timeoutSeconds );
                    break;
		        case SWIPE_DEVICES.MINIMICR:
                    if (IsAvailable(OPTIONS.MINIMICR) == false)
                        return "";

                    retData = SwipeMiniMicrObj.ReadTrackTwoData( timeoutSeconds );
                    break;
                // EXTERNALDATA and any unknown value give an empty result.
                default:
                    return "";
            }
			return retData;
		}

        /// <summary>
        /// Uses the settings-struct to detect which swipe device shall be used to acquire track 2 data
        /// </summary>
        /// <param name="timeoutSeconds">Maximum time to hold on to the application - although will usually return quicker than that</param>
        /// <returns>Track 2 Data or "" on failure</returns>
		public string ReadTrackTwoData(uint timeoutSeconds)
		{
            // The device is chosen by Settings.SwipeDevice at the time of each call.
            return ReadTrackTwoData(timeoutSeconds, Settings.SwipeDevice);
		}
    } // End of CPOSConfiguration

    
    //*************************************************************************
    //*************************************************************************
    internal sealed class CPOSPrinter
    {
        public enum PrintMethod { None, Draw, Direct };

        private struct DOCINFO
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            public string pDocName;

            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            public string pOutputFile;

            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            public string pDataType;
        }

        private class PrintDirect
		{
            [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = false, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            public static extern long OpenPrinter(string pPrinterName, ref IntPtr phPrinter, int pDefault);

            [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = false, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            public static extern long StartDocPrinter(IntPtr hPrinter, Int32 Level, ref DOCINFO pDocInfo);

            [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "StartPagePrinter", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            public static extern long StartPagePrinter(IntPtr hPrinter);

            [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "WritePrinter", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            public static extern long WritePrinter(IntPtr hPrinter, string data, Int32 buf, ref Int32 pcWritten);

            [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "WritePrinter", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            public static extern long WritePrinter(IntPtr hPrinter, byte[] data, Int32 buf, ref Int32 pcWritten);

            [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "EndPagePrinter", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            public static extern long EndPagePrinter(IntPtr hPrinter);

            [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "EndDocPrinter", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            public static extern long EndDocPrinter(IntPtr hPrinter);

            [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "ClosePrinter", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            public static extern long ClosePrinter(IntPtr hPrinter);

			public static void print(IntPtr lhp, string s)
			{
				int dwWritten = 0;
				// The length passed is the number of characters. This equals the byte count only
				// because the strings sent here are single-byte control sequences marshalled as
				// ANSI.
				WritePrinter(lhp, s, s.Length, ref dwWritten);
			}
		}

		private PrintMethod printMethod;
        private System.Drawing.Printing.PrintDocument DrawDocument;
		private IntPtr lhPrinter;
		private string receiptStr;
		
        /// <summary>
        /// Throws if the printer cannot be used, so callers must treat a constructor exception as
        /// "printer unavailable".
        /// </summary>
        public CPOSPrinter(PrintMethod pm, string printerName)
        {
            // Stays None when pm is None. In that case PrintReceipt writes the receipt file but
            // prints nothing.
            printMethod = PrintMethod.None;
            switch (pm)
            {
                case PrintMethod.Draw:
                    //New implementation, for Windows/DevStudio projects
                    DrawDocument = new System.Drawing.Printing.PrintDocument();
                    DrawDocument.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.pd_PrintPage);
                    DrawDocument.PrinterSettings.PrinterName = printerName;
                    // Draw mode is accepted only for a printer name that Windows reports as valid.
                    if (DrawDocument.PrinterSettings.IsValid == true)
                        printMethod = pm;
                    else
                        throw new Exception("Printer \"" + printerName + "\" is invalid");
                    break;
                case PrintMethod.Direct:
                    //direct printing, use with D2000
                    lhPrinter = new IntPtr();
                    // Both a nonzero result and a nonzero handle are required before direct
                    // printing is treated as usable.
                    if (PrintDirect.OpenPrinter(printerName, ref lhPrinter, 0) != 0 && lhPrinter != IntPtr.Zero)
                        printMethod = CPOSPrinter.PrintMethod.Direct;
                    else
                        throw new Exception("Could not open \"" + printerName + "\" for direct printing");
                    break;
            }
        }
		
        public void PrintReceipt(string rec)
        {
            // The receipt text is written to this file before printing, and the file is
            // overwritten on every call. A null receipt leaves the file empty.
            System.IO.TextWriter tw = new System.IO.StreamWriter("C:\\TelveVanReceipt.txt");
            if (rec != null)
                tw.Write(rec);
            tw.Close();
            
            if (rec == null)
                return;
            // A receipt may hold several parts separated by this marker. Each part is printed as
            // its own document, so each part gets its own feed and cut in direct mode.
            foreach (string part in System.Text.RegularExpressions.Regex.Split(rec, "8<--snip--8<"))
            {
                // receiptStr is an instance field because the PrintPage handler reads it while
                // DrawDocument.Print runs.
                receiptStr = part;
                switch (printMethod)
                {
                    case CPOSPrinter.PrintMethod.Draw:
                        //New implementation, for Windows/DevStudio projects
                        receiptStr += "\r\n\r\n";
                        try
                        {
                            DrawDocument.Print();
                        }
                        catch
                        {
                            throw new Exception("Could not print on selected printer");
                        }
                        break;
                    case CPOSPrinter.PrintMethod.Direct:
                        //direct printing, use with D2000
                        try
                        {
                            CPOSPrinter.DOCINFO rda = new CPOSPrinter.DOCINFO();
                            rda.pDocName = "my test document";
                            rda.pDataType = "RAW";
                            PrintDirect.StartDocPrinter(lhPrinter, 1, ref rda);
                            PrintDirect.StartPagePrinter(lhPrinter);
                            // Printer control sequences: ESC is character 27 and GS is character
                            // 29.
                            PrintDirect.print(lhPrinter, (char)27 + "!" + (char)0);         //Reset printer to defaults
                            PrintDirect.print(lhPrinter, (char)27 + "M" + (char)0);         //Real hardware reset to defaults (Font)
                            PrintDirect.print(lhPrinter, (char)27 + "t" + (char)4);         //Font B
                            // Code page 863 turns the text into single bytes for the printer.
                            // Characters outside that code page are replaced during encoding.
                            Encoding canadianFrench = System.Text.Encoding.GetEncoding(863);
                            byte[] canadianFrenchBytes = canadianFrench.GetBytes(receiptStr);
                            // This is the number of encoded bytes, not the number of characters.
                            // That is what WritePrinter expects as its length.
                            int count = canadianFrench.GetByteCount(receiptStr);
                            int dwWritten = 0;
                            PrintDirect.WritePrinter(lhPrinter, canadianFrenchBytes, count, ref dwWritten);
                            PrintDirect.print(lhPrinter, (char)27 + "d" + (char)2); //feed 2 lines after printing
                            // Feeds and cuts after each receipt part.
                            PrintDirect.print(lhPrinter, (char)29 + "V" + 'B' + (char)00);//DLine feed & cut paper
                            PrintDirect.EndPagePrinter(lhPrinter);
                            PrintDirect.EndDocPrinter(lhPrinter);
                        }
                        catch
                        {
                            throw new Exception("Could not print on selected printer");
                        }
                        break;
                }
            }
        }
		private void pd_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs ev)
		{
			float linesPerPage = 0;
			float linesPerWord = 0;
			System.Drawing.Font printFont = new System.Drawing.Font("Courier New", 8);
			// The whole receipt part is drawn at the top-left corner of a single page. Text that
			// does not fit on the page is not continued.
			ev.Graphics.DrawString(receiptStr, printFont, System.Drawing.Brushes.Black, linesPerWord, linesPerPage, new System.Drawing.StringFormat());

			printFont.Dispose();
			// Each receipt part is always printed as exactly one page.
			ev.HasMorePages = false;
		}
    }
}
