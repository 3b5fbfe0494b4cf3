// Stand-in for the maker's update server (not available here): serves the newest version and installer from a folder.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CalvaVan
{
    /// <summary>
    /// Listens on 127.0.0.1 and answers one line per connection, then closes it: "VERSION category" with the
    /// newest version of the installers named category-version.exe in the folder (nothing when there is none),
    /// "FILE category" with that installer's bytes.
    /// </summary>
    public class UpdateServer : IDisposable
    {
        private readonly string folder;
        private readonly TcpListener listener;

        public UpdateServer(string folder, int port)
        {
            this.folder = folder;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The port listened on (the one picked by the system when 0 was given).</summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Dispose()
        {
            listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            string[] request = (new StreamReader(stream).ReadLine() ?? "").Split(new[] { ' ' }, 2);
            string prefix = (request.Length == 2 ? request[1] : "") + "-";
            string newest = null;
            Version newestVersion = null;
            foreach (string file in Directory.GetFiles(folder, "*.exe"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                Version version;
                if (name.StartsWith(prefix) && Version.TryParse(name.Substring(prefix.Length).TrimStart('v'), out version)
                    && (newestVersion == null || version > newestVersion))
                {
                    newest = file;
                    newestVersion = version;
                }
            }
            if (newest == null)
            {
                return;
            }
            byte[] reply = request[0] == "FILE" ? File.ReadAllBytes(newest)
                : Encoding.UTF8.GetBytes(Path.GetFileNameWithoutExtension(newest).Substring(prefix.Length) + "\n");
            stream.Write(reply, 0, reply.Length);
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: UpdateServer <folder> <port>");
                return;
            }
            using (var server = new UpdateServer(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("Serving " + args[0] + " on 127.0.0.1:" + server.Port + "; Enter stops.");
                Console.ReadLine();
            }
        }
    }
}
