/*
 * Both public readers open HKEY_LOCAL_MACHINE and share one value reader. ReadRegKey uses the
 * process's default registry view, while ReadRegKey64 forces the 64-bit view, so a 32-bit process
 * can reach keys that redirection would hide.
 */
using Microsoft.Win32;

namespace seltetra
{
    /// <summary>
    /// Reads registry values as strings; a missing key or value reads as an empty string.
    /// </summary>
    public class RegistryUtil
    {
        public enum Hive
        {
            HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine
        }

        public static string ReadRegKey(string subkey, string valueName)
        {
            return ReadValue(Registry.LocalMachine, subkey, valueName);
        }

        public static string ReadRegKey64(Hive hive, string subkey, string valueName)
        {
            // OpenBaseKey hands back a key the caller must dispose, so it sits in its own using
            // block.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Registry64))
            {
                return ReadValue(baseKey, subkey, valueName);
            }
        }

        private static string ReadValue(RegistryKey baseKey, string subkey, string valueName)
        {
            using (RegistryKey key = baseKey.OpenSubKey(subkey))
            {
                object value = key == null ? null : key.GetValue(valueName);
                return value == null ? string.Empty : value.ToString();
            }
        }
    }
}
