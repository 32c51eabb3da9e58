/*
 * Carries a decimal balance and amount for an SMS event; message is a public field the constructor
 * leaves unset.
 */
namespace GARVIDEX.TSV.HardwareComponents
{
    public class SMSMessageReceivedEventArgs
    {
        public SMSMessageReceivedEventArgs(decimal bal, decimal scanned)
        {
            balance = bal;
            amountScanned = scanned;
        }

        public decimal balance { get; private set; }
        public decimal amountScanned { get; private set; }
        public string message;
    }
}
