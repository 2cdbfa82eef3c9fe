using System;

namespace StarLauncher.Services
{
    public sealed class SemanticVersion : IComparable<SemanticVersion>
    {
        public int Major { get { throw new NotImplementedException("Self-update: SemanticVersion, SelfUpdateService, SelfUpdateWindow and the update feed"); } }
        public int Minor { get { throw new NotImplementedException("Self-update: SemanticVersion, SelfUpdateService, SelfUpdateWindow and the update feed"); } }
        public int Patch { get { throw new NotImplementedException("Self-update: SemanticVersion, SelfUpdateService, SelfUpdateWindow and the update feed"); } }
        public static bool TryParse(string value, out SemanticVersion version) { throw new NotImplementedException("Self-update: SemanticVersion, SelfUpdateService, SelfUpdateWindow and the update feed"); }
        public int CompareTo(SemanticVersion other) { throw new NotImplementedException("Self-update: SemanticVersion, SelfUpdateService, SelfUpdateWindow and the update feed"); }
    }
}
