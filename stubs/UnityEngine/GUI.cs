// Stands in for Unity's immediate-mode GUI: records as text what OnGUI draws, a line a control,
// and hands the one typed input of the console player to the control it names.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public static class GUI
    {
        public static bool enabled = true;

        public static readonly GUISkin skin = new GUISkin();

        // what OnGUI drew; the host clears it before each OnGUI
        public static readonly List<string> drawn = new List<string>();

        // the host's part: the text of a button or toggle to click, or "#n" for the n-th field or slider
        // with inputValue; set back to null once a control has taken it
        public static string input;
        public static string inputValue;

        public static void BeginGroup(Rect position)
        {
        }

        public static void EndGroup()
        {
        }

        public static void Box(Rect position, string text)
        {
            Draw("== " + text + " ==", null);
        }

        public static void Label(Rect position, string text)
        {
            Draw(text, null);
        }

        public static bool Button(Rect position, string text)
        {
            return Draw("[" + text + "]", text);
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            return Draw((value ? "[x] " : "[ ] ") + text, text) ? !value : value;
        }

        public static string TextField(Rect position, string text)
        {
            return Field("text \"" + text + "\"") ?? text;
        }

        public static string PasswordField(Rect position, string password, char maskChar)
        {
            return Field("password \"" + new string(maskChar, password.Length) + "\"") ?? password;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            var typed = Field(string.Format(CultureInfo.InvariantCulture, "slider {0:0.000} ({1} .. {2})", value, leftValue, rightValue));
            return typed == null ? value : Mathf.Clamp(float.Parse(typed, CultureInfo.InvariantCulture), leftValue, rightValue);
        }

        private static string Field(string line)
        {
            var key = "#" + (drawn.Count(l => l.StartsWith("#")) + 1);
            return Draw(key + " " + line, key) ? inputValue : null;
        }

        private static bool Draw(string line, string key)
        {
            drawn.Add(enabled ? line : line + " (disabled)");
            if (!enabled || key == null || input != key)
            {
                return false;
            }
            input = null;
            return true;
        }
    }

    public class GUISkin
    {
        private readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>();

        public GUIStyle GetStyle(string styleName)
        {
            if (!styles.ContainsKey(styleName))
            {
                styles[styleName] = new GUIStyle();
            }
            return styles[styleName];
        }
    }

    public class GUIStyle
    {
        public int fontSize;
    }
}
