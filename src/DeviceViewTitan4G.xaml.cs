/*
 * A WPF view that edits one device's configuration as a string-keyed dictionary, shows its live
 * status and sends it one-off commands. Configuration from the device enters through OnConfig and
 * OnConfigInternal, which fill the controls and cache each compound string in localConfig. Edits
 * turn the Prog button red through SetProgButton, which can stop later device configuration from
 * overwriting the edits. Prog, Save and the RFID, test and AT buttons build dictionaries and pass
 * them to OnSendData. OnStatus fills the status panel and records values in localStatus, which
 * OnConfigInternal reads back. Poll runs once, after both a status and a configuration have
 * arrived, and may reapply the last opened file.
 */
using CSCore.CoreAudioAPI;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for DeviceViewTitan4G.xaml
    /// </summary>
    public partial class DeviceViewTitan4G : DeviceViewAbstraction
    {
        /// <summary>
        /// Created on first read by the matching public ICommand properties, then reused.
        /// </summary>
        private ICommand startAtLogCommand;
        private ICommand startDiscoveryCommand;
        private ICommand startAtCommand;

        /// <summary>
        /// Set once the device reports more phone numbers than maxPhoneNumbers; from then on the
        /// list area stays on its "no list" panel and that panel no longer keeps Prog disabled.
        /// </summary>
        private bool isSkipPnrs = false;
        /// <summary>
        /// Caps the gate-control list: how many entries can be added, how many GetControlConfig
        /// writes out, and the count above which the device's list is not shown.
        /// </summary>
        private int maxPhoneNumbers = 20;

        /// <summary>
        /// Bound to the gate-control list; OnConfigInternal rebuilds it from "pnrs" and
        /// GetControlConfig turns it back into that string.
        /// </summary>
        public ObservableCollection<GateControlDesc> GateControlList { get; set; } = new ObservableCollection<GateControlDesc>();

        public DeviceViewTitan4G() : base()
        {
            InitializeComponent();

            // The password panel starts hidden; OnStatus shows it when the device reports that the
            // password is not accepted.
            tblPassword.Visibility = Visibility.Hidden;

            _logoImage = this.logoImage;
            _tbType = this.tbType;
        }

        /// <summary>
        /// Fixed size of this view in device-independent pixels, with GetViewHeight.
        /// </summary>
        public override double GetViewWidth()
        {
            return 1550;
        }

        public override double GetViewHeight()
        {
            return 938;
        }

        /// <summary>
        /// Assigns the base-class image and type fields again on load, as the constructor also
        /// does, before the OEM step and the button reset.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _logoImage = this.logoImage;
            _tbType = this.tbType;

            FixOEM();
            // Resets the Prog button without scheduling the delayed handback, since nothing has
            // been sent yet.
            SetProgButton(false, false);
            PhoneNumberUpdateState = 0;

            // The all-numbers control option is hidden when Helper.IsSupportedVersion does not
            // accept v2.4.618 for the reported firmware.
            if (!Helper.IsSupportedVersion(version, "v2.4.618"))
            {
                cbCtrlAllEN.Visibility = Visibility.Collapsed;
            }

            if (Helper.isFactoryReset)
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }

        /// <summary>
        /// Builds the full outgoing configuration from the controls: simple keys through
        /// UpdateConfigLocal, plus compound strings for the codes, temporary codes, phone numbers
        /// and display text. btnProg_Click sends the result and btnSave_Click writes it to a file.
        /// </summary>
        private Dictionary<string, string> GetControlConfig()
        {
            Dictionary<String, String> config = new Dictionary<String, String>();

            UpdateConfigLocal(tbPINCode, config, "pin");
            UpdateConfigLocal(cbAutoApnEn, config, "autoApnEN", true);
            UpdateConfigLocal(tbAPN, config, "apn");

            UpdateConfigLocal(tbPnr1, config, "pnr1");
            UpdateConfigLocal(tbPnr2, config, "pnr2");

            UpdateConfigLocal(tbRingTime, config, "ringTime");
            UpdateConfigLocal(tbCallTime, config, "callTime");

            UpdateConfigLocal(tbOutTime, config, "outActTime");
            UpdateConfigLocal(tbRelayTime, config, "relActTime");

            UpdateConfigLocal(tbBacklightSensitivity, config, "backlight");
            UpdateConfigLocal(tbBacklightPbSensitivity, config, "pblight");

            UpdateConfigLocal(cbAudioProfile, config, "audProfile", true);
            UpdateConfigLocal(tbDoorPhonePin, config, "wsPin");

            // The combo index is zero-based but the device's profile number is one higher;
            // OnConfigInternal subtracts the same 1, so index 0 goes out as "1".
            config["audProfile"] = ((int.Parse(config["audProfile"])) + 1).ToString();

            // Four permanent code rows become "code,rfid,name,flags" entries joined by ';', with
            // no ';' after the fourth. The RFID is not editable here, so it comes from
            // localConfig["rfid1".."rfid4"], which FillCodeSettings stored. Names are Base64 of
            // UTF-8 so commas and semicolons in them cannot break the format. Flags: bit 0x01 =
            // output, 0x02 = relay; e.g. code 1234, no RFID, name "A", both boxes ticked gives
            // "1234,,QQ==,3;".
            String sCodes = "";
            sCodes += String.Format("{0},{1},{2},{3};", tbEntrySysCode1.Text, localConfig.ContainsKey("rfid1") ? localConfig["rfid1"] : "", Convert.ToBase64String(Encoding.UTF8.GetBytes(tbEntrySysName1.Text)), ((cbEntrySysOut1.IsChecked ?? false) ? 0x01 : 0x00) | ((cbEntrySysRelay1.IsChecked ?? false) ? 0x02 : 0x00));
            sCodes += String.Format("{0},{1},{2},{3};", tbEntrySysCode2.Text, localConfig.ContainsKey("rfid2") ? localConfig["rfid2"] : "", Convert.ToBase64String(Encoding.UTF8.GetBytes(tbEntrySysName2.Text)), ((cbEntrySysOut2.IsChecked ?? false) ? 0x01 : 0x00) | ((cbEntrySysRelay2.IsChecked ?? false) ? 0x02 : 0x00));
            sCodes += String.Format("{0},{1},{2},{3};", tbEntrySysCode3.Text, localConfig.ContainsKey("rfid3") ? localConfig["rfid3"] : "", Convert.ToBase64String(Encoding.UTF8.GetBytes(tbEntrySysName3.Text)), ((cbEntrySysOut3.IsChecked ?? false) ? 0x01 : 0x00) | ((cbEntrySysRelay3.IsChecked ?? false) ? 0x02 : 0x00));
            sCodes += String.Format("{0},{1},{2},{3}" , tbEntrySysCode4.Text, localConfig.ContainsKey("rfid4") ? localConfig["rfid4"] : "", Convert.ToBase64String(Encoding.UTF8.GetBytes(tbEntrySysName4.Text)), ((cbEntrySysOut4.IsChecked ?? false) ? 0x01 : 0x00) | ((cbEntrySysRelay4.IsChecked ?? false) ? 0x02 : 0x00));
            config["codes"] = sCodes;

            // Temporary codes use "code,date,flags" with the date as yyyyMMdd or empty when no
            // date is picked, e.g. "5678,20240131,1" for output only.
            String sIpinCodes = "";
            sIpinCodes += String.Format("{0},{1},{2};", tbEntrySysTmpCode1.Text, tbNotiTmpAvail1.SelectedDate.HasValue ? tbNotiTmpAvail1.SelectedDate.Value.ToString("yyyyMMdd") : string.Empty, ((cbTmpOut1.IsChecked ?? false) ? 0x01 : 0x00) | ((cbTmpRelay1.IsChecked ?? false) ? 0x02 : 0x00));
            sIpinCodes += String.Format("{0},{1},{2};", tbEntrySysTmpCode2.Text, tbNotiTmpAvail2.SelectedDate.HasValue ? tbNotiTmpAvail2.SelectedDate.Value.ToString("yyyyMMdd") : string.Empty, ((cbTmpOut2.IsChecked ?? false) ? 0x01 : 0x00) | ((cbTmpRelay2.IsChecked ?? false) ? 0x02 : 0x00));
            sIpinCodes += String.Format("{0},{1},{2};", tbEntrySysTmpCode3.Text, tbNotiTmpAvail3.SelectedDate.HasValue ? tbNotiTmpAvail3.SelectedDate.Value.ToString("yyyyMMdd") : string.Empty, ((cbTmpOut3.IsChecked ?? false) ? 0x01 : 0x00) | ((cbTmpRelay3.IsChecked ?? false) ? 0x02 : 0x00));
            sIpinCodes += String.Format("{0},{1},{2}", tbEntrySysTmpCode4.Text, tbNotiTmpAvail4.SelectedDate.HasValue ? tbNotiTmpAvail4.SelectedDate.Value.ToString("yyyyMMdd") : string.Empty, ((cbTmpOut4.IsChecked ?? false) ? 0x01 : 0x00) | ((cbTmpRelay4.IsChecked ?? false) ? 0x02 : 0x00));
            config["codesr"] = sIpinCodes;

            UpdateConfigLocal(cbCtrlAllEN, config, "ctrlAllEN");

            // The phone list is written only when a list was received or loaded, so the device's
            // list is not replaced by an empty one while this view is still waiting for it.
            if (localConfig.ContainsKey("pnrs"))
            {
                String sPnrs = "";
                int gci = 0;
                // Entries are "number,Base64(UTF-8 name),flags" joined by ';'. The loop stops
                // after maxPhoneNumbers entries even if the collection holds more.
                foreach (var dc in GateControlList)
                {
                    if (sPnrs.Length > 0)
                    {
                        sPnrs += ";";
                    }
                    int flags = (dc.IsOut ? 0x01 : 0x00) | (dc.IsRelay ? 0x02 : 0x00);
                    sPnrs += string.Format("{0},{1},{2}", dc.PhoneNumber, Convert.ToBase64String(Encoding.UTF8.GetBytes(dc.Name)), flags);
                    if (++gci >= maxPhoneNumbers)
                    {
                        break;
                    }
                }
                config["pnrs"] = sPnrs;
            }

            // An empty name text gives an empty dispText value; otherwise the text is sent as
            // Base64 of its UTF-8 bytes, the same way OnConfigInternal decodes it.
            String sDispText = "";
            if (tbNameText.Text.Length > 0)
            {
                sDispText = Convert.ToBase64String(Encoding.UTF8.GetBytes(tbNameText.Text));
            }
            config["dispText"] = sDispText;

            return config;
        }

        /// <summary>
        /// In factory-reset mode this runs FactoryReset; otherwise it sends only cmd_rst=1, without
        /// the rest of the configuration.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            if (Helper.isFactoryReset)
            {
                FactoryReset();
            } else
            {
                Dictionary<String, String> config = new Dictionary<String, String>();
                config["cmd_rst"] = "1";
                OnSendData(this, config, false);
            }
        }

        /// <summary>
        /// Loads an .sdc file via LoadConfig with a device-type check, applies it to the controls
        /// and marks it as not yet sent; a null result shows the open-error message.
        /// </summary>
        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = ".sdc";
            ofd.Filter = "DP Intercom configuration (.sdc)|*.sdc";
            if (ofd.ShowDialog() == true)
            {

                Func<string, bool> fIsNameIntercom4G = (deviceType) => Helper.isNameIntercom4G(deviceType);
                Dictionary<String, String> config = LoadConfig(ofd.FileName, fIsNameIntercom4G);

                if (config != null)
                {
                    // Remembered so that Poll can reapply this file to the next device when
                    // Helper.isRapidConfig is set.
                    Helper.lastLoadedConfigFilename = ofd.FileName;

                    OnConfigInternal(config);
                    // Set before SetProgButton(true), so the red button also clears
                    // IsAllowUpdateConfig and incoming device configuration cannot overwrite the
                    // loaded values.
                    IsAllowChangeUpdateConfigFlag = true;
                    // Read by the delayed check in SetProgButton; a clear within 3 seconds of this
                    // load does not hand updating back.
                    loadConfigTime = DateTime.UtcNow;

                    SetProgButton(true);

                    // A file that holds a phone list means there is nothing to wait for, so the
                    // list panel is shown at once.
                    if (localConfig.ContainsKey("pnrs"))
                    {
                        gridDcIdWait.Visibility = Visibility.Collapsed;
                        gridDcIdNoList.Visibility = Visibility.Collapsed;
                        gridDcIdList.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    MessageBox.Show(Translate.GetValue("msgOpenError"));
                }
            }
        }

        /// <summary>
        /// Saves what the controls hold now, not what was last sent, tagged with this view's
        /// DeviceType so LoadConfig can check it when opening.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var config = GetControlConfig();

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.FileName = "dpgsm-cfg";
            sfd.DefaultExt = ".sdc";
            sfd.Filter = "DP Intercom configuration (.sdc)|*.sdc";

            if (sfd.ShowDialog() == true)
            {
                Helper.FileConfig fc = new Helper.FileConfig { deviceType = DeviceType, config = config };
                Helper.SaveConfig(sfd.FileName, fc);
            }
        }

        /// <summary>
        /// Marks (red) or clears the unsent-changes state of the Prog button, and decides whether
        /// the button is enabled.
        /// </summary>
        private void SetProgButton(bool isSet, bool isChangeFlag = true)
        {
            if (isSet)
            {
                btnProg.Background = Brushes.Red;
                // While editing, incoming configuration is blocked so it cannot overwrite the
                // user's edits; OnConfig clears this flag around its own apply so that applying
                // device data does not block itself.
                if (IsAllowChangeUpdateConfigFlag)
                {
                    IsAllowUpdateConfig = false;
                }
            }
            else
            {
                // Clearing restores the style's background rather than setting a fixed colour.
                btnProg.ClearValue(BackgroundProperty);

                if (isChangeFlag)
                {
                    // Runs on a worker thread and waits 3 seconds before handing updating back. It
                    // skips this when a file was loaded less than 3 seconds earlier, so values
                    // just loaded are not replaced by device data before they are sent.
                    new TaskFactory().StartNew(() =>
                    {
                        Thread.Sleep(3000);

                        if (loadConfigTime == null || DateTime.UtcNow - loadConfigTime > TimeSpan.FromMilliseconds(3000))
                        {
                            AllowUpdateConfigUnlessEdited(btnProg);
                        }

                    });
                }
            }

            // Enabled by default, but kept disabled while the phone list is still awaited (unless
            // the list was skipped), so a partial configuration cannot be sent.
            btnProg.IsEnabled = true;

            if (gridDcIdWait.IsVisible && !isSkipPnrs)
            {
                btnProg.IsEnabled = false;
            }
        }

        /// <summary>
        /// Sends every setting from the controls in one dictionary, then clears the red state,
        /// which starts the delayed handback of updating.
        /// </summary>
        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            var config = GetControlConfig();

            OnSendData(this, config, false);

            // For firmware that Helper.IsSupportedVersion(version, null) rejects, a script call
            // follows; the doubled braces in the format give the literal text
            // modL("p_cmd_process", "{gfc: 1}").
            if (!Helper.IsSupportedVersion(version, null))
            {
                string method = string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1");
                OnSendCommand(method);
            }

            SetProgButton(false);
        }

        /// <summary>
        /// Shared change handler. Only changes made while the control holds keyboard focus count as
        /// edits, so text set by OnConfigInternal does not turn Prog red.
        /// </summary>
        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (((Control)sender).IsKeyboardFocusWithin)
            {
                SetProgButton(true);
            }
        }

        /// <summary>
        /// Passes a null event argument; All_TextChanged uses only the sender.
        /// </summary>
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

        /// <summary>
        /// Appends a timestamped entry to the log box, wrapping long lines and trimming old text so
        /// the box stays bounded.
        /// </summary>
        public override void OnLog(String log)
        {
            // Lines longer than 100 characters are split into 100-character pieces; the loop
            // repeats until no line is too long, so a 250-character line ends up as 100, 100 and
            // 50.
            List<String> slines = Regex.Split(log, "\r\n|\r|\n").ToList();
            bool allok = false;
            while (!allok)
            {
                allok = true;
                for (int iu = 0; iu < slines.Count; iu++)
                {
                    if (slines[iu].Length > 100)
                    {
                        string su = slines[iu].Substring(100);
                        slines[iu] = slines[iu].Substring(0, 100);
                        slines.Insert(iu + 1, su);
                        allok = false;
                    }
                }
            }
            log = string.Join("\r\n", slines.ToArray());

            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");
            // Limit of 51200 characters, doubled to 102400 while the user has text selected, so a
            // selection is less likely to be cut away.
            int maxTxtLen = 51200;
            if (tbLog.SelectionLength > 0)
            {
                maxTxtLen *= 2;
            }
            if (tbLog.Text.Length > maxTxtLen)
            {
                // When over the limit, only the last four fifths of the limit are kept: 51200 / 5
                // * 4 = 40960 characters, so iRem is everything before them.
                int iRem = tbLog.Text.Length - (maxTxtLen / 5 * 4);
                string keepText = tbLog.Text.Remove(0, iRem);
                tbLog.Clear();
                tbLog.AppendText(keepText);
            }
            // Auto-scroll only when nothing is selected, so reading or copying a selection is not
            // disturbed.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }
        }

        /// <summary>
        /// Applies one status dictionary: only the keys present are updated, parsed values are kept
        /// in localStatus, and IsStatusReceived is set at the end for Poll.
        /// </summary>
        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            // Passed with no control, so only the stored value matters here; OnConfigInternal
            // reads numPnrs from localStatus to decide whether the phone list can be fetched.
            UpdateStatusControl(null, status, "numPnrs");

            UpdateStatusControl(tbAutoApn, status, "autoApn");

            // dpwd "1" means the password is accepted; any other or unparsable value leaves dpwd
            // at 0, which locks the settings panels and file buttons and shows the password panel.
            if (status.ContainsKey("dpwd"))
            {
                int dpwd;
                Int32.TryParse(status["dpwd"], out dpwd);
                isDevicePasswordOK = (dpwd == 1);

                bool reshowPassword = false;
                // Triggers when the panel was hidden but the password is not accepted, as after a
                // rejected entry or on the first status. DevicePassword is then cleared and focus
                // moves to the password box.
                if (!isDevicePasswordOK && tblPassword.Visibility == Visibility.Hidden)
                {
                    reshowPassword = true;
                }

                tblModemSettings.IsEnabled = isDevicePasswordOK;
                tblDoorPhoneSettings.IsEnabled = isDevicePasswordOK;
                tblGateControlSettings.IsEnabled = isDevicePasswordOK;
                tblTemporaryControlSettings.IsEnabled = isDevicePasswordOK;
                tblEntrySysSettings.IsEnabled = isDevicePasswordOK;

                tblPassword.Visibility = (isDevicePasswordOK ? Visibility.Hidden : Visibility.Visible);

                btnOpen.IsEnabled = isDevicePasswordOK;
                btnSave.IsEnabled = isDevicePasswordOK;
                btnProg.IsEnabled = isDevicePasswordOK;

                if (reshowPassword)
                {
                    DevicePassword = "";
                    tbPassword.Focus();
                }
            }

            // -1 means no connection state in this status, so the data-connection text is left
            // unchanged.
            int dconnp = -1;
            string modOp = null;
            if (status.ContainsKey("dconn"))
            {
                // Combined form "state;operator", e.g. "2;X" gives state 2 and operator "X"; fewer
                // than two parts ignores the key. Without it, the separate dconnp and mobOp keys
                // are used.
                string[] dconn = status["dconn"].Split(';');
                if (dconn.Length >= 2)
                {
                    Int32.TryParse(dconn[0], out dconnp);
                    modOp = dconn[1];
                    localStatus["dconn"] = status["dconn"];
                }
            }
            else
            {
                if (status.ContainsKey("dconnp"))
                {
                    Int32.TryParse(status["dconnp"], out dconnp);
                }
                if (status.ContainsKey("mobOp"))
                {
                    modOp = status["mobOp"];
                }
            }

            if (dconnp >= 0)
            {
                string strDconnp = "-";
                string strModOp = "";

                if (modOp != null)
                {
                    if (modOp.Length > 0)
                    {
                        strModOp = modOp;
                    }
                    localStatus["modOp"] = modOp;
                }

                // State 1 shows the translated "connecting" text. State 2 shows the reported
                // dtype, or else a 2G/3G/4G label by product family. Any other state shows "-"
                // plus the operator.
                if (dconnp == 1)
                {
                    strDconnp = Translate.GetValue("statusDconnConnecting");
                }
                else if (dconnp == 2)
                {
                    if (status.ContainsKey("dtype"))
                    {
                        strDconnp = status["dtype"];
                    }
                    else
                    {
                        if (Helper.isProductSingularW2G(product) || Helper.isProductIntercom(product) || Helper.isProductSsGSM(product))
                        {
                            strDconnp = "2G";
                        }
                        else if (Helper.isProductSingularW3G(product))
                        {
                            strDconnp = "3G";
                        }
                        else if (Helper.isProductSingularW4G(product))
                        {
                            strDconnp = "4G";
                        }
                    }
                }

                // Stored so a later status that carries only psig can still tell whether a data
                // connection exists.
                localStatus["dconnp"] = dconnp.ToString();

                tbDataConnection.Text = strDconnp + " " + strModOp;
            }

            if (status.ContainsKey("psig"))
            {
                int gsmSig = 0;
                if (Int32.TryParse(status["psig"], out gsmSig))
                {
                    int dconnp2 = 0;
                    if (localStatus.ContainsKey("dconnp"))
                    {
                        Int32.TryParse(localStatus["dconnp"], out dconnp2);
                    }
                    if (dconnp2 == 2)
                    {
                        // The signal is scaled from 0..31 to percent with integer division, e.g.
                        // 31 gives 100% and 15 gives 1500/31 = 48%. Without a data connection
                        // (state 2) "-" is shown.
                        tbGSMSignal.Text = string.Format("{0}%", gsmSig * 100 / 31);
                    }
                    else
                    {
                        tbGSMSignal.Text = "-";
                    }
                    localStatus["psig"] = status["psig"];
                }
            }

            // Input and outputs show ACTIVE for any nonzero integer and INACTIVE for 0; a
            // non-integer value leaves the display and localStatus unchanged.
            if (status.ContainsKey("i1"))
            {
                int inst1;
                if (Int32.TryParse(status["i1"], out inst1))
                {
                    tbInput1.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(inst1 == 0 ? "statusINACTIVE" : "statusACTIVE"));
                    localStatus["i1"] = status["i1"];
                }
            }

            if (status.ContainsKey("r1"))
            {
                int outst1;
                if (Int32.TryParse(status["r1"], out outst1))
                {
                    tbOutput1.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(outst1 == 0 ? "statusINACTIVE" : "statusACTIVE"));
                    localStatus["r1"] = status["r1"];
                }
            }

            if (status.ContainsKey("r2"))
            {
                int outst2;
                if (Int32.TryParse(status["r2"], out outst2))
                {
                    tbOutput2.SetBinding(TextBlock.TextProperty, Translate.GetBindingValue(outst2 == 0 ? "statusINACTIVE" : "statusACTIVE"));
                    localStatus["r2"] = status["r2"];
                }
            }

            // An empty temperature shows "-"; otherwise the raw value is shown with a °C suffix,
            // unparsed.
            if (status.ContainsKey("tmp"))
            {
                if (status["tmp"].Length > 0)
                {
                    tbTemperature.Text = string.Format("{0}°C", status["tmp"]);
                }
                else
                {
                    tbTemperature.Text = "-";
                }
                localStatus["tmp"] = status["tmp"];
            }
            // Set on every call, even when no known key was present.
            IsStatusReceived = true;
        }

        /// <summary>
        /// Disables Add and shows the warning once the list reaches maxPhoneNumbers (20).
        /// </summary>
        private void CheckAddButton()
        {
            btnGateControlAddNew.IsEnabled = GateControlList.Count < maxPhoneNumbers;
            spAddWarning.Visibility = GateControlList.Count < maxPhoneNumbers ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Fills one permanent-code row; a null entry fills it with empty defaults, which clears
        /// rows the device did not send. The RFID has no text box, so it is kept in
        /// localConfig[rfidKey] for GetControlConfig, and a non-empty one ticks its box and shows
        /// its forget button.
        /// </summary>
        private void FillCodeSettings(CodeControlDesc gc, TextBox tbCode, TextBox tbName, string rfidKey, CheckBox cbRfId, Button btnForget, CheckBox cbOut, CheckBox cbRelay)
        {
            if (gc == null)
            {
                gc = new CodeControlDesc();
            }

            tbCode.Text = gc.Code;
            tbName.Text = gc.Name;

            localConfig[rfidKey] = gc.RfId;

            cbRfId.IsChecked = (gc.RfId.Length > 0);

            btnForget.Visibility = gc.RfId.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            cbOut.IsChecked = gc.IsOut;
            cbRelay.IsChecked = gc.IsRelay;
        }

        /// <summary>
        /// Fills one temporary-code row in the same way, with a date in place of the name and RFID.
        /// </summary>
        private void FillTempSettings(CodeControlDesc gc, TextBox tbCode, DatePicker dp, 
            CheckBox cbOut, CheckBox cbRelay)
        {
            if (gc == null)
            {
                gc = new CodeControlDesc();
            }

            tbCode.Text = gc.Code;

            DateTime gcDate;

            // An empty or malformed date clears the picker, so no earlier date is kept and sent.
            if (DateTime.TryParseExact(gc.Date, "yyyyMMdd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out gcDate))
                dp.SelectedDate = gcDate;
            else
                dp.SelectedDate = null;

            cbOut.IsChecked = gc.IsOut;
            cbRelay.IsChecked = gc.IsRelay;
        }

        /// <summary>
        /// Fills the controls from a device or file configuration. The compound strings are parsed
        /// only when they differ from the copy cached in localConfig, so a repeated identical
        /// configuration does not reset the rows or the list. It also moves the phone-list area out
        /// of its waiting state.
        /// </summary>
        public void OnConfigInternal(Dictionary<String, String> config)
        {
            // Changes the caller's dictionary in place: the device's profile number is turned into
            // a zero-based combo index, so "1" selects index 0.
            if (config.ContainsKey("audProfile"))
            {
                config["audProfile"] = ((int.Parse(config["audProfile"])) - 1).ToString();
            }

            UpdateConfigControl(tbPINCode, config, "pin");
            UpdateConfigControl(cbAutoApnEn, config, "autoApnEN", true);
            UpdateConfigControl(tbAPN, config, "apn");

            UpdateConfigControl(tbPnr1, config, "pnr1");
            UpdateConfigControl(tbPnr2, config, "pnr2");

            UpdateConfigControl(tbRingTime, config, "ringTime");
            UpdateConfigControl(tbCallTime, config, "callTime");

            UpdateConfigControl(tbOutTime, config, "outActTime");
            UpdateConfigControl(tbRelayTime, config, "relActTime");

            UpdateConfigControl(tbBacklightSensitivity, config, "backlight");
            UpdateConfigControl(tbBacklightPbSensitivity, config, "pblight");

            UpdateConfigControl(cbAudioProfile, config, "audProfile", true);
            UpdateConfigControl(tbDoorPhonePin, config, "wsPin");

            if (config.ContainsKey("codes"))
            {
                List<CodeControlDesc> codes = new List<CodeControlDesc>();
                string configCodes = config["codes"];
                // Parsed only on change; the cached string is what the next call compares against.
                if (!localConfig.ContainsKey("codes") || !config["codes"].Equals(localConfig["codes"]))
                {
                    codes.Clear();
                    string[] srvCodes = configCodes.Split(';');
                    foreach (string srvCode in srvCodes)
                    {
                        // Fields are "code,rfid,Base64 name,flags"; missing trailing fields
                        // default to empty strings and 0 flags. Only the first four entries reach
                        // the controls.
                        string[] fields = srvCode.Split(',');
                        if (fields.Length >= 1)
                        {
                            int flags = 0;
                            if (fields.Length >= 4)
                            {
                                Int32.TryParse(fields[3], out flags);
                            }
                            codes.Add(new CodeControlDesc
                            {
                                Code = fields[0],
                                RfId = fields.Length >= 2 ? fields[1] : "",
                                Name = fields.Length >= 3 ? Encoding.UTF8.GetString(Convert.FromBase64String(fields[2])) : "",
                                IsOut = (flags & 0x01) != 0,
                                IsRelay = (flags & 0x02) != 0
                            });
                        }
                    }

                    localConfig["codes"] = configCodes;

                    // Rows beyond the number of parsed entries get null and are cleared.
                    FillCodeSettings(codes.Count > 0 ? codes[0] : null, tbEntrySysCode1, tbEntrySysName1, "rfid1", cbEntrySysRFID1, btnRFIDForget1, cbEntrySysOut1, cbEntrySysRelay1);
                    FillCodeSettings(codes.Count > 1 ? codes[1] : null, tbEntrySysCode2, tbEntrySysName2, "rfid2", cbEntrySysRFID2, btnRFIDForget2, cbEntrySysOut2, cbEntrySysRelay2);
                    FillCodeSettings(codes.Count > 2 ? codes[2] : null, tbEntrySysCode3, tbEntrySysName3, "rfid3", cbEntrySysRFID3, btnRFIDForget3, cbEntrySysOut3, cbEntrySysRelay3);
                    FillCodeSettings(codes.Count > 3 ? codes[3] : null, tbEntrySysCode4, tbEntrySysName4, "rfid4", cbEntrySysRFID4, btnRFIDForget4, cbEntrySysOut4, cbEntrySysRelay4);
                }
            }

            // Same scheme for the temporary codes, "code,date,flags"; a missing or malformed date
            // clears the picker in FillTempSettings.
            if (config.ContainsKey("codesr"))
            {
                var ipins = new List<CodeControlDesc>();

                var sipins = config["codesr"];

                if (!localConfig.ContainsKey("codesr") || !config["codesr"].Equals(localConfig["codesr"]))
                {
                    ipins.Clear();

                    var sipinparts = sipins.Split(';');

                    foreach (var sipin in sipinparts)
                    {
                        var items = sipin.Split(',');
                        if (items.Length >= 1)
                        {
                            int flags = 0;
                            if (items.Length >= 3)
                                Int32.TryParse(items[2], out flags);
                            
                            ipins.Add(new CodeControlDesc
                            {
                                Code = items[0],
                                Date = items.Length >= 2 ? items[1] : "",
                                IsOut = (flags & 0x01) != 0,
                                IsRelay = (flags & 0x02) != 0
                            });
                        }
                    }

                    localConfig["codesr"] = sipins;

                    FillTempSettings(ipins.Count > 0 ? ipins[0] : null, tbEntrySysTmpCode1, tbNotiTmpAvail1, cbTmpOut1, cbTmpRelay1);
                    FillTempSettings(ipins.Count > 1 ? ipins[1] : null, tbEntrySysTmpCode2, tbNotiTmpAvail2, cbTmpOut2, cbTmpRelay2);
                    FillTempSettings(ipins.Count > 2 ? ipins[2] : null, tbEntrySysTmpCode3, tbNotiTmpAvail3, cbTmpOut3, cbTmpRelay3);
                    FillTempSettings(ipins.Count > 3 ? ipins[3] : null, tbEntrySysTmpCode4, tbNotiTmpAvail4, cbTmpOut4, cbTmpRelay4);
                }
            }

            UpdateConfigControl(cbCtrlAllEN, config, "ctrlAllEN");
            // Rebuilds the whole gate-control list when the string changes. Entries with fewer
            // than three fields or non-integer flags are skipped, and an empty string gives an
            // empty list.
            if (config.ContainsKey("pnrs"))
            {
                string sConfigPnrs = config["pnrs"];

                if (!localConfig.ContainsKey("pnrs") || !config["pnrs"].Equals(localConfig["pnrs"]))
                {
                    GateControlList.Clear();
                    string[] srvPnrs = sConfigPnrs.Split(';');
                    foreach (string srvPnr in srvPnrs)
                    {
                        string[] fields = srvPnr.Split(',');

                        if (fields.Length >= 3)
                        {
                            int iouts;
                            if (Int32.TryParse(fields[2], out iouts))
                            {
                                GateControlList.Add(new GateControlDesc
                                { 
                                    PhoneNumber = fields[0],
                                    Name = Encoding.UTF8.GetString(Convert.FromBase64String(fields[1])),
                                    IsOut = (iouts & 0x01) != 0,
                                    IsRelay = (iouts & 0x02) != 0
                                });
                            }
                        }
                    }
                    // Updates the Add button for the new count before the string is cached.
                    CheckAddButton();
                    localConfig["pnrs"] = sConfigPnrs;
                }
            }

            // Once the device has reported how many numbers it holds, PhoneNumberUpdateState is
            // reset to -1. While still waiting, a count up to maxPhoneNumbers with no list yet
            // sets it to 1. A larger count, e.g. 25 against 20, gives up on the list: the "no
            // list" panel is shown, isSkipPnrs is set and Prog is re-enabled.
            if (localStatus.ContainsKey("numPnrs"))
            {                               
                PhoneNumberUpdateState = -1;
                if (!isSkipPnrs && gridDcIdWait.IsVisible)
                {
                    int inumpnrs;
                    
                    if (Int32.TryParse(localStatus["numPnrs"], out inumpnrs))
                    {
                        if (inumpnrs <= maxPhoneNumbers)
                        {
                            if (!localConfig.ContainsKey("pnrs"))
                            {
                                PhoneNumberUpdateState = 1;
                            }
                        }
                        else
                        {
                            gridDcIdWait.Visibility = Visibility.Collapsed;
                            gridDcIdNoList.Visibility = Visibility.Visible;
                            gridDcIdList.Visibility = Visibility.Collapsed;
                            isSkipPnrs = true;
                            SetProgButton(false, false);
                        }
                    }
                }
            }

            // Once a list is cached, the wait ends: the list panel is shown and SetProgButton
            // re-evaluates Prog's enabled state.
            if (localConfig.ContainsKey("pnrs") && gridDcIdWait.IsVisible)
            {
                PhoneNumberUpdateState = -1;
                gridDcIdWait.Visibility = Visibility.Collapsed;
                gridDcIdNoList.Visibility = Visibility.Collapsed;
                gridDcIdList.Visibility = Visibility.Visible;
                SetProgButton(false, false);
            }
            // Passed with no control, so these keys are only handled through UpdateConfigControl's
            // bookkeeping.
            UpdateConfigControl(null, config, "pw_ch");
            UpdateConfigControl(null, config, "sia_ch");

            // Decoded as Base64 of UTF-8, the reverse of GetControlConfig.
            if (config.ContainsKey("dispText"))
            {
                tbNameText.Text = Encoding.UTF8.GetString(Convert.FromBase64String(config["dispText"]));
            }
        }

        /// <summary>
        /// Device configuration is applied only while no unsent edits block it.
        /// </summary>
        public override void OnConfig(Dictionary<String, String> config)
        {
            if (IsAllowUpdateConfig)
            {
                // Cleared during the apply so that any SetProgButton(true) reached meanwhile does
                // not switch IsAllowUpdateConfig off; it is set again afterwards.
                IsAllowChangeUpdateConfigFlag = false;
                OnConfigInternal(config);
                IsAllowChangeUpdateConfigFlag = true;
                IsConfigReceived = true;
            }
        }

        /// <summary>
        /// Runs the load-config step once, the first time both a status and a configuration have
        /// been received; IsLoadConfigHandled keeps it from repeating.
        /// </summary>
        public override void Poll()
        {
            if (IsStatusReceived && IsConfigReceived)
            {
                if (!IsLoadConfigHandled)
                {
                    // In rapid-config mode the last opened file is loaded on the UI thread and
                    // then applied through a second dispatcher call queued from a worker task,
                    // leaving Prog red so the user sends it.
                    if (Helper.isRapidConfig && Helper.lastLoadedConfigFilename != null)
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(
                        delegate
                        {

                            Func<string, bool> fIsNameIntercom4G = (deviceType) => Helper.isNameIntercom4G(deviceType);

                            Dictionary<String, String> config = LoadConfig(Helper.lastLoadedConfigFilename, fIsNameIntercom4G);

                            if (config != null)
                            {
                                new TaskFactory().StartNew(pcfg =>
                                {
                                    Dictionary<String, String> cfg = (Dictionary<String, String>)pcfg;

                                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(
                                    delegate
                                    {
                                        OnConfigInternal(cfg);
                                        SetProgButton(true);
                                        return 0;
                                    }), null);

                                }, config);
                            }

                            return 0;
                        }), null);
                    }

                    // Set even when nothing was loaded, so rapid config is tried only once per
                    // view.
                    IsLoadConfigHandled = true;
                }
            }
        }

        /// <summary>
        /// Sends one Wi-Fi slot from the setup dialog. Keys are numbered from 1, so Idx 0 sends ap1
        /// and pw1, plus mac1 only when a MAC was given.
        /// </summary>
        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var wifi = new WifiSetupWindow.WifiConfig();
            var w = new WifiSetupWindow(wifi);
            if (w.ShowDialog() == true)
            {
                var config = new Dictionary<string, string>();
                config[string.Format("ap{0}", (wifi.Idx + 1))] = wifi.AccessPoint;
                config[string.Format("pw{0}", (wifi.Idx + 1))] = wifi.Password;
                if (wifi.Mac != null)
                {
                    config[string.Format("mac{0}", (wifi.Idx + 1))] = wifi.Mac;
                }
                OnSendData(this, config, false);
            }
        }

        /// <summary>
        /// Passes the chosen update type and file, with this device's product and version, to the
        /// firmware update request.
        /// </summary>
        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var fw = new FwUpdateSetupWindow.UpdateConfig();
            var w = new FwUpdateSetupWindow(fw);
            if (w.ShowDialog() == true)
            {
                OnFirmwareUpdateRequest(product, version, fw.UpdateType, fw.Filename);
            }
        }

        /// <summary>
        /// Numeric spinners count as edits through the same handler.
        /// </summary>
        private void IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            All_TextChanged(sender, null);
        }

        /// <summary>
        /// Each test button sends only one test_ key with the current box value, to try it on the
        /// device without programming the rest of the settings.
        /// </summary>
        private void BtnTestOut_Click(object sender, RoutedEventArgs e)
        {
            var config = new Dictionary<string, string>();
            config["test_outActTime"] = tbOutTime.Text;
            OnSendData(this, config, false);
        }
        private void BtnTestRelay_Click(object sender, RoutedEventArgs e)
        {
            var config = new Dictionary<string, string>();
            config["test_relActTime"] = tbRelayTime.Text;
            OnSendData(this, config, false);
        }
        private void BtnTestBackLight_Click(object sender, RoutedEventArgs e)
        {
            var config = new Dictionary<string, string>();
            config["test_backlight"] = tbBacklightSensitivity.Text;
            OnSendData(this, config, false);
        }
        private void BtnTestBackLightPb_Click(object sender, RoutedEventArgs e)
        {
            var config = new Dictionary<string, string>();
            config["test_pblight"] = tbBacklightPbSensitivity.Text;
            OnSendData(this, config, false);
        }

        /// <summary>
        /// New entries start with output and relay both ticked; the count is checked again so the
        /// cap holds even if Add is clicked while at the limit.
        /// </summary>
        private void BtnGateControlAddNew_Click(object sender, RoutedEventArgs e)
        {
            if (GateControlList.Count < maxPhoneNumbers)
            {
                GateControlList.Add(new GateControlDesc { Name = "", PhoneNumber = "", IsOut = true, IsRelay = true });
                SetProgButton(true);
            }
            CheckAddButton();
        }

        /// <summary>
        /// Removes every ticked entry one at a time, searching again after each removal, because
        /// the collection cannot be changed while it is being enumerated.
        /// </summary>
        private void BtnGateControlDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            bool restart = true;
            while (restart)
            {
                restart = false;
                var item = GateControlList.FirstOrDefault(x => x.IsSelected);
                if (item != null)
                {
                    GateControlList.Remove(item);
                    restart = true;
                }
            }

            // The list selection is cleared and Delete is disabled again by CheckChecked, since no
            // ticked entry remains.
            listGC.SelectedIndex = -1;
            CheckChecked();
            SetProgButton(true);
            CheckAddButton();
        }

        /// <summary>
        /// Delete is enabled only while at least one entry is ticked.
        /// </summary>
        private void CheckChecked()
        {
            btnGateControlDeleteSelected.IsEnabled = GateControlList.FirstOrDefault(x => x.IsSelected) != null;
        }

        private void CbSelected_Checked(object sender, RoutedEventArgs e)
        {
            CheckChecked();
        }

        /// <summary>
        /// Rejects control characters, commas and semicolons in gate names, as those would break
        /// the "number,name,flags" entry format.
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            Regex regex = new Regex("[\\x00-\\x1F,;]+");
            return !regex.IsMatch(text);
        }

        /// <summary>
        /// Allows only digits and '+' in phone numbers; space is blocked separately in the key-down
        /// handler.
        /// </summary>
        private bool IsPhoneNumberAllowed(string text)
        {
            Regex regex = new Regex("[^0-9\\+]+");
            return !regex.IsMatch(text);
        }

        private void TbGateControlName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void TbGateControlPhoneNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsPhoneNumberAllowed(e.Text);
        }

        private void TbGateControlPhoneNumber_PreviewKeyDown(object sender, KeyEventArgs e) //Telefonszámoknál ne legyen lehetséges a Space
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Stores the entered password for the base class and hides the panel; the next dpwd status
        /// decides whether it is shown again.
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
        /// This view runs no Wi-Fi scan of its own, so it reports no start time and ignores scan
        /// results.
        /// </summary>
        public override DateTime? GetWifiScanStartTime()
        {
            return null;
        }

        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
        }

        /// <summary>
        /// Sends cmd_ate=0 and, when Helper.IsSupportedVersion accepts v2.4.621, shows the extra AT
        /// controls.
        /// </summary>
        private void StartAtLog()
        {
            OnLog("Enable AT log");
            var config = new Dictionary<string, string>();
            config["cmd_ate"] = "0";
            OnSendData(this, config, false);
            if (Helper.IsSupportedVersion(version, "v2.4.621"))
            {
                gridAtBlock.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Created lazily once and reused by later reads, as with the other two commands.
        /// </summary>
        public ICommand StartAtLogCommand { get { return this.startAtLogCommand ?? (this.startAtLogCommand = new Helper.SimpleDelegateCommand(x => StartAtLog())); } }

        private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            btnEnterPassword.IsEnabled = (tbPassword.Password.Length > 0);
        }

        /// <summary>
        /// Enter in the password box acts like the Enter button; that handler ignores its
        /// arguments.
        /// </summary>
        private void tbPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                btnEnterPassword_Click(null, null);
            }
        }

        /// <summary>
        /// Sends only cmd_disc=1 and notes it in the log.
        /// </summary>
        private void StartDiscovery()
        {
            OnLog("Enable discovery");
            var config = new Dictionary<string, string>();
            config["cmd_disc"] = "1";
            OnSendData(this, config, false);
        }

        public ICommand StartDiscoveryCommand { get { return this.startDiscoveryCommand ?? (this.startDiscoveryCommand = new Helper.SimpleDelegateCommand(x => StartDiscovery())); } }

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
            All_TextChanged(sender, null);
        }

        /// <summary>
        /// Shows a QR window built from the displayed device ID and the OEM code.
        /// </summary>
        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            new QrCodeWindow(tbDevID.Text, oemCode).ShowDialog();
        }

        private void tbAT_GotFocus(object sender, RoutedEventArgs e)
        {
            tbAtHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The pause, continue and PWRKEY buttons reuse the cmd_ate key with a sub-command after
        /// "0;".
        /// </summary>
        private void btnPhonePause_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Pause AT commands");
            var config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;pause";
            OnSendData(this, config, false);
        }

        private void btnPhoneContinue_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Continue AT commands");
            var config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;cont";
            OnSendData(this, config, false);
        }

        private void btnPhonePwrKey_Click(object sender, RoutedEventArgs e)
        {
            OnLog("PWRKEY impulse (3 seconds)");
            var config = new Dictionary<string, string>();
            config["cmd_ate"] = "0;pwrkey";
            OnSendData(this, config, false);
        }

        /// <summary>
        /// Sends the AT line typed in tbAT after unescaping percent escapes, e.g. "AT%2BCSQ" is
        /// sent as "AT+CSQ"; the log shows the text as typed, and empty text sends nothing.
        /// </summary>
        private void StartAt()
        {
            string sendAT = tbAT.Text;
            if (sendAT.Length > 0)
            {
                OnLog("Send AT: " + sendAT);
                var config = new Dictionary<string, string>();
                config["cmd_cat"] = Uri.UnescapeDataString(sendAT);
                OnSendData(this, config, false);
            }
        }

        public ICommand StartAtCommand { get { return this.startAtCommand ?? (this.startAtCommand = new Helper.SimpleDelegateCommand(x => StartAt())); } }

        /// <summary>
        /// Opens the button's caption through the shell.
        /// </summary>
        private void btnAldebexCom_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = btnAldebexCom.Content.ToString(),
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Ticking the all-numbers option disables the phone-list grid, and unticking enables it;
        /// both count as edits.
        /// </summary>
        private void cbCtrlAllEN_Checked(object sender, RoutedEventArgs e)
        {
            gridDcIdList.IsEnabled = !(cbCtrlAllEN.IsChecked ?? false);
            All_TextChanged(sender, null);
        }

        private void cbCtrlAllEN_Unchecked(object sender, RoutedEventArgs e)
        {
            gridDcIdList.IsEnabled = !(cbCtrlAllEN.IsChecked ?? false);
            All_TextChanged(sender, null);
        }
        /// <summary>
        /// True when the text contains at least one digit; used to filter keyed input in
        /// number-only boxes.
        /// </summary>
        private bool IsNumberAllowed(string text)
        {
            Regex regex = new Regex("[0-9]+");
            return regex.IsMatch(text);
        }

        private void Number_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsNumberAllowed(e.Text);
        }

        private void Number_PreviewKeyDown(object sender, KeyEventArgs e) //Tartam keypadnál számoknál ne legyen lehetséges a Space
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Typed text in a date picker's box is parsed as yyyyMMdd; an unparsable text sets the
        /// picker's date to null. The picker is reached through two templated parents: the TextBox,
        /// its DatePickerTextBox, then the DatePicker.
        /// </summary>
        private void PART_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            All_TextChanged(sender, e);

            TextBox tb = sender as TextBox;
            DateTime? currentDate = null;
            DateTime parsedDate;
            if (DateTime.TryParseExact(tb.Text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                currentDate = parsedDate;

            DatePickerTextBox dptb = tb.TemplatedParent as DatePickerTextBox;

            DatePicker dp = dptb.TemplatedParent as DatePicker;
            dp.SelectedDate = currentDate;
        }

        private void All_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        /// <summary>
        /// Learning or forgetting an RFID is refused while edits are unsent, with a message asking
        /// to save first.
        /// </summary>
        private void btnRFID_Click(object sender, RoutedEventArgs e)
        {
            if (IsAllowUpdateConfig)
            {
                int learnIdx = 0;
                int forgetIdx = 0;
                // The sender picks slot 1–4 for learn or forget; any other sender leaves both
                // indexes at 0 and sends nothing.
                if (sender == btnRFIDLearn1)
                {
                    learnIdx = 1;
                }
                if (sender == btnRFIDLearn2)
                {
                    learnIdx = 2;
                }
                if (sender == btnRFIDLearn3)
                {
                    learnIdx = 3;
                }
                if (sender == btnRFIDLearn4)
                {
                    learnIdx = 4;
                }
                if (sender == btnRFIDForget1)
                {
                    forgetIdx = 1;
                }
                if (sender == btnRFIDForget2)
                {
                    forgetIdx = 2;
                }
                if (sender == btnRFIDForget3)
                {
                    forgetIdx = 3;
                }
                if (sender == btnRFIDForget4)
                {
                    forgetIdx = 4;
                }

                if (learnIdx > 0)
                {
                    var config = new Dictionary<string, string>();
                    config["cmd_rfid"] = string.Format("learn;{0}", learnIdx);
                    OnSendData(this, config, false);
                    // Set after sending a learn or forget command, as the slot's RFID value in the
                    // configuration can change as a result.
                    IsForceUpdateConfigIfConfigChanged = true;
                }

                if (forgetIdx > 0)
                {
                    var config = new Dictionary<string, string>();
                    config["cmd_rfid"] = string.Format("forget;{0}", forgetIdx);
                    OnSendData(this, config, false);
                    IsForceUpdateConfigIfConfigChanged = true;
                }
            } else
            {
                MessageBox.Show(Translate.GetValue("msgSaveFirst"));
            }
        }

        private void All_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            All_TextChanged(sender, null);
        }

        /// <summary>
        /// One code row as parsed from "codes" or "codesr"; all strings default to empty, so
        /// FillCodeSettings can read RfId.Length on a new instance.
        /// </summary>
        public class CodeControlDesc
        {
            public string Code { get; set; } = string.Empty;
            public string RfId { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            /// <summary>
            /// Used only for temporary codes, as yyyyMMdd text.
            /// </summary>
            public string Date { get; set; } = string.Empty;
            public bool IsOut { get; set; } = false;
            public bool IsRelay { get; set; } = false;
        }

        /// <summary>
        /// One phone-list entry; IsSelected is the tick used by the delete button and is not
        /// written to the device.
        /// </summary>
        public class GateControlDesc
        {
            public bool IsSelected { get; set; }
            public string Name { get; set; }
            public string PhoneNumber { get; set; }
            public bool IsOut { get; set; }
            public bool IsRelay { get; set; }
        }
    }
}
