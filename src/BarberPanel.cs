/*
 * Adds a cape-dye panel to the barber window through Harmony patches. When the barber GUI is
 * shown, Show builds the panel once per barber instance by cloning the window's own text, hair
 * slider and cancel button, and then loads the shown cape's saved color into three HSV sliders.
 * Moving a slider writes the resulting RGB color into Plugin.Preview, sets Plugin.Previewing, and
 * redraws the value labels, the swatch and the gradient strips. Applying while a preview runs
 * saves it under the cape prefab's name, while cancelling just clears it. The static fields hold
 * the single panel and its controls, which all the patches share.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AldeLio;

// A hue/saturation/brightness panel inside the barber chair.
//
// The preview follows the sliders only while you are actually working, and
// leaving the window gives Valheim's preview back.
internal static class BarberPanel
{
    /// <summary>
    /// The one live panel; Build replaces it whenever a different barber instance shows the window,
    /// which owner tracks.
    /// </summary>
    private static GameObject panel;
    private static PlayerCustomizaton owner;
    private static TMP_Text note;
    private static Image swatch;
    /// <summary>
    /// Set while code writes slider values, so Changed ignores the onValueChanged events those
    /// writes raise instead of starting a preview.
    /// </summary>
    private static bool syncing;

    /// <summary>
    /// Index order matches Names: 0 is hue, 1 saturation, 2 brightness, each kept in 0..1 as
    /// HSVToRGB expects.
    /// </summary>
    private static readonly Slider[] Sliders = new Slider[3];
    private static readonly TMP_Text[] Values = new TMP_Text[3];
    private static readonly string[] Names = { "Hue", "Saturation", "Brightness" };

    private const int StripWidth = 64;
    /// <summary>
    /// One texture per slider, created in Strip and rewritten by Paint; entries stay null until
    /// Build has run.
    /// </summary>
    private static readonly Texture2D[] Strips = new Texture2D[3];

    /// <summary>
    /// Gives read access to the private static m_barberWasHidden field; Show's Prefix uses it to
    /// learn whether the window was hidden before ShowBarberGui ran.
    /// </summary>
    private static readonly AccessTools.FieldRef<bool> WasHidden =
        AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(PlayerCustomizaton), "m_barberWasHidden"));

    /// <summary>
    /// Clears the preview state shared with Plugin; Load, Apply and Cancel all call it.
    /// </summary>
    private static void Stop()
    {
        Plugin.Previewing = false;
        Plugin.Preview = null;
    }

    // Starts from the shown cape's saved color, or white.
    private static void Load()
    {
        var local = Player.m_localPlayer;
        var hash = Plugin.ShownCape(local);
        var prefab = Plugin.CapePrefab(hash);
        // With no saved color the fallback is white, which RGBToHSV turns into hue 0, saturation 0
        // and value 1.
        Color.RGBToHSV(Plugin.SavedColor(local, hash) ?? Color.white,
            out var hue, out var saturation, out var value);

        // These writes are silenced, so opening the panel never starts a preview by itself.
        syncing = true;
        Sliders[0].value = hue;
        Sliders[1].value = saturation;
        Sliders[2].value = value;
        syncing = false;

        // Unity's bool conversion: no prefab for the shown cape hash means the sliders are locked.
        bool wearing = prefab;
        for (var i = 0; i < 3; i++)
        {
            Sliders[i].interactable = wearing;
        }

        // The label prefers the item's localized display name and falls back to the prefab name
        // when there is no ItemDrop.
        note.text = wearing
            ? Localization.instance.Localize(prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? prefab.name)
            : "Wear a cape to dye it";
        // Any earlier preview ends before the redraw, so the sliders and the preview state agree.
        Stop();
        Refresh();
    }

    private static void Changed()
    {
        // Programmatic writes and a shown cape hash of 0 both return early, so no preview can
        // exist without a cape.
        if (syncing || Plugin.ShownCape(Player.m_localPlayer) == 0)
        {
            return;
        }

        Plugin.Preview = Current();
        Plugin.Previewing = true;
        Refresh();
    }

    /// <summary>
    /// Example: hue 0, saturation 1 and brightness 1 give pure red (1, 0, 0).
    /// </summary>
    private static Color Current() => Color.HSVToRGB(Sliders[0].value, Sliders[1].value, Sliders[2].value);

    private static void Refresh()
    {
        var hue = Sliders[0].value;
        var saturation = Sliders[1].value;
        var brightness = Sliders[2].value;
        // Example: hue 0.5 shows as 180°, and saturation 0.333 shows as 33%. InvariantCulture
        // keeps the numbers free of locale-specific formatting.
        Values[0].text = Mathf.RoundToInt(hue * 360f).ToString(CultureInfo.InvariantCulture) + "°";
        Values[1].text = Mathf.RoundToInt(saturation * 100f).ToString(CultureInfo.InvariantCulture) + "%";
        Values[2].text = Mathf.RoundToInt(brightness * 100f).ToString(CultureInfo.InvariantCulture) + "%";
        swatch.color = Current();
        // Each strip shows the colors this slider reaches from here.
        Paint(0, x => Color.HSVToRGB(x, 1f, 1f));
        Paint(1, x => Color.HSVToRGB(hue, x, brightness));
        Paint(2, x => Color.HSVToRGB(hue, saturation, x));
    }

    /// <summary>
    /// Samples the color function across 0..1: pixel x maps to x / 63, so pixel 0 gets 0 and pixel
    /// 63 gets exactly 1. Strips that Build has not created are skipped.
    /// </summary>
    private static void Paint(int index, Func<float, Color> at)
    {
        var strip = Strips[index];
        if (!strip)
        {
            return;
        }

        for (var x = 0; x < StripWidth; x++)
        {
            strip.SetPixel(x, 0, at(x / (StripWidth - 1f)));
        }

        // Apply uploads the new pixels; without it the sprite keeps showing the old colors. false
        // skips mipmap generation, since the texture has none.
        strip.Apply(false);
    }

    // White, bright, and unsaturated: the cape's own color.
    private static void Reset()
    {
        // Hue stays as it is, because saturation 0 with brightness 1 is white for any hue. The
        // writes are silenced and Changed then runs once, giving one preview update instead of
        // two.
        syncing = true;
        Sliders[1].value = 0f;
        Sliders[2].value = 1f;
        syncing = false;
        Changed();
    }

    private static void Build(PlayerCustomizaton barber)
    {
        // Rebuilding for a new barber instance first discards the old panel along with its
        // children.
        if (panel)
        {
            UnityEngine.Object.Destroy(panel);
        }

        owner = barber;
        var parent = barber.m_rootPanel.transform as RectTransform;
        // The hair level slider is the artwork source when it exists, and the hair tone slider
        // otherwise.
        var hairSlider = barber.m_hairLevel ? barber.m_hairLevel : barber.m_hairTone;
        var template = barber.m_selectedHair;
        // If any piece is missing, the method logs and returns before creating a new panel.
        if (!parent || !hairSlider || !template || !barber.m_cancel)
        {
            Plugin.Log.LogWarning("The barber window changed; the cape color panel stays off.");
            return;
        }

        // Borrow the game's own parchment. Where the frame is clearly narrower than
        // the screen, the panel hangs off the frame's right edge instead.
        var frame = parent.GetComponent<Image>()
                    ?? parent.GetComponentsInChildren<Image>(true)
                        .Where(image => image.sprite && image.transform != parent && !image.GetComponentInParent<Selectable>())
                        .OrderByDescending(image => ((RectTransform)image.transform).rect.width * ((RectTransform)image.transform).rect.height)
                        .FirstOrDefault();
        var canvas = parent.GetComponentInParent<Canvas>()?.rootCanvas;
        var host = parent;
        // The frame is the root's own Image if it has one, else the largest sprite image under it
        // that is not part of a control. Example: a 600-wide frame on a 1920-wide canvas is under
        // 1536, so the panel attaches to the frame; a full-width frame keeps the root as host.
        if (frame && canvas &&
            ((RectTransform)frame.transform).rect.size.x < ((RectTransform)canvas.transform).rect.size.x * 0.8f)
        {
            host = (RectTransform)frame.transform;
        }

        panel = new GameObject("AldeLio_CapePanel", typeof(RectTransform));
        var rect = (RectTransform)panel.transform;
        rect.SetParent(host, false);
        // Anchoring to the host's top-right corner with a top-left pivot makes the panel start 12
        // units right of that corner, 340 wide and extending 250 down.
        rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(12f, 0f);
        rect.sizeDelta = new Vector2(340f, 250f);

        var background = panel.AddComponent<Image>();
        // Copying the sprite, type, color and material reproduces the frame's look; without a
        // frame the panel gets a 75% opaque black box.
        if (frame)
        {
            background.sprite = frame.sprite;
            background.type = frame.type;
            background.color = frame.color;
            background.material = frame.material;
        }
        else
        {
            background.color = new Color(0f, 0f, 0f, 0.75f);
        }

        // y counts down from the panel's top, and Place negates it. The title sits at 16, the note
        // at 48, and the slider rows at 78, 112 and 146, leaving y at 180 for the swatch and
        // button, which end at 220 within the 250 height.
        var y = 16f;
        var title = Text(template, "Title", 16f, y, 308f, 30f);
        title.text = "Cape color";
        title.alignment = TextAlignmentOptions.Center;
        y += 32f;

        note = Text(template, "Cape", 16f, y, 308f, 22f);
        note.alignment = TextAlignmentOptions.Center;
        note.fontSize = Mathf.Max(12f, template.fontSize * 0.8f);
        y += 30f;

        for (var i = 0; i < 3; i++)
        {
            var label = Text(template, Names[i], 16f, y, 92f, 26f);
            label.text = Names[i];
            label.alignment = TextAlignmentOptions.Left;
            label.fontSize = Mathf.Max(12f, template.fontSize * 0.8f);

            // A copy of the hair slider keeps the parchment's own slider and
            // handle artwork, scaled to this window.
            var copy = UnityEngine.Object.Instantiate(hairSlider.gameObject, rect, false);
            copy.name = "AldeLio_" + Names[i];
            Clean(copy);
            var slider = copy.GetComponent<Slider>();
            // Replacing the event drops any listeners the copy carried from the hair slider, so
            // moving it only calls Changed.
            slider.onValueChanged = new Slider.SliderEvent();
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            slider.onValueChanged.AddListener(_ => Changed());
            // The slider spans x 112 to 274, just left of the value label that starts at 278.
            Place((RectTransform)slider.transform, 112f, y + 3f, 162f, 20f);
            Strip(slider, i);
            Sliders[i] = slider;

            var value = Text(template, Names[i] + "Value", 278f, y, 46f, 26f);
            value.alignment = TextAlignmentOptions.Right;
            value.fontSize = Mathf.Max(12f, template.fontSize * 0.8f);
            Values[i] = value;
            y += 34f;
        }

        var swatchObject = new GameObject("AldeLio_Swatch", typeof(RectTransform));
        swatchObject.transform.SetParent(rect, false);
        Place((RectTransform)swatchObject.transform, 16f, y + 4f, 40f, 32f);
        swatch = swatchObject.AddComponent<Image>();

        // The cancel button is cloned only for its look; its click event is replaced, so it calls
        // Reset and not the window's cancel.
        var cancelCopy = UnityEngine.Object.Instantiate(barber.m_cancel.gameObject, rect, false);
        cancelCopy.name = "AldeLio_Reset";
        Clean(cancelCopy);
        var button = cancelCopy.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(Reset);
        var buttonText = cancelCopy.GetComponentInChildren<TMP_Text>(true);
        if (buttonText)
        {
            buttonText.text = "No dye";
        }

        Place((RectTransform)cancelCopy.transform, 184f, y, 140f, 40f);

        // The panel is built hidden; Show activates it, fits it on screen, and then loads values.
        panel.SetActive(false);
    }

    // One horizontal slice of the color this slider reaches, so the slider shows a
    // spread instead of a single color. Built once per window; Paint rewrites it.
    private static void Strip(Slider slider, int index)
    {
        // The parchment's own track and handle would sit over the spread, so they
        // go; the handle keeps only its thumb.
        var handle = slider.handleRect ? slider.handleRect : null;
        // Every image outside the handle's subtree is disabled, including the track and fill. With
        // no handle, all of them are disabled.
        foreach (var part in slider.GetComponentsInChildren<Image>(true))
        {
            if (!handle || !part.transform.IsChildOf(handle))
            {
                part.enabled = false;
            }
        }

        // Clamp stops the two ends from bleeding into each other, and bilinear filtering blends
        // the 64 samples into a smooth gradient.
        var strip = new Texture2D(StripWidth, 1, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Strips[index] = strip;

        var background = new GameObject("AldeLio_Strip", typeof(RectTransform));
        var rect = (RectTransform)background.transform;
        rect.SetParent(slider.transform, false);
        // As the first sibling the strip draws first, so the handle renders on top. The anchors
        // give it the middle half of the slider's height.
        rect.SetAsFirstSibling();
        rect.anchorMin = new Vector2(0f, 0.25f);
        rect.anchorMax = new Vector2(1f, 0.75f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var image = background.AddComponent<Image>();
        image.sprite = Sprite.Create(strip, new Rect(0f, 0f, StripWidth, 1f), new Vector2(0.5f, 0.5f));
        // With the track images disabled, this image is what receives pointer clicks on the
        // slider's body.
        image.raycastTarget = true;
    }

    // Keep the panel inside the screen, wherever the window actually landed.
    private static void Fit()
    {
        var rect = (RectTransform)panel.transform;
        var canvas = rect.GetComponentInParent<Canvas>()?.rootCanvas;
        if (!canvas)
        {
            return;
        }

        // Forces a layout pass so the world corners reflect where the panel actually sits now.
        Canvas.ForceUpdateCanvases();
        var screen = (RectTransform)canvas.transform;
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        float left = float.MaxValue, right = float.MinValue;
        float bottom = float.MaxValue, top = float.MinValue;
        foreach (var corner in corners)
        {
            // The corners are converted into the root canvas's local space so they compare
            // directly with its rect.
            var point = screen.InverseTransformPoint(corner);
            left = Mathf.Min(left, point.x);
            right = Mathf.Max(right, point.x);
            bottom = Mathf.Min(bottom, point.y);
            top = Mathf.Max(top, point.y);
        }

        var safe = screen.rect;
        float dx = 0f, dy = 0f;
        // The right edge is corrected first. If the panel is wider than the screen, the left check
        // then overrides it and aligns the left edge. Example: xMax 960 and right 1100 give dx
        // -140. The vertical checks work the same way, with top winning.
        if (right > safe.xMax)
        {
            dx = safe.xMax - right;
        }

        if (left + dx < safe.xMin)
        {
            dx = safe.xMin - left;
        }

        if (bottom < safe.yMin)
        {
            dy = safe.yMin - bottom;
        }

        if (top + dy > safe.yMax)
        {
            dy = safe.yMax - top;
        }

        if (dx == 0f && dy == 0f)
        {
            return;
        }

        // The shift is computed in canvas space and converted into the parent's space, where
        // anchoredPosition is measured, so any scaling between the two is accounted for.
        var move = rect.parent.InverseTransformVector(screen.TransformVector(new Vector3(dx, dy, 0f)));
        rect.anchoredPosition += new Vector2(move.x, move.y);
    }

    // Valheim's own text style, reused for our rows.
    private static TMP_Text Text(TMP_Text source, string name, float x, float y, float w, float h)
    {
        // The clone keeps the source label's font and style. Its child objects are destroyed,
        // which Unity carries out at the end of the frame.
        var copy = UnityEngine.Object.Instantiate(source.gameObject, panel.transform, false);
        copy.name = "AldeLio_" + name;
        Clean(copy);
        foreach (Transform child in copy.transform)
        {
            UnityEngine.Object.Destroy(child.gameObject);
        }

        var text = copy.GetComponent<TMP_Text>();
        // The text starts empty, and long text is cut with an ellipsis instead of wrapping.
        text.text = "";
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        Place((RectTransform)copy.transform, x, y, w, h);
        return text;
    }

    // A copy keeps the source's translation tag and gamepad hook, which would
    // overwrite or fight the text we set ourselves.
    private static void Clean(GameObject copy)
    {
        foreach (var tag in copy.GetComponentsInChildren<Localize>(true))
        {
            UnityEngine.Object.Destroy(tag);
        }

        foreach (var gamepad in copy.GetComponentsInChildren<UIGamePad>(true))
        {
            UnityEngine.Object.Destroy(gamepad);
        }

        // LayoutElement and ContentSizeFitter on the copy's root would resize it against the fixed
        // rectangle that Place assigns.
        foreach (var fit in copy.GetComponents<LayoutElement>())
        {
            UnityEngine.Object.Destroy(fit);
        }

        foreach (var fit in copy.GetComponents<ContentSizeFitter>())
        {
            UnityEngine.Object.Destroy(fit);
        }
    }

    private static void Place(RectTransform rect, float x, float y, float w, float h)
    {
        // A top-left anchor and pivot turn (x, y) into an offset from the parent's top-left
        // corner, with y counted downward.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "ShowBarberGui")]
    internal static class Show
    {
        private static void Prefix(out bool __state)
        {
            // The original code has not run yet, so this is the value from before the call.
            __state = WasHidden();
        }

        private static void Postfix(bool __state)
        {
            var barber = PlayerCustomizaton.m_barberInstance;
            // Does nothing when the config entry is off, or when the barber, its root panel or the
            // local player is missing.
            if (!Plugin.BarberPanel.Value || !barber || !barber.m_rootPanel || !Player.m_localPlayer)
            {
                return;
            }

            try
            {
                // Builds on the first show, or when the barber instance has changed since the last
                // build.
                if (!panel || owner != barber)
                {
                    Build(barber);
                }

                if (!panel)
                {
                    return;
                }

                panel.SetActive(true);
                Fit();

                // A window coming back from hiding keeps a running preview.
                if (!__state || !Plugin.Previewing)
                {
                    // A fresh open (__state false) reloads the sliders from the saved color, and
                    // so does an unhide with no preview running.
                    Load();
                }
            }
            catch (Exception e)
            {
                // Failures while building or loading are logged and the panel hidden, instead of
                // being thrown out of the patched method.
                Plugin.Log.LogWarning("Couldn't open the cape color panel: " + e);
                if (panel)
                {
                    panel.SetActive(false);
                }
            }
        }
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "OnApply")]
    internal static class Apply
    {
        /// <summary>
        /// Runs before the window's own apply. It saves the preview under the cape prefab's name
        /// only when a preview is running and the prefab is found, and then clears the preview in
        /// either case.
        /// </summary>
        private static void Prefix()
        {
            if (!Plugin.Previewing)
            {
                return;
            }

            var local = Player.m_localPlayer;
            var prefab = Plugin.CapePrefab(Plugin.ShownCape(local));
            if (prefab)
            {
                Plugin.Save(local, prefab.name, Plugin.Preview);
            }

            Stop();
        }
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "OnCancel")]
    internal static class Cancel
    {
        /// <summary>
        /// Cancelling drops the preview without saving anything.
        /// </summary>
        private static void Prefix() => Stop();
    }
}
