/*
 * Tick runs every frame: it builds the canvas on first use, copies the game's prompt style once
 * the game GUI exists, and then drives the fade alpha from SleepManager.Fade. It also sets three
 * labels: the sleep status, a timed message from Show, and a hint from Cozy or the night check.
 * SetText hides every label until styling is done, so the game's font is never missing on screen.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NightCamp.Systems;

// Bare-bones UI without an asset bundle: an unparented canvas, a full-screen
// black image for the sleep fade, and TextMeshPro labels.
internal static class Hud
{
    private static Canvas canvas;
    private static Image fade;
    private static TextMeshProUGUI messageText;
    private static TextMeshProUGUI sleepText;
    private static TextMeshProUGUI hintText;
    /// <summary>
    /// The message is kept after it expires; messageUntil alone decides whether it shows.
    /// </summary>
    private static string message;
    private static float messageUntil;
    /// <summary>
    /// Set once by TryApplyGameStyle; until then, SetText keeps every label hidden.
    /// </summary>
    private static bool styled;

    public static void Show(string text, float seconds)
    {
        message = text;
        // Uses unscaled time so the time scale doesn't stretch the message; a new call replaces
        // the current message and its expiry.
        messageUntil = Time.unscaledTime + seconds;
    }

    public static void Tick()
    {
        EnsureCanvas();
        TryApplyGameStyle();
        fade.color = new Color(0f, 0f, 0f, SleepManager.Fade);
        // Below 0.01 alpha the image is disabled instead of drawn almost clear.
        fade.enabled = SleepManager.Fade > 0.01f;

        SetText(sleepText, SleepManager.IsSleeping,
            $"Sleeping... ({SleepManager.Asleep}/{SleepManager.Needed} asleep)\n<size=60%>Press Jump to get up</size>");
        SetText(messageText, message != null && Time.unscaledTime < messageUntil, message);

        string hint = null;
        if (Game.InLevel && !SleepManager.IsSleeping)
        {
            // The warming hint comes first; the outside-the-light warning shows only at night.
            // Nothing shows while asleep, because the sleep label takes over.
            if (Cozy.Warming) hint = Cozy.HintText;
            else if (Game.IsNight && !SafeZones.IsInSafeZone(Character.localCharacter))
                hint = "You are outside a campfire's light";
        }
        SetText(hintText, hint != null, hint);
    }

    // Labels stay hidden until the game's text style has been applied.
    private static void SetText(TextMeshProUGUI t, bool visible, string text)
    {
        visible &= styled;
        // Active state and text are written only when they differ from the current values.
        if (t.gameObject.activeSelf != visible) t.gameObject.SetActive(visible);
        if (visible && t.text != text) t.text = text;
    }

    private static void EnsureCanvas()
    {
        // Built once and kept across scene loads by DontDestroyOnLoad; if the object is destroyed,
        // Unity's null check makes this rebuild it.
        if (canvas != null) return;

        var go = new GameObject("NightCamp_HUD");
        Object.DontDestroyOnLoad(go);
        canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Drawn above overlay canvases that have a lower sorting order.
        canvas.sortingOrder = 500;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales against 1920x1080, weighting width and height equally.
        scaler.matchWidthOrHeight = 0.5f;

        var fadeGo = new GameObject("Fade", typeof(RectTransform));
        fadeGo.transform.SetParent(go.transform, false);
        var fr = (RectTransform)fadeGo.transform;
        fr.anchorMin = Vector2.zero;
        fr.anchorMax = Vector2.one;
        // Anchors at 0 and 1 with zero offsets stretch the image over the whole screen.
        fr.offsetMin = fr.offsetMax = Vector2.zero;
        fade = fadeGo.AddComponent<Image>();
        // The fade takes no raycasts, so it never blocks clicks.
        fade.raycastTarget = false;
        fade.enabled = false;

        // Anchors are fractions of the screen: the message sits at 78% of the height, sleep at the
        // center, and the hint at 92%, near the top.
        messageText = MakeText("Message", new Vector2(0.5f, 0.78f), 44);
        sleepText = MakeText("Sleep", new Vector2(0.5f, 0.5f), 48);
        hintText = MakeText("Hint", new Vector2(0.5f, 0.92f), 30);
    }

    // Once the game's GUI exists, copy the look of its interaction prompt:
    // font, material, color, style and spacing.
    private static void TryApplyGameStyle()
    {
        if (styled) return;
        var src = GUIManager.instance != null ? GUIManager.instance.interactNameText : null;
        // Returns without setting styled, so the copy is tried again on the next Tick.
        if (src == null || src.font == null) return;
        foreach (var t in new[] { messageText, sleepText, hintText })
        {
            t.font = src.font;
            t.fontSharedMaterial = src.fontSharedMaterial;
            t.color = src.color;
            t.fontStyle = src.fontStyle;
            t.characterSpacing = src.characterSpacing;
        }
        styled = true;
    }

    private static TextMeshProUGUI MakeText(string name, Vector2 anchor, float size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(canvas.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = anchor;
        // A 1500x200 box at the reference resolution; text wraps within its width.
        rt.sizeDelta = new Vector2(1500, 200);
        var t = go.AddComponent<TextMeshProUGUI>();
        t.alignment = TextAlignmentOptions.Center;
        t.fontSize = size;
        t.enableWordWrapping = true;
        t.raycastTarget = false;
        // Starts inactive; SetText activates it once styled and visible.
        go.SetActive(false);
        return t;
    }
}
