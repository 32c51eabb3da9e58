/*
 * Shows a machine's merchandising records as a grid of two panel rows, each holding up to
 * _panelsPerRow product panels, and lets the user page through them and open stock entry for a
 * product. The constructor lays the form out for the screen width, maps the designer controls into
 * per-row arrays with InitializeProductControls, loads records with FetchProductData, and builds
 * the page table before drawing page 0; that order matters because drawing reads both _controls
 * and _prod. Each page pairs two consecutive product rows. Within a page, each panel row scrolls
 * sideways on its own, using the per-row cursors kept in _controls. Add buttons open
 * StockInputForm for the clicked record, then reload the data and redraw the page.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using GARVIDEX.TSV.BusinessLogicComponents;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.Administrator
{
    public partial class MerchandisingForm : Form
    {
        private readonly int _machineId;
        /// <summary>
        /// Jagged array of product rows, each an array of records; null entries mark missing rows
        /// or empty slots.
        /// </summary>
        private MerchandisingProductRecord[][] _prod;
        private readonly ModuleManagement.Module _parent;
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Number of product rows in use, recomputed in the constructor from the fetched data; it
        /// sets the page count as _productRowCount / 2.
        /// </summary>
        private int _productRowCount = 10;
        /// <summary>
        /// Page table, resized in the constructor to one entry per pair of product rows.
        /// </summary>
        private readonly page[] _pages = new page[1];
        private int _currentPage;
        private readonly int _screenWidth;
        private readonly int _screenHeight;
        private readonly int _xScreenCoord;
        private readonly int _yScreenCoord;
        /// <summary>
        /// Number of panels filled per row before a row stops drawing, set from the screen width to
        /// between 2 and 5.
        /// </summary>
        private int _panelsPerRow = 4;
        /// <summary>
        /// Per-panel-row arrays of the designer controls, plus the cursors that DrawProductRow and
        /// the nav handlers share. All of them are indexed by panel row 0 or 1.
        /// </summary>
        private readonly ProductControls _controls = new ProductControls();

        public MerchandisingForm(ModuleManagement.Module owner, int machineId, int screenWidth, int screenHeight, int xScreenCoord, int yScreenCoord)
        {
            InitializeComponent();
            log4net.Config.XmlConfigurator.Configure();
            _parent = owner;
            _machineId = machineId;
            _screenWidth = screenWidth;
            _screenHeight = screenHeight;
            _yScreenCoord = yScreenCoord;
            _xScreenCoord = xScreenCoord;
            Width = _screenWidth;
            Height = _screenHeight;
            Top = _yScreenCoord;
            Left = _xScreenCoord;
            //Sets the location and padding of controls based on detected resolution. 
            switch (_screenWidth)
            {
                // At 720 pixels wide only two panels per row are filled, and column 3 is hidden.
                // Column 5 is already hidden by the designer.
                case 720:
                    {
                        _productRowCount = 2;
                        _panelsPerRow = 2;
                        controlPanel.Location = new Point(75, 0);
                        btR1Right.Location = new Point(515, 173);
                        btR2Right.Location = new Point(515, 522);
                        navPanel.Location = new Point(262, 706);
                        pnlR1C3Frame.Visible = false;
                        pnlR2C3Frame.Visible = false;
                        pnlR1C3Image.Visible = false;
                        pnlR2C3Image.Visible = false;
                        lblR1C3Coil.Visible = false;
                        lblR2C3Coil.Visible = false;
                        lblR1C3ProductName.Visible = false;
                        lblR2C3ProductName.Visible = false;
                        lblR1C3Qty.Visible = false;
                        lblR2C3Qty.Visible = false;
                        btR1C3Add.Visible = false;
                        btR2C3Add.Visible = false;
                        break;
                    }
                case 900:
                    {
                        _panelsPerRow = 3;
                        controlPanel.Location = new Point(35, 0);
                        btR1Right.Location = new Point(745, 173);
                        btR2Right.Location = new Point(745, 522);
                        navPanel.Location = new Point(545, 706);
                        pnlR1C4Frame.Visible = false;
                        pnlR2C4Frame.Visible = false;
                        pnlR1C4Image.Visible = false;
                        pnlR2C4Image.Visible = false;
                        lblR1C4Coil.Visible = false;
                        lblR2C4Coil.Visible = false;
                        lblR1C4ProductName.Visible = false;
                        lblR2C4ProductName.Visible = false;
                        lblR1C4Qty.Visible = false;
                        lblR2C4Qty.Visible = false;
                        btR1C4Add.Visible = false;
                        btR2C4Add.Visible = false;
                        break;
                    }
                case 1024:
                    {
                        _panelsPerRow = 4;
                        controlPanel.Location = new Point(0, 0);
                        btR1Right.Location = new Point(979, 173);
                        btR2Right.Location = new Point(979, 522);
                        navPanel.Location = new Point(767, 706);
                        break;
                    }
                case 1080:
                    {
                        _panelsPerRow = 4;
                        controlPanel.Location = new Point(0, 0);
                        btR1Right.Location = new Point(979, 173);
                        btR2Right.Location = new Point(979, 522);
                        navPanel.Location = new Point(767, 706);
                        break;
                    }
                // Centers the fixed 1280x768 control panel; for example, (1600 - 1280) / 2 = 160
                // pixels from the left. It also reveals column 5, which the designer creates
                // hidden.
                case 1600:
                    {
                        _panelsPerRow = 5;
                        controlPanel.Location = new Point((_screenWidth - 1280) / 2, (_screenHeight - 768) / 2);
                        pnlR1C5Frame.Visible = true;
                        pnlR2C5Frame.Visible = true;
                        pnlR1C5Image.Visible = true;
                        pnlR2C5Image.Visible = true;
                        lblR1C5Coil.Visible = true;
                        lblR2C5Coil.Visible = true;
                        lblR1C5ProductName.Visible = true;
                        lblR2C5ProductName.Visible = true;
                        lblR1C5Qty.Visible = true;
                        lblR2C5Qty.Visible = true;
                        btR1C5Add.Visible = true;
                        btR2C5Add.Visible = true;

                        break;
                    }
                // Any other width keeps the designer layout and four panels per row, and only logs
                // the width.
                default:
                    {
                        _log.Error("Unknown Screen Width: " + _screenWidth);
                        break;
                    }
            }
            Visible = true;
            TopMost = true;
            InitializeProductControls();
            FetchProductData();
            // Counts only the leading non-null rows, so any rows after the first null one are
            // ignored.
            var count = _prod.TakeWhile(m => m != null).Count();
            _productRowCount = count;
            _log.Info("Product Row count :(" + _productRowCount + ")!");
            // Nine rows would give 9 / 2 = 4 pages and leave the ninth row unshown. Raising the
            // count to 10 gives it a fifth page, paired with row index 9.
            if (_productRowCount == 9)
            {
                _productRowCount = 10;
            }
            // A machine with fewer than two rows still gets one page.
            if (_productRowCount < 2)
            {
                _productRowCount = 2;
            }
            Array.Resize(ref _pages, _productRowCount / 2);
            // Page i shows product rows 2i and 2i+1, labelled with one-based numbers. For example,
            // page 2 shows rows 4 and 5 as "Row 5" and "Row 6".
            for (int i = 0; i < _productRowCount / 2; i++)
            {
                _pages[i] = new page { PanelRow1 = 0, ProductRow1 = i * 2, PanelRow2 = 1, ProductRow2 = i * 2 + 1, Row1Label = "Row " + (i * 2 + 1), Row2Label = "Row " + (i * 2 + 2) };
            }
            DrawProductPage(_currentPage, -1);
        }

        public void FetchProductData()
        {
            // Replaces the whole record set. Callers must redraw afterwards, because the panels
            // still show the old data.
            _prod = _parent.TSV.InventoryControl.FetchMerchandisingProductRecordsByMachineId(_machineId);
            _log.Info("Retrieved " + _prod.Length + " records");
        }

        public void InitializeProductControls()
        {
            // Each row array holds all five columns. Only the first _panelsPerRow entries are
            // filled or hidden by DrawProductRow.
            _controls.ProductFrames[0] = new[] { pnlR1C1Frame, pnlR1C2Frame, pnlR1C3Frame, pnlR1C4Frame, pnlR1C5Frame };
            _controls.ProductFrames[1] = new[] { pnlR2C1Frame, pnlR2C2Frame, pnlR2C3Frame, pnlR2C4Frame, pnlR2C5Frame };

            _controls.ProductImages[0] = new[] { pnlR1C1Image, pnlR1C2Image, pnlR1C3Image, pnlR1C4Image, pnlR1C5Image };
            _controls.ProductImages[1] = new[] { pnlR2C1Image, pnlR2C2Image, pnlR2C3Image, pnlR2C4Image, pnlR2C5Image };

            _controls.ProductCoil[0] = new[] { lblR1C1Coil, lblR1C2Coil, lblR1C3Coil, lblR1C4Coil, lblR1C5Coil };
            _controls.ProductCoil[1] = new[] { lblR2C1Coil, lblR2C2Coil, lblR2C3Coil, lblR2C4Coil, lblR2C5Coil };

            _controls.ProductLabels[0] = new[] { lblR1C1ProductName, lblR1C2ProductName, lblR1C3ProductName, lblR1C4ProductName, lblR1C5ProductName };
            _controls.ProductLabels[1] = new[] { lblR2C1ProductName, lblR2C2ProductName, lblR2C3ProductName, lblR2C4ProductName, lblR2C5ProductName };

            _controls.ProductQty[0] = new[] { lblR1C1Qty, lblR1C2Qty, lblR1C3Qty, lblR1C4Qty, lblR1C5Qty };
            _controls.ProductQty[1] = new[] { lblR2C1Qty, lblR2C2Qty, lblR2C3Qty, lblR2C4Qty, lblR2C5Qty };

            _controls.ProductAddButton[0] = new[] { btR1C1Add, btR1C2Add, btR1C3Add, btR1C4Add, btR1C5Add };
            _controls.ProductAddButton[1] = new[] { btR2C1Add, btR2C2Add, btR2C3Add, btR2C4Add, btR2C5Add };

            _controls.LeftNavButtons = new[] { btR1Left, btR2Left };
            _controls.RightNavButtons = new[] { btR1Right, btR2Right };

            // Ten slots are allocated, but only indices 0 and 1, one per panel row, are read or
            // written.
            _controls.ProductIndex = new int[10];
            _controls.ProductCount = new int[10];
            _controls.PanelIndex = new int[10];
        }

        /// <summary>
        /// A row of 0 or 1 redraws just that panel row, continuing from its current ProductIndex;
        /// this is how the left and right buttons scroll. Any other value, such as -1, rewinds both
        /// rows to their first record and also refreshes the row captions.
        /// </summary>
        public void DrawProductPage(int pageNo, int row)
        {
            if (row == 0)
            {
                DrawProductRow(_pages[pageNo].ProductRow1, _pages[pageNo].PanelRow1);
            }
            else if (row == 1)
            {
                DrawProductRow(_pages[pageNo].ProductRow2, _pages[pageNo].PanelRow2);
            }
            else
            {
                _controls.ProductIndex[0] = 0;
                _controls.ProductIndex[1] = 0;
                DrawProductRow(_pages[pageNo].ProductRow1, _pages[pageNo].PanelRow1);
                DrawProductRow(_pages[pageNo].ProductRow2, _pages[pageNo].PanelRow2);
                lblRow1.Text = _pages[pageNo].Row1Label;
                lblRow2.Text = _pages[pageNo].Row2Label;
            }
        }

        public void DrawProductRow(int productRow, int panelRow)
        {
            try
            {
                _log.Info("DrawProductRow:" + productRow);
                MerchandisingProductRecord[] rec = _prod[productRow];
                _log.Info("MachineRow rec built");
                // PanelIndex counts the panels filled in this pass. ProductIndex is not reset
                // here, so the walk resumes where the previous draw of this row stopped.
                _controls.PanelIndex[panelRow] = 0;

                if (rec != null)
                {
                    _controls.ProductCount[panelRow] = rec.Length;
                    // Walks records from ProductIndex onward. A null record advances the index
                    // without using a panel, so one window can span more than _panelsPerRow
                    // records.
                    while (_controls.ProductIndex[panelRow] < rec.Length)
                    {
                        MerchandisingProductRecord rec2 = rec[_controls.ProductIndex[panelRow]];
                        if (rec2 != null)
                        {
                            int id = rec2.ProductId;
                            string coil = rec2.CoilNumber;
                            int quantity = rec2.Quantity;
                            var path = _parent.TSV.Product.GetProductImagePathByProductId(id);
                            _log.Info("Loading Image File: " + path);
                            // Every image is scaled to the size of the R1C1 image panel, which is
                            // the same size as every other image panel in the designer.
                            var img = ResizeImage(path, "", pnlR1C1Image.Width, pnlR1C1Image.Height, true);
                            _controls.ProductImages[panelRow][_controls.PanelIndex[panelRow]].BackgroundImage = img;
                            _controls.ProductImages[panelRow][_controls.PanelIndex[panelRow]].Tag = id;
                            _controls.ProductImages[panelRow][_controls.PanelIndex[panelRow]].Visible = true;
                            _controls.ProductLabels[panelRow][_controls.PanelIndex[panelRow]].Text = rec2.ProductName;
                            // Redraws happen on every scroll and page change. A handler is
                            // attached only when none is present, so a button never receives more
                            // than one AddButton_Click.
                            int count = CountSubscribers(_controls.ProductAddButton[panelRow][_controls.PanelIndex[panelRow]], "Click");
                            if(count == 0)
                                _controls.ProductAddButton[panelRow][_controls.PanelIndex[panelRow]].Click += AddButton_Click;
                            // The record goes in the button's Tag, which is how AddButton_Click
                            // finds the product behind the click.
                            _controls.ProductAddButton[panelRow][_controls.PanelIndex[panelRow]].Tag = rec2;
                            _controls.ProductAddButton[panelRow][_controls.PanelIndex[panelRow]].Visible = true;
                            _controls.ProductCoil[panelRow][_controls.PanelIndex[panelRow]].Text = coil;
                            _controls.ProductCoil[panelRow][_controls.PanelIndex[panelRow]].Visible = true;
                            _controls.ProductQty[panelRow][_controls.PanelIndex[panelRow]].Text = "QTY: " + quantity;
                            _controls.ProductQty[panelRow][_controls.PanelIndex[panelRow]].Visible = true;

                            _controls.ProductIndex[panelRow]++;

                            // The Tag holds the panel row number, which btLeft_Click and
                            // btRight_Click convert back to pick the row to redraw.
                            _controls.LeftNavButtons[panelRow].Tag = panelRow;
                            count = CountSubscribers(_controls.LeftNavButtons[panelRow], "Click");
                            if(count == 0)
                                _controls.LeftNavButtons[panelRow].Click += btLeft_Click;
                            _controls.RightNavButtons[panelRow].Tag = panelRow;
                            // This reuses the subscriber count taken for the left button rather
                            // than counting the right button separately.
                            if(count == 0)
                                _controls.RightNavButtons[panelRow].Click += btRight_Click;

                            // Stops as soon as the row is full. ProductIndex then points to the
                            // first record after the window, which is what the nav handlers and
                            // SetNavControls rely on.
                            if (++_controls.PanelIndex[panelRow] == _panelsPerRow)
                            {
                                break;
                            }
                        }
                        else
                        {
                            _log.Info("Row Empty");
                            _controls.ProductIndex[panelRow]++;
                        }
                    }
                }

                // A partly filled row, or a null row that filled nothing, hides the remaining
                // panels' image, coil, quantity and Add button. The product label sits inside the
                // image panel, so it is hidden along with it.
                if (_controls.PanelIndex[panelRow] != _panelsPerRow)
                {
                    for (var x = _controls.PanelIndex[panelRow]; x < _panelsPerRow; x++)//clear out unused panels on last page if panels are not full
                    {
                        _controls.ProductImages[panelRow][x].Visible = false;
                        _controls.ProductCoil[panelRow][x].Visible = false;
                        _controls.ProductQty[panelRow][x].Visible = false;
                        _controls.ProductAddButton[panelRow][x].Visible = false;
                    }
                }
                SetNavControls(panelRow);
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in DrawProductRow(): " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Handles every Add button through the record stored in its Tag. After the modal
        /// StockInputForm closes, it reloads all records and redraws the current page from the
        /// start of each row.
        /// </summary>
        void AddButton_Click(object sender, EventArgs e)
        {
            var sen = sender as Button;
            if (sen != null)
            {
                MerchandisingProductRecord mprec = (MerchandisingProductRecord)sen.Tag;
                int id = mprec.ProductId;
                string coil = mprec.CoilNumber;
                string name = mprec.ProductName;
                // Convert.ToInt32 throws a FormatException if the coil number is not numeric.
                StockInputForm f = new StockInputForm(_parent,_machineId, id, Convert.ToInt32(coil), coil, name);
                f.ShowDialog(this);
            }
            FetchProductData();
            DrawProductPage(_currentPage, -1);
        }

        //Helper function that counts the number of subscribers to an event of a control.
        private static int CountSubscribers(object eventSource, string eventName)
        {
            var eventFieldName = "Event" + eventName;
            var subscribers = 0;
            var currentType = eventSource.GetType();
            do
            {
                var eventFields = currentType.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
                foreach (var eventField in eventFields)
                {
                    if (eventField.Name != eventFieldName) continue;
                    // The Events property is read by reflection because it is protected.
                    // FlattenHierarchy lets the lookup succeed from the concrete type.
                    var eventList = (EventHandlerList)eventSource.GetType().GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(eventSource, null);
                    var eventHandler = eventList[eventField.GetValue(eventSource)];
                    if (eventHandler != null)
                    {
                        var invocationList = eventHandler.GetInvocationList();
                        subscribers += invocationList.Count();
                        return subscribers;
                    }
                }
                currentType = currentType.BaseType;
            } while (currentType != null);
            return subscribers;
        }

        /// <summary>
        /// Scales an image from a file to fit within newWidth by maxHeight while keeping its aspect
        /// ratio. When onlyResizeIfWider is true, a narrower image keeps its own width rather than
        /// being enlarged. Image.FromFile throws if the file is missing or unreadable.
        /// </summary>
        public Image ResizeImage(string originalFile, string newFile, Int32 newWidth, Int32 maxHeight, Boolean onlyResizeIfWider)
        {

            System.Drawing.Image fullsizeImage = System.Drawing.Image.FromFile(originalFile);
            // The two 180-degree rotations together leave the picture in its original orientation.
            fullsizeImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
            fullsizeImage.RotateFlip(RotateFlipType.Rotate180FlipNone);

            if (onlyResizeIfWider)
            {
                if (fullsizeImage.Width <= newWidth)
                {
                    newWidth = fullsizeImage.Width;
                }
            }

            // Integer arithmetic truncates. For example, a 400x300 image fitted to 214x180 gives a
            // height of 300 * 214 / 400 = 160, so the result is 214x160.
            int newHeight = fullsizeImage.Height * newWidth / fullsizeImage.Width;
            if (newHeight > maxHeight)
            {
                // Resize with height instead
                newWidth = fullsizeImage.Width * maxHeight / fullsizeImage.Height;
                newHeight = maxHeight;
            }
            var newThumbnailImage = fullsizeImage.GetThumbnailImage(newWidth, newHeight, null, IntPtr.Zero);
            // Only the thumbnail is returned, so the full-size image is released here.
            fullsizeImage.Dispose();

            return newThumbnailImage;
        }

        /// <summary>
        /// DrawProductRow leaves ProductIndex just past the visible window, so redrawing the row
        /// shows the next _panelsPerRow records.
        /// </summary>
        private void btRight_Click(object sender, EventArgs e)
        {
            var sen = sender as Button;
            if (sen == null) return;
            var row = Convert.ToInt32(sen.Tag);
            DrawProductPage(_currentPage, row);
        }

        private void btLeft_Click(object sender, EventArgs e)
        {
            var sen = sender as Button;
            if (sen == null) return;
            var row = Convert.ToInt32(sen.Tag);
            // Rewinds past the current window and one more full window. For example, with four
            // panels showing records 4 to 7, ProductIndex is 8 and PanelIndex is 4, so 8 - 8 = 0
            // and records 0 to 3 are shown. On a partial window showing records 8 and 9, 10 - (4 +
            // 2) = 4.
            _controls.ProductIndex[row] -= _panelsPerRow + _controls.PanelIndex[row];
            DrawProductPage(_currentPage, row);
        }

        /// <summary>
        /// The argument is a panel row index. The page buttons are updated on every call as well.
        /// </summary>
        private void SetNavControls(int productRow)
        {
            // Left is enabled only when records exist before the current window. For example, with
            // four panels, showing records 0 to 3 leaves ProductIndex at 4, which is not greater
            // than 4, so Left is disabled.
            _controls.LeftNavButtons[productRow].Enabled = _controls.ProductIndex[productRow] > _panelsPerRow;
            _controls.RightNavButtons[productRow].Enabled = _controls.ProductIndex[productRow] < _controls.ProductCount[productRow];
            // btPageUp, whose designer text is "Page Down", moves forward and is disabled on the
            // last page. btPageDown moves backward and is disabled on page 0.
            btPageUp.Enabled = !(_currentPage == _productRowCount / 2 - 1);
            btPageDown.Enabled = !(_currentPage == 0);
        }

        private void MerchandisingForm_Scroll(object sender, ScrollEventArgs e)
        {
            // Invalidate(true) repaints the form together with all its child controls.
            Invalidate(true);
        }

        private void MerchandisingForm_VisibleChanged(object sender, EventArgs e)
        {
            Invalidate(true);
        }

        private void MerchandisingForm_Resize(object sender, EventArgs e)
        {
            Invalidate(true);
        }

        private void btDone_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btPageUp_Click(object sender, EventArgs e)
        {
            // Advances the page, then redraws both rows from their first record. SetNavControls
            // keeps this from going past the last page.
            DrawProductPage(++_currentPage, -1);
        }

        private void btPageDown_Click(object sender, EventArgs e)
        {
            // Steps back one page and redraws both rows from the start. The button is disabled on
            // page 0, so the index does not go below zero through this path.
            DrawProductPage(--_currentPage, -1);
        }

        private void btR2Left_Click(object sender, EventArgs e)
        {
            // Forwards to the shared handler, which reads the row number from the button's Tag.
            btLeft_Click(sender, e);
        }

        private void btR2Right_Click(object sender, EventArgs e)
        {
            btRight_Click(sender, e);
        }

        private void panel4_Paint(object sender, PaintEventArgs e)
        {

        }

        private void pnlR1C3Image_Paint(object sender, PaintEventArgs e)
        {

        }

        private void panel5_Paint(object sender, PaintEventArgs e)
        {

        }

        private void lblR1C4ProductName_Click(object sender, EventArgs e)
        {

        }

    }
}
