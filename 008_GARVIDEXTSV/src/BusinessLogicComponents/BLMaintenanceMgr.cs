/*
 * Runs the automatic cleaning cycle for the vending hardware and reports the machine's service
 * status while it runs. The constructor reads the clean period and times from the container's
 * machine settings and turns a periodic interval into a list of daily times. It then arms a
 * one-shot timer for the next of those times. When the timer fires, the static callback runs Clean
 * on the instance. Clean cleans every machine id if the machine is idle, raising out-of-service
 * and then in-service events around the work, or retries five minutes later if the machine is
 * busy; either way the timer is re-armed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLMaintenanceMgr
    {
        public enum ServiceStatusMode
        {
            IN_SERVICE,     // device in full service, accepting money, dispensing product
            OUT_OF_SERVICE  // Out Of Service, not accepting money or dispensing product
        };

        public enum ServiceStatusReason
        {
            OPERATIONAL,            // Machine is operating with no impairments
            CLEANING,               // Machines are cleaning internal devices
            WASTE_CONTAINER_FULL    // Waste container is full - probably jam?   
        };

        public class ServiceStatusEventArgs : EventArgs
        {
            private ServiceStatusMode _serviceMode;
            private ServiceStatusReason _reasonCode;

            public ServiceStatusMode Mode
            {
                get { return _serviceMode; }
                set { _serviceMode = value; }
            }

            public ServiceStatusReason Reason
            {
                get { return _reasonCode; }
                set { _reasonCode = value; }
            }
            
            public ServiceStatusEventArgs(ServiceStatusMode mode, ServiceStatusReason reason)
            {
                Mode = mode;
                Reason = reason;
            }
        }

        public delegate void ServiceStatusEventHandler(object sender, ServiceStatusEventArgs e);
        public event ServiceStatusEventHandler ServiceStatusChanged;

        public ServiceStatusMode ServiceStatus { get; private set; }



        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()
            .DeclaringType);


        /// <summary>
        /// The mode is stored before the event is raised, so handlers that read ServiceStatus see
        /// the new mode. Handler exceptions are logged rather than thrown, so a failing subscriber
        /// cannot abort Clean between its two status changes.
        /// </summary>
        public void OnServiceStatusEvent(ServiceStatusMode mode, ServiceStatusReason reason)
        {
            ServiceStatus = mode;


            try
            {
                if (ServiceStatusChanged != null)
                {
                    ServiceStatusChanged(this, new ServiceStatusEventArgs(mode, reason));
                }
            }
            catch (Exception err)
            {
                Log.Error("OnServiceStatusEvent failed: " + err.Message, err);
            }
        }

        readonly TSVMgr _container;
        CleanPeriod _cleanPeriod;
        TimeSpan[] _cleanAt;
        /// <summary>
        /// The callback-only Timer constructor creates a stopped timer. This placeholder is
        /// replaced in ActivateCleaningCycle by one carrying this instance as state, and it stays
        /// in place if cleaning is disabled.
        /// </summary>
        private Timer _cleaningCycle = new Timer(CleanCb);

        public BLMaintenanceMgr(TSVMgr container)
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Debug("::BLMaintenanceMgr()");
            _container = container;
            // The settings are copied into fields here, and ActivateCleaningCycle may rewrite both
            // fields.
            _cleanPeriod = _container.MachineSettings.CleanPeriod;
            _cleanAt = _container.MachineSettings.CleanAt;
            ServiceStatus = ServiceStatusMode.IN_SERVICE;
            ActivateCleaningCycle();
        }

        private void ActivateCleaningCycle()
        {
            switch (_cleanPeriod)
            {
                case CleanPeriod.Never:
                    Log.Debug("Specified to Never clean");
                    break;
                case CleanPeriod.Periodic:
                    // Periodic needs exactly one entry, the interval; any other count disables
                    // cleaning.
                    if (_cleanAt.Length != 1)
                    {
                        Log.ErrorFormat("Unexpected number of CleanAt periods specified {0} for {1}. Disabling cleaning.",
                                        _cleanAt.Length, _cleanPeriod);
                        _cleanPeriod = CleanPeriod.Never;
                    }
                    else
                    {
                        // The interval is expanded into times of day from midnight until one full
                        // day is reached. For example, 7 hours gives 00:00, 07:00, 14:00 and
                        // 21:00, since 28 hours stops the loop. The period then becomes Daily, so
                        // NextCleaningTime only has to handle Daily and Never.
                        TimeSpan interval = _cleanAt[0];
                        List<TimeSpan> cleanAts = new List<TimeSpan>();
                        // reset counter for daily clean cycle
                        for (var t = new TimeSpan(0); t.TotalDays < 1; t = t.Add(interval))
                        {
                            Log.DebugFormat("Clean at Interval: {0}, next: {1}", interval, t);
                            cleanAts.Add(t);
                        }
                        _cleanPeriod = CleanPeriod.Daily;
                        _cleanAt = cleanAts.ToArray();
                    }
                    break;
                // Daily times are used as given, in array order.
                case CleanPeriod.Daily:
                    break;
                default:
                    Log.Error("Unsupported cleaning period : " + _cleanPeriod);
                    _cleanPeriod = CleanPeriod.Never;
                    break;
            }

            if (_cleanPeriod == CleanPeriod.Never)
                return;

            Log.DebugFormat("Clean [{0}] at {1}", _cleanPeriod, string.Join(", ", _cleanAt.Select(a => a.ToString()).ToArray()));

            // A due time and period of -1 create the timer stopped. Passing this as state is how
            // the static callback reaches the instance.
            _cleaningCycle = new Timer(CleanCb, this, -1, -1); // -1 implies no timeout

            // schedule the first cleanup time
            // determine the next time to clean from time of now
            ScheduleNextClean(NextCleaningTime());
        }

        /// <summary>
        /// Returns a time of day, not a delay. With times 00:00, 06:00, 12:00 and 18:00, 13:30
        /// gives 18:00. At 19:00 no time is later, so it falls back to the first, 00:00, and
        /// ScheduleNextClean moves that to the next day.
        /// </summary>
        private TimeSpan? NextCleaningTime()
        {
            if (_cleanAt.Length <= 0)
                return null;

            switch (_cleanPeriod)
            {
                case CleanPeriod.Daily:
                    // The cast to nullable makes FirstOrDefault return null when nothing matches,
                    // rather than TimeSpan.Zero, which would look like midnight.
                    TimeSpan? cleanAt = _cleanAt.Select(a => (TimeSpan?) a).FirstOrDefault(n => n > DateTime.Now.TimeOfDay);
                    TimeSpan retVal = cleanAt ?? _cleanAt[0];
                    Log.Debug("Next clean scheduled for " + retVal);
                    return retVal;
                case CleanPeriod.Never:
                    return null;
            }

            Log.Error("Unsupported operational CleanPeriod: " + _cleanPeriod);
            return null;
        }

        /// <summary>
        /// The method is static because the field initializer for _cleaningCycle cannot reference
        /// an instance method.
        /// </summary>
        private static void CleanCb(Object o)
        {
            BLMaintenanceMgr me = o as BLMaintenanceMgr;
            try
            {
                me.Clean();
            }
            catch (Exception err)
            {
                Log.Error("Exception during cleaning cycle " + err.Message, err);
                // The exception is not rethrown on the thread-pool thread; the next regular run
                // is scheduled instead.
                try
                {
                    // Rescheduling is repeated here because the exception may have skipped Clean's
                    // own call; without it the one-shot timer would stop for good.
                    me.ScheduleNextClean(me.NextCleaningTime());
                }
                catch (Exception ex)
                {
                    Log.Error("Scheduling next cleaning cycle failed " + ex.Message, ex);
                }
            }
        }

        private void Clean()
        {
            Log.Info("BLMaintenanceMgr::Clean()");

            // A busy machine is not interrupted and falls through to the five-minute retry below.
            if (_container.MachineStatus.IsIdle())
            {
                Log.Debug("Machine is idle, start clean cycle");
                // automated cleaning cycle activated
                IVendingMachineInterface vmc = _container.VendManager.Vmc;
                if (vmc == null)
                {
                    Log.Debug("Cannot clean... no vending component constructed");
                    ScheduleNextClean(NextCleaningTime());
                    return;
                }

                // The finally block below restores IN_SERVICE even if enumerating the machine ids
                // throws.
                OnServiceStatusEvent(ServiceStatusMode.OUT_OF_SERVICE, ServiceStatusReason.CLEANING);
            
                try
                {
                    // iterate through all machine id's defined for this VMC
                    foreach (var machine in vmc.MachineIds())
                    {
                        Log.Debug("Clean machine id #" + machine);
                        try
                        {
                            // The per-machine catch lets the remaining ids be cleaned after one
                            // fails.
                            _container.VendManager.Vmc.Clean(machine);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(String.Format("Cleaning Machine ID #{0} failed. ", machine) + ex.Message, ex);
                        }
                    }
                }
                finally
                {
                    OnServiceStatusEvent(ServiceStatusMode.IN_SERVICE, ServiceStatusReason.OPERATIONAL);
                }
                // finally schedule the next cleaning cycle
                ScheduleNextClean(NextCleaningTime());
                return;
            }
            else
            {
                Log.Debug("System is busy. Reschedule cleaning 5 minutes in future");
            }

            // The retry time wraps past midnight. At 23:58 it gives 00:03, which ScheduleNextClean
            // moves to the next day.
            ScheduleNextClean(DateTime.Now.AddMinutes(5).TimeOfDay); 
        }

        /// <summary>
        /// Turns a time of day into a one-shot delay. At 19:00 with cleanAt 00:00, today's target
        /// has passed, so tomorrow's midnight is used, which gives 18,000,000 ms. A null time is
        /// logged and leaves the timer unchanged.
        /// </summary>
        private void ScheduleNextClean(TimeSpan? cleanAtNullable)
        {
            if (cleanAtNullable == null)
            {
                Log.Error("Attempt to schedule null cleaning time");
                return;
            }
            var cleanAt = cleanAtNullable.Value;

            DateTime now = DateTime.Now;
            DateTime target = now.Date + cleanAt;
            if (target < now)
                target = now.Date.AddDays(1) + cleanAt;

            var then = (int)(target - now).TotalMilliseconds;
            // The period of -1 means the timer fires once, so every path through Clean must call
            // this again to keep the cycle running.
            _cleaningCycle.Change(then, -1); // -1 implies no timeout
        }
    }
}
