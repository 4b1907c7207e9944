// Example host: does the part of BepInEx's loader, the engine loop, the game and the settings
// window, with the stand-ins of stubs/, and prints what the plug-in drew.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriMex.Example
{
    public static class Program
    {
        /// <summary>
        /// These options take the next argument as their value; "menu" and "settings" are flags,
        /// and any other argument stops Run with exit code 2.
        /// </summary>
        private static readonly string[] ValueOptions =
        {
            "config", "screen", "day", "time", "weather", "weathers", "deaths", "language", "font", "frames", "drag", "click"
        };

        public static int Main(string[] args)
        {
            return Run(args, Console.Out);
        }

        public static int Run(string[] args, TextWriter output)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();

            for (int i = 0; i < args.Length; i++)
            {
                // An argument without "--" gets a null name, which matches no option and is
                // reported as unknown. A value option given last, such as "--day" alone, has no
                // value and is reported the same way.
                string name = args[i].StartsWith("--") ? args[i].Substring(2) : null;

                if (ValueOptions.Contains(name) && i + 1 < args.Length)
                {
                    // The ++i consumes the value so the loop does not read it as an option; a
                    // repeated option keeps its last value.
                    options[name] = args[++i];
                }
                else if (name == "menu" || name == "settings")
                {
                    options[name] = string.Empty;
                }
                else
                {
                    output.WriteLine("Unknown or incomplete option: " + args[i]);
                    return 2;
                }
            }

            // get gives the option's text or the fallback. Numbers below are parsed in the
            // invariant culture, and a malformed one throws instead of returning an exit code.
            Func<string, string, string> get = (key, fallback) => options.ContainsKey(key) ? options[key] : fallback;

            // This must be set before the plug-in is constructed, because BaseUnityPlugin's
            // constructor builds the config file path from Paths.ConfigPath.
            Paths.ConfigPath = Path.GetFullPath(get("config", Path.Combine("BepInEx", "config")));
            // "1280x720" gives width 1280 and height 720; a value without 'x' has no second part,
            // so screen[1] throws.
            string[] screen = get("screen", "1920x1080").Split('x');
            Screen.width = int.Parse(screen[0], CultureInfo.InvariantCulture);
            Screen.height = int.Parse(screen[1], CultureInfo.InvariantCulture);
            // Every frame advances a quarter second of unscaled time, so the default 3 frames
            // cover 0.75 s.
            Time.unscaledDeltaTime = 0.25f;
            // RunFrame raises the count before Update, so the first Update sees 1.
            Time.frameCount = 0;
            // With --menu the game singletons are left null.
            SetUpGame(options.ContainsKey("menu"), get);
            Localization.instance = options.ContainsKey("language")
                ? new Localization { m_selectedLanguage = options["language"] }
                : null;
            // The font is only created, never handed to the plug-in, and it is destroyed at the
            // end.
            Font font = options.ContainsKey("font") ? new Font(options["font"]) : null;

            // The loader creates the plug-in and the engine calls Awake once.
            BelriMexPlugin plugin = new BelriMexPlugin();
            // Awake runs before the click lookup, which searches plugin.Config and so finds only
            // settings bound by then.
            plugin.SendMessage("Awake");

            if (options.ContainsKey("click"))
            {
                // Matches by key alone across all sections, and the first match wins. When nothing
                // matches, FirstOrDefault gives a default pair whose Value is null.
                ConfigEntryBase entry = plugin.Config.FirstOrDefault(pair => pair.Key.Key == options["click"]).Value;

                if (entry == null)
                {
                    output.WriteLine("No setting named " + options["click"]);
                    return 2;
                }

                // A left-button release reaches the row's CustomDrawer before any frame runs, so
                // its toggle or button is clicked once; a setting without a drawer is only read.
                ShowInSettingsWindow(entry, new UnityEngine.Event { type = EventType.MouseUp, button = 0 });
                output.WriteLine(entry.Definition.Key + " = " + Format(entry.BoxedValue));
            }

            // The default is 3 frames; zero or a negative count runs none.
            int frames = int.Parse(get("frames", "3"), CultureInfo.InvariantCulture);

            for (int i = 0; i < frames; i++)
            {
                RunFrame(plugin);
            }

            if (options.ContainsKey("drag"))
            {
                // "10,20:110,60" gives (10,20) and (110,60): the press is at the first point, and
                // the drag and release are at the second. With fewer than two points, points[1]
                // throws.
                Vector2[] points = options["drag"].Split(':').Select(ParsePoint).ToArray();
                SendGuiEvent(plugin, EventType.MouseDown, points[0]);
                SendGuiEvent(plugin, EventType.MouseDrag, points[1]);
                SendGuiEvent(plugin, EventType.MouseUp, points[1]);
                // The drag's events draw into GUI.Drawn too, but this frame clears it, so only its
                // repaint is printed.
                RunFrame(plugin);
            }

            // Normally GUI.Drawn holds only the last repaint. With zero frames and no drag, it
            // still holds what a --click drawer drew.
            foreach (DrawnControl control in GUI.Drawn.ToList())
            {
                output.WriteLine(control);
            }

            // This runs after the controls are printed, because drawing a row clears GUI.Drawn.
            if (options.ContainsKey("settings"))
            {
                PrintSettingsWindow(plugin.Config, output);
            }

            // Reads the plug-in's private field by reflection. If the field is absent, GetField
            // returns null and this line throws.
            string positionFile = (string)typeof(BelriMexPlugin)
                .GetField("positionFilePath", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(plugin);
            output.WriteLine("Position file: " + positionFile);
            output.WriteLine("  " + (File.Exists(positionFile) ? File.ReadAllText(positionFile) : "(none)"));
            output.WriteLine("Config file: " + plugin.Config.ConfigFilePath);

            // At the end the engine calls OnDestroy and drops the plug-in and what the host loaded.
            plugin.SendMessage("OnDestroy");
            UnityEngine.Object.Destroy(plugin);

            if (font != null)
            {
                UnityEngine.Object.Destroy(font);
            }

            // Textures that were created and never destroyed are still in that list and are
            // counted here.
            output.WriteLine("OnDestroy: textures left " + Resources.FindObjectsOfTypeAll<Texture2D>().Length);
            return 0;
        }

        /// <summary>
        /// Clears the singletons first so that nothing is kept from an earlier Run; with menu set
        /// they stay null.
        /// </summary>
        private static void SetUpGame(bool menu, Func<string, string, string> get)
        {
            EnvMan.instance = null;
            Player.m_localPlayer = null;
            Game.instance = null;

            if (menu)
            {
                return;
            }

            BiomeEnvironments biome = new BiomeEnvironments { m_biome = Heightmap.Biome.Meadows };

            // "Clear:3,Rain:1" gives two Meadows environments weighted 3 and 1. An entry without
            // ':' throws on parts[1].
            foreach (string weather in get("weathers", "Clear:1").Split(','))
            {
                string[] parts = weather.Split(':');
                biome.m_environments.Add(new EnvironmentWeight
                {
                    m_env = new EnvSetup { m_name = parts[0] },
                    m_weight = float.Parse(parts[1], CultureInfo.InvariantCulture)
                });
            }

            // Defaults to day 1 at day fraction 0.25 with Clear as the current weather.
            EnvMan.instance = new EnvMan
            {
                m_day = int.Parse(get("day", "1"), CultureInfo.InvariantCulture),
                m_dayFraction = float.Parse(get("time", "0.25"), CultureInfo.InvariantCulture),
                m_currentEnvironment = new EnvSetup { m_name = get("weather", "Clear") }
            };
            EnvMan.instance.m_biomes.Add(biome);
            // The player stands in Meadows, the only biome given environments above.
            Player.m_localPlayer = new Player { m_biome = Heightmap.Biome.Meadows };
            Game.instance = new Game();
            Game.instance.GetPlayerProfile().m_playerStats.m_stats[PlayerStatType.Deaths] =
                float.Parse(get("deaths", "0"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One frame: Update, then a repaint pass of OnGUI, whose drawing replaces the last frame's.
        /// </summary>
        private static void RunFrame(BelriMexPlugin plugin)
        {
            // The count rises before Update, so the first frame's Update sees 1.
            Time.frameCount++;
            plugin.SendMessage("Update");
            // Clearing before OnGUI keeps only this frame's drawing.
            GUI.Drawn.Clear();
            UnityEngine.Event.current = new UnityEngine.Event { type = EventType.Repaint };
            plugin.SendMessage("OnGUI");
        }

        private static void SendGuiEvent(BelriMexPlugin plugin, EventType type, Vector2 mousePosition)
        {
            // Each event replaces Event.current and uses the left button.
            UnityEngine.Event.current = new UnityEngine.Event { type = type, button = 0, mousePosition = mousePosition };
            plugin.SendMessage("OnGUI");
        }

        private static Vector2 ParsePoint(string text)
        {
            string[] parts = text.Split(',');
            return new Vector2(
                float.Parse(parts[0], CultureInfo.InvariantCulture),
                float.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Lists each setting as the configuration manager does, by the fields of the
        /// ConfigurationManagerAttributes in its tags, hiding those that are not browsable.
        /// </summary>
        private static void PrintSettingsWindow(ConfigFile config, TextWriter output)
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
            {
                // Only an explicit false hides a row. A setting without attributes, or with a null
                // Browsable, is listed.
                if (Equals(Attribute(pair.Value, "Browsable"), false))
                {
                    continue;
                }

                output.WriteLine(
                    "[" + pair.Key.Section + "] " + pair.Key.Key +
                    " | " + Attribute(pair.Value, "DispName") +
                    " | " + Attribute(pair.Value, "Description") +
                    " | " + ShowInSettingsWindow(pair.Value, new UnityEngine.Event { type = EventType.Repaint }));
            }
        }

        /// <summary>
        /// Draws one setting's row with the given event: its CustomDrawer's control, or its value
        /// where it has no drawer. Returns what the row shows.
        /// </summary>
        private static string ShowInSettingsWindow(ConfigEntryBase entry, UnityEngine.Event guiEvent)
        {
            // The as-cast gives null for a missing drawer or a delegate of any other type, and
            // either falls back to the value.
            Action<ConfigEntryBase> drawer = Attribute(entry, "CustomDrawer") as Action<ConfigEntryBase>;

            if (drawer == null)
            {
                return Format(entry.BoxedValue);
            }

            // This clears whatever the last frame drew.
            GUI.Drawn.Clear();
            UnityEngine.Event.current = guiEvent;
            drawer(entry);
            // A drawer that records a Toggle with text "On" gives "Toggle On".
            return string.Join(" ", GUI.Drawn.Select(control => control.Kind + " " + control.Text));
        }

        /// <summary>
        /// Reads a field of the ConfigurationManagerAttributes in the setting's tags, if any.
        /// </summary>
        private static object Attribute(ConfigEntryBase entry, string field)
        {
            // Matches on the type name alone, so any class of that name qualifies; null tags are
            // skipped.
            object attributes = entry.Description.Tags
                .FirstOrDefault(tag => tag != null && tag.GetType().Name == "ConfigurationManagerAttributes");
            // A missing tag or field gives null.
            FieldInfo info = attributes?.GetType().GetField(field);
            return info?.GetValue(attributes);
        }

        private static string Format(object value)
        {
            // Uses the invariant culture: 0.5 gives "0.5" and true gives "True".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
