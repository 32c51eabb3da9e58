/*
 * Keeps a table that maps an index to a tray and channel byte pair, read from a comma-separated
 * text file named after the device address and optional platform name. The constructor loads the
 * file, UpdateControlMap changes one entry in memory and saves it, and WriteControlMap rewrites
 * that same file.
 */
using System;
using System.IO;
using System.Reflection;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    public class JofemarPDCConnection
    {
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly byte _deviceAddress;
        private string _fileName;
      
        public byte[][] Map = new byte[100][];

		public JofemarPDCConnection(byte deviceAddress, string platformName)
        {
            Log.InfoFormat("::JofemarPDCConnection({0:x})", deviceAddress);

            _deviceAddress = deviceAddress;

            LoadControlMap(platformName);
        }
            
        private void LoadControlMap(string platformName)
        {
            Log.Info("LoadControlMap()");

            // The address is formatted as lowercase hex, so address 0x1A with platform "A" gives
            // "1a_A_map.txt", and with a null platform gives "1a_map.txt".
            _fileName = string.Format("{0:x}{1}{2}", _deviceAddress, platformName != null?"_"+platformName:"", "_map.txt");
            Log.Info("Loading Control File: "+_fileName);
            var serverfile = File.ReadAllLines(_fileName);

            // One slot more than the line count, so a file listing indexes 1 to N fills slots 1 to
            // N.
            Array.Resize(ref Map, serverfile.GetLength(0) + 1);
            foreach (var line in serverfile)
            {
                // Each line must read "index,tray,channel" with values 0 to 255, so "3,1,12" sets
                // Map[3] to {1,12}.
                var tokens = line.Split(',');
                var channel = new byte[2];
                var inx = byte.Parse(tokens[0]);
                channel[0] = byte.Parse(tokens[1]);
                channel[1] = byte.Parse(tokens[2]);
                Map[inx] = channel;
            }
            Log.Info("Control Map Loaded");
        }

        public void WriteControlMap()
        {
            Log.DebugFormat("WriteControlMap({0})", _fileName);
            try
            {
                TextWriter tw = new StreamWriter(_fileName);
                // Starts at 1, so slot 0 is never saved.
                for (var o = 1; o < Map.GetLength(0); o++)
                {
                    var f = Map[o];
                    tw.WriteLine("{0},{1},{2}", o, f[0], f[1]);
                }
                tw.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to save control map file", ex);
                throw;
            }
        }

        public bool UpdateControlMap(int index, byte tray, byte channel)
        {
            // Indexes at or past the map length are ignored without saving.
            if (index < Map.GetLength(0))
            {
                Map[index][0] = tray;
                Map[index][1] = channel;
                WriteControlMap();
            }
            // Returns false in both cases.
            return false;
        }
    }

}
