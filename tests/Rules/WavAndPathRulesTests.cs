/*
 * Pins down the audio rules: WavDecoder turning hand-built RIFF/WAVE bytes into float samples,
 * with exact refusal messages. ReadySoundPaths vets relative cue paths and plugin roots, and
 * ClipRetentionPolicy sets when loaded clips are retired. The Chunk, Fmt and Riff helpers assemble
 * files piece by piece, so each case can alter one field, size or padding byte to reach a specific
 * branch of the decoder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SelroTra.EquipmentTimers.Audio;
using Xunit;

namespace EquipmentTimers.Tests;

public class WavDecoderRulesTests
{
    private static byte[] Chunk(string id, byte[] body, int? declared = null)
    {
        // RIFF chunks are padded to an even length, so an odd body gets one zero byte. Passing
        // declared writes that length instead and skips the padding, which is how the
        // malformed-length cases are built.
        var pad = declared == null && body.Length % 2 == 1 ? new byte[1] : Array.Empty<byte>();
        return Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(declared ?? body.Length)).Concat(body).Concat(pad).ToArray();
    }

    private static byte[] Fmt(int format, int channels, int rate, int bits, int size = 16, int subFormat = 0)
    {
        // The buffer is at least 40 bytes so the extensible fields fit, then cut to size. A size
        // of 14 drops the bits-per-sample field, and only the first two bytes of the subformat at
        // offset 24 are set.
        var body = new byte[Math.Max(size, 40)];
        BitConverter.GetBytes((ushort)format).CopyTo(body, 0);
        BitConverter.GetBytes((ushort)channels).CopyTo(body, 2);
        BitConverter.GetBytes(rate).CopyTo(body, 4);
        // Byte rate and block align are derived from rate, channels and bits, keeping each header
        // self-consistent.
        BitConverter.GetBytes(rate * channels * bits / 8).CopyTo(body, 8);
        BitConverter.GetBytes((ushort)(channels * bits / 8)).CopyTo(body, 12);
        BitConverter.GetBytes((ushort)bits).CopyTo(body, 14);
        BitConverter.GetBytes((ushort)subFormat).CopyTo(body, 24);
        return Chunk("fmt ", body.Take(size).ToArray());
    }

    private static byte[] Riff(params byte[][] chunks)
    {
        var inner = Encoding.ASCII.GetBytes("WAVE").Concat(chunks.SelectMany(c => c)).ToArray();
        // The RIFF size counts everything after itself: 'WAVE' plus every chunk.
        return Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes(inner.Length)).Concat(inner).ToArray();
    }

    private static byte[] Pcm16(params short[] samples) => samples.SelectMany(s => BitConverter.GetBytes(s)).ToArray();

    private static byte[] Floats(params float[] samples) => samples.SelectMany(s => BitConverter.GetBytes(s)).ToArray();

    private static WavClip Decode(byte[] bytes)
    {
        Assert.True(WavDecoder.TryDecode(bytes, out var clip, out var reason), reason);
        return clip;
    }

    [Fact]
    public void Pcm16Mono_ScalesBySignedRange()
    {
        // 16-bit samples divide by 32768, so 16384 gives 0.5 and -32768 gives -1.
        var clip = Decode(Riff(Fmt(1, 1, 8000, 16), Chunk("data", Pcm16(0, 16384, -32768))));

        Assert.Equal((8000, 1, 3), (clip.SampleRate, clip.Channels, clip.Frames));
        Assert.Equal(new[] { 0f, 0.5f, -1f }, clip.Samples);
    }

    [Fact]
    public void Pcm16Stereo_Interleaved_TrailingPartialFrameDropped()
    {
        // Five samples over two channels make two whole frames, and the fifth sample is dropped.
        var clip = Decode(Riff(Fmt(1, 2, 44100, 16), Chunk("data", Pcm16(16384, -16384, 0, 32767, 5))));

        Assert.Equal(2, clip.Frames);
        Assert.Equal(new[] { 0.5f, -0.5f, 0f, 32767 / 32768f }, clip.Samples);
    }

    [Fact]
    public void Pcm8_UnsignedAroundMidpoint_AfterPaddedOddAndEmptyChunks()
    {
        // 8-bit PCM is unsigned around 128: (0-128)/128=-1, 128 gives 0, and 255 gives 127/128.
        // The odd 5-byte junk chunk carries a pad byte that must be skipped to reach the data
        // chunk.
        var clip = Decode(Riff(Fmt(1, 1, 8000, 8), Chunk("junk", new byte[5]), Chunk("LIST", new byte[0]), Chunk("data", new byte[] { 0, 128, 255 })));

        Assert.Equal(new[] { -1f, 0f, 127 / 128f }, clip.Samples);
    }

    [Fact]
    public void Pcm24_SignExtended()
    {
        // The bytes are little-endian. FF FF FF sign-extends to -1 and scales to -1/8388608, and
        // 00 00 80 is -8388608, giving -1.
        var clip = Decode(Riff(Fmt(1, 1, 8000, 24), Chunk("data", new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x80 })));

        Assert.Equal(new[] { -1f / 8388608f, -1f }, clip.Samples);
    }

    [Fact]
    public void Float32_NonFiniteSilenced_Clamped()
    {
        // NaN becomes 0, 2 is clamped to 1, and in-range floats pass through unchanged.
        var clip = Decode(Riff(Fmt(3, 1, 8000, 32), Chunk("data", Floats(float.NaN, 2f, -0.25f))));

        Assert.Equal(new[] { 0f, 1f, -0.25f }, clip.Samples);
    }

    [Fact]
    public void Extensible_UsesSubformatCode()
    {
        // Tag 0xFFFE with a 40-byte fmt chunk takes the encoding from the subformat code, here 1,
        // so the data decodes as 16-bit PCM.
        var clip = Decode(Riff(Fmt(0xFFFE, 1, 8000, 16, size: 40, subFormat: 1), Chunk("data", Pcm16(16384))));

        Assert.Equal(new[] { 0.5f }, clip.Samples);
    }

    [Fact]
    public void Length_CappedAtThirtySeconds()
    {
        // 8000 Hz mono 8-bit is 8000 bytes a second: 240000 bytes is exactly 30 s and passes,
        // while 240002 is 30.00025 s and is refused.
        Assert.Equal(30f, Decode(Riff(Fmt(1, 1, 8000, 8), Chunk("data", new byte[240000]))).Seconds);

        Assert.False(WavDecoder.TryDecode(Riff(Fmt(1, 1, 8000, 8), Chunk("data", new byte[240002])), out _, out var reason));
        Assert.Equal("the clip is longer than 30 seconds", reason);
    }

    public static TheoryData<byte[], string> Refused()
    {
        // good is 52 bytes: a 12-byte RIFF header, a 24-byte fmt chunk and a 16-byte data chunk.
        // Taking 43 falls short of the 44-byte header.
        var good = Riff(Fmt(1, 1, 8000, 16), Chunk("data", Pcm16(1, 2, 3, 4)));
        var notWave = (byte[])good.Clone();
        // Overwrites the form type at offset 8, where 'WAVE' sits.
        Encoding.ASCII.GetBytes("AVI ").CopyTo(notWave, 8);
        var data = Chunk("data", Pcm16(1, 2, 3, 4));
        // Offset 36 is the first chunk after the 12-byte header and the 24-byte fmt chunk. A file
        // without a fmt chunk is reported as declaring no channels, and format 3 is refused at 16
        // bits.
        return new TheoryData<byte[], string>
        {
            { good.Take(43).ToArray(), "file is missing or shorter than a WAV header" },
            { notWave, "not a RIFF/WAVE file" },
            { Riff(Fmt(1, 1, 8000, 16), Chunk("data", Pcm16(1, 2, 3), declared: 100)), "chunk at offset 36 runs past the end of the file" },
            { Riff(Fmt(1, 1, 8000, 16), Chunk("junk", new byte[4], declared: -1)), "chunk at offset 36 declares a negative length" },
            { Riff(Fmt(1, 1, 8000, 16, size: 14), data), "the fmt chunk is too small" },
            { Riff(Fmt(0xFFFE, 1, 8000, 16), data), "the WAVE_FORMAT_EXTENSIBLE fmt chunk is too small" },
            { Riff(Chunk("data", new byte[32])), "the file declares no channels" },
            { Riff(Fmt(1, 3, 8000, 16), data), "only mono and stereo are supported (3 channels)" },
            { Riff(Fmt(1, 1, 4000, 16), data), "unsupported sample rate 4000 Hz" },
            { Riff(Fmt(1, 1, 8000, 12), data), "unsupported bit depth 12" },
            { Riff(Fmt(2, 1, 8000, 16), data), "unsupported encoding (format 2, 16 bit); only PCM and 32-bit float are supported" },
            { Riff(Fmt(3, 1, 8000, 16), data), "unsupported encoding (format 3, 16 bit); only PCM and 32-bit float are supported" },
            { Riff(Fmt(1, 1, 8000, 16), Chunk("LIST", new byte[8])), "the file has no data chunk" },
            { Riff(Fmt(1, 2, 8000, 16), Chunk("data", new byte[3])), "the data chunk holds no complete frame" },
        };
    }

    [Theory]
    [MemberData(nameof(Refused))]
    public void Refuses_WithReason(byte[] bytes, string reason)
    {
        // Each refusal leaves the clip null and must give the exact reason text.
        Assert.False(WavDecoder.TryDecode(bytes, out var clip, out var actual));
        Assert.Null(clip);
        Assert.Equal(reason, actual);
    }
}

public class ReadySoundPathRulesTests
{
    [Theory]
    [InlineData(" ", "empty path")]
    [InlineData("a/../b.wav", "relative traversal is not allowed")]
    [InlineData("/abs.wav", "absolute paths are not allowed")]
    [InlineData("C:ding.wav", "drive letters and stream names are not allowed")]
    [InlineData("a//b.wav", "empty path segment")]
    [InlineData("a/b$.wav", "unsupported character '$'")]
    [InlineData("a/ding.mp3", "the file must end with .wav")]
    [InlineData("a/.wav", "the file name is empty")]
    public void IsSafeRelativeWav_Refuses(string path, string reason)
    {
        // Each refusal also leaves normalized null.
        Assert.False(ReadySoundPaths.IsSafeRelativeWav(path, out var normalized, out var actual));
        Assert.Null(normalized);
        Assert.Equal(reason, actual);
    }

    [Fact]
    public void IsSafeRelativeWav_TooLong_Refused()
    {
        // 177 letters plus '.wav' make 181 characters, one over the 180 limit.
        Assert.False(ReadySoundPaths.IsSafeRelativeWav(new string('a', 177) + ".wav", out _, out var reason));
        Assert.Equal("longer than 180 characters", reason);
    }

    [Fact]
    public void IsSafeRelativeWav_NormalizesSeparatorsAndTrims()
    {
        // Surrounding spaces are trimmed and backslashes become slashes. Case is kept and '.WAV'
        // still passes the extension check, and spaces and hyphens are allowed inside names.
        Assert.True(ReadySoundPaths.IsSafeRelativeWav(" cues\\Ready Cue-1.WAV ", out var normalized, out _));
        Assert.Equal("cues/Ready Cue-1.WAV", normalized);
    }

    [Theory]
    [InlineData("   ", false)]
    [InlineData("plugins/ET", false)]
    [InlineData("/", false)]
    [InlineData("/mods/ET", true)]
    public void IsUsableRoot_RootedAndNotBareDrive(string directory, bool expected)
    {
        // A root must be non-blank and rooted; a bare '/' is refused while '/mods/ET' passes.
        Assert.Equal(expected, ReadySoundPaths.IsUsableRoot(directory));
    }

    [Fact]
    public void ConfigPath_UnderAssetsAudio_NullForRelativePlugin()
    {
        var plugin = Path.Combine(Path.GetTempPath(), "ET");

        // The config file sits under Assets/Audio inside the plugin folder, and a relative plugin
        // path yields null instead of a path.
        Assert.Equal(Path.Combine(plugin, "Assets", "Audio", "ready-sounds.json"), ReadySoundPaths.ConfigPath(plugin));
        Assert.Null(ReadySoundPaths.ConfigPath("plugins/ET"));
    }

    [Fact]
    public void TryResolve_StaysUnderRoot_RefusesUnknownRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "ET", "Assets", "Audio");

        // A relative cue is joined under the root with platform separators, and a relative root is
        // refused with the unknown-folder message.
        Assert.True(ReadySoundPaths.TryResolve(root, "cues/a.wav", out var full, out _));
        Assert.Equal(Path.Combine(root, "cues", "a.wav"), full);
        Assert.False(ReadySoundPaths.TryResolve("Audio", "a.wav", out _, out var reason));
        Assert.Equal("the plugin audio folder is unknown (no absolute plugin path)", reason);
    }
}

public class ClipRetentionRulesTests
{
    [Theory]
    [InlineData(10f, 2f, 13f)]
    [InlineData(10f, 45f, 41f)]
    [InlineData(10f, float.NaN, 11f)]
    [InlineData(float.PositiveInfinity, 2f, 3f)]
    public void RetireAt_LengthClampedAndRepaired(float now, float length, float expected)
    {
        // By these numbers, retire time is now plus the length clamped to 0..30, plus 1: 10+2+1=13
        // and 10+30+1=41. A NaN length counts as 0, giving 11, and an infinite now counts as 0,
        // giving 3.
        Assert.Equal(expected, ClipRetentionPolicy.RetireAt(now, length));
    }

    [Theory]
    [InlineData(20f, 11f, true, false)]
    [InlineData(float.NaN, 11f, false, false)]
    [InlineData(11f, 11f, false, true)]
    [InlineData(10.9f, 11f, false, false)]
    public void ShouldDestroy_AfterWindowAndNotPlaying(float now, float retireAt, bool playing, bool expected)
    {
        // A clip is destroyed only when it is not playing and now has reached retireAt, so 11 at
        // 11 counts. A NaN time never destroys.
        Assert.Equal(expected, ClipRetentionPolicy.ShouldDestroy(now, retireAt, playing));
    }

    [Theory]
    [InlineData(7, 0, true)]
    [InlineData(6, 0, false)]
    [InlineData(3, 2, true)]
    public void IsOverCapacity_NonPositiveCapUsesDefault(int count, int max, bool expected)
    {
        // A cap of 0 uses a default under which 7 clips are over and 6 are not; otherwise count
        // must exceed the cap, as 3 exceeds 2.
        Assert.Equal(expected, ClipRetentionPolicy.IsOverCapacity(count, max));
    }
}
