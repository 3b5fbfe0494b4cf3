/*
 * A WPF view for one device model that shows live device status, edits the device configuration
 * and sends it back. Incoming configuration reaches the controls through OnConfig and
 * OnConfigInternal. A user edit turns the Prog button red and blocks further incoming
 * configuration, so the edit is not overwritten. Programming reads the controls back through
 * GetControlConfig and sends them with OnSendData, unlocking the device first and relocking it
 * afterwards when a lock password is known. Status keys are cached in localStatus, configuration
 * values in localConfig, and the password and lock flags gate which controls are enabled. Modal
 * dialogs cover Wi-Fi, Ethernet, firmware, lock and AT-command tools.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalvaVan
{
    public partial class DeviceViewFireLink : DeviceViewAbstraction
    {
        /// <summary>
        /// The open Wi-Fi dialog, kept only while it is shown so GetWifiScanStartTime and
        /// ReportWifiScanResult can reach it; it is null at all other times.
        /// </summary>
        WifiSetupWindow wifiSetupDialog = null;

        /// <summary>
        /// Backing fields for the lazily created command properties below; each is built on first
        /// access and the same instance is returned afterwards.
        /// </summary>
        ICommand startAtLogCommand;
        ICommand enablePhoneSetupCommand;
        ICommand startAtCommand;

        public DeviceViewFireLink() : base()
        {
            InitializeComponent();

            // Lets SetProgButton(true) clear IsAllowUpdateConfig; OnConfig turns this off only
            // while it is applying device values itself.
            IsAllowChangeUpdateConfigFlag = true;

            btnPass.Visibility = Helper.isSupportsPassword ? Visibility.Visible : Visibility.Collapsed;
            // Starts hidden, so the first status that reports a bad password in OnStatus sees it
            // hidden, shows it and moves focus to the password box.
            tblPassword.Visibility = Visibility.Hidden;
            // Stays collapsed until EnablePhoneSetup decides to show it.
            btnDataConnection.Visibility = Visibility.Collapsed; // default

            _logoImage = logoImage;
            _tbType = tbType;
        }

        public override double GetViewWidth()
        {
            return 1350.0;
        }

        public override double GetViewHeight()
        {
            // Worked value: 885 for most products, and 885 - 15 = 870 when Helper.isProductFL_L2
            // matches.
            double retVal = 885.0;

            if (Helper.isProductFL_L2(product))
            {
                retVal -= 15.0;
            }

            return retVal;
        }

        // Event handlers

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The same references are assigned in the constructor as well; both are refreshed here
            // once the control is loaded.
            _logoImage = logoImage;
            _tbType = tbType;

            FixOEM();

            // Clears the red marker without starting the delayed worker in SetProgButton, because
            // isChangeFlag is false.
            SetProgButton(false, false);

            spInputs6.Visibility = Helper.isProductFL_L2(product) ? Visibility.Visible : Visibility.Collapsed;
            gridInputs6.Visibility = Helper.isProductFL_L2(product) ? Visibility.Visible : Visibility.Collapsed;
            tblKeypadCodes.Visibility = Helper.isProductFL_L2E(product) ? Visibility.Visible : Visibility.Collapsed;

            if (Helper.isProductFL_L2(product))
            {
                tableStatus.RowDefinitions[1].Height = new GridLength(0);       // Hide row #2 (line 0 is header, line 1 contains Ethernet)
                tblCommEventCodes.RowDefinitions[1].Height = new GridLength(0); // Hide row #2 (line 0 is header, line 1 contains Ethernet)
            }

            if (Helper.isProductFL_L2E(product))
            {
                borderInputSettings.SetCurrentValue(Grid.ColumnSpanProperty, 1);      // Use span 1 instead of 2, as no Input-6..10 are shown.
                tblCommInputSettings.ColumnDefinitions[1].Width = new GridLength(0);   // Do not show column 2.
            }

            if (Helper.isFactoryReset)
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Builds the outgoing configuration from the controls. Its keys mirror OnConfigInternal
        /// one for one, with the same product checks, so a new setting must be added in both
        /// methods or it will either never be shown or never be sent.
        /// </summary>
        Dictionary<string, string> GetControlConfig()
        {
            Dictionary<string, string> config = new Dictionary<string, string>();

            UpdateConfigLocal(tbIP1, config, "ip1");
            UpdateConfigLocal(tbPort1, config, "port1");
            UpdateConfigLocal(cbProtocol1, config, "netproto1");
            UpdateConfigLocal(tbSIAPrefix1, config, "siapre1");
            UpdateConfigLocal(tbObjID1, config, "objid1");
            UpdateConfigLocal(cbRepObjID1, config, "replace1", true);
            UpdateConfigLocal(tbDialNum1, config, "callerid1");
            UpdateConfigLocal(cbTestPeriod1, config, "ltp1", false, Helper.testPeriodLimits);
            UpdateConfigLocal(tbNullTest1, config, "cidNull1");

            UpdateConfigLocal(tbIP2, config, "ip2");
            UpdateConfigLocal(tbPort2, config, "port2");
            UpdateConfigLocal(cbProtocol2, config, "netproto2");
            UpdateConfigLocal(tbSIAPrefix2, config, "siapre2");
            UpdateConfigLocal(tbObjID2, config, "objid2");
            UpdateConfigLocal(cbRepObjID2, config, "replace2", true);
            UpdateConfigLocal(tbDialNum2, config, "callerid2");
            UpdateConfigLocal(cbTestPeriod2, config, "ltp2", false, Helper.testPeriodLimits);
            UpdateConfigLocal(tbNullTest2, config, "cidNull2");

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

            // The key for the Ethernet failure code is only sent for products matched by
            // Helper.isProductFL_L2E; for other products the key is left out of the dictionary
            // entirely.
            if (Helper.isProductFL_L2E(product))
            {
                UpdateConfigLocal(tbEthernetFailure, config, "cidEth");
            }
            UpdateConfigLocal(tbPhone1Failure, config, "cidMobNet");
            UpdateConfigLocal(tbPhone2Failure, config, "cidMobNet2");
            UpdateConfigLocal(tbSetupChanged, config, "cidCfgc");
            UpdateConfigLocal(tbRelayControlled, config, "cidRel");
            UpdateConfigLocal(tbCodeTest, config, "codeTest");
            UpdateConfigLocal(tbCodeAlarmAck, config, "codeAlarmAck");
            UpdateConfigLocal(tbCidTest, config, "cidTest");
            UpdateConfigLocal(tbCidAlarmAck, config, "cidAlarmAck");

            UpdateConfigLocal(tbInput1EventType, config, "i1ec");
            UpdateConfigLocal(tbInput2EventType, config, "i2ec");
            UpdateConfigLocal(tbInput3EventType, config, "i3ec");
            UpdateConfigLocal(tbInput4EventType, config, "i4ec");
            UpdateConfigLocal(tbInput5EventType, config, "i5ec");
            // Inputs 6 to 10 are only included for products matched by Helper.isProductFL_L2,
            // which are the same products that show these controls in UserControl_Loaded.
            if (Helper.isProductFL_L2(product))
            {
                UpdateConfigLocal(tbInput6EventType, config, "i6ec");
                UpdateConfigLocal(tbInput7EventType, config, "i7ec");
                UpdateConfigLocal(tbInput8EventType, config, "i8ec");
                UpdateConfigLocal(tbInput9EventType, config, "i9ec");
                UpdateConfigLocal(tbInput10EventType, config, "i10ec");
            }

            // Packs three check boxes into one bit mask: 0x01 for cbPfBatt, 0x02 for cbPfIn3 and
            // 0x04 for cbPfIn4. Example: cbPfBatt and cbPfIn4 checked gives 1 | 4 = 5, which is
            // sent as "5". OnConfigInternal unpacks the same bits.
            int trFlags = 0;
            if (cbPfBatt.IsChecked.GetValueOrDefault())
            {
                trFlags |= 0x01;
            }
            if (cbPfIn3.IsChecked.GetValueOrDefault())
            {
                trFlags |= 0x02;
            }
            if (cbPfIn4.IsChecked.GetValueOrDefault())
            {
                trFlags |= 0x04;
            }
            config["trFlags"] = trFlags.ToString();

            return config;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // In factory reset mode the button performs FactoryReset; otherwise it sends a single
            // reset command key to the device.
            if (Helper.isFactoryReset)
            {
                FactoryReset();
            }
            else
            {
                Dictionary<string, string> config = new Dictionary<string, string>();
                config["cmd_rst"] = "1";
                OnSendData(this, config, false);
            }
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.DefaultExt = ".sdc";
            openFileDialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (openFileDialog.ShowDialog() == true)
            {
                // LoadConfig receives a predicate that tests the device type found in the file; a
                // null result is treated as a failed load and reported with a message box.
                Dictionary<string, string> config = LoadConfig(openFileDialog.FileName, deviceType => Helper.isNameDCom(deviceType));

                if (config != null)
                {
                    Helper.lastLoadedConfigFilename = openFileDialog.FileName;
                    // Fills the controls directly, bypassing the IsAllowUpdateConfig check that
                    // OnConfig applies.
                    OnConfigInternal(config);

                    IsAllowChangeUpdateConfigFlag = true;
                    // The load time is read by the delayed worker in SetProgButton(false).
                    // Programming within 3 seconds of this load leaves the update flags untouched.
                    loadConfigTime = DateTime.UtcNow;
                    // Marks the loaded values as not yet programmed and stops device configuration
                    // from overwriting them.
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
            // The control values are read before the dialog opens, so the file holds exactly what
            // the controls show at the moment of the click.
            Dictionary<string, string> config = GetControlConfig();

            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            // The device type is offered as the default file name and is also stored in the file
            // next to the settings.
            saveFileDialog.FileName = DeviceType;
            saveFileDialog.DefaultExt = ".sdc";
            saveFileDialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (saveFileDialog.ShowDialog() == true)
            {
                Helper.FileConfig fileConfig = new Helper.FileConfig()
                {
                    deviceType = DeviceType,
                    config     = config
                };
                Helper.SaveConfig(saveFileDialog.FileName, fileConfig);
            }
        }

        /// <summary>
        /// isSet true marks pending edits: the button turns red and, when
        /// IsAllowChangeUpdateConfigFlag is set, incoming configuration is blocked. isSet false
        /// restores the normal background and, unless isChangeFlag is false, starts the delayed
        /// worker below.
        /// </summary>
        void SetProgButton(bool isSet, bool isChangeFlag = true)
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
                    // Runs on a worker thread so the 3-second wait does not block the UI. The two
                    // flags are set only if the last file load was more than 3 seconds ago (or there was
                    // none) and no edit has marked the button again.
                    new TaskFactory().StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(3000);

                        // Do not change this immediately, if the changed value is still coming back.
                        bool isAllow = true;
                        // With no file load recorded, isAllow stays true. Example: a load 1.2 s
                        // before the worker wakes gives elapsed of about 1200 ms, which is not
                        // above 3000, so nothing is changed.
                        if (loadConfigTime != null)
                        {
                            var elapsed = DateTime.UtcNow - loadConfigTime;
                            isAllow = elapsed?.TotalMilliseconds > 3000.0;
                        }
                        if (isAllow)
                        {
                            AllowUpdateConfigUnlessEdited(btnProg);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Sends the current control values, then logs success and clears the red marker. If
        /// localConfig holds a lock password, the device is relocked one second later on the UI
        /// thread.
        /// </summary>
        void ProgramConfig()
        {
            Dictionary<string, string> config = GetControlConfig();
            OnSendData(this, config, false);

            // For firmware that Helper.IsSupportedVersion rejects, an extra command is sent after
            // a one-second pause on the calling thread.
            if (!Helper.IsSupportedVersion(version, null))
            {
                System.Threading.Thread.Sleep(1000);
                // The doubled braces escape to literal braces, so the formatted command is
                // modL("p_cmd_process", "{gfc: 1}").
                string cmd = string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1");
                OnSendCommand(cmd);
            }

            OnLog("Device programmed!");
            SetProgButton(false);

            // The worker sleeps so the programming data goes out before the lock.
            // Dispatcher.Invoke then runs LockDevice on the UI thread. A missing lockFlags key is
            // passed as an empty string.
            new TaskFactory().StartNew(() =>
            {
                if (localConfig.ContainsKey("lockPassword"))
                {
                    System.Threading.Thread.Sleep(1000);
                    Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback((o) =>
                    {
                        LockDevice(localConfig["lockPassword"], localConfig.ContainsKey("lockFlags") ? localConfig["lockFlags"] : "");
                        return null;
                    }), null);
                }
            });
        }

        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            // A locked device with a known password is unlocked first. The worker thread waits one
            // second and then programs on the UI thread, so the order is unlock, program and,
            // inside ProgramConfig, relock. Without a stored password the configuration is sent
            // directly.
            if (isDeviceLocked && localConfig.ContainsKey("lockPassword"))
            {
                new TaskFactory().StartNew(() =>
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback((o) =>
                    {
                        UnlockDevice(localConfig["lockPassword"], false);
                        return null;
                    }), null);
                    System.Threading.Thread.Sleep(1000);
                    Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback((o) =>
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
        /// Only changes made while the control has keyboard focus count as user edits. Values
        /// written into controls by OnConfigInternal therefore do not turn the Prog button red.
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
            // The event argument is not used by All_TextChanged, so null is passed.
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
        /// Lines over 120 characters are split, and each part becomes its own time-stamped line
        /// through a recursive call. Example: a 300-character message becomes lines of 120, 120 and
        /// 60 characters.
        /// </summary>
        public override void OnLog(string log)
        {
            string nextLog = null;
            int maxLogLength = 120;
            if (log.Length > maxLogLength)
            {
                nextLog = log.Substring(maxLogLength);
                log = log.Substring(0, maxLogLength);
            }

            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");

            // Limit size of log, remove 20% if more than 50kB
            int maxSize = 50 * 1024;
            if (tbLog.SelectionLength > 0)
            {
                // If text is selected, then do not clear it by any chance. Wait until a bit more data arrives.
                maxSize *= 2;
            }
            if (tbLog.Text.Length > maxSize)
            {
                // Keeps only the last four fifths of the limit. Example: at 52,000 characters with
                // no selection, start = 52,000 - 40,960 = 11,040, so the newest 40,960 characters
                // remain. With a selection the limit doubles, and 81,920 characters are kept once
                // the text passes 102,400.
                int start = tbLog.Text.Length - ((maxSize / 5) * 4);
                string text = tbLog.Text.Remove(0, start);
                tbLog.Clear();
                tbLog.AppendText(text);
            }
            // Auto-scroll is skipped while text is selected, so a selection the user is reading is
            // not scrolled away.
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
        /// HasAnimatedProperties serves as the "already pulsing" check, so repeated alarm statuses
        /// do not restart the animation. Each fade from 1.0 to 0.2 takes 300 ms and reverses,
        /// giving a 600 ms cycle that runs until stopped.
        /// </summary>
        private void ApplyPulseAnimation(Image img, bool startPulse)
        {
            if (startPulse)
            {
                if (!img.HasAnimatedProperties)
                {
                    var pulse = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1.0,
                        To = 0.2,
                        Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                        AutoReverse = true,
                        RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                    };

                    img.BeginAnimation(UIElement.OpacityProperty, pulse);
                }
            }
            else
            {
                if (img.HasAnimatedProperties)
                {
                    // Passing null removes the animation; opacity is then set to 1.0 so the image
                    // ends fully opaque.
                    img.BeginAnimation(UIElement.OpacityProperty, null);
                    img.Opacity = 1.0;
                }
            }
        }

        /// <summary>
        /// Applies one status dictionary, which may hold any subset of keys; absent keys leave
        /// their controls untouched. Most handled values are also copied into localStatus, which
        /// later statuses read back.
        /// </summary>
        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            if (status.ContainsKey("dpwd"))
            {
                int dpwd;
                // A value that does not parse leaves dpwd at 0, which counts as a wrong password.
                int.TryParse(status["dpwd"], out dpwd);
                isDevicePasswordOK = (dpwd == 1);
                bool setFocus = false;
                if (!isDevicePasswordOK)
                {
                    // Switch to Password page.
                    if (tblPassword.Visibility == Visibility.Hidden)
                    {
                        setFocus = true;
                    }
                }

                // A wrong password disables every settings table and the file, password and Prog
                // buttons, and shows the password panel.
                tblMs1Settings.IsEnabled = isDevicePasswordOK;
                tblMs2Settings.IsEnabled = isDevicePasswordOK;
                tblModemSettings.IsEnabled = isDevicePasswordOK;
                tblModemSettings2.IsEnabled = isDevicePasswordOK;
                tblCommEventCodes.IsEnabled = isDevicePasswordOK;
                tblPassword.Visibility = isDevicePasswordOK ? Visibility.Hidden : Visibility.Visible;
                btnOpen.IsEnabled = isDevicePasswordOK;
                btnSave.IsEnabled = isDevicePasswordOK;
                btnPass.IsEnabled = isDevicePasswordOK;
                btnProg.IsEnabled = isDevicePasswordOK;

                if (setFocus)
                {
                    // Clear entered password when page is refreshed, and focus to it.
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            if (status.ContainsKey("lpwd"))
            {
                int lpwd;
                int.TryParse(status["lpwd"], out lpwd);
                bool oldValue = isDeviceLocked;
                isDeviceLocked = (lpwd == 1);
                // IsAllowLockButtonEnable is false while btnLock_Click has the lock dialog open,
                // so status updates keep the button disabled during that time.
                btnLock.IsEnabled = IsAllowLockButtonEnable;

                if (oldValue != isDeviceLocked)
                {
                    Helper.SetImageFromResource(imgLock, isDeviceLocked ? "padlock_unlocked.png" : "padlock.png");
                }

                // Helper.unlockPassword is used once: it unlocks the device only if the status
                // reports it locked, and it is cleared in either case.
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

            int simIdx = -1;
            if (status.ContainsKey("simIdx"))
            {
                int.TryParse(status["simIdx"], out simIdx);
            }

            // Catching duplicated statuses: dconn; psig; mobOp
            int dconnp = -1;
            string modOp = null;
            // The combined dconn key carries state and operator as "state;operator", for example
            // "2;Net" gives dconnp 2 and operator "Net". A value with fewer than two parts is
            // ignored entirely, leaving dconnp at -1. Without dconn, the separate dconnp and mobOp
            // keys are read instead.
            if (status.ContainsKey("dconn"))
            {
                string[] dconnParts = status["dconn"].Split(';');
                if (dconnParts.Length >= 2)
                {
                    int.TryParse(dconnParts[0], out dconnp);
                    modOp = dconnParts[1];
                    localStatus["dconn"] = status["dconn"];
                }
            }
            else
            {
                if (status.ContainsKey("dconnp"))
                {
                    int.TryParse(status["dconnp"], out dconnp);
                }
                if (status.ContainsKey("mobOp"))
                {
                    modOp = status["mobOp"];
                }
            }
            // State 1 shows the translated connecting text. State 2 shows dtype when present,
            // otherwise a technology chosen by product; any other state shows "-". Example: dconnp
            // 2 with no dtype on a 3G product matched by isProductSingularW3G shows "3G Net".
            if (dconnp >= 0)
            {
                string connectionString = "-";
                string operatorName = "";
                if (modOp != null)
                {
                    if (modOp.Length > 0)
                    {
                        operatorName = modOp;
                    }
                    localStatus["modOp"] = modOp;
                }

                if (dconnp == 1)
                {
                    connectionString = Translate.GetValue("statusDconnConnecting");
                }
                else if (dconnp == 2)
                {
                    if (status.ContainsKey("dtype"))
                    {
                        connectionString = status["dtype"];
                    }
                    else if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product))
                    {
                        connectionString = "2G";
                    }
                    else if (Helper.isProductSingularW3G(product))
                    {
                        connectionString = "3G";
                    }
                    else if (Helper.isProductSingularW4G(product))
                    {
                        connectionString = "4G";
                    }
                }

                // The connection state is cached before psig is handled below, so a signal value
                // in the same status already sees the new state.
                localStatus["dconnp"] = Convert.ToString(dconnp);
                tbDataConnection.Text = $"{connectionString} {operatorName}";
            }

            if (status.ContainsKey("psig"))
            {
                if (int.TryParse(status["psig"], out int psig))
                {
                    int storedDconnp = 0;
                    if (localStatus.ContainsKey("dconnp"))
                    {
                        int.TryParse(localStatus["dconnp"], out storedDconnp);
                    }
                    if (storedDconnp == 2)
                    {
                        // Signal is scaled from 0-31 to a percentage with integer division.
                        // Example: psig 20 gives 2000 / 31 = 64%, and 31 gives 100%. It is shown
                        // only while the cached state is 2; otherwise "-" is shown.
                        tbGSMSignal.Text = $"{psig * 100 / 31}%";
                    }
                    else
                    {
                        tbGSMSignal.Text = "-";
                    }
                    localStatus["psig"] = status["psig"];
                }
            }

            int dconnp2 = -1;
            string modOp2 = null;
            // The second modem follows the same rules as the first, using the keys dconn2,
            // dconnp2, mobOp2, dtype2 and psig2.
            if (status.ContainsKey("dconn2"))
            {
                string[] dconn2Parts = status["dconn2"].Split(';');
                if (dconn2Parts.Length >= 2)
                {
                    int.TryParse(dconn2Parts[0], out dconnp2);
                    modOp2 = dconn2Parts[1];
                    localStatus["dconn2"] = status["dconn2"];
                }
            }
            else
            {
                if (status.ContainsKey("dconnp2"))
                {
                    int.TryParse(status["dconnp2"], out dconnp2);
                }
                if (status.ContainsKey("mobOp2"))
                {
                    modOp2 = status["mobOp2"];
                }
            }
            if (dconnp2 >= 0)
            {
                string connectionString = "-";
                string operatorName = "";
                if (modOp2 != null)
                {
                    if (modOp2.Length > 0)
                    {
                        operatorName = modOp2;
                    }
                    localStatus["modOp2"] = modOp2;
                }

                if (dconnp2 == 1)
                {
                    connectionString = Translate.GetValue("statusDconnConnecting");
                }
                else if (dconnp2 == 2)
                {
                    if (status.ContainsKey("dtype2"))
                    {
                        connectionString = status["dtype2"];
                    }
                    else if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product))
                    {
                        connectionString = "2G";
                    }
                    else if (Helper.isProductSingularW3G(product))
                    {
                        connectionString = "3G";
                    }
                    else if (Helper.isProductSingularW4G(product))
                    {
                        connectionString = "4G";
                    }
                }

                localStatus["dconnp2"] = Convert.ToString(dconnp2);
                tbDataConnection2.Text = $"{connectionString} {operatorName}";
            }

            if (status.ContainsKey("psig2"))
            {
                if (int.TryParse(status["psig2"], out int psig2))
                {
                    int storedDconnp2 = 0;
                    if (localStatus.ContainsKey("dconnp2"))
                    {
                        int.TryParse(localStatus["dconnp2"], out storedDconnp2);
                    }
                    if (storedDconnp2 == 2)
                    {
                        tbGSMSignal2.Text = $"{psig2 * 100 / 31}%";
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
                if (int.TryParse(status["ethConn"], out int ethConn))
                {
                    // ethConn 2 binds the connected text, 1 the waiting-for-IP text, and any other
                    // parsed number the disconnected text.
                    tbEthernetConnection.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue((ethConn == 2) ? "statusConnected" : ((ethConn == 1) ? "statusWaitingForIP" : "statusDisconnected")));
                    localStatus["ethConn"] = status["ethConn"];
                }
            }

            UpdateStatusControl(tbMS1, status, "ms1");
            UpdateStatusControl(tbMS2, status, "ms2");

            // Keys i1 to i10 match these arrays by position. Value 1 is an alarm, shown with the
            // fault image and a pulsing animation. Value 2 is ready. Any other number keeps the
            // fault image but gets the sabotage tooltip and stops the pulse.
            Image[] images = new Image[] { imgIn1, imgIn2, imgIn3, imgIn4, imgIn5, imgIn6, imgIn7, imgIn8, imgIn9, imgIn10 };
            TextBlock[] labels = new TextBlock[] { tbIn1, tbIn2, tbIn3, tbIn4, tbIn5, tbIn6, tbIn7, tbIn8, tbIn9, tbIn10 };
            for (int i = 0; i < images.Length; i++)
            {
                string id = $"i{i + 1}";
                if (status.ContainsKey(id))
                {
                    if (int.TryParse(status[id], out int val))
                    {
                        Helper.SetImageFromResource(images[i], (val == 1) ? "io_led_fault.png" : ((val == 2) ? "io_led_ready.png" : "io_led_fault.png"));
                        labels[i].Foreground = Brushes.White;
                        labels[i].SetBinding(ToolTipProperty, Translate.GetBindingValue((val == 1) ? "statusAlarm" : ((val == 2) ? "statusReady" : "statusSabotage")));
                        localStatus[id] = status[id];

                        ApplyPulseAnimation(images[i], val == 1); // Alarm state
                    }
                }
            }

            Image[] imagesO = new Image[] { imgOut1, imgOut2, imgOut3 };
            TextBlock[] labelsO = new TextBlock[] { tbOut1, tbOut2, tbOut3 };
            for (int i = 0; i < imagesO.Length; i++)
            {
                // Relay keys r1 to r3; any nonzero value counts as active and switches the label
                // to black text.
                string id = $"r{i + 1}";
                if (status.ContainsKey(id))
                {
                    if (int.TryParse(status[id], out int val))
                    {
                        Helper.SetImageFromResource(imagesO[i], (val != 0) ? "io_led_active.png" : "io_led_inactive.png");
                        labelsO[i].Foreground = (val != 0) ? Brushes.Black : Brushes.White;
                        labelsO[i].SetBinding(ToolTipProperty, Translate.GetBindingValue((val != 0) ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[id] = status[id];
                    }
                }
            }

            if (status.ContainsKey("batt"))
            {
                // The battery value is shown exactly as received, followed by "V".
                tbVoltage.Text = $"{status["batt"]}V";
                localStatus["batt"] = status["batt"];
            }
        }

        /// <summary>
        /// Writes configuration values into the controls, with the same keys and product checks as
        /// GetControlConfig.
        /// </summary>
        void OnConfigInternal(Dictionary<string, string> config)
        {
            UpdateConfigControl(tbIP1, config, "ip1");
            UpdateConfigControl(tbPort1, config, "port1");
            UpdateConfigControl(cbProtocol1, config, "netproto1");
            UpdateConfigControl(tbSIAPrefix1, config, "siapre1");
            UpdateConfigControl(tbObjID1, config, "objid1");
            UpdateConfigControl(cbRepObjID1, config, "replace1", true);
            UpdateConfigControl(tbDialNum1, config, "callerid1");
            UpdateConfigControl(cbTestPeriod1, config, "ltp1", false, Helper.testPeriodLimits);
            UpdateConfigControl(tbNullTest1, config, "cidNull1");

            UpdateConfigControl(tbIP2, config, "ip2");
            UpdateConfigControl(tbPort2, config, "port2");
            UpdateConfigControl(cbProtocol2, config, "netproto2");
            UpdateConfigControl(tbSIAPrefix2, config, "siapre2");
            UpdateConfigControl(tbObjID2, config, "objid2");
            UpdateConfigControl(cbRepObjID2, config, "replace2", true);
            UpdateConfigControl(tbDialNum2, config, "callerid2");
            UpdateConfigControl(cbTestPeriod2, config, "ltp2", false, Helper.testPeriodLimits);
            UpdateConfigControl(tbNullTest2, config, "cidNull2");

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

            if (Helper.isProductFL_L2E(product))
            {
                UpdateConfigControl(tbEthernetFailure, config, "cidEth");
            }
            UpdateConfigControl(tbPhone1Failure, config, "cidMobNet");
            UpdateConfigControl(tbPhone2Failure, config, "cidMobNet2");
            UpdateConfigControl(tbSetupChanged, config, "cidCfgc");
            UpdateConfigControl(tbRelayControlled, config, "cidRel");
            UpdateConfigControl(tbCodeTest, config, "codeTest");
            UpdateConfigControl(tbCodeAlarmAck, config, "codeAlarmAck");
            UpdateConfigControl(tbCidTest, config, "cidTest");
            UpdateConfigControl(tbCidAlarmAck, config, "cidAlarmAck");

            UpdateConfigControl(tbInput1EventType, config, "i1ec");
            UpdateConfigControl(tbInput2EventType, config, "i2ec");
            UpdateConfigControl(tbInput3EventType, config, "i3ec");
            UpdateConfigControl(tbInput4EventType, config, "i4ec");
            UpdateConfigControl(tbInput5EventType, config, "i5ec");
            if (Helper.isProductFL_L2(product))
            {
                UpdateConfigControl(tbInput6EventType, config, "i6ec");
                UpdateConfigControl(tbInput7EventType, config, "i7ec");
                UpdateConfigControl(tbInput8EventType, config, "i8ec");
                UpdateConfigControl(tbInput9EventType, config, "i9ec");
                UpdateConfigControl(tbInput10EventType, config, "i10ec");
            }

            // Not used on control
            UpdateConfigControl(null, config, "mobOpName");
            UpdateConfigControl(null, config, "mobOpTech");
            UpdateConfigControl(null, config, "mobModeSel");
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");
            UpdateConfigControl(null, config, "lockFlags");
            UpdateConfigControl(null, config, "lockPassword");

            UpdateConfigControl(null, config, "ethCType");
            UpdateConfigControl(null, config, "ethIP");

            if (config.ContainsKey("trFlags"))
            {
                // The check boxes are rewritten only when trFlags differs from the cached value,
                // so repeated identical configuration does not undo the user's ticks. A value that
                // does not parse leaves both the boxes and the cache unchanged.
                if (!localConfig.ContainsKey("trFlags") || !config["trFlags"].Equals(localConfig["trFlags"]))
                {
                    string str = config["trFlags"];
                    if (int.TryParse(str, out int trFlags))
                    {
                        cbPfBatt.IsChecked = ((trFlags & 0x01) != 0);
                        cbPfIn3.IsChecked = ((trFlags & 0x02) != 0);
                        cbPfIn4.IsChecked = ((trFlags & 0x04) != 0);
                        localConfig["trFlags"] = str;
                    }
                }
            }
        }

        public override void OnConfig(Dictionary<string, string> config)
        {
            // Device configuration is ignored while user edits are pending. Turning the flag off
            // during the update makes any SetProgButton(true) raised meanwhile only colour the
            // button, without blocking later updates.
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

        // Wifi
        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WifiSetupWindow.WifiConfig config = new WifiSetupWindow.WifiConfig();
            wifiSetupDialog = new WifiSetupWindow(config);
            // Sends made by the dialog, such as scans, are forwarded through OnSendData, and the
            // dialog's UDP choice is passed through.
            wifiSetupDialog.SendDataEvent += (cfg, isUDP) => { return OnSendData(this, cfg, isUDP); };
            if (wifiSetupDialog.ShowDialog() == true)
            {
                Dictionary<string, string> cfg = new Dictionary<string, string>();
                // config.Idx is zero-based, so Idx 0 writes keys ap1 and pw1. mac1 is added only
                // when the dialog supplied a MAC address.
                cfg[$"ap{config.Idx + 1}"] = config.AccessPoint;
                cfg[$"pw{config.Idx + 1}"] = config.Password;
                if (config.Mac != null)
                {
                    cfg[$"mac{config.Idx + 1}"] = config.Mac;
                }
                OnSendData(this, cfg, false);
            }
            // Cleared after the modal dialog closes, so scan results arriving later are dropped by
            // ReportWifiScanResult.
            wifiSetupDialog = null;
        }

        // Firmware update
        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FwUpdateSetupWindow.UpdateConfig config = new FwUpdateSetupWindow.UpdateConfig();
            FwUpdateSetupWindow dialog = new FwUpdateSetupWindow(config);
            if (dialog.ShowDialog() == true)
            {
                // The current product and firmware version are passed along with the update type
                // and file chosen in the dialog.
                OnFirmwareUpdateRequest(product, version, config.UpdateType, config.Filename);
            }
        }

        private void btnEnterPassword_Click(object sender, RoutedEventArgs e)
        {
            // Enter custom password in UI
            DevicePassword = tbPassword.Password;
            // The password is only stored locally here; whether it is accepted shows up in the
            // next status through dpwd.
            IsDevicePasswordSet = true;

            // Switch to normal page
            tblPassword.Visibility = Visibility.Hidden;
            // Clear entered password
            tbPassword.Password = "";
            // The button stays disabled until tbPassword_PasswordChanged sees a non-empty password
            // again.
            btnEnterPassword.IsEnabled = false;
        }

        public override DateTime? GetWifiScanStartTime()
        {
            DateTime? retVal = null;
            if (wifiSetupDialog != null)
            {
                // Returns null when no Wi-Fi dialog is open.
                retVal = wifiSetupDialog.GetWifiScanStartTime();
            }
            return retVal;
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
            if (wifiSetupDialog != null)
            {
                wifiSetupDialog.ReportWifiScanResult(scanResult);
            }
        }

        void StartAtLog()
        {
            OnLog("Enable AT log");

            Dictionary<string, string> config = new Dictionary<string, string>();
            // Sends the AT log command; the AT input block is shown only when
            // Helper.IsSupportedVersion accepts the firmware against v1.16.306.
            config["cmd_ate"] = "0";
            OnSendData(this, config, false);

            // AT commands can be enabled from FL v1.16.306
            if (Helper.IsSupportedVersion(version, "v1.16.306"))
            {
                gridAtBlock.Visibility = Visibility.Visible;
            }
        }

        public ICommand StartAtLogCommand
        {
            get
            {
                // The ?? assignment builds the command on the first get and returns the cached
                // instance afterwards.
                startAtLogCommand = startAtLogCommand ?? new Helper.SimpleDelegateCommand((x) => StartAtLog());
                return startAtLogCommand;
            }
        }

        void EnablePhoneSetup()
        {
            // Hides the button again if the password is not accepted or the version check against
            // v1.15.284 fails.
            btnDataConnection.Visibility = (isDevicePasswordOK && Helper.IsSupportedVersion(version, "v1.15.284")) ? Visibility.Visible : Visibility.Collapsed;
        }

        public ICommand EnablePhoneSetupCommand
        {
            get
            {
                enablePhoneSetupCommand = enablePhoneSetupCommand ?? new Helper.SimpleDelegateCommand((x) => EnablePhoneSetup());
                return enablePhoneSetupCommand;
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
                btnEnterPassword_Click(null, null);
            }
        }

        private void btnDataConnection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPhoneConfig();
        }

        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            // The QR window is built from the device ID currently shown in tbDevID and the OEM
            // code.
            new QrCodeWindow(tbDevID.Text, oemCode).ShowDialog();
        }

        private void tbAT_GotFocus(object sender, RoutedEventArgs e)
        {
            tbAtHint.Visibility = Visibility.Collapsed;
        }

        private void btnPhonePause_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Pause AT commands");

            Dictionary<string, string> config = new Dictionary<string, string>();
            // Pause, continue and PWRKEY all use the same command key, with a different suffix
            // after the semicolon.
            config["cmd_ate"] = "0;pause";
            OnSendData(this, config, false);
        }

        private void btnPhoneContinue_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Continue AT commands");

            Dictionary<string, string> config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;cont";
            OnSendData(this, config, false);
        }

        private void btnPhonePwrKey_Click(object sender, RoutedEventArgs e)
        {
            OnLog("PWRKEY impulse (3 seconds)");

            Dictionary<string, string> config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;pwrkey";
            OnSendData(this, config, false);
        }

        void StartAt()
        {
            string text = tbAT.Text;
            // Empty input is ignored; otherwise the text is sent unchanged under cmd_cat.
            if (text.Length > 0)
            {
                OnLog("Send AT: " + text);

                Dictionary<string, string> config = new Dictionary<string, string>();
                config["cmd_cat"] = text;
                OnSendData(this, config, false);
            }
        }

        public ICommand StartAtCommand
        {
            get
            {
                startAtCommand = startAtCommand ?? new Helper.SimpleDelegateCommand((x) => StartAt());
                return startAtCommand;
            }
        }

        private void btnPriority_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPriorityConfig2(true, false, true);
        }

        private void btnLock_Click(object sender, RoutedEventArgs e)
        {
            // Locking is offered only when Helper.IsSupportedVersion accepts the firmware against
            // v1.16.339. Otherwise a translated message is shown.
            if (Helper.IsSupportedVersion(version, "v1.16.339"))
            {
                // While ShowLockConfig runs, lpwd statuses keep the button disabled. This method
                // does not re-enable the button; OnStatus does that on the next lpwd status.
                IsAllowLockButtonEnable = false;
                btnLock.IsEnabled = false;
                // The argument requests locking when the device is unlocked and unlocking when it
                // is locked.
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

            // A missing or unparseable ethCType, or any value other than 1, falls back to 0.
            int ipMode = 0; // 0 is DHCP, 1 is static IP
            if (localConfig.ContainsKey("ethCType"))
            {
                int.TryParse(localConfig["ethCType"], out ipMode);
                if (ipMode != 1) ipMode = 0;
            }
            config.IpMode = ipMode;

            config.Ip = "";
            config.Gateway = "";
            config.SubnetMask = "";
            config.DNS1 = "";
            config.DNS2 = "";
            if (localConfig.ContainsKey("ethIP"))
            {
                string[] ip = localConfig["ethIP"].Split(';');
                if (ip.Length > 0)
                {
                    config.Ip = ip[0];
                }
                if (ip.Length > 1)
                {
                    config.Gateway = ip[1];
                }
                if (ip.Length > 2)
                {
                    config.SubnetMask = ip[2];
                }
                if (ip.Length > 3)
                {
                    config.DNS1 = ip[3];
                }
                if (ip.Length > 4)
                {
                    config.DNS2 = ip[4];
                }
            }

            EthernetSetupWindow dialog = new EthernetSetupWindow(config);
            if (dialog.ShowDialog() == true)
            {
                // localConfig is updated before sending so that reopening the dialog shows the new
                // values. Empty fields are kept as empty slots, for example "a;b;c;;".
                localConfig["ethCType"] = $"{config.IpMode}";
                localConfig["ethIP"] = $"{config.Ip};{config.Gateway};{config.SubnetMask};{config.DNS1};{config.DNS2}";

                // Send to device
                Dictionary<string, string> cfg = new Dictionary<string, string>();
                cfg["ethCType"] = localConfig["ethCType"];
                cfg["ethIP"] = localConfig["ethIP"];
                OnSendData(this, cfg, false);
            }
        }

    }
}
