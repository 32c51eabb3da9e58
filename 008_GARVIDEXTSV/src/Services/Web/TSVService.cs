/*
 * Wraps the SOAP transaction client so callers pass only request data, and every call sends
 * App.DeviceId as the device identifier.
 */
using System;
using System.Web.Services;
using System.Windows;
using GARVIDEX.TSV.TransactionService;

namespace GARVIDEX.TSV.Services.Web
{
    public class TSVService
    {
        /// <summary>
        /// One client, built from the endpoint configuration named "StandardEndpoint", is shared by
        /// all three methods.
        /// </summary>
        private TransactionSvcSoapClient service = new TransactionSvcSoapClient("StandardEndpoint");

        public bool AddStock(Parameters param)
        {
            bool result = service.AddStock(App.DeviceId, param.ColumnID,
                param.ProductName, param.Quantity, param.AddStockRequestID);

            // Runs after the service call, whatever it returned, and stores one past the ID just
            // sent (41 becomes 42); if storing fails, the app exits with code 1 and never returns.
            if (DbHelper.SetConfigValueByName("AddStockRequestID", param.AddStockRequestID + 1) == false)
            {
                MessageBox.Show("DbHelper.SetConfigValueByName(\"AddStockRequestId\", param.AddStockRequestId + 1); failed");
                Application.Current.Shutdown();
                Environment.Exit(1);
            }

            return result;
        }

        public ulong ReserveTransNumber()
        {
            return service.ReserveTranNumber(App.DeviceId);
        }

        public bool ReportSalesTransaction(MachineSalesTransData salesTransData)
        {
            return service.ReportSalesTransaction(App.DeviceId, salesTransData);
        }
    }
}
