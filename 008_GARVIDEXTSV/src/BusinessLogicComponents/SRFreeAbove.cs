/*
 * Computes a shipping surcharge for carts that contain drop-ship items. A flat shipping amount and
 * an optional free-above threshold are read from custom machine settings once, at construction.
 * Apply keeps only the drop-ship items and totals their prices. It returns a Surcharge with the
 * chosen amount and with those inputs recorded as Params. A null cart, or a cart with no drop-ship
 * items, gets null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents {
  /// <summary>
  /// E.g., Free Shipping Above $100, Shipping only (that is, only drop-ship items count)
  /// </summary>
  [SurchargeRule("FreeAbove")]
  internal class SRFreeAbove : ISurchargeRule {
    private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    private readonly TSVMgr _parent;
    private readonly decimal _shippingAmount;
    private readonly decimal? _shipFreeAbove;

    public SRFreeAbove(TSVMgr parent) {
      log4net.Config.XmlConfigurator.Configure();
      _parent = parent;

      // Defaults to 0.00 when the setting is absent; a value that decimal.Parse rejects throws
      // here, so the rule cannot be built.
      _shippingAmount = decimal.Parse(_parent.CustomMachineSettings.FetchSettingByKey("shippingAmount", "0.00"));

      var strShipFreeAbove = _parent.CustomMachineSettings.FetchSettingByKey("shipFreeAbove", null);
      // A missing or empty setting leaves the threshold null, and Apply then charges zero rather
      // than the flat amount.
      _shipFreeAbove = string.IsNullOrEmpty(strShipFreeAbove) ? (decimal?)null : decimal.Parse(strShipFreeAbove);

      _log.Debug("::SRFreeAbove - free above shipping rule");
    }

    public string RuleName {
      get {
        // Reads the SurchargeRule attribute from the runtime type, so the name is the one given in
        // the attribute on the class.
        var att = (SurchargeRule)Attribute.GetCustomAttribute(this.GetType(), typeof(SurchargeRule));
        return att.RuleName;
      }
    }

    /// <summary>
    /// For sales that include Drop Ship items, this surcharge applies shipping charges for
    /// those items.
    /// </summary>
    public Surcharge Apply(BLShoppingCart cart) {
      if (cart == null)
        return null;

      var shipItems = cart.Items.Where(i => i.ShoppingCartItemType == ShoppingCartItemTypes.DROP_SHIP).ToList();
      if (!shipItems.Any())
        return null;

      var totalShipItemAmount = shipItems.Sum(a => a.Price);
      // Example with shipFreeAbove 100 and shippingAmount 9.95: items totalling 120 cost 0, while
      // items totalling exactly 100 cost 9.95 because the test is strictly greater. When no
      // threshold is set the charge is 0.
      var amount = _shipFreeAbove.HasValue ? (totalShipItemAmount > _shipFreeAbove && _shipFreeAbove.HasValue ? 0 : _shippingAmount) : 0;
      var result = new Surcharge {
        RuleName = RuleName,
        Description = "Shipping Fee",
        Amount = amount,
        Params = new List<Param>{
          new Param{Name ="ShipItemCount", Value = shipItems.Count().ToString()},
          new Param{Name ="ShipItemsAmount", Value = totalShipItemAmount.ToString()},
          new Param{Name ="ShipAmount", Value = _shippingAmount.ToString()},
          new Param{Name ="ShipFreeAbove", Value = _shipFreeAbove.HasValue ? _shipFreeAbove.Value.ToString() : "UNSPECIFIED"},
        }
      };

      return result;
    }
  }
}
