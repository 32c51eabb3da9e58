/*
 * A touch keypad for changing the stock of one coil on one machine. The digit keys append to a
 * text box, and CLR empties it. ADD and SUB parse that text as an int and pass it, with the stored
 * machine ID and coil, to the inventory control reached through the owner module's TSV. A failed
 * parse or inventory call is logged and shown to the user, and the typed text is left in place.
 * QUIT closes the form with no inventory change.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.ComponentModel;
using System.Drawing;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using Module = GARVIDEX.TSV.ModuleManagement.Module;

namespace GARVIDEX.TSV.Administrator
{
    /// <summary>
    /// Keypad form that adds or removes stock for one coil of one machine. It closes after ADD or
    /// SUB only when the change went through; otherwise it shows a message and stays open.
    /// </summary>
    public class StockInputForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Logger named after this class's type.
        /// </summary>
        private readonly IAVTLog log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private int _productID;
        private int _machineColumn;
        private int _machineID;
        private string _productCoil;
        private string _productName;
        /// <summary>
        /// ADD and SUB reach both the inventory control and the machine settings through this
        /// owner. If it is null, those handlers fall into their catch blocks and show the error
        /// message.
        /// </summary>
        private Module parent;
        private System.Windows.Forms.TextBox txtInput;
        private System.Windows.Forms.Label lblButton1;
        private System.Windows.Forms.Label lblButton2;
        private System.Windows.Forms.Label lblButton3;
        private System.Windows.Forms.Label lblButton4;
        private System.Windows.Forms.Label lblButton5;
        private System.Windows.Forms.Label lblButton6;
        private System.Windows.Forms.Label lblButton7;
        private System.Windows.Forms.Label lblButton8;
        private System.Windows.Forms.Label lblButton9;
        private System.Windows.Forms.Label lblButton0;
        private System.Windows.Forms.Label lblClear;
        private System.Windows.Forms.Label btAdd;
        private System.Windows.Forms.Label lblCancel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lblZero;

         /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

	 /// <summary>
	 /// Builds the controls first, then loads the log4net configuration, then stores the context.
	 /// Of the stored values, the inventory calls read only _machineID and _productCoil.
	 /// </summary>
	 public StockInputForm(Module owner, int machineID, int productID, int machineColumn,string productCoil, string productName)
		{
			InitializeComponent();
			XmlConfigurator.Configure();
			parent = owner;
			_productID = productID;
			_machineColumn = machineColumn;
			_productCoil = productCoil;
			_machineID = machineID;
			_productName = productName;
		}

        private void lblButton1_Click(object sender, System.EventArgs e)
        {
            // Digit keys only append. Pressing 1, 2, 0 gives "120", and only CLR empties the text
            // from the keypad.
            txtInput.Text += "1";
        }

        private void lblButton2_Click(object sender, System.EventArgs e)
        {
            txtInput.Text += "2";
        }

        private void lblButton3_Click(object sender, System.EventArgs e)
        {
            txtInput.Text += "3";
        }

        private void lblButton4_Click(object sender, System.EventArgs e)
        {
            txtInput.Text += "4";
        }

        private void lblButton5_Click(object sender, System.EventArgs e)
        {
            txtInput.Text += "5";
        }

        private void lblButton6_Click(object sender, System.EventArgs e)
        {
            txtInput.Text += "6";
        }

        private void lblButton7_Click(object sender, System.EventArgs e)
        {
            txtInput.Text += "7";
        }

        private void lblButton8_Click(object sender, System.EventArgs e)
        {
            txtInput.Text += "8";
        }

        private void lblButton9_Click(object sender, System.EventArgs e)
        {
            txtInput.Text += "9";
        }

        private void lblButton0_Click(object sender, System.EventArgs e)
        {
            txtInput.Text += "0";
        }

		private void lblClear_Click(object sender, System.EventArgs e)
		{
			// After this, an ADD or SUB fails at the int conversion, because an empty string is
			// not a number.
			txtInput.Text = "";
		}

      	private void lblCancel_Click(object sender, System.EventArgs e)
      	{
			// Closes without calling the inventory control.
			Close();
      	}

        private void btAdd_Click(object sender, System.EventArgs e)
        {
            try
            {
            // Convert.ToInt32 throws FormatException for empty or non-numeric text and
            // OverflowException past the int range, such as "99999999999". Both are caught below.
            // Leading zeros parse normally, so "007" gives 7.
            int ql = System.Convert.ToInt32(txtInput.Text);
			string machineSerialNumber = parent.TSV.MachineSettings.MachineSerialNumber;
 
			// Make the changes to our Inventory
			parent.TSV.InventoryControl.AddProductToMachineByCoil(_machineID,
				_productCoil,ql,1);

            }
            catch (Exception err)
            {
                // Only the exception message is logged, at Info level. The box is owned by this
                // TopMost form so that it appears above it.
                log.Info("Caught Exception in btAdd_Click(): " + err.Message);
                MessageBox.Show(this, "Stock was not added: " + err.Message, "ADD", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

			// Runs only on success; a failed entry shows a message above and the form stays open.
			this.Close();
        }

		// Subtract
		private void lblZero_Click(object sender, System.EventArgs e)
		{
            // lblZero is the SUB key (InitializeComponent gives it the text "SUB"). It parses the
            // text the same way ADD does and removes that quantity from the coil.
            try
            {
                int ql = System.Convert.ToInt32(txtInput.Text);
                string machineSerialNumber = parent.TSV.MachineSettings.MachineSerialNumber;

                // Make the changes to our Inventory
                parent.TSV.InventoryControl.RemoveProductFromMachineByCoil(_machineID,
                    _productCoil, ql, 2);

            }
            catch (Exception err)
            {
                log.Info("Caught Exception in lblZero_Click(): " + err.Message);
                MessageBox.Show(this, "Stock was not removed: " + err.Message, "SUB", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

			// Reached only when the removal did not throw.
			this.Close();
        }


		/// <summary>
		/// The designer container is disposed only on an explicit Dispose (disposing true). The
		/// base form is disposed in both cases.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Lays out a 3x3 grid of 100-pixel digit labels with 0 centred on the bottom row, flanked
		/// by two black labels that have no handler. QUIT, CLR, ADD and SUB sit in the right
		/// column. Labels act as buttons through their Click events. The form is borderless,
		/// centred and TopMost.
		/// </summary>
		private void InitializeComponent()
		{
            this.txtInput = new System.Windows.Forms.TextBox();
            this.lblButton1 = new System.Windows.Forms.Label();
            this.lblButton2 = new System.Windows.Forms.Label();
            this.lblButton3 = new System.Windows.Forms.Label();
            this.lblButton4 = new System.Windows.Forms.Label();
            this.lblButton5 = new System.Windows.Forms.Label();
            this.lblButton6 = new System.Windows.Forms.Label();
            this.lblButton7 = new System.Windows.Forms.Label();
            this.lblButton8 = new System.Windows.Forms.Label();
            this.lblButton9 = new System.Windows.Forms.Label();
            this.lblButton0 = new System.Windows.Forms.Label();
            this.lblClear = new System.Windows.Forms.Label();
            this.btAdd = new System.Windows.Forms.Label();
            this.lblCancel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lblZero = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // txtInput
            // 
            this.txtInput.BackColor = System.Drawing.Color.ForestGreen;
            this.txtInput.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtInput.ForeColor = System.Drawing.Color.White;
            this.txtInput.Location = new System.Drawing.Point(13, 12);
            this.txtInput.Name = "txtInput";
            this.txtInput.Size = new System.Drawing.Size(314, 56);
            this.txtInput.TabIndex = 0;
            // 
            // lblButton1
            // 
            this.lblButton1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton1.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton1.Location = new System.Drawing.Point(13, 91);
            this.lblButton1.Name = "lblButton1";
            this.lblButton1.Size = new System.Drawing.Size(100, 100);
            this.lblButton1.TabIndex = 1;
            this.lblButton1.Text = "1";
            this.lblButton1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton1.Click += new System.EventHandler(this.lblButton1_Click);
            // 
            // lblButton2
            // 
            this.lblButton2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton2.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton2.Location = new System.Drawing.Point(121, 91);
            this.lblButton2.Name = "lblButton2";
            this.lblButton2.Size = new System.Drawing.Size(100, 100);
            this.lblButton2.TabIndex = 2;
            this.lblButton2.Text = "2";
            this.lblButton2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton2.Click += new System.EventHandler(this.lblButton2_Click);
            // 
            // lblButton3
            // 
            this.lblButton3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton3.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton3.Location = new System.Drawing.Point(227, 91);
            this.lblButton3.Name = "lblButton3";
            this.lblButton3.Size = new System.Drawing.Size(100, 100);
            this.lblButton3.TabIndex = 3;
            this.lblButton3.Text = "3";
            this.lblButton3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton3.Click += new System.EventHandler(this.lblButton3_Click);
            // 
            // lblButton4
            // 
            this.lblButton4.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton4.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton4.Location = new System.Drawing.Point(12, 202);
            this.lblButton4.Name = "lblButton4";
            this.lblButton4.Size = new System.Drawing.Size(100, 100);
            this.lblButton4.TabIndex = 4;
            this.lblButton4.Text = "4";
            this.lblButton4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton4.Click += new System.EventHandler(this.lblButton4_Click);
            // 
            // lblButton5
            // 
            this.lblButton5.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton5.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton5.Location = new System.Drawing.Point(121, 202);
            this.lblButton5.Name = "lblButton5";
            this.lblButton5.Size = new System.Drawing.Size(100, 100);
            this.lblButton5.TabIndex = 5;
            this.lblButton5.Text = "5";
            this.lblButton5.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton5.Click += new System.EventHandler(this.lblButton5_Click);
            // 
            // lblButton6
            // 
            this.lblButton6.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton6.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton6.Location = new System.Drawing.Point(227, 202);
            this.lblButton6.Name = "lblButton6";
            this.lblButton6.Size = new System.Drawing.Size(100, 100);
            this.lblButton6.TabIndex = 6;
            this.lblButton6.Text = "6";
            this.lblButton6.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton6.Click += new System.EventHandler(this.lblButton6_Click);
            // 
            // lblButton7
            // 
            this.lblButton7.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton7.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton7.Location = new System.Drawing.Point(12, 313);
            this.lblButton7.Name = "lblButton7";
            this.lblButton7.Size = new System.Drawing.Size(100, 100);
            this.lblButton7.TabIndex = 7;
            this.lblButton7.Text = "7";
            this.lblButton7.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton7.Click += new System.EventHandler(this.lblButton7_Click);
            // 
            // lblButton8
            // 
            this.lblButton8.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton8.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton8.Location = new System.Drawing.Point(118, 313);
            this.lblButton8.Name = "lblButton8";
            this.lblButton8.Size = new System.Drawing.Size(100, 100);
            this.lblButton8.TabIndex = 8;
            this.lblButton8.Text = "8";
            this.lblButton8.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton8.Click += new System.EventHandler(this.lblButton8_Click);
            // 
            // lblButton9
            // 
            this.lblButton9.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton9.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton9.Location = new System.Drawing.Point(227, 313);
            this.lblButton9.Name = "lblButton9";
            this.lblButton9.Size = new System.Drawing.Size(100, 100);
            this.lblButton9.TabIndex = 9;
            this.lblButton9.Text = "9";
            this.lblButton9.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton9.Click += new System.EventHandler(this.lblButton9_Click);
            // 
            // lblButton0
            // 
            this.lblButton0.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblButton0.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblButton0.Location = new System.Drawing.Point(118, 422);
            this.lblButton0.Name = "lblButton0";
            this.lblButton0.Size = new System.Drawing.Size(100, 100);
            this.lblButton0.TabIndex = 10;
            this.lblButton0.Text = "0";
            this.lblButton0.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblButton0.Click += new System.EventHandler(this.lblButton0_Click);
            // 
            // lblClear
            // 
            this.lblClear.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblClear.Location = new System.Drawing.Point(352, 155);
            this.lblClear.Name = "lblClear";
            this.lblClear.Size = new System.Drawing.Size(150, 100);
            this.lblClear.TabIndex = 11;
            this.lblClear.Text = "CLR";
            this.lblClear.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblClear.Click += new System.EventHandler(this.lblClear_Click);
            // 
            // btAdd
            // 
            this.btAdd.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btAdd.Location = new System.Drawing.Point(352, 255);
            this.btAdd.Name = "btAdd";
            this.btAdd.Size = new System.Drawing.Size(150, 100);
            this.btAdd.TabIndex = 12;
            this.btAdd.Text = "ADD";
            this.btAdd.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btAdd.Click += new System.EventHandler(this.btAdd_Click);
            // 
            // lblCancel
            // 
            this.lblCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCancel.Location = new System.Drawing.Point(352, 55);
            this.lblCancel.Name = "lblCancel";
            this.lblCancel.Size = new System.Drawing.Size(150, 100);
            this.lblCancel.TabIndex = 13;
            this.lblCancel.Text = "QUIT";
            this.lblCancel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblCancel.Click += new System.EventHandler(this.lblCancel_Click);
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Black;
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.Black;
            this.label1.Location = new System.Drawing.Point(12, 422);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 100);
            this.label1.TabIndex = 14;
            this.label1.Text = "7";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.Color.Black;
            this.label2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.Black;
            this.label2.Location = new System.Drawing.Point(227, 422);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(100, 100);
            this.label2.TabIndex = 15;
            this.label2.Text = "7";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblZero
            // 
            this.lblZero.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblZero.Location = new System.Drawing.Point(352, 352);
            this.lblZero.Name = "lblZero";
            this.lblZero.Size = new System.Drawing.Size(150, 100);
            this.lblZero.TabIndex = 17;
            this.lblZero.Text = "SUB";
            this.lblZero.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblZero.Click += new System.EventHandler(this.lblZero_Click);
            // 
            // StockInputForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.LawnGreen;
            this.ClientSize = new System.Drawing.Size(500, 550);
            this.Controls.Add(this.lblZero);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblCancel);
            this.Controls.Add(this.btAdd);
            this.Controls.Add(this.lblClear);
            this.Controls.Add(this.lblButton0);
            this.Controls.Add(this.lblButton9);
            this.Controls.Add(this.lblButton8);
            this.Controls.Add(this.lblButton7);
            this.Controls.Add(this.lblButton6);
            this.Controls.Add(this.lblButton5);
            this.Controls.Add(this.lblButton4);
            this.Controls.Add(this.lblButton3);
            this.Controls.Add(this.lblButton2);
            this.Controls.Add(this.lblButton1);
            this.Controls.Add(this.txtInput);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "StockInputForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "StockInputForm";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
    }
}
