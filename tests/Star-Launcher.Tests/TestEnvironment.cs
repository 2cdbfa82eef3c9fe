using System;
using System.IO;
using StarLauncher.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StarLauncher.Tests
{
    /// <summary>Points the app-data folder (Mono maps ApplicationData to XDG_CONFIG_HOME) at a temporary folder.</summary>
    internal static class TestEnvironment
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "star-launcher-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            // This is set in the static constructor, so it takes effect before Reset or CopyStubs
            // first runs.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        /// <summary>A copy of the repository's stubs/ folder in the work folder, so each test has its own stand-in state.</summary>
        public static string CopyStubs(string work)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            var copy = Path.Combine(work, "stubs");
            Directory.CreateDirectory(copy);
            foreach (var file in Directory.GetFiles(Path.Combine(folder, "stubs")))
                if (!file.EndsWith(".state.json", StringComparison.Ordinal)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            using (var chmod = System.Diagnostics.Process.Start("chmod", "-R +x '" + copy + "'")) chmod.WaitForExit();
            return copy;
        }

        /// <summary>An empty app-data folder, and a new empty work folder for the test.</summary>
        public static string Reset()
        {
            // Only files are deleted here and subfolders stay. Work folders are never reused,
            // because each test gets a new one under this run's Root.
            foreach (var file in Directory.GetFiles(AppDataPaths.GetCurrentFolder())) File.Delete(file);
            var work = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            return work;
        }
    }
}
