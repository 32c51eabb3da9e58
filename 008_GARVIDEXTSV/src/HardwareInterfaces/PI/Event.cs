namespace GARVIDEX.TSV.HardwareInterfaces.PI
{
    /// <summary>
    /// Codes of the Pay-Link event queue, the unit's own numbers, as the driver's NextEvent returns
    /// them. IMHEI_NULL (0) means the queue is empty. The others are a device (coin 0xC0, note
    /// 0x100, coin dispenser 0x40) OR-ed with a base code: rejected 2, inhibited 3, misread 4,
    /// fraud 5, jam 6, return 8, output problem 9, internal problem 11, unknown 12, dispense update
    /// 13; or, with the fault bit 0x20: reported fault 1, unit timeout 2, self test refused 4.
    /// </summary>
    public static class Event
    {
        public enum Code
        {
            IMHEI_NULL = 0,
            IMHEI_OVERFLOW = 0x1F,
            IMHEI_MODE_CHANGE = 0x4D,

            IMHEI_COIN_F_FAULT = 0xE1,
            IMHEI_COIN_F_TIMEOUT = 0xE2,
            IMHEI_COIN_F_SELFTEST = 0xE4,
            IMHEI_COIN_F_OTHER = 0xCB,
            IMHEI_COIN_REJECT = 0xC2,
            IMHEI_COIN_INHIBITED = 0xC3,
            IMHEI_COIN_FRAUD = 0xC5,
            IMHEI_COIN_JAM = 0xC6,
            IMHEI_COIN_SORTER_JAM = 0xC9,
            IMHEI_COIN_COIN_RETURN = 0xC8,
            IMHEI_COIN_UNSPEC_EVENT = 0xCC,

            IMHEI_NOTE_F_FAULT = 0x121,
            IMHEI_NOTE_F_TIMEOUT = 0x122,
            IMHEI_NOTE_F_SELFTEST = 0x124,
            IMHEI_NOTE_F_OTHER = 0x10B,
            IMHEI_NOTE_REJECT = 0x102,
            IMHEI_NOTE_INHIBITED = 0x103,
            IMHEI_NOTE_MISREAD = 0x104,
            IMHEI_NOTE_FRAUD = 0x105,
            IMHEI_NOTE_JAM = 0x106,
            IMHEI_NOTE_RETURNED = 0x108,
            IMHEI_NOTE_STACKER_PROBLEM = 0x109,
            IMHEI_NOTE_UNSPEC_EVENT = 0x10C,

            IMHEI_DISP_F_FAULT = 0x61,
            IMHEI_DISP_F_TIMEOUT = 0x62,
            IMHEI_DISP_F_SELFTEST = 0x64,
            IMHEI_DISP_FRAUD = 0x45,
        }
    }
}
