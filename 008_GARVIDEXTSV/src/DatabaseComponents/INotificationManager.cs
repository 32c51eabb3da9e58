namespace GARVIDEX.TSV.DatabaseComponents
{
    /// <summary>
    /// Writes sales, card and event records to the VMS database.
    /// </summary>
    public interface INotificationManager
    {
        /// <summary>
        /// Sales transaction that later detail records belong to; null when none is set.
        /// </summary>
        int? SalesTransactionId { get; set; }

        /// <summary>
        /// Inserts credit card transaction record into the VMS database.
        /// </summary>
        /// <param name="tenderType">Credit card type. This is of type 'DatabaseComponents.VMSTenderType' enum.</param>
        /// <param name="cardNumber">Credit card number (masked?)</param>
        /// <param name="authAmount">Authorization amount</param>
        /// <param name="isApproved">True or false value indicating approval is approved</param>
        int AddCardTransaction(VMSTenderType tenderType, string cardNumber, decimal authAmount, bool isApproved,
            string authTransId);

        /// <summary>
        /// Add a transaction to VMS after settling credit card 
        /// </summary>
        /// <param name="authTransId">Credit card authorization transaction ID</param>
        /// <param name="authAmount">Amount of the authorization</param>
        /// <param name="cardTransactionId">VMS credit card transaction ID</param>
        void AddCardSettleRequest(string authTransId, decimal authAmount, int cardTransactionId);

        /// <returns>The product transaction ID ('SalesTransactionDetailID')</returns>
        int AddTransaction(
            int productId, int columnNumber, decimal price, VMSTenderType tenderType,
            decimal cashReceived, decimal cashDispensed,
            int cardTransId, int vendMtr, decimal salesMtr, string productName);

        /// <returns>The sales transaction ID ('SalesTransactionID')</returns>
        int AddSalesTransaction(
            decimal transamount,
            VMSTenderType tenderType,
            decimal? cashReceived,
            decimal? cashDispensed,
            int? cardTransId,
            int? couponId,
            decimal? discountAmount,
            int? customerId,
            int? shopperId,
            string surcharges);

        /// <returns><see cref="int"/>The product transaction ID ('SalesTransactionDetailID')</returns>
        int AddSalesTransactionDetail(
            int productId,
            int? machineColumn,
            bool isDropShip,
            decimal price,
            int qty,
            string productName,
            int? shipOrderId);

        /// <summary>
        ///  Insert event details into the VMS database
        /// </summary>
        /// <param name="eventType">Event type <see cref="VMSEventType"></see></param>
        /// <param name="userId">User associated with this event (-1 for diagnostic)</param>
        /// <param name="exceptionMessage">Event message</param>
        int AddEvent(VMSEventType eventType, int userId, string exceptionMessage);

        /// <summary>
        /// qtyDelta is the change and quantity the resulting level; reasonCode takes an
        /// InventoryLevelAdjustmentReason value.
        /// </summary>
        void AddStockQty(string coilNumber, string productName, int qtyDelta, int quantity, int reasonCode, int userId);
    }
}
