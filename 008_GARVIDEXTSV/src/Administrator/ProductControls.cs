using System.Windows.Forms;

namespace GARVIDEX.TSV.Administrator
{
    /// <summary>
    /// Holds the admin screen's product widgets as jagged arrays with 10 outer slots; each inner
    /// array is left null here and must be allocated before indexing.
    /// </summary>
    public class ProductControls
    {
        public Panel[][] ProductFrames = new Panel[10][];
        public Panel[][] ProductImages = new Panel[10][];
        public Label[][] ProductLabels = new Label[10][];
        public Label[][] ProductCoil = new Label[10][];
        public Label[][] ProductQty = new Label[10][];
        public Button[][] ProductAddButton = new Button[10][];

        public Button[] LeftNavButtons = new Button[10];
        public Button[] RightNavButtons = new Button[10];

        //Each VMC might contain multiple Pages of Products
        //Within each Page, there will be 10 Columns of Products
        //Each Page will have a Label for the Module 1 Row (outer) Products
        //Each Page will have a Label for the Module 2 Row (inner) Products 
        //Each Column of each Page will have 2 rows of products
        
        public int[] ProductIndex = new int[10];
        /// <summary>
        /// ProductIndex, ProductCount and PanelIndex are indexed in step with the outer slots of
        /// the arrays above.
        /// </summary>
        public int[] ProductCount = new int[10];
        public int[] PanelIndex = new int[10];
    }

    /// <summary>
    /// Plain holder of the product and panel numbers and label text for the two rows of one page.
    /// </summary>
    public class page
    {
        public int ProductRow1;
        public int PanelRow1;
        public int ProductRow2;
        public int PanelRow2;
        public string Row1Label;
        public string Row2Label;
    }
}
