/*
 * Lets the player choose a local PNG, JPEG or BMP image, shrinks it to a 64×64 RGBA byte block,
 * and publishes that block as a Photon player custom property. Characters and lobby portraits then
 * show it, using the local block for the own player and the property for others. The file dialog
 * runs on a background thread and hands its result back through volatile fields that Update
 * consumes on the main thread. Update polls once a second: it re-reads the file when its write
 * time changes, republishes when the room changes, and feeds bytes to OrbLayer components. A
 * main-menu overlay, built on first use, shows the current skin and thumbnails of up to twelve
 * recent paths saved in the config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[BepInPlugin("ixderix.rounds.orbpng", "OrbPNG", "1.0.1")]
public class OrbPNG : BaseUnityPlugin
{
    /// <summary>
    /// Custom-property key under which every client publishes and looks up the skin bytes; clients
    /// must agree on it to see each other's skins.
    /// </summary>
    private const string Key = "ixderix.orb.1";
    /// <summary>
    /// Caps the saved history and fixes the number of gallery tiles, photos and markers, so those
    /// arrays and the history list stay in step.
    /// </summary>
    private const int Limit = 12;
    private static readonly Color Ink = new Color32(11, 26, 45, 255);
    private static readonly Color Mint = new Color32(94, 247, 197, 255);
    private static readonly Color Secondary = new Color32(36, 65, 91, 255);
    private static readonly Color Muted = new Color32(182, 207, 229, 255);
    private static readonly Color Warning = new Color32(255, 182, 117, 255);
    /// <summary>
    /// Path of the watched skin file with forward slashes; an empty string means the skin is
    /// switched off and ReadSkin does nothing.
    /// </summary>
    private string path;
    /// <summary>
    /// Write time in ticks of the file last decoded; -1 means nothing has been read yet, so the
    /// first poll always decodes.
    /// </summary>
    private long stamp = -1;
    /// <summary>
    /// Current skin as 64×64 RGBA bytes (16384); an empty array means no custom skin.
    /// </summary>
    private byte[] pixels = new byte[0];
    /// <summary>
    /// Room that already received the current bytes; setting it to null forces a republish on the
    /// next poll.
    /// </summary>
    private Room sent;
    /// <summary>
    /// Unscaled time of the next one-second poll in Update; zero makes the next frame poll.
    /// </summary>
    private float next;
    private ConfigEntry<string> selection, recent;
    private readonly List<string> history = new List<string>();
    /// <summary>
    /// Written by the dialog thread and read on the main thread, hence volatile; pending holds a
    /// chosen path until Update takes it.
    /// </summary>
    private volatile bool picking;
    private volatile string pending;
    private Type selector;
    private PropertyInfo character;
    private FieldInfo selected, actor, buttonsField;
    private Font uiFont;
    private GameObject root, shade;
    private Transform group;
    private Button launch, upload, reset, clear;
    private Text selectedName, message, empty, clearLabel;
    private RawImage avatar, badge;
    private readonly Button[] tiles = new Button[Limit];
    private readonly RawImage[] photos = new RawImage[Limit];
    private readonly Dictionary<string, Texture2D> thumbs = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
    private readonly Text[] markers = new Text[Limit];
    private Texture2D circle, activeTexture;
    private Sprite disk;
    /// <summary>
    /// Index of the next gallery tile UpdateMenu may load, so at most one thumbnail is decoded per
    /// frame.
    /// </summary>
    private int loading;
    /// <summary>
    /// confirmUntil is zero while the clear button is not armed; errorUntil is when the current
    /// error message stops showing.
    /// </summary>
    private float confirmUntil, errorUntil;
    private string error;
    private volatile Exception pickerError;

    /// <summary>
    /// Mirrors the Win32 open-file-name structure field by field, so sequential layout and Unicode
    /// strings are required for GetOpenFileNameW to read it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class Dialog
    {
        public int size;
        public IntPtr owner;
        public IntPtr instance;
        /// <summary>
        /// Pairs of display text and pattern separated by NUL characters, with a double NUL ending
        /// the list.
        /// </summary>
        public string filter = "Изображения (*.png, *.jpg, *.jpeg, *.jfif, *.bmp)\0*.png;*.jpg;*.jpeg;*.jfif;*.bmp\0PNG\0*.png\0JPEG\0*.jpg;*.jpeg;*.jfif\0BMP\0*.bmp\0\0";
        public IntPtr custom;
        /// <summary>
        /// index 1 selects the first filter pair, the combined image list.
        /// </summary>
        public int customSize, index = 1;
        public IntPtr file;
        /// <summary>
        /// Buffer length in characters; Pick allocates twice this many bytes because each UTF-16
        /// character takes two.
        /// </summary>
        public int capacity = 32768;
        public IntPtr fileTitle;
        public int titleSize;
        public IntPtr initial;
        public string title = "OrbPNG — выбранный скин будет виден участникам комнаты";
        public int flags = 0x00081808;
        public ushort offset, extension;
        public IntPtr defaultExt, data, hook, template, reserved;
        public int reserved2, extra;
    }

    [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool Open([In, Out] Dialog dialog);

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    /// <summary>
    /// Moves a path to the front of the history, dropping any copy that differs only in letter
    /// case, trims to Limit and saves the list joined by '|'. Example: [a, b, c] with "B" becomes
    /// [B, a, c]. Empty paths are ignored, so a reset never enters the history.
    /// </summary>
    private void Remember(string file)
    {
        if (string.IsNullOrEmpty(file)) return;
        history.RemoveAll(s => string.Equals(s, file, StringComparison.OrdinalIgnoreCase));
        history.Insert(0, file);
        if (history.Count > Limit) history.RemoveRange(Limit, history.Count - Limit);
        recent.Value = string.Join("|", history.ToArray());
    }

    /// <summary>
    /// Switches to a new skin file, or turns the skin off for an empty string. Decode runs before
    /// any field changes, so an unreadable file throws into ReportError and leaves the previous
    /// skin, path and stamp intact.
    /// </summary>
    public void SelectSkin(string file)
    {
        try
        {
            if (file == null) return;
            // Full path with forward slashes, so one file always gives the same string in history,
            // config and the thumbnail cache.
            file = file.Length == 0 ? "" : Path.GetFullPath(file).Replace('\\', '/');
            FileInfo info = file == "" ? null : new FileInfo(file);
            byte[] decoded = info == null ? new byte[0] : Decode(info);
            selection.Value = info == null ? "off" : file;
            path = file;
            stamp = info == null ? -1L : info.LastWriteTimeUtc.Ticks;
            pixels = decoded;
            // Clearing sent republishes the new bytes to the current room, and zeroing next runs
            // the poll block on the very next frame.
            sent = null;
            next = 0f;
            Remember(file);
            ShowSelection();
        }
        catch (Exception e) { ReportError(e); }
    }

    /// <summary>
    /// Opens the Windows file dialog without freezing the game by running it on a separate thread.
    /// A second call is ignored while a dialog is open or a result is still waiting.
    /// </summary>
    private void Pick()
    {
        if (picking || pending != null) return;
        // Taken on the main thread, because GetActiveWindow answers for the calling thread and the
        // new thread has no window of its own.
        IntPtr owner = GetActiveWindow();
        picking = true;
        System.Threading.Thread thread = new System.Threading.Thread(delegate ()
        {
            Dialog d = new Dialog();
            try
            {
                d.size = Marshal.SizeOf(d);
                d.owner = owner;
                d.file = Marshal.AllocHGlobal(d.capacity * 2);
                // Zeroes the first character so the dialog opens with an empty file name.
                Marshal.WriteInt16(d.file, 0);
                // pending is set before picking is cleared in finally, so Update, which waits for
                // picking to be false, never sees a half-finished pick.
                if (Open(d)) pending = Marshal.PtrToStringUni(d.file);
            }
            catch (Exception e) { pickerError = e; }
            finally { Marshal.FreeHGlobal(d.file); picking = false; }
        }) { IsBackground = true };
        // The common file dialog needs a single-threaded apartment.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
    }

    private void Awake()
    {
        // With the config value "default" the skin is OrbPNG.png in the BepInEx config folder;
        // "off" gives an empty path, and any other value is used as the path itself.
        path = Path.Combine(Paths.ConfigPath, "OrbPNG.png");
        selection = Config.Bind("Skin", "Selected", "default", "Local image path, default or off");
        // "initial" marks a history never written since the entry was created; ReadSkin uses it to
        // seed the history once.
        recent = Config.Bind("Skin", "Recent", "initial", "Last 12 successful choices, stored locally");
        foreach (string value in recent.Value.Split('|'))
        {
            if (history.Count == Limit) break;
            // Skips empty parts, the "initial" marker and entries already loaded, and stops at
            // Limit.
            if (value.Length > 0 && value != "initial" && !history.Contains(value)) history.Add(value);
        }
        if (selection.Value != "default") path = selection.Value == "off" ? "" : selection.Value;
        path = path.Replace('\\', '/');
        Logger.LogInfo("Skins in main menu. F8: PNG, JPEG, BMP. Shift+F8: reset.");
    }

    /// <summary>
    /// Reduces an image file to a 64×64 RGBA block taken from the centred square of the picture,
    /// throwing InvalidDataException or FileNotFoundException with a message meant for the player.
    /// BMP data takes its own path; other formats go through Unity's LoadImage.
    /// </summary>
    private static byte[] Decode(FileInfo file)
    {
        if (!file.Exists) throw new FileNotFoundException("Файл перемещён или удалён. Выбери другой.");
        if (file.Length > OrbWire.MaxBytes) throw new InvalidDataException("Выбери файл размером до 32 МиБ.");
        byte[] bytes = File.ReadAllBytes(file.FullName);
        if (!OrbWire.SafeSize(bytes)) throw new InvalidDataException("Нужен PNG, JPEG или BMP до 2048 × 2048.");
        if (OrbWire.IsBitmap(bytes)) return DecodeBitmap(bytes);
        Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        try
        {
            if (!ImageConversion.LoadImage(source, bytes) || source.width > OrbWire.MaxSide || source.height > OrbWire.MaxSide)
                throw new InvalidDataException("Не удалось прочитать изображение.");
            source.wrapMode = TextureWrapMode.Clamp;
            int side = Math.Min(source.width, source.height), mip = 0;
            while (mip + 1 < source.mipmapCount && (side >> (mip + 1)) >= 64) mip++;
            // At level 0 the texture is sampled bilinearly; at smaller levels the level's pixel
            // array is read by nearest pixel.
            Color32[] pixels = mip == 0 ? null : source.GetPixels32(mip);
            int width = source.width >> mip, height = source.height >> mip;
            byte[] result = new byte[16384];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps the 64 columns onto the centred square only. For a 1000×800 image,
                    // side/width is 0.8, so u runs from about 0.1 to 0.9 and the left and right
                    // tenths are cut away.
                    float u = 0.5f + ((x + 0.5f) / 64f - 0.5f) * side / source.width;
                    float v = 0.5f + ((y + 0.5f) / 64f - 0.5f) * side / source.height;
                    // Rows start at the bottom in both the Unity pixel array and the output, so
                    // the output can be uploaded as raw texture data without flipping.
                    Color32 color = pixels == null ? source.GetPixelBilinear(u, v) : pixels[(int)(v * height) * width + (int)(u * width)];
                    int i = 4 * (64 * y + x);
                    result[i] = color.r; result[i + 1] = color.g; result[i + 2] = color.b; result[i + 3] = color.a;
                }
            }
            return result;
        }
        finally { UnityEngine.Object.Destroy(source); }
    }

    /// <summary>
    /// Reads the BMP header at its standard offsets: pixel data start at 10, width at 18, signed
    /// height at 22, bits per pixel at 28. It then samples the centre of each of 64×64 cells of the
    /// centred square.
    /// </summary>
    private static byte[] DecodeBitmap(byte[] bytes)
    {
        int offset = BitConverter.ToInt32(bytes, 10), width = BitConverter.ToInt32(bytes, 18), signedHeight = BitConverter.ToInt32(bytes, 22);
        // Rows are padded to a multiple of four bytes: a width of 3 at 24 bits is 9 bytes, padded
        // to 12.
        int height = Math.Abs(signedHeight), bytesPerPixel = bytes[28] / 8, stride = (width * bytesPerPixel + 3) & ~3, side = Math.Min(width, height);
        byte[] result = new byte[16384];
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            // (2x+1)·side/128 hits each cell's centre; with side 128, x 0 reads column 1 and x 63
            // reads column 127.
            int sourceX = (width - side) / 2 + ((2 * x + 1) * side) / 128;
            int sourceY = (height - side) / 2 + ((2 * y + 1) * side) / 128;
            // A positive height means rows are stored bottom-up, which already matches the output
            // order; a negative height means top-down, so the row is mirrored.
            int source = offset + (signedHeight > 0 ? sourceY : height - 1 - sourceY) * stride + sourceX * bytesPerPixel;
            int target = 4 * (64 * y + x);
            // BMP stores blue, green, red, so the bytes are swapped into RGBA and alpha is fixed
            // at 255.
            result[target] = bytes[source + 2];
            result[target + 1] = bytes[source + 1];
            result[target + 2] = bytes[source];
            result[target + 3] = 255;
        }
        return result;
    }

    /// <summary>
    /// Re-decodes the skin file whenever its write time differs from stamp, so edits on disk show
    /// up on the next poll. A missing file gives time 0 and empty pixels. If Decode throws, stamp
    /// is left unchanged and Update delays the retry.
    /// </summary>
    private void ReadSkin()
    {
        if (string.IsNullOrEmpty(path)) return;
        FileInfo info = new FileInfo(path);
        long current = info.Exists ? info.LastWriteTimeUtc.Ticks : 0L;
        if (current == stamp) return;
        // Seeds the history with a path chosen before any history was saved, once, on the first
        // successful read.
        bool initial = recent.Value == "initial" && selection.Value != "default";
        pixels = info.Exists ? Decode(info) : new byte[0];
        if (initial && info.Exists) Remember(path);
        stamp = current;
        sent = null;
        ShowSelection();
    }

    /// <summary>
    /// Finds the lobby character-selection type by reflection. If the type or any of the four
    /// members is missing, selector stays null and lobby portraits are disabled.
    /// </summary>
    private void Start()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.GetName().Name != "RoundsWithFriends") continue;
            selector = assembly.GetType("RWF.UI.PrivateRoomCharacterSelectionInstance");
            if (selector == null) break;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            character = selector.GetProperty("currentPlayer", flags);
            selected = selector.GetField("currentlySelectedFace", flags);
            buttonsField = selector.GetField("buttons", flags);
            if (character != null) actor = character.PropertyType.GetField("networkPlayer", flags);
            if (actor == null || selected == null || buttonsField == null) selector = null;
            else Logger.LogInfo("RoundsWithFriends lobby portraits enabled");
            break;
        }
    }

    /// <summary>
    /// For each lobby selection view, looks up the network player it shows and passes that player's
    /// bytes to the selected face button. The local player's own bytes are used directly, so its
    /// portrait does not wait for the property round trip.
    /// </summary>
    private void UpdateLobby(Room room)
    {
        if (selector == null || room == null) return;
        foreach (UnityEngine.Object view in UnityEngine.Object.FindObjectsOfType(selector))
        {
            object player;
            // The property getter may throw inside the lobby code; such a view is skipped for this
            // poll.
            try { player = character.GetValue(view, null); }
            catch (TargetInvocationException) { continue; }
            if (player == null) continue;
            Photon.Realtime.Player owner = actor.GetValue(player) as Photon.Realtime.Player;
            byte[] raw = owner == null ? null : owner.IsLocal ? pixels : owner.CustomProperties[Key] as byte[];
            int index = (int)selected.GetValue(view);
            ShowSelected(buttonsField.GetValue(view) as HoverEvent[], index, raw);
        }
    }

    /// <summary>
    /// Only the button at index receives the bytes; every other button is called with null.
    /// </summary>
    public static void ShowSelected(HoverEvent[] buttons, int index, byte[] raw)
    {
        if (buttons == null) return;
        for (int i = 0; i < buttons.Length; i++)
            if (buttons[i]) ApplyPortrait(buttons[i].transform, i == index ? raw : null);
    }

    /// <summary>
    /// Expects the face SpriteRenderer at child 2, then child 0, of the button and returns quietly
    /// if the layout differs. An OrbLayer is added only when the bytes pass OrbWire.Valid, but an
    /// existing layer is always called, including with null.
    /// </summary>
    public static void ApplyPortrait(Transform button, byte[] raw)
    {
        if (button.childCount < 3 || button.GetChild(2).childCount == 0) return;
        SpriteRenderer face = button.GetChild(2).GetChild(0).GetComponent<SpriteRenderer>();
        if (!face || !face.sprite) return;
        OrbLayer layer = face.GetComponent<OrbLayer>();
        if (!layer && OrbWire.Valid(raw)) layer = face.gameObject.AddComponent<OrbLayer>();
        if (layer) layer.Portrait(raw, face);
    }

    /// <summary>
    /// Runs the menu and input every frame; publishing and character updates run at most once per
    /// second.
    /// </summary>
    private void Update()
    {
        UpdateMenu();
        string file;
        // The path is taken out before SelectSkin runs, so it is used once even if selecting it
        // fails.
        if (!picking && pending != null) { file = pending; pending = null; SelectSkin(file); }
        if (!picking && Input.GetKeyDown(KeyCode.F8))
        {
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) SelectSkin("");
            else Pick();
        }
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        try { ReadSkin(); }
        catch (Exception e) { ReportError(e); next += 5f; }
        Room room = PhotonNetwork.CurrentRoom;
        if (room == null) sent = null;
        else if (room != sent && !PhotonNetwork.OfflineMode)
        {
            Hashtable table = new Hashtable();
            table[Key] = pixels;
            if (PhotonNetwork.LocalPlayer.SetCustomProperties(table)) sent = room;
        }
        UpdateLobby(room);
        foreach (Player player in UnityEngine.Object.FindObjectsOfType<Player>())
        {
            if (!player.data || !player.data.mainCol) continue;
            PhotonView view = player.data.view;
            byte[] raw = pixels;
            // Offline or outside a room every character shows the local skin; in an online room
            // each shows its owner's published bytes, and characters without a view or owner are
            // skipped.
            if (room != null && !PhotonNetwork.OfflineMode)
            {
                if (!view || view.Owner == null) continue;
                if (!view.IsMine) raw = view.Owner.CustomProperties[Key] as byte[];
            }
            OrbLayer layer = player.GetComponent<OrbLayer>();
            if (!layer && OrbWire.Valid(raw)) layer = player.gameObject.AddComponent<OrbLayer>();
            if (layer) layer.Apply(raw, player.data.mainCol);
        }
    }

    /// <summary>
    /// True only while the game's list menu shows its "Main" page with an active "Group" child; the
    /// group is looked up again when the cached one belongs to another page.
    /// </summary>
    private bool MainPage()
    {
        ListMenu menu = ListMenu.instance;
        if (!menu || !menu.selectedPage || !menu.selectedPage.gameObject.activeInHierarchy) return false;
        if (menu.selectedPage.name != "Main") return false;
        if (!group || group.parent != menu.selectedPage.transform) group = menu.selectedPage.transform.Find("Group");
        return group && group.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Runs every frame: reports picker errors, shows or hides the overlay with the main page, and
    /// while the panel is open updates buttons, the clear confirmation, thumbnail loading and the
    /// status line.
    /// </summary>
    private void UpdateMenu()
    {
        if (pickerError != null)
        {
            Exception exception = pickerError;
            pickerError = null;
            ReportError(exception);
        }
        if (!MainPage())
        {
            // Leaving the main page closes the panel first, so thumbnails are released and the
            // clear confirmation is cancelled.
            if (root && root.activeSelf) { CloseGallery(); root.SetActive(false); }
            return;
        }
        if (!root) BuildGallery();
        if (!root.activeSelf) root.SetActive(true);
        if (!shade.activeSelf) return;
        // Escape is ignored while the file dialog is open.
        if (!picking && Input.GetKeyDown(KeyCode.Escape)) { CloseGallery(); return; }
        upload.interactable = !picking;
        // Reset is offered when a custom image is loaded or a non-default path is configured, and
        // never when the skin is already off.
        reset.interactable = !picking && selection.Value != "off" && (OrbWire.Valid(pixels) || selection.Value != "default");
        if (confirmUntil > 0f && Time.unscaledTime > confirmUntil) CancelClear();
        while (loading < history.Count && tiles[loading].interactable) loading++;
        if (loading < history.Count) LoadThumb(loading++);
        bool problem = Time.unscaledTime < errorUntil;
        message.color = problem ? Warning : Muted;
        // An active error takes priority over the picking hint, and the picking hint over the
        // default text.
        message.text = problem ? error : picking ? "Выбери файл в окне Windows…" : "Скин увидят все игроки с OrbPNG в комнате.";
    }

    /// <summary>
    /// Shows the message of a missing-file or invalid-data error and a generic message for anything
    /// else, for five seconds. If the overlay is visible but the panel is closed, the panel opens
    /// so the message is seen.
    /// </summary>
    private void ReportError(Exception exception)
    {
        Logger.LogWarning(exception.Message);
        error = exception is InvalidDataException || exception is FileNotFoundException ? exception.Message
            : "Не удалось открыть файл. Выбери другое изображение.";
        errorUntil = Time.unscaledTime + 5f;
        if (root && root.activeSelf && !shade.activeSelf) OpenGallery();
    }

    /// <summary>
    /// Fallback error box at the top of the screen, drawn only while an error is active and the
    /// panel is not showing, for example after using F8 outside the main menu.
    /// </summary>
    private void OnGUI()
    {
        if (Time.unscaledTime >= errorUntil || (root && root.activeSelf && shade.activeSelf)) return;
        if (!uiFont) uiFont = Font.CreateDynamicFontFromOSFont("Arial", 20);
        GUI.Box(new Rect((Screen.width - 540) / 2, 22f, 540f, 48f), error,
            new GUIStyle(GUI.skin.box) { font = uiFont, fontSize = 17, alignment = TextAnchor.MiddleCenter });
    }

    /// <summary>
    /// Creates a child anchored and pivoted at the parent's top-left corner; y grows downward
    /// because it is negated.
    /// </summary>
    private static RectTransform Box(Transform parent, string name, float x, float y, float width, float height)
    {
        RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        r.SetParent(parent, false);
        r.anchorMin = r.anchorMax = r.pivot = Vector2.up;
        r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(width, height);
        return r;
    }

    private static Image Surface(RectTransform r, Color color)
    {
        Image image = r.gameObject.AddComponent<Image>(); image.color = color; return image;
    }

    private Text Label(Transform parent, string value, float x, float y, float w, float h, int size, Color color, bool bold = false)
    {
        // raycastTarget is off on labels so clicks reach the button beneath.
        Text text = Box(parent, "Label", x, y, w, h).gameObject.AddComponent<Text>();
        text.font = uiFont; text.fontSize = size; text.text = value; text.color = color;
        text.alignment = TextAnchor.MiddleLeft; text.supportRichText = false; text.raycastTarget = false;
        if (bold) text.fontStyle = FontStyle.Bold;
        return text;
    }

    private Button Control(Transform parent, string name, string caption, float x, float y, float w, float h,
        Color bg, Color ink, UnityEngine.Events.UnityAction click)
    {
        RectTransform r = Box(parent, name, x, y, w, h);
        Image image = Surface(r, bg);
        Button button = r.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        ColorBlock colors = button.colors;
        // Button tints multiply the background colour set on the image, so each state stays close
        // to that colour.
        colors.normalColor = new Color(0.91f, 0.93f, 0.96f, 1f);
        colors.highlightedColor = Color.white;
        colors.pressedColor = new Color(0.65f, 0.73f, 0.83f, 1f);
        colors.disabledColor = new Color(0.65f, 0.7f, 0.76f, 0.7f);
        colors.fadeDuration = 0.08f;
        button.colors = colors;
        // Navigation is off so keyboard or gamepad input cannot move focus between overlay
        // buttons.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(click);
        if (caption != "") Label(r, caption, 0f, 0f, w, h, 17, ink, true).alignment = TextAnchor.MiddleCenter;
        return button;
    }

    private static RawImage Picture(Transform parent, float x, float y, float size)
    {
        RawImage image = Box(parent, "Skin", x, y, size, size).gameObject.AddComponent<RawImage>();
        image.raycastTarget = false; image.enabled = false;
        return image;
    }

    /// <summary>
    /// Fills a 64×64 RGBA32 texture, reusing target when given so repeated uploads do not allocate
    /// a new one. 16384 bytes is exactly 64×64×4, the size Decode produces.
    /// </summary>
    private static Texture2D Upload(Texture2D target, byte[] pixels)
    {
        if (!target) target = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        target.wrapMode = TextureWrapMode.Clamp;
        target.LoadRawTextureData(OrbLayer.Clip(pixels));
        target.Apply(false, false);
        return target;
    }

    /// <summary>
    /// Builds the overlay once: a launcher button at the top right and a hidden full-screen
    /// backdrop holding the panel with preview, buttons and the 12-tile history grid. disk, the
    /// sprite made from circle, backs the preview ring, launcher ring and tiles.
    /// </summary>
    private void BuildGallery()
    {
        if (!uiFont) uiFont = Font.CreateDynamicFontFromOSFont("Arial", 20);
        byte[] opaque = new byte[16384];
        for (int i = 0; i < opaque.Length; i++) opaque[i] = 255;
        circle = Upload(null, opaque);
        disk = Sprite.Create(circle, new Rect(0f, 0f, 64f, 64f), Vector2.one * 0.5f, 64f);
        root = new GameObject("OrbPNG Menu", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // The overlay survives scene loads, and the high sorting order draws it above the game's
        // own canvases.
        UnityEngine.Object.DontDestroyOnLoad(root);
        Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30000;
        CanvasScaler scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1152f, 720f); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

        launch = Control(root.transform, "OrbSkins", "", 0f, 0f, 168f, 56f, Ink, Color.white, OpenGallery);
        RectTransform launcher = launch.GetComponent<RectTransform>();
        launcher.anchorMin = launcher.anchorMax = launcher.pivot = Vector2.one;
        launcher.anchoredPosition = new Vector2(-24f, -24f);
        Surface(Box(launcher, "Ring", 10f, 10f, 36f, 36f), Mint).sprite = disk;
        badge = Picture(launcher, 12f, 12f, 32f);
        Label(launcher, "Скины", 56f, 0f, 100f, 56f, 23, Mint, true);

        RectTransform back = Box(root.transform, "OrbBackdrop", 0f, 0f, 0f, 0f);
        back.anchorMin = Vector2.zero; back.anchorMax = Vector2.one;
        Surface(back, new Color(0.006f, 0.02f, 0.06f, 0.72f));
        shade = back.gameObject;
        RectTransform panel = Box(back, "OrbPanel", 0f, 0f, 640f, 536f);
        panel.anchorMin = panel.anchorMax = panel.pivot = Vector2.one * 0.5f;
        Surface(panel, Ink);
        Label(panel, "Мои скины", 32f, 20f, 395f, 46f, 30, Color.white, true);
        Control(panel, "OrbClose", "Закрыть", 488f, 20f, 120f, 44f, Secondary, Color.white, CloseGallery);

        Surface(Box(panel, "Preview", 32f, 92f, 144f, 144f), Mint).sprite = disk;
        avatar = Picture(panel, 36f, 96f, 136f);
        selectedName = Label(panel, "", 204f, 90f, 404f, 36f, 21, Color.white, true);
        Label(panel, "PNG, JPEG, BMP   ·   до 2048 × 2048 и 32 МиБ", 204f, 127f, 410f, 28f, 16, Muted);
        upload = Control(panel, "OrbPick", "Выбрать файл    F8", 204f, 174f, 246f, 52f, Mint, Ink, Pick);
        reset = Control(panel, "OrbReset", "Сбросить", 462f, 174f, 146f, 52f, Secondary, Color.white, delegate () { SelectSkin(""); });
        Surface(Box(panel, "Divider", 32f, 261f, 576f, 1f), Secondary);

        Label(panel, "Недавние", 32f, 271f, 300f, 44f, 21, Color.white, true);
        clear = Control(panel, "OrbClear", "Очистить", 436f, 271f, 172f, 44f, Ink, Muted, ClearHistory);
        clearLabel = clear.GetComponentInChildren<Text>(); clearLabel.alignment = TextAnchor.MiddleRight;
        RectTransform gallery = Box(panel, "OrbHistory", 32f, 326f, 576f, 166f);
        empty = Label(gallery, "Здесь появятся последние 12 скинов.", 0f, 0f, 576f, 136f, 18, Muted);
        empty.alignment = TextAnchor.MiddleCenter;
        for (int i = 0; i < Limit; i++)
        {
            int index = i;
            // Six tiles per row, 98 apart, with rows 84 apart: tile 7 sits at x 108, y 84. index
            // is copied per pass so each tile selects its own entry, and the bounds check covers a
            // history that shrank.
            Button tile = Control(gallery, "OrbRecent" + i, "", 10 + (i % 6) * 98, (i / 6) * 84, 66f, 66f, Secondary, Color.white,
                delegate () { if (index < history.Count) SelectSkin(history[index]); });
            tile.image.sprite = disk;
            tiles[i] = tile;
            photos[i] = Picture(tile.transform, 4f, 4f, 58f);
            markers[i] = Label(tile.transform, "", 0f, 0f, 66f, 66f, 17, Color.white, true);
            markers[i].alignment = TextAnchor.MiddleCenter;
        }
        message = Label(panel, "", 32f, 488f, 576f, 32f, 17, Muted);
        // The panel starts closed; ShowSelection then fills the preview and the launcher badge.
        shade.SetActive(false);
        ShowSelection();
    }

    private void OpenGallery() { launch.gameObject.SetActive(false); shade.SetActive(true); RefreshHistory(); }

    /// <summary>
    /// Thumbnails are destroyed on close and decoded again on the next open.
    /// </summary>
    private void CloseGallery()
    {
        shade.SetActive(false);
        launch.gameObject.SetActive(true);
        ReleaseThumbs();
        CancelClear();
    }

    private void ReleaseThumbs()
    {
        foreach (Texture2D thumb in thumbs.Values) if (thumb) UnityEngine.Object.Destroy(thumb);
        thumbs.Clear();
    }

    private void CancelClear()
    {
        confirmUntil = 0f; clearLabel.text = "Очистить"; clearLabel.color = Muted;
    }

    /// <summary>
    /// Two-step clear: the first click arms the button for four seconds, and a second click in that
    /// time wipes the history. Saving "" instead of "initial" keeps ReadSkin from seeding the
    /// history again.
    /// </summary>
    private void ClearHistory()
    {
        if (confirmUntil == 0f)
        {
            confirmUntil = Time.unscaledTime + 4f;
            clearLabel.text = "Точно очистить?"; clearLabel.color = Warning;
            return;
        }
        history.Clear(); recent.Value = ""; ReleaseThumbs(); RefreshHistory();
    }

    /// <summary>
    /// Updates preview, badge and name after the skin changes, and also ends any error message even
    /// before the overlay exists.
    /// </summary>
    private void ShowSelection()
    {
        errorUntil = 0f;
        if (!root) return;
        bool chosen = OrbWire.Valid(pixels);
        if (chosen) activeTexture = Upload(activeTexture, pixels);
        avatar.texture = badge.texture = activeTexture;
        avatar.enabled = badge.enabled = chosen;
        string name = chosen ? Path.GetFileName(path) : "Стандартный скин";
        // Names over 27 characters keep the first 16 and last 9 around an ellipsis, 26 characters
        // in all, so the extension stays visible.
        if (name.Length > 27) name = name.Substring(0, 16) + "…" + name.Substring(name.Length - 9);
        selectedName.text = name;
        if (shade.activeSelf)
        {
            // The cached thumbnail for this path is overwritten, because the same file may have
            // changed on disk.
            if (chosen && thumbs.ContainsKey(path)) Upload(thumbs[path], pixels);
            RefreshHistory();
        }
    }

    /// <summary>
    /// Resets every tile to a placeholder and drops cached thumbnails whose paths left the history.
    /// Cached ones are shown at once, the first uncached tile is decoded now, and UpdateMenu
    /// decodes the rest one per frame.
    /// </summary>
    private void RefreshHistory()
    {
        CancelClear();
        clear.gameObject.SetActive(history.Count > 0);
        empty.gameObject.SetActive(history.Count == 0);
        foreach (string stale in new List<string>(thumbs.Keys))
        {
            if (!history.Exists(s => string.Equals(stale, s, StringComparison.OrdinalIgnoreCase)))
            {
                UnityEngine.Object.Destroy(thumbs[stale]);
                thumbs.Remove(stale);
            }
        }
        loading = 0;
        for (int i = 0; i < Limit; i++)
        {
            tiles[i].gameObject.SetActive(i < history.Count);
            photos[i].enabled = false;
            tiles[i].interactable = false;
            tiles[i].image.color = Secondary;
            markers[i].text = "…";
            if (i < history.Count && thumbs.ContainsKey(history[i])) LoadThumb(i);
        }
        if (history.Count > 0 && !tiles[0].interactable) LoadThumb(loading++);
    }

    private void LoadThumb(int index)
    {
        string source = history[index];
        // The current skin's tile is built from the bytes in memory instead of reading the file
        // again, and is tinted mint.
        bool current = OrbWire.Valid(pixels) && string.Equals(source, path, StringComparison.OrdinalIgnoreCase);
        try
        {
            Texture2D thumb;
            if (!thumbs.TryGetValue(source, out thumb))
            {
                thumb = Upload(null, current ? pixels : Decode(new FileInfo(source)));
                thumbs.Add(source, thumb);
            }
            photos[index].texture = thumb;
            photos[index].enabled = true;
            tiles[index].image.color = current ? Mint : Secondary;
            tiles[index].interactable = true;
            markers[index].text = "";
        }
        catch (Exception) { markers[index].text = "Нет\nфайла"; }
    }

    /// <summary>
    /// Destroys the Unity objects this plugin created, since they are not freed with the component.
    /// </summary>
    private void OnDestroy()
    {
        if (root) UnityEngine.Object.Destroy(root);
        if (disk) UnityEngine.Object.Destroy(disk);
        if (circle) UnityEngine.Object.Destroy(circle);
        if (activeTexture) UnityEngine.Object.Destroy(activeTexture);
        if (uiFont) UnityEngine.Object.Destroy(uiFont);
        ReleaseThumbs();
    }
}
