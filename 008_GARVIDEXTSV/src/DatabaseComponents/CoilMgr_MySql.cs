/*
 * Looks up a coil number through the ValidateCoil stored procedure. The first returned row becomes
 * a product name, a price and an AVAILABLE result; when no row comes back, the result is
 * INVALID_COIL.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using MySql.Data.MySqlClient;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.DatabaseComponents
{
  /// <summary>
  /// Validates coils against the database.
  /// </summary>
  public class CoilMgr_MySql : ICoilMgr
  {
      private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Constructor
    /// </summary>
    public CoilMgr_MySql()
    {
      try
      {
        log4net.Config.XmlConfigurator.Configure();
      }
      catch (Exception ex)
      {
          _log.Error("Caught Exception in ::CoilMgr_MySql[" + ex.Message + "]", ex);
      }
    }

    public CoilValidationResult ValidateCoil(string coil)
    {
      CoilValidationResult Result = new CoilValidationResult();
      // The connection is opened outside the try, so a failure to open reaches the caller. Once it
      // is open, the finally closes it whatever the query does.
      MySqlConnection Cnstr = DatabaseMgr.Connection;
      try
      {
	    MySqlCommand command = new MySqlCommand("ValidateCoil", Cnstr);

	    command.Parameters.Add("in_coilNumber", MySqlDbType.VarChar, 64).Value = coil;
	    command.CommandType = CommandType.StoredProcedure;

	    MySqlDataAdapter da = new MySqlDataAdapter();
	    da.SelectCommand = command;

	    DataTable dt = new DataTable();

	    da.Fill(dt);

	    if(dt.Rows.Count > 0)
 	    {
	      Result.ProductName = dt.Rows[0]["productName"].ToString();
	      // Convert.ToDecimal throws on DBNull, which is caught below and leaves Result UNKNOWN
	      // with the product name.
	      Result.Price = Convert.ToDecimal(dt.Rows[0]["price"]);
	      Result.Result = CoilValidationResultEnums.AVAILABLE;
	    }
	   else
	   {
	      Result.Result = CoilValidationResultEnums.INVALID_COIL;
	   }
      }
      catch (Exception ex)
      {
          // Query errors are logged and swallowed, and Result is returned with whatever fields
          // were set before the failure.
          _log.Error("Caught Exception in ValidateCoil [" + ex.Message + "]", ex);
      }
      finally
      {
            Cnstr.Close();
      }
          return Result;
      }
  }
}
