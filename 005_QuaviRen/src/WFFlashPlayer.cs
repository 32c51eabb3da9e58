/*
 * Wraps the Shockwave Flash ActiveX control in a Windows Forms UserControl so .NET code can drive
 * it and receive calls from it. Flash calls arrive as an XML invoke document through the ActiveX
 * FlashCall event. They are parsed into a method name and an array of string arguments and raised
 * again through this control's own FlashCall event. Playback and display commands pass a
 * FlashStates code to FlashDelegate, using Invoke to move onto the control's owning thread when
 * the caller is on another one. Members that touch the inner control rely on InitializeComponent
 * having created it, and after Dispose only CallFunction checks that it still exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;


namespace QuaviRen
{
    public class WFFlashPlayer : UserControl
    {
        /// <summary>
        /// One logger per type, since GetCurrentMethod().DeclaringType resolves to WFFlashPlayer.
        /// </summary>
        public readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public WFFlashPlayer()
        {
            log4net.Config.XmlConfigurator.Configure();

            Log.Debug("::WFFlashPlayer()");

            // Must run before the FlashCall subscription below, because this creates
            // axShockwaveFlash.
            InitializeComponent();

            // On some machines the mouse should not flash annoyingly onto the screen.
            try
            {
                // A missing key gives null, which Convert.ToBoolean turns into false, so the
                // cursor stays shown. Text that is not a boolean throws FormatException, which is
                // only logged.
                Boolean hideMouse = Convert.ToBoolean(ConfigurationManager.AppSettings["hideMouse"]);
                if (hideMouse) Cursor.Hide();
            }
            catch (Exception ex)
            {
                Log.Error("Caught Error reading 'hideMouse' from App.config:" + ex.Message, ex);
            }

            // Hook into event handler so we can relay it.
            axShockwaveFlash.FlashCall += axShockwaveFlash_FlashCall;

        }

        // User supplied callback to handle Flash Initiated events.
        public delegate void FlashCallHandler(string method, string[] args);

        // The User should supply an event handler for this event which will fire when Flash invokes the hosting
        // container.
        public event FlashCallHandler FlashCall;

        /// <summary>
        /// With no subscribers the call is dropped silently.
        /// </summary>
        protected virtual void OnFlashCall(string method, string[] args)
        {
            // Raise our FlashCall event.
            if (FlashCall != null)
            {
                FlashCall(method, args);
            }
        }


        // This can be used to extract the argument value from strings.   For instance,
        // "7hello world</string>"  returns "hello world"
        private static string ProcessStringArgument(XmlReader reader)
        {
            // A self-closing element such as <string/> has no text, and reading on would move past
            // it.
            if (reader.IsEmptyElement)
                return "";

            StringBuilder sb = new StringBuilder();

            // Precondition: the reader sits on the argument's start element. On return it sits on
            // the matching EndElement, which is what the caller's loop expects before its next
            // Read.
            do
            {
                reader.Read();
                switch (reader.NodeType)
                {
                    // Only text and whitespace nodes add to the value, so "<string> a b </string>"
                    // yields " a b " (the caller trims it to "a b"). Every other node type is
                    // skipped.
                    case XmlNodeType.Text:
                        sb.Append(reader.Value);
                        break;
                    // Saw cases where whitespace shows up between tags (newline, tab,spaces)... accumulate as well (#1453).
                    case XmlNodeType.Whitespace:
                        sb.Append(reader.Value);
                        break;
                    case XmlNodeType.SignificantWhitespace:
                        sb.Append(reader.Value);
                        break;
                    case XmlNodeType.None:
                        break;
                    case XmlNodeType.Element:
                        break;
                    case XmlNodeType.Attribute:
                        break;
                    case XmlNodeType.CDATA:
                        break;
                    case XmlNodeType.EntityReference:
                        break;
                    case XmlNodeType.Entity:
                        break;
                    case XmlNodeType.ProcessingInstruction:
                        break;
                    case XmlNodeType.Comment:
                        break;
                    case XmlNodeType.Document:
                        break;
                    case XmlNodeType.DocumentType:
                        break;
                    case XmlNodeType.DocumentFragment:
                        break;
                    case XmlNodeType.Notation:
                        break;
                    case XmlNodeType.EndElement:
                        break;
                    case XmlNodeType.EndEntity:
                        break;
                    case XmlNodeType.XmlDeclaration:
                        break;
                }
            }
            while (reader.NodeType != XmlNodeType.EndElement);

            return sb.ToString();
        }




        void axShockwaveFlash_FlashCall(object sender, AxShockwaveFlashObjects._IShockwaveFlashEvents_FlashCallEvent e)
        {
            try {

                // The request string is parsed directly as the document, with DTDs prohibited and
                // no resolver, so no external content is fetched.
                XmlTextReader reader = new XmlTextReader(e.request, XmlNodeType.Document,null);

                reader.WhitespaceHandling = WhitespaceHandling.All;
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                // IgnoreWhitespace is false so whitespace inside string arguments reaches
                // ProcessStringArgument, matching WhitespaceHandling.All above.
                var settings = new XmlReaderSettings { IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = false};
                var r = XmlReader.Create(reader, settings);

                List<object> argList = new List<object>();


                // Moves to the root element. Its name attribute must be read before
                // ReadStartElement, which moves the reader past the attributes.
                r.MoveToContent();

                // invoke
                string method = r.GetAttribute("name");

                // Throws if the root is not invoke or has no arguments child. The outer catch then
                // logs it and no FlashCall event is raised.
                r.ReadStartElement("invoke");

                // arguments
                r.ReadStartElement("arguments");

                // True means the reader is already on the next node to examine. This holds right
                // after ReadStartElement, and after ReadOuterXml, which consumes the whole element
                // and leaves the following node current. Reading again in those cases would skip
                // an argument.
                bool haveRead = true;
                string elemName;


                // Stops at </arguments> or end of input. Element names are compared lower-cased,
                // so <String> and <string> are treated alike.
                while (!r.EOF && !(r.NodeType == XmlNodeType.EndElement && r.LocalName.ToLower() == "arguments"))
                {
                    if (!haveRead)
                    {
                        r.Read();
                    }
                    else
                    {
                        haveRead = false;
                    }

                    // Skips text, whitespace and end tags between argument elements.
                    if (r.NodeType != XmlNodeType.Element)
                        continue;

                    // parse each arg
                    switch (elemName = r.LocalName.ToLower())
                    {
                        case "string":
                        case "number":
                            // Numbers stay as trimmed text and are not parsed, so <number> 5
                            // </number> becomes "5".
                            argList.Add(ProcessStringArgument(r).Trim());
                            break;

                        case "false":
                        case "true":
                            // Flash strips the value element
                            argList.Add(Boolean.Parse(elemName));
                            break;

                        case "null":
                            argList.Add(null);
                            break;

                        case "object":
                            Log.Error("\"Object\" passed to GARVIDEX host bridge but not currently supported: " + r.ReadOuterXml());
                            // move to the tail end of the object.
                            haveRead = true;
                            // A null placeholder keeps later arguments at their original positions
                            // even though the value itself is dropped.
                            argList.Add(null);
                            break;

                        case "array":
                            Log.Error("\"Array\" passed to GARVIDEX host bridge but not currently supported: " + r.ReadOuterXml());
                            // move to the tail end of the object.
                            haveRead = true;
                            argList.Add(null);
                            break;
                        default:
                            Log.Error("Unknown argument type: " + r.ReadOuterXml());
                            // move to the tail end of the object.
                            haveRead = true;
                            argList.Add(null);
                            break;
                    }
                }

                OnFlashCall(method, argList.Select(x=>x==null?null:x.ToString()).ToArray());

            } catch(Exception ex) {
                Log.Error("Caught Exception in axShockwaveFlash_FlashCall: " + ex.Message, ex);
            }
        }

        // ========================================================================================================================
        // FLASH stuff....

        public int Width
        {
            // Reads and sets the inner Flash control's size rather than this UserControl's own
            // size.
            get { return axShockwaveFlash.Width; }
            set { axShockwaveFlash.Width = value; }
        }

        public int Height
        {
            get { return axShockwaveFlash.Height; }
            set { axShockwaveFlash.Height = value; }
        }

        public bool Visible
        {
            // Reports the inner Flash control's visibility, not this UserControl's.
            get { return axShockwaveFlash.Visible; }
            set
            {
                // There appears to be a known issue with flashObjDelegate where it can be called on the wrong thread:
                //   http://support.microsoft.com/kb/2549698
                //   http://support.microsoft.com/kb/951102
                // We use a workaround that is suggested in both cases by using invokerequired, which is a property in Control.
                if (axShockwaveFlash.InvokeRequired)
                {
                    // Invoke is synchronous, so the setter returns only after the UI thread has
                    // applied the change.
                    this.Invoke(new flashObjDelegate(FlashDelegate), value ? (int)FlashStates.enVisibleTrue : (int)FlashStates.enVisibleFalse);
                }
                else
                {
                    FlashDelegate(value ? (int)FlashStates.enVisibleTrue : (int)FlashStates.enVisibleFalse);
                }
            }
        }

        public string Movie
        {
            get { return axShockwaveFlash.Movie; }
            set
            {
                Log.Debug("Setting Flash Movie to : " + value);
                // Assigning Movie goes straight to the ActiveX property, without the Invoke check
                // used by Play.
                axShockwaveFlash.Movie = value;
            }
        }

        public void LoadMovie(string strPath)
        {
            Log.Info("LoadMovie()");

            Log.Info("  Loading Flash Movie: " + strPath);
            // Loads the SWF at level 0.
            axShockwaveFlash.LoadMovie(0, strPath);
        }

        public void Play()
        {
            // Same pattern as the other state-changing methods: marshal through Invoke when off
            // the owning thread, otherwise call FlashDelegate directly.
            if (axShockwaveFlash.InvokeRequired)
            {
                this.Invoke(new flashObjDelegate(FlashDelegate), (int)FlashStates.enPlay);
            }
            else
            {
                FlashDelegate((int)FlashStates.enPlay);
            }
        }

        public void Stop()
        {
            // Called directly, without the InvokeRequired check used by Play and Rewind.
            axShockwaveFlash.Stop();
        }

        public void CallFunction(string message)
        {
            // Becomes a no-op once Dispose has set the field to null. The other wrappers would
            // throw instead.
            if (axShockwaveFlash != null)
                axShockwaveFlash.CallFunction(message);
        }

        // callback argument
        public void SetReturnValue(string returnValue)
        {
            // Answers the request being handled by a FlashCall event, so it belongs inside a
            // FlashCall handler.
            axShockwaveFlash.SetReturnValue(returnValue);
        }

        public void SetVariable(string name, string value)
        {
            // Like GetVariable, this passes straight through to the ActiveX control with no thread
            // marshalling.
            axShockwaveFlash.SetVariable(name, value);
        }

        public string GetVariable(string name)
        {
            return axShockwaveFlash.GetVariable(name);
        }

        public void HideFlash()
        {
            if (axShockwaveFlash.InvokeRequired)
            {
                this.Invoke(new flashObjDelegate(FlashDelegate), (int)FlashStates.enHide);
            }
            else
            {
                FlashDelegate((int)FlashStates.enHide);
            }
        }

        public void Rewind()
        {
            if (axShockwaveFlash.InvokeRequired)
            {
                this.Invoke(new flashObjDelegate(FlashDelegate), (int)FlashStates.enRewind);
            }
            else
            {
                FlashDelegate((int)FlashStates.enRewind);
            }
        }

        public void ShowFlash()
        {
            if (axShockwaveFlash.InvokeRequired)
            {
                this.Invoke(new flashObjDelegate(FlashDelegate), (int)FlashStates.enShow);
            }
            else
            {
                FlashDelegate((int)FlashStates.enShow);
            }
        }

        public void RefreshFlash()
        {
            try
            {
                // Both paths sit inside the try, so a failed refresh is logged and never reaches
                // the caller.
                if (axShockwaveFlash.InvokeRequired)
                {
                    this.Invoke(new flashObjDelegate(FlashDelegate), (int)FlashStates.enRefresh);
                }
                else
                {
                    FlashDelegate((int)FlashStates.enRefresh);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Refresh failed " + ex.Message, ex);
            }
        }

        // Enumeration containing all possible ways that we can call flash
        enum FlashStates
        {
            /// <summary>
            /// The enum's ordinal values are the int command codes passed through flashObjDelegate
            /// to FlashDelegate.
            /// </summary>
            enHide,     // This means call axShockwaveFlash.Hide
            enRewind,  // axShockwaveFlash.Rewind
            enShow,   // axShockwaveFlash.Show
            enRefresh, // axShockwaveFlash.Refresh
            enVisibleTrue,    //axShockwaveFlash.Visible = true
            enVisibleFalse,   // axShockwaveFlash.Visible = false
            /// <summary>
            /// Calls axShockwaveFlash.Play.
            /// </summary>
            enPlay
        }

        // Delegate used for flash method calls like refresh, visable and hide
        public delegate void flashObjDelegate(int command);

        // This is the consolodated function point where our method calls and the status variables are later set.
        public void FlashDelegate(int command)
        {
            // Codes outside FlashStates match no case and do nothing. Refresh is the only command
            // here that is not logged.
            switch (command)
            {
                case (int)FlashStates.enHide:
                    Log.Debug("axShockwaveFlash.Hide()");
                    axShockwaveFlash.Hide();
                    break;
                case (int)FlashStates.enRewind:
                    Log.Debug("axShockwaveFlash.Rewind()");
                    axShockwaveFlash.Rewind();
                    break;
                case (int)FlashStates.enShow:
                    Log.Debug("axShockwaveFlash.Show()");
                    axShockwaveFlash.Show();
                    break;
                case (int)FlashStates.enRefresh:
                    axShockwaveFlash.Refresh();
                    break;
                case (int)FlashStates.enVisibleTrue:
                    Log.Debug("axShockwaveFlash.Visible(true)");
                    axShockwaveFlash.Visible = true;
                    break;
                case (int)FlashStates.enVisibleFalse:
                    Log.Debug("axShockwaveFlash.Visible(false)");
                    axShockwaveFlash.Visible = false;
                    break;
                case (int)FlashStates.enPlay:
                    Log.Debug("axShockwaveFlash.Play()");
                    axShockwaveFlash.Play();
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                Log.Debug("Dispose()");

                // optimization for prompt GC
                AxShockwaveFlashObjects.AxShockwaveFlash tmp = axShockwaveFlash;
                axShockwaveFlash = null;

                if (components != null)
                {
                    Log.Debug("Disposing Components.");
                    components.Dispose();
                }

                Log.Debug("Disposing Shockwave Control.");
                // Removes the control from the Controls collection before disposing it, so the
                // container no longer holds a disposed child.
                this.Controls.Remove(tmp);
                tmp.Dispose();

                base.Dispose(true);

                // Forces a collection so the released ActiveX wrapper is reclaimed right away.
                GC.Collect();


            }
            catch (Exception ex)
            {
                // Any failure during teardown is logged and swallowed, so Dispose never throws to
                // its caller.
                Log.Error("Caught Exception in Dispose(): " + ex.Message, ex);
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WFFlashPlayer));
            this.axShockwaveFlash = new AxShockwaveFlashObjects.AxShockwaveFlash();
            ((System.ComponentModel.ISupportInitialize)(this.axShockwaveFlash)).BeginInit();
            this.SuspendLayout();
            // axShockwaveFlash
            this.axShockwaveFlash.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axShockwaveFlash.Enabled = true;
            this.axShockwaveFlash.Location = new System.Drawing.Point(0, 0);
            this.axShockwaveFlash.Margin = new System.Windows.Forms.Padding(0);
            this.axShockwaveFlash.Name = "axShockwaveFlash";
            this.axShockwaveFlash.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axShockwaveFlash.OcxState")));
            this.axShockwaveFlash.Size = new System.Drawing.Size(376, 332);
            this.axShockwaveFlash.TabIndex = 0;
            // WFFlashPlayer
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.axShockwaveFlash);
            this.Name = "WFFlashPlayer";
            this.Size = new System.Drawing.Size(376, 332);
            ((System.ComponentModel.ISupportInitialize)(this.axShockwaveFlash)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The hosted ActiveX control. InitializeComponent creates it, docked to fill this control,
        /// and Dispose sets it to null.
        /// </summary>
        private AxShockwaveFlashObjects.AxShockwaveFlash axShockwaveFlash;

        #endregion
    }
}
