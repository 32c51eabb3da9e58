/*
 * Mutable result of a credit card charge: outcome, error text, authorization and transaction IDs,
 * card details, amount, and billing data. SetPostVendDetails fills in the net price and sales
 * transaction ID after vending.
 */
using log4net.Config;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class ProcessCreditCardResponse
    {
        public ProcessCreditCardResultEnums Result;
        public string ErrorMessage;
        public string AuthorizationNumber;
        public string TransactionId;
        public CreditCardDetails CcDetails;
        public decimal Amount;
        public string BillingZip;
        public string Cvv2;
        public int SalesTranId;
        public decimal NetTotalPrice;

        public ProcessCreditCardResponse()
        {
            // Gives CcDetails an empty object, so it is not null after this constructor.
            CcDetails = new CreditCardDetails();
        }

        public void SetPostVendDetails(decimal netTotalPrice, int salesTranId)
        {
            NetTotalPrice = netTotalPrice;
            SalesTranId = salesTranId;
        }

        /// <summary>
        /// Copies each field from original, which must not be null. CcDetails is passed to a new
        /// CreditCardDetails, so the copy holds its own details object rather than the original's
        /// reference.
        /// </summary>
        public ProcessCreditCardResponse(ProcessCreditCardResponse original)
        {
            Result = original.Result;
            ErrorMessage = original.ErrorMessage;
            AuthorizationNumber = original.AuthorizationNumber;
            TransactionId = original.TransactionId;
            CcDetails = new CreditCardDetails(original.CcDetails);
            Amount = original.Amount;
            BillingZip = original.BillingZip;
            Cvv2 = original.Cvv2;
            NetTotalPrice = original.NetTotalPrice;
            SalesTranId = original.SalesTranId;
        }
    }
}
