/*
 * Tests Helper's static members. The isProduct routing predicates and the isName file filters are
 * found by reflection and checked against every product name. Firmware version and protocol
 * checks, the password digest, hex parsing, unicode escaping, G.711 μ-law encoding and the config
 * file round trip are then checked on fixed inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace CalvaVan.Tests
{
    public class HelperTests
    {
        private static bool Call(string predicate, string name)
        {
            // Calls a public static Helper predicate by name with the one string argument and
            // reads its bool result.
            return (bool)typeof(Helper).GetMethod(predicate).Invoke(null, new object[] { name });
        }

        private static IEnumerable<MethodInfo> Predicates(string prefix)
        {
            return typeof(Helper).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name.StartsWith(prefix));
        }

        /// <summary>The product names MainWindow routes: each isProductX names product X.</summary>
        private static IEnumerable<string> Products()
        {
            // Product names come from method names, so isProductDCom yields DCom;
            // isProductIntercom is left out, and it takes both IntercomGSM and Intercom4G, as the
            // theory below checks.
            return Predicates("isProduct").Where(m => m.Name != "isProductIntercom").Select(m => m.Name.Substring("isProduct".Length));
        }

        [Fact]
        public void EveryProductIsTakenByItsOwnRoutingPredicateOnly()
        {
            var routing = Predicates("isProduct").Where(m => m.Name != "isProductIntercom").ToList();
            // The fixed count of 44 makes adding or removing an isProduct method fail here until
            // the number is updated.
            Assert.Equal(44, routing.Count);
            foreach (var product in Products())
            {
                var taking = routing.Where(m => (bool)m.Invoke(null, new object[] { product })).Select(m => m.Name);
                // Exactly one predicate, its own, may accept each name, so a predicate that also
                // matches a similar name fails.
                Assert.Equal(new[] { "isProduct" + product }, taking);
            }
        }

        [Theory]
        [InlineData("IntercomGSM", true)]
        [InlineData("Intercom4G", true)]
        [InlineData("Intercom", false)]
        [InlineData("EntrySysWifi", false)]
        public void IntercomFamilyIsBothIntercoms(string product, bool expected)
        {
            Assert.Equal(expected, Helper.isProductIntercom(product));
        }

        /// <summary>
        /// Each filter takes the files of every product that MainWindow (after NOTES.md's table)
        /// routes to a view opening files with it, and no other product's files.
        /// </summary>
        [Theory]
        [InlineData("isNameDCom", "SingularW2G SingularW3G SingularW4G SingularW4GI2 2G 4G 2GP 4GP 4GDS DCom SL4G FL_L2 FL_L2E")]
        [InlineData("isNameDComFire", "DComFire")]
        [InlineData("isNameDM300", "DM300 DMW4GM2 DMW300_xG DMLife DMWG300")]
        [InlineData("isNameWxG", "DM300 DMW4GM2 DMW300_xG DMLife DMWG300")]
        [InlineData("isNameIntercom", "IntercomGSM")]
        [InlineData("isNameIntercom4G", "Intercom4G EntrySysWifi")]
        [InlineData("isNameIrr8", "Irr8Wifi I8WxG")]
        [InlineData("isNameSs21LC", "Ss21LC")]
        [InlineData("isNameSs21LCV", "Ss21LC Ss214G Ss21LCV")]
        [InlineData("isNameSsGsm", "SsGSM SsGPRS TS TSWxG")]
        [InlineData("isNameUnioWxG", "SingularWifi TSWifi IOWifi IOWxG LancomP DComLan")]
        [InlineData("isNameVpGsm", "VpGSM VpVoLTE VpGPRS VpGPRS4G TestVolte")]
        [InlineData("isNameVpVolte", "VpGSM VpVoLTE VpGPRS VpGPRS4G TestVolte")]
        [InlineData("isNameVpVolteM3", "VpVoLTE_M3 SIPxG")]
        public void FileFilterTakesTheFilesOfItsViewsProductsOnly(string filter, string products)
        {
            var own = products.Split(' ');
            foreach (var product in Products())
            {
                // Both directions are checked over every product: a listed product that the filter
                // rejects and an unlisted one that it accepts both fail, and the message names the
                // filter and the product.
                Assert.True(own.Contains(product) == Call(filter, product), filter + " " + product);
            }
        }

        [Theory]
        [InlineData("v2.0.500", "v2.0.500", true)]
        [InlineData("v2.0.499", "v2.0.500", false)]
        [InlineData("v2.1.0", "v2.0.500", true)]
        [InlineData("v1.16.306", "v1.9.999", true)]
        [InlineData("v3.0.1069", "v2.4.621", true)]
        [InlineData("v1.15.284", null, true)]
        [InlineData("v1.15.283", null, false)]
        [InlineData("v2.0", "v1.0.0", false)]
        [InlineData("2.0.500", "v1.0.0", false)]
        [InlineData("v2.0.500b", "v1.0.0", false)]
        [InlineData("", null, false)]
        [InlineData(null, null, false)]
        public void FirmwareVersionIsComparedNumberByNumber(string version, string minVersion, bool expected)
        {
            // From the rows: numbers compare as integers, so v1.16.306 beats v1.9.999. The text
            // needs a leading v and exactly three numbers with no suffix. A null minimum acts as
            // v1.15.284, and null or empty text is never supported.
            Assert.Equal(expected, Helper.IsSupportedVersion(version, minVersion));
        }

        [Fact]
        public void TheDefaultMinimumIsTheSupportedVersion()
        {
            Assert.True(Helper.IsSupportedVersion(Helper.GetSupportedVersion()));
            Assert.False(Helper.IsSupportedVersion("v1.15.283"));
        }

        [Theory]
        [InlineData("0", 0, true)]
        [InlineData("0", 1, false)]
        [InlineData("1", 1, true)]
        [InlineData("2", 1, true)]
        [InlineData("-1", 0, false)]
        [InlineData("x", 0, false)]
        [InlineData(null, 0, false)]
        public void ProtocolLevelIsReachedFromSerComp(string serComp, int level, bool expected)
        {
            // serComp must be an integer at least equal to the level; text that is not a number,
            // null, and -1 against level 0 all give false.
            Assert.Equal(expected, Helper.IsCompatibleProtocol(serComp, level));
        }

        [Fact]
        public void DevicePasswordIsSentAsItsHash()
        {
            // Null and empty passwords give empty text rather than a digest; the fixed digest for
            // 1234 pins the algorithm and its lowercase hex form.
            Assert.Equal("", Helper.CryptDevicePassword(null));
            Assert.Equal("", Helper.CryptDevicePassword(""));
            Assert.Equal("03a8b86d25d6a428f0d77f506bb86cd40a0c2ffc0652853bf4ed4cd6b1577faf", Helper.CryptDevicePassword("1234"));
        }

        [Theory]
        [InlineData("00ffA5", new byte[] { 0x00, 0xFF, 0xA5 })]
        [InlineData("", new byte[0])]
        [InlineData(null, new byte[0])]
        [InlineData("0", null)]
        [InlineData("zz", null)]
        [InlineData("0x12", null)]
        public void HexTextGivesItsBytesOrNull(string hex, byte[] expected)
        {
            // Two hex digits make one byte, in either case; null and empty give no bytes, while an
            // odd length, a non-hex digit or a 0x prefix gives null.
            Assert.Equal(expected, Helper.HexToByteArray(hex));
        }

        [Fact]
        public void SpecialCharactersTravelAsUnicodeEscapes()
        {
            var text = "Zoë, a;b ő";
            var encoded = Helper.EncodeString(text);

            Assert.Equal("Zo\\u00eb\\u002c a\\u003bb \\u0151", encoded);
            Assert.Equal(text, Helper.DecodeString(encoded));
            // Text that already looks like an escape survives the round trip, so backslashes
            // already in the text are not mistaken for escapes when decoding.
            Assert.Equal(@"C:\users\u0041", Helper.DecodeString(Helper.EncodeString(@"C:\users\u0041")));
        }

        [Theory]
        [InlineData(0, 0xFF)]
        [InlineData(-1, 0x7E)]
        [InlineData(100, 0xF2)]
        [InlineData(1000, 0xCE)]
        [InlineData(-1000, 0x4E)]
        [InlineData(32767, 0x80)]
        [InlineData(-32768, 0x00)]
        public void UlawEncodesKnownSamples(short pcm, int expected)
        {
            // The expected bytes follow G.711 μ-law. For 100, adding the bias 132 gives 232, with
            // exponent 0 and mantissa (232 >> 3) & 15 = 13, and inverting 0x0D gives 0xF2. The
            // extremes saturate to 0x80 and 0x00.
            Assert.Equal((byte)expected, Helper.G711_UlawEncode(pcm));
        }

        [Fact]
        public void SavedFileOpensInItsOwnViewAndNotInAnotherFamilys()
        {
            var path = Path.GetTempFileName();
            try
            {
                var config = new Dictionary<string, string> { { "apn", "internet" }, { "pnr1", "+3612345678/5;" } };
                Helper.SaveConfig(path, new Helper.FileConfig { deviceType = "VpGPRS", config = config });

                var loaded = Helper.LoadConfig(path);

                // The VpGPRS type read back opens in the VpGsm view and is refused by the
                // VpVolteM3 one; every entry, including the slash and semicolon in pnr1, comes
                // back unchanged.
                Assert.True(Helper.isNameVpGsm(loaded.deviceType));
                Assert.False(Helper.isNameVpVolteM3(loaded.deviceType));
                Assert.Equal(config, loaded.config);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void UnreadableFileLoadsAsNull()
        {
            Assert.Null(Helper.LoadConfig(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdc")));
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "apn=internet");
                // A missing file and a plain text file that is not a saved config both load as
                // null rather than throwing.
                Assert.Null(Helper.LoadConfig(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
