namespace GARVIDEX.TSV.Services.Web
{
    /// <summary>
    /// What TSVService.AddStock reports: the stock added to a column, and the request's ID.
    /// </summary>
    public class Parameters
    {
        public int ColumnID { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }
        public int AddStockRequestID { get; set; }
    }
}
