// Plain stand-in for the Unity engine: only the members that the plug-in, the example and the
// tests use. Nothing is rendered: GUI.Label, GUI.Box, GUILayout.Toggle and GUILayout.Button
// record what they would draw in GUI.Drawn, and the host sets Screen, Time and Event.current.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> alive = new List<Object>();

        public Object()
        {
            alive.Add(this);
        }

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            // Removes the object at once, where Unity destroys it only after the current Update
            // loop.
            alive.Remove(obj);
        }

        internal static T[] Alive<T>() where T : Object
        {
            return alive.OfType<T>().ToArray();
        }
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class MonoBehaviour : Object
    {
        /// <summary>
        /// Calls the named method, private ones too, as the engine calls Awake, Update, OnGUI and
        /// OnDestroy.
        /// </summary>
        public void SendMessage(string methodName)
        {
            // A missing method is skipped silently here, while Unity's SendMessage logs an error
            // by default when nothing receives the message.
            MethodInfo method = GetType().GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Alive<T>();
        }
    }

    public sealed class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public sealed class Texture2D : Object
    {
        internal Color pixel;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
        }

        /// <summary>
        /// Keeps only the last colour and ignores x and y, and the constructor drops the size and
        /// format; a Unity texture stores every pixel.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            pixel = color;
        }

        public void Apply()
        {
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;

        public Vector2 position => new Vector2(x, y);

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", x, y, width, height);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static bool operator ==(Color lhs, Color rhs)
        {
            return lhs.r == rhs.r && lhs.g == rhs.g && lhs.b == rhs.b && lhs.a == rhs.a;
        }

        public static bool operator !=(Color lhs, Color rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object other)
        {
            return other is Color && this == (Color)other;
        }

        public override int GetHashCode()
        {
            return r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public sealed class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static int FloorToInt(float f)
        {
            return (int)Math.Floor(f);
        }

        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }

        public static float Repeat(float t, float length)
        {
            return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        }
    }

    /// <summary>
    /// Settable here so the host can fill it in; in Unity, Screen.width, Screen.height and
    /// Time.frameCount are read-only.
    /// </summary>
    public static class Screen
    {
        public static int width { get; set; }

        public static int height { get; set; }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; set; }

        public static int frameCount { get; set; }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Used = 12
    }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }

        public int button { get; set; }

        public Vector2 mousePosition { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }

        internal static bool TakeClick()
        {
            if (current == null || current.type != EventType.MouseUp || current.button != 0)
            {
                return false;
            }

            current.Use();
            return true;
        }
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent(string.Empty);

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }

        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal.textColor = other.normal.textColor;
            normal.background = other.normal.background;
            padding = other.padding;
            margin = other.margin;
        }

        public Font font { get; set; }

        public int fontSize { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();

        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);

        /// <summary>
        /// Measures plainly: each visible character is half the font size wide, and a line is the
        /// font size plus 6 high. Rich-text tags are not counted.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content.text ?? string.Empty;

            if (richText)
            {
                text = Regex.Replace(text, "</?(b|i|size|color)(=[^>]*)?>", string.Empty);
            }

            return new Vector2(text.Length * fontSize * 0.5f, fontSize + 6f);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            return CalcSize(content).y;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();

        public GUIStyle box { get; } = new GUIStyle();
    }

    /// <summary>
    /// One control that GUI or GUILayout drew, as the host prints it.
    /// </summary>
    public sealed class DrawnControl
    {
        public string Kind;
        public Rect Rect;
        public int FontSize;
        public Color Color;
        public string Font;
        public string Text;

        public override string ToString()
        {
            return Kind + " " + Rect + " size " + FontSize + " " + Color + " font " + (Font ?? "-") + " \"" + Text + "\"";
        }
    }

    public static class GUI
    {
        public static readonly List<DrawnControl> Drawn = new List<DrawnControl>();

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Records the rect that the text takes inside the style's padding.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            RectOffset p = style.padding;
            Rect inner = new Rect(position.x + p.left, position.y + p.top, position.width - p.left - p.right, position.height - p.top - p.bottom);
            Record("Label", inner, content.text, style, style.normal.textColor);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Texture2D background = style.normal.background;
            Record("Box", position, content.text, style, background != null ? background.pixel : style.normal.textColor);
        }

        internal static void Record(string kind, Rect position, string text, GUIStyle style, Color color)
        {
            Drawn.Add(new DrawnControl
            {
                Kind = kind,
                Rect = position,
                FontSize = style.fontSize,
                Color = color,
                Font = style.font != null ? style.font.name : null,
                Text = text
            });
        }
    }

    public sealed class GUILayoutOption
    {
    }

    /// <summary>
    /// A button or toggle is clicked when the current event is a left MouseUp.
    /// </summary>
    public static class GUILayout
    {
        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption();
        }

        /// <summary>
        /// Any left MouseUp counts as a click here and the control has no rect. Unity also needs
        /// the press to begin on the control and the release to fall inside it.
        /// </summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Record("Toggle", default(Rect), text, GUI.skin.label, GUI.skin.label.normal.textColor);
            return Event.TakeClick() ? !value : value;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Record("Button", default(Rect), text, GUI.skin.label, GUI.skin.label.normal.textColor);
            return Event.TakeClick();
        }
    }

    /// <summary>
    /// A seeded xorshift generator: one seed always gives one sequence, and its state can be saved
    /// and restored.
    /// </summary>
    public static class Random
    {
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        private static State current = Seeded(Environment.TickCount);

        public static State state
        {
            get { return current; }
            set { current = value; }
        }

        public static void InitState(int seed)
        {
            current = Seeded(seed);
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return minInclusive + (maxInclusive - minInclusive) * ((current.s3 & 0x7FFFFF) / (float)0x7FFFFF);
        }

        private static State Seeded(int seed)
        {
            State s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }
    }

    public enum SystemLanguage
    {
        English = 10,
        Japanese = 22,
        Unknown = 42
    }

    public static class Application
    {
        /// <summary>
        /// Follows the current UI culture.
        /// </summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                // Reads the .NET UI culture and knows only Japanese and English; Unity takes the
                // operating system's language and names many more.
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "ja":
                        return SystemLanguage.Japanese;
                    case "en":
                        return SystemLanguage.English;
                    default:
                        return SystemLanguage.Unknown;
                }
            }
        }
    }

    /// <summary>
    /// No preferences are stored here, so every key gives its default.
    /// </summary>
    public static class PlayerPrefs
    {
        public static string GetString(string key, string defaultValue)
        {
            return defaultValue;
        }
    }
}
