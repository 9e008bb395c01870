using System;
using System.IO;

namespace SolneRo.GDSUtilities
{
    public static class BriderexUtilities
    {
        private const string catalogueFileName = "BriderexCE.sdf";

        /// <summary>
        /// The folder of the local SolneRo catalogue, ending in a directory separator.
        /// </summary>
        private static string CatalogueFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Briderex") + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// True when the local catalogue database exists.
        /// </summary>
        public static bool SolneRoInstalled()
        {
            return File.Exists(CatalogueFolder + catalogueFileName);
        }

        /// <summary>
        /// Creates the registry key with first values: the update executable's own folder, the
        /// local catalogue as both the watched file and the database, and a last update early
        /// enough that the first incremental run takes every record.
        /// </summary>
        public static void InstallRegistry()
        {
            string installationPath = AppDomain.CurrentDomain.BaseDirectory;
            if (!installationPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                installationPath += Path.DirectorySeparatorChar;
            }
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.BriderexGDSInstallationPath.ToString(), installationPath);
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.BriderexGDSFilterFilePath.ToString(), CatalogueFolder);
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.BriderexGDSFilterFileName.ToString(), catalogueFileName);
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.DATABASE_PATH.ToString(), CatalogueFolder);
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.DATABASE_FILENAME.ToString(), catalogueFileName);
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.DATA_PROVIDER.ToString(), DataProvider.SqlServerCe.ToString());
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.LAST_UPDATE.ToString(), DateTime.MinValue.ToString("u"));
        }
    }
}
