/*
 * A WPF view for a GSM intercom device that turns device status and configuration key/value
 * dictionaries into screen controls, and turns user edits back into dictionaries passed to
 * OnSendData. GetControlConfig and OnConfigInternal are mirror images over the same keys. The
 * gate-control list travels as one "pnrs" string built with EncodeString and parsed with
 * DecodeString. Any edit turns the Prog button red and can block incoming configuration.
 * Programming clears the button and starts a delayed check that calls
 * AllowUpdateConfigUnlessEdited, unless a file was loaded within the last 3 seconds.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static CalvaVan.Helper;
using static CalvaVan.WifiSetupWindow;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for DeviceViewDpGsm.xaml
    /// </summary>
    public partial class DeviceViewDpGsm : DeviceViewAbstraction
    {
        /// <summary>
        /// One row of the gate-control list. IsSelected only drives deletion in the UI and is never
        /// serialized. IsOut and IsRelay are packed into the flags field of "pnrs" as bits 0x01 and
        /// 0x02.
        /// </summary>
        public class GateControlDesc
        {
            public bool IsSelected { get; set; }
            public string Name { get; set; }
            public string PhoneNumber { get; set; }
            public bool IsOut { get; set; }
            public bool IsRelay { get; set; }
        }

        private ICommand startAtLogCommand;
        private ICommand startDiscoveryCommand;
        private ICommand startAtCommand;

        /// <summary>
        /// Bound to the list UI. GetControlConfig flattens it into "pnrs", and OnConfigInternal
        /// rebuilds it only when "pnrs" differs from the cached value in localConfig.
        /// </summary>
        public ObservableCollection<GateControlDesc> GateControlList { get; set; } = new ObservableCollection<GateControlDesc>();
        public ICommand StartAtLogCommand
        {
            get
            {
                // The command is created on first access, and the same instance is returned after
                // that.
                startAtLogCommand = startAtLogCommand ?? new SimpleDelegateCommand(x => StartAtLog());
                return startAtLogCommand;
            }
        }
        public ICommand StartDiscoveryCommand
        {
            get
            {
                startDiscoveryCommand = startDiscoveryCommand ?? new SimpleDelegateCommand(x => StartDiscovery());
                return startDiscoveryCommand;
            }
        }
        public ICommand StartAtCommand
        {
            get
            {
                startAtCommand = startAtCommand ?? new SimpleDelegateCommand(x => StartAt());
                return startAtCommand;
            }
        }

        public DeviceViewDpGsm()
        {
            InitializeComponent();

            // The base class works through these fields, so they are set as soon as the XAML
            // elements exist. UserControl_Loaded sets them again.
            this._logoImage = logoImage;
            this._tbType = tbType;
        }

        /// <summary>
        /// Fixed size this view asks its host to give it.
        /// </summary>
        public override double GetViewWidth()
        {
            return 1300;
        }

        public override double GetViewHeight()
        {
            return 730;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _logoImage = logoImage;
            _tbType = tbType;
            // Passing false for isChangeFlag clears the red Prog state without starting the
            // delayed task that calls AllowUpdateConfigUnlessEdited.
            FixOEM();
            SetProgButton(false, false);
            if (Helper.isFactoryReset)
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        static string EncodeString(string value)
        {
            StringBuilder builder = new StringBuilder();

            foreach (char ch in value)
            {
                if ((ch > 127) || (ch == ',') || (ch == ';') || (ch == '\\'))
                {
                    builder.Append("\\u" + ((int)ch).ToString("x4"));
                }
                else
                {
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }

        static string DecodeString(string value)
        {
            return Regex.Replace(value, @"\\u(?<Value>[0-9a-fA-F]{4})", m => {
                return ((char)int.Parse(m.Groups["Value"].Value,
                            System.Globalization.NumberStyles.HexNumber)).ToString();
            });
        }

        /// <summary>
        /// Reads every form control into a new dictionary, using the same keys OnConfigInternal
        /// reads. The result is sent by btnProg_Click and written to file by btnSave_Click.
        /// </summary>
        Dictionary<string, string> GetControlConfig()
        {
            Dictionary<string, string> config = new Dictionary<string, string>();

            UpdateConfigLocal(tbPINCode, config, "pin");
            UpdateConfigLocal(tbGPRSAPN, config, "apn");
            UpdateConfigLocal(tbAPNUser, config, "apnun");
            UpdateConfigLocal(tbAPNPass, config, "apnpw");
            UpdateConfigLocal(tbPnr1, config, "pnr1");
            UpdateConfigLocal(tbPnr2, config, "pnr2");
            UpdateConfigLocal(tbPnr3, config, "pnr3");
            UpdateConfigLocal(tbPnr4, config, "pnr4");
            UpdateConfigLocal(tbSMS, config, "smsFwdNr");
            UpdateConfigLocal(tbRingTime, config, "ringTime");
            UpdateConfigLocal(tbCallTime, config, "callTime");
            UpdateConfigLocal(tbOutTime, config, "outActTime");
            UpdateConfigLocal(tbRelayTime, config, "relActTime");
            UpdateConfigLocal(tbBacklightSensitivity, config, "backlight");

            // The combo box is read as a zero-based index, while the device key is one-based.
            // Index 0 is therefore stored as "1". int.Parse needs UpdateConfigLocal to have stored
            // a numeric value here.
            UpdateConfigLocal(cbAudioProfile, config, "audProfile", true);
            config["audProfile"] = (int.Parse(config["audProfile"]) + 1).ToString();

            string pnrs = "";

            // Entries are joined with ';' and each one is "phone,encodedName,flags". For example,
            // ("+361234","Gate",out) and ("555","Back",out+relay) give
            // "+361234,Gate,1;555,Back,3". An empty list still sends an empty "pnrs".
            foreach (GateControlDesc gc in GateControlList)
            {
                if (pnrs.Length > 0) pnrs += ";";
                int flags = (gc.IsOut ? 0x01 : 0) | (gc.IsRelay ? 0x02 : 0);

                pnrs += $"{gc.PhoneNumber},{EncodeString(gc.Name)},{flags}";
            }

            config["pnrs"] = pnrs;

            return config;
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // In factory-reset mode the local FactoryReset runs. Otherwise the device is sent
            // cmd_rst=1.
            if (Helper.isFactoryReset)
            {
                FactoryReset();
            }
            else
            {
                var config = new Dictionary<string, string>();
                config["cmd_rst"] = "1";

                OnSendData(this, config);
            }
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.DefaultExt = ".sdc";
            openFileDialog.Filter = "DP Intercom configuration (.sdc)|*.sdc";
            if (openFileDialog.ShowDialog() == true)
            {
                // LoadConfig accepts the file only if its device type passes
                // Helper.isNameIntercom. It returns null when it rejects or cannot read the file.
                Func<String, bool> isDeviceType = (deviceType) => {
                    return Helper.isNameIntercom(deviceType);
                };

                var loadedCfg = LoadConfig(openFileDialog.FileName, isDeviceType);
                if (loadedCfg != null)
                {
                    Helper.lastLoadedConfigFilename = openFileDialog.FileName;

                    // The file's gate list is shown even when it equals the last received one.
                    localConfig.Remove("pnrs");
                    // Applies the file directly, which bypasses the IsAllowUpdateConfig gate in
                    // OnConfig.
                    OnConfigInternal(loadedCfg);
                    // The flag is set before SetProgButton(true) so that the call can block
                    // incoming configuration. loadConfigTime lets a pending delayed task from an
                    // earlier Prog see that a file was just loaded.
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

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The current form values are collected before the dialog opens. The file stores them
            // together with DeviceType, which btnOpen_Click checks when reading the file back.
            var config = GetControlConfig();

            SaveFileDialog saveFileDialog = new SaveFileDialog();

            saveFileDialog.FileName = "dpgsm-cfg";
            saveFileDialog.DefaultExt = ".sdc";
            saveFileDialog.Filter = "DP Intercom configuration (.sdc)|*.sdc";
            if (saveFileDialog.ShowDialog() == true)
            {
                var cfg = new Helper.FileConfig();
                cfg.deviceType = DeviceType;
                cfg.config = config;
                Helper.SaveConfig(saveFileDialog.FileName, cfg);
            }
        }

        /// <summary>
        /// isSet=true marks unsent edits: the button turns red and, unless OnConfig is applying
        /// device data, IsAllowUpdateConfig is cleared. isSet=false restores the default background
        /// and, if isChangeFlag is set, waits 3 seconds in a task before calling
        /// AllowUpdateConfigUnlessEdited.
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
                    new TaskFactory().StartNew(() => {
                        Thread.Sleep(3000);
                        bool isFlagOk = true;

                        // The call is skipped if a file was loaded in the last 3 seconds. For
                        // example, with Prog at t=0 and Open at t=2s, the check at t=3s sees 1s
                        // and does nothing. With no load recorded, it always calls.
                        if (loadConfigTime != null)
                        {
                            var diffTime = DateTime.UtcNow - loadConfigTime;
                            isFlagOk = diffTime?.TotalMilliseconds > 3000;
                        }
                        if (isFlagOk)
                        {
                            AllowUpdateConfigUnlessEdited(btnProg);
                        }
                    });
                }
            }
        }

        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            var config = GetControlConfig();

            // The whole configuration is sent every time, not only the changed keys.
            OnSendData(this, config);

            // just send "save" command for old firmware versions
            if (!Helper.IsSupportedVersion(version, null))
            {
                // A Lua-style modL call that the device is sent as a raw command.
                string cmd = @"modL(""p_cmd_process"", ""{gfc: 1}"")";
                OnSendCommand(cmd);
            }

            // Clears the red state and starts the delayed call to AllowUpdateConfigUnlessEdited.
            SetProgButton(false);
        }

        /// <summary>
        /// Shared edit handler for text, password, number, check box and combo box changes. Only
        /// changes made while the control has keyboard focus count, so values filled in by
        /// OnConfigInternal do not mark the form as edited. The event argument is never used, which
        /// is why other handlers pass null.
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

        public override void OnLog(String log)
        {
            // line split by length
            {
                // Splits on CRLF, CR or LF, then repeatedly cuts the first line longer than 100
                // characters and inserts the rest after it. The scan restarts after every cut. A
                // 250-character line becomes 100, 100 and 50.
                List<String> lines = Regex.Split(log, @"\r\n|\r|\n").ToList();
                int maxLineLen = 100;
                bool isAllShort = false;

                while (!isAllShort)
                {
                    isAllShort = true;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (lines[i].Length > maxLineLen)
                        {
                            String end = lines[i].Substring(maxLineLen);
                            lines[i] = lines[i].Substring(0, maxLineLen);
                            lines.Insert(i + 1, end);
                            isAllShort = false;

                            break;
                        }
                    }
                }

                log = String.Join("\r\n", lines.ToArray());
            }

            // Only the first line of a multi-line entry gets the timestamp.
            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");

            // The size limit is 51200 characters, doubled to 102400 while the user has text
            // selected so that a selection is less likely to be cut away.
            int size = 1024 * 50;

            if (tbLog.SelectionLength > 0)
                size *= 2;

            // if too large, erase some percent
            if (tbLog.Text.Length > size)
            {
                // Trims down to the last four fifths of the limit. With 52000 characters and a
                // 51200 limit, the first 11040 are removed and 40960 are kept.
                int len = tbLog.Text.Length - (size / 5) * 4;

                String keptText = tbLog.Text.Remove(0, len);

                tbLog.Clear();

                tbLog.AppendText(keptText);
            }

            // Auto-scroll is suppressed while text is selected so that the view does not jump
            // under the user.
            if (tbLog.SelectionLength == 0)
                tbLog.ScrollToEnd();
        }

        public override void OnStatus(Dictionary<string, string> status)
        {
            base.UpdateStatusControl(tbVersion, status, "fwv");
            base.UpdateStatusControl(tbDevID, status, "gid");

            // A value of -1 means no connection state was reported in this message, so the
            // data-connection text is left alone. An unparsable value makes TryParse give 0, which
            // is shown as "-".
            int dconnStat = -1;
            String mobOp = null;

            if (status.ContainsKey("dconn"))
            {
                // The combined "dconn" form is "state;operator". With fewer than two tokens it is
                // ignored entirely.
                var tokens = status["dconn"].Split(';');

                if (tokens.Length >= 2)
                {
                    int.TryParse(tokens[0], out dconnStat);

                    mobOp = tokens[1];
                    localStatus["dconn"] = status["dconn"];
                }
            }
            else
            {
                if (status.ContainsKey("dconnp"))
                {
                    int.TryParse(status["dconnp"], out dconnStat);
                }

                if (status.ContainsKey("mobOp"))
                {
                    mobOp = status["mobOp"];
                }
            }

            if (dconnStat >= 0)
            {
                var txt = "-";
                String mobOpTxt = "";

                if (mobOp != null)
                {
                    // is instead "-", use ""
                    if (mobOp.Length > 0)
                        mobOpTxt = mobOp;
                        
                    localStatus["modOp"] = mobOp;
                }

                // State 1 shows the translated "connecting" text. State 2 shows the reported
                // network type, or a generation chosen from the product type. Any other state, or
                // an unmatched product, shows "-".
                if (dconnStat == 1)
                {
                    txt = Translate.GetValue("statusDconnConnecting");
                }
                else if (dconnStat == 2)
                {
                    if (status.ContainsKey("dtype"))
                    {
                        txt = status["dtype"];
                    }
                    else
                    {
                        if (Helper.isProductSingularW2G(product) ||
                            Helper.isProductIntercom(product) ||
                            Helper.isProductSsGSM(product)
                        )
                        {
                            txt = "2G";
                        }
                        else if (Helper.isProductSingularW3G(product))
                        {
                            txt = "3G";
                        }
                        else if (Helper.isProductSingularW4G(product))
                        {
                            txt = "4G";
                        }
                    }
                }

                // The state is stored before the "psig" block, which reads it back. The signal is
                // therefore judged against the state from this same message when present, or an
                // earlier one otherwise.
                localStatus["dconnp"] = dconnStat.ToString();
                tbDataConnection.Text = txt + " " + mobOpTxt;
            }

            if (status.ContainsKey("psig"))
            {
                int psig;
                if (int.TryParse(status["psig"], out psig)) {
                    // show LTE signal quality
                    int dconnp = 0;

                    if (localStatus.ContainsKey("dconnp"))
                    {
                        int.TryParse(localStatus["dconnp"], out dconnp);
                    }

                    if (dconnp == 2) 
                    { 
                        // The signal value is scaled from the 0–31 range to a percentage with
                        // integer division. For example, 20 gives 2000/31 = 64%.
                        tbGSMSignal.Text = $"{(psig * 100) / 31}%";
                    }
                    else
                    {
                        // Without an established connection (state 2) the signal value is shown as
                        // "-".
                        tbGSMSignal.Text = "-";
                    }

                    localStatus["psig"] = status["psig"];
                }
            }

            if (status.ContainsKey("i1"))
            {
                int istate;
                if (int.TryParse(status["i1"], out istate))
                {
                    // Zero shows the translated inactive text and any other integer shows active.
                    // A binding is used, so the text follows language changes. Unparsable values
                    // leave the display and localStatus unchanged.
                    tbInput1.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(istate == 0 ? "statusINACTIVE" : "statusACTIVE"));
                    localStatus["i1"] = status["i1"];
                }
            }

            if (status.ContainsKey("i2"))
            {
                int istate;
                if (int.TryParse(status["i2"], out istate))
                {
                    tbInput2.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(istate == 0 ? "statusINACTIVE" : "statusACTIVE"));
                    localStatus["i2"] = status["i2"];
                }
            }

            if (status.ContainsKey("r1"))
            {
                int rstate;
                if (int.TryParse(status["r1"], out rstate))
                {
                    tbOutput1.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(rstate == 0 ? "statusINACTIVE" : "statusACTIVE"));
                    localStatus["r1"] = status["r1"];
                }
            }

            if (status.ContainsKey("r2"))
            {
                int rstate;
                if (int.TryParse(status["r2"], out rstate))
                {
                    tbOutput2.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(rstate == 0 ? "statusINACTIVE" : "statusACTIVE"));
                    localStatus["r2"] = status["r2"];
                }
            }
        }

        /// <summary>
        /// Fills the form from a dictionary coming from the device or from a file. Keys that are
        /// absent are handled inside UpdateConfigControl, which is not visible here.
        /// </summary>
        public void OnConfigInternal(Dictionary<string, string> config)
        {
            if (config.ContainsKey("audProfile"))
            {
                // Converts the one-based device value to the combo box index. This changes the
                // caller's dictionary in place and throws if the value is not an integer.
                config["audProfile"] = (int.Parse (config["audProfile"]) - 1).ToString();
            }

            UpdateConfigControl(tbPINCode, config, "pin");
            UpdateConfigControl(tbGPRSAPN, config, "apn");
            UpdateConfigControl(tbAPNUser, config, "apnun");
            UpdateConfigControl(tbAPNPass, config, "apnpw");
            UpdateConfigControl(tbPnr1, config, "pnr1");
            UpdateConfigControl(tbPnr2, config, "pnr2");
            UpdateConfigControl(tbPnr3, config, "pnr3");
            UpdateConfigControl(tbPnr4, config, "pnr4");
            UpdateConfigControl(tbSMS, config, "smsFwdNr");
            UpdateConfigControl(tbRingTime, config, "ringTime");
            UpdateConfigControl(tbCallTime, config, "callTime");
            UpdateConfigControl(tbOutTime, config, "outActTime");
            UpdateConfigControl(tbRelayTime, config, "relActTime");
            UpdateConfigControl(tbBacklightSensitivity, config, "backlight");

            UpdateConfigControl(cbAudioProfile, config, "audProfile", true);

            if (config.ContainsKey("pnrs"))
            {
                string pnrs = config["pnrs"];

                // The list is rebuilt only when "pnrs" differs from the cached copy. Repeated
                // identical device reports therefore keep the user's row checkboxes and scroll
                // position. btnOpen_Click removes the cache to force a rebuild.
                if (!(localConfig.ContainsKey("pnrs") && config["pnrs"].Equals(localConfig["pnrs"])))
                {
                    GateControlList.Clear();

                    // Malformed entries are skipped: fewer than three comma tokens, or non-integer
                    // flags. Extra tokens are ignored. An empty "pnrs" splits into one empty entry
                    // and leaves the list empty.
                    string[] splitted = pnrs.Split(';');
                    foreach (string str in splitted)
                    {
                        string[] tokens = str.Split(',');

                        if (tokens.Length >= 3)
                        {
                            int flags;

                            if (int.TryParse(tokens[2], out flags))
                            {
                                GateControlList.Add(new GateControlDesc
                                {
                                    PhoneNumber = tokens[0],
                                    Name = DecodeString(tokens[1]),
                                    IsOut = (flags & 0x01) != 0,
                                    IsRelay = (flags & 0x02) != 0
                                });
                            }
                        }
                    }

                    // Cached so that the next identical "pnrs" is skipped.
                    localConfig["pnrs"] = pnrs;
                }
            }

            // this function just for test and OEM generating, but cannot set them
            UpdateConfigControl(null, config, "pw_ch");
            // Called with no control, so the value cannot be shown or edited here.
            UpdateConfigControl(null, config, "sia_ch");
        }

        /// <summary>
        /// Device configuration is applied only while IsAllowUpdateConfig is set, so pending edits
        /// are not overwritten. The flag is off during the apply, so any SetProgButton(true) raised
        /// while filling controls does not clear IsAllowUpdateConfig.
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
        /// This view has no periodic work.
        /// </summary>
        public override void Poll()
        {
        }

        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WifiConfig wifiSetupArgs = new WifiConfig();

            WifiSetupWindow wifiSetupWindow = new WifiSetupWindow(wifiSetupArgs);

            if (wifiSetupWindow.ShowDialog() == true)
            {
                var cfg = new Dictionary<string, string>();

                // Idx is zero-based, but the device keys are numbered from 1: Idx 0 gives ap1, pw1
                // and, if a MAC was entered, mac1.
                cfg[$"ap{wifiSetupArgs.Idx + 1}"] = wifiSetupArgs.AccessPoint;
                cfg[$"pw{wifiSetupArgs.Idx + 1}"] = wifiSetupArgs.Password;

                if (wifiSetupArgs.Mac != null)
                    cfg[$"mac{wifiSetupArgs.Idx + 1}"] = wifiSetupArgs.Mac;

                OnSendData(this, cfg);
            }
        }

        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FwUpdateSetupWindow.UpdateConfig updateConfig = new FwUpdateSetupWindow.UpdateConfig();
            FwUpdateSetupWindow fwUpdateSetupWindow = new FwUpdateSetupWindow(updateConfig);

            if (fwUpdateSetupWindow.ShowDialog() == true)
            {
                // The product and firmware version already known to this view are passed along
                // with the chosen update type and file.
                OnFirmwareUpdateRequest(product, version, updateConfig.UpdateType, updateConfig.Filename);
            }
        }

        private void IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Numeric spinners count as edits through the same focus check.
            All_TextChanged(sender, null);
        }

        private void BtnTestOut_Click(object sender, RoutedEventArgs e)
        {
            var config = new Dictionary<string, string>();

            // Sends the current field value, even if it is unsaved, so the output can be tried
            // before programming.
            config["test_outActTime"] = tbOutTime.Text;

            OnSendData(this, config);
        }

        private void BtnTestRelay_Click(object sender, RoutedEventArgs e)
        {
            var config = new Dictionary<string, string>();

            config["test_relActTime"] = tbRelayTime.Text;

            OnSendData(this, config);
        }

        private void BtnTestBackLight_Click(object sender, RoutedEventArgs e)
        {
            var config = new Dictionary<string, string>();

            config["test_backlight"] = tbBacklightSensitivity.Text;

            OnSendData(this, config);
        }

        private void BtnGateControlAddNew_Click(object sender, RoutedEventArgs e)
        {
            // A blank row is added. The phone and name filters apply only to later typing.
            GateControlList.Add(new GateControlDesc() { Name = "", PhoneNumber = "" });
            SetProgButton(true);
        }

        private void BtnGateControlDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // Removes the first checked row, then searches again from the start, until none
            // remain. Fresh searches avoid changing the collection while enumerating it.
            bool restart = true;
            while (restart)
            {
                restart = false;
                var selected = GateControlList.FirstOrDefault(x => x.IsSelected);

                if (selected != null)
                {
                    GateControlList.Remove(selected);
                    restart = true;
                    continue;
                }
            }

            // Clears the list selection, disables the delete button now that no row is checked,
            // and marks the form as edited.
            listGC.SelectedIndex = -1;
            CheckChecked();
            SetProgButton(true);
        }

        void CheckChecked()
        {
            // The delete button is enabled only while at least one row is checked.
            btnGateControlDeleteSelected.IsEnabled = GateControlList.FirstOrDefault(x => x.IsSelected) != null;
        }
        private void CbSelected_Checked(object sender, RoutedEventArgs e)
        {
            CheckChecked();
        }

        private void TbGateControlName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed control characters and the "pnrs" separators ',' and ';'. EncodeString
            // still escapes these if they arrive another way.
            e.Handled = !IsTextAllowed(e.Text);
        }

        bool IsTextAllowed(string text)
        {
            Regex regex = new Regex("[\x00-\x1F,;]+");
            return !regex.IsMatch(text);
        }

        bool IsPhoneNumberAllowed(string text)
        {
            // Only digits and '+' are allowed, so a number cannot contain the ',' or ';' that
            // split "pnrs".
            Regex regex = new Regex("[^0-9\\+]+"); //regex that matches disallowed text
            return !regex.IsMatch(text);
        }

        private void TbGateControlPhoneNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsPhoneNumberAllowed(e.Text);
        }

        private void TbGateControlPhoneNumber_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked here because WPF TextBox does not deliver a typed space through
            // PreviewTextInput.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        public override DateTime? GetWifiScanStartTime()
        {
            // Returning null reports that this view never starts a Wi-Fi scan.
            // ReportWifiScanResult accordingly ignores results.
            return null;
        }
        public override void ReportWifiScanResult(List<ScanResult> scanResult)
        {

        }

        void StartAtLog()
        {
            OnLog("Enable AT log");

            var config = new Dictionary<string, string>();
            // cmd_ate alone turns AT logging on. The pause, continue and PWRKEY buttons send the
            // same key with a ";pause", ";cont" or ";pwrkey" suffix.
            config["cmd_ate"] = "0";
            OnSendData(this, config);

            // visible block after enable AT logging
            if (Helper.IsSupportedVersion(version, "v2.4.621"))
            {
                gridAtBlock.Visibility = Visibility.Visible;
            }
        }

        void StartDiscovery()
        {
            OnLog("Enable discovery");

            var config = new Dictionary<string, string>();
            config["cmd_disc"] = "1";
            OnSendData(this, config);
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

        void StartAt()
        {
            var command = tbAT.Text;

            // An empty field sends nothing.
            if (command.Length > 0)
            {
                OnLog($"Send AT: {command}");

                var config = new Dictionary<string, string>();
                // Percent escapes are decoded before sending, so characters that are hard to type
                // can be entered. For example, "AT%2BCSQ" is sent as "AT+CSQ". The log line shows
                // the text as typed.
                config["cmd_cat"] = Uri.UnescapeDataString(command);
                OnSendData(this, config);
            }
        }

        private void CbRelay_Checked(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void CbOut_Checked(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        private void CbAudioProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box goes through the focus check, so a selection set by OnConfigInternal
            // does not mark the form as edited.
            All_TextChanged(sender, null);
        }

        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            // The QR window receives the displayed device ID text and the OEM code.
            QrCodeWindow window = new QrCodeWindow(tbDevID.Text, oemCode);
            window.ShowDialog();
        }

        private void tbAT_GotFocus(object sender, RoutedEventArgs e)
        {
            // The hint is hidden the first time the field gets focus and is not shown again by
            // this view.
            tbAtHint.Visibility = Visibility.Collapsed;
        }
    }
}
