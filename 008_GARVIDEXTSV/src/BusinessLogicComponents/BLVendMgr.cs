using System;
using System.Collections.Generic;
using System.Linq;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// This class takes care of all vending duties
    /// </summary>
  public class BLVendMgr
  {
    #region private members
    private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    private readonly TSVMgr _parent;

      /// <summary>
      /// Caches the sensor result "is empty" (true means empty) per product, and per product and
      /// coil, so the slow sensor is not polled on every inventory check. A missing entry means
      /// "not tested yet" and is returned as null. The cache is cleared when a door closes, after a
      /// vend, and on vend or drop failures.
      /// </summary>
      private class InventoryLevelCache
      {
          private readonly Dictionary<int, bool> _globalCache;
          private readonly Dictionary<string, bool> _perCoilCache;
          private readonly Dictionary<int, System.Text.RegularExpressions.Regex> _productKeyRegex;
          private readonly Func<int, int> _getProductId;
          private readonly log4net.Ext.GARVIDEX.IAVTLog _log = log4net.Ext.GARVIDEX.GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

          public InventoryLevelCache(Func<int, int> getProductId)
          {
              _globalCache = new Dictionary<int, bool>();
              _perCoilCache = new Dictionary<string, bool>();
              _productKeyRegex = new Dictionary<int, System.Text.RegularExpressions.Regex>();
              _getProductId = getProductId;
          }

          public void ClearCache()
          {
              _log.Info("InventoryLevelCache.ClearCache()");
              _globalCache.Clear();
              _perCoilCache.Clear();
          }

          private System.Text.RegularExpressions.Regex GetRegex(int productId)
          {
              if (_productKeyRegex.ContainsKey(productId))
                  return _productKeyRegex[productId];

              // The pattern for each product is built once and reused, because ClearProduct runs
              // after every successful vend.
              return _productKeyRegex[productId] = new System.Text.RegularExpressions.Regex(string.Format("^{0}\\.", productId));
          }

          public void ClearProduct(int productId)
          {
              _log.DebugFormat("Clearing inventory level cache for product {0}", productId);
              if (_globalCache.ContainsKey(productId))
                  _globalCache.Remove(productId);

              var matcher = GetRegex(productId);
              // Keys are "productId.coil" and the pattern is anchored with a trailing dot, so
              // clearing product 12 removes "12.5" but not "123.5". The keys are copied to a list
              // first because a Dictionary cannot be changed while its Keys are being enumerated.
              List<string> foundKeys = _perCoilCache.Keys.Where(key => matcher.IsMatch(key)).ToList();
              foreach (string key in foundKeys)
                  _perCoilCache.Remove(key);
          }

          public void ClearCoil(int coil)
          {
              _log.DebugFormat("Clearing inventory level cache for coil {0}", coil);
              // The getter maps a coil to its product, so clearing one coil drops the cached
              // levels of every coil that holds the same product. With no getter this does
              // nothing.
              if (_getProductId != null) ClearProduct(_getProductId(coil));
          }

          public bool SetGlobalLevel(int productId, bool isEmpty)
          {
              return (_globalCache[productId] = isEmpty);
          }

          private static string MakePerCoilKey(int productId, int coil)
          {
              return string.Format("{0}.{1}", productId, coil);
          }

          public bool SetPerCoilLevel(int productId, int coil, bool isEmpty)
          {
              return (_perCoilCache[MakePerCoilKey(productId, coil)] = isEmpty);
          }

          public bool? GetGlobalLevel(int productId)
          {
              var ret = _globalCache.ContainsKey(productId) ? _globalCache[productId] : (bool?)null;
              _log.DebugFormat("GetGlobalLevel ProductID: {0} Value: {1}", productId, ret);
              return ret;
          }

          public bool? GetPerCoilLevel(int productId, int coil)
          {
              var key = MakePerCoilKey(productId, coil);
              var ret = _perCoilCache.ContainsKey(key) ? _perCoilCache[key] : (bool?)null;
              _log.DebugFormat("GetPerCoilLevel ProductID: {0} Coil: {1} Value: {2}", productId, coil, ret);
              return ret;
          }
      }
    #endregion

    public delegate void VendingItemHandler(object o, VendingItemArgs e);

    public class VendingItemArgs : EventArgs
    {
      public ProductRecord ProductRecord;
    }

    public delegate void DropSensorBlockedHandler(int machineID);
    public event DropSensorBlockedHandler DropSensorBlocked;
    private readonly InventoryLevelCache _inventoryLevelCache;

    public void ClearInventoryLevelCache(int coilNumber)
    {
        _inventoryLevelCache.ClearCoil(coilNumber);
    }

    public void ClearInventoryLevelCache()
    {
        _inventoryLevelCache.ClearCache();
    }

    public IVendingMachineInterface Vmc; //make public to support platform gui
    public IAduRam4000 Adu4000; //Public to support platform gui
    public IAduRam5000 Adu5000; //Public to support platform gui

    public event VendingItemHandler VendingItem;
    private bool _failVendRemainder;
    private readonly bool _globalUnmanagedInventory;
    #region properties

    public bool Vending { get; private set; }
    #endregion

    #region events
    protected virtual void OnDropSensorBlocked(int machineID)
    {
      if (DropSensorBlocked != null)
      {
        DropSensorBlocked(machineID);
      }
    }

    protected virtual void OnVendingItem(ProductRecord prod)
    {
      if (VendingItem != null)
      {
        try
        {
          VendingItem(this, new VendingItemArgs { ProductRecord = prod });
        }
        catch (Exception e)
        {
          _log.Error("Exception notifying about vending item", e);
        }
      }
    }
    #endregion

    #region public methods

    private bool _zeroCurrentCoil;
    private IDeliveryBin _deliveryControl;
    private DropSensorInfo _dropSensorInfo;
    private bool _dropSensorAttached;

    /// <summary>
    /// BLVendMgr constructor
    /// </summary>
    public BLVendMgr(TSVMgr owner)
    {
        // The lambda reads _parent when it is called, not now. _parent is only assigned further
        // down, so a ClearCoil call made before construction finishes would see it as null.
        _inventoryLevelCache = new InventoryLevelCache((coilNumber) => _parent.Product.AdminValidateProductByCoil(coilNumber.ToString()).ProductId);
      // This uses owner, not _parent, because _parent is not assigned until the try block below.
      _globalUnmanagedInventory |= Convert.ToBoolean(owner.CustomMachineSettings.FetchSettingByKey("bUnmanagedInventory", "false"));
      try
      {
        _parent = owner;
        log4net.Config.XmlConfigurator.Configure();
        _log.Info("::BLVendMgr()");
      }
      catch (Exception ex)
      {
        _log.Error("Failed to create logger", ex);
      }
      CheckVendingComponent();
    }//BLVendMgr()

    /// <summary>
    /// Converts a dash separated hex string into bytes
    /// </summary>
    public static byte[] GetByteArray(string str)
    {
      string[] parts = str.Split('-');
      return parts.Select(hexByte => Convert.ToByte(hexByte, 16)).ToArray();
    }

    private void RAM4000_Received(RAM4000Tools.MessageReceivedArgs e)
    {
      _log.Info("Received Message from RAM4000 [" + e.Response + "] [" + e.Description + "]");
    }

    /// <summary>
    /// Build VMC interface if necessary
    /// </summary>
    private void CheckVendingComponent()
    {
      if (Vmc != null) return;

      int machineId;
      try
      {
        Vmc = VmcFactory.CreateVmcByPlatformName(_parent, MachineSettingsMgr.VmcPlatform, false);
        if (Vmc == null) return;

        switch (MachineSettingsMgr.VmcPlatform)
        {
          case "RAM4000":
            Adu4000 = Vmc.GetAduRam4000();
            break;

          case "RAM5000":
            Adu5000 = Vmc.GetAduRam5000();
            break;
        }
        _log.Debug("CheckVendingComponent: register for vms events");
        Vmc.VmsEvent += VmcEvent;

        // do not allow doors to stay open, auto clear if any are.
        try
        {
          if (MachineSettingsMgr.ClearMachineFaults)
          {
            foreach (int id in Vmc.MachineIds())
            {
              machineId = id;
              Vmc.ClearMachineFaults(machineId);
            }
          }
        }
        catch (Exception ex)
        {
          _log.Error("Failed clearing faults", ex);
        }

        // Try to set up time before standby if a product is abandoned
        try
        {
          foreach (int id in Vmc.MachineIds().
              Where(id => id < MachineSettingsMgr.AbandonedToStandbyMinutes.Count() && MachineSettingsMgr.AbandonedToStandbyMinutes[id] != 0))
          {
            machineId = id;
            Vmc.SetAbandonToStandby(machineId, MachineSettingsMgr.AbandonedToStandbyMinutes[machineId]);
          }
        }
        catch (Exception ex)
        {
          _log.Error("Failed setting time to standby if product abandoned", ex);
        }

        // Try to set up time before standby after product is taken
        try
        {
          foreach (int id in Vmc.MachineIds().Where(
              id => id < MachineSettingsMgr.TakenToStandbySeconds.Count() && MachineSettingsMgr.TakenToStandbySeconds[id] != 0))
          {
            machineId = id;
            Vmc.SetTakenToStandby(machineId, MachineSettingsMgr.TakenToStandbySeconds[machineId]);
          }
        }
        catch (Exception ex)
        {
          _log.Error("Failed to set time to standby after product taken", ex);
        }
      }
      catch (Exception ex)
      {
        _log.Error("Exception initializing vending component", ex);
        return;
      }
    }//CheckVendingComponent()

      /// <summary>
      /// Event types whose repeats are reported only once each. See IsDuplicate.
      /// </summary>
      private readonly Dictionary<VMSEventType, bool> _noisyErrors =
          new Dictionary<VMSEventType, bool>()
          {
              {VMSEventType.TLS_FAULT_IN_ELEVATOR_MOTOR, true},
              {VMSEventType.TLS_EMPTY_CHANNEL, true},
              {VMSEventType.TLS_INVALID_CHANNEL_REQUESTED, true},
              {VMSEventType.TLS_ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY, true},
              {VMSEventType.TLS_INVALID_TRAY_REQUESTED, true}
          };

      private readonly Dictionary<string, bool> _seenErrors = new Dictionary<string, bool>(); 
      /// <summary>
      /// Only the listed noisy error types are suppressed. Each distinct combination of type,
      /// message, channel, coil and address is reported only the first time it is seen during the
      /// life of this object, because _seenErrors is never cleared.
      /// </summary>
      private bool IsDuplicate(VmsEventArgs e)
      {
          if (!_noisyErrors.ContainsKey(e.EventType))
              return false;

          var key = string.Format("{0}{1}{2}{3}{4}", e.EventType, e.ExceptionMessage, e.Channel, e.CoilNumber, e.DeviceAddress);
          if (_seenErrors.ContainsKey(key))
              return true;

          _seenErrors[key] = true;
          return false;
      }

    /// <summary>
    /// Call-back for vms event generated in vms library
    /// </summary>
    private void VmcEvent(object source, VmsEventArgs e)
    {
      _log.Debug("LogEvent invoked");
      if (!IsDuplicate(e))
        _parent.Notification.ReportEvent((VMSEventType) e.EventType, 0, e.ExceptionMessage);

      switch (e.EventType)
      {
        case VMSEventType.DOOR_OPENED:
          break;

        case VMSEventType.DOOR_CLOSED:
          // A closed door may mean the stock has been changed, so every cached sensor level is
          // dropped.
          if (_inventoryLevelCache != null) _inventoryLevelCache.ClearCache();
          if (_parent.MaintenanceMgr.ServiceStatus != BLMaintenanceMgr.ServiceStatusMode.IN_SERVICE)
            _parent.MaintenanceMgr.OnServiceStatusEvent(BLMaintenanceMgr.ServiceStatusMode.IN_SERVICE, BLMaintenanceMgr.ServiceStatusReason.OPERATIONAL);
          break;

        case VMSEventType.CFE_WASTE_CONTAINER_FULL:
          break;

        case VMSEventType.TLS_INVALID_TRAY_REQUESTED:
        case VMSEventType.TLS_INVALID_CHANNEL_REQUESTED:
        case VMSEventType.TLS_EMPTY_CHANNEL:
        case VMSEventType.TLS_NO_CHANNEL_DETECTED:
        case VMSEventType.TLS_ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY:
            if (_inventoryLevelCache != null)
            {
                _inventoryLevelCache.ClearCoil(e.Channel);
            }
            if (_parent.MachineSettings.AutoZero)
            {
                // This only sets a flag. SafeZeroLastCoil picks it up after the next vend or drop
                // failure and zeroes that coil.
                _zeroCurrentCoil = true;
            }
            break;
        case VMSEventType.TLS_FAULT_IN_ELEVATOR_MOTOR:
            break;
        case VMSEventType.TLS_FAULT_IN_ELEVATOR_BELT:
            break;
        case VMSEventType.TLS_FAULT_IN_PHOTOTRANSISTORS:
            break;
      }
    }//VmcEvent()

    /// <summary>
    /// Probe the _vmc attribute for its device number and grab string from its attributes
    /// </summary>
    /// <remarks>
    /// Assumes all attribute valuesa re lists ... if list has more than one value
    /// dont know what to do, but if the list is empty, we return the defaultValue
    /// </remarks>
    public void PropagateVendAttribute(int machineId, IVendingMachineInterface vmc, Dictionary<string, List<string>> attributes, string name, string defaultValue)
    {
      string value = attributes.ContainsKey(name) ? attributes[name].DefaultIfEmpty(defaultValue).First() : defaultValue;
      _log.DebugFormat("PropagateVendAttribute MachineId={0} Name={1} DefaultValue={2} ActualValue={3}", machineId, name, defaultValue, value);
      vmc.SetVendProperty(machineId, name, value);
    }//PropagateVendAttribute()


    private int MachineIdFromCoil(int coil)
    {
        // Coil numbers carry the machine id in their hundreds. For example, coil 317 gives machine
        // 3, and coils 0 to 99 give machine 0.
        return coil/100;
    }

    #region "Inventory Check functions"

    /// <summary>
    /// Scans the machine for the inventory level 
    /// </summary>
    /// <param name="product">product to check</param>
    /// <param name="map">coils mapped per product</param>
    /// <remarks> checks the coils mapped to the product until one of them is not empty</remarks>
    /// <returns>the inventory count, or 0 if the product is empty</returns>
    public int CorrectInventoryGlobal(ProductValidationResult product, Dictionary<int, Dictionary<string, bool>> map)
    {
        _log.Info("CorrectInventoryGlobal(" + product.ProductId + ")");
        if (product.Result == ProductValidationResultEnums.INVALID_PRODUCT)
            return 0;

        // should be some kind of proper DI, but this direct method of resetting the cache allows
        // us to immediately take effect the adding of sensors
        CheckVendingComponent();

        //if no sensor is attached ... assume all products are good.
        if (Vmc == null)
           return product.InventoryCount;
        
        try
        {
            List<string> coils;
            if (map.ContainsKey(product.ProductId))
                coils = map[product.ProductId].Keys.ToList();
            else
                coils = new List<string>();

            // if no coils map to this product, assume it is empty...
            if (!coils.Any())
                return 0;

           //Check the VMC - just one time - to see if it has an inventory sensor ... we can cache this ... I BELIEVE we keep the answer to this 
            // question in the sensor somewhere, but the Modbus hits take too long to do every time we do this check
            // which happens alot. HasInventorySensor uses MACHINE ID and Coils; MACHINE ID uses the record ... so grab the first coil in the CoilMap

            if (!Vmc.HasInventorySensor(product.MachineId, coils.First()))
                return product.InventoryCount;

            // We can cache the 'is empty' result until we close the door or vend something

            bool? cachedLevel = _inventoryLevelCache.GetGlobalLevel((product.ProductId));
            if (cachedLevel != null)
            {
                product.IsEmpty = cachedLevel.Value;
                return product.IsEmpty ? 0 : product.InventoryCount;
            }

            // unfortunately because we can conceivably have multiple coils mapped to the product, and the product is
            // considered "empty" if ALL of the coils are empty, we could possibly make multiple trips down to the VMC

            var foundLevel = false;
            int? matchingCoil = null;
            // Coil numbers are strings in the map. The machine id is taken from the coil number
            // itself, so coil 205 belongs to machine 2.
            foreach (int coil in coils.Select((coilText) => Convert.ToInt32(coilText)))
            {
                matchingCoil = coil;

                // The global entry is overwritten on each coil that is tested. The loop stops at
                // the first non-empty coil, so the final global value is "empty" only if every
                // tested coil was empty. For coils [101, 102] where 101 is empty and 102 is not,
                // the global value ends as false and 101 is cached as empty.
                var isEmpty = _inventoryLevelCache.SetGlobalLevel(product.ProductId, !Vmc.CanVendProduct(MachineIdFromCoil(coil), coil.ToString()));
                _inventoryLevelCache.SetPerCoilLevel(product.ProductId, coil, isEmpty);

                _log.InfoFormat("Machine {0} Coil {1} is {2} [tested]", product.MachineId, coil, isEmpty ? "EMPTY" : "NON-EMPTY");

                // we just need to find at least one coil with product to "mark" product in cart as in stock
                if (isEmpty)
                    continue;

                foundLevel = true;
                break;
            }

            product.IsEmpty = !foundLevel;
            var stockCount = !foundLevel ? 0 : product.InventoryCount;
            _log.DebugFormat("According to \"sensor\" product {0} on coil {1} stockCount {2}", product.ProductId, matchingCoil, stockCount);
            return stockCount;

        }
        catch (Exception exc)
        {
            //Not all sensors return this value, catch and assume the inventory levels are as expected.
            _log.Error("CanVendProduct failed. Assuming inventory level is as expected", exc);
            product.IsEmpty = false;
            return product.InventoryCount;
        }
    }//CorrectInventory()

    /// <summary>
    /// Checks the inventory level of the product's own coil.
    /// </summary>
    /// <param name="product"></param>
    /// <returns></returns>
      public int CorrectInventoryForCoil(ProductValidationResult product)
      {
          _log.Info("CorrectInventoryForCoil()");

          CheckVendingComponent();

          //if no sensor is attached ... assume all products are good.
          if (Vmc == null)
              return product.InventoryCount;

          //Check the VMC - just one time - to see if it has an inventory sensor ... we can cache this ... I BELIEVE we keep the answer to this 
          // question in the sensor somewhere, but the Modbus hits take too long to do every time we do this check
          if (!Vmc.HasInventorySensor(product.MachineId, product.CoilNumber))
              return product.InventoryCount;
          try
          {
              // This throws FormatException if CoilNumber is not numeric. The catch below then
              // reports the product as in stock.
              var cachedLevel = _inventoryLevelCache.GetPerCoilLevel(product.ProductId, int.Parse(product.CoilNumber));
              if (cachedLevel != null)
              {
                  product.IsEmpty = cachedLevel.Value;
                  _log.InfoFormat("Machine {0} Coil {1} is {2} [cached]", product.MachineId, product.CoilNumber, product.IsEmpty ? "EMPTY" : "NON-EMPTY");
                  return product.IsEmpty ? 0 : product.InventoryCount;
              }

              product.IsEmpty = _inventoryLevelCache.SetPerCoilLevel(product.ProductId, int.Parse(product.CoilNumber), !Vmc.CanVendProduct(product.MachineId, product.CoilNumber));

              _log.InfoFormat("Machine {0} Coil {1} is {2} [tested]", product.MachineId, product.CoilNumber, product.IsEmpty ? "EMPTY" : "NON-EMPTY");
              return product.IsEmpty ? 0 : product.InventoryCount;
          }
          catch (Exception exc)
          {
              //Not all sensors return this value, catch and assume the inventory levels are as expected.
              _log.Error("CanVendProduct failed. Assuming inventory level is as expected", exc);
              product.IsEmpty = false;
              return product.InventoryCount;
          }
      }//CorrectInventory()
    #endregion

    /// <summary>
    /// Used to bump high-lows for multiple vends
    /// </summary>
    /// <param name="inventoryId"></param>
    /// <param name="coilNumber"></param>
    /// <returns></returns>
    private bool SafeZeroLastCoil(int inventoryId, string coilNumber, InventoryLevelAdjustmentReason reasonCode)
    {
      // The flag is consumed even when AutoZero is off, so a stale fault cannot zero a coil in a
      // later vend.
      if (!_zeroCurrentCoil) return false;
      _zeroCurrentCoil = false;

      if (!_parent.MachineSettings.AutoZero) return false;

      try
      {
        // Clearing the pending-sale flag may fail without stopping the process, but the coil is
        // still zeroed after that. An exception from ZeroOutCoil goes to the caller.
        _parent.InventoryControl.ClearInventoryRecordPendingSale(inventoryId);
      }
      catch (Exception e1)
      {
        _log.Error("Failed to clear pending inventory flag" + e1.Message, e1);
      }

      _parent.InventoryControl.ZeroOutCoil(coilNumber, (int)reasonCode);
      return true;
    }

    /// <summary>
    /// Vend a single item, with any vmc-specific handling required
    /// </summary>
    /// <param name="cartIndex">index of item in shopping cart to vend</param>
    /// <returns>true if vend success</returns>
    private bool VendItemGeneric(int cartIndex, bool lastItemForMachine)
    {
      _log.Debug("::VendItemGeneric()");
      _log.Debug("cartIndex:(" + cartIndex + ")lastItemForMachine:(" + lastItemForMachine + ")");
      var prod = _parent.ShoppingCart.Items[cartIndex];

      _log.Debug("prod.MachineId:(" + prod.MachineId + ")prod.ProductId:(" + prod.ProductId + ")");
      _log.Debug("prod.ShoppingCartItemType:" + prod.ShoppingCartItemType + ")");
      if (prod.ShoppingCartItemType == ShoppingCartItemTypes.GROUP_HEADER)
      {
        _log.Debug("GROUP_HEADER item. do nothing");
        return true;
      }
      if (_parent.ShoppingCart.DropShipOrder ||
          prod.ShoppingCartItemType == ShoppingCartItemTypes.DROP_SHIP ||
          prod.DropShipType == DropShipType.ENTITLEMENT)
      {
        _log.Info("DROP SHIP or ENTITLEMENT item. Mark as vend success");
        prod.VendResult = VendResultEnums.SUCCESS;
        _parent.ShoppingCart.NetSubTotalPrice += prod.Price;
        return true;
      }

      //Start at the first coil location, and work our way through all coils that offer same product
      //  trying to find some product that is not jammed.
      var coilCycle = _parent.Product.FetchCoilsByProductOneMachine(prod.ProductId, prod.MachineId).ToList();

      // Bump the original coil up to the top pf the list so the user's choice is first choice of products, if any
      var originalLocation = int.Parse(prod.CoilNumber);
      // Other coils with the same product come after the coil the shopper chose. Removing it from
      // the list first prevents that coil from being tried twice.
      coilCycle.RemoveAll(coil => originalLocation == coil); //dedupe
      coilCycle.Insert(0, originalLocation);

      var vendResult = prod.VendResult;

      // 2015-02-13
      // This is necessary to populate _dropSensorInfo
      // does not happen elsewhere because we cant count on "onvend" to be called by all checkout managers.. :(
      GetDeliveryInfo(prod.MachineId);

      if (Vmc == null)
      {
        prod.VendResult = VendResultEnums.EXCEPTION;
        return false;
      }

      // In multi-dispense mode a drop sensor that is still blocked from an earlier item marks the
      // result UNKNOWN, but the vend still goes ahead.
      if (_dropSensorAttached && _dropSensorInfo.MultiDispense && !Vmc.WaitForUnblockedDropSensor(prod.MachineId, _dropSensorInfo.MultiDispenseTimeout, OnDropSensorBlocked))
      {
        _log.Debug("Drop sensor blocked (b4vend)");
        vendResult = VendResultEnums.UNKNOWN;
        _parent.Notification.ReportEvent(VMSEventType.VEND_MGMT_DROP_SENSOR_FAILED, 0, "Drop sensor is blocked");
      }

      foreach (int location in coilCycle)
      {
        _log.Debug("Trying location " + location);
        // TryVendCoil returns false to stop the loop. That happens on success, and also after a
        // CookException, which counts as success.
        if (!TryVendCoil(cartIndex, location, ref prod, ref vendResult))
        {
          _log.Debug("Vend success, will not try any more coils");
          break;
        }
      }

      try
      {
          //Prefer machine from the prod, but if prod is null, use machine Id from cart
          if (prod == null)
          {
              _log.Error("No product cannot determine machineID to deliver");
          }
          else
          {
                TryDeliver(lastItemForMachine, prod.MachineId);  
          }
      }
      catch (Exception e)
      {
        _log.Error("Exception during delivery door operation", e);
      }

      try
      {
        // prod can be null at this point, in which case this throws, and the error is only logged.
        WaitDropBinClear(lastItemForMachine, vendResult , prod.MachineId);
      }
      catch (Exception e)
      {
        _log.Error("Exception waiting for elevator / drop bin clear", e);
      }

      // UNKNOWN counts as sold. The item is charged and marked sold even though the drop was not
      // confirmed.
      switch (vendResult)
      {
        case VendResultEnums.VEND_PENDING:
          _log.Error("Vend still pending when it should have completed. Assuming failed vend");
          prod.VendResult = VendResultEnums.EXCEPTION;
          return false;
        case VendResultEnums.DROP_SENSOR_FAILED:
        case VendResultEnums.EXCEPTION:
        case VendResultEnums.FUNDS_DENIED:
          prod.VendResult = vendResult;
          return false;

        case VendResultEnums.SUCCESS:
        case VendResultEnums.UNKNOWN:
          break;
        default:
          _log.Debug("Unexpected vend result " + vendResult);
          break;
      }

      prod.VendResult = vendResult;
      _parent.ShoppingCart.NetSubTotalPrice += prod.Price;

      _inventoryLevelCache.ClearProduct(prod.ProductId);

      _log.DebugFormat("_globalUnmanagedInventory = {0} Vmc.UnmanagedInventory(MachineID = {1}) = {2}", _globalUnmanagedInventory, prod.MachineId, Vmc.UnmanagedInventory(prod.MachineId));
      // The record is marked sold only when neither the global setting nor this machine says
      // inventory is unmanaged.
      if (!_globalUnmanagedInventory && !Vmc.UnmanagedInventory(prod.MachineId))
      {
        _parent.InventoryControl.MarkInventoryRecordSoldByInventoryId(prod.InventoryId);
      }
      _log.Info("Vend success");
      return true;
    }

    /// <summary>
    /// For elevator only machines, and dropbin enabled drop bin machines, wait for bin to empty
    /// </summary>
      private VendResultEnums WaitDropBinClear(bool lastItemForMachine, VendResultEnums vendResult, int machineID)
    {
      _log.DebugFormat("WaitDropBinClear(lastItemForMachine={0}, vendResult={1}, machineID={2}", lastItemForMachine, vendResult, machineID);
      if (_dropSensorInfo == null)
      {
        _log.Debug("Pass-through WaitDropBinClear... dropSensorInfo is NULL");
        return vendResult;
      }

      // For the last item of a machine with NoWaitDelivery, the wait is cut to 5000 ms. Otherwise
      // the multi-dispense timeout or the drop timeout is used.
      uint timeout = (uint)((lastItemForMachine && _parent.MachineSettings.NoWaitDelivery) ? 5000 :
        _dropSensorInfo.MultiDispense ? _dropSensorInfo.MultiDispenseTimeout : (uint)_dropSensorInfo.MsecTimeout);
      // After an exception nothing was dropped, so there is no reason to wait for the sensor to
      // clear.
      if (Vmc != null && _dropSensorAttached && vendResult != VendResultEnums.EXCEPTION &&
          !Vmc.WaitForUnblockedDropSensor(machineID, timeout, OnDropSensorBlocked))
      {
          _log.DebugFormat("Drop sensor blocked (after vend) vendResult {0} lastItemForMachine {1} NoWaitDelivery {2}", vendResult, lastItemForMachine,
              _parent.MachineSettings.NoWaitDelivery);
        vendResult = VendResultEnums.UNKNOWN;
        _parent.Notification.ReportEvent(VMSEventType.VEND_MGMT_DROP_SENSOR_FAILED, 0, "Drop sensor is blocked");
      }
      return vendResult;
    }

    /// <summary>
    /// Check the drop bin, and deliver the products if drop bin says so
    /// </summary>
      private void TryDeliver(bool lastItemForMachine, int machineID)
    {
      if (Vmc == null || _dropSensorInfo == null || !_dropSensorInfo.MultiDispense) return;
      _deliveryControl = Vmc.GetDeliveryControl(machineID);
      try
      {
          _log.Debug("Deliver?");
        // Items are released when the bin is full. They are also released on the last item for the
        // machine, but only when the machine has no separate delivery control.
        if ((_deliveryControl == null && lastItemForMachine) || Vmc.DeliveryBinFull(machineID))
        {
          _log.Debug("Attempting to deliver all vended items");
          Vmc.Deliver(machineID);
        }
      }
      catch (Exception e)
      {
        _log.Error("Failed delivering items", e);
        _parent.Notification.ReportEvent(VMSEventType.VEND_MGMT_VEND_FAILED, 0, "Failed to deliver 0 or more items");
      }
    }

    /// <summary>
    /// Attempts to get product from specified coil. Sets coil to product's coil as needed.
    /// </summary>
    /// <returns>true if vend should be attempted on next coil</returns>
    private bool TryVendCoil(int cartIndex, int location, ref ProductRecord prod, ref VendResultEnums vendResult)
    {
      try
      {
        // A different coil means the cart line must first be swapped for the same product on that
        // coil. If the swap fails, the next coil is tried.
        if (int.Parse(prod.CoilNumber) != location)
        {
          if (!_parent.ShoppingCart.ExchangeItemForSameProductOnCoil(cartIndex, location))
          {
            _log.InfoFormat("Failed to exchange for product on coil {0}", location);
            return true;
          }
          // The item is read again because the swap replaced the cart entry. The caller sees it
          // through ref.
          prod = _parent.ShoppingCart.Items[cartIndex];
        }
      }
      catch (Exception e)
      {
        _log.Debug("Failed to swap product in cart for one on another coil", e);
        return true;
      }

      OnVendingItem(prod);

      _log.Info(String.Format("b4 vend product Location {0}/{1}:{2}",
          MachineSettingsMgr.VmcPlatform, prod.MachineId, location));

      try
      {
        if (DoVend(prod, location, ref vendResult))
        {
          _log.Debug("DoVend returned true, vend incomplete, returning");
          return true;
        }
          
      }
      catch (Exception e)
      {
        vendResult = VendResultEnums.EXCEPTION;
        _parent.Notification.ReportEvent(VMSEventType.VEND_MGMT_VEND_FAILED, 0, e.Message);
        _inventoryLevelCache.ClearCache();
        SafeZeroLastCoil(prod.InventoryId, prod.CoilNumber, InventoryLevelAdjustmentReason.AutoDetected);

        _log.Error("Vend operation failed", e);
        // A CookException falls through to the success path.
        if (!(e is CookException)) return true; //basically for cook, exception is success... yep
      }

      _log.Info("af vend product");

      if (_dropSensorAttached)
      {
        if (WaitForDropSensor(prod, ref vendResult)) return true;
      }
      else //no drop sensor to test - 
      {
        if (_deliveryControl != null)
        {
          //HID said, when RAM4000 drops a product, it is always good
          _log.Debug("Calling AddProduct on DeliveryControl");
          _deliveryControl.AddProduct();
        }
      }
      vendResult = VendResultEnums.SUCCESS;
      return false;
    }//TryVendCoil()

    /// <summary>
    /// Request the vmc check for the product drop, wait if necessary
    /// </summary>
    private bool WaitForDropSensor(ProductRecord prod, ref VendResultEnums vendResult)
    {
      _log.Debug("Waiting for drop sensor");
      bool productDropped = true;
      try
      {
        // A sensor exception counts as a failed drop, the same as a false result, so the next coil
        // is tried.
        productDropped = Vmc.CheckDropSensor(prod.MachineId, _dropSensorInfo.MsecTimeout);
      }
      catch (Exception ex)
      {
        _parent.Notification.ReportEvent(VMSEventType.VEND_MGMT_DROP_SENSOR_FAILED, 0, ex.Message);
        _log.Error("Exception checking drop sensor, assuming failed.", ex);
        productDropped = false;
      }

      if (!productDropped)
      {
        vendResult = VendResultEnums.DROP_SENSOR_FAILED;
        _log.Error("Drop sensor detected vend failure");

        _parent.Notification.ReportEvent(VMSEventType.VEND_MGMT_VEND_FAILED, 0,
            string.Format("Drop undetected {0}:{1} [{2}]", prod.MachineId, prod.CoilNumber, prod.ProductName));
        
        // All cached levels are dropped after a failed drop, not only this product's.
        _inventoryLevelCache.ClearCache();
        SafeZeroLastCoil(prod.InventoryId, prod.CoilNumber, InventoryLevelAdjustmentReason.AutoDetected);
        return true;
      }
      _log.Debug("Product dropped.");
      return false;
    }//WaitForDropSensor()

    /// <summary>
    /// Actually vends the prod from the vending machine
    /// </summary>
    /// <returns>true if the method should wait for the drop sensor</returns>
    private bool DoVend(ProductRecord prod, int location, ref VendResultEnums vendResult)
    {
      if (Vmc == null)
      {
        _log.Error("Cannot vend product since no vending machine object was constructed");
        _parent.Notification.ReportEvent(VMSEventType.VEND_MGMT_VEND_FAILED, 0, "Never constructed vending machine object");
        vendResult = VendResultEnums.EXCEPTION;
        return true;
      }

      // Properties left over from the previous item are cleared before the cooking and per-item
      // properties are applied.
      Vmc.ResetVendProperties(prod.MachineId);

      if (Vmc.CanCook(prod.MachineId))
      {
        PropagateVendAttribute(prod.MachineId, Vmc, prod.Attributes, "cookTime", "0");
        PropagateVendAttribute(prod.MachineId, Vmc, prod.Attributes, "coolDownTime", "0");
      }
      else
        _log.Debug("Non-cook vmc, not setting cook properties");

      if (prod.VendProperties != null)
      {
          _log.DebugFormat("Setting {0} Vend Properties for '{1}'", prod.VendProperties.Count, prod.ProductName);
          foreach (var entry in prod.VendProperties) Vmc.SetVendProperty(prod.MachineId, entry.Key, entry.Value);
      }
      else
      {
          _log.DebugFormat("No vend proprties on item '{0}' of type {1}", prod.ProductName, prod.ShoppingCartItemType);
      }

      Vmc.VendProduct(prod.MachineId, location.ToString());
      return false;
    }//DoVend()
    #endregion

    private void GetDeliveryInfo(int machineID)
    {
      _deliveryControl = Vmc != null ? Vmc.GetDeliveryControl(machineID) : null;
      _dropSensorInfo = new DropSensorInfo();

      if (Vmc != null)
      {
        // The VMC's own drop-sensor settings are used first, and the machine settings only when
        // the VMC returns null.
        _dropSensorInfo = Vmc.GetDropSensorInfo(Vmc.DeviceName(machineID), machineID);
        if (_dropSensorInfo == null)
          _dropSensorInfo = _parent.MachineSettings.DropSensorInfo(Vmc.DeviceName(machineID), machineID);
          _parent.MachineSettings.DropSensorInfo(Vmc.DeviceName(machineID), machineID);
      }

      _dropSensorAttached = _dropSensorInfo.HasDropSensor;
      _log.DebugFormat("DropTimeout: {0} DropSensorAttached: {1}", _dropSensorInfo.MsecTimeout, _dropSensorAttached);
    }

    /// <summary>
    /// The meat and potatoes of vending items ... give them what they wanted.
    /// </summary>
    /// <remarks>HW is handled in this step as well via the HID calls for RAM boards.</remarks>
    /// <returns></returns>
    public VendResultEnums Vend()
    {
      var returnValue = VendResultEnums.UNKNOWN;
      Vending = true;
      _parent.ReceiptManager.Reset();

      _log.Info("Vend()");
      CheckVendingComponent();
      try
      {
        //drop-ship orders i.e. inventory items from kiosk non-handled.
        if (_parent.ShoppingCart.Items.Any(item => item.ShoppingCartItemType == ShoppingCartItemTypes.DROP_SHIP)) _parent.ShoppingCart.CommitShipOrder();

        int vendFailCount = 0;
        _parent.ShoppingCart.Dump();
        var items = _parent.ShoppingCart.Items;

        if (Vmc == null)
          return VendResultEnums.EXCEPTION;

        // Multi-vend mode is on only when more than one line has the type ITEM. Headers and
        // drop-ship lines are not counted.
        Vmc.StartMultiVend(items.Count(item => item.ShoppingCartItemType == ShoppingCartItemTypes.ITEM) > 1);

        //In per-item checkout, because of kiosk upsell screens, we need to do the vend request here instead
        // of keeping it in the TSVMgr.Checkout() method, preventing use of VendItemGeneric

        for (var itemIndex = 0; itemIndex < items.Count; itemIndex++)
            {
                var fundsApproved = true;
                // This is asked again for each item. If funds are denied, that item is skipped
                // without a vend but its delivery and bin handling still run.
                var byItemCheckout = _parent.CheckoutManager.CheckoutByItem();

                if (byItemCheckout)
                {
                    fundsApproved = _parent.CheckoutManager.VendRequest(items[itemIndex], _parent.MachineSettings.VendRequestToutMsec);
                    if (!fundsApproved)
                    {
                        _log.Debug("Skipping vend of item because funds were denied during per-item-checkout");
                        items[itemIndex].VendResult = VendResultEnums.FUNDS_DENIED;
                    }
                }

                var isLastItemForMachine = _parent.ShoppingCart.IsLastItemForMachine(itemIndex);
                var vendSuccess = fundsApproved ? VendItemGeneric(itemIndex, isLastItemForMachine) : ProcessNotVended(items, itemIndex, isLastItemForMachine);

                vendFailCount += vendSuccess ? 0 : 1;

                try
                {
                    if (byItemCheckout && fundsApproved)
                        _parent.CheckoutManager.VendComplete(vendSuccess, items[itemIndex], _parent.MachineSettings.VendCompleteToutMsec);
                }
                catch (Exception ex)
                {
                    _log.Error(string.Format("Failed to report vend {0}", vendSuccess ? "success" : "fail") + ex.Message, ex);
                }

                _log.DebugFormat("Item {0} vendSuccess {1}", items[itemIndex].ProductName, vendSuccess);

                // A failed must-vend item stops the remaining items. Post-vend processing still
                // runs on what was vended.
                if (IsValidItem(itemIndex, items) && IsVendItemBreakNeeded(items, itemIndex, vendSuccess))
                {
                    _log.Error("Must-vend product failed to vend, so aborting vend of remaining items.");
                    break;
                }
            }

        _parent.ShoppingCart.VendFailCount = vendFailCount;
        
        //kiosk hardware cleanup happens here
        Vmc.EndMultiVend();

        //Reply messages sent here
        DoPostVendProcessing();

        _log.DebugFormat("Vend fail count: {0}", vendFailCount);
        _log.Debug("Item vend statuses: " + string.Join(",", items.Select(item => item.VendResult.ToString()).ToArray()));
       
        // If every item failed, the first failure reason is returned. First throws if no item has
        // one of those three results, and the catch below then leaves the result as UNKNOWN.
        returnValue = vendFailCount < _parent.ShoppingCart.GetItemCount()
            ? VendResultEnums.SUCCESS
            : items.First(item => item.VendResult == VendResultEnums.EXCEPTION || item.VendResult == VendResultEnums.DROP_SENSOR_FAILED || item.VendResult == VendResultEnums.FUNDS_DENIED).VendResult;

        if (returnValue == VendResultEnums.SUCCESS && _parent.ShoppingCart.Coupon != null)
          _parent.Coupon.MarkCouponUsed(_parent.ShoppingCart.Coupon.CouponID);
      }
      catch (Exception e)
      {
        _log.Error("Caught Exception in Vend", e);
      }
      finally
      {
        Vending = false;
      }
      _log.Info("returning: " + returnValue);
      return returnValue;
    }//Vend()

    private bool IsValidItem(int itemIndex, List<ProductRecord> items)
    {
        if (itemIndex < items.Count && items[itemIndex] != null)
        {
            return true;
        }

        _log.ErrorFormat("No item at index {0}... error!", itemIndex);
        return false;
    }

    private bool IsVendItemBreakNeeded(List<ProductRecord> items, int itemIndex, bool vendSuccess)
    {
        return !vendSuccess && _parent.ShoppingCart.MustVend(items[itemIndex]);
    }

    private bool ProcessNotVended(List<ProductRecord> items, int itemIndex, bool isLastItemForMachine)
    {
        var item = items[itemIndex];
        var vendSuccess = false;

        // items is indexed above before this null check, so a null list throws there.
        if (items == null || items.Count <= itemIndex)
        {
            _log.Error("No item so cannot TryDeliver");
        }
        else
        {
            TryDeliver(isLastItemForMachine, items[itemIndex].MachineId);
        }
        WaitDropBinClear(isLastItemForMachine, item.VendResult, items[itemIndex].MachineId);

        return vendSuccess;
    }

    public VendResultEnums VendSingleItem(List<ProductRecord> items)
    {
      _log.Info("VendSingleItem()");
      CheckVendingComponent();

      if (!Vending)
      {
          try
          {
              _parent.ReceiptManager.Reset();
          }
          catch (Exception)
          {}
      }

      Vending = true;
      var vendResult = VendResultEnums.UNKNOWN;

      // After a must-vend failure, later single-item calls report an empty cart until Reset clears
      // the flag. Vending has already been set true and is reset by the finally block.
      if (_failVendRemainder) return VendResultEnums.SHOPPING_CART_EMPTY;

      try
      {
        _parent.ShoppingCart.Dump();
        
        bool isLastItemForMachine;
        int itemIndex = _parent.ShoppingCart.GetNextItemToVend(out isLastItemForMachine);

        // vend an item at the current index...
        if (itemIndex < 0)
        {
          _log.Info("No items to vend. Shopping cart is empty");
          Vending = false;
          return VendResultEnums.SHOPPING_CART_EMPTY;
        }

        
        _parent.ShoppingCart.VendFailCount += VendItemGeneric(itemIndex, isLastItemForMachine) ? 0 : 1;

        var prod = items[itemIndex];
        vendResult = prod.VendResult;

        try
        {
          _log.Debug("Attempting to deliver all vended items");
          var deliveryControl = Vmc.GetDeliveryControl(prod.MachineId);
          if ((deliveryControl == null &&
               isLastItemForMachine) ||
              Vmc.DeliveryBinFull(prod.MachineId)) Vmc.Deliver(prod.MachineId);
        }
        catch (Exception e)
        {
          _log.Error("Failed delivering items", e);
        }

        switch (vendResult)
        {
          case VendResultEnums.SUCCESS:
          case VendResultEnums.UNKNOWN:
            break;
          default:
            // A failed must-vend item ends the transaction at once, so the sale is reported for
            // whatever vended before it.
            if (_parent.ShoppingCart.MustVend(prod))
            {
              Vending = false;
              _failVendRemainder = true;
              DoPostVendProcessing();
            }
            break;
        }

        // Post-vend processing runs once, after the last item, unless a must-vend failure has
        // already run it.
        if (!_failVendRemainder && _parent.ShoppingCart.GetNextItemToVend(out isLastItemForMachine) < 0)
        {
          Vending = false;
          DoPostVendProcessing();
        }
      }
      catch (Exception e)
      {
        _log.Error("Caught Exception in VendSingleItem", e);
      }
      finally
      {
        Vending = false;
      }
      return vendResult;
    }//VendSingleItem()

    public void Reset()
    {
      _log.Info("BLVendMgr::Reset()");
      CheckVendingComponent();
      // A cashless vend in progress resets MDB. Otherwise an open cashless session is just ended.
      if (_parent.CheckoutManager.InCashlessVend())
        _parent.CheckoutManager.ResetMDB();
      else if (_parent.CheckoutManager.InCashlessMDBSession())
        _parent.CheckoutManager.EndCashlessSession();

      try
      {
        _failVendRemainder = false;
        if (_parent != null && _parent.ReceiptManager != null)
        {
          _parent.ReceiptManager.Reset();
        }

        if (Vmc != null)
        {
          Vmc.TurnOffPayline();
        }
      }
      catch (Exception)
      {
        _log.Debug("BLVendMgr Failed to turn off payline on Reset()");
      }
      
    }//Reset()
    #region private methods

    /// <summary>
    /// Common post-vend handling
    /// </summary>
    private void DoPostVendProcessing()
    {
      try
      {
        _log.Info("::BLVendMgr.DoPostVendProcessing()");
        _parent.ReceiptManager.ReceiptAvailable = true;

        //For multi-vend if 1 item out of 10 fails we still need to create a sales record
        var itemCount = 0;
        var dsCount = 0;
        _parent.ShoppingCart.GetItemCounts(ref itemCount, ref dsCount);
        // A sale is recorded if any drop-ship line exists or at least one item vended. For
        // example, 10 items with 1 failure is still a sale.
        if (dsCount != 0 || (_parent.ShoppingCart.VendFailCount < itemCount))
        {
          if (dsCount > 0)
          {
            _parent.ReceiptManager.EmailReceipt.SendDropShipOrder();
          }

          int? couponId = null;
          if (_parent.ShoppingCart.Coupon != null) { couponId = _parent.ShoppingCart.Coupon.CouponID; }


          decimal? discount = _parent.ShoppingCart.NetDiscount;
          // A zero discount is reported as null, not 0.
          if (discount == 0) { discount = null; }

          // this function handles the following in checkRequiredIncremental ...
          // - Finished transaction xml
          // - Finished transaction summary
          // - Calls into the authorize.net to capture money or void
          // - Calls into VMS to update the sales records
          if(MachineSettingsMgr.ReportSaleToVms && MachineSettingsMgr.Vms2)
          {
            _log.Info("Reporting sale to VMS");
          switch (_parent.ShoppingCart.PaymentMethod)
          {
            case PaymentMethodEnums.CREDIT_CARD:
                // We still report/create the sales transaction if there is a CC server issue...
                if(_parent.CreditCard.LastAuthResponse.Result != ProcessCreditCardResultEnums.NO_CONNECTION)
                {
                    _parent.Notification.ReportCcSalesTransaction(
                    _parent.ShoppingCart.NetTotalPrice,
                    couponId,
                    discount,
                    _parent.ShoppingCart.CustomerId,
                    _parent.IdentityMgr.GetLoggedInShopperId(),
                    _parent.CreditCard.LastTsvCreditCardTransactionId, _parent.ShoppingCart.Surcharges);
                }
                else
                {
                    _parent.Notification.ReportCcSalesTransaction(
                        0,
                        couponId,
                        discount,
                        _parent.ShoppingCart.CustomerId,
                        _parent.IdentityMgr.GetLoggedInShopperId(), null, _parent.ShoppingCart.Surcharges);

                    if (_parent.Notification.SalesTransactionId != null)
                    {
                        _parent.CreditCard.LastAuthResponse.SetPostVendDetails(
                            _parent.ShoppingCart.NetTotalPrice, _parent.Notification.SalesTransactionId.Value);

                    }
                }

                //for single item vends, do not settle!
                if (_parent.ShoppingCart.NetTotalPrice != 0)
                    _parent.CreditCard.SettleCreditCard();
              break;

            case PaymentMethodEnums.DEBIT_CARD:
            case PaymentMethodEnums.PRIVATE_DEBIT_CARD:
              _parent.Notification.ReportDebitCardSalesTransaction(
                  _parent.ShoppingCart.NetTotalPrice,
                  couponId,
                  discount,
                  _parent.ShoppingCart.CustomerId,
                  _parent.IdentityMgr.GetLoggedInShopperId(),
                  _parent.ShoppingCart.Surcharges);
              break;

            default:
              _parent.Notification.ReportCashSalesTransaction(
                  _parent.ShoppingCart.NetTotalPrice,
                  _parent.ShoppingCart.CashBalance,
                  _parent.ShoppingCart.CashBalance - _parent.CheckoutManager.CreditBalance(),
                  couponId,
                  discount,
                  _parent.ShoppingCart.CustomerId,
                  _parent.IdentityMgr.GetLoggedInShopperId(), _parent.ShoppingCart.Surcharges);
              break;
          }

        #region "log the sales transaction details"
        var fullCart = AggregateShoppingCartForReporting();

        foreach (ProductRecord product in fullCart)
        {
            int? coilNumber = Vmc.CoilToCoilNumber(product.CoilNumber);
            // A coil number of 0 is reported as null.
            if (coilNumber == 0)
                coilNumber = null;

            var itemPrice = product.Price;
            //we have to use a separate process to avoid multiple entries when we have group requested on
            //capacity items
            if (product.ShoppingCartItemType == ShoppingCartItemTypes.GROUP_HEADER)
            {
                //we need to report the actual vended item under this header
                //but we can't at this point yet!
                itemPrice = 0;
            }

            // InsertRef holds the count of vended units set by the aggregation step. Lines with no
            // vended units are not reported.
            if (product.InsertRef > 0)
            {
                _parent.Notification.ReportSalesTransactionDetail(product.ProductId,
                    coilNumber,
                    (product.ShoppingCartItemType.Equals(ShoppingCartItemTypes.DROP_SHIP) ? true : false),
                    itemPrice,
                    product.InsertRef,
                    product.ProductName,
                    _parent.ShoppingCart.ShipOrder.ShipOrderId);
            }
            
        }
    
        #endregion

        #region Capture Images on Single Item vends
        // The name includes the sales transaction id, so this must run before
        // ResetSalesTransactionId.
        string fileName = MachineSettingsMgr.ImagePath + "\\Transactions\\" + _parent.Notification.SalesTransactionId + "_FRONT.jpg";
        if (_parent.BCameraOnCardAuth)
        {
            _log.Debug("bCameraOnCardAuth: True");
            _parent.Webcam.SaveStoredFrameToFile(fileName);
        }
        else if (_parent.BCamOnVend)
        {
            _log.Debug("cam on vend transaction");
            _parent.Webcam.StoreFrameFromLiveFeed();
            _parent.Webcam.SaveStoredFrameToFile(fileName);
            _parent.Webcam.Stop();
        }
        else
        {
            _log.Debug("Not storing camera image");
        }
        #endregion
          }
          else 
          {
            _log.Info("Not reporting sale to VMS");
          }
          
          _parent.ReceiptManager.EmailReceipt.EmailReceiptFromMachine();
          _parent.ReceiptManager.RequestReceipt(false);

          _parent.ShoppingCart.TransactionNumber = _parent.Notification.SalesTransactionId;
          //we've reported the sale, lets discard the client transaction id stored in the notification manager
          _parent.Notification.ResetSalesTransactionId();

        }
        else
        {
          _log.Info("No items vended. Do not charge");
          if (_parent.ShoppingCart.PaymentMethod == PaymentMethodEnums.CREDIT_CARD)
          {
            _parent.CreditCard.TryReverseAuthorization();
          }
          _parent.ReceiptManager.EmailReceipt.EmailVendFailureReceiptFromMachine();
        }
      }
      catch (Exception e)
      {
        _log.Error("Caught Exception in DoPostVendProcessing()", e);
      }
    }//DoPostVendProcessing()

    /// <summary>
    /// Aggregates items in a cart list
    /// </summary>
    /// <returns></returns>
    private IEnumerable<ProductRecord> AggregateShoppingCartForReporting()
    {
      _log.Info("AggregateShoppingCartForReporting()");
      List<ProductRecord> products = new List<ProductRecord>();
      try
      {
        foreach (var prod in _parent.ShoppingCart.Items)
        {
          _log.Info("Checking Product: " + prod.ProductId);

          string coil = prod.CoilNumber;
          int prodId = prod.ProductId;
          ShoppingCartItemTypes itemType = prod.ShoppingCartItemType;
          decimal productPrice = prod.Price;

          // Cart lines are grouped by product, type, coil and price. The first line of each group
          // carries the count.
          if (!products.Any(summaryProd => summaryProd.ProductId == prodId && 
                                           summaryProd.ShoppingCartItemType == itemType && 
                                           summaryProd.CoilNumber == coil && 
                                           summaryProd.Price == productPrice))
          {
            prod.InsertRef = GetQtyOfItemInCart(prodId, coil, itemType, productPrice);
            products.Add(prod);
          }
          else
            _log.Info("Duplicate product. Not adding");

        }

        return products;
      }
      catch (Exception e)
      {
        _log.Error("Caught Exception in AggregateShoppingCartForReporting(): " + e.Message, e);
      }
      return products;

    }//AggregateShoppingCartForReporting()

   

    /// <summary>
    /// Gets the number of items vended for a particular product on a coil.
    /// </summary>
    /// <returns></returns>
    private int GetQtyOfItemInCart(int prodId, string coil, ShoppingCartItemTypes itemType, decimal productPrice)
    {
      _log.Info(string.Format("GetQtyOfItemInCart({0} {1} {2} {3})", prodId, coil, itemType, productPrice));
      int quantity = 0;
      try
      {
        // Only lines with SUCCESS or UNKNOWN are counted, together with group headers, so failed
        // units are never reported as sold.
        quantity += _parent.ShoppingCart.Items.Count(
           prod => prod.ProductId == prodId &&
             prod.CoilNumber == coil &&
               prod.ShoppingCartItemType == itemType &&
                 prod.Price == productPrice &&
                   (prod.VendResult == VendResultEnums.SUCCESS ||
                    prod.VendResult == VendResultEnums.UNKNOWN ||
                    prod.ShoppingCartItemType == ShoppingCartItemTypes.GROUP_HEADER));
      }
      catch (Exception e)
      {
        _log.Error("Caught Exception in GetQtyOfItemInCart(): " + e.Message, e);
      }
      _log.Debug("GetQtyOfItemInCart returning[" + quantity + "]");
      return quantity;
    }//GetQtyOfItemInCart()

     #endregion
  }//class
}//namespace
