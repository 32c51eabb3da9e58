/*
 * Handler for machine events that receives the source object and VmsEventArgs.
 */
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    public delegate void VmsEventDelegate(object source, VmsEventArgs e);
}
