using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using log4net;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    //Initial idea:
    //This code wraps Connex's YesPay software in a class that provides a simple interface
    //for applications to use. The main idea is that this class works on two separate threads,
    //to avoid blocking the application GUI while communicating with YesPay.
    //
    //Communication: 
    //  YesPay software on the TSVs is configured to open two TCP/IP server sockets, one for
    //  activation messaging and one for receipt printing. 
    //
    //The entry point of the class is the Activate/Deactivate pair of methods.  These open and
    //close communications, and start or stop the background thread.
    public class YesPayCap : IDisposable 
    {
        #region Enumerations, state machine, in/out structures
        /// <summary>
        /// Declined, Approved and Canceled come from the response code; Failed is posted when the
        /// connection breaks, the response times out, or Deactivate arrives while a response is
        /// awaited.
        /// </summary>
        public enum ApprovalCode { Declined = 0, Approved = 1, Canceled = 2, Failed = 3 }
        /// <summary>
        /// Inactive holds before Activate and again once the background thread has finished
        /// deactivating; Deactivating is the signal that ends the background loop.
        /// </summary>
        enum State { Inactive, Disconnected, Connected, WaitResponse, Deactivating }
        enum Event
        {
            //External
            Activate, Deactivate, 
            //Internal
            Connected, //To indicate that Connect() was completed successfully
            RequestSale, //To request a Sale transaction
            ResponseData, //Indicates response data is available
            ConnectionBroken, //An attempt to send or receive data from a connection generated an exception
            /// <summary>
            /// Fired over and over by the background loop; it drives connection attempts while
            /// Disconnected and response polling while WaitResponse.
            /// </summary>
            Kick
        }
        /// <summary>
        /// A handler returns the next state, or null to keep _state as it is after the handler ran,
        /// including any change made by nested events it fired.
        /// </summary>
        delegate State? Handler(State s, Event e);
        readonly Dictionary<string, Handler> _machine = new Dictionary<string, Handler>();
        /// <summary>
        /// Builds keys such as "Connected_RequestSale"; each state/event pair can have one handler,
        /// since Dictionary.Add throws on a repeated key.
        /// </summary>
        static string Hash(State s, Event e) { return s.ToString() + "_" + e.ToString(); }
        void AddTransition(State s, Event e, Handler handler) { _machine.Add(Hash(s, e), handler); }
        readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public class TransactionResult : EventArgs
        {
            public ApprovalCode ApprovalCode { get; set; }
            public string CreditCardNumber { get; set; }
            public string CreditCardTransactionNumber { get; set; }
            public string CardExpirationDate { get; set; }
            public string Receipt { get; set; }
            public string TrxId { get; set; }
        };

        /// <summary>
        /// Milliseconds allowed for a response after a request; if left at 0, the first Kick in
        /// WaitResponse that finds no data already ends the wait as a broken connection.
        /// </summary>
        public int MaxResponseWaitTime { get; set; }

        #endregion

        #region Constructor and state machine definition
        /// <summary>
        /// Only checks that the directory exists; the configuration is read later by Activate, and
        /// any state/event pair not registered here is ignored by DoNowUnsafe.
        /// </summary>
        public YesPayCap(int instanceId = 0, string yesPayDirectory = "C:\\YesEFT")
        {
            log4net.Config.XmlConfigurator.Configure();
            _yesPayDirectory = new DirectoryInfo(yesPayDirectory);
            if (!_yesPayDirectory.Exists) throw new
                DirectoryNotFoundException("YesPay directory " + yesPayDirectory + " does not exist.");
            _yesPayInstanceId = instanceId;
            // Loads the ports before starting the thread, so a bad configuration throws to the
            // caller of Activate with the state still Inactive. _state is set to Disconnected
            // before Start so the loop condition in BackgroundTask is already true, and null keeps
            // that value.
            AddTransition(State.Inactive, Event.Activate, 
                delegate { LoadParameters(); 
                    _backgroundProcessor = 
                        new Thread(BackgroundTask) { IsBackground = true };
                    _backgroundProcessor.SetApartmentState(ApartmentState.STA);
                    _state = State.Disconnected;
                    _backgroundProcessor.Start();
                    return null; });
            // Fired from inside HConnect as a nested event; HConnect returns null so this
            // Connected state stands.
            AddTransition(State.Disconnected, Event.Connected, delegate { return State.Connected; });
            AddTransition(State.Disconnected, Event.Kick, HConnect);
            AddTransition(State.Disconnected, Event.Deactivate, HIdleDeactivate);

            AddTransition(State.Connected, Event.RequestSale, HRequestSale);
            AddTransition(State.Connected, Event.Deactivate, HIdleDeactivate);
            AddTransition(State.Connected, Event.ConnectionBroken, delegate { return State.Disconnected; });

            // A read error or an expired deadline while waiting closes both sockets and reports
            // Failed to subscribers.
            AddTransition(State.WaitResponse, Event.ConnectionBroken, HFailure);
            AddTransition(State.WaitResponse, Event.ResponseData, HReadResponse);
            AddTransition(State.WaitResponse, Event.Kick, HWaitResponse);
            // The pending sale is reported as Failed before the connections are closed.
            AddTransition(State.WaitResponse, Event.Deactivate, HAbort);
        }
        #endregion
        #region Transition handlers
        /// <summary>
        /// Reads one chunk per call and appends it to _response; it returns null, staying in
        /// WaitResponse, until the text ends with the terminator, and the next Kick polls again.
        /// </summary>
        State? HReadResponse(State s, Event e)
        {
            var bytesRead = 0;
            try
            {
                bytesRead = _trxStream.Read(_buffer, 0, _buffer.Length);
            }
            catch (Exception exc)
            {
                _log.Error("Error reading from connection", exc);
                // HFailure runs as a nested event and moves the state to Disconnected; returning
                // null keeps that.
                DoNowUnsafe(Event.ConnectionBroken);
                return null;
            }
            // Nothing read means no change; the WaitResponse deadline still applies on later
            // Kicks.
            if (bytesRead == 0) { return null; }
            _response.Append(Encoding.ASCII.GetString(_buffer, 0, bytesRead));
            // For example, "1=A7\n3=1\n99=0" ends with "\n99=0" and counts as complete; any
            // shorter text or other ending keeps waiting.
            if (_response.Length < Terminator.Length || !_response.ToString(_response.Length - Terminator.Length,
                                                                           Terminator.Length).Equals(Terminator))
            { return null; }
            _log.Debug("Response: \n" + _response);
            //Transaction completed
            _receipt = new StringBuilder();
            // The receipt gets one minute in total; each read's timeout is the time left, held at
            // 1 ms or more because a read timeout must be positive.
            var stopTime = DateTime.Now.AddMinutes(1);
            while(DateTime.Now < stopTime)
            {
                try
                {
                    _receiptStream.ReadTimeout = (int)Math.Max(1, (stopTime - DateTime.Now).TotalMilliseconds);
                    bytesRead = _receiptStream.Read(_buffer, 0, _buffer.Length);
                }
                catch (Exception ex)
                {
                    // Any partial receipt is discarded in favour of the error text, and the
                    // transaction result is still posted.
                    _receipt = new StringBuilder();
                    _receipt.Append("ERROR: TIMEOUT READING RECEIPT");
                    _log.Error("Timeout reading receipt file from YesPay", ex);
                    break;
                }
                if(bytesRead == 0)
                { 
                    Thread.Sleep(20);
                    continue;
                }
                _receipt.Append(Encoding.ASCII.GetString(_buffer, 0, bytesRead));
                // A read that does not fill the 1024-byte buffer ends the receipt; for example,
                // 1500 bytes arriving as 1024 then 476 ends after the second read.
                if (bytesRead < _buffer.Length)
                {
                    _log.Debug("Receipt:\n" + _receipt);
                    break; //No spare buffer space in the last call to Read => end of data stream
                }
            }
            //interpret response
            var data = ParseResult(_response.ToString());
            TransactionResult transactionResult;
            // Codes 1, 2 and 3 count as approved, 9 as canceled, and any other number as declined;
            // the canceled result carries no TrxId.
            switch (int.Parse(data[3]))
            {
                case 1:
                case 2:
                case 3: transactionResult = new TransactionResult
                {
                    ApprovalCode = ApprovalCode.Approved,
                    CreditCardNumber = data[5],
                    Receipt = _receipt.ToString(),
                    CreditCardTransactionNumber = data[80],
                    CardExpirationDate = data[37],
                    TrxId = _trxId
                };
                    break;
                case 9: transactionResult = new TransactionResult
                {
                    ApprovalCode = ApprovalCode.Canceled,
                    Receipt = _receipt.ToString()
                };
                    break;
                default: transactionResult = new TransactionResult
                {
                    ApprovalCode = ApprovalCode.Declined, 
                    TrxId = _trxId,
                    Receipt = _receipt.ToString()
                };
                    break;
            }
            // Only queued here; subscribers are called later by the background loop after it
            // releases the lock on _machine.
            PostYesPayEvent(transactionResult);
            // Returns to Connected so the next ProcessSale is accepted.
            return State.Connected;
        }
        /// <summary>
        /// When a connection attempt fails the state stays Disconnected, and the next pass of the
        /// background loop tries again.
        /// </summary>
        State? HConnect(State s, Event e)
        {
            if (Connect()) DoNowUnsafe(Event.Connected);
            return null;
        }
        State? HAbort(State s, Event e)
        {
            PostYesPayEvent(new TransactionResult {ApprovalCode = ApprovalCode.Failed});
            return HIdleDeactivate(s, e);
        }
        State? HConnFailure(State s, Event e)
        {
            _log.Error("Connection broke");
            CloseConnections();
            PostYesPayEvent(new TransactionResult { ApprovalCode = ApprovalCode.Failed });
            return State.Disconnected;
        }
        /// <summary>
        /// Sets Deactivating directly and returns null so it is kept; the background loop sees it
        /// and exits.
        /// </summary>
        State? HIdleDeactivate(State s, Event e)
        {
            _state = State.Deactivating;
            CloseConnections();
            return null;
        }
        State? HRequestSale(State s, Event e)
        {
            // For trxId "A7" and amount 12.5 this gives "1=A7\n2=0\n3=12.5\n99=0"; "0.##" keeps at
            // most two decimals, and the invariant culture makes the decimal separator a dot.
            var request = 
                string.Format(CultureInfo.InvariantCulture, "1={0}\n2=0\n3={1:0.##}\n99=0", _trxId, _totalAmount);
            _log.Debug("Request:\n" + request);
            var buffer = Encoding.ASCII.GetBytes(request);
            // Runs inside ProcessSale's lock, so a write failure throws to the caller of
            // ProcessSale and the state stays Connected.
            _trxStream.Write(buffer, 0, buffer.Length);
            _waitUntil = DateTime.Now.AddMilliseconds(MaxResponseWaitTime);
            _response = new StringBuilder();
            return State.WaitResponse;
        }
        /// <summary>
        /// Data on the stream triggers the read handler; otherwise the wait ends as a broken
        /// connection once _waitUntil has passed.
        /// </summary>
        State? HWaitResponse(State s, Event e) 
        {
            if (_trxStream != null && _trxStream.DataAvailable)
            {
                DoNowUnsafe(Event.ResponseData);
                return null;
            }
            if(DateTime.Now < _waitUntil) return null;
            DoNowUnsafe(Event.ConnectionBroken);
            return null;
        }
        State? HFailure(State s, Event e)
        {
            CloseConnections();
            PostYesPayEvent(new TransactionResult { ApprovalCode = ApprovalCode.Failed });
            return State.Disconnected;
        }
        #endregion
        #region External interface
        /// <summary>
        /// Throws unless Inactive; after Deactivate this holds only because Deactivate waits for
        /// the thread that resets the state.
        /// </summary>
        public void Activate()
        {
            lock (_machine) { if (_state != State.Inactive)
                { throw new Exception("Cannot activate from state " + _state); } }
            DoNowSafe(Event.Activate);
        }

        /// <summary>
        /// In Inactive the event has no handler and is ignored. In the other states the handler
        /// sets Deactivating, and Join then waits for the loop to exit and set Inactive.
        /// </summary>
        public void Deactivate()
        {
            _log.Info("Deactivating");
            DoNowSafe(Event.Deactivate);
            try
            {
                if (_backgroundProcessor != null)
                {
                    Thread.Sleep(150);
                    try
                    {
                        _backgroundProcessor.Join();
                        _log.Info("Joined background thread");
                    }
                    catch (Exception exc)
                    {
                        // If Join throws, the thread is aborted and joined again so no thread is
                        // left running.
                        _backgroundProcessor.Abort();
                        _log.Error("Exception joining background thread, thread aborted.", exc);
                        _backgroundProcessor.Join();
                    }
                    _backgroundProcessor = null;
                }
            }
            catch (Exception exc)
            {
                _log.Error("Failed to join background thread", exc);
            }
            _log.Info("Deactivated");
        }

        /// <summary>
        /// Activate succeeds here because Deactivate returns only after the background thread has
        /// restored Inactive.
        /// </summary>
        public void Reset()
        {
            Deactivate();
            Activate();
        }

        /// <summary>
        /// Throws unless Connected, so a second sale is refused while a response is still awaited;
        /// amount and id are stored under the lock before the request handler reads them.
        /// </summary>
        public void ProcessSale(string trxId, decimal amount)
        {
            _log.Debug("ProcessSale(" + amount + ")");
            lock (_machine)
            {
                if (_state != State.Connected) throw new Exception("Not connected");
                _totalAmount = amount;
                _trxId = trxId;
                DoNowUnsafe(Event.RequestSale);
            }
        }

        /// <summary>
        /// Only Connected and WaitResponse count as ready.
        /// </summary>
        public bool IsReady()
        {
            _log.Debug("IsReady");
            bool retVal;
            lock (_machine) {
                retVal = !(_state == State.Inactive || 
                    _state == State.Deactivating || 
                    _state == State.Disconnected); }
            _log.Debug(retVal ? "Ready." : "Not ready.");
            return retVal;
        }
        #endregion
        #region Internal/helper methods, state machine handlers
        /// <summary>
        /// Splits on '\n', then on the first '=' only, so values may contain '='; "3=1\n5=x=y"
        /// gives {3:"1", 5:"x=y"}. Lines without '=' are logged and skipped, and a non-numeric or
        /// repeated key throws.
        /// </summary>
        Dictionary<int, string> ParseResult(string result)
        {
            var retVal = new Dictionary<int, string>();
            char[] separator = { '=' };
            foreach (var line in result.Split('\n'))
            {
                var parts = line.Split(separator, 2);
                if (parts.Length < 2)
                {
                    _log.Error("Unexpected formatting in line: [" + line + "] of response");
                    continue; //If one instance have wrong format, but others ini order line are fine
                              //we will try to get as many instance as possible
                }                
                retVal.Add(int.Parse(parts[0]), parts[1]);
            }
            return retVal;
        }

        /// <summary>
        /// Results posted while nobody subscribes are dropped, not queued.
        /// </summary>
        void PostYesPayEvent(TransactionResult args)
        {
            if (_yesPayEvent != null)
            {
                lock (_eventQueue)
                {
                    _eventQueue.Enqueue(args);
                }
            }
        }

        /// <summary>
        /// First phase: Kick repeats while each Kick changes the state, so Disconnected to
        /// Connected finishes in one pass; it stops on an unchanged state or Deactivating. Second
        /// phase: queued results are delivered outside the _machine lock, so a subscriber may call
        /// ProcessSale.
        /// </summary>
        public void BackgroundTask()
        {
            while ((_state != State.Inactive) && (_state != State.Deactivating))
            {
                lock (_machine) {
                State currentState;
                do
                {
                    currentState = _state;
                    try{ DoNowUnsafe(Event.Kick); }
                    catch (Exception exc) { _log.Error("Exception on kick", exc); }
                } while (!((_state == State.Deactivating) || (_state == currentState))); }

                while (true)
                {
                    TransactionResult message;
                    lock (_eventQueue)
                    {
                        if (!_eventQueue.Any() || (_state == State.Deactivating)) break;
                        message = _eventQueue.Dequeue();
                    }
                    try { _yesPayEvent(this, message); }
                    catch (Exception exc) { _log.Error("Exception thrown by event receiver", exc); }
                }
            }
            // Only this thread returns the state to Inactive, and undelivered results are
            // discarded at that point.
            lock (_machine) { if (_state == State.Deactivating)
            {
                _state = State.Inactive;
                lock (_eventQueue) { _eventQueue.Clear(); }
            } }
            _log.Debug("Exiting YesPay background task... leaving in state " + _state);
        }

        /// <summary>
        /// Takes the lock; handlers fire nested events through DoNowUnsafe because they already run
        /// under this lock.
        /// </summary>
        void DoNowSafe(Event e) { lock (_machine) { DoNowUnsafe(e); } }
        void DoNowUnsafe(Event e)
        {
            var eventKey = Hash(_state, e);
            if (!_machine.ContainsKey(eventKey))
            {
                // Kick is left out of the log because it fires on every loop pass.
                if (e != Event.Kick) _log.DebugFormat("Ignoring event {0} in {1} state (no handler defined)", e, _state);
                return;
            }

            var f = _machine[eventKey];
            var start = _state;
            var r = _machine[Hash(_state, e)](_state, e);
            if (r.HasValue) _state = r.Value;
            if (_state != start) _log.DebugFormat("{0}({1}, {2}) -> {3}", f.Method.Name, start, e, _state);
        }

        /// <summary>
        /// Clients are created lazily and only unconnected ones are connected, so if the receipt
        /// socket failed last time, the working transaction socket is kept.
        /// </summary>
        bool Connect()
        {
            if (_trxClient == null) _trxClient = new TcpClient();
            if (_receiptClient == null) _receiptClient = new TcpClient();
            try
            {
                if (!_trxClient.Connected)
                {
                    _trxClient.Connect(Hostname, _trxPort);
                    _trxStream = _trxClient.GetStream();
                }
                if (!_receiptClient.Connected)
                {
                    _receiptClient.Connect(Hostname, _receiptPort);
                    _receiptStream = _receiptClient.GetStream();
                }
            }
            catch (Exception exc)
            {
                _log.Error("Connection failed", exc);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each close has its own try so one failure does not stop the rest; nulling the fields
        /// makes Connect build fresh clients next time.
        /// </summary>
        void CloseConnections()
        {
            _log.Debug("CloseConnections()");
            if (_trxStream != null)
            {
                try { _trxStream.Close(); } catch (Exception) { }
                _trxStream = null;
            }

            if(_receiptStream != null) 
            {
                try { _receiptStream.Close(); } catch (Exception) { }
                _receiptStream = null;
            }

            if (_trxClient != null)
            {
                try { _trxClient.Close(); } catch (Exception) { }
                _trxClient = null;
            }

            if (_receiptClient != null)
            {
                try { _receiptClient.Close(); } catch (Exception) { }
                _receiptClient = null;
            }
            _log.Debug("Connections closed.");
        }

        public delegate void YesPayEventDelegate(object sender, TransactionResult args);

        /// <summary>
        /// The background loop reads this outside the lock in its loop condition.
        /// </summary>
        volatile State _state;
        /// <summary>
        /// Shared by transaction and receipt reads, which both run on the background thread.
        /// </summary>
        readonly byte[] _buffer = new byte[1024];
        decimal _totalAmount;
        string _trxId;
        DateTime _waitUntil;
        private StringBuilder _response;
        private StringBuilder _receipt;
        private TcpClient _trxClient;
        private TcpClient _receiptClient;
        private NetworkStream _trxStream;
        private NetworkStream _receiptStream;
        private int _trxPort, _receiptPort;

        readonly DirectoryInfo _yesPayDirectory;
        readonly int _yesPayInstanceId;
        private Thread _backgroundProcessor;
        const string Hostname = "127.0.0.1";
        const string Terminator = "\n99=0";
        /// <summary>
        /// Filled by handlers under the _machine lock and drained by the background thread under
        /// its own lock.
        /// </summary>
        readonly Queue<TransactionResult> _eventQueue = new Queue<TransactionResult>();
        readonly object _yesPayEventLock = new object();
        YesPayEventDelegate _yesPayEvent;

        /// <summary>
        /// Subscribers are called on the background thread.
        /// </summary>
        public event YesPayEventDelegate YesPayEvent
        {
            add { lock (_yesPayEventLock) { _yesPayEvent += value; } }
            remove { lock (_yesPayEventLock) { if (_yesPayEvent != null) { _yesPayEvent -= value; } } }
        }

        /// <summary>
        /// When already inactive, Deactivate's event is ignored and there is no thread to join, so
        /// this only logs.
        /// </summary>
        public void Dispose()
        {
            _log.Debug("Dispose()");
            try
            {
                Deactivate();
            }
            catch (Exception exc)
            {
                _log.Error("Error", exc);
            }
        }

        ~YesPayCap()
        {
            Dispose();
        }

        #endregion

        #region Configuration
        /// <summary>
        /// Takes the configuration file under the conf subfolder and finds the
        /// InstanceConfiguration element whose InstanceId equals the instance id. For id 0 the
        /// XPath is "//InstanceConfiguration[InstanceId = 0]", and its Port and ReceiptPort
        /// children give the two ports.
        /// </summary>
        void LoadParameters()
        {
            var cfgFile = _yesPayDirectory.GetFiles("conf" + Path.DirectorySeparatorChar + "YESEFTConfiguration.xml").First();
            using (var f = cfgFile.OpenText())
            {
                var doc = new XmlDocument();
                doc.Load(f);
                var instCfg = doc.SelectNodes(string.Format("//InstanceConfiguration[InstanceId = {0}]", _yesPayInstanceId))[0];
                if (instCfg == null) throw new XmlSchemaException("YesEFT configuration file is not structured as expected");
                _log.InfoFormat("TrxPort = {0}", _trxPort = int.Parse(instCfg["Port"].InnerText));
                _log.InfoFormat("ReceiptPort = {0}", _receiptPort = int.Parse(instCfg["ReceiptPort"].InnerText));
            }
        }
        #endregion
    }
}
