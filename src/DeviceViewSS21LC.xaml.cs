/*
 * WPF code-behind for a device configuration screen that moves settings between its controls and
 * key/value dictionaries in both directions. Incoming config goes through OnConfig into
 * OnConfigInternal, which converts units, parses the packed phone lists and fills the controls,
 * but only while IsAllowUpdateConfig is true. A user edit in a focused control marks the Prog
 * button red and blocks those updates. btnProg_Click then builds the outgoing dictionary with
 * GetControlConfig, sends it, and reopens updates after a delay. OnStatus shows live status and
 * keeps values in localStatus, which the relay toggle reads, and a device password report enables
 * or locks the setting groups.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZXing;

namespace CalvaVan
{
    public partial class DeviceViewSs21LC : DeviceViewAbstraction
    {
        /// <summary>
        /// One row of either phone list: notification rows use PhoneNumber, IsCall and IsSms, while
        /// relay-control rows use PhoneNumber and Name. Both strings start empty, so a new instance
        /// clears a row.
        /// </summary>
        public class GateControlDesc
        {
            public string PhoneNumber { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;

            public bool IsCall { get; set; }
            public bool IsSms { get; set; }
        }

        /// <summary>
        /// Value list for the two input-type combo boxes. The same array goes to UpdateConfigLocal
        /// and UpdateConfigControl, so reading and writing use one mapping.
        /// </summary>
        private string[] typeValues = new string[] { "NO", "NC" };

        public DeviceViewSs21LC()
        {
            InitializeComponent();

            // Starts true so that an edit can block incoming config. OnConfig sets it false only
            // while it fills the controls.
            IsAllowChangeUpdateConfigFlag = true;

            // The password-change button is shown only when Helper reports password support; the
            // password prompt stays hidden until OnStatus reports a rejected password.
            btnPass.Visibility = Helper.isSupportsPassword ? Visibility.Visible : Visibility.Collapsed;

            tblPassword.Visibility = Visibility.Hidden;

            // These controls are handed to the base class here and again on Loaded, so FixOEM can
            // reach them.
            _logoImage = logoImage;
            _tbType = tbType;
        }

        public override double GetViewWidth()
        {
            // Fixed view size the host uses for layout; the height below is fixed in the same way.
            return 1300;
        }

        public override double GetViewHeight()
        {
            return 893;
        }

        /// <summary>
        /// Marks or clears unsent edits. With isSet, the button turns red and incoming config is
        /// blocked, unless OnConfig is filling controls at that moment. With isSet false, the red
        /// is cleared, and with isChangeFlag true the delayed re-enable below is started.
        /// </summary>
        private void SetProgButton(bool isSet, bool isChangeFlag = true)
        {
            if (isSet)
            {
                btnProg.Background = Brushes.Red;

                if (IsAllowChangeUpdateConfigFlag)
                {
                    // Once this is false, OnConfig drops every incoming dictionary, so device
                    // pushes cannot overwrite the edits.
                    IsAllowUpdateConfig = false;
                }
            }
            else
            {
                btnProg.ClearValue(BackgroundProperty);

                if (isChangeFlag)
                {
                    // Runs on a pool thread. Config pushes that arrive within 3 seconds after
                    // programming are still ignored. After that, both flags are set true again, unless
                    // an edit during the wait marked the button again.
                    new TaskFactory().StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(3000);

                        AllowUpdateConfigUnlessEdited(btnProg);
                    });
                }
            }
        }

        /// <summary>
        /// Loaded can run again when the control is re-added to a tree, so the base-class control
        /// references are set again before FixOEM.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _logoImage = logoImage;
            _tbType = tbType;
            FixOEM();

            // On firmware older than this version, grid column 7 of the door phone settings gets
            // zero width, which hides it without changing the layout of the other columns.
            if (!Helper.IsSupportedVersion(version, "v1.16.357")) // SS21LC
            {
                tblDoorPhoneSettings.ColumnDefinitions[7].Width = new GridLength(0);
            }

            // On firmware older than this version, the output time cannot go below 1.
            if (!Helper.IsSupportedVersion(version, "v3.0.1069")) // SS21LC
            {
                nudOut1.Minimum = 1;
            }

            // Clears any red state without the 3-second task, so IsAllowUpdateConfig keeps its
            // current value and config pushes are not unblocked on load.
            SetProgButton(false, false);

            if (Helper.isFactoryReset)
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Builds the call/SMS bit mask for one notification row. An unchecked or indeterminate
        /// (null) box adds no bit, so two unchecked boxes give 0.
        /// </summary>
        private int GetFlag(CheckBox cbCall, CheckBox cbSms)
        {
            int flag = 0;

            flag |= cbCall.IsChecked.GetValueOrDefault() ? (int)Helper.StFlags.CALL_ENABLE : 0;
            flag |= cbSms.IsChecked.GetValueOrDefault() ? (int)Helper.StFlags.SMS_ENABLE : 0;

            return flag;
        }

        /// <summary>
        /// Builds the outgoing dictionary from the controls. GetControlConfig serves both Prog and
        /// Save, so a saved file holds the same device units that OnConfigInternal converts back.
        /// </summary>
        private Dictionary<string, string> GetControlConfig()
        {
            var config = new Dictionary<string, string>();

            UpdateConfigLocal(tbPINCode, config, "pin");
            UpdateConfigLocal(nudRingTime, config, "ringTime");
            UpdateConfigLocal(nudCallTime, config, "callTime");
            UpdateConfigLocal(nudAlarmTime, config, "eto");
            UpdateConfigLocal(nudSmsLimit, config, "smsLimit");
            UpdateConfigLocal(nudCallLimit, config, "callLimit");

            // Combo boxes pass typeValues, so their selection is written as one of those strings.
            UpdateConfigLocal(cbIn1Type, config, "i1t", false, null, typeValues);
            UpdateConfigLocal(nudIn1, config, "i1s");
            UpdateConfigLocal(cbIn2Type, config, "i2t", false, null, typeValues);
            UpdateConfigLocal(nudIn2, config, "i2s");
            UpdateConfigLocal(nudOut1, config, "relActTime");
            UpdateConfigLocal(nudTestPeriod, config, "testPer");

            // Converts UI units to device units. For example, 5 in nudAlarmTime is written as
            // "5000", and 0.5 in nudIn1 becomes (int)(0.5 * 1000) = "500". Any fraction below one
            // unit is cut off by the int cast. These parses assume UpdateConfigLocal has put a key
            // for each field.
            config["eto"] = (int.Parse(config["eto"]) * 1000).ToString();
            config["i1s"] = ((int)(decimal.Parse(config["i1s"]) * 1000)).ToString();
            config["i2s"] = ((int)(decimal.Parse(config["i2s"]) * 1000)).ToString();

            UpdateConfigLocal(tbIn1Sms, config, "i1Name");
            UpdateConfigLocal(tbIn2Sms, config, "i2Name");
            UpdateConfigLocal(tbTestPeriodSms, config, "tpName");
            {
                // Packs four notification rows as "phone,name,flag" joined with ';', with no ';'
                // after the last row. The name field is always encoded from an empty string, and
                // the flag comes from GetFlag.
                string pnrs = "";
                pnrs += string.Format("{0},{1},{2};", tbNotiPhone1.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes("")), GetFlag(cbNotiCall1, cbNotiSms1));
                pnrs += string.Format("{0},{1},{2};", tbNotiPhone2.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes("")), GetFlag(cbNotiCall2, cbNotiSms2));
                pnrs += string.Format("{0},{1},{2};", tbNotiPhone3.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes("")), GetFlag(cbNotiCall3, cbNotiSms3));
                pnrs += string.Format("{0},{1},{2}", tbNotiPhone4.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes("")), GetFlag(cbNotiCall4, cbNotiSms4));

                config["pnrs"] = pnrs;
            }

            {
                // Packs eight relay-control rows as "phone,base64(UTF-8 name)" joined with ';'.
                // Base64 keeps commas and semicolons in a name from splitting the entry when
                // OnConfigInternal parses it back.
                string pnrsr = "";
                pnrsr += string.Format("{0},{1};", tbCallRelayControlPhone1.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName1.Text)));
                pnrsr += string.Format("{0},{1};", tbCallRelayControlPhone2.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName2.Text)));
                pnrsr += string.Format("{0},{1};", tbCallRelayControlPhone3.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName3.Text)));
                pnrsr += string.Format("{0},{1};", tbCallRelayControlPhone4.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName4.Text)));
                pnrsr += string.Format("{0},{1};", tbCallRelayControlPhone5.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName5.Text)));
                pnrsr += string.Format("{0},{1};", tbCallRelayControlPhone6.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName6.Text)));
                pnrsr += string.Format("{0},{1};", tbCallRelayControlPhone7.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName7.Text)));
                pnrsr += string.Format("{0},{1}", tbCallRelayControlPhone8.Text, Convert.ToBase64String(Encoding.UTF8.GetBytes(tbCallRelayControlName8.Text)));

                config["pnrsr"] = pnrsr;
            }

            return config;
        }

        /// <summary>
        /// In factory-reset mode the base FactoryReset runs. Otherwise only the "cmd_rst" key is
        /// sent.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            if (Helper.isFactoryReset)
            {
                FactoryReset();
            }
            else
            {
                var config = new Dictionary<string, string>();
                config["cmd_rst"] = "1";

                OnSendData(this, config, false);
            }
        }

        private void btnRelay1_Click(object sender, RoutedEventArgs e)
        {
            int relayState = 0;
            if (localStatus.ContainsKey("r1"))
            {
                // Toggles from the last relay state the device reported. If "r1" is missing or
                // cannot be parsed, relayState stays 0 and "1" is sent.
                int.TryParse(localStatus["r1"], out relayState);
            }

            // Only the toggled relay command is sent, so other settings on the device are left as
            // they are.
            var config = new Dictionary<string, string>();
            config["cmd_o1"] = relayState == 0 ? "1" : "0";

            OnSendData(this, config, false);
        }

        /// <summary>
        /// Loads a saved .sdc file. The file must parse, name this device type and carry a config,
        /// or an error message is shown. The loaded config goes through OnConfig, so it is ignored
        /// while IsAllowUpdateConfig is false (for example, while the Prog button is red).
        /// </summary>
        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.DefaultExt = ".sdc";
            dialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                var dconfig = Helper.LoadConfig(dialog.FileName);
                if (dconfig != null && Helper.isNameSs21LC(dconfig.deviceType) && dconfig.config != null)
                {
                    OnConfig(dconfig.config);
                }
                else
                {
                    MessageBox.Show(Translate.GetValue("msgOpenError"));
                }
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The config is built before the dialog opens, so it holds the control values at the
            // moment of the click.
            var config = GetControlConfig();

            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.FileName = DeviceType;
            dialog.DefaultExt = ".sdc";
            dialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                var dconfig = new Helper.FileConfig();
                dconfig.deviceType = DeviceType;
                dconfig.config = config;
                Helper.SaveConfig(dialog.FileName, dconfig);
            }
        }

        private void btnPass_Click(object sender, RoutedEventArgs e)
        {
            ShowPasswordChange();
        }

        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            // Sends the whole config from the controls, not only the changed keys.
            var config = GetControlConfig();

            OnSendData(this, config, false);

            // When Helper.IsSupportedVersion(version) returns false, this extra command is also
            // sent. The doubled braces in the format string are escapes, so the text is
            // modL("p_cmd_process", "{gfc: 1}").
            if (!Helper.IsSupportedVersion(version))
            {
                var cmd = string.Format(@"modL(""{0}"", ""{{{1}: {2}}}"")", "p_cmd_process", "gfc", "1");
                OnSendCommand(cmd);
            }

            // Clears the red state and starts the 3-second task, so the device's echo of the new
            // config is not shown in the controls.
            SetProgButton(false);
        }

        /// <summary>
        /// Shared change handler for every editable control. It marks unsent edits only when
        /// keyboard focus is inside the sender, so changes made by code (such as OnConfigInternal
        /// filling a field) do not turn the button red. The handlers below forward to it with a
        /// null argument, which it never reads.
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

        /// <summary>
        /// Appends a timestamped line and keeps the log bounded. Past 51200 characters (102400
        /// while the user has text selected), only the last four fifths are kept. For example, at
        /// 60000 characters iStart = 60000 - 40960 = 19040, so the last 40960 characters remain.
        /// </summary>
        public override void OnLog(String log)
        {
            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");

            int maxSize = 1024 * 50;
            if (tbLog.SelectionLength > 0)
            {
                maxSize *= 2;
            }

            if (tbLog.Text.Length > maxSize)
            {
                int iStart = tbLog.Text.Length - maxSize / 5 * 4;
                string s = tbLog.Text.Remove(0, iStart);
                tbLog.Clear();
                tbLog.AppendText(s);
            }

            // Auto-scroll is skipped while text is selected, so a selection the user is reading
            // does not jump to the end.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }
        }

        /// <summary>
        /// Applies a status push. Each part runs only when its key is present, so a partial push
        /// leaves the other displays and localStatus entries as they were.
        /// </summary>
        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            if (status.ContainsKey("dpwd"))
            {
                // A missing or unparsable value reads as 0, which counts as a wrong password.
                int.TryParse(status["dpwd"], out int val);

                isDevicePasswordOK = val == 1;

                // Refocus only when the prompt is about to appear from hidden. Then the stored
                // password is cleared and the cursor moves to the password box once, not on every
                // later push.
                bool needRefocus = false;
                if (!isDevicePasswordOK && tblPassword.Visibility == Visibility.Hidden)
                {
                    needRefocus = true;
                }

                tblDoorPhoneSettings.IsEnabled = isDevicePasswordOK;
                tblModemSettings.IsEnabled = isDevicePasswordOK;
                tblNotificationSettings.IsEnabled = isDevicePasswordOK;
                tblTemporaryControlSettings.IsEnabled = isDevicePasswordOK;
                tblPassword.Visibility = isDevicePasswordOK ? Visibility.Hidden : Visibility.Visible;

                btnOpen.IsEnabled = isDevicePasswordOK;
                btnSave.IsEnabled = isDevicePasswordOK;
                btnPass.IsEnabled = isDevicePasswordOK;
                btnProg.IsEnabled = isDevicePasswordOK;

                if (needRefocus)
                {
                    DevicePassword = "";

                    tbPassword.Focus();
                }
            }

            // Connection state comes either from a combined "dconn" value "state;operator" or from
            // separate "dconnp" and "mobOp" keys. If "dconn" has no ';' or its state does not
            // parse, dconnp stays -1 or 0. With -1 the connection text is left unchanged.
            int dconnp = -1;
            string mobileOperatorName = null;
            if (status.ContainsKey("dconn"))
            {
                var parts = status["dconn"].Split(';');
                if (parts.Length >= 2)
                {
                    int.TryParse(parts[0], out dconnp);
                    mobileOperatorName = parts[1];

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
                    mobileOperatorName = status["mobOp"];
                }
            }

            if (dconnp >= 0)
            {
                string name = "-";
                string mobName = "";
                if (mobileOperatorName != null)
                {
                    if (mobileOperatorName.Length > 0)
                    {
                        mobName = mobileOperatorName;
                    }

                    localStatus["modOp"] = mobileOperatorName;
                }

                // State 1 shows the translated connecting text. State 2 shows "dtype" if present,
                // or else a generation label based on the product. Any other state shows "-",
                // followed by the operator name when one is known.
                if (dconnp == 1)
                {
                    name = Translate.GetValue("statusDconnConnecting");
                }
                else
                {
                    if (dconnp == 2)
                    {
                        if (status.ContainsKey("dtype"))
                        {
                            name = status["dtype"];
                        }
                        else
                        {
                            if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product))
                            {
                                name = "2G";
                            }
                            else if (Helper.isProductSingularW3G(product))
                            {
                                name = "3G";
                            }
                            else if (Helper.isProductSingularW4G(product))
                            {
                                name = "4G";
                            }
                        }
                    }
                }

                // Cached so that a later push carrying only "psig" can still tell whether the
                // device is connected.
                localStatus["dconnp"] = dconnp.ToString();

                tbDataConnection.Text = name + " " + mobName;
            }

            // The signal value is scaled from 0..31 to a percentage with integer division: 31
            // gives 100%, and 15 gives 1500/31 = 48%. It is shown only while the cached connection
            // state is 2; otherwise "-" is shown. The raw value is cached either way.
            if (status.ContainsKey("psig") && int.TryParse(status["psig"], out int psig))
            {
                int curConn = 0;
                if (localStatus.ContainsKey("dconnp"))
                {
                    int.TryParse(localStatus["dconnp"], out curConn);
                }

                if (curConn == 2)
                {
                    tbGSMSignal.Text = string.Format("{0}%", psig * 100 / 31);
                }
                else
                {
                    tbGSMSignal.Text = "-";
                }

                localStatus["psig"] = status["psig"];
            }

            // Inputs i1 and i2 are matched by index to their LED image and label. A nonzero value
            // shows the active LED, white text and the active tooltip. An unparsable value leaves
            // the indicator as it was.
            var pic_ins = new Image[] { imgIn1, imgIn2 };
            var ctrl_ins = new TextBlock[] { tbIn1, tbIn2 };
            for (int i = 0; i < pic_ins.Length; i++)
            {
                var s = string.Format("i{0}", i + 1);
                if (status.ContainsKey(s))
                {
                    if (int.TryParse(status[s], out int val))
                    {
                        Helper.SetImageFromResource(pic_ins[i], val != 0 ? "io_led_active.png" : "io_led_inactive.png");

                        ctrl_ins[i].Foreground = val != 0 ? Brushes.White : Brushes.Black;
                        ctrl_ins[i].SetBinding(ToolTipProperty, Translate.GetBindingValue(val != 0 ? "statusACTIVE" : "statusINACTIVE"));

                        localStatus[s] = status[s];
                    }
                }
            }

            // The same handling for relay r1. Its cached value in localStatus is what
            // btnRelay1_Click toggles from.
            var pic_outs = new Image[] { imgOut1 };
            var ctrl_outs = new TextBlock[] { tbOut1 };
            for (int i = 0; i < pic_outs.Length; i++)
            {
                var s = string.Format("r{0}", i + 1);
                if (status.ContainsKey(s))
                {
                    if (int.TryParse(status[s], out int val))
                    { 
                        Helper.SetImageFromResource(pic_outs[i], val != 0 ? "io_led_active.png" : "io_led_inactive.png");

                        ctrl_outs[i].Foreground = val != 0 ? Brushes.White : Brushes.Black;
                        ctrl_outs[i].SetBinding(ToolTipProperty, Translate.GetBindingValue(val != 0 ? "statusACTIVE" : "statusINACTIVE"));

                        localStatus[s] = status[s];
                    }
                }
            }
        }

        /// <summary>
        /// A null row (fewer entries than rows) is replaced by an empty GateControlDesc, which
        /// clears the phone and unchecks both boxes. Name is not used here.
        /// </summary>
        private void FillNotificationSettings(GateControlDesc gc, TextBox bPhone, CheckBox cbCall, CheckBox cbSms)
        {
            if (gc == null)
            {
                gc = new GateControlDesc();
            }

            bPhone.Text = gc.PhoneNumber;
            cbCall.IsChecked = gc.IsCall;
            cbSms.IsChecked = gc.IsSms;
        }

        private void FillRelayControlSettings(GateControlDesc gc, TextBox bPhone, TextBox bName)
        {
            if (gc == null)
            {
                gc = new GateControlDesc();
            }

            bPhone.Text = gc.PhoneNumber;
            bName.Text = gc.Name;
        }

        /// <summary>
        /// Converts the incoming dictionary in place, so the caller's dictionary then holds UI
        /// units. For example, "eto" "5000" becomes "5" with integer division, and "i1s" "500"
        /// becomes "0.5". Values below 1000 become "0".
        /// </summary>
        private void OnConfigInternal(Dictionary<string, string> config)
        {
            if (config.ContainsKey("eto"))
            {
                config["eto"] = (int.Parse(config["eto"]) / 1000).ToString();
            }

            if (config.ContainsKey("i1s"))
            {
                config["i1s"] = (decimal.Parse(config["i1s"]) / 1000).ToString();
            }

            if (config.ContainsKey("i2s"))
            {
                config["i2s"] = (decimal.Parse(config["i2s"]) / 1000).ToString();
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

            // The rows are rebuilt only when the packed string differs from the one cached in
            // localConfig, so an identical push leaves the four rows as they are.
            if (config.ContainsKey("pnrs"))
            {
                var notifications = new List<GateControlDesc>();
                var pnrsStr = config["pnrs"];
                if (!localConfig.ContainsKey("pnrs") || !config["pnrs"].Equals(localConfig["pnrs"]))
                {
                    notifications.Clear();
                    var allParts = pnrsStr.Split(';');
                    foreach (var onePart in allParts)
                    {
                        // '/' is also accepted as a field separator. string.Split always returns
                        // at least one element, so every ';' segment, even an empty one, becomes a
                        // row. A missing or unparsable flag gives 0, which leaves both boxes
                        // unchecked.
                        var parts = onePart.Replace('/', ',').Split(',');
                        if (parts.Length >= 1)
                        {
                            int flag = 0;
                            if (parts.Length >= 3)
                            {
                                int.TryParse(parts[2], out flag);
                            }

                            var nc = new GateControlDesc
                            {
                                PhoneNumber = parts[0],
                                Name = (parts.Length >= 2) ? Helper.DecodeString(parts[1]) : "",
                                IsCall = (flag & (int)Helper.StFlags.CALL_ENABLE) != 0,
                                IsSms = (flag & (int)Helper.StFlags.SMS_ENABLE) != 0
                            };

                            notifications.Add(nc);
                        }
                    }

                    // Entries after the fourth are parsed but not shown. Rows with no entry are
                    // cleared through the null path in FillNotificationSettings.
                    localConfig["pnrs"] = pnrsStr;

                    FillNotificationSettings(notifications.Count > 0 ? notifications[0] : null, tbNotiPhone1, cbNotiCall1, cbNotiSms1);
                    FillNotificationSettings(notifications.Count > 1 ? notifications[1] : null, tbNotiPhone2, cbNotiCall2, cbNotiSms2);
                    FillNotificationSettings(notifications.Count > 2 ? notifications[2] : null, tbNotiPhone3, cbNotiCall3, cbNotiSms3);
                    FillNotificationSettings(notifications.Count > 3 ? notifications[3] : null, tbNotiPhone4, cbNotiCall4, cbNotiSms4);
                }
            }

            // Same change check for the eight relay-control rows. Here the name is decoded as
            // base64 UTF-8 directly, while notification names go through Helper.DecodeString.
            if (config.ContainsKey("pnrsr"))
            {
                var relayControls = new List<GateControlDesc>();
                var pnrsrStr = config["pnrsr"];
                if (!localConfig.ContainsKey("pnrsr") || !config["pnrsr"].Equals(localConfig["pnrsr"]))
                {
                    relayControls.Clear();
                    var allParts = pnrsrStr.Split(';');
                    foreach (var onePart in allParts)
                    {
                        var parts = onePart.Split(',');
                        if (parts.Length >= 1)
                        {
                            var nc = new GateControlDesc
                            {
                                PhoneNumber = parts[0],
                                Name = (parts.Length >= 2) ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])) : ""
                            };

                            relayControls.Add(nc);
                        }
                    }

                    localConfig["pnrsr"] = pnrsrStr;

                    FillRelayControlSettings(relayControls.Count > 0 ? relayControls[0] : null, tbCallRelayControlPhone1, tbCallRelayControlName1);
                    FillRelayControlSettings(relayControls.Count > 1 ? relayControls[1] : null, tbCallRelayControlPhone2, tbCallRelayControlName2);
                    FillRelayControlSettings(relayControls.Count > 2 ? relayControls[2] : null, tbCallRelayControlPhone3, tbCallRelayControlName3);
                    FillRelayControlSettings(relayControls.Count > 3 ? relayControls[3] : null, tbCallRelayControlPhone4, tbCallRelayControlName4);
                    FillRelayControlSettings(relayControls.Count > 4 ? relayControls[4] : null, tbCallRelayControlPhone5, tbCallRelayControlName5);
                    FillRelayControlSettings(relayControls.Count > 5 ? relayControls[5] : null, tbCallRelayControlPhone6, tbCallRelayControlName6);
                    FillRelayControlSettings(relayControls.Count > 6 ? relayControls[6] : null, tbCallRelayControlPhone7, tbCallRelayControlName7);
                    FillRelayControlSettings(relayControls.Count > 7 ? relayControls[7] : null, tbCallRelayControlPhone8, tbCallRelayControlName8);
                }
            }

            // These two keys are passed with no control.
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");
        }

        /// <summary>
        /// Incoming config is dropped while edits are pending or during the 3-second wait after
        /// Prog. The flag is cleared around the fill, so a change event raised during the fill
        /// cannot set IsAllowUpdateConfig to false.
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
        /// Sends one Wi-Fi slot from the dialog. The keys use the 1-based slot number, so Idx 0
        /// writes "ap1" and "pw1", and "mac1" only when a MAC was given. Cancel sends nothing.
        /// </summary>
        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var cfg = new WifiSetupWindow.WifiConfig();
            var wlw = new WifiSetupWindow(cfg);
            if (wlw.ShowDialog().GetValueOrDefault())
            {
                var data = new Dictionary<string, string>();
                data[string.Format("ap{0}", cfg.Idx + 1)] = cfg.AccessPoint;
                data[string.Format("pw{0}", cfg.Idx + 1)] = cfg.Password;

                if (cfg.Mac != null)
                {
                    data[string.Format("mac{0}", cfg.Idx + 1)] = cfg.Mac;
                }

                OnSendData(this, data, false);
            }
        }

        /// <summary>
        /// A confirmed dialog passes the current product and version, together with the chosen
        /// update type and file, to the base update request.
        /// </summary>
        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var cfg = new FwUpdateSetupWindow.UpdateConfig();
            var fuw = new FwUpdateSetupWindow(cfg);
            if (fuw.ShowDialog().GetValueOrDefault())
            {
                OnFirmwareUpdateRequest(product, version, cfg.UpdateType, cfg.Filename);
            }
        }

        /// <summary>
        /// Stores the password for later sends and marks it as set. The prompt then hides and the
        /// box is emptied, which also disables the button through tbPassword_PasswordChanged.
        /// Whether the password is accepted shows up later through "dpwd" in OnStatus.
        /// </summary>
        private void btnEnterPassword_Click(object sender, RoutedEventArgs e)
        {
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
            // Enter submits the password through the click handler, which ignores its arguments,
            // so passing nulls is harmless.
            if (e.Key == Key.Return)
            {
                btnEnterPassword_Click(null, null);
            }
        }

        private void IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            All_TextChanged(sender, null);
        }

        /// <summary>
        /// Rejects input containing control characters, commas or semicolons. Commas and semicolons
        /// are the field and row separators of the packed phone lists.
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[\x00-\x1F,;]+");

            return !regex.IsMatch(text);
        }

        /// <summary>
        /// Accepts only digits and '+'. Any other character makes the regex match, and the input is
        /// refused.
        /// </summary>
        private bool IsPhoneNumberAllowed(string text)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9\\+]+");

            return !regex.IsMatch(text);
        }

        /// <summary>
        /// Input is accepted when the regex finds at least one digit in it.
        /// </summary>
        private bool IsNumberAllowed(string text)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[0-9]+");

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

        /// <summary>
        /// Space is blocked on key-down because a WPF TextBox does not pass a typed space through
        /// PreviewTextInput, so the text filters above never see it.
        /// </summary>
        private void TbGateControlPhoneNumber_PreviewKeyDown(object sender, KeyEventArgs e)
        {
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

        /// <summary>
        /// Sent as a single key, so the current settings on the device are not touched.
        /// </summary>
        private void StartAtLog()
        {
            OnLog("Enable AT log");

            var config = new Dictionary<string, string>();
            config["cmd_ate"] = "0";
            OnSendData(this, config, false);
        }

        /// <summary>
        /// Created lazily and cached, so every binding receives the same command instance. The
        /// discovery command below works the same way.
        /// </summary>
        private ICommand startAtLogCommand;
        public ICommand StartAtLogCommand
        {
            get
            {
                startAtLogCommand = startAtLogCommand ?? new Helper.SimpleDelegateCommand(x => StartAtLog());
                return startAtLogCommand;
            }
        }

        private void StartDiscovery()
        {
            OnLog("Enable discovery");

            var config = new Dictionary<string, string>();
            config["cmd_disc"] = "1";
            OnSendData(this, config, false);
        }

        private ICommand startDiscoveryCommand;
        public ICommand StartDiscoveryCommand
        {
            get
            {
                startDiscoveryCommand = startDiscoveryCommand ?? new Helper.SimpleDelegateCommand(x => StartDiscovery());
                return startDiscoveryCommand;
            }
        }

        /// <summary>
        /// Also marks edits, like the other change handlers. The text must exactly match yyyyMMdd
        /// in the invariant culture, and any other text sets SelectedDate to null. The handler
        /// assumes it is attached to the TextBox inside a DatePicker template, because it walks two
        /// TemplatedParent levels up to reach the picker.
        /// </summary>
        private void PART_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            All_TextChanged(sender, e);

            var dptb = sender as TextBox;

            DateTime? selectedDate = null;
            DateTime parsedDate;
            if (DateTime.TryParseExact(dptb.Text, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate))
            {
                selectedDate = parsedDate;
            }

            var dpTextBox = dptb.TemplatedParent as DatePickerTextBox;
            var picker = dpTextBox.TemplatedParent as DatePicker;
            picker.SelectedDate = selectedDate;
        }

        private void All_CB_Checked(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            // The QR window gets the device ID exactly as shown in tbDevID, together with the OEM
            // code.
            var qrWindow = new QrCodeWindow(tbDevID.Text, oemCode);
            qrWindow.ShowDialog();
        }
    }
}
