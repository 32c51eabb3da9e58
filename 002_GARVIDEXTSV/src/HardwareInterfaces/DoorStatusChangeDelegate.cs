/*
 * Door status handler that takes only the event arguments, with no sender parameter.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public delegate void DoorStatusChangeDelegate(DoorStatusChangeEventArgs e);
}
