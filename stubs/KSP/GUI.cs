// Stand-in for the game (KSP / Unity): IMGUI (GUI, GUILayout, styles, events) as recorded text with host-driven clicks, typing and keys. Plain state, no rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Font : Object
    {
        public string[] fontNames;
        public int fontSize;
        /// <summary>
        /// Only records the names and size here; Unity creates a font from the operating system's
        /// installed fonts.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { fontNames = fontnames, fontSize = size };
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public bool wordWrap;
        public bool richText = true;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; wordWrap = other.wordWrap;
            richText = other.richText; fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle window = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        public readonly string kind;
        public readonly object value;
        internal GUILayoutOption(string kind, object value) { this.kind = kind; this.value = value; }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271 }

    public class Event
    {
        public EventType type = EventType.Repaint;
        public KeyCode keyCode;
        public static Event current { get; set; } = new Event();
        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;

        static string nextName = "";
        static int sliders;
        static string focused = "";
        static readonly List<string> clicks = new List<string>();
        static bool clicked;
        static readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        static List<string> frame = new List<string>();

        // Host API: what the windows drew in the last finished frame, one line per control.
        public static List<string> Drawn = new List<string>();

        // Host API: a click on the button or toggle with this text, in the frame being drawn.
        public static void Click(string text) { clicks.Add(text); }

        // Host API: text typed into the field named (SetNextControlName) controlName; the field takes focus.
        // A slider drawn without a name is named by its order in the frame (slider1, slider2, …) and takes a number.
        public static void Type(string controlName, string text) { typed[controlName] = text; }

        // Host API: a key pressed; Event.current carries it while the frame is drawn.
        public static void PressKey(KeyCode key) { Event.current = new Event { type = EventType.KeyDown, keyCode = key }; }

        // Host API: ends the frame. True when every queued click hit a control (false with none queued).
        public static bool EndFrame()
        {
            bool result = clicked && clicks.Count == 0;
            clicks.Clear();
            clicked = false;
            typed.Clear();
            Event.current = new Event();
            Drawn = frame;
            frame = new List<string>();
            nextName = "";
            sliders = 0;
            return result;
        }

        public static void SetNextControlName(string name) { nextName = name ?? ""; }
        public static string GetNameOfFocusedControl() { return focused; }
        public static void FocusControl(string name) { focused = name ?? ""; }
        /// <summary>
        /// Empty here, so windows never move; in Unity it lets the user drag the window.
        /// </summary>
        public static void DragWindow() { }

        internal static void Record(string line) { frame.Add(line); }

        internal static bool TakeClick(string text)
        {
            nextName = "";
            if (!enabled) return false;
            string t = (text ?? "").Trim();
            int i = clicks.FindIndex(c => c == text || c.Trim() == t);
            if (i < 0) return false;
            clicks.RemoveAt(i);
            clicked = true;
            return true;
        }

        internal static string TakeText(string value)
        {
            string name = nextName;
            nextName = "";
            string text;
            if (name.Length > 0 && enabled && typed.TryGetValue(name, out text))
            {
                typed.Remove(name);
                focused = name;
                return text;
            }
            return value;
        }

        internal static void NameSlider()
        {
            sliders++;
            if (nextName.Length == 0) nextName = "slider" + sliders;
        }

        internal static string Named(string kind)
        {
            return nextName.Length > 0 ? kind + " " + nextName : kind;
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Returns screenRect unchanged, where Unity returns the rect as laid out and dragged.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Record("window: " + text);
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record("label: " + text); }
        /// <summary>
        /// The style is dropped here and in the other styled overloads, unlike Unity, which draws
        /// the control with it.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(text); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Record((GUI.enabled ? "button: " : "button (disabled): ") + text);
            return GUI.TakeClick(text);
        }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(text, options); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            bool enabledNow = GUI.enabled;
            if (GUI.TakeClick(text)) value = !value;
            GUI.Record((enabledNow ? "toggle: " : "toggle (disabled): ") + (value ? "[x] " : "[ ] ") + text);
            return value;
        }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return Toggle(value, text, options); }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            string kind = GUI.Named("field");
            string result = GUI.TakeText(text);
            GUI.Record(kind + ": " + result);
            return result;
        }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return TextField(text, options); }

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
        {
            string kind = GUI.Named("field");
            string result = GUI.TakeText(password);
            GUI.Record(kind + ": " + new string(maskChar, (result ?? "").Length));
            return result;
        }
        public static string PasswordField(string password, char maskChar, GUIStyle style, params GUILayoutOption[] options)
        { return PasswordField(password, maskChar, options); }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUI.NameSlider();
            string kind = GUI.Named("slider");
            float typed;
            if (float.TryParse(GUI.TakeText(null), System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out typed))
                value = Math.Min(Math.Max(typed, leftValue), rightValue);
            GUI.Record(kind + ": " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }

        /// <summary>
        /// Layout groups, spaces and scroll views do nothing here, and BeginScrollView returns the
        /// position it was given, where Unity returns it as scrolled.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        /// <summary>
        /// Options are only built; no control in this stub reads them, unlike Unity, which sizes
        /// controls by them.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("Height", height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("ExpandWidth", expand); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("ExpandHeight", expand); }
    }
}
