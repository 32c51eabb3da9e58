using System;
using System.IO.Ports;
using System.Reflection;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Takes payment codes sent by text message to the modem on the given COM port. The modem is
    /// put in text mode and told to pass each new message straight on; a message carrying
    /// 1_TOKEN, 5_TOKEN or 10_TOKEN credits that many units, as the NFC and QR managers do.
    /// </summary>
    public class SMSCodeManager
    {
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void SMSMessageReceivedHandler(SMSMessageReceivedEventArgs e);

        public event SMSMessageReceivedHandler OnSMSMessageReceived;

        private readonly SerialPort _port;
        private decimal _creditBalance;

        public SMSCodeManager(string comPort)
        {
            Log.Info("::SMSCodeManager(" + comPort + ")");
            _port = new SerialPort(comPort, 9600, Parity.None, 8, StopBits.One) { NewLine = "\r\n" };
            _port.DataReceived += port_DataReceived;
        }

        public void Enable()
        {
            if (!_port.IsOpen) _port.Open();
            _port.Write("AT+CMGF=1\r");
            _port.Write("AT+CNMI=2,2,0,0,0\r");
        }

        public void Disable()
        {
            if (_port.IsOpen) _port.Close();
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                while (_port.IsOpen && _port.BytesToRead > 0)
                    HandleLine(_port.ReadLine());
            }
            catch (Exception ex)
            {
                Log.Error("Failed reading SMS modem: " + ex.Message, ex);
            }
        }

        private void HandleLine(string line)
        {
            var text = line.ToUpper();
            if (text.Contains("1_TOKEN")) HandleSmsPayment(1.00M, line);
            else if (text.Contains("5_TOKEN")) HandleSmsPayment(5.00M, line);
            else if (text.Contains("10_TOKEN")) HandleSmsPayment(10.00M, line);
        }

        private void HandleSmsPayment(decimal amount, string message)
        {
            Log.Info("HandleSMSPayment(" + amount + ")");
            _creditBalance += amount;
            if (OnSMSMessageReceived != null)
                OnSMSMessageReceived(new SMSMessageReceivedEventArgs(_creditBalance, amount) { message = message });
        }
    }
}
