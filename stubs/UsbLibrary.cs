// Stand-in for UsbLibrary, the outside USB HID component under the kiosk's insert card reader
// (WFUSBHIDInsert2); written from that caller. No device is ever found here: it raises no event.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace UsbLibrary
{
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

    public class DataRecievedEventArgs : EventArgs
    {
        public readonly byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    public class UsbHidPort : Component
    {
        public event EventHandler OnSpecifiedDeviceArrived;
        public event EventHandler OnSpecifiedDeviceRemoved;
        public event EventHandler OnDeviceArrived;
        public event EventHandler OnDeviceRemoved;
        public event DataRecievedEventHandler OnDataRecieved;

        public UsbHidPort(IContainer container)
        {
            container.Add(this);
        }

        public int VendorId { get; set; }
        public int ProductId { get; set; }

        public void RegisterHandle(IntPtr hwnd)
        {
        }

        public void ParseMessages(ref Message m)
        {
        }

        public void CheckDevicePresent()
        {
        }
    }
}
