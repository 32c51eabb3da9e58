using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using GARVIDEX.TSV.couponService;
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
	/// <summary>
	/// Coupon calls go through the remote service. When VmsCompatLevel is below 4, coupons are only
	/// validated: nothing is reserved, marked used or released.
	/// </summary>
	public class BLCouponManager
	{
		private readonly TSVMgr _parent;
		private CouponSvc _coupon;
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	
		public BLCouponManager(TSVMgr owner)
		{
            XmlConfigurator.Configure();
			_log.Debug("::BLCouponManager()");
            _parent = owner;
            // Under Mono, System.Web's start (by the first SOAP client) hands the process's
            // configuration to its own, which reads machine.config alone: it is started here and
            // the kiosk's configuration put back, before another thread reads it.
            var config = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var own = config?.GetValue(null);
            RuntimeHelpers.RunClassConstructor(typeof(System.Web.HttpRuntime).TypeHandle);
            config?.SetValue(null, own);
            // CouponSvc is built on a background STA thread so the constructor does not wait for
            // it. Until it finishes, and forever if it fails, _coupon is null and service calls
            // throw. Those exceptions are caught and logged by the methods below.
            var init = new Thread(() =>
            {
                try
                {
                    _coupon = new CouponSvc();
                }
                catch (Exception e)
                {
                    _log.Error("Failed to construct CouponSvc", e);
                }
            });
            // As a background thread it does not keep the process alive at exit.
            init.IsBackground = true;
            init.SetApartmentState(ApartmentState.STA);
            init.Start();
		}

 
		/// <summary>
		/// This function will validate a coupon code using the Web Service
		/// and return a Coupon object upon success
		/// </summary>
		/// <param name="couponCode"> alpha-numeric coupon code </param>
		/// <returns>Coupon object or Null</returns>
	
		public CouponData ValidateCoupon(string couponCode)
		{
            _log.Info("Enter ValidateCoupon()");

            // A null cart gives the same null result as an invalid code.
            if (_parent.ShoppingCart == null)
            {
                _log.Error("Attempt to ValidateCoupon before system fully up");
                return null;
            }

			CouponData Coupon = new CouponData();
	            
			try
			{
			    _log.Debug("Reserve(" + couponCode + "," + MachineSettingsMgr.MachineSerialNumber + ")");
				// Below level 4 the code is only checked; from level 4 it is reserved for
				// CouponReservationMinutes.
				Coupon = (MachineSettingsMgr.VmsCompatLevel < 4) ?
                    _coupon.ValidateCoupon(
                        couponCode,
                        MachineSettingsMgr.MachineSerialNumber) :
                    _coupon.Reserve(
                        couponCode,
                        MachineSettingsMgr.MachineSerialNumber,
                        MachineSettingsMgr.CouponReservationMinutes);
                // The result is stored even when null, which replaces any coupon already in the
                // cart without releasing it.
                _parent.ShoppingCart.Coupon = Coupon;
                if (Coupon != null)
                {
                    _log.Debug("Coupon Info Dump");
                    _log.Debug(string.Format("Coupon Code: {0}", Coupon.CouponCode));
                    _log.Debug(string.Format("Coupon ID: {0}", Coupon.CouponID));
                    _log.Debug(string.Format("Coupon Discount: {0}", Coupon.Discount));
                    _log.Debug(string.Format("Coupon Type IsPercentage: {0}", Coupon.IsDiscountInPercentage));
                    // Only CouponData2 carries the one-time-use flag and the reservation expiry.
                    CouponData2 coupon2 = Coupon as CouponData2;
                    if (coupon2 != null)
                    {
                        _log.Debug(string.Format("Coupon IsOneTimeUse: {0}", coupon2.OneTimeUse));
                        _log.Debug(string.Format("Reservation expires at: {0}", coupon2.ExpireDate));
                    }
                }
                else
                    _log.Info("Coupon Code [" + couponCode + "] invalid");
            }
			catch (Exception e)
			{
			    // The service call threw before the assignment above, so the cart keeps its
			    // earlier coupon.
			    _log.Error("Caught exception in Reserve(): " + e.Message, e);
				return null;
			}
			return Coupon;
		}

        /// <summary>
        /// Does nothing below level 4. Otherwise it makes up to 3 attempts with 1 s pauses,
        /// blocking the caller about 2 s at worst. A final failure is only logged.
        /// </summary>
        public void MarkCouponUsed(int couponId)
        {
            if (MachineSettingsMgr.VmsCompatLevel < 4)
                return;
            const int retries = 3;
            for (int r = 0; r < retries; r++)
            {
                // The pause comes before each retry only: 3 attempts wait 2 s in total.
                if (r > 0) Thread.Sleep(1000);
                try
                {
                    _coupon.MarkCouponUsed(couponId);
                }
                catch (Exception ex)
                {
                    _log.Error(
                        string.Format(
                            "Failed to MarkCouponUsed({0}), try #{1}, message {2}", 
                            couponId, r, ex.Message), ex);
                    continue;
                }
                break;
            }
        }
		

		/// <summary>
		/// Releases the reservation on the coupon
		/// </summary>
		public void ResetCoupon()
		{
		    try
		    {
        	    _log.Info("resetCoupon()");

                if (_parent == null || _parent.ShoppingCart == null)
                    return;
                
                CouponData coupondata = _parent.ShoppingCart.Coupon;
                // The cart is cleared before the release attempts, so the coupon leaves the cart
                // even if every release fails.
                _parent.ShoppingCart.Coupon = null;

                if (coupondata != null && MachineSettingsMgr.VmsCompatLevel >= 4)
                {
                    const int retries = 3;
                    for (int r = 0; r < retries; r++)
                    {
                        if (MachineSettingsMgr.VmsCompatLevel < 4)
                            break; // old-style coupon -> ignore
                        try
                        {
                            _log.InfoFormat("Attempting ReleaseCoupon({0})", coupondata.CouponID);
                            _coupon.ReleaseCoupon(coupondata.CouponID);
                            // Stops at the first success. Release retries follow each other with
                            // no pause.
                            break;
                        }
                        catch (Exception ex)
                        {
                            _log.Error(
                                string.Format(
                                    "Failed to release coupon {0}, try #{1}, message {2}",
                                    coupondata.CouponID, r, ex.Message), ex);
                        }
                    }
                }
                _parent.ShoppingCart.Coupon = null;
		    }
		    catch (Exception e) 
		    {
		        _log.Error("Caught exception in resetCoupon(): " + e.Message, e);
		    }
		}

	}

}
