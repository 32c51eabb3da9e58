/*
 * Looks up, validates and maintains shopper records in an IShopperRepository, reporting outcomes
 * through events instead of return values. CheckKnownShopper and CheckValidShopper raise
 * ValidationComplete. The create, read, update, delete and password methods raise CrudComplete
 * with a success flag. When a name is not found, the event carries a new Shopper(0) holding just
 * the requested name, and events fire synchronously and are dropped when nothing is subscribed.
 */
using System;
using System.Reflection;
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents {
  public class ShopperProvider : IShopperLoginProvider, ICrudShopper, ICrud<Shopper> {
    private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly IShopperRepository _shoppers;
    private readonly bool _checkPassword;

    public ShopperProvider(IShopperRepository repository, bool checkPassword) {
      XmlConfigurator.Configure();
      _shoppers = repository;
      _checkPassword = checkPassword;
    }

    public event ValidationCompleteDelegate ValidationComplete;

    private void OnValidationComplete(ValidationCompleteArgs args) {
      if (ValidationComplete != null) {
        ValidationComplete(this, args);
      }
    }

    public void CheckKnownShopper(string userId) {
      Shopper match = _shoppers.GetByName(userId);
      Shopper found = match;
      // A found shopper is reported KNOWN when passwords are checked, so CheckValidShopper must
      // still follow, and VALID when they are not. A missing shopper is reported UNKNOWN.
      OnValidationComplete(match != null ? new ValidationCompleteArgs(_checkPassword ? ValidationType.KNOWN : ValidationType.VALID, found) : new ValidationCompleteArgs(ValidationType.UNKNOWN, new Shopper(0) { ShopperName = userId }));
    }

    public void CheckValidShopper(string userName, string secret) {
      Shopper shopper = _shoppers.GetByName(userName);
      if (shopper == null) {
        OnValidationComplete(new ValidationCompleteArgs(ValidationType.INVALID, new Shopper(0) { ShopperName = userName }));
        return;
      }

      // Authorize decides between VALID and INVALID; an unknown name is also INVALID here, not
      // UNKNOWN.
      OnValidationComplete(new ValidationCompleteArgs(shopper.Authorize(secret) ? ValidationType.VALID : ValidationType.INVALID, shopper));
    }

    public NameSecurityType NameSecurityType {
      // Returns a fixed value regardless of _checkPassword.
      get { return NameSecurityType.PublicNameSecretPassword; }
    }

    private void OnCrudComplete(CrudCompleteArgs<Shopper> args) {
      if (CrudComplete != null) {
        CrudComplete(this, args);
      }
    }

    public void CreateWithSecret(Shopper shopper, string secret) {
      bool success = false;
      try {
        shopper = _shoppers.CreateWithSecret(shopper, secret);
        success = true;
      } catch (Exception e) {
        _log.Error("Failed to create shopper with secret", e);
      }
      // Repository failures are logged and reported with success false; the event then carries the
      // shopper as passed in.
      OnCrudComplete(new CrudCompleteArgs<Shopper>(shopper, CrudOperation.CREATE, success));
    }

    public void Create(Shopper shopper) {
      bool success = false;
      try {
        shopper = _shoppers.Create(shopper);
        success = true;
      } catch (Exception e) {
        _log.Error("Failed to create shopper", e);
      }
      OnCrudComplete(new CrudCompleteArgs<Shopper>(shopper, CrudOperation.CREATE, success));
    }

    public void Update(Shopper shopper) {
      bool success = false;
      try {
        Shopper found = _shoppers.GetByName(shopper.ShopperName);
        // Only non-null email and name fields overwrite the stored record. A shopper that is not
        // found leaves found null, which the catch reports as a failed update. The event carries
        // the caller's object, not the merged one.
        found.EmailAddress = shopper.EmailAddress != null ? shopper.EmailAddress : found.EmailAddress;
        found.FirstName = shopper.FirstName != null ? shopper.FirstName : found.FirstName;
        found.MiddleName = shopper.MiddleName != null ? shopper.MiddleName : found.MiddleName;
        found.LastName = shopper.LastName != null ? shopper.LastName : found.LastName;
        _shoppers.Update(found);
        success = true;
      } catch (Exception e) {
        _log.Error("Failed to update shopper record", e);
      }
      OnCrudComplete(new CrudCompleteArgs<Shopper>(shopper, CrudOperation.UPDATE, success));
    }

    public event CrudCompleteDelegate<Shopper> CrudComplete;

    public void Delete(string shopperName) {
      Shopper shopper = _shoppers.GetByName(shopperName);
      bool success = false;
      if (shopper != null) {
        try {
          // Success requires the repository to report exactly one deleted row.
          success = (_shoppers.Delete(shopper.ShopperId) == 1);
        } catch (Exception e) {
          _log.Error("Failed to delete shopper record", e);
          success = false;
        }
      }
      OnCrudComplete(new CrudCompleteArgs<Shopper>(shopper ?? new Shopper(0) { ShopperName = shopperName }, CrudOperation.DELETE, success));
    }

    public void Get(string shopperName) {
      Shopper shopper = _shoppers.GetByName(shopperName);
      OnCrudComplete(new CrudCompleteArgs<Shopper>(shopper ?? new Shopper(0) { ShopperName = shopperName }, CrudOperation.READ, shopper != null));
    }

    public void ChangePassword(string name, string secret) {
      bool success = false;
      Shopper shopper = _shoppers.GetByName(name);
      if (shopper == null) {
        _log.Error("Shopper " + name + " does not exist, unable to change password");
      } else {
        try {
          // ChangeSecret and Update share the try, so a failing save reports false even though the
          // in-memory secret has already changed.
          shopper.ChangeSecret(secret);
          _shoppers.Update(shopper);
          success = true;
        } catch (Exception ex) {
          _log.Error("Failed to change secret for shopper " + name, ex);
        }
      }
      OnCrudComplete(new CrudCompleteArgs<Shopper>(shopper ?? new Shopper(0) { ShopperName = name }, CrudOperation.UPDATE, success));
    }
  }
}
