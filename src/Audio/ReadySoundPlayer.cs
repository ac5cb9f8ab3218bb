/*
 * Plays a validated relative WAV path as a 2D one-shot. TryPlay first lets ProcessRetired destroy
 * due clips, then resolves the path under the root set by Initialize. TryLoadClip reuses a cached
 * clip or decodes the file with WavDecoder into a new AudioClip, and EnsureSource lazily creates
 * the one hidden AudioSource. The cache, retired list, warned keys, host and source are shared
 * static state. Clips replaced or evicted from the cache go through Retire, so their destruction
 * waits on ClipRetentionPolicy, and Shutdown destroys all of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

using Object = UnityEngine.Object;
using HideFlags = UnityEngine.HideFlags;

namespace SelroTra.EquipmentTimers.Audio
{
    /// <summary>
    /// Plays bundled WAV files: a dedicated GameObject with an AudioSource,
    /// clips decoded once and cached by path + size + write time. The source
    /// plays 2D one-shots straight through Unity audio.
    /// </summary>
    internal static class ReadySoundPlayer
    {
        /// <summary>
        /// Cap on distinct keys ShouldWarn remembers; once 24 are stored, every new key returns
        /// false instead of the set growing.
        /// </summary>
        private const int MaxWarnedKeys = 24;

        private static GameObject _host;
        private static AudioSource _source;
        /// <summary>
        /// Absolute Assets/Audio folder from Initialize, or null when the plugin directory is
        /// unusable, in which case every TryPlay fails inside TryResolve.
        /// </summary>
        private static string _audioRoot;

        /// <summary>
        /// The file size and last-write UTC ticks recorded when the clip was decoded, compared with
        /// the file on each load to notice edits.
        /// </summary>
        private sealed class CachedClip
        {
            public long Length;
            public long WriteTicks;
            public AudioClip Clip;
        }

        /// <summary>
        /// A clip dropped from the cache, with the unscaled time ClipRetentionPolicy returned for
        /// it.
        /// </summary>
        sealed class RetiredClip
        {
            public AudioClip Clip;
            public float RetireAt;
        }

        private static readonly Dictionary<string, CachedClip> Cache = new Dictionary<string, CachedClip>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Clips dropped from the cache, destroyed once the retention policy allows.</summary>
        readonly static List<RetiredClip> Retired = new List<RetiredClip>();

        internal static string AudioRoot { get { return _audioRoot; } }

        internal static void Initialize(string pluginDirectory)
        {
            _audioRoot = ReadySoundPaths.AudioRoot(pluginDirectory);
        }

        /// <summary>True the first time a (cue) key is seen; bounded.</summary>
        internal static bool ShouldWarn(string key)
        {
            // Null or empty keys never warn; HashSet.Add returns false for a key already present,
            // so each key yields true once until Shutdown clears the set.
            if (string.IsNullOrEmpty(key))
                return false;
            if (Warned.Count >= MaxWarnedKeys)
                return false;
            return Warned.Add(key);
        }

        /// <summary>
        /// Each Destroy has its own try so one failing call does not stop the rest; nulling the
        /// source makes the next EnsureSource build a fresh host, and clearing Warned lets keys
        /// warn again.
        /// </summary>
        internal static void Shutdown()
        {
            try
            {
                if (_host != null)
                    Object.Destroy(_host);
            }
            catch { }
            _host = null;
            _source = null;
            foreach (var kv in Cache)
            {
                try
                {
                    if (kv.Value != null && kv.Value.Clip != null)
                        Object.Destroy(kv.Value.Clip);
                }
                catch { }
            }
            foreach (var entry in Retired)
            {
                try
                {
                    if (entry != null && entry.Clip != null)
                        Object.Destroy(entry.Clip);
                }
                catch { }
            }
            Cache.Clear();
            Retired.Clear();
            Warned.Clear();
        }

        /// <summary>
        /// Reads the clip length inside a try, using 0 if the property throws, and queues the clip
        /// with the retire time the policy computes from the current unscaled time and that length.
        /// </summary>
        static void Retire(AudioClip clip)
        {
            if (clip == null)
                return;
            float length;
            try
            {
                length = clip.length;
            }
            catch
            {
                length = 0f;
            }
            Retired.Add(new RetiredClip
            {
                Clip = clip,
                RetireAt = ClipRetentionPolicy.RetireAt(Time.unscaledTime, length)
            });
        }

        static void ProcessRetired()
        {
            if (Retired.Count == 0)
                return;
            var now = Time.unscaledTime;
            // If querying isPlaying throws, the source is treated as playing, and that flag is
            // what ShouldDestroy receives.
            bool playing;
            try
            {
                playing = _source != null && _source.isPlaying;
            }
            catch
            {
                playing = true;
            }
            // Walks backwards so RemoveAt does not shift entries not yet visited; null entries are
            // dropped outright.
            for (int i = Retired.Count - 1; i >= 0; i--)
            {
                var entry = Retired[i];
                if (entry == null)
                {
                    Retired.RemoveAt(i);
                    continue;
                }
                if (ClipRetentionPolicy.ShouldDestroy(now, entry.RetireAt, playing))
                {
                    try
                    {
                        if (entry.Clip != null)
                            Object.Destroy(entry.Clip);
                    }
                    catch { }
                    Retired.RemoveAt(i);
                }
            }
        }

        static void EvictToCapacity()
        {
            // Evicts while the policy reports the cache over MaxCachedClips; the Count check ends
            // the loop on an empty cache whatever the policy answers.
            while (ClipRetentionPolicy.IsOverCapacity(Cache.Count, ClipRetentionPolicy.MaxCachedClips) && Cache.Count > 0)
            {
                string oldestKey = null;
                long oldest = long.MaxValue;
                // Takes a null-valued entry at once, otherwise the one with the smallest
                // WriteTicks, the file with the oldest modification time; with ticks 100, 50 and
                // 200 the 50 entry goes.
                foreach (var kv in Cache)
                {
                    if (kv.Value == null)
                    {
                        oldestKey = kv.Key;
                        break;
                    }
                    if (kv.Value.WriteTicks < oldest)
                    {
                        oldest = kv.Value.WriteTicks;
                        oldestKey = kv.Key;
                    }
                }
                if (oldestKey == null)
                    break;
                var evicted = Cache[oldestKey];
                Cache.Remove(oldestKey);
                if (evicted != null)
                    Retire(evicted.Clip);
            }
        }

        /// <summary>
        /// Loads (if needed) and plays a validated relative WAV. The reason is
        /// empty on success. Never throws into the game loop.
        /// </summary>
        internal static bool TryPlay(string relativeFile, float volume, out string reason)
        {
            reason = null;
            // Retired clips are checked on each play request, since this class has no per-frame
            // update of its own.
            ProcessRetired();
            // TryResolve revalidates the relative path and refuses results outside the audio root;
            // its reason is passed through.
            if (!ReadySoundPaths.TryResolve(_audioRoot, relativeFile, out var full, out reason))
                return false;
            if (!TryLoadClip(full, out var clip, out reason))
                return false;

            var source = EnsureSource();
            if (source == null)
            {
                reason = "the audio source could not be created";
                return false;
            }
            try
            {
                // Clamps to 0..1, so 1.5 plays at 1 and -0.2 at 0.
                var v = volume < 0f ? 0f : volume > 1f ? 1f : volume;
                source.PlayOneShot(clip, v);
                return true;
            }
            catch (Exception e)
            {
                reason = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        private static AudioSource EnsureSource()
        {
            if (_source != null)
                return _source;
            try
            {
                // Reached only while no source exists; HideAndDontSave plus DontDestroyOnLoad keep
                // the host out of the hierarchy and alive across scene loads.
                _host = new GameObject("EquipmentTimersAudio");
                _host.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(_host);
                _source = _host.AddComponent<AudioSource>();
                if (_source == null)
                    return null;
                _source.playOnAwake = false;
                _source.loop = false;
                // A spatialBlend of 0 makes playback fully 2D, independent of the host's position.
                _source.spatialBlend = 0f;
                _source.volume = 1f;
                _source.mute = false;
                return _source;
            }
            catch
            {
                _source = null;
                return null;
            }
        }

        private static bool TryLoadClip(string fullPath, out AudioClip clip, out string reason)
        {
            clip = null;
            reason = null;
            FileInfo info;
            try
            {
                info = new FileInfo(fullPath);
                if (!info.Exists)
                {
                    reason = "the file does not exist";
                    return false;
                }
            }
            catch (Exception e)
            {
                reason = e.GetType().Name + ": " + e.Message;
                return false;
            }

            // A cache hit needs a live clip plus a matching size and write time; replacing or
            // touching the file forces a fresh decode.
            if (Cache.TryGetValue(fullPath, out var cached) && cached != null && cached.Clip != null
                && cached.Length == info.Length && cached.WriteTicks == info.LastWriteTimeUtc.Ticks)
            {
                clip = cached.Clip;
                return true;
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(fullPath);
            }
            catch (Exception e)
            {
                reason = e.GetType().Name + ": " + e.Message;
                return false;
            }
            if (!WavDecoder.TryDecode(bytes, out var wav, out reason))
                return false;

            AudioClip created = null;
            try
            {
                // With stream false the whole sample buffer is supplied up front by SetData below;
                // the clip is named after the file.
                created = AudioClip.Create(info.Name, wav.Frames, wav.Channels, wav.SampleRate, false);
                if (created == null)
                {
                    reason = "Unity refused to create the audio clip";
                    return false;
                }
                // The interleaved samples go to Unity as an IL2CPP float array, written from
                // offset 0.
                var data = new Il2CppStructArray<float>(wav.Samples);
                if (!created.SetData(data, 0))
                {
                    Object.Destroy(created);
                    reason = "Unity refused the sample data";
                    return false;
                }
                // Eviction runs before the insert, and an older clip already stored under this
                // path is retired before its entry is overwritten, so it still reaches a Destroy.
                EvictToCapacity();
                if (Cache.TryGetValue(fullPath, out var stale) && stale != null)
                    Retire(stale.Clip);
                Cache[fullPath] = new CachedClip
                {
                    Length = info.Length,
                    WriteTicks = info.LastWriteTimeUtc.Ticks,
                    Clip = created
                };
                clip = created;
                return true;
            }
            catch (Exception e)
            {
                // The clip is not cached yet, so it is destroyed and a failed load leaks none.
                if (created != null) Object.Destroy(created);
                reason = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }
    }
}
