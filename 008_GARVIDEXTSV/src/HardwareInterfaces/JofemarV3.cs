/*
 * Drives one or more Jofemar machines through a single JofemarV3Tools helper and offers them as a
 * vending machine and a security-sensor source. A machine id becomes a device address by adding
 * Base, and an incoming address becomes an id by subtracting it. The constructor closes the
 * delivery door and opens a connection for each machine with drop sensor info. Only after that
 * does it subscribe to the helper's messages and errors. Those messages update the door flag, the
 * machine id cache and component registration, and are passed on through OnVmsEvent. Coil errors
 * seen there fill _badChannel, which CanVendProduct checks until the next door change clears it.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using log4net.Config;
using log4net.Ext.GARVIDEX;

#endregion

namespace GARVIDEX.TSV.HardwareInterfaces
{
	internal class JofemarV3 : IVendingMachineInterface, ISecuritySensors
	{
		private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(
			System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Device address of machine 0. Machine 2 is addressed as 131, and a message from 131 maps
		/// back to machine 2.
		/// </summary>
		private const int Base = 129;

		private readonly JofemarV3Tools _v3;
		/// <summary>
		/// Backing delegate for VmsEvent; subscribers change it only under _protectVmsEvent.
		/// </summary>
		private VmsEventDelegate _vmsEvent;

		public event JofemarMessageReceived KeyPress;

		private readonly IOven _oven;
		private readonly TSVMgr _tsv;
		/// <summary>
		/// Cache of responding machine ids. Null means the next MachineIds call polls every machine
		/// again.
		/// </summary>
		private int[] _machineIds;
		private string _deviceName;
		/// <summary>
		/// Null until the first door message arrives. It is one flag shared by door messages from
		/// all machines, and it suppresses a repeated open or close.
		/// </summary>
		private bool? _isDoorShut;
		private readonly IDeliveryBin _deliveryBin;
		private readonly ISecuritySensors _securitySensors;
		private bool _isMultiVend;
		/// <summary>
		/// Maps a coil location to true once an error marks it unusable. SetBadCoil is the only
		/// writer, and every door open or close clears the whole map.
		/// </summary>
		private readonly Dictionary<string, bool> _badChannel = new Dictionary<string, bool>();

		private readonly object _protectVmsEvent = new object();

		public JofemarV3(TSVMgr tsv, string device, IOven oven = null,
			IDeliveryBin deliveryBin = null, ISecuritySensors securitySensors = null,
			string platformName = null)
		{
			XmlConfigurator.Configure();
			Log.DebugFormat("::JofemarV3() device = {0}", device);
			_tsv = tsv;
			// _v3 is still null at this point, so only the local name is set. The helper does not
			// receive this name from the constructor.
			SetDeviceName(platformName);
			_oven = oven;
			_deliveryBin = deliveryBin;
			_securitySensors = securitySensors;

			// Close the delivery door
			try
			{
				// The door is closed only when the bin is not blocked, and a failure is logged so
				// construction can continue.
				if ((_deliveryBin != null) && !_deliveryBin.IsBlocked())
				{
					_deliveryBin.CloseDoor();
				}
			}
			catch (Exception e)
			{
				Log.Error("Failed to close delivery door", e);
			}
			_v3 = new JofemarV3Tools(device, _oven);

			// open check for drop sensor info.
			var count = tsv.MachineSettings.MachineCount;
			// Machines without drop sensor info get no connection and no registration. MachineIds
			// skips the same ids.
			for (var id = 0; id < count; ++id)
			{
				if (!HasDropSensorInfo(id))
				{
					continue;
				}
				var address = (byte) (Base + id);

				Log.Info(
					"Opening connection to machine: " + address);
				_v3.OpenConnection(address, platformName);
				UpdateRegistration(id);
			}
			_v3.Received += V3_Received;
			// Helper errors go through OnVmsEvent, so they can mark coils bad just as
			// message-driven events do.
			_v3.VmsErrorEvents += (o, e) => OnVmsEvent(e);
		}

		/// <summary>
		/// Refreshes the firmware version and registers it under the device name plus a one-based
		/// number. For example, machine 0 with no oven or bin becomes "JofemarV3_Tools_Multi #1".
		/// </summary>
		private void UpdateRegistration(int machineId)
		{
			var deviceAddress = MachineId2DeviceAddress(machineId);
			_v3.RefreshVersion(deviceAddress);
			_tsv.ComponentMgr.Register(DeviceName(machineId) + " #" + (machineId + 1),
				_v3.GetProgramVersion(deviceAddress), "N/A");
		}

		private void V3_Received(object sender, JofemarMessageReceivedArgs e)
		{
			Log.Info(string.Format(" Got message from Machine {0} {1}", e.Data, e.Description));
			switch (e.MessageType)
			{
				case JofemarAsyncEvent.InService:
					var id = e.Data - Base;
					// A machine that is missing from the cache and reports in service empties the
					// cache. The rebuild then polls every drop-sensor machine again.
					if (_machineIds == null || !_machineIds.Contains(id))
					{
						_machineIds = null;
						MachineIds();
					}
					OnVmsEvent(
						new VmsEventArgs(VMSEventType.AM_IN_SERVICE, string.Format("Machine {0} in service", id))
						{
							DeviceAddress = e.Data
						});
					UpdateRegistration(id);
					break;
				case JofemarAsyncEvent.OutOfService:
					OnVmsEvent(
						new VmsEventArgs(VMSEventType.AM_OUT_OF_SERVICE,
							string.Format("Machine {0} out of service", e.Data - Base))
						{
							DeviceAddress = e.Data
						});
					break;
				case JofemarAsyncEvent.Keypress:
					OnKeyPress(e);
					break;
				case JofemarAsyncEvent.DoorOpened:
					// An open that follows another open is dropped, so the event, the bin opening
					// and the clearing happen once for each transition.
					if (_isDoorShut.HasValue && _isDoorShut.Value == false)
					{
						break;
					}
					_isDoorShut = false;
					OnVmsEvent(
						new VmsEventArgs(VMSEventType.DOOR_OPENED, "The machine door was opened"));
					if (_deliveryBin != null)
					{
						try
						{
							_deliveryBin.OpenDoor(null);
						}
						catch (Exception err)
						{
							Log.Error("Failed trying to open door", err);
						}
					}
					// Opening the door wipes the bad-coil marks, so every location can be tried
					// again.
					_badChannel.Clear();
					break;
				case JofemarAsyncEvent.DoorClosed:
					if (_isDoorShut.HasValue && _isDoorShut.Value == true)
					{
						break;
					}
					_isDoorShut = true;
					_badChannel.Clear();
					if (_deliveryBin != null)
					{
						try
						{
							_deliveryBin.CloseDoor();
						}
						catch (Exception err)
						{
							Log.Error("Failed trying to close door", err);
						}
					}
					// Rebuilds the machine list when the machine that reported the close is not
					// cached yet.
					if (_machineIds == null || !_machineIds.Contains(e.Data - Base))
					{
						_machineIds = null;
						MachineIds();
					}
					OnVmsEvent(
						new VmsEventArgs(VMSEventType.DOOR_CLOSED, "The machine door was closed"));
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// A blocked or faulted bin throws before anything is sent, and otherwise the bin door is
		/// closed first. Multi-dispense is requested only when there is no bin, the drop sensor
		/// info allows it and StartMultiVend(true) was called. The location must parse as an
		/// integer.
		/// </summary>
		public void VendProduct(int machineId, string location)
		{
			Log.Info(String.Concat("Machine[", machineId, "] Vending Coil: ", location));
			if (_deliveryBin != null)
			{
				if (_deliveryBin.IsBlocked()) throw new Exception("Delivery bin blocked, aborting vend");
				if (_deliveryBin.IsFaulted())
				{
					throw new Exception("Delivery bin is faulted out, aborting vend");
				}
				_deliveryBin.CloseDoor();
			}
			var dropSensorInfo = _tsv.MachineSettings.DropSensorInfo(
				DeviceName(machineId), machineId);
			_v3.VendItem(MachineId2DeviceAddress(machineId), Convert.ToInt32(location),
				_deliveryBin == null && dropSensorInfo.MultiDispense && _isMultiVend);
		}


		/// <summary>
		/// A bin present in the system handles delivery; without one, the machine is told to
		/// deliver.
		/// </summary>
		public void Deliver(int machineId)
		{
			if (_deliveryBin != null)
			{
				_deliveryBin.Deliver();
			}
			else
			{
				_v3.Deliver(MachineId2DeviceAddress(machineId));
			}
		}

		public double CheckTemperature(int machineId)
		{
			return _v3.ReadTemp(MachineId2DeviceAddress(machineId));
		}


		public void SetLights(int machineId, bool lightOn)
		{
			_v3.SetLight(MachineId2DeviceAddress(machineId), lightOn);
		}


		/// <summary>
		/// Takes a raw device address, not a machine id, so callers must add Base themselves.
		/// </summary>
		public void WriteToDisplay(byte deviceAddress, string line1, string line2)
		{
			_v3.WriteToDisplay(deviceAddress, line1, line2);
		}


		private static byte MachineId2DeviceAddress(int machineId)
		{
			return (byte) (machineId + Base);
		}


		public void OnKeyPress(JofemarMessageReceivedArgs e)
		{
			var handler = KeyPress;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
		{
		}

		public void TurnOffPayline()
		{
		}

	    /// <summary>
	    /// VendProduct reads this flag. EndMultiVend does not reset it; it only closes the bin
	    /// door.
	    /// </summary>
	    public void StartMultiVend(bool isMultiVend)
		{
			_isMultiVend = isMultiVend;
		}

		/// <summary>
		/// Waits until the device is idle or the timeout passes. It returns true only when the
		/// device reports no error and a finished vend.
		/// </summary>
		public bool CheckDropSensor(int machineId, int timeout)
		{
			_v3.YieldTillIdleOrTimeout(MachineId2DeviceAddress(machineId), timeout);
			return (!_v3.IsDeviceError(MachineId2DeviceAddress(machineId))) &&
			       (_v3.IsVendComplete(MachineId2DeviceAddress(machineId)));
		}

		/// <summary>
		/// With a bin, a faulted bin returns false at once; otherwise it polls every 200 ms until
		/// the bin unblocks or the timeout in milliseconds passes. A 1000 ms timeout gives about
		/// five polls. onBlocked runs once, at the first blocked poll. A bin still blocked at the
		/// end is put in fault mode, which later vends refuse until faults are cleared. Without a
		/// bin, the helper waits and its device address is turned back into a machine id for
		/// onBlocked.
		/// </summary>
		public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
		{
			if (_deliveryBin != null)
			{
				if (_deliveryBin.IsFaulted())
				{
					Log.Error("Delivery bin is faulted. Considering permanently blocked");
					return false;
				}
				Log.Info("Waiting for GARVIDEX managed delivery bin");
				var first = true;
				var end = DateTime.Now.AddMilliseconds(timeout);
				while ((DateTime.Now < end) && _deliveryBin.IsBlocked())
				{
					if (first)
					{
						try
						{
							if (onBlocked != null) onBlocked(machineId);
						}
						catch (Exception err)
						{
							Log.Error("Failed calling onBlocked for blocked delivery bin" + err.Message, err);
						}
						first = false;
					}
					Thread.Sleep(200);
				}
				Log.Info("Vend DeliverBin/YieldTillUnblockedOrTimeout() complete");
				var rval = _deliveryBin.IsBlocked();
				if (rval) _deliveryBin.SetFaultMode();
				return !rval;
			}
			return _v3.YieldTillUnblockedOrTimeout(MachineId2DeviceAddress(machineId),
				(int) timeout, deviceAddress => onBlocked(deviceAddress - Base));
		}

		public void EndMultiVend()
		{
			Log.Debug("EndMultiVend()");

			try
			{
				if (_deliveryBin != null)
				{
					_deliveryBin.CloseDoor();
				}
			}
			catch (Exception e)
			{
				Log.Error("Failed to closed delivery bin door", e);
			}
		}

		/// <summary>
		/// The coil name is parsed as a decimal integer.
		/// </summary>
		public int CoilToCoilNumber(string coil)
		{
			return Convert.ToInt32(coil);
		}

		/// <summary>
		/// Each raw code is cut to a byte, read as a STATUS and mapped to a VMS event type, whose
		/// name becomes the description. Mapping runs each time the result is enumerated. MachineID
		/// and Channel stay null.
		/// </summary>
		public IEnumerable<Fault> GetFaults(int machineId)
		{
			return _v3.ReadFaultCodes(MachineId2DeviceAddress(machineId)).Select(faultCode =>
				new
				{
					faultCode = faultCode,
					vmsCode = _v3.MapStatusCode((JofemarV3Tools.STATUS) (byte) faultCode)
				}).
				Select(t => new Fault
				{
					FaultCode = t.faultCode,
					VmsEventID = t.vmsCode,
					FaultDescription = t.vmsCode.ToString()
				});
		}

		/// <summary>
		/// With a bin, clears its fault mode, logging any failure, and drops the vend manager's
		/// inventory level cache. It then starts the reset or runs it fully and returns false only
		/// when the reset throws.
		/// </summary>
		private bool ClearMachineFaultsCommon(int machineId, bool async)
		{
			if (_deliveryBin != null)
			{
				try
				{
					_deliveryBin.ClearFaultMode();
				}
				catch (Exception err)
				{
					Log.Error("Failed clearing delivery bin faults", err);
				}
				_tsv.VendManager.ClearInventoryLevelCache();
			}
			try
			{
				if (async)
				{
					_v3.StartReset(MachineId2DeviceAddress(machineId));
				}
				else
				{
					_v3.Reset(MachineId2DeviceAddress(machineId));
				}
				return true;
			}
			catch (Exception err)
			{
				Log.Error("Reset Jofemar device failed", err);
				return false;
			}
		}

		public bool ClearMachineFaults(int machineId)
		{
			Log.DebugFormat("ClearMachineFaults({0})", machineId);
			return ClearMachineFaultsCommon(machineId, false);
		}

		public bool ClearMachineFaultsAsync(int machineId)
		{
			return ClearMachineFaultsCommon(machineId, true);
		}

		/// <summary>
		/// The minutes value goes to the device unchanged, with no range check here.
		/// </summary>
		public void SetAbandonToStandby(int machineId, int minutes)
		{
			Log.DebugFormat("SetAbandonToStandby(machineID: {0}, minutes: {1})", machineId, minutes);
			_v3.Program(MachineId2DeviceAddress(machineId),
				JofemarV3Tools.ProgramSetting.AbandonToStandby, minutes);
		}

		/// <summary>
		/// The seconds value goes to the device unchanged.
		/// </summary>
		public void SetTakenToStandby(int machineId, int seconds)
		{
			Log.DebugFormat("SetTakenToStandby(machineID: {0}, seconds: {1})", machineId, seconds);
			_v3.Program(MachineId2DeviceAddress(machineId),
				JofemarV3Tools.ProgramSetting.TakenToStandby, seconds);
		}

		public void ResetVendProperties(int machineId)
		{
		}

		/// <summary>
		/// cookTime is capped at 300000 ms, so "400000" becomes 300000. coolDownTime is not capped.
		/// A non-numeric value makes Int32.Parse throw, and other names are only logged.
		/// </summary>
		public void SetVendProperty(int machineId, String name, String value)
		{
			Log.DebugFormat("SetVendProperty({0}, {1})", name, value);
			switch (name)
			{
				case "cookTime":
					const int MaxCookTime = (5 * 60 * 1000); // 5 minutes, in milliseconds
					_v3.CookTime = Math.Min(Int32.Parse(value), MaxCookTime);
					break;
				case "coolDownTime":
					_v3.CoolDownTime = Int32.Parse(value);
					break;
				default:
					Log.Info("Ignored unsupported vend property " + name + ":" + value);
					break;
			}
		}

		/// <summary>
		/// Goes through MachineIds, so an empty cache makes this call poll every machine.
		/// </summary>
		private bool HasMachine(int machineId)
		{
			return MachineIds().Any(id => id == machineId);
		}

		/// <summary>
		/// Checks run in order: a faulted bin, then a machine that is not communicating, then a
		/// coil marked bad. A failed lookup is logged and the location counts as vendable.
		/// </summary>
		public bool CanVendProduct(int machineId, string location)
		{
			Log.DebugFormat("CanVendProduct {0}:{1}", machineId, location);
			if ((_deliveryBin != null) && _deliveryBin.IsFaulted())
			{
				Log.Error("Cannot vend product because delivery bin is faulted out");
				return false;
			}

			if (!HasMachine(machineId))
			{
				Log.Error("Cannot vend product because machine is not communicating");
				return false;
			}
			try
			{
				Log.Debug("Bad coils: " +
				          String.Join(",", _badChannel.Keys.ToArray()));
				if (_badChannel.ContainsKey(location))
				{
					Log.InfoFormat(
						"Suppressing location {0} from vending", location);
					// The map stores only true, so a marked location always returns false here.
					return !_badChannel[location];
				}
			}
			catch (Exception err)
			{
				Log.Error("Failed looking up channel in bad channel dictionary", err);
			}
			return true;
		}

		public bool HasInventorySensor(int machineId, string location)
		{
			return true;
		}

		public IAduRam4000 GetAduRam4000()
		{
			throw new NotSupportedException();
		}

		public IAduRam5000 GetAduRam5000()
		{
			throw new NotSupportedException();
		}

		public bool UnmanagedInventory(int machineId)
		{
			return false;
		}

		public bool CanCook(int machineId)
		{
			return (_oven != null);
		}

		public event VmsEventDelegate VmsEvent
		{
			add
			{
				lock (_protectVmsEvent)
				{
					_vmsEvent += value;
				}
			}
			remove
			{
				lock (_protectVmsEvent)
				{
					_vmsEvent -= value;
				}
			}
		}

		private void SetBadCoil(string coilNumber)
		{
			Log.DebugFormat("SetBadCoil({0})", coilNumber);
			_badChannel[coilNumber] = true;
		}

		/// <summary>
		/// With no subscribers, it logs and returns before the switch, so no coil is marked bad.
		/// Subscribers get a fresh VmsEventArgs carrying only type, message, channel, address and
		/// coil. Their exceptions are swallowed, so the marking below still runs.
		/// </summary>
		protected virtual void OnVmsEvent(VmsEventArgs e)
		{
			var eLocal = _vmsEvent;
			if (eLocal == null)
			{
				Log.Error("OnVmsEvent(): Attempt to broadcast VMS event but no one is registered");
				return;
			}
			try
			{
				eLocal(this, new VmsEventArgs(e.EventType, e.ExceptionMessage)
				{
					Channel = e.Channel,
					DeviceAddress = e.DeviceAddress,
					CoilNumber = e.CoilNumber
				});
			}
			catch (Exception)
			{
			}
			switch (e.EventType)
			{
				// Elevator position errors are only passed on; no coil is disabled.
				case VMSEventType.TLS_PRODUCT_UNDER_ELEVATOR_ALARM:
				case VMSEventType.TLS_ERROR_ELEVATOR_APPROACHING_POSITION:
				case VMSEventType.TLS_ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION:
					break;
				// Errors tied to one channel disable only the coil the event names.
				case VMSEventType.TLS_INVALID_TRAY_REQUESTED:
				case VMSEventType.TLS_INVALID_CHANNEL_REQUESTED:
				case VMSEventType.TLS_EMPTY_CHANNEL:
				case VMSEventType.TLS_NO_CHANNEL_DETECTED:
				case VMSEventType.TLS_ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY:
					Log.InfoFormat("Disabling coil {0} due to error {1}", e.CoilNumber, e.EventType);
					SetBadCoil(e.CoilNumber);
					break;
				// Device-wide faults disable every coil of the machine, which is found from
				// DeviceAddress minus Base.
				case VMSEventType.TLS_FAULT_IN_ELEVATOR_MOTOR:
				case VMSEventType.TLS_FAULT_IN_ELEVATOR_BELT:
				case VMSEventType.TLS_FAULT_IN_PHOTOTRANSISTORS:
				case VMSEventType.TLS_FAULT_IN_PRODUCT_DETECTOR:
				case VMSEventType.TLS_ELEVATOR_INTERIOR_BLOCKED:
				case VMSEventType.CM_UNRESPONSIVE:
					DownDeviceCoils(e.DeviceAddress - Base);
					break;
				default:
					break;
			}
		}

		private void DownDeviceCoils(int machineId)
		{
			foreach (var valid in _v3.FetchCoils(MachineId2DeviceAddress(machineId)))
			{
				SetBadCoil(valid.CoilNumber);
			}
		}

		/// <summary>
		/// The settings lookup is keyed by the current device name, so SetDeviceName changes which
		/// machines count.
		/// </summary>
		private bool HasDropSensorInfo(int machineId)
		{
			var dropSensorInfo = _tsv.MachineSettings.DropSensorInfo(
				DeviceName(machineId), machineId);
			return (dropSensorInfo != null) && dropSensorInfo.HasDropSensor;
		}

		/// <summary>
		/// Returns the cache when it is set. Otherwise each machine with drop sensor info that the
		/// helper still counts as up gets up to three 3000 ms status requests, and the first
		/// success adds it. A machine that times out three times is left out, and other exceptions
		/// escape before the cache is stored.
		/// </summary>
		public int[] MachineIds()
		{
			Log.Debug("Collecting Machine Ids");
			if (_machineIds != null) return _machineIds;
			var machineIds = new List<int>();
			for (var id = 0; id < _tsv.MachineSettings.MachineCount; ++id)
			{
				if (!HasDropSensorInfo(id))
				{
					Log.DebugFormat("Assuming MachineID {0} does not exist... no drop sensor", id);
					continue;
				}

				if (!_v3.IsUp((byte) (Base + id)))
				{
					Log.DebugFormat("MachineIds() skipping machine {0}, already known to be down.", id);
					continue;
				}

				const int RetryCount = 3;
				for (var i = 0; i < RetryCount; i++)
				{
					try
					{
						_v3.RequestStatus(MachineId2DeviceAddress(id), 3000);
						machineIds.Add(id);
					}
					catch (TimeoutException)
					{
						Log.InfoFormat("MachineIds: no machine {0} found", id);
						continue;
					}
					break;
				}
			}
			_machineIds = machineIds.ToArray();
			return _machineIds;
		}

		/// <summary>
		/// An explicit name wins for every id. Otherwise the name is chosen from the optional
		/// components, and machineId is not used.
		/// </summary>
		public string DeviceName(int machineId)
		{
			if (_deviceName != null) return _deviceName;
            if (_deliveryBin != null && _securitySensors != null) return "JofemarV3_Tools_Telnoto";
            return _oven == null ? "JofemarV3_Tools_Multi" : "JofemarV3_Tools_Multi_Cook";
		}

		/// <summary>
		/// Also passes the name to the helper once it exists; the constructor call does not reach
		/// the helper.
		/// </summary>
		public void SetDeviceName(string deviceName)
		{
			_deviceName = deviceName;
			if (_v3 != null) _v3.DeviceName = deviceName;
		}

		/// <summary>
		/// Each ISecuritySensors member forwards to the injected sensors. Without sensors, the
		/// actions do nothing and the queries return Unknown.
		/// </summary>
		void ISecuritySensors.ReleaseDoor()
		{
			Log.Debug("JofemarV3::ReleaseDoor()");
			if (_securitySensors != null) _securitySensors.ReleaseDoor();
		}

		void ISecuritySensors.SecureDoor()
		{
			Log.Debug("JofemarV3::SecureDoor()");
			if (_securitySensors != null) _securitySensors.SecureDoor();
		}

		DoorLockState ISecuritySensors.GetDoorState()
		{
			return _securitySensors != null ? _securitySensors.GetDoorState() : DoorLockState.Unknown;
		}

		TiltState ISecuritySensors.GetTiltState()
		{
			return _securitySensors != null ? _securitySensors.GetTiltState() : TiltState.Unknown;
		}

		/// <summary>
		/// Without sensors, subscriptions are dropped silently. Otherwise they go to the injected
		/// sensors' event while this object is locked.
		/// </summary>
		public event SecuritySensorHandler SecuritySensor
		{
			add
			{
				if (_securitySensors == null) return;
				lock (this)
				{
					_securitySensors.SecuritySensor += value;
				}
			}
			remove
			{
				if (_securitySensors == null) return;
				lock (this)
				{
					_securitySensors.SecuritySensor -= value;
				}
			}
		}

		public bool DeliveryBinFull(int machineId)
		{
			return _deliveryBin != null && _deliveryBin.IsBinFull();
		}

		public IDeliveryBin GetDeliveryControl(int machineId)
		{
			return _deliveryBin;
		}

		/// <summary>
		/// Subscriptions go directly to the helper's MapStatus event while the helper instance is
		/// locked.
		/// </summary>
		public event MapStatusDelegate MapStatus
		{
			add
			{
				lock (_v3)
				{
					_v3.MapStatus += value;
				}
			}

			remove
			{
				lock (_v3)
				{
					_v3.MapStatus -= value;
				}
			}
		}

		public bool Clean(int machineId)
		{
			throw new NotSupportedException();
		}

		public void AutoMap(int machineID, int? onlyLogicalTray = null)
		{
			_v3.AutoMap(MachineId2DeviceAddress(machineID), onlyLogicalTray);
		}

		public IEnumerable<string> FetchValidTrays(int machineId)
		{
			return _v3.FetchValidTrays(MachineId2DeviceAddress(machineId));
		}

		public IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
		{
			return _v3.FetchCoils(MachineId2DeviceAddress(machineId));
		}

		public void Activate()
		{
			// Nothing to do
		}

		/// <summary>
		/// Takes the device name from the caller instead of DeviceName.
		/// </summary>
		public DropSensorInfo GetDropSensorInfo(string device, int machineId)
		{
			return _tsv.MachineSettings.DropSensorInfo(device, machineId);
		}
	}
}
