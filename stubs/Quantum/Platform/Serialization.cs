// Stand-in for the simulation engine's serialization helpers: bit streams, compression, config serializers and replay files.
namespace Photon.Deterministic
{
    using System;
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// Reads and writes values at a bit position in a byte buffer. Integers are little-endian.
    /// A stream made with a capacity grows as it is written; one made over an array reads from it.
    /// </summary>
    public class BitStream
    {
        private byte[] buffer;
        private int position;

        public BitStream(byte[] data)
        {
            buffer = data ?? throw new ArgumentNullException(nameof(data));
        }

        public BitStream(int capacity)
        {
            buffer = new byte[capacity];
        }

        /// <summary>
        /// The current position in bits.
        /// </summary>
        public int Position
        {
            get => position;
            set
            {
                if (value < 0 || value > buffer.Length * 8)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                position = value;
            }
        }

        public int ReadInt()
        {
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                value |= ReadByte() << (i * 8);
            }
            return value;
        }

        public void ReadByteArray(byte[] data, int length)
        {
            for (int i = 0; i < length; i++)
            {
                data[i] = ReadByte();
            }
        }

        public void WriteInt(int value)
        {
            for (int i = 0; i < 4; i++)
            {
                WriteByte((byte)(value >> (i * 8)));
            }
        }

        public void WriteByteArray(byte[] data, int length)
        {
            for (int i = 0; i < length; i++)
            {
                WriteByte(data[i]);
            }
        }

        // A byte at an unaligned position straddles two buffer bytes: its low bits go to the top
        // of the first and its high bits to the bottom of the second.
        private byte ReadByte()
        {
            if (position + 8 > buffer.Length * 8)
            {
                throw new EndOfStreamException();
            }
            int index = position >> 3;
            int shift = position & 7;
            int value = buffer[index] >> shift;
            if (shift != 0)
            {
                value |= buffer[index + 1] << (8 - shift);
            }
            position += 8;
            return (byte)value;
        }

        private void WriteByte(byte value)
        {
            if (position + 8 > buffer.Length * 8)
            {
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, (position + 8 + 7) >> 3));
            }
            int index = position >> 3;
            int shift = position & 7;
            buffer[index] = (byte)((buffer[index] & ((1 << shift) - 1)) | (value << shift));
            if (shift != 0)
            {
                buffer[index + 1] = (byte)((buffer[index + 1] & ~((1 << shift) - 1)) | (value >> (8 - shift)));
            }
            position += 8;
        }
    }

    public static class Compression
    {
        public static byte[] CompressBytes(byte[] data)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                gzip.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Throws InvalidDataException when the bytes are not GZip data.
        /// </summary>
        public static byte[] DecompressBytes(byte[] data)
        {
            using var input = new MemoryStream(data);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }
}

namespace Quantum
{
    using System.Text.Json;
    using Photon.Deterministic;

    /// <summary>
    /// Turns configs into bytes and back, for sending them to other clients and storing them.
    /// </summary>
    public interface IAssetSerializer
    {
        byte[] ConfigToByteArray<T>(T config, bool compress);
        T ConfigFromByteArray<T>(byte[] bytes, bool compress);
    }

    /// <summary>
    /// Writes configs as UTF-8 JSON of their public fields and settable properties, GZip-compressed
    /// on request.
    /// </summary>
    public class QuantumJsonSerializer : IAssetSerializer
    {
        // Configs keep their data in public fields. Get-only properties are skipped because
        // computed ones, such as a vector's normalized copy, would nest without end.
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            IgnoreReadOnlyProperties = true,
            IgnoreReadOnlyFields = true,
        };

        public byte[] ConfigToByteArray<T>(T config, bool compress)
        {
            // The runtime type is written so fields of a derived config are not lost.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(config, config?.GetType() ?? typeof(T), Options);
            return compress ? Compression.CompressBytes(bytes) : bytes;
        }

        public T ConfigFromByteArray<T>(byte[] bytes, bool compress)
        {
            if (compress)
            {
                bytes = Compression.DecompressBytes(bytes);
            }
            return JsonSerializer.Deserialize<T>(bytes, Options);
        }
    }

    /// <summary>
    /// The configs a recorded session was started with.
    /// </summary>
    public class ReplayFile
    {
        public DeterministicSessionConfig DeterministicConfig;
        public RuntimeConfig RuntimeConfig;
    }
}
