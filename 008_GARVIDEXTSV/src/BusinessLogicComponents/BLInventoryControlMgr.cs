/*
 * Changes per-coil stock through a MySQL-backed inventory manager and keeps the owner's product
 * caches and VMS stock notifications in step. Most stock-changing methods follow one order. They
 * write to the database through _im and evict the cached product data on _parent.Product. Then,
 * when the machine is VMS managed (and for most methods also when MachineSettingsMgr.Vms2 is set),
 * they revalidate the coil for its fresh official count and product name and stage an AddStockQty
 * notification with a signed quantity. Pending-sale and sold markings only touch the database and
 * caches. FetchMerchandisingProductRecordsByMachineId turns a DataSet into one record array per
 * table.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.DatabaseComponents;

using DbMgr = GARVIDEX.TSV.DatabaseComponents;


namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLInventoryControlMgr
    {
        private readonly TSVMgr _parent;
        readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);  
        /// <summary>
        /// Created per instance; every inventory write in this class goes through it.
        /// </summary>
        readonly DbMgr.IInventoryMgr _im = new DbMgr.InventoryMgr_Mysql();
        
        public BLInventoryControlMgr(TSVMgr owner)
        {

            try {
                _parent = owner;

                XmlConfigurator.Configure();

                _log.Debug("::BLInventoryControlMgr()");
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::BLInventoryControlMgr[" + ex.Message + "]", ex);
            }
        } 

                
        /// <summary>
        /// Adds one inventory record per unit with one _im call each, so a quantity of 3 makes
        /// three database calls. A zero or negative quantity adds nothing but still uncaches the
        /// coil and, when VMS managed, stages a notification. Returns the revalidated official
        /// count, or 0 when not VMS managed.
        /// </summary>
        public int AddProductByCoil(string coilNumber, int quantity, int reasonCode)
        {

            var officialQty = 0;
            for (var i = 0; i < quantity; i++)
            {
                _im.AddProductByCoil(coilNumber,null);
            }

            _log.DebugFormat("AddProductByCoil: Added {0} items to coil {1}",quantity,coilNumber);

            // Evicts this coil's cached product so the revalidation that follows does not reuse
            // the old entry.
            _parent.Product.UncacheProductByCoil(coilNumber);
            
            // Unlike the other stock methods, this check does not also require
            // MachineSettingsMgr.Vms2.
            if (_parent.MachineSettings.VmsManaged)
            {
                try
                {
                    var pivr = _parent.Product.AdminValidateProductByCoil(coilNumber);
                    officialQty = pivr.OfficialCount;
                    _parent.Notification.AddStockQty(coilNumber, pivr.ProductName, quantity, pivr.OfficialCount, reasonCode, -1);
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to update coil qty on VMS",ex);
                    // Rethrows after logging, so the caller sees the failure even though the
                    // database rows were already added.
                    throw;
                }
                _log.Info("Staged info to update coil qty on VMS");
            }
            else
            {
                _log.Info("Not updating VMS stock levels because VmsManaged is set to false");
            }
            return officialQty;
        }
        
        /// <summary>
        /// Refuses to remap a coil that still holds stock of a different product. For example, a
        /// coil with OfficialCount 4 on product 12 cannot be mapped to product 15, while an empty
        /// coil, the same product or a null validation result passes through to _im.
        /// </summary>
        public void MapProductToCoilAndSync(int machineId, int coilNumber, int productId, int capacity, int userId)
        {
            var pivr = _parent.Product.AdminValidateProductByCoil(coilNumber.ToString());
            if (pivr != null && pivr.OfficialCount != 0 && pivr.ProductId != productId)
            {
                const string msg = "Aborting attempt to remap a populated coil to another product";
                _log.Error(msg);
                throw new Exception(msg);
            }
            _im.MapProductToCoilAndSync(machineId, coilNumber, productId, capacity, userId);
        }
        /// <summary>
        /// Same per-unit loop as AddProductByCoil, scoped to machineId and with no return value.
        /// The VMS notification here needs both VmsManaged and Vms2.
        /// </summary>
        public void AddProductToMachineByCoil(int machineId, string coilNumber, int quantity, int reasonCode)
        {
            for (var i = 0; i < quantity; i++)
            {
                _im.AddProductToMachineByCoil(machineId, coilNumber, null);
            }

            _parent.Product.UncacheProductByCoil(coilNumber);

            _log.DebugFormat("AddProductToMachineByCoil: for machine {0},  added {1} items to coil {2}", machineId, quantity, coilNumber);

            if (_parent.MachineSettings.VmsManaged && MachineSettingsMgr.Vms2)
            {
                try
                {
                    var pivr = _parent.Product.AdminValidateProductByCoil(coilNumber);
                    _parent.Notification.AddStockQty(coilNumber, pivr.ProductName, quantity, pivr.OfficialCount, reasonCode, -1);
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to update coil qty on VMS", ex);
                    throw;
                }
            }
            else
            {
                _log.Info("Not updating VMS stock levels because we're not configured to");
            }
        }

        /// <summary>
        /// Revalidates the coil, then tops it up to capacity through FillSingleCoil.
        /// </summary>
        public void FillCoil(string coilNumber, int reasonCode)
        {
            FillSingleCoil(_parent.Product.AdminValidateProductByCoil(coilNumber), reasonCode);
        }

        /// <summary>
        /// Fills every coil of the given machine from ValidateAllCoils, skipping null entries. A
        /// failure on one coil is logged and the loop moves on to the next.
        /// </summary>
        public void FillMachine(int machineID, int reasonCode)
        {
            var pivrs = _parent.Product.ValidateAllCoils();
            foreach (var pivr in pivrs.Where((pvr) => pvr != null && pvr.MachineId == machineID))
            {
                try 
	            {	        
                    FillSingleCoil(pivr, reasonCode);
	            }
	            catch (Exception e)
	            {
                    _log.Error("FillMachine failed to fill coil {0}" + pivr.CoilNumber + " " + e.Message, e);
	            }
                
            }
        }

        /// <summary>
        /// Adds CoilCapacity minus CoilQty units with one database call each: a capacity of 10 with
        /// 7 in the coil adds 3. A full or overfilled coil returns early with no cache or VMS
        /// change.
        /// </summary>
        public void FillSingleCoil(ProductValidationResult coilInfo, int reasonCode)
        {
            var delta = coilInfo.CoilCapacity - coilInfo.CoilQty;
            _log.InfoFormat("FillSingleCoil Coil {0} CoilQty {1} CoilCapacity {2} Delta {3}",coilInfo.CoilNumber,coilInfo.CoilQty,coilInfo.CoilCapacity,delta);
            if (delta <= 0)
            {
                return;
            }
            for (var i = 0; i < delta; i++)
                _im.AddProductToMachineByCoil(coilInfo.MachineId, coilInfo.CoilNumber, null);

            _parent.Product.UncacheProductByCoil(coilInfo.CoilNumber);

            _log.DebugFormat("AddProductToMachineByCoil: for machine {0},  added {1} items to coil {2}", coilInfo.MachineId, delta, coilInfo.CoilNumber);

            if (_parent.MachineSettings.VmsManaged && MachineSettingsMgr.Vms2)
            {
                try
                {
                    var pivr = _parent.Product.AdminValidateProductByCoil(coilInfo.CoilNumber);
                    _parent.Notification.AddStockQty(coilInfo.CoilNumber, pivr.ProductName, delta, pivr.OfficialCount, reasonCode, -1);
                }
                catch (Exception ex)
                {
                    // Unlike the other stock methods, a staging failure here is logged and not
                    // rethrown, so the database fill stands and FillMachine keeps going.
                    _log.Error("Failed to update coil qty on VMS", ex);
                }
            }
            else
            {
                _log.Info("Not updating VMS stock levels because we're not configured to");
            }
        }

        /// <summary>
        /// Clears every pending-sale mark, then drops both product caches wholesale, since any coil
        /// or product may have changed.
        /// </summary>
        public void ClearAllInventoryRecordsPendingSale()
        {
            _im.ClearAllInventoryRecordsPendingSale();
            _parent.Product.ClearProductByCoilCache();
            _parent.Product.ClearProductByProductIDCache();
        }
        public void ClearInventoryRecordPendingSale(int inventoryId)
        {
            _im.ClearInventoryRecordPendingSale(inventoryId);
            _parent.Product.ClearProductByCoilCache();
            _parent.Product.ClearProductByProductIDCache();
        }

        /// <summary>
        /// Marks one record pending and tells the product layer which product was pended, rather
        /// than clearing caches.
        /// </summary>
        public void MarkInventoryRecordPendingSale(int productID, int inventoryId)
        {
            _im.MarkInventoryRecordPendingSale(inventoryId);
            _parent.Product.AdviseInventoryPended(productID);
        }

        /// <summary>
        /// Removes quantity units in a single database call and stages the negated quantity to VMS,
        /// so removing 2 stages -2. Returns the revalidated official count, or 0 when VMS sync is
        /// off.
        /// </summary>
        public int RemoveProductByCoil(string coilNumber, int quantity, int reasonCode)
        {
            var officialQty = 0;    
            _im.RemoveProductByCoil(coilNumber,quantity);
            _log.DebugFormat("RemoveProductByCoil coil {0} quantity {1}",coilNumber, quantity);
 
            _parent.Product.UncacheProductByCoil(coilNumber);

            if (_parent.MachineSettings.VmsManaged && MachineSettingsMgr.Vms2)
            {
                try
                {
                    var pivr = _parent.Product.AdminValidateProductByCoil(coilNumber);
                    officialQty = pivr.OfficialCount;
                    _parent.Notification.AddStockQty(coilNumber, pivr.ProductName, quantity*-1, pivr.OfficialCount, reasonCode, -1);
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to stage stock (coilQTY) update to VMS", ex);
                    throw;
                }
            }
            else
            {
                _log.Info("Not updating VMS stock levels because we're not configured to");
            }
            return officialQty;
        }

        /// <summary>
        /// Empties a coil by reading its current OfficialCount and removing exactly that many.
        /// Unlike the other methods it stages the VMS notification whatever VmsManaged or Vms2 say,
        /// with a new count of 0. If staging fails, an EXCEPTION event is reported and the
        /// exception rethrown.
        /// </summary>
        public void ZeroOutCoil(string coilNumber, int reasonCode)
        {
                 _log.DebugFormat("ZeroOutCoil coil = {0} reason = {1}",coilNumber,reasonCode);

                // Must run before the removal, because the count read here is both what gets
                // removed and what is reported.
                var pivr = _parent.Product.AdminValidateProductByCoil(coilNumber);
                var quantity = pivr.OfficialCount;
 
                _im.RemoveProductByCoil(coilNumber, pivr.OfficialCount);
                 _log.DebugFormat("RemoveProductByCoil coil {0} quantity {1}",coilNumber, quantity);

                 _parent.Product.UncacheProductByCoil(coilNumber);

                try
                {
                    _parent.Product.UncacheProductByCoil(coilNumber);
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to uncache product-by-coil"+ex.Message,ex);
                }

                try
                {
                    _parent.Notification.AddStockQty(coilNumber, pivr.ProductName, quantity * -1, 0, reasonCode, -1);
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to stage stock (coilQTY) update to VMS", ex);
                    _parent.Notification.ReportEvent(DatabaseComponents.VMSEventType.EXCEPTION, 0, "Failed updating CoilQty. Inventory will be off!");
                    throw;
                }
                
            }
        
        /// <summary>
        /// Zeroes all inventory in the database and clears both caches; no VMS notification is
        /// staged.
        /// </summary>
        public void ZeroInventory()
        {
            _im.ZeroInventory();
            _parent.Product.ClearProductByCoilCache();
            _parent.Product.ClearProductByProductIDCache();

            _log.Error("Zeroing inventory but not updating CoilQTY table");

        }

        /// <summary>
        /// Machine-scoped removal. The log call inside the try runs Convert.ToInt32 on coilNumber,
        /// so a non-numeric coil string throws there. That exception is logged and rethrown after
        /// the database removal has already happened.
        /// </summary>
        public void RemoveProductFromMachineByCoil(int machineId, string coilNumber, int quantity, int reasonCode)
        {
            _im.RemoveProductFromMachineByCoil(machineId, coilNumber, quantity);
            _log.InfoFormat("RemoveProductFromMachineByCoil machineId {0} coilNumber {1} quantity {2} reasonCode {3}",
                            machineId, coilNumber, quantity, reasonCode);

            _parent.Product.UncacheProductByCoil(coilNumber);

            if (_parent.MachineSettings.VmsManaged && MachineSettingsMgr.Vms2)
            {
                try
                {
                    var pivr = _parent.Product.AdminValidateProductByCoil(coilNumber);
                    _log.Info("Notifying AVTVMS of stock update.");
                    _log.Info(String.Format(" SerialNumber:{0} ColumnNo:{1} productID:{2} QTY:{3}",
                                            _parent.MachineSettings.MachineSerialNumber, Convert.ToInt32(coilNumber),
                                            pivr.ProductId, quantity));
                    _parent.Notification.AddStockQty(coilNumber, pivr.ProductName, quantity*-1, pivr.OfficialCount, reasonCode, -1); 

                }
                catch (Exception ex)
                {
                    _log.Error("Failed staging stock level change notification to VMS", ex);
                    throw;
                }
            }
            else
            {
                _log.Info("Not updating VMS stock levels");
            }
        }
        /// <summary>
        /// Zeroes one coil in the database and uncaches it, with no VMS notification.
        /// </summary>
        public void ZeroProductByCoil(string coilNumber)
        {
            _im.ZeroProductByCoil(coilNumber);
            _parent.Product.UncacheProductByCoil(coilNumber);
            _log.Error("Zeroing inventory by coil but not updating CoilQTY table");
        }

        /// <summary>
        /// Marks a record sold and clears both product caches entirely.
        /// </summary>
        public void MarkInventoryRecordSoldByInventoryId(int inventoryId)
        {
            _im.MarkInventoryRecordSoldByInventoryId(inventoryId);
            _parent.Product.ClearProductByCoilCache();
            _parent.Product.ClearProductByProductIDCache();
        }

        /// <summary>
        /// Builds one record array per DataSet table, in table order. The result always has 10
        /// slots, and slots past the table count stay null. An eleventh table would index past the
        /// array; that exception, like a missing column or bad conversion, is logged and the partly
        /// filled array returned.
        /// </summary>
        public MerchandisingProductRecord[][] FetchMerchandisingProductRecordsByMachineId(int machineId)
        {
            var ret = new MerchandisingProductRecord[10][];
            try
            {
                _log.Debug("FetchMerchandisingProductRecordsByMachineID()");

                var ds = _im.FetchMerchandisingProductRecordsByMachineId(machineId);

                for (var j = 0; j < ds.Tables.Count; j++)
                {
                    var records = new MerchandisingProductRecord[1];
                    var maxrows = ds.Tables[j].Rows.Count;

                    // Resizing to the row count gives an empty array for a table with no rows.
                    Array.Resize(ref records, maxrows);

                    for (var i = 0; i < maxrows; i++)
                    {
                        // Category ids are not read from the row; all five are set to -1.
                        var mpr = new MerchandisingProductRecord
                                      {
                                          ProductId = Convert.ToInt32(ds.Tables[j].Rows[i]["ProductID"]),
                                          ProductName = ds.Tables[j].Rows[i]["ProductName"].ToString(),
                                          Price = Convert.ToSingle(ds.Tables[j].Rows[i]["Price"]),
                                          CoilNumber = ds.Tables[j].Rows[i]["CoilNumber"].ToString(),
                                          Quantity  = Convert.ToInt32(ds.Tables[j].Rows[i]["Qty"]),
                                          ProductCategory1Id = -1,
                                          ProductCategory2Id = -1,
                                          ProductCategory3Id = -1,
                                          ProductCategory4Id = -1,
                                          ProductCategory5Id = -1,
                                      };

                        records[i] = mpr;
                    }
               
                    ret[j] = records;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in FetchMerchandisingProductRecordsByMachineID(): "+ex.Message,ex );
            }
            return ret;
        }
    }
}
