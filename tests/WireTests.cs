/*
 * Tests OrbWire's header checks and size rule and OrbLayer.Clip on hand-built byte arrays, without
 * loading the host. Png and Jpeg write chosen sides into fixed headers, and the bitmap cases alter
 * one field of a valid SkinTests bitmap each.
 */
using System;
using Xunit;

public class WireTests
{
    private static byte[] Png(int w, int h)
    {
        byte[] p = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0, 0, 0, 0, 0 };
        // Width goes big-endian into bytes 18–19 and height into bytes 22–23, so only sides up to
        // 65535 can be written.
        p[18] = (byte)(w >> 8); p[19] = (byte)w; p[22] = (byte)(h >> 8); p[23] = (byte)h;
        return p;
    }

    // SOI, an APP0 segment of 16 bytes, then the given marker with a frame header of 17 bytes.
    private static byte[] Jpeg(int marker, int length, int w, int h)
    {
        byte[] p = new byte[48];
        // The APP0 length of 16 at bytes 4–5 covers bytes 4–19, so the next marker starts at byte
        // 20.
        p[0] = 0xFF; p[1] = 0xD8; p[2] = 0xFF; p[3] = 0xE0; p[5] = 16;
        p[20] = 0xFF; p[21] = 0xFF; p[22] = (byte)marker; p[24] = (byte)length;
        // Height and width are big-endian pairs after the length bytes and one further byte.
        p[26] = (byte)(h >> 8); p[27] = (byte)h; p[28] = (byte)(w >> 8); p[29] = (byte)w;
        return p;
    }

    [Fact]
    public void SafeSizeChecksEachFormatsDeclaredSides()
    {
        Assert.True(OrbWire.SafeSize(Png(2048, 1)));
        Assert.False(OrbWire.SafeSize(Png(0, 5)));
        // 2048 is accepted on a side, while 0 and 2049 are refused.
        Assert.False(OrbWire.SafeSize(Png(5, 2049)));
        Assert.False(OrbWire.SafeSize(new byte[32]));
        Assert.True(OrbWire.SafeSize(Jpeg(0xC2, 17, 640, 480)));
        Assert.False(OrbWire.SafeSize(Jpeg(0xC0, 17, 3000, 480)));
        Assert.False(OrbWire.SafeSize(Jpeg(0xDA, 17, 64, 64)));     // scan before any frame
        Assert.False(OrbWire.SafeSize(Jpeg(0xC0, 40, 64, 64)));     // segment past the end
        Assert.False(OrbWire.SafeSize(Jpeg(0xC0, 9, 64, 64)));      // frame header too short
    }

    [Fact]
    public void SafeSizeRefusesBitmapHeadersItCannotTrust()
    {
        Func<Action<byte[]>, bool> check = change => { byte[] b = SkinTests.Bitmap(4, 4, 24, false); change(b); return OrbWire.SafeSize(b); };
        Assert.True(check(b => { }));
        Assert.True(OrbWire.IsBitmap(SkinTests.Bitmap(4, 4, 32, true)));
        // Sixteen bits per pixel is refused.
        Assert.False(check(b => b[28] = 16));
        Assert.False(check(b => b[30] = 1));                                   // compressed
        Assert.False(check(b => b[26] = 2));                                   // planes
        Assert.False(check(b => BitConverter.GetBytes(40).CopyTo(b, 10)));     // pixels inside the header
        // Five rows of a 12-byte stride need 60 bytes after the header, but the file has only 48.
        Assert.False(check(b => BitConverter.GetBytes(5).CopyTo(b, 22)));      // rows past the end
        // Negating int.MinValue overflows an int, so this height has to be refused as well.
        Assert.False(check(b => BitConverter.GetBytes(int.MinValue).CopyTo(b, 22)));
    }

    [Fact]
    public void ValidWantsExactly64By64Rgba()
    {
        // Only a non-null array of exactly 16384 bytes passes.
        Assert.True(OrbWire.Valid(new byte[16384]));
        Assert.False(OrbWire.Valid(new byte[16383]));
        Assert.False(OrbWire.Valid(null));
    }

    [Fact]
    public void ClipFadesAlphaToADiskAndKeepsColours()
    {
        byte[] p = new byte[16384];
        for (int i = 0; i < p.Length; i++) p[i] = 255;
        byte[] c = OrbLayer.Clip(p);
        Func<int, int, byte> alpha = (x, y) => c[4 * (64 * y + x) + 3];
        Assert.Equal(0, alpha(0, 0));
        // Alpha falls to 0 at the corner and to 254 on the left edge, and stays 255 at the centre.
        Assert.Equal(254, alpha(0, 31));
        Assert.Equal(255, alpha(31, 31));
        Assert.Equal(255, c[0]);
        // The input's alpha is still 255, so Clip writes a new array and leaves its argument
        // unchanged.
        Assert.Equal(255, p[3]);
    }
}
