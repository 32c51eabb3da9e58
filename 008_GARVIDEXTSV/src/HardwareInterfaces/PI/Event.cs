namespace GARVIDEX.TSV.HardwareInterfaces.PI
{
    /// <summary>
    /// Codes of the Pay-Link event queue, as the driver's NextEvent returns them. IMHEI_NULL (0)
    /// means the queue is empty; no caller fixes the numbers of the others, which follow in order.
    /// </summary>
    public static class Event
    {
        public enum Code
        {
            IMHEI_NULL = 0,
            IMHEI_OVERFLOW,
            IMHEI_MODE_CHANGE,

            IMHEI_COIN_F_FAULT,
            IMHEI_COIN_F_TIMEOUT,
            IMHEI_COIN_F_SELFTEST,
            IMHEI_COIN_F_OTHER,
            IMHEI_COIN_REJECT,
            IMHEI_COIN_INHIBITED,
            IMHEI_COIN_FRAUD,
            IMHEI_COIN_JAM,
            IMHEI_COIN_SORTER_JAM,
            IMHEI_COIN_COIN_RETURN,
            IMHEI_COIN_UNSPEC_EVENT,

            IMHEI_NOTE_F_FAULT,
            IMHEI_NOTE_F_TIMEOUT,
            IMHEI_NOTE_F_SELFTEST,
            IMHEI_NOTE_F_OTHER,
            IMHEI_NOTE_REJECT,
            IMHEI_NOTE_INHIBITED,
            IMHEI_NOTE_MISREAD,
            IMHEI_NOTE_FRAUD,
            IMHEI_NOTE_JAM,
            IMHEI_NOTE_RETURNED,
            IMHEI_NOTE_STACKER_PROBLEM,
            IMHEI_NOTE_UNSPEC_EVENT,

            IMHEI_DISP_F_FAULT,
            IMHEI_DISP_F_TIMEOUT,
            IMHEI_DISP_F_SELFTEST,
            IMHEI_DISP_FRAUD,
        }
    }
}
