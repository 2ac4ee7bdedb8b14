/*
 * Stand-in of the Unity types the mod uses; not Unity's code. Only the members the mod calls, plus
 * the few fields the example host sets to send an event.
 */
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class GUI
    {
        public static Color color = Color.white;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum EventType { MouseDown, KeyDown, Repaint, Used }

    public enum KeyCode { None, L, UpArrow, DownArrow, Escape }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }

    /// <summary>
    /// The GUI event being handled; the host replaces <see cref="current"/> before each pass.
    /// </summary>
    public class Event
    {
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        public bool control;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        /// <summary>The text typed into the focused text field by this event (host's `type`).</summary>
        public string? typed;
        public void Use() => type = EventType.Used;
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
    }
}
