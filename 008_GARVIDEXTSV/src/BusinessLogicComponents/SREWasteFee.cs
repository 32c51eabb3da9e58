using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net.Ext.GARVIDEX;
using System;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    #region Business Logic Components Assembly SREWasteFee.cs

    /// <summary>
    /// BusinessLogicComponent: eWaste fee surcharge rule.
    /// 
    /// Adds the recycling fee of each vended item for the site's state.
    /// </summary>
    [SurchargeRule("EWasteFee")]
    internal class SREWasteFee : ISurchargeRule
    {
        /// <summary>
        /// Carry the Parent of this Handler
        /// </summary>
        private readonly TSVMgr _parent;

        /// <summary>
        /// Carry the Site State of this Handler
        /// </summary>
        private readonly string _siteState;

        /// <summary>
        /// <code>
        /// Log object.
        /// </code>
        /// </summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(
            MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// SurchargeRule constructor
        /// <param name="parent">The owning manager.</param>
        /// </summary>
        public SREWasteFee(TSVMgr parent)
        {
            // Configures log4net from the application's XML configuration before this rule writes
            // its first log line.
            log4net.Config.XmlConfigurator.Configure();
            _parent = parent;
            // The site state falls back to "@@" when the setting is missing, so an item's fee
            // entry is matched against that prefix instead.
            _siteState = _parent.CustomMachineSettings.FetchSettingByKey("siteState", "@@");
            _log.Debug("::SREWasteFee - eWaste fee surcharge rule");
        }

        /// <summary>
        /// <code>
        /// Apply
        /// </code>
        /// </summary>
        public Surcharge Apply(BLShoppingCart cart)
        {
            if (cart == null)
                return null;

            // get only non-service items that were vended or may have been vended
            var applicableItems = cart.Items
                .Where(ci => ci.ShoppingCartItemType != ShoppingCartItemTypes.SERVICE)
                .Where(ci => ci.VendResult == VendResultEnums.SUCCESS
                    || ci.VendResult == VendResultEnums.UNKNOWN
                    || ci.VendResult == VendResultEnums.VEND_PENDING)
                .ToList();

            // An empty cart or one with nothing vended yields no surcharge at all, not a
            // zero-amount one.
            if (!applicableItems.Any())
                return null;

            var eWasteFee = new Surcharge
            {
                Description = "eWaste Fee",
                RuleName = "EWasteFee",
                Params = new List<Param>() { new Param() { Name = "SiteState", Value = _siteState } },
                Amount = 0M,
                Lines = new List<Line>()
            };

            foreach (var applicableItem in applicableItems)
            {
                if (applicableItem.Attributes == null || !applicableItem.Attributes.ContainsKey("RecyclingFee"))
                    continue;

                List<string> recyclingFees = applicableItem.Attributes["RecyclingFee"];
                if (recyclingFees == null || !recyclingFees.Any()) // skip if attribute values not avaiable
                    continue;

                // Fee entries are matched by prefix, so the first entry that starts with the state
                // string is used and any later match is ignored.
                string recyclingFeeStr = recyclingFees.FirstOrDefault(s => s.StartsWith(_siteState));
                if (recyclingFeeStr == null) // skip if fee not fond for site location
                    continue;

                // An entry such as "CA=6.00" splits into "CA" and "6.00", and 6.00 is added; an
                // entry without a value after '=' throws on feePair[1].
                string[] feePair = recyclingFeeStr.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // decimal.Parse uses the current culture, so the fee text has to be in that
                // culture's number format or parsing throws.
                decimal recyclingFee = decimal.Parse(feePair[1]);

                eWasteFee.Amount += recyclingFee;
                eWasteFee.Lines.Add(new Line
                {
                    Amount = recyclingFee,
                    ProductId = applicableItem.ProductId
                });

                _log.DebugFormat("eWaste Fee line {0} [ProductID = {1}]", recyclingFee, applicableItem.ProductId);
            }

            // Returns null when no applicable item carried a fee for this state, even if some
            // items were vended.
            return eWasteFee.Lines.Any() ? eWasteFee : null;
        }

        /// <summary>
        /// Carry the RuleName of this Handler
        /// </summary>
        public string RuleName
        {
            get
            {
                // The rule name comes from the SurchargeRule attribute on the class, so renaming
                // it there changes the value this property returns.
                var attrib = (SurchargeRule)GetType().GetCustomAttribute(typeof(SurchargeRule));
                return attrib.RuleName;
            }
        }
    }
    #endregion
}
