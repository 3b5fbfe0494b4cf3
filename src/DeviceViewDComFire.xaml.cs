/*
 * Shows one device's configuration and live status in a WPF view and sends user changes back as
 * key/value dictionaries. Status arrives through OnStatus and configuration through OnConfig.
 * OnConfig fills the controls via OnConfigInternal only while IsAllowUpdateConfig permits, and
 * GetControlConfig reads the same controls back under the same keys, either to program the device
 * or to save a .sdc file. An edit made while a control has keyboard focus turns the Program button
 * red through SetProgButton, which normally blocks incoming configuration until programming clears
 * the mark. localStatus caches reported values that later clicks read, such as relay states, and
 * localConfig keeps values needed between calls, such as dialog settings and the lock password.
 * Multi-step sequences such as unlock, program and relock wait on background tasks and marshal
 * each step back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for DeviceViewDComFire.xaml
    /// </summary>
    public partial class DeviceViewDComFire : DeviceViewAbstraction
    {
        /// <summary>
        /// Holds the Wi-Fi dialog only while it is open, so GetWifiScanStartTime and
        /// ReportWifiScanResult can forward scan traffic to it; both do nothing while it is null.
        /// </summary>
        WifiSetupWindow wifiSetupDialog = null;

        /// <summary>
        /// Sets the starting visibility: the password button depends on Helper.isSupportsPassword,
        /// the password entry panel waits for OnStatus to report a rejected password, and the data
        /// connection button stays collapsed until EnablePhoneSetupCommand runs.
        /// </summary>
        public DeviceViewDComFire()
        {
            InitializeComponent();

            // Starting true means the first edit marked through SetProgButton(true) also blocks
            // incoming device configuration.
            IsAllowChangeUpdateConfigFlag = true;

            btnPass.Visibility = Helper.isSupportsPassword ? Visibility.Visible : Visibility.Collapsed;
            // Hidden rather than Collapsed matters, because OnStatus treats Hidden as meaning the
            // panel has not yet been shown when it decides whether to clear and focus the password
            // box.
            tblPassword.Visibility = Visibility.Hidden;

            btnDataConnection.Visibility = Visibility.Collapsed;

            // Added because of Cross-thread load Image problem
            _logoImage = logoImage;
            _tbType = tbType;
        }

        /// <summary>
        /// Fixed size returned for this view; UserControl_Loaded changes the control's own Height,
        /// and these values do not follow that change.
        /// </summary>
        public override double GetViewWidth()
        {
            return 1350;
        }

        public override double GetViewHeight()
        {
            return 950;
        }

        /// <summary>
        /// Runs when the view is loaded. It repeats the image and type field assignments from the
        /// constructor, then adapts the layout to the reported firmware version and flags.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Added because of Cross-thread load Image problem
            _logoImage = logoImage;
            _tbType = tbType;

            FixOEM();
            
            // Passing isChangeFlag false clears the red Program mark without starting the delayed
            // task that re-enables device configuration updates.
            SetProgButton(false, false);

            // mqtt is supported starting with v2.0.500
            this.IsMqttSupport = Helper.IsSupportedVersion(version, "v2.0.500");
            // IsMqttSupport also decides whether GetControlConfig and OnConfigInternal touch the
            // MQTT controls, so hiding the panel and skipping its keys always go together.
            if (!IsMqttSupport)
            {
                // With the panel collapsed, an Auto column shrinks to nothing; the margin change
                // and the 23-unit height reduction take up the space the MQTT panel left.
                tblEventCodes.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Auto);
                tblMqttSettings.Visibility = Visibility.Collapsed;

                tblCommEventCodes.Margin = new Thickness(5, 0, 0, 0);

                this.Height -= 23;
            }

            // output setup is supported starting with v2.4.600
            if (!Helper.IsSupportedVersion(version, "v2.4.600"))
            {
                btnOutputSetup.Visibility = Visibility.Collapsed;
            }

            // Check factory reset
            if (Helper.isFactoryReset)
            {
                // Only logs a warning here; the factory reset itself happens in btnReset_Click
                // while this flag is set.
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Builds the outgoing configuration from the controls, one key per control. Keys and extra
        /// arguments must match those in OnConfigInternal, or a value read from the device would
        /// not go back under the same key. The extra bool, limit table or value table is passed
        /// unchanged to UpdateConfigLocal, which decides how each control becomes a string.
        /// </summary>
        private Dictionary<string, string> GetControlConfig()
        {
            Dictionary<string, string> config = new Dictionary<string, string>();

            UpdateConfigLocal(tbIP1, config, "ip1");
            UpdateConfigLocal(tbPort1, config, "port1");
            UpdateConfigLocal(cbProtocol1, config, "netproto1");
            UpdateConfigLocal(tbSIAPrefix1, config, "siapre1");
            UpdateConfigLocal(tbObjID1, config, "objid1");
            UpdateConfigLocal(cbRepObjID1, config, "replace1", true);
            UpdateConfigLocal(cbTestPeriod1, config, "ltp1", false, Helper.testPeriodLimits);
            UpdateConfigLocal(tbNullTest1, config, "cidNull1");

            UpdateConfigLocal(tbIP2, config, "ip2");
            UpdateConfigLocal(tbPort2, config, "port2");
            UpdateConfigLocal(cbProtocol2, config, "netproto2");
            UpdateConfigLocal(tbSIAPrefix2, config, "siapre2");
            UpdateConfigLocal(tbObjID2, config, "objid2");
            UpdateConfigLocal(cbRepObjID2, config, "replace2", true);
            UpdateConfigLocal(cbTestPeriod2, config, "ltp2", false, Helper.testPeriodLimits);
            UpdateConfigLocal(tbNullTest2, config, "cidNull2");

            UpdateConfigLocal(cbSerialBaudRate, config, "serBR", false, Helper.baudRateLimits);
            UpdateConfigLocal(cbSerialDataBits, config, "serDB", false, Helper.dataBitLimits);
            UpdateConfigLocal(cbSerialParity, config, "serPar", false, null, Helper.parityValues);
            UpdateConfigLocal(cbSerialStopBit, config, "serSB", false, Helper.stopBitLimits);

            UpdateConfigLocal(tbPINCode, config, "pin");
            UpdateConfigLocal(cbAutoApnEn, config, "autoApnEN", true);
            UpdateConfigLocal(tbGPRSAPN, config, "apn");
            UpdateConfigLocal(tbAPNUser, config, "apnun");
            UpdateConfigLocal(tbAPNPass, config, "apnpw");

            UpdateConfigLocal(tbPINCode2, config, "pin2");
            UpdateConfigLocal(cbAutoApnEn2, config, "autoApnEN2", true);
            UpdateConfigLocal(tbGPRSAPN2, config, "apn2");
            UpdateConfigLocal(tbAPNUser2, config, "apnun2");
            UpdateConfigLocal(tbAPNPass2, config, "apnpw2");


            UpdateConfigLocal(tbEthernetFailure, config, "cidEth");
            UpdateConfigLocal(tbPhoneFailure, config, "cidMobNet");
            UpdateConfigLocal(tbBatteryLow, config, "cidBatt");
            UpdateConfigLocal(tbSetupChanged, config, "cidCfgc");
            UpdateConfigLocal(tbRelayControlled, config, "cidRel");

            UpdateConfigLocal(cbInput1Sensitivity, config, "i1s", false, Helper.inputSensitivityLimits);
            UpdateConfigLocal(cbInput1ContactType, config, "i1t");
            UpdateConfigLocal(tbInput1EventType, config, "i1ec");
            UpdateConfigLocal(tbInput1EventPart, config, "i1p");
            UpdateConfigLocal(tbInput1EventZone, config, "i1z");

            UpdateConfigLocal(cbInput2Sensitivity, config, "i2s", false, Helper.inputSensitivityLimits);
            UpdateConfigLocal(cbInput2ContactType, config, "i2t");
            UpdateConfigLocal(tbInput2EventType, config, "i2ec");
            UpdateConfigLocal(tbInput2EventPart, config, "i2p");
            UpdateConfigLocal(tbInput2EventZone, config, "i2z");

            UpdateConfigLocal(cbInput3Sensitivity, config, "i3s", false, Helper.inputSensitivityLimits);
            UpdateConfigLocal(cbInput3ContactType, config, "i3t");
            UpdateConfigLocal(tbInput3EventType, config, "i3ec");
            UpdateConfigLocal(tbInput3EventPart, config, "i3p");
            UpdateConfigLocal(tbInput3EventZone, config, "i3z");

            UpdateConfigLocal(cbInput4Sensitivity, config, "i4s", false, Helper.inputSensitivityLimits);
            UpdateConfigLocal(cbInput4ContactType, config, "i4t");
            UpdateConfigLocal(tbInput4EventType, config, "i4ec");
            UpdateConfigLocal(tbInput4EventPart, config, "i4p");
            UpdateConfigLocal(tbInput4EventZone, config, "i4z");

            // MQTT keys are collected only when the firmware supports MQTT, so older devices never
            // receive them. The MQTT user name is not among them, because it is sent together with
            // the password by the MQTT dialog as cmd_mqtta.
            if (IsMqttSupport)
            {
                UpdateConfigLocal(tbMqttServer, config, "mqttIP");
                UpdateConfigLocal(tbMqttPort, config, "mqttPort");
                UpdateConfigLocal(tbMqttKeepAlive, config, "mqttKA");
                UpdateConfigLocal(cbMqttHADiscovery, config, "mqttHADiscovery", true);
            }

            UpdateConfigLocal(tbNtpServer, config, "ntpSrv");
            UpdateConfigLocal(tbNtpTimezone, config, "ntpTZ");

            return config;
        }

        /// <summary>
        /// While Helper.isFactoryReset is set, a factory reset is performed instead of sending the
        /// plain reset command cmd_rst=1.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            if (Helper.isFactoryReset)
            {
                FactoryReset();
            }
            else
            {
                Dictionary<string, string> config = new Dictionary<string, string>();
                config["cmd_rst"] = "1";
                OnSendData(this, config);
            }
        }

        /// <summary>
        /// Toggles relay idx based on the last state that OnStatus cached in localStatus. A missing
        /// or unparsable r value counts as 0, so the command switches the relay on. For example,
        /// r2="1" sends cmd_o2="0", and a missing r2 sends cmd_o2="1". The relay icons change only
        /// when a later status reports the new state.
        /// </summary>
        private void btnRelay_Click(int idx)
        {
            string oStr = string.Format("{0}", idx);

            int oStatus = 0;
            if (localStatus.ContainsKey("r" + oStr))
            {
                int.TryParse(localStatus["r" + oStr], out oStatus);
            }

            Dictionary<string, string> config = new Dictionary<string, string>();
            config["cmd_o" + oStr] = oStatus == 0 ? "1" : "0";
            OnSendData(this, config);
        }

        private void btnRelay1_Click(object sender, RoutedEventArgs e)
        {
            btnRelay_Click(1);
        }

        private void btnRelay2_Click(object sender, RoutedEventArgs e)
        {
            btnRelay_Click(2);
        }

        /// <summary>
        /// Opening a file replaces the control values with the file's values and marks them as
        /// pending, so device configuration cannot overwrite them before they are programmed.
        /// </summary>
        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.DefaultExt = ".sdc";
            dialog.Filter = "Device configuration (.sdc)|*.sdc";

            if (dialog.ShowDialog() == true)
            {
                // The predicate rejects files whose stored device type fails
                // Helper.isNameDComFire; a null result shows the open-error message and leaves the
                // controls untouched.
                Dictionary<string, string> config = LoadConfig(dialog.FileName, (deviceType) => Helper.isNameDComFire(deviceType));
                if (config != null)
                {
                    // The file name is recorded only after a successful load.
                    Helper.lastLoadedConfigFilename = dialog.FileName;
                    OnConfigInternal(config);

                    // The flag must be true before SetProgButton(true), so the red mark also sets
                    // IsAllowUpdateConfig to false; loadConfigTime feeds the delayed check in
                    // SetProgButton.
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

        /// <summary>
        /// Saves what the controls currently show, including unprogrammed edits, together with
        /// DeviceType, which is also the suggested file name. Values held only in localConfig, such
        /// as the Ethernet, event source or MQTT dialog settings, are not included because
        /// GetControlConfig does not read them.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> config = GetControlConfig();

            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.FileName = DeviceType;
            dialog.DefaultExt = ".sdc";
            dialog.Filter = "Device configuration (.sdc)|*.sdc";

            // Show save file dialog box
            bool? result = dialog.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                Helper.SaveConfig(dialog.FileName, new Helper.FileConfig() { deviceType = DeviceType, config = config });
            }
        }

        /// <summary>
        /// Sets or clears the unprogrammed-changes mark on the Program button. Setting it blocks
        /// device configuration only while IsAllowChangeUpdateConfigFlag is true, and OnConfig
        /// switches that flag off while it applies device values.
        /// </summary>
        private void SetProgButton(bool isSet, bool isChangeFlag = true)
        {
            if (isSet)
            {
                btnProg.Background = Brushes.Red;

                if (IsAllowChangeUpdateConfigFlag)
                {
                    this.IsAllowUpdateConfig = false;
                }

            }
            else
            {
                btnProg.ClearValue(Button.BackgroundProperty);

                if (isChangeFlag)
                {
                    // After the dirty mark is cleared, config updates from the device are allowed
                    // again only after 3 s. They stay blocked if a file was loaded within the last
                    // 3 s. For example, a load at t=0 followed by Program at t=1 s checks at t=4
                    // s, sees a 4 s difference and re-enables. A second clear at t=0.5 s checks at
                    // t=3.5 s, sees 3.5 s and also re-enables. With no load time recorded, it
                    // re-enables unless an edit marked the button again.
                    new Task(() =>
                    {
                        // The task runs on a thread pool thread, so the three-second wait does not
                        // block the UI.
                        Task.Delay(3000).Wait();

                        bool set = true;
                        if (loadConfigTime != null)
                        {
                            var diff = DateTime.UtcNow - loadConfigTime;
                            // loadConfigTime was checked for null just above, so the lifted
                            // comparison reduces to the time test alone.
                            set = diff?.TotalMilliseconds > 3000;
                        }

                        if (set)
                        {
                            AllowUpdateConfigUnlessEdited(btnProg);
                        }
                    } ).Start();
                }
            }
        }

        /// <summary>
        /// Sends the whole control configuration. On firmware for which
        /// Helper.IsSupportedVersion(version, null) is false, it follows this with an apply command
        /// one second later, and Thread.Sleep pauses the calling UI thread for that second. The
        /// doubled braces in the format string are escapes, so the command text becomes
        /// modL("p_cmd_process", "{gfc: 1}").
        /// </summary>
        private void ProgramConfig()
        {
            Dictionary<string, string> config = GetControlConfig();

            OnSendData(this, config);

            if (!Helper.IsSupportedVersion(version, null))
            {
                Thread.Sleep(1000);
                string cmdApply = string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1");
                OnSendCommand(cmdApply);
            }

            OnLog("Device programmed!");

            // Clearing the mark here starts the three-second delayed re-enable of device
            // configuration updates.
            SetProgButton(false);

            // When a lock password is known, the device is locked again one second after
            // programming. The wait runs on a background task and LockDevice is invoked on the UI
            // thread, with empty flags when none are stored.
            new Task(() =>
            {
                if (localConfig.ContainsKey("lockPassword"))
                {
                    Thread.Sleep(1000);

                    Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate (object o)
                    {
                        LockDevice(localConfig["lockPassword"], localConfig.ContainsKey("lockFlags") ? localConfig["lockFlags"] : "");
                        return 0;
                    }), null);
                }
            }).Start();
        }

        /// <summary>
        /// A locked device is unlocked first when its lock password is known. The task invokes
        /// UnlockDevice on the UI thread, waits one second off the UI thread, then invokes
        /// ProgramConfig, which relocks afterwards. Without a stored password, programming goes
        /// ahead directly.
        /// </summary>
        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            if (isDeviceLocked && localConfig.ContainsKey("lockPassword"))
            {
                new Task(() =>
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate (object o)
                    {
                        UnlockDevice(localConfig["lockPassword"], false);
                        return 0;
                    }), null);

                    Thread.Sleep(1000);

                    Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate (object o)
                    {
                        ProgramConfig();
                        return 0;
                    }), null);
                }).Start();
            }
            else
            {
                ProgramConfig();
            }
        }

        private void btnPass_Click(object sender, RoutedEventArgs e)
        {
            ShowPasswordChange();
        }

        private void btnTestRelay1On_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnTestRelay1Off_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Marks the configuration as edited only when the control has keyboard focus, so values
        /// that OnConfigInternal writes into controls do not turn the Program button red. The event
        /// arguments are never read, which is why the password and selection handlers pass null.
        /// </summary>
        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (((Control)sender).IsKeyboardFocusWithin)
            {
                SetProgButton(true);
            }
        }

        private void All_PasswordChanged(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void All_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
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

        /// <summary>
        /// Appends a timestamped line to the log box, splitting long messages and trimming old
        /// text. A message over 120 characters is cut at 120 and the rest is logged recursively, so
        /// 250 characters become lines of 120, 120 and 10, each with its own timestamp.
        /// </summary>
        public override void OnLog(string log)
        {
            string nextLog = null;
            int logMaxSize = 120;
            if (log.Length > logMaxSize)
            { 
                nextLog = log.Substring(logMaxSize);
                log = log.Substring(0, logMaxSize);
            }

            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");

            // The box holds up to 51,200 characters, or 102,400 while the user has text selected.
            // Past the limit only the newest four fifths of it remain: at 51,300 characters start
            // is 51,300 - 40,960 = 10,340, and those first 10,340 characters are removed.
            int size = 51200;
            if (tbLog.SelectionLength > 0)
            {
                size *= 2;
            }
            if (tbLog.Text.Length > size)
            {
                int start = tbLog.Text.Length - (size / 5 * 4);
                var text = tbLog.Text.Remove(0, start);

                tbLog.Clear();
                tbLog.AppendText(text);
            }

            // Auto-scroll is skipped while text is selected, so the view does not jump away from
            // the selection.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }

            if (nextLog != null)
            {
                OnLog(nextLog);
            }
        }

        /// <summary>
        /// Applies a partial status dictionary. Each section runs only when its key is present, so
        /// missing keys leave controls and cached values as they were. Values that later handlers
        /// or later status updates need are copied into localStatus.
        /// </summary>
        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            // dpwd=1 means the password was accepted. Any other value, including an unparsable
            // one, disables every settings panel and the open, save, password and program buttons.
            // The password box is cleared and focused only when the entry panel was hidden before
            // this status, so repeated rejections do not wipe what the user is typing.
            if (status.ContainsKey("dpwd"))
            {
                int v;
                int.TryParse(status["dpwd"], out v);
                isDevicePasswordOK = v == 1;

                bool showDevicePassword = false;
                if (!isDevicePasswordOK && tblPassword.Visibility == Visibility.Hidden)
                {
                    showDevicePassword = true;
                }

                tblMs1Settings.IsEnabled = isDevicePasswordOK;
                tblMs2Settings.IsEnabled = isDevicePasswordOK;
                tblSerialSettings.IsEnabled = isDevicePasswordOK;
                tblModemSettings.IsEnabled = isDevicePasswordOK;
                tblModemSettings2.IsEnabled = isDevicePasswordOK;
                tblCommEventCodes.IsEnabled = isDevicePasswordOK;
                tblMqttSettings.IsEnabled = isDevicePasswordOK;
                tblCommInput1Settings.IsEnabled = isDevicePasswordOK;
                tblCommInput2Settings.IsEnabled = isDevicePasswordOK;
                tblCommInput3Settings.IsEnabled = isDevicePasswordOK;
                tblCommInput4Settings.IsEnabled = isDevicePasswordOK;

                tblPassword.Visibility = isDevicePasswordOK ? Visibility.Hidden : Visibility.Visible;
                btnOpen.IsEnabled = isDevicePasswordOK;
                btnSave.IsEnabled = isDevicePasswordOK;
                btnPass.IsEnabled = isDevicePasswordOK;
                btnProg.IsEnabled = isDevicePasswordOK;

                if (showDevicePassword)
                {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            // lpwd=1 marks the device as locked. The lock button follows IsAllowLockButtonEnable,
            // which btnLock_Click clears while its dialog is open, and the lock image is reloaded
            // only when the state changes.
            if (status.ContainsKey("lpwd"))
            {
                int v;
                int.TryParse(status["lpwd"], out v);
                bool oldLock = isDeviceLocked;
                isDeviceLocked = v == 1;

                btnLock.IsEnabled = IsAllowLockButtonEnable;

                if (oldLock != isDeviceLocked)
                {
                    Helper.SetImageFromResource(imgLock, isDeviceLocked ? "padlock_unlocked.png" : "padlock.png");
                }

                // A pending Helper.unlockPassword is consumed by the first status that carries
                // lpwd. It is used to unlock only if the device is locked, and it is cleared in
                // either case.
                if (Helper.unlockPassword != null)
                {
                    if (isDeviceLocked)
                    {
                        UnlockDevice(Helper.unlockPassword, false);
                    }
                    Helper.unlockPassword = null;
                }
            }

            UpdateStatusControl(tbAutoApn, status, "autoApn");
            UpdateStatusControl(tbAutoApn2, status, "autoApn2");

            // simIdx stays -1 when missing or unparsable, which hides every SIM icon below.
            int simIdx = -1;
            if (status.ContainsKey("simIdx"))
            {
                int.TryParse(status["simIdx"], out simIdx);
            }

            // The primary data connection arrives either as dconn in the form "state;name" or as
            // separate dconnp and mobOp keys. For example, dconn="2;NetA" gives state 2 and the
            // name NetA. A dconn value without a semicolon leaves the state at -1, and the
            // connection text is not updated.
            int dconnState = -1;
            string dconnName = null;
            if (status.ContainsKey("dconn"))
            {
                string dconn = status["dconn"];
                var dconnArr = dconn.Split(';');
                if (dconnArr.Length >= 2)
                {
                    int.TryParse(dconnArr[0], out dconnState);
                    dconnName = dconnArr[1];
                    localStatus["dconn"] = status["dconn"];
               }
            }
            else
            {
                if (status.ContainsKey("dconnp"))
                {
                    int.TryParse(status["dconnp"], out dconnState);
                }
                if (status.ContainsKey("mobOp"))
                {
                    dconnName = status["mobOp"];
                }
            }
            // State 1 shows the translated connecting text. State 2 shows dtype, or without it a
            // generation label chosen by product checks. Any other non-negative state, or a
            // product that matches none of the checks, shows "-". The operator name follows after
            // a space, and an empty name leaves only the label.
            if (dconnState >= 0)
            {
                string dconnP = "-";
                string dconnOp = "";

                if (dconnName != null)
                {
                    if (dconnName.Length > 0)
                    {
                        dconnOp = dconnName;
                    }

                    localStatus["modOp"] = dconnName;
                }

                if (dconnState == 1)
                {
                    dconnP = Translate.GetValue("statusDconnConnecting");
                }
                else if (dconnState == 2)
                {
                    if (status.ContainsKey("dtype"))
                    {
                        dconnP = status["dtype"];
                    }
                    else
                    {
                        if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product))
                        {
                            dconnP = "2G";
                        }
                        else if (Helper.isProductSingularW3G(product))
                        {
                            dconnP = "3G";
                        }
                        else if (Helper.isProductSingularW4G(product))
                        {
                            dconnP = "4G";
                        }
                    }
                }

                // The state is cached so that a signal value arriving in this status or a later
                // one is shown only while the connection is in state 2.
                localStatus["dconnp"] = dconnState.ToString();
                tbDataConnection.Text = dconnP + " " + dconnOp;
            }
            // psig is turned into a percentage with integer division by 31, so 31 gives 100% and
            // 15 gives 1500/31 = 48%. While the cached connection state is not 2, the text shows
            // "-" instead.
            if (status.ContainsKey("psig"))
            {
                int t;
                if (int.TryParse(status["psig"], out t))
                {
                    var dconnP = 0;
                    if (localStatus.ContainsKey("dconnp"))
                    {
                        int.TryParse(localStatus["dconnp"], out dconnP);
                    }

                    if (dconnP == 2)
                    {
                        tbGSMSignal.Text = string.Format("{0}%", (t * 100) / 31);
                    }
                    else
                    {
                        tbGSMSignal.Text = "-";
                    }

                    localStatus["psig"] = status["psig"];
                }
            }

            // Second SIM: parsed and displayed the same way as the primary connection, using the
            // keys dconn2, dconnp2, mobOp2 and dtype2.
            int dconn2State = -1;
            string dconn2Name = null;
            if (status.ContainsKey("dconn2"))
            {
                string dconn2 = status["dconn2"];
                var dconn2Arr = dconn2.Split(';');
                if (dconn2Arr.Length >= 2)
                {
                    int.TryParse(dconn2Arr[0], out dconn2State);
                    dconn2Name = dconn2Arr[1];
                    localStatus["dconn2"] = status["dconn2"];
                }
            }
            else
            {
                if (status.ContainsKey("dconnp2"))
                {
                    int.TryParse(status["dconnp2"], out dconn2State);
                }
                if (status.ContainsKey("mobOp2"))
                {
                    dconn2Name = status["mobOp2"];
                }
            }
            if (dconn2State >= 0)
            {
                string dconn2P = "-";
                string dconn2Op = "";

                if (dconn2Name != null)
                {
                    if (dconn2Name.Length > 0)
                    {
                        dconn2Op = dconn2Name;
                    }

                    localStatus["modOp2"] = dconn2Name;
                }

                if (dconn2State == 1)
                {
                    dconn2P = Translate.GetValue("statusDconnConnecting");
                }
                else if (dconn2State == 2)
                {
                    if (status.ContainsKey("dtype2"))
                    {
                        dconn2P = status["dtype2"];
                    }
                    else
                    {
                        if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product))
                        {
                            dconn2P = "2G";
                        }
                        else if (Helper.isProductSingularW3G(product))
                        {
                            dconn2P = "3G";
                        }
                        else if (Helper.isProductSingularW4G(product))
                        {
                            dconn2P = "4G";
                        }
                    }
                }

                localStatus["dconnp2"] = dconn2State.ToString();
                tbDataConnection2.Text = dconn2P + " " + dconn2Op;
            }

            // SIM icons appear only when both connections are in state 2 and simIdx is known.
            // simIdx 0 shows SIM 1 active and SIM 2 in flight mode, 1 shows the reverse, and any
            // other non-negative value shows both in flight mode. Both states come from this
            // status only, so a status without the connection keys hides all four icons.
            if (dconnState == 2 && dconn2State == 2 && simIdx >= 0)
            {
                iconSim1Active.Visibility = simIdx == 0 ? Visibility.Visible : Visibility.Collapsed;
                iconSim1FlightMode.Visibility = simIdx != 0 ? Visibility.Visible : Visibility.Collapsed;
                iconSim2Active.Visibility = simIdx == 1 ? Visibility.Visible : Visibility.Collapsed;
                iconSim2FlightMode.Visibility = simIdx != 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                iconSim1Active.Visibility = Visibility.Collapsed;
                iconSim1FlightMode.Visibility = Visibility.Collapsed;
                iconSim2Active.Visibility = Visibility.Collapsed;
                iconSim2FlightMode.Visibility = Visibility.Collapsed;
            }

            // Same scaling as for the primary SIM, gated by the cached dconnp2 state.
            if (status.ContainsKey("psig2"))
            {
                int t;
                if (int.TryParse(status["psig2"], out t))
                {
                    var dconnP = 0;
                    if (localStatus.ContainsKey("dconnp2"))
                    {
                        int.TryParse(localStatus["dconnp2"], out dconnP);
                    }

                    if (dconnP == 2)
                    {
                        tbGSMSignal2.Text = string.Format("{0}%", (t * 100) / 31);
                    }
                    else
                    {
                        tbGSMSignal2.Text = "-";
                    }

                    localStatus["psig2"] = status["psig2"];
                }
            }
            // ethConn 2 binds the connected text, 1 the waiting-for-IP text, and any other number
            // the disconnected text.
            if (status.ContainsKey("ethConn"))
            {
                int t;
                if (int.TryParse(status["ethConn"], out t))
                {
                    tbEthernetConnection.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(t == 2 ? "statusConnected" : (t == 1 ? "statusWaitingForIP" : "statusDisconnected")));
                    localStatus["ethConn"] = status["ethConn"];
                }
            }

            UpdateStatusControl(tbMS1, status, "ms1");
            UpdateStatusControl(tbMS2, status, "ms2");

            // evsrc 0 shows tip/ring and any other value shows serial. Unlike the other status
            // values, evsrc is cached in localConfig, where btnEventSource_MouseLeftButtonDown
            // reads it to pre-fill its dialog.
            if (status.ContainsKey("evsrc"))
            {
                int t;
                if (int.TryParse(status["evsrc"], out t))
                {
                    tbEventSource.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(t == 0 ? "statusTipRing" : "statusSerial"));
                    localConfig["evsrc"] = status["evsrc"];
                }
            }

            // hook 0 shows on-hook and any other number shows off-hook.
            if (status.ContainsKey("hook"))
            {
                int t;
                if (int.TryParse(status["hook"], out t))
                {
                    tbLineState.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(t == 0 ? "statusONHOOK" : "statusOFFHOOK"));
                    localStatus["hook"] = status["hook"];
                }
            }

            // Inputs i1 to i4, and relays r1 and r2 below, are matched to icons and names by array
            // position. A value of 0 shows the inactive LED with white text, and any other number
            // shows the active LED with black text. The relay states cached here decide what
            // btnRelay_Click sends.
            Image[] iIcon = new Image[] { imgIn1, imgIn2, imgIn3, imgIn4 };
            TextBlock[] iName = new TextBlock[] { tbIn1, tbIn2, tbIn3, tbIn4 };
            for (int x = 0; x < iIcon.Length; x++)
            {
                string iStr = string.Format("i{0}", x + 1);
                if (status.ContainsKey(iStr))
                {
                    int t;
                    if (int.TryParse(status[iStr], out t))
                    {
                        Helper.SetImageFromResource(iIcon[x], t == 0 ? "io_led_inactive.png" : "io_led_active.png");

                        iName[x].Foreground = t == 0 ? Brushes.White : Brushes.Black;
                        iName[x].SetBinding(TextBlock.ToolTipProperty, Translate.GetBindingValue(t == 0 ? "statusINACTIVE" : "statusACTIVE"));

                        localStatus[iStr] = status[iStr];
                    }
                }
            }

            Image[] oIcon = new Image[] { imgOut1, imgOut2 };
            TextBlock[] oName = new TextBlock[] { tbOut1, tbOut2 };
            for (int x = 0; x < oIcon.Length; x++)
            {
                string oStr = string.Format("r{0}", x + 1);
                if (status.ContainsKey(oStr))
                {
                    int t;
                    if (int.TryParse(status[oStr], out t))
                    {
                        Helper.SetImageFromResource(oIcon[x], t == 0 ? "io_led_inactive.png" : "io_led_active.png");

                        oName[x].Foreground = t == 0 ? Brushes.White : Brushes.Black;
                        oName[x].SetBinding(TextBlock.ToolTipProperty, Translate.GetBindingValue(t == 0 ? "statusINACTIVE" : "statusACTIVE"));

                        localStatus[oStr] = status[oStr];
                    }
                }
            }

            // batt is shown exactly as received with a V suffix; it is not parsed.
            if (status.ContainsKey("batt"))
            {
                tbVoltage.Text = string.Format("{0}V", status["batt"]);
                localStatus["batt"] = status["batt"];
            }
        }

        /// <summary>
        /// Writes a configuration dictionary into the controls key by key, mirroring
        /// GetControlConfig. It serves both device configuration coming through OnConfig and files
        /// loaded by btnOpen_Click.
        /// </summary>
        private void OnConfigInternal(Dictionary<string, string> config)
        {
            UpdateConfigControl(tbIP1, config, "ip1");
            UpdateConfigControl(tbPort1, config, "port1");
            UpdateConfigControl(cbProtocol1, config, "netproto1");
            UpdateConfigControl(tbSIAPrefix1, config, "siapre1");
            UpdateConfigControl(tbObjID1, config, "objid1");
            UpdateConfigControl(cbRepObjID1, config, "replace1", true);
            UpdateConfigControl(cbTestPeriod1, config, "ltp1", false, Helper.testPeriodLimits);
            UpdateConfigControl(tbNullTest1, config, "cidNull1");

            UpdateConfigControl(tbIP2, config, "ip2");
            UpdateConfigControl(tbPort2, config, "port2");
            UpdateConfigControl(cbProtocol2, config, "netproto2");
            UpdateConfigControl(tbSIAPrefix2, config, "siapre2");
            UpdateConfigControl(tbObjID2, config, "objid2");
            UpdateConfigControl(cbRepObjID2, config, "replace2", true);
            UpdateConfigControl(cbTestPeriod2, config, "ltp2", false, Helper.testPeriodLimits);
            UpdateConfigControl(tbNullTest2, config, "cidNull2");

            UpdateConfigControl(cbSerialBaudRate, config, "serBR", false, Helper.baudRateLimits);
            UpdateConfigControl(cbSerialDataBits, config, "serDB", false, Helper.dataBitLimits);
            UpdateConfigControl(cbSerialParity, config, "serPar", false, null, Helper.parityValues);
            UpdateConfigControl(cbSerialStopBit, config, "serSB", false, Helper.stopBitLimits);

            UpdateConfigControl(tbPINCode, config, "pin");
            UpdateConfigControl(cbAutoApnEn, config, "autoApnEN", true);
            UpdateConfigControl(tbGPRSAPN, config, "apn");
            UpdateConfigControl(tbAPNUser, config, "apnun");
            UpdateConfigControl(tbAPNPass, config, "apnpw");

            UpdateConfigControl(tbPINCode2, config, "pin2");
            UpdateConfigControl(cbAutoApnEn2, config, "autoApnEN2", true);
            UpdateConfigControl(tbGPRSAPN2, config, "apn2");
            UpdateConfigControl(tbAPNUser2, config, "apnun2");
            UpdateConfigControl(tbAPNPass2, config, "apnpw2");


            UpdateConfigControl(tbEthernetFailure, config, "cidEth");
            UpdateConfigControl(tbPhoneFailure, config, "cidMobNet");
            UpdateConfigControl(tbBatteryLow, config, "cidBatt");
            UpdateConfigControl(tbSetupChanged, config, "cidCfgc");
            UpdateConfigControl(tbRelayControlled, config, "cidRel");

            UpdateConfigControl(cbInput1Sensitivity, config, "i1s", false, Helper.inputSensitivityLimits);
            UpdateConfigControl(cbInput1ContactType, config, "i1t");
            UpdateConfigControl(tbInput1EventType, config, "i1ec");
            UpdateConfigControl(tbInput1EventPart, config, "i1p");
            UpdateConfigControl(tbInput1EventZone, config, "i1z");

            UpdateConfigControl(cbInput2Sensitivity, config, "i2s", false, Helper.inputSensitivityLimits);
            UpdateConfigControl(cbInput2ContactType, config, "i2t");
            UpdateConfigControl(tbInput2EventType, config, "i2ec");
            UpdateConfigControl(tbInput2EventPart, config, "i2p");
            UpdateConfigControl(tbInput2EventZone, config, "i2z");

            UpdateConfigControl(cbInput3Sensitivity, config, "i3s", false, Helper.inputSensitivityLimits);
            UpdateConfigControl(cbInput3ContactType, config, "i3t");
            UpdateConfigControl(tbInput3EventType, config, "i3ec");
            UpdateConfigControl(tbInput3EventPart, config, "i3p");
            UpdateConfigControl(tbInput3EventZone, config, "i3z");

            UpdateConfigControl(cbInput4Sensitivity, config, "i4s", false, Helper.inputSensitivityLimits);
            UpdateConfigControl(cbInput4ContactType, config, "i4t");
            UpdateConfigControl(tbInput4EventType, config, "i4ec");
            UpdateConfigControl(tbInput4EventPart, config, "i4p");
            UpdateConfigControl(tbInput4EventZone, config, "i4z");

            /*
             * Unused fields
             */
            UpdateConfigControl(null, config, "mobOpName");
            UpdateConfigControl(null, config, "mobOpTech");
            UpdateConfigControl(null, config, "mobModeSel");
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");

            // lockFlags and lockPassword are read from localConfig by ProgramConfig and
            // btnProg_Click; ethCType and ethIP are read from localConfig by
            // btnEthernetConnection_MouseLeftButtonDown.
            UpdateConfigControl(null, config, "lockFlags");
            UpdateConfigControl(null, config, "lockPassword");
            UpdateConfigControl(null, config, "ethCType");
            UpdateConfigControl(null, config, "ethIP");

            UpdateConfigControl(null, config, "o1st");
            UpdateConfigControl(null, config, "o2st");
            UpdateConfigControl(null, config, "o3st");
            UpdateConfigControl(null, config, "o4st");

            // Unlike GetControlConfig, this block also fills tbMqttUser from mqttUser.
            if (IsMqttSupport)
            {
                UpdateConfigControl(tbMqttServer, config, "mqttIP");
                UpdateConfigControl(tbMqttPort, config, "mqttPort");
                UpdateConfigControl(tbMqttKeepAlive, config, "mqttKA");
                UpdateConfigControl(tbMqttUser, config, "mqttUser");
                UpdateConfigControl(cbMqttHADiscovery, config, "mqttHADiscovery", true);
            }

            UpdateConfigControl(tbNtpServer, config, "ntpSrv");
            UpdateConfigControl(tbNtpTimezone, config, "ntpTZ");

            // Certificate file names arrive as Base64-encoded UTF-8 and are decoded into
            // localConfig for the MQTT dialog. An empty value stores an empty name, and a value
            // that is not valid Base64 makes Convert.FromBase64String throw.
            if (config.ContainsKey("mqttCaCrtFn"))
            {
                localConfig["mqttCaCrtFn"] = config["mqttCaCrtFn"].Length > 0 ? Encoding.UTF8.GetString(Convert.FromBase64String(config["mqttCaCrtFn"])) : "";
            }
            if (config.ContainsKey("mqttClientCrtFn"))
            {
                localConfig["mqttClientCrtFn"] = config["mqttClientCrtFn"].Length > 0 ? Encoding.UTF8.GetString(Convert.FromBase64String(config["mqttClientCrtFn"])) : "";
            }
            if (config.ContainsKey("mqttClientKeyFn"))
            {
                localConfig["mqttClientKeyFn"] = config["mqttClientKeyFn"].Length > 0 ? Encoding.UTF8.GetString(Convert.FromBase64String(config["mqttClientKeyFn"])) : "";
            }
        }

        /// <summary>
        /// Device configuration is ignored while IsAllowUpdateConfig is false, which keeps
        /// unprogrammed edits or a loaded file on screen. The flag is cleared during the update, so
        /// any SetProgButton(true) the update triggers changes only the button colour and does not
        /// block later updates.
        /// </summary>
        public override void OnConfig(Dictionary<string, string> config)
        {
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

        /// <summary>
        /// Opens the Wi-Fi dialog, whose own traffic goes out through OnSendData with its UDP flag
        /// while it runs. On OK the chosen slot is sent with 1-based keys: Idx 0 produces ap1 and
        /// pw1, plus mac1 only when a MAC was given. The field is cleared afterwards, which ends
        /// scan forwarding.
        /// </summary>
        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WifiSetupWindow.WifiConfig config = new WifiSetupWindow.WifiConfig();
            wifiSetupDialog = new WifiSetupWindow(config);
            wifiSetupDialog.SendDataEvent += (data, isUDP) => OnSendData(this, data, isUDP);

            if (wifiSetupDialog.ShowDialog() == true)
            {
                Dictionary<string, string> cfg = new Dictionary<string, string>();
                cfg[string.Format("ap{0}", config.Idx + 1)] = config.AccessPoint;
                cfg[string.Format("pw{0}", config.Idx + 1)] = config.Password;
                if (config.Mac != null)
                {
                    cfg[string.Format("mac{0}", config.Idx + 1)] = config.Mac;
                }

                OnSendData(this, cfg);
            }

            wifiSetupDialog = null;
        }

        /// <summary>
        /// Passes the current product and version, along with the dialog's update type and file, to
        /// OnFirmwareUpdateRequest; a cancelled dialog sends nothing.
        /// </summary>
        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FwUpdateSetupWindow.UpdateConfig config = new FwUpdateSetupWindow.UpdateConfig();
            FwUpdateSetupWindow dialog = new FwUpdateSetupWindow(config);

            if (dialog.ShowDialog() == true)
            {
                OnFirmwareUpdateRequest(this.product, this.version, config.UpdateType, config.Filename);
            }
        }

        /// <summary>
        /// Stores the typed password, flags it as set, hides the entry panel and clears the box.
        /// The enter button stays disabled until tbPassword_PasswordChanged sees new text.
        /// </summary>
        private void btnEnterPassword_Click(object sender, RoutedEventArgs e)
        {
            DevicePassword = tbPassword.Password;
            IsDevicePasswordSet = true;

            tblPassword.Visibility = Visibility.Hidden;
            tbPassword.Password = "";
            btnEnterPassword.IsEnabled = false;
        }

        /// <summary>
        /// Returns null when no Wi-Fi dialog is open.
        /// </summary>
        public override DateTime? GetWifiScanStartTime()
        {
            DateTime? r = null;
            if (wifiSetupDialog != null)
            {
                r = wifiSetupDialog.GetWifiScanStartTime();
            }
            return r;
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
            if (wifiSetupDialog != null)
            {
                wifiSetupDialog.ReportWifiScanResult(scanResult);
            }
        }

        /// <summary>
        /// Enables AT logging with cmd_ate=0, and shows the AT command block only when the firmware
        /// passes the v1.16.306 check.
        /// </summary>
        private void StartAtLog()
        {
            OnLog("Enable AT log");

            Dictionary<string, string> config = new Dictionary<string, string>();
            config["cmd_ate"] = "0";
            OnSendData(this, config);

            if (Helper.IsSupportedVersion(version, "v1.16.306"))
            {
                gridAtBlock.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Each command is created on first access and cached, so every binding gets the same
        /// instance.
        /// </summary>
        private System.Windows.Input.ICommand startAtLogCommand;
        public System.Windows.Input.ICommand StartAtLogCommand
        {
            get
            {
                if (startAtLogCommand == null) startAtLogCommand = new Helper.SimpleDelegateCommand((x) => StartAtLog()); return startAtLogCommand;
            }
        }


        /// <summary>
        /// The phone setup button appears only when the device password was accepted and the
        /// firmware passes the v1.15.284 check; otherwise it is collapsed again.
        /// </summary>
        private void EnablePhoneSetup()
        {
            btnDataConnection.Visibility = (isDevicePasswordOK && Helper.IsSupportedVersion(version, "v1.15.284")) ? Visibility.Visible : Visibility.Collapsed;
        }

        private System.Windows.Input.ICommand enablePhoneSetupCommand;
        public System.Windows.Input.ICommand EnablePhoneSetupCommand
        {
            get
            {
                if (enablePhoneSetupCommand == null) enablePhoneSetupCommand = new Helper.SimpleDelegateCommand((x) => EnablePhoneSetup()); return enablePhoneSetupCommand;
            }
        }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            btnEnterPassword.IsEnabled = tbPassword.Password.Length > 0;
        }

        /// <summary>
        /// Return submits the password the same way the button does; the handler never reads its
        /// arguments, so null is passed.
        /// </summary>
        private void tbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                btnEnterPassword_Click(null, null);
            }
        }

        private void btnDataConnection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPhoneConfig();
        }


        /// <summary>
        /// The QR window receives the device ID exactly as displayed in tbDevID, together with the
        /// OEM code.
        /// </summary>
        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new QrCodeWindow(tbDevID.Text, oemCode);
            dialog.ShowDialog();
        }

        private void tbAT_GotFocus(object sender, RoutedEventArgs e)
        {
            tbAtHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Pause, continue and the PWRKEY impulse below are each sent as cmd_ate with a suffix
        /// after "0;".
        /// </summary>
        private void btnPhonePause_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Pause AT commands");

            Dictionary<string, string> config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;pause";
            OnSendData(this, config);
        }

        private void btnPhoneContinue_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Continue AT commands");

            Dictionary<string, string> config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;cont";
            OnSendData(this, config);
        }

        private void btnPhonePwrKey_Click(object sender, RoutedEventArgs e)
        {
            OnLog("PWRKEY impulse (3 seconds)");

            Dictionary<string, string> config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;pwrkey";
            OnSendData(this, config);
        }

        /// <summary>
        /// Sends the AT text as cmd_cat; an empty box sends nothing.
        /// </summary>
        private void StartAt()
        {
            string atCmd = tbAT.Text;
            if (atCmd.Length > 0)
            {
                OnLog("Send AT: " + atCmd);

                Dictionary<string, string> config = new Dictionary<string, string>();
                config["cmd_cat"] = atCmd;
                OnSendData(this, config);
            }
        }

        private System.Windows.Input.ICommand startAtCommand;
        public System.Windows.Input.ICommand StartAtCommand
        {
            get
            {
                if (startAtCommand == null) startAtCommand = new Helper.SimpleDelegateCommand((x) => StartAt()); return startAtCommand;
            }
        }

        private void btnPriority_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPriorityConfig2(true, false, true);
        }

        /// <summary>
        /// On firmware that passes the v1.16.339 check, the lock dialog opens to lock or unlock
        /// depending on the current state. IsAllowLockButtonEnable is false while the dialog is
        /// shown, so a status carrying lpwd cannot re-enable the button meanwhile. The button
        /// itself stays disabled until the next lpwd status after that.
        /// </summary>
        private void btnLock_Click(object sender, RoutedEventArgs e)
        {
            if (Helper.IsSupportedVersion(version, "v1.16.339"))
            {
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

        private void btnEthernetConnection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EthernetSetupWindow.EthernetConfig config = new EthernetSetupWindow.EthernetConfig();

            int cType = 0;
            if (localConfig.ContainsKey("ethCType"))
            {
                int.TryParse(localConfig["ethCType"], out cType);
                if (cType != 1)
                {
                    cType = 0;
                }
            }
            config.IpMode = cType;

            config.Ip = "";
            config.Gateway = "";
            config.SubnetMask = "";
            config.DNS1 = "";
            config.DNS2 = "";

            if (localConfig.ContainsKey("ethIP"))
            {
                var ip = localConfig["ethIP"].Split(';');
                if (ip.Length >= 1)
                {
                    config.Ip = ip[0];
                }
                if (ip.Length >= 2)
                {
                    config.Gateway = ip[1];
                }
                if (ip.Length >= 3)
                {
                    config.SubnetMask = ip[2];
                }
                if (ip.Length >= 4)
                {
                    config.DNS1 = ip[3];
                }
                if (ip.Length >= 5)
                {
                    config.DNS2 = ip[4];
                }
            }

            var dialog = new EthernetSetupWindow(config);

            // On OK both values are rebuilt in the same five-part form, cached in localConfig and
            // sent together in one dictionary.
            if (dialog.ShowDialog() == true)
            {
                localConfig["ethCType"] = string.Format("{0}", config.IpMode);
                localConfig["ethIP"] = string.Format("{0};{1};{2};{3};{4}", config.Ip, config.Gateway, config.SubnetMask, config.DNS1, config.DNS2);

                Dictionary<string, string> cfg = new Dictionary<string, string>();
                cfg["ethCType"] = localConfig["ethCType"];
                cfg["ethIP"] = localConfig["ethIP"];

                OnSendData(this, cfg);
            }
        }

        private void btnOutputSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowOutputSetupWindow(2, "1s");
        }

        /// <summary>
        /// Sends cmd_armctl with the button's index, 1 or 2.
        /// </summary>
        private void btnArm_Click(int idx)
        {
            Dictionary<string, string> config = new Dictionary<string, string>();
            config["cmd_armctl"] = string.Format("{0}", idx);
            OnSendData(this, config);
        }

        private void btnArm1_Click(object sender, RoutedEventArgs e)
        {
            btnArm_Click(1);
        }

        private void btnArm2_Click(object sender, RoutedEventArgs e)
        {
            btnArm_Click(2);
        }

        /// <summary>
        /// Pre-fills the MQTT dialog with the cached user and certificate names, using empty
        /// strings where none are cached. Certificate actions inside the dialog go through
        /// MqttSetupDialog_MqttCertificateProcess, which is detached once the dialog closes. On OK
        /// the user name is cached and shown, and user and password are sent as cmd_mqtta. Each is
        /// UTF-8 Base64 encoded before the two are joined by a semicolon, so a semicolon inside
        /// either cannot split the value.
        /// </summary>
        private void btnMqttSettings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MqttSetupWindow.MqttConfig config = new MqttSetupWindow.MqttConfig();
            config.Username = localConfig.ContainsKey("mqttUser") ? localConfig["mqttUser"] : "";
            config.CaCrtFilename = localConfig.ContainsKey("mqttCaCrtFn") ? localConfig["mqttCaCrtFn"] : "";
            config.ClientCrtFilename = localConfig.ContainsKey("mqttClientCrtFn") ? localConfig["mqttClientCrtFn"] : "";
            config.ClientKeyFilename = localConfig.ContainsKey("mqttClientKeyFn") ? localConfig["mqttClientKeyFn"] : "";

            var dialog = new MqttSetupWindow(config);
            dialog.MqttCertificateProcess += MqttSetupDialog_MqttCertificateProcess;
            if (dialog.ShowDialog() == true)
            {
                localConfig["mqttUser"] = config.Username;
                tbMqttUser.Text = config.Username;

                Dictionary<string, string> config2 = new Dictionary<string, string>();
                config2["cmd_mqtta"] = string.Format("{0};{1}", Convert.ToBase64String(Encoding.UTF8.GetBytes(config.Username)), Convert.ToBase64String(Encoding.UTF8.GetBytes(config.Password)));
                OnSendData(this, config2);
            }
            dialog.MqttCertificateProcess -= MqttSetupDialog_MqttCertificateProcess;
        }

        /// <summary>
        /// Handles certificate requests from the MQTT dialog and returns the stored file name, or
        /// null. "store" lets the user pick a file and streams it as
        /// caName;Base64(name);length;content. "delete" sends caName alone, and any other action
        /// sends nothing.
        /// </summary>
        private string MqttSetupDialog_MqttCertificateProcess(string action, string caName)
        {
            string fn = null;

            if (action.Equals("store"))
            {
                var dialog = new Microsoft.Win32.OpenFileDialog();
                if (dialog.ShowDialog() == true)
                {
                    string fileContent = System.IO.File.ReadAllText(dialog.FileName);
                    // The length is taken before CR and LF become two-character escape sequences,
                    // so it counts the file's own characters rather than the sent ones: text of A,
                    // CR, LF, B is 4 long but goes out as 6 characters.
                    int fileLen = fileContent.Length;
                    fileContent = fileContent.Replace("\r", "\\r").Replace("\n", "\\n");
                    fn = System.IO.Path.GetFileName(dialog.FileName);

                    Dictionary<string, string> config = new Dictionary<string, string>();
                    config["cmd_stream"] = string.Format("{0};{1};{2};{3}", caName, Convert.ToBase64String(Encoding.UTF8.GetBytes(fn)), fileLen, fileContent);
                    OnSendData(this, config);
                }

            }
            else if (action.Equals("delete"))
            {
                Dictionary<string, string> config = new Dictionary<string, string>();
                config["cmd_stream"] = caName;
                OnSendData(this, config);
            }

            return fn;
        }

        /// <summary>
        /// Pre-fills the event source dialog from the evsrc value that OnStatus cached, leaving the
        /// dialog's default when none is cached. On OK the new value is cached and sent as evsrc.
        /// </summary>
        private void btnEventSource_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EventSourceSetupWindow.EventSourceConfig config = new EventSourceSetupWindow.EventSourceConfig();

            if (localConfig.ContainsKey("evsrc"))
            {
                int evsrc;
                int.TryParse(localConfig["evsrc"], out evsrc);
                config.EvSrc = evsrc;
            }

            var dialog = new EventSourceSetupWindow(config);

            if (dialog.ShowDialog() == true)
            {
                localConfig["evsrc"] = string.Format("{0}", config.EvSrc);

                Dictionary<string, string> cfg = new Dictionary<string, string>();
                cfg["evsrc"] = localConfig["evsrc"];

                OnSendData(this, cfg);
            }
        }
    }
}
