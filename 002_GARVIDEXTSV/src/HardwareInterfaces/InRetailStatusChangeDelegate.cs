/*
 * In-retail status handler that takes only InRetailEventArgs, with no sender.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public delegate void InRetailStatusChangeDelegate(InRetailEventArgs e);
}
