namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Checks shopper identity asynchronously; the results come through ValidationComplete.
    /// </summary>
    public interface IShopperLoginProvider
    {
        /// <summary>
        /// Checks only that the id exists, with no secret.
        /// </summary>
        void CheckKnownShopper(string userId);

        /// <summary>
        /// Checks a name together with its secret.
        /// </summary>
        void CheckValidShopper(string userName, string secret);

        event ValidationCompleteDelegate ValidationComplete;

        /// <summary>
        /// Tells callers whether a secret is needed and how the name relates to it.
        /// </summary>
        NameSecurityType NameSecurityType { get; }
    }

    public enum NameSecurityType
    {
        /// <summary>
        /// The logical key is a secret name and password e.g. bank acct #, tax id
        /// </summary>
        SecretName = 1,

        /// <summary>
        /// The logical key is a public name, but no secret is needed
        /// </summary>
        PublicNameNoSecret = 2,

        /// <summary>
        /// This is a logical key of a public name and separate password
        /// </summary>
        PublicNameSecretPassword = 3
    }
}
