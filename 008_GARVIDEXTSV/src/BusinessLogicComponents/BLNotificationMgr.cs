/*
 * Records sales, card transactions, events and stock changes by forwarding each call to a
 * NotificationManager_Mysql created in the constructor, fixing the tender type per method so
 * callers supply only the sale details. The current sales transaction id lives on that object;
 * SalesTransactionId reads and writes it and ResetSalesTransactionId sets it back to null. Card
 * sales pull the last card transaction id from the owner's CreditCard at call time, and stock
 * changes also clear the owner's cached inventory level for the coil.
 */
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Mediator class for notification manager
    /// </summary>
    public class BLNotificationMgr
    {
        #region Variables
        /// <summary>
        /// Instance variable for incapsulated Notification_Manager object
        /// </summary>
        private readonly TSVMgr _parent;

        /// <summary>
        /// instance variable for notification manager class
        /// </summary>
        private readonly NotificationManager_Mysql _notify;

        /// <summary>
        /// Instance variable for logging
        /// </summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        #endregion

        #region Properties
        public int? SalesTransactionId
        {
            get { return _notify.SalesTransactionId; }
            set { _notify.SalesTransactionId = value; }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Public constructor
        /// </summary>
        public BLNotificationMgr(TSVMgr owner)
        {
            log4net.Config.XmlConfigurator.Configure();
            _log.Enter("::BLNotificationMgr()");
            _parent = owner;
            _notify = new NotificationManager_Mysql();         
        }

             /// <summary>
             /// Passes every argument through and returns the notification manager's result
             /// unchanged.
             /// </summary>
             public int AddCardTransaction(VMSTenderType tenderType, string cardNumber, decimal authAmount, bool isApproved, string authTransId)
        {

            _log.Enter("AddCardTransaction()");
            return _notify.AddCardTransaction(tenderType, cardNumber, authAmount, isApproved, authTransId);

        }

        public void AddCardSettleRequest(string authTransId, decimal authAmount, int cardTransactionId)
        {

            _log.Enter("AddCardSettleRequest()");
            _notify.AddCardSettleRequest(authTransId, authAmount, cardTransactionId);

        }

        public void ReportCashSale(int productId, string columnNumber, decimal price, decimal cashReceived,
                                   decimal cashDispensed, string productName)
        {
            _log.Enter("ReportCashSale()");
            //You supply the type and cash received, the rest are either predefined, or generated
            _notify.AddTransaction(productId, System.Int32.Parse(columnNumber), price,
                                   VMSTenderType.CASH, cashReceived, cashDispensed, 0, 1, price, productName);
        }

        public void ReportCcSale(int productId, string columnNumber, decimal price, string productName)
        {
            _log.Enter("ReportCCSale()");
            //You supply the type only, rest are predefined or generated
            _notify.AddTransaction(productId, System.Int32.Parse(columnNumber), price, VMSTenderType.CREDIT_CARD,
                                   0, 0, _parent.CreditCard.LastTsvCreditCardTransactionId, 1, price, productName);
        }


        public void ReportCashSalesTransaction(decimal transAmount, decimal cashReceived, decimal cashDispensed,
            int? couponId, decimal? discountAmount, int? customerId, int? shopperId, string surcharges)
        {
            //You supply the type and cash received, the rest are either predefined, or generated
            _log.Enter("ReportCashSalesTransaction()");
            // Cash sales pass the received and dispensed amounts, with null in the transaction id
            // slot that ReportCcSalesTransaction fills with tranId.
            _notify.AddSalesTransaction(transAmount, VMSTenderType.CASH, cashReceived, cashDispensed, null,
                couponId, discountAmount, customerId, shopperId, surcharges);
        }

        public void ReportCcSalesTransaction(decimal transAmount, int? couponId,
            decimal? discountAmount, int? customerId, int? shopperId, int? tranId, string surcharges)
        {
            //You supply the type only, rest are predefined or generated
            _log.Enter("ReportCCSalesTransaction()");
            // Card sales leave both cash amounts null and pass tranId through.
            _notify.AddSalesTransaction(transAmount, VMSTenderType.CREDIT_CARD, null, null,
                tranId, couponId, discountAmount, customerId, shopperId, surcharges);
        }

        public void AmendCcSalesTransaction(int tranId, decimal transamount, int cardTranId)
        {
            _log.Enter("AmendCcSalesTransaction()");
            _notify.AmendSalesTransaction(tranId, transamount, cardTranId);
        }

        public void ReportDebitCardSalesTransaction(decimal transAmount, int? couponId,
            decimal? discountAmount, int? customerId, int? shopperId, string surcharges)
        {
            //You supply the type only, rest are predefined or generated
            _log.Enter("ReportDebitCardSalesTransaction()");
            // Debit sales pass null for both cash amounts and for the transaction id.
            _notify.AddSalesTransaction(transAmount, VMSTenderType.DEBIT_CARD, null, null, null,
                couponId, discountAmount, customerId, shopperId, surcharges);
        }

        public void ReportSalesTransactionDetail(int productId,
            int? machineColumn, bool isDropShip, decimal price, int qty, 
            string productName, int? shipOrderId)
        {
            _log.Enter("ReportSalesTransactionDetail()");
            _notify.AddSalesTransactionDetail(productId, machineColumn, isDropShip,
                price, qty, productName, shipOrderId);
        }

        public void ReportEvent(VMSEventType eventType, int userId, string exceptionMessage)
        {
            // Logged at Debug with the event type and message before forwarding, so the text shows
            // in the log even if AddEvent throws.
            _log.DebugFormat("ReportEvent({0}): {1}", eventType, exceptionMessage);
            _notify.AddEvent(eventType, userId, exceptionMessage);
        }

        public void AddStockQty(string coilNumber, string productName, int qtyDelta, int quantity, int reasonCode, int userId)
        {
            _log.Enter("AddStockQty()");
            // The stock change is recorded first, then the cached level for that coil is dropped.
            _notify.AddStockQty(coilNumber,productName,qtyDelta,quantity,reasonCode,userId);
            // Clear inventory cache
            try {
                // coilNumber is converted with Convert.ToInt32; if that conversion or the cache
                // call throws, the error is logged and the stock change already recorded stays in
                // place.
                _parent.VendManager.ClearInventoryLevelCache(System.Convert.ToInt32(coilNumber));
            } catch (System.Exception exc){
                _log.Error("Failed to clear inventory level cache", exc);
            }

        }

        public void ResetSalesTransactionId()
        {
            _log.Enter("ResetSalesTransactionID()");
            // Clears the id held on the notification manager, the same value SalesTransactionId
            // exposes.
            _notify.SalesTransactionId = null;
        }

        #endregion
        
    }
}
