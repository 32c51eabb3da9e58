using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace GARVIDEX.Utilities {
	/// <summary>
	/// Description of DBConnection.
	/// </summary>
	public static class DBConnection {
		#region Fields
		/// <summary>
		/// Write-only; it must be set before any call here, since every connection is built from
		/// the current value.
		/// </summary>
		static string _connectionString = "";
		#endregion

		#region Properties
		public static string ConnectionString {
			set { _connectionString = value; }
		}
		#endregion

		/*===========================================================================*/
		/// <summary>
		/// Executes a SELECT statement to the MySQL DB
		/// </summary>
		/// <param name="commandText">the SELECT statement</param>
		/// <returns>a data reader</returns>
		public static IDataReader ExecuteReader(string commandText) {
			MySqlConnection conn = GetNewConnection ();
			// If Open or the command fails, the connection is closed before rethrowing.
			try {
				conn.Open ();
				MySqlCommand command = new MySqlCommand (commandText, conn);
				// CloseConnection ties the connection to the reader, so the caller must dispose
				// the reader to close it.
				return command.ExecuteReader (CommandBehavior.CloseConnection);
			} catch (Exception ex) {
				conn.Close ();
				// Rethrowing keeps only the message; the original type and stack trace are lost.
				throw new Exception(ex.Message);
			}

		}

		/*===========================================================================*/
		/// <summary>
		/// Executes an UPDATE, INSERT or DELETE statement to the MySQL DB
		/// </summary>
		/// <param name="commandText">the UPDATE, INSERT or DELETE statement</param>
		public static void ExecuteNonQuery(string commandText) {
			MySqlConnection conn = GetNewConnection ();
			try {
				conn.Open ();
				MySqlCommand command = new MySqlCommand (commandText, conn);
				command.ExecuteNonQuery ();
			} catch (Exception ex) {
				throw new Exception(ex.Message);
			} finally {
				// The connection is closed on both success and failure.
				conn.Close ();
			}

		}

		/*===========================================================================*/
		/// <summary>
		/// Checks if the application can open a connection to a MySQL DB using the given 
		/// connection string.
		/// </summary>
		/// <returns>true if the connection could be opened, false otherwise</returns>
		public static bool CanConnectToDB() {
			bool returnResult = true;

			try {
				// A new connection is created per call; any exception, including a bad connection
				// string, yields false and a log entry.
				MySqlConnection conn = GetNewConnection ();
				conn.Open ();
				conn.Close ();
			} catch (Exception ex) {
				GARVIDEX.Utilities.Log.WriteToLog (ex);
				returnResult = false;
			}

			return returnResult;
		}

		/*===========================================================================*/
		/// <summary>
		/// Gets a new MySQL connection
		/// </summary>
		/// <returns>a MySQL connection and sets its connection string to the given connection string</returns>
		private static MySqlConnection GetNewConnection() {
			return new MySqlConnection (_connectionString);
		}

	}
}
