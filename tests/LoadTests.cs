/*
 * Provides the shared base for the host tests and checks what loading does to the config and to
 * the lobby. HostTest gives each test instance its own temporary folder, writes any given config
 * lines there, then calls Host.Load on it. A test that passes no lines therefore starts with no
 * config file at all. The two tests then inspect the captured log, the rewritten config and the
 * tiles of the opened overlay.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test loads the example host's scene with a config folder of its own.</summary>
public abstract class HostTest
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "orbpng-" + Guid.NewGuid().ToString("N"));

    protected void Load(params string[] config)
    {
        Directory.CreateDirectory(Folder);
        // With no lines no file is written, so the plugin has to create the config itself, as
        // AFreshConfigGetsItsDefaults expects.
        if (config.Length > 0) File.WriteAllLines(Config, config);
        Host.Load(Folder);
    }

    protected string Config { get { return Path.Combine(Folder, "ixderix.rounds.orbpng.cfg"); } }

    protected string Write(string name, byte[] data)
    {
        string file = Path.Combine(Folder, name);
        File.WriteAllBytes(file, data);
        return file;
    }
}

public class LoadTests : HostTest
{
    [Fact]
    public void LoadBindsTheConfigParsesTheHistoryAndFindsTheLobby()
    {
        StringWriter log = new StringWriter();
        TextWriter console = Console.Out;
        // The console is captured to read the startup log and is restored in the finally block
        // even when Load throws.
        Console.SetOut(log);
        try
        {
            // The history holds a.png twice, the word initial and an empty entry.
            Load("[Skin]", "Selected = off", "Recent = " + Folder + "/a.png|initial||" + Folder + "/b.png|" + Folder + "/a.png");
            Host.Run("wait", "1", "click", "OrbSkins");
        }
        finally { Console.SetOut(console); }
        Assert.Contains("F8: PNG, JPEG, BMP", log.ToString());
        Assert.Contains("lobby portraits enabled", log.ToString());
        // Loading must keep a selection of off rather than replacing it with the default.
        Assert.Contains("Selected = off", File.ReadAllText(Config));
        // Two distinct paths, both missing, so two tiles marked as such.
        Assert.Equal(2, Array.FindAll(UnityEngine.Object.FindObjectsOfType<Text>(), t => t.text == "Нет\nфайла").Length);
    }

    [Fact]
    public void AFreshConfigGetsItsDefaults()
    {
        Load();
        string text = File.ReadAllText(Config);
        Assert.Contains("Selected = default", text);
        Assert.Contains("Recent = initial", text);
    }
}
