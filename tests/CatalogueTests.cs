/*
 * Exercises TSVMgr's catalogue, stock, pricing, planogram and settings calls against the shared
 * test database. Each test seeds its own products on coils 7xx with Db.SeedProduct, which maps a
 * coil of capacity 10 and stocks it with the given count. The test then builds TSVMgr and checks
 * what its Product, InventoryControl and settings objects return after each change. Raw SQL
 * through Db.Sql adds what seeding does not cover, such as categories, attributes and group
 * products.
 */
using System;
using System.Data;
using System.Linq;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using Xunit;

namespace TSV.Tests
{
    /// <summary>
    /// The catalogue, stock, price, planogram and settings jobs of the GUI and the admin forms,
    /// called on TSVMgr as they call it, on products seeded on coils 7xx.
    /// </summary>
    public class CatalogueTests
    {
        [Fact]
        public void BrowseFindsTheProductByCategoryAttributeCoilAndId()
        {
            // Db.Sql returns each new row's id. The ids build a Drinks parent with a Cola child, a
            // Flavour attribute valued Cherry on one product, and a group product holding two of
            // that product.
            var parent = Db.Sql("INSERT INTO productcategory (categoryName) VALUES ('Drinks')");
            var category = Db.Sql("INSERT INTO productcategory (categoryName, parentCategoryID) VALUES ('Cola', @p)", ("@p", parent));
            var attribute = Db.Sql("INSERT INTO attribute (attributeName) VALUES ('Flavour')");
            var product = Db.SeedProduct("701", 1.50m, 3);
            var plain = Db.SeedProduct("702", 1m, 1);
            Db.Sql("UPDATE product SET productCategoryID = @c WHERE productID = @p", ("@c", category), ("@p", product));
            Db.Sql("INSERT INTO productattribute VALUES (@p, @a, 'Cherry')", ("@p", product), ("@a", attribute));
            var group = Db.Sql("INSERT INTO product (productName, IsGroup) VALUES ('Pair', 1)");
            Db.Sql("INSERT INTO productgroupmember VALUES (@g, @p, 2)", ("@g", group), ("@p", product));
            var tsv = new TSVMgr();

            // With true, the list includes the top-level parent; with false, the child is found by
            // its ParentCategoryId.
            Assert.Contains(tsv.Product.FetchProductCategories(true), c => c.CategoryId == parent);
            Assert.Equal(new[] { category }, tsv.Product.FetchProductCategories(false).Where(c => c.ParentCategoryId == parent).Select(c => c.CategoryId));
            var fetched = tsv.Product.FetchProduct().Single(p => p.ProductId == product);
            Assert.Equal(new[] { "Cherry" }, fetched.Attributes["Flavour"]);
            Assert.Equal(3, fetched.InventoryCount);
            Assert.Equal(product, tsv.Product.FetchProductByProductCategoryId(category).Single().ProductId);
            // The search takes twenty-one fields, with "%" matching anything. The attribute id is
            // looked up by the lower-case name, which the test expects to match Flavour, and only
            // the Cherry product is returned.
            var found = tsv.Product.SearchProduct("%", tsv.Product.FetchAttributeIdByAttributeName("flavour").ToString(), "Cherry",
                "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%");
            Assert.Equal(new[] { product }, found);
            // With every field a wildcard, the product with no category or attribute is still
            // returned.
            Assert.Contains(plain, tsv.Product.SearchProduct("%", "%", "%", "%", "%", "%", "%", "%", "%", "%", "%",
                "%", "%", "%", "%", "%", "%", "%", "%", "%", "%"));
            var byCoil = tsv.Product.ValidateProductByCoil("701");
            Assert.Equal((ProductValidationResultEnums.AVAILABLE, product, 3), (byCoil.Result, byCoil.ProductId, byCoil.InventoryCount));
            Assert.Equal("701", tsv.Product.ValidateProductByProductId(product).CoilNumber);
            // The group needs two of a product that has three in stock, so one group is available:
            // 3 / 2 rounded down.
            Assert.Equal(1, tsv.Product.ValidateProductByProductId(group).InventoryCount);
            Assert.Contains(tsv.Product.FetchCoilProductIdMap().Rows.Cast<DataRow>(), r => (string)r["CoilNumber"] == "701" && (int)r["ProductID"] == product);
            // A coil with nothing mapped gives INVALID_PRODUCT, not OUT_OF_STOCK.
            Assert.Equal(ProductValidationResultEnums.INVALID_PRODUCT, tsv.Product.ValidateProductByCoil("799").Result);
        }

        [Fact]
        public void StockAddedToACoilMakesItsProductAvailableAndRemovedStockUnavailable()
        {
            var product = Db.SeedProduct("711", 2m, 0);
            var tsv = new TSVMgr();
            // Seeded with quantity 0, the coil is mapped but empty.
            Assert.Equal(ProductValidationResultEnums.OUT_OF_STOCK, tsv.Product.ValidateProductByCoil("711").Result);

            // Adds 2 with reason 3, then removes 2 with reason 4, taking the coil from 0 to 2 and
            // back to 0.
            tsv.InventoryControl.AddProductByCoil("711", 2, 3);
            Assert.Equal(ProductValidationResultEnums.AVAILABLE, tsv.Product.ValidateProductByCoil("711").Result);
            tsv.InventoryControl.RemoveProductByCoil("711", 2, 4);
            Assert.Equal(ProductValidationResultEnums.OUT_OF_STOCK, tsv.Product.ValidateProductByCoil("711").Result);

            // FillCoil tops the coil up to the capacity of 10 that SeedProduct mapped, and
            // ZeroOutCoil then empties it.
            tsv.InventoryControl.FillCoil("711", 4);
            Assert.Equal(10, tsv.Product.ValidateProductByCoil("711").InventoryCount);
            tsv.InventoryControl.ZeroOutCoil("711", 4);
            Assert.Equal(0, tsv.Product.ValidateProductByProductId(product).InventoryCount);
            // Maps the same product to coil 771 on machine 7. FillMachine fills only machine 7's
            // coils, so 771 reaches 4 while 711, on machine 1, stays at 0.
            tsv.InventoryControl.MapProductToCoilAndSync(7, 771, product, 4, 0);
            tsv.InventoryControl.FillMachine(7, 4);
            Assert.Equal((0, 4), (tsv.Product.ValidateProductByCoil("711").InventoryCount, tsv.Product.ValidateProductByCoil("771").InventoryCount));
        }

        [Fact]
        public void AdminFormsListAndChangeTheStockOfAMachineWithReasons()
        {
            // Machine settings persist in the shared database, so the finally block sets them back
            // for later tests.
            Db.SetMachineSetting("VMSManaged", "True");
            Db.SetMachineSetting("VMS2", "True");
            try
            {
                Db.SeedProduct("721", 3m, 1);
                var tsv = new TSVMgr();
                // Returns the coil's new quantity: one seeded plus two added.
                Assert.Equal(3, tsv.InventoryControl.AddProductByCoil("721", 2, 3));

                tsv.InventoryControl.AddProductToMachineByCoil(1, "721", 4, 1);
                tsv.InventoryControl.RemoveProductFromMachineByCoil(1, "721", 2, 2);
                // Rows of the merchandising list may be null, so they are skipped before the
                // coil's record is picked.
                var record = tsv.InventoryControl.FetchMerchandisingProductRecordsByMachineId(1)
                    .Where(row => row != null).SelectMany(row => row).Single(r => r.CoilNumber == "721");
                Assert.Equal((5, 3f), (record.Quantity, record.Price));
                tsv.InventoryControl.ZeroOutCoil("721", 4);
                // The change log, oldest first, holds reason, delta and final quantity: +2 to 3,
                // +4 to 7, −2 to 5, then −5 to 0. The test expects no row from seeding.
                var changes = Db.Rows("SELECT reasonCode, qtyDelta, finalQuantity FROM coilqty WHERE coilNumber = @c ORDER BY coilQtyID", ("@c", "721"));
                Assert.Equal(new[] { "3 2 3", "1 4 7", "2 -2 5", "4 -5 0" }, changes.Rows.Cast<DataRow>().Select(r => $"{r[0]} {r[1]} {r[2]}"));
            }
            finally
            {
                Db.SetMachineSetting("VMSManaged", "False");
                Db.SetMachineSetting("VMS2", "False");
            }
        }

        [Fact]
        public void ANewPriceAndAMappedCoilAreWhatTheCatalogueThenReturns()
        {
            var product = Db.SeedProduct("731", 1m, 1);
            var other = Db.SeedProduct("732", 1m, 0);
            var tsv = new TSVMgr();

            // Returns 1 here, and the new price then shows both by coil and in the product list.
            Assert.Equal(1, tsv.Product.SetProductPriceByCoil("731", 2.75m));
            Assert.Equal(2.75m, tsv.Product.ValidateProductByCoil("731").Price);
            Assert.Equal(2.75m, tsv.Product.FetchProduct().Single(p => p.ProductId == product).Price);

            tsv.InventoryControl.MapProductToCoilAndSync(1, 733, other, 8, 0);
            Assert.Equal(other, tsv.Product.ValidateProductByCoil("733").ProductId);
            // Coil 731 already holds a product, so mapping another product to it throws and leaves
            // 731's product as it was.
            Assert.Throws<Exception>(() => tsv.InventoryControl.MapProductToCoilAndSync(1, 731, other, 8, 0));
            Assert.Equal(product, tsv.Product.ValidateProductByCoil("731").ProductId);
        }

        [Fact]
        public void SettingsAndComponentsAreKeptAndListed()
        {
            var tsv = new TSVMgr();

            tsv.CustomMachineSettings.UpdateCustomMachineSettingByKey("catalogueTest", "on");
            Assert.Equal("on", tsv.CustomMachineSettings.FetchSettingByKey("catalogueTest", null));
            // A missing key yields the default passed in.
            Assert.Equal("off", tsv.CustomMachineSettings.FetchSettingByKey("catalogueTestAbsent", "off"));
            Assert.Contains(tsv.CustomMachineSettings.GetAll(), s => s.Item1 == "catalogueTest" && s.Item2 == "on");
            Assert.Contains(tsv.MachineSettings.GetAll(), s => s.Item1 == "VMCPlatform" && s.Item2 == "TestVMC");

            // Registering a name again replaces its version, so one Flash entry remains, at 1.1.
            tsv.ComponentMgr.Register("Flash", "1.0", "today");
            tsv.ComponentMgr.Register("Flash", "1.1", "today");
            Assert.Equal("1.1", tsv.ComponentMgr.Enumerate().Single(c => c["name"] == "Flash")["versionString"]);
        }
    }
}
