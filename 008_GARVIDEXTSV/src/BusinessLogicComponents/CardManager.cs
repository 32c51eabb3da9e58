using System.Linq;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// This interface provide services needed from anyone calling us. Following
    /// CMM patterns we will need to implemrnt those methods when a
    /// File-CCProccessor inherits us.
    /// </summary>
    public interface ICCProcessor
    {
        /// <summary>
        /// The tranId is passed by ref, so the processor can hand back a transaction id that the
        /// caller must then pass on to SettleCreditCardAmount.
        /// </summary>
        ProcessCreditCardResponse AuthorizeCreditCardCharge(decimal totalPrice, CreditCardDetails ccDetails,
            ref int tranId, int approveTimeout, string billingZipCode = null, string cvv2 = null);

        /// <summary>
        /// Settles against an earlier authorization; settleAmount may be below the authorized total
        /// when some items fail to vend.
        /// </summary>
        void SettleCreditCardAmount(ProcessCreditCardResponse authResponse, decimal settleAmount, int tranId);

        /// <summary>
        /// Only a token is taken here, so a reversal can be tried without the full authorization
        /// response.
        /// </summary>
        void TryReverseAuthorization(string authToken);

        bool ValidCCDetails(CreditCardDetails creditCardDetails);
    }


    /// <summary>
    /// Card reader events passed to IGui.CreditCardEvent through CardEventArgs.
    /// </summary>
    public enum CardEventId
    {
        CARD_INSERTED,
        CARD_INVALID_READ,
        CARD_PROCESSING,
        CARD_APPROVED,
        CARD_DECLINED,
        CARD_ERROR,
        CARD_CONNECTION_FAILURE,
        CARD_UNKNOWN_ERROR
    }
}
