using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using GARVIDEX.TSV.couponService;
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// The cart every sale goes through. Items are validated through the product manager and their
    /// inventory records are held pending sale until they are vended, removed or the cart is
    /// emptied. Totals are worked out from the items; the Net forms count only what was vended
    /// (NetSubTotalPrice is summed by the vend manager). Sales tax and percentage coupons are in
    /// percent. Surcharges come from the [SurchargeRule] rules SRFlatRate or SRFreeAbove, and SREWasteFee.
    /// </summary>
    public class BLShoppingCart
    {
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly TSVMgr _parent;
        private readonly IProductMgr _pm;
        private readonly List<ISurchargeRule> _rules = new List<ISurchargeRule>();

        public List<ProductRecord> Items = new List<ProductRecord>();
        public readonly ShipOrder ShipOrder = new ShipOrder();

        public CouponData Coupon { get; set; }
        public PaymentMethodEnums PaymentMethod { get; set; }
        public decimal CashBalance { get; set; }
        public decimal NetSubTotalPrice { get; set; }
        public int VendFailCount { get; set; }
        public int? CustomerId { get; set; }
        public string ReceiptEmailAddress { get; set; }
        public string DropShipInfo { get; set; }

        public BLShoppingCart(TSVMgr owner)
        {
            _parent = owner;
            try
            {
                XmlConfigurator.Configure();
                _log.Debug("::BLShoppingCart()");
                _pm = new ProductMgr(owner);
                // One shipping rule: the flat rate, or FreeAbove when shipFreeAbove waives it.
                _rules.Add(string.IsNullOrEmpty(owner.CustomMachineSettings.FetchSettingByKey("shipFreeAbove", null))
                    ? (ISurchargeRule)new SRFlatRate(owner) : new SRFreeAbove(owner));
                _rules.Add(new SREWasteFee(owner));
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::BLShoppingCart[" + ex.Message + "]", ex);
            }
        }

        #region Totals
        private int? _transactionNumber;

        /// <summary>
        /// The sale's number: the notifier's while the sale is reported, then the one the vend
        /// manager hands on before it clears the notifier's, until the cart is emptied.
        /// </summary>
        public int? TransactionNumber
        {
            get { return _parent.Notification.SalesTransactionId ?? _transactionNumber; }
            set { _transactionNumber = value; }
        }

        public decimal SalesTaxRate
        {
            get { return _parent.MachineSettings.SalesTaxRate; }
        }

        public decimal SubTotalPrice
        {
            get { return Items.Sum(i => i.Price); }
        }

        public decimal Discount
        {
            get { return DiscountOn(SubTotalPrice); }
        }

        public decimal SalesTaxAmount
        {
            get { return TaxOn(SubTotalPrice); }
        }

        public decimal TotalPrice
        {
            get { return TotalOn(SubTotalPrice); }
        }

        public decimal NetDiscount
        {
            get { return DiscountOn(NetSubTotalPrice); }
        }

        public decimal NetSalesTaxAmount
        {
            get { return TaxOn(NetSubTotalPrice); }
        }

        public decimal NetTotalPrice
        {
            get { return TotalOn(NetSubTotalPrice); }
        }

        /// <summary>
        /// Every surcharge but the e-waste fee is a shipping fee.
        /// </summary>
        public decimal ShippingAmount
        {
            get { return ApplySurcharges().Where(s => s.RuleName != "EWasteFee").Sum(s => s.Amount); }
        }

        public Surcharge EWasteSurcharge
        {
            get { return ApplySurcharges().FirstOrDefault(s => s.RuleName == "EWasteFee"); }
        }

        /// <summary>
        /// The applied surcharges as XML for the sales transaction, or null when there are none.
        /// </summary>
        public string Surcharges
        {
            get
            {
                var surcharges = ApplySurcharges();
                return surcharges.Any() ? new XElement("Surcharges", surcharges.Select(s => s.AsXElement())).ToString() : null;
            }
        }

        private List<Surcharge> ApplySurcharges()
        {
            return _rules.Select(r => r.Apply(this)).Where(s => s != null).ToList();
        }

        private decimal DiscountOn(decimal subTotal)
        {
            if (Coupon == null) return 0M;
            decimal discount = Convert.ToDecimal(Coupon.Discount);
            if (Coupon.IsDiscountInPercentage) discount = Round(subTotal * discount / 100M);
            return Math.Min(discount, subTotal);
        }

        private decimal TaxOn(decimal subTotal)
        {
            return Round((subTotal - DiscountOn(subTotal)) * SalesTaxRate / 100M);
        }

        private decimal TotalOn(decimal subTotal)
        {
            return subTotal - DiscountOn(subTotal) + TaxOn(subTotal) + ApplySurcharges().Sum(s => s.Amount);
        }

        private static decimal Round(decimal amount)
        {
            return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        }
        #endregion

        #region Items
        public bool HasDropShipItems
        {
            get { return Items.Any(i => i.ShoppingCartItemType == ShoppingCartItemTypes.DROP_SHIP); }
        }

        /// <summary>
        /// True when the whole order is shipped: every line is a drop-ship line.
        /// </summary>
        public bool DropShipOrder
        {
            get { return Items.Any() && Items.All(i => i.ShoppingCartItemType == ShoppingCartItemTypes.DROP_SHIP); }
        }

        /// <summary>
        /// Counts the lines a shopper buys; group headers are not counted.
        /// </summary>
        public int GetItemCount()
        {
            return Items.Count(i => i.ShoppingCartItemType != ShoppingCartItemTypes.GROUP_HEADER);
        }

        public void GetItemCounts(ref int itemCount, ref int dropShipCount)
        {
            dropShipCount = Items.Count(i => i.ShoppingCartItemType == ShoppingCartItemTypes.DROP_SHIP);
            itemCount = GetItemCount() - dropShipCount;
        }

        public int GetQtyOfItemInCart(int productId, ShoppingCartItemTypes itemType)
        {
            return Items.Count(i => i.ProductId == productId && i.ShoppingCartItemType == itemType);
        }

        public ProductValidationResult AddProductByProductCoil(string coil)
        {
            _log.InfoFormat("AddProductByProductCoil({0})", coil);
            return Add(new ProductValidationResult(_parent.Product.ValidateProductByCoil(coil)), ShoppingCartItemTypes.ITEM, 0, -1);
        }

        public ProductValidationResult AddProductByProductSelection(string selection)
        {
            _log.InfoFormat("AddProductByProductSelection({0})", selection);
            return Add(new ProductValidationResult(_parent.Product.ValidateProductByProductSelection(selection)), ShoppingCartItemTypes.ITEM, 0, -1);
        }

        /// <summary>
        /// Adds a product, a drop-ship line (which needs no stock in the machine) or, for a group
        /// record, a header line and its members. groupId is the group the product is added under
        /// (-1 for none); CartGroupItemMax limits the items of a group.
        /// </summary>
        public ProductValidationResult AddProductByProductId(int productId, int insertRef, int groupId, bool dropShip = false)
        {
            _log.InfoFormat("AddProductByProductId({0}, {1}, {2}, {3})", productId, insertRef, groupId, dropShip);
            var pvr = new ProductValidationResult(_parent.Product.ValidateProductByProductId(productId));
            if (dropShip && pvr.Result == ProductValidationResultEnums.OUT_OF_STOCK)
                pvr.Result = ProductValidationResultEnums.AVAILABLE;
            int max;
            if (groupId >= 0 && _parent.MachineSettings.CartGroupItemMax.TryGetValue(groupId.ToString(), out max) && GroupItemCount(groupId.ToString()) >= max)
                pvr.Result = ProductValidationResultEnums.SHOPPING_CART_MAX_ITEM_COUNT_EXCEEDED;
            if (pvr.ProductType == ProductRecordType.PRODUCT_GROUP_RECORD && pvr.Result == ProductValidationResultEnums.AVAILABLE)
                return AddGroup(pvr, insertRef, dropShip);
            return Add(pvr, dropShip ? ShoppingCartItemTypes.DROP_SHIP : ShoppingCartItemTypes.ITEM, insertRef, groupId);
        }

        private ProductValidationResult Add(ProductValidationResult pvr, ShoppingCartItemTypes itemType, int insertRef, int groupId)
        {
            if (pvr.Result == ProductValidationResultEnums.AVAILABLE && GetItemCount() >= _parent.MachineSettings.ShoppingCartMaxItemCount)
                pvr.Result = ProductValidationResultEnums.SHOPPING_CART_MAX_ITEM_COUNT_EXCEEDED;
            else if (pvr.Result == ProductValidationResultEnums.AVAILABLE && SubTotalPrice + pvr.Price > _parent.MachineSettings.ShoppingCartMaxDollarValue)
                pvr.Result = ProductValidationResultEnums.SHOPPING_CART_MAX_VALUE_EXCEEDED;
            if (pvr.Result != ProductValidationResultEnums.AVAILABLE)
            {
                _log.InfoFormat("Product {0} not added: {1}", pvr.ProductId, pvr.Result);
                return pvr;
            }
            var item = new ProductRecord(pvr) { ShoppingCartItemType = itemType, InsertRef = insertRef };
            if (groupId >= 0)
            {
                item.GroupId = groupId;
                item.IsGroupItem = true;
            }
            Items.Add(item);
            MarkPending(item);
            return pvr;
        }

        /// <summary>
        /// The header line costs nothing; its members carry the prices and are vended. If a member
        /// can't be added, the whole group is taken out again.
        /// </summary>
        private ProductValidationResult AddGroup(ProductValidationResult group, int insertRef, bool dropShip)
        {
            int first = Items.Count;
            Items.Add(new ProductRecord(group) { ShoppingCartItemType = ShoppingCartItemTypes.GROUP_HEADER, InsertRef = insertRef, Price = 0M });
            foreach (DataRow member in _pm.FetchProductGroupMembersByGroupId(group.ProductId).Rows)
            {
                int memberId = Convert.ToInt32(member["productID"]);
                for (int n = _pm.FetchProductGroupMemberQty(group.ProductId, memberId); n > 0; n--)
                {
                    var result = AddProductByProductId(memberId, insertRef, group.ProductId, dropShip).Result;
                    if (result == ProductValidationResultEnums.AVAILABLE) continue;
                    while (Items.Count > first) RemoveAt(Items.Count - 1);
                    group.Result = result;
                    return group;
                }
            }
            return group;
        }

        public bool RemoveProductByCoilNo(string coil)
        {
            return RemoveLast(i => i.CoilNumber == coil);
        }

        public bool RemoveProductByProductId(int productId)
        {
            return RemoveLast(i => i.ProductId == productId);
        }

        /// <summary>
        /// Removes the last matching line; a group header takes its members with it.
        /// </summary>
        private bool RemoveLast(Predicate<ProductRecord> match)
        {
            int index = Items.FindLastIndex(match);
            if (index < 0) return false;
            var item = Items[index];
            if (item.ShoppingCartItemType == ShoppingCartItemTypes.GROUP_HEADER)
                for (int i = Items.Count - 1; i > index; i--)
                    if (Items[i].IsGroupItem && Items[i].GroupId == item.GroupId && Items[i].InsertRef == item.InsertRef) RemoveAt(i);
            RemoveAt(index);
            return true;
        }

        private void RemoveAt(int index)
        {
            ClearPending(Items[index]);
            Items.RemoveAt(index);
        }

        private static bool HoldsInventory(ProductRecord item)
        {
            return item.ShoppingCartItemType != ShoppingCartItemTypes.DROP_SHIP && item.InventoryId > 0;
        }

        private void MarkPending(ProductRecord item)
        {
            if (HoldsInventory(item))
                _parent.InventoryControl.MarkInventoryRecordPendingSale(item.ProductId, item.InventoryId);
        }

        /// <summary>
        /// Vended items are already marked sold; the others give their inventory record back.
        /// </summary>
        private void ClearPending(ProductRecord item)
        {
            if (HoldsInventory(item) && item.VendResult != VendResultEnums.SUCCESS && item.VendResult != VendResultEnums.UNKNOWN)
                _parent.InventoryControl.ClearInventoryRecordPendingSale(item.InventoryId);
        }

        /// <summary>
        /// Starts a new sale; cashBalance is the cash credit left in the machine.
        /// </summary>
        public void EmptyCart(decimal cashBalance)
        {
            _log.InfoFormat("EmptyCart({0})", cashBalance);
            foreach (var item in Items) ClearPending(item);
            Items.Clear();
            CashBalance = cashBalance;
            NetSubTotalPrice = 0M;
            VendFailCount = 0;
            PaymentMethod = PaymentMethodEnums.CASH;
            Coupon = null;
            ReceiptEmailAddress = null;
            DropShipInfo = null;
            ShipOrder.Clear();
            TransactionNumber = null;
        }

        /// <summary>
        /// Puts the item on another coil holding the same product in place of the one at cartIndex,
        /// at the price the shopper was given.
        /// </summary>
        public bool ExchangeItemForSameProductOnCoil(int cartIndex, int coil)
        {
            var old = Items[cartIndex];
            var pvr = _parent.Product.ValidateProductByCoil(coil.ToString());
            if (pvr.Result != ProductValidationResultEnums.AVAILABLE || pvr.ProductId != old.ProductId)
                return false;
            var item = new ProductRecord(pvr)
            {
                ShoppingCartItemType = old.ShoppingCartItemType, InsertRef = old.InsertRef, GroupId = old.GroupId,
                IsGroupItem = old.IsGroupItem, Price = old.Price, VendProperties = old.VendProperties
            };
            ClearPending(old);
            Items[cartIndex] = item;
            MarkPending(item);
            return true;
        }

        /// <summary>
        /// Index of the first item still to vend, or -1.
        /// </summary>
        public int GetNextItemToVend(out bool isLastItemForMachine)
        {
            int index = Items.FindIndex(i => i.VendResult == VendResultEnums.VEND_PENDING && i.ShoppingCartItemType != ShoppingCartItemTypes.GROUP_HEADER);
            isLastItemForMachine = index >= 0 && IsLastItemForMachine(index);
            return index;
        }

        /// <summary>
        /// True when no later item is vended from the same machine.
        /// </summary>
        public bool IsLastItemForMachine(int index)
        {
            int machineId = Items[index].MachineId;
            return !Items.Skip(index + 1).Any(i => i.MachineId == machineId
                && i.ShoppingCartItemType != ShoppingCartItemTypes.GROUP_HEADER && i.ShoppingCartItemType != ShoppingCartItemTypes.DROP_SHIP);
        }

        /// <summary>
        /// A product whose attribute MustVend is true or 1 stops the rest of the sale when it fails.
        /// </summary>
        public bool MustVend(ProductRecord prod)
        {
            List<string> values;
            return prod.Attributes != null && prod.Attributes.TryGetValue("MustVend", out values) && values != null
                && values.Any(v => v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sets a vend property of the item added last.
        /// </summary>
        public void SetItemVendProperty(string name, string value)
        {
            Items[Items.Count - 1].VendProperties[name] = value;
        }

        /// <summary>
        /// The groups of CartGroupItemMax that hold their most items.
        /// </summary>
        public IEnumerable<string> FullGroups()
        {
            return _parent.MachineSettings.CartGroupItemMax.Where(g => GroupItemCount(g.Key) >= g.Value).Select(g => g.Key).ToList();
        }

        private int GroupItemCount(string groupId)
        {
            return Items.Count(i => i.IsGroupItem && i.GroupId.ToString() == groupId);
        }

        public void Dump()
        {
            _log.DebugFormat("Cart: {0} lines, subtotal {1}, total {2}, net total {3}", Items.Count, SubTotalPrice, TotalPrice, NetTotalPrice);
            foreach (var item in Items)
                _log.DebugFormat("  {0} product {1} '{2}' machine {3} coil {4} price {5} {6}", item.ShoppingCartItemType,
                    item.ProductId, item.ProductName, item.MachineId, item.CoilNumber, item.Price, item.VendResult);
        }
        #endregion

        #region Ship order
        /// <summary>
        /// Stores the ship order with the shipping fee; a stored order is updated.
        /// </summary>
        public void CommitShipOrder()
        {
            ShipOrder.ShipAmount = ShippingAmount;
            var repository = new ShipOrderRepository_MySql();
            if (ShipOrder.ShipOrderId.HasValue) repository.Update(ShipOrder);
            else repository.Create(ShipOrder);
        }

        public bool ValidateStateZip()
        {
            return new ShipAddress(ShipOrder.Address1, ShipOrder.Address2, ShipOrder.City, ShipOrder.State, ShipOrder.Zip).ValidateZip();
        }
        #endregion
    }
}
