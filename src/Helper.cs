using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace CalvaVan
{
    /// <summary>
    /// Shared rules and tools of the program: product and device-type names, firmware and
    /// protocol checks, the .sdc file, value tables and the command-line and OEM settings.
    /// </summary>
    public static partial class Helper
    {
        /// <summary>
        /// A .sdc file: the device type it was saved for (the view's product name) and its config.
        /// </summary>
        public class FileConfig
        {
            public string deviceType { get; set; }
            public Dictionary<string, string> config { get; set; }
        }

        /// <summary>
        /// A command that always can run and hands its parameter to the given action.
        /// </summary>
        public class SimpleDelegateCommand : ICommand
        {
            private readonly Action<object> execute;

            public SimpleDelegateCommand(Action<object> execute)
            {
                this.execute = execute;
            }

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                execute(parameter);
            }
        }

        /// <summary>
        /// Flag bits of a phone entry.
        /// </summary>
        public enum StFlags
        {
            CALL_ENABLE = 0x02,
            SMS_ENABLE = 0x04
        }

        // Command line
        public static bool isRapidConfig;
        public static bool isFactoryReset;
        public static bool isForceFactoryReset;
        public static string unlockPassword;

        // oem.prop
        public static string server;
        public static int tcpPort;
        public static string category;

        public static bool isSupportsPassword;
        public static string lastLoadedConfigFilename;

        /// <summary>Test period (ltp1/ltp2) in milliseconds; 0 turns the test off.</summary>
        public static int[] testPeriodLimits = { 0, 30 * 1000, 60 * 1000, 2 * 60 * 1000, 3 * 60 * 1000, 5 * 60 * 1000, 10 * 60 * 1000, 60 * 60 * 1000, 12 * 60 * 60 * 1000, 24 * 60 * 60 * 1000 };
        public static int[] baudRateLimits = { 1200, 2400, 4800, 9600, 19200, 28800, 38400, 57600, 115200, 230400 };
        public static int[] dataBitLimits = { 8, 9 };
        public static int[] stopBitLimits = { 1, 2 };
        /// <summary>Input sensitivity (i1s..i4s) in milliseconds, the unit the device uses for iXs.</summary>
        public static int[] inputSensitivityLimits = { 10, 50, 100, 200, 500, 1000, 2000, 5000 };
        public static string[] parityValues = { "NONE", "ODD", "EVEN" };

        private static readonly Regex versionFormat = new Regex(@"^v([0-9]{1,9})\.([0-9]{1,9})\.([0-9]{1,9})$");

        /// <summary>
        /// The oldest firmware the program accepts: the lowest version a view gates a feature on
        /// (v1.15.284, phone setup). The code names no older firmware, so none older is taken on.
        /// </summary>
        public static string GetSupportedVersion()
        {
            return "v1.15.284";
        }

        /// <summary>
        /// True when version (vMAJOR.MINOR.BUILD) is minVersion or newer, compared number by number;
        /// a null minVersion means GetSupportedVersion(). A missing or malformed version is not supported.
        /// </summary>
        public static bool IsSupportedVersion(string version, string minVersion = null)
        {
            var v = versionFormat.Match(version ?? "");
            var min = versionFormat.Match(minVersion ?? GetSupportedVersion());
            if (!v.Success || !min.Success)
            {
                return false;
            }
            for (int i = 1; i <= 3; i++)
            {
                int a = int.Parse(v.Groups[i].Value);
                int b = int.Parse(min.Groups[i].Value);
                if (a != b)
                {
                    return a > b;
                }
            }
            return true;
        }

        /// <summary>
        /// serComp is the protocol level the device speaks, a non-negative whole number; the
        /// device speaks every level up to it. Level 0 is the base protocol (compatible at all),
        /// level 1 adds the device password. Anything that is not such a number is incompatible.
        /// </summary>
        public static bool IsCompatibleProtocol(string serComp, int level)
        {
            int deviceLevel;
            return int.TryParse(serComp, NumberStyles.None, CultureInfo.InvariantCulture, out deviceLevel) && deviceLevel >= level;
        }

        /// <summary>
        /// The dpwd value: lower-case hex SHA-256 of the password's UTF-8 bytes, so the device
        /// compares it with the hash of its own password. A null or empty password gives "".
        /// </summary>
        public static string CryptDevicePassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return "";
            }
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// The bytes of a hex text (two digits a byte); an empty (or null) text gives no bytes,
        /// a text that is not hex gives null.
        /// </summary>
        public static byte[] HexToByteArray(string hex)
        {
            hex = hex ?? "";
            if (hex.Length % 2 != 0)
            {
                return null;
            }
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return null;
                }
            }
            return bytes;
        }

        /// <summary>
        /// Writes characters above 127, ',', ';' and '\' as \uXXXX, so they pass the device's lists.
        /// </summary>
        public static string EncodeString(string value)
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

        /// <summary>
        /// Turns every \uXXXX back into its character (the inverse of EncodeString).
        /// </summary>
        public static string DecodeString(string value)
        {
            return Regex.Replace(value, @"\\u(?<Value>[0-9a-fA-F]{4})", m =>
            {
                return ((char)int.Parse(m.Groups["Value"].Value, NumberStyles.HexNumber)).ToString();
            });
        }

        /// <summary>
        /// Splits a list at each separator that is not inside double quotes, so an SMS text that
        /// the views quote because it holds '/' or ';' stays one field, quotes included.
        /// </summary>
        public static string[] SplitOutsideQuotes(string text, char separator)
        {
            var parts = new List<string>();
            var part = new StringBuilder();
            bool isQuoted = false;
            foreach (char ch in text)
            {
                if (ch == '"')
                {
                    isQuoted = !isQuoted;
                }
                if (ch == separator && !isQuoted)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else
                {
                    part.Append(ch);
                }
            }
            parts.Add(part.ToString());
            return parts.ToArray();
        }

        /// <summary>
        /// G.711 µ-law code of a 16-bit sample, as the reference coder makes it from the top 14 bits.
        /// </summary>
        public static byte G711_UlawEncode(short pcm)
        {
            int value = pcm >> 2;
            int mask = 0xFF;
            if (value < 0)
            {
                value = -value;
                mask = 0x7F;
            }
            value = Math.Min(value, 8159) + (0x84 >> 2);
            int segment = 0;
            while (segment < 8 && value >= (0x40 << segment))
            {
                segment++;
            }
            if (segment == 8)
            {
                return (byte)(0x7F ^ mask);
            }
            return (byte)(((segment << 4) | ((value >> (segment + 1)) & 0x0F)) ^ mask);
        }

        /// <summary>
        /// Shows images/&lt;fileName&gt; from the program's resources.
        /// </summary>
        public static void SetImageFromResource(System.Windows.Controls.Image image, string fileName)
        {
            image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/images/" + fileName));
        }

        /// <summary>
        /// Writes the .sdc file as JSON.
        /// </summary>
        public static void SaveConfig(string filename, FileConfig config)
        {
            File.WriteAllText(filename, ServiceStack.Text.JsonSerializer.SerializeToString(config));
        }

        /// <summary>
        /// Reads a .sdc file; null when it cannot be read.
        /// </summary>
        public static FileConfig LoadConfig(string filename)
        {
            try
            {
                return ServiceStack.Text.JsonSerializer.DeserializeFromString<FileConfig>(File.ReadAllText(filename));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The product status names exactly one product.
        public static bool isProduct2G(string product) => product == "2G";
        public static bool isProduct2GP(string product) => product == "2GP";
        public static bool isProduct4G(string product) => product == "4G";
        public static bool isProduct4GDS(string product) => product == "4GDS";
        public static bool isProduct4GP(string product) => product == "4GP";
        public static bool isProductDCom(string product) => product == "DCom";
        public static bool isProductDComFire(string product) => product == "DComFire";
        public static bool isProductDComLan(string product) => product == "DComLan";
        public static bool isProductDM300(string product) => product == "DM300";
        public static bool isProductDMLife(string product) => product == "DMLife";
        public static bool isProductDMW300_xG(string product) => product == "DMW300_xG";
        public static bool isProductDMW4GM2(string product) => product == "DMW4GM2";
        public static bool isProductDMWG300(string product) => product == "DMWG300";
        public static bool isProductEntrySysWifi(string product) => product == "EntrySysWifi";
        public static bool isProductFL_L2(string product) => product == "FL_L2";
        public static bool isProductFL_L2E(string product) => product == "FL_L2E";
        public static bool isProductI8WxG(string product) => product == "I8WxG";
        public static bool isProductIOWifi(string product) => product == "IOWifi";
        public static bool isProductIOWxG(string product) => product == "IOWxG";
        public static bool isProductIntercom(string product) => isProductIntercomGSM(product) || isProductIntercom4G(product);
        public static bool isProductIntercom4G(string product) => product == "Intercom4G";
        public static bool isProductIntercomGSM(string product) => product == "IntercomGSM";
        public static bool isProductIrr8Wifi(string product) => product == "Irr8Wifi";
        public static bool isProductLancomP(string product) => product == "LancomP";
        public static bool isProductSIPxG(string product) => product == "SIPxG";
        public static bool isProductSL4G(string product) => product == "SL4G";
        public static bool isProductSingularW2G(string product) => product == "SingularW2G";
        public static bool isProductSingularW3G(string product) => product == "SingularW3G";
        public static bool isProductSingularW4G(string product) => product == "SingularW4G";
        public static bool isProductSingularW4GI2(string product) => product == "SingularW4GI2";
        public static bool isProductSingularWifi(string product) => product == "SingularWifi";
        public static bool isProductSs214G(string product) => product == "Ss214G";
        public static bool isProductSs21LC(string product) => product == "Ss21LC";
        public static bool isProductSs21LCV(string product) => product == "Ss21LCV";
        public static bool isProductSsGPRS(string product) => product == "SsGPRS";
        public static bool isProductSsGSM(string product) => product == "SsGSM";
        public static bool isProductTS(string product) => product == "TS";
        public static bool isProductTSWifi(string product) => product == "TSWifi";
        public static bool isProductTSWxG(string product) => product == "TSWxG";
        public static bool isProductTestVolte(string product) => product == "TestVolte";
        public static bool isProductVpGPRS(string product) => product == "VpGPRS";
        public static bool isProductVpGPRS4G(string product) => product == "VpGPRS4G";
        public static bool isProductVpGSM(string product) => product == "VpGSM";
        public static bool isProductVpVoLTE(string product) => product == "VpVoLTE";
        public static bool isProductVpVoLTE_M3(string product) => product == "VpVoLTE_M3";

        // A file's device type is the product name of the view that saved it. Each list holds the
        // products MainWindow routes to the views that open files with that filter.
        private static readonly string[] namesDCom = { "SingularW2G", "SingularW3G", "SingularW4G", "SingularW4GI2", "2G", "4G", "2GP", "4GP", "4GDS", "DCom", "SL4G", "FL_L2", "FL_L2E" };
        private static readonly string[] namesDM300 = { "DM300", "DMW4GM2", "DMW300_xG", "DMLife", "DMWG300" };
        private static readonly string[] namesSs21LCV = { "Ss21LC", "Ss214G", "Ss21LCV" };
        private static readonly string[] namesSsGsm = { "SsGSM", "SsGPRS", "TS", "TSWxG" };
        private static readonly string[] namesUnioWxG = { "SingularWifi", "TSWifi", "IOWifi", "IOWxG", "LancomP", "DComLan" };
        private static readonly string[] namesVpGsm = { "VpGSM", "VpVoLTE", "VpGPRS", "VpGPRS4G", "TestVolte" };

        public static bool isNameDCom(string deviceType) => Array.IndexOf(namesDCom, deviceType) >= 0;
        public static bool isNameDComFire(string deviceType) => deviceType == "DComFire";
        public static bool isNameDM300(string deviceType) => Array.IndexOf(namesDM300, deviceType) >= 0;
        public static bool isNameWxG(string deviceType) => Array.IndexOf(namesDM300, deviceType) >= 0;
        public static bool isNameIntercom(string deviceType) => deviceType == "IntercomGSM";
        public static bool isNameIntercom4G(string deviceType) => deviceType == "Intercom4G" || deviceType == "EntrySysWifi";
        public static bool isNameIrr8(string deviceType) => deviceType == "Irr8Wifi" || deviceType == "I8WxG";
        /// <summary>
        /// MainWindow routes no product to the Ss21LC view; it takes the files of the product it is named after.
        /// </summary>
        public static bool isNameSs21LC(string deviceType) => deviceType == "Ss21LC";
        public static bool isNameSs21LCV(string deviceType) => Array.IndexOf(namesSs21LCV, deviceType) >= 0;
        public static bool isNameSsGsm(string deviceType) => Array.IndexOf(namesSsGsm, deviceType) >= 0;
        public static bool isNameUnioWxG(string deviceType) => Array.IndexOf(namesUnioWxG, deviceType) >= 0;
        public static bool isNameVpGsm(string deviceType) => Array.IndexOf(namesVpGsm, deviceType) >= 0;
        public static bool isNameVpVolte(string deviceType) => Array.IndexOf(namesVpGsm, deviceType) >= 0;
        public static bool isNameVpVolteM3(string deviceType) => deviceType == "VpVoLTE_M3" || deviceType == "SIPxG";
    }
}
