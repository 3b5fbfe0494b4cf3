/*
 * A modal window that collects a firmware update request into a caller-supplied UpdateConfig. Two
 * check boxes act as mutually exclusive choices between a serial update and an OTA update: each
 * Checked handler clears the other box, and all four handlers refresh whether Start is enabled. A
 * file picker fills the filename box. Start writes the chosen type and filename into the config
 * and closes with a true result.
 */
using Microsoft.Win32;
using System.Windows;

namespace CalvaVan
{
    public partial class FwUpdateSetupWindow : Window
    {
        public enum UpdateType
        {
            SerialUpdate,
            OtaUpdate
        };

        private UpdateConfig updateConfig;

        public class UpdateConfig
        {
            public UpdateType UpdateType { get; set; }
            public string Filename { get; set; }
        }

        public FwUpdateSetupWindow(UpdateConfig updateConfig)
        {
            InitializeComponent();
            this.updateConfig = updateConfig;
        }

        private void UpdateStartButton()
        {
            // A null (indeterminate) IsChecked counts as unchecked.
            btnStart.IsEnabled = cbxUpdateSerial.IsChecked.GetValueOrDefault() || cbxUpdateBackground.IsChecked.GetValueOrDefault();
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".bin";
            openFileDialog.Filter = "Firmware file (.bin)|*.bin";
            if (openFileDialog.ShowDialog() == true)
            {
                tbFilename.Text = openFileDialog.FileName;
            }
        }

        private void cbxUpdateSerial_Checked(object sender, RoutedEventArgs e)
        {
            if (cbxUpdateBackground.IsChecked.GetValueOrDefault())
            {
                // Unchecking the other box raises its Unchecked handler, which also refreshes the
                // Start button.
                cbxUpdateBackground.IsChecked = false;
            }

            UpdateStartButton();
        }

        private void cbxUpdateSerial_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateStartButton();
        }

        private void cbxUpdateBackground_Checked(object sender, RoutedEventArgs e)
        {
            if (cbxUpdateSerial.IsChecked.GetValueOrDefault())
            {
                cbxUpdateSerial.IsChecked = false;
            }

            UpdateStartButton();
        }

        private void cbxUpdateBackground_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateStartButton();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Start is enabled only while one box is checked, so the OTA branch corresponds to the
            // background box. The filename is not checked and may be empty.
            updateConfig.UpdateType = cbxUpdateSerial.IsChecked.GetValueOrDefault() ? UpdateType.SerialUpdate : UpdateType.OtaUpdate;
            updateConfig.Filename = tbFilename.Text;
            this.DialogResult = true;
        }
    }
}
