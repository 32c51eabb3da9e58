/*
 * Data holder with no behaviour that carries a machine number and version, a tray, channel and
 * coil, an event type with its name, and counts of mapped trays and channels.
 */
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    public class MapInfo
    {
        public int MachineNumber { get; set; }
        public string MachineVersion { get; set; }
        public int Tray { get; set; }
        public int Channel { get; set; }
        public VMSEventType EventID { get; set; }
        public string EventName { get; set; }
        public string Coil { get; set; }
        public int TotalTraysMapped { get; set; }
        public int TotalChannelsMapped { get; set; }
    }
}
