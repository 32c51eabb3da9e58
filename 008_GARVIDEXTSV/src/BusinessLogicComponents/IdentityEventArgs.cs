/*
 * Immutable event data for identity changes: the new and previous shopper ids plus the identity
 * type. The constructor sets them once, and they are read-only afterwards.
 */
using System;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class IdentityEventArgs : EventArgs
    {
        public string NewShopperId { get; private set; }
        public string PreviousShopperId { get; private set; }
        public IdentityType IdentityType { get; private set; }

        public IdentityEventArgs(string newShopperId, string previousShopperId, IdentityType identityType)
        {
            NewShopperId = newShopperId;
            PreviousShopperId = previousShopperId;
            IdentityType = identityType;
        }
    }
}
