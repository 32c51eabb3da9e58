namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Identity outcomes reported to the GUI. KnownShopperNeedSecret leads to a secret prompt;
    /// LoggingOut is a passing state while a secret change is confirmed.
    /// </summary>
    public enum IdentityType
    {
        /// <summary>
        /// The user is known, but is not logged in.  GUI should prompt user to let us know if
        /// the scanned device corresponds to their login, or is someone else.  If they are
        /// known, then it will follow up with a secret request.
        /// </summary>
        KnownShopperNeedSecret,

        /// <summary>
        /// The device that was scanned is not known.  This could be
        /// an underage customer trying to purchase.  It could also be
        /// someone trying to log in who doesn't
        /// have an account on the network.
        /// </summary>
        UnknownShopper,

        /// <summary>
        /// The device is timing out, usually in the 20 seconds region after
        /// we last activated a user.
        /// </summary>
        LoginExpired,

        /// <summary>
        /// The user failed to authorize themselves either by providing an invalid
        /// secret, or by scanning an unknown device.
        /// </summary>
        FailedAttempt,

        /// <summary>
        /// User has successfully logged in, and their vend status is valid
        /// for the current service (login/age verification).
        /// </summary>
        LoggedIn,

        /// <summary>
        /// In the course of changing their secret, the user has to relogin to confirm
        /// that they know their current secret.  Once this is confirmed, the
        /// IDVerifier.Identified event will be generated with a new login event.
        /// Go back to the prior state and wait to see if they come back for a
        /// logged in event.
        /// </summary>
        LoggingOut
    }
}
