using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace StarLauncher.Services
{
    /// <summary>Decides how a keybind chart location opens: a web address, an Internet Shortcut or a local image/PDF.</summary>
    public sealed class KeybindLocationService
    {
        private static readonly string[] LocalFileExtensions = { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".pdf" };

        /// <summary>
        /// Web addresses are tested before File.Exists, so a URL is never looked up as a file. A
        /// .url file passes only if it points to an http or https address.
        /// </summary>
        public KeybindLocationResult Validate(string path)
        {
            var location = (path ?? string.Empty).Trim();
            if (location.Length == 0) return Invalid("no location is set");
            if (IsWebAddress(location)) return new KeybindLocationResult { Kind = KeybindLocationKind.WebAddress, TargetUrl = location };
            if (!File.Exists(location)) return Invalid("the file \"" + location + "\" was not found");
            var extension = Path.GetExtension(location);
            if (string.Equals(extension, ".url", StringComparison.OrdinalIgnoreCase))
            {
                var target = ReadShortcutUrl(location);
                return IsWebAddress(target)
                    ? new KeybindLocationResult { Kind = KeybindLocationKind.InternetShortcut, TargetUrl = target }
                    : Invalid("the Internet Shortcut does not point to an http or https address");
            }
            if (LocalFileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                return new KeybindLocationResult { Kind = KeybindLocationKind.LocalFile };
            return Invalid("\"" + extension + "\" files are not supported; use a PNG, JPG, WEBP, GIF or PDF file, an Internet Shortcut or a web address");
        }

        public ProcessStartInfo CreateShellStartInfo(string path)
        {
            return new ProcessStartInfo(path) { UseShellExecute = true };
        }

        /// <summary>
        /// Only absolute http or https addresses that have a host qualify; file and other schemes
        /// are rejected.
        /// </summary>
        internal static bool IsWebAddress(string value)
        {
            Uri uri;
            return Uri.TryCreate(value ?? string.Empty, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && !string.IsNullOrEmpty(uri.Host);
        }

        /// <summary>
        /// Only a URL= line inside the [InternetShortcut] section counts, and the first one wins;
        /// any other section header stops matching. With no such line the result is empty, which
        /// Validate rejects.
        /// </summary>
        private static string ReadShortcutUrl(string path)
        {
            bool inSection = false;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal)) inSection = string.Equals(line, "[InternetShortcut]", StringComparison.OrdinalIgnoreCase);
                else if (inSection && line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase)) return line.Substring(4).Trim();
            }
            return string.Empty;
        }

        private static KeybindLocationResult Invalid(string error)
        {
            return new KeybindLocationResult { Kind = KeybindLocationKind.Invalid, Error = error };
        }
    }
}
