/*
 * Drives the lobby menu, the skins overlay and the recent-file history through Host commands and
 * checks the results. It reads the visible Text components, the buttons' interactable flags and
 * the config file on disk. Skins come from small bitmaps written into the test's folder. The F8
 * dialog test runs a separate host process so that it can type a path on standard input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MenuTests : HostTest
{
    private static string[] Texts() { return UnityEngine.Object.FindObjectsOfType<Text>().Select(t => t.text).ToArray(); }

    /// <summary>
    /// Single throws unless exactly one button has that name, so a missing or duplicated button
    /// fails the test.
    /// </summary>
    private static bool Enabled(string button) { return UnityEngine.Object.FindObjectsOfType<Button>().Single(b => b.name == button).interactable; }

    /// <summary>
    /// A 4×4 bottom-up 24-bit bitmap from SkinTests.Bitmap.
    /// </summary>
    private string Bmp(string name) { return Write(name, SkinTests.Bitmap(4, 4, 24, false)); }

    [Fact]
    public void LobbyShowsEachPlayersSkinOnTheSelectedFaceOnly()
    {
        Load();
        Host.Plugin.SelectSkin(Bmp("skin.bmp"));
        Host.Run("wait", "1");
        // Of the three face buttons in the first view, only the middle one carries the skin.
        Assert.Equal(new[] { "bare", "rgba(0,0,255,255) at (0, 0) width 1", "bare" }, Host.Views[0].buttons.Select(b => Host.Skin(b.transform.GetChild(2).GetChild(0))));
        Assert.StartsWith("rgba(0,0,200,255)", Host.Skin(Host.Views[1].buttons[1].transform.GetChild(2).GetChild(0)));
        // Calling it with index 0 and a null skin leaves button 1 of the second view bare.
        OrbPNG.ShowSelected(Host.Views[1].buttons, 0, null);
        Assert.Equal("bare", Host.Skin(Host.Views[1].buttons[1].transform.GetChild(2).GetChild(0)));
    }

    [Fact]
    public void F8PicksTheTypedPathThroughTheDialog()
    {
        Directory.CreateDirectory(Folder);
        string file = Bmp("picked.bmp");
        // The host reads the dialog's path from standard input, so both of its streams are
        // redirected.
        ProcessStartInfo start = new ProcessStartInfo("mono", "Host.exe key F8 wait 3 show")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Folder
        };
        // The working directory is Folder and the command names Host.exe relatively, so the host
        // and its .dll and .so files are copied there first.
        File.Copy("Host.exe", Path.Combine(Folder, "Host.exe"));
        foreach (string dll in Directory.GetFiles(".", "*.dll").Concat(Directory.GetFiles(".", "*.so"))) File.Copy(dll, Path.Combine(Folder, Path.GetFileName(dll)));
        using (Process host = Process.Start(start))
        {
            host.StandardInput.WriteLine(file);
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Assert.Contains("Character 1: rgba(0,0,255,255)", output);
            Assert.Contains("config: Selected = " + file, output);
            Assert.Contains("config: Recent = " + file, output);
        }
    }

    [Fact]
    public void ResetTurnsTheSkinOffAndIsThenDisabled()
    {
        Load();
        Host.Plugin.SelectSkin(Bmp("skin.bmp"));
        Host.Run("wait", "1", "click", "OrbSkins");
        Assert.True(Enabled("OrbReset"));
        Host.Run("click", "OrbReset", "wait", "1");
        Assert.Contains("Selected = off", File.ReadAllText(Config));
        Assert.Equal("bare", Host.Skin(Host.Characters[0].transform));
        Assert.False(Enabled("OrbReset"));
        Host.Plugin.SelectSkin(Bmp("skin.bmp"));
        // A new selection followed by shift+F8 still leaves the character bare.
        Host.Run("key", "shift+F8", "wait", "1");
        Assert.Equal("bare", Host.Skin(Host.Characters[0].transform));
    }

    [Fact]
    public void TheOverlayOpensOnTheMainPageAndCloses()
    {
        Load();
        Host.Plugin.SelectSkin(Bmp("a-rather-long-file-name-for-a-skin.bmp"));
        Host.Run("wait", "1");
        Assert.Contains("Скины", Texts());
        Host.Run("click", "OrbSkins");
        // The 38-character name is shown as its first 16 characters, an ellipsis and its last 9.
        Assert.Contains("a-rather-long-fi…-skin.bmp", Texts());
        Assert.Contains("Скин увидят все игроки с OrbPNG в комнате.", Texts());
        // Both Escape and the OrbClose button close the overlay, and leaving for the Play page
        // removes every text.
        Host.Run("key", "Escape");
        Assert.DoesNotContain("Мои скины", Texts());
        Host.Run("click", "OrbSkins", "click", "OrbClose");
        Assert.DoesNotContain("Мои скины", Texts());
        Host.Run("page", "Play", "wait", "0.1");
        Assert.Empty(Texts());
    }

    [Fact]
    public void HistoryKeepsTwelveRecentFilesAndClearsOnASecondClick()
    {
        Load();
        // skin0 through skin12 are thirteen selections, one more than the history keeps, so the
        // oldest, skin0, drops out.
        for (int i = 0; i < 13; i++) Host.Plugin.SelectSkin(Bmp("skin" + i + ".bmp"));
        // Differs from skin5.bmp in letter case only, so it takes that entry's place.
        Host.Plugin.SelectSkin(Bmp("SKIN5.bmp"));
        Host.Run("wait", "1", "click", "OrbSkins", "wait", "2");
        string recent = File.ReadAllLines(Config).Single(l => l.StartsWith("Recent = "));
        // 9 is the length of "Recent = "; the list expected is SKIN5, then skin12 to skin6, then
        // skin4 to skin1, which makes 12 entries.
        string[] paths = recent.Substring(9).Split('|');
        Assert.Equal(12, paths.Length);
        Assert.EndsWith("SKIN5.bmp", paths[0]);
        Assert.DoesNotContain(paths, p => p.EndsWith("skin0.bmp"));
        Assert.DoesNotContain(paths, p => p.EndsWith("skin5.bmp"));
        Assert.Contains(paths, p => p.EndsWith("skin1.bmp"));
        // Clicking the fourth recent tile selects paths[3].
        Host.Run("click", "OrbRecent3", "wait", "1");
        Assert.Contains("Selected = " + paths[3], File.ReadAllText(Config));
        Host.Run("click", "OrbClear");
        Assert.Contains("Точно очистить?", Texts());
        // After 4.5 seconds the first click no longer counts, so this click only asks again and
        // the following one clears.
        Host.Run("wait", "4.5", "click", "OrbClear");
        Assert.Contains("Точно очистить?", Texts());
        Host.Run("click", "OrbClear");
        Assert.Contains("Recent = ", File.ReadAllText(Config));
        Assert.DoesNotContain(paths[3], File.ReadAllLines(Config).Single(l => l.StartsWith("Recent")));
    }
}
