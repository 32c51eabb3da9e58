/*
 * Callbacks the business logic uses to tell the screen about vending, payment, identity, service,
 * security, coil mapping and card events. Ten of the seventeen members have the (object sender,
 * args) event-handler shape, so they can be subscribed straight to events. For example,
 * OnCrudComplete matches CrudCompleteDelegate<Shopper>, which is the type of ICrud's CrudComplete
 * event, and IdentityEvent matches IdentityEventDelegate. The other seven take plain values such
 * as amounts, balances, result strings or a machine ID.
 */
using System.Diagnostics.CodeAnalysis;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public interface IGui
    {
        void SetMachineOutOfService(string msg);

        void ReportVendResult(string res);

        void NotifyPayingOut(int amount);

        void VendingItem(object o, BLVendMgr.VendingItemArgs e);

        void ReportAgeVerificationResult(string res);

        void HandleCreditBalanceChanged(int balance, int inserted);

        void HandlePayment(int balance, int credit, string paymentType);

        void IdentityEvent(object owner, IdentityEventArgs e);

        void OnCrudComplete(object o, CrudCompleteArgs<DatabaseComponents.Shopper> e);

        void ServiceStatusChanged(object sender, BLMaintenanceMgr.ServiceStatusEventArgs e);

        void VesselPresenceEvent(object o, VesselEventArgs e);

        void HandleSecuritySensorChange(object instance, SecuritySensorArgs e);

        void HandleSecurityFault(object instance, BLSecuritySensorsMgr.SecurityFaultArgs eventargs);

        void MapCoilEvent(object o, MapStatusArgs e);

        void CreditCardEvent(object o, CardEventArgs e);

        /// <summary>
        /// drop sensor was blocked fir too long; vend is treated as successful
        /// </summary>
        /// <param name="machineID"></param>
        [SuppressMessage("ReSharper", "InconsistentNaming")] // orginal namer
        void DropSensorBlocked(int machineID);

        void CashlessEvent(object o, CashlessEventArgs e);
    }
}
