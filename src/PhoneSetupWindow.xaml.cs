/*
 * Edits mobile settings in a PhoneConfig that the caller passes in, pre-filling the controls in
 * the constructor and writing back in place. One button records a discovery choice and closes, and
 * the other saves the operator and mode choices. Both close with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for PhoneSetupWindow.xaml
    /// </summary>
    public partial class PhoneSetupWindow : Window
    {
        private PhoneConfig phoneConfig;

        public class PhoneConfig
        {
            public int DiscoveryIndex { get; set; }
            public String MobileOperatorName { get; set; }
            // Mobile Operator Hex
            public String MobileOperatorTech { get; set; }
            // 2G/3G or 4G
            public String MobileModeSelect { get; set; }
        }
        
        public PhoneSetupWindow(PhoneConfig phoneConfig)
        {
            InitializeComponent();
            this.phoneConfig = phoneConfig;

            // Manual operator entry (combo index 1) is selected only when both name and tech are
            // non-empty; otherwise the combo keeps its default and the text boxes stay disabled.
            if (phoneConfig.MobileOperatorName != null && phoneConfig.MobileOperatorName.Length > 0 && phoneConfig.MobileOperatorTech != null && phoneConfig.MobileOperatorTech.Length > 0)
            {
                tbOperatorNameV.Text = phoneConfig.MobileOperatorName;
                tbOperatorTechV.Text = phoneConfig.MobileOperatorTech;
                cbOperatorSelection.SelectedIndex = 1;
                tbOperatorNameV.IsEnabled = true;
                tbOperatorTechV.IsEnabled = true;
            }
            else
            {
                tbOperatorNameV.IsEnabled = false;
                tbOperatorTechV.IsEnabled = false;
            }
            // Default is 0, unset
            if(phoneConfig.MobileModeSelect != null)
            {
                // Maps "4G" to entry 1 and "N4G" to entry 2, the inverse of btnPhoneSave_Click;
                // any other string keeps the default entry.
                if (phoneConfig.MobileModeSelect.Equals("4G"))
                {
                    cbModeSelection.SelectedIndex = 1;
                }
                else if (phoneConfig.MobileModeSelect.Equals("N4G"))
                {
                    cbModeSelection.SelectedIndex = 2;
                }
            }
        }

        private void btnDiscover_Click(object sender, RoutedEventArgs e)
        {
            // Stored 1-based, so the first entry saves 1 and no selection (-1) saves 0.
            phoneConfig.DiscoveryIndex = cbDiscover.SelectedIndex + 1;
            DialogResult = true;
        }

        private void btnPhoneSave_Click(object sender, RoutedEventArgs e)
        {
            // Empty strings when manual entry is off, which the constructor reads as no manual
            // operator next time.
            phoneConfig.MobileOperatorName = (cbOperatorSelection.SelectedIndex == 1) ? tbOperatorNameV.Text : "";
            phoneConfig.MobileOperatorTech = (cbOperatorSelection.SelectedIndex == 1) ? tbOperatorTechV.Text : "";
            phoneConfig.MobileModeSelect = (cbModeSelection.SelectedIndex == 1) ? "4G" : ((cbModeSelection.SelectedIndex == 2) ? "N4G" : "");

            DialogResult = true;
        }

        private void cbOperatorSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards the call made while InitializeComponent is still building the window, before
            // the text boxes are assigned.
            if (cbOperatorSelection != null && tbOperatorNameV != null && tbOperatorTechV != null)
            {
                tbOperatorNameV.IsEnabled = cbOperatorSelection.SelectedIndex == 1;
                tbOperatorTechV.IsEnabled = cbOperatorSelection.SelectedIndex == 1;
            }
        }
    }
}
