using System;
using System.Collections.Generic;

namespace CalvaVan
{
    /// <summary>
    /// Builds the setups that DeviceViewAbstraction sends for its own actions and dialogs. Keys named
    /// cmd_* are commands; the others are config keys that the device reports back in its config.
    /// </summary>
    internal static class DeviceSetups
    {
        /// <summary>
        /// The old password travels as the setup's dpwd, which the sender takes from the view's
        /// DevicePassword; the new one is encrypted the same way.
        /// </summary>
        public static Dictionary<string, string> PasswordChange(string newPassword)
        {
            return new Dictionary<string, string> { ["cmd_pwd"] = Helper.CryptDevicePassword(newPassword) };
        }

        /// <summary>
        /// Stores the lock password and flags and locks the device. An empty password locks nothing,
        /// so a device that reports an empty lockPassword is not relocked after programming.
        /// </summary>
        public static Dictionary<string, string> Lock(string password, string flags)
        {
            var setup = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(password))
            {
                setup["lockPassword"] = password;
                setup["lockFlags"] = flags ?? "";
                setup["cmd_lock"] = "1";
            }
            return setup;
        }

        /// <summary>
        /// Unlocks the device with its lock password. A permanent unlock also clears the stored lock
        /// password and flags, so programming does not lock the device again.
        /// </summary>
        public static Dictionary<string, string> Unlock(string password, bool isPermanent)
        {
            var setup = new Dictionary<string, string> { ["cmd_unlock"] = password ?? "" };
            if (isPermanent)
            {
                setup["lockPassword"] = "";
                setup["lockFlags"] = "";
            }
            return setup;
        }

        /// <summary>
        /// 1 is a factory reset; 2 forces it, so the device resets even while it is locked or its
        /// password is not given.
        /// </summary>
        public static Dictionary<string, string> FactoryReset(bool isForce)
        {
            return new Dictionary<string, string> { ["cmd_frst"] = isForce ? "2" : "1" };
        }

        /// <summary>
        /// A discovery index (1 or 2) starts an operator search on that modem; otherwise the operator
        /// and mode choice is stored.
        /// </summary>
        public static Dictionary<string, string> Phone(int discoveryIndex, string operatorName, string operatorTech, string modeSelect)
        {
            if (discoveryIndex > 0)
            {
                return new Dictionary<string, string> { ["cmd_disc"] = discoveryIndex.ToString() };
            }
            return new Dictionary<string, string>
            {
                ["mobOpName"] = operatorName ?? "",
                ["mobOpTech"] = operatorTech ?? "",
                ["mobModeSel"] = modeSelect ?? ""
            };
        }

        /// <summary>
        /// A null monitoring station channel (the mobile-only dialog does not edit it) is left out.
        /// </summary>
        public static Dictionary<string, string> Priority(int serverChannel, int? siaChannel)
        {
            var setup = new Dictionary<string, string> { ["pw_ch"] = serverChannel.ToString() };
            if (siaChannel.HasValue)
            {
                setup["sia_ch"] = siaChannel.Value.ToString();
            }
            return setup;
        }

        /// <summary>
        /// One o{n}st key per output the device has, n counted from 1.
        /// </summary>
        public static Dictionary<string, string> Outputs(int numOutputs, params string[] settings)
        {
            var setup = new Dictionary<string, string>();
            for (int i = 0; i < Math.Min(numOutputs, settings.Length); i++)
            {
                setup[$"o{i + 1}st"] = settings[i];
            }
            return setup;
        }

        /// <summary>
        /// The config of a saved file, or null when the file is unreadable or its device type is
        /// refused.
        /// </summary>
        public static Dictionary<string, string> LoadConfig(string filename, Func<string, bool> isDeviceTypeOk)
        {
            var fileConfig = Helper.LoadConfig(filename);
            if (fileConfig == null || fileConfig.config == null || !isDeviceTypeOk(fileConfig.deviceType))
            {
                return null;
            }
            return fileConfig.config;
        }
    }
}
