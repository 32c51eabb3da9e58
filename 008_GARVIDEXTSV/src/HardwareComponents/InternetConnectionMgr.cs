/*
 * Checks internet reachability in two ways: ICMP pings to hosts listed in the pingURL app setting,
 * or an HTTP request to a given URL that must return 200. Every check writes one shared static
 * flag, bConnected, and returns it. IsConnected() clears the flag and pings each host in turn
 * until one succeeds. The URL overload also configures log4net from the application config on its
 * first call. PingCompletedCallback expects an AutoResetEvent as its UserState and signals it once
 * it has set the flag.
 */
using GARVIDEX.TSV.HardwareInterfaces;
using log4net.Ext.GARVIDEX;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Configuration;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Contains static methods for checking / monitoring the connection to the internet.
    /// </summary>
    public static class InternetConnectionMgr
    {
        /// <summary>
        /// Set by Initialize so that log4net configuration happens only once, on the first HTTP
        /// check.
        /// </summary>
        private static bool bInitialized = false;
        /// <summary>
        /// Default logger for this class 
        /// </summary>
        private static readonly IAVTLog log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///  flag variables which are will be set by event Handler;         
        /// </summary>
        private static bool bConnected = false;
        
        /// <summary>
        /// Checks for internet connection using pingURL appsetting
        /// </summary>
        /// <returns></returns>
        public static bool IsConnected()
        {
            // pingURLCK only ever sets the flag to true, so it is cleared here first. Otherwise a
            // success from an earlier check would carry over.
            bConnected = false;
            log.Debug("IsConnected()??");
            // If the pingURL setting is absent, ToString on null throws here, and this method does
            // not catch it.
            string pingURL = System.Configuration.ConfigurationManager.AppSettings["pingURL"].ToString();
            // Hosts are separated by '|'. For example, "a|b" pings a, logs "ping failed" if a
            // fails, then pings b. The loop stops at the first success.
            string[] pingURLArry = pingURL.Split('|');
            foreach (string sPingURL in pingURLArry)
                if (pingURLCK(sPingURL))
                {
                    log.Info("ping success.");
                    break;
                }
            else
                    log.Info("ping failed.");
         
            log.Info("ping example completed.");

            return bConnected;
        }

        /// <summary>
        /// Sends one synchronous ping with a 12 s timeout, TTL 64 and don't-fragment set.
        /// Exceptions, such as an unresolvable host, are logged and leave the flag unchanged.
        /// </summary>
        public static Boolean pingURLCK(string url)
        {

            //declare ping obj
            Ping ping = new Ping();

            // payload for ping
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            // The payload is the 32 ASCII bytes of the string above.
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);

            // timeout for ping request
            int timeout = 12000;  //  12 seconds

            // setup ping options 
            PingOptions options = new PingOptions(64, true);
            log.Info("Time to live: " + options.Ttl);
            log.Info("Don't fragment: " + options.DontFragment);

            try
            {
                log.Info("pingURL:" + url);
                //Send the ping request and wait for response
                PingReply reply = ping.Send(url, timeout, buffer, options);
                if (reply.Status == IPStatus.Success)
                {
                    log.Info("Status:" + reply.Status);
                    log.Info("Address: " + reply.Address.ToString());
                    log.Info("RoundTrip time: " + reply.RoundtripTime);
                    log.Info("Time to live: " + reply.Options.Ttl);
                    log.Info("Don't fragment: " + reply.Options.DontFragment);
                    log.Info("Buffer size: " + reply.Buffer.Length);
                    bConnected = true;
                }
                else
                {
                    log.Info("Status:" + reply.Status);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in ping Check ", ex);
            }
            // Returns the shared flag rather than a local result.
            return bConnected;
        }



        /// <summary>
        /// Sets the shared flag from an asynchronous ping result. Only IPStatus.Success gives true.
        /// </summary>
        private static void PingCompletedCallback(object sender, PingCompletedEventArgs e)
        {
            // If the operation was canceled, display a message to the user.
            if (e.Cancelled)
            {
                log.Info("Ping canceled.");
                bConnected = false;
                // let the main thread resume.
                ((AutoResetEvent)e.UserState).Set();
            }

            // If an error occurred, display the exception to the user.
            if (e.Error != null)
            {
                log.Info("Ping failed:");
                log.Info(e.Error.ToString());
                bConnected = false;

                // let the main thread resume.
                ((AutoResetEvent)e.UserState).Set();
            }

            PingReply reply = e.Reply;
            switch (reply.Status)
            {
                case IPStatus.Success:
                    bConnected = true;
                    break;
                default:
                    bConnected = false;
                    break;

            }

            // let the main thread resume.
            ((AutoResetEvent)e.UserState).Set();
        }

        /// <summary>
        /// Reply details are logged only on success, since the address and options are read only in
        /// that branch.
        /// </summary>
        public static void DisplayReply(PingReply reply)
        {
            if (reply == null)
                return;

            log.Info("ping status: " + reply.Status);
            if (reply.Status == IPStatus.Success)
            {
                log.Info("Address: " + reply.Address.ToString());
                log.Info("RoundTrip time: " + reply.RoundtripTime);
                log.Info("Time to live: " + reply.Options.Ttl);
                log.Info("Don't fragment: " + reply.Options.DontFragment);
                log.Info("Buffer size: " + reply.Buffer.Length);
            }
        }

        /// <summary>
        /// Succeeds only on HTTP 200. Error statuses make GetResponse throw a WebException, which
        /// is caught and gives false.
        /// </summary>
        public static bool IsConnected(String url)
        {
            bConnected = false;

            if (!bInitialized)
                Initialize();

            log.Debug("IsConnected()");
            log.Info("Checking connection to internet using URL: " + url);

            HttpWebRequest request = null;
            HttpWebResponse response = null;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    bConnected = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("Caught Exception in IsConnected(): ", ex);
                bConnected = false;
            }
            finally
            {
                // The response is closed and the request aborted on every path, including after an
                // exception.
                if (null != response)
                    response.Close();
                if (null != request)
                    request.Abort();
            }

            return bConnected;
        }

        /// <summary>
        /// Configures logging the first time a connection check is made.
        /// </summary>
        private static void Initialize()
        {           
            // The flag is set before configuring, so later calls skip Initialize without checking
            // whether configuration succeeded.
            bInitialized = true;         

            log4net.Config.XmlConfigurator.Configure();
            log.Info("Internet Conenction Manager Initialized");
        }
    }
}
