using System;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// One event from a cashless reader: the command the reply came with and the reader's
    /// response code, or only LinkInfo when the link itself reports (for example, an adapter
    /// reset). The other members are filled for the responses that carry them.
    /// </summary>
    public class CashlessEventArgs : EventArgs
    {
        public CashlessEventArgs(MDBLink.Cashless.SpecialInfo linkInfo)
        {
            LinkInfo = linkInfo;
        }

        public CashlessEventArgs(byte command, byte response)
        {
            Command = (MDBLink.Cashless.Command) command;
            Response = (MDBLink.Cashless.Response) response;
        }

        public MDBLink.Cashless.SpecialInfo? LinkInfo { get; private set; }

        public MDBLink.Cashless.Command Command { get; private set; }

        public MDBLink.Cashless.Response Response { get; private set; }

        public FundsAvailable FundsAvailable { get; set; }

        public decimal VendAmount { get; set; }

        public byte PeripheralID { get; set; }

        public string ManufacturerCode { get; set; }

        public string SerialNumber { get; set; }

        public string ModelNumber { get; set; }

        public string SoftwareVersion { get; set; }

        public VMSEventType ErrorClass { get; set; }

        public byte RawError { get; set; }
    }
}
