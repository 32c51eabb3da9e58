using System;
using System.Data;
using MySql.Data.MySqlClient;
using Xunit;

// The kiosk keeps its settings in statics and the tests share one database: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSV.Tests
{
    /// <summary>
    /// The test database: the one MySQLConnectionStr names (set by .ci/run), else tsv on this
    /// machine, as the kiosk's App.config names it.
    /// </summary>
    internal static class Db
    {
        internal static readonly string ConnectionString = Environment.GetEnvironmentVariable("MySQLConnectionStr")
            ?? "Server=127.0.0.1;Port=3306;Database=tsv;Uid=tsv;Pwd=tsv";

        internal static MySqlCommand Command(MySqlConnection conn, string sp, (string, object)[] args)
        {
            var cmd = new MySqlCommand(sp, conn) { CommandType = CommandType.StoredProcedure };
            foreach (var a in args) cmd.Parameters.AddWithValue(a.Item1, a.Item2);
            return cmd;
        }

        internal static DataTable Sp(string sp, params (string, object)[] args)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var table = new DataTable();
                new MySqlDataAdapter(Command(conn, sp, args)).Fill(table);
                return table;
            }
        }

        internal static int NonQuery(string sp, params (string, object)[] args)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                return Command(conn, sp, args).ExecuteNonQuery();
            }
        }

        /// <summary>Reads rows; the new SQL of a test takes its values as parameters.</summary>
        internal static DataTable Query(string sql, params (string, object)[] args)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                var cmd = new MySqlCommand(sql, conn);
                foreach (var a in args) cmd.Parameters.AddWithValue(a.Item1, a.Item2);
                var table = new DataTable();
                new MySqlDataAdapter(cmd).Fill(table);
                return table;
            }
        }

        /// <summary>Runs one command; the new SQL of a test takes its values as parameters.</summary>
        internal static int Sql(string sql, params (string, object)[] args)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = new MySqlCommand(sql, conn);
                foreach (var a in args) cmd.Parameters.AddWithValue(a.Item1, a.Item2);
                cmd.ExecuteNonQuery();
                return (int)cmd.LastInsertedId;
            }
        }

        /// <summary>The rows of one query, its values as parameters.</summary>
        internal static DataTable Rows(string sql, params (string, object)[] args)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                var cmd = new MySqlCommand(sql, conn);
                foreach (var a in args) cmd.Parameters.AddWithValue(a.Item1, a.Item2);
                var table = new DataTable();
                new MySqlDataAdapter(cmd).Fill(table);
                return table;
            }
        }

        /// <summary>A machine setting, written as the kiosk reads it at its next start.</summary>
        internal static void SetMachineSetting(string key, string value)
        {
            NonQuery("UpdateMachineSettings", ("in_key", key), ("in_value", value));
        }

        /// <summary>A product in stock on a coil of machine 1 (or another), as the planogram and stock jobs leave it.</summary>
        internal static int SeedProduct(string coil, decimal price, int qty, int machine = 1)
        {
            var product = Sql("INSERT INTO product (productName, price, productCategoryID, IsGroup) VALUES (@name, @price, NULL, 0)",
                ("@name", "Product " + Guid.NewGuid().ToString("N")), ("@price", price));
            int coilId;
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = Command(conn, "ChangePlanogram", new (string, object)[] { ("in_machineID", machine), ("in_coilNumber", coil),
                    ("in_productID", product), ("in_capacity", 10), ("in_selection", DBNull.Value), ("in_userID", 0) });
                cmd.Parameters.Add("@rv", MySqlDbType.Int32).Direction = ParameterDirection.ReturnValue;
                cmd.ExecuteNonQuery();
                coilId = (int)cmd.Parameters["@rv"].Value;
            }
            NonQuery("SyncPlanogram", ("coilID", coilId));
            NonQuery("ZeroInventoryRecordsByCoil", ("in_coilNumber", coil));
            for (var i = 0; i < qty; i++)
                NonQuery("AddProductByCoil", ("in_coilNumber", coil), ("in_serialNumber", "SN" + i));
            Sp("FetchProduct");
            return product;
        }
    }
}
