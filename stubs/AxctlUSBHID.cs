// Stand-ins for AxctlUSBHID and AxctlUSBHIDInsert, the ActiveX controls of the MagTek swipe and
// insert card readers that WFMagTekSwipe and WFUSBHIDInsert host; written from those callers.
// No card is ever read here: the port opens, no track is read and no event is raised.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AxctlUSBHID
{
    public class AxUSBHID : Control, ISupportInitialize
    {
        public event EventHandler CardDataChanged;
        public event EventHandler CardRemoved;

        public AxHost.State OcxState { get; set; }
        public bool PortOpen { get; set; }

        public string GetTrack(ref short track)
        {
            return null;
        }

        public string GetFName()
        {
            return "";
        }

        public string GetLName()
        {
            return "";
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}

namespace AxctlUSBHIDInsert
{
    public class AxUSBHIDInsert : AxctlUSBHID.AxUSBHID
    {
    }
}
