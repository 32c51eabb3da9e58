// Stand-in for CrystalDecisions.CrystalReports.Engine.ReportDocument, the outside report
// renderer and printer that the kiosk's CrystalReceipt uses; written from that caller. It renders
// and prints nothing.
using System.Data;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class PrintOptions
    {
        public string PrinterName { get; set; }
    }

    public class ReportDocument
    {
        public PrintOptions PrintOptions { get; } = new PrintOptions();

        public void Load(string filename)
        {
        }

        public void SetDataSource(DataSet dataSet)
        {
        }

        public void PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
        }
    }
}
