/*
 * A WPF view for an irrigation controller that shows the device's live status and lets the user
 * edit, load, save and send its relay schedule. Status and config dictionaries from the base class
 * arrive through OnStatus and OnConfig and are written into the controls. Edits the user makes
 * turn btnProg red and set IsAllowUpdateConfig to false, so later OnConfig calls are ignored.
 * btnProg sends the control values from GetControlConfig through OnSendData. It then starts a
 * delayed task that can re-allow updates, using loadConfigTime to hold off if a file was loaded in
 * the meantime. localConfig caches the last applied schedule strings so identical repeats do not
 * reset the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ZXing;

namespace CalvaVan
{
    public partial class DeviceViewIrr8Wifi : DeviceViewAbstraction
    {
        /// <summary>
        /// Holds the Wi-Fi dialog only while its modal ShowDialog runs and is set back to null
        /// afterwards, so the scan forwarding methods do nothing at other times.
        /// </summary>
        private WifiSetupWindow wifiSetupDialog = null;
        private ICommand startAtLogCommand;

        public DeviceViewIrr8Wifi()
        {
            // The base fields _logoImage and _tbType take the named XAML elements here, and
            // UserControl_Loaded assigns them again.
            InitializeComponent();
            IsAllowChangeUpdateConfigFlag = true;
            _logoImage = logoImage;
            _tbType = tbType;
        }

        public override double GetViewWidth() { return 1300; }
        public override double GetViewHeight() { return 615; }        

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _logoImage = logoImage;
            _tbType = tbType;
            FixOEM();
            // Clears the red background with isChangeFlag false, so no delayed task is started to
            // re-allow config updates.
            SetProgButton(false, false);            
            if (Helper.isFactoryReset)
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Reads the controls into the keys the device uses. For example, relay values
        /// 10,20,0,0,0,0,5 become rDurs "10;20;0;0;0;0;5" with no trailing separator, and four
        /// times become rStartTimes such as "06:00;12:00;18:00;22:30".
        /// </summary>
        private Dictionary<string, string> GetControlConfig()
        { 
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            UpdateConfigLocal(cbIrrigationEnable, cfg, "rCtrl", true);
            //Relay
            string relays = "";
            relays += string.Format("{0};", nudRelay1.Value);
            relays += string.Format("{0};", nudRelay2.Value);
            relays += string.Format("{0};", nudRelay3.Value);
            relays += string.Format("{0};", nudRelay4.Value);
            relays += string.Format("{0};", nudRelay5.Value);
            relays += string.Format("{0};", nudRelay6.Value);
            relays += string.Format("{0}", nudRelay7.Value);
            cfg["rDurs"] = relays;
            string startTimes = "";
            // Each time picker must hold a value, because reading .Value on an empty nullable
            // throws InvalidOperationException.
            startTimes += string.Format("{0};", tpStartTime1.Value.Value.ToString("HH:mm"));
            startTimes += string.Format("{0};", tpStartTime2.Value.Value.ToString("HH:mm"));
            startTimes += string.Format("{0};", tpStartTime3.Value.Value.ToString("HH:mm"));
            startTimes += string.Format("{0}", tpStartTime4.Value.Value.ToString("HH:mm"));
            cfg["rStartTimes"] = startTimes;
            UpdateConfigLocal(nudIrrigationPauseTime, cfg, "rPauseTime");
            return cfg;            
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // In factory reset mode the button runs FactoryReset instead of sending the cmd_rst
            // command to the device.
            if (Helper.isFactoryReset)
            {
                FactoryReset();
            }
            else
            {
                Dictionary<string, string> cfg = new Dictionary<string, string>();
                cfg["cmd_rst"] = "1";
                OnSendData(this, cfg, false);
            }
        }

        /// <summary>
        /// Sends cmd_irrc with the 1-based relay index; the seven relay buttons below pass 1 to 7.
        /// </summary>
        void relayControl(int idx)
        {
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["cmd_irrc"] = idx.ToString();
            OnSendData(this, cfg, false);
        }

        private void btnRelay1_Click(object sender, RoutedEventArgs e)
        {
            relayControl(1);
        }

        private void btnRelay2_Click(object sender, RoutedEventArgs e)
        {
            relayControl(2);
        }

        private void btnRelay3_Click(object sender, RoutedEventArgs e)
        {
            relayControl(3);
        }

        private void btnRelay4_Click(object sender, RoutedEventArgs e)
        {
            relayControl(4);
        }

        private void btnRelay5_Click(object sender, RoutedEventArgs e)
        {
            relayControl(5);
        }

        private void btnRelay6_Click(object sender, RoutedEventArgs e)
        {
            relayControl(6);
        }

        private void btnRelay7_Click(object sender, RoutedEventArgs e)
        {
            relayControl(7);
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            var diag = new Microsoft.Win32.OpenFileDialog();
            diag.DefaultExt = ".sdc";
            diag.Filter = "Device configuration (.sdc)|*.sdc";
            if (diag.ShowDialog() == true)
            {                
                // LoadConfig receives this predicate to check the device type stored in the file,
                // and it returns null when the file cannot be used.
                Func<String, Boolean> checkDeviceType = deviceType => Helper.isNameIrr8(deviceType);
                var config = LoadConfig(diag.FileName, checkDeviceType);
                if (config != null)
                {
                    // On success the controls are filled and loadConfigTime is recorded. The
                    // button then turns red, so device config echoes cannot overwrite the loaded
                    // values before they are programmed.
                    Helper.lastLoadedConfigFilename = diag.FileName;
                    OnConfigInternal(config);
                    IsAllowChangeUpdateConfigFlag = true;
                    loadConfigTime = DateTime.UtcNow;
                    SetProgButton(true);
                }
                else
                {
                    MessageBox.Show(Translate.GetValue("msgOpenError"));
                }
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The values are read from the controls before the dialog opens, and the suggested
            // file name is the device type.
            var config = GetControlConfig();
            var diag = new Microsoft.Win32.SaveFileDialog();
            diag.FileName = DeviceType;
            diag.DefaultExt = ".sdc";
            diag.Filter = "Device configuration (.sdc)|*.sdc";
            if (diag.ShowDialog() == true)
            {
                Helper.FileConfig fileConfig = new Helper.FileConfig
                {
                    deviceType = DeviceType,
                    config = config
                };
                Helper.SaveConfig(diag.FileName, fileConfig);
            }
        }

        /// <summary>
        /// With isSet true the button turns red, and incoming config is blocked when
        /// IsAllowChangeUpdateConfigFlag is true. With isSet false the colour is cleared, and a
        /// background task may re-allow updates after three seconds.
        /// </summary>
        private void SetProgButton(bool isSet, bool isChangeFlag = true)
        {
            if (isSet)
            {
                btnProg.Background = Brushes.Red;
                if (IsAllowChangeUpdateConfigFlag)
                {
                    IsAllowUpdateConfig = false;
                }
            }
            else
            {
                btnProg.ClearValue(Button.BackgroundProperty);
                if (isChangeFlag)
                {
                    TaskFactory taskFactory = new TaskFactory();
                    // The task runs off the UI thread. Example: if the button is cleared at t=0
                    // and a file is loaded at t=2, then at t=3 only 1000 ms have passed since the
                    // load, so updates stay blocked.
                    taskFactory.StartNew(() =>
                    {
                        Thread.Sleep(3000);
                        var isUpdateTime = true;
                        if( loadConfigTime != null ) {
                            // loadConfigTime is nullable; with no load recorded only a new edit
                            // keeps updates blocked.
                            isUpdateTime = ((DateTime.UtcNow) - (loadConfigTime)).Value.TotalMilliseconds > 3000;
                        }
                        if (isUpdateTime)
                        {
                            AllowUpdateConfigUnlessEdited(btnProg);
                        }
                    });
                }
            }
        }

        private void btnPass_Click(object sender, RoutedEventArgs e)
        {
            ShowPasswordChange();
        }

        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            // The whole schedule is sent at once. For versions that IsSupportedVersion rejects, an
            // extra script command follows.
            var config = GetControlConfig();
            OnSendData(this, config, false);
            if (!Helper.IsSupportedVersion(version))
            {
                // The doubled braces are escapes, so the result is modL("p_cmd_process", "{gfc:
                // 1}").
                string cmd = string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1");
                OnSendCommand(cmd);
            }
            // This clears the red marker and starts the delayed re-allow of incoming config.
            SetProgButton(false);
        }

        private void btnTestRelay1On_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnTestRelay1Off_Click(object sender, RoutedEventArgs e)
        {
        }

        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only changes made while the control has keyboard focus mark the config as edited.
            // Values set in code on an unfocused control, as OnConfigInternal does, leave the
            // button unchanged.
            if (((Control)sender).IsKeyboardFocusWithin)
            {
                SetProgButton(true);
            }
        }

        private void All_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes follow the same dirty-marking path, and the event args are
            // ignored, so null is passed.
            All_TextChanged(sender, null);
        }

        private void btnEN_Click(object sender, RoutedEventArgs e)
        {
            OnChangeLanguage("en");
        }

        private void btnDE_Click(object sender, RoutedEventArgs e)
        {
            OnChangeLanguage("de");
        }
        private void btnHU_Click(object sender, RoutedEventArgs e)
        {
            OnChangeLanguage("hu");
        }

        public override void OnLog(string log)
        {
            // Long messages are cut into 120-character pieces, and each piece gets its own
            // timestamped line through recursion. For example, 300 characters log as 120, 120 and
            // 60.
            string nextLogBlock = null;
            const int maxLogBlockSize = 120;
            if (log.Length > maxLogBlockSize)
            {
                nextLogBlock = log.Substring(maxLogBlockSize);
                log = log.Substring(0, maxLogBlockSize);
            }
            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");
            // The log is capped at 51200 characters, or 102400 while text is selected.
            int maxSize = 50 * 1024;
            if (tbLog.SelectionLength > 0)
            {
                maxSize *= 2;
            }
            if (tbLog.Text.Length > maxSize)
            {
                // When the cap is exceeded, only the newest four fifths of the cap are kept. With
                // 51300 characters and a cap of 51200, 10340 are removed and 40960 remain.
                int removeSize = tbLog.Text.Length - ((maxSize / 5) * 4);
                string str = tbLog.Text.Remove(0, removeSize);
                tbLog.Clear();
                tbLog.AppendText(str);
            }
            // The log auto-scrolls only when nothing is selected.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }
            if (nextLogBlock != null)
            {
                OnLog(nextLogBlock);
            }
        }

        public override void OnStatus(Dictionary<string, string> status)
        {           
            // Each key below is handled only when present, so a partial status leaves the other
            // controls as they were.
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");            
            if (status.ContainsKey("dpwd"))
            {
                // A missing or unparsable value leaves intResult at 0, which counts as a wrong
                // password.
                int.TryParse(status["dpwd"], out var intResult);
                isDevicePasswordOK = (intResult == 1);
                Boolean needToFocus = false;
                // Focus moves to the password box only when the panel goes from hidden to shown,
                // not on every status with a bad password.
                if (!isDevicePasswordOK && (tblPassword.Visibility == Visibility.Hidden))
                {
                    needToFocus = true;
                }
                // The settings groups and the file and program buttons can be used only while the
                // device accepts the password.
                tblRelayTimeSettings.IsEnabled = isDevicePasswordOK;
                tblStartTimeSettings.IsEnabled = isDevicePasswordOK;
                tblIrrigationSettings.IsEnabled = isDevicePasswordOK;
                tblPassword.Visibility = isDevicePasswordOK ? Visibility.Hidden : Visibility.Visible;
                btnOpen.IsEnabled = isDevicePasswordOK;
                btnSave.IsEnabled = isDevicePasswordOK;
                btnPass.IsEnabled = isDevicePasswordOK;
                btnProg.IsEnabled = isDevicePasswordOK;
                if (needToFocus)
                {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }            
            if (status.ContainsKey("lpwd"))
            {
                // As with dpwd, an unparsable value reads as 0, meaning not locked.
                int.TryParse(status["lpwd"], out var intResult);
                var wasLocked = isDeviceLocked;
                isDeviceLocked = (intResult == 1);
                // btnLock follows IsAllowLockButtonEnable, which btnLock_Click clears while its
                // lock dialog is handled.
                btnLock.IsEnabled = IsAllowLockButtonEnable;
                if (wasLocked != isDeviceLocked)
                {
                    // The image is reloaded only when the lock state changes.
                    Helper.SetImageFromResource(imgLock, isDeviceLocked ? "padlock_unlocked.png" : "padlock.png");
                }
                // Helper.unlockPassword is used at most once: it is tried only if the device
                // reports locked, and it is cleared either way.
                if (Helper.unlockPassword != null)
                {
                    if (isDeviceLocked)
                    {
                        UnlockDevice(Helper.unlockPassword);
                    }
                    Helper.unlockPassword = null;
                }
            }
            UpdateStatusControl(tbWifiAP, status, "wap");
            if (status.ContainsKey("wsig"))
            {
                if (int.TryParse(status["wsig"], out var sig))
                {
                    // Signal in dBm is mapped to a percentage. 80+sig is clamped to 1..29 and
                    // scaled by 100/29 in integer math. For example, -60 gives 20, then 68%. -45
                    // clamps to 29, giving 100%. -100 clamps to 1, giving 3%.
                    if (sig >= -100)
                    {
                        int dbmP = 80 + sig;
                        if (dbmP < 1)
                        {
                            dbmP = 1;
                        }
                        if (dbmP > 29)
                        {
                            dbmP = 29;
                        }
                        dbmP = (dbmP * 100) / 29;
                        tbWifiSignal.Text = string.Format("{0}% [{1} dBm]", dbmP, sig);
                    }
                    else
                    {
                        // Below -100 dBm the text shows 0% when an access point name is shown, and
                        // "-" otherwise.
                        if (tbWifiAP.Text.Length > 0)
                        {
                            tbWifiSignal.Text = "0%";
                        }
                        else
                        {
                            tbWifiSignal.Text = "-";
                        }
                    }
                    // The raw value is cached only when it parses as an integer.
                    localStatus["wsig"] = status["wsig"];
                }
            }
            // Eight outputs r1 to r8 are shown. The image and text arrays must keep the same order
            // and length, because the loop indexes both with images.Length.
            Image[] images = new Image[] { imgOut1, imgOut2, imgOut3, imgOut4, imgOut5, imgOut6, imgOut7, imgOut8 };
            TextBlock[] texts = new TextBlock[] { tbOut1, tbOut2, tbOut3, tbOut4, tbOut5, tbOut6, tbOut7, tbOut8 };
            for (int i = 0; i < images.Length; i++)
            {
                var outputKey = string.Format("r{0}", (i + 1));
                if (status.ContainsKey(outputKey))
                {
                    if (int.TryParse(status[outputKey], out var r))
                    {
                        Helper.SetImageFromResource(images[i], r != 0 ? "io_led_active.png" : "io_led_inactive.png");
                        texts[i].Foreground = r != 0 ? Brushes.White : Brushes.Black;
                        // The tooltip is bound through Translate rather than set as plain text.
                        texts[i].SetBinding(FrameworkElement.ToolTipProperty, Translate.GetBindingValue(r != 0 ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[outputKey] = status[outputKey];
                    }
                }
            }
        }

        private void OnConfigInternal(Dictionary<string, string> config)
        {            
            UpdateConfigControl(cbIrrigationEnable, config, "rCtrl", true);
            //Relay
            if (config.ContainsKey("rDurs"))
            {
                List<int> list = new List<int>();                
                string resultConfigText = config["rDurs"];
                // The durations are parsed only when they differ from the cached string, so
                // repeated identical configs do not reset controls the user may be editing.
                if (!localConfig.ContainsKey("rDurs") || !config["rDurs"].Equals(localConfig["rDurs"]))
                {
                    list.Clear();
                    string[] strArray = resultConfigText.Split(';');
                    foreach (string txt in strArray)
                    {
                        // An unparsable entry becomes 0. At most eight values are kept, and only
                        // the first seven have controls; for example, "10;x;5" sets relays 1 to 3
                        // to 10, 0 and 5.
                        int.TryParse(txt, out var intValue);
                        if (list.Count < 8)
                        {
                            list.Add(intValue);
                        }
                    }
                    // Controls with no matching entry keep their current value.
                    if (list.Count > 0)
                    {
                        nudRelay1.Value = list[0];
                    }
                    if (list.Count > 1)
                    {
                        nudRelay2.Value = list[1];
                    }
                    if (list.Count > 2)
                    {
                        nudRelay3.Value = list[2];
                    }
                    if (list.Count > 3)
                    {
                        nudRelay4.Value = list[3];
                    }
                    if (list.Count > 4)
                    {
                        nudRelay5.Value = list[4];
                    }
                    if (list.Count > 5)
                    {
                        nudRelay6.Value = list[5];
                    }
                    if (list.Count > 6)
                    {
                        nudRelay7.Value = list[6];
                    }
                    // The cache is updated only after the controls are filled, so the next
                    // identical string is skipped.
                    localConfig["rDurs"] = resultConfigText;
                }
            }
            if (config.ContainsKey("rStartTimes"))
            {
                List<DateTime> list = new List<DateTime>();
                String resultConfigText = config["rStartTimes"];
                if (!localConfig.ContainsKey("rStartTimes") || !config["rStartTimes"].Equals(localConfig["rStartTimes"]))
                {
                    list.Clear();
                    string[] strArray = resultConfigText.Split(';');
                    foreach (string str in strArray)
                    {
                        // Each entry defaults to midnight, and an entry that does not match HH:mm
                        // stays 00:00, so "06:00;bad" yields 06:00 and 00:00. The date part is
                        // today's, and only the time is used.
                        DateTime date = DateTime.ParseExact("00:00", "HH:mm", CultureInfo.InvariantCulture);
                        try
                        {
                            date = DateTime.ParseExact(str, "HH:mm", CultureInfo.InvariantCulture);
                        }
                        catch (Exception)
                        {
                        }
                        list.Add(date);
                    }
                    if (list.Count > 0)
                    {
                        tpStartTime1.Value = list[0];
                    }
                    if (list.Count > 1)
                    {
                        tpStartTime2.Value = list[1];
                    }
                    if (list.Count > 2)
                    {
                        tpStartTime3.Value = list[2];
                    }
                    if (list.Count > 3)
                    {
                        tpStartTime4.Value = list[3];
                    }
                    localConfig["rStartTimes"] = resultConfigText;
                }
            }
            UpdateConfigControl(nudIrrigationPauseTime, config, "rPauseTime");
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");
        }

        public override void OnConfig(Dictionary<string, string> config)
        {
            // Incoming config is dropped while local edits are pending.
            // IsAllowChangeUpdateConfigFlag is cleared during the apply, so any
            // SetProgButton(true) raised by change events then does not block later updates.
            if (IsAllowUpdateConfig)
            {
                IsAllowChangeUpdateConfigFlag = false;
                OnConfigInternal(config);
                IsAllowChangeUpdateConfigFlag = true;
            }
        }

        public override void Poll()
        {
        }

        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var wifiConfig = new WifiSetupWindow.WifiConfig();
            wifiSetupDialog = new WifiSetupWindow(wifiConfig);
            // The dialog can send data while it is still open, through the same OnSendData path.
            wifiSetupDialog.SendDataEvent += (cfg, isUDP) => OnSendData(this, cfg, isUDP);
            if (wifiSetupDialog.ShowDialog() == true)
            {
                Dictionary<string, string> cfg = new Dictionary<string, string>();
                // Keys use a 1-based slot number, so Idx 0 sends ap1 and pw1, plus mac1 only when
                // a MAC is set.
                cfg[string.Format("ap{0}", wifiConfig.Idx + 1)] = wifiConfig.AccessPoint;
                cfg[string.Format("pw{0}", wifiConfig.Idx + 1)] = wifiConfig.Password;
                if (wifiConfig.Mac != null)
                {
                    cfg[string.Format("mac{0}", wifiConfig.Idx + 1)] = wifiConfig.Mac;
                }
                OnSendData(this, cfg, false);
            }
            // The field is cleared whatever the dialog result, which ends scan forwarding.
            wifiSetupDialog = null;
        }

        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var updateConfig = new FwUpdateSetupWindow.UpdateConfig();
            var diag = new FwUpdateSetupWindow(updateConfig);
            if (diag.ShowDialog() == true)
            {
                // The product and version fields go with the chosen update type and file.
                OnFirmwareUpdateRequest(product, version, updateConfig.UpdateType, updateConfig.Filename);
            }
        }

        private void btnEnterPassword_Click(object sender, RoutedEventArgs e)
        {
            // The password is stored for the base class. The button stays disabled until new text
            // is typed, because PasswordChanged enables it only for a non-empty password.
            DevicePassword = tbPassword.Password;
            IsDevicePasswordSet = true;
            tblPassword.Visibility = Visibility.Hidden;
            tbPassword.Password = "";
            btnEnterPassword.IsEnabled = false;
        }

        public override DateTime? GetWifiScanStartTime()
        {
            // Null is returned when no Wi-Fi dialog is open.
            DateTime? dt = null;
            if (wifiSetupDialog != null)
            {
                dt = wifiSetupDialog.GetWifiScanStartTime();
            }
            return dt;
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
            if (wifiSetupDialog != null)
            {
                wifiSetupDialog.ReportWifiScanResult(scanResult);
            }
        }

        private void StartAtLog()
        {
            OnLog("Enable AT log");
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["cmd_ate"] = "0";
            OnSendData(this, cfg, false);
        }

        public ICommand StartAtLogCommand
        {
            get
            {
                // The command is created on first access, and the same instance is returned
                // afterwards.
                startAtLogCommand = startAtLogCommand ?? new Helper.SimpleDelegateCommand(x => StartAtLog());
                return startAtLogCommand;
            }
        }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            btnEnterPassword.IsEnabled = (tbPassword.Password.Length > 0);
        }

        private void tbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return acts as the enter button; the handler ignores its arguments, so null is
                // passed.
                btnEnterPassword_Click(null, null);
            }
        }

        private void btnLock_Click(object sender, RoutedEventArgs e)
        {
            // Locking is offered only when IsSupportedVersion accepts the device version against
            // the given version string; otherwise a translated message is shown.
            if (Helper.IsSupportedVersion(version, "v1.16.339"))
            {
                // While the flag is false, any lpwd status handled in OnStatus keeps the button
                // disabled. Afterwards the button stays disabled until a later lpwd status
                // re-enables it.
                IsAllowLockButtonEnable = false;
                btnLock.IsEnabled = false;
                ShowLockConfig(!isDeviceLocked);
                IsAllowLockButtonEnable = true;
            }
            else
            {
                MessageBox.Show(Translate.GetValue("msgLockSupportVersion"));
            }
        }

        private void IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Numeric value changes use the same focus-based dirty marking as text edits.
            All_TextChanged(sender, null);
        }
    }
}
