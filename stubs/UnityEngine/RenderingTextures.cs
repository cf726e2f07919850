// Stand-in for the engine's textures: they keep their pixels in memory, copy and encode them, and draw nothing.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Runtime.InteropServices;

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        // Pixels row by row from the bottom row up, as texture coordinates run.
        internal Color[] pixels;

        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The linear argument is ignored in this stub, whereas Unity uses it to keep the texture's
        /// data in linear rather than sRGB color space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive.");
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "white" };
                    Array.Fill(white.pixels, Color.white);
                }
                return white;
            }
        }

        void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs " + pixels.Length + " colors, got " + colors.Length + ".");
            Array.Copy(colors, pixels, pixels.Length);
        }

        /// <summary>Raw pixel data in the texture's format, read from sourceDataStartIndex elements in.</summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            if (mipLevel != 0) return; // Mip levels are not kept: nothing samples them.
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            int size = BytesPerPixel(format);
            if (bytes.Length < pixels.Length * size) throw new ArgumentException("SetPixelData has " + bytes.Length + " bytes, needs " + pixels.Length * size + ".");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Decode(bytes.Slice(i * size, size));
        }

        static int BytesPerPixel(TextureFormat format) => format switch
        {
            TextureFormat.RGB24 => 3,
            TextureFormat.RGBAFloat => 16,
            _ => 4,
        };

        Color Decode(ReadOnlySpan<byte> b)
        {
            switch (format)
            {
                case TextureFormat.RGB24: return new Color(b[0] / 255f, b[1] / 255f, b[2] / 255f, 1f);
                case TextureFormat.RGBAFloat:
                    return new Color(BitConverter.ToSingle(b), BitConverter.ToSingle(b.Slice(4)),
                        BitConverter.ToSingle(b.Slice(8)), BitConverter.ToSingle(b.Slice(12)));
                default: return new Color(b[0] / 255f, b[1] / 255f, b[2] / 255f, b[3] / 255f);
            }
        }

        /// <summary>Nothing is uploaded; makeNoLongerReadable drops the CPU copy as the engine does.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) readable = false;
        }

        /// <summary>Copies from the active render texture; with none active there is no drawn screen, so black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture active = RenderTexture.active;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    bool inside = active != null && sx >= 0 && sy >= 0 && sx < active.width && sy < active.height;
                    pixels[dy * width + dx] = inside ? active.Pixels[sy * active.width + sx] : Color.black;
                }
            }
        }

        /// <summary>8-bit PNG of the pixels: RGB for RGB24, RGBA otherwise.</summary>
        public byte[] EncodeToPNG()
        {
            CheckReadable();
            bool alpha = format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3;
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--) // PNG rows run top down.
            {
                raw.WriteByte(0); // No row filter.
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[y * width + x];
                    raw.WriteByte(ToByte(c.r));
                    raw.WriteByte(ToByte(c.g));
                    raw.WriteByte(ToByte(c.b));
                    if (alpha) raw.WriteByte(ToByte(c.a));
                }
            }
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(zlib);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", packed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static byte ToByte(float value) => (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);

        static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var typed = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) typed[i] = (byte)type[i];
            data.CopyTo(typed, 4);
            var word = new byte[4];
            WriteBigEndian(word, 0, (uint)data.Length);
            stream.Write(word);
            stream.Write(typed);
            WriteBigEndian(word, 0, Crc32.Compute(typed));
            stream.Write(word);
        }
    }

    public sealed class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }

        /// <summary>Allocated on first use; a target nothing was drawn into stays clear black.</summary>
        internal Color[] Pixels => pixels ??= new Color[width * height];

        internal void Clear(Color color) => Array.Fill(Pixels, color);

        /// <summary>Reuses a released texture of the same size and format, as the engine's pool does.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            lock (pool)
            {
                // The match here uses only size, depth and format, whereas Unity's pool also keys
                // on settings such as antialiasing.
                int index = pool.FindIndex(t => t != null && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
                if (index >= 0)
                {
                    RenderTexture reused = pool[index];
                    pool.RemoveAt(index);
                    return reused;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            // Released textures stay in this pool until a matching GetTemporary takes them,
            // whereas Unity frees temporaries that go unused for a few frames.
            lock (pool) if (!pool.Contains(temp)) pool.Add(temp);
        }
    }

    /// <summary>The standard CRC-32 (reflected, polynomial 0xEDB88320), used by PNG chunks and name hashes.</summary>
    internal static class Crc32
    {
        static readonly uint[] table = Build();

        static uint[] Build()
        {
            var result = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                result[n] = c;
            }
            return result;
        }

        public static uint Compute(ReadOnlySpan<byte> data)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data) crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
