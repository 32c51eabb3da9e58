/*
 * Wraps the vending controller's security sensors, tracks a door state and a tilt state, and turns
 * sensor events into fault reports. The constructor takes the sensor interface from the parent's
 * vend manager and subscribes HandleSecurityEvents. That handler moves each state machine, and on
 * an unexpected door opening or a new tilt it sends a notification and raises SecurityFault. A
 * fault blocks ReleaseDoor and stays until ClearDoorFault or ClearTiltFault reads the hardware
 * again. Activate starts the hardware if it has a life cycle and replays a tilt already present;
 * Deactivate and Dispose stop it.
 */
using System;
using System.Reflection;
using GARVIDEX.TSV.HardwareInterfaces;
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
	public class BLSecuritySensorsMgr : ISecuritySensors, IDisposable, ILifeCycle
	{
		private readonly TSVMgr _parent;
		private readonly ISecuritySensors _securitySensors;
		private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		private TiltSecurityState _tiltSecurityState = TiltSecurityState.Level;
        /// <summary>
        /// Starts at the enum default, Release, so the first door event can only set Secure or
        /// Release.
        /// </summary>
        private DoorSecurityState _doorSecurityState;
        private event SecurityFaultHandler FaultEvent;
		
		public BLSecuritySensorsMgr(TSVMgr owner)
		{
			// If GetSecuritySensors throws, the exception is only logged and _securitySensors
			// stays null, which the null checks in ReleaseDoor, SecureDoor, the event accessors,
			// Activate and Deactivate rely on.
			try
			{
				_parent = owner;
                log4net.Config.XmlConfigurator.Configure();
                (_log).Info("::BLSecuritySensorsMgr()");
				_securitySensors = GetSecuritySensors();
				// Events can arrive from here on, before Activate is called.
				_securitySensors.SecuritySensor += HandleSecurityEvents;
			}
			catch (Exception ex)
			{
                (_log).Error("Caught Exception in ::BLSecuritySensorsMgr["+ex.Message+"]", ex);
			}
		}

		private void HandleSecurityEvents(object instance, SecuritySensorArgs eventargs)
		{
			switch (eventargs.SecurityEvent)
			{
				case SecurityEvent.DoorStatusChange:
                    // In Fault every door event is ignored; Secure followed by Unsecured becomes
                    // Fault; otherwise the state follows the report, so Secured gives Secure and
                    // Unsecured or Unopened gives Release.
                    if (_doorSecurityState == DoorSecurityState.Fault)
					{					    
					    _log.Info("Ignoring door event, in fault mode: " + eventargs.DoorLockState);
					}					
					else if (_doorSecurityState == DoorSecurityState.Secure && eventargs.DoorLockState == DoorLockState.Unsecured)
					{
                        _doorSecurityState = DoorSecurityState.Fault;
						_parent.Notification.ReportEvent(VMSEventType.VEND_MGMT_DOOR_TAMPER_FAULT, 0, "The door is open but it should be secure.");
					    OnFaultEvent(this, new SecurityFaultArgs { SecurityFault = SecurityFaultType.DoorTamperFault});
					}
					else _doorSecurityState = eventargs.DoorLockState == DoorLockState.Secured ? DoorSecurityState.Secure : DoorSecurityState.Release;
					break;
				case SecurityEvent.TiltStatusChange:
					// Only Level followed by Tilted moves to Fault and reports, once; later tilt
					// events, including a return to Level, leave the state unchanged, so only
					// ClearTiltFault restores Level.
					if (_tiltSecurityState == TiltSecurityState.Fault)
					{
					    _log.Info("Ignoring tilt event, in fault mode: " + eventargs.TiltState);
					}
					if (_tiltSecurityState == TiltSecurityState.Level && eventargs.TiltState == TiltState.Tilted)
					{
						_tiltSecurityState = TiltSecurityState.Fault;
						_parent.Notification.ReportEvent(VMSEventType.VEND_MGMT_TILT_TAMPER_FAULT, 0, "The tilt sensor has been triggered.");
						_log.Info("Detected transition to tilt state. Sending fault event.");
                        OnFaultEvent(this, new SecurityFaultArgs { SecurityFault = SecurityFaultType.TiltTamperFault });
					}
					break;
				default:
					// Any other event kind throws inside the sensor's event callback.
					throw new ArgumentOutOfRangeException();
			}
		}

		private ISecuritySensors GetSecuritySensors()
		{
			// The sensors must be implemented by the vend manager's Vmc object; otherwise
			// NotSupportedException, which the constructor catches.
			ISecuritySensors securitySensors = _parent.VendManager.Vmc as ISecuritySensors;
            if (securitySensors == null)
            {
                throw new NotSupportedException("There is no support for the security sensors");
            }

			return securitySensors;
		}

		public void ClearDoorFault()
		{
		    // Leaves Fault by reading the current lock: Unsecured gives Release, Secured gives
		    // Secure, and Unopened locks the door and counts as Secure; any other value leaves the
		    // state as it was.
		    switch (_securitySensors.GetDoorState())
		    {
		        case DoorLockState.Unsecured:
                    _doorSecurityState = DoorSecurityState.Release;
		            break;
                case DoorLockState.Secured:
		            _doorSecurityState = DoorSecurityState.Secure;
		            break;
		        case DoorLockState.Unopened:
		            _securitySensors.SecureDoor();
		            _doorSecurityState = DoorSecurityState.Secure;
		            _securitySensors.SecureDoor();
		            break;
                   
		    }   
		}

		public void ClearTiltFault()
		{
			// While the sensor still reports a tilt this throws and Fault stays in place.
			if (_securitySensors.GetTiltState() != TiltState.Level)
				throw new Exception("The tilt sensor is triggered, tilt fault cannot be cleared.");
			_tiltSecurityState = TiltSecurityState.Level;
		}

		public bool DoorInFaultMode()
		{
            return (_doorSecurityState == DoorSecurityState.Fault);
		}

		public bool TiltInFaultMode()
		{
			return (_tiltSecurityState == TiltSecurityState.Fault);
		}

		public void ReleaseDoor()
		{
            _log.Debug("BLSecuritySensorsMgr::ReleaseDoor");
            // Release is allowed from Secure or Release; Fault throws before the hardware is
            // touched.
            switch (_doorSecurityState)
			{
				case DoorSecurityState.Release:
					break;
				case DoorSecurityState.Secure:
					_doorSecurityState = DoorSecurityState.Release;
					break;
				case DoorSecurityState.Fault:
					throw new Exception("In fault mode, no operations permitted");
				default:
					throw new ArgumentOutOfRangeException();
			}

			if (_securitySensors != null)
				_securitySensors.ReleaseDoor();
		}

		public void SecureDoor()
		{
            _log.Debug("BLSecuritySensorsMgr::ReleaseDoor");
			// Leaves _doorSecurityState unchanged; it becomes Secure only when the sensor reports
			// Secured.
			if (_securitySensors != null)
				_securitySensors.SecureDoor();
		}

		public DoorLockState GetDoorState()
		{
		    return _securitySensors.GetDoorState();
		}

		public TiltState GetTiltState()
		{
		    return _securitySensors.GetTiltState();
		}
        /// <summary>
        /// Subscribers are attached straight to the hardware event, so they see raw sensor events
        /// rather than fault states; with no sensors, add and remove do nothing.
        /// </summary>
        public event SecuritySensorHandler SecuritySensor
        {
            add
            {
                lock (this)
                {
                    ISecuritySensors s = _securitySensors;
                    if (s == null)
                    {
                        return;
                    }

                    s.SecuritySensor += value;
                }
            }
            remove
            {
                lock (this)
                {
                    ISecuritySensors s = _securitySensors;
                    if (s == null)
                    {
                        return;
                    }

                    s.SecuritySensor -= value;
                }
            }
        }
        

		public delegate void SecurityFaultHandler(object instance,SecurityFaultArgs eventArgs);
		/// <summary>
		/// Handlers are stored in the private FaultEvent under a lock on this instance.
		/// </summary>
		public event SecurityFaultHandler SecurityFault {
            add
            {
                lock (this)
                {
                    FaultEvent += value;
                }
            }
            remove
            {
                lock (this)
                {
                    FaultEvent -= value;
                }
            }
        }

        protected virtual void OnFaultEvent(object instance, SecurityFaultArgs eventargs)
        {
            // Copying the delegate first keeps an unsubscribe between the null check and the call
            // from leaving it null.
            SecurityFaultHandler handler = FaultEvent;
            if (handler != null) handler(instance, eventargs);
        }

		public enum SecurityFaultType
		{
		    DoorTamperFault,
			TiltTamperFault
		}

        public class SecurityFaultArgs : EventArgs
        {
            public SecurityFaultType SecurityFault { get; set; }
        }
			
		private enum DoorSecurityState
		{
            Release,
			Secure,
			Fault
		}

		private enum TiltSecurityState
		{
			Tilted,
			Level,
			Fault
		}

		public void Dispose()
		{
			this.Deactivate();
		}

		/// <summary>
		/// Runs Deactivate through Dispose and swallows any exception it throws.
		/// </summary>
		~BLSecuritySensorsMgr()
		{
			try { Dispose(); }
			catch { }
		}

		public void Activate()
		{
            _log.Debug("BLSecuritySensorsMgr::Activate");
		    if (_securitySensors == null)
		        throw new Exception(
		            "Cannot activate BLSecuritySensorMgr because it is unsupported in this configuration.");

            if (_securitySensors is ILifeCycle)
		        (_securitySensors as ILifeCycle).Activate();

		    // A tilt already present at start-up sends no change event, so it is fed through
		    // HandleSecurityEvents to move Level to Fault and report it.
		    TiltState tiltState = _securitySensors.GetTiltState();
            if (tiltState == TiltState.Tilted)
            {
                HandleSecurityEvents(this, new SecuritySensorArgs
                {
                    SecurityEvent = SecurityEvent.TiltStatusChange,
                    TiltState = TiltState.Tilted
                });
            } 
		}

		public void Deactivate()
		{
            _log.Debug("BLSecuritySensorsMgr::Deactivate");
		    if (_securitySensors == null) return;
            if (_securitySensors is ILifeCycle)
		        (_securitySensors as ILifeCycle).Deactivate();
		}
	}
}
