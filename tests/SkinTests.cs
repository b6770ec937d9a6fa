/*
 * Checks how a chosen image becomes the 64×64 RGBA bytes published as the local player's Photon
 * custom property. It also checks how characters draw those bytes. Bitmap builds the BMP inputs
 * that the menu and wire tests reuse, and Pixel reads one pixel of the published bytes. The tests
 * cover cropping, row order, re-reading a changed file, error messages, when the bytes are
 * published and which skin each character shows online and offline.
 */
using System;
using System.IO;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class SkinTests : HostTest
{
    /// <summary>A BMP whose bottom row (as shown) is red and the rest blue, stored as asked.</summary>
    public static byte[] Bitmap(int w, int h, int bits, bool topDown)
    {
        // Rows are padded to a multiple of four bytes; for w = 6 at 24 bits, 18 bytes round up to
        // 20.
        int stride = (w * bits / 8 + 3) & ~3;
        byte[] b = new byte[54 + stride * h];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        // Standard BMP fields: the pixel data offset (54) at byte 10 and the info header size (40)
        // at byte 14.
        BitConverter.GetBytes(54).CopyTo(b, 10); BitConverter.GetBytes(40).CopyTo(b, 14);
        // A negative height marks the rows as stored top-down.
        BitConverter.GetBytes(w).CopyTo(b, 18); BitConverter.GetBytes(topDown ? -h : h).CopyTo(b, 22);
        // Byte 26 is the plane count and byte 28 the bit depth.
        b[26] = 1; b[28] = (byte)bits;
        for (int row = 0; row < h; row++)
        for (int x = 0; x < w; x++)
        {
            // Bottom-up files store the shown bottom row first, and top-down files store it last.
            bool bottom = topDown ? row == h - 1 : row == 0;
            // Offset 2 of each pixel is red and offset 0 is blue; all other bytes stay zero.
            b[54 + row * stride + x * bits / 8 + (bottom ? 2 : 0)] = 255;   // blue, green, red
        }
        return b;
    }

    private static byte[] Published { get { return PhotonNetwork.LocalPlayer.CustomProperties[Host.Key] as byte[]; } }

    /// <summary>
    /// The index assumes 64 pixels per row and 4 bytes per pixel.
    /// </summary>
    private static string Pixel(byte[] p, int x, int y) { int i = 4 * (64 * y + x); return p[i] + "," + p[i + 1] + "," + p[i + 2] + "," + p[i + 3]; }

    [Fact]
    public void PngIsCutToItsCentredSquareAndPublished()
    {
        Load();
        Host.Plugin.SelectSkin("data/wide.png");
        Host.Run("wait", "1");
        // 16384 is 64 × 64 × 4.
        Assert.Equal(16384, Published.Length);
        // The red left and blue right tenths of the 100×80 picture are cut away.
        Assert.Equal("0,255,0,255", Pixel(Published, 0, 0));
        Assert.Equal("0,255,0,255", Pixel(Published, 63, 63));
    }

    [Theory]
    [InlineData(24, false)]
    [InlineData(24, true)]
    [InlineData(32, true)]
    public void BitmapRowsAndColoursComeOutBottomUpRgba(int bits, bool topDown)
    {
        Load();
        Host.Plugin.SelectSkin(Write("skin.bmp", Bitmap(6, 4, bits, topDown)));
        Host.Run("wait", "1");
        // Row y = 0 of the output is the shown bottom row, so it is red, and row 63 is blue.
        Assert.Equal("255,0,0,255", Pixel(Published, 10, 0));
        Assert.Equal("0,0,255,255", Pixel(Published, 10, 63));
    }

    [Fact]
    public void TheFileIsReadAgainWhenItChangesAndAMissingOneGivesNoSkin()
    {
        string file = Path.Combine(Folder, "skin.bmp");
        Load("[Skin]", "Selected = " + file);
        Write("skin.bmp", Bitmap(4, 4, 24, false));
        Host.Run("wait", "1");
        Assert.Equal("255,0,0,255", Pixel(Published, 0, 0));
        byte[] flipped = Bitmap(4, 4, 24, false);
        BitConverter.GetBytes(-4).CopyTo(flipped, 22);   // the same rows read top-down
        Write("skin.bmp", flipped);
        // The write time is moved ten seconds ahead so that it differs from the time seen at the
        // first read.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(10));
        Host.Run("wait", "1.1");
        Assert.Equal("0,0,255,255", Pixel(Published, 0, 0));
        File.Delete(file);
        Host.Run("wait", "1.1");
        // A missing file leaves an empty array published, not null.
        Assert.Empty(Published);
        Assert.Equal("bare", Host.Skin(Host.Characters[0].transform));
    }

    [Theory]
    [InlineData("big", "Выбери файл размером до 32 МиБ.")]
    [InlineData("text", "Нужен PNG, JPEG или BMP до 2048 × 2048.")]
    [InlineData("broken", "Не удалось прочитать изображение.")]
    [InlineData("missing", "Файл перемещён или удалён. Выбери другой.")]
    public void EachErrorReachesThePlayerForFiveSeconds(string kind, string message)
    {
        Load();
        string file = Path.Combine(Folder, kind);
        // SetLength yields a file one byte over OrbWire.MaxBytes without writing any content.
        if (kind == "big") using (FileStream s = File.Create(file)) s.SetLength(OrbWire.MaxBytes + 1);
        if (kind == "text") File.WriteAllText(file, "not an image, just some words of text");
        // A whole PNG header of a 1×1 picture, then no image data.
        if (kind == "broken") Write(kind, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0, 0, 0, 0, 0 });
        // Switching to the Play page first shows that the error still appears away from the main
        // page.
        Host.Run("wait", "1", "page", "Play");
        Host.Plugin.SelectSkin(file);
        Host.Run("wait", "0.1");
        // Exactly one message box is shown, with the text for that kind of failure.
        Assert.Equal(new[] { message }, Engine.Boxes);
        // Five seconds later the box is gone.
        Host.Run("wait", "5");
        Assert.Empty(Engine.Boxes);
    }

    [Fact]
    public void BytesArePublishedOncePerOnlineRoom()
    {
        Load();
        Host.Run("wait", "1");
        Assert.NotNull(Published);
        // Clearing and waiting shows the bytes are not sent again within the same room.
        PhotonNetwork.LocalPlayer.CustomProperties.Clear();
        Host.Run("wait", "1.1");
        Assert.Null(Published);
        // Joining an online room publishes them again, but an offline room does not.
        Host.Run("room", "online", "wait", "1.1");
        Assert.NotNull(Published);
        PhotonNetwork.LocalPlayer.CustomProperties.Clear();
        Host.Run("room", "offline", "wait", "1.1");
        Assert.Null(Published);
    }

    [Fact]
    public void CharactersShowTheirOwnersSkinsAndFollowTheirBodies()
    {
        Load();
        Host.Plugin.SelectSkin(Write("skin.bmp", Bitmap(4, 4, 24, false)));
        Host.Run("move", "2", "3", "4", "wait", "1");
        Assert.Equal("rgba(0,0,255,255) at (2, 3) width 4", Host.Skin(Host.Characters[0].transform));
        Assert.StartsWith("rgba(0,0,200,255) at (4, 0)", Host.Skin(Host.Characters[1].transform));
        // Five bytes are not 16384, so the other player's published skin is invalid.
        Host.Other.CustomProperties[Host.Key] = new byte[5];
        Host.Run("room", "offline", "wait", "1.1");
        // Offline, the second character shows the local skin's colour; online, the invalid bytes
        // leave it bare.
        Assert.StartsWith("rgba(0,0,255,255)", Host.Skin(Host.Characters[1].transform));
        Host.Run("room", "online", "wait", "1.1");
        Assert.Equal("bare", Host.Skin(Host.Characters[1].transform));
    }
}
