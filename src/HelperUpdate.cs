using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace CalvaVan
{
    public static partial class Helper
    {
        /// <summary>Milliseconds a connect to, or a read from, the update server may take.</summary>
        private const int UpdateTimeoutMs = 3000;

        /// <summary>When set (tests), answers the update question in place of the user.</summary>
        internal static Func<string, bool> askUpdate;

        /// <summary>
        /// Asks the update server of oem.prop (server, tcp_port) for the newest version of <see cref="category"/>.
        /// When it is newer than appVersion and the user agrees, fetches the installer, starts it and returns true.
        /// No server, an unreachable one, no newer version or a declined update give false.
        /// The check keeps nothing between runs, so settingsPath is not used.
        /// </summary>
        public static bool CheckUpdate(System.Windows.Threading.Dispatcher dispatcher, string settingsPath, string appVersion)
        {
            if (String.IsNullOrEmpty(server) || tcpPort <= 0)
            {
                return false;
            }
            string newest;
            try
            {
                newest = Encoding.UTF8.GetString(AskUpdateServer("VERSION")).Trim();
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                return false;
            }
            if (!IsNewerAppVersion(newest, appVersion))
            {
                return false;
            }
            // The question is in a method of its own, so nothing before it loads a WPF type.
            if (!(askUpdate != null ? askUpdate(newest) : AskUserToUpdate(dispatcher, newest)))
            {
                return false;
            }
            byte[] installer;
            try
            {
                installer = AskUpdateServer("FILE");
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                return false;
            }
            if (installer.Length == 0)
            {
                return false;
            }
            string path = Path.Combine(Path.GetTempPath(), "CalvaVan-" + newest + ".exe");
            File.WriteAllBytes(path, installer);
            Process.Start(path);
            return true;
        }

        /// <summary>
        /// Sends the line "request category" and returns everything the server sends until it closes:
        /// the newest version for VERSION, the installer for FILE.
        /// </summary>
        private static byte[] AskUpdateServer(string request)
        {
            using (var client = new TcpClient())
            {
                var connect = client.BeginConnect(server, tcpPort, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(UpdateTimeoutMs))
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }
                client.EndConnect(connect);
                client.ReceiveTimeout = UpdateTimeoutMs;
                var stream = client.GetStream();
                byte[] line = Encoding.UTF8.GetBytes(request + " " + category + "\n");
                stream.Write(line, 0, line.Length);
                var reply = new MemoryStream();
                stream.CopyTo(reply);
                return reply.ToArray();
            }
        }

        /// <summary>True when version ("v3.10") is newer than current ("v3.09"), each dotted part compared as a number.</summary>
        private static bool IsNewerAppVersion(string version, string current)
        {
            Version a, b;
            return Version.TryParse(version.TrimStart('v'), out a) && Version.TryParse(current.TrimStart('v'), out b) && a > b;
        }

        private static bool AskUserToUpdate(System.Windows.Threading.Dispatcher dispatcher, string version)
        {
            string question = String.Format(Translate.GetValue("msgUpdateAvailable"), version);
            return dispatcher.Invoke(() => System.Windows.MessageBox.Show(question, "CalvaVan", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes);
        }
    }
}
