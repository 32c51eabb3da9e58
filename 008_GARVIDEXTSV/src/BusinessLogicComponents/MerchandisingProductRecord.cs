/*
 * Plain data holder for one coil's product, filled by
 * BLInventoryControlMgr.FetchMerchandisingProductRecordsByMachineId, which sets all five category
 * ids to -1.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class MerchandisingProductRecord
    {
        public int ProductId;
        public string ProductName;
        public float Price;
        public string CoilNumber;
        public int Quantity;
        public int ProductCategory1Id;
        public int ProductCategory2Id;
        public int ProductCategory3Id;
        public int ProductCategory4Id;
        public int ProductCategory5Id;
    }
}
