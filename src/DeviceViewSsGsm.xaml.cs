/*
 * Shows one device's live status and settings in a WPF view and sends the user's changes back to
 * it as string key/value dictionaries. Settings from the device or from a .sdc file come in
 * through OnConfig, which converts units and fills the controls. GetControlConfig reverses that
 * for programming and saving. OnStatus updates indicators and unlocks the settings panels only
 * after the device reports an accepted password. Any edit made while a control has keyboard focus
 * turns the Prog button red and blocks config updates. Programming clears the red and lets updates
 * resume after a short delay. The localStatus and localConfig caches are shared with the base
 * view.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using static CalvaVan.Helper;
using static CalvaVan.Translate;
using static CalvaVan.WifiSetupWindow;

namespace CalvaVan
{
    public partial class DeviceViewSsGsm : DeviceViewAbstraction
    {
        /// <summary>
        /// Both commands are created the first time their property is read and reused after that.
        /// </summary>
        private ICommand startAtLogCommand; private ICommand startDiscoveryCommand;

        /// <summary>
        /// The same array is passed when reading and when writing the i1t and i2t combo boxes, so
        /// both directions map through the same list.
        /// </summary>
        private string[] typeValues = new string[] { "NO", "NC" };

        public DeviceViewSsGsm()
        {
            InitializeComponent();
            // The password panel starts hidden. OnStatus treats a hidden panel plus a rejected
            // password as a failed login, so this initial state matters.
            btnPass.Visibility = Helper.isSupportsPassword ? Visibility.Visible : Visibility.Collapsed;
            tblPassword.Visibility = Visibility.Hidden;
            // These hand the logo image and type text block to the base view; the Loaded handler
            // assigns them again.
            _logoImage = logoImage;
            _tbType = tbType;
        }

        public override double GetViewWidth() { return 1300; }

        public override double GetViewHeight() { return 747; }

        /// <summary>
        /// When isSet is true, an edit is pending: the button turns red and, if
        /// IsAllowChangeUpdateConfigFlag permits, IsAllowUpdateConfig is cleared. When isSet is
        /// false, the red is removed and, if isChangeFlag is set, control is handed back after a
        /// delay.
        /// </summary>
        private void SetProgButton(bool isSet, bool isChangeFlag = true)
        {
            if (isSet)
            {
                btnProg.Background = System.Windows.Media.Brushes.Red;
                if (IsAllowChangeUpdateConfigFlag)
                    IsAllowUpdateConfig = false;
            }
            else
            {
                btnProg.ClearValue(Button.BackgroundProperty);
                if (isChangeFlag)
                    new TaskFactory().StartNew(() =>
                    {
                        // The wait runs on a pool thread, so the UI is not blocked for these 3
                        // seconds before AllowUpdateConfigUnlessEdited receives btnProg.
                        Thread.Sleep(3000);
                        AllowUpdateConfigUnlessEdited(btnProg);
                    });
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _logoImage = logoImage;
            _tbType = tbType;

            FixOEM();

            // When IsSupportedVersion rejects the version against this threshold, all five
            // notification switches are forced on and column 7 of the door phone grid is collapsed
            // to zero width.
            if (!Helper.IsSupportedVersion(version, "v1.16.357"))
            {
                cbNotificationEnableIn1.IsChecked = true;
                cbNotificationEnableIn2.IsChecked = true;
                cbNotificationEnableTemp1.IsChecked = true;
                cbNotificationEnableTemp2.IsChecked = true;
                cbNotificationEnableTest.IsChecked = true;
                tblDoorPhoneSettings.ColumnDefinitions[7].Width = new GridLength(0);
            }

            // Passing false for isChangeFlag clears the red without starting the delayed update
            // task.
            SetProgButton(false, false);

            SetEventColor();

            if (Helper.isFactoryReset)
                OnLog("WARNING: Factory reset mode is enabled!");
        }

        /// <summary>
        /// Packs the four per-number checkboxes into one integer. The relay bit is 0x1, the
        /// acknowledge bit is 0x8, and the call and SMS bits come from StFlags. For example, relay
        /// plus acknowledge gives 1 | 8 = 9. OnConfig decodes the same bits.
        /// </summary>
        private int GetFlag(CheckBox cbRelay, CheckBox cbCall, CheckBox cbSms, CheckBox cbAck)
        {
            int res = 0;
            res |= (cbRelay.IsChecked == true) ? 0x1 : 0;
            res |= (cbCall.IsChecked == true) ? (int)StFlags.CALL_ENABLE : 0;
            res |= (cbSms.IsChecked == true) ? (int)StFlags.SMS_ENABLE : 0;
            res |= (cbAck.IsChecked == true) ? 0x8 : 0;
            return res;
        }

        /// <summary>
        /// Builds the dictionary that is sent to the device or saved to file. Keys and units must
        /// match what OnConfig expects, because saved files are loaded back through OnConfig.
        /// </summary>
        private Dictionary<string, string> GetControlConfig()
        {
            Dictionary<string, string> config = new Dictionary<string, string>();

            UpdateConfigLocal(tbPINCode, config, "pin");
            UpdateConfigLocal(nudRingTime, config, "ringTime");
            UpdateConfigLocal(nudCallTime, config, "callTime");
            UpdateConfigLocal(nudAlarmTime, config, "eto");
            UpdateConfigLocal(nudSmsLimit, config, "smsLimit");
            UpdateConfigLocal(nudCallLimit, config, "callLimit");
            UpdateConfigLocal(cbRelayControl, config, "rCtrl", true);

            UpdateConfigLocal(cbIn1Type, config, "i1t", false, null, typeValues);
            UpdateConfigLocal(nudIn1, config, "i1s");
            UpdateConfigLocal(cbIn2Type, config, "i2t", false, null, typeValues);
            UpdateConfigLocal(nudIn2, config, "i2s");
            UpdateConfigLocal(nudOut1, config, "relActTime");
            UpdateConfigLocal(nudTestPeriod, config, "testPer");

            UpdateConfigLocal(nudTemp1Limit, config, "t1Thr");
            UpdateConfigLocal(cbTemp1Relay, config, "t1Rel");
            UpdateConfigLocal(nudTemp2Limit, config, "t2Thr");
            UpdateConfigLocal(cbTemp2Relay, config, "t2Rel");

            // The user enters whole seconds, but the device value is in thousandths. For example,
            // 30 becomes 30000. int.Parse throws if the control produced text that is not an
            // integer.
            config["eto"] = (int.Parse(config["eto"]) * 1000).ToString();
            // Input times may be fractional. 0.5 becomes 500, and the int cast truncates, so
            // 1.2345 becomes 1234.
            config["i1s"] = ((int)(decimal.Parse(config["i1s"]) * 1000)).ToString();
            config["i2s"] = ((int)(decimal.Parse(config["i2s"]) * 1000)).ToString();

            UpdateConfigLocal(tbIn1Sms, config, "i1Name");
            UpdateConfigLocal(tbIn2Sms, config, "i2Name");
            UpdateConfigLocal(tbTemp1Sms, config, "t1Name");
            UpdateConfigLocal(tbTemp2Sms, config, "t2Name");
            UpdateConfigLocal(tbBatterySms, config, "battName");
            UpdateConfigLocal(tbTestPeriodSms, config, "tpName");

            UpdateConfigLocal(cbNotificationEnableIn1, config, "i1en");
            UpdateConfigLocal(cbNotificationEnableIn2, config, "i2en");
            UpdateConfigLocal(cbNotificationEnableTemp1, config, "t1en");
            UpdateConfigLocal(cbNotificationEnableTemp2, config, "t2en");
            UpdateConfigLocal(cbNotificationEnableTest, config, "tpen");

            // Four rows of "phone/name/flags" separated by semicolons, with none after the last
            // row. Empty rows still produce "//flags", so the row count stays at four.
            string pnrs = "";
            pnrs += $"{tbNotiPhone1.Text}/{EncodeString("")}/{GetFlag(cbNotiRelay1, cbNotiCall1, cbNotiSms1, cbNotiAck1)};";
            pnrs += $"{tbNotiPhone2.Text}/{EncodeString("")}/{GetFlag(cbNotiRelay2, cbNotiCall2, cbNotiSms2, cbNotiAck2)};";
            pnrs += $"{tbNotiPhone3.Text}/{EncodeString("")}/{GetFlag(cbNotiRelay3, cbNotiCall3, cbNotiSms3, cbNotiAck3)};";
            pnrs += $"{tbNotiPhone4.Text}/{EncodeString("")}/{GetFlag(cbNotiRelay4, cbNotiCall4, cbNotiSms4, cbNotiAck4)}";

            config["pnrs"] = pnrs;

            string pnrsr = "";
            // Temporary numbers use "phone/yyyyMMdd". The date part is empty when no date is
            // picked, giving "phone/".
            pnrsr += $"{tbNotiTmpPhone1.Text}/{(tbNotiTmpAvail1.SelectedDate.HasValue ? tbNotiTmpAvail1.SelectedDate.Value.ToString("yyyyMMdd") : string.Empty)};";
            pnrsr += $"{tbNotiTmpPhone2.Text}/{(tbNotiTmpAvail2.SelectedDate.HasValue ? tbNotiTmpAvail2.SelectedDate.Value.ToString("yyyyMMdd") : string.Empty)};";
            pnrsr += $"{tbNotiTmpPhone3.Text}/{(tbNotiTmpAvail3.SelectedDate.HasValue ? tbNotiTmpAvail3.SelectedDate.Value.ToString("yyyyMMdd") : string.Empty)};";
            pnrsr += $"{tbNotiTmpPhone4.Text}/{(tbNotiTmpAvail4.SelectedDate.HasValue ? tbNotiTmpAvail4.SelectedDate.Value.ToString("yyyyMMdd") : string.Empty)}";

            config["pnrsr"] = pnrsr;

            return config;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // When factory reset mode is on, the button runs FactoryReset instead of sending the
            // reset command.
            if (Helper.isFactoryReset)
                FactoryReset();
            else
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                data["cmd_rst"] = "1";
                OnSendData(this, data);
            }
        }

        private void btnRelay1_Click(object sender, RoutedEventArgs e)
        {
            // The toggle is based on the last r1 value cached from OnStatus. A missing or
            // unparsable value counts as 0, so the first press sends "1".
            int r1 = 0;
            if (localStatus.ContainsKey("r1"))
                int.TryParse(localStatus["r1"], out r1);
            Dictionary<string, string> data = new Dictionary<string, string>();
            data["cmd_o1"] = (r1 == 0 ? "1" : "0");
            OnSendData(this, data);
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".sdc";
            dlg.Filter = "Device configuration (.sdc)|*.sdc";

            if (dlg.ShowDialog() == true)
            {
                FileConfig fileConfig = Helper.LoadConfig(dlg.FileName);
                // A file is accepted only if it parsed, its deviceType passes isNameSsGsm, and it
                // has a config. It then takes the same path as device-sent config, including the
                // thousandths-to-seconds conversion.
                if (fileConfig != null && isNameSsGsm(fileConfig.deviceType) && fileConfig.config != null)
                    OnConfig(fileConfig.config);
                else
                    MessageBox.Show(Translate.GetValue("msgOpenError"));
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The config is collected before the dialog opens, so it reflects the controls at the
            // moment of the click.
            Dictionary<string, string> config = GetControlConfig();
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = DeviceType;
            dlg.DefaultExt = ".sdc";
            dlg.Filter = "Device configuration (.sdc)|*.sdc";

            if (dlg.ShowDialog() == true)
            {
                FileConfig fileConfig = new FileConfig()
                {
                    deviceType = DeviceType,
                    config = config
                };
                Helper.SaveConfig(dlg.FileName, fileConfig);
            }
        }

        private void btnPass_Click(object sender, RoutedEventArgs e)
        {
            ShowPasswordChange();
        }

        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> config = GetControlConfig();
            OnSendData(this, config);
            // The extra modL command is sent only when IsSupportedVersion returns false for the
            // current version. It goes after the data, so it follows the same send order.
            if (!Helper.IsSupportedVersion(version))
            {
                string cmd = "modL(\"p_cmd_process\", \"{gfc: 1}\")";
                OnSendCommand(cmd);
            }
            // After sending, the red is cleared and config updates are re-enabled once the 3
            // second delay passes.
            SetProgButton(false, true);
        }

        /// <summary>
        /// Paints each event label red when its notification switch is off. The test period label
        /// also turns red when the period is 0. The null checks let this run before every named
        /// control is connected.
        /// </summary>
        private void SetEventColor()
        {
            if (tbPeriIn1 != null && cbNotificationEnableIn1 != null)
            {
                if (cbNotificationEnableIn1.IsChecked.GetValueOrDefault())
                    tbPeriIn1.ClearValue(Control.ForegroundProperty);
                else
                    tbPeriIn1.Foreground = System.Windows.Media.Brushes.Red;
            }
            if (tbPeriIn2 != null && cbNotificationEnableIn2 != null)
            {
                if (cbNotificationEnableIn2.IsChecked.GetValueOrDefault())
                    tbPeriIn2.ClearValue(Control.ForegroundProperty);
                else
                    tbPeriIn2.Foreground = System.Windows.Media.Brushes.Red;
            }
            if (tbPeriTemperature1 != null && cbNotificationEnableTemp1 != null)
            {
                if (cbNotificationEnableTemp1.IsChecked.GetValueOrDefault())
                    tbPeriTemperature1.ClearValue(Control.ForegroundProperty);
                else
                    tbPeriTemperature1.Foreground = System.Windows.Media.Brushes.Red;
            }
            if (tbPeriTemperature2 != null && cbNotificationEnableTemp2 != null)
            {
                if (cbNotificationEnableTemp2.IsChecked.GetValueOrDefault())
                    tbPeriTemperature2.ClearValue(Control.ForegroundProperty);
                else
                    tbPeriTemperature2.Foreground = System.Windows.Media.Brushes.Red;
            }
            if (tbPeriTestPeriod != null && cbNotificationEnableTest != null)
            {
                if (cbNotificationEnableTest.IsChecked.GetValueOrDefault() && nudTestPeriod.Value != 0)
                    tbPeriTestPeriod.ClearValue(Control.ForegroundProperty);
                else
                    tbPeriTestPeriod.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only edits made while the control has keyboard focus mark changes as pending. Values
            // filled in by OnConfig therefore do not turn Prog red.
            if (((Control)sender).IsKeyboardFocusWithin)
                SetProgButton(true);
            if (nudTemp1Limit != null && nudTemp2Limit != null)
            {
                int lim1, lim2;
                if (int.TryParse(nudTemp1Limit.Text, out lim1) && int.TryParse(nudTemp2Limit.Text, out lim2))
                {
                    // Limit 1 must exceed limit 2 by at least 2. For example, 30 and 29
                    // (difference 1) turn both red, while 30 and 28 clear them. Text that does not
                    // parse leaves the colours unchanged.
                    if (lim1 - lim2 < 2)
                    {
                        nudTemp1Limit.Background = System.Windows.Media.Brushes.Red;
                        nudTemp2Limit.Background = System.Windows.Media.Brushes.Red;
                    }
                    else
                    {
                        nudTemp1Limit.ClearValue(Control.BackgroundProperty);
                        nudTemp2Limit.ClearValue(Control.BackgroundProperty);
                    }
                }
            }
            SetEventColor();
        }

        /// <summary>
        /// The password, date, number and checkbox handlers below all funnel into All_TextChanged
        /// so they share the same pending-change rules.
        /// </summary>
        private void All_PasswordChanged(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void All_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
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

        public override void OnLog(string log)
        {
            tbLog.AppendText($"{DateTime.Now.ToString("HH:mm:ss")}: {log}\r\n");
            // The log is capped at 51200 characters, or 102400 while the user has text selected so
            // the selection is less likely to be cut away.
            int maxSize = 50 * 1024;
            if (tbLog.SelectionLength > 0)
                maxSize *= 2;
            if (tbLog.Text.Length > maxSize)
            {
                // On overflow only the newest four fifths of the cap are kept. For example, with a
                // 51200 cap and 52000 characters, 40960 remain. Text is rebuilt with Clear and
                // AppendText, which resets any selection.
                int start = tbLog.Text.Length - maxSize / 5 * 4;
                string res = tbLog.Text.Remove(0, start);
                tbLog.Clear();
                tbLog.AppendText(res);
            }
            // The log only auto-scrolls when nothing is selected, so reading a selected part is
            // not interrupted.
            if (tbLog.SelectionLength == 0)
                tbLog.ScrollToEnd();
        }

        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            // The device reports whether the stored password was accepted. Every settings panel
            // and file or programming button follows that flag.
            if (status.ContainsKey("dpwd"))
            {
                int dpwd;
                int.TryParse(status["dpwd"], out dpwd);
                isDevicePasswordOK = (dpwd == 1);
                bool isErr = false;
                // A rejection while the password panel is hidden means a password was just
                // submitted or none was asked for yet. In that case the stored password is cleared
                // and the box is focused.
                if (!isDevicePasswordOK && tblPassword.Visibility == Visibility.Hidden)
                    isErr = true;
                tblDoorPhoneSettings.IsEnabled = isDevicePasswordOK;
                tblModemSettings.IsEnabled = isDevicePasswordOK;
                tblNotificationSettings.IsEnabled = isDevicePasswordOK;
                tblTemporaryControlSettings.IsEnabled = isDevicePasswordOK;
                tblPassword.Visibility = isDevicePasswordOK ? Visibility.Hidden : Visibility.Visible;
                btnOpen.IsEnabled = isDevicePasswordOK;
                btnSave.IsEnabled = isDevicePasswordOK;
                btnPass.IsEnabled = isDevicePasswordOK;
                btnProg.IsEnabled = isDevicePasswordOK;
                if (isErr)
                {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            int type = -1;
            string operatorName = null;
            // Connection info comes either as one "type;operator" value in dconn or as separate
            // dconnp and mobOp values. If dconn is present, the separate keys are ignored.
            if (status.ContainsKey("dconn"))
            {
                string[] dconnStatus = status["dconn"].Split(';');
                // A dconn value with no semicolon is skipped, leaving type at -1, so the
                // connection text is not updated.
                if (dconnStatus.Length >= 2)
                {
                    int.TryParse(dconnStatus[0], out type);
                    operatorName = dconnStatus[1];
                    localStatus["dconn"] = status["dconn"];
                }
            }
            else
            {
                if (status.ContainsKey("dconnp"))
                    int.TryParse(status["dconnp"], out type);
                if (status.ContainsKey("mobOp"))
                    operatorName = status["mobOp"];
            }
            if (type >= 0)
            {
                string res = "-";
                string operatorText = "";
                if (operatorName != null)
                {
                    // An empty operator name is still cached but shows nothing after the
                    // generation text.
                    if (operatorName.Length > 0)
                        operatorText = operatorName;
                    localStatus["modOp"] = operatorName;
                }
                // Type 1 shows the connecting text. Type 2 shows dtype if present, otherwise a
                // generation chosen from the product. Any other value from 0 up shows "-".
                if (type == 1)
                    res = Translate.GetValue("statusDconnConnecting");
                else if (type == 2)
                {
                    if (status.ContainsKey("dtype"))
                        res = status["dtype"];
                    else
                    {
                        if (isProductSingularW2G(product) || isProductIntercom(product) || isProductSsGSM(product))
                            res = "2G";
                        else if (isProductSingularW3G(product))
                            res = "3G";
                        else if (isProductSingularW4G(product))
                            res = "4G";
                    }
                }
                // dconnp is cached before psig is read below, so a signal in the same status
                // message already sees the new connection type.
                localStatus["dconnp"] = type.ToString();

                tbDataConnection.Text = res + " " + operatorText;
            }
            if (status.ContainsKey("psig"))
            {
                int intPsig;
                if (int.TryParse(status["psig"], out intPsig))
                {
                    int connType = 0;
                    if (localStatus.ContainsKey("dconnp"))
                        int.TryParse(localStatus["dconnp"], out connType);
                    // Signal is shown as a percentage only while connected (type 2). The raw value
                    // is scaled from 0–31 to 0–100 using integer division. For example, 15 gives
                    // 1500 / 31 = 48%.
                    if (connType == 2)
                        tbGSMSignal.Text = (intPsig * 100 / 31).ToString() + "%";
                    else
                        tbGSMSignal.Text = "-";
                    localStatus["psig"] = status["psig"];
                }
            }

            // Inputs
            Image[] imgIn = { imgIn1, imgIn2 };
            // Input i is read from key "i1" or "i2" in order. A value that does not parse leaves
            // that indicator and its cache unchanged.
            TextBlock[] tbIn = { tbIn1, tbIn2 };
            for (int i = 0; i < imgIn.Length; i++)
            {
                string r = $"i{i + 1}";
                if (status.ContainsKey(r))
                {
                    int st;
                    if (int.TryParse(status[r], out st))
                    {
                        SetImageFromResource(imgIn[i], (st != 0) ? "io_led_active.png" : "io_led_inactive.png");
                        tbIn[i].Foreground = (st != 0) ? Brushes.White : Brushes.Black;
                        tbIn[i].SetBinding(ToolTipProperty, GetBindingValue((st != 0) ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[r] = status[r];
                    }
                }
            }
            // Outputs
            Image[] imgOut = { imgOut1 };
            // Output r1 is shown the same way, and its cached value feeds the relay toggle button.
            TextBlock[] tbOut = { tbOut1 };
            for (int i = 0; i < imgOut.Length; i++)
            {
                string r = $"r{i + 1}";
                if (status.ContainsKey(r))
                {
                    int st;
                    if (int.TryParse(status[r], out st))
                    {
                        SetImageFromResource(imgOut[i], (st != 0) ? "io_led_active.png" : "io_led_inactive.png");
                        tbOut[i].Foreground = (st != 0) ? Brushes.White : Brushes.Black;
                        tbOut[i].SetBinding(ToolTipProperty, GetBindingValue((st != 0) ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[r] = status[r];
                    }
                }
            }

            if (status.ContainsKey("tmp"))
            {
                // An empty temperature or battery value shows "-" but is still cached.
                if (status["tmp"].Length > 0)
                    tbTemperature.Text = $"{status["tmp"]}°C";
                else
                    tbTemperature.Text = "-";
                localStatus["tmp"] = status["tmp"];
            }
            if (status.ContainsKey("batt"))
            {
                if (status["batt"].Length > 0)
                    tbVoltage.Text = $"{status["batt"]}V";
                else
                    tbVoltage.Text = "-";
                localStatus["batt"] = status["batt"];
            }
            UpdateStatusControl(tbDateTime, status, "time");
        }

        /// <summary>
        /// One row parsed from pnrs or pnrsr. Date is used only for temporary numbers, and the flag
        /// properties only for notification numbers.
        /// </summary>
        public class GateControlDesc
        {
            public string PhoneNumber { get; set; } = string.Empty;

            public string Name { get; set; } = string.Empty;

            public string Date { get; set; } = string.Empty;

            public bool IsRelay { get; set; }
            public bool IsCall { get; set; }
            public bool IsSms { get; set; }
            public bool IsAck { get; set; }
        }

        /// <summary>
        /// A null row is replaced by an empty one. When fewer than four rows arrive, the remaining
        /// controls are blanked instead of keeping old values.
        /// </summary>
        private void FillNotificationSettings(GateControlDesc gc, TextBox bPhone, CheckBox cbRelay, CheckBox cbCall, CheckBox cbSms, CheckBox cbAck)
        {
            if (gc == null)
                gc = new GateControlDesc();

            bPhone.Text = gc.PhoneNumber;
            cbRelay.IsChecked = gc.IsRelay;
            cbCall.IsChecked = gc.IsCall;
            cbSms.IsChecked = gc.IsSms;
            cbAck.IsChecked = gc.IsAck;
        }

        /// <summary>
        /// A null row clears the phone box and the date picker.
        /// </summary>
        private void FillTempSettings(GateControlDesc gc, TextBox bPhone, DatePicker dp)
        {
            if (gc == null)
                gc = new GateControlDesc();

            bPhone.Text = gc.PhoneNumber;
            DateTime date;
            // An empty or malformed date clears the picker, so no earlier date is kept and sent.
            if (DateTime.TryParseExact(gc.Date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                dp.SelectedDate = date;
            }
            else
            {
                dp.SelectedDate = null;
            }
        }

        /// <summary>
        /// Works on the caller's dictionary in place, so after this call it holds seconds instead
        /// of thousandths for eto, i1s and i2s.
        /// </summary>
        public override void OnConfig(Dictionary<string, string> config)
        {
            if (config.ContainsKey("eto"))
                config["eto"] = (int.Parse(config["eto"]) / 1000).ToString();
            if (config.ContainsKey("i1s"))
                config["i1s"] = (decimal.Parse(config["i1s"]) / 1000).ToString();
            if (config.ContainsKey("i2s"))
                config["i2s"] = (decimal.Parse(config["i2s"]) / 1000).ToString();

            UpdateConfigControl(tbPINCode, config, "pin");
            UpdateConfigControl(nudRingTime, config, "ringTime");
            UpdateConfigControl(nudCallTime, config, "callTime");
            UpdateConfigControl(nudAlarmTime, config, "eto");
            UpdateConfigControl(nudSmsLimit, config, "smsLimit");
            UpdateConfigControl(nudCallLimit, config, "callLimit");
            UpdateConfigControl(cbRelayControl, config, "rCtrl", true);

            UpdateConfigControl(cbIn1Type, config, "i1t", false, null, typeValues);
            UpdateConfigControl(nudIn1, config, "i1s");
            UpdateConfigControl(cbIn2Type, config, "i2t", false, null, typeValues);
            UpdateConfigControl(nudIn2, config, "i2s");
            UpdateConfigControl(nudOut1, config, "relActTime");
            UpdateConfigControl(nudTestPeriod, config, "testPer");
            
            UpdateConfigControl(nudTemp1Limit, config, "t1Thr");
            UpdateConfigControl(cbTemp1Relay, config, "t1Rel");
            UpdateConfigControl(nudTemp2Limit, config, "t2Thr");
            UpdateConfigControl(cbTemp2Relay, config, "t2Rel");

            UpdateConfigControl(tbIn1Sms, config, "i1Name");
            UpdateConfigControl(tbIn2Sms, config, "i2Name");
            UpdateConfigControl(tbTemp1Sms, config, "t1Name");
            UpdateConfigControl(tbTemp2Sms, config, "t2Name");
            UpdateConfigControl(tbBatterySms, config, "battName");
            UpdateConfigControl(tbTestPeriodSms, config, "tpName");

            UpdateConfigControl(cbNotificationEnableIn1, config, "i1en");
            UpdateConfigControl(cbNotificationEnableIn2, config, "i2en");
            UpdateConfigControl(cbNotificationEnableTemp1, config, "t1en");
            UpdateConfigControl(cbNotificationEnableTemp2, config, "t2en");
            UpdateConfigControl(cbNotificationEnableTest, config, "tpen");

            if (config.ContainsKey("pnrs"))
            {
                List<GateControlDesc> gcList = new List<GateControlDesc>();
                string configPnrs = config["pnrs"];
                // The rows are rebuilt only when pnrs differs from the cached copy. If the same
                // string arrives again, the four rows are left alone, so unsent edits there
                // survive.
                if (!localConfig.ContainsKey("pnrs") || !config["pnrs"].Equals(localConfig["pnrs"]))
                {
                    gcList.Clear();
                    string[] pnrsList = configPnrs.Split(';');
                    foreach (string t in pnrsList)
                    {
                        // Slashes are turned into commas before splitting, so a comma inside a
                        // phone number also splits the row. The text filters below keep commas and
                        // semicolons out of typed names.
                        string[] notification = t.Replace('/', ',').Split(',');
                        if (notification.Length < 1)
                            continue;
                        int flags = 0;
                        // A row with fewer than three parts keeps flags at 0, and an unparsable
                        // flag field also leaves 0, so all four checkboxes are cleared.
                        if (notification.Length >= 3)
                            int.TryParse(notification[2], out flags);
                        gcList.Add(new GateControlDesc()
                        {
                            PhoneNumber = notification[0],
                            Name = (notification.Length >= 2) ? DecodeString(notification[1]) : "",
                            IsRelay = ((flags & 1) != 0),
                            IsCall = ((flags & (int)StFlags.CALL_ENABLE) != 0),
                            IsSms = ((flags & (int)StFlags.SMS_ENABLE) != 0),
                            IsAck = ((flags & 8) != 0)
                        });
                    }
                    // The cache is updated before the controls are filled, so the next identical
                    // string is skipped.
                    localConfig["pnrs"] = configPnrs;
                    FillNotificationSettings((gcList.Count > 0) ? gcList[0] : null, tbNotiPhone1, cbNotiRelay1, cbNotiCall1, cbNotiSms1, cbNotiAck1);
                    FillNotificationSettings((gcList.Count > 1) ? gcList[1] : null, tbNotiPhone2, cbNotiRelay2, cbNotiCall2, cbNotiSms2, cbNotiAck2);
                    FillNotificationSettings((gcList.Count > 2) ? gcList[2] : null, tbNotiPhone3, cbNotiRelay3, cbNotiCall3, cbNotiSms3, cbNotiAck3);
                    FillNotificationSettings((gcList.Count > 3) ? gcList[3] : null, tbNotiPhone4, cbNotiRelay4, cbNotiCall4, cbNotiSms4, cbNotiAck4);
                }
            }

            if (config.ContainsKey("pnrsr"))
            {
                List<GateControlDesc> gcList = new List<GateControlDesc>();
                string configPnrsr = config["pnrsr"];
                // Temporary numbers follow the same compare-then-rebuild rule, using their own
                // pnrsr cache.
                if (!localConfig.ContainsKey("pnrsr") || !config["pnrsr"].Equals(localConfig["pnrsr"]))
                {
                    gcList.Clear();
                    string[] pnrsList = configPnrsr.Split(';');
                    foreach (string t in pnrsList)
                    {
                        string[] notification = t.Replace('/', ',').Split(',');
                        if (notification.Length < 1)
                            continue;
                        gcList.Add(new GateControlDesc()
                        {
                            PhoneNumber = notification[0],
                            Date = (notification.Length >= 2) ? notification[1] : ""
                        });
                    }
                    localConfig["pnrsr"] = configPnrsr;
                    FillTempSettings((gcList.Count > 0) ? gcList[0] : null, tbNotiTmpPhone1, tbNotiTmpAvail1);
                    FillTempSettings((gcList.Count > 1) ? gcList[1] : null, tbNotiTmpPhone2, tbNotiTmpAvail2);
                    FillTempSettings((gcList.Count > 2) ? gcList[2] : null, tbNotiTmpPhone3, tbNotiTmpAvail3);
                    FillTempSettings((gcList.Count > 3) ? gcList[3] : null, tbNotiTmpPhone4, tbNotiTmpAvail4);
                }
            }

            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");
        }

        public override void Poll()
        {
        }

        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WifiConfig config = new WifiConfig();
            WifiSetupWindow window = new WifiSetupWindow(config);
            if (window.ShowDialog() == true)
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                // Keys are numbered from one. For example, Idx 0 sends ap1 and pw1, plus mac1 only
                // when a MAC was given.
                data[$"ap{(config.Idx + 1)}"] = config.AccessPoint;
                data[$"pw{(config.Idx + 1)}"] = config.Password;
                if (config.Mac != null)
                    data[$"mac{(config.Idx + 1)}"] = config.Mac;
                OnSendData(this, data);
            }
        }

        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FwUpdateSetupWindow.UpdateConfig config = new FwUpdateSetupWindow.UpdateConfig();
            FwUpdateSetupWindow window = new FwUpdateSetupWindow(config);
            if (window.ShowDialog() == true)
            {
                // The dialog's update type and file name are passed on with the current product
                // and version.
                OnFirmwareUpdateRequest(product, version, config.UpdateType, config.Filename);
            }
        }

        private void btnEnterPassword_Click(object sender, RoutedEventArgs e)
        {
            // The password is stored and the panel hidden. The next dpwd status then either
            // unlocks the panels or, because the panel is hidden, counts as a failed attempt.
            DevicePassword = tbPassword.Password;
            IsDevicePasswordSet = true;
            tblPassword.Visibility = Visibility.Hidden;
            tbPassword.Password = "";
            btnEnterPassword.IsEnabled = false;
        }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The enter button is only enabled while the box holds at least one character.
            btnEnterPassword.IsEnabled = tbPassword.Password.Length > 0;
        }

        private void tbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Return submits directly. The click handler ignores its arguments, so nulls are fine.
            if (e.Key == Key.Return)
                btnEnterPassword_Click(null, null);
        }

        private void IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            All_TextChanged(sender, null);
        }

        private bool IsTextAllowed(string text)
        {
            // Control characters, commas and semicolons are rejected because commas and semicolons
            // separate fields and rows in pnrs.
            var regex = new System.Text.RegularExpressions.Regex("[\x00-\x1F,;]+");
            return !regex.IsMatch(text);
        }

        private bool IsPhoneNumberAllowed(string text)
        {
            // Allows only digits and plus signs, so any other character blocks the typed text.
            var regex = new System.Text.RegularExpressions.Regex("[^0-9\\+]+");
            return !regex.IsMatch(text);
        }

        private bool IsNumberAllowed(string text)
        {
            // A typed chunk passes when it contains at least one digit.
            var regex = new System.Text.RegularExpressions.Regex("[0-9]+");
            return regex.IsMatch(text);
        }

        private void TbGateControlName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void TbGateControlPhoneNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsPhoneNumberAllowed(e.Text);
        }

        private void TbGateControlPhoneNumber_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is rejected at key level as well as by the text filter.
            if (e.Key == Key.Space)
                e.Handled = true;
        }

        private void Number_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumberAllowed(e.Text);
        }

        private void Number_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
                e.Handled = true;
        }

        public override DateTime? GetWifiScanStartTime()
        {
            return null;
        }

        public override void ReportWifiScanResult(List<ScanResult> scanResult)
        {
            //nop
        }

        /// <summary>
        /// Logs the action and sends cmd_ate with value "0".
        /// </summary>
        private void StartAtLog()
        {
            OnLog("Enable AT log");
            Dictionary<string, string> data = new Dictionary<string, string>();
            data["cmd_ate"] = "0";
            OnSendData(this, data);
        }

        public ICommand StartAtLogCommand { get { return startAtLogCommand ?? (startAtLogCommand = new SimpleDelegateCommand((x) => StartAtLog())); } }

        private void StartDiscovery()
        {
            OnLog("Enable discovery");
            Dictionary<string, string> data = new Dictionary<string, string>();
            data["cmd_disc"] = "1";
            OnSendData(this, data);
        }

        public ICommand StartDiscoveryCommand { get { return startDiscoveryCommand ?? (startDiscoveryCommand = new SimpleDelegateCommand((x) => StartDiscovery())); } }

        /// <summary>
        /// Must be attached only to the text box inside a DatePicker template, because it walks two
        /// TemplatedParent links up to the picker. Typed text in yyyyMMdd form sets the date;
        /// anything else clears it.
        /// </summary>
        private void PART_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            All_TextChanged(sender, e);
            TextBox tb = sender as TextBox;

            DateTime? date = null;
            DateTime dt;
            if (DateTime.TryParseExact(tb.Text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                date = dt;
            }

            DatePickerTextBox dTextBox = tb.TemplatedParent as DatePickerTextBox;
            DatePicker datePicker = dTextBox.TemplatedParent as DatePicker;

            datePicker.SelectedDate = date;
        }

        private void All_CB_Checked(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void btnSmsTest_Click(object sender, RoutedEventArgs e)
        {
            string cmd = null;
            // Each test button maps to its own code. A sender not listed here sends nothing.
            if (sender == btnIn1SmsTest)
                cmd = "i1";
            else if (sender == btnIn2SmsTest)
                cmd = "i2";
            else if (sender == btnTemp1SmsTest)
                cmd = "t1";
            else if (sender == btnTemp2SmsTest)
                cmd = "t2";
            else if (sender == btnBatterySmsTest)
                cmd = "batt";
            else if (sender == btnTestPeriodSmsTest)
                cmd = "test";

            if (cmd != null)
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                data["test_Sms"] = cmd;
                OnSendData(this, data);
            }
        }

        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            // The QR window is built from the displayed device ID text and oemCode.
            QrCodeWindow qrCode = new QrCodeWindow(tbDevID.Text, oemCode);
            qrCode.ShowDialog();
        }
    }
}
