/*
 * Turns scanned QR codes into decimal credit. ScanForQrCodes launches an external scanner program
 * with no window and redirected output, falling back to a second install path if the first start
 * throws. Each output line arrives on a process thread; lines carrying a 1, 5 or 10 token marker
 * add that amount to a running balance and raise OnQrCodeScanned with the new total. EndScan stops
 * the program, and ResetCreditBalance zeroes the balance, which is separate from any other credit
 * store.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using log4net.Ext.GARVIDEX;
using System.Reflection;

namespace GARVIDEX.TSV.HardwareComponents
{
    public class QRCodeManager
    {
        #region Delegates

        public delegate void QRCodeScannedHandler(QRCodeScannedEventArgs e);

        #endregion

        #region Events

        public event QRCodeScannedHandler OnQrCodeScanned;

        #endregion

        #region Public Methods

        public QRCodeManager() {

            log4net.Config.XmlConfigurator.Configure();
            Log.Info("::QRCodeManager()");
        }

        public void ScanForQrCodes()
        {
            Log.Info("ScanForQRCodes()");
            try
            {
                // A failed start on this path falls through to the alternative path; a second
                // failure is only logged.
                StartZBar(@"C:\Program Files\ZBar\bin\zbarcam.exe");
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in ScanForQRCodes: " + ex.Message, ex);
                try
                {
                    Log.Info(" Retrying alternative path");
                    StartZBar(@"C:\Program Files (x86)\ZBar\bin\zbarcam.exe");
                }
                catch(Exception ex2)
                {
                    Log.Error("Caught Exception on retry:" + ex2.Message, ex2);
                }
            }
        }

        private void StartZBar(string path)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo(path)
            {
                Arguments = @"--prescale=640x480 -q --nodisplay",
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Directory.GetCurrentDirectory(),
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };

            _process = new Process
            {
                StartInfo = processInfo
            };
            _process.OutputDataReceived += process_OutputDataReceived;

            _process.Start();
            // Asynchronous reading starts only after Start, and each line is delivered to
            // process_OutputDataReceived.
            _process.BeginOutputReadLine();
        }

        public void EndScan()
        {
            Log.Info("EndScan()");
            // Kill ends the scanner, and Close then releases the Process resources.
            _process.Kill();
            _process.Close();
        }

        public void ResetCreditBalance()
        {
            Log.Info("ResetCreditBalance()");
            _creditBalance = 0;
        }
        #endregion

        #region PrivateMethods

        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Log.Info("process_OutputDataReceived(" + e.Data + ")");
            try
            {
                // Matching is a case-insensitive substring test, and the first match wins, so a
                // line credits at most one amount. When the stream ends, Data is null, and the
                // resulting exception is caught and logged.
                if (e.Data.ToLower().Contains("1_token"))
                {
                    HandleQrPayment(1.00m);
                }
                else if (e.Data.ToLower().Contains("5_token"))
                {
                    HandleQrPayment(5.00m);
                }
                else if (e.Data.ToLower().Contains("10_token"))
                {
                    HandleQrPayment(10.00m);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in process_OutputDataReceived: " + ex.Message, ex);
            }
        }

        private void HandleQrPayment(decimal amount)
        {
            Log.Info("HandleQRPayment()");
            // The balance accumulates across scans until ResetCreditBalance; the event carries the
            // new total and the amount just scanned.
            _creditBalance += amount;
            if (OnQrCodeScanned != null)
            {
                OnQrCodeScanned(new QRCodeScannedEventArgs(_creditBalance, amount));
            }
        }

        #endregion

        decimal _creditBalance = 0;
        Process _process;

        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }

    public class QRCodeScannedEventArgs
    {
        public QRCodeScannedEventArgs(decimal bal, decimal scanned)
        {
            Balance = bal;
            AmountScanned = scanned;
        }

        public decimal Balance { get; private set; }
        public decimal AmountScanned { get; private set; }
    }


}
