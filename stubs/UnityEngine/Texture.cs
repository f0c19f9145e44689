// Plain stand-ins for Unity's Texture, Texture2D, FilterMode, TextureFormat, Rect, Sprite and ImageConversion.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public class Texture : Object
    {
        public int width { get; internal set; }

        public int height { get; internal set; }

        // Unity's default for a new texture.
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>
        /// False for a texture made with linear = true: its texels are sampled as they are, not
        /// decoded from sRGB.
        /// </summary>
        public bool isDataSRGB { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        // RGBA32: four bytes per pixel, rows from the bottom up as in Unity.
        private byte[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            isDataSRGB = !linear;
            // The textureFormat and mipChain arguments are ignored: every texture here holds
            // RGBA32 pixels with no mipmaps, where Unity honours both.
            SetImage(width, height, new byte[width * height * 4]);
        }

        internal void SetImage(int newWidth, int newHeight, byte[] rgba)
        {
            width = newWidth;
            height = newHeight;
            _pixels = rgba;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>
        /// In pixels from the rect's lower-left corner, as Unity reports it; Create takes it as a
        /// fraction of the rect.
        /// </summary>
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(rect.width * pivot.x, rect.height * pivot.y),
            };
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] s_signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] s_crcTable;

        /// <summary>
        /// Decodes a non-interlaced 8-bit grey, grey+alpha, RGB or RGBA PNG into the texture,
        /// resizing it to the image. Anything else, or a damaged file, gives false and leaves the
        /// texture as it was.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < s_signature.Length)
            {
                return false;
            }
            for (int i = 0; i < s_signature.Length; i++)
            {
                // Data that is not a PNG, such as a JPG, gives false in this stub, where Unity's
                // LoadImage also decodes JPG.
                if (data[i] != s_signature[i])
                {
                    return false;
                }
            }

            int width = 0;
            int height = 0;
            int channels = 0;
            bool ended = false;
            MemoryStream compressed = new MemoryStream();
            int position = s_signature.Length;
            while (!ended)
            {
                // Each chunk: length, type, data, CRC of type and data.
                if (data.Length - position < 12)
                {
                    return false;
                }
                int length = BigEndian(data, position);
                if (length < 0 || length > data.Length - position - 12)
                {
                    return false;
                }
                string type = Encoding.ASCII.GetString(data, position + 4, 4);
                if (Crc(data, position + 4, length + 4) != (uint)BigEndian(data, position + 8 + length))
                {
                    return false;
                }
                int body = position + 8;
                // IHDR must come first; the image is unreadable without it.
                if (channels == 0 && type != "IHDR")
                {
                    return false;
                }
                switch (type)
                {
                    case "IHDR":
                        if (channels != 0 || length != 13)
                        {
                            return false;
                        }
                        width = BigEndian(data, body);
                        height = BigEndian(data, body + 4);
                        channels = Channels(data[body + 9]);
                        // Bit depth 8, deflate, adaptive filtering, no interlacing.
                        if (width <= 0 || height <= 0 || channels == 0 || data[body + 8] != 8
                            || data[body + 10] != 0 || data[body + 11] != 0 || data[body + 12] != 0)
                        {
                            return false;
                        }
                        break;
                    case "IDAT":
                        compressed.Write(data, body, length);
                        break;
                    case "IEND":
                        ended = true;
                        break;
                }
                position = body + length + 4;
            }

            long stride = (long)width * channels;
            if ((stride + 1) * height > int.MaxValue || (long)width * height * 4 > int.MaxValue)
            {
                return false;
            }
            byte[] raw = new byte[(stride + 1) * height];
            try
            {
                compressed.Position = 0;
                using (ZLibStream inflater = new ZLibStream(compressed, CompressionMode.Decompress))
                {
                    if (inflater.ReadAtLeast(raw, raw.Length, false) < raw.Length)
                    {
                        return false;
                    }
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }

            if (!Unfilter(raw, (int)stride, height, channels))
            {
                return false;
            }

            // Unity keeps rows bottom-up, so the file's first row becomes the last.
            byte[] rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int source = y * ((int)stride + 1) + 1;
                int target = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++, source += channels, target += 4)
                {
                    bool grey = channels < 3;
                    rgba[target] = raw[source];
                    rgba[target + 1] = grey ? raw[source] : raw[source + 1];
                    rgba[target + 2] = grey ? raw[source] : raw[source + 2];
                    rgba[target + 3] = channels == 2 || channels == 4 ? raw[source + channels - 1] : (byte)255;
                }
            }
            tex.SetImage(width, height, rgba);
            return true;
        }

        // Bytes per pixel for colour types 0 (grey), 2 (RGB), 4 (grey+alpha) and 6 (RGBA); 0 for
        // the rest.
        private static int Channels(byte colourType)
        {
            switch (colourType)
            {
                case 0: return 1;
                case 2: return 3;
                case 4: return 2;
                case 6: return 4;
                default: return 0;
            }
        }

        // Undoes the per-row filters in place; each row starts with its filter type byte.
        private static bool Unfilter(byte[] raw, int stride, int height, int pixelBytes)
        {
            for (int y = 0; y < height; y++)
            {
                int row = y * (stride + 1);
                int above = row - (stride + 1);
                byte filter = raw[row];
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= pixelBytes ? raw[row + 1 + x - pixelBytes] : 0;
                    int b = y > 0 ? raw[above + 1 + x] : 0;
                    int c = x >= pixelBytes && y > 0 ? raw[above + 1 + x - pixelBytes] : 0;
                    int predictor;
                    switch (filter)
                    {
                        case 0: predictor = 0; break;
                        case 1: predictor = a; break;
                        case 2: predictor = b; break;
                        case 3: predictor = (a + b) / 2; break;
                        case 4: predictor = Paeth(a, b, c); break;
                        default: return false;
                    }
                    raw[row + 1 + x] = (byte)(raw[row + 1 + x] + predictor);
                }
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
            {
                return a;
            }
            return pb <= pc ? b : c;
        }

        private static int BigEndian(byte[] data, int at)
        {
            return data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        }

        // The CRC-32 of zlib and PNG (polynomial 0xEDB88320).
        private static uint Crc(byte[] data, int offset, int count)
        {
            if (s_crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                s_crcTable = table;
            }
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc = s_crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
