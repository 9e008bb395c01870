using System;
using Microsoft.Win32;

namespace SolneRo.GDSUtilities
{
    /// <summary>
    /// The settings and the last update's outcome, as values of one key under
    /// HKEY_LOCAL_MACHINE\SOFTWARE, so that the service running as LocalSystem reads them too.
    /// </summary>
    public static class BriderexRegistry
    {
        private const string keyPath = @"SOFTWARE\Briderex";

        public enum GDSKeys
        {
            BriderexGDSInstallationPath,
            BriderexGDSFilterFilePath,
            BriderexGDSFilterFileName,
            DATA_PROVIDER,
            DATABASE_PATH,
            DATABASE_FILENAME,
            LAST_UPDATE,
            LAST_UPDATE_EXTENT,
            LAST_UPDATE_NUMBER_OF_DOCUMENTS,
            LAST_UPDATE_RESULT
        }

        /// <summary>
        /// Returns null when the key or the value does not exist.
        /// </summary>
        public static string ReadKeyValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }

        public static void WriteKeyValue(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        public static bool IsRegistryInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key != null;
            }
        }
    }
}
