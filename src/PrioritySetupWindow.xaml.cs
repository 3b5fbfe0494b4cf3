/*
 * Edits which connection channels the server and the monitoring station use, stored as integers in
 * a Config that is changed in place. When isMobileOnly is set, only the server choice is shown,
 * through a reduced combo whose entries map to even channel codes, and SiaChannel is left as
 * passed in.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for PrioritySetupWindow.xaml
    /// </summary>
    public partial class PrioritySetupWindow : Window
    {
        public class Config
        {
            public int ServerChannel { get; set; }
            public int SiaChannel { get; set; }
        };

        Config config;
        bool isMobileOnly;
        public PrioritySetupWindow(Config config, bool isMobileOnly)
        {
            InitializeComponent();
            this.config = config;
            this.isMobileOnly = isMobileOnly;
            if(isMobileOnly)
            {
                // Integer halving maps codes 0 and 1 to entry 0, and codes 2 and 3 to entry 1.
                cbConnServerMobileOnly.SelectedIndex = config.ServerChannel / 2;
                cbConnServer.Visibility = Visibility.Collapsed;
                cbConnMS.Visibility = Visibility.Collapsed;
            }
            else
            {
                cbConnServer.SelectedIndex = config.ServerChannel;
                cbConnMS.SelectedIndex = config.SiaChannel;
                cbConnServerMobileOnly.Visibility = Visibility.Collapsed;
                cbConnMSMobileOnly.Visibility = Visibility.Collapsed;
            }
        }

        private void btnPrioritySave_Click(object sender, RoutedEventArgs e)
        {
            // Save server priority
            if(isMobileOnly)
            {
                // The value is 0 == None,   1 == Wifi, 2 == Mobile, 3 == Wifi and Mobile
                int new_priority = cbConnServerMobileOnly.SelectedIndex * 2;

                // Handle the case of a previously saved 3 (Wifi not selected, Mobile selected)
                if(new_priority == 2 && config.ServerChannel == 3)
                {
                    // Entry 0 saves 0 and entry 1 saves 2, but a stored 3 also shows as entry 1,
                    // so it is kept as is when entry 1 is saved.
                    new_priority = config.ServerChannel;
                }

                config.ServerChannel = new_priority;
            }
            else
            {
                config.ServerChannel = cbConnServer.SelectedIndex;
            }

            // Save monitoring station priority
            if (!isMobileOnly)
            {
                config.SiaChannel = cbConnMS.SelectedIndex;
            }

            DialogResult = true;
        }
    }
}
