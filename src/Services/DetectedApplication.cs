namespace StarLauncher.Services
{
    /// <summary>
    /// A detection result. The update service reads only Path, and only from the first match.
    /// </summary>
    public sealed class DetectedApplication
    {
        public string Key { get; set; }
        public string Path { get; set; }
        public string Version { get; set; }
        public string Source { get; set; }
    }
}
