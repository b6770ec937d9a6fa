/*
 * Example host: does the mod loader's and the game's part for OrbPNG. It sets Paths.ConfigPath,
 * builds the game's scene (main menu page, two characters, two lobby selection views), adds OrbPNG
 * as the loader does and runs frames. The arguments are what the player does:
 *   wait SECONDS | key F8 | key shift+F8 | key Escape | click BUTTON | room online|offline|none
 *   page Main|Play | move X Y SCALE (the first character) | show
 * Standard input is left to the file dialog.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using RWF;
using RWF.UI;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public const string Key = "ixderix.orb.1";
    public const float Step = 0.1f;
    public static ListMenu Menu;
    public static Photon.Realtime.Player Other;
    public static Player[] Characters;
    public static PrivateRoomCharacterSelectionInstance[] Views;
    public static OrbPNG Plugin;
    // Run from the command line, frames take real time, as in the game; tests run them at once.
    private static bool realTime;

    public static void Main(string[] args)
    {
        realTime = true;
        Load(Path.GetFullPath("BepInEx/config"));
        Run(args);
    }

    /// <summary>Clears any earlier scene, then builds the game's and loads the plug-in.</summary>
    public static void Load(string config)
    {
        foreach (Transform old in UnityEngine.Object.FindObjectsOfType<Transform>()) if (!old.parent) UnityEngine.Object.Destroy(old.gameObject);
        Engine.Frame(0f);
        Paths.ConfigPath = config;
        Menu = new GameObject("ListMenu").AddComponent<ListMenu>();
        ListMenu.instance = Menu;
        foreach (string name in new[] { "Main", "Play" })
        {
            ListMenuPage page = new GameObject(name).AddComponent<ListMenuPage>();
            page.transform.SetParent(Menu.transform, false);
            new GameObject("Group").transform.SetParent(page.transform, false);
        }
        Page("Main");
        PhotonNetwork.LocalPlayer = new Photon.Realtime.Player(true);
        // The second player's client has published a plain blue skin.
        Other = new Photon.Realtime.Player(false);
        byte[] blue = new byte[16384];
        for (int i = 0; i < blue.Length; i += 4) { blue[i + 2] = 200; blue[i + 3] = 255; }
        Other.CustomProperties[Key] = blue;
        Room("online");
        Characters = new[] { Character("Character 1", PhotonNetwork.LocalPlayer, 0f), Character("Character 2", Other, 4f) };
        Views = new[] { Lobby("Lobby 1", PhotonNetwork.LocalPlayer), Lobby("Lobby 2", Other) };
        Plugin = new GameObject("BepInEx_Manager").AddComponent<OrbPNG>();
    }

    private static Player Character(string name, Photon.Realtime.Player owner, float x)
    {
        GameObject body = new GameObject(name);
        body.transform.localPosition = new Vector3(x, 0f, 0f);
        CharacterData data = body.AddComponent<CharacterData>();
        data.mainCol = body.AddComponent<Collider2D>();
        data.view = body.AddComponent<PhotonView>();
        data.view.Owner = owner;
        Player player = body.AddComponent<Player>();
        player.data = data;
        return player;
    }

    // Three face buttons, each with its face disk at child 2, child 0; the middle one is selected.
    private static PrivateRoomCharacterSelectionInstance Lobby(string name, Photon.Realtime.Player owner)
    {
        PrivateRoomCharacterSelectionInstance view = new GameObject(name).AddComponent<PrivateRoomCharacterSelectionInstance>();
        view.currentPlayer = new LobbyCharacter { networkPlayer = owner };
        view.currentlySelectedFace = 1;
        view.buttons = new HoverEvent[3];
        for (int i = 0; i < 3; i++)
        {
            view.buttons[i] = new GameObject("Face " + i).AddComponent<HoverEvent>();
            view.buttons[i].transform.SetParent(view.transform, false);
            for (int c = 0; c < 3; c++) new GameObject("Part " + c).transform.SetParent(view.buttons[i].transform, false);
            SpriteRenderer disk = new GameObject("Disk").AddComponent<SpriteRenderer>();
            disk.transform.SetParent(view.buttons[i].transform.GetChild(2), false);
            disk.sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), Vector2.one * 0.5f, 64f);
        }
        return view;
    }

    public static void Page(string name) { Menu.selectedPage = Menu.transform.Find(name).GetComponent<ListMenuPage>(); }

    public static void Room(string mode)
    {
        PhotonNetwork.CurrentRoom = mode == "none" ? null : new Photon.Realtime.Room { Name = mode };
        PhotonNetwork.OfflineMode = mode == "offline";
    }

    public static void Run(params string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            Func<float> number = () => float.Parse(args[++i], CultureInfo.InvariantCulture);
            switch (args[i])
            {
                case "wait": for (float t = number(); t > 0f; t -= Step) { Engine.Frame(Step); if (realTime) System.Threading.Thread.Sleep(100); } break;
                case "key": Engine.Frame(Step, args[++i].Split('+').Select(k => k == "shift" ? KeyCode.LeftShift : (KeyCode)Enum.Parse(typeof(KeyCode), k)).ToArray()); break;
                case "click": Click(args[++i]); Engine.Frame(Step); break;
                case "room": Room(args[++i]); break;
                case "page": Page(args[++i]); break;
                case "move":
                    Characters[0].transform.localPosition = new Vector3(number(), number(), 0f);
                    Characters[0].transform.localScale = Vector3.one * number();
                    break;
                case "show": Show(); break;
                default: throw new ArgumentException("unknown command: " + args[i]);
            }
        }
    }

    /// <summary>Clicks a shown button by its GameObject's name; a disabled one does nothing.</summary>
    public static bool Click(string name)
    {
        Button button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == name);
        if (!button || !button.interactable) { Console.WriteLine("click " + name + ": not there or disabled"); return false; }
        button.onClick.Invoke();
        return true;
    }

    /// <summary>The centre pixel of a skin's texture, or "bare" when none shows.</summary>
    public static string Skin(Transform owner)
    {
        Transform layer = owner.Find("OrbPNG");
        SpriteRenderer face = layer ? layer.GetComponent<SpriteRenderer>() : null;
        if (!face || !face.enabled) return "bare";
        Vector3 at = layer.position;
        return Sample(face.sprite.texture) + string.Format(CultureInfo.InvariantCulture, " at ({0:0.##}, {1:0.##}) width {2:0.##}", at.x, at.y, layer.lossyScale.x);
    }

    public static string Sample(Texture2D texture)
    {
        Color32 c = texture.GetPixels32(0)[texture.width * texture.height / 2 + texture.width / 2];
        return "rgba(" + c.r + "," + c.g + "," + c.b + "," + c.a + ")";
    }

    public static void Show()
    {
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "-- at {0:0.0} s", Time.unscaledTime));
        foreach (Text text in UnityEngine.Object.FindObjectsOfType<Text>()) if (text.text != "") Console.WriteLine("text: " + text.text.Replace("\n", "\\n"));
        foreach (Button b in UnityEngine.Object.FindObjectsOfType<Button>()) Console.WriteLine("button " + b.name + (b.interactable ? ": enabled" : ": disabled"));
        foreach (RawImage r in UnityEngine.Object.FindObjectsOfType<RawImage>())
            if (r.enabled && r.texture) Console.WriteLine("picture in " + r.transform.parent.name + ": " + Sample(r.texture));
        foreach (string box in Engine.Boxes) Console.WriteLine("box: " + box);
        foreach (Player p in Characters) Console.WriteLine(p.name + ": " + Skin(p.transform));
        foreach (PrivateRoomCharacterSelectionInstance v in Views)
            foreach (HoverEvent b in v.buttons) Console.WriteLine(v.name + " " + b.name + ": " + Skin(b.transform.GetChild(2).GetChild(0)));
        byte[] mine = PhotonNetwork.LocalPlayer.CustomProperties[Key] as byte[];
        Console.WriteLine("published: " + (mine == null ? "nothing" : mine.Length + " bytes"));
        foreach (string line in File.ReadAllLines(Path.Combine(Paths.ConfigPath, "ixderix.rounds.orbpng.cfg")))
            if (line.Contains(" = ")) Console.WriteLine("config: " + line);
    }
}
