/*
 * Removes a fixed set of stored procedures from the current database, as migration version 6. Up
 * passes each name through one helper that issues DROP PROCEDURE IF EXISTS, so the drops can run
 * in any order and a name that is already gone does no harm. Down is empty, so a rollback does not
 * bring the procedures back.
 */
using FluentMigrator;

namespace MigrateTSV
{
    [Migration(6)]
    public class DropOldProcs : Migration
    {

        /// <summary>
        /// Wraps the name in backticks with no schema prefix, so the drop targets whatever database
        /// the migration is connected to. IF EXISTS turns a missing procedure into a no-op, so this
        /// also runs on databases that never had some of these procedures.
        /// </summary>
        void DropProcedure(string name)
        {
            Execute.Sql(string.Format("DROP PROCEDURE IF EXISTS `{0}`", name));
        }

        public override void Up()
        {
            DropProcedure("AddCoilQty");
            DropProcedure("AddProductCategory1");
            DropProcedure("AddProductCategory2");
            DropProcedure("AddProductCategory3");
            DropProcedure("AddProductCategory4");
            DropProcedure("AddProductCategory5");
            DropProcedure("DeleteProduct");
            DropProcedure("DeleteProductCategory1");
            DropProcedure("DeleteProductCategory2");
            DropProcedure("DeleteProductCategory3");
            DropProcedure("DeleteProductCategory4");
            DropProcedure("DeleteProductCategory5");
            DropProcedure("FetchMachineSettingsForSyncApp");
            DropProcedure("FetchMerchandisingProductRecords");
            DropProcedure("FetchMerchandisingProductRecordsByProductID");
            DropProcedure("FetchMerchandisingProductRecordsByMachineID");
            DropProcedure("FetchProductByProductCategory1ID");
            DropProcedure("FetchProductByProductCategory2ID");
            DropProcedure("FetchProductByProductCategory3ID");
            DropProcedure("FetchProductByProductCategory4ID");
            DropProcedure("FetchProductByProductCategory5ID");
            DropProcedure("FetchProductCategory1");
            DropProcedure("FetchProductCategory2");
            DropProcedure("FetchProductCategory3");
            DropProcedure("FetchProductCategory4");
            DropProcedure("FetchProductCategory5");
            DropProcedure("MarkInventoryRecordPendingSale1");
            DropProcedure("ResolveFingerPrintScanRequired");
            DropProcedure("SynchronizeMachineProduct");
            DropProcedure("UpdateProduct");
            DropProcedure("UpdateProductCategory1");
            DropProcedure("UpdateProductCategory2");
            DropProcedure("UpdateProductCategory3");
            DropProcedure("UpdateProductCategory4");
            DropProcedure("UpdateProductCategory5");
            DropProcedure("UpdateSynchronizationRequired");
        }

        public override void Down()
        {
        }

    }
}
