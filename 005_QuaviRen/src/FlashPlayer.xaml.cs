using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;


namespace QuaviRen
{
    public partial class FlashPlayer : UserControl
    {
        /// <summary>
        /// Receives the method name Flash invoked and its arguments as strings. An argument is null
        /// when Flash sent null, an object, an array or an unknown type.
        /// </summary>
        public delegate void FlashCallHandler(string method, string[] args);

        // The User should supply an event handler for this event which will fire when Flash invokes the hosting
        // container.
        public event FlashCallHandler FlashCall;


        public readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The URI of the SWF file to load.
        /// </summary>
        public Uri Source { get; set; }

        private WFFlashPlayer _player;

        /// <summary>
        /// This is the HRESULT E_FAIL. DispatchOne retries a call only when the COMException
        /// carries this code.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005); // Operation Failed exception result code

        WindowsFormsHost _host = new WindowsFormsHost();

        /// <summary>
        /// This is set while a FlashCall handler runs. It is cleared afterwards, by Refresh, or by
        /// the dispatch loop once MAX_BUSY_SECONDS pass. Nothing is sent while it is set.
        /// </summary>
        private bool _busy;
        private Thread _asyncDispatchThread;
        /// <summary>
        /// Every Enqueue and Dequeue locks the queue itself. CallFlashBase fills it and the
        /// dispatch thread drains it in FIFO order.
        /// </summary>
        private readonly Queue<AsyncFlashMessage> _asyncMsgQueue = new Queue<AsyncFlashMessage>();
        private const int MAX_BUSY_SECONDS = 10;

        public FlashPlayer()
        {
            log4net.Config.XmlConfigurator.Configure();

            Log.Debug("::FlashPlayer()");

            InitializeComponent();
            // The dispatch thread runs from construction on. _player exists only after
            // FlashPlayer_Loaded, so a message dispatched before that reaches CallFunction while
            // _player is null and is not sent.
            StartProcessor();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Log.Debug("UserControl_Unloaded()");
            FlashPlayerGrid.Children.Remove(_host);
            _host.Dispose();
            _host = new WindowsFormsHost();
        }

        //Called when Flash fires this user control
        protected virtual void OnFlashCall(string method, string[] args)
        {
            try
            {
                // This holds the dispatch loop off while the host handles the callback.
                _busy = true;
                // Raise our FlashCall event.
                if (FlashCall != null)
                {
                    FlashCall(method, args);
                }

            }
            catch (Exception ex)
            {
                Log.Error("Unhandled exception in custom " + ex, ex);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// This works only after FlashPlayer_Loaded has created _player.
        /// </summary>
        public bool Visible
        {
            get
            {
                return _player.Visible;
            }
            set
            {
                _player.Visible = value;
            }
        }

        private void FlashPlayer_Loaded(object sender, RoutedEventArgs e)
        {
            _player = new WFFlashPlayer();

            _host.Child = _player;
            FlashPlayerGrid.Children.Add(_host);

            // Pipe the WFFlashPlayer's FlashCall event out to or eventual consumer.
            _player.FlashCall += player_FlashCall;

            // The WPF sizes are doubles, and the cast truncates them, so 640.7 becomes 640.
            _player.Width = (int)Width;
            _player.Height = (int)Height;
            // Source must be set before the control loads.
            _player.LoadMovie(Source.AbsoluteUri);

            _player.Play();
        }

        private void player_FlashCall(string method, string[] args)
        {
            try
            {
                // OnFlashCall is virtual. Only an override that lets an exception escape reaches
                // this catch. It logs and rethrows into WFFlashPlayer's handler, which logs the
                // exception and swallows it.
                OnFlashCall(method, args);
            }
            catch (Exception ex)
            {
                Log.Error("player_FlashCall failed", ex);
                throw;
            }
        }

        public void CallFunction(string message)
        {
            if (_player != null)
                _player.CallFunction(message);
        }

        public void SetReturnValue(string returnValue)
        {
            if (_player != null)
                _player.SetReturnValue(returnValue);
        }

        public void SetVariable(string name, string value)
        {
            if(_player!=null)
                _player.SetVariable(name, value);
        }

        public string GetVariable(string name)
        {
            // Returns an empty string, not null, until the player exists.
            return _player != null ? _player.GetVariable(name) : "";
        }

        public void Refresh()
        {
            // Clearing the flag lets the dispatch loop send the next queued message. DispatchOne
            // calls this after every CallFunction.
            _busy = false;
            if(_player!=null)
                _player.RefreshFlash();
        }

        public void Reload()
        {
            // Does nothing until the control has loaded.
            if (_player == null) return;

            _player.Stop();
            _player.Rewind();
            _player.HideFlash();
            _player.ShowFlash();

            _player.Movie = Source.AbsoluteUri;
            _player.Play();
        }


        #region Async Methods


        /// <summary>
        /// One queued call holds the event name and arguments. It also holds how many extra
        /// attempts to make, and how many milliseconds to wait between them, when Flash returns
        /// E_FAIL.
        /// </summary>
        class AsyncFlashMessage
        {
            public int RetryCount { get; set; }
            public int RetryDelay { get; set; }

            public string EventName { get; set; }
            public object[] ParamAry { get; set; }
        }

        // build csv for logging the remote calls
        private static string JoinArray(IEnumerable<object> list)
        {
            // Every item, the first included, gets a leading ", " so the text can follow the event
            // name in the log. For example, ("a", 5) gives , "a", 5.
            StringBuilder sb = new StringBuilder();
            foreach (var o in list)
            {
                sb.Append(", ");

                if (o.GetType().ToString().Equals("System.String"))
                {
                    sb.Append("\"");
                    sb.Append(o);
                    sb.Append("\"");
                }
                else
                {
                    sb.Append(o);
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// Call the Flash layer FlashProxy with a standarized xml call stack and arglist
        /// </summary>
        /// <param name="paramAry">Us generic types to limit casting routines in the caller.</param>
        public void CallFlashRetries(int retryCount, string eventName, params object[] paramAry)
        {
            // Waits 1000 ms between attempts. retryCount counts extra attempts, so 3 allows up to
            // 4 calls.
            CallFlashBase(retryCount, 1000, eventName, paramAry);
        }


        /// <summary>
        /// Call the Flash layer FlashProxy with a standarized xml call stack and arglist
        /// </summary>
        /// <param name="paramAry">Us generic types to limit casting routines in the caller.</param>
        public void CallFlash(string eventName, params object[] paramAry)
        {
            // Makes a single attempt with no retry.
            CallFlashBase(0,0,eventName, paramAry);
        }

        /// <summary>
        /// This only enqueues, and the call goes out later on the dispatch thread. Arguments must
        /// be strings or Int32. Any other type fails formatting, and the message is logged and
        /// dropped.
        /// </summary>
        public void CallFlashBase(int retryCount, int retryDelay, string eventName, params object[] paramAry)
        {
            var msg = new AsyncFlashMessage
                      {
                          RetryCount = retryCount,
                          RetryDelay = retryDelay,
                          EventName = eventName,
                          ParamAry = paramAry
                      };

            // Enqueue...
            lock (_asyncMsgQueue)
            {
                _asyncMsgQueue.Enqueue(msg);
            }

            Log.Debug("CallFlash Enqueue " + eventName + " pending: " + _asyncMsgQueue.Count);
        }

        void StartProcessor()
        {
            ThreadStart ts = () =>
                             {
                                 // If we stay busy for more than 10 seconds, something is likely stuck.
                                 DateTime busyUntilOrMaxChecked = DateTime.Now.AddSeconds(MAX_BUSY_SECONDS);

                                 AsyncFlashMessage asyncMsg;
                                 // Polls every 250 ms for as long as the process lives. The thread
                                 // is a background thread, so it does not keep the process
                                 // running.
                                 while (true)
                                 {
                                     try
                                     {
                                         // Dispatch as long as there is messages to send and we are currently not busy processing one.
                                         while (_asyncMsgQueue.Count != 0 && !_busy)
                                         {
                                             Log.Debug("Dequeue message for dispatch");
                                             lock (_asyncMsgQueue)
                                             {
                                                 asyncMsg = _asyncMsgQueue.Dequeue();
                                             }

                                             DispatchOne(asyncMsg.RetryCount, asyncMsg.RetryDelay, asyncMsg.EventName, asyncMsg.ParamAry);
                                         }

                                         // The deadline moves forward on every pass that finds the
                                         // control idle, so it sits 10 s after the last idle pass.
                                         // If _busy is first seen at t=0 and is still set on a
                                         // pass after t=10, it is forced off.
                                         if (_busy)
                                         {
                                             Log.Debug("Dispatch async event delayed... busy.");
                                             // Flash has indicated it is still busy processing our last event.
                                             if (DateTime.Now > busyUntilOrMaxChecked)
                                             {
                                                 // It has been too long!   We can't wait forever.
                                                 Log.Debug("Clearing stuck busy flag");
                                                 _busy = false;
                                             }
                                         }
                                         else
                                         {
                                             // This allows up to MAX_BUSY_SECONDS for flash to process a large XML event such as the transcript
                                             // for book builder when rendered for the youtube paraphrasing clip.
                                             busyUntilOrMaxChecked = DateTime.Now.AddSeconds(MAX_BUSY_SECONDS);
                                         }
                                     }
                                     catch (Exception ex)
                                     {
                                         // Every exception is logged and the loop goes on, so the
                                         // thread never exits.
                                         Log.Error("Unexpected exception " + ex.Message, ex);
                                     }

                                     // Just spin around checking for something to dispatch.
                                     Thread.Sleep(250);
                                 }
                             };

            _asyncDispatchThread = new Thread(ts) { IsBackground = true };
            // The thread that calls into the Flash ActiveX through CallFunction runs in a
            // single-threaded apartment.
            _asyncDispatchThread.SetApartmentState(ApartmentState.STA);
            _asyncDispatchThread.Start();
        }



        public void DispatchOne(int retryCount, int retryDelay, string eventName, params object[] paramAry)
        {
            while (true)
            {
                Log.Info("CallFlash(" + eventName + JoinArray(paramAry) + ")");

                string xmlRequestString;

                XElement invokeElement;

                // ML Message Wrapper
                try
                {
                    var invokeName = new XAttribute("name", eventName);
                    var invokeReturnType = new XAttribute("returnType", "xml");
                    invokeElement = new XElement("invoke",
                                                 invokeName,
                                                 invokeReturnType);

                    // do we have args to add?
                    if (paramAry.Length > 0)
                    {
                        // With no arguments, the <arguments> element is left out entirely.
                        var args = new XElement("arguments");
                        invokeElement.Add(args);

                        foreach (var param in paramAry)
                        {
                            string netTypeStr = param.GetType().ToString();
                            switch (netTypeStr)
                            {
                                case "System.String":
                                    string paramStr = param.ToString();
                                    // A string that starts with <object> or <array> is parsed and
                                    // inserted as XML. Malformed XML throws and drops the whole
                                    // message. Other strings are stored as escaped text inside
                                    // <string>.
                                    if (Regex.IsMatch(paramStr, "^(<object>|<array>)"))
                                        args.Add(XElement.Parse(paramStr, LoadOptions.PreserveWhitespace));
                                    else
                                        args.Add(new XElement("string", param.ToString()));
                                    break;
                                // Only Int32 maps to <number>. long, double and other types reach
                                // the default case and throw.
                                case "System.Int32":
                                    args.Add(new XElement("number", param.ToString()));
                                    break;
                                default:
                                    throw new NotImplementedException("CallFlash(): Unsupported .NET parameter type " + netTypeStr);
                            }
                        }
                    }
                    // Written on a single line with no indentation.
                    xmlRequestString = invokeElement.ToString(SaveOptions.DisableFormatting);

                }
                catch (Exception ex)
                {
                    Log.Error("Failed to format flash cb message " + eventName, ex);
                    break;
                }


                try
                {
                    Log.Debug("CallFlash msg: " + xmlRequestString);

                    // This should raise an XMLSocket event at which point our Flash control will process the request and send back a
                    // <response> if it has one defined for 'eventName'.

                    // Do Callback to flash control
                    CallFunction(xmlRequestString);

                    //Refresh flash ..................
                    Refresh();
                }
                catch (COMException cex)
                {
                    if (cex.ErrorCode == E_FAIL)
                    {
                        // This unfortunately happens for functions we use that are not implemented by all flash proxys (like "nextPage").

                        Log.Warn("CallFlash(" + eventName + ") unsupported.");

                        if (retryCount > 0)
                        {
                            // With retryCount 2, a call that keeps failing is made 3 times in
                            // total.
                            retryCount--;
                            Log.Debug("Retry sending event to flash # " + retryCount);
                            System.Threading.Thread.Sleep(retryDelay);
                            continue; // loop and retry off the top.
                        }
                    }
                    else
                    {
                        Log.Error("CallFlash: Exception occured in flash layer xml=" + xmlRequestString, cex);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("CallFlash: Exception occured in flash layer xml=" + xmlRequestString, ex);
                }

                // Reached on success, on errors other than E_FAIL, and once retries run out.
                break;
            }

        }

        #endregion
    }
}
