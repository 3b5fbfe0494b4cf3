/*
 * Runs a WPF view for a device with two relay outputs. OnStatus shows the status the device
 * reports, OnConfig fills the settings controls and the phone-number list from its config, and
 * edits go back through OnSendData. Any user edit turns the program button red and sets
 * IsAllowUpdateConfig to false, so incoming configs stop overwriting unsent changes until the
 * device is programmed. The phone-number list travels in the single "pnrs" key as ';'-separated
 * entries and is capped at maxPhoneNumbers. The list shows only once the device has reported
 * numPnrs and, if it fits, sent its "pnrs"; otherwise a no-list layout appears. Poll applies the
 * last loaded config file once both status and config have arrived.
 */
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
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ServiceStack;


namespace CalvaVan
{
    /// <summary>
    /// Interaction logic for DeviceViewDMWG300.xaml
    /// </summary>
    public partial class DeviceViewDMWG300 : DeviceViewAbstraction
    {
        /// <summary>
        /// Each command field is created on the first read of its property and reused after that.
        /// </summary>
        private ICommand startAtLogCommand;
        private ICommand startAtCommand;
        private ICommand enablePhoneSetupCommand;
        private ICommand enableMqttCommand;
        /// <summary>
        /// Non-null only while the WiFi dialog is open, so that scan start times and scan results
        /// can be routed to it.
        /// </summary>
        private WifiSetupWindow wifiSetupDialog = null;
        
        // set when the device holds more phone numbers than the list can show
        private bool isSkipPnrs = false;
        /// <summary>
        /// The same cap limits adding rows, encoding the list, decoding the list, and the numPnrs
        /// check that decides whether the list can be shown at all.
        /// </summary>
        private int maxPhoneNumbers = 20;       // maximum number of entries in the gate control list

        /// <summary>
        /// Bound to the gate-control list view; OnConfigInternal rebuilds it and GetControlConfig
        /// serializes it back into "pnrs".
        /// </summary>
        public ObservableCollection<GateControlDesc> GateControlList { get; set; } = new ObservableCollection<GateControlDesc>();

        /// <summary>
        /// One row of the gate-control list. IsSelected is set by the row's check box and only
        /// drives the delete button; it is not written to the device.
        /// </summary>
        public class GateControlDesc
        {
            public bool IsSelected { get; set; }
            public string Name { get; set; }
            public string PhoneNumber { get; set; }
            /// <summary>
            /// On-time value; only 0..15 survives the packing into "pnrs".
            /// </summary>
            public int Time { get; set; }
            public bool IsRelay1 { get; set; }
            public bool IsRelay2 { get; set; }
            public string RfId { get; set; }
        }

        public DeviceViewDMWG300()
        {
            // The flag starts as true so that the first user edit blocks incoming config. The data
            // connection button stays hidden until EnablePhoneSetupCommand shows it. The logo and
            // type controls are handed to the base class fields.
            InitializeComponent();
            IsAllowChangeUpdateConfigFlag = true;
            btnDataConnection.Visibility = System.Windows.Visibility.Hidden;
            _logoImage = logoImage;
            _tbType = tbType;
        }

        public override double GetViewWidth()
        {
            return 1600;
        }


        // choose what window height to display the view with
        public override double GetViewHeight()
        {
            // The flag is reset on every call, so this returns 740. EnableMqtt later adds the
            // extra 25 to the window height directly.
            IsMqttSupport = false;  // off until enabled by command
            return 740 + (IsMqttSupport ? 25 : 0);
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts with a neutral program button and no delayed update check, because
            // isChangeFlag is false. The flag value 0 marks the phone-number read as not yet
            // triggered; OnConfigInternal later moves it to 1 or -1.
            FixOEM();
            SetProgButton(false, false);
            PhoneNumberUpdateState = 0;

            tblGateControlSettings.MaxHeight = 543;

            // Check if these settings supported
            if (!Helper.IsSupportedVersion(version, "v2.4.600"))
            {
                // The output setup and the ctrlAllEN check box are hidden on firmware older than
                // the versions given.
                btnOutputSetup.Visibility = System.Windows.Visibility.Hidden;
            }

            if (!Helper.IsSupportedVersion(version, "v2.4.618"))
            {
                cbCtrlAllEN.Visibility = System.Windows.Visibility.Hidden;
            }

            if ( Helper.isFactoryReset )
            {
                OnLog("WARNING: Factory reset mode is enabled!");
            }
        }


        private static string EncodeString( string value )
        {
            StringBuilder result = new StringBuilder();

            // encode unicode to \uXXXX
            // encode comma for CSV reasons: ,
            //      comma turned into \u002c
            // encode semicolon for output reasons: ;
            //      semicolon turned into \u003b
            foreach( char c in value )
            {
                if (127 < c || ','  == c || ';' == c )
                {
                    // encode special character
                    result.Append( "\\u" + ((int) c).ToString( "x4" ) );
                }
                else
                {
                    // pass through
                    result.Append( c );
                }
            }

            return result.ToString();
        }


        private static string DecodeString( string value )
        {
            // decode \uXXXX to unicode
            return Regex.Replace( value, "\\\\u(?<Value>[a-zA-Z0-9]{4})", m => {
                return ((char)int.Parse(m.Groups["Value"].Value, NumberStyles.HexNumber)).ToString();
            } );
        }


        private Dictionary<string, string> GetControlConfig()
        {
            // Collects the values of the edit controls into a fresh dictionary under the device's
            // key names. Both ProgramConfig and btnSave_Click send or save this dictionary.
            Dictionary<string, string> config = new Dictionary<string, string>();

            UpdateConfigLocal(tbPINCode, config, "pin" );
            UpdateConfigLocal(tbGPRSAPN, config, "apn");
            UpdateConfigLocal(tbAPNUser, config, "apnun");
            UpdateConfigLocal(tbAPNPass, config, "apnpw");
            UpdateConfigLocal(tbSMS, config, "smsFwdNr");

            UpdateConfigLocal(cbRfIdPermissionMode, config, "wiegandPM", true );
            UpdateConfigLocal(cbRfIdFormat, config, "wiegandFmt", true );

            // mqtt config
            if (IsMqttSupport)
            {
            }

            //Gate Control
            UpdateConfigLocal(cbCtrlAllEN, config, "ctrlAllEN");

            // "pnrs" is written only once a list has been received or loaded. Otherwise an empty
            // or partial list would overwrite the numbers stored on the device, for example when
            // it holds more than the cap.
            if (localConfig.ContainsKey("pnrs"))
            {
                string list = "";
                int i = 0;
                foreach (var item in GateControlList )
                {
                    if (list.Length > 0)
                    {
                        list += ";";
                    }

                    // Each entry packs the on-time and both relay flags into one integer: time in
                    // bits 4 and up, relay 1 in bit 0, relay 2 in bit 1. For example Time 5 with
                    // both relays gives (5 << 4) | 1 | 2 = 83, and Time 0 with only relay 2 gives
                    // 2. OnConfigInternal unpacks it with (timeAndRelays >> 4) & 0x0f, so only times
                    // 0..15 survive the round trip; the Time combo box offers exactly that range.
                    int timeAndRelays = (item.Time << 4) | ( (item.IsRelay1) ? 0x01 : 0x00 ) | ( (item.IsRelay2) ? 0x02 : 0x00 );
                    // The name travels as Base64 of its UTF-8 bytes. Base64 output never contains
                    // ',' or ';', so names cannot break the entry format; for example "Ab" becomes
                    // "QWI=".
                    string nameEncoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(item.Name));

                    // The phone number and RFID go out raw; their text boxes accept only digits
                    // and '+'. An example entry is "0123,QWI=,83,77".
                    list += string.Format("{0},{1},{2},{3}", item.PhoneNumber, nameEncoded, timeAndRelays, item.RfId );
                    // The loop stops after maxPhoneNumbers entries, so extra rows are never sent.
                    if ( ++i >= this.maxPhoneNumbers )
                    {
                        break;
                    }
                }

                {
                    // An empty list still writes "pnrs" as "", which clears the device's list.
                    config["pnrs"] = list;
                }
            }

            return config;
        }


        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // In factory reset mode the button runs FactoryReset; otherwise it sends a plain
            // restart command.
            if ( Helper.isFactoryReset )
            {
                FactoryReset();
            }
            else
            {
                Dictionary<string, string> cfg = new Dictionary<string, string>();
                cfg["cmd_rst"] = "1"; //Reset
                OnSendData(this, cfg, false);
            }
        }


        private void btnRelay1_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the relay from the last state the device reported for r1. A missing or
            // unparsable value counts as off, so the command then turns it on ("1").
            int state = 0;
            if (localStatus.ContainsKey("r1"))
                Int32.TryParse(localStatus["r1"], out state);

            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["cmd_o1"] = state == 0 ? "1" : "0";
            OnSendData(this, cfg, false);
        }


        private void btnRelay2_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle for relay 2, based on the reported r2 state.
            int state = 0;
            if (localStatus.ContainsKey("r2"))
                Int32.TryParse(localStatus["r2"], out state);

            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["cmd_o2"] = state == 0 ? "1" : "0";
            OnSendData(this, cfg, false);
        }


        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".sdc";
            openFileDialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (openFileDialog.ShowDialog() == true)
            {
                // Only files whose stored device type passes isNameDM300 are accepted; LoadConfig
                // returns null otherwise, and the user sees an open error.
                Func<string, bool> filterFunc = deviceType => { return Helper.isNameDM300( deviceType ); };
                var pcfg = LoadConfig(openFileDialog.FileName, filterFunc);
                if (pcfg != null)
                {
                    Helper.lastLoadedConfigFilename = openFileDialog.FileName;
                    // If the file's "pnrs" equals the current localConfig value, the list is not
                    // rebuilt.
                    OnConfigInternal(pcfg);
                    
                    IsAllowChangeUpdateConfigFlag = true;
                    // Recording the load time stops any pending 3-second check in SetProgButton
                    // from re-enabling config updates right after the file was applied.
                    loadConfigTime = DateTime.UtcNow;
                    // The loaded values count as unsent edits, which blocks incoming config until
                    // the user programs the device.
                    SetProgButton(true, true);

                    // show phone number list
                    if ( localConfig.ContainsKey( "pnrs" ) )
                    {
                        // has phone number list
                        gridDcIdWait.Visibility = System.Windows.Visibility.Hidden;
                        gridDcIdNoList.Visibility = System.Windows.Visibility.Hidden;
                        gridDcIdList.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    MessageBox.Show(Translate.GetValue("msgOpenError"));
                }
            }
        }


        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The current controls are read before the dialog opens, so the file holds exactly
            // what was on screen when Save was pressed.
            var cfg = GetControlConfig();

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            // The device type is used both as the suggested file name and as the type stored in
            // the file, which later filters loading.
            saveFileDialog.FileName = DeviceType;
            saveFileDialog.DefaultExt = ".sdc";
            saveFileDialog.Filter = "Device configuration (.sdc)|*.sdc";
            if (saveFileDialog.ShowDialog() == true)
            {
                Helper.FileConfig fileConfig = new Helper.FileConfig();
                fileConfig.deviceType = DeviceType;
                fileConfig.config = cfg;

                Helper.SaveConfig(saveFileDialog.FileName, fileConfig);
            }
        }


        /// <summary>
        /// isSet true marks pending edits; isSet false marks the device as in sync. isChangeFlag
        /// only matters for false: it schedules the delayed re-allowing of config updates.
        /// </summary>
        private void SetProgButton(bool isSet, bool isChangeFlag = true)
        {
            if (isSet)
            {
                btnProg.Background = Brushes.Red;

                // Mark as edited
                if (IsAllowChangeUpdateConfigFlag == true)
                {
                    // While OnConfig is applying config this flag is false, so changes made
                    // programmatically do not block further updates.
                    IsAllowUpdateConfig = false;
                }
                btnProg.IsEnabled = true;
            }
            else
            {
                btnProg.ClearValue(BackgroundProperty);

                // Program device config update
                if (isChangeFlag)
                {
                    // The check runs on a pool thread after 3 s. Updates are re-allowed only if no
                    // config file was loaded in the 3 s before the check; for example, a file
                    // opened 1 s before the check keeps updates blocked.
                    new TaskFactory().StartNew(() =>
                    {
                        Thread.Sleep(3000); // Pause until load config is processed                        
                        bool isNoRecentLoad = true;
                        if (loadConfigTime.HasValue)
                        {
                            // no config loaded within the last 3 seconds?
                            isNoRecentLoad = (DateTime.UtcNow - loadConfigTime.Value).TotalMilliseconds > 3000;
                        }
                        if (isNoRecentLoad)
                        {
                            AllowUpdateConfigUnlessEdited(btnProg);
                        }
                    });
                }
                btnProg.IsEnabled = true;
            }

            // programm disable if wait for phone numbers
            if (gridDcIdWait.IsVisible)
                if (!isSkipPnrs)
                    btnProg.IsEnabled = false;
        }


        private void btnPass_Click(object sender, RoutedEventArgs e)
        {
            ShowPasswordChange();
        }


        private void ProgramConfig()
        {
            // The config is built from the controls at click time and sent in one message.
            var cfg = GetControlConfig();

            OnSendData(this, cfg, false);
            
            if (!Helper.IsSupportedVersion(version))
            {
                // Special case
                Thread.Sleep(1000);
                // Builds modL("p_cmd_process", "{gfc: 1}"): the doubled braces in the format
                // string become single literal braces.
                string cmd = string.Format("modL(\"p_cmd_process\", \"{{{0}: {1}}}\")", "gfc", "1");
                // This extra command is sent 1 s later, only when IsSupportedVersion(version) is
                // false.
                OnSendCommand(cmd);
            }

            // message window
            OnLog("Device programmed!");
            // Programming counts as syncing, so the button returns to neutral and the delayed
            // check can allow updates again.
            SetProgButton(false, true);

            // Lock device
            new TaskFactory().StartNew(() =>
            {
                if (localConfig.ContainsKey("lockPassword"))
                {
                    Thread.Sleep(1000);
                    Dispatcher.Invoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate
                    {
                        LockDevice(localConfig["lockPassword"], localConfig.ContainsKey("lockFlags") ? localConfig["lockFlags"] : "");
                        return 0;
                    }, null);
                }
            });
        }


        private void btnProg_Click(object sender, RoutedEventArgs e)
        {
            // A locked device is unlocked first. The 1 s wait runs on a pool thread so the UI
            // stays responsive, and both device calls go through the dispatcher to stay on the UI
            // thread.
            if (isDeviceLocked && localConfig.ContainsKey("lockPassword"))
            {
                // Unlock device in order to program, then lock at the end
                new TaskFactory().StartNew(() =>
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate
                    {
                        UnlockDevice(localConfig["lockPassword"], false);
                        return 0;
                    }, null);
                    Thread.Sleep(1000);

                    this.Dispatcher.Invoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate
                    {
                        ProgramConfig();
                        return 0;
                    }, null);

                });
            }
            else
            {
                ProgramConfig();
            }
        }


        private void btnTestRelay1On_Click(object sender, RoutedEventArgs e)
        {
        }


        private void btnTestRelay1Off_Click(object sender, RoutedEventArgs e)
        {
        }


        private void All_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only controls with keyboard focus mark edits. Values set by OnConfigInternal or by
            // file loading therefore do not turn the button red on their own.
            if (((Control)sender).IsKeyboardFocusWithin)
            {
                SetProgButton(true);
            }
        }


        /// <summary>
        /// The password box, selection changes, check boxes and combo boxes all reuse the same
        /// focus-gated edit marking.
        /// </summary>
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


        // log
        public override void OnLog(string log)
        {
            // Messages longer than 120 chars are split into 120-char pieces, each logged on its
            // own timestamped line through recursion. For example, a 300-char message becomes
            // lines of 120, 120 and 60 chars.
            string cont = null;
            const int max_line = 120;
            if (log.Length > max_line)
            {
                cont = log.Substring(max_line);
                log = log.Substring(0, max_line);
            }

            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + ": " + log + "\r\n");

            // Limit log size not to overload UI
            int maxLogBufferSize = 50 * 1024;
            // While the user has text selected, the limit doubles so trimming happens less often.
            if (tbLog.SelectionLength > 0)
            {
                maxLogBufferSize *= 2;
            }
            if (tbLog.Text.Length > maxLogBufferSize)
            {
                int cutSize = tbLog.Text.Length - maxLogBufferSize / 5 * 4;
                string keptText = tbLog.Text.Remove(0, cutSize);
                tbLog.Clear();
                tbLog.AppendText(keptText);
            }

            // The log auto-scrolls only when nothing is selected, so the view does not jump away
            // from a selection.
            if (tbLog.SelectionLength == 0)
            {
                tbLog.ScrollToEnd();
            }

            // if cont/continuation, do a second log
            if (cont != null)
            {
                OnLog(cont);
            }
        }


        // status
        public override void OnStatus(Dictionary<string, string> status)
        {
            UpdateStatusControl(tbVersion, status, "fwv");
            UpdateStatusControl(tbDevID, status, "gid");

            // OnConfigInternal later reads numPnrs from localStatus to decide between the list and
            // the no-list layout.
            UpdateStatusControl(null, status, "numPnrs");   // number of phone numbers on the device

            // -1 means no connection state was reported, and then the data-connection text is left
            // unchanged. The state comes either as one "state;operator" value such as "2;Net" or
            // as the separate dconnp and mobOp keys.
            int dconn = -1;
            string mobileOperator = null;
            if (status.ContainsKey("dconn"))
            {
                string[] dconn_array = status["dconn"].Split(';');
                if (dconn_array.Length >= 2)
                {
                    int.TryParse(dconn_array[0], out dconn);
                    mobileOperator = dconn_array[1];

                    localStatus["dconn"] = status["dconn"];
                }
            }
            else
            {
                if (status.ContainsKey("dconnp"))
                {
                    int.TryParse(status["dconnp"], out dconn);
                }
                if (status.ContainsKey("mobOp"))
                {
                    mobileOperator = status["mobOp"];
                }
            }
            // State 1 shows a translated "connecting" text. State 2 shows the reported dtype or a
            // 2G/3G/4G label derived from the product. Any other state shows "-" followed by the
            // operator.
            if (dconn >= 0)
            {
                string connType = "-";
                string opDisplayed = "";
                if (mobileOperator != null)
                {
                    if (mobileOperator.Length > 0)
                    {
                        opDisplayed = mobileOperator;
                    }
                    localStatus["modOp"] = mobileOperator;
                }
                if (dconn == 1)
                {
                    connType = Translate.GetValue("statusDconnConnecting");
                }
                else if (dconn == 2)
                {
                    if (status.ContainsKey("dtype"))
                    {
                        connType = status["dtype"];
                    }
                    else
                    {
                        // no connection type reported, derive it from the product
						if ( Helper.isProductSingularW2G( product ) || Helper.isProductIntercom( product ) || Helper.isProductSsGSM( product ) )
						{
							connType = "2G";
						}
						else if ( Helper.isProductSingularW3G( product ) )
						{
							connType = "3G";
						}
						else if ( Helper.isProductSingularW4G( product ) )
						{
							connType = "4G";
						}
                    }
                }
                // Storing the state here lets the psig block below read it in the same call.
                localStatus["dconnp"] = dconn.ToString();
                tbDataConnection.Text = connType + " " + opDisplayed;
            }

            if (status.ContainsKey("psig"))
            {
                int rssi = 0;
                if (Int32.TryParse(status["psig"], out rssi))
                {
                    int dconn2 = 0;
                    if (localStatus.ContainsKey("dconnp"))
                        Int32.TryParse(localStatus["dconnp"], out dconn2);

                    if (dconn2 == 2)
                    {
                        // signal strength is only shown while connected
                        tbGSMSignal.Text = string.Format("{0}%", (rssi * 100) / 31);
                    }
                    else
                    {
                        // waiting for connection or disabled
                        tbGSMSignal.Text = "-";
                    }
                    localStatus["psig"] = status["psig"];
                }
            }

            UpdateStatusControl(tbWifiAP, status, "wap");

            // WiFi signal strength: map dBm to a quality percentage
            if (status.ContainsKey("wsig"))
            {
                int rssi;
                if (Int32.TryParse(status["wsig"], out rssi))
                {
                    if (rssi >= -100)
                    {
                        // Maps dBm to 1..29 and then to a percentage. For example, -60 dBm gives
                        // 20, and 20 * 100 / 29 = 68%. -51 dBm or stronger gives 100%. Down to
                        // -100 dBm the floor is 1, which shows 3%.
                        int quality = 80 + rssi;
                        if (quality < 1)
                        {
                            quality = 1;
                        }
                        if (quality > 29)
                        {
                            quality = 29;
                        }
                        quality = quality * 100 / 29;

                        tbWifiSignal.Text = string.Format("{0}% [{1} dBm]", quality, rssi);
                    }
                    else
                    {
                        // Below -100 dBm the text is 0% if an access point name is shown, and "-"
                        // otherwise.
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

            // The arrays pair r1 with the first image and text and r2 with the second. The loop
            // index plus one builds the status key.
            Image[] outImages = { imgOut1, imgOut2 };
            TextBlock[] outTexts = { tbOut1, tbOut2 };
            for (int i = 0; i < outImages.Length; ++i)
            {
                string name = string.Format("r{0}", i + 1);
                if (status.ContainsKey(name))
                {
                    int val;
                    if (Int32.TryParse(status[name], out val))
                    {
                        Helper.SetImageFromResource(outImages[i], val != 0 ? "io_led_active.png" : "io_led_inactive.png");
                        outTexts[i].Foreground = val != 0 ? Brushes.Black : Brushes.White;
                        outTexts[i].SetBinding(ToolTipProperty, Translate.GetBindingValue(val != 0 ? "statusACTIVE" : "statusINACTIVE"));
                        localStatus[name] = status[name];
                    }
                }
            }

            if (status.ContainsKey("batt"))
            {
                tbVoltage.Text = string.Format("{0}V", status["batt"]);
                localStatus["batt"] = status["batt"];
            }
            // Poll waits for this flag, together with IsConfigReceived, before applying a rapid
            // config file.
            IsStatusReceived = true;
        }


        private void CheckAddButton()
        {
            // At the cap the add button is disabled and the warning becomes visible; below it the
            // warning is collapsed.
            btnGateControlAddNew.IsEnabled = GateControlList.Count < this.maxPhoneNumbers;
            spAddWarning.Visibility = GateControlList.Count < this.maxPhoneNumbers ? Visibility.Collapsed : Visibility.Visible;
        }


        private void OnConfigInternal( Dictionary<string, string> config )
        {
            //Dialin Control
            UpdateConfigControl(tbPINCode, config, "pin");
            UpdateConfigControl(tbGPRSAPN, config, "apn");
            UpdateConfigControl(tbAPNUser, config, "apnun");
            UpdateConfigControl(tbAPNPass, config, "apnpw");
            UpdateConfigControl(tbSMS, config, "smsFwdNr");

            // These keys have no control here and are passed with a null control and false.
            UpdateConfigControl(null, config, "mobOpName", false);
            UpdateConfigControl(null, config, "mobOpTech", false);
            UpdateConfigControl(null, config, "mobModeSel", false);

            UpdateConfigControl(cbRfIdPermissionMode, config, "wiegandPM", true);
            UpdateConfigControl(cbRfIdFormat, config, "wiegandFmt", true);

            UpdateConfigControl(null, config, "tmmx1", false);
            UpdateConfigControl(null, config, "tmmx2", false);
            UpdateConfigControl(null, config, "tmmx3", false);
            UpdateConfigControl(null, config, "tmmx4", false);
            UpdateConfigControl(null, config, "o1st", false);
            UpdateConfigControl(null, config, "o2st", false);

            //Mqtt
            if (IsMqttSupport)
            {
            }

            //Gate Control
            UpdateConfigControl(cbCtrlAllEN, config, "ctrlAllEN");

            if (config.ContainsKey("pnrs"))
            {
                string list = config["pnrs"];
                {
                    // The list is rebuilt only when "pnrs" differs from the cached value. Repeated
                    // identical configs therefore keep row selections and unsent row edits.
                    if (!localConfig.ContainsKey("pnrs") || !config["pnrs"].Equals(localConfig["pnrs"]))
                    {
                        // rebuild the list from the received entries
                        GateControlList.Clear();

                        string[] entries = list.Split(';');
                        foreach (string entry in entries)
                        {
                            string[] elems = entry.Split(',');
                            // An entry needs at least three fields with a numeric third field; any
                            // other entry, including the empty one from an empty "pnrs", is
                            // skipped.
                            if (elems.Length >= 3)
                            {
                                int timeAndRelays;
                                if (Int32.TryParse(elems[2], out timeAndRelays))
                                {
                                    if (GateControlList.Count < this.maxPhoneNumbers)
                                    {
                                        string nameDecoded = "";
                                        try {
                                            // A name that is not valid Base64 becomes empty
                                            // instead of dropping the entry.
                                            nameDecoded = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(elems[1]));
                                        }
                                        catch (Exception) {}

                                        // For example, "0123,QWI=,83,77" becomes phone 0123, name
                                        // "Ab", time 5, both relays and RFID 77. Entries past the
                                        // cap are dropped.
                                        GateControlList.Add(new GateControlDesc()
                                        {
                                            PhoneNumber = DecodeString(elems[0]),
                                            Name = nameDecoded,
                                            Time = (timeAndRelays >> 4) & 0x0f,
                                            IsRelay1 = (timeAndRelays & 0x01) != 0,
                                            IsRelay2 = (timeAndRelays & 0x02) != 0,
                                            RfId = elems.Length > 3 ? elems[3] : ""
                                        });
                                    }
                                }
                            }
                        }
                        CheckAddButton();

                        // Caching the raw string makes it the comparison base for later configs
                        // and lets GetControlConfig send "pnrs" again.
                        localConfig["pnrs"] = list;
                    }
                }
            }

            // close the wait grid once the number of phone numbers is known
            if (localStatus.ContainsKey("numPnrs"))
            {
                // -1 stops any pending phone-number read trigger unless it is set to 1 below.
                PhoneNumberUpdateState = -1;
                if (!isSkipPnrs && gridDcIdWait.IsVisible)
                {
                    int numPnrs;
                    if (Int32.TryParse(localStatus["numPnrs"], out numPnrs))
                    {
                        // too many phone numbers to list: show the no-list layout
                        if (numPnrs > maxPhoneNumbers)
                        {
                            gridDcIdWait.Visibility = System.Windows.Visibility.Hidden;
                            gridDcIdNoList.Visibility = System.Windows.Visibility.Visible;
                            gridDcIdList.Visibility = System.Windows.Visibility.Hidden;

                            // skip phone number loop trigger
                            isSkipPnrs = true;
                            SetProgButton(false, false);
                        }
                        else if (!localConfig.ContainsKey("pnrs"))
                        {
                            // The count fits but no list has arrived yet, so state 1 asks for the
                            // phone-number list to be read.
                            PhoneNumberUpdateState = 1; //Trigger read for Phone number list                                                          
                        }
                    }
                }
            }

            // phone number list received while still waiting: show the list
            if (localConfig.ContainsKey("pnrs") && gridDcIdWait.IsVisible)
            {
                PhoneNumberUpdateState = -1;
                gridDcIdWait.Visibility = System.Windows.Visibility.Hidden;
                gridDcIdNoList.Visibility = System.Windows.Visibility.Hidden;
                gridDcIdList.Visibility = System.Windows.Visibility.Visible;
                // The list is complete, so the program button is enabled without scheduling the
                // delayed update check.
                SetProgButton( false, false );
            }
        }


        // config
        public override void OnConfig(Dictionary<string, string> config)
        {
            // Incoming config is ignored while the user has unsent edits, so device pushes cannot
            // overwrite them.
            if (IsAllowUpdateConfig)
            {
                // The flag is off while applying, so any SetProgButton(true) reached on the way
                // leaves IsAllowUpdateConfig as it is.
                IsAllowChangeUpdateConfigFlag = false;
                
                OnConfigInternal( config );

                IsAllowChangeUpdateConfigFlag = true;
                IsConfigReceived = true;
            }
        }


        // poll, apply a rapid config file once status and config are received
        public override void Poll()
        {
            // Runs at most once, after both the first status and the first config have been
            // applied, because IsLoadConfigHandled is then set.
            if (IsStatusReceived && IsConfigReceived)
            {
                if (!IsLoadConfigHandled)
                {
                    // In rapid config mode, the file last opened is reloaded for this device and
                    // marked as pending edits. The user still has to press program.
                    if (Helper.isRapidConfig && Helper.lastLoadedConfigFilename != null)
                    {
                        // Handle configs (programm via json)
                        Dispatcher.Invoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate
                        {
							// This load filters with isNameWxG, unlike the isNameDM300 filter used
							// by btnOpen_Click.
							Func<string, bool> filterFunc = deviceType => { return Helper.isNameWxG( deviceType ); };
                            var pcfg = LoadConfig(Helper.lastLoadedConfigFilename, filterFunc);
                            if (pcfg != null)
                            {
                                // Applying goes through a task and a second dispatcher call, so it
                                // runs after the current dispatcher call returns.
                                new TaskFactory().StartNew(state =>
                                {
                                    var loadedConfig = (Dictionary<string, string>)state;
                                    Dispatcher.Invoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate
                                    {
                                        OnConfigInternal(loadedConfig);
                                        SetProgButton(true, true);
                                        return 0;
                                    }, null);
                                }, pcfg);
                            }
                            return 0;
                        }, null);
                    }

                    IsLoadConfigHandled = true;
                }
            }
        }


        private void btnWifiSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WifiSetupWindow.WifiConfig cfg = new WifiSetupWindow.WifiConfig();
            wifiSetupDialog = new WifiSetupWindow(cfg);
            // Messages the dialog sends itself, such as scan requests, go straight to the device.
            wifiSetupDialog.SendDataEvent += (Dictionary<string, string> sendCfg, bool isUDP) => OnSendData(this, sendCfg, isUDP);

            if (wifiSetupDialog.ShowDialog() == true)
            {
                Dictionary<string, string> setCfg = new Dictionary<string, string>();
                // The dialog's zero-based slot becomes a one-based key suffix: Idx 0 writes ap1
                // and pw1, plus mac1 when a MAC is given.
                setCfg[string.Format("ap{0}", cfg.Idx + 1)] = cfg.AccessPoint;
                setCfg[string.Format("pw{0}", cfg.Idx + 1)] = cfg.Password;
                if (cfg.Mac != null)
                {
                    setCfg[string.Format("mac{0}", cfg.Idx + 1)] = cfg.Mac;
                }

                OnSendData(this, setCfg, false);
            }

            // Clearing the field after the dialog closes makes later scan results and start-time
            // queries return nothing.
            wifiSetupDialog = null;
        }


        private void btnFwUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FwUpdateSetupWindow.UpdateConfig cfg = new FwUpdateSetupWindow.UpdateConfig();
            var dialog = new FwUpdateSetupWindow(cfg);

            if (dialog.ShowDialog() == true)
            {
                // The current product and version are passed along with the chosen update type and
                // file.
                OnFirmwareUpdateRequest(product, version, cfg.UpdateType, cfg.Filename);
            }
        }


        public override DateTime? GetWifiScanStartTime()
        {
            // Null means no WiFi dialog is open.
            DateTime? startTime = null;
            if (wifiSetupDialog != null)
            {
                startTime = wifiSetupDialog.GetWifiScanStartTime();
            }
            return startTime;
        }


        public override void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult)
        {
            if (wifiSetupDialog != null)
            {
                wifiSetupDialog.ReportWifiScanResult(scanResult);
            }
        }


        // enable AT log
        private void StartAtLog()
        {
            OnLog("Enable AT log");

            //Enable AT log
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            // "0" alone enables the AT log; the pause, continue and pwrkey buttons send "0"
            // followed by ';' and an action.
            cfg["cmd_ate"] = "0"; //AT log enable            
            OnSendData(this, cfg, false);

            if (Helper.IsSupportedVersion(version, "v1.16.306"))
            {
                // The AT command block is shown only on firmware v1.16.306 and later.
                gridAtBlock.Visibility = Visibility.Visible;
            }
        }


        public ICommand StartAtLogCommand
        {
            get
            {
                if (startAtLogCommand == null)
                {
                    startAtLogCommand = new Helper.SimpleDelegateCommand((x) => StartAtLog());
                }
                return startAtLogCommand;
            }
        }


        private void EnablePhoneSetup()
        {
            // Recomputed each time the command runs, so the button can also be collapsed again if
            // the password check or the version no longer passes.
            btnDataConnection.Visibility = isDevicePasswordOK && Helper.IsSupportedVersion(version, "v1.15.284") ? Visibility.Visible : Visibility.Collapsed;
        }


        // show the data connection setup
        public ICommand EnablePhoneSetupCommand
        {
            get
            {
                if (enablePhoneSetupCommand == null)
                {
                    enablePhoneSetupCommand = new Helper.SimpleDelegateCommand((x) => EnablePhoneSetup());
                }
                return enablePhoneSetupCommand;
            }
        }


        // MQTT config enable
        private void EnableMqtt()
        {
            // Applies only once and only on firmware v2.0.500 and later. After that, GetViewHeight
            // does not account for the extra row.
            if (!IsMqttSupport && Helper.IsSupportedVersion(version, "v2.0.500"))
            {
                IsMqttSupport = true;

                // resize window with the additional mqtt config row 
                FrameworkElement fe = this;
                // The window sits three Parent levels above this view (DevViewContainer, its Grid,
                // the window). A different nesting would resize the wrong element or fail the cast.
                for (int i = 0; i < 3; ++i)
                {
                    fe = (FrameworkElement)fe.Parent;
                }

                fe.Height += 25;
            }
        }


        public ICommand EnableMqttCommand
        {
            get
            {
                if(enableMqttCommand == null)
                {
                    enableMqttCommand = new Helper.SimpleDelegateCommand((x) => EnableMqtt());
                }
                return enableMqttCommand;
            }
        }


        private void btnDataConnection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPhoneConfig();
        }

		
        private void btnQR_Click(object sender, RoutedEventArgs e)
        {
            // The QR code window receives the shown device ID and the OEM code.
            new QrCodeWindow(tbDevID.Text, oemCode).ShowDialog();
        }


        private void tbAT_GotFocus(object sender, RoutedEventArgs e)
        {
            tbAtHint.Visibility = Visibility.Hidden;
        }


        #region PHONE COMMANDS
        private void btnPhonePause_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Pause AT commands");

            // pause AT command processing
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["cmd_ate"] = "0;pause";
            OnSendData(this, cfg, false);
        }

        private void btnPhoneContinue_Click(object sender, RoutedEventArgs e)
        {
            OnLog("Continue AT commands");
            // resume AT command processing
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["cmd_ate"] = "0;cont";

            OnSendData(this, cfg, false);
        }

        private void btnPhonePwrKey_Click(object sender, RoutedEventArgs e)
        {
            OnLog("PWRKEY impulse (3 seconds)");
            // PWRKEY impulse of the modem
            Dictionary<string, string> cfg = new Dictionary<string, string>();
            cfg["cmd_ate"] = "0;pwrkey";

            OnSendData(this, cfg, false);
        }
        #endregion

        private void StartAt()
        {
            // An empty box sends nothing.
            string cmd = tbAT.Text;
            if (cmd.Length > 0)
            {
                OnLog("Send AT: " + cmd);

                // Send AT command
                Dictionary<string, string> cfg = new Dictionary<string, string>();
                // Percent escapes typed in the box are unescaped before sending, so "%0D" reaches
                // the device as a carriage return.
                cfg["cmd_cat"] = Uri.UnescapeDataString(cmd);
                OnSendData(this, cfg, false);
            }
        }


        public ICommand StartAtCommand
        {
            get
            {
                if (startAtCommand == null)
                {
                    startAtCommand = new Helper.SimpleDelegateCommand((x) => StartAt());
                }
                return startAtCommand;
            }
        }


        private void btnPriority_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowPriorityConfig( false );
        }


        private void AutoOpenSettings(int idx)
        {
            // idx 1 and 2 map to the keys autoOpen1 and autoOpen2. A missing key opens the editor
            // with an empty string.
            string name = string.Format("autoOpen{0}", idx);

            TimeMatrixWindow.TimeMatrixConfig cfg = new TimeMatrixWindow.TimeMatrixConfig();
            cfg.Times = localConfig.ContainsKey(name) ? localConfig[name] : string.Empty;

            var dialog = new TimeMatrixWindow( cfg );

            if (dialog.ShowDialog() == true)
            {
                // The key is updated locally and sent on its own right away, without going through
                // the program button.
                localConfig[name] = cfg.Times;
                Dictionary<string, string> setCfg = new Dictionary<string, string>();
                setCfg[name] = localConfig[name];

                OnSendData(this, setCfg, false);
            }
        }


        private void btnAutoOpenSettings1_Click(object sender, RoutedEventArgs e)
        {
            AutoOpenSettings(1);
        }


        private void btnAutoOpenSettings2_Click(object sender, RoutedEventArgs e)
        {
            AutoOpenSettings(2);
        }


        private void BtnGateControlAddNew_Click(object sender, RoutedEventArgs e)
        {
            // Add new item in GC list
            if (GateControlList.Count < this.maxPhoneNumbers)
            {
                // New rows default to both relays on, time 0 and empty text, and count as an edit.
                GateControlList.Add(new GateControlDesc()
                {
                    Name = "",
                    PhoneNumber = "",
                    IsRelay1 = true,
                    IsRelay2 = true,
                    RfId = ""
                });

                SetProgButton( true, true );
            }

            CheckAddButton();
        }


        private void BtnGateControlDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // Delete selected items if any
            bool removed = true;
            // Removes the first selected row on each pass until no selected row is left. Rows are
            // never removed while the collection is being enumerated.
            while (removed)
            {
                removed = false;

                var remove_item = GateControlList.FirstOrDefault(x => x.IsSelected);
                if (remove_item != null)
                {
                    GateControlList.Remove(remove_item);
                    removed = true;
                }
            }
            // After deleting, the selection is cleared, the delete button is updated, the change
            // is marked as an edit and the add button is re-enabled if the list is below the cap
            // again.
            listGC.SelectedIndex = -1;
            CheckChecked();
            SetProgButton( true, true );
            CheckAddButton();
        }


        private void CheckChecked()
        {
            // Enabled only while at least one row is checked.
            btnGateControlDeleteSelected.IsEnabled = GateControlList.FirstOrDefault(x => x.IsSelected) != null;
        }



        private void CbSelected_Checked(object sender, RoutedEventArgs e)
        {
            CheckChecked();
        }


        // restrict special characters
        private bool IsTextAllowed(string text)
        {
            // Blocks typed chars 0x00..0x1F, ',' and ';'. It filters typed input only, not pasted
            // text.
            Regex regex = new Regex(@"[\x00-\x1F,;]+"); // disallow control characters, ',' and ';'
            return !regex.IsMatch(text);
        }


        // restrict to numbers and '+'
        private bool IsPhoneNumberAllowed(string text)
        {
            // Any char other than a digit or '+' rejects the whole input.
            Regex regex = new Regex("[^0-9\\+]+");
            return !regex.IsMatch(text);
        }


        // restrict numbers only
        private bool IsNumberAllowed(string text)
        {
            // Any char other than a digit rejects the whole input.
            Regex regex = new Regex("[^0-9]+");
            return !regex.IsMatch(text);
        }


        private void TbGateControlName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true drops the typed text before the text box inserts it.
            e.Handled = !IsTextAllowed(e.Text);
        }


        private void TbGateControlPhoneNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsPhoneNumberAllowed(e.Text);
        }


        // Disable space key in textBox
        private void TbGateControlPhoneNumber_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A WPF TextBox does not raise PreviewTextInput for the space key, so space has to be
            // blocked here instead.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }


        private void CbRelay1_Checked(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }


        private void CbRelay2_Checked(object sender, RoutedEventArgs e)
        {
            All_TextChanged(sender, null);
        }


        private void UserTimeSettings(int idx)
        {
            // idx 1..4 map to tmmx1..tmmx4, which OnConfigInternal also reads. A saved edit
            // updates the local key and sends only that key at once.
            string name = string.Format("tmmx{0}", idx);

            TimeMatrixWindow.TimeMatrixConfig cfg = new TimeMatrixWindow.TimeMatrixConfig();
            cfg.Times = localConfig.ContainsKey(name) ? localConfig[name] : string.Empty;

            var dialog = new TimeMatrixWindow(cfg);
            if (dialog.ShowDialog() == true)
            {
                localConfig[name] = cfg.Times;
                Dictionary<string, string> setCfg = new Dictionary<string, string>();
                setCfg[name] = localConfig[name];

                OnSendData(this, setCfg, false);
            }
        }


        private void btnDmUserTime1_Click(object sender, RoutedEventArgs e)
        {
            UserTimeSettings(1);
        }


        private void btnDmUserTime2_Click(object sender, RoutedEventArgs e)
        {
            UserTimeSettings(2);
        }


        private void btnDmUserTime3_Click(object sender, RoutedEventArgs e)
        {
            UserTimeSettings(3);
        }


        private void btnDmUserTime4_Click(object sender, RoutedEventArgs e)
        {
            UserTimeSettings(4);
        }


        private void tbGateControlTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            All_TextChanged(sender, null);
        }


        private void btnAldebexCom_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's caption through the shell, so the caption must be a target the
            // shell can open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo() { FileName = btnAldebexCom.Content.ToString(), UseShellExecute = true });
        }


        private void btnOutputSetup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window is set up for 2 outputs, with "1s" as the default output setting.
            ShowOutputSetupWindow(2, "1s");  // number of outputs, default output setting
        }


        private void cbRfIdPermissionMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            All_TextChanged(sender, null);
        }


        private void tbGateControlRfId_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // RFID text follows the phone-number rule: digits and '+' only.
            e.Handled = !IsPhoneNumberAllowed(e.Text);
        }


        // Disable space key in textBox
        private void tbGateControlRfId_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }


        private void cbCtrlAllEN_Checked(object sender, RoutedEventArgs e)
        {
            // While "control all" is checked, the per-number list is disabled; the checked and
            // unchecked handlers apply the same rule.
            gridDcIdList.IsEnabled = !(cbCtrlAllEN.IsChecked ?? false);
            All_TextChanged(sender, null);
        }


        private void cbCtrlAllEN_Unchecked(object sender, RoutedEventArgs e)
        {
            gridDcIdList.IsEnabled = !(cbCtrlAllEN.IsChecked ?? false);
            All_TextChanged(sender, null);
        }

        private void cbRfIdFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            All_TextChanged(sender, null);
        }
    }
}
