/*
 * Edits the mode and timing of up to four relay outputs in an OutputSetupConfig that the dialog
 * changes in place, so the caller reads the new strings once DialogResult is true. The constructor
 * shows one grid row per relay up to NumRelays. For each shown row, FillValueCache turns the
 * stored string into milliseconds, then UpdateScreen sets the combo entry, the matching panel and
 * the seconds value. The combo handlers keep the panels in step, and the save handler writes each
 * row back as "SW" or as whole seconds followed by "s".
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for OutputSetupWindow.xaml
    /// </summary>
    public partial class OutputSetupWindow : Window
    {
        /// <summary>
        /// The save handler writes its results straight into this caller-owned object.
        /// </summary>
        private OutputSetupConfig outputSetupConfig;

        public class OutputSetupConfig
        {
            public int NumRelays { get; set; }
            public string OutputSetting1 { get; set; }
            public string OutputSetting2 { get; set; }
            public string OutputSetting3 { get; set; }
            public string OutputSetting4 { get; set; }
        }

        /// <summary>
        /// Per-output time in milliseconds, indexed 0 to 3; the starting 1000 is what a row shows
        /// when its setting cannot be parsed.
        /// </summary>
        private int[] valueCache = new int[] { 1000, 1000, 1000, 1000 };

        public OutputSetupWindow(OutputSetupConfig outputSetupConfig)
        {
            InitializeComponent();
            this.outputSetupConfig = outputSetupConfig;
            for(int i=0;i<4;i++)
            {
                // Rows are compared 1-based against NumRelays, so a NumRelays of 2 fills and shows
                // rows 0 and 1 and collapses rows 2 and 3, and a value of 0 or less hides every
                // row; FillValueCache must run before UpdateScreen, which reads valueCache.
                if(i+1 <= outputSetupConfig.NumRelays)
                {
                    FillValueCache(i);
                    UpdateScreen(i);
                }
                else
                {
                    // A zero MaxHeight hides the row while leaving it in gridSettings, so the
                    // other rows keep their indexes.
                    gridSettings.RowDefinitions[i].MaxHeight = 0;
                }

            }
        }

        /// <summary>
        /// Example: "1,5s" loses its "1," prefix to give "5s", becomes "5000" and is stored as
        /// 5000, while "250" parses but is raised to 1000. "SW" sets 1000. Text that won't parse
        /// keeps the cached value, which is 1000 when called from the constructor.
        /// </summary>
        private void FillValueCache(int idx)
        {
            string[] settings = new string[] { outputSetupConfig.OutputSetting1, outputSetupConfig.OutputSetting2, outputSetupConfig.OutputSetting3, outputSetupConfig.OutputSetting4 };
            if (settings[idx].Equals("SW"))
            {
                valueCache[idx] = 1000;
            }
            else
            {
                string setting = settings[idx];
                // If leading digit is 1, remove - hack for horrible scenario in original encoder
                if (setting.StartsWith("1,"))
                {
                    setting = setting.Substring(2);
                }

                // If last char is "s", hack for original encoder - change to 000
                if (setting.EndsWith("s"))
                {
                    setting = setting.Replace("s", "000");
                }

                int v = valueCache[idx];
                try
                {
                    v = int.Parse(setting);
                }
                catch(Exception)
                {

                }
                // Clamps to 1000..100000 ms, which is 1 to 100 seconds once UpdateScreen divides
                // by 1000.
                valueCache[idx] = Math.Min(Math.Max(v, 1000), 100000);
            }
        }

        /// <summary>
        /// "SW" selects combo entry 0, disables the number box and shows the bistable panel; any
        /// other setting selects entry 1 and shows the monostable panel with the box enabled.
        /// </summary>
        private void UpdateScreen(int idx)
        {
            string[] settings = new string[] { outputSetupConfig.OutputSetting1, outputSetupConfig.OutputSetting2, outputSetupConfig.OutputSetting3, outputSetupConfig.OutputSetting4 };
            ComboBox[] cbs = new ComboBox[] { cbOutputControlMode1, cbOutputControlMode2, cbOutputControlMode3, cbOutputControlMode4 };
            DecimalUpDown[] nudOuts = new DecimalUpDown[] { nudOut1, nudOut2, nudOut3, nudOut4 };
            Grid[] monostableGrids = new Grid[] { gridMonostable1, gridMonostable2, gridMonostable3, gridMonostable4 };
            Grid[] bistableGrids = new Grid[] { gridBistable1, gridBistable2, gridBistable3, gridBistable4 };

            if (settings[idx].Equals("SW"))
            {
                // Setting SelectedIndex raises the row's SelectionChanged handler, which applies
                // the same panels; the check skips that when the entry is already right.
                if (cbs[idx].SelectedIndex != 0)
                {
                    cbs[idx].SelectedIndex = 0;
                }
                nudOuts[idx].IsEnabled = false;
                monostableGrids[idx].Visibility = Visibility.Collapsed;
                bistableGrids[idx].Visibility = Visibility.Visible;
            }
            else
            {
                if (cbs[idx].SelectedIndex != 1)
                {
                    cbs[idx].SelectedIndex = 1;
                }
                nudOuts[idx].IsEnabled = true;
                monostableGrids[idx].Visibility = Visibility.Visible;
                bistableGrids[idx].Visibility = Visibility.Collapsed;
            }

            // Integer division to whole seconds: 5000 shows 5, and 1500 shows 1.
            int value_s = valueCache[idx] / 1000;
            nudOuts[idx].Text = value_s.ToString();
        }

        private void btnToneSensitivitySave_Click(object sender, RoutedEventArgs e)
        {
            // Always returns value between 1 and 100
            int value1;
            // A box whose text is not a number falls back to that output's own number, 1 to 4.
            if (!int.TryParse(nudOut1.Text, out value1))
            {
                value1 = 1;
            }
            int value2;
            if (!int.TryParse(nudOut2.Text, out value2))
            {
                value2 = 2;
            }
            int value3;
            if (!int.TryParse(nudOut3.Text, out value3))
            {
                value3 = 3;
            }
            int value4;
            if (!int.TryParse(nudOut4.Text, out value4))
            {
                value4 = 4;
            }

            // Entry 0 writes "SW", and any other entry writes the seconds with an "s" suffix; for
            // example, 5 becomes "5s", which FillValueCache reads back as 5000 ms. All four
            // settings are written, including rows hidden by NumRelays.
            outputSetupConfig.OutputSetting1 = (cbOutputControlMode1.SelectedIndex == 0) ? "SW" : $"{value1}s" ;
            outputSetupConfig.OutputSetting2 = (cbOutputControlMode2.SelectedIndex == 0) ? "SW" : $"{value2}s";
            outputSetupConfig.OutputSetting3 = (cbOutputControlMode3.SelectedIndex == 0) ? "SW" : $"{value3}s";
            outputSetupConfig.OutputSetting4 = (cbOutputControlMode4.SelectedIndex == 0) ? "SW" : $"{value4}s";

            DialogResult = true;
        }

        private void cbOutputControlMode1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still applying the XAML,
            // before nudOut1 is assigned; the null check skips that early call.
            if(nudOut1 != null)
			{
                nudOut1.IsEnabled = cbOutputControlMode1.SelectedIndex != 0;
                gridMonostable1.Visibility = (cbOutputControlMode1.SelectedIndex == 0) ? Visibility.Collapsed : Visibility.Visible;
                gridBistable1.Visibility = (cbOutputControlMode1.SelectedIndex == 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void cbOutputControlMode2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (nudOut2 != null)
            {
                nudOut2.IsEnabled = cbOutputControlMode2.SelectedIndex != 0;
                gridMonostable2.Visibility = (cbOutputControlMode2.SelectedIndex == 0) ? Visibility.Collapsed : Visibility.Visible;
                gridBistable2.Visibility = (cbOutputControlMode2.SelectedIndex == 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void cbOutputControlMode3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (nudOut3 != null)
            {
                nudOut3.IsEnabled = cbOutputControlMode3.SelectedIndex != 0;
                gridMonostable3.Visibility = (cbOutputControlMode3.SelectedIndex == 0) ? Visibility.Collapsed : Visibility.Visible;
                gridBistable3.Visibility = (cbOutputControlMode3.SelectedIndex == 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void cbOutputControlMode4_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (nudOut4 != null)
            {
                nudOut4.IsEnabled = cbOutputControlMode4.SelectedIndex != 0;
                gridMonostable4.Visibility = (cbOutputControlMode4.SelectedIndex == 0) ? Visibility.Collapsed : Visibility.Visible;
                gridBistable4.Visibility = (cbOutputControlMode4.SelectedIndex == 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
