/*
 * Reads and writes WAV files as arrays of int samples. Read walks the RIFF chunks, takes the
 * format fields from the fmt chunk and decodes the first data chunk. The fmt chunk must come
 * before data, because the bit depth is needed when data is decoded. Write emits a fixed mono PCM
 * header, then the low 24 bits of each sample, low byte first, with sizes from AudioConstants.
 */
using System.IO;

namespace ToneBurst.Core;

public class WavInfo
{
    public int SampleRate { get; set; }
    public int BitsPerSample { get; set; }
    public int Channels { get; set; }
    public int SampleCount { get; set; }
}

public static class WavFile
{
    public static int[] Read(string path, out WavInfo info)
    {
        info = new WavInfo();
        using var fs = File.OpenRead(path);
        using var reader = new BinaryReader(fs);

        reader.ReadBytes(12); // RIFF<size>WAVE

        int[] samples = Array.Empty<int>();

        while (fs.Position < fs.Length)
        {
            string chunkId = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
            uint chunkSize = reader.ReadUInt32();

            if (chunkId == "fmt ")
            {
                reader.ReadUInt16(); // AudioFormat
                info.Channels = reader.ReadUInt16();
                info.SampleRate = (int)reader.ReadUInt32();
                reader.ReadUInt32(); // ByteRate
                reader.ReadUInt16(); // BlockAlign
                info.BitsPerSample = reader.ReadUInt16();

                // Skips any fmt extension beyond the 16 bytes read above, for example when
                // chunkSize is 18 or 40.
                if (chunkSize > 16)
                    reader.ReadBytes(ClampToRemaining(fs, chunkSize - 16));
            }
            else if (chunkId == "data")
            {
                // The size is clamped to the bytes left in the file and to int.MaxValue, because
                // ReadBytes takes an int count.
                var data = reader.ReadBytes(ClampToRemaining(fs, chunkSize));
                int bytesPerSample = info.BitsPerSample / 8;
                // Zero here means either that no fmt chunk came before data, so BitsPerSample
                // keeps its default, or that the depth is under 8 bits.
                if (bytesPerSample <= 0)
                    throw new InvalidDataException("Unsupported or missing bits per sample in WAV format chunk.");
                // Trailing bytes that do not fill a whole sample are dropped; depths other than 16
                // and 24 leave their entries at zero.
                int count = data.Length / bytesPerSample;
                info.SampleCount = count;
                samples = new int[count];

                for (int i = 0; i < count; i++)
                {
                    int pos = i * bytesPerSample;
                    // For example, 16-bit 32767 becomes 8388352 and -32768 becomes -8388608.
                    if (info.BitsPerSample == 16)
                    {
                        // Scaled to the 24-bit range that the analyzers' fixed levels assume.
                        samples[i] = BitConverter.ToInt16(data, pos) << 8;
                    }
                    else if (info.BitsPerSample == 24)
                    {
                        // Little-endian signed 24-bit
                        byte b0 = data[pos];
                        byte b1 = data[pos + 1];
                        byte b2 = data[pos + 2];
                        int val = b0 | (b1 << 8) | (b2 << 16);
                        // For example, the bytes FF FF FF give 16777215, and subtracting 2^24
                        // gives -1.
                        if (b2 >= 128) val -= 16777216; // Extend sign bit
                        samples[i] = val;
                    }
                }
                // Only the first data chunk is read; without one, the empty array is returned.
                break;
            }
            else
            {
                // An odd-sized chunk is followed by a pad byte.
                reader.ReadBytes(ClampToRemaining(fs, chunkSize) + (int)(chunkSize & 1));
            }
        }

        return samples;
    }

    private static int ClampToRemaining(Stream stream, uint size)
    {
        // The result is never negative, even if the position is past the end.
        long remaining = Math.Max(0L, stream.Length - stream.Position);
        return (int)Math.Min(Math.Min(size, remaining), int.MaxValue);
    }

    public static void Write(string path, int[] samples, int sampleRate = AudioConstants.SampleRate)
    {
        int bitsPerSample = AudioConstants.BitsPerSample;
        int byteRate = sampleRate * AudioConstants.BytesPerSample;
        int blockAlign = AudioConstants.BytesPerSample;
        int dataSize = samples.Length * AudioConstants.BytesPerSample;

        byte[] data = new byte[dataSize];
        for (int i = 0; i < samples.Length; i++)
        {
            int pos = i * AudioConstants.BytesPerSample;
            int val = samples[i];
            // Masking stores the low 24 bits in two's complement, so -1 is written as FF FF FF.
            data[pos] = (byte)(val & 0xFF);
            data[pos + 1] = (byte)((val >> 8) & 0xFF);
            data[pos + 2] = (byte)((val >> 16) & 0xFF);
        }

        using var fs = File.Create(path);
        using var writer = new BinaryWriter(fs);

        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts 4 bytes for WAVE, 24 for the fmt chunk with its header and 8 for
        // the data header, plus the sample bytes.
        writer.Write(36 + dataSize);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        // Format 1 with one channel means uncompressed mono PCM.
        writer.Write((ushort)1);
        writer.Write((ushort)1);
        writer.Write(sampleRate);
        writer.Write(byteRate);
        writer.Write((ushort)blockAlign);
        writer.Write((ushort)bitsPerSample);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);
        writer.Write(data);
    }
}
