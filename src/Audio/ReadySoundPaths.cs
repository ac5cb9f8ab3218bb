using System.IO;

using StringComparison = System.StringComparison;
using StringBuilder = System.Text.StringBuilder;

namespace SelroTra.EquipmentTimers.Audio
{
    /// <summary>
    /// Relative-path handling for the mod's custom sound files: one root,
    /// forward-slash relatives, nothing that can leave it.
    /// </summary>
    public static class ReadySoundPaths
    {
        /// <summary>Longest accepted relative path.</summary>
        public const int MaxPathLength = 180;

        /// <summary>
        /// The audio folder (Assets/Audio) under a plugin directory, or null
        /// when the plugin's path is not usable.
        /// </summary>
        public static string AudioRoot(string pluginDirectory)
        {
            if (!IsUsableRoot(pluginDirectory))
                return null;
            // With a plugin directory of C:\Mods\ET the root is C:\Mods\ET\Assets\Audio.
            return Path.Combine(Path.Combine(pluginDirectory, ReadySoundConfig.AssetsFolder),
                ReadySoundConfig.AudioFolder);
        }

        /// <summary>
        /// Where the player edits the configuration, or null when unknown.
        /// Kept at the audio root.
        /// </summary>
        public static string ConfigPath(string pluginDirectory)
        {
            var root = AudioRoot(pluginDirectory);
            return root == null ? null : Path.Combine(root, ReadySoundConfig.FileName);
        }

        /// <summary>True for a rooted path longer than a bare drive root.</summary>
        public static bool IsUsableRoot(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                return false;
            try
            {
                // A rooted path whose full form is 3 characters or less, such as C:\, is refused
                // so a bare drive never becomes the root.
                return Path.IsPathRooted(directory) && Path.GetFullPath(directory).Length > 3;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validates a relative WAV path: "subfolder/file.wav", forward slashes
        /// only, no drive, no leading slash, no traversal, ASCII word characters
        /// plus dash, underscore, space, dot and directory separators.
        /// </summary>
        public static bool IsSafeRelativeWav(string relative, out string normalized, out string reason)
        {
            normalized = null;
            reason = null;
            if (string.IsNullOrWhiteSpace(relative))
            {
                reason = "empty path";
                return false;
            }
            var p = relative.Trim();
            if (p.Length > MaxPathLength)
            {
                reason = $"longer than {MaxPathLength} characters";
                return false;
            }
            // A colon is refused before splitting, which rules out drive prefixes like C:x.wav and
            // NTFS stream suffixes.
            if (p.IndexOf(':') >= 0)
            {
                reason = "drive letters and stream names are not allowed";
                return false;
            }
            if (p.StartsWith("/", StringComparison.Ordinal) || p.StartsWith("\\", StringComparison.Ordinal))
            {
                reason = "absolute paths are not allowed";
                return false;
            }

            // Backslashes are folded to forward slashes first, so "a\\b.wav" normalizes to
            // "a/b.wav".
            var parts = p.Replace('\\', '/').Split('/');
            var builder = new StringBuilder(p.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                // Empty segments catch doubled or trailing separators such as "a//b.wav".
                if (part.Length == 0)
                {
                    reason = "empty path segment";
                    return false;
                }
                if (part == "." || part == "..")
                {
                    reason = "relative traversal is not allowed";
                    return false;
                }
                for (int c = 0; c < part.Length; c++)
                {
                    char ch = part[c];
                    bool ok = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')
                        || ch == '_' || ch == '-' || ch == ' ' || ch == '.';
                    if (!ok)
                    {
                        reason = $"unsupported character '{ch}'";
                        return false;
                    }
                }
                if (i > 0)
                    builder.Append('/');
                builder.Append(part);
            }

            var result = builder.ToString();
            if (!result.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                reason = "the file must end with .wav";
                return false;
            }
            int slash = result.LastIndexOf('/');
            // A bare ".wav" has a name of length 4 and is refused; "a.wav" passes.
            if ((slash < 0 ? result : result.Substring(slash + 1)).Length <= 4)
            {
                reason = "the file name is empty";
                return false;
            }
            normalized = result;
            return true;
        }

        /// <summary>
        /// Resolves a validated relative file against the audio root, refusing
        /// any result that would leave the root. The result is absolute.
        /// </summary>
        public static bool TryResolve(string audioRoot, string relative, out string fullPath, out string reason)
        {
            fullPath = null;
            // Re-validates here so callers cannot resolve an unchecked path.
            if (!IsSafeRelativeWav(relative, out var normalized, out reason))
                return false;
            if (!IsUsableRoot(audioRoot))
            {
                reason = "the plugin audio folder is unknown (no absolute plugin path)";
                return false;
            }
            try
            {
                var root = Path.GetFullPath(audioRoot);
                var combined = Path.GetFullPath(Path.Combine(root,
                    normalized.Replace('/', Path.DirectorySeparatorChar)));
                // The separator is appended so a sibling like Audio2 does not pass a prefix test
                // against Audio.
                var prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    ? root
                    : root + Path.DirectorySeparatorChar;
                // A last check after GetFullPath, in case normalization or the platform still
                // moves the path outside the root.
                if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "the resolved path leaves the audio folder";
                    return false;
                }
                fullPath = combined;
                return true;
            }
            catch (System.Exception e)
            {
                reason = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }
    }
}
