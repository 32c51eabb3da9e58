using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using static GARVIDEX.TSV.HardwareInterfaces.MDBLink.Cashless;
using Helpers = GARVIDEX.TSV.BusinessLogicComponents.Helpers;
using System;
using System.Threading;
using System.Reflection;
using System.Text;
using System.Linq;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// MDB (External) cashless interface (VMC side) hardware-specific code
    /// </summary>
    public class CashlessMDB : ICashlessDevice
    {
        public delegate void CashlessEventHandler(object sender, CashlessEventArgs e);
        public event GARVIDEX.TSV.HardwareComponents.CashlessEventHandler CashlessEvent;

        /// <summary>Logger</summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Reference to the physical MDB link</summary>
        private readonly IMDBLink _link;

        /// <summary>MDB device address (e.g. 0x10 for main cashless device</summary>
        private readonly byte _deviceAddress;

        // State variables defined by the BIR

        private CurrencyCodeType _currencyCodeType;
        private string _currencyType;
        private ushort _scaleFactor;
        private byte _decimalPlaces;
        private uint _shiftDecimalPlaces;
        private int _applicationMaximumResponseTimeSeconds;


        /// <summary>Whether the device supports refunding in whole or in part any funds paid to it by the customer during the current session</summary>
        bool _canRestoreFunds;

        /// <summary>Whether the device is capable of performing a multiselect vend (executing two or more vends with a single payment)</summary>
        bool _multivendCapable;

        /// <summary>Whether the device supports the display request command and has its own embedded graphical display</summary>
        bool _hasOwnDisplay;

        /// <summary>Whether the device supports the VendCash(Sale) command and has its own payment keypad</summary>
        bool _supportsVendCashSale;

        /// <summary>Current state of our device</summary>
        private State _state = State.Inactive;

        /// <summary>Synchronous response wait</summary>
        Response _waitResponse;

        /// <summary>Used in <see cref="WaitFor"/></summary>
        private readonly AutoResetEvent _wait = new AutoResetEvent(false);

        /// <summary>Stored feature level of the device</summary>
        private byte _readerFeatureLevel;

        /// <summary>Reference to machine settings manager</summary>
        private readonly BLMachineSettingsMgr _machineSettings;

        /// <summary>Initializes a new instance of the <see cref="CashlessMDB"/> class.</summary>
        /// <param name="deviceAddress">Device address.</param>
        /// <param name="link">Low-level MDB link for communication.</param>
        /// <param name="machineSettings">Machine settings manager.</param>
        public CashlessMDB(byte deviceAddress, IMDBLink link, BLMachineSettingsMgr machineSettings)
        {
            log4net.Config.XmlConfigurator.Configure();
            _link = link;
            _deviceAddress = deviceAddress;
            _machineSettings = machineSettings;
        }

        /// <summary>Determines whether this instance is active.</summary>
        /// <returns><c>true</c> if this instance is active; otherwise, <c>false</c>.</returns>
        public bool IsActive()
        {
            return _state != State.Inactive;
        }

        /// <summary>Determines whether this instance is vend.</summary>
        /// <returns><c>true</c> if this instance is vend; otherwise, <c>false</c>.</returns>
        public bool IsVend()
        {
            // NegativeVend counts as a vend even though nothing in this class enters it.
            return _state == State.Vend || _state == State.NegativeVend;
        }

        /// <summary>
        /// Initializes (and, if necessary, resets) the MDB cashless device
        /// </summary>
        public void Init()
        {
            _log.DebugFormat("Init(${0:X2})", _deviceAddress);
            _link.Subscribe(_deviceAddress, HandleAsyncResponses);
            _link.Activate();
            // A reader that has already announced JustReset through the asynchronous path does not
            // need another reset.
            if (_state != State.JustReset)
            {
                // Makes up to 3 attempts at Reset followed by waiting for the asynchronous
                // JustReset. An attempt that throws is logged and the next one starts. If all 3
                // fail, the last failure is thrown, so the device is not left unconfigured.
                for (var tries = 0; tries < 3; ++tries)
                {
                    try
                    {
                        Reset();
                        // The reset command's acknowledgement alone is not enough. Configuration
                        // waits until the reader reports JustReset on its own, through
                        // HandleAsyncResponses.
                        WaitFor(Response.JustReset);
                        Transition(State.JustReset);
                    }
                    catch (Exception e)
                    {
                        _log.Error("Failed to reset cashless device..." + e.Message, e);
                        if (tries == 2) throw;
                        continue;
                    }
                    break;
                }
            }

            if (_state == State.JustReset)
            {
                // The config data supplies the feature level, scale factor and decimal places. The
                // expansion check and SetMinMaxPrices both depend on them, so this call must come
                // first.
                SetupConfigData();
                System.Threading.Thread.Sleep(500);
                // Expansion options are sent only to readers at feature level 3 or higher.
                if (_readerFeatureLevel > 2)
                    EnableExpansionOptions();
                // The minimum is fixed at 0.00, and the currency is always US dollars.
                SetMinMaxPrices(0.00M, _machineSettings.MaxCashlessItemPrice, ISO4217Codes.USDollar);
            }
            // Init always leaves the device Disabled, so Enable must be called before sessions can
            // begin.
            Transition(State.Disabled);
        }

        private void OnCashlessEvent(CashlessEventArgs e)
        {
            // Copies the delegate to a local first, so a subscriber detaching between the null
            // check and the call cannot cause a null invocation.
            var temp = CashlessEvent;
            if (temp == null)
                return;
            try
            {
                temp(this, e);
            }
            catch (Exception exc)
            {
                // A handler exception is logged and swallowed, so it cannot break the link
                // callback.
                _log.Error("Exception on dispatch of Cashless event" + exc.Message, exc);
            }
        }

        private int PriceBits()
        {
            // Readers below feature level 3 take 16-bit prices and all others take 32-bit prices.
            // Every encode and decode path branches on this, so _readerFeatureLevel must be read
            // from the config data before any price is sent.
            return _readerFeatureLevel < 3 ? 16 : 32;
        }

        private void HandleAsyncResponses(MDBMessage e)
        {
            _log.DebugFormat("Cashless cb, Device: {0:X2} Command: {1:X2} Response: {2}",
                e.DeviceAddress, e.Command,
                e.Response == null ? "Synchronous" : string.Format("${0:X2}", e.Response.Value)
            );

            if (e.SpecialInfo != null)
            {
                OnCashlessEvent(new CashlessEventArgs(e.SpecialInfo.Value));
            }
            else
            {
                if (e.Response != null)
                {
                    uint price;
                    var r = new CashlessEventArgs(e.Command, e.Response.Value);
                    switch ((Response)e.Response.Value)
                    {
                        case Response.BeginSession:
                            // Prices are 16-bit below feature level 3 and 32-bit at level 3 or
                            // above.
                            var priceBits = PriceBits();
                            switch (priceBits)
                            {
                                case 16:
                                    // If the reply has no funds bytes, the session is reported as
                                    // 20.00 converted to reader units.
                                    price = e.Data.Length >= 2
                                        ? Helpers.Get16BE(e.Data, 0)
                                        : (ushort) ToFixed(20.00M);
                                    break;
                                case 32:
                                    price = e.Data.Length >= 4
                                        ? Helpers.Get32BE(e.Data, 0)
                                        : ToFixed(20.00M);
                                    break;
                                default:
                                    throw new NotSupportedException();
                            }
                            _log.DebugFormat("Funds Available = {0} units ScaleFactor = {1} DecimalPlaces = {2}", price, _scaleFactor, _decimalPlaces);
                            r.FundsAvailable = new FundsAvailable(price, _scaleFactor, _decimalPlaces);
                            Transition(State.SessionIdle);
                            break;
                        case Response.VendApproved:
                            r.VendAmount = DecodePrice(e.Data, 0);
                            Transition(State.Vend);
                            break;
                        case Response.VendDenied:
                            Transition(State.SessionIdle);
                            break;
                        case Response.PeripheralID:
                            var i = 0;
                            // The layout is: 1 byte ID, 2 bytes big-endian manufacturer code, 12
                            // ASCII bytes of serial number, 12 ASCII bytes of model number, then 2
                            // bytes of software version. A reply shorter than 29 bytes throws.
                            r.PeripheralID = e.Data[i++];
                            r.ManufacturerCode = Helpers.Get16BE(e.Data, i).ToString();
                            i += 2;
                            r.SerialNumber = Encoding.ASCII.GetString(e.Data, i, 12);
                            i += 12;
                            r.ModelNumber = Encoding.ASCII.GetString(e.Data, i, 12);
                            i += 12;
                            r.SoftwareVersion = string.Join(".",  
                                    BitConverter
                                        .ToString(e.Data, i, 2)
                                        .Select(a => a.ToString()
                                    ).ToArray());
                            break;
                        case Response.MalfunctionOrError:
                            // The upper nibble of the first data byte gives the error class,
                            // offset into the event range starting at 9000. The full byte is kept
                            // as RawError.
                            r.ErrorClass = (VMSEventType) ((e.Data[0] >> 4) + 9000);
                            r.RawError = e.Data[0];
                            break;
                        case Response.EndSession:
                            Transition(State.Enabled);
                            break;
                        case Response.JustReset:
                            // A JustReset reply to command 0x02 is treated as a real reset.
                            // Replies to other commands are ACKs and leave the state unchanged.
                            if (e.Command == 0x02)
                            {
                                _log.Debug("Async JustReset (not ACK)");
                                Transition(State.JustReset);
                            }
                            break;
                    }
                    OnCashlessEvent(r);
                }

                // Releases the thread blocked in WaitFor. This only happens when the asynchronous
                // reply to command 0x02 matches the response that thread registered.
                if (e.Command == 0x02 && e.Response == (byte)_waitResponse)
                {
                    _wait.Set();
                }
            }
        }

        private decimal DecodePrice(byte[] data, int offset)
        {
            decimal amt;
            switch (PriceBits())
            {
                case 16:
                    // If the reply has no amount, the approved amount is reported as the price of
                    // the last VendRequest.
                    amt = data.Length - offset < 2 ? _requestPrice : ScalePrice(Helpers.Get16BE(data, offset));
                    break;
                case 32:
                    amt = data.Length - offset < 4 ? _requestPrice : ScalePrice(Helpers.Get32BE(data, offset));
                    break;
                default:
                    throw new NotSupportedException(PriceBits() + " bit price unsupported");
            }
            return amt;
        }

        /// <summary>
        /// Enables the MDB cashless device
        /// </summary>
        public void Enable()
        {
            _log.DebugFormat("Enable cashless device ${0:X2}", _deviceAddress);
            Expect(this.WriteSync(0x04, new[] { Response.JustReset }, 0x01), Response.JustReset);
            Transition(State.Enabled);
        }

        /// <summary>
        /// Disables the MDB cashless device
        /// </summary>
        public void Disable()
        {
            _log.DebugFormat("Disable cashless device ${0:X2}", _deviceAddress);
            Expect(this.WriteSync(0x04, new[] { Response.JustReset }, 0x00), Response.JustReset);
            Transition(State.Disabled);
        }

        private int EncodePrice(decimal price, byte[] buf, int offset)
        {
            var p = ToFixed(price);
            _log.DebugFormat("Scaled price = {0}x{1}/{2}", p, _scaleFactor, _shiftDecimalPlaces);
            switch (PriceBits())
            {
                case 16:
                    // Scaled prices above 65535 cannot be encoded in 16 bits and throw here
                    // instead of being truncated.
                    if (p > 65535)
                        throw new OverflowException("Cannot fit scaled price into 2-byte integer");
                    Helpers.FormatBE16((ushort)p, buf, offset);
                    return offset + 2;
                default:
                    Helpers.FormatBE32(p, buf, offset);
                    return offset + 4;
            }
        }

        decimal _requestPrice;
        public void VendRequest(decimal price, ushort itemNumber)
        {
            _log.DebugFormat("VendRequest price = {0:C} itemNumber = {1}", price, itemNumber);
            // Saved before the state check, so DecodePrice can fall back to this price when a
            // VendApproved reply carries no amount.
            _requestPrice = price;
            // A vend request is only accepted while a session is idle or a vend is already in
            // progress.
            if (IsSessionIdle() == false && IsVend() == false)
            {
                // we may be not ready
                throw new Exception("Wrong state for vend request. Failed");
            }
            // The buffer has room for a 4-byte price and a 2-byte item number. It is trimmed to
            // the length actually written, which is 4 bytes with a 16-bit price.
            var buf = new byte[2 + 4];
            var offset = EncodePrice(price, buf, 0);
            offset = Helpers.FormatBE16(itemNumber, buf, offset);
            Array.Resize(ref buf, offset);
            // The state moves to Vend before the request is written, so an asynchronous
            // VendApproved or VendDenied that arrives during the write finds the state already
            // set.
            Transition(State.Vend);
            WriteSync(0x03, new[] { Response.VendApproved, Response.VendDenied, Response.EndSession, Response.JustReset }, 0x00, buf);
        }

        /// <summary>
        /// Indicates successful vend of the item to the machine\customer
        /// </summary>
        public void VendSuccess(ushort itemNumber)
        {
            _log.DebugFormat("VendSuccess(${0:X2}; itemNumber = {1})", _deviceAddress, itemNumber);
            var data = new byte[2];
            Helpers.FormatBE16(itemNumber, data, 0);
            Expect(this.WriteSync(0x03, new[] { Response.JustReset }, 0x02, data), Response.JustReset);
            Transition(State.SessionIdle);
        }

        /// <summary>
        /// Indicates that the reader failed during the vend and the vend was cancelled
        /// </summary>
        public void VendFailure()
        {
            _log.DebugFormat("VendFailure(${0:X2})", _deviceAddress);
            Expect(this.WriteSync(0x03, new[] { Response.JustReset }, 0x03), Response.JustReset);
            Transition(State.SessionIdle);
        }

        /// <summary>
        /// Cancels the current reader session (for example if the users time out expires).
        /// This prevents any more vends occurring during this session.
        /// </summary>
        public void VendCancel()
        {
            _log.DebugFormat("VendCancel(${0:X2})", _deviceAddress);
            Expect(this.WriteSync(0x03, new[] { Response.JustReset }, 0x01), Response.JustReset);
            Transition(State.SessionIdle);
        }

        /// <summary>
        /// Indicates to the reader that it needs to end the current reader session
        /// </summary>
        public void SessionComplete()
        {
            _log.DebugFormat("SessionComplete(${0:X2})", _deviceAddress);
            Expect(this.WriteSync(0x03, new[] { Response.JustReset    }, 0x04), Response.JustReset);
        }

        /// <summary>
        /// Overrides an existing reader session (expect for the VendSuccess and VendFailed command responses) with control by the machine and not the reader
        /// </summary>
        public void CashSale(decimal itemPrice, ushort itemNumber, ISO4217Codes currency = ISO4217Codes.USDollar)
        {
            _log.DebugFormat("CashSales(${0:X2} {1:C})", _deviceAddress, itemPrice);
            var data = new byte[2 + 4 + 2];
            var offset = EncodePrice(itemPrice, data, 0);
            offset = Helpers.FormatBE16(itemNumber, data, offset);
            Array.Resize(ref data, offset);
            // Sent without waiting for a reply, and the state is left unchanged.
            _link.Write(_deviceAddress, 0x03, 0x05, data);
        }

        public void NegativeVendRequest(decimal itemValue, ushort itemNumber)
        {
            _log.DebugFormat("NegativeVendRequest(${0:X2} {1:C} {2})", _deviceAddress, itemValue, itemNumber);
            var data = new byte[2 + 4];
            var offset = EncodePrice(itemValue, data, 0);
            offset = Helpers.FormatBE16(itemNumber, data, offset);
            Array.Resize(ref data, offset);
            // Sent without waiting for a reply, and the state stays as it is. Nothing here ever
            // sets NegativeVend.
            _link.Write(_deviceAddress, 0x03, 0x06, data);
        }

        private void SetupConfigData()
        {
            _log.Debug("SetupConfigData()");
            var data = new byte[] { 0x03, 0x10, 0x02, 0x01 };
            var response = this.WriteSync(0x01, new[] { Response.ReaderConfigData }, 0x00, data);
            
            Expect(response, Response.ReaderConfigData);
            _readerFeatureLevel = response.Data[0];
            _currencyType = response.Data[1].ToString("X2") + response.Data[2].ToString("X2");
            // The first hex digit of the two currency bytes is 0 for an international telephone
            // code, and otherwise taken as ISO 4217.
            _currencyCodeType = _currencyType[0] == '0' ? CurrencyCodeType.InternationalTelephoneCode : CurrencyCodeType.ISO_4217;
            _scaleFactor = response.Data[3];
            _decimalPlaces = response.Data[4];
            // Holds 10^decimal places, computed as an integer product. With 2 decimal places it is
            // 100. It must be set before ToFixed or ScalePrice is used, otherwise they multiply or
            // divide by zero.
            _shiftDecimalPlaces = 1;
            for (var j = 0; j < _decimalPlaces; ++j)
                _shiftDecimalPlaces *= 10u;
            _applicationMaximumResponseTimeSeconds = response.Data[5];
            var features = response.Data[6];
            // Feature bits, lowest first: bit 0 restore funds, bit 1 multivend, bit 2 own display,
            // bit 3 cash sale.
            _canRestoreFunds = (features & 0x1) != 0;
            _multivendCapable = (features >> 1 & 0x1) != 0;
            _hasOwnDisplay = (features >> 2 & 0x1) != 0;
            _supportsVendCashSale = (features >> 3 & 0x1) != 0;

            _log.DebugFormat("Reader Feature Level: {0}", _readerFeatureLevel);
            _log.DebugFormat("Currency Type       : {0}", _currencyType);
            _log.DebugFormat("Currency Code Type  : {0}", _currencyCodeType);
            _log.DebugFormat("Scale factor        : {0}", _scaleFactor);
            _log.DebugFormat("Decimal places      : {0}", _decimalPlaces);
            _log.DebugFormat("App Max Resp Time.s : {0}", _applicationMaximumResponseTimeSeconds);
            _log.DebugFormat("Can Restore Funds   : {0}", _canRestoreFunds);
            _log.DebugFormat("Can Multi Vend      : {0}", _multivendCapable);
            _log.DebugFormat("Own Display         : {0}", _hasOwnDisplay);
            _log.DebugFormat("Support 'Cash Sale' : {0}", _supportsVendCashSale);
        }
        
        /// <summary>
        /// Scales currency price based on a fixed scale factor and number of decimal places
        /// </summary>
        /// <param name="price">Value to be scaled</param>
        /// <returns>Scaled amount</returns>
        private decimal ScalePrice(uint price)
        {
            // Inverse of ToFixed. With scale factor 5 and 2 decimal places, 24 units gives 24 * 5
            // / 100 = 1.20, so a price that did not divide evenly comes back lower than the one
            // sent.
            return (decimal)price * _scaleFactor / _shiftDecimalPlaces;
        }

        private void Expect(MDBMessage msg, Response response)
        {
            _link.Expect(msg,(byte)response);
        }

        private MDBMessage WriteSync(byte command, Response[] response, byte? subCommand = null, byte[] payload = null, int timeoutMsec = 3000)
        {
            return _link.WriteSync(_deviceAddress, command, response, subCommand, payload, timeoutMsec);
        }

        private void Reset()
        {
            _log.DebugFormat("Reset(${0:X2})", _deviceAddress);
            Expect(this.WriteSync(0x00, new[] { Response.JustReset }, timeoutMsec:6000), Response.JustReset);
        }

        private void WaitFor(Response response, int timeoutMsec = 3000)
        {
            _log.DebugFormat("WaitFor({0}) up to {1}msec", response, timeoutMsec);
            _waitResponse = response;

            var signaled = _wait.WaitOne(timeoutMsec);
            // Puts the awaited response back to JustReset after the wait, whether or not it was
            // signalled.
            _waitResponse = Response.JustReset;
            if (!signaled)
            {
                throw new TimeoutException("Never received expected: " + response);
            }
        }

        /// <summary>
        /// Sends a command to the peripheral device which allows the peripheral device to receive vending price adjustments for each vend request. 
        /// </summary>
        private void EnableExpansionOptions()
        {
            _log.Debug("EnableExpansionOptions()");
            const uint capabilityBits = 0x06;
            var data = new byte[4];
            // Capability bits 0x06 are sent as a big-endian 32-bit value.
            Helpers.FormatBE32(capabilityBits, data, 0);
            Expect(this.WriteSync(0x07, new[] { Response.JustReset }, 0x04, data),
                Response.JustReset);
        }

        private uint ToFixed(decimal amount)
        {
            // Converts a decimal amount to reader units: multiply by 10^decimal places, truncate
            // to uint, then integer-divide by the scale factor. With scale factor 5 and 2 decimal
            // places, 1.23 gives 123 / 5 = 24 units, so remainders are dropped. A zero scale
            // factor makes this throw DivideByZeroException, and negative amounts do not map to
            // valid units.
            return (uint)(amount  * _shiftDecimalPlaces) / _scaleFactor;
        }

        /// <summary>
        /// Sets the minimum and maximum prices. The reader will not advertise nor accept vends outside this range.
        /// </summary>
        /// <param name="minPrice">The minimum price.</param>
        /// <param name="maxPrice">The maximum price.</param>
        /// <param name="currencyCode">The currency code for the min and max prices. These must be a value of the ISO 4217 currency table.</param>
        private void SetMinMaxPrices(decimal minPrice, decimal maxPrice, ISO4217Codes currencyCode)
        {
            _log.DebugFormat("SetMinMaxPrices(min: {0:C}, max: {1:C}, currencyCode: 0x{2:X4} [{3}]",
                minPrice,
                maxPrice,
                (ushort)currencyCode,
                currencyCode);

            byte[] data;
            var offset = 0;
            var min = ToFixed(minPrice);
            var max = ToFixed(maxPrice);
            // Below feature level 3 the payload is max then min, each as 16 bits. At level 3 and
            // above it is max then min as 32 bits, followed by the currency code.
            if (_readerFeatureLevel < 3)
            {
                if (min > 65535u)
                    throw new OverflowException("Can't represent min price on reader");
                if (max > 65535u)
                    throw new OverflowException("Can't represent max price on reader");

                data = new byte[2 + 2];
                offset = Helpers.FormatBE16((ushort) max, data, offset);
                Helpers.FormatBE16((ushort) min, data, offset);
            }
            else
            {
                data = new byte[4 + 4 + 2];
                offset = Helpers.FormatBE32(max, data, offset);
                offset = Helpers.FormatBE32(min, data, offset);
                Helpers.FormatBE16((ushort) currencyCode, data, offset);
            }
            Expect(this.WriteSync(0x01, new[] { Response.JustReset }, 0x01, data), Response.JustReset);
        }

        private void Transition(State newState)
        {
            _log.DebugFormat("Cashless {0:X2} {1} -> {2}", _deviceAddress, _state, newState);
            _state = newState;
        }

        /// <summary>
        /// Determines whether the device is in an idle session.
        /// </summary>
        /// <returns><c>true</c> if a session is open and idle; otherwise, <c>false</c>.</returns>
        public bool IsSessionIdle()
        {
            return _state == State.SessionIdle;
        }

        /// <summary>
        /// High-level cashless device states
        /// </summary>
        public enum State
        {
            Inactive,
            /// <summary>State after device address has been reset at first usage</summary>
            JustReset,
            /// <summary>State after device has been disabled through the Enable(0) command</summary>
            Disabled,
            /// <summary>State after device has been enabled through the Enable(1) command</summary>
            Enabled,
            /// <summary>BeginSession allows the reader to start the vend process. No monetary amount is transferred at this time.</summary>
            SessionIdle,
            /// <summary>State after accepting the VendRequest and vend activities are active</summary>
            Vend,
            /// <summary>State after accepting the Revalue amount</summary>
            Revalue,
            /// <summary>State after issuing the NegativeVendRequest call</summary>
            NegativeVend
        }
    }
}
