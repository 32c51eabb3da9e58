namespace GARVIDEX.TSV.HardwareComponents
{
    public delegate void CashlessEventHandler(object sender, CashlessEventArgs e);

    /// <summary>
    /// Every command method returns void, so outcomes reach the caller only through CashlessEvent
    /// and the three state queries.
    /// </summary>
    public interface ICashlessDevice
    {
        event CashlessEventHandler CashlessEvent;

        bool IsActive(); // true if the device has established a session with the customer
        bool IsVend();   // true if the device has received HardwareInterfaces.VendRequest()
        bool IsSessionIdle(); // true if a cash sale wasn't started or is completed.

        /* General methods */
        void Init();
        void Enable();
        void Disable();

        /* Verify vend request */
        void VendRequest(decimal price, ushort itemNumber); // item number should be set to 1
        void VendSuccess(ushort itemNumber); // item number should be set to 1
        void VendFailure();

        /* Credit Card operations */
        void VendCancel();
        void SessionComplete();
    }
}
