/*
 * Parses a RIFF/WAVE stream one chunk at a time. Read checks the RIFF and WAVE tags, then walks
 * the chunks and takes the format, channel count, rate and bit depth from the fmt chunk. It skips
 * chunks it does not know and returns at the first data chunk, which Sample decodes value by
 * value. Tag and Skip turn short reads into EndOfStreamException, and Read reports those as a
 * truncated file and oversized sizes as too large. The BinaryReader leaves the caller's stream
 * open, positioned just past the data chunk's bytes.
 */
using System;
using System.IO;
using System.Text;

namespace Flinch.Core;

// A RIFF/WAVE reader for PCM files: 8, 16, 24 and 32-bit integer samples and 32-bit float,
// decoded to interleaved floats in -1..1. Anything else throws InvalidDataException.
public sealed class PcmWave
{
    public float[] Samples { get; private set; } = Array.Empty<float>();
    public int Channels { get; private set; }
    public int Rate { get; private set; }

    public static PcmWave Read(Stream stream)
    {
        using var r = new BinaryReader(stream, Encoding.ASCII, true);
        try
        {
            if (Tag(r) != "RIFF") { throw new InvalidDataException("Not a RIFF file"); }
            // The RIFF size field is read only to move past it; the chunk loop relies on the
            // stream's end instead.
            r.ReadUInt32();
            if (Tag(r) != "WAVE") { throw new InvalidDataException("Not a WAVE file"); }
            int format = 0, channels = 0, rate = 0, bits = 0;
            // The loop ends only by returning at a data chunk or by throwing, so a file without a
            // data chunk fails in Tag with EndOfStreamException and is reported as truncated.
            while (true)
            {
                string id = Tag(r);
                uint size = r.ReadUInt32();
                if (id == "fmt ")
                {
                    if (size < 16) { throw new InvalidDataException("WAVE format chunk too short"); }
                    format = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadInt32();
                    // The byte rate and block align are discarded; the frame size is worked out
                    // again from bits and channels when the data chunk arrives.
                    r.ReadInt32(); r.ReadUInt16(); bits = r.ReadUInt16();
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its
                    // sub-format GUID.
                    if (format == 0xFFFE && size >= 26) { r.ReadUInt16(); r.ReadUInt16(); r.ReadUInt32(); format = r.ReadUInt16(); Skip(r, size - 26); }
                    else { Skip(r, size - 16); }
                }
                else if (id == "data")
                {
                    if (channels == 0) { throw new InvalidDataException("WAVE data before its format"); }
                    // Integer PCM is accepted only as format 1, and float only as format 3 at 32
                    // bits; a 3/64 file throws here.
                    bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
                    if (!pcm && !(format == 3 && bits == 32)) { throw new InvalidDataException("Unsupported WAVE encoding " + format + "/" + bits); }
                    if (rate <= 0) { throw new InvalidDataException("Invalid WAVE sample rate"); }
                    int width = bits / 8, frame = width * channels;
                    // The data must hold whole frames: 16-bit stereo has 4-byte frames, so a size
                    // of 10 throws.
                    if (size % frame != 0) { throw new InvalidDataException("WAVE data ends inside a frame"); }
                    // The checked cast raises OverflowException for sizes above int.MaxValue,
                    // which Read reports as a chunk that is too large.
                    byte[] data = r.ReadBytes(checked((int)size));
                    if (data.Length != size) { throw new EndOfStreamException(); }
                    var samples = new float[data.Length / width];
                    // Samples stay interleaved, so in stereo even indices are left and odd ones
                    // are right.
                    for (int i = 0, o = 0; i < samples.Length; i++, o += width) { samples[i] = Sample(data, o, bits, format == 3); }
                    return new PcmWave { Samples = samples, Channels = channels, Rate = rate };
                }
                else { Skip(r, size); }
                // Chunks are padded to an even length.
                if (size % 2 == 1) { Skip(r, 1); }
            }
        }
        catch (EndOfStreamException e) { throw new InvalidDataException("WAVE file is truncated", e); }
        catch (OverflowException e) { throw new InvalidDataException("WAVE chunk too large", e); }
    }

    private static string Tag(BinaryReader r)
    {
        byte[] b = r.ReadBytes(4);
        if (b.Length != 4) { throw new EndOfStreamException(); }
        return Encoding.ASCII.GetString(b);
    }

    private static void Skip(BinaryReader r, uint count)
    {
        var s = r.BaseStream;
        if (s.CanSeek) { if (s.Position + count > s.Length) { throw new EndOfStreamException(); } s.Position += count; return; }
        // On a stream that cannot seek, the bytes are read and dropped; a short read means the
        // stream ended inside the chunk.
        if (r.ReadBytes(checked((int)count)).Length != count) { throw new EndOfStreamException(); }
    }

    private static float Sample(byte[] d, int o, int bits, bool ieee)
    {
        if (ieee) { return BitConverter.ToSingle(d, o); }
        // 8-bit example: byte 0 gives -1, 128 gives 0 and 255 gives 127/128.
        switch (bits)
        {
            // 8-bit samples are unsigned around 128; the wider ones are signed little-endian.
            case 8: return (d[o] - 128) / 128f;
            // The cast to short gives the sign: bytes 00 80 form 0x8000, which becomes -32768 and
            // so -1, while 0x7FFF gives 32767/32768.
            case 16: return (short)(d[o] | d[o + 1] << 8) / 32768f;
            // Bytes FF FF FF form 0xFFFFFF; shifting left 8 and then arithmetically right 8
            // sign-extends it to -1, giving -1/8388608.
            case 24: return ((d[o] | d[o + 1] << 8 | d[o + 2] << 16) << 8 >> 8) / 8388608f;
            // int.MinValue maps to exactly -1.
            default: return (d[o] | d[o + 1] << 8 | d[o + 2] << 16 | d[o + 3] << 24) / 2147483648f;
        }
    }
}
