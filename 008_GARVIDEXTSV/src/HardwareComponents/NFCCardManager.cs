/*
 * Polls a PC/SC smart-card reader for contactless tags that carry a token value, and turns each
 * recognised tag into a payment event with a running credit balance. Initialize opens a reader
 * context, picks the first listed reader and starts a 500 ms timer. Each tick runs Poll, which
 * connects to the card, loads a key into the reader, authenticates block 1, reads that block and
 * parses its text. Every APDU exchange shares the public SendBuff/RecvBuff, SendLen/RecvLen and
 * hCard fields, so the steps must run in order, one at a time. The matched amount is added to the
 * balance and handed to OnNFCPaymentReceived subscribers.
 */
using System;
using System.Linq;
using System.Timers;
using System.Threading;
using log4net;
using log4net.Ext.GARVIDEX;
using log4net.Config;
using log4net.Layout;
using log4net.Appender;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Carries one payment to subscribers. For example, a 5 token followed by a 10 token gives a
    /// second event with balance 15 and amountScanned 10.
    /// </summary>
    public class NFCPaymentReceivedEventArgs
    {
        public string message;

        public NFCPaymentReceivedEventArgs(decimal bal, decimal scanned)
        {
            balance = bal;
            amountScanned = scanned;
        }

        /// <summary>
        /// The running total after this payment's amount has been added, not the total before it.
        /// </summary>
        public decimal balance { get; private set; }

        public decimal amountScanned { get; private set; }
    }

    public class NFCCardManager
    {

        private static readonly IAVTLog log = GARVIDEXLogManager.GetLogger(
                                                System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void NFCPaymentReceivedHandler(NFCPaymentReceivedEventArgs e);

        public event NFCPaymentReceivedHandler OnNFCPaymentReceived;

        // APDU send and receive buffers
        public byte[] SendBuff = new byte[263];
        /// <summary>
        /// Both buffers must stay 263 bytes, because ClearBuffers clears indexes 0 to 262 of each.
        /// </summary>
        public byte[] RecvBuff = new byte[263];
        private string reader_name = "";

        private System.Timers.Timer pollTimer;

        /// <summary>
        /// Each PC/SC call overwrites this field, so it only ever holds the result of the latest
        /// call.
        /// </summary>
        public int retCode;
        public int hContext;
        public int hCard;
        public int Protocol;
        public int SendLen;
        public int RecvLen;
        public int nBytesRet;
        public int reqType;
        public int Aprotocol;
        public int dwProtocol;
        public int cbPciLength;
        public ModWinsCard.SCARD_READERSTATE RdrState;
        public ModWinsCard.SCARD_IO_REQUEST pioSendRequest;

        /// <summary>
        /// Only HandleNFCPayment changes this value, and it only ever increases it, so it keeps
        /// growing for the lifetime of the instance.
        /// </summary>
        private decimal _creditBalance = 0.0M;

        public NFCCardManager()
        {
            // Loads the log4net settings from the application configuration before the first log
            // call.
            XmlConfigurator.Configure();
            log.Info("::NFCCardManager()");
            pollTimer = new System.Timers.Timer();
            // The timer is only configured here. It first starts when Initialize succeeds in
            // listing the readers.
            pollTimer.Interval = 500;
            pollTimer.Elapsed += new ElapsedEventHandler(pollTimer_Elapsed);
        }

        void pollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Elapsed runs on a thread-pool thread. The catch keeps exceptions from escaping,
                // but if Poll throws after it has disabled the timer, polling stays off until
                // Initialize runs again.
                Poll();
            }
            catch (Exception ex)
            {
                log.Error("Failed " + ex.Message, ex);
            }
        }

        public void Initialize()
        {
            log.Info("::Initialize()");

            int len = 0;

            // A new context is opened on every call, including each reset from Poll and each
            // Enable.
            retCode = ModWinsCard.SCardEstablishContext(
                            ModWinsCard.SCARD_SCOPE_USER, 0, 0, ref hContext);
            if (retCode != ModWinsCard.SCARD_S_SUCCESS)
            {
                log.Info("retCode<>SUCCESS:" + retCode);
                return;
            }

            // First call passes no buffer, so PC/SC only reports the byte length the reader list
            // needs; the second call fills a buffer of that size.
            retCode = ModWinsCard.SCardListReaders(hContext, null, null, ref len);

            if (retCode != ModWinsCard.SCARD_S_SUCCESS)
            {
                log.Info("retCode<>SUCCESS:" + retCode);
                return;
            }

            var readers = new byte[len];

            retCode = ModWinsCard.SCardListReaders(hContext, null, readers, ref len);

            if (retCode != ModWinsCard.SCARD_S_SUCCESS)
            {
                log.Error("SCardListReaders Error: " + ModWinsCard.GetScardErrMsg(retCode));
                return;
            }
            log.Info("Reader list populated");

            reader_name = "";

            // The reader list is NUL-separated names ended by an extra NUL. The inner loop
            // consumes one name and the outer i++ steps past its NUL. For example, "A\0B\0\0" logs
            // A and B, and A becomes reader_name.
            for (int i = 0; readers[i] != 0; i++)
            {
                string name = "";
                for (; readers[i] != 0; i++)
                    name += (char)readers[i];

                log.Info("Found Reader:" + name);
                if (reader_name == "")
                    reader_name = name;
            }
            // Polling starts only when all three reader calls succeed. Any earlier return leaves
            // the timer as it was.
            pollTimer.Enabled = true;
        }

        public void Enable()
        {
            Initialize();
        }

        public void Disable()
        {
            // Stops future ticks only. A Poll that is already running still finishes.
            pollTimer.Enabled = false;
        }

        private void Poll()
        {
            log.Info("Poll");
            // Turned off so that the sleeps and card I/O below cannot overlap with the next tick.
            // After a successful read, nothing here turns the timer back on; only Initialize does
            // that.
            pollTimer.Enabled = false;
            // On success, the three card steps must run in this order: the key is loaded into the
            // reader, authentication uses it, and the read needs the authenticated block.
            if (Connect())
            {
                LoadKeys();
                if (!Authenticate())
                {
                    //Reset status
                    retCode = ModWinsCard.SCardDisconnect(hCard, ModWinsCard.SCARD_UNPOWER_CARD);
                    retCode = ModWinsCard.SCardReleaseContext(hContext);
                    Thread.Sleep(1000);
                    Initialize();
                }
                if (!ReadBlock())
                {
                    log.Info("Invalid Tag");
                    log.Info("Sleep and Reset");
                    // Waits before resetting, which also blocks this timer thread for about 6
                    // seconds in total.
                    Thread.Sleep(5000);
                    
                    //Reset status
                    retCode = ModWinsCard.SCardDisconnect(hCard, ModWinsCard.SCARD_UNPOWER_CARD);
                    retCode = ModWinsCard.SCardReleaseContext(hContext);
                    Thread.Sleep(1000);
                    Initialize();
                }
            }
            else
            {
                log.Info("Not Connected.......");
                // No card present: polling resumes at the normal 500 ms interval.
                pollTimer.Enabled = true;
            }
        }

        public bool Connect() // Connect reader and card
        {
            log.Info("Connect()");
            bool connected = false;
            // Establish Connection with reader and card
            retCode = ModWinsCard.SCardConnect(hContext,
                                    reader_name,
                                    ModWinsCard.SCARD_SHARE_SHARED,
                                    ModWinsCard.SCARD_PROTOCOL_T0 |
                                    ModWinsCard.SCARD_PROTOCOL_T1,
                                    ref hCard,
                                    ref Protocol);

            if (retCode != ModWinsCard.SCARD_S_SUCCESS)
            {
                log.Info("retCode<>SUCCESS:" + retCode);
                //Reset status
                retCode = ModWinsCard.SCardDisconnect(hCard, ModWinsCard.SCARD_UNPOWER_CARD);
                retCode = ModWinsCard.SCardReleaseContext(hCard);
            }
            else
            {
                log.Info("Successful connection to " + reader_name);
                connected = true;
            }
            return connected;
        }

        public void LoadKeys()
        {
            ClearBuffers();

            // Load authentication keys
            SendBuff[0] = 0xFF;         // CLASS 
            SendBuff[1] = 0x82;         // INS
            SendBuff[2] = 0x00;         // P1
            SendBuff[3] = 0x00;         // P2
            SendBuff[4] = 0x06;         // P3 : Lc
            // Key set to 0xFF (default factory setting)
            SendBuff[5] = 0xFF;
            SendBuff[6] = 0xFF;
            SendBuff[7] = 0xFF;
            SendBuff[8] = 0xFF;
            SendBuff[9] = 0xFF;
            SendBuff[10] = 0xFF;
            SendLen = 11;
            RecvLen = 2;

            retCode = SendAPDU();
            string strDataDisp = "";

            if (retCode != ModWinsCard.SCARD_S_SUCCESS)
            {
                log.Info("retCode<>SUCCESS:" + retCode);
            }
            else
            {
                strDataDisp = "";
                // With RecvLen at 2, this reads indexes 0 and 1. A failed status is only logged,
                // and Poll goes on to Authenticate regardless.
                for (int i = RecvLen - 2; i <= RecvLen - 1; i++)
                    strDataDisp += " " + string.Format("{0:X2}", RecvBuff[i]);
                if (strDataDisp.Trim() != "90 00")
                {
                    log.Info("Load authentication keys error! - " + strDataDisp);
                }
            }
        }

        public bool Authenticate()
        {
            String strDataDisp;
            int i;
            bool read_ok = false;

            ClearBuffers();

            // Authenticate (key type A) : block 0x01
            SendBuff[0] = 0xFF;         // CLASS 
            SendBuff[1] = 0x86;         // INS
            SendBuff[2] = 0x00;         // P1
            SendBuff[3] = 0x00;         // P2
            SendBuff[4] = 0x05;         // P3 : Lc
            SendBuff[5] = 0x01;         // Authentication Data Byte 1 : Version
            SendBuff[6] = 0x00;         // Authentication Data Byte 2 : MSB of address
            SendBuff[7] = 0x01;         // Authentication Data Byte 3 : LSB of address
            SendBuff[8] = 0x60;         // Authentication Data Byte 4 : Key type A
            // Key number 0 refers to the slot filled by LoadKeys, so LoadKeys must run first.
            SendBuff[9] = 0x00;         // Authentication Data Byte 5 : Key number

            SendLen = 10;
            RecvLen = 2;
            retCode = SendAPDU();

            if (retCode != ModWinsCard.SCARD_S_SUCCESS)
            {
                log.Info("retCode<>SUCCESS:" + retCode);
                return read_ok;
            }

            strDataDisp = "";

            // The whole response is expected to be just the two status bytes, so "90 00" means
            // success.
            for (i = 0; i <= RecvLen - 1; i++)
                strDataDisp += " " + string.Format("{0:X2}", RecvBuff[i]);

            if (strDataDisp.Trim() == "90 00")
            {
                log.Info("Authentication success!");
                read_ok = true;
            }
            else
            {
                log.Info("Authentication failed!");
                read_ok = false;
            }
            return read_ok;
        }

        public bool ReadBlock()
        {
            ClearBuffers();
            bool read_ok = false;

            // Read Block
            SendBuff[0] = 0xFF;
            SendBuff[1] = 0xB0;
            SendBuff[2] = 0x00;
            SendBuff[3] = 0x01;
            SendBuff[4] = 0x10;
            SendLen = 5;
            // Asks for 16 data bytes plus the two status bytes, 18 in total. SCardTransmit then
            // replaces RecvLen with the number of bytes actually received.
            RecvLen = SendBuff[4] + 2;
            retCode = SendAPDU();

            string strDataDisp;
            if (retCode != ModWinsCard.SCARD_S_SUCCESS)
            {
                log.Info("retCode<>SUCCESS:" + retCode);
                return read_ok;
            }

            // Check if SW1 SW2 = 90 00: Success
            strDataDisp = "";
            // The status word sits at the last two received bytes. For a full 18-byte reply, those
            // are indexes 16 and 17.
            for (int i = RecvLen - 2; i <= RecvLen - 1; i++)
                strDataDisp += " " + string.Format("{0:X2}", RecvBuff[i]);

            if (strDataDisp.Trim() == "90 00")
            {
                strDataDisp = "";
                // Every data byte before the status word becomes one character. Zero bytes are
                // kept, which the substring checks in ProcessNFCData ignore.
                for (int i = 0; i <= RecvLen - 3; i++)
                    strDataDisp += Convert.ToChar(RecvBuff[i]);

                log.Info("Read Data: " + strDataDisp);
                read_ok = ProcessNFCData(strDataDisp);
            }
            else
                log.Info("Read block error!");

            return read_ok;
        }

        private void ClearBuffers()
        {
            // Clear the send and receive buffers
            for (long i = 0; i <= 262; i++)
            {
                RecvBuff[i] = 0;
                SendBuff[i] = 0;
            }
        }

        public int SendAPDU()
        {
            pioSendRequest.dwProtocol = Protocol; // SCARD_PROTOCOL_T0 or SCARD_PROTOCOL_T1
            // Two 4-byte fields make up the request header, so its length is 8. The same structure
            // is passed as both the send and receive header.
            pioSendRequest.cbPciLength = 8; // Length of SCARD_IO_REQUEST structure

            string txStr = "";
            for (int i = 0; i <= SendLen - 1; i++)
                txStr += " " + string.Format("{0:X2}", SendBuff[i]);

            log.Info("Here:" + txStr);

            // Passing the first element by ref hands PC/SC the start of the array. SendLen bytes
            // are sent, and RecvLen comes back holding the received count.
            retCode = ModWinsCard.SCardTransmit(hCard, ref pioSendRequest, ref SendBuff[0], SendLen, ref pioSendRequest, ref RecvBuff[0], ref RecvLen);
            if (retCode != ModWinsCard.SCARD_S_SUCCESS)
            {
                log.Info("retCode<>SUCCESS:" + retCode);
                return retCode;
            }
            string rxStr = "";
            for (int i = 0; i <= RecvLen - 1; i++)
                rxStr += " " + string.Format("{0:X2}", RecvBuff[i]);

            log.Info("Here2:" + rxStr);
            return retCode;
        }

        // Process Data read from the tag
        private bool ProcessNFCData(String data)
        {
            log.Info("ProcessNFCData(" + data + ")");
            bool ret = false;

            // The first match wins, so a read yields at most one amount. "10_TOKEN" has no
            // "1_TOKEN" inside it, since its 1 is followed by 0, so the order does not misclassify
            // it. Text matching none of the three returns false, and Poll treats that as an
            // invalid tag.
            if (data.Contains("1_TOKEN"))
            {
                HandleNFCPayment(1.00M);
                ret = true;
            }
            else if (data.Contains("5_TOKEN"))
            {
                HandleNFCPayment(5.00M);
                ret = true;
            }
            else if (data.Contains("10_TOKEN"))
            {
                HandleNFCPayment(10.00M);
                ret = true;
            }
            return ret;
        }

        private void HandleNFCPayment(decimal amount)
        {
            log.Info("HandleNFCPayment()");
            // The balance is updated before the event fires, so subscribers see a total that
            // already includes this amount.
            _creditBalance += amount;

            // With no subscribers the amount is still added, just never reported.
            if (OnNFCPaymentReceived != null)
                OnNFCPaymentReceived(new NFCPaymentReceivedEventArgs(_creditBalance, amount));
        }
    }
}
