/*
 * Reads and writes the custom machine settings, key/value rows in MySQL, through stored
 * procedures. Each call takes a fresh open connection from DatabaseMgr.Connection and closes it in
 * finally. Because that connection is taken before each try, a failure to connect reaches the
 * caller. Once connected, FetchCustomMachineSettings, FetchCustomMachineSettingByKey and
 * UpdateCustomMachineSettingByKey log query errors and fall back to a default, whereas GetAll goes
 * through DatabaseMgr.ExecuteSp and lets errors through.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using log4net.Ext.GARVIDEX;
using MySql.Data.MySqlClient;
using System.Linq;

namespace GARVIDEX.TSV.DatabaseComponents
{
  /// <summary>
  /// Access to the custom machine settings.
  /// </summary>
  public static class CustomMachineSettingsMgr
  {
    /// <summary>
    /// Private variables
    /// </summary>

    #region private variables
    static private string _tsvDbCnstr;

    #endregion private variables

      private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

      #region Constructor
      static CustomMachineSettingsMgr()
      {
          // This is read outside the try. Without a MySQLConnectionStr entry the indexer gives
          // null, the property access throws and the class fails to initialize.
          _tsvDbCnstr = ConfigurationManager.ConnectionStrings["MySQLConnectionStr"].ConnectionString;
          try
          {
              log4net.Config.XmlConfigurator.Configure();
              Log.Debug("::CustomMachineSettingsMgr()");
          }
          catch (Exception e)
          {
              Log.Error("Caught Exception in ::CustomMachineSettingsMgr[" + e.Message + "]", e);
          }
      }
      #endregion Constructor

      #region FetchCustomMachineSettings
      /// <summary>
      /// Get the custom machine settings from the database
      /// </summary>
      public static void FetchCustomMachineSettings()
      {
          MySqlConnection Cnstr = DatabaseMgr.Connection;

          try
          {
              MySqlCommand command = new MySqlCommand("FetchCustomMachineSettings", Cnstr);
              command.CommandType = CommandType.StoredProcedure;

              MySqlDataAdapter da = new MySqlDataAdapter(command);

              DataSet ds = new DataSet();
              da.Fill(ds);

              Log.Info("Loading Custom Machine Settings:");

              // Rows are only written to the debug log; nothing is stored or returned. A result
              // with no tables throws inside the try and is logged.
              foreach (DataRow row in ds.Tables[0].Rows)
              {
                  string key = row["key"].ToString();
                  string value = row["value"].ToString();

                  Log.Debug(String.Format("  Key:{0} = {1}", key, value));
              }
          }
          catch (Exception e)
          {
              Log.Error("Caught Exception in FetchCustomMachineSettings [" + e.Message + "]", e);
          }
          finally
          {
              Cnstr.Close();
          }
      }
      #endregion FetchCustomMachineSettings

      /// <summary>
      /// Calls the SP "FetchCustomMachineSettingByKey" and returns the value of the first row,
      /// or the default when no row is found
      /// </summary>
      /// <param name="key"></param>
      /// <returns></returns>
      public static string FetchCustomMachineSettingByKey(string key, string dflt = null)
      {
            MySqlConnection Cnstr = DatabaseMgr.Connection;
            // value starts empty, so a query that throws returns the empty string rather than
            // dflt.
            string value = "";
            Log.Debug(String.Format("  FetchCustomMachineSettingByKey Key:{0}", key));

            try
            {
            MySqlCommand command = new MySqlCommand("FetchCustomMachineSettingByKey", Cnstr);

                command.Parameters.Add("in_key", MySqlDbType.VarChar, 32).Value = key;
                command.CommandType = CommandType.StoredProcedure;

                MySqlDataAdapter da = new MySqlDataAdapter(command);

                DataSet ds = new DataSet();
                da.Fill(ds);

                // dflt is used both when no result set comes back and when the set has no rows,
                // and a null dflt gives the empty string. For example, an unknown key with dflt
                // "5" returns "5".
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows != null && ds.Tables[0].Rows.Count > 0)
                    {
                        value = ds.Tables[0].Rows[0]["value"].ToString();
                    }
                    else
                    {
                        value = dflt ?? "";
                    }
                }
                else
                {
                    value = dflt ?? "";
                }
            }
            catch (Exception e)
            {
                Log.Error("Caught Exception in FetchCustomMachineSettingByKey [" + e.Message + "]", e);
            }
            finally
            {
                // Close is guarded on its own so that an error while closing is logged instead of
                // replacing the value already found.
                try
                {
                    Cnstr.Close();
                }
                catch (Exception e)
                {
                    Log.Error("Caught Exception in FetchCustomMachineSettingByKey DB.Close[" + e.Message + "]", e);
                }
            }
          return value;
      }

      #region UpdateCustomMachineSettingByKey
      /// <summary>
      /// Returns the row count reported by ExecuteNonQuery. When the call throws, the error is
      /// logged and 0 is returned, and the finally closes the connection on both paths.
      /// </summary>
      public static int UpdateCustomMachineSettingByKey(string key, string value)
      {
          int rc = 0;

          MySqlConnection Cnstr = DatabaseMgr.Connection;

          try
          {
              MySqlCommand command = new MySqlCommand("UpdateCustomMachineSettingByKey", Cnstr);
              command.Parameters.Add("in_key", MySqlDbType.VarChar, 32).Value = key;
              command.Parameters.Add("in_value", MySqlDbType.VarChar, 256).Value = value;
              command.CommandType = CommandType.StoredProcedure;

              rc = command.ExecuteNonQuery();
              Log.Info("[" + rc + "] record(s) updated");
                return rc;

          }
          catch (Exception e)
          {
              Log.Error("Caught Exception in FetchCustomMachineSettings [" + e.Message + "]", e);
          }
          finally
          {
              Cnstr.Close();
          }
            return rc;
      }
      #endregion UpdateCustomMachineSettingByKey

        #region GetAll
        /// <summary>
        /// Each row of the first result set becomes a (Key, Value) pair, in result order.
        /// Field&lt;string&gt; gives null for a database NULL, and any failure is rethrown by
        /// ExecuteSp.
        /// </summary>
        public static List<GARVIDEX.TSV.BusinessLogicComponents.Tuple<string, string>> GetAll()
        {
            var settings = new List<GARVIDEX.TSV.BusinessLogicComponents.Tuple<string, string>>();

            DatabaseMgr.ExecuteSp("FetchCustomMachineSettings", null, row =>
            settings.Add(
                        new GARVIDEX.TSV.BusinessLogicComponents.Tuple<string, string>(
                            row.Field<string>("Key"),
                            row.Field<string>("Value"))));
            return settings;
        }
        #endregion GetAll
  }
}
