/*
 * Reads and writes product, coil, category, attribute and coil-mapping data through MySQL stored
 * procedures, and turns result rows into ProductValidationResult, ProductCategory, dictionaries
 * and DataTables. Most reads go through DatabaseMgr.ExecuteSp, which takes a callback that fills
 * in parameters and a callback that handles each row. LoadProductValidationResult is the shared
 * row mapper behind the fetch, validate and coil methods. Product attributes are read once from a
 * view into _productAttributes and reused by the bulk fetches, while other paths query attributes
 * per product or per category. Many methods log failures and return null, empty or default values
 * rather than rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Web.Configuration;
using GARVIDEX.TSV.BusinessLogicComponents;
using log4net;
using log4net.Ext.GARVIDEX;
using MySql.Data.MySqlClient;

namespace GARVIDEX.TSV.DatabaseComponents
{
    public class ProductMgr : IProductMgr
    {
        /// <summary>
        /// Supplies MachineSettings (FetchProductQuick, FullestCoilFirst) and
        /// CustomMachineSettings, so methods that read those settings need it to be set.
        /// </summary>
        private readonly TSVMgr _owner;
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Cache of productId -&gt; attribute name -&gt; values. It is filled only when it is null,
        /// by the first FetchProduct or FetchProductQuick call, and nothing in this class clears
        /// it, so later attribute changes in the database are not seen by this instance.
        /// </summary>
        private Dictionary<int, Dictionary<string, List<string>>> _productAttributes;

        public ProductMgr(TSVMgr owner)
        {
            try
            {
                // The assignment of _owner comes after Configure inside the same try, so an
                // exception from Configure is logged, the assignment is skipped and _owner stays
                // null.
                log4net.Config.XmlConfigurator.Configure();
                _owner = owner;
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in ::ProductMgr[" + ex.Message + "]", ex);
            }
        }

        /// <summary>
        /// Passes the coil as a varchar of size 64 and returns whatever ExecuteNonQuerySp returns
        /// for the procedure.
        /// </summary>
        public int SetProductPriceByCoil(string coil, decimal price)
        {
            return DatabaseMgr.ExecuteNonQuerySp("SetProductPriceByCoil", parms =>
            {
                parms.Add("in_coilNumber", MySqlDbType.VarChar, 64).Value = coil;
                parms.Add("in_price", MySqlDbType.Decimal).Value = price;
            });
        }

        /// <summary>
        /// Maps a missing ID to -1: both DBNull and the literal text "N/A" give -1, and anything
        /// else goes through Convert.ToInt32, so "12" gives 12 and other non-numeric text throws.
        /// </summary>
        private int GetSafeId(DataRow row, string name)
        {
            var o = row[name];
            if (o == DBNull.Value)
            {
                return -1;
            }
            if (o.Equals("N/A"))
            {
                return -1;
            }
            return Convert.ToInt32(o);
        }

        /// <summary>
        /// Builds one result from a product row. When allAttributes is given it is used as a
        /// lookup; otherwise attributes are queried for this product unless getAttributes is false.
        /// </summary>
        private ProductValidationResult LoadProductValidationResult(DataRow prod, 
                                                                    bool getAttributes = true,
                                                                    Dictionary<int, Dictionary<string, List<string>>> allAttributes = null)
        {
            // fetch specific columns
            var productId = prod.Field<int>("ProductID");
            // A null DropShipID becomes 0 before the enum cast, and MapDropShipType turns any
            // value without a case into PRODUCT_RECORD.
            var dropShipType = (DropShipType) Convert.ToInt32(prod["DropShipID"] == DBNull.Value ? 0 : prod["DropShipID"]);
            var inventoryCount = Convert.ToInt32(prod["InventoryCount"] == DBNull.Value ? 0 : prod["InventoryCount"]);
            // A null IsGroup becomes "0", and Convert.ToInt32 parses it to 0, so the group
            // override further down leaves ProductType unchanged.
            var isGroup = Convert.ToInt32(prod["IsGroup"] == DBNull.Value ? "0" : prod["IsGroup"]);
            // A Capacity column marks a coil-level result set. Without it, CoilQty is 0, MappedTo
            // is "", and Selection and SpoiledAsOf are null. With it, CoilQty is read with no
            // DBNull check.
            var hasCoil = prod.Table.Columns.Contains("Capacity");
            var coilQty = hasCoil ? Convert.ToInt32(prod["CoilQty"]) : 0;
            DateTime? spoiledAsOf = (hasCoil && prod["SpoiledAsOf"] != DBNull.Value) ? Convert.ToDateTime(prod["SpoiledAsOf"]) : (DateTime?) null;
        
            // map those to result object
            var res = new ProductValidationResult
            {
                ProductId = productId,
                ProductName = prod.Field<string>("ProductName"),
                Price = prod.Field<decimal>("Price"),
                ListPrice = prod.Field<decimal>("ListPrice"),
                MachineId = prod.Field<int?>("MachineID") ?? 0,
                CoilNumber = prod.Field<string>("CoilNumber"),
                ProductDescription = prod.Field<string>("productDescription"),
                MaxLifetimeDays = prod.Field<int?>("MaxLifetimeDays"),
                Moniker = prod.Field<string>("Moniker"),
                SerialNumber = prod.Field<string>("serialNumber"),
                Sku = prod.Field<string>("SKU"),
                ProductCategoryId = GetSafeId(prod, "productCategoryID"),
                ProductCategory = prod.Field<string>("categoryName"),
                InventoryId = GetSafeId(prod, "InventoryID"),
                OfficialCount = inventoryCount,
                InventoryCount = inventoryCount,
                DropShipType = dropShipType,
                ProductType = MapDropShipType(dropShipType),
                CoilCapacity = hasCoil ? prod.Field<int?>("Capacity") ?? 0 : 0,
                CoilQty = coilQty,
                MappedTo = hasCoil ? prod.Field<string>("MappedTo") : "",
                SpoiledAsOf = spoiledAsOf,
                Selection = hasCoil ? hasCoil ? prod.Field<string>("Selection") : null : null
            };

            // Three outcomes: when getAttributes is false the result gets an empty dictionary,
            // when allAttributes is given it is used as a lookup, and otherwise one query runs per
            // row.
            if (getAttributes)
            {
                // FetchAttributesById returns null on failure, so Attributes can be null on this
                // path only.
                if (allAttributes == null) 
                    res.Attributes = FetchAttributesByProductId(productId);
                else
                {
                    // A product with no attribute rows in the cache gets an empty dictionary, not
                    // null.
                    res.Attributes = allAttributes.ContainsKey(productId) ? allAttributes[productId] : new Dictionary<string, List<string>>();
                }
            }
            else
            {
                // Not requested! 
                res.Attributes = new Dictionary<string, List<string>>();
            }

            // override for Group Objects
            res.ProductType = Convert.ToBoolean(isGroup)
                ? ProductRecordType.PRODUCT_GROUP_RECORD
                : res.ProductType;

            // When IsGroup is nonzero, ProductType has already been replaced with
            // PRODUCT_GROUP_RECORD, which overrides the drop-ship mapping.
            return res;
        }

        public List<ProductValidationResult> FetchProduct()
        {
            var res = new List<ProductValidationResult>();

            // The FetchProductQuick machine setting switches this method to the same procedure
            // that FetchProductQuick() calls.
            var products = _owner.MachineSettings.FetchProductQuick
                ? "FetchProductQuick"
                : "FetchProduct";

            // Loads the whole attribute view once, so each product row becomes a dictionary lookup
            // instead of one query per product.
            if (_productAttributes == null) _productAttributes = ProductAttributes();

            DatabaseMgr.ExecuteSp(products, null, row => res.Add(LoadProductValidationResult(row, true, _productAttributes)));

            return res;
        }

        /// <summary>
        /// Groups every row of viewproductattributes by product and then by attribute name. For
        /// example, rows (5,Color,Red), (5,Color,Blue) and (5,Size,L) give {5: {Color: [Red, Blue],
        /// Size: [L]}}.
        /// </summary>
        private static Dictionary<int, Dictionary<string, List<string>>> ProductAttributes()
        {
            var productAttributes = new Dictionary<int, Dictionary<string, List<string>>>();
            Helpers.Query("SELECT * FROM viewproductattributes", null, row =>
            {
                var productId = row.GetInt32("productID");
                Dictionary<string, List<string>> attributes;
                // Gets or creates the per-product dictionary so that rows for the same product
                // build up in one place.
                if (productAttributes.ContainsKey(productId)) attributes = productAttributes[productId];
                else productAttributes[productId] = attributes = new Dictionary<string, List<string>>();
                var key = row.GetString("attributeName");
                // An attribute can hold several values, so each new name starts a list and
                // repeated names append to it.
                if (!attributes.ContainsKey(key)) attributes[key] = new List<string>();
                attributes[key].Add(row.GetString("value")); 
                return true;
            }, null);
            return productAttributes;
        }

        public List<ProductValidationResult> FetchProductQuick()
        {
            var res = new List<ProductValidationResult>();

            // Shares the lazily filled attribute cache with FetchProduct, so whichever method runs
            // first pays for the view query.
            if (_productAttributes == null) _productAttributes = ProductAttributes();

            DatabaseMgr.ExecuteSp("FetchProductQuick", null, row => res.Add(LoadProductValidationResult(row, true, _productAttributes)));

            return res;
        }

        public List<ProductValidationResult> FetchProductByProductCategoryId(int catId)
        {
            var res = new List<ProductValidationResult>();

            DatabaseMgr.ExecuteSp("FetchProductByProductCategoryID", parms =>
            {
                parms.Add("in_productCategoryID", MySqlDbType.Int32).Value = catId;
            }, row => res.Add(LoadProductValidationResult(row)));
            return res;
        }

        /// <summary>
        /// Runs a validation procedure and returns a single result. When no row comes back, the
        /// freshly constructed default result is returned unchanged. When several rows come back,
        /// each one replaces res, so the last row decides the outcome.
        /// </summary>
        public ProductValidationResult ValidateProductBy(string sp, Action<MySqlParameterCollection> setParameters)
        {
            var res = new ProductValidationResult();

            DatabaseMgr.ExecuteSp(sp, setParameters, prod =>
            {
                // Any positive value in the valid column counts as valid; 0 or a negative value
                // marks the product invalid.
                var valid = Convert.ToInt32(prod["valid"] ?? 0) > 0;

                if (!valid)
                {
                    // Only Result is set here, on whatever res holds at that moment, so the other
                    // fields keep their defaults or the values from an earlier row.
                    res.Result = ProductValidationResultEnums.INVALID_PRODUCT;
                    return;
                }
   
                res = LoadProductValidationResult(prod);
                // Stock is judged by OfficialCount, which equals InventoryCount. For example, a
                // count of 3 gives AVAILABLE, and 0 or any negative count gives OUT_OF_STOCK.
                res.Result = res.OfficialCount > 0 ? ProductValidationResultEnums.AVAILABLE : ProductValidationResultEnums.OUT_OF_STOCK;
            });
            
            return res;
        }

        public ProductValidationResult ValidateProductByProductId(int productId)
        {
            var res = ValidateProductBy("ValidateProductByProductID", parms =>
            {
                parms.Add("in_productID", MySqlDbType.Int32).Value = productId;
                // FullestCoilFirst is passed to the procedure as in_higherFirst.
                parms.Add("in_higherFirst", MySqlDbType.Bit).Value = _owner.MachineSettings.FullestCoilFirst;
            });

            // Sets the requested ID after validation, so even an invalid result or a result with
            // no row carries the ID that was asked for.
            res.ProductId = productId;
            return res;
        }

        public ProductValidationResult ValidateProductByCoil(string coil)
        {
            return ValidateProductBy("ValidateProductByCoil", parms => parms.Add("in_coilNumber", MySqlDbType.VarChar, 64).Value = coil);
        }

        public ProductValidationResult ValidateProductByProductSelection(string selection)
        {
            // The selection is sent as a varchar parameter of size 5, while the coil number uses
            // size 64.
            return ValidateProductBy("ValidateProductBySelection", parms => parms.Add("in_selection", MySqlDbType.VarChar, 5).Value = selection);
        }

        public Dictionary<int, string> FetchAttributes()
        {
            var attributes = new Dictionary<int, string>();
            try 
            { 
                // Dictionary.Add throws on a repeated attributeID. The catch below then logs it
                // and the whole result becomes null.
                DatabaseMgr.ExecuteSp("FetchProductAttributes", null, row => attributes.Add(row.Field<int>("attributeID"),
                                                                                            row.Field<string>("attributeName"))); 
            }
            catch (Exception ex) 
            { 
                Log.Error("Caught Exception in FetchAttributes [" + ex.Message + "]", ex);
                // null means the read failed, which callers can tell apart from an empty
                // dictionary meaning no attributes exist.
                attributes = null; 
            }
            return attributes;
        }

        /// <summary>
        /// Shared by the product and category attribute lookups. The procedure name and the
        /// parameter name choose which one runs, and the rows are grouped as attribute name -&gt;
        /// list of values.
        /// </summary>
        private Dictionary<string, List<string>> FetchAttributesById(string sp, string idParamName, int id)
        {
            Log.Debug("ProductMgr.FetchAttributesById");
            try
            {
                var attributes = new Dictionary<string, List<string>>();
                DatabaseMgr.ExecuteSp(sp, parms => parms.Add(idParamName, MySqlDbType.Int32).Value = id, row =>
                {
                    var attributeName = row.Field<string>("attributeName");
                    if (!attributes.ContainsKey(attributeName)) attributes[attributeName] = new List<string>();
                    attributes[attributeName].Add(row.Field<string>("value"));
                });
                return attributes;
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in " + sp + " [" + ex.Message + "]", ex);
            }
            // Reached only when an exception was caught, so null always means failure and an empty
            // dictionary means no rows.
            return null;
        }

        private Dictionary<string, List<string>> FetchAttributesByProductId(int productId)
        {
            return FetchAttributesById("FetchProductAttributesByProductID", "in_productID", productId);
        }

        private Dictionary<string, List<string>> FetchAttributesByCategoryId(int categoryId)
        {
            return FetchAttributesById("FetchCategoryAttributesByCategoryID", "in_categoryID", categoryId);
        }

        /// <summary>
        /// args must hold exactly 20 strings, which are 10 alternating key/value pairs. A wrong
        /// count is thrown before the try and is not turned into a null return.
        /// </summary>
        public List<int> SearchProduct(string productName, params string[] args)
        {
            var prodIDs = new List<int>();
            var nArgCount = args.Count();
            if (nArgCount != 20) throw new ArgumentException("Must provide exactly 10 key value pairs. Supplied " + nArgCount + " arguments");

            try
            {
                DatabaseMgr.ExecuteSp("SearchProduct", parms =>
                {
                    parms.Add("in_productNameSearchString", MySqlDbType.VarChar, 100).Value = productName;
                    Log.DebugFormat("SearchProduct added param in_productNameSearchString='{0}'", productName);
                    // Pair i uses args[2i] and args[2i+1]. For example, i=0 maps args[0] and
                    // args[1] to in_key1 and in_value1, and i=9 maps args[18] and args[19] to
                    // in_key10 and in_value10.
                    for (var i = 0; i < nArgCount / 2; i++)
                    {
                        var keyParm = "in_key" + (i + 1);
                        var valueParm = "in_value" + (i + 1);
                        var key = args[(i * 2)];
                        var value = args[(i * 2) + 1];
                        parms.Add(keyParm, MySqlDbType.VarChar, 100).Value = key;
                        parms.Add(valueParm, MySqlDbType.VarChar, 100).Value = value;
                        Log.DebugFormat("SearchProduct added param '{0}' = '{1}', '{2}' = '{3}'", keyParm, key, valueParm, value);
                    }
                },
                    row => prodIDs.Add(Convert.ToInt32(row["ProductID"])));
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in SearchProduct [" + ex.Message + "]", ex);
                // Database errors return null, while a search that matches nothing returns an
                // empty list.
                prodIDs = null;
            }
            return prodIDs;
        }

        public List<ProductCategory> FetchProductCategories(bool allCategories = false)
        {
            var categories = new List<ProductCategory>();
            try
            {
                // allCategories chooses FetchAllCategories over FetchProductCategories. Each
                // category row also runs its own attribute query, and that query's Attributes
                // value is null if it fails.
                DatabaseMgr.ExecuteSp(allCategories ? "FetchAllCategories" : "FetchProductCategories", null, row =>
                {
                    var categoryId = row.Field<int>("productCategoryID");
                    categories.Add(new ProductCategory
                    {
                        CategoryId = categoryId,
                        CategoryName = row.Field<string>("categoryName"),
                        CategoryDescription = row.Field<string>("categoryDescription"),
                        ParentCategoryId = row.Field<int?>("parentCategoryID") ?? 0,
                        Attributes = FetchAttributesByCategoryId(categoryId)
                    });
                });

                // parse setting value and evaluate if categories should be given in sorted order
                var SortCategoriesById = bool.Parse(_owner.CustomMachineSettings.FetchSettingByKey("SortCategoriesById", "true"));
                // The setting defaults to "true". Text that bool.Parse rejects throws, and the
                // catch below then returns the categories in the order they were read.
                if (SortCategoriesById) categories = categories.OrderBy(p => p.CategoryId).ToList();

            }
            catch (Exception ex)
            {
                // Categories read before the error are still returned, since the list is not
                // cleared.
                Log.Error("Caught Exception in FetchProductCategories[" + ex.Message + "]", ex);
            }
            return categories;
        }

        /// <summary>
        /// Fills a DataSet from the group-members procedure and returns its first table. Nothing
        /// here catches errors, and the connection is closed only after a successful Fill.
        /// </summary>
        public DataTable FetchProductGroupMembersByGroupId(int groupId)
        {
            var myConnection = DatabaseMgr.Connection;
            var myCommand = new MySqlCommand("FetchProductGroupMembersByGroupID", myConnection);
            myCommand.Parameters.Add("in_groupID", MySqlDbType.Int32).Value = groupId;
            myCommand.CommandType = CommandType.StoredProcedure;
            var mySqlDataAdapter = new MySqlDataAdapter(myCommand);
            var dataSet = new DataSet();
            mySqlDataAdapter.Fill(dataSet);
            myConnection.Close();
            return dataSet.Tables[0];
        }

        public int FetchProductGroupMemberQty(int groupId, int productId)
        {
            // 100 is what callers receive when no row comes back or the query fails. When several
            // rows come back, the last Qty wins.
            var qty = 100;
            Log.DebugFormat("FetchProductGroupMemberQty(groupId={0},productId={1}", groupId, productId);
            try
            {
                DatabaseMgr.ExecuteSp("FetchProductGroupMemberQty", parms =>
                {
                    parms.Add("in_groupID", MySqlDbType.Int32).Value = groupId;
                    parms.Add("in_productID", MySqlDbType.Int32).Value = productId;
                },
                row => qty = Convert.ToInt32(row["Qty"]));
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in FetchProductGroupMemberQty[" + ex.Message + "]", ex);
            }
            return qty;
        }

        /// <summary>
        /// Returns an array indexed by coil number, with null at every number that has no row. For
        /// example, coils "1" and "3" give an array of length 4 with nulls at 0 and 2. Attributes
        /// are skipped for speed.
        /// </summary>
        public ProductValidationResult[] ValidateAllCoils()
        {
            Log.Debug("ValidateAllCoils()");
            var coils = new Dictionary<int, ProductValidationResult>();
            int maxCoilNumber = -1;
            try
            {
                DatabaseMgr.ExecuteSp("ValidateAllCoils", parms => { }, row =>
                {
                    var prod = LoadProductValidationResult(row, false);
                    int number = int.Parse(prod.CoilNumber);
                    // CoilNumber must parse as an int, or the exception is logged and an empty
                    // array is returned. A repeated coil number keeps the later row.
                    coils[int.Parse(prod.CoilNumber)] = prod;
                    maxCoilNumber = Math.Max(number, maxCoilNumber);
                });

                // No rows leaves maxCoilNumber at -1, so an empty array is returned instead of an
                // array of length 0 from maxCoilNumber + 1.
                if (maxCoilNumber < 0) return new ProductValidationResult[0];
                var result = new ProductValidationResult[maxCoilNumber + 1];
                foreach (var coil in coils) result[coil.Key] = coil.Value;
                return result;
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in ValidateAllCoils[" + ex.Message + "]", ex);
            }
            return new ProductValidationResult[0];
        }

        public DataTable FetchCoilProductIdMap()
        {
            var myConnection = DatabaseMgr.Connection;
            var dataSet = new DataSet();
            try
            {
                var myCommand = new MySqlCommand("FetchCoilProductIDMap", myConnection)
                {
                    CommandType = CommandType.StoredProcedure
                };
                var mySqlDataAdapter = new MySqlDataAdapter(myCommand);
                mySqlDataAdapter.Fill(dataSet);
                // The connection is closed here and again in the finally block, so it is also
                // closed when Fill throws.
                myConnection.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in FetchCoilProductIDMap[" + ex.Message + "]", ex);
            }
            finally
            {
                myConnection.Close();
            }
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Builds productId -&gt; set of coil numbers. The inner dictionary works as a set, and its
        /// values are always true.
        /// </summary>
        public Dictionary<int, Dictionary<string, bool>> GetProductCoilMap()
        {
            Log.Info("GetProductCoilMap()");
            var productCoilMap = new Dictionary<int, Dictionary<string, bool>>();
            var coilProductIdMap = FetchCoilProductIdMap();
            for (var iRow = 0; iRow < coilProductIdMap.Rows.Count; iRow++)
            {
                var productId = coilProductIdMap.Rows[iRow].Field<int>("ProductID");
                var coilNumber = coilProductIdMap.Rows[iRow].Field<string>("CoilNumber");
                if (!productCoilMap.ContainsKey(productId))
                {
                    productCoilMap[productId] = new Dictionary<string, bool>();
                }
                productCoilMap[productId][coilNumber] = true;
            }
            return productCoilMap;
        }

        public Dictionary<string, string> GetMap(int machineID)
        {
            Log.Info("GetMap()");
            var map = new Dictionary<string, string>();
            try
            {
                // Maps each coil number to its mappedTo value for one machine. A repeated coil
                // number makes Add throw, which leaves a partial map that is still returned.
                DatabaseMgr.ExecuteSp("FetchMap", parms =>
                      parms.Add("in_machineID", MySqlDbType.Int32).Value = machineID, row =>
                          map.Add(row.Field<string>("coilNumber"), row.Field<string>("mappedTo")));
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in FetchProductGroupMemberQty[" + ex.Message + "]", ex);
            }
            return map;
        }

        /// <summary>
        /// Writes a full mapping for the machine. Coils in the stored map that are missing from the
        /// argument are added to the caller's dictionary with "" so they get cleared.
        /// </summary>
        public void SetMap(int machineID, Dictionary<string, string> map)
        {
            var currentMap = GetMap(machineID);
            // For example, a stored map {1:A, 2:B} and an argument {1:C} become {1:C, 2:""}, which
            // leads to two UpdateMapping calls.
            foreach (var coil in currentMap.Keys.Where(coil => !map.ContainsKey(coil))) map[coil] = ""; // default to no mapping

            foreach (var m in map)
            {
                // Runs one procedure call per coil with no transaction, so an exception part way
                // through leaves the earlier updates applied.
                DatabaseMgr.ExecuteNonQuerySp("UpdateMapping", parms =>
                {
                    parms.Add("in_machineID", MySqlDbType.Int32).Value = machineID;
                    parms.Add("in_coilNumber", MySqlDbType.String).Value = m.Key;
                    parms.Add("in_mappedTo", MySqlDbType.String).Value = m.Value;
                });
            }
        }

        /// <summary>
        /// Reads the whole coil map on every call and filters it in memory. The dictionary keys
        /// remove repeated coil numbers, and CoilNumber must convert to an int.
        /// </summary>
        public IEnumerable<int> FetchCoilsByProduct(int productId)
        {
            Log.Info("FetchCoilsByProduct()");
            var coils = new Dictionary<int, bool>();
            var coilProductIdMap = FetchCoilProductIdMap();
            for (var iRow = 0; iRow < coilProductIdMap.Rows.Count; iRow++)
            {
                if (Convert.ToInt32(coilProductIdMap.Rows[iRow]["ProductID"]) == productId)
                    coils[Convert.ToInt32(coilProductIdMap.Rows[iRow]["CoilNumber"])] = true;
            }
            return coils.Keys;
        }

        public IEnumerable<int> FetchCoilsByProductOneMachine(int productId, int machineId)
        {
            Log.Info("FetchCoilsByProductOneMachine()");
            var coils = new Dictionary<int, bool>();
            var coilProductIdMap = FetchCoilProductIdMap();
            for (var iRow = 0; iRow < coilProductIdMap.Rows.Count; iRow++)
            {
                // Same as FetchCoilsByProduct, but a row must also match machineId. This needs the
                // MachineID column in the coil map table.
                if (Convert.ToInt32(coilProductIdMap.Rows[iRow]["ProductID"]) == productId && Convert.ToInt32(coilProductIdMap.Rows[iRow]["MachineID"]) == machineId)
                    coils[Convert.ToInt32(coilProductIdMap.Rows[iRow]["CoilNumber"])] = true;
            }
            return coils.Keys;
        }

        /// <summary>
        /// Logs one line for each value, so an attribute with three values produces three lines
        /// under the same key.
        /// </summary>
        private static void DumpAttributes(Dictionary<string, List<string>> attributes)
        {
            Log.Info("Product Attribute Dump");
            foreach (var k in attributes)
            {
                foreach (var s in k.Value) Log.Info(string.Format(" Key: {0} Value: {1}", k.Key, s));
            }
        }

        /// <summary>
        /// Maps each drop-ship type to the product record type of the same meaning. Values outside
        /// the listed cases, such as an unknown DropShipID cast to the enum, fall back to
        /// PRODUCT_RECORD.
        /// </summary>
        private static ProductRecordType MapDropShipType(DropShipType dropShipType)
        {
            switch (dropShipType)
            {
                case DropShipType.UNSPECIFIED:
                    return ProductRecordType.PRODUCT_RECORD;
                case DropShipType.DROP_SHIP_ALLOWED:
                    return ProductRecordType.DROP_SHIP_ALLOWED_PRODUCT_RECORD;
                case DropShipType.DROP_SHIP_ONLY:
                    return ProductRecordType.DROP_SHIP_ONLY_PRODUCT_RECORD;
                case DropShipType.BROWSE_ONLY:
                    return ProductRecordType.BROWSE_ONLY_PRODUCT_RECORD;
                case DropShipType.ENTITLEMENT:
                    return ProductRecordType.ENTITLEMENT_PRODUCT_RECORD;
                default:
                    return ProductRecordType.PRODUCT_RECORD;
            }
        }
    }
}
