using System;

namespace StarLauncher.Services
{
    public static class SelfUpdateService
    {
        public static void CleanupStaleDownloads() { throw new NotImplementedException("Self-update: SemanticVersion, SelfUpdateService, SelfUpdateWindow and the update feed"); }
        public static bool CanWriteInstallDirectory(string directory, out string message) { throw new NotImplementedException("Self-update: SemanticVersion, SelfUpdateService, SelfUpdateWindow and the update feed"); }
        public static void TryDeleteDirectory(string path) { throw new NotImplementedException("Self-update: SemanticVersion, SelfUpdateService, SelfUpdateWindow and the update feed"); }
    }
}
