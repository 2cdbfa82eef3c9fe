/*
 * Resolves the roaming application-data folder the program stores its files in, once per process,
 * and moves a folder with the older product name into place when only that one exists.
 * GetCurrentFolder does all its work under a lock and caches the result, so later calls skip the
 * disk checks. Migration first tries a direct move; if that fails with an I/O or access error, it
 * copies into a temporary folder and renames it.
 */
using System;
using System.IO;

namespace StarLauncher.Services
{
    public static class AppDataPaths
    {
        public const string ProductFolderName = "Star-Launcher";
        private const string LegacyProductFolderName = "StarLauncher";
        private static readonly object MigrationLock = new object();
        private static string _currentFolder;

        public static string GetCurrentFolder()
        {
            lock (MigrationLock)
            {
                if (!string.IsNullOrWhiteSpace(_currentFolder)) return _currentFolder;
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var current = Path.Combine(roaming, ProductFolderName);
                var legacy = Path.Combine(roaming, LegacyProductFolderName);
                // Migration runs only when the new folder is absent, so an existing new folder is
                // never overwritten or merged with the legacy one.
                if (!Directory.Exists(current) && Directory.Exists(legacy)) MigrateLegacyFolder(legacy, current);
                Directory.CreateDirectory(current);
                _currentFolder = current;
                return current;
            }
        }

        private static void MigrateLegacyFolder(string legacy, string current)
        {
            try
            {
                Directory.Move(legacy, current);
                return;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Copying under a unique temporary name means the real folder appears only through one
            // final rename; on any failure the temporary copy is removed and the original
            // exception rethrown.
            var temp = current + ".migration-" + Guid.NewGuid().ToString("N");
            try
            {
                CopyDirectory(legacy, temp);
                Directory.Move(temp, current);
            }
            catch
            {
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
                catch { }
                throw;
            }
        }

        private static void CopyDirectory(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), false);
            foreach (var directory in Directory.GetDirectories(source)) CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }
}
