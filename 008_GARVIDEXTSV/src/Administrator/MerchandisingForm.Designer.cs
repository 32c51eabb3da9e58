namespace GARVIDEX.TSV.Administrator
{
    partial class MerchandisingForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.controlPanel = new System.Windows.Forms.Panel();
            this.pnlR2C5Frame = new System.Windows.Forms.Panel();
            this.lblR2C5Qty = new System.Windows.Forms.Label();
            this.btR2C5Add = new System.Windows.Forms.Button();
            this.lblR2C5Coil = new System.Windows.Forms.Label();
            this.pnlR2C5Image = new System.Windows.Forms.Panel();
            this.lblR2C5ProductName = new System.Windows.Forms.Label();
            this.pnlR1C5Frame = new System.Windows.Forms.Panel();
            this.lblR1C5Qty = new System.Windows.Forms.Label();
            this.btR1C5Add = new System.Windows.Forms.Button();
            this.lblR1C5Coil = new System.Windows.Forms.Label();
            this.pnlR1C5Image = new System.Windows.Forms.Panel();
            this.lblR1C5ProductName = new System.Windows.Forms.Label();
            this.navPanel = new System.Windows.Forms.Panel();
            this.btDone = new System.Windows.Forms.Button();
            this.btPageDown = new System.Windows.Forms.Button();
            this.btPageUp = new System.Windows.Forms.Button();
            this.pnlR2C1Frame = new System.Windows.Forms.Panel();
            this.lblR2C1Qty = new System.Windows.Forms.Label();
            this.btR2C1Add = new System.Windows.Forms.Button();
            this.lblR2C1Coil = new System.Windows.Forms.Label();
            this.pnlR2C1Image = new System.Windows.Forms.Panel();
            this.lblR2C1ProductName = new System.Windows.Forms.Label();
            this.pnlR2C2Frame = new System.Windows.Forms.Panel();
            this.lblR2C2Qty = new System.Windows.Forms.Label();
            this.pnlR2C2Image = new System.Windows.Forms.Panel();
            this.lblR2C2ProductName = new System.Windows.Forms.Label();
            this.btR2C2Add = new System.Windows.Forms.Button();
            this.lblR2C2Coil = new System.Windows.Forms.Label();
            this.pnlR2C4Frame = new System.Windows.Forms.Panel();
            this.lblR2C4Qty = new System.Windows.Forms.Label();
            this.btR2C4Add = new System.Windows.Forms.Button();
            this.lblR2C4Coil = new System.Windows.Forms.Label();
            this.pnlR2C4Image = new System.Windows.Forms.Panel();
            this.lblR2C4ProductName = new System.Windows.Forms.Label();
            this.pnlR1C4Frame = new System.Windows.Forms.Panel();
            this.lblR1C4Qty = new System.Windows.Forms.Label();
            this.btR1C4Add = new System.Windows.Forms.Button();
            this.lblR1C4Coil = new System.Windows.Forms.Label();
            this.pnlR1C4Image = new System.Windows.Forms.Panel();
            this.lblR1C4ProductName = new System.Windows.Forms.Label();
            this.lblRow2 = new System.Windows.Forms.Label();
            this.pnlR1C3Frame = new System.Windows.Forms.Panel();
            this.lblR1C3Qty = new System.Windows.Forms.Label();
            this.btR1C3Add = new System.Windows.Forms.Button();
            this.lblR1C3Coil = new System.Windows.Forms.Label();
            this.pnlR1C3Image = new System.Windows.Forms.Panel();
            this.lblR1C3ProductName = new System.Windows.Forms.Label();
            this.pnlR1C2Frame = new System.Windows.Forms.Panel();
            this.lblR1C2Qty = new System.Windows.Forms.Label();
            this.btR1C2Add = new System.Windows.Forms.Button();
            this.lblR1C2Coil = new System.Windows.Forms.Label();
            this.pnlR1C2Image = new System.Windows.Forms.Panel();
            this.lblR1C2ProductName = new System.Windows.Forms.Label();
            this.pnlR1C1Frame = new System.Windows.Forms.Panel();
            this.btR1C1Add = new System.Windows.Forms.Button();
            this.lblR1C1Qty = new System.Windows.Forms.Label();
            this.lblR1C1Coil = new System.Windows.Forms.Label();
            this.pnlR1C1Image = new System.Windows.Forms.Panel();
            this.lblR1C1ProductName = new System.Windows.Forms.Label();
            this.btR2Right = new System.Windows.Forms.Button();
            this.pnlR2C3Frame = new System.Windows.Forms.Panel();
            this.lblR2C3Qty = new System.Windows.Forms.Label();
            this.btR2C3Add = new System.Windows.Forms.Button();
            this.lblR2C3Coil = new System.Windows.Forms.Label();
            this.pnlR2C3Image = new System.Windows.Forms.Panel();
            this.lblR2C3ProductName = new System.Windows.Forms.Label();
            this.btR2Left = new System.Windows.Forms.Button();
            this.lblRow1 = new System.Windows.Forms.Label();
            this.btR1Right = new System.Windows.Forms.Button();
            this.btR1Left = new System.Windows.Forms.Button();
            this.controlPanel.SuspendLayout();
            this.pnlR2C5Frame.SuspendLayout();
            this.pnlR2C5Image.SuspendLayout();
            this.pnlR1C5Frame.SuspendLayout();
            this.pnlR1C5Image.SuspendLayout();
            this.navPanel.SuspendLayout();
            this.pnlR2C1Frame.SuspendLayout();
            this.pnlR2C1Image.SuspendLayout();
            this.pnlR2C2Frame.SuspendLayout();
            this.pnlR2C2Image.SuspendLayout();
            this.pnlR2C4Frame.SuspendLayout();
            this.pnlR2C4Image.SuspendLayout();
            this.pnlR1C4Frame.SuspendLayout();
            this.pnlR1C4Image.SuspendLayout();
            this.pnlR1C3Frame.SuspendLayout();
            this.pnlR1C3Image.SuspendLayout();
            this.pnlR1C2Frame.SuspendLayout();
            this.pnlR1C2Image.SuspendLayout();
            this.pnlR1C1Frame.SuspendLayout();
            this.pnlR1C1Image.SuspendLayout();
            this.pnlR2C3Frame.SuspendLayout();
            this.pnlR2C3Image.SuspendLayout();
            this.SuspendLayout();
            // 
            // controlPanel
            // 
            this.controlPanel.Controls.Add(this.pnlR2C5Frame);
            this.controlPanel.Controls.Add(this.pnlR1C5Frame);
            this.controlPanel.Controls.Add(this.navPanel);
            this.controlPanel.Controls.Add(this.pnlR2C1Frame);
            this.controlPanel.Controls.Add(this.pnlR2C2Frame);
            this.controlPanel.Controls.Add(this.pnlR2C4Frame);
            this.controlPanel.Controls.Add(this.pnlR1C4Frame);
            this.controlPanel.Controls.Add(this.lblRow2);
            this.controlPanel.Controls.Add(this.pnlR1C3Frame);
            this.controlPanel.Controls.Add(this.pnlR1C2Frame);
            this.controlPanel.Controls.Add(this.pnlR1C1Frame);
            this.controlPanel.Controls.Add(this.btR2Right);
            this.controlPanel.Controls.Add(this.pnlR2C3Frame);
            this.controlPanel.Controls.Add(this.btR2Left);
            this.controlPanel.Controls.Add(this.lblRow1);
            this.controlPanel.Controls.Add(this.btR1Right);
            this.controlPanel.Controls.Add(this.btR1Left);
            this.controlPanel.Location = new System.Drawing.Point(0, 0);
            this.controlPanel.Name = "controlPanel";
            this.controlPanel.Size = new System.Drawing.Size(1280, 768);
            this.controlPanel.TabIndex = 29;
            // 
            // pnlR2C5Frame
            // 
            this.pnlR2C5Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR2C5Frame.Controls.Add(this.lblR2C5Qty);
            this.pnlR2C5Frame.Controls.Add(this.btR2C5Add);
            this.pnlR2C5Frame.Controls.Add(this.lblR2C5Coil);
            this.pnlR2C5Frame.Controls.Add(this.pnlR2C5Image);
            this.pnlR2C5Frame.Location = new System.Drawing.Point(975, 422);
            this.pnlR2C5Frame.Name = "pnlR2C5Frame";
            this.pnlR2C5Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR2C5Frame.TabIndex = 42;
            this.pnlR2C5Frame.Visible = false;
            this.pnlR2C5Frame.Paint += new System.Windows.Forms.PaintEventHandler(this.panel4_Paint);
            // 
            // lblR2C5Qty
            // 
            this.lblR2C5Qty.AutoSize = true;
            this.lblR2C5Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C5Qty.ForeColor = System.Drawing.Color.White;
            this.lblR2C5Qty.Location = new System.Drawing.Point(3, 219);
            this.lblR2C5Qty.Name = "lblR2C5Qty";
            this.lblR2C5Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR2C5Qty.TabIndex = 13;
            this.lblR2C5Qty.Text = "Qty:";
            this.lblR2C5Qty.Visible = false;
            // 
            // btR2C5Add
            // 
            this.btR2C5Add.ForeColor = System.Drawing.Color.White;
            this.btR2C5Add.Location = new System.Drawing.Point(131, 225);
            this.btR2C5Add.Name = "btR2C5Add";
            this.btR2C5Add.Size = new System.Drawing.Size(75, 32);
            this.btR2C5Add.TabIndex = 13;
            this.btR2C5Add.Text = "Add";
            this.btR2C5Add.UseVisualStyleBackColor = true;
            this.btR2C5Add.Visible = false;
            // 
            // lblR2C5Coil
            // 
            this.lblR2C5Coil.AutoSize = true;
            this.lblR2C5Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C5Coil.ForeColor = System.Drawing.Color.White;
            this.lblR2C5Coil.Location = new System.Drawing.Point(3, 0);
            this.lblR2C5Coil.Name = "lblR2C5Coil";
            this.lblR2C5Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR2C5Coil.TabIndex = 12;
            this.lblR2C5Coil.Text = "A1";
            this.lblR2C5Coil.Visible = false;
            // 
            // pnlR2C5Image
            // 
            this.pnlR2C5Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR2C5Image.Controls.Add(this.lblR2C5ProductName);
            this.pnlR2C5Image.Location = new System.Drawing.Point(3, 36);
            this.pnlR2C5Image.Name = "pnlR2C5Image";
            this.pnlR2C5Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR2C5Image.TabIndex = 0;
            this.pnlR2C5Image.Visible = false;
            this.pnlR2C5Image.Paint += new System.Windows.Forms.PaintEventHandler(this.panel5_Paint);
            // 
            // lblR2C5ProductName
            // 
            this.lblR2C5ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C5ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR2C5ProductName.Location = new System.Drawing.Point(-5, 68);
            this.lblR2C5ProductName.Name = "lblR2C5ProductName";
            this.lblR2C5ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR2C5ProductName.TabIndex = 15;
            this.lblR2C5ProductName.Text = "ProductName";
            this.lblR2C5ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblR2C5ProductName.Visible = false;
            // 
            // pnlR1C5Frame
            // 
            this.pnlR1C5Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR1C5Frame.Controls.Add(this.lblR1C5Qty);
            this.pnlR1C5Frame.Controls.Add(this.btR1C5Add);
            this.pnlR1C5Frame.Controls.Add(this.lblR1C5Coil);
            this.pnlR1C5Frame.Controls.Add(this.pnlR1C5Image);
            this.pnlR1C5Frame.Location = new System.Drawing.Point(975, 73);
            this.pnlR1C5Frame.Name = "pnlR1C5Frame";
            this.pnlR1C5Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR1C5Frame.TabIndex = 41;
            this.pnlR1C5Frame.Visible = false;
            // 
            // lblR1C5Qty
            // 
            this.lblR1C5Qty.AutoSize = true;
            this.lblR1C5Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C5Qty.ForeColor = System.Drawing.Color.White;
            this.lblR1C5Qty.Location = new System.Drawing.Point(3, 219);
            this.lblR1C5Qty.Name = "lblR1C5Qty";
            this.lblR1C5Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR1C5Qty.TabIndex = 13;
            this.lblR1C5Qty.Text = "Qty:";
            this.lblR1C5Qty.Visible = false;
            // 
            // btR1C5Add
            // 
            this.btR1C5Add.ForeColor = System.Drawing.Color.White;
            this.btR1C5Add.Location = new System.Drawing.Point(131, 225);
            this.btR1C5Add.Name = "btR1C5Add";
            this.btR1C5Add.Size = new System.Drawing.Size(75, 32);
            this.btR1C5Add.TabIndex = 13;
            this.btR1C5Add.Text = "Add";
            this.btR1C5Add.UseVisualStyleBackColor = true;
            this.btR1C5Add.Visible = false;
            // 
            // lblR1C5Coil
            // 
            this.lblR1C5Coil.AutoSize = true;
            this.lblR1C5Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C5Coil.ForeColor = System.Drawing.Color.White;
            this.lblR1C5Coil.Location = new System.Drawing.Point(3, 0);
            this.lblR1C5Coil.Name = "lblR1C5Coil";
            this.lblR1C5Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR1C5Coil.TabIndex = 12;
            this.lblR1C5Coil.Text = "A1";
            this.lblR1C5Coil.Visible = false;
            // 
            // pnlR1C5Image
            // 
            this.pnlR1C5Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR1C5Image.Controls.Add(this.lblR1C5ProductName);
            this.pnlR1C5Image.Location = new System.Drawing.Point(3, 36);
            this.pnlR1C5Image.Name = "pnlR1C5Image";
            this.pnlR1C5Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR1C5Image.TabIndex = 0;
            this.pnlR1C5Image.Visible = false;
            // 
            // lblR1C5ProductName
            // 
            this.lblR1C5ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C5ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR1C5ProductName.Location = new System.Drawing.Point(-5, 68);
            this.lblR1C5ProductName.Name = "lblR1C5ProductName";
            this.lblR1C5ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR1C5ProductName.TabIndex = 15;
            this.lblR1C5ProductName.Text = "ProductName";
            this.lblR1C5ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblR1C5ProductName.Visible = false;
            // 
            // navPanel
            // 
            this.navPanel.Controls.Add(this.btDone);
            this.navPanel.Controls.Add(this.btPageDown);
            this.navPanel.Controls.Add(this.btPageUp);
            this.navPanel.Location = new System.Drawing.Point(986, 706);
            this.navPanel.Name = "navPanel";
            this.navPanel.Size = new System.Drawing.Size(247, 50);
            this.navPanel.TabIndex = 40;
            // 
            // btDone
            // 
            this.btDone.ForeColor = System.Drawing.Color.White;
            this.btDone.Location = new System.Drawing.Point(166, 9);
            this.btDone.Name = "btDone";
            this.btDone.Size = new System.Drawing.Size(75, 32);
            this.btDone.TabIndex = 31;
            this.btDone.Text = "Done";
            this.btDone.UseVisualStyleBackColor = true;
            this.btDone.Click += new System.EventHandler(this.btDone_Click);
            // 
            // btPageDown
            // 
            this.btPageDown.ForeColor = System.Drawing.Color.White;
            this.btPageDown.Location = new System.Drawing.Point(4, 9);
            this.btPageDown.Name = "btPageDown";
            this.btPageDown.Size = new System.Drawing.Size(75, 32);
            this.btPageDown.TabIndex = 30;
            this.btPageDown.Text = "Page Up";
            this.btPageDown.UseVisualStyleBackColor = true;
            this.btPageDown.Click += new System.EventHandler(this.btPageDown_Click);
            // 
            // btPageUp
            // 
            this.btPageUp.ForeColor = System.Drawing.Color.White;
            this.btPageUp.Location = new System.Drawing.Point(85, 9);
            this.btPageUp.Name = "btPageUp";
            this.btPageUp.Size = new System.Drawing.Size(75, 32);
            this.btPageUp.TabIndex = 29;
            this.btPageUp.Text = "Page Down";
            this.btPageUp.UseVisualStyleBackColor = true;
            this.btPageUp.Click += new System.EventHandler(this.btPageUp_Click);
            // 
            // pnlR2C1Frame
            // 
            this.pnlR2C1Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR2C1Frame.Controls.Add(this.lblR2C1Qty);
            this.pnlR2C1Frame.Controls.Add(this.btR2C1Add);
            this.pnlR2C1Frame.Controls.Add(this.lblR2C1Coil);
            this.pnlR2C1Frame.Controls.Add(this.pnlR2C1Image);
            this.pnlR2C1Frame.Location = new System.Drawing.Point(55, 422);
            this.pnlR2C1Frame.Name = "pnlR2C1Frame";
            this.pnlR2C1Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR2C1Frame.TabIndex = 32;
            // 
            // lblR2C1Qty
            // 
            this.lblR2C1Qty.AutoSize = true;
            this.lblR2C1Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C1Qty.ForeColor = System.Drawing.Color.White;
            this.lblR2C1Qty.Location = new System.Drawing.Point(3, 222);
            this.lblR2C1Qty.Name = "lblR2C1Qty";
            this.lblR2C1Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR2C1Qty.TabIndex = 10;
            this.lblR2C1Qty.Text = "Qty:";
            // 
            // btR2C1Add
            // 
            this.btR2C1Add.ForeColor = System.Drawing.Color.White;
            this.btR2C1Add.Location = new System.Drawing.Point(131, 225);
            this.btR2C1Add.Name = "btR2C1Add";
            this.btR2C1Add.Size = new System.Drawing.Size(75, 32);
            this.btR2C1Add.TabIndex = 11;
            this.btR2C1Add.Text = "Add";
            this.btR2C1Add.UseVisualStyleBackColor = true;
            // 
            // lblR2C1Coil
            // 
            this.lblR2C1Coil.AutoSize = true;
            this.lblR2C1Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C1Coil.ForeColor = System.Drawing.Color.White;
            this.lblR2C1Coil.Location = new System.Drawing.Point(3, 0);
            this.lblR2C1Coil.Name = "lblR2C1Coil";
            this.lblR2C1Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR2C1Coil.TabIndex = 10;
            this.lblR2C1Coil.Text = "A1";
            // 
            // pnlR2C1Image
            // 
            this.pnlR2C1Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR2C1Image.Controls.Add(this.lblR2C1ProductName);
            this.pnlR2C1Image.Location = new System.Drawing.Point(3, 36);
            this.pnlR2C1Image.Name = "pnlR2C1Image";
            this.pnlR2C1Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR2C1Image.TabIndex = 0;
            // 
            // lblR2C1ProductName
            // 
            this.lblR2C1ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C1ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR2C1ProductName.Location = new System.Drawing.Point(0, 68);
            this.lblR2C1ProductName.Name = "lblR2C1ProductName";
            this.lblR2C1ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR2C1ProductName.TabIndex = 16;
            this.lblR2C1ProductName.Text = "ProductName";
            this.lblR2C1ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlR2C2Frame
            // 
            this.pnlR2C2Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR2C2Frame.Controls.Add(this.lblR2C2Qty);
            this.pnlR2C2Frame.Controls.Add(this.pnlR2C2Image);
            this.pnlR2C2Frame.Controls.Add(this.btR2C2Add);
            this.pnlR2C2Frame.Controls.Add(this.lblR2C2Coil);
            this.pnlR2C2Frame.Location = new System.Drawing.Point(285, 422);
            this.pnlR2C2Frame.Name = "pnlR2C2Frame";
            this.pnlR2C2Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR2C2Frame.TabIndex = 33;
            // 
            // lblR2C2Qty
            // 
            this.lblR2C2Qty.AutoSize = true;
            this.lblR2C2Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C2Qty.ForeColor = System.Drawing.Color.White;
            this.lblR2C2Qty.Location = new System.Drawing.Point(3, 221);
            this.lblR2C2Qty.Name = "lblR2C2Qty";
            this.lblR2C2Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR2C2Qty.TabIndex = 15;
            this.lblR2C2Qty.Text = "Qty:";
            // 
            // pnlR2C2Image
            // 
            this.pnlR2C2Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR2C2Image.Controls.Add(this.lblR2C2ProductName);
            this.pnlR2C2Image.Location = new System.Drawing.Point(3, 35);
            this.pnlR2C2Image.Name = "pnlR2C2Image";
            this.pnlR2C2Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR2C2Image.TabIndex = 13;
            // 
            // lblR2C2ProductName
            // 
            this.lblR2C2ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C2ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR2C2ProductName.Location = new System.Drawing.Point(-10, 68);
            this.lblR2C2ProductName.Name = "lblR2C2ProductName";
            this.lblR2C2ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR2C2ProductName.TabIndex = 17;
            this.lblR2C2ProductName.Text = "ProductName";
            this.lblR2C2ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btR2C2Add
            // 
            this.btR2C2Add.ForeColor = System.Drawing.Color.White;
            this.btR2C2Add.Location = new System.Drawing.Point(131, 225);
            this.btR2C2Add.Name = "btR2C2Add";
            this.btR2C2Add.Size = new System.Drawing.Size(75, 32);
            this.btR2C2Add.TabIndex = 14;
            this.btR2C2Add.Text = "Add";
            this.btR2C2Add.UseVisualStyleBackColor = true;
            // 
            // lblR2C2Coil
            // 
            this.lblR2C2Coil.AutoSize = true;
            this.lblR2C2Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C2Coil.ForeColor = System.Drawing.Color.White;
            this.lblR2C2Coil.Location = new System.Drawing.Point(0, 1);
            this.lblR2C2Coil.Name = "lblR2C2Coil";
            this.lblR2C2Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR2C2Coil.TabIndex = 12;
            this.lblR2C2Coil.Text = "A1";
            // 
            // pnlR2C4Frame
            // 
            this.pnlR2C4Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR2C4Frame.Controls.Add(this.lblR2C4Qty);
            this.pnlR2C4Frame.Controls.Add(this.btR2C4Add);
            this.pnlR2C4Frame.Controls.Add(this.lblR2C4Coil);
            this.pnlR2C4Frame.Controls.Add(this.pnlR2C4Image);
            this.pnlR2C4Frame.Location = new System.Drawing.Point(745, 422);
            this.pnlR2C4Frame.Name = "pnlR2C4Frame";
            this.pnlR2C4Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR2C4Frame.TabIndex = 39;
            // 
            // lblR2C4Qty
            // 
            this.lblR2C4Qty.AutoSize = true;
            this.lblR2C4Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C4Qty.ForeColor = System.Drawing.Color.White;
            this.lblR2C4Qty.Location = new System.Drawing.Point(3, 219);
            this.lblR2C4Qty.Name = "lblR2C4Qty";
            this.lblR2C4Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR2C4Qty.TabIndex = 13;
            this.lblR2C4Qty.Text = "Qty:";
            // 
            // btR2C4Add
            // 
            this.btR2C4Add.ForeColor = System.Drawing.Color.White;
            this.btR2C4Add.Location = new System.Drawing.Point(131, 225);
            this.btR2C4Add.Name = "btR2C4Add";
            this.btR2C4Add.Size = new System.Drawing.Size(75, 32);
            this.btR2C4Add.TabIndex = 13;
            this.btR2C4Add.Text = "Add";
            this.btR2C4Add.UseVisualStyleBackColor = true;
            // 
            // lblR2C4Coil
            // 
            this.lblR2C4Coil.AutoSize = true;
            this.lblR2C4Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C4Coil.ForeColor = System.Drawing.Color.White;
            this.lblR2C4Coil.Location = new System.Drawing.Point(3, 0);
            this.lblR2C4Coil.Name = "lblR2C4Coil";
            this.lblR2C4Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR2C4Coil.TabIndex = 12;
            this.lblR2C4Coil.Text = "A1";
            // 
            // pnlR2C4Image
            // 
            this.pnlR2C4Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR2C4Image.Controls.Add(this.lblR2C4ProductName);
            this.pnlR2C4Image.Location = new System.Drawing.Point(3, 36);
            this.pnlR2C4Image.Name = "pnlR2C4Image";
            this.pnlR2C4Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR2C4Image.TabIndex = 0;
            // 
            // lblR2C4ProductName
            // 
            this.lblR2C4ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C4ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR2C4ProductName.Location = new System.Drawing.Point(-9, 68);
            this.lblR2C4ProductName.Name = "lblR2C4ProductName";
            this.lblR2C4ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR2C4ProductName.TabIndex = 19;
            this.lblR2C4ProductName.Text = "ProductName";
            this.lblR2C4ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlR1C4Frame
            // 
            this.pnlR1C4Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR1C4Frame.Controls.Add(this.lblR1C4Qty);
            this.pnlR1C4Frame.Controls.Add(this.btR1C4Add);
            this.pnlR1C4Frame.Controls.Add(this.lblR1C4Coil);
            this.pnlR1C4Frame.Controls.Add(this.pnlR1C4Image);
            this.pnlR1C4Frame.Location = new System.Drawing.Point(745, 73);
            this.pnlR1C4Frame.Name = "pnlR1C4Frame";
            this.pnlR1C4Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR1C4Frame.TabIndex = 38;
            // 
            // lblR1C4Qty
            // 
            this.lblR1C4Qty.AutoSize = true;
            this.lblR1C4Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C4Qty.ForeColor = System.Drawing.Color.White;
            this.lblR1C4Qty.Location = new System.Drawing.Point(3, 219);
            this.lblR1C4Qty.Name = "lblR1C4Qty";
            this.lblR1C4Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR1C4Qty.TabIndex = 13;
            this.lblR1C4Qty.Text = "Qty:";
            // 
            // btR1C4Add
            // 
            this.btR1C4Add.ForeColor = System.Drawing.Color.White;
            this.btR1C4Add.Location = new System.Drawing.Point(131, 225);
            this.btR1C4Add.Name = "btR1C4Add";
            this.btR1C4Add.Size = new System.Drawing.Size(75, 32);
            this.btR1C4Add.TabIndex = 13;
            this.btR1C4Add.Text = "Add";
            this.btR1C4Add.UseVisualStyleBackColor = true;
            // 
            // lblR1C4Coil
            // 
            this.lblR1C4Coil.AutoSize = true;
            this.lblR1C4Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C4Coil.ForeColor = System.Drawing.Color.White;
            this.lblR1C4Coil.Location = new System.Drawing.Point(3, 0);
            this.lblR1C4Coil.Name = "lblR1C4Coil";
            this.lblR1C4Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR1C4Coil.TabIndex = 12;
            this.lblR1C4Coil.Text = "A1";
            // 
            // pnlR1C4Image
            // 
            this.pnlR1C4Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR1C4Image.Controls.Add(this.lblR1C4ProductName);
            this.pnlR1C4Image.Location = new System.Drawing.Point(3, 36);
            this.pnlR1C4Image.Name = "pnlR1C4Image";
            this.pnlR1C4Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR1C4Image.TabIndex = 0;
            // 
            // lblR1C4ProductName
            // 
            this.lblR1C4ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C4ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR1C4ProductName.Location = new System.Drawing.Point(-5, 68);
            this.lblR1C4ProductName.Name = "lblR1C4ProductName";
            this.lblR1C4ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR1C4ProductName.TabIndex = 15;
            this.lblR1C4ProductName.Text = "ProductName";
            this.lblR1C4ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblR1C4ProductName.Click += new System.EventHandler(this.lblR1C4ProductName_Click);
            // 
            // lblRow2
            // 
            this.lblRow2.AutoSize = true;
            this.lblRow2.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRow2.ForeColor = System.Drawing.Color.White;
            this.lblRow2.Location = new System.Drawing.Point(60, 374);
            this.lblRow2.Name = "lblRow2";
            this.lblRow2.Size = new System.Drawing.Size(104, 36);
            this.lblRow2.TabIndex = 37;
            this.lblRow2.Text = "Row B";
            // 
            // pnlR1C3Frame
            // 
            this.pnlR1C3Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR1C3Frame.Controls.Add(this.lblR1C3Qty);
            this.pnlR1C3Frame.Controls.Add(this.btR1C3Add);
            this.pnlR1C3Frame.Controls.Add(this.lblR1C3Coil);
            this.pnlR1C3Frame.Controls.Add(this.pnlR1C3Image);
            this.pnlR1C3Frame.Location = new System.Drawing.Point(515, 73);
            this.pnlR1C3Frame.Name = "pnlR1C3Frame";
            this.pnlR1C3Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR1C3Frame.TabIndex = 28;
            // 
            // lblR1C3Qty
            // 
            this.lblR1C3Qty.AutoSize = true;
            this.lblR1C3Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C3Qty.ForeColor = System.Drawing.Color.White;
            this.lblR1C3Qty.Location = new System.Drawing.Point(3, 219);
            this.lblR1C3Qty.Name = "lblR1C3Qty";
            this.lblR1C3Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR1C3Qty.TabIndex = 13;
            this.lblR1C3Qty.Text = "Qty:";
            // 
            // btR1C3Add
            // 
            this.btR1C3Add.ForeColor = System.Drawing.Color.White;
            this.btR1C3Add.Location = new System.Drawing.Point(131, 225);
            this.btR1C3Add.Name = "btR1C3Add";
            this.btR1C3Add.Size = new System.Drawing.Size(75, 32);
            this.btR1C3Add.TabIndex = 13;
            this.btR1C3Add.Text = "Add";
            this.btR1C3Add.UseVisualStyleBackColor = true;
            // 
            // lblR1C3Coil
            // 
            this.lblR1C3Coil.AutoSize = true;
            this.lblR1C3Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C3Coil.ForeColor = System.Drawing.Color.White;
            this.lblR1C3Coil.Location = new System.Drawing.Point(3, 0);
            this.lblR1C3Coil.Name = "lblR1C3Coil";
            this.lblR1C3Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR1C3Coil.TabIndex = 12;
            this.lblR1C3Coil.Text = "A1";
            // 
            // pnlR1C3Image
            // 
            this.pnlR1C3Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR1C3Image.Controls.Add(this.lblR1C3ProductName);
            this.pnlR1C3Image.Location = new System.Drawing.Point(3, 36);
            this.pnlR1C3Image.Name = "pnlR1C3Image";
            this.pnlR1C3Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR1C3Image.TabIndex = 0;
            this.pnlR1C3Image.Paint += new System.Windows.Forms.PaintEventHandler(this.pnlR1C3Image_Paint);
            // 
            // lblR1C3ProductName
            // 
            this.lblR1C3ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C3ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR1C3ProductName.Location = new System.Drawing.Point(-5, 68);
            this.lblR1C3ProductName.Name = "lblR1C3ProductName";
            this.lblR1C3ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR1C3ProductName.TabIndex = 14;
            this.lblR1C3ProductName.Text = "ProductName";
            this.lblR1C3ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlR1C2Frame
            // 
            this.pnlR1C2Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR1C2Frame.Controls.Add(this.lblR1C2Qty);
            this.pnlR1C2Frame.Controls.Add(this.btR1C2Add);
            this.pnlR1C2Frame.Controls.Add(this.lblR1C2Coil);
            this.pnlR1C2Frame.Controls.Add(this.pnlR1C2Image);
            this.pnlR1C2Frame.Location = new System.Drawing.Point(285, 73);
            this.pnlR1C2Frame.Name = "pnlR1C2Frame";
            this.pnlR1C2Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR1C2Frame.TabIndex = 27;
            // 
            // lblR1C2Qty
            // 
            this.lblR1C2Qty.AutoSize = true;
            this.lblR1C2Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C2Qty.ForeColor = System.Drawing.Color.White;
            this.lblR1C2Qty.Location = new System.Drawing.Point(3, 219);
            this.lblR1C2Qty.Name = "lblR1C2Qty";
            this.lblR1C2Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR1C2Qty.TabIndex = 12;
            this.lblR1C2Qty.Text = "Qty:";
            // 
            // btR1C2Add
            // 
            this.btR1C2Add.ForeColor = System.Drawing.Color.White;
            this.btR1C2Add.Location = new System.Drawing.Point(131, 225);
            this.btR1C2Add.Name = "btR1C2Add";
            this.btR1C2Add.Size = new System.Drawing.Size(75, 32);
            this.btR1C2Add.TabIndex = 12;
            this.btR1C2Add.Text = "Add";
            this.btR1C2Add.UseVisualStyleBackColor = true;
            // 
            // lblR1C2Coil
            // 
            this.lblR1C2Coil.AutoSize = true;
            this.lblR1C2Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C2Coil.ForeColor = System.Drawing.Color.White;
            this.lblR1C2Coil.Location = new System.Drawing.Point(3, 0);
            this.lblR1C2Coil.Name = "lblR1C2Coil";
            this.lblR1C2Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR1C2Coil.TabIndex = 11;
            this.lblR1C2Coil.Text = "A1";
            // 
            // pnlR1C2Image
            // 
            this.pnlR1C2Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR1C2Image.Controls.Add(this.lblR1C2ProductName);
            this.pnlR1C2Image.Location = new System.Drawing.Point(3, 36);
            this.pnlR1C2Image.Name = "pnlR1C2Image";
            this.pnlR1C2Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR1C2Image.TabIndex = 0;
            // 
            // lblR1C2ProductName
            // 
            this.lblR1C2ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C2ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR1C2ProductName.Location = new System.Drawing.Point(-5, 68);
            this.lblR1C2ProductName.Name = "lblR1C2ProductName";
            this.lblR1C2ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR1C2ProductName.TabIndex = 13;
            this.lblR1C2ProductName.Text = "ProductName";
            this.lblR1C2ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlR1C1Frame
            // 
            this.pnlR1C1Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR1C1Frame.Controls.Add(this.btR1C1Add);
            this.pnlR1C1Frame.Controls.Add(this.lblR1C1Qty);
            this.pnlR1C1Frame.Controls.Add(this.lblR1C1Coil);
            this.pnlR1C1Frame.Controls.Add(this.pnlR1C1Image);
            this.pnlR1C1Frame.Location = new System.Drawing.Point(55, 73);
            this.pnlR1C1Frame.Name = "pnlR1C1Frame";
            this.pnlR1C1Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR1C1Frame.TabIndex = 26;
            // 
            // btR1C1Add
            // 
            this.btR1C1Add.ForeColor = System.Drawing.Color.White;
            this.btR1C1Add.Location = new System.Drawing.Point(131, 225);
            this.btR1C1Add.Name = "btR1C1Add";
            this.btR1C1Add.Size = new System.Drawing.Size(75, 32);
            this.btR1C1Add.TabIndex = 11;
            this.btR1C1Add.Text = "Add";
            this.btR1C1Add.UseVisualStyleBackColor = true;
            // 
            // lblR1C1Qty
            // 
            this.lblR1C1Qty.AutoSize = true;
            this.lblR1C1Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C1Qty.ForeColor = System.Drawing.Color.White;
            this.lblR1C1Qty.Location = new System.Drawing.Point(3, 219);
            this.lblR1C1Qty.Name = "lblR1C1Qty";
            this.lblR1C1Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR1C1Qty.TabIndex = 10;
            this.lblR1C1Qty.Text = "Qty:";
            // 
            // lblR1C1Coil
            // 
            this.lblR1C1Coil.AutoSize = true;
            this.lblR1C1Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C1Coil.ForeColor = System.Drawing.Color.White;
            this.lblR1C1Coil.Location = new System.Drawing.Point(3, 0);
            this.lblR1C1Coil.Name = "lblR1C1Coil";
            this.lblR1C1Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR1C1Coil.TabIndex = 10;
            this.lblR1C1Coil.Text = "A1";
            // 
            // pnlR1C1Image
            // 
            this.pnlR1C1Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR1C1Image.Controls.Add(this.lblR1C1ProductName);
            this.pnlR1C1Image.Location = new System.Drawing.Point(3, 36);
            this.pnlR1C1Image.Name = "pnlR1C1Image";
            this.pnlR1C1Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR1C1Image.TabIndex = 0;
            // 
            // lblR1C1ProductName
            // 
            this.lblR1C1ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR1C1ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR1C1ProductName.Location = new System.Drawing.Point(-5, 68);
            this.lblR1C1ProductName.Name = "lblR1C1ProductName";
            this.lblR1C1ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR1C1ProductName.TabIndex = 12;
            this.lblR1C1ProductName.Text = "ProductName";
            this.lblR1C1ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btR2Right
            // 
            this.btR2Right.ForeColor = System.Drawing.Color.White;
            this.btR2Right.Location = new System.Drawing.Point(1205, 522);
            this.btR2Right.Name = "btR2Right";
            this.btR2Right.Size = new System.Drawing.Size(39, 57);
            this.btR2Right.TabIndex = 36;
            this.btR2Right.Text = ">>";
            this.btR2Right.UseVisualStyleBackColor = true;
            // 
            // pnlR2C3Frame
            // 
            this.pnlR2C3Frame.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlR2C3Frame.Controls.Add(this.lblR2C3Qty);
            this.pnlR2C3Frame.Controls.Add(this.btR2C3Add);
            this.pnlR2C3Frame.Controls.Add(this.lblR2C3Coil);
            this.pnlR2C3Frame.Controls.Add(this.pnlR2C3Image);
            this.pnlR2C3Frame.Location = new System.Drawing.Point(515, 422);
            this.pnlR2C3Frame.Name = "pnlR2C3Frame";
            this.pnlR2C3Frame.Size = new System.Drawing.Size(224, 265);
            this.pnlR2C3Frame.TabIndex = 34;
            // 
            // lblR2C3Qty
            // 
            this.lblR2C3Qty.AutoSize = true;
            this.lblR2C3Qty.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C3Qty.ForeColor = System.Drawing.Color.White;
            this.lblR2C3Qty.Location = new System.Drawing.Point(3, 222);
            this.lblR2C3Qty.Name = "lblR2C3Qty";
            this.lblR2C3Qty.Size = new System.Drawing.Size(68, 36);
            this.lblR2C3Qty.TabIndex = 13;
            this.lblR2C3Qty.Text = "Qty:";
            // 
            // btR2C3Add
            // 
            this.btR2C3Add.ForeColor = System.Drawing.Color.White;
            this.btR2C3Add.Location = new System.Drawing.Point(131, 225);
            this.btR2C3Add.Name = "btR2C3Add";
            this.btR2C3Add.Size = new System.Drawing.Size(75, 32);
            this.btR2C3Add.TabIndex = 13;
            this.btR2C3Add.Text = "Add";
            this.btR2C3Add.UseVisualStyleBackColor = true;
            // 
            // lblR2C3Coil
            // 
            this.lblR2C3Coil.AutoSize = true;
            this.lblR2C3Coil.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C3Coil.ForeColor = System.Drawing.Color.White;
            this.lblR2C3Coil.Location = new System.Drawing.Point(3, 0);
            this.lblR2C3Coil.Name = "lblR2C3Coil";
            this.lblR2C3Coil.Size = new System.Drawing.Size(53, 36);
            this.lblR2C3Coil.TabIndex = 12;
            this.lblR2C3Coil.Text = "A1";
            // 
            // pnlR2C3Image
            // 
            this.pnlR2C3Image.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlR2C3Image.Controls.Add(this.lblR2C3ProductName);
            this.pnlR2C3Image.Location = new System.Drawing.Point(3, 36);
            this.pnlR2C3Image.Name = "pnlR2C3Image";
            this.pnlR2C3Image.Size = new System.Drawing.Size(214, 180);
            this.pnlR2C3Image.TabIndex = 0;
            // 
            // lblR2C3ProductName
            // 
            this.lblR2C3ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblR2C3ProductName.ForeColor = System.Drawing.Color.White;
            this.lblR2C3ProductName.Location = new System.Drawing.Point(-4, 68);
            this.lblR2C3ProductName.Name = "lblR2C3ProductName";
            this.lblR2C3ProductName.Size = new System.Drawing.Size(224, 51);
            this.lblR2C3ProductName.TabIndex = 18;
            this.lblR2C3ProductName.Text = "ProductName";
            this.lblR2C3ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btR2Left
            // 
            this.btR2Left.ForeColor = System.Drawing.Color.White;
            this.btR2Left.Location = new System.Drawing.Point(11, 522);
            this.btR2Left.Name = "btR2Left";
            this.btR2Left.Size = new System.Drawing.Size(38, 57);
            this.btR2Left.TabIndex = 35;
            this.btR2Left.Text = "<<";
            this.btR2Left.UseVisualStyleBackColor = true;
            // 
            // lblRow1
            // 
            this.lblRow1.AutoSize = true;
            this.lblRow1.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRow1.ForeColor = System.Drawing.Color.White;
            this.lblRow1.Location = new System.Drawing.Point(60, 23);
            this.lblRow1.Name = "lblRow1";
            this.lblRow1.Size = new System.Drawing.Size(105, 36);
            this.lblRow1.TabIndex = 31;
            this.lblRow1.Text = "Row A";
            // 
            // btR1Right
            // 
            this.btR1Right.ForeColor = System.Drawing.Color.White;
            this.btR1Right.Location = new System.Drawing.Point(1205, 173);
            this.btR1Right.Name = "btR1Right";
            this.btR1Right.Size = new System.Drawing.Size(39, 57);
            this.btR1Right.TabIndex = 30;
            this.btR1Right.Text = ">>";
            this.btR1Right.UseVisualStyleBackColor = true;
            // 
            // btR1Left
            // 
            this.btR1Left.ForeColor = System.Drawing.Color.White;
            this.btR1Left.Location = new System.Drawing.Point(11, 173);
            this.btR1Left.Name = "btR1Left";
            this.btR1Left.Size = new System.Drawing.Size(38, 57);
            this.btR1Left.TabIndex = 29;
            this.btR1Left.Text = "<<";
            this.btR1Left.UseVisualStyleBackColor = true;
            // 
            // MerchandisingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(1456, 768);
            this.ControlBox = false;
            this.Controls.Add(this.controlPanel);
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "MerchandisingForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Form1";
            this.Scroll += new System.Windows.Forms.ScrollEventHandler(this.MerchandisingForm_Scroll);
            this.VisibleChanged += new System.EventHandler(this.MerchandisingForm_VisibleChanged);
            this.Resize += new System.EventHandler(this.MerchandisingForm_Resize);
            this.controlPanel.ResumeLayout(false);
            this.controlPanel.PerformLayout();
            this.pnlR2C5Frame.ResumeLayout(false);
            this.pnlR2C5Frame.PerformLayout();
            this.pnlR2C5Image.ResumeLayout(false);
            this.pnlR1C5Frame.ResumeLayout(false);
            this.pnlR1C5Frame.PerformLayout();
            this.pnlR1C5Image.ResumeLayout(false);
            this.navPanel.ResumeLayout(false);
            this.pnlR2C1Frame.ResumeLayout(false);
            this.pnlR2C1Frame.PerformLayout();
            this.pnlR2C1Image.ResumeLayout(false);
            this.pnlR2C2Frame.ResumeLayout(false);
            this.pnlR2C2Frame.PerformLayout();
            this.pnlR2C2Image.ResumeLayout(false);
            this.pnlR2C4Frame.ResumeLayout(false);
            this.pnlR2C4Frame.PerformLayout();
            this.pnlR2C4Image.ResumeLayout(false);
            this.pnlR1C4Frame.ResumeLayout(false);
            this.pnlR1C4Frame.PerformLayout();
            this.pnlR1C4Image.ResumeLayout(false);
            this.pnlR1C3Frame.ResumeLayout(false);
            this.pnlR1C3Frame.PerformLayout();
            this.pnlR1C3Image.ResumeLayout(false);
            this.pnlR1C2Frame.ResumeLayout(false);
            this.pnlR1C2Frame.PerformLayout();
            this.pnlR1C2Image.ResumeLayout(false);
            this.pnlR1C1Frame.ResumeLayout(false);
            this.pnlR1C1Frame.PerformLayout();
            this.pnlR1C1Image.ResumeLayout(false);
            this.pnlR2C3Frame.ResumeLayout(false);
            this.pnlR2C3Frame.PerformLayout();
            this.pnlR2C3Image.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel controlPanel;
        private System.Windows.Forms.Panel navPanel;
        private System.Windows.Forms.Panel pnlR2C1Frame;
        private System.Windows.Forms.Label lblR2C1Qty;
        private System.Windows.Forms.Button btR2C1Add;
        private System.Windows.Forms.Label lblR2C1Coil;
        private System.Windows.Forms.Panel pnlR2C1Image;
        private System.Windows.Forms.Label lblR2C1ProductName;
        private System.Windows.Forms.Panel pnlR2C2Frame;
        private System.Windows.Forms.Panel pnlR2C4Frame;
        private System.Windows.Forms.Label lblR2C4Qty;
        private System.Windows.Forms.Button btR2C4Add;
        private System.Windows.Forms.Label lblR2C4Coil;
        private System.Windows.Forms.Panel pnlR2C4Image;
        private System.Windows.Forms.Label lblR2C4ProductName;
        private System.Windows.Forms.Panel pnlR1C4Frame;
        private System.Windows.Forms.Label lblR1C4Qty;
        private System.Windows.Forms.Button btR1C4Add;
        private System.Windows.Forms.Label lblR1C4Coil;
        private System.Windows.Forms.Panel pnlR1C4Image;
        private System.Windows.Forms.Label lblR1C4ProductName;
        private System.Windows.Forms.Label lblRow2;
        private System.Windows.Forms.Panel pnlR1C3Frame;
        private System.Windows.Forms.Label lblR1C3Qty;
        private System.Windows.Forms.Button btR1C3Add;
        private System.Windows.Forms.Label lblR1C3Coil;
        private System.Windows.Forms.Panel pnlR1C3Image;
        private System.Windows.Forms.Label lblR1C3ProductName;
        private System.Windows.Forms.Panel pnlR1C2Frame;
        private System.Windows.Forms.Label lblR1C2Qty;
        private System.Windows.Forms.Button btR1C2Add;
        private System.Windows.Forms.Label lblR1C2Coil;
        private System.Windows.Forms.Panel pnlR1C2Image;
        private System.Windows.Forms.Label lblR1C2ProductName;
        private System.Windows.Forms.Panel pnlR1C1Frame;
        private System.Windows.Forms.Button btR1C1Add;
        private System.Windows.Forms.Label lblR1C1Qty;
        private System.Windows.Forms.Label lblR1C1Coil;
        private System.Windows.Forms.Panel pnlR1C1Image;
        private System.Windows.Forms.Label lblR1C1ProductName;
        private System.Windows.Forms.Button btR2Right;
        private System.Windows.Forms.Panel pnlR2C3Frame;
        private System.Windows.Forms.Label lblR2C3Qty;
        private System.Windows.Forms.Button btR2C3Add;
        private System.Windows.Forms.Label lblR2C3Coil;
        private System.Windows.Forms.Panel pnlR2C3Image;
        private System.Windows.Forms.Label lblR2C3ProductName;
        private System.Windows.Forms.Button btR2Left;
        private System.Windows.Forms.Label lblRow1;
        private System.Windows.Forms.Button btR1Left;
        private System.Windows.Forms.Label lblR2C2Qty;
        private System.Windows.Forms.Panel pnlR2C2Image;
        private System.Windows.Forms.Label lblR2C2ProductName;
        private System.Windows.Forms.Button btR2C2Add;
        private System.Windows.Forms.Label lblR2C2Coil;
        private System.Windows.Forms.Button btDone;
        private System.Windows.Forms.Button btPageDown;
        private System.Windows.Forms.Button btPageUp;
        private System.Windows.Forms.Panel pnlR2C5Frame;
        private System.Windows.Forms.Label lblR2C5Qty;
        private System.Windows.Forms.Button btR2C5Add;
        private System.Windows.Forms.Label lblR2C5Coil;
        private System.Windows.Forms.Panel pnlR2C5Image;
        private System.Windows.Forms.Label lblR2C5ProductName;
        private System.Windows.Forms.Panel pnlR1C5Frame;
        private System.Windows.Forms.Label lblR1C5Qty;
        private System.Windows.Forms.Button btR1C5Add;
        private System.Windows.Forms.Label lblR1C5Coil;
        private System.Windows.Forms.Panel pnlR1C5Image;
        private System.Windows.Forms.Label lblR1C5ProductName;
        private System.Windows.Forms.Button btR1Right;
    }
}
