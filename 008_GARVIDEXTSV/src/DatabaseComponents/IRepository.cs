/*
 * Generic repository for class types that finds a record by int id or by name. Create returns a T.
 * IShopperRepository adds creating a Shopper together with its secret.
 */
namespace GARVIDEX.TSV.DatabaseComponents
{
    public interface IRepository<T> where T : class
    {
        T Get(int id);

        T GetByName(string name);

        T Create(T o);

        void Update(T o);

        int Delete(int id);
    }

    public interface IShopperRepository : IRepository<Shopper>
    {
        Shopper CreateWithSecret(Shopper shopper, string secret);
    }

}
