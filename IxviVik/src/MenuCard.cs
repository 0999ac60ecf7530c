using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IxviVik;

/// <summary>
/// The card at the bottom of the main menu: for a few seconds after the
/// menu loads it shows what IxviVik does and how much RAM it saves on
/// sounds right now, then it fades out. While the copies are being made it
/// stays and shows their progress. It's drawn in the font most of the menu's
/// text uses, in orange, and it's shown at most once per start.
/// </summary>
internal sealed class MenuCard : MonoBehaviour
{
    /// <summary>
    /// Keys of AppDomain data slots, which other parts of the plugin reach through the same
    /// AppDomain by these exact strings.
    /// </summary>
    private const string StatsKey = "IxviVik.SoundBundles";
    private const string SoundsKey = "IxviVik.ChangedSounds";
    /// <summary>
    /// Indexes into the long[] stored under StatsKey. State 1 to 3 means the copies are in
    /// progress, with 3 shown as paused on a moon, and 4 means done. Permille runs 0 to 1000 and
    /// fills the bar.
    /// </summary>
    private const int JobsTotal = 3, JobsDone = 4, State = 5, SecondsLeft = 6, Permille = 9;
    private const float Delay = 1.5f;
    private const float Shown = 12f;
    private const float FadeIn = 0.4f;
    private const float FadeOut = 0.8f;
    private const float Width = 600f;
    private const float Pad = 18f;
    private const float Frame = 2f;
    private const float Bar = 10f;
    private static readonly Color Orange = new Color32(0xFE, 0x6A, 0x02, 0xFF);
    private static readonly Color TextOrange = new Color32(0xFE, 0x7D, 0x3D, 0xFF);
    private static readonly string[] Taglines =
    {
        "Bacon fried, RAM spared.",
        "Crispy sounds, lean memory.",
        "Less RAM, same racket.",
        "The Company thanks you for your memory.",
        "Sizzling, not swapping.",
    };

    /// <summary>
    /// _end at float.MaxValue means no end is scheduled yet. _nextCount starting at 0 makes the
    /// first Update refresh the saving at once.
    /// </summary>
    private float _start = -1f, _end = float.MaxValue, _nextCount;
    private bool _working;
    private long _savedNow;
    private string _tagline;
    private CanvasGroup _group;
    private RectTransform _panel, _header, _barTrack, _barFill;
    private TextMeshProUGUI _title, _body, _foot;

    /// <summary>Makes the menu card; called once from the plugin's Awake.</summary>
    internal static void Create()
    {
        if (!Settings.ShowMenuCard.Value) return;
        // HideAndDontSave and DontDestroyOnLoad keep the card alive across scene loads, so it is
        // still there when the main menu loads.
        GameObject go = new("IxviVik menu card") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        MenuCard card = go.AddComponent<MenuCard>();
        card.enabled = false;   // wait for the menu

        // Captured by the handler, so only the first MainMenu load calls Begin. The card == null
        // test catches a destroyed Unity object.
        bool shown = false;
        SceneManager.sceneLoaded += (scene, _) =>
        {
            if (shown || scene.name != "MainMenu" || card == null) return;
            shown = true;
            card.Begin();
        };
    }

    private void Begin()
    {
        // Picked once per run, so the tagline doesn't change while the card is up.
        _tagline = Taglines[new System.Random().Next(Taglines.Length)];
        _savedNow = SavedNow();
        string text = Lines(Stats());
        // With nothing to say, Build is never called and the component stays disabled, so no card
        // shows this run.
        if (text == null) return;
        Build();
        // realtimeSinceStartup ignores Time.timeScale, so the delay and fades run even while the
        // game is paused.
        _start = Time.realtimeSinceStartup + Delay;
        enabled = true;
        Plugin.Log.LogInfo("Menu card: " + text.Replace('\n', ' '));
    }

    // Preload-job state the preloader left, if it's running.
    private static long[] Stats() => AppDomain.CurrentDomain.GetData(StatsKey) as long[];

    /// <summary>What IxviVik saves in RAM on sounds right now: SoundAPI
    /// streaming, freed game sounds, and mod sounds from the copies that
    /// stay compressed or aren't loaded yet. Sounds are matched by name and length,
    /// so a different sound that happens to share a name isn't
    /// counted.</summary>
    private static long SavedNow()
    {
        long saved = SoundStreaming.StreamedSaving + GameSounds.SavedNow;
        // Each entry's [0] is a sample count. A clip that isn't loaded counts [1] whole, and one
        // kept compressed in memory counts [1] minus [2], never below zero.
        if (AppDomain.CurrentDomain.GetData(SoundsKey)
            is not Dictionary<string, List<long[]>> sounds || sounds.Count == 0)
            return saved;
        foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            // Only clips in these states count now. A lazy clip that has loaded by playing drops
            // out of the total.
            bool stream = clip.loadType == AudioClipLoadType.CompressedInMemory
                          && clip.loadState == AudioDataLoadState.Loaded;
            bool lazy = clip.loadType == AudioClipLoadType.DecompressOnLoad
                        && !clip.preloadAudioData
                        && clip.loadState == AudioDataLoadState.Unloaded;
            if (!stream && !lazy) continue;
            if (!sounds.TryGetValue(clip.name, out List<long[]> entries)) continue;
            // A tolerance of 2 samples; the first entry within it wins.
            long[] entry = entries.FirstOrDefault(e => Math.Abs(e[0] - clip.samples) <= 2);
            if (entry == null) continue;   // a different clip that shares the name
            if (stream) saved += Math.Max(0, entry[1] - entry[2]);
            else saved += entry[1];
        }
        return saved;
    }

    private string Lines(long[] stats)
    {
        List<string> lines = new();
        // With no stats the state is 0, which takes the last branch.
        long state = stats?[State] ?? 0;
        if (state is >= 1 and <= 3)
        {
            _working = true;
            // A SecondsLeft of zero or less means no estimate yet.
            string left = state == 3 ? "paused while you're on a moon"
                : stats[SecondsLeft] > 0 ? "about " + Duration(stats[SecondsLeft]) + " left"
                : "working out the time left";
            lines.Add(string.Format("Preparing mod sounds: {0} of {1}, {2}.", stats[JobsDone], stats[JobsTotal], left));
            lines.Add("Full speed in this menu, slow while you play.");
        }
        else if (state == 4 && _working)
        {
            lines.Add("Mod sounds ready.");
            lines.Add("Moons use them now, the rest after a game restart.");
        }
        else
        {
            // No stats means the preloader published nothing. Warn only when a setting that needs
            // it is on.
            if ((Settings.KeepModSoundsCompressed.Value || Settings.LoadShortSoundsWhenPlayed.Value) && stats == null)
                lines.Add("The preloader isn't running, so mods' sounds and shaders stay as they are. Reinstall IxviVik.");
            if (_savedNow > 0)
            {
                lines.Add("Saving about " + Size(_savedNow) + " of RAM on sounds right now.");
                if ((stats != null && Settings.LoadShortSoundsWhenPlayed.Value) || GameSounds.SavedNow > 0)
                    lines.Add("Short sounds load the first time they play.");
            }
            if (Shader.maximumChunksOverride > 0)
                lines.Add("Mods' shaders keep most of their variants packed.");
        }
        // Null means nothing to show. Begin then skips the card, and Update keeps the last text
        // and layout.
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>
    /// Binary units: 1610612736 bytes gives "1.5 GB", and 314572800 gives "300 MB". Anything under
    /// 1 MB shows "0 MB".
    /// </summary>
    private static string Size(long bytes)
        => bytes >= 1L << 30 ? $"{bytes / 1073741824.0:0.0} GB" : $"{bytes >> 20} MB";

    /// <summary>
    /// For example, 125 gives "2 min 5 s".
    /// </summary>
    private static string Duration(long seconds)
        => seconds < 60 ? $"{seconds} s" : $"{seconds / 60} min {seconds % 60} s";

    // ------------------------------------------------------------------ UI

    private void Build()
    {
        TMP_FontAsset font = MenuFont();

        GameObject canvasObj = new("Canvas", typeof(RectTransform));
        canvasObj.transform.SetParent(transform, false);
        Canvas canvas = canvasObj.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws the card above the menu's own canvases.
        canvas.sortingOrder = 30000;
        CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales by screen height only, so the card keeps its share of the height at any aspect
        // ratio.
        scaler.matchWidthOrHeight = 1f;
        _group = canvasObj.AddComponent<CanvasGroup>();
        // The card never takes clicks or focus from the menu.
        _group.blocksRaycasts = _group.interactable = false;
        _group.alpha = 0f;

        // The orange "Frame" box is the border. The inner panel is inset by Frame on every side so
        // the orange shows around it.
        _panel = Box("Frame", canvasObj.transform, Orange);
        _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0f);
        _panel.pivot = new Vector2(0.5f, 0f);
        RectTransform panel = Box("Panel", _panel, new Color(0.02f, 0.01f, 0.01f, 1f));
        panel.anchorMin = Vector2.zero;
        panel.anchorMax = Vector2.one;
        panel.offsetMin = new Vector2(Frame, Frame);
        panel.offsetMax = new Vector2(-Frame, -Frame);

        _header = Box("Header", panel, Orange);
        _header.anchorMin = new Vector2(0f, 1f);
        _header.anchorMax = Vector2.one;
        _header.pivot = new Vector2(0.5f, 1f);

        _title = Text("Title", panel, font, Color.black, 24, FontStyles.Bold);
        _body = Text("Body", panel, font, TextOrange, 18);
        _foot = Text("Tagline", panel, font, new Color(TextOrange.r, TextOrange.g, TextOrange.b, 0.6f), 15, FontStyles.Italic);
        _title.text = "> IXVIVIK";

        _barTrack = Box("Bar", panel, new Color(Orange.r, Orange.g, Orange.b, 0.2f));
        _barFill = Box("Fill", _barTrack, Orange);
        _barFill.anchorMin = Vector2.zero;
        _barFill.anchorMax = new Vector2(0f, 1f);
        // Zero offsets make the fill follow its anchors only. Layout sets its width through
        // anchorMax.x.
        _barFill.offsetMin = _barFill.offsetMax = Vector2.zero;
    }

    /// <summary>The font most of the menu's own text uses. That way the card
    /// looks like part of the game instead of pulling a font over from
    /// Unity's defaults.</summary>
    private static TMP_FontAsset MenuFont()
        => FindObjectsOfType<TextMeshProUGUI>()
            .Where(t => t.font != null && !string.IsNullOrEmpty(t.text))
            .GroupBy(t => t.font)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key;

    /// <summary>
    /// raycastTarget off keeps every box out of UI hit tests.
    /// </summary>
    private static RectTransform Box(string name, Transform parent, Color color)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Image image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return (RectTransform)go.transform;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font, Color color, float size, FontStyles style = FontStyles.Normal)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.color = color;
        text.fontSize = size;
        text.fontStyle = style;
        text.enableWordWrapping = true;
        text.raycastTarget = false;
        text.alignment = TextAlignmentOptions.TopLeft;
        return text;
    }

    private void Update()
    {
        float time = Time.realtimeSinceStartup;
        bool menu = SceneManager.GetActiveScene().name == "MainMenu";
        // Hidden but still enabled outside the menu; a scheduled _end keeps counting meanwhile.
        if (time < _start || !menu)
        {
            if (_group != null) _group.alpha = 0f;
            return;
        }

        long[] stats = Stats();
        long state = stats?[State] ?? 0;
        bool working = state is >= 1 and <= 3;
        // The end is set once, when work isn't running, and is never earlier than the fade-in's
        // finish. With _start at 10 and time at 10, _end = 10.4 + 12 = 22.4.
        if (working) _end = float.MaxValue;          // keep it until the copies are made
        else if (_end == float.MaxValue)
            _end = Math.Max(time, _start + FadeIn) + Shown;
        if (time > _end)
        {
            _group.alpha = 0f;
            // Disabled for good, because Create's handler never calls Begin again.
            enabled = false;
            return;
        }

        // SavedNow scans every AudioClip, so it runs at most every 2 s.
        if (time >= _nextCount)
        {
            _savedNow = SavedNow();
            _nextCount = time + 2f;
        }
        string lines = Lines(stats);
        if (lines == null) return;
        if (_body.text != lines) _body.text = lines;
        if (_foot.text != _tagline) _foot.text = _tagline;

        Layout(working, stats?[Permille] ?? 0);
        // Alpha is the lower of the fade-in and fade-out ramps. At _start + 0.2 it is 0.5, and 0.4
        // s before _end it is also 0.5.
        _group.alpha = Mathf.Clamp01(Mathf.Min((time - _start) / FadeIn, (_end - time) / FadeOut));
        // Slides up from 12 to 28 px above the bottom during the fade-in.
        _panel.anchoredPosition = new Vector2(0f, 28f - (1f - Mathf.Clamp01((time - _start) / FadeIn)) * 16f);
    }

    /// <summary>Sets the panel's width and height from the texts inside
    /// it.</summary>
    private void Layout(bool working, long permille)
    {
        // 600 - 36 - 4 = 560 units for the text.
        const float width = Width - Pad * 2 - Frame * 2;
        // The header's height runs to 6 units below the title's bottom.
        float y = Place(_title, width, 6) + 6;
        _header.sizeDelta = new Vector2(0, y);
        // A gap of 12 units between the header and the body.
        y = Place(_body, width, y + 12);
        _barTrack.gameObject.SetActive(working);
        if (working)
        {
            y += Bar;
            _barTrack.anchorMin = _barTrack.anchorMax = new Vector2(0f, 1f);
            _barTrack.pivot = new Vector2(0f, 1f);
            _barTrack.anchoredPosition = new Vector2(Pad, -y);
            _barTrack.sizeDelta = new Vector2(width, Bar);
            _barFill.anchorMax = new Vector2(Mathf.Clamp01(permille / 1000f), 1f);
            y += Bar;
        }
        y = Place(_foot, width, y + 8) + Pad;
        _panel.sizeDelta = new Vector2(Width, y + Frame * 2);
    }

    /// <summary>Puts a text at the left of the panel at height y, sized to
    /// it, and returns the bottom of the text.</summary>
    private static float Place(TextMeshProUGUI text, float width, float y)
    {
        // A height of 0 leaves the height free, so this is the wrapped height at the given width.
        float height = text.GetPreferredValues(text.text, width, 0f).y;
        RectTransform rect = text.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(Pad, -y);
        rect.sizeDelta = new Vector2(width, height);
        return y + height;
    }
}
