/*
 * Runs the plug-in end to end through the example host's Program.Run, then checks what the last
 * frame drew in GUI.Drawn, the saved config file and the saved position file. xUnit builds a new
 * instance for every test, so each test gets its own empty temp folder for both files, and Dispose
 * removes that folder afterwards. Parallel runs are turned off because GUI.Drawn,
 * UnityEngine.Random and Paths.ConfigPath are static and shared by every test. Most tests call Run
 * several times, changing the config between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelriMex;
using BelriMex.Example;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelriMex.Tests
{
    /// <summary>
    /// Each test runs the plug-in through the example host, as a user would, and reads what the
    /// last frame drew.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The main text is drawn in this colour by default. Outline copies use another colour, so
        /// filtering on White keeps only the real lines.
        /// </summary>
        private static readonly Color White = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Created when the test class is constructed, which happens once per test. Dispose deletes
        /// it with everything inside.
        /// </summary>
        private readonly string configDir = Directory.CreateTempSubdirectory("belrimex").FullName;

        /// <summary>
        /// The plug-in names its config file after PluginGuid in the chosen config folder.
        /// </summary>
        private string ConfigFile => Path.Combine(configDir, BelriMexPlugin.PluginGuid + ".cfg");

        /// <summary>
        /// The panel's position is kept in a separate text file next to the config, as "x,y" screen
        /// fractions.
        /// </summary>
        private string PositionFile => Path.Combine(configDir, BelriMexPlugin.PluginGuid + ".position.txt");

        public void Dispose()
        {
            Directory.Delete(configDir, true);
        }

        /// <summary>
        /// Adds "--config" in front of the arguments so the host writes into the temp folder. It
        /// fails the test unless the exit code is 0, then returns what the host printed, such as
        /// settings-window rows or shutdown messages.
        /// </summary>
        private string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            Assert.Equal(0, Program.Run(new[] { "--config", configDir }.Concat(args).ToArray(), output));
            return output.ToString();
        }

        /// <summary>
        /// Replaces the whole file. Any setting left out goes back to its default on the next Run,
        /// and the plug-in writes it back into the file.
        /// </summary>
        private void WriteConfig(params string[] lines)
        {
            File.WriteAllLines(ConfigFile, lines);
        }

        /// <summary>
        /// Colour is matched exactly, so one colour picks either the text labels or their outline
        /// copies.
        /// </summary>
        private static List<DrawnControl> Labels(Color color)
        {
            return GUI.Drawn.Where(c => c.Kind == "Label" && c.Color == color).ToList();
        }

        /// <summary>
        /// Returns the text of each main line in draw order, leaving out outline copies.
        /// </summary>
        private static List<string> Texts()
        {
            return Labels(White).Select(c => c.Text).ToList();
        }

        /// <summary>
        /// Single throws when no box or more than one box was drawn, so only call this when a
        /// background is expected.
        /// </summary>
        private static Rect Box()
        {
            return GUI.Drawn.Single(c => c.Kind == "Box").Rect;
        }

        [Fact]
        public void Start_WritesEveryDefaultAndUsesEditedValuesClamped()
        {
            Run();
            string[] config = File.ReadAllLines(ConfigFile);
            // Counts "key = value" lines that are not comments. There is one line for each of the
            // 24 settings.
            Assert.Equal(24, config.Count(line => line.Contains(" = ") && !line.StartsWith("#")));
            Assert.Contains("## Font size of the day (6 to 48).\n# Default value: 17\nDay Font Size = 17", string.Join("\n", config));

            // 99 is above the range of 6 to 48, so it is clamped. The clamped value is both saved
            // and used for drawing.
            WriteConfig("[Font]", "Day Font Size = 99");
            Run();
            Assert.Contains("Day Font Size = 48", File.ReadAllText(ConfigFile));
            Assert.Equal(48, Labels(White).Single(c => c.Text == "Day 1").FontSize);
        }

        [Fact]
        public void DayAndTime_FollowClockSettingAndLanguage()
        {
            Run("--day", "3", "--time", "0.75");
            // A time of 0.75 of a day gives 0.75 × 24 = 18, so 18:00. The blank entry is the
            // spacer drawn between the day and the time.
            Assert.Equal(new[] { "Day 3", "    ", "18:00" }, Texts().Take(3));

            WriteConfig("[Display]", "Use 24 Hour Clock = false");
            Run("--day", "3", "--time", "0.75");
            Assert.Contains("6:00 PM", Texts());
            // Midnight in 12-hour format shows as 12:00 AM, not 0:00 AM.
            Run("--time", "0");
            Assert.Contains("12:00 AM", Texts());
            Run("--day", "3", "--time", "0.75", "--language", "Japanese");
            Assert.Equal(new[] { "3日目", "    ", "PM6:00" }, Texts().Take(3));
        }

        [Fact]
        public void Weather_ShowsCurrentEnvironmentName()
        {
            Run("--weather", "Rain", "--weathers", "Rain:1");
            Assert.Equal("Rain", Texts()[3]);
        }

        [Fact]
        public void Forecast_CountsDownToNextDifferentWeatherAndKeepsGameRandom()
        {
            // Seeds, takes one roll, then seeds again, so the next roll after the run should be
            // the same value. This passes only if the forecast leaves Unity's random state as it
            // found it.
            UnityEngine.Random.InitState(5);
            float gameRoll = UnityEngine.Random.Range(0f, 1f);
            UnityEngine.Random.InitState(5);

            Run("--day", "3", "--time", "0.5", "--weathers", "Rain:1");
            Assert.Contains("→ Rain    04:48", Texts());
            Assert.Equal(gameRoll, UnityEngine.Random.Range(0f, 1f));

            // When the only weather is the current one, there is nothing different to count down
            // to, so no arrow line is drawn.
            Run("--weathers", "Clear:3");
            Assert.DoesNotContain(Texts(), text => text.StartsWith("→"));
        }

        [Fact]
        public void Deaths_ReadFromProfileInEitherLanguage()
        {
            Run("--deaths", "2");
            Assert.Contains("Deaths: 2", Texts());
            Run("--deaths", "2", "--language", "Japanese");
            Assert.Contains("死亡: 2", Texts());
        }

        [Fact]
        public void ShowSettingsHideLines_AndNothingIsDrawnWithoutWorld()
        {
            WriteConfig("[Display]", "Show Day = false", "Show Weather = false", "Show Forecast = false", "Show Deaths = false");
            Run("--weathers", "Rain:1", "--time", "0.5");
            // With these lines hidden and no Show Time setting written, the time line is the only
            // one left.
            Assert.Equal(new[] { "12:00" }, Texts());

            WriteConfig("[Display]", "Show Day = false", "Show Time = false", "Show Weather = false", "Show Deaths = false");
            Run();
            // When every line is hidden, not even the background box is drawn.
            Assert.Empty(GUI.Drawn);

            File.Delete(ConfigFile);
            // Passing "--menu" means there is no world, so nothing is drawn even with default
            // settings.
            Run("--menu");
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void Look_FontSizesColoursOutlineBoldAndBackground()
        {
            Color red = new Color(1f, 0f, 0f, 1f);
            Color black = new Color(0f, 0f, 0f, 1f);
            WriteConfig(
                "[Font]", "Weather Font Size = 30", "Font Color = FF0000FF", "Bold Text = true",
                "[Background]", "Background Color = 00FF00FF");
            Run();

            // Bold Text wraps each line in <b> tags. The weather line takes its own size, and the
            // other lines keep the default 17.
            DrawnControl weather = Labels(red).Single(c => c.Text == "<b>Clear</b>");
            Assert.Equal(30, weather.FontSize);
            Assert.Equal(17, Labels(red).First().FontSize);
            List<DrawnControl> outline = Labels(black).Where(c => c.Text == weather.Text).ToList();
            // There are four outline copies, each moved one pixel in x or in y, so the x and y
            // distances always add up to 1.
            Assert.Equal(4, outline.Count);
            Assert.All(outline, c => Assert.Equal(1f, Math.Abs(c.Rect.x - weather.Rect.x) + Math.Abs(c.Rect.y - weather.Rect.y)));
            Assert.Equal(new Color(0f, 1f, 0f, 1f), GUI.Drawn.Single(c => c.Kind == "Box").Color);

            // A fully transparent outline colour draws no outline copies, so every label is a
            // main-text label.
            WriteConfig("[Font]", "Outline Color = 00000000");
            Run();
            Assert.Equal(Texts().Count, GUI.Drawn.Count(c => c.Kind == "Label"));

            WriteConfig("[Font]", "Show Outline = false", "[Background]", "Show Background = false");
            Run();
            // With the outline and background turned off, only the text labels are drawn.
            Assert.All(GUI.Drawn, c => Assert.Equal("Label", c.Kind));
            Assert.Equal(Texts().Count, GUI.Drawn.Count);
        }

        [Fact]
        public void Layout_SingleLineAlignsHorizontallyAndVertically()
        {
            WriteConfig(
                "[Font]", "Day Font Size = 30",
                "[Layout]", "Text Layout = Single Line", "Text Alignment = Right", "Single Line Vertical Alignment = Bottom");
            Run();
            Rect box = Box();
            List<DrawnControl> labels = Labels(White);
            // The box height is 2 pixels of padding above and below plus a 46-pixel row.
            Assert.Equal(4f + 46f, box.height);
            // Bottom alignment puts the size-17 labels 23 − 10 = 13 pixels lower than the size-30
            // day label. That gap equals the size difference, 30 − 17.
            Assert.Equal(box.y + 2f + 10f, labels[0].Rect.y);
            Assert.All(labels.Where(c => c.FontSize == 17), c => Assert.Equal(box.y + 2f + 23f, c.Rect.y));
            // The right edge of the last label, minus 4, lines up with the box's inner right edge.
            // The final 3 sets the precision in decimal places.
            Assert.Equal(box.xMax - 2f, labels.Last().Rect.x + labels.Last().Rect.width - 4f, 3);

            WriteConfig(
                "[Font]", "Day Font Size = 30",
                "[Layout]", "Text Layout = Single Line", "Text Alignment = Center", "Single Line Vertical Alignment = Center");
            Run();
            box = Box();
            labels = Labels(White);
            // Centre alignment gives half the bottom-aligned offset, 5 instead of 10. The left and
            // right gaps are then equal.
            Assert.Equal(box.y + 2f + 5f, labels[0].Rect.y);
            Assert.Equal(labels[0].Rect.x - box.x, box.xMax - (labels.Last().Rect.x + labels.Last().Rect.width - 4f), 3);
        }

        [Fact]
        public void Position_DefaultSavedAndBrokenFiles()
        {
            Run();
            // The default centre x is 0.7 × 1920 = 1344 on the host's 1920×1080 screen.
            Assert.Equal("0.7,0.02", File.ReadAllText(PositionFile));
            Rect box = Box();
            Assert.Equal(1344f, box.x + box.width / 2f, 3);
            Assert.Equal(0f, box.y);

            File.WriteAllText(PositionFile, "0.25,0.5");
            Run();
            box = Box();
            // The fractions 0.25 and 0.5 give a centre of 480, 540.
            Assert.Equal(480f, box.x + box.width / 2f, 3);
            Assert.Equal(540f, box.y + box.height / 2f, 3);

            WriteConfig("[Layout]", "Text Alignment = Right");
            Run();
            // Changing the alignment does not rewrite a saved position.
            Assert.Equal("0.25,0.5", File.ReadAllText(PositionFile));

            // A third field makes the file invalid, so the defaults are used and saved again.
            File.WriteAllText(PositionFile, "0.25,0.5,1");
            Run();
            Assert.Equal("0.7,0.02", File.ReadAllText(PositionFile));
        }

        [Fact]
        public void Drag_MovesPanelWithinScreenAndSaves_OnlyWhenDraggable()
        {
            Run();
            Rect start = Box();

            // The drag format is "fromX,fromY:toX,toY". Grabbing 10 pixels inside the left edge at
            // y = 10 and dropping at 400,300 keeps that offset, so the top-left ends at 390,290.
            Run("--drag", (start.x + 10f) + ",10:400,300");
            Rect moved = Box();
            Assert.Equal(390f, moved.x);
            Assert.Equal(290f, moved.y);
            Assert.Contains("X = 390", File.ReadAllText(ConfigFile));
            // The position file stores the centre x as a fraction of the 1920 width, written in
            // round-trip invariant format.
            Assert.Equal(((390f + moved.width / 2f) / 1920f).ToString("R", System.Globalization.CultureInfo.InvariantCulture), File.ReadAllText(PositionFile).Split(',')[0]);

            // A drop far off screen is clamped so the panel sits against the bottom-right corner.
            Run("--drag", "400,300:5000,5000");
            Assert.Equal(new Rect(1920f - moved.width, 1080f - moved.height, moved.width, moved.height), Box());

            // The position file is deleted so the panel starts at the default again. Start then
            // shows the drag was ignored.
            WriteConfig("[Position]", "Draggable = false");
            File.Delete(PositionFile);
            Run("--drag", (start.x + 10f) + ",10:400,300");
            Assert.Equal(start, Box());
        }

        [Fact]
        public void Language_SettingOverridesGame_AndJapaneseUsesLoadedFont()
        {
            WriteConfig("[Display]", "UI Language = English");
            // The setting wins over the game's language, and a null Font means the default font is
            // still used.
            Run("--day", "3", "--language", "Japanese", "--font", "NotoSansJP-Regular");
            Assert.Equal("Day 3", Texts()[0]);
            Assert.Null(Labels(White)[0].Font);

            WriteConfig("[Display]", "UI Language = Japanese");
            Run("--day", "3", "--font", "MyJPFont");
            Assert.Equal("3日目", Texts()[0]);
            // Every Japanese label uses the font given with "--font".
            Assert.All(Labels(White), c => Assert.Equal("MyJPFont", c.Font));
        }

        [Fact]
        public void SettingsWindow_LocalizedRowsHidePositionAndClicksStep()
        {
            // Each row reads "[Section] Key | name | description | control", in the game's
            // language. The Draggable row is shown, but X is not.
            string window = Run("--settings", "--language", "Japanese");
            Assert.Contains("[Display] Show Day | 日数を表示 | 経過日数を表示します。 | Toggle 有効", window);
            Assert.Contains("[Layout] Text Layout | 表示形式 | 各行を縦に並べるか、横一列に並べるかを選びます。 | Button 縦表示", window);
            Assert.Contains("[Position] Draggable", window);
            Assert.DoesNotContain("[Position] X", window);

            // One click turns Bold Text on, and the row shows the new state.
            window = Run("--settings", "--click", "Bold Text");
            Assert.Contains("[Font] Bold Text | Bold Text | Draws the text in bold. | Toggle Enabled", window);
            Assert.Contains("[Font] Day Font Size | Day Font Size | Font size of the day (6 to 48). | 17", window);

            // Each click moves Text Alignment on by one step. Right wraps to Left, and an unknown
            // value steps as if no value were set.
            Assert.Contains("Text Alignment = Center", Run("--click", "Text Alignment"));
            WriteConfig("[Layout]", "Text Alignment = Right");
            Assert.Contains("Text Alignment = Left", Run("--click", "Text Alignment"));
            WriteConfig("[Layout]", "Text Alignment = Nowhere");
            Assert.Contains("Text Alignment = Center", Run("--click", "Text Alignment"));
        }

        [Fact]
        public void Shutdown_DetachesPositionHandlersAndDestroysTexture()
        {
            // A normal run ends with OnDestroy destroying every texture it made.
            Assert.Contains("OnDestroy: textures left 0", Run());

            File.Delete(PositionFile);
            // Drives a plug-in directly. Config has to be set before Awake so its files go to the
            // temp folder.
            Paths.ConfigPath = configDir;
            BelriMexPlugin plugin = new BelriMexPlugin();
            plugin.SendMessage("Awake");
            plugin.SendMessage("OnDestroy");
            // Changing X after OnDestroy must not write a position file, which shows the change
            // handler was removed.
            plugin.Config.Single(pair => pair.Key.Key == "X").Value.BoxedValue = 100f;
            Assert.False(File.Exists(PositionFile));
        }
    }
}
