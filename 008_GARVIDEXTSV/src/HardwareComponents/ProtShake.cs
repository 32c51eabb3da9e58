/*
 * Adapts the inherited Coffemar vending logic to a machine whose operating mode is switched
 * through the owner's VMCGP link, keeping it in Chill between operations. When the owner raises
 * PrepareForVend, a background thread may run a short special vend to chill the manifold, and
 * VendProduct and Clean first wait for that thread before changing mode. VendProduct then switches
 * Idle, then Vend, replays the buffered vend properties into the base class, vends, and always
 * returns to Chill. Clean runs four bowl vends and repeats a bowl in Vend mode when a
 * low-temperature event arrived during it. _currentMode, _chillManifold and _tempFail are shared
 * between the caller's thread, the chill thread and the event handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Ext.GARVIDEX;
using log4net.Util;

namespace GARVIDEX.TSV.HardwareComponents
{
    public class ProtShake : Coffemar, IDisposable
    {
        private readonly VMCGPLink _link;
        /// <summary>
        /// Set by TriggerManifoldChill and cleared only by WaitForManifoldChill, so once a chill
        /// has run no new one starts until a vend or clean has waited on it.
        /// </summary>
        private Thread _chillManifold;
        private DateTime _lastManifoldChillTime;
        private readonly TSVMgr _owner;
        /// <summary>
        /// Last mode this class sent, not a reading from the device; it is not updated when SetMode
        /// skips an unneeded command.
        /// </summary>
        private Mode _currentMode;
        /// <summary>
        /// Raised by the VmsEvent handler on CFE_TEMPERATURE_LOW and reset by Clean before each
        /// bowl vend, so it reports only what happened during that vend.
        /// </summary>
        private bool _tempFail;

        /// <summary>
        /// Only the keys are read here, by OnlyNonFatalCodes, as the set of error codes that are
        /// allowed to stay non-fatal.
        /// </summary>
        private readonly Dictionary<Errors, bool> _ambientCodes = new Dictionary<Errors, bool>
            {
                { Errors.Err3, false },
                { Errors.Err4, false },
                { Errors.Err5, false },
                { Errors.Err6, false },
                { Errors.Err7, false },
                { Errors.Err8, false }
            };

        private enum Mode
        {
            Sleep = 0,
            Idle = 1,
            Clean = 2,
            Chill = 25,
            Vend = 4,
            WaterCheck = 18
        }

        private void SetMode(Mode mode)
        {
            // Waits at most two minutes, polling once a second, for a WaterCheck mode that the
            // device entered by itself; after the deadline the mode is sent anyway.
            var waitEnd = DateTime.Now.AddMinutes(2);
            byte type;
            while ((type = _link.GetMode()) == (int)Mode.WaterCheck && DateTime.Now < waitEnd)
            {
                _log.Debug("Cofemar busy... waiting for automatic WaterCheck mode to end");
                Thread.Sleep(1000);
            }
            // The comparison uses the mode read in the loop, so a request that matches the
            // device's current mode sends nothing.
            if (type == (int)mode)
            {
                _log.DebugFormat("Skipping set of VMCGP mode {0}, already set.", mode);
                return;
            }
            _link.Mode((int)mode);
            _currentMode = mode;
        }


        public ProtShake(TSVMgr tsv, string device)
            : base(tsv.CustomMachineSettings, device)
        {
            _owner = tsv;
            // Backdates the last chill by one full idle period, so the first PrepareForVend is
            // already outside the window; with 600000 ms the stored time is ten minutes ago and
            // Now < last + 600000 is false.
            _lastManifoldChillTime = DateTime.Now.AddMilliseconds(-1 * _owner.MachineSettings.ManifoldChillIdleMsecs);
            _link = tsv.VMCGPLink;
            // The handler runs on whatever thread raises the event and only sets a flag that Clean
            // checks after each bowl vend.
            base.VmsEvent += delegate(object o, VmsEventArgs e) {
                if (e.EventType == VMSEventType.CFE_TEMPERATURE_LOW)
                    _tempFail = true;
            };
            try
            {
                // A failure here is logged rather than thrown, so the object is still built if the
                // machine cannot enter Chill.
                SetMode(Mode.Chill);
            }
            catch (Exception e)
            {
                _log.Error("Failed to set machine into chill mode" + e.Message, e);
            }
        }

        public override void Activate()
        {
            _log.Debug("ProtShake.Activate()");
            base.Activate();
            _log.Debug("Registering for PrepareForVend callback");
            _owner.MachineStatus.PrepareForVend += TriggerManifoldChill;
        }

        /// <summary>
        /// Checks are ordered: the idle window first, then a refusal while the last mode sent would
        /// be interrupted, then a check that no chill thread is pending.
        /// </summary>
        private void TriggerManifoldChill()
        {
            if (DateTime.Now < _lastManifoldChillTime.AddMilliseconds(_owner.MachineSettings.ManifoldChillIdleMsecs))
            {
                _log.Debug("No need to chill manifold since recent vend");
            }
            else if (_currentMode == Mode.WaterCheck || _currentMode == Mode.Clean || _currentMode == Mode.Vend)
            {
                _log.Error("Don't chill manifold... would interrupt " + _currentMode);
            }
            else if (_chillManifold == null)
            {
                try
                {
                    _log.Debug("Starting chill manifold thread");
                    // Stamped before the thread starts, so further PrepareForVend calls inside the
                    // idle window skip even while this chill is still running.
                    _lastManifoldChillTime = DateTime.Now;
                    ThreadStart start = delegate {
                        try
                        {
                            SetMode(Mode.Vend);
                            // Machine 0 and location "13" are passed through unchanged to the base
                            // vend.
                            SpecialVend(0, "13");
                            _log.Debug("DONE CHILLING MANIFOLD");
                        }
                        catch (Exception e)
                        {
                            _log.Error("Failed to chill manifold " + e.Message, e);
                        }
                    };
                    _chillManifold = new Thread(start) { IsBackground = true };
                    _chillManifold.Start();
                }
                catch (Exception e)
                {
                    _log.Error("Failed to start chill " + e.Message, e);
                }
            }
            else
            {
                _log.Debug("Skipping manifold chill since previous chill still in progress...");
            }

        }

        private void WaitForManifoldChill()
        {
            var chillNow = _chillManifold;
            if (chillNow == null)
            {
                _log.Debug("Not chilling manifold");
                return;
            }
            try
            {
                // Waits at most 60 seconds; the field is cleared afterwards even when the thread
                // has not finished, so the next PrepareForVend may start another chill.
                chillNow.Join(60000);
            }
            catch (Exception e)
            {
                _log.Error("Exception while waiting for Manifold Chill to complete" + e.Message, e);
            }
            _chillManifold = null;
        }


        private struct PropertyInfo
        {
            public readonly int MachineId;
            public readonly string Name;
            public readonly string Value;

            public PropertyInfo(int machineId, string name, string value)
            {
                MachineId = machineId;
                Name = name;
                Value = value;
            }
        }

        /// <summary>
        /// Properties are held here instead of going to the base class, because SpecialVend on the
        /// chill thread resets the base's vend properties; VendProduct replays them only after the
        /// chill has been waited on.
        /// </summary>
        private readonly List<PropertyInfo> _vendProps = new List<PropertyInfo>();

        public override void ResetVendProperties(int machineId)
        {
            _vendProps.Clear();
        }

        public override void SetVendProperty(int machineId, string name, string value)
        {
            _vendProps.Add(new PropertyInfo(machineId, name, value));
        }

        protected override bool OnlyNonFatalCodes(IEnumerable<ErrorDescriptor> errorDescriptors)
        {
            // Materialises the sequence once so it is enumerated a single time for both checks; an
            // array passes through without copying.
            var errorDescriptorCollection = (errorDescriptors as ErrorDescriptor[]) ?? errorDescriptors.ToArray();
            // True only if the base accepts the codes and each code is a key of _ambientCodes; for
            // an empty sequence All is true, so the base decides.
            return (base.OnlyNonFatalCodes(errorDescriptorCollection) && errorDescriptorCollection
                            .All(errorDescriptor => _ambientCodes.ContainsKey(errorDescriptor.Error)));
        }

        public override void VendProduct(int machineId, string location)
        {
            WaitForManifoldChill();
            // The device goes through Idle and a 250 ms pause before Vend, so a Vend command is
            // sent even when the last mode sent was already Vend.
            SetMode(Mode.Idle);
            Thread.Sleep(250);
            SetMode(Mode.Vend);
            try
            {
                base.ResetVendProperties(machineId);
                foreach (var vendProp in _vendProps)
                {
                    base.SetVendProperty(vendProp.MachineId, vendProp.Name, vendProp.Value);
                }
                base.VendProduct(machineId, location);
            }
            finally
            {
                // Chill is restored in finally, so the machine leaves Vend mode whether or not the
                // vend threw; a failure here is logged so it does not hide the vend's exception.
                try
                {
                    SetMode(Mode.Chill);
                }
                catch (Exception e)
                {
                    _log.Error("Failed to start chiller on delay " + e.Message, e);
                }
            }
        }

        private void SpecialVend(int machineId, string location)
        {
            _log.DebugFormat("Special Vend {0}:{1}", machineId, location);
            // Overwrites any vend properties held by the base, then sets sugar level 0 and no cup
            // before vending the given location.
            base.ResetVendProperties(machineId);
            base.SetVendProperty(machineId, "SugarLevel", "0");
            base.SetVendProperty(machineId, "DispenseCup", "false");
            base.VendProduct(machineId, location);
        }

        public override bool Clean(int machineId)
        {
            _log.Debug("ProtShake::Clean(" + machineId + ")");

            WaitForManifoldChill();

            // Service and cleaning events are raised before any mode change, and the matching
            // completion events are raised at the end whatever happened to each bowl.
            OnVmsEvent(VMSEventType.AM_OUT_OF_SERVICE, "Going out of service");
            OnVmsEvent(VMSEventType.AM_CLEANING_STARTED, "Cleaning");

            SetMode(Mode.Clean);
            // Four bowls at locations "9" to "12", computed as i + 9; a failed bowl is logged and
            // the loop moves on to the next one.
            for (var i = 0; i < 4; i++)
            {
                _tempFail = false;
                try
                {
                    _log.Debug("Cleaning bowl #" + (i + 1));
                    SpecialVend(machineId, (i + 9).ToString());
                }
                catch (Exception e)
                {
                    _log.Error("Failed to clean bowl #" + (i + 1) + ": " + e.Message, e);
                }
                if (!_tempFail)
                    continue;
                _log.Info(string.Format("Failed to clean bowl {0} due to boiler issue.", i));
                _log.Info("DISABLING BOILER TO DO COLD WATER CLEANSE");
                try
                {
                    // A retry runs only when _tempFail was set during the first attempt; it
                    // switches to Vend mode and cleans the same location once more.
                    SetMode(Mode.Vend);
                    _tempFail = false;
                    _log.Debug("Cleaning bowl #" + (i + 1));
                    SpecialVend(machineId, (i + 9).ToString());
                }
                catch (Exception e)
                {
                    _log.Error("Failed on cold clean " + e.Message, e);
                }
            }

            try
            {
                SetMode(Mode.Chill);
            }
            catch (Exception e)
            {
                _log.Error("Failed to return to Chill mode " + e.Message, e);
            }

            OnVmsEvent(VMSEventType.AM_CLEANING_COMPLETE, "Cleaning completed");
            OnVmsEvent(VMSEventType.AM_IN_SERVICE, "Back in service");
            // Returns true in every case; bowl failures show up only in the log.
            return true;
        }


        /// <summary>
        /// Only returns the machine to Chill mode; the chill thread and the PrepareForVend
        /// subscription are left as they are.
        /// </summary>
        public void Dispose()
        {
            SetMode(Mode.Chill);
        }
    }
}
