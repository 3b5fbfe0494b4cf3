/*
 * Drives one device's configuration and status view: device reports arrive through OnStatus and
 * OnConfig, and user actions leave through OnSendData, OnSendCommand and the setup dialogs.
 * Configuration flows one way into the controls (OnConfigInternal) and the other way out of them
 * (GetControlConfig), with matching key lists. Editing a focused control turns the Prog button red
 * through SetProgButton, which blocks incoming config updates so they cannot overwrite unsent
 * edits. Programming clears the red state, and a 3-second background task then lets updates
 * resume. OnStatus also copies selected values into localStatus and localConfig, which the relay
 * toggles and the Ethernet, MQTT and event-source dialogs read later.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace CalvaVan {
    public partial class DeviceViewDComLan : DeviceViewAbstraction {
        /// <summary>
        /// Enabling IsAllowChangeUpdateConfigFlag here means the first user edit already blocks
        /// incoming config updates. The password panel starts hidden; only a rejected password
        /// report in OnStatus shows it.
        /// </summary>
        public DeviceViewDComLan() {
            InitializeComponent();
            IsAllowChangeUpdateConfigFlag = true;
            btnPass.Visibility = Helper.isSupportsPassword ? Visibility.Visible : Visibility.Collapsed;
            tblPassword.Visibility = Visibility.Hidden;

            _logoImage = logoImage;
            _tbType = tbType;
        }

        /// <summary>
        /// Fixed dimensions of this view; the 23-unit height reduction made in UserControl_Loaded
        /// for firmware without MQTT is not reflected in these values.
        /// </summary>
        public override double GetViewWidth() {
            return 1350;
        }

        public override double GetViewHeight() {
            return 893;
        }

        /// <summary>
        /// Set only while the Wi-Fi setup dialog is open, so GetWifiScanStartTime and
        /// ReportWifiScanResult forward to it then and do nothing otherwise.
        /// </summary>
        private WifiSetupWindow wifiSetupDialog = null;

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            _logoImage = logoImage;
            _tbType = tbType;
            FixOEM();

            // Clears the Prog highlight without starting the delayed task that would re-allow
            // config updates.
            SetProgButton(false, false);

            // GetControlConfig, OnConfigInternal and the MQTT layout all read this flag, so MQTT
            // keys are handled according to the value set here when the view loads.
            IsMqttSupport = Helper.IsSupportedVersion(version, "v2.0.500");
            if (!IsMqttSupport) {
                // Setting column 3 to Auto while its MQTT panel is collapsed leaves that column
                // with no width, and the event-codes panel margin is adjusted to match.
                tblEventCodes.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Auto);
                tblMqttSettings.Visibility = Visibility.Collapsed;
                tblCommEventCodes.Margin = new Thickness(5, 0, 0, 0);

                // The control is shortened by 23 units while the MQTT panel is collapsed.
                this.Height = this.Height - 23;
            }

            if (!Helper.IsSupportedVersion(version, "v2.4.600")) {
                btnOutputSetup.Visibility = Visibility.Collapsed;
            }

            if (Helper.isFactoryReset) {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Each control maps to one config key; the trailing arguments (a flag, a limits table or a
        /// value list) match those used for the same key in OnConfigInternal, so the two lists must
        /// be edited together. mqttUser is not collected here; the user name is sent separately as
        /// cmd_mqtta from the MQTT dialog.
        /// </summary>
        private Dictionary<string, string> GetControlConfig() {
            var config = new Dictionary<string, string>();

            UpdateConfigLocal(tbIP1, config, "ip1");
            UpdateConfigLocal(tbPort1, config, "port1");
            UpdateConfigLocal(cbProtocol1, config, "netproto1");
            UpdateConfigLocal(tbSIAPrefix1, config, "siapre1");
            UpdateConfigLocal(tbObjID1, config, "objid1");
            UpdateConfigLocal(cbRepObjID1, config, "replace1", true);
            UpdateConfigLocal(cbTestPeriod1, config, "ltp1", false, Helper.testPeriodLimits);
            UpdateConfigLocal(tbNullTest1, config, "cidNull1", false);

            UpdateConfigLocal(tbIP2, config, "ip2");
            UpdateConfigLocal(tbPort2, config, "port2");
            UpdateConfigLocal(cbProtocol2, config, "netproto2");
            UpdateConfigLocal(tbSIAPrefix2, config, "siapre2");
            UpdateConfigLocal(tbObjID2, config, "objid2");
            UpdateConfigLocal(cbRepObjID2, config, "replace2", true);
            UpdateConfigLocal(cbTestPeriod2, config, "ltp2", false, Helper.testPeriodLimits);
            UpdateConfigLocal(tbNullTest2, config, "cidNull2", false);

            UpdateConfigLocal(cbSerialBaudRate, config, "serBR", false, Helper.baudRateLimits);
            UpdateConfigLocal(cbSerialDataBits, config, "serDB", false, Helper.dataBitLimits);
            // Parity passes null for the limits table and supplies Helper.parityValues as a
            // separate value list instead.
            UpdateConfigLocal(cbSerialParity, config, "serPar", false, null, Helper.parityValues);
            UpdateConfigLocal(cbSerialStopBit, config, "serSB", false, Helper.stopBitLimits);

            UpdateConfigLocal(tbBatteryLow, config, "cidBatt", false);
            UpdateConfigLocal(tbSetupChanged, config, "cidCfgc", false);
            UpdateConfigLocal(tbRelayControlled, config, "cidRel", false);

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

            // MQTT keys are included only for firmware that passed the v2.0.500 check in
            // UserControl_Loaded.
            if (IsMqttSupport) {
                UpdateConfigLocal(tbMqttServer, config, "mqttIP");
                UpdateConfigLocal(tbMqttPort, config, "mqttPort");
                UpdateConfigLocal(tbMqttKeepAlive, config, "mqttKA");
                UpdateConfigLocal(cbMqttHADiscovery, config, "mqttHADiscovery", true);
            }

            return config;
        }

        /// <summary>
        /// In factory reset mode the base class FactoryReset runs; otherwise a single cmd_rst=1
        /// entry is sent.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e) {
            if (Helper.isFactoryReset) {
                FactoryReset();
            } else {
                var config = new Dictionary<string, string>();
                config["cmd_rst"] = "1";
                OnSendData(this, config);
            }
        }

        /// <summary>
        /// Toggles a relay from its last reported state in localStatus, which OnStatus fills from
        /// the r1/r2 keys. A missing or unparsable entry counts as 0, so r2="1" sends cmd_o2="0",
        /// while no report yet sends cmd_o1="1".
        /// </summary>
        private void btnRelay_Click(int idx) {
            string s_idx = string.Format("{0}", idx);
            int stateLocal = 0;
            if (localStatus.ContainsKey("r" + s_idx)) {
                int.TryParse(localStatus["r" + s_idx], out stateLocal);
            }
            var config = new Dictionary<string, string>();
            config["cmd_o" + s_idx] = stateLocal == 0 ? "1" : "0";
            OnSendData(this, config);
        }

        private void btnRelay1_Click(object sender, RoutedEventArgs e) {
            btnRelay_Click(1);
        }

        private void btnRelay2_Click(object sender, RoutedEventArgs e) {
            btnRelay_Click(2);
        }

        /// <summary>
        /// LoadConfig takes a predicate on the file's device type; a null result is treated as
        /// failure and reported. On success the controls are filled, the load time is stamped, and
        /// Prog turns red; because the flag is set just before, that also clears
        /// IsAllowUpdateConfig, so device reports cannot overwrite the loaded values before they
        /// are programmed.
        /// </summary>
        private void btnOpen_Click(object sender, RoutedEventArgs e) {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.DefaultExt = ".sdc";
            openFileDialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (openFileDialog.ShowDialog() == true) {
                var config = LoadConfig(openFileDialog.FileName, deviceType => Helper.isNameUnioWxG(deviceType));
                if (config != null) {
                    Helper.lastLoadedConfigFilename = openFileDialog.FileName;
                    OnConfigInternal(config);
                    IsAllowChangeUpdateConfigFlag = true;
                    // SetProgButton's background task compares against this time, so a task
                    // started earlier cannot re-enable updates within 3000 ms of the load.
                    loadConfigTime = DateTime.UtcNow;
                    SetProgButton(true);
                }
                else {
                    MessageBox.Show(Translate.GetValue("msgOpenError"));
                }
            }
        }

        /// <summary>
        /// Saves the current control values, not the last device report, together with DeviceType;
        /// the file name defaults to the device type.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e) {
            var config = GetControlConfig();

            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.FileName = this.DeviceType;
            saveFileDialog.DefaultExt = ".sdc";
            saveFileDialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (saveFileDialog.ShowDialog() == true) {
                var fileConfig = new Helper.FileConfig {
                    deviceType = this.DeviceType,
                    config = config
                };
                Helper.SaveConfig(saveFileDialog.FileName, fileConfig);
            }
        }

        /// <summary>
        /// isSet=true paints Prog red and, unless IsAllowChangeUpdateConfigFlag is off, blocks
        /// incoming config. isSet=false clears the colour and, when isChangeFlag is set, waits 3000
        /// ms on a worker thread before calling AllowUpdateConfigUnlessEdited. Example: a task
        /// started at t=-1 s wakes at t=2 s after a file load at t=0; 2000 ms is not over 3000, so
        /// the load's blocked state is kept.
        /// </summary>
        private void SetProgButton(bool isSet, bool isChangeFlag=true) {
            if (isSet) {
                btnProg.Background = Brushes.Red;
                if (IsAllowChangeUpdateConfigFlag)
                    IsAllowUpdateConfig = false;
            }
            else {
                btnProg.ClearValue(Button.BackgroundProperty);
                if (isChangeFlag) {
                    new TaskFactory().StartNew(() => {
                        Thread.Sleep(3000);
                        bool isChange = true;
                        if (loadConfigTime.HasValue) {
                            // The difference is nullable, but HasValue was checked above, so this
                            // compares a real elapsed time against 3000 ms.
                            isChange = (DateTime.UtcNow - loadConfigTime)?.TotalMilliseconds > 3000;
                        }
                        if (isChange) {
                            // This call is made on the worker thread rather than through the
                            // Dispatcher.
                            AllowUpdateConfigUnlessEdited(btnProg);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Sends the whole control configuration, then for firmware that fails
        /// Helper.IsSupportedVersion with a null minimum, waits 1 s on the calling thread and sends
        /// a follow-up command. It then logs, clears Prog (which starts the 3-second re-enable
        /// task) and, if a lock password is known from the device config, re-locks the device 1 s
        /// later on the UI thread.
        /// </summary>
        private void ProgramConfig() {
            var config = GetControlConfig();

            OnSendData(this, config);
            if(!Helper.IsSupportedVersion(version, null)) {
                Thread.Sleep(1000);
                // The doubled braces produce literal braces, so cmd becomes modL("p_cmd_process",
                // "{gfc: 1}").
                string cmd = string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1");
                OnSendCommand(cmd);
            }
            OnLog("Device programmed!");
            SetProgButton(false);

            new TaskFactory().StartNew(() => {
                if (localConfig.ContainsKey("lockPassword")) {
                    Thread.Sleep(1000);
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(delegate {
                        // lockFlags falls back to an empty string when the device config did not
                        // report it.
                        LockDevice(localConfig["lockPassword"], localConfig.ContainsKey("lockFlags") ? localConfig["lockFlags"] : "");

                        return null;
                    }), null);
                }
            });
        }

        /// <summary>
        /// When the device is locked and its lock password is known, the unlock runs first, then a
        /// 1 s pause, then programming. Dispatcher.Invoke waits for each delegate, so the unlock
        /// finishes before the pause starts. ProgramConfig then re-locks with the same password.
        /// </summary>
        private void btnProg_Click(object sender, RoutedEventArgs e) {
            if (isDeviceLocked && localConfig.ContainsKey("lockPassword")) {
                new TaskFactory().StartNew(() => {
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(delegate {
                        UnlockDevice(localConfig["lockPassword"], false);

                        return null;
                    }), null);
                    Thread.Sleep(1000);
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(delegate {
                        ProgramConfig();

                        return null;
                    }), null);
                });
            } else {
                ProgramConfig();
            }
        }

        private void btnPass_Click(object sender, RoutedEventArgs e) {
            ShowPasswordChange();
        }

        private void btnTestRelay1On_Click(object sender, RoutedEventArgs e) {

        }

        private void btnTestRelay1Off_Click(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// Only changes made while the control holds keyboard focus count as user edits, so text
        /// set by OnConfigInternal on unfocused controls does not turn Prog red. The event argument
        /// is not read, which is why the password and selection handlers pass null.
        /// </summary>
        private void All_TextChanged(object sender, TextChangedEventArgs e) {
            if (((Control)sender).IsKeyboardFocusWithin) {
                SetProgButton(true);
            }
        }

        private void All_PasswordChanged(object sender, RoutedEventArgs e) {
            All_TextChanged(sender, null);
        }

        private void All_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            All_TextChanged(sender, null);
        }

        private void btnEN_Click(object sender, RoutedEventArgs e) {
            OnChangeLanguage("en");
        }

        private void btnDE_Click(object sender, RoutedEventArgs e) {
            OnChangeLanguage("de");
        }

        private void btnHU_Click(object sender, RoutedEventArgs e) {
            OnChangeLanguage("hu");
        }

        /// <summary>
        /// Messages longer than 120 characters are split recursively, each piece getting its own
        /// timestamp: 300 characters become lines of 120, 120 and 60. The text box is capped at
        /// 51200 characters, doubled to 102400 while the user has a selection so the marked text is
        /// not trimmed away as quickly.
        /// </summary>
        public override void OnLog(string log) {
            var maxLen = 120;
            string nextLog = null;
            if (log.Length > maxLen) {
                nextLog = log.Substring(maxLen);
                log = log.Substring(0, maxLen);
            }

            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");
            var maxLogLength = 51200;
            if (tbLog.SelectionLength > 0) {
                maxLogLength *= 2;
            }
            if (tbLog.Text.Length > maxLogLength) {
                // Trimming keeps the last four fifths of the cap: with no selection 40960
                // characters remain, so a 51300-character log drops its first 10340 characters,
                // possibly mid-line.
                var removeCharCount = tbLog.Text.Length - (maxLogLength / 5 * 4);
                var appendText = tbLog.Text.Remove(0, removeCharCount);
                tbLog.Clear();
                tbLog.AppendText(appendText);
            }
            // Auto-scroll is skipped while text is selected so the user's view is not moved.
            if (tbLog.SelectionLength == 0) { 
                tbLog.ScrollToEnd();
            }

            if (nextLog != null) {
                OnLog(nextLog);
            }
        }

        /// <summary>
        /// Status dictionaries may be partial; each key is handled only when present, so a missing
        /// key leaves its control and stored value unchanged.
        /// </summary>
        public override void OnStatus(Dictionary<string, string> status) {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            if (status.ContainsKey("dpwd")) {
                int intVal;
                int.TryParse(status["dpwd"], out intVal);
                // Only the value 1 counts as accepted; an unparsable value parses to 0 and locks
                // the settings panels and the Open, Save, Password and Prog buttons.
                isDevicePasswordOK = (intVal == 1);

                var clearPassword = false;
                // Clearing is done only when the panel was hidden, that is on the change to a
                // rejected password, so the stored password is cleared and focus moved once rather
                // than on every report.
                if (!isDevicePasswordOK && tblPassword.Visibility == Visibility.Hidden) {
                    clearPassword = true;
                }

                tblMs1Settings.IsEnabled = isDevicePasswordOK;
                tblMs2Settings.IsEnabled = isDevicePasswordOK;
                tblSerialSettings.IsEnabled = isDevicePasswordOK;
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

                if (clearPassword) {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            if (status.ContainsKey("lpwd")) {
                int intVal;
                int.TryParse(status["lpwd"], out intVal);
                var oldIsLocked = isDeviceLocked;
                isDeviceLocked = intVal == 1;
                // IsAllowLockButtonEnable is cleared by btnLock_Click while ShowLockConfig runs,
                // which keeps status reports from re-enabling the button meanwhile.
                btnLock.IsEnabled = IsAllowLockButtonEnable;
                // The padlock image is reloaded only when the locked state changes.
                if (oldIsLocked != isDeviceLocked) {
                    Helper.SetImageFromResource(imgLock, isDeviceLocked ? "padlock_unlocked.png" : "padlock.png");
                }

                // Helper.unlockPassword is used once: it unlocks the device if it reports locked
                // and is cleared in either case.
                if (Helper.unlockPassword != null) {
                    if (isDeviceLocked) {
                        UnlockDevice(Helper.unlockPassword, false);
                    }
                    Helper.unlockPassword = null;
                }
            }

            if (status.ContainsKey("ethConn")) {
                int intVal;
                if (int.TryParse(status["ethConn"], out intVal)) {
                    // 2 shows connected, 1 shows waiting for an IP, and any other number shows
                    // disconnected; an unparsable value leaves the text unchanged.
                    tbEthernetConnection.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue((intVal == 2) ? "statusConnected" : ((intVal == 1) ? "statusWaitingForIP" : "statusDisconnected")));
                    localStatus["ethConn"] = status["ethConn"];
                }
            }

            UpdateStatusControl(tbMS1, status, "ms1");
            UpdateStatusControl(tbMS2, status, "ms2");

            if (status.ContainsKey("evsrc")) {
                int intVal;
                if (int.TryParse(status["evsrc"], out intVal)) {
                    tbEventSource.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue((intVal != 0) ? "statusSerial" : "statusTipRing"));
                    // Stored in localConfig, not localStatus, because btnEventSource reads the
                    // starting value for its dialog from there.
                    localConfig["evsrc"] = status["evsrc"];
                }
            }

            if (status.ContainsKey("hook")) {
                int intVal;
                if (int.TryParse(status["hook"], out intVal)) {
                    tbLineState.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue((intVal != 0) ? "statusOFFHOOK" : "statusONHOOK"));
                    localStatus["hook"] = status["hook"];
                }
            }

            // Inputs i1..i4 and relays r1..r2 share one pattern: nonzero is active, which switches
            // the LED image, flips the text colour between black and white and sets the tooltip.
            // The raw value is kept in localStatus, where btnRelay_Click reads r1 and r2.
            var imgIns = new Image[] { imgIn1, imgIn2, imgIn3, imgIn4 };
            var tbIns = new TextBlock[] { tbIn1, tbIn2, tbIn3, tbIn4 };
            for (int i = 0; i < imgIns.Length; i++) {
                var key = string.Format("i{0}", i + 1);
                if (status.ContainsKey(key)) {
                    int intVal;
                    if (int.TryParse(status[key], out intVal)) {
                        Helper.SetImageFromResource(imgIns[i], (intVal != 0) ? "io_led_active.png" : "io_led_inactive.png");
                        tbIns[i].Foreground = (intVal != 0) ? Brushes.Black : Brushes.White;
                        tbIns[i].SetBinding(TextBlock.ToolTipProperty, Translate.GetBindingValue((intVal != 0) ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[key] = status[key];
                    }
                }
            }

            var imgOuts = new Image[] { imgOut1, imgOut2 };
            var tbOuts = new TextBlock[] { tbOut1, tbOut2 };
            for (int i = 0; i < imgOuts.Length; i++) {
                var key = string.Format("r{0}", i + 1);
                if (status.ContainsKey(key)) {
                    int intVal;
                    if (int.TryParse(status[key], out intVal)) {
                        Helper.SetImageFromResource(imgOuts[i], (intVal != 0) ? "io_led_active.png" : "io_led_inactive.png");
                        tbOuts[i].Foreground = (intVal != 0) ? Brushes.Black : Brushes.White;
                        tbOuts[i].SetBinding(TextBlock.ToolTipProperty, Translate.GetBindingValue((intVal != 0) ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[key] = status[key];
                    }
                }
            }

            if (status.ContainsKey("batt")) {
                // The battery value is shown as received with V appended; it is not parsed.
                tbVoltage.Text = string.Format("{0}V", status["batt"]);
                localStatus["batt"] = status["batt"];
            }
        }

        /// <summary>
        /// Mirrors GetControlConfig key for key and also handles keys it does not send. Entries
        /// with a null control carry keys no control on this view shows; lockPassword, lockFlags,
        /// ethCType and ethIP are among them, and later handlers read those from localConfig.
        /// </summary>
        private void OnConfigInternal(Dictionary<string, string> config) {
            UpdateConfigControl(tbIP1, config, "ip1");
            UpdateConfigControl(tbPort1, config, "port1");
            UpdateConfigControl(cbProtocol1, config, "netproto1");
            UpdateConfigControl(tbSIAPrefix1, config, "siapre1");
            UpdateConfigControl(tbObjID1, config, "objid1");
            UpdateConfigControl(cbRepObjID1, config, "replace1", true);
            UpdateConfigControl(cbTestPeriod1, config, "ltp1", false, Helper.testPeriodLimits);
            UpdateConfigControl(tbNullTest1, config, "cidNull1", false);

            UpdateConfigControl(tbIP2, config, "ip2");
            UpdateConfigControl(tbPort2, config, "port2");
            UpdateConfigControl(cbProtocol2, config, "netproto2");
            UpdateConfigControl(tbSIAPrefix2, config, "siapre2");
            UpdateConfigControl(tbObjID2, config, "objid2");
            UpdateConfigControl(cbRepObjID2, config, "replace2", true);
            UpdateConfigControl(cbTestPeriod2, config, "ltp2", false, Helper.testPeriodLimits);
            UpdateConfigControl(tbNullTest2, config, "cidNull2", false);

            UpdateConfigControl(cbSerialBaudRate, config, "serBR", false, Helper.baudRateLimits);
            UpdateConfigControl(cbSerialDataBits, config, "serDB", false, Helper.dataBitLimits);
            UpdateConfigControl(cbSerialParity, config, "serPar", false, null, Helper.parityValues);
            UpdateConfigControl(cbSerialStopBit, config, "serSB", false, Helper.stopBitLimits);

            UpdateConfigControl(tbBatteryLow, config, "cidBatt", false);
            UpdateConfigControl(tbSetupChanged, config, "cidCfgc", false);
            UpdateConfigControl(tbRelayControlled, config, "cidRel", false);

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

            UpdateConfigControl(null, config, "mobOpName", false);
            UpdateConfigControl(null, config, "mobOpTech", false);
            UpdateConfigControl(null, config, "mobModeSel", false);
            UpdateConfigControl(null, config, "pw_ch", false);
            UpdateConfigControl(null, config, "sia_ch", false);

            UpdateConfigControl(null, config, "lockFlags", false);
            UpdateConfigControl(null, config, "lockPassword", false);

            UpdateConfigControl(null, config, "ethCType", false);
            UpdateConfigControl(null, config, "ethIP", false);

            UpdateConfigControl(null, config, "o1st", false);
            UpdateConfigControl(null, config, "o2st", false);
            UpdateConfigControl(null, config, "o3st", false);
            UpdateConfigControl(null, config, "o4st", false);

            if (IsMqttSupport) {
                UpdateConfigControl(tbMqttServer, config, "mqttIP");
                UpdateConfigControl(tbMqttPort, config, "mqttPort");
                UpdateConfigControl(tbMqttKeepAlive, config, "mqttKA");
                // mqttUser is shown here but not sent back by GetControlConfig; it changes only
                // through the MQTT dialog.
                UpdateConfigControl(tbMqttUser, config, "mqttUser");
                UpdateConfigControl(cbMqttHADiscovery, config, "mqttHADiscovery", true);
            }
        }

        /// <summary>
        /// Device-pushed config is applied only while updates are allowed. The flag is cleared
        /// during the fill so that any SetProgButton(true) reached during it cannot block further
        /// updates.
        /// </summary>
        public override void OnConfig(Dictionary<string, string> config) {
            if (IsAllowUpdateConfig) {
                IsAllowChangeUpdateConfigFlag = false;
                OnConfigInternal(config);
                IsAllowChangeUpdateConfigFlag = true;
            }
        }

        public override void Poll() {
        }

        /// <summary>
        /// While the dialog is open its SendDataEvent is forwarded with its UDP flag. The dialog's
        /// zero-based Idx becomes a one-based suffix: Idx 0 sends ap1 and pw1, plus mac1 only when
        /// a MAC was given. The field is reset afterwards so scan callbacks stop reaching the
        /// closed dialog.
        /// </summary>
        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var wifiConfig = new WifiSetupWindow.WifiConfig();
            wifiSetupDialog =  new WifiSetupWindow(wifiConfig);
            wifiSetupDialog.SendDataEvent += (cfg, isUDP) => OnSendData(this, cfg, isUDP);
            if (wifiSetupDialog.ShowDialog() == true) {
                var config = new Dictionary<string, string>();
                config[string.Format("ap{0}", wifiConfig.Idx + 1)] = wifiConfig.AccessPoint;
                config[string.Format("pw{0}", wifiConfig.Idx + 1)] = wifiConfig.Password;
                if (wifiConfig.Mac != null) {
                    config[string.Format("mac{0}", wifiConfig.Idx + 1)] = wifiConfig.Mac;
                }
                OnSendData(this, config);
            }
            wifiSetupDialog = null;
        }

        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var updateConfig = new FwUpdateSetupWindow.UpdateConfig();
            var dlg = new FwUpdateSetupWindow(updateConfig);
            if (dlg.ShowDialog() == true) {
                // The request carries this view's product and firmware version along with the
                // chosen update type and file.
                OnFirmwareUpdateRequest(product, version, updateConfig.UpdateType, updateConfig.Filename);
            }
        }

        /// <summary>
        /// Stores the typed password and hides the panel; the next dpwd status decides whether it
        /// is accepted, and a rejection then clears it and shows the panel again.
        /// </summary>
        private void btnEnterPassword_Click(object sender, RoutedEventArgs e) {
            DevicePassword = tbPassword.Password;
            IsDevicePasswordSet = true;
            tblPassword.Visibility = Visibility.Hidden;
            tbPassword.Password = "";
            btnEnterPassword.IsEnabled = false;
        }

        public override DateTime? GetWifiScanStartTime() {
            DateTime? res = null;
            if (wifiSetupDialog != null) {
                res = wifiSetupDialog.GetWifiScanStartTime();
            }
            return res;
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult) {
            if (wifiSetupDialog != null) {
                wifiSetupDialog.ReportWifiScanResult(scanResult);
            }
        }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e) {
            // The Enter button is enabled only while the box holds at least one character.
            btnEnterPassword.IsEnabled = tbPassword.Password.Length > 0;
        }

        private void tbPassword_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                // Return submits through the same handler as the Enter button.
                btnEnterPassword_Click(null, null);
            }
        }

        private void btnQR_Click(object sender, RoutedEventArgs e) {
            // The QR window is built from the displayed device ID text and the OEM code.
            var qrWindow = new QrCodeWindow(tbDevID.Text, this.oemCode);
            qrWindow.ShowDialog();
        }

        /// <summary>
        /// Lock configuration needs firmware v1.16.339 or later. The lock button stays disabled
        /// while ShowLockConfig runs and is passed the opposite of the current locked state.
        /// </summary>
        private void btnLock_Click(object sender, RoutedEventArgs e) {
            if (Helper.IsSupportedVersion(this.version, "v1.16.339")) {
                IsAllowLockButtonEnable = false;
                btnLock.IsEnabled = false;
                ShowLockConfig(!isDeviceLocked);
                IsAllowLockButtonEnable = true;
            } else {
                MessageBox.Show(Translate.GetValue("msgLockSupportVersion"));
            }
        }

        private void btnEthernetConnection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var ethernetConfig = new EthernetSetupWindow.EthernetConfig();

            // Only ethCType 1 is kept; any other value, including an unparsable one, becomes 0, so
            // "2" opens the dialog in mode 0.
            var ipMode = 0;
            if (localConfig.ContainsKey("ethCType")) {
                int.TryParse(localConfig["ethCType"], out ipMode);
                if (ipMode != 1)
                    ipMode = 0;
            }
            ethernetConfig.IpMode = ipMode;
            ethernetConfig.Ip = "";
            ethernetConfig.Gateway = "";
            ethernetConfig.SubnetMask = "";
            ethernetConfig.DNS1 = "";
            ethernetConfig.DNS2 = "";
            if (localConfig.ContainsKey("ethIP")) {
                var ethIps = localConfig["ethIP"].Split(new char[] { ';' });
                if (ethIps.Length > 0) ethernetConfig.Ip = ethIps[0];
                if (ethIps.Length > 1) ethernetConfig.Gateway = ethIps[1];
                if (ethIps.Length > 2) ethernetConfig.SubnetMask = ethIps[2];
                if (ethIps.Length > 3) ethernetConfig.DNS1 = ethIps[3];
                if (ethIps.Length > 4) ethernetConfig.DNS2 = ethIps[4];
            }

            var ethernetSetupDialog = new EthernetSetupWindow(ethernetConfig);
            if (ethernetSetupDialog.ShowDialog() == true) {
                // localConfig is updated before sending so reopening the dialog shows the new
                // values before the device reports them; ethIP is written back with all five
                // fields, even empty ones.
                localConfig["ethCType"] = string.Format("{0}", ethernetConfig.IpMode);
                localConfig["ethIP"] = string.Format("{0};{1};{2};{3};{4}", 
                    ethernetConfig.Ip, ethernetConfig.Gateway, ethernetConfig.SubnetMask, ethernetConfig.DNS1, ethernetConfig.DNS2);

                var config = new Dictionary<string, string>();
                config["ethCType"] = localConfig["ethCType"];
                config["ethIP"] = localConfig["ethIP"];
                OnSendData(this, config);
            }
        }

        private void btnOutputSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            ShowOutputSetupWindow(2, "1s");
        }

        /// <summary>
        /// Sends the index as cmd_armctl; unlike the relay buttons no reported state is read.
        /// </summary>
        private void btnArm_Click(int idx) {
            string s_idx = string.Format("{0}", idx);
            var config = new Dictionary<string, string>();
            config["cmd_armctl"] = s_idx;
            OnSendData(this, config);
        }

        private void btnArm1_Click(object sender, RoutedEventArgs e) {
            btnArm_Click(1);
        }

        private void btnArm2_Click(object sender, RoutedEventArgs e) {
            btnArm_Click(2);
        }

        private void btnMqttSettings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var mqttConfig = new MqttSetupWindow.MqttConfig();
            // The dialog opens with the user name last reported or set; the password field is not
            // prefilled.
            if (localConfig.ContainsKey("mqttUser")) {
                mqttConfig.Username = localConfig["mqttUser"];
            }

            var dlg = new MqttSetupWindow(mqttConfig);
            if (dlg.ShowDialog() == true) {
                localConfig["mqttUser"] = mqttConfig.Username;
                tbMqttUser.Text = mqttConfig.Username;
                var config = new Dictionary<string, string>();
                // User name and password are each UTF-8 encoded and Base64-encoded before joining,
                // so a ';' inside either value cannot be taken for the separator; user "ab"
                // encodes as "YWI=".
                config["cmd_mqtta"] = string.Format("{0};{1}", 
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(mqttConfig.Username)), 
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(mqttConfig.Password)));
                OnSendData(this, config);
            }
        }

        /// <summary>
        /// The dialog starts from the evsrc value that OnStatus or an earlier save stored in
        /// localConfig; an unparsable value becomes 0. The chosen value is stored locally and sent
        /// as evsrc.
        /// </summary>
        private void btnEventSource_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var eventSourceConfig = new EventSourceSetupWindow.EventSourceConfig();
            if (localConfig.ContainsKey("evsrc")) {
                int evSrc;
                int.TryParse(localConfig["evsrc"], out evSrc);
                eventSourceConfig.EvSrc = evSrc;
            }

            var dlg = new EventSourceSetupWindow(eventSourceConfig);
            if (dlg.ShowDialog() == true) {
                localConfig["evsrc"] = string.Format("{0}", eventSourceConfig.EvSrc);

                var config = new Dictionary<string, string>();
                config["evsrc"] = localConfig["evsrc"];
                OnSendData(this, config);
            }
        }
    }
}
