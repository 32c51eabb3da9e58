/*
 * Holds one product's data for vending. It can be built empty, with the vend result set to
 * pending, or filled from a ProductValidationResult, with group records also taking their product
 * ID as the group ID.
 */
using System.Collections.Generic;
using GARVIDEX.TSV;
using GARVIDEX.TSV.DatabaseComponents;


namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class ProductRecord
    {
        /// <summary>
        /// The default constructor leaves this null. The copy constructor assigns pvr's dictionary
        /// reference, so both objects share the same dictionary.
        /// </summary>
        public Dictionary<string, List<string>> Attributes;

        public ProductRecord()
        {
            VendResult = VendResultEnums.VEND_PENDING;
        }

        /// <summary>
        /// Unlike the default constructor, this does not set VendResult, so VendResult keeps the
        /// default value of VendResultEnums.
        /// </summary>
        public ProductRecord(ProductValidationResult pvr)
        {
            ProductId = pvr.ProductId;
            ProductName = pvr.ProductName;
            ProductDescription = pvr.ProductDescription;
            Price = pvr.Price;
            ListPrice = pvr.ListPrice;
            MachineId = pvr.MachineId;
            CoilNumber = pvr.CoilNumber;
            MaxLifetimeDays = pvr.MaxLifetimeDays;
            InventoryId = pvr.InventoryId;
            Moniker = pvr.Moniker;
            ProductOverrideID = pvr.ProductOverrideID;
            SerialNumber = pvr.SerialNumber;
            Sku = pvr.Sku;
            ProductCategoryId = pvr.ProductCategoryId;
            ProductCategory = pvr.ProductCategory;
            ImagePath = pvr.ImagePath;
            DropShipType = pvr.DropShipType;

            // Only group records get a GroupId, equal to their ProductId; other records keep 0.
            // IsGroupItem and ShoppingCartItemType are not set here.
            if (pvr.ProductType == ProductRecordType.PRODUCT_GROUP_RECORD)
                GroupId = pvr.ProductId;   

            Attributes = pvr.Attributes;

        }


        /// <summary>
        /// Initialized on every instance, whichever constructor runs, so it is never null after
        /// construction.
        /// </summary>
        public Dictionary<string, string> VendProperties = new Dictionary<string, string>();

        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductDescription { get; set; }
        public decimal Price { get; set; }
        public decimal ListPrice { get; set; }
        public int MachineId { get; set; }
        public string CoilNumber { get; set; }
        public int? MaxLifetimeDays { get; set; }
        public int InventoryId { get; set; }
        public string Moniker { get; set; }
        public int? ProductOverrideID { get; set; }
        public string SerialNumber { get; set; }
        public string Sku { get; set; }
        public int ProductCategoryId { get; set; }
        public string ProductCategory { get; set; }
        public string ImagePath { get; set; }
        public DropShipType DropShipType { get; set; }
        public int GroupId { get; set; }
        public ShoppingCartItemTypes ShoppingCartItemType { get; set; }
        public VendResultEnums VendResult { get; set; }
        public bool IsGroupItem { get; set; }
        /// <summary>
        /// Neither constructor sets this; it stays 0 until a caller assigns it.
        /// </summary>
        public int InsertRef { get; set; }      
    }
}
