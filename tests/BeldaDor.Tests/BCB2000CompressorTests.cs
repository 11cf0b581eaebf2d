using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BCB2000Decompressor;
using Xunit;

public class BCB2000CompressorTests
{
    private const string Key = "GEHEIM";

    // A block of even length: runs of every length from 1 to 7, erased flash, then an odd run near the end.
    private static readonly byte[] Data = Enumerable.Range(0, 301).SelectMany(i => Enumerable.Repeat((byte)i, i % 7 + 1))
        .Concat(Enumerable.Repeat((byte)0xFF, 1000))
        .Concat(new byte[] { 2, 2, 2, 3, 4, 5 })
        .ToArray();

    // The bootloader's side: xor with the key, then 2-byte headers: 0x8000 | n repeats the next byte n times,
    // n alone copies the next n bytes.
    private static byte[] Decode(byte[] encrypted, List<int> counts)
    {
        byte[] plain = encrypted.Select((b, i) => (byte)(b ^ Key[i % Key.Length])).ToArray();
        List<byte> output = new List<byte>();
        int position = 0;
        while (position < plain.Length)
        {
            int header = plain[position] << 8 | plain[position + 1];
            int count = header & 0x3FFF;
            counts.Add(count);
            position += 2;
            if ((header & 0x8000) != 0)
            {
                output.AddRange(Enumerable.Repeat(plain[position++], count));
            }
            else
            {
                output.AddRange(plain.Skip(position).Take(count));
                position += count;
            }
        }
        return output.ToArray();
    }

    private static byte[] Run(byte[] data, bool noCompression)
    {
        BCB2000Compressor.compressionCompleted.Reset();
        Task<byte[]> run = Task.Run(() => BCB2000Compressor.CompressEncrypt(0x40, data, Key, noCompression));
        Assert.True(run.Wait(TimeSpan.FromSeconds(10)), "the compression never ended");
        Assert.True(BCB2000Compressor.compressionCompleted.IsSet);
        return run.Result;
    }

    [Fact]
    public void BoschCompressionDecodesBackAndEnds()
    {
        List<int> counts = new List<int>();
        byte[] encrypted = Run(Data, false);
        Assert.Equal(Data, Decode(encrypted, counts));
        Assert.True(encrypted.Length < Data.Length);
        Assert.All(counts, count => Assert.Equal(0, count % 2));
    }

    [Fact]
    public void OddBlockEndsWithItsLastByte()
    {
        byte[] odd = Data.Append((byte)7).ToArray();
        Assert.Equal(odd, Decode(Run(odd, false), new List<int>()));
    }

    [Fact]
    public void UncompressedFormIsLiteralGroupsOf16()
    {
        List<int> counts = new List<int>();
        Assert.Equal(Data, Decode(Run(Data, true), counts));
        Assert.All(counts.Take(counts.Count - 1), count => Assert.Equal(16, count));
    }
}
