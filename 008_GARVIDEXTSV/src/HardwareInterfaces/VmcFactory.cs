/*
 * Turns a platform name into a new IVendingMachineInterface, building and enabling the hardware
 * driver first where the branch needs one. Every call creates fresh objects; only the static
 * logger is shared between calls. The serial port starts as MachineSettingsMgr.VmcControlComPort
 * and, in multi-machine mode, is looked up per device by platform name, though only some branches
 * use it. Unrecognised names throw.
 */
using System;
using System.Reflection;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    public static class VmcFactory
    {
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static IVendingMachineInterface CreateVmcByPlatformName(TSVMgr owner, string platformName, bool multiMachine = false)
        {
            Log.DebugFormat("CreateVmcByPlatformName(owner, platformName={0}, multiMachine={1})", platformName, multiMachine);
            // Resolved before the switch, so a multi-machine lookup runs even for branches that
            // ignore comPort.
            var comPort = MachineSettingsMgr.VmcControlComPort;
            // The general port is handed to ByDeviceName as its second argument.
            if (multiMachine)
                comPort = MachineSettingsMgr.ByDeviceName(platformName, comPort);

            // C# string switches compare exactly and case-sensitively, so "ram4000" reaches the
            // default branch and throws.
            switch (platformName)
            {
                case "RAM4000":
                    {
                        var ram4000 = new AduRam4000();
                        // Enable runs before the wrapper is built, so RAM4000 always receives an
                        // already-enabled device.
                        ram4000.Enable(208); //208 is address of COIL MASTER, 208-211 are all potentials
                        return new RAM4000(ram4000);
                    }
                case "RAM5000":
                    {
                        var aduram = new AduRam5000();
                        aduram.Enable(200, 208); //First address (relay board) then Extractor address (can enumerate multiple Extractors if in same house)
                        return new RAM5000(aduram);
                    }
                case "RAM5000_VMC96":
                    return new Vmc96Control(comPort);
                case "RAM4000_Tools":
                    return new RAM4000ToolsShim();
                case "JofemarExtractor":
                    {
                        var hid = new GarvidexHid();
                        // GarvidexHid is returned as the interface itself, with no wrapper class.
                        return hid;
                    }
                case "JofemarV3_Tools_Multi":
                    {
                        // All four optional JofemarV3 arguments are null here.
                        return new JofemarV3(owner, comPort, null, null, null, null);
                    }
                case "JofemarV3_Tools_Multi_LeftPair":
                case "JofemarV3_Tools_Multi_RightPair":
                    {
                        // Only these two pair names forward platformName as the last JofemarV3
                        // argument.
                        return new JofemarV3(owner, comPort, null, null, null, platformName);
                    }
                case "JofemarV3_Tools_Multi_Cook":
                    {
                        // The third argument is a GarvidexHidMicrowave built with the DummyCook
                        // setting.
                        return new JofemarV3(owner, comPort, new GarvidexHidMicrowave(MachineSettingsMgr.DummyCook), null, null, null);
                    }
                case "JofemarV3_Tools_Telnoto":
                    {
                        var telnoto = new TelnotoControl(owner);
                        // One TelnotoControl instance fills both the fourth and fifth slots.
                        return new JofemarV3(owner, comPort, null, telnoto, telnoto, null);
                    }
                case "JofemarAPS":
                    {
                        return new JofemarAPS(owner);
                    }

                case "JofemarNAN":
                    {
                        return new JofemarNAN(comPort);
                    }

                case "DrinkUp":
                    {
                        return new DrinkUp(owner);
                    }

                case "Coffemar":
                    {
                        // Reads owner.CustomMachineSettings, so a null owner fails here, unlike
                        // branches that just pass owner along.
                        return new Coffemar(owner.CustomMachineSettings, comPort);
                    }
                case "ProtShake":
                    return new ProtShake(owner, comPort);
                case "TestVMC":
                    return new TestVMC(owner);
                case "Vmc96Microwave":
                    return new Vmc96Microwave(comPort, MachineSettingsMgr.DummyCook);
                case "CoffemarVision":
                    // Combo platforms refuse multi-machine mode with InvalidOperationException,
                    // after the port lookup has already run.
                    if (multiMachine)
                        throw new InvalidOperationException("Do not create a combo vmc with the multi-machine flag set");

                    return new CoffemarVision(owner, comPort);
                case "DoubleVision":
                    if (multiMachine)
                        throw new InvalidOperationException("Do not create a combo vmc with the multi-machine flag set");

                    return new DoubleVision(owner, comPort);
                // "None" produces the same TestVMC as the "TestVMC" name.
                case "None":
                    return new TestVMC(owner);
                default:
                    // The message carries the unmatched name, for example "Failed to create
                    // vending machine component: RAM6000".
                    throw new Exception("Failed to create vending machine component: " + platformName);
            }
        }
    }
}
