using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace GARVIDEX.TSV.HardwareComponents
{
    using System;
    using GARVIDEX.TSV.HardwareInterfaces.PI;
    using log4net.Ext.GARVIDEX;
    using System.Reflection;
    using System.Media;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This is a hardware interface component for communicating to the Pay-Link unit.
    /// </summary>
    class PaylinkLinuxDriver : IPaylinkDriver
    {
        #region P/Invoke declarations

        /// <summary>
        /// Each entry point binds by name to the native library, so the EntryPoint strings must
        /// match its exported symbols exactly; renaming the managed methods is harmless.
        /// </summary>
        [DllImport("libaes_access", EntryPoint = "CurrentValue")] 
        private static extern int AES_CurrentValue();

        [DllImport("libaes_access", EntryPoint = "AvailableValue")]
        private static extern int AES_AvailableValue();

        [DllImport("libaes_access", EntryPoint = "OpenMHEVersion")]
        private static extern int AES_OpenMHEVersion(int version);

        [DllImport("libaes_access", EntryPoint = "CurrentPaid")]
        private static extern int AES_CurrentPaid();

        [DllImport("libaes_access", EntryPoint = "EnableInterface")]
        private static extern int AES_EnableInterface();

        [DllImport("libaes_access", EntryPoint = "DisableInterface")]
        private static extern int AES_DisableInterface();

        [DllImport("libaes_access", EntryPoint = "PayOut")]
        private static extern int AES_PayOut(int amount);

        [DllImport("libaes_access", EntryPoint = "LastPayStatus")]
        private static extern int AES_LastPayStatus();

        [DllImport("libaes_access", EntryPoint = "IndicatorOn")]
        private static extern void AES_IndicatorOn(int output);

        [DllImport("libaes_access", EntryPoint = "IndicatorOff")]
        private static extern void AES_IndicatorOff(int output);

        /// <summary>
        /// The native call fills the block through a pointer, so AES_EventDetailBlock must keep the
        /// same field order and 4-byte ints as the native structure.
        /// </summary>
        [DllImport("libaes_access", EntryPoint = "NextEvent")]
        private static extern int AES_NextEvent(out AES_EventDetailBlock edb);

        /// <summary>
        /// The native int result is read as a boolean, so any nonzero return counts as success.
        /// </summary>
        [DllImport("libaes_access", EntryPoint = "ReadDispenserDetails")]
        private static extern int AES_ReadDispenserDetails(int unit, out AES_DispenserBlock dispenser);

        /// <summary>
        /// The block is passed by value and carries a raw string pointer, which the caller must
        /// keep alive until this call returns.
        /// </summary>
        [DllImport("libaes_access", EntryPoint = "WriteDispenserDetails")]
        private static extern void AES_WriteDispenserDetails(int unit, AES_DispenserBlock dispenser);

        [DllImport("libaes_access", EntryPoint = "GarvidexInhibitAcceptors")]
        private static extern void AES_GarvidexInhibitAcceptors();

        [DllImport("libaes_access", EntryPoint = "GarvidexUninhibitAcceptors")]
        private static extern void AES_GarvidexUninhibitAcceptors();
        #endregion

        /// <summary>
        /// Manages the logging of messages to the log file.
        /// </summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gets the total value of the credit balance.
        /// </summary>
        /// <returns>A count of bill value in pennies.</returns>
        public int CurrentValue()
        {
            return AES_CurrentValue();
        }

        /// <summary>
        /// Gets the amount of $ available for makeing change.
        /// </summary>
        /// <returns>A count of bill value in pennies.</returns>
        public int AvailableValue()
        {
            return AES_AvailableValue();
        }

        /// <summary>
        /// Opens a connection to the Pay-Link unit.
        /// </summary>
        /// <returns>The result code of the native open call.</returns>
        public int OpenMHE()
        {
            // The version argument is passed to the native library unchanged; keep it as it stands
            // unless the native side expects a different one.
            return AES_OpenMHEVersion(65542);
        }

        /// <summary>
        /// Gets the total balance that has been paid in.
        /// This value resets only when the system dumps the value or when the POS enables the acceptors.
        /// </summary>
        /// <returns>The amount in pennies.</returns>
        public int CurrentPaid()
        {
            return AES_CurrentPaid();
        }

        /// <summary>
        /// Enables the bill acceptor(s).
        /// </summary>
        public void EnableInterface()
        {
            AES_EnableInterface();
        }

        /// <summary>
        /// Disales the bill acceptor(s).
        /// </summary>
        public void DisableInterface()
        {
            AES_DisableInterface();
        }
        
        /// <summary>
        /// Pays out the specified amount.
        /// </summary>
        /// <param name="amount">The amount in pennies to pay out.</param>
        public void PayOut(int amount)
        {
            AES_PayOut(amount);
        }
        
        /// <summary>
        /// The returned value is zero if the previous Pay Off function was successful. A nonzero value indicates that the previous Pay Off function was not successful.
        /// </summary>
        /// <returns>The last pay status.</returns>
        public PAY_STATUS LastPayStatus()
        {
            // Zero means the last payout succeeded; any other value is cast without checking, so
            // codes missing from PAY_STATUS come through as unnamed enum values.
            return (PAY_STATUS) AES_LastPayStatus();
        }


         /// <summary>
        /// Turn light on for port 0-3
        /// </summary>
        /// <param name="output">The output</param>
        public void IndicatorOn(int output)
        {
            AES_IndicatorOn(output);
        }

        /// <summary>
        /// Turn light off for ports 0-3
        /// </summary>
        /// <param name="output">The output</param>
        public void IndicatorOff(int output)
        {
            AES_IndicatorOff(output);
        }

        /// <summary>
        /// Gets/Returns the value of the next event.
        /// </summary>
        /// <param name="edb">The edb object.</param>
        /// <returns>The next event.</returns>
        public int NextEvent(out EventDetailBlock edb)
        {
            var eventBlock = new AES_EventDetailBlock();

            // The result is returned unchanged; the block is mapped whatever the result is, so
            // callers should check the result before trusting edb.
            var value = AES_NextEvent(out eventBlock);

            // EventCode is cast straight to Event.Code, so the two numbering schemes must stay in
            // step.
            edb = new EventDetailBlock
                      {
                          DispenserEvent = eventBlock.DispenserEvent,
                          EventCode = (Event.Code) eventBlock.EventCode,
                          Index = eventBlock.Index,
                          RawEvent = eventBlock.RawEvent
                      };

            edb.DispenserEvent = eventBlock.DispenserEvent;

            return value;
        }

        /// <summary>
        /// Gets the details for the device at the specified unit location.
        /// </summary>
        /// <param name="unit">The index value</param>
        /// <param name="dispenser">The dispenser block.</param>
        /// <returns>TRUE if call is successful; otherwise FALSE.</returns>
        public bool ReadDispenserDetails(int unit, out DispenserBlock dispenser)
        {
            AES_DispenserBlock tmp;
            // Nonzero from the native call means success; on zero the out block is not read, and
            // an empty DispenserBlock is returned instead.
            bool success = Convert.ToBoolean(AES_ReadDispenserDetails(unit, out tmp));

            if (success)
            {
                dispenser = new DispenserBlock
                                {
                                    CoinCount = tmp.CoinCount,
                                    CoinCountStatus = tmp.CoinCountStatus,
                                    Count = tmp.Count,
                                    Description = Marshal.PtrToStringAnsi(tmp.Description),
                                    Inhibit = tmp.Inhibit,
                                    InterfaceNumber = tmp.InterfaceNumber,
                                    SerialNumber = tmp.SerialNumber,
                                    Status = tmp.Status,
                                    Unit = tmp.Unit,
                                    UnitAddress = tmp.UnitAddress
                                };

                return true;
            }

            // An out parameter has to be assigned on every path, so a default block goes back
            // together with false.
            dispenser = new DispenserBlock();
            return false;
        }

        /// <summary>
        /// Writes the dispenser details.
        /// </summary>
        /// <param name="unit">The unit.</param>
        /// <param name="dispenser">The dispenser.</param>
        /// <exception cref="Exception"> if method fails.</exception>
        public void WriteDispenserDetails(int unit, DispenserBlock dispenser)
        {

            // The description is copied into unmanaged ANSI memory; a null description leaves the
            // pointer zero, and the native side then gets no string.
            IntPtr strPtr = IntPtr.Zero;

            if (dispenser.Description != null)
                strPtr = Marshal.StringToHGlobalAnsi(dispenser.Description);

            try
            {
                // Value and NotesToDump are not copied, so they reach the native side as zero.
                var strBlock = new AES_DispenserBlock
                                   {
                                       CoinCount = dispenser.CoinCount,
                                       CoinCountStatus = dispenser.CoinCountStatus,
                                       Count = dispenser.Count,
                                       Description = strPtr,
                                       Inhibit = dispenser.Inhibit,
                                       InterfaceNumber = dispenser.InterfaceNumber,
                                       SerialNumber = dispenser.SerialNumber,
                                       Status = dispenser.Status,
                                       Unit = dispenser.Unit,
                                       UnitAddress = dispenser.UnitAddress
                                   };

                AES_WriteDispenserDetails(unit, strBlock);
            }
            catch (Exception ex)
            {
                _log.Error("WriteDispenserDetails failed " + ex.Message, ex);
                // The exception is logged and then rethrown with its stack intact, so callers
                // still see the failure.
                throw;
            }
            finally
            {
                // Freed in finally so the unmanaged copy cannot leak whether the write succeeds or
                // throws; nothing else frees it, so the native side must not hold on to the
                // pointer.
                if (strPtr != IntPtr.Zero) Marshal.FreeHGlobal(strPtr);
            }
        }

        /// <summary>
        /// Inhibits the accepters.
        /// This method blocks the devices from receiving any money.
        /// </summary>
        public void GarvidexInhibitAcceptors()
        {
            AES_GarvidexInhibitAcceptors();
        }

        /// <summary>
        /// Uinhibits the acceptors.
        /// This method restores the devices to the state where they can accept money.
        /// </summary>
        public void GarvidexUninhibitAcceptors()
        {
            AES_GarvidexUninhibitAcceptors();
        }
        
        /// <summary>
        /// A simple c# class to marshal an unmanaged structure into a managed structure.
        /// </summary>
        /// <remarks>
        /// LayoutKind.Sequential is used because of the sequential nature of the structure.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AES_DispenserBlock
        {
            /// <summary>
            /// Pack = 1 and this exact field order must match the native dispenser structure,
            /// because every field after a misplaced one would be read from the wrong offset.
            /// </summary>
            public int Unit;
            public int Status;
            public int InterfaceNumber;
            public int UnitAddress;
            public int Value;
            public int Count;
            public int Inhibit;
            public int NotesToDump;
            public int CoinCount;
            public int CoinCountStatus;
            public int SerialNumber;
            /// <summary>
            /// Held as IntPtr rather than string so the marshaller does not try to free
            /// native-owned memory when reading, and so the write path can manage the buffer
            /// itself.
            /// </summary>
            public IntPtr Description;
        }

        /// <summary>
        /// A simple c# class to marshal an unmanaged structure into a managed structure.
        /// </summary>
        /// <remarks>
        /// LayoutKind.Sequential is used because of the sequential nature of the structure.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AES_EventDetailBlock
        {
            public int EventCode;
            public int RawEvent;
            public int DispenserEvent;
            public int Index;
        }
    }
}
