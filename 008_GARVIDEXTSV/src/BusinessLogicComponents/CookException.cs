namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;

    /// <summary>
    /// Exception subclass representing errors encountered interpreting cook codes
    /// in a cook script.
    /// </summary>
    public class CookException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CookException"/> class.
        /// </summary>
        public CookException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CookException"/> class.
        /// </summary>
        /// <param name="message">The message to accompany the exception.</param>
        public CookException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CookException"/> class.
        /// </summary>
        /// <param name="message">The message to accompany the exception.</param>
        /// <param name="inner">Another exception that this exception was deviced from.</param>
        public CookException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
