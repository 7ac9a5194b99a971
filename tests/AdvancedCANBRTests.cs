[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CANModuleSetting.Tests
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// Drives the real windows on the UI thread, with timers answering modal dialogs from inside
    /// their loops; unparallelized because Form1.UC_CANConfiguration is static.
    /// </summary>
    public class AdvancedCANBRTests
    {
        [Fact]
        public void SelectedRowIsHandedBackToTheMainWindow()
        {
            string row = null;
            string shown = Open("tM-7530", "1.0", "250000", delegate (AdvancedCANBR dialog, DataGridView grid)
            {
                Assert.All(Rates(grid, true), rate => Assert.Equal(250000, rate));
                row = grid["True_CAN_Baud_Rate", 1].Value + " bps, Register " + grid["Register", 1].Value;
                // A click in column 3 asks for confirmation; Yes hands the row back and hides the
                // dialog.
                Assert.Equal(1, Answer("Yes", () => Raise(grid, "OnCellClick", new DataGridViewCellEventArgs(3, 1))));
                Assert.False(dialog.Visible);
            });
            Assert.Equal(row, shown);
        }

        [Fact]
        public void OnlySelectedAsksAndNoKeepsTheDialogOpen()
        {
            string shown = Open("tM-7530", "1.0", "250000", delegate (AdvancedCANBR dialog, DataGridView grid)
            {
                // Clicking column 0 raises no prompt.
                Assert.Equal(0, Answer("Yes", () => Raise(grid, "OnCellClick", new DataGridViewCellEventArgs(0, 0))));
                Assert.Equal(1, Answer("No", () => Raise(grid, "OnCellClick", new DataGridViewCellEventArgs(3, 0))));
                Assert.True(dialog.Visible);
            });
            // Answering No leaves Tx_UDBR untouched, so it stays empty.
            Assert.Equal(string.Empty, shown);
        }

        [Fact]
        public void FirmwareVersionChoosesRegisterFormat()
        {
            foreach (string fw in new string[] { "4.0", "3.8" })
            {
                Open("I-7530", fw, "125000", delegate (AdvancedCANBR dialog, DataGridView grid)
                {
                    // For I-7530, firmware 4.0 yields the tM register format and 3.8 the I-7530
                    // one.
                    Assert.All(Rates(grid, fw == "4.0"), rate => Assert.Equal(125000, rate));
                    Assert.Equal(1, Calculate(dialog, "50000"));
                    Assert.All(Rates(grid, fw == "4.0"), rate => Assert.Equal(50000, rate));
                });
            }
        }

        [Fact]
        public void CalculatedFindsExactTMSettings()
        {
            Open("tM-7530", "1.0", "125000", delegate (AdvancedCANBR dialog, DataGridView grid)
            {
                Assert.Equal(1, Calculate(dialog, "250000"));
                Assert.All(Rates(grid, true), rate => Assert.Equal(250000, rate));
                // SampleRatio must equal the ratio TM derives from the same register.
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), row => Assert.Equal(TM(row.Cells["Register"].Value.ToString())[1], Convert.ToDouble(row.Cells["SampleRatio"].Value)));
            });
        }

        [Fact]
        public void CalculatedFallsBackToNearestTMSettings()
        {
            Open("tM-7530", "1.0", "125000", delegate (AdvancedCANBR dialog, DataGridView grid)
            {
                // 216216 has no exact setting, so the rows show nearby rates.
                Assert.Equal(1, Calculate(dialog, "216216"));
                Assert.All(Rates(grid, true), rate => Assert.InRange(rate, 200000, 230000));
            });
        }

        [Fact]
        public void FTRefusesAboveItsMaximumAndZeroOrEmptyChangesNothing()
        {
            Open("I-7530-FT", "1.0", "10000", delegate (AdvancedCANBR dialog, DataGridView grid)
            {
                double[] before = Rates(grid, false);
                // Above the FT maximum one OK prompt appears and the rows stay; 0 and empty prompt
                // nothing and change nothing.
                Assert.Equal(1, Calculate(dialog, "250000"));
                Assert.Equal(before, Rates(grid, false));
                Assert.Equal(0, Calculate(dialog, "0"));
                Assert.Equal(before, Rates(grid, false));
                Assert.Equal(0, Calculate(dialog, ""));
                Assert.Equal(before, Rates(grid, false));
                Assert.Equal(1, Calculate(dialog, "125000"));
                Assert.All(Rates(grid, false), rate => Assert.Equal(125000, rate));
            });
        }

        [Fact]
        public void BaudRateBoxesTakeDigitsOnly()
        {
            foreach (TextBox box in new TextBox[] { Find<TextBox>(new AdvancedCANBR(), "Tx_TargetCANBR"), Find<TextBox>(new UC_CANConfiguration(), "Tx_CANBR") })
            {
                KeyPressEventArgs letter = new KeyPressEventArgs('a');
                KeyPressEventArgs digit = new KeyPressEventArgs('7');
                Raise(box, "OnKeyPress", letter);
                Raise(box, "OnKeyPress", digit);
                Assert.True(letter.Handled);
                Assert.False(digit.Handled);
            }
        }

        /// <summary>
        /// Tick fires while action blocks in a modal loop; clicks the named button on every open
        /// form except AdvancedCANBR and counts the clicks.
        /// </summary>
        private static int Answer(string button, Action action)
        {
            int answered = 0;
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    Button answer = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
                    if (!(form is AdvancedCANBR) && (answer != null))
                    {
                        answered++;
                        answer.PerformClick();
                    }
                }
            };
            timer.Start();
            action();
            timer.Stop();
            return answered;
        }

        private static int Calculate(AdvancedCANBR dialog, string target)
        {
            Find<TextBox>(dialog, "Tx_TargetCANBR").Text = target;
            // Returns how many OK prompts the calculation raised.
            return Answer("OK", Find<Button>(dialog, "Btn_Calculated").PerformClick);
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        private static string Open(string module, string fw, string canbr, Action<AdvancedCANBR, DataGridView> inDialog)
        {
            Exception error = null;
            Form1 form1 = new Form1();
            UC_CANConfiguration uc = Form1.UC_CANConfiguration;
            form1.Show();
            Find<TextBox>(uc, "Tx_ModuleName").Text = module;
            Find<TextBox>(uc, "Tx_FWver").Text = fw;
            Find<TextBox>(uc, "Tx_CANBR").Text = canbr;
            // Started before the click, since PerformClick blocks in ShowDialog until the dialog
            // closes.
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                AdvancedCANBR dialog = Application.OpenForms.OfType<AdvancedCANBR>().FirstOrDefault(f => f.Visible);
                if (dialog != null)
                {
                    // Stopped first so message boxes opened by the callback cannot re-enter this
                    // handler.
                    timer.Stop();
                    try
                    {
                        inDialog(dialog, Find<DataGridView>(dialog, "dGV_CANBRList"));
                    }
                    catch (Exception e)
                    {
                        // Kept and rethrown after the dialog closes, so a failing check still ends
                        // the modal loop.
                        error = e;
                    }
                    dialog.Close();
                }
            };
            timer.Start();
            Find<Button>(uc, "Btn_AdvancedCANBR").PerformClick();
            string shown = Find<TextBox>(uc, "Tx_UDBR").Text;
            form1.Close();
            if (error != null)
            {
                throw error;
            }
            return shown;
        }

        private static double[] Rates(DataGridView grid, bool tM)
        {
            Assert.NotEmpty(grid.Rows);
            return grid.Rows.Cast<DataGridViewRow>().Select(delegate (DataGridViewRow row)
            {
                string register = row.Cells["Register"].Value.ToString();
                double rate = Convert.ToDouble(row.Cells["True_CAN_Baud_Rate"].Value);
                // A register starting with 0000 must match the tM format flag.
                Assert.Equal(tM, register.StartsWith("0000"));
                Assert.Equal(tM ? TM(register)[0] : I7530(register), rate, 3);
                return rate;
            }).ToArray();
        }

        /// <summary>
        /// Example 00002B01: brp 2, tseg1 12, tseg2 3, rate floor(8e6/(16*2)) = 250000, ratio (1 -
        /// 3/15)*100 = 80.
        /// </summary>
        private static double[] TM(string register)
        {
            uint value = Convert.ToUInt32(register, 16);
            double brp = (value & 0x3f) + 1;
            double tseg1 = ((value >> 8) & 15) + 1;
            double tseg2 = ((value >> 12) & 7) + 1;
            return new double[] { Math.Floor(8e6 / ((tseg1 + tseg2 + 1) * brp)), Math.Round((1 - (tseg2 / (tseg1 + tseg2))) * 100, 2) };
        }

        /// <summary>
        /// Clock is 10 MHz when byte 0 is 0, else 20 MHz. Example 00080088: tq 16, divider 5, rate
        /// 1e7/80 = 125000.
        /// </summary>
        private static double I7530(string register)
        {
            byte[] b = Enumerable.Range(0, 4).Select(i => Convert.ToByte(register.Substring(i * 2, 2), 16)).ToArray();
            double tq = ((b[2] & 15) >> 1) + ((b[3] & 15) >> 1) + ((b[3] & 240) >> 4) + 4;
            return (b[0] == 0 ? 1e7 : 2e7) / (tq * (((b[1] & 126) >> 1) + 1));
        }

        private static void Raise(Control control, string method, EventArgs e)
        {
            // Calls the protected On* method by reflection, running handlers as real input would.
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }
    }
}
