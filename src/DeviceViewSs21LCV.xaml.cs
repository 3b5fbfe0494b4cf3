/*
 * Provides the WPF configuration and status view for one device type. It turns its form controls
 * into a string-keyed config dictionary that is sent to the device, saved to a file or loaded
 * back. Incoming config is shown only while no unsent edits are pending, and incoming status
 * refreshes the password lock, connection, signal and input/output indicators. Several features
 * depend on the reported firmware version: relay entries 9 to 20 are enabled only from
 * "v3.1.1071", and so is audio upload. Uploaded audio is converted to one-byte samples and sent in
 * Base64 chunks. Edits mark the Prog button red, and that blocks incoming config until programming
 * succeeds.
 */
using CSCore;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for DeviceViewSs21LCV.xaml
    /// </summary>
    public partial class DeviceViewSs21LCV : DeviceViewAbstraction
    {
        /// <summary>
        /// Display values for the two input-type combo boxes. The same array is passed when reading
        /// and when filling those boxes, so each device code maps to one entry.
        /// </summary>
        private string[] typeValues = new string[] { "NO", "NC" };

        public DeviceViewSs21LCV()
        {
            InitializeComponent();
            // Allows SetProgButton to block incoming config. OnConfig turns this off while it
            // fills the controls and turns it back on afterwards.
            IsAllowChangeUpdateConfigFlag = true;
            // The password button is shown only when Helper.isSupportsPassword is set.
            btnPass.Visibility = (Helper.isSupportsPassword) ? (Visibility.Visible) : (Visibility.Collapsed);
            // The password panel starts hidden. OnStatus treats a hidden panel plus a failed
            // password as the moment to show it and focus the box.
            tblPassword.Visibility = Visibility.Hidden;
            _logoImage = logoImage;
            _tbType = tbType;
        }

        public override double GetViewWidth()
        {
            return 1300;
        }

        public override double GetViewHeight()
        {
            return 921;
        }

        /// <summary>
        /// Red marks unsent edits and blocks incoming config so the user's edits are not
        /// overwritten; clearing it waits 3 s on a background thread before config updates are
        /// allowed again, giving the device time to echo the programmed values, unless an edit in
        /// that time marked the button again.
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
                btnProg.ClearValue(Button.BackgroundProperty);
                if (isChangeFlag)
                {
                    new System.Threading.Tasks.TaskFactory().StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(3000);
                        AllowUpdateConfigUnlessEdited(btnProg);
                    });
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The logo and type fields are assigned again here, presumably so FixOEM sees the
            // loaded template parts.
            _logoImage = logoImage;
            _tbType = tbType;
            FixOEM();
            if (!Helper.IsSupportedVersion(version, "v1.16.357"))
            {
                // Older firmware hides the eighth column of the door-phone grid by giving it zero
                // width, without removing it.
                tblDoorPhoneSettings.ColumnDefinitions[7].Width = new GridLength(0);
            }
            if (!Helper.IsSupportedVersion(version, "v3.0.1069"))
            {
                // Below "v3.0.1069" the relay activation time cannot be set to zero.
                nudOut1.Minimum = 1;
            }
            if (!Helper.IsSupportedVersion(version, "v3.1.1071"))
            {
                // Relay entries 9 to 20 are disabled and greyed out on older firmware.
                // GetControlConfig and OnConfigInternal also skip them under the same version
                // test, so they are never sent or filled.
                tbCallRelayControlName9.IsEnabled = false;
                tbCallRelayControlName10.IsEnabled = false;
                tbCallRelayControlName11.IsEnabled = false;
                tbCallRelayControlName12.IsEnabled = false;
                tbCallRelayControlName13.IsEnabled = false;
                tbCallRelayControlName14.IsEnabled = false;
                tbCallRelayControlName15.IsEnabled = false;
                tbCallRelayControlName16.IsEnabled = false;
                tbCallRelayControlName17.IsEnabled = false;
                tbCallRelayControlName18.IsEnabled = false;
                tbCallRelayControlName19.IsEnabled = false;
                tbCallRelayControlName20.IsEnabled = false;
                tbCallRelayControlPhone9.IsEnabled = false;
                tbCallRelayControlPhone10.IsEnabled = false;
                tbCallRelayControlPhone11.IsEnabled = false;
                tbCallRelayControlPhone12.IsEnabled = false;
                tbCallRelayControlPhone13.IsEnabled = false;
                tbCallRelayControlPhone14.IsEnabled = false;
                tbCallRelayControlPhone15.IsEnabled = false;
                tbCallRelayControlPhone16.IsEnabled = false;
                tbCallRelayControlPhone17.IsEnabled = false;
                tbCallRelayControlPhone18.IsEnabled = false;
                tbCallRelayControlPhone19.IsEnabled = false;
                tbCallRelayControlPhone20.IsEnabled = false;
                tbCallRelayControlName9.Background = Brushes.LightGray;
                tbCallRelayControlName10.Background = Brushes.LightGray;
                tbCallRelayControlName11.Background = Brushes.LightGray;
                tbCallRelayControlName12.Background = Brushes.LightGray;
                tbCallRelayControlName13.Background = Brushes.LightGray;
                tbCallRelayControlName14.Background = Brushes.LightGray;
                tbCallRelayControlName15.Background = Brushes.LightGray;
                tbCallRelayControlName16.Background = Brushes.LightGray;
                tbCallRelayControlName17.Background = Brushes.LightGray;
                tbCallRelayControlName18.Background = Brushes.LightGray;
                tbCallRelayControlName19.Background = Brushes.LightGray;
                tbCallRelayControlName20.Background = Brushes.LightGray;
                tbCallRelayControlPhone9.Background = Brushes.LightGray;
                tbCallRelayControlPhone10.Background = Brushes.LightGray;
                tbCallRelayControlPhone11.Background = Brushes.LightGray;
                tbCallRelayControlPhone12.Background = Brushes.LightGray;
                tbCallRelayControlPhone13.Background = Brushes.LightGray;
                tbCallRelayControlPhone14.Background = Brushes.LightGray;
                tbCallRelayControlPhone15.Background = Brushes.LightGray;
                tbCallRelayControlPhone16.Background = Brushes.LightGray;
                tbCallRelayControlPhone17.Background = Brushes.LightGray;
                tbCallRelayControlPhone18.Background = Brushes.LightGray;
                tbCallRelayControlPhone19.Background = Brushes.LightGray;
                tbCallRelayControlPhone20.Background = Brushes.LightGray;
            }
            // Clears any red mark without starting the 3 s timer. Incoming config is therefore not
            // re-allowed here, and IsAllowUpdateConfig keeps whatever value it had.
            SetProgButton(false, false);
            if (Helper.isFactoryReset)
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Builds the per-number flag word from two check boxes. Call only gives 2, SMS only gives
        /// 4, both give 6, and neither gives 0. OnConfigInternal reads it back with the same bit
        /// masks.
        /// </summary>
        private int GetFlag(CheckBox cbCall, CheckBox cbSms)
        {
            // bit0: reserved 0
            // bit1: isCallNoti
            // bit2: isSmsNoti

            int res = 0;
            res |= (cbCall.IsChecked.GetValueOrDefault()) ? (1 << 1) : 0;
            res |= (cbSms.IsChecked.GetValueOrDefault()) ? (1 << 2) : 0;
            return res;
        }

        /// <summary>
        /// Collects every setting into the device's key/value form. The same dictionary is used for
        /// both programming and saving to file, so saved files hold device units (milliseconds)
        /// rather than the seconds shown in the form.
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
            UpdateConfigLocal(cbIn1Type, config, "i1t", false, null, typeValues);
            UpdateConfigLocal(nudIn1, config, "i1s");
            UpdateConfigLocal(cbIn2Type, config, "i2t", false, null, typeValues);
            UpdateConfigLocal(nudIn2, config, "i2s");
            UpdateConfigLocal(nudOut1, config, "relActTime");
            UpdateConfigLocal(nudTestPeriod, config, "testPer");
            {
                // convert corresponding values to mili-second (eto)
                // convert corresponding values to mili-second (i1s)
                // convert corresponding values to mili-second (i2s)
                config["eto"] = (int.Parse(config["eto"]) * 1000).ToString();
                config["i1s"] = (((int)(decimal.Parse(config["i1s"]) * 1000))).ToString();
                config["i2s"] = (((int)(decimal.Parse(config["i2s"]) * 1000))).ToString();
            }
            UpdateConfigLocal(tbIn1Sms, config, "i1Name");
            UpdateConfigLocal(tbIn2Sms, config, "i2Name");
            UpdateConfigLocal(tbTestPeriodSms, config, "tpName");
            {
                // Builds four notification entries as "phone,name,flag", joined by ';' with no
                // trailing separator. The name field is always the Base64 of an empty string, so
                // only the phone number and flag come from the controls. For example, phone 123
                // with call and SMS checked gives "123,,6".
                string data = "";
                data += string.Format("{0},{1},{2};", tbNotiPhone1.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes("")), GetFlag(cbNotiCall1, cbNotiSms1));
                data += string.Format("{0},{1},{2};", tbNotiPhone2.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes("")), GetFlag(cbNotiCall2, cbNotiSms2));
                data += string.Format("{0},{1},{2};", tbNotiPhone3.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes("")), GetFlag(cbNotiCall3, cbNotiSms3));
                data += string.Format("{0},{1},{2}", tbNotiPhone4.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes("")), GetFlag(cbNotiCall4, cbNotiSms4));
                config["pnrs"] = data;
            }
            {
                // Builds eight relay-control entries as "phone,Base64(UTF-8 name)", joined by ';'.
                // On firmware that passes the "v3.1.1071" test, a ';' is added after entry 8 and
                // entries 9 to 20 follow in the same form, giving 20 entries in total.
                string data = "";
                data += string.Format("{0},{1};", tbCallRelayControlPhone1.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName1.Text)));
                data += string.Format("{0},{1};", tbCallRelayControlPhone2.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName2.Text)));
                data += string.Format("{0},{1};", tbCallRelayControlPhone3.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName3.Text)));
                data += string.Format("{0},{1};", tbCallRelayControlPhone4.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName4.Text)));
                data += string.Format("{0},{1};", tbCallRelayControlPhone5.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName5.Text)));
                data += string.Format("{0},{1};", tbCallRelayControlPhone6.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName6.Text)));
                data += string.Format("{0},{1};", tbCallRelayControlPhone7.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName7.Text)));
                data += string.Format("{0},{1}", tbCallRelayControlPhone8.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName8.Text)));
                if (Helper.IsSupportedVersion(version, "v3.1.1071"))
                {
                    data += ";";
                    data += string.Format("{0},{1};", tbCallRelayControlPhone9.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName9.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone10.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName10.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone11.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName11.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone12.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName12.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone13.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName13.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone14.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName14.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone15.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName15.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone16.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName16.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone17.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName17.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone18.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName18.Text)));
                    data += string.Format("{0},{1};", tbCallRelayControlPhone19.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName19.Text)));
                    data += string.Format("{0},{1}", tbCallRelayControlPhone20.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName20.Text)));
                }
                config["pnrsr"] = data;
            }
            return config;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // With Helper.isFactoryReset set, the Reset button runs FactoryReset. Otherwise it
            // sends the plain reset command "cmd_rst".
            if (Helper.isFactoryReset)
            {
                FactoryReset();
            }
            else
            {
                Dictionary<string, string> config = new Dictionary<string, string>
                {
                    ["cmd_rst"] = "1",
                };
                OnSendData(this, config);
            }
        }

        /// <summary>
        /// Toggles relay 1 based on the last state seen in OnStatus. If "r1" is missing or
        /// unparsable, it counts as off, so the first press sends "1".
        /// </summary>
        private void btnRelay1_Click(object sender, RoutedEventArgs e)
        {
            int r1 = 0;
            if (localStatus.ContainsKey("r1"))
            {
                int.TryParse(localStatus["r1"], out r1);
            }
            Dictionary<string, string> config = new Dictionary<string, string>
            {
                ["cmd_o1"] = (r1 == 0) ? ("1") : ("0"),
            };
            OnSendData(this, config);
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                DefaultExt = ".sdc",
                Filter = "Device configuration (.sdc)|*.sdc"
            };
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                var conf = Helper.LoadConfig(dlg.FileName);
                // The file is applied only if it loaded, names this device type and holds a
                // config. It goes through OnConfig, so it is silently dropped while unsent edits
                // block incoming config.
                if (conf != null && Helper.isNameSs21LCV(conf.deviceType) && conf.config != null)
                {
                    OnConfig(conf.config);
                }
                else
                {
                    MessageBox.Show(Translate.GetValue("msgOpenError"));
                }
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> config = GetControlConfig();
            SaveFileDialog dlg = new SaveFileDialog
            {
                FileName = DeviceType,
                DefaultExt = ".sdc",
                Filter = "Device configuration (.sdc)|*.sdc"
            };
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                // The saved file records DeviceType. btnOpen_Click uses that to reject files from
                // other device types.
                Helper.FileConfig conf = new Helper.FileConfig { deviceType = DeviceType, config = config };
                Helper.SaveConfig(dlg.FileName, conf);
            }
        }

        private void btnPass_Click(object sender, RoutedEventArgs e)
        {
            ShowPasswordChange();
        }

        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            // Sends the whole form, not just the changed fields.
            Dictionary<string, string> config = GetControlConfig();
            OnSendData(this, config);
            // When IsSupportedVersion is called without a minimum and returns false, an extra
            // processing command is sent. The doubled braces in the format string produce literal
            // braces, so the command reads modL("p_cmd_process", "{gfc: 1}").
            if (!Helper.IsSupportedVersion(version))
            {
                OnSendCommand(string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1"));
            }
            // Clearing with the change flag starts the 3 s delay, after which incoming config is
            // allowed again unless a new edit marked the button.
            SetProgButton(false);
        }

        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only edits made while the control holds keyboard focus mark unsent changes. Values
            // written by code into unfocused controls, such as during OnConfig, leave the button
            // alone.
            if (((Control)sender).IsKeyboardFocusWithin)
                SetProgButton(true);
        }

        /// <summary>
        /// The password, selection, date, checkbox and numeric handlers all route through
        /// All_TextChanged so they share the same focus test.
        /// </summary>
        private void All_PasswordChanged(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void All_SelectionChanged(object sender, SelectionChangedEventArgs e)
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
            // Each line gets a time-of-day prefix.
            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");
            // The log is capped at 51200 characters, or at 102400 while the user has text selected
            // so the selection is less likely to be cut away.
            int newLength = 50 * 1024;
            if (tbLog.SelectionLength > 0)
            {
                newLength *= 2;
            }
            if (tbLog.Text.Length > newLength)
            {
                // Trimming keeps the last four fifths of the cap. For example, 52000 characters
                // with no selection gives erasePos 11040, and the newest 40960 characters remain.
                int erasePos = tbLog.Text.Length - (newLength / 5 * 4);
                string text = tbLog.Text.Remove(0, erasePos);
                tbLog.Clear();
                tbLog.AppendText(text);
            }
            // The log auto-scrolls only when nothing is selected, so reading a selection is not
            // interrupted.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }
        }

        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            if (status.ContainsKey("dpwd"))
            {
                // "dpwd" equal to 1 means the password was accepted. Anything else, including
                // unparsable text, locks the settings panels and buttons.
                int.TryParse(status["dpwd"], out var v);
                isDevicePasswordOK = (v == 1);
                var bLogin = false;
                // The password box is cleared and focused only when the panel goes from hidden to
                // shown. Later failures while it is already visible leave the typed text and focus
                // alone.
                if (!isDevicePasswordOK && tblPassword.Visibility == Visibility.Hidden)
                {
                    bLogin = true;
                }
                tblDoorPhoneSettings.IsEnabled = isDevicePasswordOK;
                tblModemSettings.IsEnabled = isDevicePasswordOK;
                tblNotificationSettings.IsEnabled = isDevicePasswordOK;
                tblTemporaryControlSettings.IsEnabled = isDevicePasswordOK;
                tblPassword.Visibility = (isDevicePasswordOK) ? (Visibility.Hidden) : (Visibility.Visible);
                btnOpen.IsEnabled = isDevicePasswordOK;
                btnSave.IsEnabled = isDevicePasswordOK;
                btnPass.IsEnabled = isDevicePasswordOK;
                btnProg.IsEnabled = isDevicePasswordOK;
                if (bLogin)
                {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            // -1 means no connection state was received in this status, and then the connection
            // text is left unchanged.
            int data_connection = -1;
            string data_connection_text = null;
            if (status.ContainsKey("dconn"))
            {
                // The combined form is "state;text", for example "2;Op". With fewer than two parts
                // the whole key is ignored.
                var s = status["dconn"].Split(';');
                if (s.Length >= 2)
                {
                    int.TryParse(s[0], out data_connection);
                    data_connection_text = s[1];
                    // Keep as local status since new status can't fill partially
                    localStatus["dconn"] = status["dconn"];
                }
            }
            else
            {
                // Without "dconn", the state and operator text may come from the separate keys
                // "dconnp" and "mobOp". Either key can be missing.
                if (status.ContainsKey("dconnp"))
                {
                    _ = int.TryParse(status["dconnp"], out data_connection);
                }
                if (status.ContainsKey("mobOp"))
                {
                    data_connection_text = status["mobOp"];
                }
            }

            if (data_connection >= 0)
            {
                string data_connection_vtype = "-";
                string data_connection_details = "";
                if (data_connection_text != null)
                {
                    // An empty text clears the details part of the display but is still stored
                    // under "modOp".
                    if (data_connection_text.Length > 0)
                        data_connection_details = data_connection_text;
                    localStatus["modOp"] = data_connection_text;
                }

                // State 1 shows the translated "connecting" text. State 2 shows "dtype" if
                // present, otherwise a 2G, 3G or 4G label based on the product. Any other
                // non-negative state shows "-".
                if (data_connection == 1)
                {
                    data_connection_vtype = Translate.GetValue("statusDconnConnecting");
                }
                else if (data_connection == 2)
                {
                    if (status.ContainsKey("dtype"))
                    {
                        data_connection_vtype = status["dtype"];
                    }
                    else
                    {
                        if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product))
                        {
                            data_connection_vtype = "2G";
                        }
                        else if (Helper.isProductSingularW3G(product))
                        {
                            data_connection_vtype = "3G";
                        }
                        else if (Helper.isProductSingularW4G(product))
                        {
                            data_connection_vtype = "4G";
                        }
                    }
                }

                // Stored so that a later "psig" can tell whether a data connection is up, even
                // when it arrives in a different status message.
                localStatus["dconnp"] = data_connection.ToString();
                tbDataConnection.Text = data_connection_vtype + " " + data_connection_details;
            }

            if (status.ContainsKey("psig"))
            {
                if (int.TryParse(status["psig"], out int value))
                {
                    // Reads the connection state cached above, which may have been updated earlier
                    // in this same call. The signal is shown only while that state is 2.
                    int data_connection_cache = 0;
                    if (localStatus.ContainsKey("dconnp"))
                    {
                        int.TryParse(localStatus["dconnp"], out data_connection_cache);
                    }
                    if (data_connection_cache == 2)
                    {
                        // Maps the raw 0 to 31 signal value to a percentage with integer division.
                        // 31 gives 100%, 15 gives 48% (1500/31), and 0 gives 0%.
                        tbGSMSignal.Text = string.Format("{0}%", value * 100 / 31);
                    }
                    else
                    {
                        tbGSMSignal.Text = "-";
                    }
                    // Keep as local status for GSM signal value
                    localStatus["psig"] = status["psig"];
                }
            }

            // Inputs are reported as "i1" and "i2", and index i maps to key i+1. Any non-zero
            // value lights the LED, turns the text white and sets the "active" tooltip.
            Image[] inputImgs = new Image[] { imgIn1, imgIn2 };
            TextBlock[] inputTbls = new TextBlock[] { tbIn1, tbIn2 };
            for (var i = 0; i < inputImgs.Length; i++)
            {
                string key = string.Format("i{0}", i + 1);
                if (status.ContainsKey(key))
                {
                    if (int.TryParse(status[key], out var value))
                    {
                        Helper.SetImageFromResource(inputImgs[i], (value != 0) ? ("io_led_active.png") : ("io_led_inactive.png"));
                        inputTbls[i].Foreground = (value != 0) ? (Brushes.White) : (Brushes.Black);
                        inputTbls[i].SetBinding(ToolTipProperty, Translate.GetBindingValue((value != 0) ? ("statusACTIVE") : ("statusINACTIVE")));
                        // Keep as local status due to state probed periodically
                        localStatus[key] = status[key];
                    }
                }
            }

            // Same scheme for the single output under key "r1". The stored value is what
            // btnRelay1_Click toggles.
            Image[] outputImgs = new Image[] { imgOut1 };
            TextBlock[] outputTbls = new TextBlock[] { tbOut1 };
            for (var i = 0; i < outputImgs.Length; i++)
            {
                string key = string.Format("r{0}", i + 1);
                if (status.ContainsKey(key))
                {
                    if (int.TryParse(status[key], out var value))
                    {
                        Helper.SetImageFromResource(outputImgs[i], (value != 0) ? ("io_led_active.png") : ("io_led_inactive.png"));
                        outputTbls[i].Foreground = (value != 0) ? (Brushes.White) : (Brushes.Black);
                        outputTbls[i].SetBinding(ToolTipProperty, Translate.GetBindingValue((value != 0) ? ("statusACTIVE") : ("statusINACTIVE")));
                        // Keep as local status due to state probed periodically
                        localStatus[key] = status[key];
                    }
                }
            }
        }

        /// <summary>
        /// One parsed phone entry. The properties default to empty strings and false, so filling
        /// controls from a new instance blanks them and unchecks the boxes.
        /// </summary>
        public class GateControlDesc
        {
            public string PhoneNumber { get; set; } = String.Empty;
            public string Name { get; set; } = String.Empty;
            public bool IsCall { get; set; }
            public bool IsSms { get; set; }
        }

        void FillNotificationSettings(GateControlDesc gc, TextBox bPhone, CheckBox cbCall, CheckBox cbSms)
        {
            // A missing entry clears the row, so a shorter list received from the device empties
            // the rows after it.
            if (gc == null) gc = new GateControlDesc();
            bPhone.Text = gc.PhoneNumber;
            cbCall.IsChecked = gc.IsCall;
            cbSms.IsChecked = gc.IsSms;
        }

        void FillRelayControlSettings(GateControlDesc gc, TextBox bPhone, TextBox bName)
        {
            if (gc == null) gc = new GateControlDesc();
            bPhone.Text = gc.PhoneNumber;
            bName.Text = gc.Name;
        }

        /// <summary>
        /// Applies a config dictionary to the controls. It changes "eto", "i1s" and "i2s" in place
        /// from milliseconds to seconds, so the caller's dictionary is modified. For example, "eto"
        /// 2500 becomes 2 through integer division, and "i1s" 1250 becomes 1.25.
        /// </summary>
        void OnConfigInternal(Dictionary<string, string> config)
        {
            {
                // convert corresponding values to second (eto)
                // convert corresponding values to second (i1s)
                // convert corresponding values to second (i2s)
                if (config.ContainsKey("eto"))
                    config["eto"] = (int.Parse(config["eto"]) / 1000).ToString();
                if (config.ContainsKey("i1s"))
                    config["i1s"] = (decimal.Parse(config["i1s"]) / 1000m).ToString();
                if (config.ContainsKey("i2s"))
                    config["i2s"] = (decimal.Parse(config["i2s"]) / 1000m).ToString();
            }
            UpdateConfigControl(tbPINCode, config, "pin");
            UpdateConfigControl(nudRingTime, config, "ringTime");
            UpdateConfigControl(nudCallTime, config, "callTime");
            UpdateConfigControl(nudAlarmTime, config, "eto");
            UpdateConfigControl(nudSmsLimit, config, "smsLimit");
            UpdateConfigControl(nudCallLimit, config, "callLimit");

            UpdateConfigControl(cbIn1Type, config, "i1t", false, null, typeValues);
            UpdateConfigControl(nudIn1, config, "i1s");
            UpdateConfigControl(cbIn2Type, config, "i2t", false, null, typeValues);
            UpdateConfigControl(nudIn2, config, "i2s");
            UpdateConfigControl(nudOut1, config, "relActTime");
            UpdateConfigControl(nudTestPeriod, config, "testPer");

            UpdateConfigControl(tbIn1Sms, config, "i1Name");
            UpdateConfigControl(tbIn2Sms, config, "i2Name");
            UpdateConfigControl(tbTestPeriodSms, config, "tpName");

            if (config.ContainsKey("pnrs"))
            {
                List<GateControlDesc> pnrs = new List<GateControlDesc>();
                string pnrsVal = config["pnrs"];
                // The list is reparsed and the boxes refilled only when the value differs from the
                // last one applied here. A repeated identical string leaves the boxes as they are.
                if (!localConfig.ContainsKey("pnrs") || !config["pnrs"].Equals(localConfig["pnrs"]))
                {
                    pnrs.Clear();
                    // String.Split always returns at least one element, so every segment,
                    // including an empty one, becomes an entry.
                    var pnrsArr = pnrsVal.Split(';');
                    foreach (var item in pnrsArr)
                    {
                        // A '/' is accepted as a field separator as well as ','. Item 3 is the
                        // flag, decoded with the masks GetFlag uses, so flag 6 sets both IsCall
                        // and IsSms. A missing or unparsable flag leaves both off.
                        var pnrsItem = item.Replace('/', ',').Split(',');
                        if (pnrsItem.Length >= 1)
                        {
                            int pnrsItem_flag = 0;
                            if (pnrsItem.Length >= 3)
                            {
                                int.TryParse(pnrsItem[2], out pnrsItem_flag);
                            }
                            pnrs.Add(new GateControlDesc
                            {
                                PhoneNumber = pnrsItem[0],
                                Name = (pnrsItem.Length >= 2) ? Helper.DecodeString(pnrsItem[1]) : "",
                                IsCall = (pnrsItem_flag & (1 << 1)) != 0,
                                IsSms = (pnrsItem_flag & (1 << 2)) != 0,
                            });
                        }
                    }
                    // Only the first four entries are shown. Extra entries are parsed but ignored,
                    // and missing ones clear their rows.
                    localConfig["pnrs"] = pnrsVal;
                    FillNotificationSettings(pnrs.Count > 0 ? pnrs[0] : null, tbNotiPhone1, cbNotiCall1, cbNotiSms1);
                    FillNotificationSettings(pnrs.Count > 1 ? pnrs[1] : null, tbNotiPhone2, cbNotiCall2, cbNotiSms2);
                    FillNotificationSettings(pnrs.Count > 2 ? pnrs[2] : null, tbNotiPhone3, cbNotiCall3, cbNotiSms3);
                    FillNotificationSettings(pnrs.Count > 3 ? pnrs[3] : null, tbNotiPhone4, cbNotiCall4, cbNotiSms4);
                }
            }

            if (config.ContainsKey("pnrsr"))
            {
                List<GateControlDesc> pnrsr = new List<GateControlDesc>();
                string pnrsrval = config["pnrsr"];
                // Same change test as "pnrs", against the last relay-control string applied.
                if (!localConfig.ContainsKey("pnrsr") || !config["pnrsr"].Equals(localConfig["pnrsr"]))
                {
                    pnrsr.Clear();
                    var pnrsrarr = pnrsrval.Split(';');
                    foreach (var item in pnrsrarr)
                    {
                        // Names are Base64 of UTF-8 text, matching what GetControlConfig writes.
                        // An entry with only a phone number gets an empty name.
                        var pnrsrItem = item.Split(',');
                        if (pnrsrItem.Length >= 1)
                        {
                            pnrsr.Add(new GateControlDesc
                            {
                                PhoneNumber = pnrsrItem[0],
                                Name = (pnrsrItem.Length >= 2) ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(pnrsrItem[1])) : "",
                            });
                        }
                    }
                    localConfig["pnrsr"] = pnrsrval;
                    FillRelayControlSettings(pnrsr.Count > 0 ? pnrsr[0] : null, tbCallRelayControlPhone1, tbCallRelayControlName1);
                    FillRelayControlSettings(pnrsr.Count > 1 ? pnrsr[1] : null, tbCallRelayControlPhone2, tbCallRelayControlName2);
                    FillRelayControlSettings(pnrsr.Count > 2 ? pnrsr[2] : null, tbCallRelayControlPhone3, tbCallRelayControlName3);
                    FillRelayControlSettings(pnrsr.Count > 3 ? pnrsr[3] : null, tbCallRelayControlPhone4, tbCallRelayControlName4);
                    FillRelayControlSettings(pnrsr.Count > 4 ? pnrsr[4] : null, tbCallRelayControlPhone5, tbCallRelayControlName5);
                    FillRelayControlSettings(pnrsr.Count > 5 ? pnrsr[5] : null, tbCallRelayControlPhone6, tbCallRelayControlName6);
                    FillRelayControlSettings(pnrsr.Count > 6 ? pnrsr[6] : null, tbCallRelayControlPhone7, tbCallRelayControlName7);
                    FillRelayControlSettings(pnrsr.Count > 7 ? pnrsr[7] : null, tbCallRelayControlPhone8, tbCallRelayControlName8);
                    // Entries 9 to 20 are filled only on firmware that supports them. On older
                    // firmware any such entries are dropped and the disabled boxes keep their
                    // contents.
                    if (Helper.IsSupportedVersion(version, "v3.1.1071"))
                    {
                        FillRelayControlSettings(pnrsr.Count > 8 ? pnrsr[8] : null, tbCallRelayControlPhone9, tbCallRelayControlName9);
                        FillRelayControlSettings(pnrsr.Count > 9 ? pnrsr[9] : null, tbCallRelayControlPhone10, tbCallRelayControlName10);
                        FillRelayControlSettings(pnrsr.Count > 10 ? pnrsr[10] : null, tbCallRelayControlPhone11, tbCallRelayControlName11);
                        FillRelayControlSettings(pnrsr.Count > 11 ? pnrsr[11] : null, tbCallRelayControlPhone12, tbCallRelayControlName12);
                        FillRelayControlSettings(pnrsr.Count > 12 ? pnrsr[12] : null, tbCallRelayControlPhone13, tbCallRelayControlName13);
                        FillRelayControlSettings(pnrsr.Count > 13 ? pnrsr[13] : null, tbCallRelayControlPhone14, tbCallRelayControlName14);
                        FillRelayControlSettings(pnrsr.Count > 14 ? pnrsr[14] : null, tbCallRelayControlPhone15, tbCallRelayControlName15);
                        FillRelayControlSettings(pnrsr.Count > 15 ? pnrsr[15] : null, tbCallRelayControlPhone16, tbCallRelayControlName16);
                        FillRelayControlSettings(pnrsr.Count > 16 ? pnrsr[16] : null, tbCallRelayControlPhone17, tbCallRelayControlName17);
                        FillRelayControlSettings(pnrsr.Count > 17 ? pnrsr[17] : null, tbCallRelayControlPhone18, tbCallRelayControlName18);
                        FillRelayControlSettings(pnrsr.Count > 18 ? pnrsr[18] : null, tbCallRelayControlPhone19, tbCallRelayControlName19);
                        FillRelayControlSettings(pnrsr.Count > 19 ? pnrsr[19] : null, tbCallRelayControlPhone20, tbCallRelayControlName20);
                    }
                }
            }
            // These keys have no control on this view and are passed to UpdateConfigControl with a
            // null control.
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");
            UpdateConfigControl(null, config, "o1st");
        }

        public override void OnConfig(Dictionary<string, string> config)
        {
            // While unsent edits are pending, all incoming config is ignored, including files
            // opened by the user.
            if (IsAllowUpdateConfig)
            {
                // Turned off so that anything the fill triggers cannot flip IsAllowUpdateConfig
                // through SetProgButton.
                IsAllowChangeUpdateConfigFlag = false;
                OnConfigInternal(config);
                IsAllowChangeUpdateConfigFlag = true;
            }
        }

        /// <summary>
        /// Nothing is polled from this view.
        /// </summary>
        public override void Poll()
        {
        }

        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WifiSetupWindow.WifiConfig wifiConfig = new WifiSetupWindow.WifiConfig();
            var wndWifiSetup = new WifiSetupWindow(wifiConfig);
            if (wndWifiSetup.ShowDialog().GetValueOrDefault())
            {
                // Only the chosen slot is sent, as "apN", "pwN" and optionally "macN". For
                // example, Idx 0 writes "ap1" and "pw1".
                Dictionary<string, string> config = new Dictionary<string, string>();
                // Config pattern starts with 1, but idx in wifiConfig starts from 0;
                config[string.Format("ap{0}", wifiConfig.Idx + 1)] = wifiConfig.AccessPoint;
                config[string.Format("pw{0}", wifiConfig.Idx + 1)] = wifiConfig.Password;
                // A null MAC sends no "mac" key, so the device keeps whatever it has for that
                // slot.
                if (wifiConfig.Mac != null)
                    config[string.Format("mac{0}", wifiConfig.Idx + 1)] = wifiConfig.Mac;
                OnSendData(this, config);
            }
        }

        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FwUpdateSetupWindow.UpdateConfig updateConfig = new FwUpdateSetupWindow.UpdateConfig();
            var wndFwUpdateSetup = new FwUpdateSetupWindow(updateConfig);
            if (wndFwUpdateSetup.ShowDialog().GetValueOrDefault())
            {
                // The current product and version are passed along, together with the update type
                // and file chosen in the dialog.
                OnFirmwareUpdateRequest(product, version, updateConfig.UpdateType, updateConfig.Filename);
            }
        }

        private void btnEnterPassword_Click(object sender, RoutedEventArgs e)
        {
            // Stores the password for later use and hides the panel. The box is cleared right
            // away, which also disables the enter button through tbPassword_PasswordChanged.
            DevicePassword = tbPassword.Password;
            IsDevicePasswordSet = true;
            tblPassword.Visibility = Visibility.Hidden;
            tbPassword.Password = "";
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
                // Return acts the same as pressing the enter button.
                btnEnterPassword_Click(null, null);
            }
        }

        private void IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            All_TextChanged(sender, null);
        }

        private bool IsTextAllowed(string text)
        {
            // Rejects control characters 0x00 to 0x1F, comma and semicolon in name fields. Comma
            // and semicolon are also the separators in the "pnrs" and "pnrsr" strings.
            Regex regex = new Regex("[\x00-\x1F,;]+"); //regex that matches disallowed text
            return !regex.IsMatch(text);
        }

        private bool IsPhoneNumberAllowed(string text)
        {
            // Only digits and '+' may be typed into phone fields, so "+12" passes and "1-2" is
            // rejected.
            Regex regex = new Regex("[^0-9\\+]+"); //regex that matches disallowed text
            return !regex.IsMatch(text);
        }

        private bool IsNumberAllowed(string text)
        {
            // Passes when the input holds at least one digit. For single typed characters this
            // means "5" is accepted and "a" is rejected.
            Regex regex = new Regex("[0-9]+"); //regex that matches allowed text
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
            // Space is blocked here because WPF text boxes do not reliably report it through
            // PreviewTextInput.
            if (e.Key == Key.Space)
            { e.Handled = true; }
        }

        private void Number_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumberAllowed(e.Text);
        }

        private void Number_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            { e.Handled = true; }
        }

        public override DateTime? GetWifiScanStartTime()
        {
            // Returning null tells the caller that no Wi-Fi scan start time applies to this
            // device.
            return null; // No AP required for SS21
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
            // Ignore SS21
        }

        private void StartAtLog()
        {
            OnLog("Enable AT log");
            Dictionary<string, string> config = new Dictionary<string, string>
            {
                ["cmd_ate"] = "0",
            };
            OnSendData(this, config);
        }

        ICommand startAtLogCommand;
        public ICommand StartAtLogCommand
        {
            get
            {
                // The command is created on first access and the same instance is returned
                // afterwards, so bindings keep one object.
                startAtLogCommand = startAtLogCommand ?? new Helper.SimpleDelegateCommand(x => StartAtLog());
                return startAtLogCommand;
            }
        }

        private void StartDiscovery()
        {
            OnLog("Enable discovery");
            Dictionary<string, string> config = new Dictionary<string, string>
            {
                ["cmd_disc"] = "1",
            };
            OnSendData(this, config);
        }

        ICommand startDiscoveryCommand;
        public ICommand StartDiscoveryCommand
        {
            get
            {
                // Created once on first access, in the same way as StartAtLogCommand.
                startDiscoveryCommand = startDiscoveryCommand ?? new Helper.SimpleDelegateCommand(x => StartDiscovery());
                return startDiscoveryCommand;
            }
        }

        private void PART_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Marks unsent edits first, then keeps the DatePicker in step with the typed text.
            All_TextChanged(sender, e);
            var tb = sender as System.Windows.Controls.TextBox;
            DateTime? selectedDate = null;
            // Text must be exactly eight digits as year, month and day. Anything else, including
            // partial typing, clears SelectedDate.
            if (DateTime.TryParseExact(tb.Text, "yyyyMMdd", CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out var date))
            {
                selectedDate = date;
            }

            // The handler relies on the text box sitting inside a DatePickerTextBox, which in turn
            // sits inside a DatePicker, through their templated parents.
            System.Windows.Controls.Primitives.DatePickerTextBox datePickerTextBox = tb.TemplatedParent as System.Windows.Controls.Primitives.DatePickerTextBox;
            DatePicker datePicker = datePickerTextBox.TemplatedParent as DatePicker;
            datePicker.SelectedDate = selectedDate;
        }

        private void All_CB_Checked(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            // The QR window is built from the device ID currently shown and the OEM code.
            new QrCodeWindow(tbDevID.Text, oemCode).ShowDialog();
        }

        private void btnPriority_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPriorityConfig();
        }

        private void btnOutputSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowOutputSetupWindow(1, "1s");
        }

        /// <summary>
        /// Works in place on 16-bit samples. It first removes the average (DC) level, then scales
        /// so the loudest sample reaches 28000. Null, empty or all-silent input is returned
        /// unscaled after the offset step.
        /// </summary>
        private void NormalizeAudio(short[] sdata)
        {
            if (sdata == null || sdata.Length == 0)
                return;

            // Calculate DC offset
            long sum = 0;
            for (int i = 0; i < sdata.Length; ++i)
            {
                sum += sdata[i];
            }
            // The sum goes into a long so that long clips cannot overflow while adding. For
            // example, samples 100, 300 and 200 give an offset of 200.
            short dcOffset = (short)(sum / sdata.Length);

            // Correct DC skew
            int maxSample = 0;
            for (int i = 0; i < sdata.Length; ++i)
            {
                int t = sdata[i] - dcOffset;
                // Subtracting the offset can leave the short range, so values are clamped before
                // being stored back.
                if (t > short.MaxValue) { t = short.MaxValue; }
                else if (t < short.MinValue) { t = short.MinValue; }
                sdata[i] = (short)t;
                int abst = Math.Abs(t);
                if (abst > maxSample)
                {
                    maxSample = abst;
                }
            }
            // Calculate normalization ratio
            const int normalizedMaxSample = 28000;
            if (maxSample > 0)
            {
                // The ratio lifts quiet clips and lowers loud ones. A peak of 14000 gives a ratio
                // of 2.0, and a peak of 32768 gives about 0.854. The result is truncated toward
                // zero when cast back to short.
                float ratio = (float)normalizedMaxSample / (float)maxSample;
                for (int i = 0; i < sdata.Length; ++i)
                {
                    sdata[i] = (short)(sdata[i] * ratio);
                }
            }
        }

        private void btnOpenAudioFile_Click(int idx)
        {
            // Audio upload requires firmware that passes the "v3.1.1071" test. Older firmware gets
            // a message and nothing is sent.
            if (Helper.IsSupportedVersion(version, "v3.1.1071"))
            {
                OpenFileDialog dlg = new OpenFileDialog
                {
                    DefaultExt = ".wav",
                    Filter = "Audio files|*.wav;*.mp3;*.m4a|Wave file|*.wav|MP3 file|*.mp3|MP4 audio file|*.m4a"
                };
                if (dlg.ShowDialog().GetValueOrDefault())
                {
                    const int sampleRate = 8000;
                    // Decodes any supported file, downmixes to mono and resamples to 8000 Hz with
                    // 16-bit samples, so each sample in the byte stream is one short and 16000
                    // bytes hold one second.
                    // Disposing the chain closes the decoder and releases the file.
                    MemoryStream pcmStream = new MemoryStream();
                    using (CSCore.IWaveSource audio = CSCore.Codecs.CodecFactory.Instance.GetCodec(dlg.FileName).ToSampleSource().ToMono().ChangeSampleRate(sampleRate).ToWaveSource(16))
                    {
                        audio.WriteToStream(pcmStream);
                    }
                    byte[] audioData = pcmStream.ToArray();
                    const int limitSecond = 10;
                    // Keeps at most 10 seconds: 8000 samples per second times 2 bytes times 10
                    // gives 160000 bytes, which is 80000 samples. Shorter files are kept whole.
                    int copySize = Math.Min(audioData.Length, sampleRate * sizeof(short) * limitSecond);
                    short[] pcmData = new short[copySize / sizeof(short)];
                    Buffer.BlockCopy(audioData, 0, pcmData, 0, copySize);
                    NormalizeAudio(pcmData);
                    // Each 16-bit sample becomes one byte through Helper.G711_UlawEncode, so the
                    // output has as many bytes as there are samples.
                    byte[] ulaw = new byte[pcmData.Length];
                    for (int i = 0; i < ulaw.Length; ++i)
                    {
                        ulaw[i] = Helper.G711_UlawEncode(pcmData[i]);
                    }
                    // For a full 10 s clip, 80000 bytes become 106668 Base64 characters, which are
                    // sent as 26 chunks of 4000 and one of 2668.
                    string base64data = Convert.ToBase64String(ulaw, 0, ulaw.Length);
                    const int chunkSize = 4000;
                    string filename = string.Format("in{0}.pcmu", idx);
                    for (int i = 0; i < base64data.Length; i += chunkSize)
                    {
                        int curChunkSize = Math.Min(base64data.Length - i, chunkSize);
                        string curChunk = base64data.Substring(i, curChunkSize);
                        Dictionary<string, string> config = new Dictionary<string, string>
                        {
                            ["cmd_file"] = string.Format("write,{0},b64,{1},{2},{3}", filename, base64data.Length, i, curChunk),
                        };
                        OnSendData(this, config);
                    }
                    // A closing write with the offset equal to the total length and no data
                    // follows the last chunk.
                    Dictionary<string, string> endConfig = new Dictionary<string, string>
                    {
                        ["cmd_file"] = string.Format("write,{0},b64,{1},{2},", filename, base64data.Length, base64data.Length),
                    };
                    OnSendData(this, endConfig);
                }
            }
            else
            {
                MessageBox.Show("Please update firmware to at least v3.1.1071 to support audio file.");
            }
        }

        /// <summary>
        /// Slot 1 writes "in1.pcmu" and slot 2 writes "in2.pcmu". The delete buttons use the same
        /// numbering.
        /// </summary>
        private void btnOpenAudioFile1_Click(object sender, RoutedEventArgs e)
        {
            btnOpenAudioFile_Click(1);
        }

        private void btnOpenAudioFile2_Click(object sender, RoutedEventArgs e)
        {
            btnOpenAudioFile_Click(2);
        }

        private void btnDeleteAudioFile_Click(int idx)
        {
            // Deleting a clip also requires the "v3.1.1071" test and asks the user to confirm with
            // Yes/No before "cmd_file" is sent.
            if (Helper.IsSupportedVersion(version, "v3.1.1071"))
            {
                if (MessageBox.Show(Translate.GetValue("msgDeleteAudioContent"), Translate.GetValue("msgDeleteAudioTitle"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    string filename = string.Format("in{0}.pcmu", idx);
                    Dictionary<string, string> config = new Dictionary<string, string>
                    {
                        ["cmd_file"] = string.Format("delete,{0}", filename)
                    };
                    OnSendData(this, config);
                }
            }
            else
            {
                MessageBox.Show("Plese update firmware to at least v3.1.1071 to support audio file.");
            }
        }

        private void btnDeleteAudioFile1_Click(object sender, RoutedEventArgs e)
        {
            btnDeleteAudioFile_Click(1);
        }

        private void btnDeleteAudioFile2_Click(object sender, RoutedEventArgs e)
        {
            btnDeleteAudioFile_Click(2);
        }
    }
}
