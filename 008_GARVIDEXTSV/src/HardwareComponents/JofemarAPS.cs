/*
 * Drives a two-machine vending controller over a TCP link. Each request is an opcode with a
 * comma-joined ASCII payload. A reply arriving on the link's callback is matched against the
 * predicate of the one request currently waiting. A vend moves through the VendStatus states:
 * VendProduct sends the request and reaches Acknowledged. Unsolicited progress reports then
 * advance the state and signal the wait handle that CheckDropSensor and WaitForUnblockedDropSensor
 * block on. A background thread polls machine and delivery-module status while nothing else is
 * running. It keeps a per-machine fault summary that CanVendProduct consults and raises door
 * events. Per-machine maps translate coil numbers to controller channels, and AutoMap rebuilds
 * them by probing every channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net;
using log4net.Ext.GARVIDEX;
using log4net.Config;
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Interface members with no counterpart on this controller either do nothing, return fixed
    /// values, or throw NotSupportedException.
    /// </summary>
    internal class JofemarAPS : IVendingMachineInterface
    {
        /// <summary>
        /// Default time, in milliseconds, that SynchronousRequest waits for a matching reply. The
        /// full status read in GetFaultsInternal also uses it.
        /// </summary>
        private const int DfltToutMsec = 2000;
        /// <summary>
        /// Shorter per-request wait used for channel status requests and for each status request
        /// made inside SyncWaitForStatus.
        /// </summary>
        private const int ChannelTrayInfoTout = 1000;
        /// <summary>
        /// Number of attempts GetChannelTrayInfo makes when a request fails with a non-timeout
        /// exception. A timeout ends the attempts at once and returns the cached value instead.
        /// </summary>
        private const int CHANNEL_INFO_RETRIES = 3;

        /// <summary>
        /// Set with "as", so it is null if the constructor receives another type. The poll thread
        /// skips its pass while this is null.
        /// </summary>
        TSVMgr _owner;

        /// <summary>
        /// Also serves as the lock object in SynchronousRequest, so at most one request is waiting
        /// for a reply at a time.
        /// </summary>
        readonly TCPLink _link;

        /// <summary>
        /// Set by LinkHandler when an incoming message satisfies _waitingFor. SynchronousRequest
        /// resets it before each send.
        /// </summary>
        readonly AutoResetEvent _waitResponse;
        /// <summary>
        /// Set after each vend progress report handled in Acknowledged or Vended state. VendProduct
        /// resets it before every vend request.
        /// </summary>
        readonly AutoResetEvent _waitVend;

        /// <summary>
        /// Predicate for the reply that SynchronousRequest is waiting on. While it is null, every
        /// message takes the unsolicited path in LinkHandler.
        /// </summary>
        Func<Opcode, string[], bool> _waitingFor;
        /// <summary>
        /// Written on the link's callback thread before _waitResponse is set, and read by the
        /// waiting thread after it wakes.
        /// </summary>
        TCPLink.TCPMessage _responseMessage;
        /// <summary>
        /// Changed only through Transition. It is read and written by callers, the link callback
        /// and the poll thread without a lock.
        /// </summary>
        VendStatus _state;

        /// <summary>
        /// Sent as the uint message type on the link. Each report value is its request value plus
        /// one: 400/401, 403/404, 407/408.
        /// </summary>
        enum Opcode
        {
            RegisterTerminal = 0x01,

            RequestVendChannel = 400,
            ReportVendChannel = 401,
            ReportVendProgress = 402,

            RequestChannelStatus = 403,

            ReportChannelStatus = 404,

            RequestStatus = 407,

            ReportStatus = 408,
        }

        /// <summary>
        /// Normal vend path is Idle, Requested, Acknowledged, then Vended and/or Delivered, with
        /// RequestFailed and VendFailed as failures. Mapping and ScanningFaults mark AutoMap and
        /// the poll thread holding the controller.
        /// </summary>
        enum VendStatus
        {
            Idle,
            Requested, // Opcode.RequestVendChannel, awaiting Opcode.ReportVendChannnel.
            Acknowledged, // Returned a successful Opcode.ReportVendChannel, waiting for Opcode.ReportVendProgress.
            RequestFailed, // ReportVendChannel returned error
            VendFailed,    // Result code 0 handling an Opcode.ReportVendProgress
            Vended,        // Result code 1 handling an Opcode.ReportVendProgress
            Delivered,     // Result code 2 handling an Opcode.ReportVendProgress
            Mapping,
            ScanningFaults,
        }

        /// <summary>
        /// Decoded from a channel status reply by GetChannelTrayInfo and cached per machine and
        /// channel in _lastChannelInfo.
        /// </summary>
        public struct ChannelTrayInfo
        {
            /// <summary>
            ///   channel has a tray
            /// </summary>
            public bool Detected { get; set; }

            /// <summary>
            ///  channel is empty.
            /// </summary>
            public bool Empty { get; set; }

            /// <summary>
            ///   channel is unable to move.
            /// </summary>
            public bool Jammed { get; set; }

            /// <summary>
            ///  The tray photocell reports no fault.
            /// </summary>
            public bool TrayPhotocellOK { get; set; }

            /// <summary>
            /// Chaining to the default constructor lets the auto-properties be assigned inside a
            /// struct constructor.
            /// </summary>
            public ChannelTrayInfo(bool detected, bool empty, bool jammed, bool trayPhotocellOK)
                : this()
            {
                Detected = detected;
                Empty = empty;
                Jammed = jammed;
                TrayPhotocellOK = trayPhotocellOK;
            }
        }

        /// <summary>
        /// Last fault summary per machine id (0 or 1). It starts empty, so until the first poll
        /// IsMachineDown depends only on the link.
        /// </summary>
        Dictionary<string, bool>[] _quickFaultCondition;

        /// <summary>
        ///   Summarize a set of faults into a hash suitable for comparison to another round of faults.
        /// </summary>
        static Dictionary<string, bool> SummarizeFaults(IEnumerable<Fault> faults)
        {
            // Used as a set of fault hashes: equal hashes collapse into one key and every value is
            // true.
            var summary = new Dictionary<string, bool>();
            foreach (var f in faults)
            {
                summary[f.Hash()] = true;
            }
            return summary;
        }

        /// <summary>
        /// Equal only when both hold exactly the same keys with equal values. The count check
        /// rejects most differences before the set differences are computed.
        /// </summary>
        static bool SameFaults(Dictionary<string, bool> left, Dictionary<string, bool> right)
        {
            if (left.Count != right.Count)
                return false;
            if (left.Keys.Except(right.Keys).Any())
                return false;
            if (right.Keys.Except(left.Keys).Any())
                return false;
            // The key sets are already known to match here, so right[pair.Key] cannot miss.
            return left.All(pair => pair.Value.Equals(right[pair.Key]));
        }

        /// <summary>
        /// Were there FAULT_MACHINE_DISCONNECTED or !TCPLink.IsConnected last we checked the faults?
        /// </summary>
        bool IsMachineDown(int machineID, IDictionary<string, bool> faults)
        {
            // Down when the link is absent or disconnected, or when the summary holds a fault
            // hashing like MachineDisconnectedFault for this machine.
            return !(_link != null && _link.IsConnected) ||
                faults.ContainsKey(MachineDisconnectedFault(machineID).Hash());
        }

        /// <summary>
        ///   Maintenance door is open.
        /// </summary>
        /// <returns>null if the machine is down, otherwise whether there's a door open fault</returns>
        bool? IsDoorOpenFault(int machineID, IDictionary<string, bool> faults)
        {
            // Null means "unknown" rather than "closed", so a down machine's missing door fault is
            // never taken as a closed door.
            return IsMachineDown(machineID, faults) ? (bool?)null : faults.ContainsKey(DoorOpenFault(machineID).Hash());
        }

        /// <summary>
        /// Last known door state per machine, null until the first poll that finds the machine up.
        /// Indexed by machine id.
        /// </summary>
        bool?[] _isDoorOpen = new bool?[] {null, null, null };

        private void StartStatusPoll()
        {
            // Background thread, so it does not keep the process alive. It runs for the life of
            // the process.
            _pollThread = new Thread(delegate()
            {
                // First poll happens 40 seconds after construction.
                Thread.Sleep(TimeSpan.FromSeconds(40));   // Let system stabilize on boot

                while (true) // forever
                {
                    try
                    {
                        var machineIDs = MachineIds();
                        // TakeWhile ends this pass at the first machine where the link is down, a
                        // vend or map is in progress, or the cart holds items. Remaining machines
                        // wait for the next pass.
                        foreach (var machine in machineIDs.TakeWhile(mid =>
                            _link != null && _link.IsConnected &&  // Link is up
                            _state == VendStatus.Idle && // And there's nothing else going on
                            _owner != null && (_owner.ShoppingCart == null || _owner.ShoppingCart.GetItemCount() == 0)))// and no one is waiting at the cart.
                        {
                            // Marks the controller busy so StartMultiVend and AutoMap wait until
                            // this scan returns to Idle.
                            Transition(VendStatus.ScanningFaults);
                            try
                            {
                                Log.InfoFormat("START - Polling Machine {0} for faults", machine);
                                // quick=true sends only the status request, with no per-channel
                                // requests. GetFaultsInternal is an iterator, so the request runs
                                // when SummarizeFaults enumerates it and its exceptions are caught
                                // below.
                                IEnumerable<Fault> gotTheseFaults = GetFaultsInternal(machine, true);
                                if (gotTheseFaults == null)
                                {
                                    Log.Error("Got null instead of faults. Skipping scan");
                                    continue;
                                }
                                var faultState = SummarizeFaults(gotTheseFaults);
                                if (faultState == null)
                                {
                                    Log.Error("Got null from SummarizeFaults? Skipping scan");
                                    continue;
                                }
                                // Any change in the set of faults clears the owner's inventory
                                // level cache.
                                if (!SameFaults(_quickFaultCondition[machine], faultState))
                                    _owner.VendManager.ClearInventoryLevelCache();

                                // Log door open/close events.
                                var doorOpen = IsDoorOpenFault(machine, faultState);
                                // Door state is updated only when the machine is up.
                                if (doorOpen != null)
                                {
                                    // The first observation only records the state, so no door
                                    // event is raised at startup.
                                    if (_isDoorOpen[machine] != null && // not first poll,
                                        doorOpen != _isDoorOpen[machine])  // and something changed.
                                    {
                                        var vmsEventID = doorOpen.Value ? VMSEventType.DOOR_OPENED : VMSEventType.DOOR_CLOSED;
                                        // Machine number in the text is 1-based, e.g. machine 0
                                        // opening gives "DOOR_OPENED Machine #1".
                                        OnVmsEvent(this, new VmsEventArgs(vmsEventID, vmsEventID.ToString() + " Machine #" +
                                                                                      (machine + 1)));
                                    }
                                    _isDoorOpen[machine] = doorOpen;
                                }

                                // Stored after the comparison so the next pass compares against
                                // this one. CanVendProduct also reads it.
                                _quickFaultCondition[machine] = faultState;
                            }
                            catch (Exception ex)
                            {
                                // Errors during one machine's scan are logged and the state still
                                // returns to Idle below.
                                Log.Error("Failed while polling status " + ex.Message, ex);
                            }
                            // Returning to Idle lets the TakeWhile condition pass for the next
                            // machine.
                            Transition(VendStatus.Idle);
                            Log.InfoFormat("END - polling for faults");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Unexpected exception " + ex.Message, ex);
                    }
                    // Passes repeat every 3 seconds after the previous pass ends.
                    Thread.Sleep(3 * 1000);
                } // While(true) forever
            }
            ) { IsBackground = true };

            // Apartment state must be set before Start is called.
            _pollThread.SetApartmentState(ApartmentState.STA);
            _pollThread.Start();
        }

        Thread _pollThread;

        /// <summary>
        /// Builds one map per machine id from the owner's product store. Keys are coil numbers and
        /// values are controller channels, with an empty value meaning unmapped. The array is
        /// indexed by id, so ids must run from 0.
        /// </summary>
        private void LoadMaps()
        {
            Log.Enter("JofemarAPS.LoadMaps()");
            var machineIDs = MachineIds();
            _channelMap = new Dictionary<string, string>[machineIDs.Length];
            foreach (var machineID in machineIDs)
                _channelMap[machineID] = _owner.Product.GetMap(machineID);
        }

        /// <summary>
        /// Order matters. The handler is attached before Activate, so events raised during
        /// activation reach LinkHandler. Maps are loaded before InitializeChannelInfoCache reads
        /// them. Polling starts last, once all shared state exists.
        /// </summary>
        public JofemarAPS(object owner)
        {
            _waitResponse = new AutoResetEvent(false);
            _waitVend = new AutoResetEvent(false);

            log4net.Config.XmlConfigurator.Configure();
            Log.Enter("JofemarAPS()");
            _owner = owner as TSVMgr;
            _link = new TCPLink();
            _link.TCPEventCb += LinkHandler;
            _link.Activate();

            LoadMaps();

            // One empty summary for each of the two ids returned by MachineIds.
            _quickFaultCondition = new Dictionary<string, bool>[2] { new Dictionary<string, bool>(), new Dictionary<string, bool>() };

            InitializeChannelInfoCache();
            StartStatusPoll();
        }

        /// <summary>
        /// Cache key, e.g. machine 1 and channel "153" give "#1@153".
        /// </summary>
        static string HashMidChannel(int? machineID, string channel) { return string.Format("#{0}@{1}", machineID, channel); }

        /// <summary>
        ///   Seed the last channel tray info for each mapped channel.
        /// </summary>
        void InitializeChannelInfoCache()
        {
            foreach (var machineId in MachineIds())
            {
                foreach (var kvp in _channelMap[machineId])
                {
                    // Seeds each mapped channel as detected, not empty, not jammed and photocell
                    // OK. A timeout before the first real read therefore reports the channel as
                    // vendable.
                    _lastChannelInfo[HashMidChannel(machineId, kvp.Value)] = new ChannelTrayInfo(true, false, false, true);
                }
            }
        }

        /// <summary>
        /// Written under its own lock in GetChannelTrayInfo. Seeding happens in the constructor
        /// before the poll thread starts.
        /// </summary>
        Dictionary<string, ChannelTrayInfo> _lastChannelInfo = new Dictionary<string, ChannelTrayInfo>();

        /// <summary>
        /// Runs on the link's event thread, so it must not block on the request lock.
        /// </summary>
        private void LinkHandler(object sender, TCPLink.TCPMessage e)
        {
            switch (e.TCPEvent)
            {
                case TCPLink.TCPEvent.Connected:
                    Log.Info("JofemarAPS: Link Connected. Registering as controller");
                    // Registers with the ASCII payload "Controller" under the RegisterTerminal
                    // opcode.
                    var registerController = Encoding.ASCII.GetBytes("Controller");
                    _link.SendMessage((uint)Opcode.RegisterTerminal, registerController, (uint) registerController.Length);
                    //
                    // Give the link service 100ms to complete the registration.
                    //
                    Thread.Sleep(100);
                    break;

                case TCPLink.TCPEvent.Disconnected:
                    //
                    // We don't currently have a means to "log in" - so can't determine what vms event to dispatch here...
                    //
                    Log.Info("JofemarAPS: Link Disconnected");
                    break;

                case TCPLink.TCPEvent.Message:
                    Log.InfoFormat("JofemarAPS: Message {0} received", e.Opcode);

                    // A message is a reply only when a request is waiting and its predicate
                    // accepts the opcode and parsed fields. Otherwise only vend progress reports
                    // are acted on, and other messages are only logged.
                    if (_waitingFor != null && _waitingFor((Opcode)e.Opcode, Results(e.Data)))
                    {
                        // Stored before Set so the woken thread sees this message.
                        _responseMessage = e;
                        _waitResponse.Set();
                    }
                    else
                    {
                        /* Not all of the status messages are requested */
                        if (e.Opcode == (uint)Opcode.ReportVendProgress)
                            HandleVendProgress(e);
                    }

                    break;

                default:
                    // Unknown link event types throw on the link's thread.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void HandleVendProgress(TCPLink.TCPMessage tcpMessage)
        {
            // Field 2 of the parsed payload holds the progress code.
            var results = Results(tcpMessage.Data);

            // Progress is accepted only while a vend is Acknowledged or already Vended. In any
            // other state it is logged, and waiters are not woken.
            switch (_state)
            {
                case VendStatus.Acknowledged:
                case VendStatus.Vended:     /* We may see a VENDED then a DELIVERED so dont' assume we get either */
                    switch (results[2])
                    {
                        case "0":
                            Log.Error("JofemarAPS Vend failed: " + tcpMessage);
                            Transition(VendStatus.VendFailed);
                            break;

                        case "1":
                            // A repeated code 1 returns without signalling _waitVend.
                            if (_state == VendStatus.Vended) // Already?
                            {
                                Log.Error("Vended status repeated! " + tcpMessage);
                                return;
                            }
                            Log.Debug("JofemarAPS Vended: " + tcpMessage);
                            Transition(VendStatus.Vended);
                            break;

                        case "2":
                            Log.Debug("JofemarAPS Delivered: " + tcpMessage);
                            Transition(VendStatus.Delivered);
                            break;

                        default:
                            Log.Error("Unsupported vend progress code " + tcpMessage);
                            break;
                    }
                    // Wakes CheckDropSensor or WaitForUnblockedDropSensor after codes 0 and 2, an
                    // unknown code, or a first code 1.
                    _waitVend.Set();
                    break;

                default:
                    Log.ErrorFormat("Unexpected VendProgress event in state {0}", _state);
                    break;
            }
        }

        /// <summary>
        /// Sends one request, then blocks until LinkHandler accepts a message through isMatch or
        /// the timeout expires, and returns the reply's parsed fields. reportOpcode appears only in
        /// log and exception text.
        /// </summary>
        private string[] SynchronousRequest(Opcode requestOpcode, Opcode reportOpcode, Func<Opcode, string[], bool> isMatch, string dataString = "", int timeoutMsec = DfltToutMsec)
        {
            // Serializes requests, because _waitingFor, _waitResponse and _responseMessage hold
            // room for only one in-flight request.
            lock (_link)
            {
                Log.DebugFormat("SynchronousRequest({0}, {1}, '{2}', {3}msec", requestOpcode, reportOpcode, dataString, timeoutMsec);
                byte[] dataToSend = Encoding.ASCII.GetBytes(dataString);

                // Reset before sending so a signal left by an earlier late reply cannot satisfy
                // this wait.
                _waitResponse.Reset();
                _waitingFor = isMatch; 
                _link.SendMessage((uint)requestOpcode, dataToSend, (uint)dataToSend.Length);
                // On timeout the exception leaves _waitingFor set, so a late reply can still be
                // matched. The next request's Reset discards that signal.
                if (!_waitResponse.WaitOne(timeoutMsec))
                    throw new TimeoutException(string.Format("Never got expected report {0} to request {1}", reportOpcode, requestOpcode));
                _waitingFor = null;
                return Results(_responseMessage.Data);
            }
        }

        /// <summary>
        /// Repeats status requests until isDone accepts one or the total time runs out. Each
        /// request may take up to 1000 ms; timeouts are logged and retried, and other exceptions
        /// propagate. For example, a 30000 ms budget allows about 30 attempts that each time out.
        /// </summary>
        private string[] SyncWaitForStatus(Func<string[], bool> isDone, int timeoutMsec)
        {
            var endTime = DateTime.Now.Add(TimeSpan.FromMilliseconds(timeoutMsec));

            while (DateTime.Now < endTime)
            {
                try
                {
                    // Any status report matches; no fields are checked.
                    var results = SynchronousRequest(Opcode.RequestStatus, Opcode.ReportStatus, (opcode, payload) => opcode == Opcode.ReportStatus, timeoutMsec: ChannelTrayInfoTout);

                    if (isDone(results))
                        return results;
                }
                catch (TimeoutException ex)
                {
                    Log.Error("Timed out waiting for status report " + ex.Message, ex);
                }
            }

            // Should get here if expired without having found status, otherwise we return from within loop
            throw new TimeoutException(string.Format("Failed to observe expected status within {0} msec", timeoutMsec));
        }

        /// <summary>
        /// WaitIdle takes seconds, so this waits up to 10000 seconds for the poll scan to finish,
        /// checking every 5 s. It throws TimeoutException if the controller is still busy.
        /// </summary>
        public void StartMultiVend(bool isMultiVend)
        {
            if (_state == VendStatus.ScanningFaults)
                WaitIdle(10 * 1000);
            // Vended is kept because DeliveryBinFull reports that state as a full bin. Any other
            // state is reset to Idle.
            if (_state != VendStatus.Vended)
                Transition(VendStatus.Idle);
        }

        public void ResetVendProperties(int machineId)
        {
        }

        public void SetVendProperty(int machineId, string name, string value)
        {
        }

        public event VmsEventDelegate VmsEvent;

        /// <summary>
        /// Raises the event directly, without the logging wrapper of the two-argument overload.
        /// </summary>
        protected virtual void OnVmsEvent(VmsEventArgs e)
        {
            if (VmsEvent != null)
            {
                VmsEvent(this, e);
            }
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a coil that is not in the
        /// machine's map.
        /// </summary>
        string MappedTo(int machineId, string location)
        {
            return _channelMap[machineId][location];
        }

        /// <summary>
        /// Only place _state is assigned; each change is logged as old-&gt;new.
        /// </summary>
        VendStatus Transition(VendStatus newState)
        {
            Log.DebugFormat("JofemarAPS {0}->{1}", _state, newState);
            _state = newState;
            return newState;
        }

        public void VendProduct(int machineId, string location)
        {
            // Wait for delivered notification if last vend was multi-vend, for 30s
            if (_state == VendStatus.Delivered)
                SyncWaitForStatus(results => results[4].Equals("1") /* Bin full no longer full */,
                    30 * 1000);

            string mappedTo = MappedTo(machineId, location);
            // An empty channel marks an unmapped coil.
            if (mappedTo.Length == 0)
                throw new Exception("Attempt to vend from unmapped coil " + location);
            // Payload is "maq<n>,<channel>,<id>". For example, machine 0, channel "153" and the
            // first id give "maq1,153,1", and _reqId then becomes 2.
            string dataToSend = MData(machineId, mappedTo, _reqId++);
            // Reset before the request so only progress for this vend wakes the drop-sensor waits.
            _waitVend.Reset();
            Transition(VendStatus.Requested);
            // A reply counts only when field 0 names this machine and field 1 names this channel.
            var results = SynchronousRequest(Opcode.RequestVendChannel, Opcode.ReportVendChannel,
                (responseOpcode, payload) =>
                    responseOpcode == Opcode.ReportVendChannel &&
                        payload[0].Equals(Machine(machineId)) &&
                        payload[1].Equals(mappedTo), dataToSend);

            // Field 2 of the reply carries the result code.
            switch (results[2])
            {
                case "0": // Successful
                    Transition(VendStatus.Acknowledged);
                    return;

                case "1":
                    Transition(VendStatus.RequestFailed);
                    OnVmsEvent(new VmsEventArgs(VMSEventType.TLS_BUSY_FAIL, "Vend failed... Busy"));
                    throw new Exception("Vend failed... Busy");

                case "2":
                    Transition(VendStatus.RequestFailed);
                    OnVmsEvent(new VmsEventArgs(VMSEventType.AM_OUT_OF_SERVICE, "Vend failed... Out Of Service"));
                    throw new Exception("Vend failed... Out Of Service");
            }

            // Other codes raise TLS_OTHER_STATUS without throwing and leave the state at
            // Requested, for which CheckDropSensor returns false.
            string message = "Other error [" + string.Join("_", results) + "]";
            OnVmsEvent(new VmsEventArgs(VMSEventType.TLS_OTHER_STATUS, message));
        }

        public void Deliver(int machineId)
        {
        }

        public bool HasInventorySensor(int machineId, string location)
        {
            return true;
        }

        /// <summary>
        /// Controller machine names are 1-based: id 0 gives "maq1".
        /// </summary>
        string Machine(int machineId)
        {
            return string.Format("maq{0}", machineId + 1);
        }

        /// <summary>
        /// Prepends the machine name to the given fields.
        /// </summary>
        string MData(int machineId, params object[] pStrings)
        {
            var before = new object[] { Machine(machineId) };
            var all = new object[before.Length + pStrings.Length];
            for (int i = 0; i < before.Length; i++)
                all[i] = before[i];
            for (int i = 0; i < pStrings.Length; i++)
                all[i + before.Length] = pStrings[i];
            return Data(all);
        }

        /// <summary>
        /// Joins each value's ToString with commas, e.g. ("maq1", "153") gives "maq1,153".
        /// </summary>
        string Data(params object[] pStrings)
        {
            return string.Join(",", pStrings.Select(a => a.ToString()).ToArray());
        }

        /// <summary>
        /// Decodes ASCII, trims surrounding whitespace, and splits on both commas and hyphens. For
        /// example, "maq1,153-0" gives ["maq1","153","0"].
        /// </summary>
        string[] Results(byte[] result)
        {
            return Encoding.ASCII.GetString(result).Trim().Split(',', '-');
        }

        /// <summary>
        /// Accepts only the exact strings "0" and "1".
        /// </summary>
        bool ZeroOne2Bool(string s)
        {
            switch (s)
            {
                case "0": return false;
                case "1": return true;
                default: throw new ArgumentOutOfRangeException("Expecting 0 or 1 boolean value got " + s);
            }
        }

        ChannelTrayInfo GetChannelTrayInfo(int machineId, string channel)
        {
            var dataToSend = MData(machineId, channel);
            // Expected machine name in field 0 of the reply.
            var str = Machine(machineId);

            string[] results = null;
            // A successful reply breaks out. A timeout returns the cached value at once. Any other
            // exception is retried, and the third failure is rethrown.
            for (int retry = 0; retry < CHANNEL_INFO_RETRIES; retry++)
            {
                try
                {
                    results = SynchronousRequest(Opcode.RequestChannelStatus, Opcode.ReportChannelStatus,
                        (responseOpcode, payload) =>
                        responseOpcode == Opcode.ReportChannelStatus && payload[0].Equals(str) && payload[1].Equals(channel),
                        dataToSend, timeoutMsec: ChannelTrayInfoTout);
                    Log.Debug("Results: '" + string.Join("','", results) + "'");
                }
                catch (TimeoutException ex)
                {
                    Log.Error("TIMED OUT waiting for channel response. Using cached value. " + ex.Message, ex);
                    // Looks up only channels seeded at construction or read before; any other
                    // channel throws here.
                    lock (_lastChannelInfo)
                        return _lastChannelInfo[HashMidChannel(machineId, channel)];
                }
                catch (Exception ex)
                {
                    Log.Error("Request failed " + ex.Message, ex);
                    if (retry+1 >= CHANNEL_INFO_RETRIES)
                        throw;
                    // else retry.
                    continue;
                }
                break;      // normal loop exit
            } // for(retries)

            // Field 2 values "E" or "F" count as a failed read. Otherwise fields 2-4 must each be
            // "0" or "1", and field 5 equal to "00" means the photocell is OK. For example,
            // "maq1,153,1,0,0,00" decodes as detected, not empty, not jammed, photocell OK.
            if (results == null || results[2].Equals("E") || results[2].Equals("F"))
                throw new IOException(string.Format("Failed to get channel tray {0}:{1} info ['{2}']", machineId, channel, (results == null) ? "NULL" : results[2]));
            var ret = new ChannelTrayInfo
            {
                Detected = ZeroOne2Bool(results[2]),
                Empty = ZeroOne2Bool(results[3]),
                Jammed = ZeroOne2Bool(results[4]),
                TrayPhotocellOK = results[5].Equals("00"),
            };
            // The cache changes only after a full decode, so it always holds the last good
            // reading.
            lock (_lastChannelInfo)
                _lastChannelInfo[HashMidChannel(machineId, channel)] = ret;
            Log.DebugFormat("Detected: {0} Empty: {1} TrayPhotocellOK: {2}",
                            ret.Detected, ret.Empty, ret.TrayPhotocellOK);
            return ret;
        }

        public bool CanVendProduct(int machineId, string coilNumber)
        {
            Log.InfoFormat("JofemarAPS::CanVendProduct({0}, '{1}')", machineId, coilNumber);
            // No link means no vend, without consulting the fault summary.
            if (_link == null || !_link.IsConnected)
                return false;
            // Uses the poll thread's last summary rather than a fresh status request. Only the
            // channel read below goes to the controller.
            var machineFaults = _quickFaultCondition[machineId];
            var doorOpen = IsDoorOpenFault(machineId, machineFaults);
            // Refuses when the machine is down or its door is known to be open.
            if (IsMachineDown(machineId, machineFaults) || doorOpen != null && doorOpen.Value)
            {
                Log.ErrorFormat("Cannot vend coil {0} because of faults {1}", coilNumber, 
                    string.Join(", ", machineFaults.Keys.Select(e => e.ToString()).ToArray()));
                return false;
            }
            try
            {
                var channel = MappedTo(machineId, coilNumber);
                if (channel.Length == 0)
                    return false;
                var trayInfo = GetChannelTrayInfo(machineId, channel);
                // Jammed does not enter this decision; only presence, stock and the photocell do.
                return trayInfo.Detected && !trayInfo.Empty && trayInfo.TrayPhotocellOK;
            }
            catch (Exception ex)
            {
                // Any failure, including an unmapped coil or a failed channel read, gives false.
                Log.Error("CanVendProduct cannot get channel info for " + machineId + ":"
                    + coilNumber + ex.Message, ex);
                return false;
            }
        }

        public bool CanCook(int machineId)
        {
            return false;
        }

        public bool CheckDropSensor(int machineId, int timeoutMsec)
        {
            Log.DebugFormat("JofemarAPS::CheckDropSensor({0}, {1}) State = {2}", machineId, timeoutMsec, _state);
            // The outcome is judged from the vend state, not from a sensor read.
            switch (_state)
            {
                case VendStatus.Idle:
                case VendStatus.Requested:
                case VendStatus.RequestFailed:
                case VendStatus.VendFailed:
                    return false;
                
                case VendStatus.Acknowledged:
                case VendStatus.Vended:
                    Log.Debug("Waiting for drop...");
                    // Waits for the next progress signal. The result is taken from the state
                    // afterwards, so a timeout still returns true when the state is already Vended
                    // or Delivered.
                    var signalled = _waitVend.WaitOne(timeoutMsec);
                    Log.DebugFormat("Done waiting... {0}", signalled ? "SIGNALED" : "TIMED OUT");
                    return _state == VendStatus.Vended || _state == VendStatus.Delivered;

                case VendStatus.Delivered:
                    return true;             /* Success */

                default:
                    // Mapping and ScanningFaults reach here and throw.
                    throw new NotSupportedException("Unsupported vend state " + _state);
            }
        }

        public bool UnmanagedInventory(int machineId)
        {
            return false;
        }

        string _deviceName = "JofemarAPS";

        public string DeviceName(int machineId)
        {
            return _deviceName;
        }

        public bool DeliveryBinFull(int machineId)
        {
            // Reads the shared vend state, so machineId has no effect.
            return _state == VendStatus.Vended;
        }

        public IEnumerable<Fault> GetFaults(int machineID)
        {
            return GetFaultsInternal(machineID, false);
        }

        /// <summary>
        /// Create a sequence of faults for the machine, the delivery module and,
        /// unless quick, each mapped channel and tray.
        /// </summary>
        public IEnumerable<Fault> GetFaultsInternal(int machineId, bool quick)
        {
            //
            // If we're not connected skip asking for status and tray info.
            //
            if (!_link.IsConnected)
            {
                // With the link down, a single fault without a machine id is produced and the
                // sequence ends.
                yield return new Fault
                {
                    FaultCode = 0,
                    VmsEventID = VMSEventType.CM_UNRESPONSIVE,
                    FaultDescription = "Controller service down"
                };
                yield break;
            }

            // Runs when enumeration first reaches this point. Machine status is read from field
            // machineId*2 and the delivery module from field 4, so machine 1 reads field 2.
            var results = SynchronousRequest(Opcode.RequestStatus, Opcode.ReportStatus, (responseOpcode, payload) =>
                    responseOpcode == Opcode.ReportStatus, timeoutMsec: DfltToutMsec);

            // Machine status - in results
            //
            switch (results[machineId * 2])
            {
                // Status codes other than 0, 3, 5 and 9 add no machine fault.
                case "0":       // Disconnected
                    yield return MachineDisconnectedFault(machineId);
                    break;

                case "3":       // Out of Service
                    yield return new Fault
                    {
                        FaultCode = 0x03,
                        VmsEventID = VMSEventType.AM_OUT_OF_SERVICE,
                        FaultDescription = "Machine out of service",
                        MachineID = machineId
                    };
                    break;

                case "5":       // Unpaired
                    yield return new Fault
                    {
                        FaultCode = 0x05,
                        VmsEventID = VMSEventType.CM_UNRESPONSIVE,
                        FaultDescription = "Machine control board disconnected",
                        MachineID = machineId
                    };
                    break;

                case "9":       // Door In Maintenance
                    yield return DoorOpenFault(machineId);
                    break;
            }

            // Delivery Bin
            switch (results[4])
            {
                case "0":
                    // Delivery module faults use MachineID 2 and end the sequence, so channel
                    // checks are skipped.
                    yield return new Fault { FaultCode = 0x00, VmsEventID = VMSEventType.CM_UNRESPONSIVE, FaultDescription = "Delivery module disconnected", MachineID = 2 };
                    yield break;

                case "3":
                    yield return new Fault { FaultCode = 0x03, VmsEventID = VMSEventType.AM_OUT_OF_SERVICE, FaultDescription = "Delivery module out of service", MachineID = 2 };
                    yield break;
            }

            // The poll thread passes quick=true, so it never issues per-channel requests.
            if (quick)  // Only machine and delivery module status when polled quickly.
                yield break;

            // Photocell state per tray. A tray is OK only if every mapped channel in it reads OK.
            var trayPhotoOk = new Dictionary<int, bool>();
            // For each channel that is mapped
            foreach (var pair in _channelMap[machineId])
            {
                if (pair.Value.Length == 0)     // Unmapped
                    continue;

                // A timed-out read returns the cached value, so stale data can produce faults
                // here. Other failures propagate through the enumerator.
                var info = GetChannelTrayInfo(machineId, pair.Value);

                // A non-numeric channel throws here, partway through enumeration.
                var coil = int.Parse(pair.Value);

                // Tray number from the channel, e.g. (153 - 100) / 10 = 5, and channels 110-119
                // give tray 1.
                var trayId = (coil - 100) / 10;
                if (!trayPhotoOk.ContainsKey(trayId))
                {
                    trayPhotoOk[trayId] = info.TrayPhotocellOK;
                }
                else
                {
                    // One is false so that answer is false
                    if (!info.TrayPhotocellOK)
                        trayPhotoOk[trayId] = false;
                }

                // One channel can yield several faults: undetected, empty and jammed are checked
                // independently.
                if (!info.Detected)
                {
                    yield return new Fault
                    {
                        FaultCode = 0x00,
                        VmsEventID = VMSEventType.TLS_NO_CHANNEL_DETECTED,
                        FaultDescription = string.Format("Undetected Coil={0} Channel={1}", pair.Key, pair.Value),
                        MachineID = machineId,
                        Channel = pair.Value
                    };
                }

                if (info.Empty)
                {
                    yield return new Fault
                    {
                        FaultCode = 0x00,
                        VmsEventID = VMSEventType.TLS_EMPTY_CHANNEL,
                        FaultDescription = string.Format("Empty Coil={0} Channel={1}", pair.Key, pair.Value),
                        MachineID = machineId,
                        Channel = pair.Value
                    };
                }

                if (info.Jammed)
                {
                    yield return new Fault
                    {
                        FaultCode = 0x00,
                        VmsEventID = VMSEventType.TLS_FAULT_IN_ELEVATOR_MOTOR,
                        FaultDescription = string.Format("Jammed Coil={0} Channel={1}", pair.Key, pair.Value),
                        MachineID = machineId,
                        Channel = pair.Value
                    };
                }
            }   // foreach

            var failedTrays = from t in trayPhotoOk.Keys
                              where trayPhotoOk[t] == false
                              select t;

            // One photocell fault per failed tray, highest tray first, with the tray number stored
            // in Channel.
            foreach (var badTray in failedTrays.OrderByDescending(t => t))
                yield return new Fault
                {
                    FaultCode = 0x00,
                    VmsEventID = VMSEventType.TLS_FAULT_IN_PHOTOTRANSISTORS,
                    FaultDescription = string.Format("Fault in tray #{0} photosensor", badTray),
                    MachineID = machineId,
                    Channel = badTray.ToString()
                };
        }

        /// <summary>
        /// IsMachineDown compares by this fault's hash, so it must match the fault that
        /// GetFaultsInternal yields.
        /// </summary>
        static Fault MachineDisconnectedFault(int machineId)
        {
            return new Fault
            {
                FaultCode = 0x00,
                VmsEventID = VMSEventType.CM_UNRESPONSIVE,
                FaultDescription = "Machine disconnected",
                MachineID = machineId
            };
        }

        /// <summary>
        /// IsDoorOpenFault compares by this fault's hash, so it must match the fault produced for
        /// status code 9.
        /// </summary>
        static Fault DoorOpenFault(int machineId)
        {
            return new Fault
            {
                FaultCode = 0x09,
                VmsEventID = VMSEventType.DOOR_OPENED,
                FaultDescription = "Door open",
                MachineID = machineId
            };
        }

        public bool ClearMachineFaults(int machineId)
        {
            return false;
        }

        public bool ClearMachineFaultsAsync(int machineId)
        {
            throw new NotSupportedException();
        }

        public void SetAbandonToStandby(int machineId, int minutes)
        {
            throw new NotSupportedException();
        }

        public void SetTakenToStandby(int machineId, int seconds)
        {
            throw new NotSupportedException();
        }

        public void SetDeviceName(string deviceName)
        {
            _deviceName = deviceName;
        }

        public bool Clean(int machineId)
        {
            throw new NotSupportedException();
        }

        public void Activate()
        {
        }

        /// <summary>
        /// Waits only while the state is Vended. onBlocked runs once on the calling thread before
        /// the wait. Returns true once the state has left Vended.
        /// </summary>
        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            Log.DebugFormat("JofemarAPS::WaitForUnblockedDropSensor({0}, {1}msec, {2})", machineId, timeout,
                onBlocked == null ? "NULL" : "handler");
            if (_state != VendStatus.Vended)
                return true;                
            if (onBlocked != null)
                onBlocked(machineId);          // Call local, for now (this thread)
            // Wakes on the next progress signal; a repeated code 1 does not signal, so that case
            // runs until the timeout.
            var signalled = _waitVend.WaitOne((int)timeout);
            Log.DebugFormat("Done waiting unblocked... {0}", signalled ? "SIGNALED" : "TIMED OUT");
            return _state != VendStatus.Vended;
        }

        //
        // Called when the vend sequence is done; returns to Idle unless the delivery bin is still full.
        //
        public void EndMultiVend()
        {
            Log.Enter("JofemarAPS::EndMultiVend()");
            if (_state != VendStatus.Vended)
            {
                Transition(VendStatus.Idle);
            }
        }
    
        public void SetLights(int machineId, bool lightOn)
        {
            // No lights to be had
        }

        public double CheckTemperature(int machineId)
        {
            throw new NotSupportedException();
        }

        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
        }

        /// <summary>
        /// Handlers added or removed are discarded, so this event never fires.
        /// </summary>
        public event JofemarMessageReceived KeyPress { add {} remove {} }

        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        {
        }

        public event MapStatusDelegate MapStatus;

        public void TurnOffPayline()
        {
        }

        public IDeliveryBin GetDeliveryControl(int machineId)
        {
            return null;
        }

        /// <summary>
        /// Fixed two ids. The fault summaries, the channel maps and the door-state array are all
        /// indexed by these values.
        /// </summary>
        public int[] MachineIds()
        {
            return new[] {0, 1};
        }

        public IAduRam4000 GetAduRam4000()
        {
            throw new NotSupportedException();
        }

        public IAduRam5000 GetAduRam5000()
        {
            throw new NotSupportedException();
        }

        public int CoilToCoilNumber(string coil)
        {
            // Throws FormatException for a non-numeric coil.
            return int.Parse(coil);
        }

        /** Block until idle for at most maxTimeSeconds, invoking something while waiting. */
        private void WaitIdle(int maxTimeSeconds, Action something = null)
        {
            var endTime = DateTime.Now.AddSeconds(maxTimeSeconds);
            while (_state != VendStatus.Idle && DateTime.Now < endTime)
            {
                Log.DebugFormat("BUSY[{0}], waiting...", _state);
                if (something != null)
                {
                    try
                    {
                        something();
                    }
                    catch(Exception ex)
                    {
                        Log.Error("Failed " + ex.Message, ex);
                    }
                }
                Thread.Sleep(5 * 1000);
            }
            
            if (_state != VendStatus.Idle)
                throw new TimeoutException("Timed out waiting for Idle");
        }

        public void AutoMap(int machineID, int? onlyLogicalTray = null)
        {
            Log.Debug("Automap machineID = " + machineID);
            /** Post a wait idle notification while the status polling thread may still be in ScanningFaults mode. */
            WaitIdle(5 * 1000, () => OnMapStatus(this, new MapStatusArgs(HardwareInterfaces.MapStatus.WaitIdle, new MapInfo { })));
            Transition(VendStatus.Mapping);

            OnMapStatus(this, new MapStatusArgs(HardwareInterfaces.MapStatus.Begin, new MapInfo { }));
            try
            {
                // Clear map
                _channelMap[machineID] = new Dictionary<string, string>();

                // Coil numbering starts at 11 for machine 0 and at 111 for machine 1.
                int coilNumber = 11 + ((100) * machineID);
                // For each tray
                for (int i = 190; i >= 110; i -= 10)
                {
                    // Detected channels in one tray get consecutive coil numbers. The next tray
                    // starts 10 higher only if this tray had any. For example, on machine 0,
                    // finding channels 190 and 191 gives coils 11 and 12, and the next tray with
                    // channels starts at 21.
                    var coil = coilNumber;  // Per tray
                    var trayHasMarkers = false;
                    for (var c = i; c < i + 10; c++)
                    {
                        ChannelTrayInfo channel;
                        try
                        {
                            channel = GetChannelTrayInfo(machineID, c.ToString());
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("Failed calling GetChannelTrayInfo on channel {0} {1}", c, ex.Message), ex);
                            // Describe as absent
                            channel = new ChannelTrayInfo { Detected = false };
                        }

                        if (!channel.Detected)
                            continue;

                        trayHasMarkers = true;
                        _channelMap[machineID][coil.ToString()] = c.ToString();
                        OnMapStatus(this, new MapStatusArgs(HardwareInterfaces.MapStatus.Map, new MapInfo
                        {
                            Channel = c,
                            Tray = (i / 10) % 10, // Produces 1..9
                            Coil = coil.ToString(),
                            MachineNumber = machineID
                        }));
                        coil++;
                    }
                    if (trayHasMarkers)
                        coilNumber += 10;
                } // for(t)

                // Write map
                OnMapStatus(this, new MapStatusArgs(HardwareInterfaces.MapStatus.WriteMap, new MapInfo { }));
                // Persisted and then read back, so the in-memory map matches what the store
                // returns.
                _owner.Product.SetMap(machineID, _channelMap[machineID]);
                OnMapStatus(this, new MapStatusArgs(HardwareInterfaces.MapStatus.End, new MapInfo { }));

                // Read back
                _channelMap[machineID] = _owner.Product.GetMap(machineID);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to map machine " + ex.Message, ex);
                // Reports ErrorAbort; the state still returns to Idle below.
                OnMapStatus(this, new MapStatusArgs(HardwareInterfaces.MapStatus.ErrorAbort, new MapInfo()));
            }
            Transition(VendStatus.Idle);
        }

        /// <summary>
        /// Mapped coil numbers in ascending order; a non-numeric key throws during enumeration.
        /// </summary>
        private IEnumerable<int> AllValidCoils(int machineId)
        {
            var machineMap = _channelMap[machineId];
            return (from k in machineMap.Keys
                    where machineMap[k].Length != 0
                    select Convert.ToInt32(k)).OrderBy(k => k);
        }

        private int Coil2TrayNumber(int machineID, int coil)
        {
            // The machine offset is removed, e.g. machine 1 coil 123 gives 12 - 10 = 2, and
            // machine 0 coil 23 also gives tray 2.
            var channelBase = coil / 10;
            // Eliminate the modality of the channel trasnlation from coil to channel
            return channelBase - machineID * 10;
        }

        public IEnumerable<string> FetchValidTrays(int machineId)
        {
            // Starts at 0, so a tray number 0 would never be yielded.
            var currentTray = 0;

            foreach (var coil in AllValidCoils(machineId))
            {
                var t = Coil2TrayNumber(machineId, coil);
                // Skips repeats of the previous tray; this works because coils arrive in ascending
                // order.
                if (currentTray == t)
                    continue;
                currentTray = t;
                yield return currentTray.ToString();
            }
        }

        public IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
        {
            // Builds one entry per mapped coil. The channel is parsed from the map. JofemarTray
            // rounds the channel down to a multiple of ten, e.g. 153 gives 150.
            return from td in
                   (from coil in AllValidCoils(machineId)
                    select new { coil, coilNumber = coil.ToString() })
                   .Select(a => new { a, channel = Convert.ToInt32(_channelMap[machineId][a.coilNumber]) })
                   select new JofemarCoil
                   {
                       CoilNumber = td.a.coilNumber,
                       DeviceAddress = (byte)machineId,
                       JofemarChannel = td.channel,
                       JofemarTray = td.channel - (td.channel % 10),
                       TrayID = Coil2TrayNumber(machineId, td.a.coil).ToString()
                   };
        }

        /// <summary>
        /// Handler exceptions are logged and then rethrown to the raiser.
        /// </summary>
        protected virtual void OnVmsEvent(object source, VmsEventArgs e)
        {
            if (VmsEvent == null)
                return;
            try
            {
                VmsEvent(source, e);
            }
            catch (Exception ex)
            {
                Log.Error("Crash sending vms event " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Same wrapper for map status events: a handler exception is logged and rethrown.
        /// </summary>
        protected virtual void OnMapStatus(object source, MapStatusArgs e)
        {
            if (MapStatus == null)
                return;
            try
            {
                MapStatus(source, e);
            }
            catch (Exception ex)
            {
                Log.Error("Crash sending vms event " + ex.Message, ex);
                throw;
            }
        }

        public DropSensorInfo GetDropSensorInfo(string device, int machineId)
        {
            // Drop sensor settings come from the owner's machine settings rather than from the
            // controller.
            return _owner.MachineSettings.DropSensorInfo(device, machineId);
        }

        #region Private

        /// <summary>
        /// Included in each vend request payload and incremented per request without a lock.
        /// </summary>
        private int _reqId = 1;

        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger
            (MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Indexed by machine id. Keys are coil numbers and values are channel strings, with an
        /// empty value meaning unmapped. AutoMap replaces a machine's entry as a whole.
        /// </summary>
        Dictionary<string, string>[] _channelMap;

        #endregion
    }
}
