/*
 * Replaces a slider row's label with a fixed caption followed by a second text line holding a
 * device name. The name scrolls back and forth when it is wider than the space left before the
 * slider's Up and Down buttons. Show builds or reuses one of four static rows by index and sets
 * its name. Tick, which the caller must keep invoking, moves each visible row's line and copies
 * the caption colour onto it. Layout, shared by both, places the name window after the caption and
 * measures how far the line must travel.
 */
using System;
using RebirthClient.Common.Localization;
using RebirthClient.Common.Menu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Localization can reset text when the menu language changes, so the prefix
// is controlled directly and the label's own text components are disabled.
//
// Only the name line gets the reveal mask. The prefix must not gain a mask
// that can clip ordinary menu text.

namespace TourKeys;

internal sealed class TimingLabel
{
    private const string Caption = "Timing ·";
    private const float Pause = 1.1f;
    private const float Speed = 38f;
    /// <summary>
    /// Slots are addressed by the index passed to Show, which must be 0 to 3.
    /// </summary>
    private static readonly TimingLabel[] rows = new TimingLabel[4];
    /// <summary>
    /// Set by Show. Tick keeps it true only while at least one row stays visible, so Tick returns
    /// at once after every row has been hidden.
    /// </summary>
    private static bool running;

    private readonly TMP_Text prefix;
    private readonly TMP_Text text;
    private readonly RectTransform window;
    private readonly RectTransform line;
    private readonly RectMask2D mask;
    /// <summary>
    /// How many units wider the name is than its window. Zero means the name fits and does not
    /// scroll.
    /// </summary>
    private float travel;
    /// <summary>
    /// Unscaled time when the current scroll began, so a paused time scale does not stop scrolling.
    /// </summary>
    private float started;
    private bool visible;

    private static RectTransform Child(Transform parent, string name)
    {
        // The object is created with a RectTransform on the parent's layer. SetParent with false
        // keeps its local values rather than its world position.
        var rect = new GameObject(name, new[] { Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>() })
        {
            layer = parent.gameObject.layer
        }.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    private TimingLabel(TMP_Text label, SliderField slider)
    {
        // Both components are disabled so that they cannot overwrite or animate the caption set
        // below.
        var localized = label.GetComponent<LocalizeText>();
        if (localized)
        {
            localized.enabled = false;
        }

        var scrolling = label.GetComponent<ScrollingButtonText>();
        if (scrolling)
        {
            scrolling.enabled = false;
        }

        prefix = label;
        prefix.richText = false;
        prefix.textWrappingMode = TextWrappingModes.NoWrap;
        prefix.enableAutoSizing = false;
        prefix.fontSize = 17f;
        prefix.text = Caption;

        var root = slider.GetComponent<RectTransform>();
        RectTransform up = root.Find("Up").GetComponent<RectTransform>();
        RectTransform down = root.Find("Down").GetComponent<RectTransform>();
        window = Child(root, "Timing name");
        mask = window.gameObject.AddComponent<RectMask2D>();
        window.anchorMin = Vector2.zero;
        window.anchorMax = Vector2.one;
        // The window stretches over the slider but ends 9 units before whichever of Up or Down
        // starts further left. Its left edge is set later in Layout.
        window.offsetMax = new Vector2(Math.Min(up.offsetMin.x, down.offsetMin.x) - 9f, 0f);

        line = Child(window, "Device name");
        line.anchorMin = Vector2.zero;
        line.anchorMax = Vector2.one;
        // A left pivot with stretched anchors lets sizeDelta widen the line only to the right, by
        // the travel distance.
        line.pivot = new Vector2(0f, .5f);
        text = line.gameObject.AddComponent<TextMeshProUGUI>();
        text.raycastTarget = false;
        text.maskable = true;
        // Font settings are copied from the caption so that the name matches it.
        text.font = prefix.font;
        text.fontSharedMaterial = prefix.fontSharedMaterial;
        text.fontSize = prefix.fontSize;
        text.fontStyle = prefix.fontStyle;
        text.characterSpacing = prefix.characterSpacing;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.richText = false;
        text.enableAutoSizing = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
    }

    internal static void Show(int index, TMP_Text label, SliderField slider, string name)
    {
        TimingLabel row = rows[index];
        // A row is rebuilt when its slot is empty, when either text was destroyed, or when the
        // label is a different native object from the one it wraps.
        if (row == null || !row.prefix || !row.text || row.prefix.Pointer != label.Pointer)
        {
            rows[index] = row = new TimingLabel(label, slider);
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Player";
        }

        // Keep the title exactly on the game's label; if the menu animates its
        // colour, the displayed name must not lag one frame behind it.
        row.text.color = label.color;
        // The scroll restarts only when the row was hidden or the name changed. The same name on a
        // visible row keeps its position.
        bool reset = !row.visible || row.text.text != name;
        if (reset)
        {
            row.text.text = name;
        }

        row.Layout(reset);
        row.visible = running = true;
    }

    private void Layout(bool reset)
    {
        if (prefix.text != Caption)
        {
            prefix.text = Caption;
        }

        // The window starts 5 units after the caption's width. The 0.01 tolerance avoids rewriting
        // offsets every frame.
        float split = prefix.preferredWidth + 5f;
        if (Math.Abs(window.offsetMin.x - split) > .01f)
        {
            window.offsetMin = new Vector2(split, 0f);
        }

        float available = window.rect.width;
        // Example: a name 200 wide in a window 150 wide gives a travel of 50. A window with no
        // positive width yet gives no travel.
        float overflow = available > 0f ? Math.Max(0f, text.preferredWidth - available) : 0f;
        // Without a reset and with unchanged travel, the scroll continues from its old start time.
        if (!reset && Mathf.Approximately(travel, overflow))
        {
            return;
        }

        travel = overflow;
        line.sizeDelta = new Vector2(travel, 0f);
        line.anchoredPosition = Vector2.zero;
        // While the name scrolls, the mask reaches 2 units past each side and fades over 9 units,
        // so the text softens at the edges.
        mask.padding = travel > 0f ? new Vector4(-2f, 0f, -2f, 0f) : Vector4.zero;
        mask.softness = travel > 0f ? new Vector2Int(9, 0) : Vector2Int.zero;
        // Preserve an already visible label's position when Localization
        // resets the same text.
        started = Time.unscaledTime;
    }

    internal static void Tick()
    {
        if (!running)
        {
            return;
        }

        running = false;
        foreach (TimingLabel row in rows)
        {
            if (row == null || !row.visible)
            {
                continue;
            }

            if (!row.prefix || !row.prefix.isActiveAndEnabled || !row.text)
            {
                row.visible = false;
                continue;
            }

            running = true;
            row.Layout(false);
            if (row.text.color != row.prefix.color)
            {
                row.text.color = row.prefix.color;
            }

            if (row.travel <= 0f)
            {
                continue;
            }

            // Example: a travel of 76 at speed 38 gives a 2 second sweep, with 0.65 seconds as the
            // minimum for short overflows. PingPong then runs over 3.1 seconds.
            float cycle = Math.Max(.65f, row.travel / Speed);
            float bounce = Mathf.PingPong(Math.Max(0f, Time.unscaledTime - row.started - .55f), cycle + Pause);
            // Phase stays 0 while bounce is under 0.55 and stays 1 once bounce passes cycle plus
            // 0.55, so the line holds at each end between sweeps. The 0.55 second delay before
            // bounce starts lengthens the first hold.
            float phase = Mathf.Clamp01((bounce - .55f) / cycle);
            // Shifting the line left by up to the travel distance brings its end into view inside
            // the mask.
            row.line.anchoredPosition = new Vector2(-row.travel * phase, 0f);
        }
    }
}
