// Stand-in for Unity's UI (UnityEngine.Canvas, UnityEngine.UI) and TextMeshPro (TMPro): the settings the
// plug-in makes are kept; nothing is drawn. Plain code written from the plug-in's callers.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Component
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }
}

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

    /// <summary>
    /// These options are numbered 0 to 8 here. TextMeshPro's own values combine horizontal and
    /// vertical alignment flags, so integer casts differ.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public class TMP_FontAsset : Object
    {
        public TMP_FontAsset(string name) { this.name = name; }
    }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float fontSize { get; set; } = 36f;
        public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
