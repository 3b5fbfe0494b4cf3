/*
 * A WPF view that shows a device's live state (Wi-Fi signal, four inputs, four relay outputs,
 * voltage) and edits its settings: two numbered destination blocks, serial port, event codes, four
 * inputs and, on newer firmware, MQTT. Device settings arrive as key/value dictionaries through
 * OnConfig and fill the controls through OnConfigInternal; status dictionaries arrive through
 * OnStatus and update indicators and localStatus. A focused edit or a loaded file marks the Prog
 * button red and stops incoming config from overwriting the controls. Prog reads the controls back
 * through GetControlConfig, sends them, and starts a delayed task that may allow updates again.
 * IsMqttSupport, IsAllowUpdateConfig, IsAllowChangeUpdateConfigFlag and loadConfigTime are shared
 * by these paths, so UserControl_Loaded must run before config is read or written.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Microsoft.Win32;

namespace CalvaVan
{
    public partial class DeviceViewIOWifi : DeviceViewAbstraction
    {
        /// <summary>
        /// Set only while the Wi-Fi setup dialog is open. GetWifiScanStartTime and
        /// ReportWifiScanResult forward to it and do nothing while it is null, so it is cleared as
        /// soon as ShowDialog returns.
        /// </summary>
        private WifiSetupWindow wifiSetupDialog = null;

        /// <summary>
        /// IsAllowChangeUpdateConfigFlag starts true so that the first user edit can block incoming
        /// config. The password panel starts hidden and is shown only when a status report carries
        /// a dpwd value other than 1.
        /// </summary>
        public DeviceViewIOWifi()
        {
            InitializeComponent();
            IsAllowChangeUpdateConfigFlag = true;
            // The password change button appears only when Helper.isSupportsPassword is set.
            btnPass.Visibility = Helper.isSupportsPassword ? Visibility.Visible : Visibility.Collapsed;
            tblPassword.Visibility = Visibility.Hidden;
            _logoImage = logoImage;
            _tbType = tbType;
        }

        /// <summary>
        /// These are fixed sizes. UserControl_Loaded takes 23 off Height when MQTT is hidden, and
        /// these values don't reflect that.
        /// </summary>
        public override double GetViewWidth()
        {
            return 1350;
        }

        public override double GetViewHeight()
        {
            return 750;
        }

        /// <summary>
        /// Feature gating here reads version, so it only works if version is already set when the
        /// control loads.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _logoImage = logoImage;
            _tbType = tbType;
            FixOEM();
            // Passing false for isChangeFlag clears the red highlight without starting the delayed
            // re-enable task.
            SetProgButton(false, false);

            // IsMqttSupport is set only here. GetControlConfig and OnConfigInternal both read it,
            // so MQTT keys are neither sent nor shown before load or when this version check
            // fails.
            IsMqttSupport = Helper.IsSupportedVersion(version, "v2.0.500");
            if (!IsMqttSupport)
            {
                // Column 3 falls back to Auto width once the MQTT block is collapsed, and the view
                // loses 23 units of height, so the layout closes the gap.
                tblEventCodes.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Auto);
                tblMqttSettings.Visibility = Visibility.Collapsed;
                tblCommEventCodes.Margin = new Thickness(5, 0, 0, 0);
                this.Height -= 23;
            }

            // The output setup button stays visible only when the version check against v2.4.600
            // passes.
            if (Helper.IsSupportedVersion(version, "v2.4.600") == false)
            {
                btnOutputSetup.Visibility = Visibility.Collapsed;
            }
            if (Helper.isFactoryReset)
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Reads every settings control back into one dictionary, keyed by the device's config
        /// keys. The keys and options (isConfigUsesIndex, checkLimits, values) must match the calls
        /// in OnConfigInternal one for one. Otherwise a field loaded from the device would be saved
        /// or sent under another key or with other handling.
        /// </summary>
        private Dictionary<string, string> GetControlConfig()
        {
            var config = new Dictionary<string, string>();

            UpdateConfigLocal(tbIP1, config, "ip1");
            UpdateConfigLocal(tbPort1, config, "port1");
            UpdateConfigLocal(cbProtocol1, config, "netproto1");
            UpdateConfigLocal(tbSIAPrefix1, config, "siapre1");
            UpdateConfigLocal(tbObjID1, config, "objid1");
            // The same isConfigUsesIndex, checkLimits and values options are passed to
            // UpdateConfigControl for the matching key, so reading and writing treat each field
            // alike.
            UpdateConfigLocal(cbRepObjID1, config, "replace1", isConfigUsesIndex: true);
            UpdateConfigLocal(cbTestPeriod1, config, "ltp1", checkLimits: Helper.testPeriodLimits);
            UpdateConfigLocal(tbNullTest1, config, "cidNull1");

            UpdateConfigLocal(tbIP2, config, "ip2");
            UpdateConfigLocal(tbPort2, config, "port2");
            UpdateConfigLocal(cbProtocol2, config, "netproto2");
            UpdateConfigLocal(tbSIAPrefix2, config, "siapre2");
            UpdateConfigLocal(tbObjID2, config, "objid2");
            UpdateConfigLocal(cbRepObjID2, config, "replace2", isConfigUsesIndex: true);
            UpdateConfigLocal(cbTestPeriod2, config, "ltp2", checkLimits: Helper.testPeriodLimits);
            UpdateConfigLocal(tbNullTest2, config, "cidNull2");

            UpdateConfigLocal(cbSerialBaudRate, config, "serBR", checkLimits: Helper.baudRateLimits);
            UpdateConfigLocal(cbSerialDataBits, config, "serDB", checkLimits: Helper.dataBitLimits);
            UpdateConfigLocal(cbSerialParity, config, "serPar", values: Helper.parityValues);
            UpdateConfigLocal(cbSerialStopBit, config, "serSB", checkLimits: Helper.stopBitLimits);

            UpdateConfigLocal(tbBatteryLow, config, "cidBatt");
            UpdateConfigLocal(tbSetupChanged, config, "cidCfgc");
            UpdateConfigLocal(tbRelayControlled, config, "cidRel");

            UpdateConfigLocal(cbInput1Sensitivity, config, "i1s", checkLimits: Helper.inputSensitivityLimits);
            UpdateConfigLocal(cbInput1ContactType, config, "i1t");
            UpdateConfigLocal(tbInput1EventType, config, "i1ec");
            UpdateConfigLocal(tbInput1EventPart, config, "i1p");
            UpdateConfigLocal(tbInput1EventZone, config, "i1z");

            UpdateConfigLocal(cbInput2Sensitivity, config, "i2s", checkLimits: Helper.inputSensitivityLimits);
            UpdateConfigLocal(cbInput2ContactType, config, "i2t");
            UpdateConfigLocal(tbInput2EventType, config, "i2ec");
            UpdateConfigLocal(tbInput2EventPart, config, "i2p");
            UpdateConfigLocal(tbInput2EventZone, config, "i2z");

            UpdateConfigLocal(cbInput3Sensitivity, config, "i3s", checkLimits: Helper.inputSensitivityLimits);
            UpdateConfigLocal(cbInput3ContactType, config, "i3t");
            UpdateConfigLocal(tbInput3EventType, config, "i3ec");
            UpdateConfigLocal(tbInput3EventPart, config, "i3p");
            UpdateConfigLocal(tbInput3EventZone, config, "i3z");

            UpdateConfigLocal(cbInput4Sensitivity, config, "i4s", checkLimits: Helper.inputSensitivityLimits);
            UpdateConfigLocal(cbInput4ContactType, config, "i4t");
            UpdateConfigLocal(tbInput4EventType, config, "i4ec");
            UpdateConfigLocal(tbInput4EventPart, config, "i4p");
            UpdateConfigLocal(tbInput4EventZone, config, "i4z");

            // On firmware without MQTT these keys are absent from the dictionary entirely, not
            // sent empty.
            if (IsMqttSupport)
            {
                UpdateConfigLocal(tbMqttServer, config, "mqttIP");
                UpdateConfigLocal(tbMqttPort, config, "mqttPort");
                UpdateConfigLocal(tbMqttID, config, "mqttID");
                UpdateConfigLocal(tbMqttKeepAlive, config, "mqttKA");
                UpdateConfigLocal(tbMqttSubscribeChannel, config, "mqttSubT");
                UpdateConfigLocal(tbMqttPublishChannel, config, "mqttPubT");
            }

            return config;
        }

        /// <summary>
        /// In factory reset mode this runs FactoryReset. Otherwise it sends the single command
        /// cmd_rst=1.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            if (Helper.isFactoryReset)
            {
                FactoryReset();
            }
            else
            {
                var cfg = new Dictionary<string, string>
                {
                    { "cmd_rst", "1" }
                };
                OnSendData(this, cfg);
            }
        }
        

        /// <summary>
        /// Toggles relay idx from its last reported state in localStatus under "r" plus the index.
        /// A missing or unparsable entry counts as 0, so the command switches it on. For example,
        /// localStatus["r2"]="1" sends cmd_o2="0". localStatus changes only when OnStatus receives
        /// the device's next report, so clicking twice before then sends the same command twice.
        /// </summary>
        private void btnRelay_Click(int idx)
        {
            var relayIdx = string.Format("{0}", idx);
            var relayStatus = 0;
            var relayKey = "r" + relayIdx;
            if (localStatus.ContainsKey(relayKey))
            {
                int.TryParse(localStatus[relayKey], out relayStatus);
            }

            var cfg = new Dictionary<string, string>
            {
                { "cmd_o" + relayIdx, (relayStatus == 0) ? "1" : "0" }
            };

            OnSendData(this, cfg);
        }

        private void btnRelay1_Click(object sender, RoutedEventArgs e)
        {
            btnRelay_Click(1);
        }

        private void btnRelay2_Click(object sender, RoutedEventArgs e)
        {
            btnRelay_Click(2);
        }

        private void btnRelay3_Click(object sender, RoutedEventArgs e)
        {
            btnRelay_Click(3);
        }

        private void btnRelay4_Click(object sender, RoutedEventArgs e)
        {
            btnRelay_Click(4);
        }

        /// <summary>
        /// The isOk lambda is handed to LoadConfig to accept only files whose device type passes
        /// Helper.isNameUnioWxG.
        /// </summary>
        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                DefaultExt = ".sdc",
                Filter = "Device configuration (.sdc)|*.sdc"
            };
            if (openFileDialog.ShowDialog() == true)
            {
                Func<string, bool> isOk = (deviceType) => Helper.isNameUnioWxG(deviceType);

                var config = LoadConfig(openFileDialog.FileName, isOk);
                if (config != null)
                {
                    Helper.lastLoadedConfigFilename = openFileDialog.FileName;
                    // This calls OnConfigInternal directly, not OnConfig, so the file's values are
                    // applied even while IsAllowUpdateConfig is false.
                    OnConfigInternal(config);
                    // The flag is set before SetProgButton(true, ...) so that it clears
                    // IsAllowUpdateConfig. Device config then can't overwrite the loaded values
                    // before Prog is pressed.
                    IsAllowChangeUpdateConfigFlag = true;
                    // The delayed task in SetProgButton compares against this time. A file loaded
                    // within 3 seconds of that check keeps updates blocked.
                    loadConfigTime = DateTime.UtcNow;
                    SetProgButton(true, true);
                }
                else
                {
                    MessageBox.Show(Translate.GetValue("msgOpenError"));
                }
            }
        }

        /// <summary>
        /// The controls are read before the dialog opens. The file name defaults to DeviceType, and
        /// the type is stored with the values so LoadConfig can check it later.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var config = GetControlConfig();

            var saveFileDialog = new SaveFileDialog
            {
                FileName = DeviceType,
                DefaultExt = ".sdc",
                Filter = "Device configuration (.sdc)|*.sdc"
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                var fileConfig = new Helper.FileConfig
                {
                    deviceType = DeviceType,
                    config = config
                };

                Helper.SaveConfig(saveFileDialog.FileName, fileConfig);
            }
        }

        /// <summary>
        /// With isSet true, this marks Prog red and, when IsAllowChangeUpdateConfigFlag allows it,
        /// blocks incoming config. OnConfig clears that flag while it fills controls, so its own
        /// changes never block updates. With isSet false, this clears the highlight. If
        /// isChangeFlag is also true, it schedules AllowUpdateConfigUnlessEdited three seconds
        /// later.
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
                btnProg.ClearValue(Control.BackgroundProperty);
                if (isChangeFlag)
                {
                    // The wait runs on a thread pool task, not the UI thread, and
                    // AllowUpdateConfigUnlessEdited is called from that task.
                    new System.Threading.Tasks.TaskFactory().StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(3000);
                        var isUpdateTime = true;
                        if (loadConfigTime != null)
                        {
                            // For example: Prog is pressed at t=0, a file is loaded at t=2, and
                            // the task checks at t=3. The elapsed time is 1000 ms, which is not
                            // over 3000, so updates stay blocked and the loaded values survive.
                            isUpdateTime = (DateTime.UtcNow - loadConfigTime)?.TotalMilliseconds > 3000;
                        }
                        if (isUpdateTime)
                        {
                            AllowUpdateConfigUnlessEdited(btnProg);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Sends every control value, sends an extra script command when the version check with
        /// null fails, then clears the highlight and schedules the re-enable.
        /// </summary>
        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            var config = GetControlConfig();
            OnSendData(this, config);

            if (!Helper.IsSupportedVersion(version, null))
            {
                // The doubled braces are escapes, so this produces modL("p_cmd_process", "{gfc:
                // 1}").
                var js = string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", 1);
                OnSendCommand(js);
            }

            SetProgButton(false, true);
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
        /// Shared handler for text, password and selection changes. It only reacts when the control
        /// has keyboard focus, so values set by OnConfigInternal don't mark Prog red. It expects
        /// sender to be a Control and doesn't read e, which is why the other handlers pass null.
        /// </summary>
        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((sender as Control).IsKeyboardFocusWithin)
            {
                SetProgButton(true, true);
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
        /// Long messages are split into 120-character chunks by recursion, and each chunk gets its
        /// own timestamped line. A 300-character message becomes lines of 120, 120 and 60.
        /// </summary>
        public override void OnLog(string log)
        {
            string nextLogBlock = null;
            int logMaxLen = 120;
            if (log.Length > logMaxLen)
            {
                nextLogBlock = log.Substring(logMaxLen);
                log = log.Substring(0, logMaxLen);
            }
            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");

            // The limit is 51200 characters, or double that while the user has text selected.
            // Above it, only the last four fifths of the limit are kept. For example, at length
            // 51300, removeSize = 51300 - 40960 = 10340.
            int logMax = 50 * 1024;
            if (tbLog.SelectionLength > 0)
            {
                logMax *= 2;
            }

            if (tbLog.Text.Length > logMax)
            {
                int removeSize = (tbLog.Text.Length - (logMax / 5 * 4));
                var keptText = tbLog.Text.Remove(0, removeSize);
                tbLog.Clear();
                tbLog.AppendText(keptText);
            }
            // Auto-scroll only happens when nothing is selected, so a user reading a selection
            // isn't moved to the end.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }

            if (nextLogBlock != null)
            {
                OnLog(nextLogBlock);
            }
        }

        /// <summary>
        /// Applies only the keys present in status; absent keys leave their controls as they were.
        /// </summary>
        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            // An unparsable dpwd parses to 0, which counts as a wrong password. All settings
            // panels and the file, password and Prog buttons follow this one flag.
            if (status.ContainsKey("dpwd"))
            {
                int.TryParse(status["dpwd"], out int dpwd);
                isDevicePasswordOK = dpwd == 1;
                bool changePasswordReset = false;
                // A reset happens only on the step from a hidden password panel to a rejected
                // password, for example right after btnEnterPassword_Click hid the panel. The
                // stored password is then cleared and focus returns to the box.
                if (!isDevicePasswordOK && tblPassword.Visibility == Visibility.Hidden)
                {
                    changePasswordReset = true;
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

                if (changePasswordReset)
                {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            if (status.ContainsKey("lpwd"))
            {
                int.TryParse(status["lpwd"], out int lpwd);
                bool isDeviceLocked_old = isDeviceLocked;
                isDeviceLocked = lpwd == 1;
                // IsAllowLockButtonEnable is false while btnLock_Click's dialog is open. This line
                // is what re-enables the button on the next lpwd report.
                btnLock.IsEnabled = IsAllowLockButtonEnable;
                if (isDeviceLocked_old != isDeviceLocked)
                {
                    // The image is reloaded only when the lock state changes, not on every report.
                    Helper.SetImageFromResource(imgLock, (isDeviceLocked) ? "padlock_unlocked.png" : "padlock.png");
                }
                // Helper.unlockPassword is used at most once. It is applied only if the device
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

            // This must come before the wsig block, which checks tbWifiAP's text to choose between
            // "0%" and "-".
            UpdateStatusControl(tbWifiAP, status, "wap");

            if (status.ContainsKey("wsig"))
            {
                if (int.TryParse(status["wsig"], out int wsig))
                {
                    if (wsig >= -100)
                    {
                        // The offset value is clamped to 1..29 and then scaled to 100 with integer
                        // division. For example, -65 gives 15, and 1500/29 gives 51%. Anything at
                        // -51 or above gives 100%. Readings below -100 count as no signal.
                        int wsigPercts = 80 + wsig; // e.g.: -50 [dBm] ==> 30%
                        if (wsigPercts < 1)
                        {
                            wsigPercts = 1;
                        }
                        if (wsigPercts > 29)
                        {
                            wsigPercts = 29;
                        }
                        wsigPercts = wsigPercts * 100 / 29;

                        tbWifiSignal.Text = string.Format("{0}% [{1} dBm]", wsigPercts, wsig);
                    }
                    else
                    {
                        if (tbWifiAP.Text.Length > 0)
                        {
                            tbWifiSignal.Text = "0%";
                        }
                        else
                        {
                            tbWifiSignal.Text = "-";
                        }
                    }
                    localStatus["wsig"] = status["wsig"];
                }
            }

            UpdateStatusControl(tbMS1, status, "ms1");
            UpdateStatusControl(tbMS2, status, "ms2");

            // Inputs i1..i4 and outputs r1..r4 use the same display rule: nonzero means active,
            // and it sets the LED image, text colour and translated tooltip. Storing r1..r4 in
            // localStatus is what btnRelay_Click toggles from.
            var imgIn = new Image[] { imgIn1, imgIn2, imgIn3, imgIn4 };
            var tbIn = new TextBlock[] { tbIn1, tbIn2, tbIn3, tbIn4 };
            for (int i = 0; i < imgIn.Length; i++)
            {
                string inputKey = string.Format("i{0}", (i + 1));
                if (status.ContainsKey(inputKey))
                {
                    if (int.TryParse(status[inputKey], out int statusIn))
                    {
                        Helper.SetImageFromResource(imgIn[i], statusIn != 0 ? "io_led_active.png" : "io_led_inactive.png");
                        tbIn[i].Foreground = statusIn != 0 ? Brushes.Black : Brushes.White;
                        tbIn[i].SetBinding(ToolTipProperty, Translate.GetBindingValue(statusIn != 0 ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[inputKey] = status[inputKey];
                    }
                }
            }

            var imgOut = new Image[] { imgOut1, imgOut2, imgOut3, imgOut4 };
            var tbOut = new TextBlock[] { tbOut1, tbOut2, tbOut3, tbOut4 };
            for (int i = 0; i < imgOut.Length; i++)
            {
                string outputKey = string.Format("r{0}", (i + 1));
                if (status.ContainsKey(outputKey))
                {
                    if (int.TryParse(status[outputKey], out int statusOut))
                    {
                        Helper.SetImageFromResource(imgOut[i], statusOut != 0 ? "io_led_active.png" : "io_led_inactive.png");
                        tbOut[i].Foreground = statusOut != 0 ? Brushes.Black : Brushes.White;
                        tbOut[i].SetBinding(ToolTipProperty, Translate.GetBindingValue(statusOut != 0 ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[outputKey] = status[outputKey];
                    }
                }
            }

            if (status.ContainsKey("batt"))
            {
                // The raw status string is shown with a V suffix, without parsing.
                tbVoltage.Text = string.Format("{0}V", status["batt"]);
                localStatus["batt"] = status["batt"];
            }
        }

        /// <summary>
        /// Writes config values into the controls using the same keys and options as
        /// GetControlConfig. The calls with a null control pass keys that have no control in this
        /// view on to UpdateConfigControl.
        /// </summary>
        private void OnConfigInternal(Dictionary<string, string> config)
        {
            UpdateConfigControl(tbIP1, config, "ip1");
            UpdateConfigControl(tbPort1, config, "port1");
            UpdateConfigControl(cbProtocol1, config, "netproto1");
            UpdateConfigControl(tbSIAPrefix1, config, "siapre1");
            UpdateConfigControl(tbObjID1, config, "objid1");
            UpdateConfigControl(cbRepObjID1, config, "replace1", isConfigUsesIndex: true);
            UpdateConfigControl(cbTestPeriod1, config, "ltp1", checkLimits: Helper.testPeriodLimits);
            UpdateConfigControl(tbNullTest1, config, "cidNull1");

            UpdateConfigControl(tbIP2, config, "ip2");
            UpdateConfigControl(tbPort2, config, "port2");
            UpdateConfigControl(cbProtocol2, config, "netproto2");
            UpdateConfigControl(tbSIAPrefix2, config, "siapre2");
            UpdateConfigControl(tbObjID2, config, "objid2");
            UpdateConfigControl(cbRepObjID2, config, "replace2", isConfigUsesIndex: true);
            UpdateConfigControl(cbTestPeriod2, config, "ltp2", checkLimits: Helper.testPeriodLimits);
            UpdateConfigControl(tbNullTest2, config, "cidNull2");

            UpdateConfigControl(cbSerialBaudRate, config, "serBR", checkLimits: Helper.baudRateLimits);
            UpdateConfigControl(cbSerialDataBits, config, "serDB", checkLimits: Helper.dataBitLimits);
            UpdateConfigControl(cbSerialParity, config, "serPar", values: Helper.parityValues);
            UpdateConfigControl(cbSerialStopBit, config, "serSB", checkLimits: Helper.stopBitLimits);

            UpdateConfigControl(tbBatteryLow, config, "cidBatt");
            UpdateConfigControl(tbSetupChanged, config, "cidCfgc");
            UpdateConfigControl(tbRelayControlled, config, "cidRel");

            UpdateConfigControl(cbInput1Sensitivity, config, "i1s", checkLimits: Helper.inputSensitivityLimits);
            UpdateConfigControl(cbInput1ContactType, config, "i1t");
            UpdateConfigControl(tbInput1EventType, config, "i1ec");
            UpdateConfigControl(tbInput1EventPart, config, "i1p");
            UpdateConfigControl(tbInput1EventZone, config, "i1z");

            UpdateConfigControl(cbInput2Sensitivity, config, "i2s", checkLimits: Helper.inputSensitivityLimits);
            UpdateConfigControl(cbInput2ContactType, config, "i2t");
            UpdateConfigControl(tbInput2EventType, config, "i2ec");
            UpdateConfigControl(tbInput2EventPart, config, "i2p");
            UpdateConfigControl(tbInput2EventZone, config, "i2z");

            UpdateConfigControl(cbInput3Sensitivity, config, "i3s", checkLimits: Helper.inputSensitivityLimits);
            UpdateConfigControl(cbInput3ContactType, config, "i3t");
            UpdateConfigControl(tbInput3EventType, config, "i3ec");
            UpdateConfigControl(tbInput3EventPart, config, "i3p");
            UpdateConfigControl(tbInput3EventZone, config, "i3z");

            UpdateConfigControl(cbInput4Sensitivity, config, "i4s", checkLimits: Helper.inputSensitivityLimits);
            UpdateConfigControl(cbInput4ContactType, config, "i4t");
            UpdateConfigControl(tbInput4EventType, config, "i4ec");
            UpdateConfigControl(tbInput4EventPart, config, "i4p");
            UpdateConfigControl(tbInput4EventZone, config, "i4z");

            UpdateConfigControl(null, config, "mobOpName");
            UpdateConfigControl(null, config, "mobOpTech");
            UpdateConfigControl(null, config, "mobModeSel");
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");

            UpdateConfigControl(null, config, "o1st");
            UpdateConfigControl(null, config, "o2st");
            UpdateConfigControl(null, config, "o3st");
            UpdateConfigControl(null, config, "o4st");

            if (IsMqttSupport)
            {
                UpdateConfigControl(tbMqttServer, config, "mqttIP");
                UpdateConfigControl(tbMqttPort, config, "mqttPort");
                UpdateConfigControl(tbMqttID, config, "mqttID");
                UpdateConfigControl(tbMqttKeepAlive, config, "mqttKA");
                UpdateConfigControl(tbMqttSubscribeChannel, config, "mqttSubT");
                UpdateConfigControl(tbMqttPublishChannel, config, "mqttPubT");
            }
        }

        /// <summary>
        /// Ignored while IsAllowUpdateConfig is false, that is, after an edit or a file load until
        /// the delayed re-enable. Clearing IsAllowChangeUpdateConfigFlag during the fill stops any
        /// SetProgButton(true) it triggers from blocking updates.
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
        /// The dialog fills cfg in place. While it is open, it can send data itself through
        /// SendDataEvent, with the isUDP choice passed through. On OK, the slot number is Idx+1, so
        /// Idx 0 sends ap1 and pw1, plus mac1 only when Mac is not null.
        /// </summary>
        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var cfg = new WifiSetupWindow.WifiConfig();

            wifiSetupDialog = new WifiSetupWindow(cfg);
            wifiSetupDialog.SendDataEvent += (data, isUDP) => OnSendData(this, data, isUDP);
            if (wifiSetupDialog.ShowDialog() == true)
            {
                var cfgOut = new Dictionary<string, string>
                {
                    { string.Format("ap{0}", cfg.Idx + 1), cfg.AccessPoint },
                    { string.Format("pw{0}", cfg.Idx + 1), cfg.Password }
                };
                if (cfg.Mac != null)
                {
                    cfgOut[string.Format("mac{0}", cfg.Idx + 1)] = cfg.Mac;
                }

                OnSendData(this, cfgOut);
            }
            wifiSetupDialog = null;
        } // btnWifiSetup_MouseLeftButtonDown

        /// <summary>
        /// On OK, the current product and version are passed along with the chosen update type and
        /// file name.
        /// </summary>
        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var cfg = new FwUpdateSetupWindow.UpdateConfig();

            var fwUpdateDialog = new FwUpdateSetupWindow(cfg);
            if (fwUpdateDialog.ShowDialog() == true)
            {
                OnFirmwareUpdateRequest(product, version, cfg.UpdateType, cfg.Filename);
            }
        } // btnFwUpdate_MouseLeftButtonDown

        /// <summary>
        /// Hiding the panel here is what lets OnStatus detect a rejected password on the next dpwd
        /// report. Clearing the box disables the button until new text is typed.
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
        /// Returns null when no Wi-Fi setup dialog is open.
        /// </summary>
        public override DateTime? GetWifiScanStartTime()
        {
            DateTime? scanStartTime = null;
            if (wifiSetupDialog != null)
            {
                scanStartTime = wifiSetupDialog.GetWifiScanStartTime();
            }
            return scanStartTime;
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
            if (wifiSetupDialog != null)
            {
                wifiSetupDialog.ReportWifiScanResult(scanResult);
            }
        }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            btnEnterPassword.IsEnabled = tbPassword.Password.Length > 0;
        }

        /// <summary>
        /// Enter acts like clicking the button. The handler doesn't read its arguments, so null is
        /// passed.
        /// </summary>
        private void tbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                btnEnterPassword_Click(null, null);
            }
        }

        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            // The QR window gets the device ID exactly as currently displayed, which is "-" style
            // text if no gid has arrived yet.
            var qrWindow = new QrCodeWindow(tbDevID.Text, oemCode);
            qrWindow.ShowDialog();
        }

        private void tbAT_GotFocus(object sender, RoutedEventArgs e)
        {
            tbAtHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// string.Format here produces the value "0;pause". Continue and PWRKEY use the same "0;"
        /// prefix with cont and pwrkey.
        /// </summary>
        private void btnPhonePause_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Pause AT commands");
            var cmd = new Dictionary<string, string>
            {
                { "cmd_ate", string.Format("{0};pause", 0) }
            };
            OnSendData(this, cmd);
        }

        private void btnPhoneContinue_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Continue AT commands");
            var cmd = new Dictionary<string, string>
            {
                { "cmd_ate", string.Format("{0};cont", 0) }
            };
            OnSendData(this, cmd);
        }

        private void btnPhonePwrKey_Click(object sender, RoutedEventArgs e)
        {
            OnLog("PWRKEY impulse (3 seconds)");
            var cmd = new Dictionary<string, string>
            {
                { "cmd_ate", string.Format("{0};pwrkey", 0) }
            };
            OnSendData(this, cmd);
        }

        /// <summary>
        /// Sends tbAT's text as cmd_cat and logs it. Empty text sends nothing, and the text box is
        /// not cleared afterwards.
        /// </summary>
        private void StartAt()
        {
            var cmdStr = tbAT.Text;
            if (cmdStr.Length > 0)
            {
                OnLog("Send AT: " + cmdStr);
                var cmd = new Dictionary<string, string>
                {
                    { "cmd_cat", cmdStr }
                };
                OnSendData(this, cmd);
            }
        }

        private ICommand startAtCommand;
        /// <summary>
        /// The command is created on the first get and the same instance is returned after that.
        /// </summary>
        public System.Windows.Input.ICommand StartAtCommand
        {
            get
            {
                startAtCommand = (startAtCommand == null) ?
                    new Helper.SimpleDelegateCommand((object x) => StartAt()) :
                    startAtCommand;
                return startAtCommand;
            }
        }

        private void btnPriority_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPriorityConfig(false);
        }

        /// <summary>
        /// The lock button stays disabled while ShowLockConfig runs, which is passed the opposite
        /// of the current lock state. Resetting IsAllowLockButtonEnable afterwards doesn't enable
        /// the button itself; the next lpwd status does.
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

        /// <summary>
        /// The button is hidden in UserControl_Loaded when the v2.4.600 check fails. This passes 4
        /// and "SW" to ShowOutputSetupWindow.
        /// </summary>
        private void btnOutputSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowOutputSetupWindow(4, "SW");
        }
    }
}
