/*
 * Runs Helper.CheckUpdate against a local UpdateServer serving a temporary folder. The tests point
 * Helper's static server, tcpPort and category at it and replace askUpdate, so an offer is
 * recorded and declined instead of shown. The fields capture Helper's values as each test instance
 * is built, so Dispose can restore them and delete the folder. With installed version v3.09, only
 * v3.10 may be offered, and a missing host or a closed port must give false.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CalvaVan.Tests
{
    /// <summary>
    /// Helper's oem.prop fields are static state, so every test that sets them runs in this one collection.
    /// </summary>
    [CollectionDefinition("helperstate", DisableParallelization = true)]
    public class HelperStateCollection
    {
    }

    [Collection("helperstate")]
    public class CheckUpdateTests : IDisposable
    {
        private readonly string server = Helper.server;
        private readonly int tcpPort = Helper.tcpPort;
        private readonly string category = Helper.category;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CheckUpdateTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Helper.server = server;
            Helper.tcpPort = tcpPort;
            Helper.category = category;
            Helper.askUpdate = null;
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData("v3.09", false)]
        [InlineData("v3.08", false)]
        [InlineData("v3.10", true)]
        public void OnlyANewerVersionIsOfferedAndADeclinedOneIsNotInstalled(string served, bool offered)
        {
            File.WriteAllText(Path.Combine(folder, "Gate-" + served + ".exe"), "installer");
            // This file is newer but of another category; the server matches only names that begin
            // with the category and a dash, so it must never be offered for Gate.
            File.WriteAllText(Path.Combine(folder, "Other-v9.0.exe"), "installer");
            using (var stand = new UpdateServer(folder, 0))
            {
                Helper.server = "127.0.0.1";
                Helper.tcpPort = stand.Port;
                Helper.category = "Gate";
                string asked = null;
                // The hook declines, so CheckUpdate must return false; asked stays null when no
                // newer version reached it.
                Helper.askUpdate = version =>
                {
                    asked = version;
                    return false;
                };

                Assert.False(Helper.CheckUpdate(null, null, "v3.09"));
                Assert.Equal(offered ? served : null, asked);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("127.0.0.1")]
        public void NoServerOrAnUnreachableOneGivesFalse(string host)
        {
            // Port 0 lets the system pick a free port, and stopping the listener at once leaves a
            // port on which connecting is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Helper.tcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Helper.server = host;
            Helper.askUpdate = version => throw new InvalidOperationException("asked");

            Assert.False(Helper.CheckUpdate(null, null, "v3.09"));
        }
    }
}
