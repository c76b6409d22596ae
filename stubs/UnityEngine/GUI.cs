/*
 * Stand-in for Unity's immediate-mode GUI (not a renderer): GUI.Label records what would be drawn,
 * and the labels of the last Repaint are kept for the host to print.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        Repaint = 7,
        Layout = 8,
    }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 12 };
    }

    public static class GUI
    {
        /// <summary>Each label drawn in the last Repaint: position, colour and text.</summary>
        public static readonly List<(Rect position, Color color, string text)> DrawnLabels = new List<(Rect, Color, string)>();

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Nothing is drawn and the call is allowed outside OnGUI, unlike Unity, which renders the
        /// text and throws when called elsewhere.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => DrawnLabels.Add((position, style.normal.textColor, text));
    }
}
