using System.Collections.Generic;

namespace GARVIDEX.TSV.BusinessLogicComponents {
    /// <summary>
    /// ShoppingCart object for BL Tier
    /// Hold items using ProductRecord objects...
    /// These items correspond to those available from the database for a particular user/location
    /// </summary>
    public class BLShoppingCartClone {
        /// <summary>
        /// Totals are plain stored values. Nothing here derives them from Items or from the tax
        /// rate.
        /// </summary>
        public decimal SubTotalPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal SalesTaxRate { get; set; }
        public decimal SalesTaxAmount { get; set; }
        public List<ProductRecord> Items = new List<ProductRecord>();
    }
}
