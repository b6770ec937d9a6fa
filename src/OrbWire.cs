/*
 * Checks image bytes before any decoding. Valid wants exactly a 64x64 RGBA buffer. SafeSize picks
 * JPEG, BMP or PNG by the leading bytes and accepts only when the header declares both sides from
 * 1 to 2048.
 */
using System;

// The wire side, which needs no Unity.
public static class OrbWire
{
    public const int MaxBytes = 32 * 1024 * 1024;
    public const int MaxSide = 2048;

    public static bool Valid(byte[] data)
    {
        return data != null && data.Length == 4 * 64 * 64;
    }

    // Accepts a JPEG, BMP or PNG only if its header declares sides within MaxSide.
    public static bool SafeSize(byte[] p)
    {
        // 33 bytes hold the PNG signature and a whole IHDR chunk.
        if (p == null || p.Length < 33 || p.Length > MaxBytes) return false;
        if (p[0] == 0xFF && p[1] == 0xD8) return JpegSize(p);
        if (IsBitmap(p)) return BitmapSize(p);

        // The PNG signature, then the IHDR chunk's length and type.
        byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
        for (int i = 0; i < signature.Length; i++) if (p[i] != signature[i]) return false;
        // Width is at 16 and height at 20, both big-endian, with the top two bytes zero.
        for (int i = 16; i <= 20; i += 4)
        {
            int side = p[i + 2] * 256 + p[i + 3];
            if (p[i] != 0 || p[i + 1] != 0 || side < 1 || side > MaxSide) return false;
        }
        return true;
    }

    private static int Big16(byte[] p, int i)
    {
        return (p[i] << 8) | p[i + 1];
    }

    private static bool Dimensions(int w, int h)
    {
        return w > 0 && w <= MaxSide && h > 0 && h <= MaxSide;
    }

    // Walks the segments up to the first 0xFFC0-0xFFC2 frame header.
    private static bool JpegSize(byte[] p)
    {
        int n = 2;
        while (n + 4 <= p.Length && p[n] == 0xFF)
        {
            while (n < p.Length && p[n] == 0xFF) n++;        // padding bytes
            if (n + 3 > p.Length) return false;
            int marker = p[n++];
            // End of image or start of scan came before any frame header, so no size was declared.
            if (marker == 0xD9 || marker == 0xDA) return false;
            int length = Big16(p, n);                        // counts itself but not its own kind byte
            // Segments running past the array end are refused.
            if (length < 2 || length > p.Length - n) return false;
            if (marker >= 0xC0 && marker <= 0xC2)
                return length >= 11 && Dimensions(Big16(p, n + 5), Big16(p, n + 3));
            n += length;
        }
        return false;
    }

    public static bool IsBitmap(byte[] p)
    {
        return p != null && p.Length >= 54 && p[0] == (byte)'B' && p[1] == (byte)'M';
    }

    // 14-byte file header, then the info header whose own size sits at byte 14.
    private static bool BitmapSize(byte[] p)
    {
        int data = BitConverter.ToInt32(p, 10);
        int header = BitConverter.ToInt32(p, 14);
        int w = BitConverter.ToInt32(p, 18);
        int h = BitConverter.ToInt32(p, 22);
        int bits = BitConverter.ToUInt16(p, 28);
        // The info header must end before the pixel offset, which can't pass the array end.
        if (data < 54 || data > p.Length || header < 40 || header > data - 14) return false;
        if (BitConverter.ToUInt16(p, 26) != 1) return false;                  // planes
        if (bits != 24 && bits != 32) return false;
        if (BitConverter.ToInt32(p, 30) != 0) return false;                   // compression
        // This is tested before Math.Abs, which throws on int.MinValue.
        if (h < -MaxSide || !Dimensions(w, Math.Abs(h))) return false;        // -h is top-down, same cap
        // Rows pad to four bytes: 10 pixels at 24 bits take 30 bytes, stored as 32; the product
        // stays within int.
        int stride = (w * (bits / 8) + 3) & ~3;
        return stride * Math.Abs(h) <= p.Length - data;
    }
}
