/*
 * Edits and monitors one device in a WPF view: status updates fill the connection, signal, input,
 * line and battery read-outs, and configuration fills the settings controls, four phone rows, four
 * input notification rows and an ordered CID filter list. GetControlConfig turns the controls back
 * into a flat string dictionary that is sent to the device or saved as an .sdc file, and a loaded
 * file goes back through OnConfig. List settings travel as ';'-separated entries of '/'-separated
 * fields. localConfig caches the last received list strings, so an unchanged echo leaves those
 * controls alone, and a red Program button marks pending edits and blocks automatic config updates
 * until programming clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using static CalvaVan.CidFilterSetupWindow;
using static CalvaVan.WifiSetupWindow;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for DeviceViewVpGsm.xaml
    /// </summary>
    public partial class DeviceViewVpGsm : DeviceViewAbstraction
    {
        /// <summary>
        /// Command objects behind StartAtCommand, StartAtLogCommand and StartDiscoveryCommand; each
        /// is created on the first read of its property and then reused, so every binding gets the
        /// same instance.
        /// </summary>
        private ICommand startAtCommand;
        private ICommand startAtLogCommand;
        private ICommand startDiscoveryCommand;

        public DeviceViewVpGsm()
        {
            InitializeComponent();
            // Starting the password panel Hidden matters: OnStatus treats a Hidden panel plus a
            // rejected password as the first rejection, and only then clears the stored password
            // and focuses the box.
            btnPass.Visibility = Visibility.Collapsed;
            tblPassword.Visibility = Visibility.Hidden;

            // Hands this view's logo image and type text to the _logoImage and _tbType fields,
            // which UserControl_Loaded assigns again.
            _logoImage = logoImage;
            _tbType = tbType;
        }

        public override double GetViewWidth() => 1300;
        public override double GetViewHeight() => 800;

        /// <summary>
        /// A red Program button marks unsent edits, and while edits are pending, automatic config
        /// updates are blocked. Clearing the mark waits 3 seconds on a worker thread before
        /// allowing updates again, so a config echo arriving right after programming does not
        /// overwrite the controls; an edit made in that time keeps them blocked. Pass
        /// isChangeFlag = false to clear only the colour.
        /// </summary>
        void SetProgButton(bool isSet, bool isChangeFlag = true)
        {
            if (isSet)
            {
                btnProg.Background = Brushes.Red;
                // When IsAllowChangeUpdateConfigFlag is false the button still turns red, but
                // IsAllowUpdateConfig is left as it is.
                if (IsAllowChangeUpdateConfigFlag)
                    IsAllowUpdateConfig = false;
            }
            else
            {
                btnProg.ClearValue(Control.BackgroundProperty);
                if (isChangeFlag)
                    new TaskFactory().StartNew(() =>
                    {
                        // Sleeping on the worker keeps the UI thread responsive during the
                        // three-second wait.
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
            // Clears the red mark without scheduling the three-second re-enable, so loading the
            // view does not change whether config updates are allowed.
            SetProgButton(false, false);

            // This is only a log warning here; the same mode also changes what the Reset button
            // does.
            if (Helper.isFactoryReset)
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }

            // Pins the list's height to the size it was laid out with at load, so adding filters
            // later does not make it grow.
            lbCids.Height = lbCids.ActualHeight;
            // Sets list visibility and the delete and move buttons for whatever the filter list
            // holds at load.
            fixButtons();
        }

        /// <summary>
        /// Packs up to eight check boxes into a bit mask, with the first argument in bit 0; a null
        /// or unchecked box adds nothing. Example: only cb1 and cb3 checked gives 1 | 4 = 5.
        /// </summary>
        int GetFlag(CheckBox cb1, CheckBox cb2, CheckBox cb3 = null, CheckBox cb4 = null, CheckBox cb5 = null, CheckBox cb6 = null, CheckBox cb7 = null, CheckBox cb8 = null)
        {
            CheckBox[] cbs = { cb1, cb2, cb3, cb4, cb5, cb6, cb7, cb8 };
            int r = 0;
            for (int i = 0; i < cbs.Length; i++)
            {
                r |= ((cbs[i] != null) && cbs[i].IsChecked == true) ? (1 << i) : 0;
            }
            return r;
        }

        /// <summary>
        /// Same packing for eight booleans, b1 in bit 0 through b8 in bit 7. CID filter items use
        /// it with T1–T4 in bits 0–3 and S1–S4 in bits 4–7, so T1 and S2 set gives 1 + 32 = 33.
        /// </summary>
        int GetFlag(bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, bool b7, bool b8)
        {
            bool[] bs = { b1, b2, b3, b4, b5, b6, b7, b8 };
            int r = 0;
            for (int i = 0; i < bs.Length; i++)
            {
                r |= bs[i] ? 1 << i : 0;
            }
            return r;
        }

        /// <summary>
        /// Prepares message text for the lists below: all double quotes are removed, then the text
        /// is wrapped in quotes when it holds '/' or ';', the field and entry separators. Example:
        /// Door/Window becomes "Door/Window", while Alarm stays Alarm. Removing quotes first means
        /// the only quotes left are the wrapping pair.
        /// </summary>
        string FixSMS(string s)
        {
            s = s.Replace("\"", "");
            if (s.Contains("/") || s.Contains(";"))
            {
                s = string.Format("\"{0}\"", s);
            }
            return s;
        }

        /// <summary>
        /// Reverses FixSMS by stripping one enclosing pair of double quotes; text shorter than two
        /// characters, or not quoted at both ends, is returned unchanged, so a lone quote character
        /// is kept.
        /// </summary>
        string RestoreSMS(string s)
        {
            if ((s.Length >= 2) && s.StartsWith("\"") && s.EndsWith("\""))
            {
                s = s.Substring(1, s.Length - 2);
            }
            return s;
        }

        /// <summary>
        /// Reads every settings control into the dictionary sent by btnProg_Click and saved by
        /// btnSave_Click. OnConfig performs the inverse conversions, so a change to a key, unit or
        /// entry layout here needs the matching change there.
        /// </summary>
        Dictionary<string, string> GetControlConfig()
        {
            Dictionary<string, string> config = new Dictionary<string, string>();

            UpdateConfigLocal(tbPINCode, config, "pin");
            UpdateConfigLocal(nudRingTime, config, "ringTime");
            UpdateConfigLocal(nudCallTime, config, "callTime");
            UpdateConfigLocal(nudAlarmTime, config, "eto");
            UpdateConfigLocal(nudSmsLimit, config, "smsLimit");
            UpdateConfigLocal(nudCallLimit, config, "callLimit");
            UpdateConfigLocal(cbInputReportIn1Type, config, "i1t", values: typeValues);
            UpdateConfigLocal(nudInputReportIn1Sensitivity, config, "i1s");
            UpdateConfigLocal(cbInputReportIn2Type, config, "i2t", values: typeValues);
            UpdateConfigLocal(nudInputReportIn2Sensitivity, config, "i2s");
            UpdateConfigLocal(nudTestPeriod, config, "testPer");
            UpdateConfigLocal(cbOperationMode, config, "opMode", true);
            // Converts to the units the device uses: eto and i1s/i2s are multiplied by 1000, the
            // latter with truncation, so 30 becomes 30000, 0.5 becomes 500 and 0.0015 becomes 1.
            // These keys must already hold numeric text from the calls above, since Parse throws
            // otherwise.
            config["eto"] = (int.Parse(config["eto"]) * 1000).ToString();
            config["i1s"] = ((int)((decimal.Parse(config["i1s"])) * 1000)).ToString();
            config["i2s"] = ((int)((decimal.Parse(config["i2s"])) * 1000)).ToString();
            UpdateConfigLocal(tbTestSmsText, config, "tpName");
            // Four phone rows joined as number/flags, with ';' between them and none after the
            // last; flags are ack in bit 0, SMS forward in bit 1 and test SMS in bit 2. Example:
            // "+36301234567/5;/0;/0;/0" when only row 1 has a number, with ack and test SMS
            // checked.
            string phones = "";
            phones += string.Format("{0}/{1};", tbVpPhonePhoneNumber1.Text, GetFlag(tbVpPhoneAck1, tbVpPhoneSmsFw1, tbVpPhoneTestSms1));
            phones += string.Format("{0}/{1};", tbVpPhonePhoneNumber2.Text, GetFlag(tbVpPhoneAck2, tbVpPhoneSmsFw2, tbVpPhoneTestSms2));
            phones += string.Format("{0}/{1};", tbVpPhonePhoneNumber3.Text, GetFlag(tbVpPhoneAck3, tbVpPhoneSmsFw3, tbVpPhoneTestSms3));
            phones += string.Format("{0}/{1}", tbVpPhonePhoneNumber4.Text, GetFlag(tbVpPhoneAck4, tbVpPhoneSmsFw4, tbVpPhoneTestSms4));
            config["pnrsp"] = phones;
            // Four notification entries in fixed order: input 1 alarm, input 1 restore, input 2
            // alarm, input 2 restore. Each is message/flags, with Call1–Call4 in bits 0–3 and
            // Sms1–Sms4 in bits 4–7, so Call1 with Sms2 gives 33; OnConfig fills the rows back by
            // this position.
            string inputs = "";
            inputs += string.Format("{0}/{1};", FixSMS(tbInputReportIn1SmsMessage.Text), GetFlag(cbInputReportIn1Call1, cbInputReportIn1Call2, cbInputReportIn1Call3, cbInputReportIn1Call4, cbInputReportIn1Sms1, cbInputReportIn1Sms2, cbInputReportIn1Sms3, cbInputReportIn1Sms4));
            inputs += string.Format("{0}/{1};", FixSMS(tbInputReportIn1RestoreSmsMessage.Text), GetFlag(cbInputReportIn1RestoreCall1, cbInputReportIn1RestoreCall2, cbInputReportIn1RestoreCall3, cbInputReportIn1RestoreCall4, cbInputReportIn1RestoreSms1, cbInputReportIn1RestoreSms2, cbInputReportIn1RestoreSms3, cbInputReportIn1RestoreSms4));
            inputs += string.Format("{0}/{1};", FixSMS(tbInputReportIn2SmsMessage.Text), GetFlag(cbInputReportIn2Call1, cbInputReportIn2Call2, cbInputReportIn2Call3, cbInputReportIn2Call4, cbInputReportIn2Sms1, cbInputReportIn2Sms2, cbInputReportIn2Sms3, cbInputReportIn2Sms4));
            inputs += string.Format("{0}/{1}", FixSMS(tbInputReportIn2RestoreSmsMessage.Text), GetFlag(cbInputReportIn2RestoreCall1, cbInputReportIn2RestoreCall2, cbInputReportIn2RestoreCall3, cbInputReportIn2RestoreCall4, cbInputReportIn2RestoreSms1, cbInputReportIn2RestoreSms2, cbInputReportIn2RestoreSms3, cbInputReportIn2RestoreSms4));
            config["pnrsi"] = inputs;
            // One entry per filter in list order, each ended by ';' including the last; an empty
            // list gives an empty string, which still replaces pnrsc on the device.
            string cids = "";
            for(int i = 0; i < CidFilters.Count; i++)
            {
                CidFilterItem cf = CidFilters[i];
                // Builds a nine-character key: Er, then Code left-padded with '*' to three
                // characters, Partition to two and Zone to three. Example: Er 1, Code 130,
                // Partition 1, Zone 1 gives 1130*1**1; OnConfig cuts the key at these same offsets
                // and strips the '*'.
                string cidKey = cf.Er + ("***" + cf.Code).Substring(cf.Code.Length)
                    + ("**" + cf.Partition).Substring(cf.Partition.Length)
                    + ("***" + cf.Zone).Substring(cf.Zone.Length);
                int flags = GetFlag(cf.T1, cf.T2, cf.T3, cf.T4, cf.S1, cf.S2, cf.S3, cf.S4);
                string s = FixSMS(cf.Sms);
                cids += string.Format("{0}/{1}/{2};", cidKey, flags, s);
            }
            config["pnrsc"] = cids;
            return config;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // In factory reset mode the button runs FactoryReset instead of sending cmd_rst to the
            // device.
            if (Helper.isFactoryReset)
                FactoryReset();
            else
            {
                Dictionary<string, string> config = new Dictionary<string, string>();

                config["cmd_rst"] = "1";
                OnSendData(this, config, false);
            }
        }

        private void btnRelay1_Click(object sender, RoutedEventArgs e)
        {
            // Toggles relay 1 from the last r1 value kept in localStatus: a missing or non-numeric
            // value counts as 0, so the command asks for "1", and any non-zero value asks for "0".
            int relayState = 0;
            if (localStatus.ContainsKey("r1"))
            {
                int.TryParse(localStatus["r1"], out relayState);
            }

            Dictionary<string, string> config = new Dictionary<string, string>();
            config["cmd_o1"] = relayState == 0 ? "1" : "0";

            OnSendData(this, config, false);
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.DefaultExt = ".sdc";
            fileDialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (fileDialog.ShowDialog() == true)
            {
                Helper.FileConfig fileConfig = Helper.LoadConfig(fileDialog.FileName);
                // A file is accepted only when it loaded, names a device type accepted by
                // Helper.isNameVpGsm or Helper.isNameVpVolte, and holds a config; anything else
                // shows the translated open error.
                if ((fileConfig != null) && (Helper.isNameVpGsm(fileConfig.deviceType) || Helper.isNameVpVolte(fileConfig.deviceType)) && (fileConfig.config != null))
                {
                    // Routing through OnConfig applies the same division by 1000 as device data,
                    // which matches the device units written by btnSave_Click. List settings equal
                    // to the ones last received stay as they are on screen because of the
                    // localConfig comparison.
                    OnConfig(fileConfig.config);
                }
                else
                {
                    System.Windows.MessageBox.Show(Translate.GetValue("msgOpenError"));
                }
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The file holds values in device units, the same dictionary Program would send, so it
            // loads back correctly through OnConfig.
            Dictionary<string, string> config = GetControlConfig();

            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.FileName = DeviceType;
            saveDialog.DefaultExt = ".sdc";
            saveDialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (saveDialog.ShowDialog() == true)
            {
                Helper.FileConfig file = new Helper.FileConfig();
                file.deviceType = DeviceType;
                file.config = config;
                Helper.SaveConfig(saveDialog.FileName, file);
            }
        }

        private void btnPass_Click(object sender, RoutedEventArgs e)
        {
            ShowPasswordChange();
        }

        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> config = GetControlConfig();

            // The configuration is sent first; for firmware that Helper.IsSupportedVersion
            // rejects, an extra command follows, which formats to modL("p_cmd_process", "{gfc:
            // 1}"). Then the red mark is cleared and config updates resume after three seconds.
            OnSendData(this, config, false);
            if (!Helper.IsSupportedVersion(version))
            {
                string s = string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1");
                OnSendCommand(s);
            }
            SetProgButton(false);
        }

        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only changes made while the control has keyboard focus count as edits, so values
            // written by OnConfig do not turn the Program button red. The password, date, number
            // and check box handlers below all pass through here.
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

        private void btnHU_Click(object sender, RoutedEventArgs e)
        {
            OnChangeLanguage("hu");
        }

        public override void OnLog(string log)
        {
            // Each entry is stamped with the local time as HH:mm:ss.
            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");

            // The log is capped at 51200 characters, or 102400 while text is selected, and once
            // exceeded only the newest 80% of the cap is kept. Example: at 51300 characters with
            // no selection, delta is 51300 − 40960 = 10340 and the oldest 10340 characters are
            // dropped.
            int maxSize = 51200;
            if (tbLog.SelectionLength > 0)
                maxSize *= 2;
            if (tbLog.Text.Length > maxSize)
            {
                int delta = tbLog.Text.Length - (maxSize / 5 * 4);   // keep 80% of the maximum size
                string s = tbLog.Text.Remove(0, delta);
                tbLog.Clear();
                tbLog.AppendText(s);
            }
            // The view follows new lines only when nothing is selected, so a selection is not
            // scrolled away.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }
        }

        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");
            // dpwd is 1 when the device accepted the password; any other value, including text
            // that does not parse and so reads as 0, locks the settings panels and the file and
            // program buttons and shows the password panel.
            if (status.ContainsKey("dpwd"))
            {
                int dpwd;
                int.TryParse(status["dpwd"], out dpwd);
                isDevicePasswordOK = dpwd == 1;
                // A first rejection means the panel was still Hidden, as set in the constructor or
                // after a password entry; later status updates with the panel already visible
                // neither clear the password nor move focus again.
                bool isFirstTime = false;
                if (!isDevicePasswordOK && (tblPassword.Visibility == Visibility.Hidden))
                    isFirstTime = true;
                tblGeneralSettings.IsEnabled = isDevicePasswordOK;
                tblVpPhoneSettings.IsEnabled = isDevicePasswordOK;
                tblVpInputReportSettings.IsEnabled = isDevicePasswordOK;
                tblVpCidReportSettings.IsEnabled = isDevicePasswordOK;
                tblPassword.Visibility = isDevicePasswordOK ? Visibility.Hidden : Visibility.Visible;
                btnOpen.IsEnabled = isDevicePasswordOK;
                btnSave.IsEnabled = isDevicePasswordOK;
                btnPass.IsEnabled = isDevicePasswordOK;
                btnProg.IsEnabled = isDevicePasswordOK;
                // if password not verified, delete stored password and focus to password box
                if (isFirstTime)
                {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            // The connection state arrives either as combined dconn text "state;operator" or as
            // separate dconnp and mobOp keys. devConn stays -1 when neither supplies a state, and
            // the connection read-out is then left unchanged.
            int devConn = -1;
            string mobOp = null;
            if (status.ContainsKey("dconn"))
            {
                // dconn with fewer than two tokens is ignored entirely, including not being stored
                // in localStatus. Example: "2;Operator" gives state 2 and operator text Operator.
                string[] tokens = status["dconn"].Split(';');
                if (tokens.Length >= 2)
                {
                    int.TryParse(tokens[0], out devConn);
                    mobOp = tokens[1];
                    localStatus["dconn"] = status["dconn"];
                }
            }
            else
            {
                if (status.ContainsKey("dconnp"))
                {
                    int.TryParse(status["dconnp"], out devConn);
                }

                if (status.ContainsKey("mobOp"))
                {
                    mobOp = status["mobOp"];
                }
            }

            if (devConn >= 0)
            {
                string connText = "-";
                string op = "";
                if (mobOp != null)
                {
                    if (mobOp.Length > 0)
                        op = mobOp;
                    localStatus["modOp"] = mobOp;
                }
                // State 1 shows the connecting text; state 2 shows dtype when sent, or else a
                // network generation chosen by the product checks; other states show "-". A
                // non-empty operator name follows after a space.
                if (devConn == 1)
                {
                    connText = Translate.GetValue("statusDconnConnecting");
                }
                else if (devConn == 2)
                {
                    if (status.ContainsKey("dtype"))
                        connText = status["dtype"];
                    else if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product) || Helper.isProductVpGSM(product) || Helper.isProductVpGPRS(product))
                        connText = "2G";
                    else if (Helper.isProductSingularW3G(product))
                        connText = "3G";
                    else if (Helper.isProductSingularW4G(product) || Helper.isProductVpVoLTE(product) || Helper.isProductVpVoLTE_M3(product) || Helper.isProductVpGPRS4G(product))
                        connText = "4G";
                }

                // Stored so the signal read-out below knows whether the data connection is up,
                // even when a later update carries psig without a connection state.
                localStatus["dconnp"] = devConn.ToString();
                tbDataConnection.Text = connText + " " + op;
            }

            if (status.ContainsKey("psig"))
            {
                int psig;
                if (int.TryParse(status["psig"], out psig))
                {
                    int connState = 0;
                    if (localStatus.ContainsKey("dconnp"))
                        int.TryParse(localStatus["dconnp"], out connState);

                    // Signal is shown as a percentage of 31 with integer division, and only while
                    // the stored connection state is 2. Example: psig 20 gives 2000 / 31 = 64%;
                    // otherwise "-" is shown.
                    if (connState == 2)
                        tbGSMSignal.Text = string.Format("{0}%", psig * 100 / 31);
                    else
                        tbGSMSignal.Text = "-";

                    localStatus["psig"] = status["psig"];
                }
            }

            // Inputs i1 and i2 drive the LED image, the text colour and a translated tooltip; any
            // non-zero value counts as active.
            Image[] imgIn = { imgIn1, imgIn2 };
            TextBlock[] txtIn = { tbIn1, tbIn2 };
            for (int i = 0; i < imgIn.Length; i++)
            {
                string key = string.Format("i{0}", i + 1);
                if (status.ContainsKey(key))
                {
                    int state;
                    if (int.TryParse(status[key], out state))
                    {
                        Helper.SetImageFromResource(imgIn[i], (state != 0) ? "io_led_active.png" : "io_led_inactive.png");
                        txtIn[i].Foreground = (state != 0) ? Brushes.White : Brushes.Black;
                        txtIn[i].SetBinding(
                            ToolTipProperty,
                            Translate.GetBindingValue((state != 0) ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[key] = status[key]; // save for Closed block
                    }
                }
            }

            if (status.ContainsKey("hook"))
            {
                int hook;
                if (int.TryParse(status["hook"], out hook))
                {
                    tbLineState.SetBinding(
                        TextBlock.TextProperty,
                        Translate.GetBindingValue((hook != 0) ? "statusOFFHOOK" : "statusONHOOK"));
                    localStatus["hook"] = status["hook"]; // save for Closed block
                }
            }
            // An empty batt value shows "-" rather than a bare "V".
            if (status.ContainsKey("batt"))
            {
                if (status["batt"].Length > 0)
                    tbVoltage.Text = string.Format("{0}V", status["batt"]);
                else
                    tbVoltage.Text = "-";
                localStatus["batt"] = status["batt"]; // save for Closed block
            }
            UpdateStatusControl(null, status, "r1");
            UpdateStatusControl(tbDateTime, status, "time");
        }

        /// <summary>
        /// A null row description is replaced by a default one, whose empty number and false flags
        /// clear the row.
        /// </summary>
        void FillPhoneNumberSettings(PhoneControlDesc cd, TextBox bPhone, CheckBox cbAck, CheckBox cbSmsFw, CheckBox cbTestSms)
        {
            if (cd == null)
                cd = new PhoneControlDesc();
            bPhone.Text = cd.PhoneNumber;
            cbAck.IsChecked = cd.IsAck;
            cbSmsFw.IsChecked = cd.IsSmsFw;
            cbTestSms.IsChecked = cd.IsTestSms;
        }

        /// <summary>
        /// Same defaulting for notification rows: null clears all eight boxes and the message text.
        /// </summary>
        void FillPhoneNotificationSettings(PhoneNotificationDesc cd, CheckBox cbT1, CheckBox cbT2, CheckBox cbT3, CheckBox cbT4, TextBox tbSms, CheckBox cbS1, CheckBox cbS2, CheckBox cbS3, CheckBox cbS4)
        {
            if (cd == null)
                cd = new PhoneNotificationDesc();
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
        /// Fills the controls from a received or loaded dictionary, which is modified in place
        /// because eto, i1s and i2s are divided by 1000 before the controls read them. eto uses
        /// integer division, so 1500 becomes 1, while i1s 500 becomes 0.5.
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
            UpdateConfigControl(cbInputReportIn1Type, config, "i1t", values: typeValues);
            UpdateConfigControl(nudInputReportIn1Sensitivity, config, "i1s");
            UpdateConfigControl(cbInputReportIn2Type, config, "i2t", values: typeValues);
            UpdateConfigControl(nudInputReportIn2Sensitivity, config, "i2s");
            UpdateConfigControl(nudTestPeriod, config, "testPer");
            UpdateConfigControl(cbOperationMode, config, "opMode", true);
            UpdateConfigControl(tbTestSmsText, config, "tpName");
            // Each list key is parsed only when its text differs from the copy cached in
            // localConfig, so an identical echo does not overwrite the rows.
            if (config.ContainsKey("pnrsp"))
            {
                List<PhoneControlDesc> phones = new List<PhoneControlDesc>();
                string pnrsp = config["pnrsp"];
                if (!localConfig.ContainsKey("pnrsp") || !config["pnrsp"].Equals(localConfig["pnrsp"]))
                {
                    phones.Clear();
                    string[] entries = pnrsp.Split(';');
                    // Entries beyond the fourth are parsed but not shown, and an empty entry
                    // becomes a row with an empty number and no flags. Example: "+361/3" gives
                    // that number with ack and SMS forward checked.
                    foreach (string entry in entries)
                    {
                        // '/' is rewritten to ',' so the number and flags split the same way with
                        // either separator. An entry without flags gets 0, which means all
                        // boxes are unchecked.
                        string[] fields = entry.Replace('/', ',').Split(',');
                        if (fields.Length >= 1)
                        {
                            int flags = 0;
                            if (fields.Length >= 2)
                                int.TryParse(fields[1], out flags);
                            PhoneControlDesc pcd = new PhoneControlDesc()
                            {
                                PhoneNumber = fields[0],
                                IsAck = ((flags & 1) != 0),
                                IsSmsFw = ((flags & 2) != 0),
                                IsTestSms = ((flags & 4) != 0),
                            };
                            phones.Add(pcd);
                        }
                    }

                    // The cache is updated before filling, and rows with no entry are cleared
                    // through the null default.
                    localConfig["pnrsp"] = pnrsp;
                    FillPhoneNumberSettings(phones.Count > 0 ? phones[0] : null, tbVpPhonePhoneNumber1, tbVpPhoneAck1, tbVpPhoneSmsFw1, tbVpPhoneTestSms1);
                    FillPhoneNumberSettings(phones.Count > 1 ? phones[1] : null, tbVpPhonePhoneNumber2, tbVpPhoneAck2, tbVpPhoneSmsFw2, tbVpPhoneTestSms2);
                    FillPhoneNumberSettings(phones.Count > 2 ? phones[2] : null, tbVpPhonePhoneNumber3, tbVpPhoneAck3, tbVpPhoneSmsFw3, tbVpPhoneTestSms3);
                    FillPhoneNumberSettings(phones.Count > 3 ? phones[3] : null, tbVpPhonePhoneNumber4, tbVpPhoneAck4, tbVpPhoneSmsFw4, tbVpPhoneTestSms4);
                }
            }
            if (config.ContainsKey("pnrsi"))
            {
                List<PhoneNotificationDesc> inputs = new List<PhoneNotificationDesc>();
                string pnrsi = config["pnrsi"];
                if (!localConfig.ContainsKey("pnrsi") || !config["pnrsi"].Equals(localConfig["pnrsi"]))
                {
                    inputs.Clear();
                    // Entries with fewer than two fields are skipped and the rest move up, so
                    // notification slots go by position among the kept entries; the catch drops
                    // any entry that fails to build.
                    string[] entries = Helper.SplitOutsideQuotes(pnrsi, ';');
                    foreach (string entry in entries)
                    {
                        string[] fields = Helper.SplitOutsideQuotes(entry, '/');
                        if (fields.Length >= 2)
                        {
                            try
                            {
                                // Message text loses the wrapping quotes added by FixSMS; flags
                                // that do not parse stay 0, which clears all eight boxes.
                                string sms = RestoreSMS(fields[0]);
                                int flags = 0;
                                int.TryParse(fields[1], out flags);
                                PhoneNotificationDesc pcd = new PhoneNotificationDesc()
                                {
                                    T1 = ((flags & 1) != 0),
                                    T2 = ((flags & 2) != 0),
                                    T3 = ((flags & 4) != 0),
                                    T4 = ((flags & 8) != 0),
                                    Sms = sms,
                                    S1 = ((flags & 16) != 0),
                                    S2 = ((flags & 32) != 0),
                                    S3 = ((flags & 64) != 0),
                                    S4 = ((flags & 128) != 0),
                                };
                                inputs.Add(pcd);
                            }
                            catch (Exception) { }
                        }
                    }

                    localConfig["pnrsi"] = pnrsi;
                    FillPhoneNotificationSettings(inputs.Count > 0 ? inputs[0] : null, cbInputReportIn1Call1, cbInputReportIn1Call2, cbInputReportIn1Call3, cbInputReportIn1Call4, tbInputReportIn1SmsMessage, cbInputReportIn1Sms1, cbInputReportIn1Sms2, cbInputReportIn1Sms3, cbInputReportIn1Sms4);
                    FillPhoneNotificationSettings(inputs.Count > 1 ? inputs[1] : null, cbInputReportIn1RestoreCall1, cbInputReportIn1RestoreCall2, cbInputReportIn1RestoreCall3, cbInputReportIn1RestoreCall4, tbInputReportIn1RestoreSmsMessage, cbInputReportIn1RestoreSms1, cbInputReportIn1RestoreSms2, cbInputReportIn1RestoreSms3, cbInputReportIn1RestoreSms4);
                    FillPhoneNotificationSettings(inputs.Count > 2 ? inputs[2] : null, cbInputReportIn2Call1, cbInputReportIn2Call2, cbInputReportIn2Call3, cbInputReportIn2Call4, tbInputReportIn2SmsMessage, cbInputReportIn2Sms1, cbInputReportIn2Sms2, cbInputReportIn2Sms3, cbInputReportIn2Sms4);
                    FillPhoneNotificationSettings(inputs.Count > 3 ? inputs[3] : null, cbInputReportIn2RestoreCall1, cbInputReportIn2RestoreCall2, cbInputReportIn2RestoreCall3, cbInputReportIn2RestoreCall4, tbInputReportIn2RestoreSmsMessage, cbInputReportIn2RestoreSms1, cbInputReportIn2RestoreSms2, cbInputReportIn2RestoreSms3, cbInputReportIn2RestoreSms4);
                }
            }
            if (config.ContainsKey("pnrsc"))
            {
                List<CidFilterItem> cids = new List<CidFilterItem>();
                string pnrsc = config["pnrsc"];
                if (!localConfig.ContainsKey("pnrsc") || !config["pnrsc"].Equals(localConfig["pnrsc"]))
                {
                    cids.Clear();
                    string[] entries = Helper.SplitOutsideQuotes(pnrsc, ';');
                    foreach (string entry in entries)
                    {
                        string[] fields = Helper.SplitOutsideQuotes(entry, '/');
                        if (fields.Length >= 2)
                        {
                            try
                            {
                                // A key shorter than nine characters or a non-numeric flag field
                                // throws, and the catch drops only that entry. Example: key
                                // 1130*1**1 splits into Er 1, Code 130, Partition 1 and Zone 1.
                                string cidKey = fields[0];
                                int flags = int.Parse(fields[1]);
                                string sms = RestoreSMS(fields[2]);
                                CidFilterItem cfi = new CidFilterItem()
                                {
                                    Er = cidKey.Substring(0, 1),
                                    Code = cidKey.Substring(1, 3).Replace("*", ""),
                                    Zone = cidKey.Substring(6, 3).Replace("*", ""),
                                    Partition = cidKey.Substring(4, 2).Replace("*", ""),
                                    T1 = ((flags & 1) != 0),
                                    T2 = ((flags & 2) != 0),
                                    T3 = ((flags & 4) != 0),
                                    T4 = ((flags & 8) != 0),
                                    Sms = sms,
                                    S1 = ((flags & 16) != 0),
                                    S2 = ((flags & 32) != 0),
                                    S3 = ((flags & 64) != 0),
                                    S4 = ((flags & 128) != 0),
                                };
                                cids.Add(cfi);
                            }
                            catch (Exception) { }
                        }
                    }

                    localConfig["pnrsc"] = pnrsc;
                    // The visible list is replaced whenever the received list differs from the
                    // cached one, even with the same number of entries.
                    CidFilters.Clear();
                    foreach (CidFilterItem cfi in cids)
                    {
                        CidFilters.Add(cfi);
                    }

                    // Re-evaluates list visibility and the delete and move buttons for the new
                    // count.
                    fixButtons();
                }
            }
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");
        }

        /// <summary>
        /// No periodic work for this view; data arrives through OnStatus and OnConfig.
        /// </summary>
        public override void Poll()
        {
        }

        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The dialog edits wifiConfig in place and this method reads it after OK. Keys get a
            // 1-based suffix from Idx, so Idx 0 sends ap1 and pw1, plus mac1 only when a MAC was
            // given.
            WifiConfig wifiConfig = new WifiConfig();
            WifiSetupWindow wifiSetupWindow = new WifiSetupWindow(wifiConfig);
            if (wifiSetupWindow.ShowDialog() == true)
            {
                Dictionary<string, string> pars = new Dictionary<string, string>();
                pars[string.Format("ap{0}", wifiConfig.Idx + 1)] = wifiConfig.AccessPoint;
                pars[string.Format("pw{0}", wifiConfig.Idx + 1)] = wifiConfig.Password;
                if (wifiConfig.Mac != null)
                {
                    pars[string.Format("mac{0}", wifiConfig.Idx + 1)] = wifiConfig.Mac;
                }
                OnSendData(this, pars, false);
            }
        }

        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FwUpdateSetupWindow.UpdateConfig fwConfig = new FwUpdateSetupWindow.UpdateConfig();
            FwUpdateSetupWindow fwUpdateSetupWindow = new FwUpdateSetupWindow(fwConfig);
            if (fwUpdateSetupWindow.ShowDialog() == true)
            {
                OnFirmwareUpdateRequest(product, version, fwConfig.UpdateType, fwConfig.Filename);
            }
        }

        private void btnEnterPassword_Click(object sender, RoutedEventArgs e)
        {
            // The entered password goes to DevicePassword with IsDevicePasswordSet; the panel is
            // hidden and the box emptied, and the button stays disabled until
            // tbPassword_PasswordChanged sees new text. The next dpwd status shows whether it was
            // accepted.
            DevicePassword = tbPassword.Password;
            IsDevicePasswordSet = true;
            tblPassword.Visibility = Visibility.Hidden;
            tbPassword.Password = "";
            btnEnterPassword.IsEnabled = false;
        }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            btnEnterPassword.IsEnabled = (tbPassword.Password.Length > 0);
        }

        private void tbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return submits the password the same way as the button.
                btnEnterPassword_Click(null, null);
            }
        }

        /// <summary>
        /// Number boxes count as edits under the same keyboard-focus rule.
        /// </summary>
        void IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            All_TextChanged(sender, null);
        }

        private Boolean IsTextAllowed(string text)
        {
            // Message text rejects control characters plus ',' and ';', the characters used as
            // separators in the settings lists.
            Regex regex = new Regex("[\x00-\x1f,;]+"); // 0x00-0x1f - control chars
            return !regex.IsMatch(text);
        }

        private Boolean IsPhoneNumberAllowed(string text)
        {
            // Phone numbers accept only digits and '+'.
            Regex regex = new Regex("[^0-9\\+]+"); // digits and '+' only
            return !regex.IsMatch(text);
        }

        private Boolean IsNumberAllowed(string text)
        {
            // Number boxes accept typed text that contains a digit.
            Regex regex = new Regex("[0-9]+"); // numbers only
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
            // Space is blocked in PreviewKeyDown because a WPF TextBox does not report it through
            // PreviewTextInput, where the filters above run.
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
            return null; // unsupported
        }

        public override void ReportWifiScanResult(List<ScanResult> scanResult)
        {
            // unsupported
        }

        private void tbAT_GotFocus(object sender, RoutedEventArgs e)
        {
            // The hint disappears once the AT box takes focus.
            tbAtHint.Visibility = Visibility.Collapsed;
        }

        private void btnPhonePause_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Pause AT commands");
            Dictionary<string, string> pars = new Dictionary<string, string>();
            // cmd_ate carries "0;" followed by a keyword; StartAtLog notes what the leading number
            // means.
            pars["cmd_ate"] = "0;pause";
            OnSendData(this, pars, false);
        }


        private void btnPhoneContinue_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Continue AT commands");
            Dictionary<string, string> pars = new Dictionary<string, string>();
            pars["cmd_ate"] = "0;cont";
            OnSendData(this, pars, false);
        }

        private void btnPhonePwrKey_Click(object sender, RoutedEventArgs e)
        {
            OnLog("PWRKEY impulse (3 seconds)");
            Dictionary<string, string> pars = new Dictionary<string, string>();
            pars["cmd_ate"] = "0;pwrkey";
            OnSendData(this, pars, false);
        }

        private void StartAt()
        {
            string s = tbAT.Text;
            if (s.Length > 0)
            {
                OnLog("Send AT: " + s);
                Dictionary<string, string> pars = new Dictionary<string, string>();
                // Percent escapes are decoded before sending, so AT%0D goes out as AT followed by
                // a carriage return; an empty box sends nothing.
                pars["cmd_cat"] = Uri.UnescapeDataString(s);  // Unescape % characters
                OnSendData(this, pars, false);
            }
        }
        public ICommand StartAtCommand
        {
            get
            {
                // Created once and then reused on later reads.
                startAtCommand = startAtCommand ?? new Helper.SimpleDelegateCommand((x) => StartAt());
                return startAtCommand;
            }
        }

        private void StartAtLog()
        {
            OnLog("Enable AT log");
            Dictionary<string, string> pars = new Dictionary<string, string>();
            // "0" means any (numeric) parameter
            // device will ignore any parameter for a keyword not containing any numeric
            pars["cmd_ate"] = "0";
            OnSendData(this, pars, false);
            if (Helper.IsSupportedVersion(version, "v1.16.306")) // device supports from this version
            {
                gridAtBlock.Visibility = Visibility.Visible;
            }
        }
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
            Dictionary<string, string> pars = new Dictionary<string, string>();
            // Sent with the same OnSendData path as the settings.
            pars["cmd_disc"] = "1";
            OnSendData(this, pars, false);
        }
        public ICommand StartDiscoveryCommand
        {
            get
            {
                startDiscoveryCommand = startDiscoveryCommand ?? new Helper.SimpleDelegateCommand((x) => StartDiscovery());
                return startDiscoveryCommand;
            }
        }

        /// <summary>
        /// One CID filter row: Er, Code, Partition and Zone form the nine-character key, T1–T4 and
        /// S1–S4 the eight flag bits, and Sms the message. The properties raise no change
        /// notification, so an edited row is shown again by removing and reinserting it.
        /// </summary>
        public class CidFilterItem
        {
            public string Er { get; set; }
            public string Code { get; set; }
            public string Partition { get; set; }
            public string Zone { get; set; }
            public bool T1 { get; set; }
            public bool T2 { get; set; }
            public bool T3 { get; set; }
            public bool T4 { get; set; }
            public string Sms { get; set; }
            public bool S1 { get; set; }
            public bool S2 { get; set; }
            public bool S3 { get; set; }
            public bool S4 { get; set; }
        }

        /// <summary>
        /// One phone row; IsAck, IsSmsFw and IsTestSms map to bits 0, 1 and 2 of the pnrsp flags.
        /// </summary>
        public class PhoneControlDesc
        {
            public string PhoneNumber { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public bool IsAck { get; set; }
            public bool IsSmsFw { get; set; }
            public bool IsTestSms { get; set; }
        }

        /// <summary>
        /// One notification row; T1–T4 map to bits 0–3 and S1–S4 to bits 4–7, and the empty default
        /// Sms clears the message box.
        /// </summary>
        public class PhoneNotificationDesc
        {
            public bool T1 { get; set; }
            public bool T2 { get; set; }
            public bool T3 { get; set; }
            public bool T4 { get; set; }
            public string Sms { get; set; } = string.Empty;
            public bool S1 { get; set; }
            public bool S2 { get; set; }
            public bool S3 { get; set; }
            public bool S4 { get; set; }
        }

        /// <summary>
        /// Value list handed to both reading and writing of i1t and i2t, so the type selectors use
        /// the same set in both directions.
        /// </summary>
        string[] typeValues = { "NO", "NC" };
        private ObservableCollection<CidFilterItem> cidFilters = new ObservableCollection<CidFilterItem>();
        /// <summary>
        /// Replacing the collection raises a CidFilters change for bindings; OnConfig instead
        /// clears and refills the same instance.
        /// </summary>
        public ObservableCollection<CidFilterItem> CidFilters { get => cidFilters; set { cidFilters = value; OnPropertyChanged("CidFilters"); } }

        private void PART_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Marks an edit, then parses the date text as yyyyMMdd in the invariant culture; text
            // that does not match, including a partly typed date, clears SelectedDate. The
            // DatePicker is reached through two TemplatedParent steps, from the text box to its
            // DatePickerTextBox and then to the picker.
            All_TextChanged(sender, e);
            TextBox tbox = sender as TextBox;
            DateTime? dt = null;
            DateTime res;
            if (DateTime.TryParseExact(tbox.Text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out res))
            {
                dt = res;
            }
            DatePickerTextBox datePickerTextBox = tbox.TemplatedParent as DatePickerTextBox;
            DatePicker datePicker = datePickerTextBox.TemplatedParent as DatePicker;
            datePicker.SelectedDate = dt;
        }

        private void All_CB_Checked(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void btnSmsTest_Click(object sender, RoutedEventArgs e)
        {
            // Only btnTestPeriodSmsTest maps to a command; any other sender sends nothing.
            string cmd_sms = null;
            if (sender == btnTestPeriodSmsTest)
            {
                cmd_sms = "test";
            }

            if (cmd_sms != null)
            {
                Dictionary<string, string> config = new Dictionary<string, string>();
                config["test_Sms"] = cmd_sms;
                OnSendData(this, config, false);
            }
        }

        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            // The QR window receives the device ID text shown in tbDevID and oemCode.
            new QrCodeWindow(tbDevID.Text, oemCode).ShowDialog();
        }

        private void btnAddLine_Click(object sender, RoutedEventArgs e)
        {
            // New filters start from fixed defaults and the translated alarm text; the dialog
            // edits cfg in place, and the row is added and marked as an edit only on OK.
            CidFilterConfig cfg = new CidFilterConfig();
            cfg.Er = "1";
            cfg.Code = "130";
            cfg.Partition = "01";
            cfg.Zone = "001";
            cfg.isT1 = true;
            cfg.isT2 = false;
            cfg.isT3 = false;
            cfg.isT4 = false;
            cfg.Sms = Translate.GetValue("txtAddLineAlarm");
            cfg.isS1 = true;
            cfg.isS2 = false;
            cfg.isS3 = false;
            cfg.isS4 = false;
            CidFilterSetupWindow st = new CidFilterSetupWindow(cfg);
            if (st.ShowDialog() == true)
            {
                CidFilters.Add(new CidFilterItem()
                {
                    Er = cfg.Er,
                    Code = cfg.Code,
                    Partition = cfg.Partition,
                    Zone = cfg.Zone,
                    T1 = cfg.isT1,
                    T2 = cfg.isT2,
                    T3 = cfg.isT3,
                    T4 = cfg.isT4,
                    Sms = cfg.Sms,
                    S1 = cfg.isS1,
                    S2 = cfg.isS2,
                    S3 = cfg.isS3,
                    S4 = cfg.isS4,
                });

                fixButtons();
                SetProgButton(true);
            }
        }

        private void btnDeleteLine_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show(
                Translate.GetValue("msgDeleteCIDFilterContent"),
                Translate.GetValue("msgDeleteCIDFilterTitle"), 
                MessageBoxButton.YesNo);
            if (messageBoxResult == MessageBoxResult.Yes)
            {
                // SelectedIndex is at least 0 here because fixButtons enables this button only
                // with a selection; after removal the button is disabled until a new row is
                // selected.
                CidFilters.RemoveAt(lbCids.SelectedIndex);
                btnDeleteLine.IsEnabled = false;
                fixButtons();
                SetProgButton(true);
            }
        }

        private void lbCids_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            fixButtons();
        }

        private void lbCids_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            CidFilterItem cfi = (CidFilterItem)lbCids.SelectedItem;
            if(cfi != null)
            {
                CidFilterConfig cfg = new CidFilterConfig();
                cfg.Er = cfi.Er;
                cfg.Code = cfi.Code;
                cfg.Partition = cfi.Partition;
                cfg.Zone = cfi.Zone;
                cfg.isT1 = cfi.T1;
                cfg.isT2 = cfi.T2;
                cfg.isT3 = cfi.T3;
                cfg.isT4 = cfi.T4;
                cfg.Sms = cfi.Sms;
                cfg.isS1 = cfi.S1;
                cfg.isS2 = cfi.S2;
                cfg.isS3 = cfi.S3;
                cfg.isS4 = cfi.S4;
                CidFilterSetupWindow st = new CidFilterSetupWindow(cfg);
                if (st.ShowDialog() == true)
                {
                    cfi.Er = cfg.Er;
                    cfi.Code = cfg.Code;
                    cfi.Partition = cfg.Partition;
                    cfi.Zone = cfg.Zone;
                    cfi.T1 = cfg.isT1;
                    cfi.T2 = cfg.isT2;
                    cfi.T3 = cfg.isT3;
                    cfi.T4 = cfg.isT4;
                    cfi.Sms = cfg.Sms;
                    cfi.S1 = cfg.isS1;
                    cfi.S2 = cfg.isS2;
                    cfi.S3 = cfg.isS3;
                    cfi.S4 = cfg.isS4;

                    // Removing and reinserting the same object makes the collection report a
                    // change, so the list redraws the edited row, and the selection is restored.
                    int i = CidFilters.IndexOf(cfi);
                    CidFilters.RemoveAt(i);
                    CidFilters.Insert(i, cfi);
                    lbCids.SelectedIndex = i;
                    SetProgButton(true);
                }
            }
        }

        /// <summary>
        /// Shows the list and buttons only when there are filters, and enables Delete with a
        /// selection, Up unless the first row is selected and Down unless the last is. Example:
        /// three rows with index 2 selected enable Delete and Up but not Down.
        /// </summary>
        void fixButtons()
        {
            lbCids.Visibility = ((CidFilters.Count > 0) ? Visibility.Visible : Visibility.Collapsed);
            spButtons.Visibility = ((CidFilters.Count > 0) ? Visibility.Visible : Visibility.Collapsed);
            btnDeleteLine.IsEnabled = (lbCids.SelectedIndex >= 0);
            btnUp.IsEnabled = (lbCids.SelectedIndex > 0);
            btnDown.IsEnabled = (lbCids.SelectedIndex >= 0) && (lbCids.SelectedIndex < (CidFilters.Count - 1));
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            if (lbCids.SelectedIndex > 0)
            {
                // Moves the selected row one place up: with index 2 selected, the item is removed
                // and inserted at 1, and the selection follows it.
                int i = lbCids.SelectedIndex - 1;
                CidFilterItem cfi = (CidFilterItem)lbCids.SelectedItem;
                CidFilters.Remove(cfi);
                CidFilters.Insert(i, cfi);
                lbCids.SelectedIndex = i;
                fixButtons();
                SetProgButton(true);
            }
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            // fixButtons enables Down only with a selection that is not the last row; the item
            // moves to the next index and stays selected.
            if (lbCids.SelectedIndex < CidFilters.Count - 1)
            {
                int i = lbCids.SelectedIndex + 1;
                CidFilterItem cfi = (CidFilterItem)lbCids.SelectedItem;
                CidFilters.Remove(cfi);
                CidFilters.Insert(i, cfi);
                lbCids.SelectedIndex = i;
                fixButtons();
                SetProgButton(true);
            }
        }
    }
}
