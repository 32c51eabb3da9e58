/*
 * Tracks which shopper is logged in at the machine and reports changes through IdentityEvent.
 * Barcode swipes reach SwipeId and manual logins reach Login; both hand the name to the
 * IShopperLoginProvider, whose ValidationComplete callback makes IdentificationProviderHandler set
 * the state and raise the matching event. SetState splits states into an anonymous group and the
 * rest. Entering a logged-in state starts a one-shot inactivity timer, and leaving one clears
 * credentials and stops the timer. When the timer fires, it raises LoginExpired and reverts to
 * Anonymous. The same sensor list is switched on and off separately for login and for age
 * verification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Owns the inactivity timer; disposing logs the shopper out and releases the timer.
    /// </summary>
    public class BLIdentityMgr : IDisposable
    {
        private readonly TSVMgr _owner;
        /// <summary>
        /// Its ValidationComplete event is subscribed in the constructor and is the route by which
        /// login checks come back.
        /// </summary>
        public IShopperLoginProvider Provider { get; private set; }
        public ICrudShopper Crud { get; private set; }
        public string ShopperName { get; private set; }
        private Shopper LoggedInShopper { get; set; }
        /// <summary>
        /// True for LoggedIn and any state outside _anonStates; WaitSecret and Failed count as not
        /// logged in even though a name was entered.
        /// </summary>
        public bool IsLoggedIn
        {
            get { return ! _anonStates.Contains(_state); }
        }

        // ReSharper disable once InconsistentNaming
        private event IdentityEventDelegate _identityEvent;

        /// <summary>
        /// The custom accessors serialize subscribe and unsubscribe on _identityEventLock; raising
        /// the event reads the field without that lock.
        /// </summary>
        public event IdentityEventDelegate IdentityEvent
        {
            add { lock (_identityEventLock) _identityEvent += value; }
            remove
            {
                lock (_identityEventLock)
                    if (_identityEvent != null)
                        _identityEvent -= value;
            }
        }

        private IdentityState _state;
        /// <summary>
        /// These states mean no shopper is logged in. SetState compares old and new membership in
        /// this array to decide when to start the timer or clear credentials.
        /// </summary>
        private readonly IdentityState[] _anonStates = {IdentityState.Anonymous, 
			IdentityState.CheckingShopper, 
			IdentityState.WaitSecret, 
			IdentityState.Failed};

        //timer for inactivity timeout
        private readonly Timer _inactivityTimer;
        private readonly BLMachineSettingsMgr _machineSettings;
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        private readonly object _identityEventLock = new object();
        /// <summary>
        /// Always returns false, whatever the state.
        /// </summary>
        public bool SecretRequired
        {
            get { return false; }
        }

        /// <summary>
        /// Filled by RegisterSensor and scanned by the enable and disable methods; the list is
        /// public and not locked.
        /// </summary>
        public List<ISimpleInput> Sensors = new List<ISimpleInput>();

        //object containing the anonymous login information
        private readonly Shopper _anonShopper;
        /// <summary>
        /// This name marks the anonymous user, and IsAnonymousUser compares ShopperName against it.
        /// </summary>
        private readonly string _anon = "anonymous";

        /// <summary>
        /// The timer is created with an Infinite due time, so it does not run until a login starts
        /// it. owner.MachineSettings is read once here and supplies the timeout for every later
        /// timer start.
        /// </summary>
        public BLIdentityMgr(TSVMgr owner, IShopperLoginProvider provider, ICrudShopper crudShopper)
        {
            XmlConfigurator.Configure();
            _owner = owner;
            Provider = provider;
            Provider.ValidationComplete += IdentificationProviderHandler;
            _machineSettings = owner.MachineSettings;
            _inactivityTimer = new Timer(InactivityTimeout, null, Timeout.Infinite, Timeout.Infinite);
            // Shopper 1 with empty fields stands for the anonymous login and is what
            // LoggedInShopper holds until a validation succeeds.
            _anonShopper = new Shopper(1) {EmailAddress = "", FirstName = "", HashedSecret = "", LastName = "", MiddleName = "", ShopperName = _anon};
            _state = IdentityState.Anonymous;
            ClearLoginCredential();
            Crud = crudShopper;
        }

        /// <summary>
        /// Resets both the name and the cached shopper without touching _state, so callers pair it
        /// with SetState.
        /// </summary>
        private void ClearLoginCredential()
        {
            _log.Info("BLIdentityMgr: Anonymous user (user is logging out)");
            ShopperName = _anon;
            LoggedInShopper = _anonShopper;
        }

        /// <summary>
        /// Compares the name only, so it can disagree with IsLoggedIn: in WaitSecret or Failed,
        /// ShopperName holds the entered name and this returns false, although IsLoggedIn is also
        /// false.
        /// </summary>
        public bool IsAnonymousUser()
        {
            return ShopperName.Equals(_anon);
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timer expires. The event is raised before
        /// SetState, so handlers still see the expiring shopper's name in ShopperName.
        /// </summary>
        private void InactivityTimeout(object o)
        {
            lock (_inactivityTimer)
            {
                OnIdentityEvent(this, new IdentityEventArgs(null, ShopperName, IdentityType.LoginExpired));
                SetState(IdentityState.Anonymous);
            }
        }

        /// <summary>
        /// The period is Infinite, so the timer fires once after LoginInactivityTimeout
        /// milliseconds unless it is restarted or stopped.
        /// </summary>
        private void StartInactivityTimer()
        {
            lock (_inactivityTimer)
            {
                _log.Info(string.Format("::BLIdentityMgr: StartInactivityTimer() starting shopper inactivity timer of {0} milliseconds", _machineSettings.LoginInactivityTimeout));
                _inactivityTimer.Change(_machineSettings.LoginInactivityTimeout, Timeout.Infinite);
            }
        }

        private void StopInactivityTimer()
        {
            lock (_inactivityTimer)
            {
                _log.Info("::BLIdentityMgr: StopInactivityTimer() stopping shopper inactivity timer");
                _inactivityTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Copying the delegate first means an unsubscribe between the null check and the call
        /// cannot leave it null. Handlers run on whichever thread raised the change.
        /// </summary>
        protected virtual void OnIdentityEvent(object owner, IdentityEventArgs e)
        {
            var handler = _identityEvent;
            if (handler != null) handler(owner, e);
        }

        /// <summary>
        /// Restarts the full countdown, so each kick postpones expiry by another
        /// LoginInactivityTimeout; when no one is logged in it does nothing. A failure to change
        /// the timer is only logged at debug level.
        /// </summary>
        public void KickWatchdog()
        {
            lock (_inactivityTimer)
            {
                if (IsLoggedIn)
                {
                    _log.Info("::BLVendMgr: watchdog kicked; resetting inactivity timeout to " + _machineSettings.LoginInactivityTimeout + " milliseconds");

                    try
                    {
                        if (_inactivityTimer != null)
                        {
                            _inactivityTimer.Change(_machineSettings.LoginInactivityTimeout, Timeout.Infinite);
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Debug("Failed to kick timer", e);
                    }
                }
            }
        }

        /// <summary>
        /// Only crossings between the anonymous group and the rest take effect: CheckingShopper to
        /// WaitSecret changes nothing, WaitSecret to LoggedIn starts the timer, and LoggedIn to
        /// Anonymous clears credentials and stops it. Moves inside the anonymous group leave
        /// ShopperName as it was.
        /// </summary>
        private void SetState(IdentityState state)
        {
            var oldState = _state;
            _state = state;

            var wasAnon = _anonStates.Contains(oldState);
            var nowAnon = _anonStates.Contains(state);

            if (wasAnon && !nowAnon)
            {
                StartInactivityTimer();
            }

            if (nowAnon && !wasAnon)
            {
                ClearLoginCredential();
                StopInactivityTimer();
            }
        }

        /// <summary>
        /// Return the cached version of the currently logged-in user.
        /// The cached version is what was setup at login time and may be out
        /// of date with respect to the underlying database
        /// </summary>
        /// <returns></returns>
        public Shopper GetLoggedInShopper()
        {
            // Returns a new Shopper built from the cache, so callers changing it do not alter the
            // cached instance itself.
            return new Shopper(LoggedInShopper);
        }

        /// <summary>
        /// Reads the cache directly; with no successful login it returns the anonymous shopper's id
        /// 1.
        /// </summary>
        public int GetLoggedInShopperId()
        {
            return LoggedInShopper.ShopperId;
        }

        /// <summary>
        /// A swipe while not logged in starts a known-shopper check, whose outcome returns through
        /// IdentificationProviderHandler. A repeat swipe of the logged-in id is ignored, while a
        /// different id first logs the current shopper out, which raises LoggingOut, and then
        /// checks the new id.
        /// </summary>
        private void SwipeId(ISimpleInput idSensor, string id)
        {
            _log.Info("SwipeId [" + idSensor.DeviceName + "] : " + id);

            if (!IsLoggedIn)
            {
                ShopperName = id;
                Provider.CheckKnownShopper(ShopperName);
            }
            else if (IsLoggedIn)
            {
                var sameShopperScanning = (ShopperName == id);

                // If it's the same shopper scanning, ignore the event.
                if (sameShopperScanning)
                {
                    _log.Info("Ignoring swipe event for already logged-in user");
                    return;
                }

                Logout();

                // This is set after Logout because Logout's move to Anonymous resets ShopperName
                // to the anonymous name.
                ShopperName = id;
                Provider.CheckKnownShopper(ShopperName);
            }
        }


        private void OnAgeSwipe(SimpleInputArgs e)
        {
        }

        /// <summary>
        /// Called by the provider with the check outcome. Each case sets the state and raises one
        /// IdentityEvent whose second name is the name being checked.
        /// </summary>
        private void IdentificationProviderHandler(object instance,
            ValidationCompleteArgs args)
        {
            switch (args.ValidationType)
            {
                case ValidationType.KNOWN:
                    SetState(IdentityState.WaitSecret);
                    _log.Info("::BLIdentityMgr: Shopper " + args.Shopper.ShopperName + " must be challenged for a password.");
                    OnIdentityEvent(this, new IdentityEventArgs(args.Shopper.ShopperName, ShopperName, IdentityType.KnownShopperNeedSecret));
                    break;
                // The event is raised before the reset so that it carries the scanned name.
                // ClearLoginCredential is called explicitly because the previous state is already
                // in the anonymous group, so SetState does not clear the name.
                case ValidationType.UNKNOWN:
                    _log.Info("::BLIdentityMgr: Shopper " + args.Shopper.ShopperName + " is unknown to the system.");
                    OnIdentityEvent(this, new IdentityEventArgs(args.Shopper.ShopperName, ShopperName, IdentityType.UnknownShopper));
                    SetState(IdentityState.Anonymous);
                    // Throw away the unknown barcode.
                    ClearLoginCredential();
                    break;
                // LoggedInShopper is replaced only after SetState has started the timer, so code
                // running in between would still see the anonymous shopper.
                case ValidationType.VALID:
                    SetState(IdentityState.LoggedIn);
                    LoggedInShopper = new Shopper(args.Shopper);
                    _log.Info("::BLIdentityMgr: Shopper " + LoggedInShopper.ShopperName + " successfully logged in.");
                    OnIdentityEvent(this, new IdentityEventArgs(args.Shopper.ShopperName, ShopperName, IdentityType.LoggedIn));
                    break;
                // Failed is in the anonymous group, so the entered name is kept and the timer is
                // not started.
                case ValidationType.INVALID:
                    SetState(IdentityState.Failed);
                    _log.Info("::BLIdentityMgr: Shopper " + args.Shopper.ShopperName + " failed logged in.");
                    OnIdentityEvent(this, new IdentityEventArgs(args.Shopper.ShopperName, ShopperName, IdentityType.FailedAttempt));
                    break;
                default:
                    // An unrecognised outcome throws on the thread that raised ValidationComplete.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The BLIdentityMgr has no access to actual hardware. For this
        /// reason, it cannot create Sensor objects. Instead, it 
        /// uses the AddIdentityDevice() to request that the machine model
        /// create these objects and then pass them back.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="deviceClass"></param>
        public void AddIdentityDevice(IdentityService service, IdentityDeviceClass deviceClass)
        {
            // Login uses a barcode reader producing SimpleBarcode data. Age verification uses the
            // same reader type producing DlBarcode data, or the owner's card reader for magnetic
            // stripes. Magnetic stripes for login and any other combination throw.
            _log.InfoFormat("AddIdentityDevice {0}:{1}", service, deviceClass);
            switch (service)
            {
                case IdentityService.Login:
                    switch (deviceClass)
                    {
                        case IdentityDeviceClass.Barcode:
                            RegisterSensor(new OpticonNLV3101(MachineSettingsMgr.OpticonBarcodePort, SensorDataType.SimpleBarcode));
                            break;
                        case IdentityDeviceClass.MagStripe:
                            throw new NotSupportedException("Using magstripe for login is not currently supported.");
                        default:
                            throw new ArgumentOutOfRangeException("deviceClass");
                    }
                    break;
                case IdentityService.AgeVerification:
                    switch (deviceClass)
                    {
                        case IdentityDeviceClass.Barcode:
                            RegisterSensor(new OpticonNLV3101(MachineSettingsMgr.OpticonBarcodePort, SensorDataType.DlBarcode));
                            break;
                        case IdentityDeviceClass.MagStripe:
                            // This sensor is not built here, so its own SensorDataType decides how
                            // RegisterSensor treats it.
                            RegisterSensor(_owner.CreditCard);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("deviceClass");
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException("service");
            }

        }

        /// <summary>
        /// Adds the sensor before checking its type. Only SimpleBarcode sensors get an input
        /// handler, which feeds SwipeId. DlBarcode and DlMagStripe are stored without a handler,
        /// and any other type, CcMagStripe included, throws after the sensor is already in the
        /// list.
        /// </summary>
        public void RegisterSensor(ISimpleInput idSensor)
        {
            Sensors.Add(idSensor);

            switch (idSensor.SensorDataType)
            {
                case SensorDataType.SimpleBarcode:
                    idSensor.InputEvent += delegate(object o, SimpleInputArgs e)
                    {
                        // The handler reads the "Barcode" value from the event args and passes it
                        // on together with the sensor that produced it.
                        var id = e.GetValue("Barcode");
                        SwipeId(idSensor, id);
                    };
                    break;
                case SensorDataType.DlBarcode:
                    break;
                case SensorDataType.DlMagStripe:
                    break;
                default:
                    throw new NotSupportedException(string.Format("Identification device {0} not implemented", idSensor.DeviceName));
            }
        }

        /// <summary>
        /// Enables only SimpleBarcode sensors and leaves age verification sensors as they are.
        /// </summary>
        public void EnableLogin()
        {
            _log.Debug("EnableLogin");
            foreach (var l in Sensors.Where(s => (s.SensorDataType == SensorDataType.SimpleBarcode)))
            {
                _log.Info("Enabling instance of device type " + l.SensorDataType + " for login ");
                l.Enable();
            }
        }

        public void DisableLogin()
        {
            foreach (var l in Sensors.Where(s => (s.SensorDataType == SensorDataType.SimpleBarcode)))
            {
                _log.Info("Disabling instance of device type " + l.SensorDataType + " for login ");
                l.Disable();
            }
        }

        /// <summary>
        /// Set only after every sensor has been handled, so a throw in the loop leaves the flag
        /// unchanged while earlier sensors are already enabled.
        /// </summary>
        private bool _ageVerificationEnabled;
        public void EnableAgeVerification()
        {
            _log.Debug("EnableAgeVerification()");
            // DlBarcode and DlMagStripe sensors are enabled, SimpleBarcode and CcMagStripe are
            // skipped, and any other type throws.
            foreach (var sensorInput in Sensors)
            {
                switch (sensorInput.SensorDataType)
                {
                    case SensorDataType.SimpleBarcode:
                        break;
                    case SensorDataType.DlBarcode:
                        sensorInput.Enable();
                        break;
                    case SensorDataType.CcMagStripe:
                        break;
                    case SensorDataType.DlMagStripe:
                        sensorInput.Enable();
                        break;
                    default:
                        throw new NotSupportedException();
                }
                _log.Info("Enabling instance of device type " + sensorInput.SensorDataType + " for age verification ");
            }
            _ageVerificationEnabled = true;
        }

        public bool AgeVerificationEnabled()
        {
            return _ageVerificationEnabled;
        }

        public void DisableAgeVerification()
        {
            _log.Debug("DisableAgeVerification()");
            // Mirrors EnableAgeVerification: it disables the same two types and clears the flag
            // after the loop.
            foreach (var sensorInput in Sensors)
            {
                switch (sensorInput.SensorDataType)
                {
                    case SensorDataType.SimpleBarcode:
                        break;
                    case SensorDataType.DlBarcode:
                        sensorInput.Disable();
                        break;
                    case SensorDataType.CcMagStripe:
                        break;
                    case SensorDataType.DlMagStripe:
                        sensorInput.Disable();
                        break;
                    default:
                        throw new NotSupportedException();
                }
                _log.Info("Disabling instance of device type " + sensorInput.SensorDataType + " for age verification ");
            }
            _ageVerificationEnabled = false;
        }

        /// <summary>
        /// Process manual login event
        /// Note that prior to Mar-2017 the Login form would not
        /// allow the Shopper username to be empty for prepaid
        /// shoppers.  There was a mechanism for the TSV application
        /// layer to determine if the shopper was required to enter their username
        /// and the application could prohibit practically empty data from going
        /// to this layer.
        /// </summary>
        /// <param name="shopperName"></param>
        /// <param name="secret"></param>
        public void Login(string shopperName, string secret)
        {
            // Locking on Provider serializes Login and Logout with each other;
            // IdentificationProviderHandler runs without this lock.
            lock (Provider)
            {
                // If we're already logged in with the name name, ignore another login request to avoid
                // sending multiple login events.
                if (shopperName == ShopperName && _state == IdentityState.LoggedIn)
                {
                    _log.Info("Already logged in. Ignoring new login request for logged in user");
                    return;
                }

                // If we're already logged in, log out first to clear caches and
                // let other subscribers know that this shopper has been logged out.
                if (_state == IdentityState.LoggedIn)
                {
                    // Logging out first raises LoggingOut for the old shopper and resets to
                    // Anonymous before the new check begins.
                    Logout();
                }

                // ShopperName is set after SetState, so no credential clearing in SetState can
                // erase the new name. The outcome arrives later through ValidationComplete.
                SetState(IdentityState.CheckingShopper);
                ShopperName = shopperName;
                Provider.CheckValidShopper(shopperName, secret);
            }
        }

        /// <summary>
        /// LoggingOut is raised only when a shopper is logged in. SetState(Anonymous) always runs
        /// but clears the name and cache only when leaving a logged-in state, so from WaitSecret or
        /// Failed the entered name remains.
        /// </summary>
        public void Logout()
        {
            lock (Provider)
            {
                if (IsLoggedIn)
                {
                    // We notify immediately before logging out so that callers
                    // may be notified that the shopper being logged out is,
                    // in fact, the shopper name before logging out.
                    // This applies to kick out.  A kicked out login will
                    // immediately show up in the Login dialog, so the caller
                    // must be notified before logging out because logging out
                    // is now part of the login process.
                    OnIdentityEvent(this, new IdentityEventArgs(null, ShopperName, IdentityType.LoggingOut));
                }
                SetState(IdentityState.Anonymous);
            }
        }

        /// <summary>
        /// Logs out first, then stops and disposes the timer; each step catches and logs its own
        /// failure, so the second step still runs.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (IsLoggedIn) { Logout(); }
            }
            catch (Exception e)
            {
                _log.Error("::BLIdentityMgr:: Log out on Dispose failed", e);
            }

            //shut down the inactivity timer
            try
            {
                if (_inactivityTimer == null) return;
                _inactivityTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _inactivityTimer.Dispose();
            }
            catch (Exception e)
            {
                _log.Error("Failed to dispose of inactivityTimer", e);
            }
        }

        /// <summary>
        /// The finalizer repeats the full Dispose, including a logout, on the finalizer thread.
        /// </summary>
        ~BLIdentityMgr()
        {
            Dispose();
        }
    }
}
