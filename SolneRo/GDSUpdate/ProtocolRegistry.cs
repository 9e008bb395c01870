/*
 * Registers and removes a briderex URL protocol under HKEY_CLASSES_ROOT. Its open command launches
 * SolneRoProtocolHelper.exe from this program's base directory, passing the link as the argument.
 */
using System;
using Microsoft.Win32;

namespace SolneRo.GDSUpdate
{
    static class ProtocolRegistry
    {
        #region Class Methods

        public static void AddKeys()
        {
            RegistryKey rootKey = Registry.ClassesRoot.CreateSubKey("briderex");
            rootKey.SetValue("", "URL:Briderex Protocol");
            rootKey.SetValue("URL Protocol", "");
            
            RegistryKey shellKey = rootKey.CreateSubKey("shell")
                .CreateSubKey("open")
                .CreateSubKey("command");
            // Both the path and %1 are quoted, so spaces in either stay within one argument.
            shellKey.SetValue("", "\"" + AppDomain.CurrentDomain.BaseDirectory + "SolneRoProtocolHelper.exe\" \"%1\"");
            shellKey.Close();
            rootKey.Close();
        }

        public static void RemoveKeys()
        {
            // Errors, such as the key already being gone, are ignored.
            try
            {
                Registry.ClassesRoot.DeleteSubKeyTree("briderex");
            }
            catch (Exception) { }
        }

        #endregion
    }
}
