// Stand-in for UnityEngine.AudioModule (not the real assembly): AudioClip knowing its sample count
// and rate (SetData only checks its arguments; the samples are not kept) and AudioSource as a
// component that records what it is asked to play.
// HOST-FACING: AudioSource.OneShots lists every PlayOneShot call (clip, volume, Time.unscaledTime).
// isPlaying is true while a recorded one-shot's clip is alive and its length has not yet elapsed
// on Time.unscaledTime.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0.");
            return new AudioClip
            {
                name = name ?? "",
                samples = lengthSamples,
                frequency = frequency,
            };
        }

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
            => !IsDestroyed && data is not null && offsetSamples >= 0 && offsetSamples < samples;
    }

    public class AudioSource : Behaviour
    {
        public readonly struct OneShot
        {
            public OneShot(AudioClip clip, float volume, float time) { Clip = clip; Volume = volume; Time = time; }
            public AudioClip Clip { get; }
            public float Volume { get; }
            public float Time { get; }
        }

        public List<OneShot> OneShots { get; } = new();

        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }

        public bool isPlaying
        {
            get
            {
                foreach (var shot in OneShots)
                    if (shot.Clip != null && shot.Time + shot.Clip.length > UnityEngine.Time.unscaledTime) return true;
                return false;
            }
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Console.Error.WriteLine("[Unity] PlayOneShot was called with a null AudioClip.");
                return;
            }
            OneShots.Add(new OneShot(clip, volumeScale, UnityEngine.Time.unscaledTime));
        }
    }
}
