/*
 * Resolves the per-user data folders and files that the other services read and write, and creates
 * them on demand. EnsureFolders first copies a legacy data tree into the current root when only
 * the legacy tree exists, then creates the root and its Recordings subfolder.
 */
using System;
using System.IO;

namespace MzansiCall.Services
{
    public static class AppStorage
    {
        public static string RootFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SolviRia",
            "MzansiCall");

        /// <summary>
        /// Older data location, read here only as a copy source and never written or deleted.
        /// </summary>
        private static string LegacyRootFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SolviRia",
            "Softphone");

        public static string RecordingsFolder => Path.Combine(RootFolder, "Recordings");
        public static string ProfilesFile => Path.Combine(RootFolder, "sip-profiles.json");
        public static string HistoryFile => Path.Combine(RootFolder, "call-history.json");

        public static void EnsureFolders()
        {
            MigrateLegacyDataIfNeeded();
            Directory.CreateDirectory(RootFolder);
            Directory.CreateDirectory(RecordingsFolder);
        }

        private static void MigrateLegacyDataIfNeeded()
        {
            try
            {
                // Any existing current root, even an empty one, skips migration, and so does a
                // missing legacy root, so the copy happens at most once.
                if (Directory.Exists(RootFolder) || !Directory.Exists(LegacyRootFolder))
                {
                    return;
                }

                Directory.CreateDirectory(RootFolder);
                CopyDirectory(LegacyRootFolder, RootFolder);
            }
            catch
            {
                // Never block startup on an old-data migration problem.
            }
        }

        /// <summary>
        /// Copies in two passes. The first recreates every subfolder so that empty ones survive,
        /// and the second copies each file after creating its parent folder. Overwrite is off, so a
        /// file already at the target throws, and the caller's catch absorbs that.
        /// </summary>
        private static void CopyDirectory(string source, string destination)
        {
            foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(source, directory);
                Directory.CreateDirectory(Path.Combine(destination, relative));
            }

            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(source, file);
                var target = Path.Combine(destination, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, false);
            }
        }
    }
}
