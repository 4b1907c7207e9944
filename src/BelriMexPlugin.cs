/*
 * Shows a small panel with the in-game day, clock, current weather, a weather forecast and the
 * death count, read from EnvMan, Player and the player profile, partly through reflection. Awake
 * binds BepInEx config entries whose display names switch between Japanese and English. Update
 * rebuilds the panel's lines four times a second through RefreshText and then places the panel
 * from a saved centre kept as screen fractions in a separate position file. OnGUI draws the cached
 * lines, stacked or in one row, and handles mouse dragging, which writes the new centre back. All
 * text measuring uses a label style that only OnGUI can create, so sizes fall back to fixed values
 * until the first GUI pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriMex
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class BelriMexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginGuid also forms the position file's name in Awake, so changing it makes an
        /// existing saved position unreachable.
        /// </summary>
        public const string PluginGuid = "com.brinolix.calendar";
        public const string PluginName = "Brinolix's Calendar";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Each flag is read by GetDisplayLines on every refresh, so toggling one shows within a
        /// quarter of a second.
        /// </summary>
        private ConfigEntry<bool> showDay;
        private ConfigEntry<bool> showTime;
        private ConfigEntry<bool> showWeather;
        private ConfigEntry<bool> showForecast;
        private ConfigEntry<bool> showDeaths;

        /// <summary>
        /// When false, FormatTime uses a 12-hour clock, with AM/PM placed before the time for the
        /// Japanese UI and after it otherwise.
        /// </summary>
        private ConfigEntry<bool> use24Hour;

        /// <summary>
        /// Bound with a 6 to 48 range and clamped again by ResolveFontSize, but DrawSegment and
        /// CalculateSegmentsWidth raise anything below 8 to 8, so 6 and 7 render as 8.
        /// </summary>
        private ConfigEntry<int> dayFontSize;
        private ConfigEntry<int> timeFontSize;
        private ConfigEntry<int> weatherFontSize;
        private ConfigEntry<int> forecastFontSize;
        private ConfigEntry<int> deathsFontSize;
        private ConfigEntry<Color> fontColor;
        private ConfigEntry<Color> outlineColor;
        /// <summary>
        /// The outline is drawn only when this is on and outlineColor has an alpha above zero.
        /// </summary>
        private ConfigEntry<bool> showOutline;
        private ConfigEntry<bool> boldText;

        /// <summary>
        /// The background is drawn with a one-pixel texture that EnsureBackgroundTexture rebuilds
        /// whenever this colour changes.
        /// </summary>
        private ConfigEntry<bool> showBackground;
        private ConfigEntry<Color> backgroundColor;

        /// <summary>
        /// Top-left corner of the panel in GUI pixels. ApplyDefaultPosition rewrites both on every
        /// refresh from the saved centre, and any other change to them fires
        /// OnPositionSettingChanged, which stores the new centre.
        /// </summary>
        private ConfigEntry<float> posX;
        private ConfigEntry<float> posY;
        private ConfigEntry<bool> draggable;
        /// <summary>
        /// True only while ApplyDefaultPosition writes posX and posY, so the SettingChanged handler
        /// does not save values that were just derived from the file back into it.
        /// </summary>
        private bool applyingPositionInternally;
        /// <summary>
        /// Set once the file has been read or defaults written; after that the file is never read
        /// again during the session.
        /// </summary>
        private bool positionFileLoaded;
        private string positionFilePath;
        /// <summary>
        /// Panel centre as fractions of screen width and height, each 0 to 1. The defaults put the
        /// centre 70% across and 2% down; on a 1920×1080 screen that is (1344, 21.6).
        /// </summary>
        private float savedNormalizedX = 0.700f;
        private float savedNormalizedY = 0.020f;

        private ConfigEntry<string> uiLanguage;
        private ConfigEntry<string> textLayout;
        private ConfigEntry<string> textAlignment;
        private ConfigEntry<string> singleLineVerticalAlignment;

        /// <summary>
        /// Only its width of 160 is used, as the panel width before labelStyle exists.
        /// </summary>
        private readonly Rect defaultRect = new Rect(0f, 0f, 160f, 40f);
        private bool defaultPositionInitialized;
        private float lastObservedPosX;
        private float lastObservedPosY;
        /// <summary>
        /// True from a left press on the panel until the left button is released; while true
        /// ApplyDefaultPosition leaves the position alone.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// Mouse position minus the panel corner at the moment of the press, so the panel keeps the
        /// same grip point while it follows the mouse.
        /// </summary>
        private Vector2 dragOffset;
        /// <summary>
        /// Created lazily by EnsureStyles from GUI.skin. labelStyle is shared: every measurement
        /// and every drawn segment overwrites its font size and padding.
        /// </summary>
        private GUIStyle labelStyle;
        private GUIStyle backgroundStyle;
        private GUIStyle outlineStyle;
        private string cachedText = string.Empty;
        /// <summary>
        /// Counts down in unscaled seconds; RefreshText runs when it reaches zero.
        /// </summary>
        private float refreshTimer;
        private float cachedHeight = 40f;
        /// <summary>
        /// Filled by RefreshText just before GetDisplayLines, which only reads it.
        /// </summary>
        private string cachedForecast = string.Empty;
        /// <summary>
        /// Replaced on each refresh and only read by OnGUI, so every GUI event between refreshes
        /// draws the same values.
        /// </summary>
        private List<DisplayLine> cachedLines = new List<DisplayLine>();
        /// <summary>
        /// Panel size in pixels from the last refresh. ApplyDefaultPosition and SavePosition use it
        /// to convert between the panel's centre and its top-left corner.
        /// </summary>
        private int cachedWidth = 160;
        private int cachedPanelHeight = 40;
        private Texture2D backgroundTexture;
        /// <summary>
        /// Colour the current backgroundTexture was made from, compared each draw to decide whether
        /// to rebuild it.
        /// </summary>
        private Color cachedBackgroundColor;
        private bool backgroundTextureReady;
        /// <summary>
        /// Set before each font search and reset to false when no font is found or the attempt
        /// throws, so EnsureStyles can search again. japaneseFontRetryTimer keeps those searches at
        /// least two seconds apart.
        /// </summary>
        private bool japaneseFontSearchAttempted;
        private float japaneseFontRetryTimer;

        /// <summary>
        /// Its field names are the ones a BepInEx configuration manager looks up by name in a
        /// ConfigDescription's tags. This file sets only DispName, Description, CustomDrawer and
        /// Browsable.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public string DispName;
            public string Description;
            public int? Order;
            public bool? IsAdvanced;
            public bool? Browsable;
            public bool? HideDefaultButton;
            public bool? HideSettingName;
            public bool? ReadOnly;
            public Action<ConfigEntryBase> CustomDrawer;
        }

        /// <summary>
        /// A run of text with its own font size. A DisplayLine holds segments that are drawn left
        /// to right on one row.
        /// </summary>
        private sealed class DisplaySegment
        {
            public string Text;
            public int FontSize;

            public DisplaySegment(string text, int fontSize)
            {
                Text = text;
                FontSize = fontSize;
            }
        }

        private sealed class DisplayLine
        {
            public readonly List<DisplaySegment> Segments = new List<DisplaySegment>();

            /// <summary>
            /// A null array gives an empty line; that line is still measured with the minimum
            /// height in GetLineHeight.
            /// </summary>
            public DisplayLine(params DisplaySegment[] segments)
            {
                if (segments != null)
                {
                    Segments.AddRange(segments);
                }
            }
        }

        /// <summary>
        /// Picks the Japanese or English name and description from the game's language at the
        /// moment of binding, in Awake. It ignores the UI Language setting, so changing either
        /// later does not relabel the entries.
        /// </summary>
        private static ConfigurationManagerAttributes MakeAttributes(
            string japaneseName,
            string englishName,
            string japaneseDescription,
            string englishDescription,
            Action<ConfigEntryBase> customDrawer = null)
        {
            bool isJapanese = IsGameLanguageJapanese();

            return new ConfigurationManagerAttributes
            {
                DispName = isJapanese ? japaneseName : englishName,
                Description = isJapanese ? japaneseDescription : englishDescription,
                CustomDrawer = customDrawer
            };
        }

        /// <summary>
        /// The config key doubles as the English display name. DrawLocalizedBool replaces the
        /// default checkbox so its label follows the game language.
        /// </summary>
        private ConfigEntry<bool> BindBool(
            string category,
            string key,
            bool defaultValue,
            string japaneseName,
            string japaneseDescription,
            string englishDescription)
        {
            return Config.Bind(
                category,
                key,
                defaultValue,
                new ConfigDescription(
                    englishDescription,
                    null,
                    MakeAttributes(
                        japaneseName,
                        key,
                        japaneseDescription,
                        englishDescription,
                        DrawLocalizedBool)));
        }

        /// <summary>
        /// Same as BindDirectInt but with a lower bound of 8.
        /// </summary>
        private ConfigEntry<int> BindInt(
            string category,
            string key,
            int defaultValue,
            string japaneseName,
            string japaneseDescription,
            string englishDescription)
        {
            return Config.Bind(
                category,
                key,
                defaultValue,
                new ConfigDescription(
                    englishDescription,
                    new AcceptableValueRange<int>(8, 48),
                    MakeAttributes(
                        japaneseName,
                        key,
                        japaneseDescription,
                        englishDescription)));
        }

        /// <summary>
        /// The AcceptableValueRange makes BepInEx keep the value between 6 and 48, whatever the
        /// file holds.
        /// </summary>
        private ConfigEntry<int> BindDirectInt(
            string category,
            string key,
            int defaultValue,
            string japaneseName,
            string japaneseDescription,
            string englishDescription)
        {
            return Config.Bind(
                category,
                key,
                defaultValue,
                new ConfigDescription(
                    englishDescription,
                    new AcceptableValueRange<int>(6, 48),
                    MakeAttributes(
                        japaneseName,
                        key,
                        japaneseDescription,
                        englishDescription)));
        }

        /// <summary>
        /// Entries in the Position category are hidden from the configuration manager by setting
        /// Browsable to false. No range is attached, so any float is accepted and later clamped to
        /// the screen.
        /// </summary>
        private ConfigEntry<float> BindFloat(
            string category,
            string key,
            float defaultValue,
            string japaneseName,
            string japaneseDescription,
            string englishDescription)
        {
            ConfigurationManagerAttributes attributes =
                MakeAttributes(
                    japaneseName,
                    key,
                    japaneseDescription,
                    englishDescription);

            if (string.Equals(
                    category,
                    "Position",
                    StringComparison.OrdinalIgnoreCase))
            {
                attributes.Browsable = false;
            }

            return Config.Bind(
                category,
                key,
                defaultValue,
                new ConfigDescription(
                    englishDescription,
                    null,
                    attributes));
        }

        private ConfigEntry<Color> BindColor(
            string category,
            string key,
            Color defaultValue,
            string japaneseName,
            string japaneseDescription,
            string englishDescription)
        {
            return Config.Bind(
                category,
                key,
                defaultValue,
                new ConfigDescription(
                    englishDescription,
                    null,
                    MakeAttributes(
                        japaneseName,
                        key,
                        japaneseDescription,
                        englishDescription)));
        }

        /// <summary>
        /// No list of allowed values is attached, so the file can hold any string. The drawer
        /// cycles through GetDropdownValues, and code that reads these settings treats an unknown
        /// value like the default, for example any alignment other than Center or Right as left.
        /// </summary>
        private ConfigEntry<string> BindString(
            string category,
            string key,
            string defaultValue,
            string japaneseName,
            string japaneseDescription,
            string englishDescription)
        {
            return Config.Bind(
                category,
                key,
                defaultValue,
                new ConfigDescription(
                    englishDescription,
                    null,
                    MakeAttributes(
                        japaneseName,
                        key,
                        japaneseDescription,
                        englishDescription,
                        DrawLocalizedDropdown)));
        }

        /// <summary>
        /// Drawn by the configuration manager in place of its own control. If the boxed value
        /// cannot be converted to a bool, nothing is drawn.
        /// </summary>
        private static void DrawLocalizedBool(
            ConfigEntryBase entry)
        {
            if (entry == null)
            {
                return;
            }

            bool currentValue = false;

            try
            {
                currentValue = Convert.ToBoolean(
                    entry.BoxedValue);
            }
            catch
            {
                return;
            }

            string label =
                IsGameLanguageJapanese()
                    ? currentValue ? "有効" : "無効"
                    : currentValue ? "Enabled" : "Disabled";

            bool newValue = GUILayout.Toggle(
                currentValue,
                label,
                GUILayout.ExpandWidth(false));

            // Writes only on an actual toggle, so SettingChanged does not fire on every GUI pass.
            if (newValue != currentValue)
            {
                entry.BoxedValue = newValue;
            }
        }

        /// <summary>
        /// Acts as a button rather than a list: each click stores the next option and wraps at the
        /// end. For Text Alignment set to Right, index 2 becomes (2 + 1) % 3 = 0, giving Left. A
        /// value not in the list counts as index 0, so the click selects the second option.
        /// </summary>
        private static void DrawLocalizedDropdown(
            ConfigEntryBase entry)
        {
            if (entry == null)
            {
                return;
            }

            string currentValue =
                entry.BoxedValue as string ?? string.Empty;

            bool japanese =
                IsGameLanguageJapanese();

            if (GUILayout.Button(
                    GetLocalizedOptionLabel(
                        entry.Definition.Key,
                        currentValue,
                        japanese),
                    GUILayout.ExpandWidth(true)))
            {
                string[] options =
                    GetDropdownValues(
                        entry.Definition.Key);

                if (options.Length == 0)
                {
                    return;
                }

                int currentIndex = 0;

                for (int i = 0; i < options.Length; i++)
                {
                    if (string.Equals(
                            currentValue,
                            options[i],
                            StringComparison.OrdinalIgnoreCase))
                    {
                        currentIndex = i;
                        break;
                    }
                }

                int nextIndex =
                    (currentIndex + 1) %
                    options.Length;

                entry.BoxedValue =
                    options[nextIndex];
            }
        }

        /// <summary>
        /// The case labels must match the keys bound in Awake exactly, since the switch is
        /// case-sensitive. The returned strings are the values stored in the config and compared,
        /// case-insensitively, elsewhere.
        /// </summary>
        private static string[] GetDropdownValues(
            string key)
        {
            switch (key)
            {
                case "UI Language":
                    return new[]
                    {
                        "Auto",
                        "Japanese",
                        "English"
                    };

                case "Text Layout":
                    return new[]
                    {
                        "Stacked",
                        "Single Line"
                    };

                case "Text Alignment":
                    return new[]
                    {
                        "Left",
                        "Center",
                        "Right"
                    };

                case "Single Line Vertical Alignment":
                    return new[]
                    {
                        "Top",
                        "Center",
                        "Bottom"
                    };

                default:
                    return new[] { string.Empty };
            }
        }

        /// <summary>
        /// Translates only what the button shows; the stored value always stays the English option.
        /// Unknown keys and values are shown unchanged.
        /// </summary>
        private static string GetLocalizedOptionLabel(
            string key,
            string value,
            bool japanese)
        {
            if (!japanese)
            {
                return value;
            }

            switch (key)
            {
                case "UI Language":
                    if (string.Equals(
                            value,
                            "Auto",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "自動";
                    }

                    if (string.Equals(
                            value,
                            "Japanese",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "日本語";
                    }

                    if (string.Equals(
                            value,
                            "English",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "英語";
                    }
                    break;

                case "Text Layout":
                    if (string.Equals(
                            value,
                            "Stacked",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "縦表示";
                    }

                    if (string.Equals(
                            value,
                            "Single Line",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "横一列";
                    }
                    break;

                case "Text Alignment":
                    if (string.Equals(
                            value,
                            "Left",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "左寄せ";
                    }

                    if (string.Equals(
                            value,
                            "Center",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "中央寄せ";
                    }

                    if (string.Equals(
                            value,
                            "Right",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "右寄せ";
                    }
                    break;

                case "Single Line Vertical Alignment":
                    if (string.Equals(
                            value,
                            "Top",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "上揃え";
                    }

                    if (string.Equals(
                            value,
                            "Center",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "中央揃え";
                    }

                    if (string.Equals(
                            value,
                            "Bottom",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return "下揃え";
                    }
                    break;
            }

            return value;
        }

        private void Awake()
        {
            // Config keys and categories are what BepInEx writes to the config file, so renaming
            // one starts that setting from its default.
            showDay = BindBool(
                "Display",
                "Show Day",
                true,
                "日数を表示",
                "経過日数を表示します。",
                "Shows the current day.");

            showTime = BindBool(
                "Display",
                "Show Time",
                true,
                "時刻を表示",
                "ゲーム内の時刻を表示します。",
                "Shows the in-game time.");

            showWeather = BindBool(
                "Display",
                "Show Weather",
                true,
                "天気を表示",
                "現在の天気を表示します。",
                "Shows the current weather.");

            showForecast = BindBool(
                "Display",
                "Show Forecast",
                true,
                "天気予報を表示",
                "次の天気と、変わるまでの時間を表示します。",
                "Shows the next weather and the time until it changes.");

            showDeaths = BindBool(
                "Display",
                "Show Deaths",
                true,
                "死亡回数を表示",
                "死亡回数を表示します。",
                "Shows the death count.");

            use24Hour = BindBool(
                "Display",
                "Use 24 Hour Clock",
                true,
                "24時間表示",
                "時刻を24時間表示にします。無効にするとAM/PM表示になります。",
                "Shows the time on a 24-hour clock. When disabled, AM/PM is used.");

            // With Auto, or any value other than Japanese or English, IsJapaneseUI follows the
            // game's language.
            uiLanguage = BindString(
                "Display",
                "UI Language",
                "Auto",
                "表示言語",
                "カレンダーの言語です。自動はゲームの言語に従います。",
                "Language of the calendar. Auto follows the game's language.");

            dayFontSize = BindDirectInt(
                "Font",
                "Day Font Size",
                17,
                "日数の文字サイズ",
                "日数の文字サイズです（6～48）。",
                "Font size of the day (6 to 48).");

            timeFontSize = BindDirectInt(
                "Font",
                "Time Font Size",
                17,
                "時刻の文字サイズ",
                "時刻の文字サイズです（6～48）。",
                "Font size of the time (6 to 48).");

            weatherFontSize = BindDirectInt(
                "Font",
                "Weather Font Size",
                17,
                "天気の文字サイズ",
                "天気の文字サイズです（6～48）。",
                "Font size of the weather (6 to 48).");

            forecastFontSize = BindDirectInt(
                "Font",
                "Forecast Font Size",
                17,
                "天気予報の文字サイズ",
                "天気予報の文字サイズです（6～48）。",
                "Font size of the forecast (6 to 48).");

            deathsFontSize = BindDirectInt(
                "Font",
                "Deaths Font Size",
                17,
                "死亡回数の文字サイズ",
                "死亡回数の文字サイズです（6～48）。",
                "Font size of the death count (6 to 48).");

            fontColor = BindColor(
                "Font",
                "Font Color",
                new Color(1f, 1f, 1f, 1f),
                "文字色",
                "文字の色です。",
                "Colour of the text.");

            outlineColor = BindColor(
                "Font",
                "Outline Color",
                new Color(0f, 0f, 0f, 1f),
                "縁取りの色",
                "文字の縁取りの色です。透明にすると縁取りは描かれません。",
                "Colour of the text outline. A transparent colour draws no outline.");

            showOutline = BindBool(
                "Font",
                "Show Outline",
                true,
                "縁取りを表示",
                "文字を縁取りします。",
                "Draws an outline around the text.");

            boldText = BindBool(
                "Font",
                "Bold Text",
                false,
                "太字",
                "文字を太字にします。",
                "Draws the text in bold.");

            showBackground = BindBool(
                "Background",
                "Show Background",
                true,
                "背景を表示",
                "パネルの背景を表示します。",
                "Draws a background behind the panel.");

            backgroundColor = BindColor(
                "Background",
                "Background Color",
                new Color(0f, 0f, 0f, 0.5f),
                "背景色",
                "背景の色です。",
                "Colour of the background.");

            textLayout = BindString(
                "Layout",
                "Text Layout",
                "Stacked",
                "表示形式",
                "各行を縦に並べるか、横一列に並べるかを選びます。",
                "Stacks the lines or puts them on a single line.");

            textAlignment = BindString(
                "Layout",
                "Text Alignment",
                "Left",
                "文字揃え",
                "パネル内の文字の左右の揃え方です。",
                "Horizontal alignment of the text in the panel.");

            singleLineVerticalAlignment = BindString(
                "Layout",
                "Single Line Vertical Alignment",
                "Top",
                "横一列の縦揃え",
                "横一列表示で、大きさの違う文字の上下の揃え方です。",
                "Vertical alignment of text of different sizes on a single line.");

            // The default of 0 never lasts: the first refresh while the panel is visible replaces
            // both values from the saved or default centre.
            posX = BindFloat(
                "Position",
                "X",
                0f,
                "横位置",
                "パネルの左端の位置です。ドラッグで変わります。",
                "Left edge of the panel in pixels. Set by dragging.");

            posY = BindFloat(
                "Position",
                "Y",
                0f,
                "縦位置",
                "パネルの上端の位置です。ドラッグで変わります。",
                "Top edge of the panel in pixels. Set by dragging.");

            draggable = BindBool(
                "Position",
                "Draggable",
                true,
                "ドラッグで移動",
                "パネルをマウスでドラッグして動かせるようにします。",
                "Lets the panel be moved by dragging it with the mouse.");

            // The panel's centre is kept in its own file beside the config file, as screen
            // fractions, so that it survives a change of resolution.
            positionFilePath = Path.Combine(Paths.ConfigPath, PluginGuid + ".position.txt");

            // Removed again in OnDestroy.
            posX.SettingChanged += OnPositionSettingChanged;
            posY.SettingChanged += OnPositionSettingChanged;
        }

        /// <summary>
        /// Runs every frame but refreshes at most every 0.25 seconds of unscaled time, so it keeps
        /// going when the game's time scale is zero. RefreshText must come first because
        /// ApplyDefaultPosition uses the width and height it measures.
        /// </summary>
        private void Update()
        {
            refreshTimer -= Time.unscaledDeltaTime;
            japaneseFontRetryTimer -= Time.unscaledDeltaTime;

            if (refreshTimer <= 0f)
            {
                refreshTimer = 0.25f;
                RefreshText();
                ApplyDefaultPosition();
            }
        }

        /// <summary>
        /// Turns the saved centre into a top-left corner. On a 1920-pixel-wide screen with a centre
        /// of 0.7 and a panel 200 wide, posX becomes 1344 − 100 = 1244, clamped to 0..1720. It also
        /// runs while the panel is hidden, using the last measured size.
        /// </summary>
        private void ApplyDefaultPosition()
        {
            if (dragging)
            {
                return;
            }

            applyingPositionInternally = true;

            try
            {
                // Returning inside the try still runs the finally block, so the internal flag is
                // always cleared.
                if (cachedWidth <= 0 || Screen.width <= 0 || Screen.height <= 0)
                {
                    return;
                }

                // On the first successful pass the file is read. If it is missing or unreadable,
                // the default centre is written as it stands, without measuring the panel, and the
                // file is not read again.
                if (!positionFileLoaded)
                {
                    positionFileLoaded = LoadSavedPosition();

                    if (!positionFileLoaded)
                    {
                        savedNormalizedX = 0.700f;
                        savedNormalizedY = 0.020f;
                        SavePosition(false);
                        positionFileLoaded = true;
                    }
                }

                float targetCenterX = Screen.width * Mathf.Clamp01(savedNormalizedX);
                float targetCenterY = Screen.height * Mathf.Clamp01(savedNormalizedY);

                // Keeps the whole panel on screen. Mathf.Max with 0 pins the panel at 0 when it is
                // wider or taller than the screen, instead of giving an inverted clamp range.
                posX.Value = Mathf.Clamp(
                    targetCenterX - cachedWidth * 0.5f,
                    0f,
                    Mathf.Max(0f, Screen.width - cachedWidth));

                posY.Value = Mathf.Clamp(
                    targetCenterY - cachedPanelHeight * 0.5f,
                    0f,
                    Mathf.Max(0f, Screen.height - cachedPanelHeight));

                lastObservedPosX = posX.Value;
                lastObservedPosY = posY.Value;

                // Right-edge anchoring in RefreshText starts only once the panel has been placed
                // with a measured width, not with the fallback width used before labelStyle exists.
                defaultPositionInitialized = labelStyle != null;
            }
            finally
            {
                applyingPositionInternally = false;
            }
        }

        /// <summary>
        /// Expects exactly "x,y", two invariant-culture floats. Any other shape, a NaN or an
        /// infinity returns false, and ApplyDefaultPosition then overwrites the file with defaults.
        /// Values outside 0..1 are clamped rather than rejected.
        /// </summary>
        private bool LoadSavedPosition()
        {
            try
            {
                if (string.IsNullOrEmpty(positionFilePath) || !File.Exists(positionFilePath))
                {
                    return false;
                }

                string raw = File.ReadAllText(positionFilePath).Trim();
                // With the invariant culture the decimal mark is a period, so the comma separates
                // the two numbers.
                string[] parts = raw.Split(',');

                if (parts.Length != 2)
                {
                    return false;
                }

                float x;
                float y;

                if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                    !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                {
                    return false;
                }

                if (float.IsNaN(x) || float.IsNaN(y) ||
                    float.IsInfinity(x) || float.IsInfinity(y))
                {
                    return false;
                }

                savedNormalizedX = Mathf.Clamp01(x);
                savedNormalizedY = Mathf.Clamp01(y);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to load saved calendar position: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the panel's centre, measured from posX and posY, to the position file. With
        /// measurePanel false the saved centre is written as it stands, as for the defaults.
        /// </summary>
        private void SavePosition(bool measurePanel = true)
        {
            try
            {
                // Screen sizes of zero are skipped here because the centre is divided by them
                // below.
                if (string.IsNullOrEmpty(positionFilePath) ||
                    Screen.width <= 0 ||
                    Screen.height <= 0)
                {
                    return;
                }

                string dir = Path.GetDirectoryName(positionFilePath);

                if (!string.IsNullOrEmpty(dir))
                {
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(dir);
                }

                if (measurePanel)
                {
                    // For a panel at posX 1244 that is 200 wide on a 1920 screen, the centre is
                    // 1344 and the stored fraction is 0.7.
                    float centerX = posX.Value + cachedWidth * 0.5f;
                    float centerY = posY.Value + cachedPanelHeight * 0.5f;

                    savedNormalizedX = Mathf.Clamp01(centerX / Screen.width);
                    savedNormalizedY = Mathf.Clamp01(centerY / Screen.height);
                }

                // The "R" format writes the float so that parsing it back gives the same value.
                File.WriteAllText(
                    positionFilePath,
                    savedNormalizedX.ToString(
                        "R",
                        CultureInfo.InvariantCulture)
                    + ","
                    + savedNormalizedY.ToString(
                        "R",
                        CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to save calendar position: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves after any change to posX or posY not made by ApplyDefaultPosition: drag steps, the
        /// clamp in OnGUI, right anchoring in RefreshText or an edit through the config.
        /// </summary>
        private void OnPositionSettingChanged(
            object sender,
            EventArgs e)
        {
            if (applyingPositionInternally)
            {
                return;
            }

            SavePosition();
        }

        /// <summary>
        /// Unity calls this several times per frame, once per GUI event, and each call draws from
        /// the cached lines and size of the last refresh.
        /// </summary>
        private void OnGUI()
        {
            if (!ShouldDisplay())
            {
                return;
            }

            // Must come before any measuring. Its first call creates labelStyle, so the next
            // refresh measures the real width instead of the fallback.
            EnsureStyles();

            List<DisplayLine> lines = cachedLines;

            if (lines == null || lines.Count == 0)
            {
                return;
            }

            int panelWidth = cachedWidth;
            int panelHeight = cachedPanelHeight;

            // Pulls the panel back on screen every event, for example after the resolution
            // shrinks. A change here fires SettingChanged and is saved.
            posX.Value = Mathf.Clamp(posX.Value, 0f, Mathf.Max(0f, Screen.width - panelWidth));
            posY.Value = Mathf.Clamp(posY.Value, 0f, Mathf.Max(0f, Screen.height - panelHeight));

            Rect panelRect = new Rect(posX.Value, posY.Value, panelWidth, panelHeight);
            Event current = Event.current;

            if (draggable.Value)
            {
                // A left press inside the panel starts a drag. Use() marks the event as consumed
                // so later GUI code sees it as used.
                if (current.type == EventType.MouseDown && current.button == 0 && panelRect.Contains(current.mousePosition))
                {
                    dragging = true;
                    dragOffset = current.mousePosition - panelRect.position;
                    current.Use();
                }
                else if (current.type == EventType.MouseDrag && current.button == 0 && dragging)
                {
                    // The new corner is the mouse minus the grip offset, clamped to the screen. A
                    // press 30 pixels into the panel keeps the panel's left edge 30 pixels left of
                    // the cursor.
                    Vector2 position = current.mousePosition - dragOffset;
                    position.x = Mathf.Clamp(position.x, 0f, Mathf.Max(0f, Screen.width - panelRect.width));
                    position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, Screen.height - panelRect.height));

                    posX.Value = position.x;
                    posY.Value = position.y;
                    current.Use();
                }
                else if (current.type == EventType.MouseUp && current.button == 0 && dragging)
                {
                    dragging = false;

                    // Both the position file and the BepInEx config file are written when the
                    // button is released.
                    SavePosition();
                    Config.Save();

                    current.Use();
                }
            }

            // Rebuilt so that drawing in this same event uses the position the drag just set.
            panelRect = new Rect(posX.Value, posY.Value, panelWidth, panelHeight);

            if (showBackground.Value)
            {
                EnsureBackgroundTexture();
                backgroundStyle.normal.background = backgroundTexture;
                GUI.Box(panelRect, GUIContent.none, backgroundStyle);
            }

            // Text starts 2 pixels below the panel's top edge.
            float y = panelRect.y + 2f;

            if (string.Equals(textLayout.Value, "Single Line", StringComparison.OrdinalIgnoreCase))
            {
                DrawSingleLine(lines, panelRect, y);
                return;
            }

            // Each stacked row gets its own height from its largest font, so rows of different
            // sizes take different amounts of space.
            for (int i = 0; i < lines.Count; i++)
            {
                float height = GetLineHeight(lines[i]);
                DrawCalendarLine(lines[i], panelRect, y, height);
                y += height;
            }
        }

        /// <summary>
        /// Day and time share the first row, separated by four spaces sized to the larger of their
        /// two fonts and at least 8. A row is left out when its setting is off or its text is
        /// empty, but the deaths row is always added when enabled and shows 0 if the count cannot
        /// be read.
        /// </summary>
        private List<DisplayLine> GetDisplayLines()
        {
            bool japanese = IsJapaneseUI();
            List<DisplayLine> lines = new List<DisplayLine>();
            string leftText = showDay.Value ? (japanese ? EnvMan.instance.GetDay() + "日目" : "Day " + EnvMan.instance.GetDay()) : string.Empty;
            string rightText = showTime.Value ? FormatTime(EnvMan.instance.GetDayFraction()) : string.Empty;

            if (!string.IsNullOrEmpty(leftText) && !string.IsNullOrEmpty(rightText))
            {
                lines.Add(new DisplayLine(
                    new DisplaySegment(leftText, ResolveFontSize(dayFontSize)),
                    new DisplaySegment("    ", Mathf.Max(8, Mathf.Max(ResolveFontSize(dayFontSize), ResolveFontSize(timeFontSize)))),
                    new DisplaySegment(rightText, ResolveFontSize(timeFontSize))));
            }
            else if (!string.IsNullOrEmpty(leftText))
            {
                lines.Add(new DisplayLine(new DisplaySegment(leftText, ResolveFontSize(dayFontSize))));
            }
            else if (!string.IsNullOrEmpty(rightText))
            {
                lines.Add(new DisplayLine(new DisplaySegment(rightText, ResolveFontSize(timeFontSize))));
            }

            if (showWeather.Value)
            {
                string weather = GetCurrentWeather();

                if (!string.IsNullOrEmpty(weather))
                {
                    lines.Add(new DisplayLine(new DisplaySegment(weather, ResolveFontSize(weatherFontSize))));
                }
            }

            // Reads the text RefreshText computed just before this call rather than computing it
            // again.
            if (showForecast.Value && !string.IsNullOrEmpty(cachedForecast))
            {
                lines.Add(new DisplayLine(new DisplaySegment(cachedForecast, ResolveFontSize(forecastFontSize))));
            }

            if (showDeaths.Value)
            {
                lines.Add(
                    new DisplayLine(
                        new DisplaySegment(
                            (japanese ? "死亡: " : "Deaths: ") +
                            GetDeathCount(),
                            ResolveFontSize(deathsFontSize))));
            }

            return lines;
        }

        /// <summary>
        /// A null entry gives the default size of 17; any value is kept within 6 to 48.
        /// </summary>
        private int ResolveFontSize(ConfigEntry<int> specific)
        {
            return Mathf.Clamp(specific != null ? specific.Value : 17, 6, 48);
        }

        /// <summary>
        /// The whole row is aligned as one block, then each segment advances x by its own measured
        /// width.
        /// </summary>
        private void DrawCalendarLine(DisplayLine line, Rect panelRect, float y, float lineHeight)
        {
            float lineWidth = CalculateLineWidth(line);
            float x = GetAlignedX(panelRect, lineWidth);

            for (int i = 0; i < line.Segments.Count; i++)
            {
                DrawSegment(line.Segments[i], ref x, y, lineHeight, false);
            }
        }

        /// <summary>
        /// Flattens every row into one list with a four-space, size-8 separator, the same way
        /// CalculatePanelWidth and GetAllSegments do, so the drawn width and height match what was
        /// measured. All segments share the height of the tallest one.
        /// </summary>
        private void DrawSingleLine(List<DisplayLine> lines, Rect panelRect, float y)
        {
            List<DisplaySegment> expanded = new List<DisplaySegment>();

            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0)
                {
                    expanded.Add(new DisplaySegment("    ", 8));
                }

                expanded.AddRange(lines[i].Segments);
            }

            float width = CalculateSegmentsWidth(expanded);
            float x = GetAlignedX(panelRect, width);
            float lineHeight = GetSegmentsLineHeight(expanded);

            for (int i = 0; i < expanded.Count; i++)
            {
                DrawSegment(expanded[i], ref x, y, lineHeight, true);
            }
        }

        /// <summary>
        /// Sets up both shared styles again for every segment, because measuring and drawing other
        /// segments change them. Spare height is split into top and bottom padding: Top puts it all
        /// below, Center halves it, Bottom puts it all above. Text measuring 19 high in a 33-high
        /// line leaves 14, so Center gives 7 above and 7 below.
        /// </summary>
        private void DrawSegment(
            DisplaySegment segment,
            ref float x,
            float y,
            float lineHeight,
            bool verticalAlign)
        {
            int fontSize = Mathf.Max(8, segment.FontSize);
            // Bold is applied through rich-text tags, so segment text containing tag-like markup
            // is also interpreted.
            GUIContent content = new GUIContent(boldText.Value ? "<b>" + segment.Text + "</b>" : segment.Text);

            labelStyle.fontSize = fontSize;
            labelStyle.wordWrap = false;
            labelStyle.richText = true;
            labelStyle.normal.textColor = fontColor.Value;
            labelStyle.padding = new RectOffset(0, 0, 0, 0);

            float width = labelStyle.CalcSize(content).x;
            float textHeight = Mathf.Max(1f, labelStyle.CalcHeight(content, Mathf.Max(1f, width)));
            float extra = Mathf.Max(0f, lineHeight - textHeight);
            float topPadding = 0f;

            // Stacked rows pass false, so their text always sits at the top of the row with the
            // spare height below.
            if (verticalAlign)
            {
                if (string.Equals(singleLineVerticalAlignment.Value, "Center", StringComparison.OrdinalIgnoreCase))
                {
                    topPadding = extra * 0.5f;
                }
                else if (string.Equals(singleLineVerticalAlignment.Value, "Bottom", StringComparison.OrdinalIgnoreCase))
                {
                    topPadding = extra;
                }
            }

            int top = Mathf.Max(0, Mathf.RoundToInt(topPadding));
            int bottom = Mathf.Max(0, Mathf.RoundToInt(extra - topPadding));

            labelStyle.padding = new RectOffset(0, 0, top, bottom);

            outlineStyle.fontSize = fontSize;
            outlineStyle.wordWrap = false;
            outlineStyle.richText = true;
            outlineStyle.normal.textColor = outlineColor.Value;
            outlineStyle.padding = new RectOffset(0, 0, top, bottom);

            // The label rect is 4 pixels wider than the measured text, but x advances by the
            // measured width only.
            Rect textRect = new Rect(x, y, width + 4f, lineHeight);

            // Four copies in the outline colour, shifted one pixel left, right, up and down, are
            // drawn first so the main text lands on top of them.
            if (showOutline.Value && outlineColor.Value.a > 0f)
            {
                GUI.Label(Offset(textRect, -1f, 0f), content, outlineStyle);
                GUI.Label(Offset(textRect, 1f, 0f), content, outlineStyle);
                GUI.Label(Offset(textRect, 0f, -1f), content, outlineStyle);
                GUI.Label(Offset(textRect, 0f, 1f), content, outlineStyle);
            }

            GUI.Label(textRect, content, labelStyle);
            x += width;
        }

        /// <summary>
        /// Left and Right keep a 2-pixel inset from the panel edge; Center has no inset. Any other
        /// value counts as left.
        /// </summary>
        private float GetAlignedX(Rect panelRect, float contentWidth)
        {
            if (string.Equals(textAlignment.Value, "Center", StringComparison.OrdinalIgnoreCase))
            {
                return panelRect.x + ((panelRect.width - contentWidth) * 0.5f);
            }

            if (string.Equals(textAlignment.Value, "Right", StringComparison.OrdinalIgnoreCase))
            {
                return panelRect.xMax - 2f - contentWidth;
            }

            return panelRect.x + 2f;
        }

        private float CalculateLineWidth(DisplayLine line)
        {
            return CalculateSegmentsWidth(line.Segments);
        }

        /// <summary>
        /// Requires labelStyle to exist and changes its font size as a side effect. Bold tags are
        /// added before measuring so the width matches what DrawSegment draws.
        /// </summary>
        private float CalculateSegmentsWidth(List<DisplaySegment> segments)
        {
            float width = 0f;

            for (int i = 0; i < segments.Count; i++)
            {
                int fontSize = Mathf.Max(8, segments[i].FontSize);
                labelStyle.fontSize = fontSize;
                labelStyle.wordWrap = false;
                labelStyle.richText = true;

                string content = boldText.Value ? "<b>" + segments[i].Text + "</b>" : segments[i].Text;
                width += labelStyle.CalcSize(new GUIContent(content)).x;
            }

            return width;
        }

        /// <summary>
        /// Largest font size in the row, with 8 as the floor, plus 16 pixels. A row with 17-point
        /// text is 33 high.
        /// </summary>
        private float GetLineHeight(DisplayLine line)
        {
            float max = 8f;

            for (int i = 0; i < line.Segments.Count; i++)
            {
                max = Mathf.Max(max, line.Segments[i].FontSize);
            }

            return max + 16f;
        }

        private float GetSegmentsLineHeight(List<DisplaySegment> segments)
        {
            float max = 8f;

            for (int i = 0; i < segments.Count; i++)
            {
                max = Mathf.Max(max, segments[i].FontSize);
            }

            return max + 16f;
        }

        /// <summary>
        /// Before labelStyle exists it returns the 160-pixel fallback. The 4 added pixels cover the
        /// 2-pixel insets on both sides. A widest row of 150.3 gives ceil(154.3) = 155, and the
        /// result is kept between 90 and the screen width.
        /// </summary>
        private int CalculatePanelWidth(List<DisplayLine> lines)
        {
            if (labelStyle == null)
            {
                return (int)defaultRect.width;
            }

            float width = 0f;

            if (string.Equals(textLayout.Value, "Single Line", StringComparison.OrdinalIgnoreCase))
            {
                List<DisplaySegment> expanded = new List<DisplaySegment>();

                for (int i = 0; i < lines.Count; i++)
                {
                    if (i > 0)
                    {
                        expanded.Add(new DisplaySegment("    ", 8));
                    }

                    expanded.AddRange(lines[i].Segments);
                }

                width = CalculateSegmentsWidth(expanded);
            }
            else
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    width = Mathf.Max(width, CalculateLineWidth(lines[i]));
                }
            }

            return Mathf.Clamp(
                Mathf.CeilToInt(width + 4f),
                90,
                Mathf.Max(90, Screen.width));
        }

        /// <summary>
        /// Stacked: 4 pixels plus each row's height, at least 20; three rows at size 17 give 4 + 3
        /// × 33 = 103. Single line: 4 plus the tallest segment's line height, at least 24.
        /// </summary>
        private int CalculatePanelHeight(List<DisplayLine> lines)
        {
            if (string.Equals(textLayout.Value, "Single Line", StringComparison.OrdinalIgnoreCase))
            {
                return Mathf.Max(24, Mathf.CeilToInt(4f + GetSegmentsLineHeight(GetAllSegments(lines))));
            }

            float height = 4f;

            for (int i = 0; i < lines.Count; i++)
            {
                height += GetLineHeight(lines[i]);
            }

            return Mathf.Max(20, Mathf.CeilToInt(height));
        }

        /// <summary>
        /// Produces the same flattened list that DrawSingleLine and CalculatePanelWidth build, with
        /// a size-8 separator between rows.
        /// </summary>
        private List<DisplaySegment> GetAllSegments(
            List<DisplayLine> lines)
        {
            var expanded = new List<DisplaySegment>();

            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0)
                {
                    expanded.Add(new DisplaySegment("    ", 8));
                }

                expanded.AddRange(lines[i].Segments);
            }

            return expanded;
        }

        /// <summary>
        /// Rect is a struct, so this shifts a copy and leaves the caller's rect unchanged.
        /// </summary>
        private static Rect Offset(Rect rect, float x, float y)
        {
            rect.x += x;
            rect.y += y;
            return rect;
        }

        /// <summary>
        /// A one-pixel texture stretched by the box style. HideAndDontSave keeps Unity from saving
        /// or unloading it on its own, so it has to be destroyed explicitly, as
        /// EnsureBackgroundTexture and OnDestroy do.
        /// </summary>
        private static Texture2D MakeTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// GUI.skin is only usable inside OnGUI, which is why the styles are created here. Padding
        /// and margins are reset on every call because DrawSegment leaves its last padding on the
        /// styles.
        /// </summary>
        private void EnsureStyles()
        {
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label);
            }

            if (outlineStyle == null)
            {
                outlineStyle = new GUIStyle(GUI.skin.label);
            }

            if (backgroundStyle == null)
            {
                backgroundStyle = new GUIStyle(GUI.skin.box);
            }

            labelStyle.padding = new RectOffset(0, 0, 0, 0);
            labelStyle.margin = new RectOffset(0, 0, 0, 0);
            outlineStyle.padding = new RectOffset(0, 0, 0, 0);
            outlineStyle.margin = new RectOffset(0, 0, 0, 0);

            // Searches only for the Japanese UI. After a failure the flag is cleared and the timer
            // holds the next attempt back for two seconds; after a success the flag stays set and
            // no further searches run.
            if (IsJapaneseUI() && japaneseFontRetryTimer <= 0f && !japaneseFontSearchAttempted)
            {
                japaneseFontRetryTimer = 2f;
                japaneseFontSearchAttempted = true;
                TryApplyJapaneseFont(labelStyle, outlineStyle);
            }
        }

        /// <summary>
        /// Builds a new texture only when none exists or the configured colour has changed,
        /// destroying the old one first.
        /// </summary>
        private void EnsureBackgroundTexture()
        {
            Color current = backgroundColor.Value;

            if (backgroundTextureReady && backgroundTexture != null && cachedBackgroundColor == current)
            {
                return;
            }

            if (backgroundTexture != null)
            {
                UnityEngine.Object.Destroy(backgroundTexture);
            }

            backgroundTexture = MakeTexture(current);
            cachedBackgroundColor = current;
            backgroundTextureReady = true;
        }

        private void TryApplyJapaneseFont(GUIStyle primary, GUIStyle outline)
        {
            try
            {
                // GUIStyle.font is set through reflection; if it cannot be found or written, the
                // attempt ends without clearing the flag, so it is not retried.
                PropertyInfo fontProperty = typeof(GUIStyle).GetProperty("font", BindingFlags.Public | BindingFlags.Instance);

                if (fontProperty == null || !fontProperty.CanWrite)
                {
                    return;
                }

                object japaneseFont = FindJapaneseFontObject();

                if (japaneseFont == null)
                {
                    japaneseFontSearchAttempted = false;
                    return;
                }

                fontProperty.SetValue(primary, japaneseFont, null);
                fontProperty.SetValue(outline, japaneseFont, null);
            }
            catch
            {
                japaneseFontSearchAttempted = false;
            }
        }

        /// <summary>
        /// Scans every object Unity has loaded, keeping those whose type is named Font. The first
        /// name containing a Noto Sans or Noto Serif spelling wins at once; otherwise the first
        /// name containing "Japanese" or "JP", in any case, is returned. With no match, or if the
        /// scan throws, it returns null.
        /// </summary>
        private static object FindJapaneseFontObject()
        {
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll<UnityEngine.Object>();
                object fallback = null;

                for (int i = 0; i < all.Length; i++)
                {
                    UnityEngine.Object item = all[i];

                    if (item == null || item.GetType().Name != "Font")
                    {
                        continue;
                    }

                    string name = item.name ?? string.Empty;

                    if (name.IndexOf("NotoSans", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Noto Sans", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("NotoSerif", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Noto Serif", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return item;
                    }

                    if (fallback == null &&
                        (name.IndexOf("Japanese", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("JP", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        fallback = item;
                    }
                }

                return fallback;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Detaches the position handlers and frees the texture, which Unity would not release on
        /// its own.
        /// </summary>
        private void OnDestroy()
        {
            if (posX != null)
            {
                posX.SettingChanged -= OnPositionSettingChanged;
            }

            if (posY != null)
            {
                posY.SettingChanged -= OnPositionSettingChanged;
            }

            if (backgroundTexture != null)
            {
                UnityEngine.Object.Destroy(backgroundTexture);
            }
        }

        /// <summary>
        /// The panel needs both the environment manager and a local player; without them OnGUI
        /// draws nothing and RefreshText keeps the previous cache.
        /// </summary>
        private bool ShouldDisplay()
        {
            return EnvMan.instance != null && Player.m_localPlayer != null;
        }

        /// <summary>
        /// With Right alignment the panel's right edge is kept in place as its width changes. At
        /// posX 1700 and width 200 the edge is 1900; if the width becomes 220, posX moves to 1680.
        /// That change fires SettingChanged, so the new centre is saved and ApplyDefaultPosition
        /// reads it back right after.
        /// </summary>
        private void RefreshText()
        {
            if (!ShouldDisplay())
            {
                return;
            }

            float previousWidth = cachedWidth;
            float previousRight = posX.Value + previousWidth;
            bool shouldAnchorRight =
                previousWidth > 0f &&
                string.Equals(
                    textAlignment.Value,
                    "Right",
                    StringComparison.OrdinalIgnoreCase) &&
                defaultPositionInitialized;

            bool japanese = IsJapaneseUI();

            // Must run before GetDisplayLines, which reads cachedForecast.
            cachedForecast = showForecast.Value ? GetForecastText(japanese) : string.Empty;
            cachedText = string.Empty;
            cachedLines = GetDisplayLines();
            cachedWidth = CalculatePanelWidth(cachedLines);
            cachedPanelHeight = CalculatePanelHeight(cachedLines);

            if (shouldAnchorRight)
            {
                posX.Value = Mathf.Clamp(
                    previousRight - cachedWidth,
                    0f,
                    Mathf.Max(0f, Screen.width - cachedWidth));
            }
        }

        /// <summary>
        /// An explicit Japanese or English setting wins; anything else follows the game's language.
        /// </summary>
        private bool IsJapaneseUI()
        {
            if (uiLanguage != null)
            {
                if (string.Equals(uiLanguage.Value, "Japanese", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (string.Equals(uiLanguage.Value, "English", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return IsGameLanguageJapanese();
        }

        /// <summary>
        /// Looks in every loaded assembly for a type named Localization with a static instance and
        /// a GetSelectedLanguage method; the first non-empty language string decides. If none is
        /// found or reflection throws, it falls back to the system language or a "language"
        /// PlayerPrefs entry equal to Japanese.
        /// </summary>
        private static bool IsGameLanguageJapanese()
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

                for (int i = 0; i < assemblies.Length; i++)
                {
                    Type localizationType = assemblies[i].GetType("Localization");

                    if (localizationType == null)
                    {
                        continue;
                    }

                    PropertyInfo instanceProperty = localizationType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                    object instance = instanceProperty != null ? instanceProperty.GetValue(null, null) : null;

                    if (instance == null)
                    {
                        continue;
                    }

                    MethodInfo selectedLanguage = localizationType.GetMethod("GetSelectedLanguage", BindingFlags.Public | BindingFlags.Instance);

                    if (selectedLanguage == null)
                    {
                        continue;
                    }

                    string language = selectedLanguage.Invoke(instance, null) as string;

                    if (!string.IsNullOrEmpty(language))
                    {
                        return language.IndexOf("Japanese", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               language.IndexOf("日本", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
            }
            catch
            {
            }

            return Application.systemLanguage == SystemLanguage.Japanese ||
                   string.Equals(PlayerPrefs.GetString("language", "English"), "Japanese", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The day fraction is wrapped into 0..1 and turned into minutes of a 1440-minute day.
        /// 0.5625 gives 810 minutes, 13:30; on the 12-hour clock that is 1:30 PM, or PM1:30 for the
        /// Japanese UI. Hour 0 shows as 12 AM.
        /// </summary>
        private string FormatTime(float dayFraction)
        {
            int totalMinutes = Mathf.FloorToInt(Mathf.Repeat(dayFraction, 1f) * 1440f);
            int hour = totalMinutes / 60;
            int minute = totalMinutes % 60;

            if (use24Hour.Value)
            {
                return string.Format("{0:00}:{1:00}", hour, minute);
            }

            int displayHour = hour % 12;

            if (displayHour == 0)
            {
                displayHour = 12;
            }

            bool japaneseFormat = IsJapaneseUI();

            string suffix = hour < 12 ? "AM" : "PM";

            if (japaneseFormat)
            {
                return string.Format(
                    "{0}{1}:{2:00}",
                    suffix,
                    displayHour,
                    minute);
            }

            return string.Format(
                "{0}:{1:00} {2}",
                displayHour,
                minute,
                suffix);
        }

        /// <summary>
        /// Returns the environment's internal name as stored, untranslated, or an empty string if
        /// anything fails.
        /// </summary>
        private string GetCurrentWeather()
        {
            try
            {
                EnvSetup environment = EnvMan.instance.GetCurrentEnvironment();

                return environment != null ? (environment.m_name ?? string.Empty) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Splits elapsed time into fixed-length environment periods and looks up to 12 periods
        /// ahead for the first one whose picked environment differs from the current one. With a
        /// 1800 s day and 666 s periods, day 3 at fraction 0.5 is 6300 s, in period 9; if period 10
        /// differs, it starts at 6660 s, 360 s away, which is 0.2 of a day and shows as "04:48".
        /// </summary>
        private string GetForecastText(bool japanese)
        {
            try
            {
                EnvMan envMan = EnvMan.instance;

                if (envMan == null || Player.m_localPlayer == null)
                {
                    return string.Empty;
                }

                EnvSetup currentEnvironment = envMan.GetCurrentEnvironment();

                if (currentEnvironment == null)
                {
                    return string.Empty;
                }

                float dayLengthSec = GetFloatField(envMan, "m_dayLengthSec");
                float environmentDuration = GetFloatField(envMan, "m_environmentDuration");

                // A missing or zero field reads as 0 from GetFloatField, and the forecast is then
                // left out rather than divided by zero.
                if (dayLengthSec <= 0f || environmentDuration <= 0f)
                {
                    return string.Empty;
                }

                double elapsedSec = (double)envMan.GetDay() * dayLengthSec + (envMan.GetDayFraction() * dayLengthSec);
                long currentPeriod = (long)Math.Floor(elapsedSec / environmentDuration);
                double currentChangeSec = (currentPeriod + 1L) * environmentDuration;

                string currentName = currentEnvironment.m_name ?? string.Empty;
                EnvSetup nextEnvironment = null;
                double transitionSec = currentChangeSec;

                for (int offset = 1; offset <= 12; offset++)
                {
                    long period = currentPeriod + offset;
                    EnvSetup candidate = SelectEnvironmentForPeriod(envMan, period);

                    if (candidate == null ||
                        string.Equals(candidate.m_name, currentName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    nextEnvironment = candidate;
                    // The change time is the start of the first differing period, not just the
                    // next boundary.
                    transitionSec = (double)period * environmentDuration;
                    break;
                }

                // No different environment within 12 periods gives an empty string, which removes
                // the forecast row.
                if (nextEnvironment == null || string.IsNullOrEmpty(nextEnvironment.m_name))
                {
                    return string.Empty;
                }

                double remainingSec = Math.Max(0d, transitionSec - elapsedSec);
                return "→ " + nextEnvironment.m_name + "    "
                    + FormatDuration((float)(remainingSec / dayLengthSec));
            }
            catch (Exception ex)
            {
                // A failure is logged only when it falls on a frame whose number is a multiple of
                // 300, so most failures go unlogged.
                if (Time.frameCount % 300 == 0)
                {
                    Logger.LogWarning("Weather forecast unavailable: " + ex.Message);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Reads a public or non-public instance field by name. A null instance, a missing field or
        /// a null value gives 0; a non-numeric value makes Convert.ToSingle throw to the caller.
        /// </summary>
        private static float GetFloatField(object instance, string fieldName)
        {
            if (instance == null)
            {
                return 0f;
            }

            FieldInfo field = instance.GetType().GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (field == null)
            {
                return 0f;
            }

            object value = field.GetValue(instance);
            return value != null ? Convert.ToSingle(value) : 0f;
        }

        /// <summary>
        /// Uses the biome the local player is in now for every future period. It finds that biome's
        /// entry in m_biomes, collects environments with a weight above 0, seeds Unity's random
        /// generator with the period number and makes a weighted pick. With weights 2, 1 and 1 the
        /// total is 4; a roll of 2.5 passes 2 and lands at 3, picking the second.
        /// </summary>
        private static EnvSetup SelectEnvironmentForPeriod(
            EnvMan envMan,
            long period)
        {
            try
            {
                Heightmap.Biome biome =
                    Player.m_localPlayer.GetCurrentBiome();

                FieldInfo biomesField =
                    typeof(EnvMan).GetField(
                        "m_biomes",
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic);

                if (biomesField == null)
                {
                    return null;
                }

                System.Collections.IEnumerable biomes =
                    biomesField.GetValue(envMan) as
                    System.Collections.IEnumerable;

                if (biomes == null)
                {
                    return null;
                }

                object selectedBiome = null;

                foreach (object item in biomes)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    FieldInfo biomeField = item.GetType().GetField(
                        "m_biome",
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic);

                    if (biomeField == null)
                    {
                        continue;
                    }

                    object value = biomeField.GetValue(item);

                    if (value != null && value.Equals(biome))
                    {
                        selectedBiome = item;
                        break;
                    }
                }

                if (selectedBiome == null)
                {
                    return null;
                }

                FieldInfo environmentsField = selectedBiome.GetType().GetField(
                    "m_environments",
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic);

                if (environmentsField == null)
                {
                    return null;
                }

                System.Collections.IEnumerable environments =
                    environmentsField.GetValue(selectedBiome) as
                    System.Collections.IEnumerable;

                if (environments == null)
                {
                    return null;
                }

                var candidates = new List<EnvSetup>();
                var weights = new List<float>();

                foreach (object item in environments)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    Type itemType = item.GetType();

                    FieldInfo environmentField = itemType.GetField(
                        "m_env",
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic);

                    FieldInfo weightField = itemType.GetField(
                        "m_weight",
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic);

                    if (environmentField == null || weightField == null)
                    {
                        continue;
                    }

                    EnvSetup env =
                        environmentField.GetValue(item) as EnvSetup;

                    if (env == null)
                    {
                        continue;
                    }

                    float weight = Convert.ToSingle(
                        weightField.GetValue(item));

                    if (weight <= 0f)
                    {
                        continue;
                    }

                    candidates.Add(env);
                    weights.Add(weight);
                }

                if (candidates.Count == 0)
                {
                    return null;
                }

                // The generator's state is saved and restored in the finally block, so reseeding
                // here leaves later random numbers elsewhere unaffected.
                UnityEngine.Random.State saved =
                    UnityEngine.Random.state;

                try
                {
                    UnityEngine.Random.InitState((int)period);

                    float total = 0f;

                    for (int i = 0; i < weights.Count; i++)
                    {
                        total += weights[i];
                    }

                    float roll =
                        UnityEngine.Random.Range(0f, total);

                    float cumulative = 0f;

                    for (int i = 0; i < candidates.Count; i++)
                    {
                        cumulative += weights[i];

                        if (roll <= cumulative)
                        {
                            return candidates[i];
                        }
                    }

                    // Reached only if rounding leaves the roll above the last running total; it
                    // then picks the last candidate.
                    return candidates[candidates.Count - 1];
                }
                finally
                {
                    UnityEngine.Random.state = saved;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a fraction of a day into in-game minutes, rounded and never below 1, so 0.0003
        /// of a day shows as "00:01". Both branches give the same HH:MM form; hours above 99 show
        /// more digits.
        /// </summary>
        private string FormatDuration(float dayFraction)
        {
            int totalMinutes = Mathf.Max(1, Mathf.RoundToInt(dayFraction * 1440f));
            int hours = totalMinutes / 60;
            int minutes = totalMinutes % 60;

            if (hours > 0)
            {
                return string.Format("{0:00}:{1:00}", hours, minutes);
            }

            return string.Format("00:{0:00}", minutes);
        }

        /// <summary>
        /// Follows the profile's m_playerStats through reflection; if that is an array, its first
        /// element is used. It then searches the m_stats dictionary for a key whose text is
        /// "Deaths" in any case, which also matches enum keys by name, and rounds the value. Any
        /// missing step returns 0.
        /// </summary>
        private int GetDeathCount()
        {
            try
            {
                if (Game.instance == null)
                {
                    return 0;
                }

                PlayerProfile profile = Game.instance.GetPlayerProfile();

                if (profile == null)
                {
                    return 0;
                }

                FieldInfo statsField = typeof(PlayerProfile).GetField("m_playerStats", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (statsField == null)
                {
                    return 0;
                }

                object stats = statsField.GetValue(profile);

                if (stats == null)
                {
                    return 0;
                }

                Array statsArray = stats as Array;

                if (statsArray != null)
                {
                    if (statsArray.Length == 0)
                    {
                        return 0;
                    }

                    stats = statsArray.GetValue(0);

                    if (stats == null)
                    {
                        return 0;
                    }
                }

                FieldInfo statsTableField = stats.GetType().GetField("m_stats", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (statsTableField == null)
                {
                    return 0;
                }

                object table = statsTableField.GetValue(stats);
                System.Collections.IDictionary dictionary = table as System.Collections.IDictionary;

                if (dictionary != null)
                {
                    foreach (System.Collections.DictionaryEntry entry in dictionary)
                    {
                        if (entry.Key != null && string.Equals(entry.Key.ToString(), "Deaths", StringComparison.OrdinalIgnoreCase))
                        {
                            return Mathf.RoundToInt(Convert.ToSingle(entry.Value));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Time.frameCount % 300 == 0)
                {
                    Logger.LogWarning("Could not read death count: " + ex.Message);
                }
            }

            return 0;
        }
    }
}
