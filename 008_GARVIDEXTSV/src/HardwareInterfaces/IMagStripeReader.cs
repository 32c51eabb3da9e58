using System;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    ///
    /// This defines the API for logical instance connected to a physical magstripe reader.
    /// Many devices only have one instance, but some of them may contain multiple readers. RBA Cards contains up to
    /// three readers, for example.
    /// 
    public interface IMagStripeReader
    {
        void Enable();
        void Disable();
        void Clear();
        /// <summary>
        /// This is a plain EventHandler whose args carry no card data. Handlers read the card
        /// properties below after it fires.
        /// </summary>
        event EventHandler CardDataChanged;

        /// <summary>
        /// This is the string identifying what the device (tablet/touchscreen) is 
        /// running back to the server per API document.
        /// </summary>
        string ReaderTypeId { get; }

        bool IsConnected { get; }

        /// <summary>
        /// true if card swipe occurred and data is currently available
        /// </summary>
        bool IsCardPresent { get; }

        /// <summary>
        /// true when the driver knows it only expects to find age data on the card, but will still work
        /// on a credit card swipe.
        /// </summary>
        bool DoingAgeVerification { get; set; }
        /// <summary>
        /// The parsed fields and the raw Track1–Track3 values are all strings. Expiration month and
        /// year carry no numeric type here.
        /// </summary>
        string CardNumber { get; }
        string CardExpirationMonth { get; }
        string CardExpirationYear { get; }
        string CardLastName { get; }
        string CardType { get; }

        /// <summary>
        /// track 1 contains the textual form of the full card number, expiration, and full name.
        /// </summary>
        string Track1 { get; }
        /// <summary>
        /// track 2 is typically the magstripe number, usually the same as CardNumber, exp and name
        /// </summary>
        string Track2 { get; }
        string Track3 { get; }
   }
}
