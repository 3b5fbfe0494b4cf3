using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVan
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Besides being the default product name, this constant forms the last part of the
        /// registry path below.
        /// </summary>
        internal const string ProductName = "CalvaVan";
        /// <summary>
        /// Key under HKEY_CURRENT_USER that holds the "Lng" and "COM" string values. The update
        /// check also receives it.
        /// </summary>
        internal const string SettingsPath = @"SOFTWARE\ZENVAREX\" + ProductName;

        public MainWindow()
        {
            // Must run before FixOEM, which assigns logoImage.Source and the window Icon, and
            // those only exist once the XAML is loaded.
            InitializeComponent();
            FixOEM();
        }

        #region Window event handlers
        /// <summary>
        /// Startup order matters: the language is applied and the switches are parsed before any
        /// worker starts, so Helper.isRapidConfig and the unlock/reset flags are already set when
        /// the port refresher and serial loop first look at them.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string[] lngIds = C.GetLanguageIds();

            String lang = null;
            String preferredComPort = null;
            // OpenSubKey returns null when the key does not exist yet, for example on first run,
            // so both values then stay null and the defaults below apply.
            var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SettingsPath);
            if (regKey != null)
            {
                try
                {
                    // The "as string" cast gives null when the stored value is not a string, and
                    // any read error is swallowed, so a bad value falls back the same way a
                    // missing one does.
                    lang = regKey.GetValue("Lng") as string;
                }
                catch { }
                try
                {
                    preferredComPort = regKey.GetValue("COM") as string;
                }
                catch { }
                regKey.Close();
            }

            if (lang == null)
            {
                // Fallback is the two-letter code of the current culture, for example "de" on a
                // German system.
                lang = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            }

            // SetLanguage runs only when the saved or culture-derived code matches one of the
            // known ids. It also writes that code back to the registry, so a culture-derived match
            // becomes the saved language.
            foreach (string v in lngIds)
            {
                if (lang.Equals(v))
                {
                    SetLanguage(v);
                }
            }

            var args = Environment.GetCommandLineArgs();
            // Starts at index 1 because Environment.GetCommandLineArgs puts the program path at
            // index 0.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].Equals("-rapidconfig"))
                {
                    Helper.isRapidConfig = true;
                }
                if (args[i].Equals("-factoryreset"))
                {
                    Helper.isFactoryReset = true;
                }
                // The forced variant sets both flags, so any code checking only isFactoryReset
                // still sees a reset request.
                if (args[i].Equals("-forcefactoryreset"))
                {
                    Helper.isFactoryReset = true;
                    Helper.isForceFactoryReset = true;
                }
                // -unlock takes the next argument as the password. The ++i skips that argument so
                // it is not tested as a switch itself, and a trailing -unlock with no value is
                // ignored.
                if (args[i].Equals("-unlock") && i + 1 < args.Length)
                {
                    Helper.unlockPassword = args[++i];
                }
            }

            // Passes the registry port so RefreshPorts selects it first when it is present.
            this.RefreshPorts(preferredComPort);

            // Runs bwSerial_DoWork, which loops until isWork is cleared in Window_Closing.
            System.ComponentModel.BackgroundWorker bwSerial = new System.ComponentModel.BackgroundWorker();
            bwSerial.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwSerial_DoWork);
            bwSerial.RunWorkerAsync();

            // Runs bwPortRefresher_DoWork, which updates the port list twice a second while the
            // connect page is enabled.
            System.ComponentModel.BackgroundWorker bwRefresher = new System.ComponentModel.BackgroundWorker();
            bwRefresher.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwPortRefresher_DoWork);
            bwRefresher.RunWorkerAsync();

            System.ComponentModel.BackgroundWorker bwSelfUpdate = new System.ComponentModel.BackgroundWorker();
            bwSelfUpdate.DoWork += new System.ComponentModel.DoWorkEventHandler((object s, System.ComponentModel.DoWorkEventArgs e2) =>
            {
                // When Helper.CheckUpdate returns true the window is closed on the UI thread.
                // Closing goes through Window_Closing, which sets isWork to false and so ends the
                // other two loops.
                if (Helper.CheckUpdate(this.Dispatcher, SettingsPath, appVersion))
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((object o) =>
                    {
                        Close();
                        return 0;
                    }), null);
                }
            });
            bwSelfUpdate.RunWorkerAsync();
        }

        /// <summary>
        /// Applies up to three optional embedded resources: a logo, an icon and a key=value
        /// property file. Each one is skipped when its stream is null. Image errors are swallowed,
        /// so the XAML defaults stay in place.
        /// </summary>
        private void FixOEM()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("oem.logo.png"))
            {
                if (stream != null)
                {
                    try
                    {
                        var image = new System.Windows.Media.Imaging.BitmapImage();
                        image.BeginInit();
                        // The stream is disposed when the using block ends, so the OnLoad cache
                        // decodes the whole image at EndInit.
                        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        image.StreamSource = stream;
                        image.EndInit();
                        logoImage.Source = image;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("oem.app.ico"))
            {
                if (stream != null)
                {
                    try
                    {
                        // OnLoad decodes the icon before the using block disposes the stream, just
                        // as for the logo above.
                        Icon = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("oem.prop"))
            {
                if (stream != null)
                {
                    // Each line of oem.prop is read as key=value. Lines without exactly one '='
                    // and unknown keys are ignored.
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        String line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Split on every '=', so a value that itself contains '=' gives more
                            // than two parts and is skipped. For example "server=a=b" yields three
                            // parts and is ignored.
                            var splitted = line.Split('=');
                            if (splitted.Length == 2)
                            {
                                if (splitted[0].Equals("app-name"))
                                {
                                    // Goes through the property setter, so a binding to AppName is
                                    // notified.
                                    AppName = splitted[1];
                                }
                                else if (splitted[0].Equals("server"))
                                {
                                    Helper.server = splitted[1];
                                }
                                else if (splitted[0].Equals("tcp_port"))
                                {
                                    // Needs a numeric value. int.Parse throws on anything else,
                                    // and nothing in this method catches it.
                                    Helper.tcpPort = int.Parse(splitted[1]);
                                }
                                else if (splitted[0].Equals("category"))
                                {
                                    Helper.category = splitted[1];
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resizes the window and centres it on the primary screen. For example, 500x260 on a
        /// 1920x1080 screen gives Left 1920/2-250=710 and Top 1080/2-130=410.
        /// </summary>
        private void SetScreenSizeAndCenter(double width, double height) {
            Width = width;
            Height = height;
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            Left = screenWidth / 2 - Width / 2;
            Top = screenHeight / 2 - Height / 2;
        }

        /// <summary>
        /// Frames the pairs as a [SERIALSETUP] ... [END] block with one key=value per CRLF line.
        /// For example {getStatus:1} becomes "[SERIALSETUP]\r\ngetStatus=1\r\n[END]\r\n". It
        /// returns false when the port is null or closed, or when a direct write throws.
        /// </summary>
        private bool SendSerialSetup(System.IO.Ports.SerialPort sp, Dictionary<string, string> data)
        {
            bool isOk = false;
            if (sp != null && sp.IsOpen)
            {
                String setup = string.Empty;
                setup += "[SERIALSETUP]\r\n";
                foreach (var kv in data)
                {
                    setup += String.Format("{0}={1}\r\n", kv.Key, kv.Value);
                }
                setup += "[END]\r\n";

                // With a view hosted, the block is only queued. The serial loop writes one queued
                // entry per pass once SerialDataParser.isSerialSetupFinished is set, so true here
                // means queued, not yet sent. Without a view (initial status and config requests),
                // the block is written at once.
                if (DevView != null)
                {
                    SerialDataParser.sendSerialDataList.Add(setup);
                    isOk = true;
                }
                else
                {
                    try
                    {
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(setup);
                        sp.Write(bytes, 0, bytes.Length);
                        isOk = true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return isOk;
        }

        /// <summary>
        /// Sends the same key=value lines as SendSerialSetup, but without the frame markers, as one
        /// datagram to the remote endpoint the UdpClient was created with.
        /// </summary>
        private bool SendUdpSetup(Dictionary<string, string> data)
        {
            bool isOk = false;
            if (udpClient != null)
            {
                String setup = string.Empty;
                foreach (var kv in data)
                {
                    setup += String.Format("{0}={1}\r\n", kv.Key, kv.Value);
                }
                try
                {
                    udpClient.Client.Send(System.Text.Encoding.UTF8.GetBytes(setup));
                    isOk = true;
                }
                catch (Exception)
                {
                    // On a send failure the client is closed and dropped, so later UDP sends
                    // return false until a new client is created.
                    try
                    {
                        udpClient.Close();
                    }
                    catch (Exception)
                    {
                    }
                    udpClient = null;
                }
            }
            return isOk;
        }

        /// <summary>
        /// serialPort is set by btnConnect_Internal and cleared by the serial loop, the monitor
        /// worker or a disconnect. DevView is the control currently in DevViewContainer, or null
        /// while the connect page shows.
        /// </summary>
        System.IO.Ports.SerialPort serialPort = null;
        UserControl DevView = null;
        /// <summary>
        /// Time of the last "WIFI scan: " log line. The scan batching in the serial loop uses it
        /// both to start a new batch and to decide when a batch is complete.
        /// </summary>
        DateTime lastScanReport = DateTime.UtcNow;
        List<WifiSetupWindow.ScanResult> scanResult = new List<WifiSetupWindow.ScanResult>();

        /// <summary>
        /// Worker loop that polls the open port, parses device output, builds and feeds the device
        /// view, sends queued data and periodic refresh requests, and tears everything down when
        /// the port disappears.
        /// </summary>
        private void bwSerial_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // A 64 KiB buffer (4096*16 = 65536 bytes). One pass drains at most this much before
            // parsing.
            byte[] buffer = new byte[4096 * 16];
            // Auto-refresh interval. extraMs adds 3000 after a phone-number request, so the next
            // refresh waits 5000 ms.
            int timeoutMs = 2000;
            int extraMs = 0;
            int refreshesSinceConfig = 0;
            // Starts one interval in the past, so the first pass with an open port sends a refresh
            // request at once.
            DateTime lastStatusConfig = DateTime.UtcNow.AddMilliseconds(-timeoutMs);

            while (isWork)
            {
                bool isConnected = false;

                // Snapshot of the shared field, so this pass keeps using the same port object even
                // if another thread nulls or replaces serialPort meanwhile. spName is kept for the
                // presence check below.
                var sp = serialPort;
                String spName = null;
                // With isError set, or no open port, the pass only sleeps. It then counts as
                // disconnected, so an errored port is closed below.
                if (sp != null && sp.IsOpen && !isError)
                {
                    isConnected = true;
                    spName = sp.PortName;

                    try
                    {
                        // The 50 ms timeout makes Read throw soon when no data is waiting. The
                        // inner catch turns that into readBytes 0, which ends the drain loop.
                        // Draining also stops once the buffer is full.
                        sp.ReadTimeout = 50;
                        int totalReadBytes = 0;
                        int readBytes = 1;
                        while (readBytes > 0 && totalReadBytes < buffer.Length)
                        {
                            readBytes = 0;
                            try
                            {
                                readBytes = sp.Read(buffer, totalReadBytes, buffer.Length - totalReadBytes);
                                totalReadBytes += readBytes;
                            }
                            catch (Exception) { }
                        }

                        if (totalReadBytes > 0)
                        {
                            SerialDataParser.AddData(System.Text.Encoding.UTF8.GetString(buffer, 0, totalReadBytes));
                        }

                        // Poll hands back one parsed description with Status, Config and Log
                        // parts, or null. When it is null, only the send and auto-refresh steps
                        // below run this pass.
                        var serialDesc = SerialDataParser.Poll();
                        if (serialDesc != null)
                        {
                            if (DevView == null)
                            {
                                // A view is built only from a status that carries product, fwv and
                                // serComp. A status missing any of them leaves DevView null, and
                                // the connect monitor later gives up.
                                if (serialDesc.Status.ContainsKey("product") && serialDesc.Status.ContainsKey("fwv") && serialDesc.Status.ContainsKey("serComp"))
                                {
                                    var serComp = serialDesc.Status["serComp"];
                                    if (Helper.IsCompatibleProtocol(serComp, 0))
                                    {
                                        string version = serialDesc.Status["fwv"];
                                        if (Helper.IsSupportedVersion(version))
                                        {
                                            // serComp is tested twice: index 0 decides protocol
                                            // compatibility above, and index 1 decides whether
                                            // password support is enabled.
                                            Helper.isSupportsPassword = Helper.IsCompatibleProtocol(serComp, 1);

                                            var product = serialDesc.Status["product"];
                                            int hwCode;
                                            // A missing key defaults to "0", and a value TryParse
                                            // rejects also leaves 0, so hwCode, oemCode and
                                            // bindSimFlags are always set.
                                            int.TryParse(serialDesc.Status.ContainsKey("hwCode") ? serialDesc.Status["hwCode"] : "0", out hwCode);
                                            int oemCode;
                                            int.TryParse(serialDesc.Status.ContainsKey("oemCode") ? serialDesc.Status["oemCode"] : "0", out oemCode);
                                            int bindSimFlags;
                                            int.TryParse(serialDesc.Status.ContainsKey("bsf") ? serialDesc.Status["bsf"] : "0", out bindSimFlags);

                                            // The branches are tested top to bottom and the first
                                            // matching predicate sets the type. An unmatched
                                            // product leaves it null, so no view is created and
                                            // the connect monitor closes the port after its wait.
                                            Type deviceViewType = null;
                                            if (Helper.isProductSingularWifi(product))
                                            {
                                                if ((hwCode & 256) == 0)
                                                {
                                                    deviceViewType = typeof(DeviceViewIOWifi);
                                                }
                                                else
                                                {
                                                    deviceViewType = typeof(DeviceViewIOWifi);
                                                }
                                            }
                                            else if (Helper.isProductSingularW2G(product) || Helper.isProductSingularW3G(product) || Helper.isProductSingularW4G(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDCom);
                                            }
                                            else if (Helper.isProductSingularW4GI2(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDCom);
                                            }
                                            else if (Helper.isProductIntercomGSM(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDpGsm);
                                            }
                                            else if (Helper.isProductIntercom4G(product))
                                            {
                                                deviceViewType = typeof(DeviceViewTitan4G);
                                            }
                                            else if (Helper.isProductSsGSM(product))
                                            {
                                                deviceViewType = typeof(DeviceViewSsGsm);
                                            }
                                            else if (Helper.isProductSs21LC(product))
                                            {
                                                deviceViewType = typeof(DeviceViewSs21LCV);
                                            }
                                            else if (Helper.isProductSs214G(product))
                                            {
                                                deviceViewType = typeof(DeviceViewSs21LCV);
                                            }
                                            else if (Helper.isProductSs21LCV(product))
                                            {
                                                deviceViewType = typeof(DeviceViewSs21LCV);
                                            }
                                            else if (Helper.isProductSsGPRS(product))
                                            {
                                                deviceViewType = typeof(DeviceViewSsGsm);
                                            }
                                            else if (Helper.isProductTS(product))
                                            {
                                                deviceViewType = typeof(DeviceViewSsGsm);
                                            }
                                            else if (Helper.isProductTSWifi(product))
                                            {
                                                deviceViewType = typeof(DeviceViewIOWifi);
                                            }
                                            else if (Helper.isProductTSWxG(product))
                                            {
                                                deviceViewType = typeof(DeviceViewSsGsm);
                                            }
                                            else if (Helper.isProductVpGSM(product) || Helper.isProductVpVoLTE(product))
                                            {
                                                deviceViewType = typeof(DeviceViewVpGsm);
                                            }
                                            else if (Helper.isProductVpVoLTE_M3(product))
                                            {
                                                deviceViewType = typeof(DeviceViewVpVolteM3);
                                            }
                                            else if (Helper.isProduct2G(product) || Helper.isProduct4G(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDCom);
                                            }
                                            else if (Helper.isProduct2GP(product) || Helper.isProduct4GP(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDCom);
                                            }
                                            else if (Helper.isProduct4GDS(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDCom);
                                            }
                                            else if (Helper.isProductIOWifi(product))
                                            {
                                                deviceViewType = typeof(DeviceViewIOWifi);
                                            }
                                            else if (Helper.isProductIOWxG(product))
                                            {
                                                deviceViewType = typeof(DeviceViewIOWifi);
                                            }
                                            else if (Helper.isProductI8WxG(product))
                                            {
                                                deviceViewType = typeof(DeviceViewIrr8Wifi);
                                            }
                                            else if (Helper.isProductEntrySysWifi(product))
                                            {
                                                deviceViewType = typeof(DeviceViewTitan4G);
                                            }
                                            else if (Helper.isProductLancomP(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDComLan);
                                            }
                                            else if (Helper.isProductVpGPRS(product) || Helper.isProductVpGPRS4G(product))
                                            {
                                                deviceViewType = typeof(DeviceViewVpGsm);
                                            }
                                            else if (Helper.isProductIrr8Wifi(product))
                                            {
                                                deviceViewType = typeof(DeviceViewIrr8Wifi);
                                            }
                                            else if (Helper.isProductSIPxG(product))
                                            {
                                                deviceViewType = typeof(DeviceViewVpVolteM3);
                                            }
                                            else if (Helper.isProductTestVolte(product))
                                            {
                                                deviceViewType = typeof(DeviceViewVpGsm);
                                            }
                                            else if (Helper.isProductDM300(product) || Helper.isProductDMW4GM2(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDMWG300);
                                            }
                                            else if (Helper.isProductDMW300_xG(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDMWG300);
                                            }
                                            else if (Helper.isProductDMLife(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDMWG300);
                                            }
                                            else if (Helper.isProductDMWG300(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDMWG300);
                                            }
                                            else if (Helper.isProductDCom(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDCom);
                                            }
                                            else if (Helper.isProductDComLan(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDComLan);
                                            }
                                            else if (Helper.isProductDComFire(product))
                                            {
                                                deviceViewType = typeof(DeviceViewDComFire);
                                            }
                                            else if (Helper.isProductSL4G(product))
                                            {
                                                deviceViewType = typeof(DeviceViewFireLink);
                                            }
                                            else if (Helper.isProductFL_L2(product) || Helper.isProductFL_L2E(product))
                                            {
                                                deviceViewType = typeof(DeviceViewFireLink);
                                            }
                                            if (deviceViewType != null)
                                            {
                                                // The view is built on the UI thread because WPF
                                                // controls must be created and added there. Invoke
                                                // is synchronous, so DevView is already set when
                                                // this worker continues to the UDP check below.
                                                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((object o) =>
                                                {
                                                    // Activator.CreateInstance uses the type's
                                                    // parameterless constructor. The hardware codes and
                                                    // product data are assigned before the view is sized
                                                    // and shown.
                                                    var da = Activator.CreateInstance(deviceViewType) as DeviceViewAbstraction;
                                                    da.HwCode = hwCode;
                                                    da.OemCode = oemCode;
                                                    da.BindSimFlags = bindSimFlags;

                                                    da.Product = product;
                                                    da.Version = version;
                                                    SetScreenSizeAndCenter(da.GetViewWidth(), da.GetViewHeight());

                                                    // These handlers let the view send setups and
                                                    // commands, switch language and start a firmware
                                                    // update through this window.
                                                    da.ChangeLanguageEvent += new DeviceViewAbstraction.ChangeLanguageEventHandler(DevView_ChangeLanguageEvent);
                                                    da.SendDataEvent += new DeviceViewAbstraction.SendDataEventHandler(DevView_SendDataEvent);
                                                    da.SendCommandEvent += new DeviceViewAbstraction.SendCommandEventHandler(DevView_SendCommandEvent);
                                                    da.FirmwareUpdateRequestEvent += new DeviceViewAbstraction.FirmwareUpdateRequestEventHandler(DevView_FirmwareUpdateRequestEvent);

                                                    ConnectPage.Visibility = Visibility.Collapsed;
                                                    DevViewContainer.Children.Add(da);
                                                    DevView = da;
                                                    return 0;
                                                }), null);
                                            }
                                        }
                                        else
                                        {
                                            // Unsupported firmware: isError stops reading on the
                                            // next pass, closes the port and lets the connect
                                            // monitor end early without its own message. The modal
                                            // box keeps this worker waiting inside Invoke until it
                                            // is dismissed.
                                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((object o) =>
                                            {
                                                isError = true;
                                                MessageBox.Show(String.Format(Translate.GetValue("msgNotSupportedVersion"), Helper.GetSupportedVersion()));
                                                return 0;
                                            }), null);
                                        }
                                    }
                                    else
                                    {
                                        // Same handling as above for an incompatible serial
                                        // protocol, with a different message.
                                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((object o) =>
                                        {
                                            isError = true;
                                            MessageBox.Show(Translate.GetValue("msgIncompatibleVersion"));
                                            return 0;
                                        }), null);
                                    }
                                    // This sits inside the branch that runs only while no view
                                    // existed, so the UDP endpoint is taken from the status that
                                    // created the view. udpSetup must be "host,port", for example
                                    // "host,5000"; a value with a non-numeric port is skipped.
                                    if (DevView != null)
                                    {
                                        if (udpClient == null && serialDesc.Status.ContainsKey("udpSetup"))
                                        {
                                            var splitted = serialDesc.Status["udpSetup"].Split(',');
                                            if (splitted.Length == 2)
                                            {
                                                int port;
                                                if (int.TryParse(splitted[1], out port))
                                                {
                                                    udpClient = new System.Net.Sockets.UdpClient(splitted[0], port);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Any received description resets the refresh timer, so auto-refresh
                            // only fires after timeoutMs plus extraMs with neither a description
                            // nor a request.
                            lastStatusConfig = DateTime.UtcNow;

                            if (DevView != null)
                            {
                                // Runs on the UI thread for every description once a view exists:
                                // status first, then config, then log lines.
                                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((object o) =>
                                {
                                    var da = DevView as DeviceViewAbstraction;
                                    da.OnStatus(serialDesc.Status);
                                    da.OnConfig(serialDesc.Config);

                                    foreach (var line in serialDesc.Log)
                                    {
                                        Log(line);
                                        if (line.StartsWith("WIFI scan: "))
                                        {
                                            // A gap of more than 3000 ms since the last scan line
                                            // means a new scan, so the old entries are dropped
                                            // first.
                                            if ((DateTime.UtcNow - lastScanReport).TotalMilliseconds > 3000)
                                            {
                                                scanResult.Clear();
                                            }
                                            // Skips the 11-character "WIFI scan: " prefix, quotes
                                            // the three keys and wraps the ssid value in quotes.
                                            // For example {bssid:1,ssid:Home,rssi:-60} becomes
                                            // {"bssid":1,"ssid":"Home","rssi":-60}.
                                            var jsonLine = line.Substring(11).Replace("bssid:", "\"bssid\":").Replace(",ssid:", ",\"ssid\":\"").Replace(",rssi:", "\",\"rssi\":");
                                            var scanEntry = ServiceStack.Text.JsonSerializer.DeserializeFromString<WifiSetupWindow.ScanResult>(jsonLine);
                                            if (scanEntry != null)
                                            {
                                                scanResult.Add(scanEntry);
                                            }
                                            lastScanReport = DateTime.UtcNow;
                                        }
                                    }
                                    // The batch goes to the view once 1000 ms have passed since
                                    // the last scan line. This is checked only when a description
                                    // arrives, so the report waits for the next description after
                                    // that quiet second.
                                    if (scanResult.Count > 0)
                                    {
                                        if ((DateTime.UtcNow - lastScanReport).TotalMilliseconds > 1000)
                                        {
                                            da.ReportWifiScanResult(scanResult);
                                            scanResult.Clear();
                                        }
                                    }
                                    return 0;
                                }), null);
                            }
                        }

                        // send buffered data
                        if (SerialDataParser.isSerialSetupFinished)
                        {
                            // Writes at most one queued setup per pass, oldest first, and only
                            // after SerialDataParser reports isSerialSetupFinished.
                            if (SerialDataParser.sendSerialDataList.Count > 0)
                            {
                                String setup = SerialDataParser.sendSerialDataList[0];
                                SerialDataParser.sendSerialDataList.RemoveAt(0);

                                if (sp != null && sp.IsOpen)
                                {
                                    try
                                    {
                                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(setup);
                                        sp.Write(bytes, 0, bytes.Length);
                                    }
                                    catch (Exception) { }
                                }
                            }
                            else
                            {
                                // With the queue empty, pending getStatus/getConfig flags are
                                // merged into one request. Since a view exists,
                                // DevView_SendDataEvent queues it for a later pass, so refreshes
                                // never jump ahead of setups that are already waiting.
                                if (getStatusFlag || getConfigFlag)
                                {
                                    var refreshRequest = new Dictionary<string, string>();
                                    if (getStatusFlag)
                                    {
                                        refreshRequest["getStatus"] = "1";
                                        getStatusFlag = false;
                                    }
                                    if (getConfigFlag)
                                    {
                                        refreshRequest["getConfig"] = "1";
                                        getConfigFlag = false;
                                    }
                                    var da = DevView as DeviceViewAbstraction;
                                    DevView_SendDataEvent(da, refreshRequest, false);
                                }
                            }
                        }

                        // auto-refresh
                        bool isPwdSet = false;
                        // These are read from the view after its Poll for this pass. They drive
                        // whether config is requested below.
                        bool isCfgUpdate = false;
                        DateTime? wifiScanStart = null;
                        if (DevView != null)
                        {
                            var da = DevView as DeviceViewAbstraction;
                            da.Poll();
                            isPwdSet = da.IsDevicePasswordSet;
                            isCfgUpdate = da.IsForceUpdateConfigIfConfigChanged;
                            wifiScanStart = da.GetWifiScanStartTime();
                        }
                        double timeElapsed = (DateTime.UtcNow - lastStatusConfig).TotalMilliseconds;
                        // Example: with extraMs 0, a refresh is due 2000 ms after the last
                        // description or request. After a getPhoneNumbers request it is due after
                        // 5000 ms.
                        if (timeElapsed >= timeoutMs + extraMs)
                        {
                            // While a Wi-Fi scan started less than 12000 ms ago, the refresh is
                            // held back and the timer is not reset, so it fires on the first pass
                            // after that window.
                            if (wifiScanStart == null || (DateTime.UtcNow - wifiScanStart.Value).TotalMilliseconds > 12000)
                            {
                                extraMs = 0;
                                var autoRefresh = new Dictionary<string, string>();
                                var da = DevView as DeviceViewAbstraction;
                                // PhoneNumberUpdateState 0 asks for the number count instead of
                                // status. With no view, getStatus goes straight into this request;
                                // with a view, it is deferred through getStatusFlag to the queue
                                // step above.
                                if (da != null && da.PhoneNumberUpdateState == 0)
                                {
                                    autoRefresh["getNumPhoneNumbers"] = "1";
                                }
                                else
                                {
                                    if (DevView == null)
                                    {
                                        autoRefresh["getStatus"] = "1";
                                    }
                                    else
                                    {
                                        getStatusFlag = true;
                                    }
                                }
                                // Config is requested when there is no view yet, or every fourth
                                // cycle via refreshesSinceConfig, or after a password change, or during
                                // a phone-number update, or on a forced refresh after a config
                                // change. The || short-circuits, so refreshesSinceConfig is counted up
                                // only when a view exists.
                                if (da == null || refreshesSinceConfig++ >= 3 || isPwdSet || da.PhoneNumberUpdateState >= 0 || (isCfgUpdate && SerialDataParser.isConfigChanged))
                                {
                                    // When the view forbids config updates, refreshesSinceConfig
                                    // is not reset, so the every-fourth-cycle condition stays true
                                    // and config is asked for as soon as it is allowed again.
                                    if (da == null || da.IsAllowUpdateConfig)
                                    {
                                        if (da != null && da.PhoneNumberUpdateState == 1)
                                        {
                                            autoRefresh["getPhoneNumbers"] = "1";
                                            // Gives the device 3000 ms more before the next
                                            // auto-refresh after a phone-number request.
                                            extraMs = 3000;
                                        }
                                        else
                                        {
                                            if (DevView == null)
                                            {
                                                autoRefresh["getConfig"] = "1";
                                            }
                                            else
                                            {
                                                getConfigFlag = true;
                                            }
                                        }
                                        refreshesSinceConfig = 0;
                                    }
                                    // The password-set and forced-update flags are one-shot: they
                                    // are cleared once they have triggered this branch, whether or
                                    // not config was actually requested.
                                    if (da != null)
                                    {
                                        if (isPwdSet)
                                        {
                                            da.IsDevicePasswordSet = false;
                                        }
                                        if (isCfgUpdate && SerialDataParser.isConfigChanged)
                                        {
                                            da.IsForceUpdateConfigIfConfigChanged = false;
                                        }
                                    }
                                    // Cleared every time this branch runs, so a config change
                                    // triggers at most one forced refresh.
                                    SerialDataParser.isConfigChanged = false;
                                }
                                // With a view, the dictionary may hold only getNumPhoneNumbers or
                                // getPhoneNumbers, or be empty. An empty one is not sent, and
                                // DevView_SendDataEvent returns true.
                                DevView_SendDataEvent(da, autoRefresh, false);
                                lastStatusConfig = DateTime.UtcNow;
                            }
                        }
                    }
                    catch (Exception) {
                        isConnected = false;
                    }
                }
                else
                {
                    Thread.Sleep(10);
                }

                // A port that still reads without error may have vanished from the system, for
                // example an unplugged USB adapter. The pass counts as connected only while spName
                // is still listed.
                if (isConnected)
                {
                    isConnected = false;
                    var ports = System.IO.Ports.SerialPort.GetPortNames().Distinct().ToArray();
                    foreach (var p in ports)
                    {
                        try
                        {
                            if (p.Equals(spName))
                            {
                                isConnected = true;
                                break;
                            }
                        }
                        catch (Exception) { }
                    }
                }

                // Teardown: the view is removed on the UI thread and the window goes back to
                // 500x260. Then the port and UDP client are closed and the fields nulled, which
                // the connect page and port refresher rely on.
                if (!isConnected)
                {
                    if (DevView != null)
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((object o) =>
                        {
                            DevViewContainer.Children.Clear();
                            ConnectPage.Visibility = Visibility.Visible;
                            ConnectPage.IsEnabled = true;
                            DevView = null;

                            SetScreenSizeAndCenter(500, 260);
                            return 0;
                        }), null);
                    }

                    // Only a port snapshot from this pass is closed. When no port was open,
                    // nothing is done and the loop just sleeps 10 ms per pass.
                    if (sp != null)
                    {
                        try
                        {
                            sp.Close();
                        }
                        catch (Exception) { }
                        if (udpClient != null)
                        {
                            try
                            {
                                udpClient.Close();
                            }
                            catch (Exception) { }
                        }
                        serialPort = null;
                        udpClient = null;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the current language id and stores it in the registry. The null port argument
        /// leaves the saved COM value untouched.
        /// </summary>
        private void SetLanguage(string lng)
        {
            C.LngId = lng;
            SaveSettings(C.LngId, null);
        }

        /// <summary>
        /// Forwards a log line to the hosted view's OnLog. Lines are dropped while no view exists.
        /// From a worker thread the call is re-made synchronously on the UI thread, with the text
        /// passed in an object array.
        /// </summary>
        private void Log(string log)
        {
            if (Thread.CurrentThread == this.Dispatcher.Thread)
            {
                if (DevView != null)
                {
                    var da = DevView as DeviceViewAbstraction;
                    da.OnLog(log);
                }
            }
            else
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((object o) =>
                {
                    Log((String)((object[])o)[0]);
                    return null;
                }), new object[] { log });
            }
        }

        /// <summary>
        /// Opens the settings key writable and creates it when it is missing. A failure there skips
        /// saving entirely. A null argument leaves that value unchanged.
        /// </summary>
        private void SaveSettings(string lng, string comPort)
        {
            Microsoft.Win32.RegistryKey regKey = null;
            try
            {
                regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SettingsPath, true);
            }
            catch { }
            if (regKey == null)
            {
                try
                {
                    regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SettingsPath);
                }
                catch { }
            }
            if (regKey != null)
            {
                if (lng != null)
                {
                    regKey.SetValue("Lng", lng, Microsoft.Win32.RegistryValueKind.String);
                }
                if (comPort != null)
                {
                    regKey.SetValue("COM", comPort, Microsoft.Win32.RegistryValueKind.String);
                }
                regKey.Close();
            }
        }

        /// <summary>
        /// Clearing isWork ends the serial loop and the port refresher after their current pass.
        /// Closing the port and UDP client makes any pending I/O fail, which those loops already
        /// catch.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            isWork = false;
            try
            {
                serialPort?.Close();
            }
            catch (Exception) { }
            try
            {
                udpClient?.Close();
            }
            catch (Exception) { }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }
        #endregion

        #region Unique window properties
        /// <summary>
        /// Default shown until oem.prop supplies app-name. The setter raises PropertyChanged so
        /// bound text updates.
        /// </summary>
        string appName = "CalvaVan";

        public string AppName
        {
            get
            {
                return appName;
            }
            set
            {
                appName = value;
                OnPropertyChanged("AppName");
            }
        }

        /// <summary>
        /// Shown through AppVersion and passed to Helper.CheckUpdate at load.
        /// </summary>
        string appVersion = "v3.09";

        public string AppVersion
        {
            get
            {
                return appVersion;
            }
            set
            {
                appVersion = value;
                OnPropertyChanged("AppVersion");
            }
        }

        /// <summary>
        /// Raw Win32 open, used only by OpenPortWithoutReset to change the port's control-line
        /// settings before SerialPort opens it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string lpFileName,
          uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
          uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Mirrors the Win32 DCB layout field by field. The order and sizes must stay as they are
        /// because GetCommState and SetCommState fill and read it by reference. Flags holds the
        /// packed bitfield.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DCB
        {
            public uint DCBlength;
            public uint BaudRate;
            public uint Flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort wReserved1;
            public void SetControlLines(int dtr, int rts)
            {
                // Clears bits 4-5 (fDtrControl) and 12-13 (fRtsControl) before setting them, so
                // the two-bit DTR and RTS modes are replaced, not OR-ed onto old values. For
                // example, dtr=0 and rts=0 leaves both fields zero, which turns both lines off.
                this.Flags &= 0xFFFFCFCF;
                this.Flags |= (uint)((dtr & 3) << 4);
                this.Flags |= (uint)((rts & 3) << 12);
                // Clears bit 2 (0x4), the CTS output flow-control flag of the DCB bitfield, so
                // sending does not wait on CTS.
                this.Flags &= 0xFFFFFFFB;
                // Clears bit 3 (0x8), the DSR output flow-control flag, so sending does not wait
                // on DSR either.
                this.Flags &= 0xFFFFFFF7;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetCommState(Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
          ref DCB lpDCB);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommState(Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
          ref DCB lpDCB);

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler to a local first, so a subscriber removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// Handler for a language choice made inside a device view. It updates C.LngId and stores
        /// the choice in the registry.
        /// </summary>
        private void DevView_ChangeLanguageEvent(string LangId)
        {
            SetLanguage(LangId);
            SaveSettings(C.LngId, null);
        }

        /// <summary>
        /// Adds "dpwd" to the caller's dictionary, holding the view's password passed through
        /// Helper.CryptDevicePassword, then sends by UDP or serial. An empty dictionary sends
        /// nothing and returns true, so a refresh pass with no keys is harmless.
        /// </summary>
        private bool DevView_SendDataEvent(DeviceViewAbstraction da, Dictionary<string, string> data, bool isUDP)
        {
            var isOk = true;
            if (data.Count > 0)
            {
                if (da != null)
                {
                    data["dpwd"] = Helper.CryptDevicePassword(da.DevicePassword);
                }
                isOk = isUDP ? SendUdpSetup(data) : SendSerialSetup(serialPort, data);
            }
            return isOk;
        }
        /// <summary>
        /// Sends a text command directly on the port, bypassing the setup queue. For example "ab"
        /// becomes Base64 "YWI=" and is written as modL("p_cmd_process", "{sc: \"YWI=\"}") followed
        /// by CRLF. Returns false when the port is null or the write throws.
        /// </summary>
        private bool DevView_SendCommandEvent(string cmd)
        {
            var isOk = false;
            cmd = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(cmd));
            cmd = String.Format("modL(\"p_cmd_process\", \"{{{0}: \\\"{1}\\\"}}\")\r\n", "sc", cmd);
            try
            {
                serialPort.Write(cmd);
                isOk = true;
            }
            catch (Exception) { }
            return isOk;
        }

        /// <summary>
        /// Replaces the device view with a firmware update view that becomes DevView. Because
        /// DevView stays non-null, the serial loop builds no new view, and the update's setups are
        /// queued like any other.
        /// </summary>
        private void DevView_FirmwareUpdateRequestEvent(string product, string version, FwUpdateSetupWindow.UpdateType updateType, string filename)
        {
            FwUpdateWindow fuw = new FwUpdateWindow(product, version, updateType, filename);
            // The update's setups carry the password the user gave in the device view.
            fuw.DevicePassword = (DevView as DeviceViewAbstraction)?.DevicePassword;
            // The update view raises this when it is done. The handler below tears down the
            // connection and can reconnect.
            fuw.DisconnectEvent += DevView_DisconnectEvent;
            SetScreenSizeAndCenter(fuw.GetViewWidth(), fuw.GetViewHeight());
            fuw.SendDataEvent += new DeviceViewAbstraction.SendDataEventHandler(DevView_SendDataEvent);
            fuw.SendCommandEvent += new DeviceViewAbstraction.SendCommandEventHandler(DevView_SendCommandEvent);

            ConnectPage.Visibility = Visibility.Collapsed;
            DevViewContainer.Children.Clear();
            DevViewContainer.Children.Add(fuw);
            DevView = fuw;
        }

        /// <summary>
        /// Returns to the connect page and closes the port. With isReconnect, the port list is
        /// refreshed and a connect is started if a port is selected. The null sender and args are
        /// fine because btnConnect_Click ignores them.
        /// </summary>
        private void DevView_DisconnectEvent(bool isReconnect)
        {
            ConnectPage.Visibility = Visibility.Visible;
            ConnectPage.IsEnabled = true;
            DevViewContainer.Children.Clear();
            // The update's port is closed, so the reconnect below opens it anew and the restarted
            // device gets a new view.
            DevView = null;
            try
            {
                serialPort?.Close();
            }
            catch (Exception) { }
            serialPort = null;
            SetScreenSizeAndCenter(500, 260);
            if (isReconnect)
            {
                RefreshPorts();
                if (btnConnect.IsEnabled)
                {
                    btnConnect_Click(null, null);
                }
            }
        }
        #endregion

        #region Opening sequence
        /// <summary>
        /// Port list as of the last change. RefreshPorts prefers a port missing from it, that is, a
        /// newly plugged device.
        /// </summary>
        string[] oldPorts = new string[0];
        /// <summary>
        /// Created by the serial loop from the device's udpSetup status and closed together with
        /// the serial port.
        /// </summary>
        System.Net.Sockets.UdpClient udpClient = null;
        /// <summary>
        /// isWork keeps the worker loops running until the window closes. isError is set when the
        /// device reports unsupported firmware or protocol, and btnConnect_Internal clears it.
        /// </summary>
        bool isWork = true;
        bool isError = false;
        /// <summary>
        /// Deferred refresh requests. Auto-refresh sets them while a view exists, and the serial
        /// loop sends them once the setup queue is empty.
        /// </summary>
        bool getStatusFlag = false;
        bool getConfigFlag = false;

        /// <summary>
        /// Rebuilds the port combo box only when the sorted port list differs from its items, so an
        /// unchanged list keeps the user's selection. A preferred port is chosen first, then
        /// lastComPort, then the first newly appeared port, then the first entry.
        /// </summary>
        private void RefreshPorts(String preferredComPort = null)
        {
            var ports = System.IO.Ports.SerialPort.GetPortNames().Distinct().ToArray();
            // Sorts by the number after the first three characters, so COM10 follows COM9 instead
            // of COM1. A suffix that is not a number sorts as 0.
            ports = ports.OrderBy(port => { int v; int.TryParse(port.Substring(3), out v); return v; }).ToArray();

            var bakItems = new List<String>();
            foreach (var item in cbComPorts.Items)
            {
                bakItems.Add((String)item);
            }

            if (!ports.SequenceEqual(bakItems))
            {
                cbComPorts.Items.Clear();
                foreach (var port in ports)
                {
                    cbComPorts.Items.Add(port);
                }

                foreach (var port in ports)
                {
                    if (preferredComPort != null && port.Equals(preferredComPort))
                    {
                        cbComPorts.SelectedItem = port;
                        break;
                    }
                }

                // lastComPort is cleared once it is reselected. The rapid-config check in
                // bwPortRefresher_DoWork treats that change as the last used port coming back.
                if (cbComPorts.Items.Count > 0 && cbComPorts.SelectedItem == null && lastComPort != null)
                {
                    foreach (var port in ports)
                    {
                        if (port.Equals(lastComPort))
                        {
                            cbComPorts.SelectedItem = port;
                            lastComPort = null;
                            break;
                        }
                    }
                }

                // Example: with oldPorts {COM1,COM3} and a new list {COM1,COM3,COM7}, COM7 is
                // selected. On the first change oldPorts is empty, so this picks the first sorted
                // port.
                if (cbComPorts.Items.Count > 0 && cbComPorts.SelectedItem == null)
                {
                    foreach (var port in ports)
                    {
                        if (!oldPorts.Contains(port))
                        {
                            cbComPorts.SelectedItem = port;
                            break;
                        }
                    }
                }
                if (cbComPorts.Items.Count > 0 && cbComPorts.SelectedItem == null)
                {
                    cbComPorts.SelectedIndex = 0;
                }

                oldPorts = ports;
            }
            // Connecting is possible only while a port is selected, so an empty list disables the
            // button.
            btnConnect.IsEnabled = cbComPorts.SelectedIndex >= 0;
        }

        /// <summary>
        /// Every 500 ms the port list is refreshed on the UI thread, but only while the connect
        /// page is enabled, meaning no connection is open or in progress.
        /// </summary>
        private void bwPortRefresher_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            while (isWork)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((object o) =>
                {
                    if (ConnectPage.IsEnabled)
                    {
                        var lastComPortChk = lastComPort;
                        RefreshPorts();
                        // In rapid-config mode, lastComPort going from set to null means the
                        // previously used port has just reappeared. After a 5000 ms pause, which
                        // runs on the UI thread inside this Invoke, it connects without error
                        // boxes.
                        if (Helper.isRapidConfig && btnConnect.IsEnabled && lastComPortChk != null && lastComPort == null)
                        {
                            Thread.Sleep(5000);
                            btnConnect_Internal(true);
                        }
                    }
                    return 0;
                }), null);
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Opens the port once through Win32, sets DTR and RTS control to disabled in its DCB and
        /// closes the handle. Then SerialPort opens it at 115200 baud with DtrEnable and RtsEnable
        /// false. Any Win32 failure is thrown as Win32Exception.
        /// </summary>
        public System.IO.Ports.SerialPort OpenPortWithoutReset(string portName)
        {
            var com = portName.StartsWith(@"\\.\") ? portName : @"\\.\" + portName; // allow access COM ports above 9 

            var handle = CreateFile(
              com,
              0x80000000 | 0x40000000,                                                                 // GENERIC_READ|GENERIC_WRITE
              0,                                                                                       // exclusive,
              IntPtr.Zero,                                                                             // default security attributes
              3,                                                                                       // OPEN_EXISTING
              0,                                                                                       // NOT overlapped
              IntPtr.Zero                                                                              // NO TEMPLATE
            );

            // A port that is missing or held by another process fails here. btnConnect_Internal
            // catches the exception, leaves serialPort null and tells the user.
            if (handle.IsInvalid) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                DCB state = new DCB();
                state.DCBlength = (uint)Marshal.SizeOf(typeof(DCB));

                // DCBlength must be set before GetCommState, and the current settings are read
                // first, so only the control-line bits change when they are written back.
                if (!GetCommState(handle, ref state)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                // instruct to not send hang up signals
                state.SetControlLines(0, 0);

                if (!SetCommState(handle, ref state)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                // The raw handle is closed in every case, because the port is opened exclusively
                // (share mode 0) and SerialPort.Open below needs it free.
                handle.Close();
            }
            var port = new System.IO.Ports.SerialPort(portName, 115200);
            port.BaudRate = 115200;
            port.RtsEnable = false;
            port.DtrEnable = false;
            port.Open();
            return port;
        }

        /// <summary>
        /// Clearing isError first lets the serial loop read the new port. isShowErrorBox is false
        /// for rapid-config reconnects, so those fail silently.
        /// </summary>
        private void btnConnect_Internal(bool isShowErrorBox)
        {
            isError = false;
            try
            {
                serialPort = OpenPortWithoutReset((string)cbComPorts.SelectedItem);
            }
            catch (Exception)
            {
                serialPort = null;
                if (isShowErrorBox)
                {
                    MessageBox.Show(Translate.GetValue("msgCommunticationProblem"));
                }
            }

            if (serialPort != null)
            {
                // Disabling the connect page also pauses the port refresher until the attempt
                // ends.
                ConnectPage.IsEnabled = false;

                // The port is remembered in memory for reselection after replugging, and in the
                // registry for the next start.
                lastComPort = serialPort.PortName;
                SaveSettings(null, serialPort.PortName);

                System.ComponentModel.BackgroundWorker bwMonitor = new System.ComponentModel.BackgroundWorker();
                bwMonitor.DoWork += new System.ComponentModel.DoWorkEventHandler((object s, System.ComponentModel.DoWorkEventArgs ev) =>
                {
                    // Waits up to 10 x 500 ms = 5 s for the serial loop to host a view or report
                    // an error, leaving early in either case.
                    for (int i = 0; i < 10; i++)
                    {
                        if (DevView != null || isError)
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                    // No view after the wait: the page is re-enabled and the port and UDP client
                    // are closed. A message appears only when no firmware or protocol error was
                    // already shown.
                    if (DevView == null)
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback((object o) =>
                        {
                            ConnectPage.IsEnabled = true;
                            return 0;
                        }), null);
                        try
                        {
                            serialPort?.Close();
                        }
                        catch (Exception) { }
                        try
                        {
                            udpClient?.Close();
                        }
                        catch (Exception) { }
                        serialPort = null;
                        udpClient = null;

                        if (isShowErrorBox)
                        {
                            if (!isError)
                            {
                                MessageBox.Show(Translate.GetValue("msgCommunticationProblem"));
                            }
                        }
                    }
                });
                bwMonitor.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Set on each successful connect. RefreshPorts clears it once the port is reselected after
        /// disappearing.
        /// </summary>
        String lastComPort = null;
        #endregion

        /// <summary>
        /// A manual connect always shows error messages on failure.
        /// </summary>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            btnConnect_Internal(true);
        }
    }
}
