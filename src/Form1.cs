namespace CANModuleSetting
{
    using System.Drawing;
    using System.Windows.Forms;

    public class Form1 : Form
    {
        private static UC_CANConfiguration _UC_CANConfiguration;

        public Form1()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            Form1.UC_CANConfiguration = new UC_CANConfiguration();
            base.SuspendLayout();
            Form1.UC_CANConfiguration.Dock = DockStyle.Fill;
            Form1.UC_CANConfiguration.Location = new Point(0, 0);
            Form1.UC_CANConfiguration.Name = "UC_CANConfiguration";
            Form1.UC_CANConfiguration.Size = new Size(400, 180);
            Form1.UC_CANConfiguration.TabIndex = 0;
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(400, 180);
            base.Controls.Add(Form1.UC_CANConfiguration);
            base.Name = "Form1";
            this.Text = "CAN Module Setting";
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Static, so each new Form1 replaces the shared control; tests reach the latest one
        /// through this property.
        /// </summary>
        public static UC_CANConfiguration UC_CANConfiguration
        {
            get
            {
                return Form1._UC_CANConfiguration;
            }
            set
            {
                Form1._UC_CANConfiguration = value;
            }
        }
    }
}
