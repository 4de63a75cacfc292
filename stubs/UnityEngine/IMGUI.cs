// Stand-in for Unity's immediate-mode GUI (a renderer): nothing is drawn; each frame records the
// boxes, labels and buttons with their rectangles and texts, so that the host can print them.
// GUI.Button is true when the frame's left click falls in it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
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

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 12 };
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, whereas Unity reports the actual screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType
    {
        MouseDown,
        Repaint,
        Used,
    }

    public class Event
    {
        public static Event current { get; private set; } = new Event();
        private static Event queued;
        public EventType type = EventType.Repaint;
        public int button;
        public Vector2 mousePosition;

        public void Use() => type = EventType.Used;

        /// <summary>
        /// Clicks the middle of the button with this text drawn in the last frame; the click
        /// reaches the next frame's OnGUI. False when no such button was drawn.
        /// </summary>
        public static bool Click(string text, int mouseButton)
        {
            var drawn = GUI.Drawn.FirstOrDefault(d => d.Kind == "button" && d.Text == text);
            if (drawn.Kind == null) return false;
            var position = new Vector2(drawn.Rect.x + drawn.Rect.width / 2f, drawn.Rect.y + drawn.Rect.height / 2f);
            queued = new Event { type = EventType.MouseDown, button = mouseButton, mousePosition = position };
            return true;
        }

        internal static void NextFrame()
        {
            current = queued ?? new Event();
            queued = null;
        }
    }

    public static class GUI
    {
        /// <summary>What the last frame drew, in order; Highlighted where the background was tinted.</summary>
        public static readonly List<(string Kind, Rect Rect, string Text, bool Highlighted)> Drawn = new List<(string, Rect, string, bool)>();
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static GUISkin skin = new GUISkin();

        internal static void BeginFrame()
        {
            Drawn.Clear();
            Event.NextFrame();
        }

        public static void Box(Rect position, string text) => Drawn.Add(("box", position, text, false));
        public static void Label(Rect position, string text) => Drawn.Add(("label", position, text, false));

        public static bool Button(Rect position, string text)
        {
            Drawn.Add(("button", position, text, !backgroundColor.Equals(Color.white)));
            var e = Event.current;
            // Unity's GUI.Button returns true when the mouse is released over it after a press;
            // this stub returns true in the frame of the mouse-down itself.
            if (e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }
    }

    public static class GUILayout
    {
        internal static Rect area;
        internal static float cursor;

        public static void BeginArea(Rect screenRect)
        {
            area = screenRect;
            cursor = screenRect.y;
        }

        public static void EndArea()
        {
        }

        public static void Space(float pixels) => cursor += pixels;

        /// <summary>
        /// The height here is the font size plus 8 and the width is the whole area, whereas Unity
        /// measures the text.
        /// </summary>
        public static void Label(string text, GUIStyle style) => GUI.Label(GUILayoutUtility.GetRect(area.width, style.fontSize + 8f), text);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height)
        {
            var rect = new Rect(GUILayout.area.x, GUILayout.cursor, width, height);
            GUILayout.cursor += height;
            return rect;
        }
    }
}
