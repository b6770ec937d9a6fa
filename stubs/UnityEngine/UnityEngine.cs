/*
 * Stand-in for the Unity engine (assembly UnityEngine), so that the plug-in runs under Mono as it
 * does in the game. Not Unity: only the members the plug-in and the example host call. Objects and
 * components with Unity's destroyed-is-false test, transforms through the parent chain, a frame loop
 * (Engine.Frame) that runs Awake, Start, Update, LateUpdate, OnGUI and OnDestroy, time, keyboard
 * input, and textures that hold real pixels, decoded by StbImageSharp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object exists) { return !ReferenceEquals(exists, null) && !exists.destroyed; }

        // As in Unity, the object goes at the end of the frame.
        public static void Destroy(Object obj) { if (obj) Engine.doomed.Add(obj); }

        /// <summary>
        /// This does nothing here, while Unity keeps the object through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static Object[] FindObjectsOfType(Type type)
        {
            return Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).Where(type.IsInstanceOfType).ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
    }

    /// <summary>
    /// The player loop: the example host calls Frame once a frame with the keys pressed in it.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> doomed = new List<Object>();
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        /// <summary>Texts of the GUI.Box calls of the last frame's OnGUI.</summary>
        public static readonly List<string> Boxes = new List<string>();

        public static void Frame(float seconds, params KeyCode[] pressed)
        {
            Time.unscaledTime += seconds;
            keys.Clear(); keys.UnionWith(pressed);
            foreach (MonoBehaviour b in Live()) { if (!b.started) { b.started = true; b.Call("Start"); } if (b) b.Call("Update"); }
            foreach (MonoBehaviour b in Live()) b.Call("LateUpdate");
            Boxes.Clear();
            // OnGUI runs once per frame here, while Unity calls it several times a frame, once for
            // each GUI event such as layout and repaint.
            foreach (MonoBehaviour b in Live()) b.Call("OnGUI");
            keys.Clear();
            while (doomed.Count > 0) { Object o = doomed[0]; doomed.RemoveAt(0); Remove(o); }
        }

        private static List<MonoBehaviour> Live()
        {
            return objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
        }

        private static void Remove(Object o)
        {
            if (!o) return;
            GameObject g = o as GameObject;
            Component c = o as Component;
            if (g != null)
            {
                foreach (Transform child in g.transform.children.ToList()) Remove(child.gameObject);
                g.transform.SetParent(null, false);
                foreach (Component part in g.components) { (part as MonoBehaviour)?.Call("OnDestroy"); part.destroyed = true; }
                objects.Remove(g);
            }
            else if (c != null)
            {
                (c as MonoBehaviour)?.Call("OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.objects.Add(this);
            // RectTransform takes the place of the Transform, as in Unity.
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// This only sets the flag; Unity also sends OnEnable and OnDisable, which this stub never
        /// calls.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType);
            c.gameObject = this;
            // Awake runs right after the component is listed, even on an inactive object, while
            // Unity holds Awake back until the object first becomes active.
            components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        /// <summary>
        /// This searches inactive children too, while Unity's GetComponentInChildren without
        /// includeInactive skips inactive GameObjects.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            T mine = GetComponent<T>();
            if (mine != null) return mine;
            foreach (Transform child in transform.children)
            {
                T found = child.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        // Unity's messages are found by name, private ones included; an exception is logged, as Unity does.
        internal void Call(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform up;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent { get { return up; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public Transform Find(string n) { return children.FirstOrDefault(c => c.name == n); }

        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept, so the world position moves
        /// with the new parent; Unity, given true, adjusts the local values to keep it.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (up) up.children.Remove(this);
            up = p;
            if (p) p.children.Add(this);
        }

        /// <summary>
        /// Parent rotation plays no part in scale or position here, unlike Unity, whose world
        /// values include the rotation of every parent.
        /// </summary>
        public Vector3 lossyScale { get { return up ? Vector3.Scale(up.lossyScale, localScale) : localScale; } }

        public Vector3 position
        {
            get { return up ? up.position + Vector3.Scale(up.lossyScale, localPosition) : localPosition; }
            set
            {
                Vector3 s = up ? up.lossyScale : Vector3.one, d = up ? value - up.position : value;
                localPosition = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public class Renderer : Component { public bool enabled = true; }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public string sortingLayerName;
        public int sortingLayerID, sortingOrder;
    }

    /// <summary>Bounds are the object's position and its lossy scale times size.</summary>
    public class Collider2D : Behaviour
    {
        /// <summary>
        /// Unity's Collider2D has no size field: size belongs to BoxCollider2D, whose bounds also
        /// take offset and rotation into account.
        /// </summary>
        public Vector2 size = Vector2.one;
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.Scale(transform.lossyScale, size)); } }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Vector3 size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
            Vector3 center = new Vector3(size.x * (0.5f - pivot.x), size.y * (0.5f - pivot.y), 0f);
            return new Sprite { texture = texture, bounds = new Bounds(center, size) };
        }
    }

    public class Font : Object
    {
        /// <summary>
        /// The size argument is dropped and no OS font is looked up; only the name is kept.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font { name = fontname }; }
    }

    /// <summary>RGBA32 pixels, bottom row first, with a mip chain of 2×2 averages when asked for.</summary>
    public class Texture2D : Object
    {
        private readonly bool mipChain;
        private Color32[][] levels;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.mipChain = mipChain;
            Resize(width, height, new Color32[width * height]);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public int mipmapCount { get { return levels.Length; } }

        internal void Resize(int w, int h, Color32[] pixels)
        {
            width = w; height = h; levels = new[] { pixels };
            Apply();
        }

        /// <summary>
        /// This fills only level 0 from the first width×height×4 bytes and throws on shorter data,
        /// and the other mip levels stay stale until Apply, whereas Unity reads every mip level
        /// from the raw data and checks its length.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            Color32[] p = levels[0];
            for (int i = 0; i < p.Length; i++) p[i] = new Color32(data[4 * i], data[4 * i + 1], data[4 * i + 2], data[4 * i + 3]);
        }

        public void Apply() { Apply(true, false); }

        /// <summary>
        /// makeNoLongerReadable is ignored, so pixels stay readable, while in Unity true frees the
        /// CPU copy and later reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!updateMipmaps || !mipChain) return;
            List<Color32[]> chain = new List<Color32[]> { levels[0] };
            for (int w = width, h = height; w > 1 || h > 1;)
            {
                Color32[] a = chain[chain.Count - 1];
                int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
                Color32[] b = new Color32[nw * nh];
                for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    int[] sum = new int[4];
                    for (int k = 0; k < 4; k++)
                    {
                        Color32 c = a[Math.Min(2 * y + k / 2, h - 1) * w + Math.Min(2 * x + k % 2, w - 1)];
                        sum[0] += c.r; sum[1] += c.g; sum[2] += c.b; sum[3] += c.a;
                    }
                    b[y * nw + x] = new Color32((byte)(sum[0] / 4), (byte)(sum[1] / 4), (byte)(sum[2] / 4), (byte)(sum[3] / 4));
                }
                chain.Add(b); w = nw; h = nh;
            }
            levels = chain.ToArray();
        }

        public Color32[] GetPixels32(int miplevel) { return (Color32[])levels[miplevel].Clone(); }

        // Texel centres sit at half-pixel offsets; coordinates past the edge clamp.
        public Color GetPixelBilinear(float u, float v)
        {
            // wrapMode is ignored and edges always clamp, while Unity wraps when the mode is
            // Repeat.
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Func<int, int, Color> at = (px, py) => levels[0][Mathf.Clamp(py, 0, height - 1) * width + Mathf.Clamp(px, 0, width - 1)];
            Func<Color, Color, float, Color> mix = (a, b, t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
            return mix(mix(at(x0, y0), at(x0 + 1, y0), fx), mix(at(x0, y0 + 1), at(x0 + 1, y0 + 1), fx), fy);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG into the texture, which takes the image's size; false for bytes it can't read.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            // StbImageSharp also reads formats such as BMP, TGA and GIF, which Unity's LoadImage
            // does not accept.
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = image.Width, h = image.Height;
            Color32[] pixels = new Color32[w * h];
            // The decoder gives the top row first; Unity keeps the bottom row first.
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = 4 * ((h - 1 - y) * w + x);
                pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            }
            tex.Resize(w, h, pixels);
            return true;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum FontStyle { Normal, Bold }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum KeyCode { Escape = 27, F8 = 289, RightShift = 303, LeftShift = 304 }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color32(Color c)
        {
            Func<float, byte> to = f => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
            return new Color32(to(c.r), to(c.g), to(c.b), to(c.a));
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static Vector2 up { get { return new Vector2(0f, 1f); } }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    /// <summary>Only the keys the host pressed in this frame are down, and held.</summary>
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return Engine.keys.Contains(key); }
        public static bool GetKey(KeyCode key) { return Engine.keys.Contains(key); }
    }

    /// <summary>
    /// This advances only by the seconds given to Engine.Frame, not by clock time as in Unity.
    /// </summary>
    public static class Time { public static float unscaledTime { get; internal set; } }

    /// <summary>
    /// This is fixed at 1920 whatever the window, while Unity reports the real width.
    /// </summary>
    public static class Screen { public static int width { get { return 1920; } } }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { font = other.font; fontSize = other.fontSize; alignment = other.alignment; }
    }

    public class GUISkin { public GUIStyle box = new GUIStyle(); }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        /// <summary>
        /// This draws nothing and ignores position and style; only the text is recorded for the
        /// host to print.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) { Engine.Boxes.Add(text); }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }
}
