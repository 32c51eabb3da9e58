/*
 * Records card authorizations and settlements, sales transactions and their detail lines, events
 * and stock quantity changes. Every Add method except AddCardSettleRequest and AddStockQty returns
 * an int. AddCardSettleRequest and AddTransaction both take a card transaction id of that type, so
 * a caller can pass them an id returned by AddCardTransaction. SalesTransactionId is a nullable
 * read-write property held on the manager itself.
 */
namespace GARVIDEX.TSV.DatabaseComponents
{
    public interface INotificationManager
    {
        int? SalesTransactionId { get; set; }

        int AddCardTransaction(VMSTenderType tenderType, string cardNumber, decimal authAmount, bool isApproved, string authTransId);

        void AddCardSettleRequest(string authTransId, decimal authAmount, int cardTransactionId);

        int AddTransaction(int productId, int columnNumber, decimal price, VMSTenderType tenderType, decimal cashReceived, decimal cashDispensed, int cardTransId, int vendMtr, decimal salesMtr, string productName);

        int AddSalesTransaction(decimal transamount, VMSTenderType tenderType, decimal? cashReceived, decimal? cashDispensed, int? cardTransId, int? couponId, decimal? discountAmount, int? customerId, int? shopperId, string surcharges);

        int AddSalesTransactionDetail(int productId, int? machineColumn, bool isDropShip, decimal price, int qty, string productName, int? shipOrderId);

        int AddEvent(VMSEventType eventType, int userId, string exceptionMessage);

        void AddStockQty(string coilNumber, string productName, int qtyDelta, int quantity, int reasonCode, int userId);
    }
}
