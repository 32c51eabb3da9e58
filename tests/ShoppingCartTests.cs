/*
 * Checks the shopping cart's counts, totals, limits and drop-ship rules against products seeded in
 * the database. The constructor writes the state, shipping fee and free-shipping threshold as
 * custom settings before building the TSVMgr, then empties its cart. Dispose empties the cart
 * again, deletes those custom rows and sets the tax rate and the two cart limits back to zero tax,
 * 10 items and 1000 dollars.
 */
using System;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.couponService;
using GARVIDEX.TSV.DatabaseComponents;
using Xunit;

namespace TSV.Tests
{
    /// <summary>
    /// The cart as 009 MainWindow drives it, over products of the database (coils 85x). The
    /// surcharge rules read their custom settings when the cart is made, so these are set first
    /// and removed again with the limits each test changes.
    /// </summary>
    public class ShoppingCartTests : IDisposable
    {
        /// <summary>
        /// Must name every key the constructor writes, or Dispose leaves that row behind.
        /// </summary>
        private static readonly string[] Keys = { "siteState", "shippingAmount", "shipFreeAbove" };
        private readonly TSVMgr _tsv;
        private readonly BLShoppingCart _cart;

        public ShoppingCartTests()
        {
            // State CA matches the CA=6.00 recycling fee; shipping is 5.00 per order and free once
            // the subtotal passes 30.00.
            foreach (var pair in new[] { ("siteState", "CA"), ("shippingAmount", "5.00"), ("shipFreeAbove", "30.00") })
                Db.NonQuery("UpdateCustomMachineSettingByKey", ("in_key", pair.Item1), ("in_value", pair.Item2));
            _tsv = new TSVMgr();
            _cart = _tsv.ShoppingCart;
            _cart.EmptyCart(0M);
        }

        public void Dispose()
        {
            _cart.EmptyCart(0M);
            foreach (var key in Keys)
                Db.Sql("DELETE FROM custommachinesettings WHERE `key` = @key", ("@key", key));
            _tsv.MachineSettings.SalesTaxRate = 0M;
            _tsv.MachineSettings.ShoppingCartMaxItemCount = 10;
            _tsv.MachineSettings.ShoppingCartMaxDollarValue = 1000M;
        }

        [Fact]
        public void CartOfDatabaseProductsGivesCountAndTotals()
        {
            var tv = Db.SeedProduct("851", 20.00M, 3);
            var cable = Db.SeedProduct("852", 10.00M, 3);
            // The return value is used as the new attribute's id in the next insert.
            var attribute = Db.Sql("INSERT INTO attribute (attributeName) VALUES ('RecyclingFee')");
            Db.Sql("INSERT INTO productattribute (productID, attributeID, value) VALUES (@p, @a, 'CA=6.00')", ("@p", tv), ("@a", attribute));
            _tsv.MachineSettings.SalesTaxRate = 8.25M;

            Assert.Equal(ProductValidationResultEnums.AVAILABLE, _cart.AddProductByProductCoil("851").Result);
            Assert.Equal(ProductValidationResultEnums.AVAILABLE, _cart.AddProductByProductId(cable, 1, -1).Result);
            Assert.Equal(ProductValidationResultEnums.AVAILABLE, _cart.AddProductByProductId(cable, 2, -1).Result);
            _cart.Coupon = new CouponData { CouponID = 1, Discount = 10M, IsDiscountInPercentage = true };

            // Subtotal 20 + 10 + 10 = 40.00; the 10 percent coupon takes 4.00; tax is charged on
            // 36.00; the total is 36.00 + 2.97 + 6.00 = 44.97 with no shipping.
            Assert.Equal(3, _cart.GetItemCount());
            Assert.Equal(40.00M, _cart.SubTotalPrice);
            Assert.Equal(4.00M, _cart.Discount);
            Assert.Equal(2.97M, _cart.SalesTaxAmount);          // 8.25 % of 36.00
            Assert.Equal(6.00M, _cart.EWasteSurcharge.Amount);  // CA fee of the one product
            Assert.Equal(0M, _cart.ShippingAmount);
            Assert.Equal(44.97M, _cart.TotalPrice);
        }

        [Fact]
        public void LimitsAndStockRefuseAnItem()
        {
            Db.SeedProduct("853", 20.00M, 1);
            var other = Db.SeedProduct("854", 20.00M, 5);

            Assert.Equal(ProductValidationResultEnums.AVAILABLE, _cart.AddProductByProductCoil("853").Result);
            // With one in stock the second add is refused; removing the first lets it be added
            // again.
            Assert.Equal(ProductValidationResultEnums.OUT_OF_STOCK, _cart.AddProductByProductCoil("853").Result);
            Assert.True(_cart.RemoveProductByCoilNo("853"));
            Assert.Equal(ProductValidationResultEnums.AVAILABLE, _cart.AddProductByProductCoil("853").Result);

            _tsv.MachineSettings.ShoppingCartMaxDollarValue = 50M;
            // 20.00 + 20.00 = 40.00 fits the 50 limit; a third item would make 60.00 and is
            // refused.
            Assert.Equal(ProductValidationResultEnums.AVAILABLE, _cart.AddProductByProductId(other, 1, -1).Result);
            Assert.Equal(ProductValidationResultEnums.SHOPPING_CART_MAX_VALUE_EXCEEDED, _cart.AddProductByProductId(other, 2, -1).Result);

            _tsv.MachineSettings.ShoppingCartMaxItemCount = 2;
            _tsv.MachineSettings.ShoppingCartMaxDollarValue = 1000M;
            // Two items are already in the cart, so a third breaks the limit of 2 and the count
            // stays 2.
            Assert.Equal(ProductValidationResultEnums.SHOPPING_CART_MAX_ITEM_COUNT_EXCEEDED, _cart.AddProductByProductId(other, 3, -1).Result);
            Assert.Equal(2, _cart.GetItemCount());
        }

        [Fact]
        public void DropShipPaysOneShippingFeeUpToShipFreeAboveAndAmountCouponsStopAtTheSubtotal()
        {
            var shipped = Db.SeedProduct("855", 20.00M, 0);

            // Drop-shipped items are accepted with no stock and bring the 5.00 fee.
            Assert.Equal(ProductValidationResultEnums.AVAILABLE, _cart.AddProductByProductId(shipped, 1, -1, true).Result);
            Assert.Equal(5.00M, _cart.ShippingAmount);
            _cart.Coupon = new CouponData { CouponID = 2, Discount = 25M };
            // The 25.00 amount coupon is capped at the 20.00 subtotal, so the total is the
            // shipping alone with the tax rate at zero.
            Assert.Equal(20.00M, _cart.Discount);
            Assert.Equal(5.00M, _cart.TotalPrice);

            Assert.Equal(ProductValidationResultEnums.AVAILABLE, _cart.AddProductByProductId(shipped, 2, -1, true).Result);
            // The subtotal is now 40.00, above 30.00, so shipping drops to zero.
            Assert.Equal(0M, _cart.ShippingAmount);
        }
    }
}
