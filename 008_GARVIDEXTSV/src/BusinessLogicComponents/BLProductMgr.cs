using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using System.Web;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLProductMgr
    {
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IProductMgr _pm;
        private readonly TSVMgr _parent;

        private readonly Dictionary<string, ProductValidationResult> _productByCoilCache = new Dictionary<string, ProductValidationResult>();
        private readonly Dictionary<int, ProductValidationResult> _productByProductIDCache = new Dictionary<int, ProductValidationResult>();
        private readonly Dictionary<int, string> _productAttributes;

        public BLProductMgr(TSVMgr owner)
        {
            XmlConfigurator.Configure();
            _log.Debug("::BLProductMgr()");
            _parent = owner;
            _pm = new ProductMgr(_parent);
            _productAttributes = _pm.FetchAttributes();
        }

        /// <summary>
        /// This validation is used by the admin functions
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        public ProductValidationResult ValidateProductByProductId(int productId)
        {
            _log.InfoFormat("ValidateProductByProductId #{0}", productId);
            // The cache is used only when the machine setting CacheValidateProduct is on. A cached
            // entry keeps its counts until it is uncached or adjusted by the pend calls.
            if (_parent.MachineSettings.CacheValidateProduct && _productByProductIDCache.ContainsKey(productId))
            {
                _log.InfoFormat("Validated ProductID {0} from cache", productId);
                return _productByProductIDCache[productId];
            }
            else
            {
                // This lookup sits outside the try, so a failure here reaches the caller. Failures
                // in the image or group steps below are only logged, and the record comes back
                // without being cached.
                ProductValidationResult vprod = _pm.ValidateProductByProductId(productId);
                try
                {
                    vprod.ImagePath = GetProductImagePathByProductId(vprod.ProductId);
                    //if this is a group, override with group inventory
                    if (vprod.ProductType == ProductRecordType.PRODUCT_GROUP_RECORD)
                    {
                        // A group record's own count is replaced by how many whole bundles its
                        // members can make.
                        vprod = FetchProductGroupRecord(vprod);
                    }
                    //put in cache as well
                    _productByProductIDCache[productId] = vprod;
                }
                catch (Exception e)
                {
                    _log.Error("Caught Exception in ValidateProductByProductID(): " + e.Message, e);
                }
                return vprod;
            }
        }
        /// <summary>
        /// Clears the product by coil cache.
        /// </summary>
        public void ClearProductByCoilCache()
        {
            _productByCoilCache.Clear();
        }
        /// <summary>
        /// Uncaches the product by coil.
        /// </summary>
        /// <param name="coil">The coil.</param>
        public void UncacheProductByCoil(string coil)
        {
            if (_productByCoilCache.ContainsKey(coil))
                _productByCoilCache.Remove(coil);
        }
        /// <summary>
        /// Clears the product by product ID cache.
        /// </summary>
        public void ClearProductByProductIDCache()
        {
            _productByProductIDCache.Clear();
        }
        /// <summary>
        /// Reverses one unit for a pending sale. Both counts stop at zero. The inventory count only
        /// changes when the record is not empty, but Result is always derived again.
        /// </summary>
        private void DownInventory(ProductValidationResult vprod)
        {
            _log.InfoFormat("Enter DownInventory coil={0}", vprod.CoilNumber);
            // Machines whose inventory is unmanaged keep their counts as they are.
            if (_parent.VendManager.Vmc.UnmanagedInventory(vprod.MachineId))
            {
                _log.Debug("No inventory down correction, unmanaged inventory");
                return;
            }
            vprod.OfficialCount = Math.Max(0, vprod.OfficialCount - 1);
            if (!vprod.IsEmpty)
                vprod.InventoryCount = Math.Max(0, vprod.InventoryCount - 1);

            vprod.Result = vprod.InventoryCount > 0 ? ProductValidationResultEnums.AVAILABLE : ProductValidationResultEnums.OUT_OF_STOCK;
        }
        private void UpInventory(ProductValidationResult vprod)
        {
            _log.InfoFormat("Enter UpInventory coil={0}", vprod.CoilNumber);
            if (_parent.VendManager.Vmc.UnmanagedInventory(vprod.MachineId))
            {
                _log.Debug("No inventory up correction, unmanaged inventory");
                return;
            }
            // Unlike the down path there is no upper clamp. Pend and unpend calls must pair up, or
            // the counts drift away from the real stock.
            vprod.OfficialCount++;
            if (!vprod.IsEmpty)
                vprod.InventoryCount++;

            vprod.Result = vprod.InventoryCount > 0 ? ProductValidationResultEnums.AVAILABLE : ProductValidationResultEnums.OUT_OF_STOCK;
        }
        /// <summary>
        /// Adjusts every cached coil entry for the product plus its id entry. Coil entries and the
        /// id entry are separate objects, so each one is decremented on its own.
        /// </summary>
        public void AdviseInventoryPended(int productID)
        {
            // pend down
            foreach (
                ProductValidationResult productValidationResult in
                    _productByCoilCache.Values.Where(pvr => pvr.ProductId == productID))
                DownInventory(productValidationResult);
            if (_productByProductIDCache.ContainsKey(productID))
                DownInventory(_productByProductIDCache[productID]);

        }
        public void AdviseInventoryUnpended(int productID)
        {
            // pend up
            foreach (
                ProductValidationResult productValidationResult in
                    _productByCoilCache.Values.Where(pvr => pvr.ProductId == productID))
                UpInventory(productValidationResult);
            if (_productByProductIDCache.ContainsKey(productID))
                UpInventory(_productByProductIDCache[productID]);
        }

        /// <summary>
        /// Removes the specified productID from the product cache
        /// </summary>
        /// <param name="productId">The product id.</param>
        public void UncacheProductByProductID(int productId)
        {
            if (_productByProductIDCache.ContainsKey(productId))
                _productByProductIDCache.Remove(productId);
        }

        /// <summary>
        /// Validates product by coil.
        /// </summary>
        /// <param name="coil">The coil.</param>
        /// <returns></returns>
        public ProductValidationResult ValidateProductByCoil(string coil)
        {
            return ValidateProductByCoil(coil, true);
        }

        /// <summary>
        /// Validates product by coil, called by AdminCatalog
        /// </summary>
        /// <param name="coil">The coil.</param>
        /// <returns></returns>
        public ProductValidationResult AdminValidateProductByCoil(string coil)
        {
            return ValidateProductByCoil(coil, false);
        }
        /// <summary>
        /// Shared lookup for shoppers and admin. A cache hit returns the cached object itself, so
        /// later pend corrections show in what callers hold.
        /// </summary>
        private ProductValidationResult ValidateProductByCoil(string coil, bool shopping)
        {
            //check cache
            if (_parent.MachineSettings.CacheValidateProduct && _productByCoilCache.ContainsKey(coil))
            {
                ProductValidationResult vprod = _productByCoilCache[coil];
                _log.InfoFormat("Validated product {0} from cache [coil {1}]", vprod.ProductId, coil);
                return _productByCoilCache[coil];
            }
            ProductValidationResult result;
            // The loop runs again only after MagicInventory adds one unit to a coil that reads
            // zero but that the machine says can still vend. Every other path leaves by break or
            // return.
            do
            {
                result = _pm.ValidateProductByCoil(coil);
                // Invalid or unknown results return at once and are never cached, so the next call
                // asks the database again.
                if (result.Result == ProductValidationResultEnums.INVALID_PRODUCT ||
                    result.Result == ProductValidationResultEnums.UNKNOWN)
                {
                    _log.Info("ValidateProductByCoil data problem: " + result.Result);
                    return result;
                }
                // Inventory is replaced by the vend manager's corrected count for this coil.
                // Result is then derived from it, so a coil whose official count is positive can
                // still read as out of stock.
                result.InventoryCount = _parent.VendManager.CorrectInventoryForCoil(result);
                _log.DebugFormat("InventoryCount = {0}", result.InventoryCount);
                result.Result = result.InventoryCount > 0
                                    ? ProductValidationResultEnums.AVAILABLE
                                    : ProductValidationResultEnums.OUT_OF_STOCK;
                // Admin calls and machines without MagicInventory take the corrected count as it
                // stands.
                if (!shopping || !_parent.MachineSettings.MagicInventory)
                    break;
                // Only a coil with zero official count that is also out of stock gets the extra
                // check. Any stock left, or a nonzero official count, ends the loop.
                if (result.Result != ProductValidationResultEnums.OUT_OF_STOCK ||
                    result.OfficialCount != 0)
                    break;
                // The cached level for this coil is dropped so the next pass reads fresh data
                // after the add. The coil string must parse as an integer here, or this throws.
                _parent.VendManager.ClearInventoryLevelCache(Convert.ToInt32(coil));
                bool showEmpty = _parent.VendManager.Vmc.CanVendProduct(result.MachineId, coil);
                if (!showEmpty)
                    break;
                _log.DebugFormat("MagicInventory... adding one since coil {0} may not be empty", coil);
                // add one - loop!
                _parent.InventoryControl.AddProductToMachineByCoil(result.MachineId, result.CoilNumber, 1, 5);
            } while (true);
            result.ImagePath = GetProductImagePathByProductId(result.ProductId);
            //put in cache
            _productByCoilCache[coil] = result;
            // The id cache gets a separate copy built from the result, so later changes to one
            // cached entry do not reach the other through a shared reference.
            _productByProductIDCache[result.ProductId] = new ProductValidationResult(result);
            return result;
        }

        /// <summary>
        /// Validates the product by product selection.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <returns></returns>
        public ProductValidationResult ValidateProductByProductSelection(string selection)
        {
            ProductValidationResult vprod = _pm.ValidateProductByProductSelection(selection);
            vprod.ImagePath = GetProductImagePathByProductId(vprod.ProductId);
            return vprod;
        }

        /// <summary>
        /// Sets the product price by coil.
        /// </summary>
        /// <param name="coil">The coil.</param>
        /// <param name="price">The price.</param>
        /// <returns></returns>
        public int SetProductPriceByCoil(string coil, decimal price)
        {
            return _pm.SetProductPriceByCoil(coil, price);
        }

        /// <summary>
        /// Fetches the product.
        /// </summary>
        /// <returns></returns>
        public List<ProductValidationResult> FetchProductBase(Func<List<ProductValidationResult>> doFetchProduct, bool correctInventory = true)
        {
            // The coil map is read once per fetch and shared by every row's inventory correction,
            // instead of being queried again for each product.
            List<ProductValidationResult> prods = doFetchProduct();
            // get the product coil map first, so it can be used in a loop upcoming
            Dictionary<int,Dictionary<string,bool>> productCoilMap = _pm.GetProductCoilMap();
            // One failing row ends the loop. Rows after it keep their uncorrected values and
            // default image paths, and the partial list is still returned.
            try
            {
                for (int i = 0; i < prods.Count; i++)
                {
                    prods[i].ImagePath = GetProductImagePathByProductId(prods[i].ProductId);
                    //if this is a group, override with group inventory
                    if (prods[i].ProductType == ProductRecordType.PRODUCT_GROUP_RECORD)
                    {
                        // Group records are resolved before inventory correction, so the corrected
                        // value overwrites the group minimum whenever correctInventory is true.
                        prods[i] = FetchProductGroupRecord(prods[i]);
                    }
                    //Calculate inventory levels
                    if (correctInventory)
                    {
                        prods[i].InventoryCount = _parent.VendManager.CorrectInventoryGlobal(prods[i], productCoilMap);
                        _log.DebugFormat("Corrected inventory level: {0}", prods[i].InventoryCount);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in FetchProductBase():" + ex.Message, ex);
            }
            return prods;
        }
        /// <summary>
        /// Fetches the product.
        /// </summary>
        /// <returns></returns>
        public List<ProductValidationResult> FetchProduct()
        {
            return FetchProductBase(_pm.FetchProduct);
        }
        public List<ProductValidationResult> FetchProductQuick()
        {
            // Skips per-product inventory correction. The counts are as stored, apart from group
            // records, which still get their bundle minimum.
            return FetchProductBase(_pm.FetchProductQuick, correctInventory: false);
        }

        public List<ProductValidationResult> FetchProductByProductCategoryId(int catId)
        {
            //call mysql to fetch all products that have virtual category = productID
            List<ProductValidationResult> prods = _pm.FetchProductByProductCategoryId(catId);
            // get the product coil map first, so it can be used in a loop upcoming
            Dictionary<int,Dictionary<string,bool>> productCoilMap = _pm.GetProductCoilMap();
            try
            {
                for (int i = 0; i < prods.Count; i++)
                {
                    prods[i].ImagePath = GetProductImagePathByProductId(prods[i].ProductId);
                    //if this is a group, override with group inventory
                    if (prods[i].ProductType == ProductRecordType.PRODUCT_GROUP_RECORD)
                    {
                        prods[i] = FetchProductGroupRecord(prods[i]);
                    }
                    //Calculate inventory levels
                    prods[i].InventoryCount = _parent.VendManager.CorrectInventoryGlobal(prods[i], productCoilMap);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in FetchProductByProductCategoryID():" + ex.Message, ex);
            }
            return prods;
        }
        /// <summary>
        /// Fetches the product categories.
        /// </summary>
        /// <param name="allCategories">true if all categories should be returned, false if just top-level categories.</param>
        /// <returns></returns>
        public IEnumerable<ProductCategory> FetchProductCategories(bool allCategories = false)
        {
            List<ProductCategory> prodcats = _pm.FetchProductCategories(allCategories);
            foreach (ProductCategory productCategory in prodcats)
            {
                productCategory.ImagePath = GetCategoryImagePathByCategoryId(productCategory.CategoryId);
            }
            return prodcats;
        }

        #region SearchProduct
        /// <summary>
        /// Searches the products by string shortcut
        /// </summary>
        /// <param name="productName">Name of the product</param>
        /// <param name="attributes">A list a strings in the format of
        /// attributeName=attributeValue seperated by delimiter, Attribute=Attribute value pairs
        /// can by delimited by the delimiter string, if no value is specified
        /// for an attribute then the wildcard % will match anything </param>
        /// <param name="delimiter">The delimiter seperator string.</param>
        /// <returns></returns>
        public IEnumerable<ProductValidationResult> SearchProduct(string productName, string attributes, string delimiter)
        {
            // prep attributes
            string[] atts = new string[20];
            // The database search takes 20 slots, 10 attribute-id and value pairs. Unused slots
            // stay as the wildcard %.
            for (int i = 0; i < atts.Length; i++) atts[i] = "%";
            // The split is capped at 20 pieces, but each piece fills two slots. More than 10
            // attribute pairs would index past the array.
            string[] attributeValues = attributes.Split(new string[]{delimiter}, atts.Length, StringSplitOptions.None);
            for (int i = 0; i < attributeValues.Length; i++)
            {
                string[] attributeAndValue = attributeValues[i].Split(new char [] {'='}, 2, StringSplitOptions.None);
                int index = i*2;
                // An unknown attribute name maps to 0, because FirstOrDefault returns the int
                // default.
                atts[index] = FetchAttributeIdByAttributeName(attributeAndValue[0]).ToString();
                atts[index + 1] = attributeAndValue.Length > 1 ? attributeAndValue[1] : "%";
            }
            // if there are no attributes specified then each will be filled with the wildcard %
            List<int> prodIDs = _pm.SearchProduct(productName, atts);
            // The sequence is lazy. Each product is validated, and may be cached, only as the
            // caller enumerates it.
            return prodIDs.Select(ValidateProductByProductId);
        }

        /// <summary>
        /// Searches the products.
        /// </summary>
        /// <param name="productName">Name of the product.</param>
        /// <param name="key1">The key1.</param>
        /// <param name="value1">The value1.</param>
        /// <param name="key2">The key2.</param>
        /// <param name="value2">The value2.</param>
        /// <param name="key3">The key3.</param>
        /// <param name="value3">The value3.</param>
        /// <param name="key4">The key4.</param>
        /// <param name="value4">The value4.</param>
        /// <param name="key5">The key5.</param>
        /// <param name="value5">The value5.</param>
        /// <param name="key6">The key6.</param>
        /// <param name="value6">The value6.</param>
        /// <param name="key7">The key7.</param>
        /// <param name="value7">The value7.</param>
        /// <param name="key8">The key8.</param>
        /// <param name="value8">The value8.</param>
        /// <param name="key9">The key9.</param>
        /// <param name="value9">The value9.</param>
        /// <param name="key10">The key10.</param>
        /// <param name="value10">The value10.</param>
        /// <returns></returns>
        public List<int> SearchProduct(string productName, string key1, string value1, string key2, string value2,
            string key3, string value3,
            string key4, string value4, string key5, string value5, string key6, string value6, string key7,
            string value7,
            string key8, string value8, string key9, string value9, string key10, string value10)
        {
            return _pm.SearchProduct(productName, new[]{key1, value1, key2, value2, key3, value3, key4, value4, key5, value5, key6, value6, key7, value7, key8, value8, key9, value9, key10, value10});
        }
        #endregion

        /// <summary>
        /// Fetches the attributes.
        /// </summary>        
        /// <returns></returns>
        public Dictionary<int, string> FetchAttributes()
        {
            return _pm.FetchAttributes();
        }

        /// <summary>
        /// Fetches the attribute id by attribute name.
        /// </summary>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns></returns>
        public int FetchAttributeIdByAttributeName(string attributeName)
        {
            // The match ignores case using ToLower. If no attribute name matches, the result is 0.
            return _productAttributes.Where(kvp => kvp.Value.ToLower() == attributeName.ToLower()).Select(kvp => kvp.Key).FirstOrDefault();
        }

        /// <summary>
        /// Fetches the product group record.
        /// </summary>
        /// <param name="prod">The prod.</param>
        /// <returns></returns>
        public ProductValidationResult FetchProductGroupRecord(ProductValidationResult prod)
        {
            _log.Debug(string.Format("FetchProductGroupRecord()"));

            // Bundle count is the lowest result of member stock divided by quantity per bundle.
            // For example, members with 7/2 and 10/3 give min(3, 3) = 3.
            prod.InventoryCount = CalculateMinGroupInventoryLevel(prod.ProductId);
            prod.Result = (prod.InventoryCount > 0 ? ProductValidationResultEnums.AVAILABLE : ProductValidationResultEnums.OUT_OF_STOCK);
            return prod;
        }

        /// <summary>
        /// Calculates the min group inventory level.
        /// </summary>
        /// <param name="productId">The product id.</param>
        /// <returns></returns>
        private int CalculateMinGroupInventoryLevel(int productId)
        {
            _log.Debug(string.Format("CalculateMinGroupInventoryLevel({0})", productId));
            // 100 is the starting ceiling, so a group with no members reports 100. A member
            // quantity of 0 throws a divide by zero error.
            int result = 100;
            DataTable members = _pm.FetchProductGroupMembersByGroupId(productId);
            _log.Info(string.Format("Found {0} members in group ID {1}", members.Rows.Count, productId));
            foreach (DataRow memberDataRow in members.Rows)
            {
                int groupMemberProductID = Convert.ToInt32(memberDataRow["productID"].ToString());
                int groupMemberQty = _pm.FetchProductGroupMemberQty(productId, groupMemberProductID);
                // Member stock comes straight from the product manager, so it skips this class's
                // cache and any pending-sale corrections.
                ProductValidationResult groupMemberProduct = _pm.ValidateProductByProductId(groupMemberProductID);
                Int32 levelRecord = groupMemberProduct.InventoryCount/groupMemberQty;
                _log.Info(string.Format("ProductID {0} {1} is part of group {2} and requires {3} units", groupMemberProductID, groupMemberProduct.ProductName, productId, groupMemberQty));
                _log.Info(string.Format("I have {0} units in stock so Inventory level for this group item is therefore {1}", groupMemberProduct.InventoryCount, levelRecord));
                if (levelRecord < result) result = levelRecord;
            }
            _log.Info(string.Format("Aggregate inventory level for item {0} is {1}", productId, result));
            return result;
        }

        /// <summary>
        /// Remotes the file path.
        /// </summary>
        /// <param name="fileArea">The file area.</param>
        /// <param name="baseName">Name of the base.</param>
        /// <param name="defaultFileName">Default name of the file.</param>
        /// <returns></returns>
        private string RemoteFilePath(string fileArea, string baseName, string defaultFileName)
        {
            // append the file area to the images path
            //Pulling from local directory
            string fullQualifiedFileName = (_parent.MachineSettings.ImagePath 
                + Path.DirectorySeparatorChar + fileArea);
            //attempt to pull any file type that matches the basename
            string searchPattern = baseName + ".*";
            DirectoryInfo downloadedMessageInfo;
            try
            {
                downloadedMessageInfo = new DirectoryInfo(fullQualifiedFileName);
                // The first file whose name matches basename.* supplies the extension. If more
                // than one matches, which one comes first depends on the file system order.
                FileInfo[] fileSet = downloadedMessageInfo.GetFiles(searchPattern);
                if (fileSet.Any())
                {
                    baseName = baseName + fileSet[0].Extension;
                }
                else
                {
                    _log.InfoFormat("{0} Image {1} not found at {2}", fileArea, searchPattern, fullQualifiedFileName);
                    baseName = defaultFileName; // default/backup image
                    _log.Info("Loading default image file: " + baseName);
                }
            }
            catch (Exception e)
            {
                // If the directory cannot be read, baseName keeps its extension-less value and no
                // default image is used.
                _log.Error("RemoteFilePath()", e);
            }
            fullQualifiedFileName = fullQualifiedFileName + Path.DirectorySeparatorChar + baseName;
            string remoteFilePath;
            //use webdav remote path if remotepath exists
            if (_parent.MachineSettings.NetTsvBase != null 
                    && _parent.MachineSettings.NetTsvBase.Trim().Length > 0)
            {
                // make URL encoded half-qualified name
                remoteFilePath = _parent.MachineSettings.NetTsvBase + HttpUtility.UrlEncode("Images") + "/" + HttpUtility.UrlEncode(fileArea) + "/" + HttpUtility.UrlEncode(baseName);
            }
            else
            {
                remoteFilePath = fullQualifiedFileName;
            }
            _log.Debug("Remote path: " + remoteFilePath);
            return remoteFilePath;
        }

        /// <summary>
        /// Gets the product image path by productID.
        /// </summary>
        /// <param name="productId">The product id.</param>
        /// <returns></returns>
        public string GetProductImagePathByProductId(int productId)
        {
            _log.DebugFormat("GetProductImagePathByProductID({0})", productId);
            return RemoteFilePath("Products", string.Format("{0}_Image1", productId), "ProductImageNotFound.png");
        }
        /// <summary>
        /// Gets the category image path by categoryID.
        /// </summary>
        /// <param name="categoryId">The category id.</param>
        /// <returns></returns>
        public string GetCategoryImagePathByCategoryId(int categoryId)
        {
            _log.Debug("GetCategoryImagePathByCategoryID()");
            return RemoteFilePath("Categories", string.Format("{0}_CategoryImage1", categoryId), "CategoryImageNotFound.png");
        }

        /// <summary>
        /// Fetches the coil product ID map.
        /// </summary>
        /// <returns></returns>
        public DataTable FetchCoilProductIdMap()
        {
            _log.Debug("FetchCoilProductIDMap()");
            return _pm.FetchCoilProductIdMap();
        }
        public int FetchProductGroupTotalItemCount(int productId)
        {
            int result = 0;
            try
            {
                DataTable members = _pm.FetchProductGroupMembersByGroupId(productId);
                result = members.Rows.Count;
                _log.Info(string.Format("Found {0} members in group ID {1}", result, productId));
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in FetchProductGroupTotalItemCount(): " + e.Message, e);
            }
            return result;
        }
        public IEnumerable<int> FetchCoilsByProduct(int productId)
        {
            _log.Debug("FetchCoilsByProduct()");
            return _pm.FetchCoilsByProduct(productId);
        }

        /// <summary>
        /// Fetches the coil by product in one Machine.
        /// </summary>
        /// <param name="productId">The product id.</param>
        /// <param name="machineId">The machine id.</param>
        /// <returns></returns>

        public IEnumerable<int> FetchCoilsByProductOneMachine(int productId, int machineId)
        {
            _log.Debug("FetchCoilsByProductOneMachine()");
            return _pm.FetchCoilsByProductOneMachine(productId, machineId);
        }
        /// <summary>
        /// Gets the stock count by product id.
        /// </summary>
        /// <param name="productId">The product id.</param>
        /// <returns></returns>
        public int GetStockCountByProductId(int productId)
        {
            _log.Info("getStockCountByProductID(" + productId + ")");
            int iStock = 0;
            if (productId >= 0)
            {
                _log.Info("Fetch Product Count");
                ProductValidationResult product = ValidateProductByProductId(productId);
                //get from the database the record with productID
                iStock = product.InventoryCount;
            }
            _log.Debug("getStockCountByProductID returning[" + iStock + "]");
            return iStock;
        }

        public ProductValidationResult[] ValidateAllCoils()
        {
            return _pm.ValidateAllCoils();
        }

        /// <summary>
        /// Gets the coil mapping for all machines -
        ///  especially useful for YieldMaster type products but really usable for everything
        /// </summary>
        /// <param name="machineID"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetMap(int machineID)
        {
            return _pm.GetMap(machineID);
        }

        /// <summary>
        /// Sets the coil mapping for all machines -
        /// </summary>
        /// <param name="machineID"></param>
        /// <param name="map"></param>
        public void SetMap(int machineID, Dictionary<string, string> map)
        {
            _pm.SetMap(machineID, map);
        }

    }
}
