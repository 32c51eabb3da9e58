// Stand-in for ModWinsCard, the outside PC/SC (winscard) binding of the kiosk's NFCCardManager;
// written from that caller. No smart-card service here: every call answers SCARD_E_NO_SERVICE.
namespace GARVIDEX.TSV.HardwareComponents
{
    public static class ModWinsCard
    {
        public const int SCARD_S_SUCCESS = 0;
        private const int SCARD_E_NO_SERVICE = unchecked((int)0x8010001D);
        public const int SCARD_SCOPE_USER = 0;
        public const int SCARD_SHARE_SHARED = 2;
        public const int SCARD_PROTOCOL_T0 = 1;
        public const int SCARD_PROTOCOL_T1 = 2;
        public const int SCARD_UNPOWER_CARD = 2;

        /// <summary>
        /// Empty here, unlike winscard's reader state, which holds the reader name, the states and
        /// the ATR.
        /// </summary>
        public struct SCARD_READERSTATE
        {
        }

        public struct SCARD_IO_REQUEST
        {
            public int dwProtocol;
            public int cbPciLength;
        }

        /// <summary>
        /// Always fails with SCARD_E_NO_SERVICE and leaves phContext unset; winscard with a running
        /// service succeeds and sets it.
        /// </summary>
        public static int SCardEstablishContext(int dwScope, int pvReserved1, int pvReserved2, ref int phContext)
        {
            return SCARD_E_NO_SERVICE;
        }

        public static int SCardListReaders(int hContext, byte[] mszGroups, byte[] mszReaders, ref int pcchReaders)
        {
            return SCARD_E_NO_SERVICE;
        }

        public static int SCardConnect(int hContext, string szReaderName, int dwShareMode, int dwPrefProtocol,
            ref int phCard, ref int activeProtocol)
        {
            return SCARD_E_NO_SERVICE;
        }

        public static int SCardTransmit(int hCard, ref SCARD_IO_REQUEST pioSendRequest, ref byte sendBuff, int sendBuffLen,
            ref SCARD_IO_REQUEST pioRecvRequest, ref byte recvBuff, ref int recvBuffLen)
        {
            return SCARD_E_NO_SERVICE;
        }

        public static int SCardDisconnect(int hCard, int dwDisposition)
        {
            return SCARD_E_NO_SERVICE;
        }

        public static int SCardReleaseContext(int hContext)
        {
            return SCARD_E_NO_SERVICE;
        }

        public static string GetScardErrMsg(int retCode)
        {
            return "No smart card service (" + retCode + ")";
        }
    }
}
