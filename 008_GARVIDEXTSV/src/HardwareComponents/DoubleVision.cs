/*
 * Routes four logical machines and their locations onto two paired controllers, a left pair and a
 * right pair, each with target machines 0 and 1. The constructor registers every mapping and then
 * resolves each machine route, which creates both pair controllers.
 */
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareComponents
{


    public class DoubleVision : ComboVmcBase
    {
        private const string LEFT_PAIR_NAME = "JofemarV3_Tools_Multi_LeftPair";
        private const string RIGHT_PAIR_NAME = "JofemarV3_Tools_Multi_RightPair";

        public DoubleVision(TSVMgr owner, string devicesDescriptor) : base(owner, devicesDescriptor)
        {
            Log.DebugFormat("DoubleVision({0}) constructor", devicesDescriptor);

            // MachineId 0 = Left Tower, machine 1; MachineId 1 = Left Tower, MachineId 2
            // MachineId 2 = Right Tower, machine 1; MachineId 3 = Right Tower, MachineId 2
            AddMachineMapping(LEFT_PAIR_NAME, 0, 0);
            AddMachineMapping(LEFT_PAIR_NAME, 1, 1);
            AddMachineMapping(RIGHT_PAIR_NAME, 2, 0);
            AddMachineMapping(RIGHT_PAIR_NAME, 3, 1);

            // Registers locations 11 to 99 for each target machine; each source location carries a
            // hundreds prefix equal to its source machine id.
            for (var i = 11; i < 100; i++)
            {
                // loc 11 = left-left 11, loc 111 = left-right 11
                // loc 211 = right-left 11, loc 311 = right-right 11
                AddLocationMapping(0, i.ToString(), LEFT_PAIR_NAME, 0, i.ToString());
                AddLocationMapping(1, (i + 100).ToString(), LEFT_PAIR_NAME, 1, (i + 100).ToString());
                // Right-pair targets drop the source offset, e.g. 245 on source machine 2 goes to
                // location 45 on right-pair machine 0, and 345 on machine 3 goes to 145.
                AddLocationMapping(2, (i + 200).ToString(), RIGHT_PAIR_NAME, 0, i.ToString());
                AddLocationMapping(3, (i + 300).ToString(), RIGHT_PAIR_NAME, 1, (i + 100).ToString());
            }

            // Each DeviceName call resolves a machine route, so both pair controllers exist once
            // construction finishes and later broadcasts and event subscriptions reach them.
            Log.InfoFormat("{0}: {1}", LEFT_PAIR_NAME, DeviceName(0));
            Log.InfoFormat("{0}: {1}", LEFT_PAIR_NAME, DeviceName(1));
            Log.InfoFormat("{0}: {1}", RIGHT_PAIR_NAME, DeviceName(2));
            Log.InfoFormat("{0}: {1}", RIGHT_PAIR_NAME, DeviceName(3));

            Log.DebugFormat("Exit DoubleVision constructor");
        }
    }
}
