/*
 * Stand-in of the game's Verse types the mod uses; not the game's code. There is no rendering: the
 * window stack keeps real windows and lays out their widgets, a click reaches the topmost window
 * under the pointer, and on a repaint every label, button and text field is written to the
 * console as plain text with its on-screen rect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;

        /// <summary>
        /// Height of the text wrapped at the width, with a fixed glyph width and line height per font.
        /// </summary>
        public static float CalcHeight(string? text, float width)
        {
            float glyphWidth = Font == GameFont.Tiny ? 6f : Font == GameFont.Small ? 7f : 10f;
            float lineHeight = Font == GameFont.Tiny ? 18f : Font == GameFont.Small ? 22f : 30f;
            int perLine = Math.Max(1, (int)(width / glyphWidth));
            int lines = (text ?? "").Split('\n').Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine));
            return lines * lineHeight;
        }
    }

    public static class Widgets
    {
        // One frame per window or scroll view: where its (0,0) lies on screen, and the visible part.
        private static readonly Stack<(Vector2 offset, Rect clip)> groups = new Stack<(Vector2, Rect)>();
        private static int fieldCounter;
        private static int focusedField = -1;
        internal static bool mouseReaches;

        internal static void StartPass()
        {
            groups.Clear();
            groups.Push((Vector2.zero, new Rect(0f, 0f, WindowStack.ScreenWidth, WindowStack.ScreenHeight)));
            fieldCounter = 0;
            if (Event.current.type == EventType.MouseDown) focusedField = -1;
        }

        internal static void BeginGroup(Rect rect, Vector2 scroll)
        {
            var (offset, clip) = groups.Peek();
            Rect abs = new Rect(offset.x + rect.x, offset.y + rect.y, rect.width, rect.height);
            float x = Math.Max(abs.x, clip.x), y = Math.Max(abs.y, clip.y);
            Rect visible = new Rect(x, y, Math.Max(0f, Math.Min(abs.xMax, clip.xMax) - x), Math.Max(0f, Math.Min(abs.yMax, clip.yMax) - y));
            groups.Push((new Vector2(abs.x - scroll.x, abs.y - scroll.y), visible));
        }

        internal static void EndGroup() => groups.Pop();

        internal static string Format(Rect r) => string.Format(CultureInfo.InvariantCulture, "({0:0.#},{1:0.#} {2:0.#}x{3:0.#})", r.x, r.y, r.width, r.height);

        private static Rect OnScreen(Rect r)
        {
            Vector2 offset = groups.Peek().offset;
            return new Rect(offset.x + r.x, offset.y + r.y, r.width, r.height);
        }

        private static void Draw(string kind, Rect rect, string? text)
        {
            if (Event.current.type != EventType.Repaint) return;
            Rect abs = OnScreen(rect), clip = groups.Peek().clip;
            if (abs.x < clip.xMax && abs.xMax > clip.x && abs.y < clip.yMax && abs.yMax > clip.y)
                Console.WriteLine($"  {kind} {Format(abs)} \"{(text ?? "").Replace("\n", "\\n")}\"");
        }

        /// <summary>True, and the event used, for a mouse click inside the visible part of the rect.</summary>
        private static bool Clicked(Rect rect)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || !mouseReaches || !OnScreen(rect).Contains(e.mousePosition) || !groups.Peek().clip.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void Label(Rect rect, string? label) => Draw("label", rect, label);

        public static bool ButtonText(Rect rect, string label)
        {
            Draw("button", rect, label);
            return Clicked(rect);
        }

        public static bool ButtonInvisible(Rect rect) => Clicked(rect);

        /// <summary>A click focuses the field; a typing event then replaces the focused field's text.</summary>
        public static string TextField(Rect rect, string text)
        {
            int id = fieldCounter++;
            if (Clicked(rect)) focusedField = id;
            else if (id == focusedField && Event.current.type == EventType.KeyDown && Event.current.typed != null)
            {
                text = Event.current.typed;
                Event.current.Use();
            }
            Draw("field", rect, text);
            return text;
        }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) => BeginGroup(outRect, scrollPosition);

        public static void EndScrollView() => EndGroup();

        public static void DrawBoxSolid(Rect rect, Color color) { }

        public static void DrawHighlightIfMouseover(Rect rect) { }

        public static void DrawLineHorizontal(float x, float y, float length) { }
    }

    public abstract class Window
    {
        public bool forcePause, doCloseButton, doCloseX, closeOnAccept = true, closeOnCancel = true, absorbInputAroundWindow;
        public Rect windowRect;
        public const float Margin = 18f;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        public abstract void DoWindowContents(Rect inRect);

        /// <summary>Centres the window on the screen; the stack calls it when the window is added.</summary>
        public virtual void SetInitialSizeAndPosition()
        {
            Vector2 size = InitialSize;
            windowRect = new Rect((WindowStack.ScreenWidth - size.x) / 2f, (WindowStack.ScreenHeight - size.y) / 2f, size.x, size.y);
        }
    }

    public class WindowStack
    {
        public const float ScreenWidth = 1280f, ScreenHeight = 720f;
        private readonly List<Window> windows = new List<Window>();

        public void Add(Window window)
        {
            window.SetInitialSizeAndPosition();
            windows.Add(window);
        }

        public bool TryRemove(Window window) => windows.Remove(window);

        public T? WindowOfType<T>() where T : Window => windows.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Handles one event: Escape closes the top window that allows it, then every window is drawn
        /// bottom to top, and only the topmost window under the pointer receives a click.
        /// </summary>
        public void WindowStackOnGUI()
        {
            Event e = Event.current;
            Window? cancelled = windows.LastOrDefault(w => w.closeOnCancel);
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && cancelled != null)
            {
                TryRemove(cancelled);
                e.Use();
            }
            Window? underMouse = windows.LastOrDefault(w => w.windowRect.Contains(e.mousePosition));
            Widgets.StartPass();
            foreach (Window window in windows.ToList())
            {
                Rect r = window.windowRect;
                if (e.type == EventType.Repaint) Console.WriteLine($"== {window.GetType().Name} {Widgets.Format(r)} ==");
                Widgets.mouseReaches = window == underMouse;
                Widgets.BeginGroup(r, Vector2.zero);
                if (window.doCloseX && Widgets.ButtonText(new Rect(r.width - 26f, 8f, 18f, 18f), "X")) TryRemove(window);
                Rect inRect = new Rect(0f, 0f, r.width - 2f * Window.Margin, r.height - 2f * Window.Margin);
                Widgets.BeginGroup(new Rect(Window.Margin, Window.Margin, inRect.width, inRect.height), Vector2.zero);
                window.DoWindowContents(inRect);
                Widgets.EndGroup();
                Widgets.EndGroup();
            }
        }
    }

    public static class Find
    {
        public static WindowStack WindowStack { get; } = new WindowStack();
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }
    }

    /// <summary>A menu window at the pointer: clicking an option closes the menu and runs the option.</summary>
    public class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
        }

        public override Vector2 InitialSize => new Vector2(300f, options.Count * 30f + 2f * Margin);

        public override void SetInitialSizeAndPosition()
        {
            base.SetInitialSizeAndPosition();
            windowRect.x = Event.current.mousePosition.x;
            windowRect.y = Event.current.mousePosition.y;
        }

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (Widgets.ButtonText(new Rect(0f, i * 30f, inRect.width, 30f), options[i].Label))
                {
                    Find.WindowStack.TryRemove(this);
                    options[i].action();
                }
            }
        }
    }

    public class ModContentPack
    {
        public string RootDir { get; }

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
        }
    }

    public abstract class Mod
    {
        public Mod(ModContentPack content) { }

        public virtual void DoSettingsWindowContents(Rect inRect) { }

        public virtual string SettingsCategory() => "";
    }

    /// <summary>The game's settings page of one mod: its category as the title, then its contents.</summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
            doCloseX = true;
        }

        public override Vector2 InitialSize => new Vector2(900f, 650f);

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), mod.SettingsCategory());
            Text.Font = GameFont.Small;
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        }
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine("Log: " + text);

        public static void Error(string text) => Console.WriteLine("Error: " + text);
    }

    public class MessageTypeDef { }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Console.WriteLine("Message: " + text);
    }
}
