/*
 * Installs an already verified update ZIP using two processes. BeginInstall runs in the live app:
 * it copies the current executable into the ZIP's folder as a helper, writes the handoff as JSON
 * beside it, and starts the helper with --apply-update and that JSON path. RunHelper runs in the
 * helper: it reads and checks the handoff, waits for the app to exit, then extracts and validates
 * the package in a staging folder. It backs up the installed release files and replaces them,
 * rolling back on failure. Finally it cleans up, restarts the app with a completion or recovery
 * flag, and marks the helper for deletion at reboot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;

namespace StarLauncher.Services
{
    /// <summary>
    /// Applies a verified portable ZIP after the user closes the running application.
    /// The helper is a copy of the current executable, so the updated executable is
    /// never asked to replace itself while its launched helper is running from it.
    /// </summary>
    public static class SelfUpdateInstaller
    {
        /// <summary>
        /// The exact set of files a release must contain, and the only files backed up, replaced or
        /// removed in the install folder; other files there are left alone.
        /// </summary>
        private static readonly string[] ReleaseFiles = { "README.md", "release-manifest.json", "SHA256SUMS.txt", "Star-Launcher.exe" };
        /// <summary>
        /// A cap of 1 GiB on the summed uncompressed sizes of all ZIP entries.
        /// </summary>
        private const long MaximumExtractedBytes = 1024L * 1024L * 1024L;
        /// <summary>
        /// MOVEFILE_DELAY_UNTIL_REBOOT; when MoveFileEx gets this flag with a null new name, it
        /// deletes the file at the next restart.
        /// </summary>
        private const int MoveFileDelayUntilReboot = 0x00000004;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        /// <summary>
        /// Helper mode needs exactly two arguments: the literal --apply-update, matched
        /// case-sensitively, and a non-blank path to the handoff file.
        /// </summary>
        public static bool IsHelperMode(string[] arguments)
        {
            return arguments != null
                && arguments.Length == 2
                && string.Equals(arguments[0], "--apply-update", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(arguments[1]);
        }

        public static int RunHelper(string[] arguments)
        {
            if (!IsHelperMode(arguments))
            {
                // Exit codes: 2 for wrong arguments, 1 for a failed update, 0 for success.
                return 2;
            }

            // Taken before anything can throw, so the catch block can still schedule deletion of
            // the helper.
            string helperPath = Assembly.GetExecutingAssembly().Location;
            SelfUpdateCommand command = null;
            try
            {
                // The order matters: the app must have exited before its files are replaced, and
                // cleanup removes the ZIP only after the new files are in place.
                command = ReadCommand(arguments[1]);
                ValidateCommand(command);
                WaitForApplicationExit(command.ParentProcessId);
                ApplyVerifiedPackage(command);
                CleanupSuccessfulUpdate(command, arguments[1]);
                StartApplication(command, true);
                ScheduleHelperDeletion(helperPath);
                return 0;
            }
            catch (Exception exception)
            {
                // Without a parsed command there is no work folder to name, so the message then
                // omits it.
                string preserved = command == null
                    ? string.Empty
                    : "\n\nThe existing portable application was left in place or restored where possible. Update files were retained at:\n" + Path.GetDirectoryName(command.ZipPath);
                MessageBox.Show(
                    "Star-Launcher could not finish the update.\n\n" + exception.Message + preserved + "\n\nYou can download and extract the portable update manually.",
                    "Star-Launcher update failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                if (command != null)
                {
                    // Restarts the existing or restored app with --update-recovery; any failure to
                    // start it is swallowed.
                    TryStartApplication(command, false);
                }
                ScheduleHelperDeletion(helperPath);
                return 1;
            }
        }

        /// <summary>
        /// Requires non-null metadata and an existing ZIP. It throws SelfUpdateException if the ZIP
        /// is missing, the executable has been renamed, or the install folder cannot be written.
        /// </summary>
        public static void BeginInstall(string verifiedZipPath, SelfUpdateMetadata metadata)
        {
            if (metadata == null) { throw new ArgumentNullException("metadata"); }
            if (!File.Exists(verifiedZipPath))
            {
                throw new SelfUpdateException("The verified update ZIP could not be found.");
            }

            string executablePath = Assembly.GetExecutingAssembly().Location;
            string installDirectory = Path.GetDirectoryName(executablePath);
            // ReplaceFile writes the new build as Star-Launcher.exe, so a copy under another name
            // would not be the file that gets replaced.
            if (!string.Equals(Path.GetFileName(executablePath), "Star-Launcher.exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new SelfUpdateException("Automatic update requires the portable executable to be named Star-Launcher.exe.");
            }

            string permissionMessage;
            // Checked before the helper starts, so an unwritable folder fails in this process
            // rather than after the app has exited.
            if (!SelfUpdateService.CanWriteInstallDirectory(installDirectory, out permissionMessage))
            {
                throw new SelfUpdateException(permissionMessage);
            }

            // The helper, the handoff file and the staging and backup folders all live in the
            // ZIP's own folder, which RunHelper names in its error message.
            string workDirectory = Path.GetDirectoryName(verifiedZipPath);
            string helperPath = Path.Combine(workDirectory, "Star-Launcher.UpdateHelper.exe");
            string commandPath = Path.Combine(workDirectory, "update-command.json");
            // The helper is the current build, not the downloaded one; passing true overwrites a
            // helper left from an earlier attempt.
            File.Copy(executablePath, helperPath, true);

            SelfUpdateCommand command = new SelfUpdateCommand
            {
                ParentProcessId = Process.GetCurrentProcess().Id,
                InstallDirectory = installDirectory,
                ZipPath = verifiedZipPath,
                ExpectedVersion = metadata.version,
                DisplayVersion = metadata.displayVersion
            };
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Written as UTF-8 without a byte order mark; ReadCommand reads it back with
            // File.ReadAllText.
            File.WriteAllText(commandPath, serializer.Serialize(command), new UTF8Encoding(false));

            // Quote keeps a path containing spaces as one argument, matching IsHelperMode's
            // requirement of exactly two.
            ProcessStartInfo startInfo = new ProcessStartInfo(helperPath, "--apply-update " + Quote(commandPath))
            {
                UseShellExecute = true,
                WorkingDirectory = workDirectory
            };
            // BeginInstall neither waits nor exits here; the helper waits up to 60 seconds for
            // this process to end.
            Process helper = Process.Start(startInfo);
            if (helper == null)
            {
                throw new SelfUpdateException("The update helper could not be started.");
            }
        }

        /// <summary>
        /// Applies a previously verified ZIP without starting replacement processes.
        /// </summary>
        internal static void ApplyVerifiedPackage(SelfUpdateCommand command)
        {
            // Leftover staging and backup folders are deleted first, so the CreateNew writes
            // during extraction meet an empty folder and the backup holds only copies made now.
            string workDirectory = Path.GetDirectoryName(command.ZipPath);
            string staging = Path.Combine(workDirectory, "staging");
            string backup = Path.Combine(workDirectory, "backup");
            if (Directory.Exists(staging)) { Directory.Delete(staging, true); }
            if (Directory.Exists(backup)) { Directory.Delete(backup, true); }
            Directory.CreateDirectory(staging);

            ExtractSafely(command.ZipPath, staging);
            string packageDirectory = FindAndValidatePackage(staging, command.ExpectedVersion);
            // The backup folder is created only after the package passes validation, so a rejected
            // ZIP changes nothing in the install folder.
            Directory.CreateDirectory(backup);

            // Records which release files existed beforehand, so RollBack deletes files the update
            // added instead of trying to restore them.
            HashSet<string> originallyPresent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in ReleaseFiles)
            {
                string installed = Path.Combine(command.InstallDirectory, name);
                if (File.Exists(installed))
                {
                    originallyPresent.Add(name);
                    File.Copy(installed, Path.Combine(backup, name), true);
                }
            }

            try
            {
                // Files are replaced one at a time. A failure part-way can leave a mix of old and
                // new files, which the catch block undoes.
                foreach (string name in ReleaseFiles)
                {
                    string source = Path.Combine(packageDirectory, name);
                    string target = Path.Combine(command.InstallDirectory, name);
                    ReplaceFile(source, target);
                }
            }
            catch (Exception installException)
            {
                try
                {
                    // Restores the previously present files from the backup and deletes the
                    // others; if this throws, the backup folder is kept and both errors are
                    // reported.
                    RollBack(command.InstallDirectory, backup, originallyPresent);
                }
                catch (Exception rollbackException)
                {
                    throw new SelfUpdateException("Application-file replacement failed, and rollback also encountered a problem. Backup files were retained. Replacement error: " + installException.Message + " Rollback error: " + rollbackException.Message, installException);
                }
                throw new SelfUpdateException("Application-file replacement failed. The previous portable files were restored. " + installException.Message, installException);
            }
        }

        private static string FindAndValidatePackage(string staging, string expectedVersion)
        {
            // Accept only a release folder created by this project. Arbitrary ZIPs must
            // not be able to supply an unrelated executable by placing it near top-level.
            string[] executableMatches = Directory.GetFiles(staging, "Star-Launcher.exe", SearchOption.AllDirectories);
            // Counts matches anywhere under staging, so having no copy fails, and so do two copies
            // at different depths.
            if (executableMatches.Length != 1)
            {
                throw new SelfUpdateException("The staged package did not contain exactly one Star-Launcher.exe.");
            }
            // The folder holding the executable becomes the package root; it can be staging itself
            // or a single release folder inside it.
            string root = Path.GetDirectoryName(executableMatches[0]);
            // The separator is appended so that a sibling folder whose name merely starts with the
            // root's name, such as root + "-old", is not treated as inside it.
            if (Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Any(delegate(string path) { return !path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }))
            {
                throw new SelfUpdateException("The staged package contained files outside its release folder.");
            }

            // Relative paths are sorted and compared ignoring case, so the root must hold exactly
            // the four ReleaseFiles and nothing else; an added notes.txt or any subfolder file
            // fails.
            string[] actual = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(delegate(string path) { return path.Substring(root.Length + 1).Replace('/', '\\'); })
                .OrderBy(delegate(string value) { return value; }, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            string[] expected = ReleaseFiles.OrderBy(delegate(string value) { return value; }, StringComparer.OrdinalIgnoreCase).ToArray();
            if (!actual.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase))
            {
                throw new SelfUpdateException("The staged package contained an unexpected file set.");
            }

            string executable = Path.Combine(root, "Star-Launcher.exe");
            ValidateStagedExecutable(executable, expectedVersion);
            ValidatePackageManifest(root, expectedVersion);
            return root;
        }

        private static void ValidateStagedExecutable(string executable, string expectedVersion)
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(executable);
            Version actual;
            SemanticVersion expected;
            if (!Version.TryParse(versionInfo.FileVersion, out actual)
                || !SemanticVersion.TryParse(expectedVersion, out expected)
                || actual.Major != expected.Major || actual.Minor != expected.Minor || Math.Max(0, actual.Build) != expected.Patch)
            {
                throw new SelfUpdateException("The staged executable version did not match the release feed.");
            }
            if (!string.Equals(versionInfo.ProductName, "Star-Launcher", StringComparison.OrdinalIgnoreCase))
            {
                throw new SelfUpdateException("The staged executable product identity was invalid.");
            }
        }

        private static void ValidatePackageManifest(string root, string expectedVersion)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SelfUpdateReleaseManifest manifest;
            try
            {
                // Any read or parse error becomes a SelfUpdateException, with the original kept as
                // the inner exception.
                manifest = serializer.Deserialize<SelfUpdateReleaseManifest>(File.ReadAllText(Path.Combine(root, "release-manifest.json")));
            }
            catch (Exception exception)
            {
                throw new SelfUpdateException("The staged release manifest was invalid.", exception);
            }
            if (manifest == null
                || !string.Equals(manifest.product, "Star-Launcher", StringComparison.Ordinal)
                || !string.Equals(manifest.channel, "Stable", StringComparison.OrdinalIgnoreCase)
                || !VersionsEqual(manifest.version, expectedVersion)
                || manifest.files == null)
            {
                throw new SelfUpdateException("The staged release manifest did not match the offered update.");
            }
            // SingleOrDefault throws if two entries name the executable; that exception is not
            // wrapped here, but it still ends in RunHelper's catch.
            SelfUpdateReleaseFile executableManifest = manifest.files.SingleOrDefault(delegate(SelfUpdateReleaseFile value) { return string.Equals(value.name, "Star-Launcher.exe", StringComparison.OrdinalIgnoreCase); });
            if (executableManifest == null)
            {
                throw new SelfUpdateException("The staged release manifest did not describe Star-Launcher.exe.");
            }
            string executable = Path.Combine(root, "Star-Launcher.exe");
            // Both the byte size and the SHA-256 must match. The hash comparison ignores case, so
            // a manifest hash in uppercase hex also passes against HashFile's lowercase output.
            if (new FileInfo(executable).Length != executableManifest.size || !string.Equals(HashFile(executable), executableManifest.sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new SelfUpdateException("The staged executable did not match its release manifest.");
            }
            // Splitting on whitespace (an empty separator array) expects exactly "hash name". A
            // second line makes the count wrong, and a "*" before the name makes the name check
            // fail.
            string[] checksum = File.ReadAllText(Path.Combine(root, "SHA256SUMS.txt")).Trim().Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            if (checksum.Length != 2 || !string.Equals(checksum[1], "Star-Launcher.exe", StringComparison.OrdinalIgnoreCase) || !string.Equals(checksum[0], executableManifest.sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new SelfUpdateException("The staged executable checksum file was invalid.");
            }
        }

        private static void ExtractSafely(string zipPath, string destination)
        {
            // The trailing separator makes the prefix test below reject a sibling such as
            // "staging2".
            string fullDestination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    if (archive.Entries.Count == 0)
                    {
                        throw new SelfUpdateException("The update ZIP was empty.");
                    }
                    long totalBytes = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        try
                        {
                            // checked turns a long overflow into an exception, reported the same
                            // way as exceeding the cap; the sum uses each entry's uncompressed
                            // Length.
                            totalBytes = checked(totalBytes + entry.Length);
                        }
                        catch (OverflowException)
                        {
                            throw new SelfUpdateException("The update ZIP expanded beyond the allowed size.");
                        }
                        if (totalBytes > MaximumExtractedBytes)
                        {
                            throw new SelfUpdateException("The update ZIP expanded beyond the allowed size.");
                        }
                        string entryName = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        // Rooted names such as "C:\x" or "\x" are refused before combining,
                        // because Path.Combine would otherwise drop destination and return the
                        // rooted path.
                        if (Path.IsPathRooted(entryName))
                        {
                            throw new SelfUpdateException("The update ZIP contained an unsafe path.");
                        }
                        // GetFullPath resolves ".." segments, so an entry named "..\x.exe"
                        // resolves outside staging and fails the prefix test.
                        string target = Path.GetFullPath(Path.Combine(destination, entryName));
                        if (!target.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new SelfUpdateException("The update ZIP contained an unsafe path.");
                        }

                        // An empty Name means the entry is a folder, since its FullName ends in a
                        // slash.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // CreateNew throws on a duplicate entry name instead of overwriting the
                        // first copy; staging is empty beforehand, so only duplicates within the
                        // ZIP trigger it.
                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
            }
            catch (SelfUpdateException) { throw; }
            catch (Exception exception)
            {
                // Other errors, such as an unreadable archive or an IO failure, are wrapped, with
                // the original kept as the inner exception.
                throw new SelfUpdateException("The update ZIP could not be extracted safely.", exception);
            }
        }

        private static void ReplaceFile(string source, string target)
        {
            // The source is first copied to a uniquely named file in the target's own folder, so
            // the swap into place is a replace or move within one folder.
            string temporary = target + ".update-new-" + Guid.NewGuid().ToString("N");
            File.Copy(source, temporary, true);
            try
            {
                if (File.Exists(target))
                {
                    // The null backup name means File.Replace keeps no extra copy, and true
                    // ignores metadata merge errors.
                    File.Replace(temporary, target, null, true);
                }
                else
                {
                    File.Move(temporary, target);
                }
            }
            finally
            {
                // After a successful Replace or Move the temporary file is gone; it remains only
                // if the swap threw, and any error while deleting it is ignored.
                try { if (File.Exists(temporary)) { File.Delete(temporary); } }
                catch { }
            }
        }

        private static void RollBack(string installDirectory, string backupDirectory, ISet<string> originallyPresent)
        {
            // Walks all ReleaseFiles, not just those already replaced, so every listed file ends
            // up as it was before the install.
            foreach (string name in ReleaseFiles)
            {
                string target = Path.Combine(installDirectory, name);
                if (originallyPresent.Contains(name))
                {
                    ReplaceFile(Path.Combine(backupDirectory, name), target);
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
        }

        private static void WaitForApplicationExit(int processId)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id; the empty
                // catch treats that as the app having already exited.
                Process process = Process.GetProcessById(processId);
                // Waits at most 60,000 ms; a timeout aborts the update before any installed file
                // is touched.
                if (!process.WaitForExit(60000))
                {
                    throw new SelfUpdateException("Star-Launcher did not close within 60 seconds.");
                }
            }
            catch (ArgumentException) { }
        }

        private static SelfUpdateCommand ReadCommand(string path)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Any failure, including a missing or malformed file, is reported as invalid
                // handoff instructions.
                return serializer.Deserialize<SelfUpdateCommand>(File.ReadAllText(path));
            }
            catch (Exception exception)
            {
                throw new SelfUpdateException("The update handoff instructions were invalid.", exception);
            }
        }

        private static void ValidateCommand(SelfUpdateCommand command)
        {
            SemanticVersion expected;
            // Checks every field the later steps rely on; DisplayVersion may be missing because
            // StartApplication falls back to ExpectedVersion.
            if (command == null || command.ParentProcessId <= 0 || string.IsNullOrWhiteSpace(command.InstallDirectory)
                || string.IsNullOrWhiteSpace(command.ZipPath) || !File.Exists(command.ZipPath) || !SemanticVersion.TryParse(command.ExpectedVersion, out expected))
            {
                throw new SelfUpdateException("The update handoff instructions were incomplete.");
            }
            // The folder must still exist, because the backup and the replacement both write into
            // it.
            if (!Directory.Exists(Path.GetFullPath(command.InstallDirectory).TrimEnd(Path.DirectorySeparatorChar)))
            {
                throw new SelfUpdateException("The portable application folder no longer exists.");
            }
        }

        private static void CleanupSuccessfulUpdate(SelfUpdateCommand command, string commandPath)
        {
            // TryDelete ignores errors, so a leftover ZIP or handoff file does not turn a finished
            // update into a reported failure.
            string workDirectory = Path.GetDirectoryName(command.ZipPath);
            SelfUpdateService.TryDeleteDirectory(Path.Combine(workDirectory, "staging"));
            SelfUpdateService.TryDeleteDirectory(Path.Combine(workDirectory, "backup"));
            TryDelete(command.ZipPath);
            TryDelete(commandPath);
        }

        private static void StartApplication(SelfUpdateCommand command, bool success)
        {
            string executable = Path.Combine(command.InstallDirectory, "Star-Launcher.exe");
            // The restarted app receives --update-complete with the version to show, or
            // --update-recovery after a failed install.
            string arguments = success
                ? "--update-complete " + Quote(command.DisplayVersion ?? command.ExpectedVersion)
                : "--update-recovery";
            ProcessStartInfo startInfo = new ProcessStartInfo(executable, arguments)
            {
                UseShellExecute = true,
                WorkingDirectory = command.InstallDirectory
            };
            if (Process.Start(startInfo) == null)
            {
                throw new SelfUpdateException("The updated Star-Launcher could not be restarted.");
            }
        }

        private static void TryStartApplication(SelfUpdateCommand command, bool success)
        {
            try { StartApplication(command, success); }
            catch { }
        }

        private static void ScheduleHelperDeletion(string helperPath)
        {
            // Marks the helper for deletion at the next restart, because a running executable's
            // own file cannot be deleted; failures are ignored.
            try { MoveFileEx(helperPath, null, MoveFileDelayUntilReboot); }
            catch { }
        }

        /// <summary>
        /// Both sides are normalized and then parsed; if either fails to parse, the result is false
        /// rather than an exception.
        /// </summary>
        private static bool VersionsEqual(string left, string right)
        {
            SemanticVersion leftVersion;
            SemanticVersion rightVersion;
            return SemanticVersion.TryParse(NormalizeVersion(left), out leftVersion) && SemanticVersion.TryParse(NormalizeVersion(right), out rightVersion) && leftVersion.CompareTo(rightVersion) == 0;
        }

        /// <summary>
        /// Example: "1.4" parses with Build -1 and becomes "1.4.0"; a string that does not parse as
        /// Version is returned unchanged for SemanticVersion to judge.
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            Version parsed;
            if (Version.TryParse(value, out parsed))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
            }
            return value;
        }

        /// <summary>
        /// Returns lowercase hex, 64 characters for the 32-byte digest, which is the form
        /// ValidatePackageManifest compares against the manifest and checksum file.
        /// </summary>
        internal static string HashFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder builder = new StringBuilder();
                foreach (byte value in sha.ComputeHash(stream))
                {
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }

        private static string Quote(string value)
        {
            // Embedded quotes are escaped with a backslash, and the whole value is wrapped in
            // quotes so it stays one command-line argument.
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) { File.Delete(path); } }
            catch { }
        }
    }
}
