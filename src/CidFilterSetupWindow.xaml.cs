/*
 * Modal dialog that edits a CidFilterConfig in place. The constructor copies every property into
 * the controls, and Save copies the controls back and sets DialogResult true, so the caller sees
 * the changes only through the object it passed in. Typing in the filter text boxes is limited to
 * hex characters. Each text change re-runs CheckSaveButton, which keeps Save disabled while the
 * code, partition or zone box is only partly filled.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for CidFilterSetupWindow.xaml
    /// </summary>
    public partial class CidFilterSetupWindow : Window
    {
        public class CidFilterConfig
        {
            public string Er { get; set; }
            public string Code { get; set; }
            public string Partition { get; set; }
            public string Zone { get; set; }

            public bool isT1 { get; set; }
            public bool isT2 { get; set; }
            public bool isT3 { get; set; }
            public bool isT4 { get; set; }

            public string Sms { get; set; }
            public bool isS1 { get; set; }
            public bool isS2 { get; set; }
            public bool isS3 { get; set; }
            public bool isS4 { get; set; }
        }

        CidFilterConfig cidFilterConfig;

        public CidFilterSetupWindow(CidFilterConfig cidFilterConfig)
        {
            InitializeComponent();

            this.cidFilterConfig = cidFilterConfig;
            // Er must not be null here. Only "3" selects index 1; any other value, such as "1" or
            // "2", selects index 0, which Save then writes back as "1".
            cbCidFilterSetupEr.SelectedIndex = cidFilterConfig.Er.Equals("3") ? 1 : 0;
            tbCidFilterSetupCode.Text = cidFilterConfig.Code;
            tbCidFilterSetupPart.Text = cidFilterConfig.Partition;
            tbCidFilterSetupZone.Text = cidFilterConfig.Zone;

            cbT1.IsChecked = cidFilterConfig.isT1;
            cbT2.IsChecked = cidFilterConfig.isT2;
            cbT3.IsChecked = cidFilterConfig.isT3;
            cbT4.IsChecked = cidFilterConfig.isT4;

            tbCidFilterSetupSms.Text = cidFilterConfig.Sms;
            cbS1.IsChecked = cidFilterConfig.isS1;
            cbS2.IsChecked = cidFilterConfig.isS2;
            cbS3.IsChecked = cidFilterConfig.isS3;
            cbS4.IsChecked = cidFilterConfig.isS4;

            // Sets the Save button state from the loaded values before the user edits anything.
            CheckSaveButton();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            cidFilterConfig.Er = cbCidFilterSetupEr.SelectedIndex == 0 ? "1" : "3";
            cidFilterConfig.Code = tbCidFilterSetupCode.Text;
            cidFilterConfig.Partition = tbCidFilterSetupPart.Text;
            cidFilterConfig.Zone = tbCidFilterSetupZone.Text;

            cidFilterConfig.isT1 = cbT1.IsChecked.Value;
            cidFilterConfig.isT2 = cbT2.IsChecked.Value;
            cidFilterConfig.isT3 = cbT3.IsChecked.Value;
            cidFilterConfig.isT4 = cbT4.IsChecked.Value;

            cidFilterConfig.Sms = tbCidFilterSetupSms.Text;
            cidFilterConfig.isS1 = cbS1.IsChecked.Value;
            cidFilterConfig.isS2 = cbS2.IsChecked.Value;
            cidFilterConfig.isS3 = cbS3.IsChecked.Value;
            cidFilterConfig.isS4 = cbS4.IsChecked.Value;

            DialogResult = true;
        }

        private void CheckSaveButton()
        {
            // Each of the three boxes must be either empty or filled to its MaxLength. With a
            // MaxLength of 4, "" and "12AB" allow saving but "12A" does not.
            btnCidFilterSetupSave.IsEnabled = 
                (tbCidFilterSetupCode.Text.Length == 0 || tbCidFilterSetupCode.Text.Length == tbCidFilterSetupCode.MaxLength) && 
                (tbCidFilterSetupPart.Text.Length == 0 || tbCidFilterSetupPart.Text.Length == tbCidFilterSetupPart.MaxLength) &&
                (tbCidFilterSetupZone.Text.Length == 0 || tbCidFilterSetupZone.Text.Length == tbCidFilterSetupZone.MaxLength);
        }

        private void tbCidFilter_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marks the input as handled, which drops it, when the typed text contains any
            // character outside 0-9, A-F and a-f.
            Regex regex = new Regex("[^0-9A-Fa-f]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void tbCidFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            CheckSaveButton();
        }
    }
}
