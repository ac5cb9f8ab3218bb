// Stand-in for UnityEngine.AudioModule (not the real assembly): AudioClip holding its samples and
// AudioSource as a component that records what it is asked to play.
// HOST-FACING: AudioSource.OneShots lists every PlayOneShot call (clip, volume, Time.unscaledTime);
// AudioClip.GetData reads samples back. isPlaying is true while a recorded one-shot's clip is
// alive and its length has not yet elapsed on Time.unscaledTime.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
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
                channels = channels,
                frequency = frequency,
                _data = new float[(long)lengthSamples * channels],
            };
        }

        // Like Unity, data longer than the room after offsetSamples wraps round to the start.
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (IsDestroyed || data is null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) _data[(at + i) % _data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (IsDestroyed || data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(at + i) % _data.Length];
            return true;
        }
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

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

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
