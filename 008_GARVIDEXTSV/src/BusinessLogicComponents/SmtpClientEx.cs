using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;
    using System.Net.Mail;
    using System.Reflection;

    /// <summary>
    /// Sends messages to a Simple Mail Transport Protocol (SMTP) server for delivery (extended method).
    /// </summary>
    public class SmtpClientEx : SmtpClient
    {
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initialize a new instance without a client name.
        /// </summary>
        public SmtpClientEx()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// The SMTP client does not allow setting the client name
        /// via properties so we set its private field hence BindingFlags.Instance
        /// </summary>
        /// <param name="client"></param>
        private void SetClient(string client)
        {
            // The private field is set only where Helpers.IsWindows is true; on other platforms
            // the client name is silently ignored.
            if (Helpers.IsWindows)
                typeof(SmtpClient).GetField("clientDomain", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, client);
        }

        /// <summary>
        /// A constructor that enables us to pass the client name
        /// </summary>
        /// <param name="client"></param>
        public SmtpClientEx(string client)
        {
            log4net.Config.XmlConfigurator.Configure();

            try
            {
                SetClient(client);
            }
            catch (Exception x)
            {
                // When setting the name fails, the client still works with its default domain; the
                // failure is only logged at Debug level.
                _log.Debug("Failed to set domain", x); // no need to worry if we fail to set the domain
            }
        }

        /// <summary>
        /// Initialize with a host and a client name
        /// </summary>
        /// <param name="host"></param>
        /// <param name="client"></param>
        public SmtpClientEx(string host, string client)
            : base(host)
        {
            log4net.Config.XmlConfigurator.Configure();

            try
            {
                SetClient(client);
            }
            catch (Exception x)
            {
                _log.Debug("Failed to set domain", x); // no need to worry if we fail to set the domain
            }
        }

        /// <summary>
        /// Identical to the host and port contructor w/ the exception of the client name
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="client"></param>
        public SmtpClientEx(string host, int port, string client)
            : base(host, port)
        {
            // Unlike the other constructors, this one does not call XmlConfigurator.Configure
            // before logging.
            try
            {
                SetClient(client);
            }
            catch (Exception x)
            {
                _log.Debug("Failed to set domain", x); // no need to worry if we fail to set the domain
            }
        }
    }
}
