/*
 * Wraps a WebCamCapture device so a caller can grab a still frame from its live feed and save it
 * as a JPEG. InitializeWebCam creates the device, wires its ImageCaptured event and makes
 * placeholder bitmaps, so it must run before Start, Stop or Continue. Each captured frame replaces
 * _feed, StoreFrameFromLiveFeed copies that reference into SaveImage, and SaveStoredFrameToFile
 * writes SaveImage to disk.
 */
using System;
using System.Linq;

namespace GARVIDEX.Hardware.WebCam
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Reflection;
    using log4net;
    using log4net.Ext.GARVIDEX;
    using WebCam_Capture;

    public class WebCam
    {
        /// <summary>
        /// Null until InitializeWebCam runs, so Start, Stop and Continue throw a
        /// NullReferenceException if called first.
        /// </summary>
        private WebCamCapture _webcam;
        private Image _feed;
        /// <summary>
        /// With the height below, this sizes only the placeholder bitmaps; captured frames replace
        /// them at whatever size the device delivers.
        /// </summary>
        private readonly int _imageWidth = 424;
        private readonly int _imageHeight = 240;
        /// <summary>
        /// Used as TimeToCapture_milliseconds, not as a frame count.
        /// </summary>
        private readonly int _frameNumber = 30;
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds a blank placeholder until StoreFrameFromLiveFeed assigns a captured frame.
        /// </summary>
        public Image SaveImage;

        public WebCam()
        {
            //initialize log4net logging
            log4net.Config.XmlConfigurator.Configure();
            _log.Debug("::WebCam()");
        }

        public void InitializeWebCam()
        {
            _log.Enter("InitializeWebCam()");
            // Set up the webcam capture
            _webcam = new WebCamCapture
                          {
                              FrameNumber = (ulong)0,
                              TimeToCapture_milliseconds = this._frameNumber,
                          };
            // Subscribed before Start so the first captured frame already reaches _feed.
            _webcam.ImageCaptured += webcam_ImageCaptured;

            // Setup the image sizes
            _feed = new Bitmap(_imageWidth, _imageHeight);
            SaveImage = new Bitmap(_feed.Width, _feed.Height);
        }

        /// <summary>
        /// Callback for the webcam event handler
        /// </summary>
        /// <param name="source"> The source of the event</param>
        /// <param name="e"> Event arguments</param>
        private void webcam_ImageCaptured(object source, WebcamEventArgs e)
        {
            try
            {
                // Only the latest frame is kept; each event overwrites the previous reference.
                _feed = e.WebCamImage;
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in webcam_ImageCaptured(): " + ex.Message, ex);
            }
        }

        public void Start()
        {
            _log.Enter("Start()");
            _webcam.TimeToCapture_milliseconds = this._frameNumber;
            // Starts counting from frame zero, unlike Continue, which passes the current
            // FrameNumber.
            _webcam.Start(0);
        }

        public void Stop()
        {
            _log.Enter("Stop()");
            _webcam.Stop();
        }

        /// <summary>
        /// Store a frame from the live feed
        /// </summary>
        public void StoreFrameFromLiveFeed()
        {
            _log.Enter("StoreFrameFromLiveFeed()");
            try
            {
                // Reference assignment, so later frames written to _feed leave the stored frame
                // unchanged.
                SaveImage = _feed;
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in StoreFrameFromLiveFeed(): " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Save a stored frame to the specified file name
        /// </summary>
        /// <param name="sFilename"> File name of this image if saved.</param>
        public void SaveStoredFrameToFile(String sFilename)
        {
            _log.Enter("SaveStoredFrameToFile(" + sFilename + ")");
            try
            {
                // Always JPEG whatever the file extension; failures are only logged, so the caller
                // is not told.
                SaveImage.Save(sFilename, ImageFormat.Jpeg);
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in SaveStoredFrameToFile(): " + ex.Message, ex);
            }
        }

        public void Continue()
        {
            _webcam.TimeToCapture_milliseconds = this._frameNumber;
            _webcam.Start((UInt64)_webcam.FrameNumber);
        }
    }
}
