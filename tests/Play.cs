// Drives the mod as the game joins it: one mod instance on the sample logs in stubs/Mods, GUI
// events sent through UIRoot_Play.UIRootOnGUI, and the screen read from what the stand-in prints.
using System.Globalization;
using System.Text.RegularExpressions;
using BreakRecorderViewer;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

// The loader, the window stack and the console are static: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    public static readonly StringWriter Output = new StringWriter();
    public static readonly string Mods;
    public static readonly BreakRecorderViewerMod Mod;

    static Play()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "BreakRecorderViewer.csproj"))) dir = Path.GetDirectoryName(dir)!;
        Mods = Path.Combine(dir, "stubs", "Mods");
        Console.SetOut(Output);
        Mod = new BreakRecorderViewerMod(new ModContentPack(Path.Combine(Mods, "Break_Recorder_Viewer")));
    }

    /// <summary>Sends the event (none: a repaint alone), waits for a load, repaints; returns what was printed.</summary>
    public static string Send(Event? e = null)
    {
        int start = Output.GetStringBuilder().Length;
        if (e != null)
        {
            Event.current = e;
            new UIRoot_Play().UIRootOnGUI();
        }
        WaitForLoad();
        Event.current = new Event { type = EventType.Repaint };
        new UIRoot_Play().UIRootOnGUI();
        return Output.ToString().Substring(start);
    }

    /// <summary>Waits at most 5 s for a background load to end.</summary>
    public static void WaitForLoad()
    {
        for (int i = 0; i < 100 && LogLoader.IsLoading; i++) Thread.Sleep(50);
        Assert.False(LogLoader.IsLoading);
    }

    public static string Key(KeyCode key, bool control = false) => Send(new Event { type = EventType.KeyDown, keyCode = key, control = control });

    public static string Click(float x, float y) => Send(new Event { type = EventType.MouseDown, mousePosition = new Vector2(x, y) });

    /// <summary>Clicks the middle of the last drawn item on the screen showing exactly this text.</summary>
    public static string Click(string screen, string text)
    {
        Match m = Regex.Matches(screen, $@"\((\S+),(\S+) (\S+)x(\S+)\) ""{Regex.Escape(text)}""$", RegexOptions.Multiline).Last();
        float At(int group) => float.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
        return Click(At(1) + At(3) / 2f, At(2) + At(4) / 2f);
    }

    /// <summary>Types into the viewer's filter field.</summary>
    public static string Filter(string text)
    {
        Click(300f, 60f);
        return Send(new Event { type = EventType.KeyDown, typed = text });
    }

    public static void CloseAll()
    {
        while (Find.WindowStack.WindowOfType<Window>() is Window w) Find.WindowStack.TryRemove(w);
    }

    /// <summary>A fresh viewer by Ctrl+L, on the sample's "logic" file.</summary>
    public static string OpenViewer()
    {
        CloseAll();
        return Key(KeyCode.L, true);
    }
}
