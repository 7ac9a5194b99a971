namespace CANModuleSetting
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class UC_CANConfiguration : UserControl
    {
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private TextBox Tx_ModuleName;
        private TextBox Tx_FWver;
        private TextBox Tx_CANBR;
        private TextBox Tx_UDBR;
        private Button Btn_AdvancedCANBR;
        private double _FWver;

        public UC_CANConfiguration()
        {
            this.InitializeComponent();
        }

        private void Btn_AdvancedCANBR_Click(object sender, EventArgs e)
        {
            // If the text does not parse, TryParse sets _FWver to 0, replacing any value given
            // through FWver.
            double.TryParse(this.Tx_FWver.Text, out this._FWver);
            using (AdvancedCANBR advancedCANBR = new AdvancedCANBR())
            {
                advancedCANBR.ModuleName = this.Tx_ModuleName.Text;
                advancedCANBR.TargetCANBR = this.Tx_CANBR.Text;
                advancedCANBR.ShowDialog();
                // ShowDialog blocks until the dialog closes; the boxes change only when it reports
                // UsingUDBR.
                if (advancedCANBR.UsingUDBR)
                {
                    this.Tx_CANBR.Text = advancedCANBR.TargetCANBR;
                    this.Tx_UDBR.Text = advancedCANBR.RealCANBR + " bps, Register " + advancedCANBR.RegisterValue;
                }
            }
        }

        private void Tx_CANBR_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Setting Handled drops the key, so only digits and backspace are typed; pasted text
            // is not filtered.
            e.Handled = "0123456789\b".IndexOf(e.KeyChar) < 0;
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.Tx_ModuleName = new TextBox();
            this.Tx_FWver = new TextBox();
            this.Tx_CANBR = new TextBox();
            this.Tx_UDBR = new TextBox();
            this.Btn_AdvancedCANBR = new Button();
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(8, 14);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            this.label1.Text = "Module Name:";
            this.Tx_ModuleName.Location = new Point(150, 10);
            this.Tx_ModuleName.Name = "Tx_ModuleName";
            this.Tx_ModuleName.Size = new Size(120, 22);
            this.Tx_ModuleName.TabIndex = 1;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(8, 44);
            this.label2.Name = "label2";
            this.label2.TabIndex = 2;
            this.label2.Text = "Firmware Version:";
            this.Tx_FWver.Location = new Point(150, 40);
            this.Tx_FWver.Name = "Tx_FWver";
            this.Tx_FWver.Size = new Size(120, 22);
            this.Tx_FWver.TabIndex = 3;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(8, 74);
            this.label3.Name = "label3";
            this.label3.TabIndex = 4;
            this.label3.Text = "CAN Baud Rate(bps):";
            this.Tx_CANBR.Location = new Point(150, 70);
            this.Tx_CANBR.Name = "Tx_CANBR";
            this.Tx_CANBR.Size = new Size(120, 22);
            this.Tx_CANBR.TabIndex = 5;
            this.Tx_CANBR.KeyPress += new KeyPressEventHandler(this.Tx_CANBR_KeyPress);
            this.Btn_AdvancedCANBR.Location = new Point(8, 102);
            this.Btn_AdvancedCANBR.Name = "Btn_AdvancedCANBR";
            this.Btn_AdvancedCANBR.Size = new Size(262, 28);
            this.Btn_AdvancedCANBR.TabIndex = 6;
            this.Btn_AdvancedCANBR.Text = "Advanced CAN Baud Rate";
            this.Btn_AdvancedCANBR.UseVisualStyleBackColor = true;
            this.Btn_AdvancedCANBR.Click += new EventHandler(this.Btn_AdvancedCANBR_Click);
            this.label4.AutoSize = true;
            this.label4.Location = new Point(8, 144);
            this.label4.Name = "label4";
            this.label4.TabIndex = 7;
            this.label4.Text = "True CAN Baud Rate:";
            this.Tx_UDBR.Location = new Point(150, 140);
            this.Tx_UDBR.Name = "Tx_UDBR";
            this.Tx_UDBR.ReadOnly = true;
            this.Tx_UDBR.Size = new Size(240, 22);
            this.Tx_UDBR.TabIndex = 8;
            base.Controls.Add(this.label1);
            base.Controls.Add(this.Tx_ModuleName);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.Tx_FWver);
            base.Controls.Add(this.label3);
            base.Controls.Add(this.Tx_CANBR);
            base.Controls.Add(this.Btn_AdvancedCANBR);
            base.Controls.Add(this.label4);
            base.Controls.Add(this.Tx_UDBR);
            base.Name = "UC_CANConfiguration";
            base.Size = new Size(400, 180);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public double FWver
        {
            get
            {
                return this._FWver;
            }
            set
            {
                this._FWver = value;
            }
        }
    }
}
