namespace WSTransFirst
{
    /// <summary>
    /// Card payment operations against the gateway: authorize, settle, and void.
    /// </summary>
    public interface IWsTransFirst
    {
        /// <summary>
        /// Authorize guest card payment.
        /// </summary>
        /// <param name="reqAmt">Requested amount to block.</param>
        /// <param name="trk2">Card track 2.</param>
        /// <param name="contactFullName">The full name of the card holder.</param>
        /// <param name="approveTimeout">Timeout for authorization (in seconds)</param>
        WsTransFirst.AuthRespClass AuthorizeByTrack2(uint reqAmt, string trk2, string contactFullName, int approveTimeout, string billingZipCode, string cvv2, out string tranNr, out string reasonDescription);

        /// <summary>
        /// Authorize guest card payment.
        /// </summary>
        /// <param name="reqAmt">Requested amount to block.</param>
        /// <param name="pan">The guest card number</param>
        /// <param name="xprDt">The guest card expiry date</param>
        /// <param name="contactFullName">The full name of the card holder.</param>
        WsTransFirst.AuthRespClass AuthorizeByDetails(uint reqAmt, string pan, string xprDt, string contactFullName, string billingZipCode, string cvv2, out string tranNr, out string reasonDescription);

        /// <summary>
        /// Cancel successful authorization.
        /// </summary>
        /// <param name="tranNr">Authorization transaction number.</param>
        VoidAuthStatus VoidAuthorization(string tranNr);

        /// <summary>
        /// Settles authorized transaction.
        /// </summary>
        /// <param name="tranNr">Authorization transaction number.</param>
        /// <param name="forAmt">The amount to settle.</param>
        SettlementStatus Settle(string tranNr, uint forAmt);

        /// <summary>
        /// Voids the successful settlement.
        /// </summary>
        /// <param name="tranNr">Settlement transaction number.</param>
        VoidSettlementStatus VoidSettlement(string tranNr);

        /// <summary>
        /// True when the result means funds were approved, even if the zip or CVV2 check failed.
        /// </summary>
        bool Approved(WsTransFirst.AuthRespClass authResult);
    }

    public enum SettlementStatus
    {
        Success,
        Failure,
        Busy
    }

    /// <summary>
    /// Authorization results are returned as WsTransFirst.AuthRespClass, not as this enum.
    /// </summary>
    public enum AuthStatus
    {
        ApprovedForAmount,
        ApprovedForOnly,
        Declined,
        Busy
    }

    public enum VoidAuthStatus
    {
        Success,
        Failure,
        Busy
    }

    public enum VoidSettlementStatus
    {
        Success,
        Failure,
        Busy
    }
}
