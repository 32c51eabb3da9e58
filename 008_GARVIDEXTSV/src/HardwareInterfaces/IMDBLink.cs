/*
 * Defines an MDB bus link on which subscribers register per device address. Write returns nothing.
 * WriteSync returns a reply message and takes the accepted responses and a timeout that defaults
 * to 3000.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public delegate void MessageSubscriber(MDBMessage e);

    public interface IMDBLink
    {
        void Subscribe(byte deviceAddress, MessageSubscriber subscriber);
        void Activate();
        void Deactivate();
        void Write(byte deviceAddress, byte command, byte? subCommand = null, byte[] payload = null);
        MDBMessage WriteSync(byte deviceAddress, byte command, MDBLink.Cashless.Response[] response, byte? subCommand = null, byte[] payload = null, int timeoutMsesc = 3000);
        void Expect(MDBMessage msg, byte response);
    }
}
