/*
 * Writes vending sales, card authorizations, settlement requests, events and stock changes to
 * MySQL, with one named stored procedure per method. Each method takes its connection from
 * DatabaseMgr.Connection, binds typed parameters, runs ExecuteNonQuery, logs the outcome and
 * closes the connection in a finally block. Exceptions raised inside a method's try block are
 * logged rather than rethrown, so callers see the default result of 0 when the database call
 * fails. AddSalesTransaction stores the new sales transaction id in shared instance state, and
 * AddSalesTransactionDetail sends that id as its parent key. Detail rows therefore belong to
 * whichever header was most recently added, or assigned, on the same instance.
 */
using System;
using System.Reflection;
using GARVIDEX.TSV.DatabaseComponents;
using MySql.Data.MySqlClient;
using log4net.Ext.GARVIDEX;
using System.Data.Common;

namespace GARVIDEX.TSV.DatabaseComponents
{
    public class NotificationManager_Mysql : INotificationManager
    {
        #region Private fields
        /// <summary>
        /// The logger is named after the declaring type, which is found through reflection at field
        /// initialization.
        /// </summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the current sales transaction id shared by AddSalesTransaction and
        /// AddSalesTransactionDetail. It starts at -1, so details added before any header is
        /// created are sent with transID -1.
        /// </summary>
        private int? _transId = -1;
        #endregion
        #region Properties
        /// <summary>
        /// Exposes the current header id, so callers can read the id that AddSalesTransaction
        /// created or set it before adding detail rows to another transaction.
        /// </summary>
        public int? SalesTransactionId { get { return _transId; } set { _transId = value; } }
        #endregion
        #region Constructors
        public NotificationManager_Mysql()
        {
            try
            {
                // Loads the log4net configuration when the object is built. A failure is only
                // logged, so construction still succeeds without that configuration.
                log4net.Config.XmlConfigurator.Configure();
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::NotificationManager_Mysql[" + ex.Message + "]", ex);
            }
        }
        #endregion
        #region Public methods

        /// <summary>
        /// Adds a new row to the (out-of-band) persisted card transaction table
        /// </summary>
        /// <param name="tenderType">The card tender type</param>
        /// <param name="cardNumber">The card number</param>
        /// <param name="authAmount">The authorized amount</param>
        /// <param name="isApproved">True if the transaction was authorized</param>
        /// <param name="authTransId">The authorized transaction ID</param>
        /// <returns></returns>
        public int AddCardTransaction(VMSTenderType tenderType, string cardNumber, decimal authAmount, bool isApproved, string authTransId)
        {
            // The value first holds the affected-row count and is then replaced by the card
            // transaction id from the output parameter. The method returns 0 when the command
            // throws.
            int retVal = 0;
            MySqlConnection conn = DatabaseMgr.Connection;
            try
            {
                MySqlCommand cmd = new MySqlCommand("AddCardTransaction", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // The VMSTenderType enum value is assigned directly as the Int32 parameter value.
                cmd.Parameters.Add("tenderTypeID", MySqlDbType.Int32).Value = tenderType;
                cmd.Parameters.Add("cardNumber", MySqlDbType.VarChar, 50).Value = cardNumber;
                cmd.Parameters.Add("authTransAmount", MySqlDbType.Decimal).Value = authAmount;
                cmd.Parameters.Add("isApproved", MySqlDbType.Bit).Value = isApproved;
                cmd.Parameters.Add("authTransactionID", MySqlDbType.VarChar, 200).Value = authTransId;

                // The output parameter receives the id of the new card transaction row. The id
                // read from it is the value that AddCardSettleRequest, AddTransaction and
                // AddSalesTransaction take as cardTransId.
                cmd.Parameters.Add("cardTransID", MySqlDbType.Int32);
                cmd.Parameters["cardTransID"].Direction = System.Data.ParameterDirection.Output;

                retVal = cmd.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
                // The output value can be read only after ExecuteNonQuery has run the procedure.
                object returnValue = cmd.Parameters["cardTransID"].Value;

                retVal = Convert.ToInt32(returnValue);
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in AddCardTransaction [" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Queues settlement of an authorized card transaction, keyed by the authorization id and
        /// the card transaction id. Nothing is returned, so a failure shows only in the log.
        /// </summary>
        public void AddCardSettleRequest(string authTransId, decimal authAmount, int cardTransactionId)
        {
            MySqlConnection conn = DatabaseMgr.Connection;
            try
            {
                MySqlCommand cmd = new MySqlCommand("AddCardSettleReq", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add("authTransactionID", MySqlDbType.VarChar, 200).Value = authTransId;
                cmd.Parameters.Add("transactionAmount", MySqlDbType.Decimal).Value = authAmount;
                cmd.Parameters.Add("cardTransID", MySqlDbType.Int32).Value = cardTransactionId;

                int retVal = cmd.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch(Exception ex)
            {
                _log.Error("Caught Exception in AddCardSettleRequest [" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Inserts one vend record with payment amounts and machine meters. The result is the
        /// affected-row count reported by ExecuteNonQuery, or 0 on failure.
        /// </summary>
        public int AddTransaction(int productId, int columnNumber, decimal price, VMSTenderType tenderType,
            decimal cashReceived, decimal cashDispensed, int cardTransId, int vendMtr, decimal salesMtr, string productName)
        {
            int retVal = 0;
            MySqlConnection conn = DatabaseMgr.Connection;
            try
            {
                MySqlCommand cmd = new MySqlCommand("AddTransaction", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add("productID", MySqlDbType.Int32).Value = productId;
                cmd.Parameters.Add("columnNumber", MySqlDbType.Int32).Value = columnNumber;
                cmd.Parameters.Add("price", MySqlDbType.Decimal).Value = price;
                cmd.Parameters.Add("tenderTypeID", MySqlDbType.Int32).Value = tenderType;
                cmd.Parameters.Add("cashReceived", MySqlDbType.Decimal).Value = cashReceived;
                cmd.Parameters.Add("cashDispensed", MySqlDbType.Decimal).Value = cashDispensed;
                cmd.Parameters.Add("cardTransID", MySqlDbType.Int32).Value = cardTransId;
                cmd.Parameters.Add("vendMtr", MySqlDbType.Int32).Value = vendMtr;
                cmd.Parameters.Add("salesMtr", MySqlDbType.Decimal).Value = salesMtr;
                cmd.Parameters.Add("productName", MySqlDbType.VarChar, 50).Value = productName;

                retVal = cmd.ExecuteNonQuery();
                _log.Info("[" + retVal + "] Transaction record(s) updated");
            }
            catch(Exception ex)
            {
                _log.Error("Caught Exception in AddTransaction [" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }

            return retVal;
        }

        /// <summary>
        /// The nullable arguments let a sale leave out cash, card, coupon, discount, customer or
        /// shopper data.
        /// </summary>
        public int AddSalesTransaction(decimal transamount, VMSTenderType tenderType,
            decimal? cashReceived, decimal? cashDispensed, int? cardTransId, int? couponId, decimal? discountAmount,
            int? customerId, int? shopperId, string surcharges)
        {
            int retVal = 0;
            MySqlConnection conn = DatabaseMgr.Connection;
            try
            {
                MySqlCommand cmd = new MySqlCommand("AddSalesTransaction", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // transID is bound with a null input and is switched to InputOutput further down,
                // so the procedure can write back the id of the new row. The direction is set
                // through the parameter name, so the order of parameters added in between does not
                // matter.
                cmd.Parameters.Add("transID", MySqlDbType.Int32).Value = null;
                cmd.Parameters.Add("transamount", MySqlDbType.Decimal).Value = transamount;
                cmd.Parameters.Add("tenderTypeID", MySqlDbType.Int32).Value = tenderType;
                cmd.Parameters.Add("cashReceived", MySqlDbType.Decimal).Value = cashReceived;
                cmd.Parameters.Add("cashDispensed", MySqlDbType.Decimal).Value = cashDispensed;
                cmd.Parameters.Add("cardTransID", MySqlDbType.Int32).Value = cardTransId;
                cmd.Parameters.Add("couponID", MySqlDbType.Int32).Value = couponId;
                cmd.Parameters.Add("discountAmount", MySqlDbType.Decimal).Value = discountAmount;
                cmd.Parameters["transID"].Direction = System.Data.ParameterDirection.InputOutput;
                cmd.Parameters.Add("customerID", MySqlDbType.Int32).Value = customerId;
                cmd.Parameters.Add("shopperID", MySqlDbType.Int32).Value = shopperId;
                cmd.Parameters.Add("surcharges", MySqlDbType.Text).Value = surcharges;

                // The method returns the affected-row count, not the new id. Callers get the id
                // through SalesTransactionId.
                retVal = cmd.ExecuteNonQuery();
                // _transId is assigned only after the procedure succeeds. If ExecuteNonQuery
                // throws, the previous id stays in place and later detail rows attach to it.
                _transId = Convert.ToInt32(cmd.Parameters["transID"].Value);
                _log.Info(string.Format("Transaction Record ID [{0}] created", _transId));
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in AddSalesTransaction [" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }
           
            return retVal;
        }

        /// <summary>
        /// Changes the amount and the linked card transaction of an existing sale. It uses the
        /// explicit salesTranId argument and does not touch _transId.
        /// </summary>
        public int AmendSalesTransaction(int salesTranId, decimal transamount, int cardTransId)
        {
            int retVal = 0;
            MySqlConnection conn = DatabaseMgr.Connection;
            try
            {
                MySqlCommand cmd = new MySqlCommand("AmendSalesTransaction", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add("salesTransID", MySqlDbType.Int32).Value = salesTranId;
                cmd.Parameters.Add("transamount", MySqlDbType.Decimal).Value = transamount;
                cmd.Parameters.Add("cardTransID", MySqlDbType.Int32).Value = cardTransId;

                retVal = cmd.ExecuteNonQuery();
                _log.InfoFormat("Transaction Record ID [{0}] amended", salesTranId);
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in AmendSalesTransaction [" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }
            return retVal;
        }

        public int AddSalesTransactionDetail(int productId, int? machineColumn, bool isDropShip, decimal price, int qty, string productName, int? shipOrderId)
        {
            int retVal = 0;
            MySqlConnection conn = DatabaseMgr.Connection;
            try
            {
                MySqlCommand cmd = new MySqlCommand("AddSalesTransactionDetail", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // The parent id comes from the instance state set by AddSalesTransaction, not from
                // an argument. Call this method after the header has been created.
                cmd.Parameters.Add("transID", MySqlDbType.Int32).Value = _transId;
                cmd.Parameters.Add("productID", MySqlDbType.Int32).Value = productId;
                cmd.Parameters.Add("machineColumn", MySqlDbType.Int32).Value = machineColumn;
                // The flag is passed as 1 or 0 for the Bit parameter.
                cmd.Parameters.Add("isDropShip", MySqlDbType.Bit).Value = isDropShip ? 1 : 0;
                cmd.Parameters.Add("price", MySqlDbType.Decimal).Value = price;
                cmd.Parameters.Add("qty", MySqlDbType.Int32).Value = qty;
                // productName is declared as VarChar(2048) here. AddTransaction uses VarChar(50)
                // for the same value.
                cmd.Parameters.Add("productName", MySqlDbType.VarChar, 2048).Value = productName;
                cmd.Parameters.Add("shipOrderId", MySqlDbType.Int32).Value = shipOrderId;

                retVal = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in AddSalesTransactionDetail [" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }
            return retVal;
        }

        public int AddEvent(VMSEventType eventType, int userId, string exceptionMessage)
        {
            // Every event call is written to the log at error level before the database insert is
            // tried, whatever the event type.
            _log.ErrorFormat("AddEvent({0}[{1}],{2},{3})", eventType, (int)eventType, userId, exceptionMessage);

            int retVal = 0;
            MySqlConnection conn = DatabaseMgr.Connection;
            try
            {
                MySqlCommand cmd = new MySqlCommand("AddEvent", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add("eventTypeID", MySqlDbType.Int32).Value = eventType;
                cmd.Parameters.Add("userID", MySqlDbType.Int32).Value = userId;
                // Trims the message to fit the 200-character column. For example, a 350-character
                // message is stored as its first 200 characters, and a 120-character message is
                // stored whole. A null message throws inside the try block, so it is logged and
                // the method returns 0.
                cmd.Parameters.Add("exceptionMessage", MySqlDbType.VarChar, 200).Value = exceptionMessage.Substring(0, Math.Min(exceptionMessage.Length, 200));

                retVal = cmd.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch(Exception ex)
            {
                _log.Error("Caught Exception in AddEvent [" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }
            return retVal;
        }


        /// <summary>
        /// Add the quantity of the product to the existing quantity
        /// </summary>
        public void AddStockQty(string coilNumber, string productName, int qtyDelta, int quantity, int reasonCode, int userId)
        {
            MySqlConnection conn = DatabaseMgr.Connection;

            try
            {
                // The stock change is written through the AddCoilQty2 procedure. Nothing is
                // returned, so callers cannot detect a failure except through the log.
                MySqlCommand cmd = new MySqlCommand("AddCoilQty2", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add("CoilNumber", MySqlDbType.VarChar, 3).Value = coilNumber;
                cmd.Parameters.Add("ProductName", MySqlDbType.VarChar, 2048).Value = productName;
                cmd.Parameters.Add("QtyDelta", MySqlDbType.Int32).Value = qtyDelta;
                cmd.Parameters.Add("Quantity", MySqlDbType.Int32).Value = quantity;
                cmd.Parameters.Add("ReasonCode", MySqlDbType.Int32).Value = reasonCode;
                cmd.Parameters.Add("UserID", MySqlDbType.Int32).Value = DBNull.Value;

                int retVal = cmd.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in AddStockQty [" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }
        }
        #endregion
    }
}
