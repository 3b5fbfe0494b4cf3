/*
 * Edits three ring-signal settings as text and allows saving only while all three parse as
 * integers inside fixed ranges. Each text change reruns the same check that the constructor runs
 * once on the initial values. Saving copies the text into the caller's config object.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for RingSignalWindow.xaml
    /// </summary>
    public partial class RingSignalWindow : Window
    {
        public class RingSignalConfig
        {
            public string Hz { get; set; }
            public string Signal { get; set; }
            public string Off { get; set; }
        }

        private RingSignalConfig ringSignalConfig;
        public RingSignalWindow(RingSignalConfig ringSignalConfig)
        {
            InitializeComponent();
            this.ringSignalConfig = ringSignalConfig;
            tbRingSignalHzValue.Text = ringSignalConfig.Hz;
            tbRingSignalValue.Text = ringSignalConfig.Signal;
            tbRingOffValue.Text = ringSignalConfig.Off;
            checkValues();
        }

        /// <summary>
        /// Enables Save only when Hz is 10 to 40, Signal is 500 to 3000 and Off is 1000 to 6000,
        /// all bounds inclusive. For example, Hz 9, a blank field or a non-number disables it.
        /// </summary>
        void checkValues()
        {
            bool isValid = false;
            if (int.TryParse(tbRingSignalHzValue.Text, out int hz) && 10 <= hz && hz <= 40)
            {
                if (int.TryParse(tbRingSignalValue.Text, out int signal) && 500 <= signal && signal <= 3000)
                {
                    if (int.TryParse(tbRingOffValue.Text, out int off) && 1000 <= off && off <= 6000)
                    {
                        isValid = true;
                    }
                }
            }
            btnRingSignalSave.IsEnabled = isValid;
        }

        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            checkValues();
        }

        private void btnRingSignalSave_Click(object sender, RoutedEventArgs e)
        {
            // The raw text is stored, not the parsed number, so anything int.TryParse tolerates,
            // such as surrounding spaces, is kept.
            ringSignalConfig.Hz = tbRingSignalHzValue.Text;
            ringSignalConfig.Signal = tbRingSignalValue.Text;
            ringSignalConfig.Off = tbRingOffValue.Text;
            DialogResult = true;
        }
    }
}
