using System;
using System.Globalization;

namespace StarLauncher.Services
{
    /// <summary>A "major.minor.patch" version; a leading "v" and a missing patch are accepted.</summary>
    public sealed class SemanticVersion : IComparable<SemanticVersion>
    {
        public int Major { get; private set; }
        public int Minor { get; private set; }
        public int Patch { get; private set; }

        private SemanticVersion(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public static bool TryParse(string value, out SemanticVersion version)
        {
            version = null;
            var text = (value ?? string.Empty).Trim();
            if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase)) text = text.Substring(1);
            var parts = text.Split('.');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var numbers = new int[3];
            for (int index = 0; index < parts.Length; index++)
                if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index])) return false;
            version = new SemanticVersion(numbers[0], numbers[1], numbers[2]);
            return true;
        }

        public int CompareTo(SemanticVersion other)
        {
            if (other == null) return 1;
            if (Major != other.Major) return Major.CompareTo(other.Major);
            if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
            return Patch.CompareTo(other.Patch);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", Major, Minor, Patch);
        }
    }
}
