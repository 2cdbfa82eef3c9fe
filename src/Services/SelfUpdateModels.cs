using System;
using System.Collections.Generic;

namespace StarLauncher.Services
{
    /// <summary>The update feed document; member names are the feed's lower-case JSON names.</summary>
    public sealed class SelfUpdateMetadata
    {
        public string version { get; set; }
        public string displayVersion { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    /// <summary>The hand-off from the running application to its update helper.</summary>
    public sealed class SelfUpdateCommand
    {
        public int ParentProcessId { get; set; }
        public string InstallDirectory { get; set; }
        public string ZipPath { get; set; }
        public string ExpectedVersion { get; set; }
        public string DisplayVersion { get; set; }
    }

    public sealed class SelfUpdateReleaseManifest
    {
        public string product { get; set; }
        public string channel { get; set; }
        public string version { get; set; }
        public List<SelfUpdateReleaseFile> files { get; set; }
    }

    public sealed class SelfUpdateReleaseFile
    {
        public string name { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    public sealed class SelfUpdateException : Exception
    {
        public SelfUpdateException(string message) : base(message) { }
        public SelfUpdateException(string message, Exception innerException) : base(message, innerException) { }
    }
}
