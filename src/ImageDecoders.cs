/*
 * Sniffs the leading bytes of an image file and decodes PNG, GIF or BMP into a Color32 array of
 * width × height, ordered from the bottom row up as Unity textures expect. TryDecode picks the
 * decoder from the magic bytes and hands PNG to PngCodec. It turns any exception into a false
 * result with the message in err. The GIF path gathers the first image's LZW sub-blocks, expands
 * them with LzwDecode and places rows through InterlacedRow. The BMP path reads little-endian
 * header fields through I32. Each decoder rejects canvas sizes over maxDim before allocating
 * pixels.
 */
using UnityEngine;

namespace BigWalkSprays;

internal static class ImageDecoders
{
    /// <summary>
    /// Checks the first four of the eight PNG signature bytes, and the length test leaves room past
    /// the signature.
    /// </summary>
    public static bool IsPng(byte[] d) => d != null && d.Length > 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47;
    public static bool IsJpeg(byte[] d) => d != null && d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF;
    /// <summary>
    /// The length floor covers the 6-byte header plus the 7-byte logical screen descriptor, which
    /// DecodeGif reads without further checks.
    /// </summary>
    private static bool IsGif(byte[] d) => d != null && d.Length > 13 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F' && d[3] == '8';
    /// <summary>
    /// The 54-byte floor covers the 14-byte file header plus a 40-byte info header, whose fields
    /// DecodeBmp reads at fixed offsets up to 49.
    /// </summary>
    private static bool IsBmp(byte[] d) => d != null && d.Length > 54 && d[0] == 'B' && d[1] == 'M';

    public static bool TryDecode(byte[] d, int maxDim, out int w, out int h, out Color32[] px, out string err)
    {
        w = h = 0;
        px = null;
        err = null;
        // Malformed input that reads past an array throws, and the catch reports that exception's
        // message instead of letting it escape.
        try
        {
            if (IsPng(d)) return PngCodec.TryDecode(d, maxDim, out w, out h, out px, out err);
            if (IsGif(d)) return DecodeGif(d, maxDim, out w, out h, out px, out err);
            if (IsBmp(d)) return DecodeBmp(d, maxDim, out w, out h, out px, out err);
            err = "unsupported format (supported: png, jpg, gif, bmp)";
            return false;
        }
        catch (System.Exception e)
        {
            err = e.Message;
            px = null;
            return false;
        }
    }

    /// <summary>
    /// GIF: reads the first frame — its own local color table when present,
    /// else the global one — with LZW decode, transparency flag as transparent
    /// pixel, honouring interlace and frame offset/size. Animation is ignored.
    /// </summary>
    private static bool DecodeGif(byte[] d, int maxDim, out int width, out int height, out Color32[] pixels, out string err)
    {
        width = height = 0;
        pixels = null;
        err = null;
        // Logical screen width and height are little-endian 16-bit values at offsets 6–9. They
        // size the output canvas, not the frame.
        int sw = d[6] | (d[7] << 8), sh = d[8] | (d[9] << 8);
        if (sw < 1 || sh < 1 || sw > maxDim || sh > maxDim) { err = "bad GIF dimensions"; return false; }
        int pos = 13;
        // Bit 7 of the packed byte flags a global color table, and its low three bits N give
        // 2^(N+1) RGB entries of 3 bytes each.
        int packed = d[10];
        byte[] gct = null;
        if ((packed & 0x80) != 0)
        {
            // For example, N = 7 gives 3 << 8 = 768 bytes, a full 256-color table.
            int n = 3 << ((packed & 7) + 1);
            if (pos + n > d.Length) { err = "truncated GIF"; return false; }
            gct = new byte[n];
            System.Buffer.BlockCopy(d, pos, gct, 0, n);
            pos += n;
        }
        // -1 means no transparent index. A graphic control extension seen before the image sets
        // it.
        int transparent = -1;
        // Pixels the frame does not cover keep the default Color32, which is fully transparent
        // black.
        var frame = new Color32[sw * sh];
        while (pos < d.Length)
        {
            int introducer = d[pos++];
            if (introducer == 0x3B) break; // trailer
            if (introducer == 0x21) // extension
            {
                if (pos >= d.Length) break;
                int label = d[pos++];
                // 0xF9 is the graphic control extension. The bounds test keeps pos + 4, the
                // transparent index, inside the array before reading.
                if (label == 0xF9 && pos + 5 < d.Length)
                {
                    transparent = (d[pos + 1] & 1) != 0 ? d[pos + 4] : -1; // block size 4, then flags, delay(2), idx
                }
                // Every extension, known or not, is skipped by walking its length-prefixed
                // sub-blocks up to the zero-length terminator.
                while (pos < d.Length)
                {
                    int len = d[pos++];
                    if (len == 0) break;
                    pos += len;
                }
            }
            else if (introducer == 0x2C) // image
            {
                if (pos + 9 > d.Length) break;
                // The image descriptor holds frame left, top, width and height as little-endian
                // 16-bit values relative to the canvas. A packed byte with local-table, interlace
                // and table-size bits follows.
                int fx = d[pos] | (d[pos + 1] << 8), fy = d[pos + 2] | (d[pos + 3] << 8);
                int fw = d[pos + 4] | (d[pos + 5] << 8), fh = d[pos + 6] | (d[pos + 7] << 8);
                int imgPacked = d[pos + 8];
                pos += 9;
                // The 2^24 cap bounds the index buffer that LzwDecode allocates for fw * fh
                // pixels.
                if (fw < 1 || fh < 1 || (long)fw * fh > (1L << 24)) { err = "bad GIF frame size"; return false; }
                byte[] ct = gct;
                if ((imgPacked & 0x80) != 0)
                {
                    int n = 3 << ((imgPacked & 7) + 1);
                    if (pos + n > d.Length) { err = "truncated GIF"; return false; }
                    ct = new byte[n];
                    System.Buffer.BlockCopy(d, pos, ct, 0, n);
                    pos += n;
                }
                // A local table takes precedence over the global one. With neither, there is
                // nothing to map indices to.
                if (ct == null) { err = "GIF has no color table"; return false; }
                bool interlaced = (imgPacked & 0x40) != 0;
                if (pos >= d.Length) { err = "truncated GIF"; return false; }
                int minCode = d[pos++];
                // GIF allows minimum code sizes 2 to 8, so every index fits in a byte and the code
                // width starts between 3 and 9 bits.
                if (minCode < 2 || minCode > 8) { err = "bad GIF LZW size"; return false; }
                // GIF stores raw sub-blocks; LZW wants them as one stream. Concatenating
                // the payloads is exactly that, so no reframing copy is needed.
                var image = new System.IO.MemoryStream();
                while (pos < d.Length)
                {
                    int len = d[pos++];
                    if (len == 0) break;
                    // A last sub-block that claims more bytes than remain is cut to what is there
                    // rather than rejected.
                    if (pos + len > d.Length) len = d.Length - pos;
                    image.Write(d, pos, len);
                    pos += len;
                }
                // Passing fw * fh stops decoding once the frame is full. A short stream leaves the
                // remaining indices at zero.
                var idx = LzwDecode(image.ToArray(), minCode, fw * fh);
                for (int r = 0; r < fh; r++)
                {
                    // Decoded rows arrive in interlace pass order, so r is the stream row and row
                    // is where it lands in the frame.
                    int row = interlaced ? InterlacedRow(r, fh) : r;
                    int oy = fy + row;
                    // Frame rows and columns that fall outside the canvas are clipped.
                    if (oy >= sh) continue;
                    for (int c = 0; c < fw; c++)
                    {
                        int ox = fx + c;
                        if (ox >= sw) continue;
                        int p = idx[r * fw + c];
                        // Transparent indices and indices past the color table leave the canvas
                        // pixel as it was.
                        if (p == transparent || p * 3 + 2 >= ct.Length) continue;
                        // sh - 1 - oy flips the row, because GIF stores rows top-down while the
                        // output starts at the bottom row.
                        frame[(sh - 1 - oy) * sw + ox] = new Color32(ct[p * 3], ct[p * 3 + 1], ct[p * 3 + 2], 255);
                    }
                }
                width = sw;
                height = sh;
                pixels = frame;
                return true; // first frame only
            }
            else break;
        }
        err = "GIF contains no image";
        return false;
    }

    /// <summary>GIF interlace pass order: rows 0,8,16.. then 4,12.. then 2,6.. then 1,3..</summary>
    private static int InterlacedRow(int r, int h)
    {
        // p1, p2 and p3 count the rows in the first three passes. For h = 10, p1 = 2 (rows 0, 8),
        // p2 = 1 (row 4) and p3 = 2 (rows 2, 6), and stream rows 5–9 map to rows 1, 3, 5, 7, 9.
        int p1 = (h + 7) / 8, p2 = (h + 3) / 8, p3 = (h + 1) / 4;
        if (r < p1) return r * 8;
        r -= p1;
        if (r < p2) return 4 + r * 8;
        r -= p2;
        if (r < p3) return 2 + r * 4;
        r -= p3;
        return 1 + r * 2;
    }

    /// <summary>GIF LZW: variable-width codes up to 12 bits, LSB-first bit packing.</summary>
    private static byte[] LzwDecode(byte[] data, int minCode, int pixelCount)
    {
        // With minCode 8, clear is 256, end-of-information is 257, the first free table slot is
        // 258, and codes start 9 bits wide.
        int clear = 1 << minCode, end = clear + 1;
        int codeSize = minCode + 1, mask = (1 << codeSize) - 1;
        int avail = clear + 2;
        const int tableSize = 1 << 12;
        // prefix[code] links an entry to the code of its string minus the last byte, and suffix
        // holds that last byte. Codes below clear are the single-byte roots.
        var prefix = new short[tableSize];
        var suffix = new byte[tableSize];
        // Expanding a code walks the prefix chain backward, so bytes are pushed here and popped in
        // forward order. The spare slot fits the extra byte of the code == avail case.
        var stack = new byte[tableSize + 1];
        for (int i = 0; i < clear; i++) suffix[i] = (byte)i;
        var pixels = new byte[pixelCount];
        int n = 0;              // pixels produced
        int bits = 0, bitCount = 0, bp = 0;
        int old = -1;
        byte first = 0;
        while (n < pixelCount)
        {
            while (bitCount < codeSize)
            {
                if (bp >= data.Length) return pixels; // truncated: keep what we have
                // Each new byte goes above the bits not yet consumed, matching the LSB-first order
                // GIF packs codes in.
                bits |= data[bp++] << bitCount;
                bitCount += 8;
            }
            int code = bits & mask;
            bits >>= codeSize;
            bitCount -= codeSize;
            // A clear code resets the width and table size and forgets the previous code, so the
            // next code must be a root.
            if (code == clear)
            {
                codeSize = minCode + 1;
                mask = (1 << codeSize) - 1;
                avail = clear + 2;
                old = -1;
                continue;
            }
            if (code == end) break;
            // The first code after a clear has no predecessor to extend, so it emits its root byte
            // directly and adds no table entry.
            if (old == -1)
            {
                if (code >= clear) break; // malformed
                pixels[n++] = suffix[code];
                old = code;
                first = suffix[code];
                continue;
            }
            int incode = code;
            int sp = 0;
            // code == avail names the entry about to be created. Its string is old's string plus
            // that string's first byte, so first is queued and expansion continues from old.
            if (code >= avail)
            {
                if (code > avail) break; // malformed
                stack[sp++] = first;
                code = old;
            }
            while (code >= clear)
            {
                if (sp >= tableSize) return pixels;
                stack[sp++] = suffix[code];
                code = prefix[code];
            }
            first = suffix[code];
            stack[sp++] = first;
            while (sp > 0 && n < pixelCount) pixels[n++] = stack[--sp];
            // Each step adds a new entry made of old's string plus the first byte of the current
            // string, as long as the 4096-entry table has room.
            if (avail < tableSize)
            {
                prefix[avail] = (short)old;
                suffix[avail] = first;
                avail++;
                // The width grows when the next free slot crosses the current mask. For example,
                // avail reaching 512 with 9-bit codes moves to 10 bits, and at 12 bits the width
                // stays put.
                if ((avail & mask) == 0 && codeSize < 12)
                {
                    codeSize++;
                    mask = (1 << codeSize) - 1;
                }
            }
            // incode keeps the code as read, before the code == avail case replaced it with old.
            old = incode;
        }
        return pixels;
    }

    /// <summary>
    /// Little-endian 32-bit read, matching how BMP header fields are stored.
    /// </summary>
    private static int I32(byte[] d, int p) => d[p] | (d[p + 1] << 8) | (d[p + 2] << 16) | (d[p + 3] << 24);

    /// <summary>BMP: BITMAPINFOHEADER-style, 8/24/32-bit uncompressed, bottom-up or top-down.</summary>
    private static bool DecodeBmp(byte[] d, int maxDim, out int width, out int height, out Color32[] pixels, out string err)
    {
        width = height = 0;
        pixels = null;
        err = null;
        // pixelOffset at offset 10 gives where pixel rows start. dibSize at offset 14 is the info
        // header length, also used to locate the palette after it.
        int pixelOffset = I32(d, 10), dibSize = I32(d, 14);
        if (dibSize < 40) { err = "unsupported BMP header"; return false; }
        int w = I32(d, 18), h = I32(d, 22);
        int bpp = d[28] | (d[29] << 8);
        int compression = I32(d, 30);
        int clrUsed = I32(d, 46);
        // A negative height marks rows stored top-down, and its magnitude is the real height.
        bool topDown = h < 0;
        int ah = System.Math.Abs(h);
        if (w < 1 || ah < 1 || w > maxDim || ah > maxDim) { err = "bad BMP dimensions"; return false; }
        // Only uncompressed data passes, plus compression 3 at 32 bits. That case is read with the
        // same fixed B, G, R, A byte order without consulting channel masks.
        if (compression != 0 && !(compression == 3 && bpp == 32)) { err = "compressed BMP unsupported"; return false; }
        if (bpp != 8 && bpp != 24 && bpp != 32) { err = "BMP bit depth " + bpp + " unsupported (use 8/24/32)"; return false; }
        byte[] palette = null;
        if (bpp == 8)
        {
            // 8-bit palettes use clrUsed entries, or 256 when it is zero. Each entry is 4 bytes in
            // B, G, R, reserved order.
            int entries = clrUsed > 0 ? clrUsed : 256;
            int palStart = 14 + dibSize;
            if (palStart + entries * 4 > d.Length) { err = "truncated BMP palette"; return false; }
            palette = new byte[entries * 4];
            System.Buffer.BlockCopy(d, palStart, palette, 0, entries * 4);
        }
        // Rows are padded to a multiple of 4 bytes. For w = 3 at 24 bits, (72 + 31) / 32 * 4 = 12
        // bytes, of which 9 are pixels and 3 are padding. The long math avoids overflow.
        long rowStride = (((long)w * bpp + 31) / 32) * 4;
        // The whole padded pixel area must fit in the file before any row is read.
        if (pixelOffset < 0 || pixelOffset + rowStride * ah > d.Length) { err = "truncated BMP data"; return false; }
        var px = new Color32[w * ah];
        bool anyAlpha = false;
        for (int y = 0; y < ah; y++)
        {
            int rowStart = (int)(pixelOffset + rowStride * y);
            // Bottom-up files already match the output's bottom-first order, so only top-down
            // files are reversed.
            int outY = (topDown ? ah - 1 - y : y) * w; // BMP row 0 = bottom
            for (int x = 0; x < w; x++)
            {
                byte b, g, r, a = 255;
                if (bpp == 8)
                {
                    int ci = d[rowStart + x];
                    // Indices beyond the palette read as opaque black.
                    if (ci * 4 + 3 >= palette.Length) { b = g = r = 0; }
                    else { b = palette[ci * 4]; g = palette[ci * 4 + 1]; r = palette[ci * 4 + 2]; }
                }
                else if (bpp == 24)
                {
                    int p = rowStart + x * 3;
                    b = d[p]; g = d[p + 1]; r = d[p + 2];
                }
                else
                {
                    int p = rowStart + x * 4;
                    b = d[p]; g = d[p + 1]; r = d[p + 2]; a = d[p + 3];
                    // anyAlpha records whether the fourth byte carries any alpha at all.
                    if (a != 0) anyAlpha = true;
                }
                px[outY + x] = new Color32(r, g, b, a);
            }
        }
        if (bpp == 32 && !anyAlpha) // some writers leave the reserved byte zero
            for (int i = 0; i < px.Length; i++) { var c = px[i]; px[i] = new Color32(c.r, c.g, c.b, 255); }
        width = w;
        height = ah;
        pixels = px;
        return true;
    }
}
