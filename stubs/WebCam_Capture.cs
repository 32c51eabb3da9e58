// Stand-in for WebCam_Capture, the outside webcam capture library that the kiosk's WebCam
// uses; written from that caller. No camera here: Start and Stop capture no frame.
using System;
using System.Drawing;

namespace WebCam_Capture
{
    public delegate void WebCamEventHandler(object source, WebcamEventArgs e);

    public class WebcamEventArgs : EventArgs
    {
        public Image WebCamImage { get; set; }
    }

    public class WebCamCapture
    {
        public event WebCamEventHandler ImageCaptured;

        public ulong FrameNumber { get; set; }
        public int TimeToCapture_milliseconds { get; set; }

        public void Start(ulong frameNumber)
        {
            FrameNumber = frameNumber;
        }

        public void Stop()
        {
        }
    }
}
