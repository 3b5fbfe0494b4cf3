/*
 * A WPF user control that edits and monitors one kind of device. GetControlConfig turns the form
 * into a string-keyed dictionary, which is sent through OnSendData or saved to a file. OnConfig
 * fills the form back from a dictionary received from the device or loaded from a file. OnStatus
 * applies status dictionaries to the indicators and caches their values in localStatus, which the
 * relay toggle and the signal display read later. Editing a control turns the Prog button red and
 * clears IsAllowUpdateConfig; programming clears the mark and re-allows updates after a delay.
 * Several fields are scaled or packed on the way out, and OnConfig reverses each conversion, so
 * both sides must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVan
{
    public partial class DeviceViewVpVolteM3 : DeviceViewAbstraction
    {
        /// <summary>
        /// Used for the i1t combo box by both UpdateConfigLocal and UpdateConfigControl, so the
        /// same array maps the selection in both directions; reordering it changes which value each
        /// selection stands for.
        /// </summary>
        private readonly string[] typeValues = new string[] { "NO", "NC" };

        public DeviceViewVpVolteM3()
        {
            // The password panel starts hidden and is shown only when OnStatus reports a dpwd
            // value other than 1.
            InitializeComponent();
            btnPass.Visibility = Helper.isSupportsPassword ? Visibility.Visible : Visibility.Collapsed;
            tblPassword.Visibility = Visibility.Hidden;
            // UserControl_Loaded assigns these two fields again before it calls FixOEM.
            _logoImage = logoImage;
            _tbType = tbType;
        }
        public override double GetViewWidth()
        {
            return 1300;
        }
        public override double GetViewHeight()
        {
            return 760;
        }

        /// <summary>
        /// Called with true on each user edit, and with false after programming or on load. Passing
        /// isChangeFlag false, as UserControl_Loaded does, resets the colour without starting the
        /// delayed re-enable task.
        /// </summary>
        private void SetProgButton(bool isSet, bool isChangeFlag = true) {
            if (isSet) {
                btnProg.Background = Brushes.Red;
                // IsAllowUpdateConfig is cleared only when IsAllowChangeUpdateConfigFlag permits
                // it; otherwise the edit only changes the colour.
                if (IsAllowChangeUpdateConfigFlag) {
                    IsAllowUpdateConfig = false;
                }
            }
            else {
                // ClearValue restores the background given by the style or template, rather than
                // setting a fixed brush.
                btnProg.ClearValue(Button.BackgroundProperty);
                if (isChangeFlag) {
                    // Přepíše updateConfig o stav naposledy obdržený od zařízení po 3 s.
                    new Task(() => {
                        // This runs on a pool thread; the two flags are set on the UI thread, and only
                        // if no edit marked the button during the wait.
                        System.Threading.Thread.Sleep(3000);
                        AllowUpdateConfigUnlessEdited(btnProg);
                    }).Start();
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _logoImage = logoImage;
            _tbType = tbType;
            FixOEM();
            // Resets the button colour at load without scheduling the three-second task.
            SetProgButton(false, false);

            if(Helper.isFactoryReset) {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Packs up to eight check boxes into an int, with box i as bit i; a null box, or one that
        /// is unchecked or indeterminate, leaves its bit at 0. Example: cb1 checked, cb2 unchecked,
        /// cb3 checked gives 1 | 4 = 5. For a phone row, Ack plus SmsFw gives 3, which OnConfig
        /// decodes as 0x01 and 0x02.
        /// </summary>
        int GetFlag(CheckBox cb1, CheckBox cb2, CheckBox cb3 = null, CheckBox cb4 = null, CheckBox cb5 = null, CheckBox cb6 = null, CheckBox cb7 = null, CheckBox cb8 = null)
        {
            CheckBox[] cbs = new CheckBox[] { cb1, cb2, cb3, cb4, cb5, cb6, cb7, cb8 };
            int _out = 0;
            for (int i = 0; i < cbs.Length; ++i)
            {
                _out |= (cbs[i] != null && cbs[i].IsChecked == true) ? 1 << i : 0;
            }
            return _out;
        }
        /// <summary>
        /// Same bit order as the CheckBox overload, but takes the eight bools directly: b1 is bit 0
        /// and b8 is bit 7.
        /// </summary>
        int GetFlag(
            bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, bool b7, bool b8
        ) {
            bool[] bbs = new bool[] { b1, b2, b3, b4, b5, b6, b7, b8 };
            int _out = 0;
            for (int i = 0; i < bbs.Length; ++i) {
                _out |= (bbs[i]) ? 1 << i : 0;
            }
            return _out;
        }
        /// <summary>
        /// Removes every double quote, then wraps the text in quotes when it contains '/' or ';',
        /// the separators of the pnrsi value. Stripping first means the only quotes in the result
        /// are the wrapping pair. Example: a/b becomes "a/b", while hello is returned unchanged.
        /// </summary>
        string FixSMS(string s)
        {
            s = s.Replace("\"", "");
            if (s.Contains("/") || s.Contains(";"))
                return string.Format("\"{0}\"", s);
            else
                return s;
        }
        /// <summary>
        /// Removes one leading and one trailing quote only when both are present and the text has
        /// at least two characters. Example: "a;b" becomes a;b, while a lone quote character is
        /// returned unchanged.
        /// </summary>
        string RestoreSMS(string s)
        {
            if(s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\""))
            {
                s = s.Substring(1, s.Length - 2);
            }
            return s;
        }
        /// <summary>
        /// Builds the outgoing dictionary in device units. btnProg_Click sends it and btnSave_Click
        /// writes it to a file, so OnConfig must be able to undo every conversion done here.
        /// </summary>
        private Dictionary<string, string> GetControlConfig()
        {
            var config = new Dictionary<string, string>();

            UpdateConfigLocal(nudRingTime, config, "ringTime");
            UpdateConfigLocal(nudCallTime, config, "callTime");
            UpdateConfigLocal(nudAlarmTime, config, "eto");
            UpdateConfigLocal(nudSmsLimit, config, "smsLimit");
            UpdateConfigLocal(nudCallLimit, config, "callLimit");

            UpdateConfigLocal(cbInputReportIn1Type, config, "i1t", false, null, typeValues);
            UpdateConfigLocal(nudInputReportIn1Sensitivity, config, "i1s");

            // The form holds the alarm time in seconds and the device expects milliseconds: 30
            // becomes 30000. int.Parse throws FormatException if the stored text is not an
            // integer.
            config["eto"] = (int.Parse(config["eto"]) * 1000).ToString();
            // Sensitivity is sent in thousandths, and the int cast truncates: 0.5 becomes 500, and
            // 1.2345 becomes 1234.
            config["i1s"] = ((int)(decimal.Parse(config["i1s"]) * 1000)).ToString();

            // Four number/flags entries joined by ';' with no trailing separator. With only the
            // first two numbers set and no flags, the result is 123/0;456/0;/0;/0 (numbers
            // illustrative).
            var dataPhoneNumbers = "";
            dataPhoneNumbers += string.Format("{0}/{1};", tbVpPhonePhoneNumber1.Text, GetFlag(tbVpPhoneAck1, tbVpPhoneSmsFw1));
            dataPhoneNumbers += string.Format("{0}/{1};", tbVpPhonePhoneNumber2.Text, GetFlag(tbVpPhoneAck2, tbVpPhoneSmsFw2));
            dataPhoneNumbers += string.Format("{0}/{1};", tbVpPhonePhoneNumber3.Text, GetFlag(tbVpPhoneAck3, tbVpPhoneSmsFw3));
            dataPhoneNumbers += string.Format("{0}/{1}", tbVpPhonePhoneNumber4.Text, GetFlag(tbVpPhoneAck4, tbVpPhoneSmsFw4));
            config["pnrsp"] = dataPhoneNumbers;

            var dataInput = "";
            // Two groups, alarm then restore, each written as sms/flags. Call boxes are bits 0–3
            // and SMS boxes bits 4–7: Call1 and Sms2 checked gives 1 + 32 = 33. OnConfig maps
            // group order back onto the same rows.
            dataInput += string.Format("{0}/{1};", FixSMS(tbInputReportIn1SmsMessage.Text), GetFlag(cbInputReportIn1Call1, cbInputReportIn1Call2, cbInputReportIn1Call3, cbInputReportIn1Call4, cbInputReportIn1Sms1, cbInputReportIn1Sms2, cbInputReportIn1Sms3, cbInputReportIn1Sms4));
            dataInput += string.Format("{0}/{1}", FixSMS(tbInputReportIn1RestoreSmsMessage.Text), GetFlag(cbInputReportIn1RestoreCall1, cbInputReportIn1RestoreCall2, cbInputReportIn1RestoreCall3, cbInputReportIn1RestoreCall4, cbInputReportIn1RestoreSms1, cbInputReportIn1RestoreSms2, cbInputReportIn1RestoreSms3, cbInputReportIn1RestoreSms4));
            config["pnrsi"] = dataInput;

            UpdateConfigLocal(tbPINCode, config, "pin");
            UpdateConfigLocal(tbGPRSAPN, config, "apn");
            UpdateConfigLocal(tbAPNUser, config, "apnun");
            UpdateConfigLocal(tbAPNPass, config, "apnpw");

            UpdateConfigLocal(cbAudioProfile, config, "audProfile", true);
            // The stored audio profile value is shifted up by one, so selection index 0 is sent as
            // 1; OnConfig subtracts one.
            config["audProfile"] = (int.Parse(config["audProfile"]) + 1).ToString();
            UpdateConfigLocal(cbIsAutoDial, config, "isAutoDialEN", true);
            UpdateConfigLocal(tbAutoDialPnr, config, "autoDialPnr");

            return config;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // In factory reset mode this button calls FactoryReset instead of sending the reset
            // command.
            if (Helper.isFactoryReset)
            {
                FactoryReset();
                return;
            }
            var config = new Dictionary<string, string>();
            config["cmd_rst"] = "1";
            OnSendData(this, config);
        }

        private void btnRelay1_Click(object sender, RoutedEventArgs e)
        {
            // The current relay state comes from localStatus, which OnStatus fills from the r1
            // key. A missing or unparseable value counts as 0, and the command asks for the
            // opposite: 0 sends "1", any other value sends "0". The indicator changes only when a
            // later status arrives.
            int status = 0;
            if (localStatus.ContainsKey("r1")) {
                int.TryParse(localStatus["r1"], out status);
            }

            var config = new Dictionary<string, string>();
            config["cmd_o1"] = (status == 0 ? "1" : "0");
            OnSendData(this, config);
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".sdc";
            dlg.Filter = "Device configuration (.sdc)|*.sdc";
            if (dlg.ShowDialog() == true)
            {
                Helper.FileConfig fileConfig = Helper.LoadConfig(dlg.FileName);
                // Accepts only files whose deviceType passes Helper.isNameVpVolteM3 and that
                // contain a config. The file holds the device-unit values written by
                // btnSave_Click, so OnConfig's conversions apply just as they do for data from the
                // device.
                if (fileConfig != null && Helper.isNameVpVolteM3(fileConfig.deviceType) && fileConfig.config != null)
                {
                    OnConfig(fileConfig.config);
                }
                else
                {
                    MessageBox.Show(Translate.GetValue("msgOpenError"));
                }
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The form is read before the dialog opens, and the suggested file name is DeviceType.
            var config = GetControlConfig();

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = DeviceType;
            dlg.DefaultExt = ".sdc";
            dlg.Filter = "Device configuration (.sdc)|*.sdc";
            if (dlg.ShowDialog() == true)
            {
                Helper.FileConfig fileConfig = new Helper.FileConfig();
                fileConfig.deviceType = DeviceType;
                fileConfig.config = config;
                Helper.SaveConfig(dlg.FileName, fileConfig);
            }
        }

        private void btnPass_Click(object sender, RoutedEventArgs e)
        {
            ShowPasswordChange();
        }
        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            var config = GetControlConfig();
            OnSendData(this, config);
            // When Helper.IsSupportedVersion rejects the reported version, an extra command
            // follows the data. The doubled braces in the format string produce literal braces,
            // giving modL("p_cmd_process", "{gfc: 1}").
            if (!Helper.IsSupportedVersion(version)) {
                OnSendCommand(string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1"));
            }
            // Clears the red mark and schedules the three-second re-enable of config updates.
            SetProgButton(false);
        }

        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Marks the form as edited only when the sender has keyboard focus within it. Changes
            // made while the control lacks focus, such as values set by OnConfig, leave the button
            // alone. The event args are never read, which is why the forwarding handlers pass
            // null.
            if (((Control)sender).IsKeyboardFocusWithin)
            {
                SetProgButton(true);
            }
        }
        void All_PasswordChanged(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }
        void All_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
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

        private void btnHU_Click(object sender, RoutedEventArgs e) {
            OnChangeLanguage("hu");
        }

        public override void OnLog(string log)
        {
            // Limits and lengths below count characters, not bytes.
            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");
            const int LOG_MAX_LENGTH = 50 * 1024;
            int logMaxLength = LOG_MAX_LENGTH;
            if (tbLog.SelectionLength > 0)
            {
                // While the user has text selected, the limit doubles to 102400 characters, so
                // trimming, which resets the text, happens less often.
                logMaxLength *= 2; // Clipping at doble size might cause more cpu time use...
            }
            if (tbLog.Text.Length > logMaxLength)
            {
                // Trimming keeps four fifths of the limit: without a selection, 51200 / 5 * 4 =
                // 40960 characters remain. A text of 52000 characters therefore loses its first
                // 11040.
                int removeLimit = tbLog.Text.Length - (logMaxLength / 5 * 4);
                var s = tbLog.Text.Remove(0, removeLimit);
                tbLog.Clear();
                tbLog.AppendText(s);
            }
            // Auto-scroll is skipped while text is selected, so the user's view is not moved.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }
        }

        /// <summary>
        /// Each section acts only when its keys are present, so a partial status leaves the other
        /// indicators and cached values unchanged.
        /// </summary>
        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            if (status.ContainsKey("dpwd"))
            {
                int.TryParse(status["dpwd"], out int dpwd);
                // Only the value 1 counts as accepted; any other value, including unparseable text
                // that TryParse turns into 0, disables the settings panels and buttons and shows
                // the password panel.
                isDevicePasswordOK = dpwd == 1;

                bool shouldClearPassword = false;
                // Evaluated before the panel visibility changes, so the password is cleared and
                // focus moved only when the panel was hidden: after a password was entered, or on
                // the first rejection. Further rejections while the panel is already visible do
                // not clear the password again.
                if (!isDevicePasswordOK && tblPassword.Visibility == Visibility.Hidden)
                    shouldClearPassword = true;

                tblGeneralSettings.IsEnabled = isDevicePasswordOK;
                tblVpPhoneSettings.IsEnabled = isDevicePasswordOK;
                tblVpInputReportSettings.IsEnabled = isDevicePasswordOK;
                tblModemSettings.IsEnabled = isDevicePasswordOK;
                tblPassword.Visibility = isDevicePasswordOK ? Visibility.Hidden : Visibility.Visible;
                btnReset.IsEnabled = isDevicePasswordOK;
                btnRelay1.IsEnabled = isDevicePasswordOK;
                btnOpen.IsEnabled = isDevicePasswordOK;
                btnSave.IsEnabled = isDevicePasswordOK;
                btnPass.IsEnabled = isDevicePasswordOK;
                btnProg.IsEnabled = isDevicePasswordOK;
                if (shouldClearPassword)
                {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            // Dconn
            {
                // The connection type comes from the two-part dconn value, type;operator, or
                // otherwise from the separate dconnp and mobOp keys. If neither source supplies a
                // type, it stays -1 and the connection text is left unchanged.
                int type = -1;
                string operatorName = null;
                if (status.ContainsKey("dconn"))
                {
                    string[] dconn = status["dconn"].Split(';');
                    if (dconn.Length >= 2)
                    {
                        int.TryParse(dconn[0], out type);
                        operatorName = dconn[1];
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
                // Type 1 shows the translated connecting text. Type 2 shows dtype when it is
                // present, otherwise a network generation chosen by the product helpers. Any other
                // type shows "-". An empty operator name adds nothing to the text but is still
                // cached.
                if (type >= 0)
                {
                    string s = "-";
                    string op = "";
                    if (operatorName != null)
                    {
                        if(operatorName.Length > 0) {
                            op = operatorName;
                        }
                        localStatus["modOp"] = operatorName;
                    }
                    if (type == 1)
                    {
                        s = Translate.GetValue("statusDconnConnecting");
                    }
                    else if (type == 2)
                    {
                        if (status.ContainsKey("dtype")) {
                            s = status["dtype"];
                        }
                        else if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product) || Helper.isProductVpGSM(product) || Helper.isProductVpGPRS(product))
                            s = "2G";
                        else if (Helper.isProductSingularW3G(product))
                            s = "3G";
                        else if (Helper.isProductSingularW4G(product) || Helper.isProductVpVoLTE(product) || Helper.isProductVpVoLTE_M3(product) || Helper.isProductVpGPRS4G(product))
                            s = "4G";
                    }
                    // Cached for the signal block below; because this block runs first, a dconn in
                    // the same status already counts.
                    localStatus["dconnp"] = type.ToString();
                    tbDataConnection.Text = s + " " + op;
                }
            }

            // Psig
            if (status.ContainsKey("psig"))
            {
                if (int.TryParse(status["psig"], out int psig))
                {
                    int dconnp = 0;
                    if (localStatus.ContainsKey("dconnp"))
                    {
                        int.TryParse(localStatus["dconnp"], out dconnp);
                    }
                    if(dconnp == 2)
                    {
                        // The raw 0..31 value is scaled to a percentage with integer division: 31
                        // gives 100%, 15 gives 1500 / 31 = 48%. The percentage is shown only when
                        // the cached connection type is 2; otherwise "-" is shown.
                        tbGSMSignal.Text = string.Format("{0}%", psig * 100 / 31);
                    }
                    else
                    {
                        tbGSMSignal.Text = "-";
                    }
                    localStatus["psig"] = status["psig"];
                }
            }

            // Hook
            if (status.ContainsKey("hook"))
            {
                if (int.TryParse(status["hook"], out int hook))
                {
                    // 0 means on hook and any other integer means off hook. A binding is used
                    // rather than plain text, so the label follows language changes.
                    tbLineState.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue((hook == 0) ? "statusONHOOK" : "statusOFFHOOK"));
                    localStatus["hook"] = status["hook"];
                }
            }

            // GPIO INPUT
            {
                // The image and text-block arrays are paired by index with keys i1, i2 and so on,
                // so adding an input means extending both arrays in step. The output block works
                // the same way with keys r1 and up.
                var flagsImgs = new Image[] { imgIn1 };
                var flagsTbs = new TextBlock[] { tbIn1 };
                for (int i = 0; i < flagsImgs.Length; ++i)
                {
                    string key = string.Format("i{0}", i + 1);
                    if (status.ContainsKey(key))
                    {
                        if (int.TryParse(status[key], out int v))
                        {
                            Helper.SetImageFromResource(flagsImgs[i], (v != 0) ? "io_led_active.png" : "io_led_inactive.png");
                            flagsTbs[i].Foreground = (v != 0) ? Brushes.White : Brushes.Black;
                            flagsTbs[i].SetBinding(ToolTipProperty, Translate.GetBindingValue((v != 0) ? "statusACTIVE" : "statusINACTIVE"));
                            localStatus[key] = status[key];
                        }
                    }
                }
            }

            // GPIO OUTPUT
            {
                var flagsImgs = new Image[] { imgOut1 };
                var flagsTbs = new TextBlock[] { tbOut1 };
                for (int i = 0; i < flagsImgs.Length; ++i)
                {
                    string key = string.Format("r{0}", i + 1);
                    if (status.ContainsKey(key))
                    {
                        if (int.TryParse(status[key], out int v))
                        {
                            Helper.SetImageFromResource(flagsImgs[i], (v != 0) ? "io_led_active.png" : "io_led_inactive.png");
                            flagsTbs[i].Foreground = (v != 0) ? Brushes.White : Brushes.Black;
                            flagsTbs[i].SetBinding(ToolTipProperty, Translate.GetBindingValue((v != 0) ? "statusACTIVE" : "statusINACTIVE"));
                            // The cached r1 value is what btnRelay1_Click toggles.
                            localStatus[key] = status[key];
                        }
                    }
                }
            }

            // Batt
            if (status.ContainsKey("batt")) {
                // The value is shown as received with a V suffix and is not parsed; an empty value
                // shows "-".
                if (status["batt"].Length > 0) {
                    tbVoltage.Text = string.Format("{0}V", status["batt"]);
                } else {
                    tbVoltage.Text = "-";
                }

                localStatus["batt"] = status["batt"];
            }
        }

        /// <summary>
        /// A null description is replaced by a default one, which clears the row to an empty number
        /// and unchecked boxes. Only the number and the 0x01 and 0x02 flags reach the form.
        /// </summary>
        void FillPhoneNumberSettings(PhoneControlDesc cd, TextBox bPhone, CheckBox cbAck, CheckBox cbSmsFw)
        {
            if (cd == null)
            {
                cd = new PhoneControlDesc();
            }
            bPhone.Text = cd.PhoneNumber;
            cbAck.IsChecked = cd.IsAck;
            cbSmsFw.IsChecked = cd.IsSmsFw;
        }

        /// <summary>
        /// As with phone rows, null clears the row. T1–T4 and S1–S4 map in order onto the four call
        /// boxes and the four SMS boxes.
        /// </summary>
        void FillPhoneNotificationSettings(PhoneNotificationDesc cd, CheckBox cbT1, CheckBox cbT2, CheckBox cbT3, CheckBox cbT4, TextBox tbSms, CheckBox cbS1, CheckBox cbS2, CheckBox cbS3, CheckBox cbS4)
        {
            if (cd == null)
            {
                cd = new PhoneNotificationDesc();
            }
            cbT1.IsChecked = cd.T1;
            cbT2.IsChecked = cd.T2;
            cbT3.IsChecked = cd.T3;
            cbT4.IsChecked = cd.T4;
            tbSms.Text = cd.Sms;
            cbS1.IsChecked = cd.S1;
            cbS2.IsChecked = cd.S2;
            cbS3.IsChecked = cd.S3;
            cbS4.IsChecked = cd.S4;
        }

        /// <summary>
        /// The unit conversions are written back into the caller's dictionary before the controls
        /// are updated, so the caller sees converted values. Integer division truncates: an eto of
        /// 1500 becomes 1. An i1s of 500 becomes 0.5, and an audProfile of 1 becomes index 0.
        /// Non-numeric text makes int.Parse or decimal.Parse throw.
        /// </summary>
        public override void OnConfig(Dictionary<string, string> config)
        {
            if (config.ContainsKey("eto")) {
                config["eto"] = (int.Parse(config["eto"]) / 1000).ToString();
            }
            if (config.ContainsKey("i1s")) {
                config["i1s"] = ((decimal.Parse(config["i1s"]) / 1000)).ToString();
            }
            if (config.ContainsKey("audProfile")) {
                config["audProfile"] = (int.Parse(config["audProfile"]) - 1).ToString();
            }

            UpdateConfigControl(nudRingTime, config, "ringTime");
            UpdateConfigControl(nudCallTime, config, "callTime");
            UpdateConfigControl(nudAlarmTime, config, "eto");
            UpdateConfigControl(nudSmsLimit, config, "smsLimit");
            UpdateConfigControl(nudCallLimit, config, "callLimit");

            UpdateConfigControl(cbInputReportIn1Type, config, "i1t", false, null, typeValues);
            UpdateConfigControl(nudInputReportIn1Sensitivity, config, "i1s");

            UpdateConfigControl(cbAudioProfile, config, "audProfile", true);

            if (config.ContainsKey("pnrsp")) // Phone number settings
            {
                List<PhoneControlDesc> pList = new List<PhoneControlDesc>();
                string data = config["pnrsp"];
                // The list is parsed only when the value differs from the copy cached in
                // localConfig, so receiving the same string again does not overwrite what the user
                // typed in the phone rows.
                if (!localConfig.ContainsKey("pnrsp") || !config["pnrsp"].Equals(localConfig["pnrsp"])) {
                    pList.Clear();
                    string[] numbers = data.Split(';');
                    foreach (var number in numbers) {
                        // '/' is turned into ',' before splitting, so either separator works.
                        // Example: 123/3;456/0 gives row 1 with number 123 and Ack and SmsFw
                        // checked, and row 2 with number 456 and no flags. Rows 3 and 4 are
                        // cleared, and entries beyond four are ignored.
                        string[] parts = number.Replace('/', ',').Split(',');
                        if (parts.Length < 1) {
                            continue;
                        }
                        int flags = 0;
                        if (parts.Length >= 2) {
                            // A missing or unparseable flags part leaves flags at 0.
                            int.TryParse(parts[1], out flags);
                        }
                        pList.Add(new PhoneControlDesc() {
                            PhoneNumber = parts[0],
                            IsAck = (flags & 0x01) != 0,
                            IsSmsFw = (flags & 0x02) != 0,
                            IsTestSms = (flags & 0x04) != 0
                        });
                    }
                    // The cache is updated before the rows are filled, so the next identical value
                    // is skipped.
                    localConfig["pnrsp"] = data;

                    FillPhoneNumberSettings(pList.Count > 0 ? pList[0] : null, tbVpPhonePhoneNumber1, tbVpPhoneAck1, tbVpPhoneSmsFw1);
                    FillPhoneNumberSettings(pList.Count > 1 ? pList[1] : null, tbVpPhonePhoneNumber2, tbVpPhoneAck2, tbVpPhoneSmsFw2);
                    FillPhoneNumberSettings(pList.Count > 2 ? pList[2] : null, tbVpPhonePhoneNumber3, tbVpPhoneAck3, tbVpPhoneSmsFw3);
                    FillPhoneNumberSettings(pList.Count > 3 ? pList[3] : null, tbVpPhonePhoneNumber4, tbVpPhoneAck4, tbVpPhoneSmsFw4);
                }
            }

            UpdateConfigControl(tbPINCode, config, "pin");
            UpdateConfigControl(tbGPRSAPN, config, "apn");
            UpdateConfigControl(tbAPNUser, config, "apnun");
            UpdateConfigControl(tbAPNPass, config, "apnpw");

            if (config.ContainsKey("pnrsi")) // Phone number notification settings
            {
                List<PhoneNotificationDesc> pList = new List<PhoneNotificationDesc>();
                string data = config["pnrsi"];
                if (!localConfig.ContainsKey("pnrsi") || !config["pnrsi"].Equals(localConfig["pnrsi"])) {
                    pList.Clear();
                    // Splitting outside quotes keeps a quoted SMS that contains ';' or '/' in one
                    // piece. Groups with fewer than two parts are skipped. The first kept group
                    // fills the alarm row and the second fills the restore row.
                    string[] groups = Helper.SplitOutsideQuotes(data, ';');
                    foreach (var group in groups) {
                        string[] parts = Helper.SplitOutsideQuotes(group, '/');
                        if (parts.Length < 2)
                        {
                            continue;
                        }
                        try
                        {
                            string sms = RestoreSMS(parts[0]);
                            int flags = 0;
                            int.TryParse(parts[1], out flags);
                            // Example: a group "a;b"/17 gives the SMS text a;b with T1 and S1 set,
                            // since 17 = 0x01 + 0x10.
                            pList.Add(new PhoneNotificationDesc() {
                                T1 = (flags & 0x01) != 0,
                                T2 = (flags & 0x02) != 0,
                                T3 = (flags & 0x04) != 0,
                                T4 = (flags & 0x08) != 0,
                                Sms = sms,
                                S1 = (flags & 0x10) != 0,
                                S2 = (flags & 0x20) != 0,
                                S3 = (flags & 0x40) != 0,
                                S4 = (flags & 0x80) != 0,
                            });
                        }
                        catch (Exception) { }
                    }
                    localConfig["pnrsi"] = data;

                    FillPhoneNotificationSettings(pList.Count > 0 ? pList[0] : null, cbInputReportIn1Call1, cbInputReportIn1Call2, cbInputReportIn1Call3, cbInputReportIn1Call4, tbInputReportIn1SmsMessage, cbInputReportIn1Sms1, cbInputReportIn1Sms2, cbInputReportIn1Sms3, cbInputReportIn1Sms4);
                    FillPhoneNotificationSettings(pList.Count > 1 ? pList[1] : null, cbInputReportIn1RestoreCall1, cbInputReportIn1RestoreCall2, cbInputReportIn1RestoreCall3, cbInputReportIn1RestoreCall4, tbInputReportIn1RestoreSmsMessage, cbInputReportIn1RestoreSms1, cbInputReportIn1RestoreSms2, cbInputReportIn1RestoreSms3, cbInputReportIn1RestoreSms4);
                }
            }

            // These keys have no control on the form. The ringHz, ringSig and ringOff values are
            // the ones btnLineState_MouseLeftButtonDown later reads from localConfig.
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");
            UpdateConfigControl(null, config, "ringHz");
            UpdateConfigControl(null, config, "ringSig");
            UpdateConfigControl(null, config, "ringOff");

            UpdateConfigControl(cbIsAutoDial, config, "isAutoDialEN", true);
            UpdateConfigControl(tbAutoDialPnr, config, "autoDialPnr");
        }

        public override void Poll()
        {
        }

        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WifiSetupWindow.WifiConfig wifiConfig = new WifiSetupWindow.WifiConfig();
            WifiSetupWindow wifiSetupWindow = new WifiSetupWindow(wifiConfig);
            if (wifiSetupWindow.ShowDialog() == true)
            {
                var config = new Dictionary<string, string>();
                // The dialog's zero-based index becomes a one-based key suffix: Idx 0 sends ap1
                // and pw1. The mac key is added only when a MAC is given. The values are sent at
                // once, not through the Prog button.
                config[string.Format("ap{0}", wifiConfig.Idx + 1)] = wifiConfig.AccessPoint;
                config[string.Format("pw{0}", wifiConfig.Idx + 1)] = wifiConfig.Password;
                if (wifiConfig.Mac != null)
                {
                    config[string.Format("mac{0}", wifiConfig.Idx + 1)] = wifiConfig.Mac;
                }
                OnSendData(this, config);
            }
        }

        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            FwUpdateSetupWindow.UpdateConfig updateConfig = new FwUpdateSetupWindow.UpdateConfig();
            FwUpdateSetupWindow fwUpdateSetupWindow = new FwUpdateSetupWindow(updateConfig);
            if(fwUpdateSetupWindow.ShowDialog() == true) {
                // The update request carries the product and version last reported by the device,
                // along with the type and file chosen in the dialog.
                OnFirmwareUpdateRequest(product, version, updateConfig.UpdateType, updateConfig.Filename);
            }
        }

        private void btnEnterPassword_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the panel here means the next rejected dpwd in OnStatus clears this password
            // again and refocuses the box.
            DevicePassword = tbPassword.Password;
            IsDevicePasswordSet = true;
            tblPassword.Visibility = Visibility.Hidden;
            tbPassword.Password = "";
            // The button stays disabled until new text is typed; tbPassword_PasswordChanged
            // enables it only for a non-empty password.
            btnEnterPassword.IsEnabled = false;
        }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            btnEnterPassword.IsEnabled = tbPassword.Password.Length > 0;
        }

        private void tbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter takes the same path as the button, passing null for both arguments.
                btnEnterPassword_Click(null, null);
            }
        }

        private void IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            All_TextChanged(sender, null);
        }

        private bool IsTextAllowed(string text)
        {
            // Rejects any control character from 0x00 to 0x1F, and also ',' and ';'.
            Regex regex = new Regex("[\x00-\x1f,;]+");
            return !regex.IsMatch(text);
        }

        private bool IsPhoneNumberAllowed(string text)
        {
            // Accepts text made only of digits and '+'; empty text also passes, since nothing
            // matches.
            Regex regex = new Regex("[^0-9\\+]+");
            return !regex.IsMatch(text);
        }

        private bool IsNumberAllowed(string text)
        {
            // Returns true when the text contains at least one digit.
            Regex regex = new Regex("[0-9]+");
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
            // Space is blocked at key level as well as by the text-input filter.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void Number_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumberAllowed(e.Text);
        }

        private void Number_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        public override DateTime? GetWifiScanStartTime()
        {
            return null;
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
        }

        private void tbAT_GotFocus(object sender, RoutedEventArgs e)
        {
            tbAtHint.Visibility = Visibility.Collapsed;
        }

        private void btnPhonePause_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Pause AT commands");

            var config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;pause";
            OnSendData(this, config);
        }

        private void btnPhoneContinue_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Continue AT commands");

            var config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;cont";
            OnSendData(this, config);
        }

        private void btnPhonePwrKey_Click(object sender, RoutedEventArgs e)
        {
            OnLog("PWRKEY impulse (3 seconds)");

            var config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;pwrkey";
            OnSendData(this, config);
        }

        /// <summary>
        /// Empty text sends nothing. The log shows the text as typed, while the command carries it
        /// after Uri.UnescapeDataString has turned escape sequences such as %41 into their
        /// characters.
        /// </summary>
        private void StartAt()
        {
            string s = tbAT.Text;

            if (s.Length > 0)
            {
                OnLog("Send AT: " + s);

                var config = new Dictionary<string, string>();
                config["cmd_cat"] = Uri.UnescapeDataString(s);
                OnSendData(this, config);
            }
        }

        ICommand startAtCommand;
        public ICommand StartAtCommand
        {
            get
            {
                // The command is created on first access and the same instance is returned
                // afterwards, so bindings share it.
                startAtCommand = startAtCommand ?? new Helper.SimpleDelegateCommand((x) => StartAt());
                return startAtCommand;
            }
        }

        private void StartAtLog()
        {
            OnLog("Enable AT log");

            var config = new Dictionary<string, string>();
            // The AT log is enabled with cmd_ate set to "0". The pause, continue and PWRKEY
            // buttons send "0;" followed by a keyword in the same key.
            config["cmd_ate"] = "0";
            OnSendData(this, config);

            // The AT command block is shown only when Helper.IsSupportedVersion accepts the
            // reported version against the given minimum.
            if (Helper.IsSupportedVersion(version, "v1.16.306")) {
                gridAtBlock.Visibility = Visibility.Visible;
            }
        }

        ICommand startAtLogCommand;
        public ICommand StartAtLogCommand
        {
            get
            {
                startAtLogCommand = startAtLogCommand ?? new Helper.SimpleDelegateCommand((x) => StartAtLog());
                return startAtLogCommand;
            }
        }

        private void StartDiscovery()
        {
            OnLog("Enable discovery");

            var config = new Dictionary<string, string>();
            config["cmd_disc"] = "1";
            OnSendData(this, config);
        }

        ICommand startDiscoveryCommand;
        public ICommand StartDiscoveryCommand
        {
            get
            {
                startDiscoveryCommand = startDiscoveryCommand ?? new Helper.SimpleDelegateCommand((x) => StartDiscovery());
                return startDiscoveryCommand;
            }
        }

        private void PART_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // First marks the form as edited. It then accepts compact yyyyMMdd text typed into the
            // date picker, and any text that does not match that exact format sets SelectedDate to
            // null.
            All_TextChanged(sender, e);
            //  https://stackoverflow.com/questions/6941091/c-sharp-wpf-datepicker-accepting-non-standard-date-input
            TextBox tb = sender as TextBox;
            DateTime? dateTime = null;
            DateTime tempDateTime;
            if (DateTime.TryParseExact(tb.Text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out tempDateTime))
                dateTime = tempDateTime;

            // The handler expects to sit on the text box inside a DatePicker template: it walks up
            // two templated parents to reach the DatePicker.
            DatePickerTextBox dpTb = tb.TemplatedParent as DatePickerTextBox;
            DatePicker dp = dpTb.TemplatedParent as DatePicker;
            dp.SelectedDate = dateTime;
        }

        private void All_CB_Checked(object sender, RoutedEventArgs e) {
            All_TextChanged(sender, null);
        }

        private void CbAudioProfile_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            All_TextChanged(sender, null);
        }

        private void btnQR_Click(object sender, RoutedEventArgs e) {
            // The QR code is built from the displayed device ID and the base class's oemCode.
            QrCodeWindow qrCodeWindow = new QrCodeWindow(tbDevID.Text, base.oemCode);
            qrCodeWindow.ShowDialog();
        }

        private void btnLineState_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            RingSignalWindow.RingSignalConfig ringSignalConfig = new RingSignalWindow.RingSignalConfig();
            // When localConfig lacks a ring value, the dialog starts from these fixed defaults.
            // The confirmed values are sent at once.
            ringSignalConfig.Hz = localConfig.ContainsKey("ringHz") ? localConfig["ringHz"] : "25";
            ringSignalConfig.Signal = localConfig.ContainsKey("ringSig") ? localConfig["ringSig"] : "1250";
            ringSignalConfig.Off = localConfig.ContainsKey("ringOff") ? localConfig["ringOff"] : "3750";
            RingSignalWindow window = new RingSignalWindow(ringSignalConfig);
            if (window.ShowDialog() == true) {
                var config = new Dictionary<string, string>();
                config["ringHz"] = ringSignalConfig.Hz;
                config["ringSig"] = ringSignalConfig.Signal;
                config["ringOff"] = ringSignalConfig.Off;
                OnSendData(this, config);
            }
        }

        /// <summary>
        /// One phone row decoded from pnrsp. IsAck is bit 0x01, IsSmsFw is 0x02 and IsTestSms is
        /// 0x04. Defaults are an empty number and false flags, which is what a cleared row shows.
        /// </summary>
        public class PhoneControlDesc
        {
            public bool IsAck { get; set; }
            public bool IsSmsFw { get; set; }
            public bool IsTestSms { get; set; }
            public string PhoneNumber { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// One notification group decoded from pnrsi. T1–T4 are bits 0x01–0x08 and S1–S4 are
        /// 0x10–0x80, matching the bit order GetFlag uses when GetControlConfig sends the group
        /// back.
        /// </summary>
        public class PhoneNotificationDesc
        {
            public bool T1 { get; set; }
            public bool T2 { get; set; }
            public bool T3 { get; set; }
            public bool T4 { get; set; }
            public bool S1 { get; set; }
            public bool S2 { get; set; }
            public bool S3 { get; set; }
            public bool S4 { get; set; }
            public string Sms { get; set; } = string.Empty;
        }
    }
}
