using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace BCB2000Decompressor;

// Compresses (Bosch run-length mode) and encrypts the data of a flash block for the BCB2000 bootloader.
public static class BCB2000Compressor
{
    // Set when a run of CompressEncrypt ends; the flashers keep the ECU link alive until then.
    public static readonly ManualResetEventSlim compressionCompleted = new ManualResetEventSlim(false);

    public static byte[] CompressEncrypt(uint maxBlockSize, byte[] data, string key, bool noCompression)
    {
        try
        {
            return noCompression ? EncryptFakeCompress(data, key) : GetNextCompressedBlockWithBoschMode(maxBlockSize, data, key);
        }
        finally
        {
            compressionCompleted.Set();
        }
    }

    private static byte[] CalculateSizeBytes(int x)
    {
        if (x < 0 || x > 0x3FFF)
        {
            throw new ArgumentException("x must be between 0 and 16383");
        }

        ushort value = (ushort)x;

        // Convert the 2-byte unsigned integer to an array of bytes
        byte[] result = BitConverter.GetBytes(value);

        // If the system uses little-endian byte order, reverse the array
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(result);
        }

        return result;
    }

    private static byte[] EncryptFakeCompress(byte[] data, string key)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                int start = 0;
                int dataLength = data.Length;
                int maxChunkSize = 16;
                int chunkSize = 0;

                while (start < dataLength)
                {
                    int remainingBytes = dataLength - start;
                    if (chunkSize == maxChunkSize)
                    {
                        chunkSize = 0;
                    }

                    if (chunkSize == 0)
                    {
                        byte packetSizeHigh;
                        byte packetSizeLow;

                        if (remainingBytes >= maxChunkSize)
                        {

                            byte[] sizeBytes = CalculateSizeBytes(maxChunkSize);
                            packetSizeHigh = sizeBytes[0];
                            packetSizeLow = sizeBytes[1];

                        } 
                        else
                        {
                            byte[] sizeBytes = CalculateSizeBytes(remainingBytes);
                            packetSizeHigh = sizeBytes[0];
                            packetSizeLow = sizeBytes[1];

                        }

                        writer.Write(packetSizeHigh);
                        writer.Write(packetSizeLow);
                    }

                    writer.Write(data[start]);
                    chunkSize++;
                    start++;
                }
            }

            byte[] result = stream.ToArray();

            // XOR encryption
            byte[] encryptedResult = new byte[result.Length];
            for (int i = 0; i < result.Length; i++)
            {
                encryptedResult[i] = (byte)(result[i] ^ key[i % key.Length]);
            }

            return encryptedResult;
        }
    }

    private static byte[] GetNextCompressedBlockWithBoschMode(uint maxBlockSize, byte[] data, string key)
    {
        Debug.Assert(data != null, "message data is null");
        Debug.Assert(data.Length != 0, "message data is empty");

        var compressedData = new List<byte>();
        uint currentMessageSize = 0;

        while (currentMessageSize < data.Length)
        {
            uint maxRawDataSize = Math.Min(maxBlockSize - 2, (uint)data.Length - currentMessageSize);

            if (maxRawDataSize == 0)
            {
                break;
            }

            uint start = currentMessageSize;
            uint end = currentMessageSize;
            bool foundRepeats = false;

            for (uint i = currentMessageSize; i < Math.Min(currentMessageSize + maxRawDataSize - 1, (uint)(data.Length - 1)); i++)
            {
                if (data[i] == data[i + 1])
                {
                    start = i;
                    uint repeatSize = 1;

                    for (uint j = start + 1; j < Math.Min(start + 0x1000, (uint)data.Length) && data[start] == data[j]; j++)
                    {
                        repeatSize++;
                    }

                    end = start + repeatSize - 1;
                    foundRepeats = true;
                    break;
                }
            }

            if (foundRepeats  && start == currentMessageSize)
            {
                ushort forCmdBlockSize = (ushort)((end - start + 1) & ~1u); // an odd run is taken one byte shorter: every count but that of a block's odd last byte stays even
                ushort runLengthBlockHeader = (ushort)(0x8000 | (0x3FFF & forCmdBlockSize));

                compressedData.Add((byte)((runLengthBlockHeader >> 8) & 0xFF));
                compressedData.Add((byte)(runLengthBlockHeader & 0xFF));
                compressedData.Add(data[start]);

                currentMessageSize += forCmdBlockSize;
            }
            else
            {
                ushort forCmdBlockSize = (ushort)Math.Max(1u, maxRawDataSize - (maxRawDataSize % 2)); // the odd last byte of a block goes alone
                ushort rawDataBlockHeader = (ushort)(0x0000 | (0x3FFF & forCmdBlockSize));

                compressedData.Add((byte)((rawDataBlockHeader >> 8) & 0xFF));
                compressedData.Add((byte)(rawDataBlockHeader & 0xFF));
                compressedData.AddRange(data.Skip((int)currentMessageSize).Take((int)forCmdBlockSize));

                currentMessageSize += forCmdBlockSize;
            }
        }

        byte[] result = compressedData.ToArray();

        // Encrypt data
        byte[] encryptedResult = new byte[result.Length];
        for (int i = 0; i < result.Length; i++)
        {
            encryptedResult[i] = (byte)(result[i] ^ key[i % key.Length]);
        }

        return encryptedResult;
    }
}
