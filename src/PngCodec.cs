/*
 * Decodes a PNG byte array into bottom-row-first Color32 pixels, downscales such pixels with an
 * alpha-weighted box filter, and encodes them back into an 8-bit RGBA PNG. Decoding walks the
 * chunks to collect the header, palette, transparency and concatenated image data. It then
 * inflates that data with ZLibStream, reverses each row's filter in place, and converts samples to
 * colors. Encode does the reverse: it flips rows to top-first, applies the Sub filter, compresses,
 * and wraps IHDR, IDAT and IEND chunks with CRCs from a lazily built table. TryDecode turns any
 * exception into a false result with its message in error.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace BigWalkSprays;

/// <summary>
/// Dependency-free PNG decoder (RGB/RGBA/grey/indexed, 8 and 16-bit, no interlace)
/// plus a minimal encoder (RGBA8, filter 1).
/// </summary>
internal static class PngCodec
{
    /// <summary>
    /// The eight fixed PNG signature bytes. DecodeInner compares the input's first eight bytes
    /// against it, and Encode writes it first.
    /// </summary>
    private static readonly byte[] Sig = { 137, 80, 78, 71, 13, 10, 26, 10 };

    // ---------- Decode ----------

    public static bool TryDecode(byte[] data, int maxDim, out int width, out int height, out Color32[] pixels, out string error)
    {
        width = height = 0;
        pixels = null;
        error = null;
        // Out-of-range reads on malformed input throw. The catch reports the exception message and
        // drops any partial pixels.
        try { return DecodeInner(data, maxDim, out width, out height, out pixels, out error); }
        catch (Exception e) { error = e.Message; pixels = null; return false; }
    }

    /// <summary>
    /// Lets a failure set the message and return false in one expression.
    /// </summary>
    private static bool Fail(out string error, string msg) { error = msg; return false; }

    private static bool DecodeInner(byte[] data, int maxDim, out int width, out int height, out Color32[] pixels, out string error)
    {
        width = height = 0;
        pixels = null;
        error = null;
        // 33 bytes is the smallest input that holds the signature plus a complete IHDR chunk: 8 +
        // 4 length + 4 type + 13 body + 4 CRC.
        if (data == null || data.Length < 33) return Fail(out error, "too short");
        for (int i = 0; i < 8; i++) if (data[i] != Sig[i]) return Fail(out error, "not a PNG");

        int w = 0, h = 0, depth = 0, colorType = 0, interlace = 0;
        bool haveHeader = false, gotIend = false;
        byte[] palette = null, trns = null;
        var idat = new MemoryStream();

        long p = 8;
        // Each chunk is a big-endian length, a four-letter ASCII type, the body, and a 4-byte CRC
        // that is stepped over. The loop stops at IEND or when a full chunk header no longer fits.
        while (!gotIend && p + 12 <= data.Length)
        {
            int len = ReadInt(data, (int)p);
            string type = System.Text.Encoding.ASCII.GetString(data, (int)p + 4, 4);
            long body = p + 8;
            // A negative length, or a body plus CRC running past the end, fails before any copy.
            if (len < 0 || body + len + 4 > data.Length) return Fail(out error, "truncated chunk");
            // Chunk types not listed here match no case and are skipped.
            switch (type)
            {
                case "IHDR":
                    if (len < 13) return Fail(out error, "bad IHDR");
                    w = ReadInt(data, (int)body);
                    h = ReadInt(data, (int)body + 4);
                    depth = data[body + 8];
                    colorType = data[body + 9];
                    // Offsets 10 and 11, the compression and filter methods, are not read.
                    interlace = data[body + 12];
                    haveHeader = true;
                    break;
                case "PLTE":
                    palette = new byte[len];
                    Buffer.BlockCopy(data, (int)body, palette, 0, len);
                    break;
                case "tRNS":
                    trns = new byte[len];
                    Buffer.BlockCopy(data, (int)body, trns, 0, len);
                    break;
                // IDAT bodies are appended in order because the compressed stream may be split
                // across several chunks.
                case "IDAT":
                    idat.Write(data, (int)body, len);
                    break;
                case "IEND":
                    gotIend = true;
                    break;
            }
            p = body + len + 4;
        }
        if (!haveHeader) return Fail(out error, "no IHDR");
        if (w < 1 || h < 1 || w > maxDim || h > maxDim) return Fail(out error, "bad or too large dimensions " + w + "x" + h);
        if (interlace != 0) return Fail(out error, "interlaced PNGs unsupported (re-save without interlacing)");

        int channels;
        switch (colorType)
        {
            // channels counts samples per pixel: grey 1, RGB 3, palette index 1, grey+alpha 2,
            // RGBA 4. Each case accepts only the bit depths PNG allows for that type, and indexed
            // images also require a PLTE chunk.
            case 0: channels = 1; if (depth != 1 && depth != 2 && depth != 4 && depth != 8 && depth != 16) return Fail(out error, "bad depth"); break;
            case 2: channels = 3; if (depth != 8 && depth != 16) return Fail(out error, "bad depth"); break;
            case 3: channels = 1; if (depth != 1 && depth != 2 && depth != 4 && depth != 8) return Fail(out error, "bad depth"); if (palette == null) return Fail(out error, "missing palette"); break;
            case 4: channels = 2; if (depth != 8 && depth != 16) return Fail(out error, "bad depth"); break;
            case 6: channels = 4; if (depth != 8 && depth != 16) return Fail(out error, "bad depth"); break;
            default: return Fail(out error, "bad color type");
        }

        int bpp = channels * depth;
        // Filters compare a byte with the one a whole pixel earlier, so RGBA at 16 bits gives 8.
        // For sub-byte depths it is simply the previous byte.
        int filterOffset = Math.Max(1, bpp / 8);         // in bytes (min 1)
        // For example, 5 pixels of 1-bit grey need (5 + 7) / 8 = 1 byte.
        int rowBytes = (int)(((long)w * bpp + 7) / 8);   // bytes per scanline w/o filter byte
        long rawSize = (long)(rowBytes + 1) * h;
        // Each row carries one leading filter-type byte, and the total is capped at 2^26 bytes
        // before allocation.
        if (rawSize > 1L << 26) return Fail(out error, "image too large");

        var raw = new byte[rawSize];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
        {
            long read = 0;
            while (read < rawSize)
            {
                // Inflate can return fewer bytes than asked, so reading loops until the buffer is
                // full or the stream ends.
                int r = z.Read(raw, (int)read, (int)(rawSize - read));
                if (r <= 0) break;
                read += r;
            }
            if (read < rawSize) return Fail(out error, "truncated image data");
        }

        int stride = rowBytes + 1;
        for (int row = 0; row < h; row++)
        {
            int rs = row * stride;
            int filter = raw[rs];
            int cur = rs + 1;
            int prev = row > 0 ? cur - stride : -1;
            for (int i = 0; i < rowBytes; i++)
            {
                // Unfiltering runs in place, left to right and row by row, so a, b and c are
                // already reconstructed bytes as the filters require. Neighbours outside the image
                // count as 0.
                int a = i >= filterOffset ? raw[cur + i - filterOffset] : 0;   // left
                int b = prev >= 0 ? raw[prev + i] : 0;         // up
                int c = (i >= filterOffset && prev >= 0) ? raw[prev + i - filterOffset] : 0; // up-left
                int x = raw[cur + i];
                switch (filter)
                {
                    case 0: break;
                    case 1: x += a; break;
                    case 2: x += b; break;
                    // Average uses the floor of (a + b) / 2. The byte cast below wraps every sum
                    // mod 256.
                    case 3: x += (a + b) >> 1; break;
                    case 4: x += Paeth(a, b, c); break;
                    default: return Fail(out error, "bad filter type");
                }
                raw[cur + i] = (byte)x;
            }
        }

        var px = new Color32[w * h];
        // 16-bit samples keep only their first, most significant byte, so step 2 skips the low
        // byte. Sub-byte depths take the bit path in Sample instead.
        int step = depth >= 8 ? depth / 8 : 0; // bytes per channel sample (depth 16 -> high byte)
        // indexMask is the largest value a sub-byte sample can hold, used to stretch grey. At
        // depth 2, the values 0–3 become 0, 85, 170 and 255.
        int indexMask = (1 << Math.Min(depth, 8)) - 1;
        for (int row = 0; row < h; row++)
        {
            int rs = row * stride + 1;
            int outY = (h - 1 - row) * w; // flip: PNG row 0 is the top, Unity row 0 is the bottom
            for (int x = 0; x < w; x++)
            {
                byte r, g, b, a = 255;
                switch (colorType)
                {
                    case 0:
                        int grey = Sample(raw, rs, x, 0, 1, depth, step);
                        if (depth < 8) grey = grey * 255 / indexMask;
                        r = g = b = (byte)grey;
                        break;
                    case 2:
                        r = (byte)Sample(raw, rs, x, 0, 3, depth, step);
                        g = (byte)Sample(raw, rs, x, 1, 3, depth, step);
                        b = (byte)Sample(raw, rs, x, 2, 3, depth, step);
                        break;
                    case 3:
                        int idx = Sample(raw, rs, x, 0, 1, depth, step);
                        // Indices past the palette read as black. tRNS supplies per-index alpha
                        // for indexed images only, and indices beyond its length stay opaque.
                        if (idx * 3 + 2 >= palette.Length) { r = g = b = 0; }
                        else { r = palette[idx * 3]; g = palette[idx * 3 + 1]; b = palette[idx * 3 + 2]; }
                        if (trns != null && idx < trns.Length) a = trns[idx];
                        break;
                    case 4:
                        byte gg = (byte)Sample(raw, rs, x, 0, 2, depth, step);
                        r = g = b = gg;
                        a = (byte)Sample(raw, rs, x, 1, 2, depth, step);
                        break;
                    default: // 6
                        r = (byte)Sample(raw, rs, x, 0, 4, depth, step);
                        g = (byte)Sample(raw, rs, x, 1, 4, depth, step);
                        b = (byte)Sample(raw, rs, x, 2, 4, depth, step);
                        a = (byte)Sample(raw, rs, x, 3, 4, depth, step);
                        break;
                }
                px[outY + x] = new Color32(r, g, b, a);
            }
        }
        width = w;
        height = h;
        pixels = px;
        return true;
    }

    /// <summary>Channel sample at (x, channel k); sub-byte depths unpack from a bit stream.</summary>
    private static int Sample(byte[] raw, int rowStart, int x, int k, int channels, int depth, int step)
    {
        if (depth < 8)
        {
            // Sub-byte samples are packed most significant bits first. At depth 2, x = 5 sits at
            // bit 10, so it is in byte 1, shifted right by 8 - 2 - 2 = 4.
            int bit = x * depth;
            int shift = 8 - depth - (bit & 7);
            return (raw[rowStart + (bit >> 3)] >> shift) & ((1 << depth) - 1);
        }
        // k only matters here, since sub-byte depths occur only with single-channel types.
        return raw[rowStart + (x * channels + k) * step];
    }

    private static int Paeth(int a, int b, int c)
    {
        // Picks whichever of left, up and up-left is nearest to left + up - up-left, preferring
        // left and then up on ties.
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
    }

    // PNG integers are big-endian.
    private static int ReadInt(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];

    // ---------- Resize (aspect-preserving downscale, alpha-weighted box filter) ----------

    public static Color32[] Resize(Color32[] src, int sw, int sh, int dw, int dh)
    {
        // Matching sizes return the same array, not a copy.
        if (sw == dw && sh == dh) return src;
        var dst = new Color32[dw * dh];
        for (int dy = 0; dy < dh; dy++)
        {
            // Each destination pixel averages the source rectangle [x0, x1) × [y0, y1). With sh =
            // 10 and dh = 4, rows 0 and 1 take source rows 0–1 and 2–4. The Max keeps at least one
            // source row when enlarging.
            int y0 = (int)((long)dy * sh / dh);
            int y1 = Math.Max(y0 + 1, (int)((long)(dy + 1) * sh / dh));
            for (int dx = 0; dx < dw; dx++)
            {
                int x0 = (int)((long)dx * sw / dw);
                int x1 = Math.Max(x0 + 1, (int)((long)(dx + 1) * sw / dw));
                double r = 0, g = 0, b = 0, a = 0;
                int count = 0;
                for (int sy = y0; sy < y1 && sy < sh; sy++)
                    for (int sx = x0; sx < x1 && sx < sw; sx++)
                    {
                        var c = src[sy * sw + sx];
                        // Colors are weighted by alpha so fully transparent pixels add no color to
                        // the average, while alpha itself is a plain mean over count.
                        double alpha = c.a;
                        r += c.r * alpha; g += c.g * alpha; b += c.b * alpha;
                        a += alpha; count++;
                    }
                // A block whose total alpha is zero becomes fully transparent black.
                if (a > 0 && count > 0)
                    dst[dy * dw + dx] = new Color32((byte)(r / a + 0.5), (byte)(g / a + 0.5), (byte)(b / a + 0.5), (byte)(a / count + 0.5));
                else
                    dst[dy * dw + dx] = new Color32(0, 0, 0, 0);
            }
        }
        return dst;
    }

    // ---------- Encode (RGBA8, no interlace, filter 1 on every row) ----------

    public static byte[] Encode(int w, int h, Color32[] px)
    {
        int rowBytes = w * 4;
        var raw = new byte[(rowBytes + 1) * h];
        for (int y = 0; y < h; y++)
        {
            int srcRow = (h - 1 - y) * w; // Unity row 0 is the bottom; PNG row 0 the top
            int rs = y * (rowBytes + 1);
            raw[rs] = 1; // filter = Sub
            for (int x = 0; x < w; x++)
            {
                var c = px[srcRow + x];
                int o = rs + 1 + x * 4;
                raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
            }
            // Sub filtering runs right to left, so each byte subtracts its left neighbour before
            // that neighbour is itself changed. The first pixel's 4 bytes stay as they are.
            for (int i = rowBytes - 1; i >= 4; i--) raw[rs + 1 + i] = (byte)(raw[rs + 1 + i] - raw[rs + 1 + i - 4]);
        }

        byte[] z;
        using (var ms = new MemoryStream())
        {
            // leaveOpen keeps ms usable after zs is disposed, and that dispose flushes the
            // compressed data before ToArray.
            using (var zs = new ZLibStream(ms, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
            z = ms.ToArray();
        }

        using (var ms = new MemoryStream())
        {
            ms.Write(Sig, 0, 8);
            var ihdr = new byte[13];
            WriteInt(ihdr, 0, w); WriteInt(ihdr, 4, h);
            // Bit depth 8 and color type 6 (RGBA), then compression, filter and interlace method
            // 0, a layout DecodeInner accepts.
            ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
            WriteChunk(ms, "IHDR", ihdr);
            WriteChunk(ms, "IDAT", z);
            WriteChunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }
    }

    private static void WriteInt(byte[] d, int p, int v) { d[p] = (byte)(v >> 24); d[p + 1] = (byte)(v >> 16); d[p + 2] = (byte)(v >> 8); d[p + 3] = (byte)v; }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4]; WriteInt(len, 0, data.Length); s.Write(len, 0, 4);
        byte[] tb = System.Text.Encoding.ASCII.GetBytes(type); s.Write(tb, 0, 4);
        s.Write(data, 0, data.Length);
        // The CRC covers the type and data but not the length. It starts from all ones and is
        // inverted at the end.
        uint crc = Crc(Crc(uint.MaxValue, tb), data) ^ uint.MaxValue;
        var c = new byte[4]; WriteInt(c, 0, (int)crc); s.Write(c, 0, 4);
    }

    private static uint[] crcTable;
    private static uint Crc(uint c, byte[] buf)
    {
        // The 256-entry table is built on first use from the reflected CRC-32 polynomial
        // 0xEDB88320.
        if (crcTable == null)
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint v = n;
                for (int k = 0; k < 8; k++) v = (v & 1) != 0 ? 0xEDB88320u ^ (v >> 1) : v >> 1;
                table[n] = v;
            }
            crcTable = table;
        }
        // Crc takes and returns the uninverted running value, so WriteChunk can chain it over the
        // type and then the data.
        foreach (byte b in buf) c = crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c;
    }
}
