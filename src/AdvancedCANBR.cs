/*
 * A dialog that turns a target CAN bit rate into every bit-timing register setting the module can
 * reach, and lists each candidate's true rate, sample point and SJW in a grid. The caller sets
 * ModuleName and TargetCANBR before showing it. Load builds the table and copies the firmware
 * version, Shown runs Search, and the Calculated button reruns the search on the typed rate. Names
 * containing "tM", or firmware 3.9 and up, use the 48 MHz two-byte layout. Other modules use the
 * 10/20 MHz four-byte layout. A confirmed click on a row closes the form and leaves the result in
 * RegisterValue, RealCANBR and UsingUDBR.
 */
namespace CANModuleSetting
{
    using CANModuleSetting.Properties;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Callers read RegisterValue, RealCANBR, TargetCANBR and UsingUDBR after the dialog closes to
    /// learn which candidate was chosen.
    /// </summary>
    public class AdvancedCANBR : Form
    {
        private Label label1;
        private Button Btn_Calculated;
        private TextBox Tx_TargetCANBR;
        private DataGridView dGV_CANBRList;
        private DataGridViewTextBoxColumn True_CAN_Baud_Rate;
        private DataGridViewTextBoxColumn SampleRatio;
        private DataGridViewTextBoxColumn SJW;
        private DataGridViewButtonColumn Selected;
        private DataGridViewTextBoxColumn Register;
        private TableLayoutPanel tableLayoutPanel1;
        private Panel panel1;
        private Panel panel2;
        /// <summary>
        /// Hex text of the chosen row's register bytes. It is cleared by DefaultValue and set only
        /// by a confirmed grid pick.
        /// </summary>
        private string _RegisterValue;
        private string _TargetCANBR;
        private string _RealCANBR;
        private string _ModuleName;
        /// <summary>
        /// Becomes true only when the user confirms a row. Nothing in this form sets it back to
        /// false.
        /// </summary>
        private bool _UsingUDBR;
        /// <summary>
        /// Taken from the main form at Load. A value of 3.9 or more sends modules without "tM" in
        /// their name down the 48 MHz path.
        /// </summary>
        private double _FWver;
        private IContainer components = null;
        /// <summary>
        /// Backs the grid. Every calculator appends rows here, and each search clears it first. Its
        /// columns are added without a type, so each cell holds text and sorting compares text.
        /// </summary>
        private DataTable DTCANBR = new DataTable();

        public AdvancedCANBR()
        {
            this.InitializeComponent();
        }

        private void AdvancedCANBR_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// DefaultValue runs before anything touches DTCANBR, because the calculators and the grid
        /// binding need its columns.
        /// </summary>
        private void AdvancedCANBR_Load(object sender, EventArgs e)
        {
            this.DefaultValue();
            this.FWver = Form1.UC_CANConfiguration.FWver;
            // Subscribing here makes Search run once the form is first displayed, after the table
            // and FWver are ready.
            base.Shown += new EventHandler(this.AdvancedCANBR_Shown);
        }

        private void AdvancedCANBR_Shown(object sender, EventArgs e)
        {
            // Only an empty string becomes "0". A null TargetCANBR stays null, and Search then
            // does nothing.
            if (this.TargetCANBR == string.Empty)
            {
                this.TargetCANBR = "0";
            }
            this.Search();
        }

        /// <summary>
        /// Recomputes the candidate list from the text box. An empty box counts as 0, and a 0 rate
        /// produces no calculation and no message.
        /// </summary>
        private void Btn_Calculated_Click(object sender, EventArgs e)
        {
            if (this.Tx_TargetCANBR.Text == string.Empty)
            {
                this.Tx_TargetCANBR.Text = "0";
            }
            // I-7530-FT rates above 125000 are rejected before any search, so the table keeps its
            // previous rows.
            if (this.ModuleName == "I-7530-FT")
            {
                if (Convert.ToUInt32(this.Tx_TargetCANBR.Text) > 125000)
                {
                    MessageBox.Show("I-7530-FT Max. CAN baud rate is 125K");
                    return;
                }
            }
            // Calculation needs TargetCANBR to hold a value, which Shown guarantees unless it was
            // null, and needs a typed rate above zero.
            if (((this.TargetCANBR != string.Empty) && (this.TargetCANBR != null)) && (Convert.ToDouble(this.Tx_TargetCANBR.Text) > 0.0))
            {
                this.DTCANBR.Rows.Clear();
                // Exact divisor settings are tried first. The approximate pass runs only when the
                // exact pass produced no row at all.
                if (this.ModuleName.Contains("tM"))
                {
                    this.tM_7530_CalculateCANBR(Convert.ToDouble(this.Tx_TargetCANBR.Text));
                    // The grid is bound to the table's default view, so this sort reorders the
                    // displayed rows.
                    this.DTCANBR.DefaultView.Sort = "SampleRatio DESC";
                    if (this.DTCANBR.Rows.Count == 0)
                    {
                        this.tM_7530_CalculateCANBR2(Convert.ToDouble(this.Tx_TargetCANBR.Text));
                    }
                    if (this.DTCANBR.Rows.Count > 0)
                    {
                        // Moves the current cell to the top row of the sorted view, which is the
                        // highest sample point as compared by text.
                        this.dGV_CANBRList.CurrentCell = this.dGV_CANBRList.Rows[0].Cells[0];
                    }
                }
                else if (this.FWver >= 3.9)
                {
                    this.tM_7530_CalculateCANBR(Convert.ToDouble(this.Tx_TargetCANBR.Text));
                    this.DTCANBR.DefaultView.Sort = "SampleRatio DESC";
                    if (this.DTCANBR.Rows.Count == 0)
                    {
                        this.tM_7530_CalculateCANBR2(Convert.ToDouble(this.Tx_TargetCANBR.Text));
                    }
                    if (this.DTCANBR.Rows.Count > 0)
                    {
                        this.dGV_CANBRList.CurrentCell = this.dGV_CANBRList.Rows[0].Cells[0];
                    }
                }
                else
                {
                    // Older firmware without "tM" uses the four-byte layout. No fallback pass or
                    // row selection follows here.
                    this.I_7530s_CalculateCANBR(Convert.ToDouble(this.Tx_TargetCANBR.Text));
                    this.DTCANBR.DefaultView.Sort = "SampleRatio DESC";
                }
                MessageBox.Show("Calculated Done!");
            }
        }

        /// <summary>
        /// Must run only once per form instance, because adding the same column names again to
        /// DTCANBR throws.
        /// </summary>
        private void DefaultValue()
        {
            this.RegisterValue = string.Empty;
            this.Tx_TargetCANBR.Text = 0.ToString();
            this.DTCANBR.Columns.Add("True_CAN_Baud_Rate");
            this.DTCANBR.Columns.Add("SampleRatio");
            this.DTCANBR.Columns.Add("SJW");
            this.DTCANBR.Columns.Add("Selected");
            this.DTCANBR.Columns.Add("Register");
            this.dGV_CANBRList.DataSource = this.DTCANBR;
        }

        private void dGV_CANBRList_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Column 3 is the "Selected" button column, and a negative row index means the header
            // was clicked.
            if ((e.ColumnIndex == 3) && (e.RowIndex >= 0))
            {
                DialogResult result = DialogResult.None;
                result = MessageBox.Show("Do you want to select this CAN baud rate?", "", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    // The hidden Register column carries the hex string built by the byte
                    // decoders. The target is taken from the box so the caller sees the rate that
                    // was searched.
                    this.RegisterValue = this.dGV_CANBRList["Register", e.RowIndex].Value.ToString();
                    this.RealCANBR = this.dGV_CANBRList["True_CAN_Baud_Rate", e.RowIndex].Value.ToString();
                    this.TargetCANBR = this.Tx_TargetCANBR.Text;
                    this.UsingUDBR = true;
                    base.Close();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Decodes one four-byte setting and appends it as a row. Byte 0 chooses the clock, and
        /// bytes 1 to 3 hold the prescaler, propagation segment, SJW and both phase segments.
        /// Example: 01 0E 04 7E gives a 20 MHz clock, prescaler 8, propagation 3, SJW 1, phase 1 of
        /// 8 and phase 2 of 8. That is 20 quanta, a 60% sample point and 20e6/(20*8) = 125000 bps.
        /// </summary>
        private void I_7530s_CalculateCANBR(byte _CANBR0, byte _CANBR1, byte _CANBR2, byte _CANBR3)
        {
            double clock = 0.0;
            double timeQuanta = 0.0;
            double prescaler = 0.0;
            double propagationSegment = 0.0;
            double phaseSegment1 = 0.0;
            double phaseSegment2 = 0.0;
            double sjw = 0.0;
            double samplePoint = 0.0;
            if (Convert.ToDouble(_CANBR0) > 0.0)
            {
                clock = 20000000.0;
            }
            else
            {
                clock = 10000000.0;
            }
            // Each field is stored minus one. The prescaler occupies bits 1-6 of byte 1.
            // Propagation and phase 1 occupy bits 1-3, SJW occupies bits 5-7 of byte 2, and phase
            // 2 occupies bits 4-7 of byte 3.
            prescaler = Convert.ToByte((_CANBR1 & 126) >> 1);
            prescaler += 1.0;
            propagationSegment = Convert.ToByte((_CANBR2 & 15) >> 1);
            propagationSegment += 1.0;
            sjw = Convert.ToByte((_CANBR2 & 240) >> 5);
            sjw += 1.0;
            phaseSegment1 = Convert.ToByte((_CANBR3 & 15) >> 1);
            phaseSegment1 += 1.0;
            phaseSegment2 = Convert.ToByte((_CANBR3 & 240) >> 4);
            phaseSegment2 += 1.0;
            // The extra quantum is the sync segment, so the bit time is the sum of all segments
            // plus one.
            timeQuanta = ((propagationSegment + phaseSegment1) + phaseSegment2) + 1.0;
            samplePoint = (1.0 - (phaseSegment2 / timeQuanta)) * 100.0;
            // The rate is stored as text and the sample point is not rounded. The SJW column shows
            // the stored field, which is SJW minus one.
            this.DTCANBR.Rows.Add(new object[] { (clock / (timeQuanta * prescaler)).ToString(), samplePoint, sjw - 1.0, "Selected", _CANBR0.ToString("X2") + _CANBR1.ToString("X2") + _CANBR2.ToString("X2") + _CANBR3.ToString("X2") });
        }

        /// <summary>
        /// Enumerates four-byte settings for a target rate and hands each valid one to the byte
        /// overload to decode and list. Example: a target of 125000 selects 20 MHz, giving 160
        /// clocks per bit. Prescaler 8 then gives 20 quanta, and phase segments of 8 and 8 leave a
        /// propagation segment of 3.
        /// </summary>
        private void I_7530s_CalculateCANBR(double _CANBR)
        {
            double clock = 0.0;
            double clocksPerBit = 0.0;
            double timeQuanta = 0.0;
            double clockSelect = 0.0;
            double prescaler = 0.0;
            double propagationSegment = 0.0;
            double phaseSegment1 = 0.0;
            double phaseSegment2 = 0.0;
            double sjw = 0.0;
            byte canbr0 = 0;
            byte canbr1 = 0;
            byte canbr2 = 0;
            byte canbr3 = 0;
            // A target of 0 adds nothing, so the table stays empty.
            if (_CANBR != 0.0)
            {
                // Targets under 12000 bps use the 10 MHz clock, and byte 0 records the choice as 0
                // or 1.
                if (_CANBR < 12000.0)
                {
                    clock = 10000000.0;
                    clockSelect = 0.0;
                }
                else
                {
                    clock = 20000000.0;
                    clockSelect = 1.0;
                }
                // When the clock divides exactly by the target, only prescalers that split the
                // clocks per bit evenly are kept. Every listed rate then equals the target.
                if ((clock % _CANBR) == 0.0)
                {
                    clocksPerBit = clock / _CANBR;
                    prescaler = 1.0;
                    while (prescaler < 65.0)
                    {
                        // A bit may hold only 8 to 25 quanta, and prescalers run from 1 to 64.
                        if ((((clocksPerBit / prescaler) >= 8.0) && ((clocksPerBit / prescaler) <= 25.0)) && ((clocksPerBit % prescaler) == 0.0))
                        {
                            timeQuanta = clocksPerBit / prescaler;
                            sjw = 1.0;
                            while (sjw < 5.0)
                            {
                                phaseSegment2 = 8.0;
                                while (phaseSegment2 > 0.0)
                                {
                                    if ((phaseSegment2 - sjw) >= 0.0)
                                    {
                                        phaseSegment1 = 8.0;
                                        while (phaseSegment1 > 0.0)
                                        {
                                            // SJW is added and then subtracted, so the propagation
                                            // segment is simply quanta - 1 - phase1 - phase2. Each
                                            // phase pair therefore repeats for every SJW up to
                                            // phase 2.
                                            propagationSegment = ((timeQuanta - 1.0) - phaseSegment1) + sjw;
                                            propagationSegment -= phaseSegment2;
                                            propagationSegment -= sjw;
                                            // Propagation must fit 1 to 8, since it is stored in
                                            // three bits as value minus one.
                                            if ((propagationSegment > 0.0) && (propagationSegment < 9.0))
                                            {
                                                if (clockSelect == 0.0)
                                                {
                                                    canbr0 = 0;
                                                }
                                                else
                                                {
                                                    canbr0 = 1;
                                                }
                                                // Fields are encoded minus one into the bit
                                                // positions that the byte overload decodes. With
                                                // prescaler 8, SJW 1, propagation 3 and both phases
                                                // 8, this yields 0E, 04 and 7E.
                                                canbr1 = Convert.ToByte((Convert.ToByte(prescaler - 1.0) << 1) & 0xff);
                                                canbr2 = Convert.ToByte(((Convert.ToByte(sjw - 1.0) << 5) + (Convert.ToByte(propagationSegment - 1.0) << 1)) & 0xff);
                                                canbr3 = Convert.ToByte(((Convert.ToByte(phaseSegment2 - 1.0) << 4) + (Convert.ToByte(phaseSegment1 - 1.0) << 1)) & 0xff);
                                                this.I_7530s_CalculateCANBR(canbr0, canbr1, canbr2, canbr3);
                                            }
                                            phaseSegment1 -= 1.0;
                                        }
                                    }
                                    phaseSegment2 -= 1.0;
                                }
                                sjw += 1.0;
                            }
                        }
                        prescaler += 1.0;
                    }
                }
                else
                {
                    // For a target that does not divide the clock, clocks per bit and quanta are
                    // rounded. The decoded row then shows the rate actually produced, which can
                    // differ from the target.
                    clocksPerBit = Math.Round(clock / _CANBR);
                    prescaler = 1.0;
                    while (prescaler < 65.0)
                    {
                        if (((clocksPerBit / prescaler) >= 8.0) && ((clocksPerBit / prescaler) <= 25.0))
                        {
                            timeQuanta = Math.Round(clocksPerBit / prescaler);
                            sjw = 1.0;
                            while (sjw < 5.0)
                            {
                                phaseSegment2 = 8.0;
                                while (phaseSegment2 > 0.0)
                                {
                                    if ((phaseSegment2 - sjw) >= 0.0)
                                    {
                                        phaseSegment1 = 8.0;
                                        while (phaseSegment1 > 0.0)
                                        {
                                            propagationSegment = ((timeQuanta - 1.0) - phaseSegment1) + sjw;
                                            propagationSegment -= phaseSegment2;
                                            propagationSegment -= sjw;
                                            if ((propagationSegment > 0.0) && (propagationSegment < 9.0))
                                            {
                                                if (clockSelect == 0.0)
                                                {
                                                    canbr0 = 0;
                                                }
                                                else
                                                {
                                                    canbr0 = 1;
                                                }
                                                canbr1 = Convert.ToByte((Convert.ToByte(prescaler - 1.0) << 1) & 0xff);
                                                canbr2 = Convert.ToByte(((Convert.ToByte(sjw - 1.0) << 5) + (Convert.ToByte(propagationSegment - 1.0) << 1)) & 0xff);
                                                canbr3 = Convert.ToByte(((Convert.ToByte(phaseSegment2 - 1.0) << 4) + (Convert.ToByte(phaseSegment1 - 1.0) << 1)) & 0xff);
                                                this.I_7530s_CalculateCANBR(canbr0, canbr1, canbr2, canbr3);
                                            }
                                            phaseSegment1 -= 1.0;
                                        }
                                    }
                                    phaseSegment2 -= 1.0;
                                }
                                sjw += 1.0;
                            }
                        }
                        prescaler += 1.0;
                    }
                }
            }
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.Btn_Calculated = new Button();
            this.Tx_TargetCANBR = new TextBox();
            this.dGV_CANBRList = new DataGridView();
            this.True_CAN_Baud_Rate = new DataGridViewTextBoxColumn();
            this.SampleRatio = new DataGridViewTextBoxColumn();
            this.SJW = new DataGridViewTextBoxColumn();
            this.Selected = new DataGridViewButtonColumn();
            this.Register = new DataGridViewTextBoxColumn();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.panel1 = new Panel();
            this.panel2 = new Panel();
            ((ISupportInitialize)this.dGV_CANBRList).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Font = new Font("PMingLiU", 12f, FontStyle.Regular, GraphicsUnit.Point, 136);
            this.label1.Location = new Point(4, 14);
            this.label1.Name = "label1";
            this.label1.Size = new Size(189, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Target CAN Baud Rate(bps):";
            this.Btn_Calculated.Font = new Font("PMingLiU", 12f, FontStyle.Regular, GraphicsUnit.Point, 136);
            this.Btn_Calculated.Location = new Point(308, 9);
            this.Btn_Calculated.Name = "Btn_Calculated";
            this.Btn_Calculated.Size = new Size(85, 28);
            this.Btn_Calculated.TabIndex = 1;
            this.Btn_Calculated.Text = "Calculated";
            this.Btn_Calculated.UseVisualStyleBackColor = true;
            this.Btn_Calculated.Click += new EventHandler(this.Btn_Calculated_Click);
            this.Tx_TargetCANBR.Font = new Font("PMingLiU", 12f, FontStyle.Regular, GraphicsUnit.Point, 136);
            this.Tx_TargetCANBR.Location = new Point(199, 9);
            this.Tx_TargetCANBR.Name = "Tx_TargetCANBR";
            this.Tx_TargetCANBR.Size = new Size(103, 27);
            this.Tx_TargetCANBR.TabIndex = 2;
            this.Tx_TargetCANBR.Text = "0";
            this.Tx_TargetCANBR.KeyPress += new KeyPressEventHandler(this.Tx_TargetCANBR_KeyPress);
            this.Tx_TargetCANBR.Validated += new EventHandler(this.Tx_TargetCANBR_Validated);
            this.dGV_CANBRList.AllowUserToAddRows = false;
            this.dGV_CANBRList.AllowUserToDeleteRows = false;
            this.dGV_CANBRList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dGV_CANBRList.Columns.AddRange(new DataGridViewColumn[] { this.True_CAN_Baud_Rate, this.SampleRatio, this.SJW, this.Selected, this.Register });
            this.dGV_CANBRList.Dock = DockStyle.Fill;
            this.dGV_CANBRList.Location = new Point(0, 0);
            this.dGV_CANBRList.Name = "dGV_CANBRList";
            this.dGV_CANBRList.ReadOnly = true;
            this.dGV_CANBRList.RowHeadersVisible = false;
            this.dGV_CANBRList.RowTemplate.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.dGV_CANBRList.RowTemplate.Height = 24;
            this.dGV_CANBRList.Size = new Size(400, 213);
            this.dGV_CANBRList.TabIndex = 3;
            this.dGV_CANBRList.CellClick += new DataGridViewCellEventHandler(this.dGV_CANBRList_CellClick);
            this.True_CAN_Baud_Rate.DataPropertyName = "True_CAN_Baud_Rate";
            this.True_CAN_Baud_Rate.HeaderText = "True CAN Baud Rate";
            this.True_CAN_Baud_Rate.Name = "True_CAN_Baud_Rate";
            this.True_CAN_Baud_Rate.ReadOnly = true;
            this.True_CAN_Baud_Rate.Width = 140;
            this.SampleRatio.DataPropertyName = "SampleRatio";
            this.SampleRatio.HeaderText = "Sample Point (%)";
            this.SampleRatio.Name = "SampleRatio";
            this.SampleRatio.ReadOnly = true;
            this.SampleRatio.Width = 120;
            this.SJW.DataPropertyName = "SJW";
            this.SJW.HeaderText = "SJW";
            this.SJW.Name = "SJW";
            this.SJW.ReadOnly = true;
            this.SJW.Width = 40;
            this.Selected.DataPropertyName = "Selected";
            this.Selected.HeaderText = "Selected";
            this.Selected.Name = "Selected";
            this.Selected.ReadOnly = true;
            this.Selected.Width = 60;
            this.Register.DataPropertyName = "Register";
            this.Register.HeaderText = "Register";
            this.Register.Name = "Register";
            this.Register.ReadOnly = true;
            this.Register.Visible = false;
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.panel2, 0, 1);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            this.tableLayoutPanel1.Size = new Size(406, 269);
            this.tableLayoutPanel1.TabIndex = 5;
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.Btn_Calculated);
            this.panel1.Controls.Add(this.Tx_TargetCANBR);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(400, 44);
            this.panel1.TabIndex = 0;
            this.panel2.Controls.Add(this.dGV_CANBRList);
            this.panel2.Dock = DockStyle.Fill;
            this.panel2.Location = new Point(3, 53);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(400, 213);
            this.panel2.TabIndex = 1;
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(406, 269);
            base.Controls.Add(this.tableLayoutPanel1);
            base.Name = "AdvancedCANBR";
            this.Text = "Advanced CAN Baud Rate";
            base.FormClosing += new FormClosingEventHandler(this.AdvancedCANBR_FormClosing);
            base.Load += new EventHandler(this.AdvancedCANBR_Load);
            ((ISupportInitialize)this.dGV_CANBRList).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Fills the grid for TargetCANBR when the form opens. It follows the same routing as the
        /// button, except that tM modules and firmware 3.9 or later share one branch.
        /// </summary>
        private void Search()
        {
            if ((this.TargetCANBR != string.Empty) && (this.TargetCANBR != null))
            {
                // Writing the target into the box first means the calculation reads the caller's
                // value.
                this.Tx_TargetCANBR.Text = this.TargetCANBR;
                this.DTCANBR.Rows.Clear();
                if (this.ModuleName.Contains("tM") || (this.FWver >= 3.9))
                {
                    this.tM_7530_CalculateCANBR(Convert.ToDouble(this.Tx_TargetCANBR.Text));
                    this.DTCANBR.DefaultView.Sort = "SampleRatio DESC";
                    if (this.DTCANBR.Rows.Count == 0)
                    {
                        this.tM_7530_CalculateCANBR2(Convert.ToDouble(this.Tx_TargetCANBR.Text));
                    }
                    if (this.DTCANBR.Rows.Count > 0)
                    {
                        this.dGV_CANBRList.CurrentCell = this.dGV_CANBRList.Rows[0].Cells[0];
                    }
                }
                else
                {
                    this.I_7530s_CalculateCANBR(Convert.ToDouble(this.Tx_TargetCANBR.Text));
                    this.DTCANBR.DefaultView.Sort = "SampleRatio DESC";
                }
            }
        }

        /// <summary>
        /// Decodes one 48 MHz setting and appends it as a row. The four bytes form a big-endian
        /// word, and only the low 15 bits are read. Example: 0x6703 gives prescaler 4, SJW 1,
        /// segment 1 of 8 and segment 2 of 7. The sample point is (1 - 7/15) * 100 = 53.33, and
        /// with sync that makes 16 quanta, so the rate is floor(48e6/6/64) = 125000.
        /// </summary>
        private void tM_7530_CalculateCANBR(byte _CANBR0, byte _CANBR1, byte _CANBR2, byte _CANBR3)
        {
            uint register = (Convert.ToUInt32(_CANBR0) << 8) + Convert.ToUInt32(_CANBR1);
            register = (register << 8) + Convert.ToUInt32(_CANBR2);
            register = (register << 8) + Convert.ToUInt32(_CANBR3);
            double clock = 48000000.0;
            double clockDivider = 6.0;
            double timeSegment1 = 0.0;
            double timeSegment2 = 0.0;
            double timeQuanta = 0.0;
            double clocksPerBit = 0.0;
            double prescaler = 0.0;
            double sjw = 0.0;
            double samplePoint = 0.0;
            double baudRate = 0.0;
            // The prescaler occupies bits 0-5, SJW bits 6-7, segment 1 bits 8-11 and segment 2
            // bits 12-14, each stored minus one.
            prescaler = (register & 0x3f) + 1;
            sjw = ((register >> 6) & 3) + 1;
            timeSegment1 = ((register >> 8) & 15) + 1;
            timeSegment2 = ((register >> 12) & 7) + 1;
            timeQuanta = timeSegment1 + timeSegment2;
            // The sample point is taken before the sync quantum is added to the total, and it is
            // rounded to two decimals.
            samplePoint = Math.Round((1.0 - (timeSegment2 / timeQuanta)) * 100.0, 2);
            timeQuanta += 1.0;
            clocksPerBit = timeQuanta * prescaler;
            // The clock is divided by 6 before the bit timing applies, and the result is floored
            // to whole bps.
            baudRate = Math.Floor(clock / clockDivider / clocksPerBit);
            this.DTCANBR.Rows.Add(new object[] { baudRate, samplePoint, sjw, "Selected", register.ToString("X8") });
        }

        /// <summary>
        /// Lists 48 MHz settings whose prescaler divides the clocks per bit exactly. Example: a
        /// target of 125000 gives 64 clocks. Prescaler 4 leaves 15 quanta for the two segments, so
        /// segment 1 runs from 8 to 14 while segment 2 runs from 7 down to 1.
        /// </summary>
        private void tM_7530_CalculateCANBR(double _CANBR)
        {
            double clock = 48000000.0;
            double clockDivider = 6.0;
            double firstTimeSegment1 = 0.0;
            double timeSegment2 = 0.0;
            double timeSegments = 0.0;
            double clocksPerBit = 0.0;
            double prescaler = 1.0;
            double sjw = 0.0;
            uint register = 0;
            if (_CANBR != 0.0)
            {
                // Flooring means the clocks-per-bit count can come out below the exact ratio when
                // the target does not divide 8 MHz.
                clocksPerBit = Math.Floor(clock / _CANBR / clockDivider);
                prescaler = 1.0;
                while (prescaler < 32.0)
                {
                    if ((clocksPerBit % prescaler) == 0.0)
                    {
                        // The search stops outright once a dividing prescaler exceeds the quanta
                        // it leaves. For 64 clocks this happens at prescaler 16, since 16 > 4.
                        if (prescaler > (clocksPerBit / prescaler))
                        {
                            return;
                        }
                        timeSegments = clocksPerBit / prescaler;
                        timeSegments -= 1.0;
                        // Segment 1 starts at half the remaining quanta, rounded up, and grows
                        // while segment 2 shrinks.
                        firstTimeSegment1 = Math.Ceiling(timeSegments / 2.0);
                        for (int i = 0; i < (timeSegments - 1.0); i++)
                        {
                            // Segment 1 must fit 2 to 16 for its four-bit field.
                            if (((firstTimeSegment1 + i) < 17.0) && ((firstTimeSegment1 + i) > 1.0))
                            {
                                Console.WriteLine("--");
                                timeSegment2 = timeSegments - (firstTimeSegment1 + i);
                                // Segment 2 must fit its three-bit field. Each fit yields three
                                // rows, for SJW 1, 2 and 3.
                                if (timeSegment2 < 9.0)
                                {
                                    sjw = 1.0;
                                    int j = 0;
                                    while (j < 3)
                                    {
                                        register = ((Convert.ToUInt32(timeSegment2) - 1) & 7);
                                        register = (register << 12) + (((Convert.ToUInt32(firstTimeSegment1 + i) - 1) & 15) << 8);
                                        register += ((Convert.ToUInt32(sjw) - 1) & 3) << 6;
                                        register += ((Convert.ToUInt32(prescaler) - 1) & 0x3f);
                                        // Only the low two bytes carry fields, so the upper bytes
                                        // are passed as zero.
                                        this.tM_7530_CalculateCANBR(0, 0, Convert.ToByte((register >> 8) & 0xff), Convert.ToByte(register & 0xff));
                                        sjw += 1.0;
                                        j++;
                                    }
                                }
                                // Segment 2 cannot shrink below 1, so the loop ends here.
                                if (timeSegment2 == 1.0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    prescaler += 1.0;
                }
            }
        }

        /// <summary>
        /// Fallback pass that tries only prescalers that do not divide the clocks per bit, so
        /// segment sizes come out fractional. Example: 67 clocks with prescaler 3 gives 21.33
        /// quanta. Segment 1 of 13 then leaves 8.33, which encodes as 8 and decodes to 22 quanta,
        /// or 8e6/66 floored to 121212 bps.
        /// </summary>
        private void tM_7530_CalculateCANBR2(double _CANBR)
        {
            double clock = 48000000.0;
            double clockDivider = 6.0;
            double firstTimeSegment1 = 0.0;
            double timeSegment2 = 0.0;
            double timeSegments = 0.0;
            double clocksPerBit = 0.0;
            double prescaler = 1.0;
            double sjw = 0.0;
            uint register = 0;
            if (_CANBR != 0.0)
            {
                clocksPerBit = Math.Floor(clock / _CANBR / clockDivider);
                prescaler = 1.0;
                while (prescaler < 32.0)
                {
                    if ((clocksPerBit % prescaler) != 0.0)
                    {
                        // A non-dividing prescaler larger than its quotient ends the whole search.
                        if (prescaler > (clocksPerBit / prescaler))
                        {
                            return;
                        }
                        timeSegments = clocksPerBit / prescaler;
                        timeSegments -= 1.0;
                        firstTimeSegment1 = Math.Ceiling(timeSegments / 2.0);
                        for (int i = 0; i < (timeSegments - 1.0); i++)
                        {
                            if (((firstTimeSegment1 + i) < 17.0) && ((firstTimeSegment1 + i) > 1.0))
                            {
                                timeSegment2 = timeSegments - (firstTimeSegment1 + i);
                                // A fractional remainder can fall below 1, so the lower bound is
                                // checked explicitly here.
                                if ((timeSegment2 < 9.0) && (timeSegment2 >= 1.0))
                                {
                                    sjw = 1.0;
                                    int j = 0;
                                    while (j < 3)
                                    {
                                        // Convert.ToUInt32 rounds a fractional segment to the
                                        // nearest whole number before it is packed.
                                        register = ((Convert.ToUInt32(timeSegment2) - 1) & 7);
                                        register = (register << 12) + (((Convert.ToUInt32(firstTimeSegment1 + i) - 1) & 15) << 8);
                                        register += ((Convert.ToUInt32(sjw) - 1) & 3) << 6;
                                        register += ((Convert.ToUInt32(prescaler) - 1) & 0x3f);
                                        this.tM_7530_CalculateCANBR(0, 0, Convert.ToByte((register >> 8) & 0xff), Convert.ToByte(register & 0xff));
                                        sjw += 1.0;
                                        j++;
                                    }
                                }
                                if (timeSegment2 == 1.0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    prescaler += 1.0;
                }
            }
        }

        /// <summary>
        /// Marking every key except digits and backspace as handled keeps those characters out of
        /// the box.
        /// </summary>
        private void Tx_TargetCANBR_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = "0123456789\b".IndexOf(char.ToUpper(e.KeyChar)) < 0;
        }

        private void Tx_TargetCANBR_Validated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Checked with Contains("tM") and compared against "I-7530-FT", so it must be set before
        /// the form loads.
        /// </summary>
        public string ModuleName
        {
            get
            {
                return this._ModuleName;
            }
            set
            {
                this._ModuleName = value;
            }
        }

        /// <summary>
        /// Text of the chosen row's true rate, set only by a confirmed pick.
        /// </summary>
        public string RealCANBR
        {
            get
            {
                return this._RealCANBR;
            }
            set
            {
                this._RealCANBR = value;
            }
        }

        public string RegisterValue
        {
            get
            {
                return this._RegisterValue;
            }
            set
            {
                this._RegisterValue = value;
            }
        }

        /// <summary>
        /// Input to Search on show, and overwritten with the box text when a row is picked.
        /// </summary>
        public string TargetCANBR
        {
            get
            {
                return this._TargetCANBR;
            }
            set
            {
                this._TargetCANBR = value;
            }
        }

        public bool UsingUDBR
        {
            get
            {
                return this._UsingUDBR;
            }
            set
            {
                this._UsingUDBR = value;
            }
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
