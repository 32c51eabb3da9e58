/*
 * Event data carrying one CardEventId, set in the constructor and read-only to handlers.
 */
using System;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class CardEventArgs : EventArgs
    {
        public CardEventId EventId { get; private set; }
        public CardEventArgs(CardEventId eventId)
        {
            EventId = eventId;
        }
    }
}
