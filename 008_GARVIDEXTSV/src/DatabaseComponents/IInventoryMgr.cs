using System.Data;

namespace GARVIDEX.TSV.DatabaseComponents
{
    internal interface IInventoryMgr
    {
        /// <summary>
        /// Mark a specific record as sold
        /// </summary>
        /// <param name="inventoryId">The ID of the inventory records to mark as sold</param>
        /// <returns>The number of rows affected in the database.
        /// Should generally be 1 but if the record was not pending sale, then would be 0</returns>
        int MarkInventoryRecordSoldByInventoryId(int inventoryId);

        /// <summary>
        /// Clear all records pending sale
        /// </summary>
        /// <returns>The number of rows affected in the database.</returns>
        int ClearAllInventoryRecordsPendingSale();

        /// <summary>
        /// Clear a specific record pending sale
        /// </summary>
        /// <param name="inventoryId">The ID of the inventory record to clear</param>
        /// <returns>The number of rows affected in the database.
        /// Should generally be 1 but if the record was not pending sale, then would be 0</returns>
        int ClearInventoryRecordPendingSale(int inventoryId);

        /// <summary>
        /// Mark a specific record as pending sale
        /// </summary>
        /// <param name="inventoryId">The ID of the inventory record to mark as pending sale</param>
        /// <returns>The number of rows affected in the database.</returns>
        int MarkInventoryRecordPendingSale(int inventoryId);

        /// <summary>
        /// Add product to a coil based on coil number
        /// </summary>
        /// <param name="coilNumber">Coil number (zero-padded)</param>
        /// <param name="serialNumber">Serial number to be added</param>
        /// <returns>Number of rows affected in the database. Should always be 1</returns>
        int AddProductByCoil(string coilNumber, string serialNumber);

        /// <summary>
        /// Add product to a specific machine's coil based on coil number
        /// </summary>
        /// <param name="machineId">Machine ID (machine must be set to 'unmanaged' in the Administration GUI)</param>
        /// <param name="coilNumber">Coil number (zero-padded)</param>
        /// <param name="serialNumber">Serial number to be added</param>
        /// <returns>Number of rows affected in the database. Should always be 1</returns>
        int AddProductToMachineByCoil(int machineId, string coilNumber, string serialNumber);


        /// <summary>
        /// Removes quantity units from a coil and returns the number of rows affected.
        /// </summary>
        int RemoveProductByCoil(string coilNumber, int quantity);
        /// <summary>
        /// Per-machine form of RemoveProductByCoil.
        /// </summary>
        int RemoveProductFromMachineByCoil(int machineId, string coilNumber, int quantity);

        /// <summary>
        /// Zero a product result based on a coil number
        /// </summary>
        /// <param name="coilNumber">Coil number (zero-padded)</param>
        /// <returns>Number of rows affected in the database</returns>
        int ZeroProductByCoil(string coilNumber);


        /// <summary>
        /// Resets the machines inventory to zero for all coils based on the current user's machine.
        /// </summary>
        /// <returns>Number of rows affected in the database</returns>
        int ZeroInventory();

        /// <summary>
        /// Product records placed in one machine.
        /// </summary>
        System.Data.DataSet FetchMerchandisingProductRecordsByMachineId(int machineId);

        /// <summary>
        /// Maps a product and its capacity to a coil and syncs the change; userId is recorded with
        /// the change.
        /// </summary>
        void MapProductToCoilAndSync(int machineId, int coilNumber, int productId, int capacity, int userId);
    }


}
