/*
 * Implements IGui with every member left empty, so messages, vend and payment results, credit
 * changes, identity, CRUD, service-status, sensor, coil and card notifications sent to it are
 * dropped. Most members keep the (sender, args) shape of event handlers and so can be attached to
 * matching events without any effect.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
	using GARVIDEX.TSV.DatabaseComponents;
	using GARVIDEX.TSV.HardwareInterfaces;
    using GARVIDEX.TSV.HardwareComponents;

	public class StubGui : IGui
	{
		#region IGui Members

		public void SetMachineOutOfService(string msg)
		{
		}

		public void ReportVendResult(string res)
		{
		}

		public void NotifyPayingOut(int amount)
		{
		}

		public void VendingItem(object o, BLVendMgr.VendingItemArgs e)
		{
		}

		public void ReportAgeVerificationResult(string res)
		{
		}

		public void HandleCreditBalanceChanged(int balance, int inserted)
		{
		}

		public void HandlePayment(int balance, int credit, string paymentType)
		{
		}

		public void IdentityEvent(object owner, IdentityEventArgs e)
		{
		}

		/// <summary>
		/// Takes the CRUD result for a Shopper and ignores its record, operation and success flag.
		/// </summary>
		public void OnCrudComplete(object o, CrudCompleteArgs<Shopper> e)
		{
		}

		public void ServiceStatusChanged(object sender, BLMaintenanceMgr.ServiceStatusEventArgs e)
		{
		}

		public void VesselPresenceEvent(object o, VesselEventArgs e)
		{
		}

		public void HandleSecuritySensorChange(object instance, SecuritySensorArgs e)
		{
		}

		public void HandleSecurityFault(object instance, BLSecuritySensorsMgr.SecurityFaultArgs eventargs)
		{
		}

		public void MapCoilEvent(object o, MapStatusArgs e)
		{
		}

        public void CreditCardEvent(object o, CardEventArgs e)
        {
        }

        public void DropSensorBlocked(int machineID)
        {
        }

        public void CashlessEvent(object o, CashlessEventArgs e)
        {
        }

        #endregion
    }
}
