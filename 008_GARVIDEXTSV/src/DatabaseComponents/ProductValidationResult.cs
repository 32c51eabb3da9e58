/*
 * Plain data holders for coil validation results, product validation results and product
 * categories. ProductValidationResult also has a copy constructor that copies every field. The
 * copy gets its own Attributes dictionary and its own lists, so changing the copy's attributes
 * leaves the source unchanged.
 */
using System;
using System.Collections.Generic;

namespace GARVIDEX.TSV.DatabaseComponents {
  public class CoilValidationResult {
    public CoilValidationResultEnums Result;
    public string SerialNumber;
    public decimal Price;
    public string ProductName;

    public CoilValidationResult() { }
  }

  public class ProductValidationResult {
    public ProductValidationResultEnums Result;
    public string SerialNumber;
    public string Sku;
    public decimal Price;
    public string ProductName;
    public string ProductDescription;
    public int MachineId;
    public string CoilNumber;
    public int ProductId;
    public int InventoryId;
    public int InventoryCount;
    public int OfficialCount;
    public bool IsEmpty;
    public int ProductCategoryId;
    public ProductRecordType ProductType;
    public string ProductCategory;
    public string ImagePath;
    public int CoilCapacity; // coil in the model
    public int CoilQty; // coil in the product record
    public string MappedTo;
    public DateTime? SpoiledAsOf;
    public string Selection;
    public DropShipType DropShipType;
    public string Moniker;
    public int? ProductOverrideID;
    public int? MaxLifetimeDays;
    /// <summary>
    /// Starts as an empty dictionary so a new result never has null Attributes; each key maps to a
    /// list of string values.
    /// </summary>
    public Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>();
    public decimal ListPrice;

    public ProductValidationResult() { }

    /// <summary>
    /// Create a new instance by making a deep copy of the instance argument.
    /// </summary>
    /// <param name="pvr"></param>
    public ProductValidationResult(ProductValidationResult pvr) {
      // A null source leaves every field at its default, and Attributes stays the empty dictionary
      // from the field initializer.
      if (pvr == null)
        return;

      Result = pvr.Result;
      SerialNumber = pvr.SerialNumber;
      Sku = pvr.Sku;
      Price = pvr.Price;
      ProductName = pvr.ProductName;
      ProductDescription = pvr.ProductDescription;
      MachineId = pvr.MachineId;
      CoilNumber = pvr.CoilNumber;
      ProductId = pvr.ProductId;
      InventoryId = pvr.InventoryId;
      InventoryCount = pvr.InventoryCount;
      OfficialCount = pvr.OfficialCount;
      IsEmpty = pvr.IsEmpty;
      ProductCategoryId = pvr.ProductCategoryId;
      ProductType = pvr.ProductType;
      ProductCategory = pvr.ProductCategory;
      ImagePath = pvr.ImagePath;
      CoilCapacity = pvr.CoilCapacity;
      CoilQty = pvr.CoilQty;
      MappedTo = pvr.MappedTo;
      SpoiledAsOf = pvr.SpoiledAsOf;
      Selection = pvr.Selection;
      DropShipType = pvr.DropShipType;
      Moniker = pvr.Moniker;
      ProductOverrideID = pvr.ProductOverrideID;
      MaxLifetimeDays = pvr.MaxLifetimeDays;
      ListPrice = pvr.ListPrice;

      // Copy Attributes list
      Attributes = new Dictionary<string, List<string>>();
      if (pvr.Attributes != null) {
        foreach (var item in pvr.Attributes) {
          // Each list is copied, so adding values on one side does not show up on the other. A
          // null list stays null, and the strings themselves are shared because strings are
          // immutable.
          Attributes[item.Key] = item.Value == null ? null : new List<string>(item.Value);
        }
      }
    }
  }

  public class ProductCategory {
    public int CategoryId;
    public int ParentCategoryId;
    public string CategoryName;
    public string CategoryDescription;
    public string ImagePath;
    /// <summary>
    /// Starts as an empty dictionary, as in ProductValidationResult, so a new category has no null
    /// Attributes.
    /// </summary>
    public Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>();
    public ProductCategory() { }
  }
}
