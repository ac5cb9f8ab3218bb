using System;
using System.Collections.Generic;


namespace SelroTra.EquipmentTimers.Audio
{
    /// <summary>
    /// What plays when one readiness cue becomes ready.
    /// </summary>
    public enum ReadyCueSource
    {
        /// <summary>The native ready cue is left untouched.</summary>
        Native,
        /// <summary>No cue sound at all.</summary>
        None,
        /// <summary>A Wwise event posted on the cue's emitter.</summary>
        WwiseEvent,
        /// <summary>A Wwise event played through the local player's voice bank.</summary>
        PlayerVoice,
        /// <summary>A .wav file bundled with the plugin.</summary>
        WavFile,
    }

    /// <summary>
    /// One cue's playback rule.
    /// </summary>
    public sealed class ReadyCueEntry
    {
        public ReadyCueEntry(ReadyCueSource source, string eventName, string wavFile, float volume)
        {
            Source = source;
            EventName = eventName;
            WavFile = wavFile;
            Volume = volume;
        }

        public ReadyCueSource Source { get; }

        /// <summary>Wwise or voice-bank event symbol, upper-cased.</summary>
        public string EventName { get; }

        /// <summary>Relative WAV path inside the plugin's audio folder, forward-slash separated.</summary>
        public string WavFile { get; }

        /// <summary>0..1 fraction of the resolved level.</summary>
        public float Volume { get; }

        /// <summary>
        /// Native and Silent carry no event or file, and their volume of 1 is never read for those
        /// sources.
        /// </summary>
        public static ReadyCueEntry Native() => new ReadyCueEntry(ReadyCueSource.Native, null, null, 1f);
        public static ReadyCueEntry Silent() => new ReadyCueEntry(ReadyCueSource.None, null, null, 1f);
    }

    /// <summary>
    /// The parsed ready-sounds.json: a fallback plus explicit per-cue rules.
    /// Missing or invalid fields keep their defaults and are reported as warnings.
    /// </summary>
    public sealed class ReadySoundConfig
    {
        public const string FileName = "ready-sounds.json";
        public const string AudioFolder = "Audio";
        public const string AssetsFolder = "Assets";

        public const string CueWeapon = "weapon";
        public const string CueScanner = "scanner";
        public const string CueMelee = "melee";

        private readonly Dictionary<string, ReadyCueEntry> _cues;

        private ReadySoundConfig(ReadyCueEntry fallback, Dictionary<string, ReadyCueEntry> cues,
            List<string> warnings)
        {
            Fallback = fallback ?? ReadyCueEntry.Native();
            // An absent dictionary becomes an empty case-insensitive one, so For and
            // TryGetExplicit never see null.
            _cues = cues ?? new Dictionary<string, ReadyCueEntry>(StringComparer.OrdinalIgnoreCase);
            Warnings = warnings ?? new List<string>();
        }

        /// <summary>Applies to cues without an explicit entry.</summary>
        public ReadyCueEntry Fallback { get; }

        /// <summary>Parse problems in the order found. Empty for a clean file.</summary>
        public IReadOnlyList<string> Warnings { get; }

        public IReadOnlyDictionary<string, ReadyCueEntry> Cues => _cues;

        /// <summary>The out-of-the-box configuration: weapon and melee native, scanner through the player voice.</summary>
        public static ReadySoundConfig Default()
        {
            // Case-insensitive keys make "Weapon" and "weapon" the same cue; TryParse also
            // lower-cases names.
            var cues = new Dictionary<string, ReadyCueEntry>(StringComparer.OrdinalIgnoreCase)
            {
                { CueWeapon, ReadyCueEntry.Native() },
                { CueMelee, ReadyCueEntry.Native() },
                { CueScanner, new ReadyCueEntry(ReadyCueSource.PlayerVoice,
                    ReadySoundSymbols.PlayerVoiceScan, null, 1f) },
            };
            return new ReadySoundConfig(ReadyCueEntry.Native(), cues, new List<string>());
        }

        /// <summary>The rule for a cue, falling back to the default entry.</summary>
        public ReadyCueEntry For(string cueName)
        {
            // A null name or a null stored entry falls through to the fallback instead of
            // throwing.
            if (cueName != null && _cues.TryGetValue(cueName, out var entry) && entry != null)
                return entry;
            return Fallback;
        }

        /// <summary>True when the file named this cue explicitly.</summary>
        public bool TryGetExplicit(string cueName, out ReadyCueEntry entry)
        {
            // On false the out entry is always null, even when the key exists with a null value.
            entry = null;
            return cueName != null && _cues.TryGetValue(cueName, out entry) && entry != null;
        }

        /// <summary>
        /// Parses a document. Only unreadable JSON or a non-object root fails the
        /// parse; an unusable piece keeps its default and a warning is recorded.
        /// </summary>
        public static bool TryParse(string json, out ReadySoundConfig config, out string error)
        {
            config = null;
            if (!MiniJson.TryParse(json, out var root, out error))
                return false;
            if (root.Kind != JsonKind.Object)
            {
                error = "the document root must be an object.";
                return false;
            }

            var warnings = new List<string>();

            // Unknown keys are ignored.
            var fallback = ReadyCueEntry.Native();
            // A bad "default" keeps the native fallback and records its own warning, after any
            // detail TryReadEntry added.
            if (root.TryGet("default", out var fallbackNode))
            {
                if (TryReadEntry(fallbackNode, "default", warnings, out var parsedFallback))
                    fallback = parsedFallback;
                else
                    warnings.Add("'default' is not a usable cue; keeping the native event.");
            }

            var cues = new Dictionary<string, ReadyCueEntry>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGet("cues", out var cuesNode))
            {
                if (cuesNode.Kind != JsonKind.Object)
                {
                    warnings.Add("'cues' must be an object; every cue keeps the default sound.");
                }
                else
                {
                    foreach (var pair in cuesNode.Members)
                    {
                        // Names are trimmed and lower-cased, so "  Melee " and "melee" collide;
                        // the later duplicate wins.
                        var name = pair.Key == null ? string.Empty : pair.Key.Trim().ToLowerInvariant();
                        if (name.Length == 0)
                        {
                            warnings.Add("a cue entry has an empty name and was ignored.");
                            continue;
                        }
                        if (TryReadEntry(pair.Value, name, warnings, out var entry))
                            cues[name] = entry;
                        else
                            warnings.Add($"cue '{name}' is not usable; it keeps the default sound.");
                    }
                }
            }
            else
            {
                // A missing "cues" object still parses successfully; every cue then uses the
                // fallback.
                warnings.Add("no 'cues' object; every cue keeps the default sound.");
            }

            config = new ReadySoundConfig(fallback, cues, warnings);
            error = null;
            return true;
        }

        private static bool TryReadEntry(JsonValue node, string name, List<string> warnings,
            out ReadyCueEntry entry)
        {
            entry = null;
            if (node == null || node.Kind != JsonKind.Object)
                return false;

            // A "type" that is not a string reads as null and the entry is refused without a
            // warning of its own.
            var type = node.TryGet("type", out var t) ? t.AsString() : null;
            if (type == null)
                return false;

            float volume = 1f;
            // Volume is clamped to 0..1, so -0.5 becomes 0 and 2 becomes 1; a missing key leaves
            // 1.
            if (node.TryGet("volume", out var vNode) && vNode.TryAsDouble(out var v))
                volume = v < 0 ? 0f : v > 1 ? 1f : (float)v;
            else if (vNode != null)
                warnings.Add($"cue '{name}' has a non-numeric volume; using 1.0.");

            var kind = type.Trim().ToLowerInvariant();
            switch (kind)
            {
                case "native":
                case "default":
                    entry = ReadyCueEntry.Native();
                    return true;

                case "none":
                case "off":
                case "silent":
                    entry = ReadyCueEntry.Silent();
                    return true;

                case "wwise":
                case "event":
                    var ev = node.TryGet("event", out var eNode) ? eNode.AsString() : null;
                    // Only symbols in the known list pass, so an unlisted event fails the entry
                    // and the cue keeps the fallback.
                    if (!ReadySoundSymbols.IsSafeSymbol(ev))
                        return false;
                    entry = new ReadyCueEntry(ReadyCueSource.WwiseEvent,
                        ev.Trim().ToUpperInvariant(), null, volume);
                    return true;

                case "playervoice":
                case "voice":
                    var pv = node.TryGet("event", out var pvNode) ? pvNode.AsString() : null;
                    if (!ReadySoundSymbols.IsSafeSymbol(pv))
                        return false;
                    entry = new ReadyCueEntry(ReadyCueSource.PlayerVoice,
                        pv.Trim().ToUpperInvariant(), null, volume);
                    return true;

                case "wav":
                case "file":
                case "audio":
                    var file = node.TryGet("file", out var fNode) ? fNode.AsString() : null;
                    // The stored path is the normalized form, forward slashes and trimmed, not the
                    // raw string from the file.
                    if (!ReadySoundPaths.IsSafeRelativeWav(file, out var normalized, out var reason))
                    {
                        warnings.Add($"cue '{name}' has an unusable file path ({reason}).");
                        return false;
                    }
                    entry = new ReadyCueEntry(ReadyCueSource.WavFile, null, normalized, volume);
                    return true;

                default:
                    // The raw type text is echoed, so the warning shows exactly what the player
                    // wrote.
                    warnings.Add($"cue '{name}' uses the unknown type '{type}'.");
                    return false;
            }
        }
    }
}
