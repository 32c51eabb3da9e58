/*
 * Declares paired Activate and Deactivate calls for components with a lifecycle.
 */
namespace GARVIDEX.TSV.HardwareInterfaces {
  public interface ILifeCycle {
    void Activate();
    void Deactivate();
  }
}
