/*
 * Builds small WAV files in memory and checks that PcmWave.Read returns the channel count, the
 * rate and samples scaled to floats between -1 and 1. The Wave helper writes the RIFF and WAVE
 * headers, a plain or extensible fmt chunk, an optional odd-sized unknown chunk and the data
 * chunk, then rewinds the stream for reading. The tests cover each sample width, the extensible
 * format tag, skipping unknown chunks, and refusal of bad headers, unsupported formats and
 * truncated data.
 */
using System.IO;
using System.Text;
using Flinch.Core;

namespace Flinch.Tests;

public class PcmWaveTests
{
    /// <summary>
    /// format is the code the reader should see: written directly, or placed in the sub-format when
    /// extensible is set.
    /// </summary>
    private static MemoryStream Wave(int format, int channels, int rate, int bits, byte[] data, bool extraChunk = false, bool extensible = false)
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Encoding.ASCII, true))
        {
            // The RIFF size field is written as 0.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            // The fmt chunk is 16 bytes plain, or 40 with the 22-byte extension and its 2-byte
            // size field. Extensible files carry tag 0xFFFE.
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(extensible ? 40 : 16); w.Write((short)(extensible ? 0xFFFE : format)); w.Write((short)channels);
            // Byte rate and block align are derived from the arguments. For 16-bit stereo at 22050
            // Hz, that is 88200 bytes per second and 4 bytes per frame.
            w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
            // The extensible header: its size, valid bits, channel mask, then the sub-format GUID
            // that starts with the real format code.
            if (extensible) { w.Write((short)22); w.Write((short)bits); w.Write(3); w.Write((short)format); w.Write(new byte[14]); }
            // An odd-sized unknown chunk carries a pad byte.
            if (extraChunk) { w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(new byte[4]); }
            // The data chunk's size is the exact payload length. Tests that want truncated data
            // cut the stream afterwards.
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
        }
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void Reads16BitStereoPastUnknownChunks()
    {
        // The LIST chunk sits between fmt and data, so this also checks that its 3 bytes plus the
        // pad byte are skipped.
        var wave = PcmWave.Read(Wave(1, 2, 22050, 16, new byte[] { 0x00, 0x40, 0x00, 0x80, 0xFF, 0x7F, 0, 0 }, true));
        Assert.Equal(2, wave.Channels);
        Assert.Equal(22050, wave.Rate);
        // The samples stay interleaved. 0x4000 is 16384/32768 = 0.5, 0x8000 is -32768 and gives
        // -1, and 0x7FFF gives 32767/32768.
        Assert.Equal(new[] { 0.5f, -1f, 32767 / 32768f, 0f }, wave.Samples);
    }

    [Fact]
    public void ReadsTheFormatInsideAnExtensibleHeader()
    {
        var wave = PcmWave.Read(Wave(1, 2, 22050, 16, new byte[] { 0x00, 0x40, 0x00, 0x80 }, extensible: true));
        Assert.Equal(new[] { 0.5f, -1f }, wave.Samples);
    }

    [Theory]
    [InlineData(1, 8, new byte[] { 0xC0, 0x00 }, 0.5f, -1f)]
    [InlineData(1, 24, new byte[] { 0x00, 0x00, 0x40, 0x00, 0x00, 0x80 }, 0.5f, -1f)]
    [InlineData(1, 32, new byte[] { 0x00, 0x00, 0x00, 0x40, 0x00, 0x00, 0x00, 0x80 }, 0.5f, -1f)]
    [InlineData(3, 32, new byte[] { 0x00, 0x00, 0x00, 0x3F, 0x00, 0x00, 0x80, 0xBF }, 0.5f, -1f)]
    public void ReadsEachSampleWidth(int format, int bits, byte[] data, float first, float second)
    {
        // Mono, so each pair of expected values is two successive samples: 8-bit is unsigned
        // around 128, and format 3 holds IEEE floats.
        var wave = PcmWave.Read(Wave(format, 1, 44100, bits, data));
        Assert.Equal(new[] { first, second }, wave.Samples);
    }

    [Fact]
    public void RefusesWhatItCannotRead()
    {
        Assert.Throws<InvalidDataException>(() => PcmWave.Read(new MemoryStream(Encoding.ASCII.GetBytes("RIFX....WAVE"))));
        // Format 2 at 4 bits is one the reader refuses.
        Assert.Throws<InvalidDataException>(() => PcmWave.Read(Wave(2, 1, 44100, 4, new byte[4])));
        var truncated = Wave(1, 1, 44100, 16, new byte[8]);
        // The header promises 8 data bytes, but 3 are cut off, leaving 5.
        truncated.SetLength(truncated.Length - 3);
        Assert.Throws<InvalidDataException>(() => PcmWave.Read(truncated));
    }
}
