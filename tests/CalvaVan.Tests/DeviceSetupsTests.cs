/*
 * Checks each DeviceSetups builder against the exact dictionary of device keys it must return.
 * Because the whole dictionary is compared, any extra or missing key fails. The tests use this to
 * prove that keys are left out, as for a device with fewer outputs or an unedited field.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CalvaVan.Tests
{
    public class DeviceSetupsTests
    {
        [Fact]
        public void PasswordChangeSendsTheNewPasswordEncrypted()
        {
            var setup = DeviceSetups.PasswordChange("secret");

            // The expected value is built with Helper.CryptDevicePassword, so this only ties the
            // two together; HelperTests pins the digest itself.
            Assert.Equal(new Dictionary<string, string> { ["cmd_pwd"] = Helper.CryptDevicePassword("secret") }, setup);
        }

        [Fact]
        public void LockStoresPasswordAndFlagsAndLocks()
        {
            var setup = DeviceSetups.Lock("1234", "3");

            Assert.Equal(new Dictionary<string, string> { ["lockPassword"] = "1234", ["lockFlags"] = "3", ["cmd_lock"] = "1" }, setup);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        public void LockWithoutPasswordSendsNothing(string password)
        {
            // Null and empty passwords both give an empty dictionary, so nothing is locked without
            // a password.
            Assert.Empty(DeviceSetups.Lock(password, "3"));
        }

        [Fact]
        public void TemporaryUnlockKeepsTheLockSettings()
        {
            Assert.Equal(new Dictionary<string, string> { ["cmd_unlock"] = "1234" }, DeviceSetups.Unlock("1234", false));
        }

        [Fact]
        public void PermanentUnlockClearsTheLockSettings()
        {
            var setup = DeviceSetups.Unlock("1234", true);

            // Unlike the temporary unlock above, the permanent one also blanks the stored password
            // and flags.
            Assert.Equal(new Dictionary<string, string> { ["cmd_unlock"] = "1234", ["lockPassword"] = "", ["lockFlags"] = "" }, setup);
        }

        [Theory]
        [InlineData(false, "1")]
        [InlineData(true, "2")]
        public void FactoryResetIsForcedOnlyWhenAsked(bool isForce, string expected)
        {
            Assert.Equal(new Dictionary<string, string> { ["cmd_frst"] = expected }, DeviceSetups.FactoryReset(isForce));
        }

        [Fact]
        public void PhoneSetupStoresOperatorAndMode()
        {
            var setup = DeviceSetups.Phone(0, "Op", "21630", "4G");

            Assert.Equal(new Dictionary<string, string> { ["mobOpName"] = "Op", ["mobOpTech"] = "21630", ["mobModeSel"] = "4G" }, setup);
        }

        [Fact]
        public void PhoneDiscoveryOnlyStartsTheSearch()
        {
            // A first argument of 2 sends only the discovery command with that number and drops
            // the operator fields that 0 stores.
            Assert.Equal(new Dictionary<string, string> { ["cmd_disc"] = "2" }, DeviceSetups.Phone(2, "Op", "21630", "4G"));
        }

        [Fact]
        public void PriorityLeavesOutAnUneditedMonitoringStation()
        {
            // The numbers go out as decimal text, so 0x12 becomes 18 and 0x0C becomes 12; a null
            // second value leaves sia_ch out.
            Assert.Equal(new Dictionary<string, string> { ["pw_ch"] = "18", ["sia_ch"] = "12" }, DeviceSetups.Priority(0x12, 0x0C));
            Assert.Equal(new Dictionary<string, string> { ["pw_ch"] = "2" }, DeviceSetups.Priority(2, null));
        }

        [Fact]
        public void OutputsSendOnlyTheOutputsTheDeviceHas()
        {
            // An output count of 2 keeps the first two of the five states, so o3st to o5st are
            // absent.
            var setup = DeviceSetups.Outputs(2, "SW", "5s", "SW", "SW");

            Assert.Equal(new Dictionary<string, string> { ["o1st"] = "SW", ["o2st"] = "5s" }, setup);
        }

        [Fact]
        public void LoadConfigAcceptsOnlyFilesOfTheGivenDeviceType()
        {
            var file = Path.GetTempFileName();
            try
            {
                var config = new Dictionary<string, string> { ["ip1"] = "127.0.0.1" };
                Helper.SaveConfig(file, new Helper.FileConfig { deviceType = "DCom", config = config });

                // The predicate decides from the saved deviceType; a rejected type or a missing
                // file gives null rather than a dictionary.
                Assert.Equal(config, DeviceSetups.LoadConfig(file, deviceType => deviceType == "DCom"));
                Assert.Null(DeviceSetups.LoadConfig(file, deviceType => deviceType == "DComLan"));
                Assert.Null(DeviceSetups.LoadConfig(file + ".missing", deviceType => true));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
