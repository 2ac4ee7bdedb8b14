/*
 * Example host, a stand-in for the game and not its code: loads the mod as the game does, then turns
 * each line of standard input into one GUI event sent through UIRoot_Play.UIRootOnGUI, repaints and
 * prints the screen. Log lines, messages and clipboard changes are printed as they come.
 */
using System.Globalization;
using BreakRecorderViewer;
using RimWorld;
using UnityEngine;
using Verse;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : "stubs/Mods/Break_Recorder_Viewer");
var mod = new BreakRecorderViewerMod(new ModContentPack(root));
var ui = new UIRoot_Play();
Console.WriteLine("Commands: ctrl+l, up, down, esc, click X Y, type TEXT, settings, an empty line to repaint, quit");

string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Trim().Split(' ');
    Event? e = null;
    if (words[0] == "ctrl+l") e = new Event { type = EventType.KeyDown, control = true, keyCode = KeyCode.L };
    else if (words[0] == "up") e = new Event { type = EventType.KeyDown, keyCode = KeyCode.UpArrow };
    else if (words[0] == "down") e = new Event { type = EventType.KeyDown, keyCode = KeyCode.DownArrow };
    else if (words[0] == "esc") e = new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape };
    else if (words[0] == "type") e = new Event { type = EventType.KeyDown, typed = line.Trim().Length > 5 ? line.Trim().Substring(5) : "" };
    else if (words[0] == "click" && words.Length == 3 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
             && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
        e = new Event { type = EventType.MouseDown, mousePosition = new Vector2(x, y) };
    else if (words[0] == "settings") Find.WindowStack.Add(new Dialog_ModSettings(mod));
    else if (words[0] != "")
    {
        Console.WriteLine($"Unknown command: {line}");
        continue;
    }

    string clipboard = GUIUtility.systemCopyBuffer;
    if (e != null)
    {
        Event.current = e;
        ui.UIRootOnGUI();
    }
    if (GUIUtility.systemCopyBuffer != clipboard) Console.WriteLine("Clipboard: " + GUIUtility.systemCopyBuffer.Replace("\n", "\\n"));

    // A frame passes before the repaint, so a background load can move on as it would in the game.
    Thread.Sleep(50);
    Event.current = new Event { type = EventType.Repaint };
    Console.WriteLine("---- screen ----");
    ui.UIRootOnGUI();
}
