/* Stand-in for the Unity engine: ImageConversion.EncodeToPNG, which writes a texture's pixels as a
   PNG file (zlib stream through DeflateStream, CRC-32 per chunk, Adler-32 trailer). */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly uint[] crcTable = new uint[256];

        static ImageConversion()
        {
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                crcTable[n] = c;
            }
        }

        /// Rows go top first, as PNG wants; the texture's row 0 is its bottom.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, channels = tex.format == TextureFormat.RGB24 ? 3 : 4;
            var raw = new byte[h * (w * channels + 1)];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var p = tex.pixels[y * w + x];
                    raw[o++] = p.r; raw[o++] = p.g; raw[o++] = p.b;
                    if (channels == 4) raw[o++] = p.a;
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            BigEndian(header, 0, (uint)w); BigEndian(header, 4, (uint)h);
            header[8] = 8; header[9] = (byte)(channels == 4 ? 6 : 2);
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", Zlib(raw));
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] Zlib(byte[] data)
        {
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (var v in data) { a = (a + v) % 65521; b = (b + a) % 65521; }
            var tail = new byte[4];
            BigEndian(tail, 0, (b << 16) | a);
            z.Write(tail, 0, 4);
            return z.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint c = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) c = crcTable[(c ^ head[i]) & 0xFF] ^ (c >> 8);
            foreach (var v in data) c = crcTable[(c ^ v) & 0xFF] ^ (c >> 8);
            var crc = new byte[4];
            BigEndian(crc, 0, c ^ 0xFFFFFFFFu);
            s.Write(crc, 0, 4);
        }

        static void BigEndian(byte[] buf, int at, uint v)
        {
            buf[at] = (byte)(v >> 24); buf[at + 1] = (byte)(v >> 16); buf[at + 2] = (byte)(v >> 8); buf[at + 3] = (byte)v;
        }
    }
}
