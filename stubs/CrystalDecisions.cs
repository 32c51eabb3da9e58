// Stand-in for CrystalDecisions.CrystalReports.Engine.ReportDocument, the outside report
// renderer and printer that the kiosk's CrystalReceipt uses; written from that caller. It renders
// and prints nothing; Printed keeps the data of the last report sent to the printer.
using System;
using System.Data;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class PrintOptions
    {
        public string PrinterName { get; set; }
    }

    public class ReportDocument : IDisposable
    {
        public PrintOptions PrintOptions { get; } = new PrintOptions();

        public void Load(string filename)
        {
        }

        private DataSet _data;

        public static DataSet Printed { get; private set; }

        public void SetDataSource(DataSet dataSet)
        {
            _data = dataSet;
        }

        public void PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
            Printed = _data;
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
