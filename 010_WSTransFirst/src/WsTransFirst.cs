/*
 * Wraps a SOAP merchant web service for card payments: authorize a card by track 2 or by number
 * and expiry, void an authorization, settle it, or void a settlement. Each public call builds its
 * request elements by hand with LINQ to XML, and SoapTran wraps them in a SOAP 1.1 envelope.
 * Transact posts that envelope over HttpWebRequest and turns an HTTP 500 fault body into a typed
 * FaultException. The reply is deserialized into a SendTranResponse, and its rspCode is mapped to
 * a result enum. The endpoint URL, timeout and the merchant ID and key are shared instance state,
 * and the merchant ID and key should be set before any call because every request carries them.
 */
namespace WSTransFirst
{
    using log4net.Ext.GARVIDEX;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Implements IWsTransFirst. Authorization runs on a worker thread with its own deadline, while
    /// void and settle calls run on the caller's thread. Network and timeout failures are returned
    /// as status values, but service faults are rethrown, except the invalid-amount fault during
    /// authorization.
    /// </summary>
    public class WsTransFirst : IWsTransFirst
    {
        /// <summary>
        /// XML namespace given to every request element inside SendTranRequest, and also the
        /// namespace the XmlSerializer expects on the response.
        /// </summary>
        private const string Action = "http://postilion/realtime/merchantframework/xsd/v1/";
        /// <summary>
        /// Namespace of the SystemFault element that Transact searches for inside a SOAP fault
        /// detail.
        /// </summary>
        private const string faultns = "http://postilion/realtime/portal/soa/xsd/Faults/2009/01";

        /// <summary>
        /// WCF client that the constructor builds and opens; the request methods in this class post
        /// their XML through Transact instead.
        /// </summary>
        private readonly TransFirst.MerchantWebServicesPortTypeClient _ws;
        /// <summary>
        /// Deadline in seconds used for the HTTP request and read/write timeouts, and as the
        /// authorization wait when the caller passes approveTimeout 0.
        /// </summary>
        private readonly int _requestTimeoutSeconds;
        /// <summary>
        /// Chosen from Mode in the constructor; it is the endpoint every Transact call posts to.
        /// </summary>
        private readonly string _url;

        /// <summary>
        /// Sent as the merc/id element of every request; if it is left null, the element is written
        /// empty.
        /// </summary>
        private string _merchantGatewayID;
        /// <summary>
        /// Sent as the merc/regKey element of every request; if it is left null, the element is
        /// written empty.
        /// </summary>
        private string _merchantRegistrationKey;

        /// <summary>
        /// Logger named after the declaring type, resolved through reflection when the instance is
        /// created.
        /// </summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Selects which service endpoint the constructor points at.
        /// </summary>
        public enum Mode
        {
            Certification,
            Production,
        }

        /// <summary>
        /// Outcome of an authorization. Values come from the response-code table, from the
        /// post-approval zip and CVV2 checks, from the invalid-amount fault, or from communication
        /// failures and timeouts.
        /// </summary>
        public enum AuthRespClass
        {
            Approved,
            Declined,
            PartiallyApproved,
            Retry,
            InvalidAmount,
            ZipMatchFailed,
            Cvv2MatchFailed,
            CommsError,
            DeclinedPickup,
            DeclinedInsufficientFunds
        }

        /// <summary>
        /// Pairs a result class with the text returned to callers as reasonDescription.
        /// </summary>
        public class AuthRespDesc
        {
            public AuthRespClass AuthRespClass;

            private string _description;

            public string Description
            {
                get { return _description; }
                set { _description = value; }
            }
        }

        /// <summary>
        /// Maps the service's rspCode to a result. The "*" key is the fallback: Authorize uses it
        /// for any code not listed, so an unknown code becomes Declined with the description
        /// "Declined". Codes "09" and "32" both map to Retry.
        /// </summary>
        private readonly Dictionary<string, AuthRespDesc> _authResponseCodes = new Dictionary<string, AuthRespDesc>
        {
            {"00", new AuthRespDesc {AuthRespClass = AuthRespClass.Approved, Description = "Approved or completed successfully"}},
            {"09", new AuthRespDesc {AuthRespClass = AuthRespClass.Retry, Description = "Request in progress"}},
            {"32", new AuthRespDesc {AuthRespClass = AuthRespClass.Retry, Description = "Completed partially"}},
            {"10", new AuthRespDesc {AuthRespClass = AuthRespClass.PartiallyApproved, Description = "Approved, partial authorization"}},
            {"*", new AuthRespDesc {AuthRespClass = AuthRespClass.Declined, Description = "Declined"}}
        };

        /// <summary>
        /// Picks the endpoint URL, builds a transport-secured basic HTTP binding and opens the
        /// client. It also configures log4net from the application config on every construction.
        /// </summary>
        public WsTransFirst(Mode mode = Mode.Certification, int requestTimeoutSeconds = 90)
        {
            log4net.Config.XmlConfigurator.Configure();
            _log.DebugFormat("::WsTransFirst(mode = {0}, requestTimeoutSeconds = {1}", mode, requestTimeoutSeconds);
            // Only the two defined modes are accepted; any other value cast to Mode throws
            // NotSupportedException before anything is opened.
            switch (mode)
            {
                case Mode.Certification:
                    _url = "https://ws.cert.transactionexpress.com:443/portal/merchantframework/MerchantWebServices-v1";
                    break;
                case Mode.Production:
                    _url = "https://ws.transactionexpress.com:443/portal/merchantframework/MerchantWebServices-v1";
                    break;
                default:
                    throw new NotSupportedException("Unsupported mode (" + mode + ")");
            }

            _requestTimeoutSeconds = requestTimeoutSeconds;
            BasicHttpBinding binding;
            try
            {
                // Open and close timeouts are capped at 10 seconds while send uses the full value.
                // With the default of 90, open and close get 10 seconds and send gets 90; with 5,
                // all three get 5.
                binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport)
                {
                    Name = "MerchantWebServicesSOAP11Binding",
                    OpenTimeout = new TimeSpan(0, 0, Math.Min(_requestTimeoutSeconds, 10)),
                    SendTimeout = new TimeSpan(0, 0, _requestTimeoutSeconds),
                    CloseTimeout = new TimeSpan(0, 0, Math.Min(_requestTimeoutSeconds, 10)),
                };
            }
            catch (Exception x)
            {
                _log.Error("Failed to create BasicHttpBinding" + x.Message, x);
                throw;
            }

            _log.Debug("Constructed BasicHttpBinding");

            EndpointAddress address = new EndpointAddress(_url);
            _log.Debug("Created EndpointAddress");

            _ws = new TransFirst.MerchantWebServicesPortTypeClient(binding, address);
            _log.Debug("Created MerchantWebServicesPortTypeClient");
            _ws.Endpoint.Binding.SendTimeout = new TimeSpan(0, 0, requestTimeoutSeconds);
            _log.Debug("Set SendTimeout");
            _ws.Open();
            _log.Debug("Opened TransFirst webservice");
        }

        /// <summary>
        /// Must be set before calling any request method; it is read each time a request is built.
        /// </summary>
        public string MerchantGatewayID
        {
            get { return _merchantGatewayID; }
            set { _merchantGatewayID = value; }
        }

        public string MerchantRegistrationKey
        {
            get { return _merchantRegistrationKey; }
            set { _merchantRegistrationKey = value; }
        }

        /// <summary>
        /// Authorize payment.
        /// Guarantees that it will exit after (ApproveTimeout or requestTimeoutSeconds param of constructor).
        /// </summary>
        /// <param name="reqAmt">Requested amount to block.</param>
        /// <param name="pan">Your PAN to use for authorization</param>
        /// <param name="xprDt">Expiry date of the passed in PAN</param>
        /// <param name="contactFullName">The full name of the card holder.</param>
        /// <param name="billingZipCode">The billling zip code</param>
        /// <param name="cvv2">The Cvv2 value from the back of the card</param>
        [MethodImpl(MethodImplOptions.NoOptimization)]
        public AuthRespClass AuthorizeByDetails(uint reqAmt, string pan, string xprDt, string contactFullName, string billingZipCode, string cvv2, out string tranNr, out string reasonDescription)
        {
            // Passes approveTimeout 0, so Authorize waits for the constructor's
            // requestTimeoutSeconds. Only pan and xprDt are set on the card, so AuthTran sends
            // those instead of track 2.
            return Authorize(reqAmt, new TransFirst.Card { pan = pan, xprDt = xprDt }, contactFullName, 0, billingZipCode, cvv2, out tranNr, out reasonDescription);
        }

        /// <summary>
        /// Authorize payment.
        /// Guarantees that it will exit after (ApproveTimeout or requestTimeoutSeconds param of constructor).
        /// </summary>
        /// <param name="reqAmt">Requested amount to block.</param>
        /// <param name="trk2">Card Track2</param>
        /// <param name="contactFullName">The full name of the card holder.</param>
        /// <param name="approveTimeout">Timeout request.</param>
        /// <param name="billingZipCode">The billling zip code</param>
        /// <param name="cvv2">The Cvv2 value from the back of the card</param>
        [MethodImpl(MethodImplOptions.NoOptimization)]
        public AuthRespClass AuthorizeByTrack2(uint reqAmt, string trk2, string contactFullName, int approveTimeout, string billingZipCode, string cvv2, out string tranNr, out string reasonDescription)
        {
            _log.Debug("AuthorizeByTrack2() ");
            // Strips leading spaces and semicolons and trailing spaces and question marks, so
            // ";1234=5678?" becomes "1234=5678" before it is sent.
            trk2 = trk2.TrimStart(new[] { ' ', ';' }).TrimEnd(new[] { ' ', '?' });
            var card = new TransFirst.Card { trk2 = trk2 };

            // Log masking: every digit of track 2 is replaced with '#', and CVV2 is logged as
            // asterisks of the same length, or as "(null)".
            _log.DebugFormat("ReqAmt: {0} Trk2: {1} ContactFullName: {2} BillingZip {3} Cvv2 {4}",
                reqAmt, Regex.Replace(card.trk2, "\\d", "#"), contactFullName, billingZipCode ?? "(null)",
                (cvv2 == null) ? "(null)" : new string('*', cvv2.Length));

            return Authorize(reqAmt, card, contactFullName, approveTimeout, billingZipCode, cvv2, out tranNr, out reasonDescription);
        }

        /// <summary>
        /// Writes the amount with a leading zero unless it is zero: 1500 becomes "01500" and 0
        /// stays "0".
        /// </summary>
        private string FormatAmount(uint amt)
        {
            return amt == 0 ? "0" : "0" + amt;
        }

        [MethodImpl(MethodImplOptions.NoOptimization)]
        private AuthRespClass Authorize(uint reqAmt, TransFirst.Card card, string contactFullName, int approveTimeout, string billingZipCode, string cvv2, out string tranNr, out string reasonDescription)
        {
            _log.Debug("Authorize()");
            try
            {
                TransFirst.SendTranResponse rsp = null;

                Thread th;
                Exception threadEx = null;
                {
                    _log.Debug("CALL SENDTRAN");
                    th = new Thread(delegate()
                        {
                            try
                            {
                                rsp = AuthTran(reqAmt, card, contactFullName, billingZipCode, cvv2);
                            }
                            catch (Exception ex)
                            {
                                _log.Error("WsTransFirst SendTran thread failed " + ex.Message, ex);
                                // Captured here so it can be rethrown on the calling thread, where
                                // the catch blocks below classify it.
                                threadEx = ex;
                            }
                        });

                    // Being a background thread, a worker that is still running does not keep the
                    // process alive.
                    th.IsBackground = true;
                    th.SetApartmentState(ApartmentState.STA);
                    th.Start();
                    _log.DebugFormat("Will wait {0} seconds for approval to finish",
                        approveTimeout == 0 ? _requestTimeoutSeconds : approveTimeout);

                    // With approveTimeout 0 and a constructor timeout of 90, the join waits 90000
                    // ms. If the worker has not finished by then, the caller gets CommsError with
                    // no transaction number.
                    if (!th.Join(1000 * (approveTimeout == 0 ? _requestTimeoutSeconds : approveTimeout)))
                    {
                        th.Abort();
                        reasonDescription = "Forcing timeout on auth with TransFirst web service";
                        tranNr = null;
                        return AuthRespClass.CommsError;
                    }

                    // throw exception if "thread" unhandled exception
                    if (threadEx != null)
                        throw threadEx;

                    _log.Debug("RETURN SENDTRAN");
                }

                if (rsp == null)
                {
                    _log.Error("Response is null! Should be set if here.");
                }

                AuthRespDesc authRespDesc;

                // Any rspCode that is not in the table falls back to the "*" entry, giving
                // Declined.
                if (!_authResponseCodes.TryGetValue(rsp.rspCode, out authRespDesc))
                {
                    authRespDesc = _authResponseCodes["*"];
                }

                reasonDescription = authRespDesc.Description;
                tranNr = rsp.tranData.tranNr;

                _log.DebugFormat("TransFirst authorization tranNr: {0} rspCode: {1}", tranNr, rsp.rspCode);

                // The zip check applies only when a billing zip was sent and the code mapped to
                // Approved. A missing authRsp or AVS result counts as no match.
                if (billingZipCode != null && authRespDesc.AuthRespClass == AuthRespClass.Approved)
                {
                    if (rsp.authRsp == null || rsp.authRsp.avsRslt == null)
                    {
                        _log.Debug("No AVS Result provided. Considering as \"No Match\"");
                        return AuthRespClass.ZipMatchFailed;
                    }

                    _log.DebugFormat("AVS Result: {0}", rsp.authRsp.avsRslt);

                    // This is a substring test against the letter set, so a one-letter result such
                    // as "Y" passes. An empty result, or any letter outside the set, returns
                    // ZipMatchFailed.
                    if (rsp.authRsp.avsRslt.Length == 0 || !"ABDMPYZ".Contains(rsp.authRsp.avsRslt))
                        return AuthRespClass.ZipMatchFailed;
                }
                // Runs after the zip check, so when both fail the caller sees ZipMatchFailed. Only
                // a secRslt of exactly "M" keeps the Approved result.
                if (cvv2 != null && authRespDesc.AuthRespClass == AuthRespClass.Approved)
                {
                    if (rsp.authRsp == null || rsp.authRsp.secRslt == null || !rsp.authRsp.secRslt.Equals("M"))
                    {
                        return AuthRespClass.Cvv2MatchFailed;
                    }
                }

                return authRespDesc.AuthRespClass;
            }
            catch (FaultException<TransFirst.BaseFaultType> x)
            {
                _log.Error("Authorize fault [" + x.Message + "] : " + x.Detail.errorCode, x);
                if (x.Detail.errorCode.Equals("51334"))
                {
                    reasonDescription = string.Format("TransFirst auth failed, invalid reqAmt = {0}", reqAmt);
                    tranNr = null;
                    return AuthRespClass.InvalidAmount;
                }

                throw;
            }
            catch (TimeoutException)
            {
                reasonDescription = "Timed out communicating with TransFirst web service";
                tranNr = null;
                return AuthRespClass.CommsError;
            }
            catch (Exception x) when (x is EndpointNotFoundException || x is WebException)
            {
                reasonDescription = "Web exception communicating with TransFirst web service";
                tranNr = null;
                return AuthRespClass.CommsError;
            }
        }

        /// <summary>
        /// Posts the SOAP envelope and returns the HTTP response; the caller owns the response
        /// stream and must dispose it. On HTTP 500 it parses the fault body and throws
        /// FaultException&lt;BaseFaultType&gt;; any other failure rethrows the WebException.
        /// </summary>
        private HttpWebResponse Transact(string xmlRequest, string action = Action)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_url);
            webRequest.Headers.Add("SOAPAction", "\"\"");
            webRequest.ContentType = "text/xml;charset=utf-8";
            webRequest.Method = "POST";
            // Both timeouts are in milliseconds, so 90 seconds becomes 90000.
            webRequest.Timeout = _requestTimeoutSeconds * 1000;
            webRequest.ReadWriteTimeout = _requestTimeoutSeconds * 1000;

            // The using block closes the request stream, which flushes the writer before
            // GetResponse is called.
            using (var soapStream = webRequest.GetRequestStream())
            using (var soapStreamWriter = new StreamWriter(soapStream))
            {
                soapStreamWriter.Write(xmlRequest);
                _log.Debug("Successfully wrote request");
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)webRequest.GetResponse();
                return response;
            }
            catch (WebException r)
            {
                _log.Error("Processing web exception " + r.Message, r);
                _log.Error("Response " + r.Response);
                response = (HttpWebResponse)r.Response;
                var responseStatusCode = response != null ? (int)response.StatusCode : 0;
                // Only a 500 response is read as a SOAP fault; any other status, or no response at
                // all, falls through to the rethrow below.
                if (responseStatusCode == 500)
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (XmlReader reader = XmlReader.Create(responseStream))
                            {
                                // Parses the body as a SOAP 1.1 message so that the reader starts
                                // inside the Body element.
                                Message msg = Message.CreateMessage(reader, int.MaxValue, MessageVersion.Soap11);
                                using (var reader2 = msg.GetReaderAtBodyContents())
                                {
                                    TransFirst.BaseFaultType fault = null;
                                    while (reader2.Read())
                                    {
                                        if (!reader2.IsStartElement()) continue;
                                        switch (reader2.NodeType)
                                        {
                                            case XmlNodeType.Element:
                                                switch (reader2.LocalName)
                                                {
                                                    // When the detail element is found, a fault object
                                                    // is created and the reader moves into the
                                                    // SystemFault element in the fault namespace.
                                                    case "detail":
                                                        fault = new TransFirst.BaseFaultType();
                                                        reader2.ReadToDescendant("SystemFault", faultns);
                                                        break;
                                                    default:
                                                        continue;
                                                }

                                                // Reads the rest of the body and copies the name,
                                                // message and errorCode elements by local name,
                                                // without checking their namespace.
                                                while (reader2.Read())
                                                {
                                                    if (reader2.NodeType != XmlNodeType.Element || !reader2.IsStartElement()) continue;
                                                    switch (reader2.LocalName)
                                                    {
                                                        case "name":
                                                            fault.name = reader2.ReadString();
                                                            break;
                                                        case "message":
                                                            fault.message = reader2.ReadString();
                                                            break;
                                                        case "errorCode":
                                                            fault.errorCode = reader2.ReadString();
                                                            break;
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                    // Thrown as a typed fault so the callers' catch blocks can
                                    // read Detail.errorCode.
                                    throw new FaultException<TransFirst.BaseFaultType>(fault);
                                }
                            }
                        }
                    }
                }
                // Rethrows the original WebException, which the callers map to CommsError or Busy.
                throw;
            }
        }

        /// <summary>
        /// Wraps the given elements, in array order, inside SendTranRequest in a SOAP 1.1 envelope,
        /// posts it through Transact, and deserializes the body contents into a SendTranResponse.
        /// </summary>
        private TransFirst.SendTranResponse SoapTran(XElement[] payload)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XNamespace xsd = "http://www.w3.org/2001/XMLSchema";
            XNamespace xmlns = Action;

            var request = new XElement(soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", soap),
                new XElement(soap + "Header"),
                new XElement(soap + "Body",
                    new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                    new XAttribute(XNamespace.Xmlns + "xsd", xsd),
                    new XElement(xmlns + "SendTranRequest", payload)));

            // SaveOptions.None keeps the indented formatting in the request that is sent.
            var requestAsString = request.ToString(SaveOptions.None);


            var response = Transact(requestAsString);
            var responseStream = response.GetResponseStream();

            // Disposing the response stream here releases the HTTP response that Transact
            // returned.
            using (responseStream)
            {
                Debug.Assert(responseStream != null, "responseStream != null");
                using (XmlReader reader = XmlReader.Create(responseStream))
                {
                    var msg = Message.CreateMessage(reader, int.MaxValue, MessageVersion.Soap11);
                    // The root namespace passed here must match the response's namespace, or
                    // deserialization fails.
                    var ser = new XmlSerializer(typeof(TransFirst.SendTranResponse), Action);
                    using (var reader2 = msg.GetReaderAtBodyContents())
                    {
                        TransFirst.SendTranResponse result = (TransFirst.SendTranResponse)ser.Deserialize(reader2);
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the seven authorization elements and sends them with tranCode 0. Track 2 takes
        /// precedence: when trk2 is set, pan and xprDt are not sent.
        /// </summary>
        private TransFirst.SendTranResponse AuthTran(uint reqAmt, TransFirst.Card card, string contactFullName, string billingZipCode, string cvv2)
        {
            XNamespace xmlns = Action;
            XElement cardElement;
            if (card.trk2 != null)
                cardElement = new XElement(xmlns + "card",
                    new XElement(xmlns + "trk2", card.trk2));
            else
                cardElement = new XElement(xmlns + "card",
                    new XElement(xmlns + "pan", card.pan),
                    new XElement(xmlns + "xprDt", card.xprDt));

            var payloadRequest = new XElement[7];
            payloadRequest[0] = new XElement(xmlns + "merc",
                new XElement(xmlns + "id", MerchantGatewayID),
                new XElement(xmlns + "regKey", MerchantRegistrationKey),
                new XElement(xmlns + "inType", 1));
            payloadRequest[1] = new XElement(xmlns + "tranCode", 0);
            payloadRequest[2] = cardElement;
            // If billingZipCode is null the zipCode element is left out, because LINQ to XML skips
            // null content. The full name has its trailing whitespace trimmed.
            payloadRequest[3] = new XElement(xmlns + "contact",
                                             new XElement(xmlns + "fullName", contactFullName.TrimEnd()),
                                             billingZipCode != null ? new XElement(xmlns + "zipCode", billingZipCode) : null);
            payloadRequest[4] = new XElement(xmlns + "reqAmt", FormatAmount(reqAmt));
            // Local time in the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss), with no UTC offset.
            payloadRequest[5] = new XElement(xmlns + "lclDtTm", DateTime.Now.ToString("s"));
            payloadRequest[6] = new XElement(xmlns + "indCode", 1);
            return SoapTran(payloadRequest);
        }

        /// <summary>
        /// Sends tranCode 2 with the original tranNr. An rspCode of "00" means Success and any
        /// other code means Failure. A timeout or network error returns Busy, and a service fault
        /// is logged and rethrown.
        /// </summary>
        public VoidAuthStatus VoidAuthorization(string tranNr)
        {
            XNamespace xmlns = Action;

            try
            {
                var rsp = SoapTran(new[]{
                    new XElement (xmlns + "merc",
                        new XElement(xmlns + "id", MerchantGatewayID),
                        new XElement(xmlns + "regKey", MerchantRegistrationKey),
                        new XElement(xmlns + "inType", 1)),
                    new XElement (xmlns + "tranCode", 2),
                    new XElement (xmlns + "lclDtTm", DateTime.Now.ToString("s")),
                    new XElement (xmlns + "indCode", 0),
                    new XElement (xmlns + "origTranData",
                        new XElement(xmlns + "tranNr", tranNr)),
                });

                _log.DebugFormat("TransFirst Void Auth tranNr: {0} rspCode: {1}", tranNr, rsp.rspCode);

                return rsp.rspCode == "00" ? VoidAuthStatus.Success : VoidAuthStatus.Failure;
            }
            catch (FaultException<TransFirst.BaseFaultType> x)
            {
                _log.Error("Void Auth fault [" + x.Message + "] : " + x.Detail.errorCode, x);
                throw;
            }
            catch (TimeoutException x)
            {
                _log.Error("Request to TransFirst timed out", x);
                return VoidAuthStatus.Busy;
            }
            catch (Exception x) when (x is EndpointNotFoundException || x is WebException)
            {
                _log.Error("WebException communicating to TransFirst");
                return VoidAuthStatus.Busy;
            }
        }

        /// <summary>
        /// Sends tranCode 3 with the amount to settle and the authorization's tranNr; the amount is
        /// formatted like the authorization amount, so 1500 is sent as "01500". Any rspCode other
        /// than "00" is Failure, network and timeout errors are Busy, and faults are rethrown.
        /// </summary>
        public SettlementStatus Settle(string tranNr, uint forAmt)
        {
            XNamespace xmlns = Action;

            try
            {
                var rsp = SoapTran(new[]{
                    new XElement (xmlns + "merc",
                        new XElement(xmlns + "id", MerchantGatewayID),
                        new XElement(xmlns + "regKey", MerchantRegistrationKey),
                        new XElement(xmlns + "inType", 1)),
                    new XElement (xmlns + "tranCode", 3),
                    new XElement (xmlns + "reqAmt", FormatAmount(forAmt)),
                    new XElement (xmlns + "lclDtTm", DateTime.Now.ToString("s")),
                    new XElement (xmlns + "indCode", 0),
                    new XElement (xmlns + "origTranData",
                        new XElement(xmlns + "tranNr", tranNr)),
                });

                _log.DebugFormat("TransFirst Settle tranNr: {0} rspCode: {1}", tranNr, rsp.rspCode);

                return rsp.rspCode == "00" ? SettlementStatus.Success : SettlementStatus.Failure;
            }
            catch (FaultException<TransFirst.BaseFaultType> x)
            {
                _log.Error("Settlement fault [" + x.Message + "] : " + x.Detail.errorCode, x);
                throw;
            }
            catch (TimeoutException x)
            {
                _log.Error("Settlement void Request to TransFirst timed out", x);
                return SettlementStatus.Busy;
            }
            catch (EndpointNotFoundException x)
            {
                _log.Error(x.Message + " communicating to TransFirst", x);
                return SettlementStatus.Busy;
            }
            catch (WebException x)
            {
                _log.Error(x.Message + " communicating to TransFirst", x);
                return SettlementStatus.Busy;
            }
        }

        /// <summary>
        /// Sends tranCode 6 with the settlement's tranNr. Results follow the same rules as
        /// VoidAuthorization: "00" is Success, any other code is Failure, network and timeout
        /// errors are Busy, and faults propagate.
        /// </summary>
        public VoidSettlementStatus VoidSettlement(string tranNr)
        {
            XNamespace xmlns = Action;

            try
            {
                var rsp = SoapTran(new[]{
                    new XElement (xmlns + "merc",
                        new XElement(xmlns + "id", MerchantGatewayID),
                        new XElement(xmlns + "regKey", MerchantRegistrationKey),
                        new XElement(xmlns + "inType", 1)),
                    new XElement (xmlns + "tranCode", 6),
                    new XElement (xmlns + "lclDtTm", DateTime.Now.ToString("s")),
                    new XElement (xmlns + "indCode", 0),
                    new XElement (xmlns + "origTranData",
                        new XElement(xmlns + "tranNr", tranNr)),
                });

                _log.DebugFormat("TransFirst Void Settlement tranNr: {0} rspCode: {1}", tranNr, rsp.rspCode);

                return rsp.rspCode == "00" ? VoidSettlementStatus.Success : VoidSettlementStatus.Failure;
            }
            catch (FaultException<TransFirst.BaseFaultType> x)
            {
                _log.Error("Settlement void fault [" + x.Message + "] : " + x.Detail.errorCode, x);
                throw;
            }
            catch (TimeoutException x)
            {
                _log.Error("Settlment void equest to TransFirst timed out", x);
                return VoidSettlementStatus.Busy;
            }
            catch (Exception x) when (x is EndpointNotFoundException || x is WebException)
            {
                _log.Error("WebException communicating to TransFirst");
                return VoidSettlementStatus.Busy;
            }
        }

        /// <summary>
        /// Treats four results as approved: Approved, PartiallyApproved, and the zip and CVV2
        /// mismatch results. A card that failed only the AVS or CVV2 check still counts as approved
        /// here, while Retry, Declined, InvalidAmount and CommsError do not.
        /// </summary>
        public bool Approved(AuthRespClass authResult)
        {
            return authResult == AuthRespClass.Approved ||
                    authResult == AuthRespClass.Cvv2MatchFailed ||
                    authResult == AuthRespClass.PartiallyApproved ||
                    (authResult == AuthRespClass.ZipMatchFailed);
        }
    }
}
