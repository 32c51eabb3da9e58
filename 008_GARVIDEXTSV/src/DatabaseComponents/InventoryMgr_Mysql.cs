/*
 * Exposes inventory and planogram operations as calls to MySQL stored procedures, one public
 * method per procedure. Each method takes the shared connection from DatabaseMgr.Connection,
 * builds a stored-procedure command with typed, named parameters, runs it, logs the result and
 * closes that connection in a finally block. No method here opens the connection, so each relies
 * on it being usable as DatabaseMgr returns it. Every method except MapProductToCoilAndSync
 * catches and logs failures and returns 0 or the DataSet as it stands, rather than throwing.
 * MapProductToCoilAndSync runs two procedures in one transaction and rethrows after rolling back.
 */
using System;
using System.Data;
using System.Reflection;
using System.Windows.Forms;
using log4net.Ext.GARVIDEX;
using MySql.Data.MySqlClient;

namespace GARVIDEX.TSV.DatabaseComponents
{
    /// <summary>
    /// Implements IInventoryMgr over MySQL. The class holds no state besides the logger, so each
    /// method call stands alone apart from the shared connection it closes on exit.
    /// </summary>
    class InventoryMgr_Mysql : IInventoryMgr
    {
        /// <summary>
        /// The logger is keyed to the declaring type, found by reflection, so its output falls
        /// under this class's logger name.
        /// </summary>
        private readonly IAVTLog _log =
            GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public InventoryMgr_Mysql()
        {
            try
            {
                // XML logging configuration is loaded on every construction. A failure here is
                // only logged, so creating the object never fails because of logging setup.
                log4net.Config.XmlConfigurator.Configure();
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in ::InventoryMgr_Mysql[" + e.Message + "]", e);
            }
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery. It returns 0 both when no row
        /// matched and when the call failed, so a caller cannot tell those cases apart from the
        /// result alone.
        /// </summary>
        public int MarkInventoryRecordSoldByInventoryId(int inventoryId)
        {
            _log.Debug("MarkInventoryRecordSoldByInventoryID(" + inventoryId + ")");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("MarkInventoryRecordSoldByInventoryID", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                // The parameter name must match the stored procedure's parameter name exactly,
                // because the command is bound by name and not by position.
                myCommand.Parameters.Add("in_inventoryID", MySqlDbType.Int32).Value = inventoryId;

                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in MarkInventoryRecordSoldByInventoryID [" + e.Message + "]", e);                
            }

            finally
            {
                // Closing in finally means the shared connection is closed after success and after
                // a caught failure alike. The next caller therefore gets it back from DatabaseMgr
                // in whatever state that supplies.
                myConnection.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Takes no input and runs one procedure that acts on every pending-sale record. Its return
        /// value is the count reported for that single statement batch, or 0 on failure.
        /// </summary>
        public int ClearAllInventoryRecordsPendingSale()
        {
            _log.Debug("ClearAllInventoryRecordsPendingSale()");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("ClearAllInventoryRecordsPendingSale", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in ClearAllInventoryRecordsPendingSale [" + e.Message + "]", e);                
            }

            finally
            {
                myConnection.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Undoes a pending-sale mark for a single inventory id. It pairs with
        /// MarkInventoryRecordPendingSale and has the same return rules.
        /// </summary>
        public int ClearInventoryRecordPendingSale(int inventoryId)
        {
            _log.Debug("ClearInventoryRecordPendingSale(" + inventoryId + ")");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("ClearInventoryRecordPendingSale", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                myCommand.Parameters.Add("in_inventoryID", MySqlDbType.Int32).Value = inventoryId;

                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in ClearInventoryRecordPendingSale [" + e.Message + "]", e);                
            }

            finally
            {
                myConnection.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Marks one inventory id as pending sale. It returns the affected row count, or 0 if the
        /// procedure failed.
        /// </summary>
        public int MarkInventoryRecordPendingSale(int inventoryId)
        {
            _log.Debug("MarkInventoryRecordPendingSale(" + inventoryId + ")");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("MarkInventoryRecordPendingSale", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                myCommand.Parameters.Add("in_inventoryID", MySqlDbType.Int32).Value = inventoryId;

                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in MarkInventoryRecordPendingSale [" + e.Message + "]", e);                
            }

            finally
            {
                myConnection.Close();
            }

            return retVal;
        }

        public int AddProductByCoil(string coilNumber, string serialNumber)
        {
            // The "<NO SERIAL>" text appears only in the log when the serial is null or empty. The
            // parameter below still receives the original value unchanged.
            _log.Debug("AddProductByCoil(" + coilNumber + "," + (string.IsNullOrEmpty(serialNumber) ? "<NO SERIAL>" : serialNumber) + ")");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("AddProductByCoil", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                // Sizes declare parameter lengths of 3 for the coil and 32 for the serial. A
                // three-character coil such as "A12" fits the declared size.
                myCommand.Parameters.Add("in_coilNumber", MySqlDbType.String, 3).Value = coilNumber;
                myCommand.Parameters.Add("in_serialNumber", MySqlDbType.String, 32).Value = serialNumber;

                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in AddProductByCoil [" + e.Message + "]", e);                
            }

            finally
            {
                myConnection.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Machine-scoped form of AddProductByCoil. It differs only in passing in_machineID ahead
        /// of the same coil and serial parameters.
        /// </summary>
        public int AddProductToMachineByCoil(int machineId, string coilNumber, string serialNumber)
        {
            // machineId is not included in this debug line, so log entries from different machines
            // for the same coil look identical.
            _log.Debug("AddProductToMachineByCoil(" + coilNumber + "," + serialNumber + ")");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("AddProductToMachineByCoil", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                myCommand.Parameters.Add("in_machineID", MySqlDbType.Int32).Value = machineId;
                myCommand.Parameters.Add("in_coilNumber", MySqlDbType.String, 3).Value = coilNumber;
                myCommand.Parameters.Add("in_serialNumber", MySqlDbType.String, 32).Value = serialNumber;

                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in AddProductToMachineByCoil [" + e.Message + "]", e);                
            }

            finally
            {
                myConnection.Close();
            }

            return retVal;
        }

        /// <summary>
        /// The public name differs from the procedure it calls, RemoveInventoryRecordsByCoil. The
        /// debug line uses the procedure's name, while the error line uses the method's name.
        /// </summary>
        public int RemoveProductByCoil(string coilNumber, int quantity)
        {
            _log.Debug("RemoveInventoryRecordsByCoil(" + coilNumber + "," + quantity + ")");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("RemoveInventoryRecordsByCoil", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                myCommand.Parameters.Add("in_coilNumber", MySqlDbType.String, 3).Value = coilNumber;
                // The quantity is passed through unchecked, so zero or negative values reach the
                // procedure as given.
                myCommand.Parameters.Add("in_quantity", MySqlDbType.Int32).Value = quantity;

                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in RemoveProductByCoil [" + e.Message + "]", e);                
            }

            finally
            {
                myConnection.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Machine-scoped form of RemoveProductByCoil, calling
        /// RemoveInventoryRecordsFromMachineByCoil with the machine id first.
        /// </summary>
        public int RemoveProductFromMachineByCoil(int machineId, string coilNumber, int quantity)
        {
            _log.Debug("RemoveProductFromMachineByCoil(" + coilNumber + "," + quantity + ")");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("RemoveInventoryRecordsFromMachineByCoil", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                myCommand.Parameters.Add("in_machineID", MySqlDbType.Int32).Value = machineId;
                myCommand.Parameters.Add("in_coilNumber", MySqlDbType.String, 3).Value = coilNumber;
                myCommand.Parameters.Add("in_quantity", MySqlDbType.Int32).Value = quantity;

                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in RemoveProductFromMachineByCoil [" + e.Message + "]", e);                
            }

            finally
            {
                myConnection.Close();
            }

            return retVal;
        }

        public int ZeroProductByCoil(string coilNumber)
        {
            // As in RemoveProductByCoil, the debug text names the stored procedure rather than
            // this method.
            _log.Debug("ZeroInventoryRecordsByCoil(" + coilNumber + ")");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("ZeroInventoryRecordsByCoil", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                myCommand.Parameters.Add("in_coilNumber", MySqlDbType.String, 3).Value = coilNumber;

                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in ZeroProductByCoil [" + e.Message + "]", e);                
            }

            finally
            {
                myConnection.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Runs a parameterless procedure over the whole inventory. It returns the reported row
        /// count, or 0 on failure.
        /// </summary>
        public int ZeroInventory()
        {
            _log.Debug("ZeroInventory()");
            int retVal = 0;
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                var myCommand = new MySqlCommand("ZeroInventory", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };

                retVal = myCommand.ExecuteNonQuery();
                _log.Info("[" + retVal + "] record(s) updated");
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in ZeroInventory [" + e.Message + "]", e);                
            }

            finally
            {
                myConnection.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Reads the procedure's result sets into a new DataSet, with one table per result set. On
        /// failure the exception is logged and the DataSet is returned as it stands at that point,
        /// which may be empty. Callers should check the table count rather than expect an
        /// exception.
        /// </summary>
        public DataSet FetchMerchandisingProductRecordsByMachineId(int machineId)
        {
            var dataSet = new DataSet();
            MySqlConnection myConnection = DatabaseMgr.Connection;

            try
            {
                _log.Debug("FetchMerchandisingProductRecordsByMachineID()");
                var myCommand = new MySqlCommand("FetchMerchandisingProductRecordsByMachineID", myConnection);
                myCommand.Parameters.Add("in_machineID", MySqlDbType.Int32).Value = machineId;
                // The command type is set after the parameters are added. This ordering is fine
                // because nothing runs until Fill executes the command.
                myCommand.CommandType = CommandType.StoredProcedure;
                var myAdapter = new MySqlDataAdapter(myCommand);
                myAdapter.Fill(dataSet);
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in FetchMerchandisingProductRecordsByMachineID(): " + e.Message, e);                
            }

            finally
            {
                myConnection.Close();
            }

            return dataSet;
        }

        /// <summary>
        /// Maps a product to a coil, then syncs the planogram for the coil id that the first
        /// procedure returns, with both calls in one transaction. Unlike the other methods, it
        /// returns nothing and propagates failures to the caller after attempting a rollback.
        /// </summary>
        public void MapProductToCoilAndSync(int machineId, int coilNumber, int productId, int capacity, int userId)
        {
            MySqlConnection myConnection = DatabaseMgr.Connection;
            // Starting as null lets the catch block tell whether a transaction was ever begun
            // before deciding to roll back.
            MySqlTransaction myTransaction = null;

            try
            {
                // Beginning the transaction inside try means a failure here is logged and
                // rethrown. myTransaction stays null in that case, so no rollback is attempted.
                myTransaction = myConnection.BeginTransaction();
                _log.InfoFormat("Calling ChangePlanogram machine"
                    + " in_machineID = {0} in_coilNumber = {1}"
                    + " in_productID = {2} in_capacity = {3} in_selection = {4}"
                    + " in_userID = {5}",
                    machineId, coilNumber, productId, capacity, "DBNull", userId);

                // Each command is given the same transaction, so ChangePlanogram and SyncPlanogram
                // commit or roll back together.
                var commi = new MySqlCommand("ChangePlanogram", myConnection)
                {
                    CommandType = CommandType.StoredProcedure,
                    Transaction = myTransaction
                };

                commi.Parameters.Add("in_machineID", MySqlDbType.Int32).Value = machineId;
                // The integer coil number is bound to a string parameter of size 10. For example,
                // coil 12 is sent as the text "12".
                commi.Parameters.Add("in_coilNumber", MySqlDbType.String, 10).Value = coilNumber;
                commi.Parameters.Add("in_productID", MySqlDbType.Int32).Value = productId;
                commi.Parameters.Add("in_capacity", MySqlDbType.Int32).Value = capacity;
                // The selection is always sent as DBNull, which is why the log line above prints
                // the literal "DBNull" for it.
                commi.Parameters.Add("in_selection", MySqlDbType.String, 5).Value = DBNull.Value;
                commi.Parameters.Add("in_userID", MySqlDbType.Int32).Value = userId;

                // Get the returned value
                var returnValue = commi.Parameters.Add("@rv", MySqlDbType.Int32);
                // Marking this parameter as ReturnValue makes the routine's returned value
                // readable from returnValue.Value once ExecuteNonQuery completes.
                commi.Parameters["@rv"].Direction = ParameterDirection.ReturnValue;

                commi.ExecuteNonQuery();

                _log.InfoFormat("coilID returned as {0}", returnValue.Value);
                // The cast from object throws InvalidCastException if the returned value is DBNull
                // or not a boxed int. That sends control to the catch block, which rolls back the
                // transaction.
                int coilId = (int)returnValue.Value;
                // retVal is used only for the log line below. The method itself returns nothing.
                int retVal = coilId;
                _log.Info("[" + retVal + "] record created or updated");


                var commi1 = new MySqlCommand("SyncPlanogram", myConnection)
                {
                    CommandType = CommandType.StoredProcedure,
                    Transaction = myTransaction
                };

                // This parameter name has no "in_" prefix, unlike every other parameter in the
                // class. It must match SyncPlanogram's own parameter name.
                commi1.Parameters.Add("coilID", MySqlDbType.Int32).Value = coilId;

                commi1.ExecuteNonQuery();

                // The commit is reached only after both procedures succeed, so a failure in
                // SyncPlanogram also undoes ChangePlanogram's change.
                myTransaction.Commit();
            }


            catch (Exception ex)
            {
                _log.Error("Caught Exception in MapProductToCoilAndSync, rolling back [" + ex.Message + "]", ex);                
                // The null check skips rollback when BeginTransaction itself failed.
                if (myTransaction != null)
                {
                    try { myTransaction.Rollback(); }
                    catch (Exception e)
                    {
                        _log.Error("Failed to rollback transaction[" + e.Message + "]", e);
                        // If rollback fails, this rethrows the rollback exception instead of the
                        // original one. The original error then survives only in the log entry
                        // above.
                        throw;
                    }
                }
                // A bare throw rethrows the original exception with its stack trace intact, so the
                // caller sees the real failure.
                throw;
            }

            finally
            {
                // The connection is closed after either commit or rollback. Closing it here also
                // runs when an exception is propagating out of the method.
                myConnection.Close();
            }
        }

    }
}
