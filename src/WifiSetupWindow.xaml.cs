/*
 * Dialog for choosing a Wi-Fi slot, access point and password. The access point is either typed by
 * hand or picked from a scan the device runs. Scan sends a scan command through SendDataEvent,
 * disables the controls and starts a background wait of up to about ten seconds. The device's
 * answer is handed in through ReportWifiScanResult, which fills the list and ends the wait early.
 * GetWifiScanStartTime lets that caller see whether a scan is pending. Save copies the slot,
 * network name, the BSSID when picked from a scan, and the password into the caller's WifiConfig.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CalvaVan
{
    /// <summary>
    /// Wi-Fi
    /// </summary>
    public partial class WifiSetupWindow : Window
    {

        public class ScanResult
        {
            public string ssid { get; set; }
            public string bssid { get; set; }
            public int rssi { get; set; }
        }

        /// <summary>
        /// Cleared when the window closes, so the background wait stops within a second.
        /// </summary>
        private bool isRunning = true;
        /// <summary>
        /// Null before any scan and while one is pending. Its order matches cbWifiAP's items, so a
        /// list index selects the matching entry.
        /// </summary>
        private List<ScanResult> scanResult = null;
        /// <summary>
        /// Set when a scan starts and reset to null once results arrive.
        /// </summary>
        private DateTime? scanStartTime = null;

        public class WifiConfig
        {
            public int Idx { get; set; }
            public string AccessPoint { get; set; }
            public string Password { get; set; }
            public string Mac { get; set; }
        }

        private WifiConfig wifiConfig;
        
        internal delegate bool SendDataEventHandler(Dictionary<string, string> data, bool isUDP);
        internal event SendDataEventHandler SendDataEvent;

        public WifiSetupWindow(WifiConfig wifiConfig)
        {
            InitializeComponent();

            this.wifiConfig = wifiConfig;
        }

        /// <summary>
        /// Returns the handler's answer, or false when nothing is subscribed.
        /// </summary>
        protected bool OnSendData(Dictionary<string, string> data, bool isUDP)
        {
            if (SendDataEvent != null)
            {
                return SendDataEvent(data, isUDP);
            }
            return false;
        }

        private void btnWifiSave_Click(object sender, RoutedEventArgs e)
        {
            // A selected scan entry is required only while the list is shown. In typed mode the
            // text box supplies the name and Mac becomes null.
            if (cbWifiAP.Visibility != Visibility.Visible || cbWifiAP.SelectedIndex >= 0)
            {
                wifiConfig.Idx = cbWifiNum.SelectedIndex;
                wifiConfig.AccessPoint = cbWifiAP.Visibility != Visibility.Visible ? tbWifiAP.Text : scanResult[cbWifiAP.SelectedIndex].ssid;
                wifiConfig.Mac = cbWifiAP.Visibility != Visibility.Visible ? null : scanResult[cbWifiAP.SelectedIndex].bssid;
                wifiConfig.Password = tbWifiPW.Text;

                this.DialogResult = true;
            }
        }

        private void BtnWifiScan_Click(object sender, RoutedEventArgs e)
        {
            tbWifiAP.Visibility = Visibility.Hidden;
            cbWifiAP.Visibility = Visibility.Visible;

            cbWifiAP.IsEnabled = false;
            btnWifiScan.IsEnabled = false;
            btnWifiEdit.IsEnabled = false;
            btnWifiSave.IsEnabled = false;

            scanResult = null;
            scanStartTime = DateTime.UtcNow;

            cbWifiAP.Items.Clear();

            Dictionary<string, string> data = new Dictionary<string, string>();
            data["cmd_wifi"] = "scan";
            // The send result is ignored. If no answer comes, the wait below simply times out.
            OnSendData(data, false);

            TaskFactory factory = new TaskFactory();

            factory.StartNew(() =>
            {
                // Polls once a second, at most ten times, and stops early when results arrive or
                // the window closes.
                for(int i=0; i<10; i++)
                {
                    if (!isRunning)
                        break;
                    if (scanResult != null)
                        break;

                    System.Threading.Thread.Sleep(1000);
                }
                
                // WPF controls belong to the UI thread, so re-enabling goes through the
                // dispatcher. Save is enabled only if a scan entry ended up selected.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate
                {
                    cbWifiAP.IsEnabled = true;
                    btnWifiScan.IsEnabled = true;
                    btnWifiEdit.IsEnabled = true;
                    btnWifiSave.IsEnabled = cbWifiAP.SelectedIndex >= 0;
                    return null;
                }), null);
            });
        }

        private void BtnWifiEdit_Click(object sender, RoutedEventArgs e)
        {
            tbWifiAP.Visibility = Visibility.Visible;
            cbWifiAP.Visibility = Visibility.Hidden;
            tbWifiAP.IsEnabled = true;

            btnWifiSave.IsEnabled = true;

            // Prefills the text box with the selected scanned name so it can be edited rather than
            // retyped.
            if (scanResult != null && cbWifiAP.SelectedIndex >= 0)
                tbWifiAP.Text = scanResult[cbWifiAP.SelectedIndex].ssid;
            else
                tbWifiAP.Text = "";
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            isRunning = false;
        }

        public DateTime? GetWifiScanStartTime()
        {
            return scanStartTime;
        }

        /// <summary>
        /// Touches cbWifiAP, so it must be called on the window's UI thread.
        /// </summary>
        public void ReportWifiScanResult(List<ScanResult> scanResult)
        {
            List<ScanResult> validResult = new List<ScanResult>();

            foreach (ScanResult result in scanResult)
            {
                // Signal to percent: 80 + rssi is clamped to 1..29, then scaled by 100/29 with
                // integer division. An rssi of -65 gives 15, and 1500/29 = 51%. An rssi of -50 or
                // stronger gives 100%, and the weakest case gives 3%.
                int rssi_level = 80 + result.rssi;

                if (rssi_level < 1)
                    rssi_level = 1;
                if (rssi_level > 29)
                    rssi_level = 29;

                rssi_level = rssi_level * 100 / 29;

                cbWifiAP.Items.Add(string.Format("{0} [{1}%]", result.ssid, rssi_level));
                validResult.Add(result);
            }

            // Selecting the first entry lets Save become enabled when the wait ends.
            if (cbWifiAP.Items.Count  > 0)
            {
                cbWifiAP.SelectedIndex = 0;
            }

            // Clearing the start time marks that no scan is pending. Setting scanResult is what
            // the background wait checks to finish early.
            scanStartTime = null;
            this.scanResult = validResult;
        }

        private void tbWifiAP_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Keeps Save enabled only while a scanned entry is selected.
            btnWifiSave.IsEnabled = cbWifiAP.SelectedIndex >= 0;
        }
    }
}
