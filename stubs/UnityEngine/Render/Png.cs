// Stand-in for the Unity engine (UnityEngine): the small PNG codec behind EncodeToPNG and LoadImage (8-bit, not interlaced), written with System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine.StandIn
{
    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] crcTable;

        /// <summary>RGBA8, filter 0 on every row. Pixels run bottom row first, as in a Unity texture.</summary>
        public static byte[] Encode(Color32[] px, int w, int h)
        {
            var raw = new byte[(w * 4 + 1) * h];
            int k = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[k++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x];
                    raw[k++] = c.r; raw[k++] = c.g; raw[k++] = c.b; raw[k++] = c.a;
                }
            }
            byte[] packed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                packed = ms.ToArray();
            }
            var ihdr = new byte[13];
            PutBE(ihdr, 0, (uint)w); PutBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6; // 8 bits, RGBA; compression, filter and interlace 0
            using var o = new MemoryStream();
            o.Write(Signature, 0, Signature.Length);
            Chunk(o, "IHDR", ihdr);
            Chunk(o, "IDAT", packed);
            Chunk(o, "IEND", Array.Empty<byte>());
            return o.ToArray();
        }

        /// <summary>8-bit gray, gray+alpha, RGB, RGBA or palette images; null when the data is not such a PNG.</summary>
        public static Color32[] Decode(byte[] data, out int w, out int h)
        {
            w = h = 0;
            if (data == null || data.Length < 8) return null;
            // Any data without the PNG signature, JPG included, gives null here, while Unity's
            // LoadImage also reads JPG files.
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return null;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = (int)GetBE(data, p);
                string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int d = p + 8;
                if (len < 0 || d + len > data.Length) return null;
                switch (kind)
                {
                    case "IHDR":
                        w = (int)GetBE(data, d); h = (int)GetBE(data, d + 4);
                        depth = data[d + 8]; type = data[d + 9]; interlace = data[d + 12];
                        break;
                    case "PLTE": palette = data.AsSpan(d, len).ToArray(); break;
                    case "tRNS": trns = data.AsSpan(d, len).ToArray(); break;
                    case "IDAT": idat.Write(data, d, len); break;
                }
                p = d + len + 4;
                if (kind == "IEND") break;
            }
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return null;
            int ch = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (ch == 0 || (type == 3 && palette == null)) return null;

            int stride = w * ch;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                if (got < raw.Length) return null;
            }

            var cur = new byte[stride];
            var prev = new byte[stride];
            var px = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                int r0 = row * (stride + 1);
                byte f = raw[r0];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[r0 + 1 + i];
                    int a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0;
                    switch (f)
                    {
                        case 0: break;
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) >> 1; break;
                        case 4: x += Paeth(a, b, c); break;
                        default: return null;
                    }
                    cur[i] = (byte)x;
                }
                // PNG rows run top first; a Unity texture starts at the bottom.
                int dst = (h - 1 - row) * w;
                for (int x = 0; x < w; x++)
                {
                    int s = x * ch;
                    Color32 col;
                    switch (type)
                    {
                        case 0: col = new Color32(cur[s], cur[s], cur[s], 255); break;
                        case 4: col = new Color32(cur[s], cur[s], cur[s], cur[s + 1]); break;
                        case 2: col = new Color32(cur[s], cur[s + 1], cur[s + 2], 255); break;
                        case 6: col = new Color32(cur[s], cur[s + 1], cur[s + 2], cur[s + 3]); break;
                        default:
                            int idx = cur[s];
                            if (idx * 3 + 2 >= palette.Length) return null;
                            col = new Color32(palette[idx * 3], palette[idx * 3 + 1], palette[idx * 3 + 2], trns != null && idx < trns.Length ? trns[idx] : (byte)255);
                            break;
                    }
                    px[dst + x] = col;
                }
                (cur, prev) = (prev, cur);
            }
            return px;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static void Chunk(Stream o, string kind, byte[] body)
        {
            var head = new byte[8];
            PutBE(head, 0, (uint)body.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)kind[i];
            o.Write(head, 0, 8);
            o.Write(body, 0, body.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), body, 0, body.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            PutBE(tail, 0, crc);
            o.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte[] b, int off, int len)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            for (int i = off; i < off + len; i++) crc = crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static void PutBE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static uint GetBE(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
    }
}
