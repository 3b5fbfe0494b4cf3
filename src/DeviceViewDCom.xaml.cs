/*
 * Provides the WPF view for one device type. Configuration moves as string key/value dictionaries.
 * GetControlConfig reads the controls into a dictionary that is sent through OnSendData or saved
 * to a .sdc file. OnConfigInternal writes a dictionary back into the controls, and OnStatus turns
 * live status messages into indicators. The fields localStatus and localConfig keep the last known
 * values between calls, for use by relay toggling, signal display, locking and the setup dialogs.
 * Editing a focused control turns the Prog button red and stops OnConfig from overwriting the
 * edits; programming clears it, and about three seconds later btnProg is passed to
 * AllowUpdateConfigUnlessEdited.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using Microsoft.Win32;

namespace CalvaVan
{
    public partial class DeviceViewDCom : DeviceViewAbstraction
    {
        /// <summary>
        /// Backing fields for the three ICommand properties; each is created on the first get and
        /// the same instance is returned afterwards.
        /// </summary>
        ICommand startAtLogCommand;
        ICommand enablePhoneSetupCommand;
        ICommand startAtCommand;

        /// <summary>
        /// Set only while the Wi-Fi dialog is shown modally, so GetWifiScanStartTime and
        /// ReportWifiScanResult can forward to it; null at all other times, so scan results that
        /// arrive then are dropped.
        /// </summary>
        WifiSetupWindow wifiSetupDialog = null;

        public DeviceViewDCom()
        {
            InitializeComponent();
            // While this is true, SetProgButton(true) clears IsAllowUpdateConfig; OnConfig turns
            // it off only while it fills the controls.
            IsAllowChangeUpdateConfigFlag = true;

            // The password-change button appears only when Helper.isSupportsPassword is set.
            btnPass.Visibility = Helper.isSupportsPassword ? Visibility.Visible : Visibility.Collapsed;

            // Hidden rather than Collapsed matters: OnStatus checks for exactly Hidden to tell
            // that the password prompt has just become necessary.
            tblPassword.Visibility = Visibility.Hidden;
            // Starts collapsed; only EnablePhoneSetup makes it visible, and only when its checks
            // pass.
            btnDataConnection.Visibility = Visibility.Collapsed;

            // Hands the named XAML elements to the base-class fields; UserControl_Loaded assigns
            // them again before FixOEM runs.
            _logoImage = logoImage;
            _tbType = tbType;
        }

        /// <summary>
        /// Fixed view size, in WPF device-independent units, reported to the base class.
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
        /// Adjusts the layout to the firmware version once the control is loaded; version is read
        /// here, so features that depend on it are decided at load time.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _logoImage = logoImage;
            _tbType = tbType;
            FixOEM();

            // Resets the button colour without starting the delayed task that re-enables config
            // updates.
            SetProgButton(false, false);

            // IsMqttSupport is set only here, and GetControlConfig and OnConfigInternal use it to
            // decide whether to include the MQTT keys.
            IsMqttSupport = Helper.IsSupportedVersion(version, "v2.0.500");
            if (!IsMqttSupport)
            {
                // The fourth column is set to Auto width so the collapsed MQTT panel takes no
                // room, the event-code panel loses its left offset, and the view height is reduced
                // with it.
                tblEventCodes.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Auto);
                tblMqttSettings.Visibility = Visibility.Collapsed;
                tblCommEventCodes.Margin = new Thickness(5, 0, 0, 0);

                this.Height -= 23;
            }

            // Output setup is offered only from v2.4.600, as decided by Helper.IsSupportedVersion.
            if (!Helper.IsSupportedVersion(version, "v2.4.600"))
            {
                btnOutputSetup.Visibility = Visibility.Collapsed;
            }

            // The warning matters because, in this mode, the reset button calls FactoryReset
            // instead of sending the plain reset command.
            if (Helper.isFactoryReset)
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Builds the configuration from the controls, one key per control, through the base helper
        /// UpdateConfigLocal. The keys must match those read back in OnConfigInternal. Some keys
        /// read there, such as mqttUser and the keys with no control, are not written here:
        /// mqttUser goes to the device only through the cmd_mqtta command of the MQTT dialog.
        /// </summary>
        Dictionary<string, string> GetControlConfig()
        {
            Dictionary<string, string> config = new Dictionary<string, string>();

            // First monitoring destination; the second block uses the same key names with suffix
            // 2, and the two blocks must be kept in step.
            UpdateConfigLocal(tbIP1, config, "ip1");
            UpdateConfigLocal(tbPort1, config, "port1");
            UpdateConfigLocal(cbProtocol1, config, "netproto1");
            UpdateConfigLocal(tbSIAPrefix1, config, "siapre1");
            UpdateConfigLocal(tbObjID1, config, "objid1");
            // The fourth argument is true for the replace-object-ID, auto-APN and HA-discovery
            // entries; where a fifth argument follows, it passes a Helper table used by
            // UpdateConfigLocal for that key.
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

            // Serial line settings: parity passes null for the limits table and supplies
            // Helper.parityValues as the value list instead.
            UpdateConfigLocal(cbSerialBaudRate, config, "serBR", false, Helper.baudRateLimits);
            UpdateConfigLocal(cbSerialDataBits, config, "serDB", false, Helper.dataBitLimits);
            UpdateConfigLocal(cbSerialParity, config, "serPar", false, null, Helper.parityValues);
            UpdateConfigLocal(cbSerialStopBit, config, "serSB", false, Helper.stopBitLimits);

            // Two modem/SIM blocks: the first uses unsuffixed keys (pin, apn, ...), the second the
            // same names ending in 2.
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

            // Event codes reported for failure conditions; each key begins with cid.
            UpdateConfigLocal(tbEthernetFailure, config, "cidEth");
            UpdateConfigLocal(tbPhoneFailure, config, "cidMobNet");
            UpdateConfigLocal(tbBatteryLow, config, "cidBatt");
            UpdateConfigLocal(tbSetupChanged, config, "cidCfgc");
            UpdateConfigLocal(tbRelayControlled, config, "cidRel");

            // Each of the four inputs has five keys i{n}s, i{n}t, i{n}ec, i{n}p and i{n}z; the
            // bare i{n} keys handled in OnStatus are live input states, not configuration.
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

            // Before UserControl_Loaded has run, IsMqttSupport holds whatever the base class gives
            // it, so this block depends on the view having loaded.
            if (IsMqttSupport)
            {
                UpdateConfigLocal(tbMqttServer, config, "mqttIP");
                UpdateConfigLocal(tbMqttPort, config, "mqttPort");
                UpdateConfigLocal(tbMqttKeepAlive, config, "mqttKA");
                UpdateConfigLocal(cbMqttHADiscovery, config, "mqttHADiscovery", true);
            }

            return config;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // With factory reset mode on, FactoryReset is called and no cmd_rst command is sent.
            if (Helper.isFactoryReset)
            {
                FactoryReset();
            }
            else
            {
                Dictionary<string, string> config = new Dictionary<string, string>();

                // A single-key message; the value "1" triggers the reset command on the device
                // side.
                config["cmd_rst"] = "1";

                OnSendData(this, config);
            }
        }

        /// <summary>
        /// Toggles relay idx from the last state the device reported. localStatus["r1"] = "1" sends
        /// cmd_o1 = "0". A missing or unparsable entry counts as 0, so the first press sends "1".
        /// Any nonzero state counts as on.
        /// </summary>
        void btnRelay_Click(int idx)
        {
            var suffix = string.Format("{0}", idx);

            int curState = 0;
            if (localStatus.ContainsKey("r" + suffix))
            {
                int.TryParse(localStatus["r" + suffix], out curState);
            }

            Dictionary<string, string> config = new Dictionary<string, string>();

            config["cmd_o" + suffix] = (curState == 0) ? "1" : "0";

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

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            // DefaultExt and Filter restrict the picker to .sdc files, the same format that
            // btnSave_Click writes.
            OpenFileDialog dlg = new OpenFileDialog
            {
                DefaultExt = ".sdc",
                Filter = "Device configuration (.sdc)|*.sdc"
            };

            if (dlg.ShowDialog() == true)
            {
                // The predicate accepts the file only if Helper.isNameDCom approves its stored
                // device type; a null result goes to the error message below.
                var config = LoadConfig(dlg.FileName, deviceType => Helper.isNameDCom(deviceType));
                if (config != null)
                {
                    // The loaded file name is kept in Helper.lastLoadedConfigFilename.
                    Helper.lastLoadedConfigFilename = dlg.FileName;

                    // Calls OnConfigInternal directly, so the IsAllowUpdateConfig check in
                    // OnConfig does not apply and a loaded file always fills the controls.
                    OnConfigInternal(config);
                    IsAllowChangeUpdateConfigFlag = true;
                    // loadConfigTime is read by the delayed task in SetProgButton, which stays
                    // idle if a file was loaded within the last 3 s. SetProgButton(true) marks the
                    // loaded values as not yet programmed.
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
            // Only keys that GetControlConfig produces are saved; values held only in localConfig,
            // such as lockPassword or ethIP, are not written to the file.
            var config = GetControlConfig();

            SaveFileDialog dlg = new SaveFileDialog
            {
                FileName = DeviceType,
                DefaultExt = ".sdc",
                Filter = "Device configuration (.sdc)|*.sdc"
            };

            if (dlg.ShowDialog() == true)
            {
                // The file records DeviceType so that btnOpen_Click can refuse files whose type
                // Helper.isNameDCom rejects.
                Helper.FileConfig configToSave = new Helper.FileConfig
                {
                    deviceType = DeviceType,
                    config = config
                };

                Helper.SaveConfig(dlg.FileName, configToSave);
            }
        }

        /// <summary>
        /// Red means the controls hold unprogrammed changes. Clearing it with isChangeFlag true
        /// starts a background task that waits 3 s and then, unless a file was loaded in the last 3
        /// s, hands btnProg to AllowUpdateConfigUnlessEdited.
        /// </summary>
        private void SetProgButton(bool isSet, bool isChangeFlag = true)
        {
            if (isSet)
            {
                btnProg.Background = System.Windows.Media.Brushes.Red;

                if (IsAllowChangeUpdateConfigFlag)
                {
                    // Stops OnConfig from overwriting the user's edits with the device's values
                    // until the delayed task re-enables updates.
                    IsAllowUpdateConfig = false;
                }
            }
            else
            {
                btnProg.ClearValue(BackgroundProperty);

                if (isChangeFlag)
                {
                    // StartNew runs the wait off the UI thread, so the 3 s sleep does not freeze
                    // the view.
                    new System.Threading.Tasks.TaskFactory().StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(3000);

                        bool allowChange = true;
                        // The earlier null check means the ?. result is never null here. Example:
                        // a file loaded 1 s before the check gives about 1000 ms, allowChange is
                        // false, and the freshly loaded values stay protected.
                        if (loadConfigTime != null)
                        {
                            allowChange = (DateTime.UtcNow - loadConfigTime)?.TotalMilliseconds > 3000;
                        }

                        if (allowChange)
                        {
                            AllowUpdateConfigUnlessEdited(btnProg);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Programming sequence: send the whole control config, then, for firmware where
        /// Helper.IsSupportedVersion(version, null) is false, send an extra command after 1 s. It
        /// then logs, clears the Prog button and, if localConfig holds lockPassword, locks the
        /// device again 1 s later.
        /// </summary>
        void ProgramConfig()
        {
            var config = GetControlConfig();
            OnSendData(this, config);

            if (!Helper.IsSupportedVersion(version, null))
            {
                // ProgramConfig runs on the UI thread, either called directly or through
                // Dispatcher.Invoke, so this sleep pauses the view for 1 s between the two sends.
                System.Threading.Thread.Sleep(1000);
                // In the format string, the doubled braces stand for literal braces, so the
                // command reads modL("p_cmd_process", "{gfc: 1}").
                string cmd = string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1");
                OnSendCommand(cmd);
            }

            OnLog("Device programmed!");
            // The default isChangeFlag of true starts the 3 s delayed re-enable in SetProgButton.
            SetProgButton(false);

            // The relock waits 1 s in the background and then runs LockDevice on the UI thread
            // through the Dispatcher; lockFlags falls back to an empty string when it is missing.
            new System.Threading.Tasks.TaskFactory().StartNew(() =>
            {
                if (localConfig.ContainsKey("lockPassword"))
                {
                    System.Threading.Thread.Sleep(1000);
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((o) =>
                    {
                        LockDevice(localConfig["lockPassword"], localConfig.ContainsKey("lockFlags") ? localConfig["lockFlags"] : "");
                        return null;
                    }), null);
                }
            });

        }

        /// <summary>
        /// A locked device with a known lockPassword is unlocked first, then programmed 1 s later,
        /// and ProgramConfig locks it again afterwards. Both steps go through Dispatcher.Invoke
        /// because the sleep between them runs on a pool thread.
        /// </summary>
        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            if (isDeviceLocked && localConfig.ContainsKey("lockPassword"))
            {
                new System.Threading.Tasks.TaskFactory().StartNew(() =>
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((o) =>
                    {
                        UnlockDevice(localConfig["lockPassword"]);
                        return null;
                    }), null);

                    System.Threading.Thread.Sleep(1000);
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((o) =>
                    {
                        ProgramConfig();
                        return null;
                    }), null);
                });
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
        /// Shared change handler: a change made while the control lacks keyboard focus does not
        /// mark the config as pending, so values written by OnConfigInternal into unfocused
        /// controls leave the button alone.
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
            // Only sender is read by All_TextChanged, so passing null for the event arguments is
            // enough.
            All_TextChanged(sender, null);
        }

        private void All_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void btnEN_Click(object sender, RoutedEventArgs e)
        {
            // Each language button passes its two-letter code to the base class OnChangeLanguage.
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
        /// Appends a time-stamped log line. Messages over 120 characters are split, and the rest is
        /// logged by a recursive call. A 300-character message becomes lines of 120, 120 and 60
        /// characters, each with its own timestamp.
        /// </summary>
        public override void OnLog(string log)
        {
            string restLog = null;
            int splitLength = 120;
            if (log.Length > splitLength)
            {
                restLog = log.Substring(splitLength);
                log = log.Substring(0, splitLength);
            }

            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");

            // While the user has text selected, the limit doubles to 100 KiB so the selection is
            // less likely to be cut away.
            int maxLogSize = 50 * 1024;
            if (tbLog.SelectionLength > 0)
            {
                maxLogSize *= 2;
            }
            if (tbLog.Text.Length > maxLogSize)
            {
                // Keeps the last four fifths of the limit. At 51200 the kept part is 51200/5*4 =
                // 40960 characters, so a 52000-character log drops its first 11040. The cut can
                // start in the middle of a line.
                int index = tbLog.Text.Length - maxLogSize / 5 * 4;
                string nextCutLog = tbLog.Text.Remove(0, index);
                tbLog.Clear();
                tbLog.AppendText(nextCutLog);
            }

            // Auto-scroll happens only when nothing is selected, so reading or copying a selection
            // is not interrupted.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }

            if (restLog != null)
            {
                OnLog(restLog);
            }
        }

        /// <summary>
        /// Applies one status message. Only keys present in this message change the view; the
        /// others keep their previous display. Many values are copied into localStatus, where later
        /// messages and button handlers read them.
        /// </summary>
        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            // dpwd "1" means the entered password was accepted. Any other value, including an
            // unparsable one that TryParse turns into 0, disables every settings panel and the
            // file and program buttons.
            if (status.ContainsKey("dpwd"))
            {
                int dpwd;
                int.TryParse(status["dpwd"], out dpwd);
                isDevicePasswordOK = (dpwd == 1);

                // Clears the stored password and focuses the box only when the prompt goes from
                // hidden to shown; after that the prompt is Visible, so later status messages with
                // dpwd 0 do not clear it again.
                bool clearPassword = false;
                if (!isDevicePasswordOK && tblPassword.Visibility == Visibility.Hidden)
                {
                    clearPassword = true;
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

                if (clearPassword)
                {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            // lpwd "1" marks the device as locked. The lock button's enabled state follows
            // IsAllowLockButtonEnable, and the padlock image is reloaded only when the lock state
            // changes.
            if (status.ContainsKey("lpwd"))
            {
                int lpwd;
                int.TryParse(status["lpwd"], out lpwd);

                var oldState = isDeviceLocked;
                isDeviceLocked = (lpwd == 1);

                btnLock.IsEnabled = IsAllowLockButtonEnable;
                if (oldState != isDeviceLocked)
                {
                    Helper.SetImageFromResource(imgLock, isDeviceLocked ? "padlock_unlocked.png" : "padlock.png");
                }

                // Helper.unlockPassword is used at most once: it unlocks the device if it is
                // locked and is then cleared either way.
                if (Helper.unlockPassword != null)
                {
                    if (isDeviceLocked)
                    {
                        UnlockDevice(Helper.unlockPassword);
                    }

                    Helper.unlockPassword = null;
                }
            }

            UpdateStatusControl(tbAutoApn, status, "autoApn");
            UpdateStatusControl(tbAutoApn2, status, "autoApn2");

            // simIdx stays -1 when absent, which hides all SIM icons below.
            int simIdx = -1;
            if (status.ContainsKey("simIdx"))
            {
                int.TryParse(status["simIdx"], out simIdx);
            }

            int dataConnState = -1;
            string mobOp = null;
            if (status.ContainsKey("dconn"))
            {
                // The combined form is "state;operator", e.g. "2;OperatorName". With fewer than
                // two fields it is ignored, dataConnState stays -1 and the data connection text is
                // left unchanged.
                var values = status["dconn"].Split(';');
                if (values.Length >= 2)
                {
                    int.TryParse(values[0], out dataConnState);
                    mobOp = values[1];
                    localStatus["dconn"] = status["dconn"];
                }
            }
            else
            {
                // When there is no combined dconn key, the state and operator come from the
                // separate dconnp and mobOp keys.
                if (status.ContainsKey("dconnp"))
                {
                    int.TryParse(status["dconnp"], out dataConnState);
                }
                if (status.ContainsKey("mobOp"))
                {
                    mobOp = status["mobOp"];
                }
            }

            // A negative state means no key gave a value, and the display is left as it was. An
            // unparsable number still becomes 0 through TryParse, which shows "-".
            if (dataConnState >= 0)
            {
                string dataTypeText = "-";
                string operatorText = "";

                // An empty operator name is still stored as modOp but not displayed.
                if (mobOp != null)
                {
                    if (mobOp.Length > 0)
                    {
                        operatorText = mobOp;
                    }
                    localStatus["modOp"] = mobOp;
                }

                // State 1 shows the translated "connecting" text. State 2 shows dtype if the
                // message has it, otherwise a generation derived from the product. Example:
                // "2;OperatorName" on a product that Helper.isProductSingularW4G accepts, with no
                // dtype, shows "4G OperatorName".
                if (dataConnState == 1)
                {
                    dataTypeText = Translate.GetValue("statusDconnConnecting");
                }
                else if (dataConnState == 2)
                {
                    if (status.ContainsKey("dtype"))
                    {
                        dataTypeText = status["dtype"];
                    }
                    else
                    {
                        if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product))
                        {
                            dataTypeText = "2G";
                        }
                        else if (Helper.isProductSingularW3G(product))
                        {
                            dataTypeText = "3G";
                        }
                        else if (Helper.isProductSingularW4G(product))
                        {
                            dataTypeText = "4G";
                        }
                    }
                }
                // The state is stored so that a psig value can be judged against it, including a
                // psig that arrives in a later message.
                localStatus["dconnp"] = dataConnState.ToString();
                tbDataConnection.Text = dataTypeText + " " + operatorText;
            }

            if (status.ContainsKey("psig"))
            {
                int signal;
                if (int.TryParse(status["psig"], out signal))
                {
                    int dconnp = 0;
                    if (localStatus.ContainsKey("dconnp"))
                    {
                        int.TryParse(localStatus["dconnp"], out dconnp);
                    }

                    // Reads the state from localStatus, which the block above may just have
                    // updated from this same message; with no stored state the signal shows "-".
                    if (dconnp == 2)
                    {
                        // Scales a 0–31 reading to percent with integer division: 31 gives 100%,
                        // 15 gives 1500/31 = 48%.
                        tbGSMSignal.Text = string.Format("{0}%", signal * 100 / 31);
                    }
                    else
                    {
                        tbGSMSignal.Text = "-";
                    }
                    localStatus["psig"] = status["psig"];
                }
            }

            // The second modem repeats the same logic with keys dconn2, dconnp2, mobOp2, dtype2
            // and psig2, storing into modOp2 and dconnp2.
            int dataConnState2 = -1;
            string mobOp2 = null;
            if (status.ContainsKey("dconn2"))
            {
                var values = status["dconn2"].Split(';');
                if (values.Length >= 2)
                {
                    int.TryParse(values[0], out dataConnState2);
                    mobOp2 = values[1];
                    localStatus["dconn2"] = status["dconn2"];
                }
            }
            else
            {
                if (status.ContainsKey("dconnp2"))
                {
                    int.TryParse(status["dconnp2"], out dataConnState2);
                }
                if (status.ContainsKey("mobOp2"))
                {
                    mobOp2 = status["mobOp2"];
                }
            }

            if (dataConnState2 >= 0)
            {
                string dataTypeText2 = "-";
                string operatorText2 = "";

                if (mobOp2 != null)
                {
                    if (mobOp2.Length > 0)
                    {
                        operatorText2 = mobOp2;
                    }
                    localStatus["modOp2"] = mobOp2;
                }

                if (dataConnState2 == 1)
                {
                    dataTypeText2 = Translate.GetValue("statusDconnConnecting");
                }
                else if (dataConnState2 == 2)
                {
                    if (status.ContainsKey("dtype2"))
                    {
                        dataTypeText2 = status["dtype2"];
                    }
                    else
                    {
                        if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product))
                        {
                            dataTypeText2 = "2G";
                        }
                        else if (Helper.isProductSingularW3G(product))
                        {
                            dataTypeText2 = "3G";
                        }
                        else if (Helper.isProductSingularW4G(product))
                        {
                            dataTypeText2 = "4G";
                        }
                    }
                }
                localStatus["dconnp2"] = dataConnState2.ToString();
                tbDataConnection2.Text = dataTypeText2 + " " + operatorText2;
            }

            // SIM icons appear only when this message reports both connections in state 2 and a
            // simIdx. simIdx 0 marks SIM 1 active and SIM 2 in flight mode; 1 does the reverse;
            // any other non-negative value shows both in flight mode. Otherwise every icon
            // collapses.
            if ((dataConnState == 2) && (dataConnState2 == 2) && (simIdx >= 0))
            {
                iconSim1Active.Visibility = (simIdx == 0) ? Visibility.Visible : Visibility.Collapsed;
                iconSim1FlightMode.Visibility = (simIdx != 0) ? Visibility.Visible : Visibility.Collapsed;
                iconSim2Active.Visibility = (simIdx == 1) ? Visibility.Visible : Visibility.Collapsed;
                iconSim2FlightMode.Visibility = (simIdx != 1) ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                iconSim1Active.Visibility = Visibility.Collapsed;
                iconSim1FlightMode.Visibility = Visibility.Collapsed;
                iconSim2Active.Visibility = Visibility.Collapsed;
                iconSim2FlightMode.Visibility = Visibility.Collapsed;
            }

            if (status.ContainsKey("psig2"))
            {
                int signal;
                if (int.TryParse(status["psig2"], out signal))
                {
                    int dconnp2 = 0;
                    if (localStatus.ContainsKey("dconnp2"))
                    {
                        int.TryParse(localStatus["dconnp2"], out dconnp2);
                    }

                    if (dconnp2 == 2)
                    {
                        tbGSMSignal2.Text = string.Format("{0}%", signal * 100 / 31);
                    }
                    else
                    {
                        tbGSMSignal2.Text = "-";
                    }
                    localStatus["psig2"] = status["psig2"];
                }
            }

            if (status.ContainsKey("ethConn"))
            {
                int ethConn;
                if (int.TryParse(status["ethConn"], out ethConn))
                {
                    // 2 means connected, 1 waiting for an IP address, and anything else
                    // disconnected. The text is bound through Translate.GetBindingValue rather
                    // than set as a plain string.
                    tbEthernetConnection.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue((ethConn == 2) ? "statusConnected" : ((ethConn == 1) ? "statusWaitingForIP" : "statusDisconnected")));
                    localStatus["ethConn"] = status["ethConn"];
                }
            }

            UpdateStatusControl(tbMS1, status, "ms1");
            UpdateStatusControl(tbMS2, status, "ms2");

            if (status.ContainsKey("evsrc"))
            {
                int evsrc;
                if (int.TryParse(status["evsrc"], out evsrc))
                {
                    tbEventSource.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(evsrc == 0 ? "statusTipRing" : "statusSerial"));
                    // The event source is stored in localConfig, not localStatus, so the event
                    // source dialog opens with the device's current choice.
                    localConfig["evsrc"] = status["evsrc"];
                }
            }

            if (status.ContainsKey("hook"))
            {
                int hook;
                if (int.TryParse(status["hook"], out hook))
                {
                    // hook 0 shows on-hook, and any other number shows off-hook.
                    tbLineState.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(hook == 0 ? "statusONHOOK" : "statusOFFHOOK"));
                    localStatus["hook"] = status["hook"];
                }
            }

            // Live states of inputs i1–i4. A nonzero value shows the active LED with black text,
            // zero the inactive LED with white text, and the tooltip carries the translated state.
            Image[] imgIns = new Image[] { imgIn1, imgIn2, imgIn3, imgIn4 };
            TextBlock[] tbIns = new TextBlock[] { tbIn1, tbIn2, tbIn3, tbIn4 };

            for (int idx = 0; idx < imgIns.Length; idx++)
            {
                string key = string.Format("i{0}", idx + 1);
                if (status.ContainsKey(key))
                {
                    int i;
                    if (int.TryParse(status[key], out i))
                    {
                        Helper.SetImageFromResource(imgIns[idx], i != 0 ? "io_led_active.png" : "io_led_inactive.png");

                        tbIns[idx].Foreground = i != 0 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
                        tbIns[idx].SetBinding(ToolTipProperty, Translate.GetBindingValue(i != 0 ? "statusACTIVE" : "statusINACTIVE"));

                        localStatus[key] = status[key];
                    }
                }
            }

            // Relay states r1 and r2 are stored in localStatus, which btnRelay_Click reads to
            // choose the toggled value.
            Image[] imgOuts = new Image[] { imgOut1, imgOut2 };
            TextBlock[] tbOuts = new TextBlock[] { tbOut1, tbOut2 };

            for (int idx = 0; idx < imgOuts.Length; idx++)
            {
                string key = string.Format("r{0}", idx + 1);
                if (status.ContainsKey(key))
                {
                    int i;
                    if (int.TryParse(status[key], out i))
                    {
                        Helper.SetImageFromResource(imgOuts[idx], i != 0 ? "io_led_active.png" : "io_led_inactive.png");

                        tbOuts[idx].Foreground = i != 0 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
                        tbOuts[idx].SetBinding(ToolTipProperty, Translate.GetBindingValue(i != 0 ? "statusACTIVE" : "statusINACTIVE"));

                        localStatus[key] = status[key];
                    }
                }
            }

            if (status.ContainsKey("batt"))
            {
                // The battery value is shown exactly as received, followed by V.
                tbVoltage.Text = string.Format("{0}V", status["batt"]);
                localStatus["batt"] = status["batt"];
            }

        }

        /// <summary>
        /// Writes a configuration into the controls through the base helper UpdateConfigControl,
        /// using the same keys as GetControlConfig. Keys missing from the dictionary are left to
        /// that helper.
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

            // not on UI
            UpdateConfigControl(null, config, "mobOpName");
            UpdateConfigControl(null, config, "mobOpTech");
            UpdateConfigControl(null, config, "mobModeSel");
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");
            UpdateConfigControl(null, config, "lockFlags");
            UpdateConfigControl(null, config, "lockPassword");
            UpdateConfigControl(null, config, "ethCType");
            UpdateConfigControl(null, config, "ethIP");
            UpdateConfigControl(null, config, "o1st");
            UpdateConfigControl(null, config, "o2st");
            UpdateConfigControl(null, config, "o3st");
            UpdateConfigControl(null, config, "o4st");

            // mqttUser is shown here but never sent by GetControlConfig; it changes only through
            // the MQTT dialog.
            if (IsMqttSupport)
            {
                UpdateConfigControl(tbMqttServer, config, "mqttIP");
                UpdateConfigControl(tbMqttPort, config, "mqttPort");
                UpdateConfigControl(tbMqttKeepAlive, config, "mqttKA");
                UpdateConfigControl(tbMqttUser, config, "mqttUser");
                UpdateConfigControl(cbMqttHADiscovery, config, "mqttHADiscovery", true);
            }
        }

        /// <summary>
        /// Device-sent config is applied only while no local edits are pending. The flag is turned
        /// off while the controls are filled, so a SetProgButton(true) call made during that time
        /// cannot clear IsAllowUpdateConfig.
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

        /// <summary>
        /// This view does no periodic work when polled.
        /// </summary>
        public override void Poll()
        {
            // empty
        }

        /// <summary>
        /// Opens the Wi-Fi dialog and lets it send its own requests through OnSendData, with its
        /// UDP flag. On OK it sends the chosen slot as ap{n} and pw{n}, plus mac{n} when a MAC is
        /// set, where n = Idx + 1; Idx 0 writes ap1 and pw1.
        /// </summary>
        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var wifiConfig = new WifiSetupWindow.WifiConfig();

            wifiSetupDialog = new WifiSetupWindow(wifiConfig);
            wifiSetupDialog.SendDataEvent += (cfg, isUDP) => OnSendData(this, cfg, isUDP);

            if (wifiSetupDialog.ShowDialog() == true)
            {
                var wifiConfigToSave = new Dictionary<string, string>();

                wifiConfigToSave[string.Format("ap{0}", wifiConfig.Idx + 1)] = wifiConfig.AccessPoint;
                wifiConfigToSave[string.Format("pw{0}", wifiConfig.Idx + 1)] = wifiConfig.Password;
                if (wifiConfig.Mac != null)
                {
                    wifiConfigToSave[string.Format("mac{0}", wifiConfig.Idx + 1)] = wifiConfig.Mac;
                }

                OnSendData(this, wifiConfigToSave);
            }

            // Clearing the field ends the forwarding of scan results once the dialog has closed.
            wifiSetupDialog = null;
        }

        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FwUpdateSetupWindow.UpdateConfig fwUpdateConfig = new FwUpdateSetupWindow.UpdateConfig();
            FwUpdateSetupWindow dlg = new FwUpdateSetupWindow(fwUpdateConfig);
            
            if (dlg.ShowDialog() == true)
            {
                // Passes the device's product and version to the base class together with the
                // chosen update type and file.
                OnFirmwareUpdateRequest(product, version, fwUpdateConfig.UpdateType, fwUpdateConfig.Filename);
            }
        }

        private void btnEnterPassword_Click(object sender, RoutedEventArgs e)
        {
            // The password is kept for later requests and the prompt is hidden; OnStatus shows it
            // again if the device answers with dpwd other than 1.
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
            DateTime? ret = null;
            if (wifiSetupDialog != null)
            {
                ret = wifiSetupDialog.GetWifiScanStartTime();
            }

            return ret;
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
            if (wifiSetupDialog != null)
            {
                wifiSetupDialog.ReportWifiScanResult(scanResult);
            }
        }

        /// <summary>
        /// Sends cmd_ate "0" to start the AT log; the manual AT command block is shown only from
        /// v1.16.306. The pause, continue and PWRKEY buttons send the same key with a suffix after
        /// a semicolon.
        /// </summary>
        void StartAtLog()
        {
            OnLog("Enable AT log");
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic["cmd_ate"] = "0";
            OnSendData(this, dic);

            if (Helper.IsSupportedVersion(version, "v1.16.306"))
            {
                gridAtBlock.Visibility = Visibility.Visible;
            }
        }

        public ICommand StartAtLogCommand
        {
            get
            {
                // The ?? assignment builds the command once and caches it in the field.
                return startAtLogCommand = startAtLogCommand ?? new Helper.SimpleDelegateCommand(
                    x => StartAtLog());
            }
        }

        /// <summary>
        /// The data connection button is shown only when the device accepted the password and the
        /// firmware is at least v1.15.284; otherwise it is collapsed again.
        /// </summary>
        void EnablePhoneSetup()
        {
            if (isDevicePasswordOK && Helper.IsSupportedVersion(version, "v1.15.284"))
            {
                btnDataConnection.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                btnDataConnection.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public ICommand EnablePhoneSetupCommand
        {
            get
            {
                return enablePhoneSetupCommand = enablePhoneSetupCommand ?? new Helper.SimpleDelegateCommand(
                    x => EnablePhoneSetup());
            }
        }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Enter stays disabled until at least one character is typed.
            btnEnterPassword.IsEnabled = tbPassword.Password.Length > 0;
        }

        private void tbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return submits like the Enter button; the handler ignores both arguments, so
                // null is passed.
                btnEnterPassword_Click(null, null);
            }
        }

        private void btnDataConnection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPhoneConfig();
        }

        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            // The QR code uses the device ID exactly as tbDevID currently shows it, together with
            // oemCode.
            QrCodeWindow dlg = new QrCodeWindow(tbDevID.Text, oemCode);
            dlg.ShowDialog();
        }

        private void tbAT_GotFocus(object sender, RoutedEventArgs e)
        {
            // The hint is hidden the first time the AT box gets focus and is not brought back
            // here.
            tbAtHint.Visibility = Visibility.Collapsed;
        }

        private void btnPhonePause_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Pause AT commands");
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic["cmd_ate"] = "0;pause";
            OnSendData(this, dic);
        }

        private void btnPhoneContinue_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Continue AT commands");
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic["cmd_ate"] = "0;cont";
            OnSendData(this, dic);
        }

        private void btnPhonePwrKey_Click(object sender, RoutedEventArgs e)
        {
            OnLog("PWRKEY impulse (3 seconds)");
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic["cmd_ate"] = "0;pwrkey";
            OnSendData(this, dic);
        }

        /// <summary>
        /// Sends the AT box text as cmd_cat; an empty box sends nothing and logs nothing.
        /// </summary>
        void StartAt()
        {
            string cmd = tbAT.Text;
            if (cmd.Length > 0)
            {
                OnLog("Send AT: " + cmd);
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic["cmd_cat"] = cmd;
                OnSendData(this, dic);
            }
        }

        public ICommand StartAtCommand
        {
            get
            {
                return startAtCommand = startAtCommand ?? new Helper.SimpleDelegateCommand(
                    x => StartAt());
            }
        }

        private void btnPriority_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPriorityConfig2(true, false, true);
        }

        private void btnLock_Click(object sender, RoutedEventArgs e)
        {
            // Lock settings require v1.16.339; older firmware gets only a message.
            if (Helper.IsSupportedVersion(version, "v1.16.339"))
            {
                // While the lock dialog is open, the flag keeps OnStatus from enabling btnLock.
                // After it closes, the button stays disabled until the next lpwd status enables
                // it. The dialog is asked to lock when the device is unlocked, and the reverse.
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
            EthernetSetupWindow.EthernetConfig ethernetConfig = new EthernetSetupWindow.EthernetConfig();

            // ethCType is reduced to 0 or 1: a missing value, 0, an unparsable value or, for
            // example, 2 all give 0.
            int ethCType = 0;
            if (localConfig.ContainsKey("ethCType"))
            {
                int.TryParse(localConfig["ethCType"], out ethCType);
                if (ethCType != 1)
                {
                    ethCType = 0;
                }
            }
            ethernetConfig.IpMode = ethCType;

            ethernetConfig.Ip = "";
            ethernetConfig.Gateway = "";
            ethernetConfig.SubnetMask = "";
            ethernetConfig.DNS1 = "";
            ethernetConfig.DNS2 = "";

            if (localConfig.ContainsKey("ethIP"))
            {
                var tokens = localConfig["ethIP"].Split(';');
                if (tokens.Length > 0)
                {
                    ethernetConfig.Ip = tokens[0];
                }
                if (tokens.Length > 1)
                {
                    ethernetConfig.Gateway = tokens[1];
                }
                if (tokens.Length > 2)
                {
                    ethernetConfig.SubnetMask = tokens[2];
                }
                if (tokens.Length > 3)
                {
                    ethernetConfig.DNS1 = tokens[3];
                }
                if (tokens.Length > 4)
                {
                    ethernetConfig.DNS2 = tokens[4];
                }
            }

            EthernetSetupWindow wnd = new EthernetSetupWindow(ethernetConfig);
            if (wnd.ShowDialog() == true)
            {
                // The new values go into localConfig before sending, so reopening the dialog shows
                // them. ethIP always has five fields, with empty strings for blanks.
                localConfig["ethCType"] = string.Format("{0}", ethernetConfig.IpMode);
                localConfig["ethIP"] = string.Format("{0};{1};{2};{3};{4}", ethernetConfig.Ip, ethernetConfig.Gateway, ethernetConfig.SubnetMask, ethernetConfig.DNS1, ethernetConfig.DNS2);

                Dictionary<string, string> dic = new Dictionary<string, string>();

                dic["ethCType"] = localConfig["ethCType"];
                dic["ethIP"] = localConfig["ethIP"];

                OnSendData(this, dic);
            }
        }

        private void btnOutputSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowOutputSetupWindow(2, "1s");
        }

        void btnArm_Click(int idx)
        {
            var suffix = string.Format("{0}", idx);

            Dictionary<string, string> config = new Dictionary<string, string>();

            // Sends the arm/disarm command with the button's index as a string, such as "1".
            config["cmd_armctl"] = suffix;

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
        /// Prefills the username from localConfig. On OK the username is stored, shown in
        /// tbMqttUser and sent with the password as cmd_mqtta.
        /// </summary>
        private void btnMqttSettings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MqttSetupWindow.MqttConfig mqttConfig = new MqttSetupWindow.MqttConfig();

            if (localConfig.ContainsKey("mqttUser"))
            {
                mqttConfig.Username = localConfig["mqttUser"];
            }

            MqttSetupWindow wnd = new MqttSetupWindow(mqttConfig);

            if (wnd.ShowDialog() == true)
            {
                localConfig["mqttUser"] = mqttConfig.Username;
                tbMqttUser.Text = mqttConfig.Username;

                Dictionary<string, string> dic = new Dictionary<string, string>();

                // Each part is UTF-8 then Base64, so "ab" becomes "YWI="; Base64 output contains
                // no ';', so the separator stays unambiguous. The password is not kept locally.
                dic["cmd_mqtta"] = string.Format("{0};{1}", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(mqttConfig.Username)),
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(mqttConfig.Password)));

                OnSendData(this, dic);
            }
        }

        private void btnEventSource_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EventSourceSetupWindow.EventSourceConfig eventSourceConfig = new EventSourceSetupWindow.EventSourceConfig();

            // When evsrc is missing, the dialog keeps the default from EventSourceConfig; an
            // unparsable value becomes 0.
            if (localConfig.ContainsKey("evsrc"))
            {
                int evSrc;
                int.TryParse(localConfig["evsrc"], out evSrc);
                eventSourceConfig.EvSrc = evSrc;
            }

            EventSourceSetupWindow wnd = new EventSourceSetupWindow(eventSourceConfig);
            if (wnd.ShowDialog() == true)
            {
                // The choice is stored in localConfig first and then sent as the only key in the
                // message.
                localConfig["evsrc"] = string.Format("{0}", eventSourceConfig.EvSrc);

                Dictionary<string, string> dic = new Dictionary<string, string>();

                dic["evsrc"] = localConfig["evsrc"];

                OnSendData(this, dic);
            }
        }
    }
}
