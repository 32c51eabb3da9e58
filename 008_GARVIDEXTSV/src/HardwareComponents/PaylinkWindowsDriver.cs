/*
 * Implements IPaylinkDriver by forwarding each call to the static Aardvark.Imhei binding. Most
 * members pass their arguments and results straight through. NextEvent and the two dispenser
 * methods copy field by field between the native MHE blocks and this program's EventDetailBlock
 * and DispenserBlock, and they marshal the description as an ANSI string in each direction. The
 * class keeps no state of its own, so every call acts on the one native interface.
 */
using System;
using System.Runtime.InteropServices;
using Aardvark;
using GARVIDEX.TSV.HardwareInterfaces.PI;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// The Pay-Link driver on Windows: every call goes to aesimhei.dll through Aardvark.Imhei.
    /// </summary>
    class PaylinkWindowsDriver : IPaylinkDriver
    {
        public int CurrentValue()
        {
            return Imhei.CurrentValue();
        }

        public int AvailableValue()
        {
            return Imhei.AvailableValue();
        }

        public int OpenMHE()
        {
            return Imhei.OpenMHE();
        }

        public int CurrentPaid()
        {
            return Imhei.CurrentPaid();
        }

        public void EnableInterface()
        {
            Imhei.EnableInterface();
        }

        public void DisableInterface()
        {
            Imhei.DisableInterface();
        }

        public void PayOut(int amount)
        {
            Imhei.PayOut(amount);
        }

        public PAY_STATUS LastPayStatus()
        {
            // The native status is cast to PAY_STATUS by number, so the two enums must keep the
            // same values.
            return (PAY_STATUS) Imhei.LastPayStatus();
        }

        public void IndicatorOn(int output)
        {
            Imhei.IndicatorOn(output);
        }

        public void IndicatorOff(int output)
        {
            Imhei.IndicatorOff(output);
        }

        /// <summary>
        /// edb is copied field by field from a fresh MHE.Event after the native call, whatever that
        /// call returns, and the event code is cast to Event.Code by number.
        /// </summary>
        public int NextEvent(out EventDetailBlock edb)
        {
            var block = new MHE.Event();
            var value = (int) Imhei.NextEvent(block);
            edb = new EventDetailBlock
                      {
                          DispenserEvent = block.DispenserEvent,
                          EventCode = (Event.Code) block.EventCode,
                          Index = block.Index,
                          RawEvent = block.RawEvent
                      };
            return value;
        }

        /// <summary>
        /// Nonzero from the native call means success; on failure an empty block comes back.
        /// </summary>
        public bool ReadDispenserDetails(int unit, out DispenserBlock dispenser)
        {
            var block = new MHE.Dispenser();
            if (Imhei.ReadDispenserDetails(unit, block) == 0)
            {
                dispenser = new DispenserBlock();
                return false;
            }

            // Description arrives as a pointer to an ANSI string and is copied into a managed
            // string here, so the result keeps no native pointer; a null pointer gives a null
            // Description.
            dispenser = new DispenserBlock
                            {
                                CoinCount = block.CoinCount,
                                CoinCountStatus = block.CoinCountStatus,
                                Count = block.Count,
                                Description = Marshal.PtrToStringAnsi(block.Description),
                                Inhibit = block.Inhibit,
                                InterfaceNumber = block.InterfaceNumber,
                                SerialNumber = block.SerialNumber,
                                Status = block.Status,
                                Unit = block.Unit,
                                UnitAddress = block.UnitAddress
                            };
            return true;
        }

        public void WriteDispenserDetails(int unit, DispenserBlock dispenser)
        {
            // Description is copied into unmanaged memory for the native call; a null description
            // is sent as IntPtr.Zero, so nothing is allocated.
            var block = new MHE.Dispenser
                            {
                                CoinCount = dispenser.CoinCount,
                                CoinCountStatus = dispenser.CoinCountStatus,
                                Count = dispenser.Count,
                                Description = dispenser.Description == null
                                                  ? IntPtr.Zero
                                                  : Marshal.StringToHGlobalAnsi(dispenser.Description),
                                Inhibit = dispenser.Inhibit,
                                InterfaceNumber = dispenser.InterfaceNumber,
                                SerialNumber = dispenser.SerialNumber,
                                Status = dispenser.Status,
                                Unit = dispenser.Unit,
                                UnitAddress = dispenser.UnitAddress
                            };
            try
            {
                Imhei.WriteDispenserDetails(unit, block);
            }
            finally
            {
                // The finally frees that copy even if the native call throws, and the zero check
                // skips freeing when nothing was allocated.
                if (block.Description != IntPtr.Zero) Marshal.FreeHGlobal(block.Description);
            }
        }

        /// <summary>
        /// Imhei has no call that inhibits the acceptors alone; disabling the interface stops every
        /// acceptor from taking money, and enabling it lets them take money again.
        /// </summary>
        public void GarvidexInhibitAcceptors()
        {
            Imhei.DisableInterface();
        }

        /// <summary>
        /// This is the same call as EnableInterface, so it also undoes DisableInterface, and
        /// EnableInterface undoes GarvidexInhibitAcceptors: both pairs share one interface state.
        /// </summary>
        public void GarvidexUninhibitAcceptors()
        {
            Imhei.EnableInterface();
        }
    }
}
