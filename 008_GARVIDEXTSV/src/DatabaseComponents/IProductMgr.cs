using System.Collections.Generic;
using System.Data;

namespace GARVIDEX.TSV.DatabaseComponents
{
    public interface IProductMgr
    {
        /// <summary>
        /// Sets the price the product instance at the specified <paramref name="coil"/>.
        /// </summary>
        /// <param name="coil">The coil on which to set new product price.</param>
        /// <param name="price">The new product price.</param>
        /// <returns><see cref="int"/>The number of records affected</returns>
        int SetProductPriceByCoil(string coil, decimal price);

        /// <summary>
        /// Fetches all the products
        /// </summary>
        List<ProductValidationResult> FetchProduct();

        /// <summary>
        /// Fetches all the products w/o the extra stuff - used for Adminsitration
        /// </summary>
        List<ProductValidationResult> FetchProductQuick();

        /// <summary>
        /// Fetches all the products in the specified <paramref name="catId"/>.
        /// </summary>
        /// <param name="catId">The category ID of the products to get.</param>
        List<ProductValidationResult> FetchProductByProductCategoryId(int catId);

        /// <summary>
        /// Fetches all attributes in key/value pairs
        /// </summary>
        Dictionary<int, string> FetchAttributes();

        /// <summary>
        /// The params args add search terms beyond the product name.
        /// </summary>
        List<int> SearchProduct(string productName, params string[] args);

        /// <summary>
        /// Validates a Product instance by its ProductID.
        /// </summary>
        /// <param name="productId">The product ID.</param>
        /// <returns><see cref="ProductValidationResult"/></returns>
        ProductValidationResult ValidateProductByProductId(int productId);

        /// <summary>
        /// Validates a Product instance by its Coil.
        /// </summary>
        /// <param name="coil">The coil id.</param>
        /// <returns><see cref="ProductValidationResult"/></returns>
        ProductValidationResult ValidateProductByCoil(string coil);

        /// <summary>
        ///  Validates a Product instance by the user selection (either Product ID or Machine Column ID).
        /// </summary>
        /// <param name="selection">Product ID or Machine column ID.</param>
        /// <returns><see cref="ProductValidationResult"/></returns>
        ProductValidationResult ValidateProductByProductSelection(string selection);

        /// <summary>
        /// Fetches the product categories.
        /// </summary>
        /// <returns>The list of categories.</returns>
        List<ProductCategory> FetchProductCategories(bool allCategories);

        /// <summary>
        /// Members of a premade product group.
        /// </summary>
        DataTable FetchProductGroupMembersByGroupId(int groupId);

        /// <summary>
        /// Returns qty of premade product group from a specified product group id
        /// </summary>
        /// <param name="groupId">The product group id of the product(group)</param>
        /// <param name="productId">The individual product id of the product. This must be an individual product and not a premade product group.</param>
        /// <returns>The quantity of the product as defined in the premade product group</returns>
        int FetchProductGroupMemberQty(int groupId, int productId);

        /// <summary>
        /// Table mapping coils to product ids.
        /// </summary>
        DataTable FetchCoilProductIdMap();

        /// <summary>
        /// Gets all the coils for a specific product
        /// </summary>
        /// <param name="productId">product is to search for.</param>
        /// <returns><see cref="int"/>The user friendly product column numbers.</returns>
        IEnumerable<int> FetchCoilsByProduct(int productId);

        /// <summary>
        /// Like FetchCoilsByProduct, but for one machine only.
        /// </summary>
        IEnumerable<int> FetchCoilsByProductOneMachine(int productId, int machineId);

        /// <summary>
        /// Validates every coil and returns one result per coil.
        /// </summary>
        ProductValidationResult[] ValidateAllCoils();

        /// <summary>
        /// Map from product id to coil keys and a flag for each coil.
        /// </summary>
        Dictionary<int, Dictionary<string, bool>> GetProductCoilMap();

        /// <summary>
        /// Coil map for one machine; SetMap writes back the same shape.
        /// </summary>
        Dictionary<string, string> GetMap(int machineID);

        void SetMap(int machineID, Dictionary<string, string> map);
    }
}
