// Stand-in for PayPal.Payments (the Payflow Pro SDK), the outside card gateway client of the
// kiosk's Payflow processor; written from that caller. It reaches no gateway: every transaction
// is declined (result 12) unless a test's own call sets BaseTransaction.Approve, and then it is
// approved (result 0) with matching zip and CVV2; while a test sets BaseTransaction.Unreachable the
// gateway can't be reached (result -1).
using System;
using PayPal.Payments.Common.Utility;
using PayPal.Payments.DataObjects;

namespace PayPal.Payments.Common.Utility
{
    public static class PayflowUtility
    {
        public static string RequestId
        {
            get { return Guid.NewGuid().ToString("N"); }
        }
    }
}

namespace PayPal.Payments.DataObjects
{
    public class Currency
    {
        public Currency(decimal amount)
        {
        }
    }

    public class BillTo
    {
        public string Zip { get; set; }
    }

    public class Invoice
    {
        public Currency Amt { get; set; }
        public BillTo BillTo { get; set; }
    }

    public class CreditCard
    {
        public CreditCard(string acct, string expDate)
        {
        }

        public string Cvv2 { get; set; }
    }

    public class CardTender
    {
        public CardTender(CreditCard card)
        {
        }
    }

    public class PayflowConnectionData
    {
        public PayflowConnectionData(string hostAddress, int hostPort, int timeout)
        {
        }
    }

    public class UserInfo
    {
        public UserInfo(string user, string vendor, string partner, string password)
        {
        }
    }

    public class TransactionResponse
    {
        public int Result { get; set; }
        public string Pnref { get; set; }
        public string RespMsg { get; set; }
        public string RespText { get; set; }
        public string AVSZip { get; set; }
        public string CVV2Match { get; set; }
    }

    public class Response
    {
        public TransactionResponse TransactionResponse { get; set; }
    }
}

namespace PayPal.Payments.Transactions
{
    public class BaseTransaction
    {
        /// <summary>
        /// Set only by tests: while true every transaction is approved, else declined.
        /// </summary>
        public static bool Approve;

        /// <summary>
        /// Set only by tests: while true no gateway answers, as with no network.
        /// </summary>
        public static bool Unreachable;

        public Response SubmitTransaction()
        {
            if (Unreachable)
                return new Response { TransactionResponse = new TransactionResponse { Result = -1, RespMsg = "Failed to connect to host" } };
            string match = Approve ? "Y" : "N";
            return new Response
            {
                TransactionResponse = new TransactionResponse
                {
                    Result = Approve ? 0 : 12,
                    Pnref = PayflowUtility.RequestId.Substring(0, 12).ToUpper(),
                    RespMsg = Approve ? "Approved" : "Declined",
                    AVSZip = match,
                    CVV2Match = match
                }
            };
        }
    }

    public class AuthorizationTransaction : BaseTransaction
    {
        public AuthorizationTransaction(UserInfo userInfo, PayflowConnectionData payflowConnectionData, Invoice invoice,
            CardTender tender, string requestId)
        {
        }
    }

    public class VoidTransaction : BaseTransaction
    {
        public VoidTransaction(string origId, UserInfo userInfo, PayflowConnectionData payflowConnectionData, string requestId)
        {
        }
    }
}
