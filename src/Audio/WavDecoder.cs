/*
 * Turns a whole WAV file buffer into interleaved float samples. TryDecode checks size and the
 * RIFF/WAVE tags, then walks the chunks to collect the fmt fields and the data chunk's offset and
 * length. It validates channels, rate, bit depth, encoding and duration, then converts each sample
 * with ReadPcm or ReadFloat into a WavClip. Every chunk length is bounded against the buffer
 * during the walk, so the per-sample reads stay inside the data chunk.
 */
using System;

namespace SelroTra.EquipmentTimers.Audio
{
    /// <summary>Decoded clip: interleaved float samples in [-1, 1].</summary>
    public sealed class WavClip
    {
        public WavClip(int sampleRate, int channels, int frames, float[] samples)
        {
            SampleRate = sampleRate;
            Channels = channels;
            Frames = frames;
            Samples = samples;
        }

        public int SampleRate { get; }
        public int Channels { get; }
        public int Frames { get; }

        /// <summary>Frames * Channels interleaved values.</summary>
        public float[] Samples { get; }

        /// <summary>
        /// Duration in seconds: 44100 frames at 22050 Hz gives 2, and a non-positive rate gives 0
        /// instead of dividing by it.
        /// </summary>
        public float Seconds => SampleRate <= 0 ? 0f : (float)Frames / SampleRate;
    }

    /// <summary>
    /// Pure, allocation-bounded WAV decoder for the mod's bundled ready cues:
    /// 8/16/24/32-bit PCM and 32-bit IEEE float, mono or stereo, 8 kHz to 192 kHz,
    /// at most <see cref="MaxSeconds"/> seconds. Every declared length is
    /// checked against the actual buffer before anything is sliced or copied.
    /// </summary>
    public static class WavDecoder
    {
        public const int MaxChannels = 2;
        public const int MaxSeconds = 30;
        public const int MinSampleRate = 8000;
        public const int MaxSampleRate = 192000;
        public const int MaxFileBytes = 32 * 1024 * 1024;

        /// <summary>
        /// WAVE format codes; the extensible form carries the real code in its sub-format field.
        /// </summary>
        private const ushort FormatPcm = 0x0001;
        private const ushort FormatFloat = 0x0003;
        private const ushort FormatExtensible = 0xFFFE;

        /// <summary>Decodes a complete file buffer; on success the clip owns its buffer.</summary>
        public static bool TryDecode(byte[] bytes, out WavClip clip, out string reason)
        {
            clip = null;
            reason = null;
            // 44 bytes is the smallest canonical layout: the 12-byte RIFF header, an 8-byte fmt
            // header with a 16-byte body, and the 8-byte data header.
            if (bytes == null || bytes.Length < 44)
            {
                reason = "file is missing or shorter than a WAV header";
                return false;
            }
            if (bytes.Length > MaxFileBytes)
            {
                reason = $"file is larger than {MaxFileBytes / (1024 * 1024)} MB";
                return false;
            }
            if (!Tag(bytes, 0, "RIFF") || !Tag(bytes, 8, "WAVE"))
            {
                reason = "not a RIFF/WAVE file";
                return false;
            }

            int format = 0;
            int channels = 0;
            int sampleRate = 0;
            int bits = 0;
            int dataOffset = -1;
            int dataLength = 0;

            // Chunks start after the 12-byte RIFF header; each is a 4-byte tag, a 4-byte
            // little-endian length and the body, and a later fmt or data chunk overwrites values
            // from an earlier one.
            int offset = 12;
            while (offset + 8 <= bytes.Length)
            {
                // A length whose top byte has its high bit set reads as negative through ReadInt32
                // and is refused.
                var declared = ReadInt32(bytes, offset + 4);
                int body = offset + 8;
                if (declared < 0)
                {
                    reason = $"chunk at offset {offset} declares a negative length";
                    return false;
                }
                // Comparing against bytes.Length - body avoids overflowing body + declared; past
                // this check the whole body lies inside the buffer.
                if (body > bytes.Length || declared > bytes.Length - body)
                {
                    reason = $"chunk at offset {offset} runs past the end of the file";
                    return false;
                }
                if (Tag(bytes, offset, "fmt "))
                {
                    // 16 bytes cover format, channels, rate, byte rate, block align and bits, so
                    // the read at body+14 stays in range.
                    if (declared < 16)
                    {
                        reason = "the fmt chunk is too small";
                        return false;
                    }
                    format = ReadUInt16(bytes, body);
                    channels = ReadUInt16(bytes, body + 2);
                    sampleRate = ReadInt32(bytes, body + 4);
                    bits = ReadUInt16(bytes, body + 14);
                    // For extensible files the first two bytes of the sub-format GUID at body+24
                    // hold the actual format, which needs the full 40-byte body.
                    if (format == FormatExtensible)
                    {
                        if (declared < 40)
                        {
                            reason = "the WAVE_FORMAT_EXTENSIBLE fmt chunk is too small";
                            return false;
                        }
                        format = ReadUInt16(bytes, body + 24);
                    }
                }
                else if (Tag(bytes, offset, "data"))
                {
                    dataOffset = body;
                    dataLength = declared;
                }

                // Odd-sized chunks are followed by a pad byte, so a declared length of 5 advances
                // 6.
                int advance = declared + (declared & 1);
                // A zero-length chunk still advances past its 8-byte header; a negative length was
                // refused above.
                offset = body + advance;
            }

            if (channels <= 0 || channels > MaxChannels)
            {
                reason = channels <= 0 ? "the file declares no channels" : $"only mono and stereo are supported ({channels} channels)";
                return false;
            }
            if (sampleRate < MinSampleRate || sampleRate > MaxSampleRate)
            {
                reason = $"unsupported sample rate {sampleRate} Hz";
                return false;
            }
            int bytesPerSample;
            switch (bits)
            {
                case 8:
                case 16:
                case 24:
                case 32:
                    break;
                default:
                    reason = $"unsupported bit depth {bits}";
                    return false;
            }
            // Accepts PCM at any of the four depths, or IEEE float only at 32 bits.
            if (format != FormatPcm && !(format == FormatFloat && bits == 32))
            {
                reason = $"unsupported encoding (format {format}, {bits} bit); only PCM and 32-bit float are supported";
                return false;
            }
            if (dataOffset < 0)
            {
                reason = "the file has no data chunk";
                return false;
            }

            bytesPerSample = bits / 8;
            int frameBytes = bytesPerSample * channels;
            // Bytes of a trailing partial frame are dropped: 16-bit stereo has 4-byte frames, so a
            // 1002-byte data chunk gives 250 frames.
            int frames = dataLength / frameBytes;
            if (frames <= 0)
            {
                reason = "the data chunk holds no complete frame";
                return false;
            }
            // Computed as long so the product cannot overflow; at 48000 Hz the limit is 1,440,000
            // frames.
            long maxFrames = (long)sampleRate * MaxSeconds;
            if (frames > maxFrames)
            {
                reason = $"the clip is longer than {MaxSeconds} seconds";
                return false;
            }

            // frames is at most 192000 * 30 and channels at most 2, so the sample count fits in an
            // int.
            var samples = new float[frames * channels];
            bool isFloat = format == FormatFloat;
            for (int frame = 0; frame < frames; frame++)
            {
                // Offsets stay inside the data chunk because frames * frameBytes never exceeds the
                // checked dataLength.
                int frameOffset = dataOffset + frame * frameBytes;
                for (int ch = 0; ch < channels; ch++)
                {
                    int sampleOffset = frameOffset + ch * bytesPerSample;
                    samples[frame * channels + ch] = isFloat
                        ? ReadFloat(bytes, sampleOffset)
                        : ReadPcm(bytes, sampleOffset, bytesPerSample);
                }
            }
            clip = new WavClip(sampleRate, channels, frames, samples);
            return true;
        }

        private static float ReadPcm(byte[] bytes, int offset, int bytesPerSample)
        {
            switch (bytesPerSample)
            {
                // 8-bit PCM is unsigned with 128 as silence: 0 maps to -1 and 255 to 127/128.
                case 1:
                    return (bytes[offset] - 128) / 128f;
                case 2:
                    // 16-bit is signed little-endian; the short cast restores the sign before
                    // scaling by 32768.
                    return (short)(bytes[offset] | (bytes[offset + 1] << 8)) / 32768f;
                case 3:
                {
                    int raw = bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16);
                    // Sign-extends 24 bits: bytes FF FF FF give raw 0xFFFFFF, which becomes -1 and
                    // scales to -1/8388608.
                    if ((raw & 0x800000) != 0)
                        raw |= unchecked((int)0xFF000000);
                    return raw / 8388608f;
                }
                default:
                    return (float)(ReadInt32(bytes, offset) / 2147483648.0);
            }
        }

        private static float ReadFloat(byte[] bytes, int offset)
        {
            // Builds a float from the four bytes in file order through BitConverter; NaN and
            // infinity become 0 and other values are clamped to [-1, 1].
            var value = BitConverter.ToSingle(new[] { bytes[offset], bytes[offset + 1], bytes[offset + 2], bytes[offset + 3] }, 0);
            if (float.IsNaN(value) || float.IsInfinity(value))
                return 0f;
            if (value > 1f) return 1f;
            if (value < -1f) return -1f;
            return value;
        }

        /// <summary>
        /// Byte-wise compare against an ASCII tag, false when the tag would run past the buffer.
        /// </summary>
        private static bool Tag(byte[] bytes, int offset, string tag)
        {
            if (offset < 0 || offset + tag.Length > bytes.Length)
                return false;
            for (int i = 0; i < tag.Length; i++)
            {
                if (bytes[offset + i] != (byte)tag[i])
                    return false;
            }
            return true;
        }

        private static int ReadUInt16(byte[] bytes, int offset)
        {
            return bytes[offset] | (bytes[offset + 1] << 8);
        }

        private static int ReadInt32(byte[] bytes, int offset)
        {
            return bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24);
        }
    }
}
