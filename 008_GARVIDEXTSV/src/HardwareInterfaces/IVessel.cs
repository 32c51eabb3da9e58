/*
 * Answers, per machine, whether a vessel is present, and raises VesselPresentEvent.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public delegate void VesselPresenceEvent(object o, VesselEventArgs e);

    public interface IVessel
    {
        bool IsVesselPresent(int machineId);
        event VesselPresenceEvent VesselPresentEvent;
    }
}
