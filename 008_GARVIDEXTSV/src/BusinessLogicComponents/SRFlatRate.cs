/*
 * Surcharge rule that adds one flat shipping fee to any cart holding at least one DROP_SHIP item.
 * The fee is read once from the custom machine setting "shippingAmount".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents {
  [SurchargeRule("FlatRate")]
  internal class SRFlatRate : ISurchargeRule {
    private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly TSVMgr _parent;
    private readonly decimal _shippingAmount;

    public SRFlatRate(TSVMgr parent) {
      XmlConfigurator.Configure();
      _parent = parent;
      // decimal.Parse uses the current culture and throws on a non-numeric setting; a missing
      // setting gives 0.00.
      _shippingAmount = decimal.Parse(_parent.CustomMachineSettings.FetchSettingByKey("shippingAmount", "0.00"));
      _log.Debug("::SRFlatRate - flat rate shipping rule");
    }


    public Surcharge Apply(BLShoppingCart cart) {
      // A null cart, null items or no drop-ship item returns null. Otherwise the fee is the same
      // whatever the item count, e.g. three drop-ship items with 5.00 give one 5.00 surcharge.
      if (cart == null || cart.Items == null || !cart.Items.Any(i => i.ShoppingCartItemType == ShoppingCartItemTypes.DROP_SHIP)) return null;

      return new Surcharge {
        RuleName = "FlatRate",
        Description = "Shipping Fee",
        Amount = _shippingAmount,
        Params = new List<Param>() {
               new Param {Name = "ShipAmount", Value = _shippingAmount.ToString()}
             }
      };

    }

    public string RuleName {
      get {
        // The name is read by reflection from the SurchargeRule attribute on the class, here
        // "FlatRate".
        var rule = (SurchargeRule)Attribute.GetCustomAttribute(GetType(), typeof(SurchargeRule));
        return rule.RuleName;
      }
    }
  }
}
