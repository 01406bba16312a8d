using System;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace Malcolm
{
    /// <summary>
    /// Helpers shared by the pages. They reach the one MalcolmControl that the program creates,
    /// which App hands to MalCtrl at start.
    /// </summary>
    public static class MalcolmUtil
    {
        private const string RegKeyMalcolm = @"Software\Malcolm";
        private const string RegKeyInternalTest = "InternalTest";

        public static MalcolmControl MalCtrl;

        /// <summary>
        /// Whether the device supports the feature.
        /// </summary>
        public static bool ValidateFeature(MalcolmControlID AID)
        {
            return MalCtrl.IsFeatureSupported(AID);
        }

        /// <summary>
        /// Reads the feature's on/off from the device, shows it on the item and returns it.
        /// </summary>
        public static bool UpdateFeatureValue(MalcolmControlID AID, THXFeatureItem item)
        {
            bool enabled = MalCtrl.GetParamBool(AID);
            item.IsChecked = enabled;
            return enabled;
        }

        /// <summary>
        /// Sets the button from the device. A null button is left alone.
        /// </summary>
        public static void UpdateToggleButtonValue(MalcolmControlID AID, ToggleButton button)
        {
            if (button != null)
                button.IsChecked = MalCtrl.GetParamBool(AID);
        }

        /// <summary>
        /// The program runs in its internal test mode when the current user's InternalTest value
        /// is "1".
        /// </summary>
        public static bool IsInternalTest()
        {
            return GetCurrentUserRegistryKey("", RegKeyInternalTest, "0") == "1";
        }

        /// <summary>
        /// Reads a string value under the program's key in HKEY_CURRENT_USER, or defaultValue when
        /// there is none.
        /// </summary>
        public static string GetCurrentUserRegistryKey(string subKey, string name, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GetRegistryPath(subKey)))
            {
                if (key == null)
                    return defaultValue;

                return Convert.ToString(key.GetValue(name, defaultValue));
            }
        }

        /// <summary>
        /// Writes a string value under the program's key in HKEY_CURRENT_USER.
        /// </summary>
        public static void SetCurrentUserRegistryKey(string subKey, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(GetRegistryPath(subKey)))
            {
                key.SetValue(name, value);
            }
        }

        private static string GetRegistryPath(string subKey)
        {
            if (subKey == "")
                return RegKeyMalcolm;

            return RegKeyMalcolm + @"\" + subKey;
        }
    }
}
