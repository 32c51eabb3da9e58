using System;
using System.Windows.Forms;
using System.Reflection;
using log4net.Ext.GARVIDEX;
using Module = GARVIDEX.TSV.ModuleManagement.Module;

namespace GARVIDEX.TSV.Administrator
{
    /// <summary>
    /// The local admin window: one button per machine opens that machine's MerchandisingForm.
    /// It shows the AdminLogin2 image as its background.
    /// The constructor shows the window and returns when it is closed.
    /// </summary>
    public class Admin : Form
    {
        private readonly IAVTLog log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Admin(Module owner, int screenWidth, int screenHeight, int xScreenCoord, int yScreenCoord)
        {
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            Width = screenWidth;
            Height = screenHeight;
            Left = xScreenCoord;
            Top = yScreenCoord;
            TopMost = true;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, BackgroundImage = Properties.Resources.AdminLogin2, BackgroundImageLayout = ImageLayout.Stretch };
            foreach (int id in owner.TSV.VendManager.Vmc.MachineIds())
            {
                var machine = new Button { Text = "Machine " + id, Width = 200, Height = 80 };
                machine.Click += (s, e) => new MerchandisingForm(owner, id, screenWidth, screenHeight, xScreenCoord, yScreenCoord).ShowDialog(this);
                buttons.Controls.Add(machine);
            }
            var close = new Button { Text = "Close", Width = 200, Height = 80 };
            close.Click += (s, e) => Close();
            buttons.Controls.Add(close);
            Controls.Add(buttons);
            log.Info("Admin opened");
            ShowDialog();
        }
    }
}
