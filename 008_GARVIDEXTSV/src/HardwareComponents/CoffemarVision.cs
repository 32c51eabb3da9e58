using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// A Vision tower and a Coffemar coffee machine sold as one machine. The descriptor names each
    /// one's port: "JofemarV3_Tools_Multi=COMx,Coffemar=COMy".
    /// </summary>
    public class CoffemarVision : ComboVmcBase
    {
        private const string VISION_NAME = "JofemarV3_Tools_Multi";
        private const string COFFEMAR_NAME = "Coffemar";

        /// <summary>
        /// MachineId 0 is the Vision, slots 11 to 99; MachineId 1 is the Coffemar, products 1 to
        /// 15 (the numbers it accepts).
        /// </summary>
        public CoffemarVision(TSVMgr owner, string devicesDescriptor) : base(owner, devicesDescriptor)
        {
            Log.DebugFormat("CoffemarVision({0}) constructor", devicesDescriptor);

            AddMachineMapping(VISION_NAME, 0, 0);
            AddMachineMapping(COFFEMAR_NAME, 1, 0);
            for (var i = 11; i < 100; i++)
                AddLocationMapping(0, i.ToString(), VISION_NAME, 0, i.ToString());
            for (var i = 1; i <= 15; i++)
                AddLocationMapping(1, i.ToString(), COFFEMAR_NAME, 0, i.ToString());

            // These calls create both controllers, so event handlers added after construction
            // reach them.
            Log.InfoFormat("{0}: {1}", VISION_NAME, DeviceName(0));
            Log.InfoFormat("{0}: {1}", COFFEMAR_NAME, DeviceName(1));
        }
    }
}
