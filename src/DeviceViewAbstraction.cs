using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace CalvaVan
{
    /// <summary>
    /// Base of every device view. MainWindow feeds it status, config and log lines and sends what it
    /// raises; the views fill their controls through the UpdateConfig/UpdateStatus methods and open
    /// the shared setup dialogs through the Show methods.
    /// </summary>
    public abstract class DeviceViewAbstraction : UserControl, INotifyPropertyChanged
    {
        public delegate void ChangeLanguageEventHandler(string langId);
        public delegate bool SendDataEventHandler(DeviceViewAbstraction sender, Dictionary<string, string> data, bool isUDP);
        public delegate bool SendCommandEventHandler(string cmd);
        public delegate void FirmwareUpdateRequestEventHandler(string product, string version, FwUpdateSetupWindow.UpdateType updateType, string filename);

        public event ChangeLanguageEventHandler ChangeLanguageEvent;
        public event SendDataEventHandler SendDataEvent;
        public event SendCommandEventHandler SendCommandEvent;
        public event FirmwareUpdateRequestEventHandler FirmwareUpdateRequestEvent;
        public event PropertyChangedEventHandler PropertyChanged;

        public abstract double GetViewWidth();
        public abstract double GetViewHeight();
        public abstract void OnLog(string log);
        public abstract void OnStatus(Dictionary<string, string> status);
        public abstract void OnConfig(Dictionary<string, string> config);
        public abstract void Poll();
        public abstract DateTime? GetWifiScanStartTime();
        public abstract void ReportWifiScanResult(List<WifiSetupWindow.ScanResult> scanResult);

        protected string product;
        protected string version;
        protected int oemCode;
        protected Dictionary<string, string> localStatus = new Dictionary<string, string>();
        protected Dictionary<string, string> localConfig = new Dictionary<string, string>();
        protected bool isDevicePasswordOK = !Helper.isSupportsPassword;
        protected bool isDeviceLocked;
        protected DateTime? loadConfigTime;
        protected Image _logoImage;
        protected TextBlock _tbType;

        public int HwCode { get; set; }
        public int OemCode { get => oemCode; set => oemCode = value; }
        public int BindSimFlags { get; set; }
        public string Product { get => product; set => product = value; }
        public string Version { get => version; set => version = value; }
        public string DevicePassword { get; set; }
        public bool IsDevicePasswordSet { get; set; }
        public bool IsForceUpdateConfigIfConfigChanged { get; set; }
        public bool IsAllowUpdateConfig { get; set; } = true;
        public int PhoneNumberUpdateState { get; set; } = -1;

        protected bool IsAllowChangeUpdateConfigFlag { get; set; } = true;
        protected bool IsAllowLockButtonEnable { get; set; } = true;
        protected bool IsMqttSupport { get; set; }
        protected bool IsStatusReceived { get; set; }
        protected bool IsConfigReceived { get; set; }
        protected bool IsLoadConfigHandled { get; set; }

        /// <summary>
        /// The product name: the default file name of a saved config and the device type stored in it.
        /// </summary>
        protected string DeviceType => product;

        protected bool OnSendData(DeviceViewAbstraction sender, Dictionary<string, string> data, bool isUDP = false)
        {
            return SendDataEvent?.Invoke(sender, data, isUDP) ?? false;
        }

        protected bool OnSendCommand(string cmd)
        {
            return SendCommandEvent?.Invoke(cmd) ?? false;
        }

        protected void OnChangeLanguage(string langId)
        {
            ChangeLanguageEvent?.Invoke(langId);
        }

        protected void OnFirmwareUpdateRequest(string product, string version, FwUpdateSetupWindow.UpdateType updateType, string filename)
        {
            FirmwareUpdateRequestEvent?.Invoke(product, version, updateType, filename);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The end of SetProgButton's 3 s wait after programming: allows device config again, on
        /// the UI thread, unless an edit made during the wait has marked the Program button red.
        /// </summary>
        protected void AllowUpdateConfigUnlessEdited(Control progButton)
        {
            Dispatcher.Invoke(() =>
            {
                if (progButton.Background != System.Windows.Media.Brushes.Red)
                {
                    IsAllowUpdateConfig = true;
                    IsAllowChangeUpdateConfigFlag = true;
                }
            });
        }

        /// <summary>
        /// Shows the product name and, when the build carries one, the OEM logo.
        /// </summary>
        protected void FixOEM()
        {
            if (_tbType != null)
            {
                _tbType.Text = product;
            }
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("oem.logo.png"))
            {
                if (stream != null && _logoImage != null)
                {
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    _logoImage.Source = image;
                }
            }
        }

        /// <summary>
        /// Writes the control's value into config[key]. A combo gives its selected text, its index when
        /// isConfigUsesIndex is true (-1 when nothing is selected), or the entry of checkLimits or values
        /// at its index; otherwise a combo with nothing selected writes nothing. A check box gives "1" or "0".
        /// </summary>
        protected void UpdateConfigLocal(FrameworkElement control, Dictionary<string, string> config, string key, bool isConfigUsesIndex = false, int[] checkLimits = null, string[] values = null)
        {
            string value = null;
            switch (control)
            {
                case TextBox textBox:
                    value = textBox.Text;
                    break;
                case PasswordBox passwordBox:
                    value = passwordBox.Password;
                    break;
                case CheckBox checkBox:
                    value = checkBox.IsChecked == true ? "1" : "0";
                    break;
                case IntegerUpDown integerUpDown:
                    value = (integerUpDown.Value ?? 0).ToString();
                    break;
                case DecimalUpDown decimalUpDown:
                    value = (decimalUpDown.Value ?? 0).ToString();
                    break;
                case ComboBox comboBox:
                    var table = ComboTable(comboBox, checkLimits, values);
                    int index = comboBox.SelectedIndex;
                    if (index < 0 && !isConfigUsesIndex)
                    {
                        break;
                    }
                    if (isConfigUsesIndex)
                    {
                        value = index.ToString();
                    }
                    else if (table != null)
                    {
                        value = index < table.Length ? table[index] : null;
                    }
                    else
                    {
                        value = ItemText(comboBox.SelectedItem);
                    }
                    break;
            }
            if (value != null)
            {
                config[key] = value;
            }
        }

        /// <summary>
        /// Shows config[key] in the control and keeps it in localConfig; a null control keeps it in
        /// localConfig only. A missing key changes nothing.
        /// </summary>
        protected void UpdateConfigControl(FrameworkElement control, Dictionary<string, string> config, string key, bool isConfigUsesIndex = false, int[] checkLimits = null, string[] values = null)
        {
            if (!config.ContainsKey(key))
            {
                return;
            }
            string value = config[key];
            localConfig[key] = value;
            switch (control)
            {
                case TextBox textBox:
                    textBox.Text = value;
                    break;
                case PasswordBox passwordBox:
                    passwordBox.Password = value;
                    break;
                case CheckBox checkBox:
                    checkBox.IsChecked = int.TryParse(value, out int flag) && flag != 0;
                    break;
                case IntegerUpDown integerUpDown:
                    if (int.TryParse(value, out int integer))
                    {
                        integerUpDown.Value = integer;
                    }
                    break;
                case DecimalUpDown decimalUpDown:
                    if (decimal.TryParse(value, out decimal number))
                    {
                        decimalUpDown.Value = number;
                    }
                    break;
                case TextBlock textBlock:
                    textBlock.Text = value;
                    break;
                case ComboBox comboBox:
                    var table = ComboTable(comboBox, checkLimits, values);
                    if (isConfigUsesIndex)
                    {
                        if (int.TryParse(value, out int index))
                        {
                            comboBox.SelectedIndex = index;
                        }
                    }
                    else if (table != null)
                    {
                        comboBox.SelectedIndex = Array.IndexOf(table, value);
                    }
                    else
                    {
                        comboBox.SelectedItem = comboBox.Items.Cast<object>().FirstOrDefault(item => ItemText(item) == value);
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows status[key] in the control and keeps it in localStatus. A missing key changes nothing.
        /// </summary>
        protected void UpdateStatusControl(FrameworkElement control, Dictionary<string, string> status, string key)
        {
            if (!status.ContainsKey(key))
            {
                return;
            }
            localStatus[key] = status[key];
            if (control is TextBlock textBlock)
            {
                textBlock.Text = status[key];
            }
            else if (control is TextBox textBox)
            {
                textBox.Text = status[key];
            }
        }

        /// <summary>
        /// The config values a combo's items stand for (limits as numbers), or null when the combo is
        /// read by text or index. An empty combo is filled with one item per value.
        /// </summary>
        private static string[] ComboTable(ComboBox comboBox, int[] checkLimits, string[] values)
        {
            var table = values ?? checkLimits?.Select(limit => limit.ToString()).ToArray();
            if (table != null && comboBox.Items.Count == 0)
            {
                foreach (var text in table)
                {
                    comboBox.Items.Add(text);
                }
            }
            return table;
        }

        private static string ItemText(object item)
        {
            return item is ContentControl contentControl ? contentControl.Content?.ToString() : item?.ToString();
        }

        /// <summary>
        /// The config of a saved file, or null when the file is unreadable or isDeviceTypeOk refuses
        /// its device type.
        /// </summary>
        protected Dictionary<string, string> LoadConfig(string filename, Func<string, bool> isDeviceTypeOk)
        {
            return DeviceSetups.LoadConfig(filename, isDeviceTypeOk);
        }

        /// <summary>
        /// Sends a setup and keeps its config keys in localConfig, so the dialogs reopen with what
        /// was saved before the device reports it back.
        /// </summary>
        private bool SendSetup(Dictionary<string, string> setup)
        {
            if (setup.Count == 0)
            {
                return false;
            }
            foreach (var item in setup.Where(item => !item.Key.StartsWith("cmd_")).ToList())
            {
                localConfig[item.Key] = item.Value;
            }
            return OnSendData(this, setup);
        }

        /// <summary>
        /// -forcefactoryreset makes the reset a forced one.
        /// </summary>
        protected void FactoryReset()
        {
            SendSetup(DeviceSetups.FactoryReset(Helper.isForceFactoryReset));
        }

        protected void LockDevice(string password, string flags)
        {
            SendSetup(DeviceSetups.Lock(password, flags));
        }

        /// <summary>
        /// A temporary unlock (for programming, or -unlock) keeps the lock settings; a permanent one,
        /// from the lock dialog, clears them.
        /// </summary>
        protected void UnlockDevice(string password, bool isPermanent = false)
        {
            SendSetup(DeviceSetups.Unlock(password, isPermanent));
        }

        private string LocalConfigValue(string key, string defaultValue = "")
        {
            return localConfig.ContainsKey(key) ? localConfig[key] : defaultValue;
        }

        private int LocalConfigNumber(string key)
        {
            int.TryParse(LocalConfigValue(key), out int number);
            return number;
        }

        /// <summary>
        /// The old password is sent as the setup's dpwd; afterwards the view uses the new one.
        /// </summary>
        protected void ShowPasswordChange()
        {
            var config = new PasswordChangeWindow.PasswordConfig();
            if (new PasswordChangeWindow(config) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            {
                DevicePassword = config.OldPassword;
                SendSetup(DeviceSetups.PasswordChange(config.NewPassword));
                DevicePassword = config.NewPassword;
                IsDevicePasswordSet = true;
            }
        }

        protected void ShowPhoneConfig()
        {
            var config = new PhoneSetupWindow.PhoneConfig
            {
                MobileOperatorName = LocalConfigValue("mobOpName"),
                MobileOperatorTech = LocalConfigValue("mobOpTech"),
                MobileModeSelect = LocalConfigValue("mobModeSel")
            };
            if (new PhoneSetupWindow(config) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            {
                SendSetup(DeviceSetups.Phone(config.DiscoveryIndex, config.MobileOperatorName, config.MobileOperatorTech, config.MobileModeSelect));
            }
        }

        /// <summary>
        /// The mobile-only dialog edits only the server channel.
        /// </summary>
        protected void ShowPriorityConfig(bool isMobileOnly = true)
        {
            var config = new PrioritySetupWindow.Config { ServerChannel = LocalConfigNumber("pw_ch"), SiaChannel = LocalConfigNumber("sia_ch") };
            if (new PrioritySetupWindow(config, isMobileOnly) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            {
                SendSetup(DeviceSetups.Priority(config.ServerChannel, isMobileOnly ? (int?)null : config.SiaChannel));
            }
        }

        protected void ShowPriorityConfig2(bool isEthernet, bool isWifi, bool isMobile)
        {
            var config = new PrioritySetupWindow2.Config { PwCh = LocalConfigNumber("pw_ch"), SiaCh = LocalConfigNumber("sia_ch") };
            if (new PrioritySetupWindow2(config, isEthernet, isWifi, isMobile) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            {
                SendSetup(DeviceSetups.Priority(config.PwCh, config.SiaCh));
            }
        }

        /// <summary>
        /// defaultSetting is the setting of an output the device has not reported: "SW" for on/off, or a
        /// pulse time such as "1s".
        /// </summary>
        protected void ShowOutputSetupWindow(int numOutputs, string defaultSetting)
        {
            var config = new OutputSetupWindow.OutputSetupConfig
            {
                NumRelays = numOutputs,
                OutputSetting1 = LocalConfigValue("o1st", defaultSetting),
                OutputSetting2 = LocalConfigValue("o2st", defaultSetting),
                OutputSetting3 = LocalConfigValue("o3st", defaultSetting),
                OutputSetting4 = LocalConfigValue("o4st", defaultSetting)
            };
            if (new OutputSetupWindow(config) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            {
                SendSetup(DeviceSetups.Outputs(numOutputs, config.OutputSetting1, config.OutputSetting2, config.OutputSetting3, config.OutputSetting4));
            }
        }

        /// <summary>
        /// Asks for the lock password (and flags) and locks the device, or for the password and
        /// unlocks it for good.
        /// </summary>
        protected void ShowLockConfig(bool isLock)
        {
            var config = new LockSetupWindow.Config { Flags = LocalConfigValue("lockFlags") };
            if (new LockSetupWindow(config, isLock) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            {
                if (isLock)
                {
                    LockDevice(config.Password, config.Flags);
                }
                else
                {
                    UnlockDevice(config.Password, true);
                }
            }
        }
    }
}
