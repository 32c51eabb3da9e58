/*
 * Holds a table that maps each slot number to a tray and channel byte pair, loaded from and saved
 * back to a text file. The constructor builds the file name from the device address and optional
 * platform name, then reads the file at once, so the file must exist first. UpdateControlMap
 * changes one entry in memory and then rewrites the whole file through WriteControlMap.
 */
using log4net.Ext.GARVIDEX;
using System;
using System.Reflection;
using System.IO;

namespace GARVIDEX.TSV.HardwareComponents
{
    public class JofemarPDCConnection
    {
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Indexed by slot number; loading replaces these 100 entries with an array sized to the
        /// file's line count plus one.
        /// </summary>
        public byte[][] Map = new byte[100][];
        private readonly byte _deviceAddress;
        private string _fileName;

        public JofemarPDCConnection(byte deviceAddress, string platformName)
        {
            Log.InfoFormat("::JofemarPDCConnection({0:x})", deviceAddress);
            _deviceAddress = deviceAddress;
            LoadControlMap(platformName);
        }

        private void LoadControlMap(string platformName)
        {
            Log.Info("LoadControlMap()");
            // For address 26 and platform "A" the name is "1a_A_map.txt"; with a null platform it
            // is "1a_map.txt".
            _fileName = string.Format("{0:x}{1}{2}", _deviceAddress, platformName != null ? String.Format("_{0}",platformName) : "", "_map.txt");
            Log.Info("Loading Control File: " + _fileName);

            var controlFile = File.ReadAllLines(_fileName);
            Array.Resize(ref Map, controlFile.GetLength(0) + 1);

            foreach (var line in controlFile)
            {
                var words = line.Split(',');
                var config = new byte[2];
                // Each line must hold three comma-separated values from 0 to 255; a slot at or
                // past the array length throws.
                var slot = byte.Parse(words[0]);
                config[0] = byte.Parse(words[1]);
                config[1] = byte.Parse(words[2]);
                Map[slot] = config;
            }
            Log.Info("Control Map Loaded");
        }

        public void WriteControlMap()
        {
            Log.DebugFormat("WriteControlMap({0})", _fileName);
            try
            {
                TextWriter tw = new StreamWriter(_fileName);
                // Starts at 1, so entry 0 is never written.
                for (int i = 1; i < Map.GetLength(0); i++)
                {
                    var byteArray = Map[i];
                    tw.WriteLine("{0},{1},{2}", i, byteArray[0], byteArray[1]);
                }
                tw.Close();
            }
            catch (Exception e)
            {
                Log.Error("Failed to save control map file", e);
                throw;
            }
        }

        public bool UpdateControlMap(int index, byte tray, byte channel)
        {
            if (index < Map.GetLength(0))
            {
                Map[index][0] = tray;
                Map[index][1] = channel;
                WriteControlMap();
            }
            return false;
        }
    }
}
