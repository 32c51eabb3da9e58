/*
 * Central access to the kiosk's MySQL database. It provides a connection string read once from
 * configuration, a property that opens a new connection on each read, connectivity checks, a wait
 * for the MySQL Windows service and helpers that run stored procedures. Callers own each
 * connection from Connection and must close it. ExecuteSp and ExecuteNonQuerySp close theirs in
 * finally and rethrow failures after logging them, while IsConnected turns every failure into
 * false.
 */
using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;
using System.ServiceProcess;
using System.Linq;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.DatabaseComponents
{
  public static class DatabaseMgr
  {
      private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    #region Constructors
      private static readonly string TsvDbCnstr;
    static DatabaseMgr()
    {
        // Read before logging is set up; a missing MySQLConnectionStr entry throws here and leaves
        // the class unusable.
        TsvDbCnstr = ConfigurationManager.ConnectionStrings["MySQLConnectionStr"].ConnectionString;
        log4net.Config.XmlConfigurator.Configure();
        Log.Info("::DatabaseMgr()");
        Log.Info("Connection: " + WithoutPassword(TsvDbCnstr));
        // Runs once on first use of the class and, on Windows, blocks until the MySQL service is
        // running; other platforms have no service controller.
        if (BusinessLogicComponents.Helpers.IsWindows)
            WaitForMySQL5ToStart();
    }
    #endregion Constructors

    #region Methods

      /// <summary>
      /// Rebuilds the connection string with the password replaced by asterisks so it can be
      /// logged. A string the builder rejects is logged as a fixed placeholder instead.
      /// </summary>
      private static string WithoutPassword(string connStr)
      {
          try
          {
              var builder = new MySqlConnectionStringBuilder(connStr) { Password = "*****" };
              return builder.ConnectionString;
          }
          catch (Exception)
          {
              return "(unparsable connection string)";
          }
      }

      /// <summary>
      /// Open failures are logged and rethrown to the caller, and the failed connection object is
      /// discarded.
      /// </summary>
      public static MySqlConnection Connection
      {
          get
          {
              try
              {
                  var conn = new MySqlConnection(TsvDbCnstr);
                  conn.Open();
                  return conn;
              }
              catch (Exception e)
              {
                  Log.Error("Caught Exception in Connection: " + e.Message, e);
                  throw;
              }
          }
      }

    /// <summary>
    /// Check if we can connect to the database
    /// </summary>
    /// <returns></returns>
    public static bool IsConnected()
    {
        try
        {
            Log.Info("Checking connection to Database");

            // Unlike the static constructor, this waits without checking for Windows. An exception
            // from the wait, like one from the open, yields false.
            WaitForMySQL5ToStart();

            MySqlConnection conn = new MySqlConnection(TsvDbCnstr);
	        conn.Open();
            conn.Close();

            return true;
        }
        catch (Exception e)
        {
            Log.Error("Caught Exception checking connection to database: " + e.Message);	
            return false;
        }
    }

        /// <summary>
        /// Check if we can connect to the database
        /// </summary>
        /// <returns></returns>
        public static bool IsConnected(string connStr)
        {
            // Works like IsConnected() but opens connStr instead of the configured string.
            try
            {
                Log.Info("Checking connection to Database");

                WaitForMySQL5ToStart();

                MySqlConnection conn = new MySqlConnection(connStr);
                conn.Open();
                conn.Close();

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Caught Exception checking connection to database: " + e.Message);
                return false;
            }
        }

    /// <summary>
    /// Delay loop, waiting for the mysql5 server to start
    /// </summary>
    public static void WaitForMySQL5ToStart()
    {
        Log.Debug("WaitForMySQL5ToStart()");
        var mySqlSc = new ServiceController();

        // The service name comes from the mysql5ServiceName app setting; without that setting the
        // indexer gives null and ToString throws.
        var mysql5Name = ConfigurationManager.AppSettings["mysql5ServiceName"].ToString(CultureInfo.InvariantCulture);
        Log.Info("Waiting for MySql service [" + mysql5Name + "]");

        //We need to wait for the MySql5 service to start
        mySqlSc.ServiceName = mysql5Name;
        // WaitForStatus has no timeout, so this blocks until the service is running. Status throws
        // InvalidOperationException when no service has that name.
        if (mySqlSc.Status != ServiceControllerStatus.Running)
            mySqlSc.WaitForStatus(ServiceControllerStatus.Running);

        Log.Info("MySql service [" + mysql5Name + "] is running");
    }

    #endregion Methods
      /// <summary>
      /// Runs a stored procedure, lets setParameters fill its parameters when given, and calls row
      /// once per row of the first result set, in order. row may be null; when it isn't, the
      /// procedure must return at least one result set because Tables[0] is read. The connection is
      /// opened before the try, so an open failure is thrown from Connection. Other failures are
      /// logged here and rethrown, and the connection is closed either way.
      /// </summary>
      public static void ExecuteSp(string sp, 
          Action<MySqlParameterCollection> setParameters, 
          Action<DataRow> row)
      {
          MySqlConnection Cnstr = Connection;
          try
          {
              Log.Debug("Calling sp " + sp);

              var command = new MySqlCommand(sp, Cnstr);
              command.CommandType = CommandType.StoredProcedure;
              if (setParameters != null)
                  setParameters(command.Parameters);

              var da = new MySqlDataAdapter() { SelectCommand = command };
              var ds = new DataSet();
              da.Fill(ds);

              if (row != null)
              {
                  foreach (DataRow r in ds.Tables[0].AsEnumerable())
                      row(r);
              }

          }
          catch (Exception ex)
          {
              Log.Error("Failure executing sp " + sp, ex);
              throw;
          }
          finally
          {
              Cnstr.Close();
          }
          // Reached only on success, because the catch rethrows.
          Log.Debug("Completed " + sp);
      }

      /// <summary>
      /// Call a stored procedure that returns no rows, returns the affected count
      /// </summary>
      /// <param name="sp">name of the sp</param>
      /// <param name="setParameters">sets the sp parameters, may be null</param>
      /// <returns></returns>
      public static int ExecuteNonQuerySp
          (string sp, Action<MySqlParameterCollection> setParameters)
      {
          int rc;

          MySqlConnection cnstr = Connection;
          try
          {
              Log.Debug("Calling sp " + sp);

              var command = new MySqlCommand(sp, cnstr);
              command.CommandType = CommandType.StoredProcedure;
              if (setParameters != null)
                  setParameters(command.Parameters);
              // The number of affected rows from ExecuteNonQuery is returned. On failure the error
              // is logged, the connection is closed and the exception goes on to the caller.
              rc = command.ExecuteNonQuery();
          }
          catch (Exception ex)
          {
              Log.Error("Failure executing \"non-query\" sp " + sp, ex);
              throw;
          }
          finally
          {
              cnstr.Close();
          }
          Log.Debug("Completed " + sp);
          return rc;
      }
    }
}
