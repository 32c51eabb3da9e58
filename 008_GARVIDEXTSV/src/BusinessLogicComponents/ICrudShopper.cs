/*
 * Extends the generic CRUD contract for Shopper records with creating a shopper together with a
 * secret, and changing a secret by name.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public interface ICrudShopper : ICrud<DatabaseComponents.Shopper>
    {
        void CreateWithSecret(DatabaseComponents.Shopper shopper, string secret);

        void ChangePassword(string name, string secret);
    }
}
