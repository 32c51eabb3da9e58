/*
 * Holds, for one device address, a table that maps a coil number to a tray and channel pair. The
 * table is read from RAM4000CoilMap.txt, a path relative to the working directory. The constructor
 * loads the table at once. RAM4000Tools reads Map directly in ReadMap and RotateCoil.
 * UpdateControlMap changes one entry and rewrites the whole file in the same comma format.
 */
using System;
using System.IO;
using System.Reflection;

using log4net;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    public class PDCConnection
    {
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        public byte DeviceAddress;
        /// <summary>
        /// Starts with 20 null slots, and LoadControlMap replaces this array. A slot stays null
        /// until a file line or UpdateControlMap fills it.
        /// </summary>
        public byte[][] Map = new byte[20][];
        private string _fileName;

        // Constructor
        public PDCConnection(byte deviceAddress)
        {
            try
            {
                log4net.Config.XmlConfigurator.Configure();
                _log.Debug("::PDCConnection()");
                DeviceAddress = deviceAddress;
                LoadControlMap();
            }
            catch (Exception exception)
            {
                _log.Error("Caught Exception in ::PDCConnection()" + exception.Message, exception);
            }
        }

        //Load Control map
        private void LoadControlMap()
        {
            try
            {
                _log.Info("LoadControlMap()");
                // The same file name is used whatever the device address, so every connection
                // loads and rewrites the same table.
                _fileName = "RAM4000CoilMap.txt";
                _log.Info("  Loading Control Map: " + _fileName);

                string[] lines = File.ReadAllLines(_fileName);
                // Sizes the map to the line count plus 11, e.g. 5 lines give 16 slots. A coil
                // index at or past that length grows the map to hold it.
                Array.Resize(ref Map, lines.GetLength(0) + 11);

                foreach (string line in lines)
                {
                    // Each line must read index,tray,channel; for example "4,2,7" sets Map[4] to
                    // {2, 7}. A short line or a value outside 0–255 throws, and the catch below
                    // ends loading there, keeping the entries already read.
                    string[] s = line.Split(',');
                    // ReSharper disable once UseObjectOrCollectionInitializer
                    var mapVar = new byte[2];
                    int index = byte.Parse(s[0]);
                    mapVar[0] = Byte.Parse(s[1]);
                    mapVar[1] = Byte.Parse(s[2]);

                    if (index >= Map.Length) Array.Resize(ref Map, index + 1);
                    Map[index] = mapVar;
                }
            }
            catch (Exception exception)
            {
                _log.Error("Caught Exception in ::LoadControlMap()" + exception.Message, exception);
            }
        }

        // Write contents of control map to file
        private void WriteControlMap()
        {
            // Overwrites the whole file on each call.
            TextWriter tw = new StreamWriter(_fileName);
            // Starts at 1, so an entry at index 0 is not written to the file. Null slots are
            // skipped.
            for (int i = 1; i < Map.GetLength(0); i++)
            {
                byte[] a = Map[i];
                if (a == null) continue;

                tw.WriteLine("{0},{1},{2}", i, a[0], a[1]);
            }
            tw.Close();
        }

        // Update Control map with values from MDCTool
        public bool UpdateControlMap(int index, byte tray, byte channel)
        {
            // An index at or past the map's length is ignored without growing the map, and a
            // negative index throws. The method returns false in every case.
            if (index < Map.GetLength(0))
            {
                if (Map[index] == null) Map[index] = new byte[2];
                Map[index][0] = tray;
                Map[index][1] = channel;
                WriteControlMap();
            }
            return false;
        }
    }
}
