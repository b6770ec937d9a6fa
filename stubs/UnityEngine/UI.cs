/*
 * Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems): the components the overlay
 * builds, holding their state for the example host to read. Nothing is drawn; a button's onClick
 * runs when the host clicks it.
 */
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic { public Sprite sprite; }

    public class RawImage : Graphic { public Texture2D texture; }

    public class Text : Graphic
    {
        public Font font;
        public int fontSize;
        public string text = "";
        public TextAnchor alignment;
        public bool supportRichText = true;
        public FontStyle fontStyle;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
    }

    public class GraphicRaycaster : UIBehaviour { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor;
        public float fadeDuration;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic = 3 }
        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Navigation navigation;
        public Image image { get { return targetGraphic as Image; } }
    }

    /// <summary>
    /// Only the caller invokes onClick, and Invoke runs the listeners even when interactable is
    /// false; in Unity a pointer click on a non-interactable button does not fire it.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}
