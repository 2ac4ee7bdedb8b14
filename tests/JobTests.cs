// One short test a job, through the mod as the game joins it.
using BreakRecorderViewer;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

/// <summary>
/// Every test runs on the one shared mod instance and the static window stack and loader, so each
/// test starts with CloseAll or OpenViewer rather than relying on what an earlier test left open.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The exact text of the sample's pathing error row, used both to click that row and to check
    /// whether a filter keeps it.
    /// </summary>
    const string PathRow = "Path not found for \"Colonist Ana\"";

    /// <summary>
    /// Null while no viewer window is on the stack, so the tests read open and closed state from
    /// it.
    /// </summary>
    static BreakRecorderViewerWindow? Viewer => Find.WindowStack.WindowOfType<BreakRecorderViewerWindow>();

    [Fact]
    public void LoadingTheModKeepsItsFolderPatchesTheUiAndLogsItsStart()
    {
        Assert.Equal(Path.Combine(Play.Mods, "Break_Recorder_Viewer"), BreakRecorderViewerMod.ModRootDirectory);
        // Exactly one postfix with this owner means constructing the mod patched the UI root once,
        // which is how Ctrl+L reaches the mod without any window open.
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(UIRoot_Play), "UIRootOnGUI"));
        Assert.Equal("breakrecorder.viewer", Assert.Single(patches.Postfixes).owner);
        // The whole captured output is searched because this line is written when Play's static
        // constructor builds the mod, before any test sends an event.
        Assert.Contains("Log: [Break Recorder: Viewer] Helix Diagnostic Engine Initialized. Press [Ctrl + L] or use Mod Settings to open.", Play.Output.ToString());
    }

    [Fact]
    public void TheSettingsPageShowsTitleAndDescriptionAndItsButtonOpensTheViewer()
    {
        Play.CloseAll();
        Find.WindowStack.Add(new Dialog_ModSettings(Play.Mod));
        string screen = Play.Send();
        Assert.Contains("\"Break Recorder: Viewer\"", screen);
        Assert.Contains("inspired by the Helix terminal editor", screen);
        // Click finds the button by its printed text and clicks its middle, so this passes only if
        // the settings button itself adds the viewer to the stack.
        Play.Click(screen, "Open Diagnostic Viewer (:launch)");
        Assert.NotNull(Viewer);
    }

    [Fact]
    public void CtrlLOpensAndClosesTheViewerAndLAloneDoesNothing()
    {
        Play.CloseAll();
        // L without control must leave the stack unchanged; the same Ctrl+L then toggles the
        // viewer open and closed.
        Play.Key(KeyCode.L);
        Assert.Null(Viewer);
        Play.Key(KeyCode.L, true);
        Assert.NotNull(Viewer);
        Play.Key(KeyCode.L, true);
        Assert.Null(Viewer);
    }

    [Fact]
    public void OpeningTheViewerFindsTheSiblingLogsAndLoadsTheLogicFileNewestFirst()
    {
        string screen = Play.OpenViewer();
        // The names are sorted before comparing because only the set of discovered files is
        // checked; it includes an empty file.
        Assert.Equal(new[] { "[Core Logic] core_logic.jsonl", "[Pawn Tracker] empty.jsonl", "[Pawn Tracker] pawn_events.jsonl" },
            LogLoader.AvailableFiles.Select(f => f.ToString()).OrderBy(s => s));
        Assert.Contains("button (867,48 260x25) \"[Core Logic] core_logic.jsonl\"", screen);
        Assert.Equal(("Success", 1f), (LogLoader.LoadingStatus, LogLoader.LoadingProgress));
        Assert.Equal(7, LogLoader.LoadedEntries.Count);
        // Entry 0 is the newest of the seven, so the loaded list is kept newest first.
        Assert.Equal("Raid arrived", LogLoader.LoadedEntries[0].Message);
    }

    [Fact]
    public void TheFileMenuListsTheFilesAndLoadsTheChosenOne()
    {
        // Clicking the file button opens a float menu at the pointer, listing every discovered
        // file, including the empty one.
        string screen = Play.Click(Play.OpenViewer(), "[Core Logic] core_logic.jsonl");
        Assert.Contains("\"[Pawn Tracker] empty.jsonl\"", screen);
        screen = Play.Click(screen, "[Pawn Tracker] pawn_events.jsonl");
        Assert.Contains("\"Logs/pawn_events.jsonl\"", screen);
        Assert.Contains("\"Unknown severity stays info\"", screen);
        Assert.Equal("Pawn downed", LogLoader.LoadedEntries[1].Message);

        // A file chosen while a load still runs is not loaded, so the active file stays.
        string big = Path.GetTempFileName();
        // 100000 lines keep the load running while the next click is handled.
        File.WriteAllLines(big, Enumerable.Repeat("{}", 100000));
        screen = Play.Click(screen, "[Pawn Tracker] pawn_events.jsonl");
        // This load is started on the loader directly, not through the menu, so the viewer's file
        // label keeps the file it last chose.
        LogLoader.LoadFileAsync(big);
        Assert.Contains("\"Logs/pawn_events.jsonl\"", Play.Click(screen, "[Core Logic] core_logic.jsonl"));
        File.Delete(big);
    }

    [Fact]
    public void WithNoFilesTheFileMenuOptionRepeatsDiscovery()
    {
        string mods = Directory.CreateTempSubdirectory().FullName;
        string saved = BreakRecorderViewerMod.ModRootDirectory;
        try
        {
            // A sibling path in an empty folder, so discovery finds nothing and the button shows
            // "Select File...".
            BreakRecorderViewerMod.ModRootDirectory = Path.Combine(mods, "Break_Recorder_Viewer");
            string screen = Play.Click(Play.OpenViewer(), "Select File...");
            Assert.Contains("\"No logs found. Try reloading\"", screen);
            Directory.CreateDirectory(Path.Combine(mods, "Later", "Logs"));
            File.WriteAllText(Path.Combine(mods, "Later", "Logs", "a.jsonl"), "{}");
            // The log added after opening is found only because this option runs discovery again.
            Play.Click(screen, "No logs found. Try reloading");
            Assert.Equal("[Later] a.jsonl", Assert.Single(LogLoader.AvailableFiles).ToString());
        }
        finally
        {
            // Restored in finally so that later tests find the sample logs even when an assert
            // above fails.
            BreakRecorderViewerMod.ModRootDirectory = saved;
            Directory.Delete(mods, true);
        }
    }

    [Fact]
    public void TheFilterMatchesMessageOrCategoryIgnoringCase()
    {
        Play.OpenViewer();
        // Upper case "PATHING" still finds the row whose category is Pathing, and the status bar
        // shows FIL while the filter field has focus.
        string screen = Play.Filter("PATHING");
        Assert.Contains(" FIL ", screen);
        Assert.Contains(PathRow, screen);
        Assert.DoesNotContain("Raid arrived", screen);
        // "MS" matches only the message text "ms", which shows that messages are searched as well
        // as categories.
        screen = Play.Filter("MS");
        Assert.Contains("\"Tick took 48 ms\"", screen);
        Assert.DoesNotContain(PathRow, screen);
        Assert.Contains("\"No matching telemetry logs found.\"", Play.Filter("zzz"));
    }

    [Fact]
    public void TheListShowsNumberedRowsAndAClickSelectsThatEntry()
    {
        string screen = Play.OpenViewer();
        // Row numbers are padded to three characters.
        Assert.Contains("label (141,102 32x20) \"  7\"", screen);
        Assert.True(screen.IndexOf("\"Raid arrived\"") < screen.IndexOf("\"Recorder started\""));
        Assert.Contains("\"Select a log entry to view full diagnostic telemetry.\"", screen);
        screen = Play.Click(screen, "Mood break risk high");
        Assert.Contains("\"CATEGORY: Mood\"", screen);
    }

    [Fact]
    public void TheDetailPaneShowsTheSelectedEntry()
    {
        string screen = Play.Click(Play.OpenViewer(), PathRow);
        Assert.Contains("\"RECORDER TIMESTAMP: 2026-12-01 10:00:02.000\"", screen);
        Assert.Contains("\"SEVERITY LEVEL: ERROR\"", screen);
        Assert.Contains("\"CATEGORY: Pathing  |  ORIGIN MOD: Pathing Plus\"", screen);
        Assert.Contains("\"--- FORENSIC CALLSTACK & TRACE ---\"", screen);
        Assert.Contains("\"at Verse.AI.PathFinder.FindPath()\\n\tat Verse.Pawn.Tick()\"", screen);
    }

    [Fact]
    public void CopyDiagnosticPutsTheEntryOnTheClipboardAndSaysSo()
    {
        string screen = Play.Click(Play.OpenViewer(), "Save failed: C:\\Saves\\colony.rws");
        screen = Play.Click(screen, "Copy Diagnostic");
        // The clipboard keeps the severity as written, while the detail pane shows it in upper
        // case.
        Assert.Equal("--- BREAK RECORDER DIAGNOSTIC ---\nTimestamp: 2026-12-01 10:00:03.250\nSeverity: Critical\nCategory: Save\n"
            + "Message: Save failed: C:\\Saves\\colony.rws\nStackTrace:\nat Verse.SaveLoad.Write()", GUIUtility.systemCopyBuffer);
        Assert.Contains("Message: Diagnostic copied to clipboard.", screen);
    }

    [Fact]
    public void UpAndDownMoveWithinTheFilteredRowsAndStopAtTheEnds()
    {
        Play.OpenViewer();
        Play.Filter("at");
        // The first Down, with nothing selected, lands on the first filtered row; each step is
        // read back from the category in the detail pane.
        Assert.Contains("CATEGORY: General", Play.Key(KeyCode.DownArrow));
        Play.Key(KeyCode.DownArrow);
        Assert.Contains("CATEGORY: Pathing", Play.Key(KeyCode.DownArrow));
        Play.Key(KeyCode.UpArrow);
        Assert.Contains("CATEGORY: General", Play.Key(KeyCode.UpArrow));
    }

    [Fact]
    public void TheStatusBarShowsModeFileAndTheSelectedEntrysNumber()
    {
        string screen = Play.OpenViewer();
        Assert.Contains("\" NOR \"", screen);
        Assert.Contains("\"Logs/core_logic.jsonl\"", screen);
        Assert.Contains("\"0:7  |  UTF-8\"", screen);
        // "Raid arrived" is entry 0 of 7 but shows 7, so the number counts from the oldest entry;
        // with nothing selected it shows 0.
        Assert.Contains("\"7:7  |  UTF-8\"", Play.Click(screen, "Raid arrived"));
        Play.Filter("at");
        Assert.Contains("\"4:7  |  UTF-8\"", Play.Key(KeyCode.DownArrow));
    }
}
