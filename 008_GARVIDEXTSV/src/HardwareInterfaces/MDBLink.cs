/*
 * Collects MDB protocol constants for a cashless device. It holds the link-level ACK, NAK and RET
 * bytes and the command numbers from Reset through Expansion, each with its subcommand enum where
 * it has one. It also holds the reply codes a reader sends back, plus currency and
 * optional-feature identifiers.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public static class MDBLink
    {
        /// <summary>
        /// In MDB these are single-byte link replies: ACK 0x00 acknowledges, NAK 0xFF refuses, and
        /// RET 0xAA asks for retransmission.
        /// </summary>
        public const byte ACK = 0x00;
        public const byte NAK = 0xFF;
        public const byte RET = 0xAA;

        public static class Cashless
        {
            public enum CurrencyCodeType
            {
                InternationalTelephoneCode = 0,
                ISO_4217 = 1,
            }

            public enum ISO4217Codes
            {
                USDollar = 0x1840,
            }

            public enum SpecialInfo
            {
                None = 0,
                AdapterInit = 1,
            }

            /// <summary>
            /// Reply codes are the first byte of a reader's response. For example, a poll answered
            /// with 0x03 reads as BeginSession, and 0x05 after a vend request reads as
            /// VendApproved. The byte base type lets a received byte be cast directly.
            /// </summary>
            public enum Response : byte
            {
                JustReset = 0x00,
                ReaderConfigData = 0x01,
                BeginSession = 0x03,
                SessionCancelRequest = 0x04,
                VendApproved = 0x05,
                VendDenied = 0x06,
                EndSession = 0x07,
                Cancelled = 0x08,
                PeripheralID = 0x09,
                MalfunctionOrError = 0x0A,
                CmdOutOfSequence = 0x0B,
                TimeDateRequest = 0x11,
                DiagnosticResponse = 0xFF,
            }

            /// <summary>
            /// The command a cashless event came with: RESET is the Reset command; Control is the
            /// Poll command, which unsolicited replies such as BeginSession and EndSession carry.
            /// </summary>
            public enum Command : byte
            {
                RESET = 0,
                Control = 2,
            }

            /// <summary>
            /// Reset.Command and Poll.Command hold the same numbers as Command.RESET (0) and
            /// Command.Control (2), so a command byte matches either form.
            /// </summary>
            public static class Reset
            {
                public const byte Command = 0;
            }

            public static class Setup
            {
                public const byte Command = 1;

                public enum Subcommand : byte
                {
                    ConfigData = 0,
                    MaxMinPrices = 1,
                }
            }

            public static class Poll
            {
                public const byte Command = 2;
            }

            /// <summary>
            /// Vend subcommands run from 0 to 6 under command byte 3. Through IMDBLink.Write, for
            /// example, a vend success is command 3 with subCommand 2.
            /// </summary>
            public static class Vend
            {
                public const byte Command = 3;

                public enum Subcommand : byte
                {
                    VendRequest = 0,
                    VendCancel = 1,
                    VendSuccess = 2,
                    VendFailure = 3,
                    SessionComplete = 4,
                    CashSale = 5,
                    NegativeVendRequest = 6,
                }
            }

            public static class Reader
            {
                public const byte Command = 4;

                public enum Subcommand : byte
                {
                    ReaderDisable = 0,
                    ReaderEnable = 1,
                    ReaderCancel = 2,
                    DataEntryResponse = 3,
                }
            }

            public static class Revalue
            {
                public const byte Command = 5;

                public enum Subcommand : byte
                {
                    RevalueRequest = 0,
                    RevalueLimitRequest = 1,
                }
            }

            public static class Expansion
            {
                public const byte Command = 7;

                public enum Subcommand : byte
                {
                    RequestID = 0x00,
                    EnableOptionalFeatures = 0x04,
                    Diagnostics = 0xFF,
                }

                /// <summary>
                /// These values match the bit positions of MDB's optional feature bits. For
                /// example, FourByteMonetaryValues and AlwaysIdle together give (1 &lt;&lt; 1) | (1
                /// &lt;&lt; 5) = 0x22.
                /// </summary>
                public enum ExpFeatureOffset
                {
                    FileTransportLayerSupported = 0,
                    FourByteMonetaryValues = 1,
                    MultiCurrency = 2,
                    NegativeVend = 3,
                    DataEntry = 4,
                    AlwaysIdle = 5,
                }
            }
        }
    }
}
