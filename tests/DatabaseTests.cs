/*
 * Calls the stored procedures and functions through MySql.Data. Db's Sp returns result sets,
 * NonQuery returns affected-row counts, Sql returns inserted ids, and Command builds commands
 * whose parameter directions are set by hand. Test rows are inserted straight into the tables and
 * then read back through the procedures the DB managers call, so a test fails when a procedure's
 * name, parameter names or result columns differ from what the kiosk passes and reads. Names made
 * from a Guid or from clock ticks keep each run's rows apart from rows left by earlier runs.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;
using static TSV.Tests.Db;

namespace TSV.Tests
{
    /// <summary>
    /// The schema made by 006's migrations answers the procedure calls of the kiosk's DB managers.
    /// The database is the one MySQLConnectionStr names (set by .ci/run), else tsv on this machine.
    /// </summary>
    public class DatabaseTests
    {
        [Fact]
        public void SettingsAreSeededAndKept()
        {
            var settings = Sp("FetchMachineSettings").AsEnumerable();
            Assert.Equal("TestVMC", settings.Single(r => r.Field<string>("key") == "VMCPlatform").Field<string>("value"));
            // The seed data holds exactly one machine.
            Assert.Equal(1, Convert.ToInt32(Sp("FetchSystemMachineCount").Rows[0]["Count"]));

            // NonQuery returns the affected-row count, so a write that matched no key would give
            // 0.
            Assert.True(NonQuery("UpdateMachineSettings", ("in_key", "FreeVend"), ("in_value", "true")) > 0);
            Assert.Equal("true", Sp("FetchMachineSettingByKey", ("in_key", "FreeVend")).Rows[0]["value"]);

            // A key the kiosk writes first (heartbeatTimer) is added, then replaced.
            var stamp = DateTime.Now.Ticks.ToString();
            // Writing old first makes sure the key exists, so the second call goes through the
            // replace path. The tick stamp differs on every run, so a value left by an earlier run
            // cannot satisfy the reads.
            NonQuery("UpdateCustomMachineSettingByKey", ("in_key", "heartbeatTimer"), ("in_value", "old"));
            Assert.True(NonQuery("UpdateCustomMachineSettingByKey", ("in_key", "heartbeatTimer"), ("in_value", stamp)) > 0);
            Assert.Equal(stamp, Sp("FetchCustomMachineSettingByKey", ("in_key", "heartbeatTimer")).Rows[0]["value"]);
            // The list procedure names its columns Key and Value, while the by-key procedure
            // returns value in lower case.
            Assert.Contains(Sp("FetchCustomMachineSettings").AsEnumerable(), r => (string)r["Key"] == "heartbeatTimer" && (string)r["Value"] == stamp);
        }

        [Fact]
        public void PlanogramStockFeedsProductLookups()
        {
            // The Guid suffix makes the product name unique, which lets the search at the end
            // expect this one product and no other.
            var name = "Widget " + Guid.NewGuid().ToString("N");
            var category = Sql("INSERT INTO productcategory (categoryName) VALUES (@name)", ("@name", "Tools"));
            var product = Sql("INSERT INTO product (productName, price, productCategoryID, IsGroup) VALUES (@name, @price, @cat, 0)",
                ("@name", name), ("@price", 2.5m), ("@cat", category));
            var attribute = Sql("INSERT INTO attribute (attributeName) VALUES (@name)", ("@name", "Colour"));
            Sql("INSERT INTO productattribute (productID, attributeID, value) VALUES (@p, @a, @v)", ("@p", product), ("@a", attribute), ("@v", "Red"));

            // InventoryMgr_Mysql.MapProductToCoilAndSync: the function returns the coil's id, the same one on a remap.
            int coilId = 0;
            // On the first pass i is 0 and the id is only recorded. On the second pass the
            // returned id must equal it.
            for (var i = 0; i < 2; i++)
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    conn.Open();
                    var cmd = Command(conn, "ChangePlanogram", new (string, object)[] { ("in_machineID", 1), ("in_coilNumber", "7"),
                        ("in_productID", product), ("in_capacity", 5), ("in_selection", DBNull.Value), ("in_userID", 0) });
                    // A stored function hands back its result through a ReturnValue parameter, not
                    // through a result set.
                    cmd.Parameters.Add("@rv", MySqlDbType.Int32).Direction = ParameterDirection.ReturnValue;
                    cmd.ExecuteNonQuery();
                    Assert.True(i == 0 || coilId == (int)cmd.Parameters["@rv"].Value);
                    coilId = (int)cmd.Parameters["@rv"].Value;
                }
            // SyncPlanogram takes the coil id, not the coil number, and changes one row.
            Assert.Equal(1, NonQuery("SyncPlanogram", ("coilID", coilId)));

            // Coil 7 is cleared first because SaleIsRecordedAndQueuedForSync also writes coil 7.
            // After that, each of the two adds contributes one item, which gives the count of 2
            // checked below.
            NonQuery("ZeroInventoryRecordsByCoil", ("in_coilNumber", "7"));
            Assert.Equal(1, NonQuery("AddProductByCoil", ("in_coilNumber", "7"), ("in_serialNumber", "SN1")));
            Assert.Equal(1, NonQuery("AddProductToMachineByCoil", ("in_machineID", 1), ("in_coilNumber", "7"), ("in_serialNumber", "SN2")));

            // FetchProduct, which the kiosk runs first, fills effectiveproduct that the lookups read.
            Assert.Contains(Sp("FetchProduct").AsEnumerable(), r => r.Field<int>("ProductID") == product);
            var valid = Sp("ValidateProductByProductID", ("in_productID", product), ("in_higherFirst", true)).Rows[0];
            Assert.Equal(1, Convert.ToInt32(valid["Valid"]));
            Assert.Equal(product, valid.Field<int>("ProductID"));
            Assert.Equal(("7", 2), ((string)valid["CoilNumber"], (int)valid["InventoryCount"]));

            // A pending sale leaves stock; a sold item leaves the coil.
            var inventoryId = Convert.ToInt32(Sp("ValidateProductByCoil", ("in_coilNumber", "7")).Rows[0]["InventoryID"]);
            // Marking one record pending lowers the available count from 2 to 1. After that record
            // is sold and the pending marks are cleared, the merchandising quantity stays at 1, so
            // the sold item does not come back.
            Assert.Equal(1, NonQuery("MarkInventoryRecordPendingSale", ("in_inventoryID", inventoryId)));
            Assert.Equal(1, Convert.ToInt32(Sp("ValidateProductByCoil", ("in_coilNumber", "7")).Rows[0]["InventoryCount"]));
            Assert.Equal(1, NonQuery("MarkInventoryRecordSoldByInventoryID", ("in_inventoryID", inventoryId)));
            NonQuery("ClearAllInventoryRecordsPendingSale");
            var merchandising = Sp("FetchMerchandisingProductRecordsByMachineID", ("in_machineID", 1)).AsEnumerable()
                .Single(r => Convert.ToInt32(r["ProductID"]) == product);
            Assert.Equal(("7", 1), ((string)merchandising["CoilNumber"], Convert.ToInt32(merchandising["Qty"])));

            Assert.Contains(Sp("FetchCoilProductIDMap").AsEnumerable(), r => r.Field<int>("ProductID") == product && r.Field<string>("CoilNumber") == "7");
            Assert.Contains(Sp("FetchProductCategories").AsEnumerable(), r => r.Field<int>("productCategoryID") == category);
            // viewCoils needs lower_case_table_names=1; SearchProduct answers within the 30 s timeout only with optimizer_search_depth=0.
            Assert.Empty(Sp("ValidateProductBySelection", ("in_selection", "none")).AsEnumerable().Where(r => !r.IsNull("ProductID")));
            // The search takes the name pattern plus ten key and value pairs. Key 1 is this
            // attribute's id as a string, keys 2 to 10 are % wildcards, and every value is Red.
            var search = new (string, object)[] { ("in_productNameSearchString", name) }
                .Concat(Enumerable.Range(1, 10).SelectMany(k => new (string, object)[] { ("in_key" + k, k == 1 ? attribute.ToString() : "%"), ("in_value" + k, "Red") })).ToArray();
            Assert.Equal(new[] { product }, Sp("SearchProduct", search).AsEnumerable().Select(r => Convert.ToInt32(r["ProductID"])));
        }

        [Fact]
        public void MerchandisingRecordsComeOneTrayAtATime()
        {
            // The five coils on machine 9 spread over trays 1 to 3, since the tens digit is the
            // tray.
            foreach (var coil in new[] { "11", "12", "21", "22", "31" }) SeedProduct(coil, 1m, 1, 9);
            var rows = new GARVIDEX.TSV.BusinessLogicComponents.TSVMgr().InventoryControl.FetchMerchandisingProductRecordsByMachineId(9);
            // The result has ten entries here, one per tray, and a tray with none of the seeded
            // coils is null. So 11 and 12 share the first entry, 21 and 22 the second, and 31
            // stands alone in the third.
            Assert.Equal(new[] { "11 12", "21 22", "31", null, null, null, null, null, null, null },
                rows.Select(r => r == null ? null : string.Join(" ", r.Select(m => m.CoilNumber))));
        }

        [Fact]
        public void SaleIsRecordedAndQueuedForSync()
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var card = Command(conn, "AddCardTransaction", new (string, object)[] { ("tenderTypeID", 2), ("cardNumber", "1234"),
                    ("authTransAmount", 3.5m), ("isApproved", true), ("authTransactionID", "AUTH-1") });
                // cardTransID is an output parameter that the procedure fills with the new card
                // transaction's id. The sale and the settlement request below both refer to that
                // id.
                card.Parameters.Add("cardTransID", MySqlDbType.Int32).Direction = ParameterDirection.Output;
                card.ExecuteNonQuery();
                var cardTransId = Convert.ToInt32(card.Parameters["cardTransID"].Value);
                Assert.True(cardTransId > 0);

                var sale = Command(conn, "AddSalesTransaction", new (string, object)[] { ("transID", null), ("transamount", 3.5m),
                    ("tenderTypeID", 2), ("cashReceived", null), ("cashDispensed", null), ("cardTransID", cardTransId), ("couponID", null),
                    ("discountAmount", null), ("customerID", null), ("shopperID", null), ("surcharges", "") });
                // transID goes in as null and comes back holding the new sale's id, which is why
                // its direction is changed to InputOutput after Command has added it.
                sale.Parameters["transID"].Direction = ParameterDirection.InputOutput;
                sale.ExecuteNonQuery();
                var transId = Convert.ToInt32(sale.Parameters["transID"].Value);

                // Each write is checked by its affected-row count. AddEvent and AddCoilQty2 only
                // need to touch some rows.
                Assert.Equal(1, NonQuery("AddSalesTransactionDetail", ("transID", transId), ("productID", 1), ("machineColumn", 7),
                    ("isDropShip", 0), ("price", 3.5m), ("qty", 1), ("productName", "Widget"), ("shipOrderId", null)));
                Assert.Equal(1, NonQuery("AddCardSettleReq", ("authTransactionID", "AUTH-1"), ("transactionAmount", 3.5m), ("cardTransID", cardTransId)));
                Assert.True(0 < NonQuery("AddEvent", ("eventTypeID", 4001), ("userID", 0), ("exceptionMessage", "declined")));
                Assert.True(0 < NonQuery("AddCoilQty2", ("CoilNumber", "7"), ("ProductName", "Widget"), ("QtyDelta", -1), ("Quantity", 4),
                    ("ReasonCode", 1), ("UserID", null)));
                Assert.Equal(1, NonQuery("AddTransaction", ("productID", 1), ("columnNumber", 7), ("price", 3.5m), ("tenderTypeID", 1),
                    ("cashReceived", 5m), ("cashDispensed", 1.5m), ("cardTransID", 0), ("vendMtr", 1), ("salesMtr", 3.5m), ("productName", "Widget")));

                // Recording the sale queues it for sync, so viewsynctodo must list this sale once
                // under record type 2. MySQL returns COUNT(*) as a long, hence 1L.
                var queued = new MySqlCommand("SELECT COUNT(*) FROM viewsynctodo WHERE RecordTypeID = 2 AND RecordID = @id", conn);
                queued.Parameters.AddWithValue("@id", transId);
                Assert.Equal(1L, queued.ExecuteScalar());
            }
        }
    }
}
