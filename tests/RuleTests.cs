// The rules the jobs rest on: parsing a line, load errors, and naming discovered files by mod.
using BreakRecorderViewer;
using Xunit;

/// <summary>
/// These tests call LogEntry.Parse and LogLoader directly, without the UI; the load tests share the
/// loader's static state, so they rely on Play disabling parallel runs.
/// </summary>
public class RuleTests
{
    [Fact]
    public void ParseReadsEitherKeySpellingAndFallsBackWhenKeysAreMissing()
    {
        // camelCase keys are read the same as the capitalised spellings.
        var lower = LogEntry.Parse("{\"message\":\"m\",\"stackTrace\":\"s\",\"category\":\"c\",\"sourceMod\":\"o\"}")!;
        Assert.Equal(("m", "s", "c", "o"), (lower.Message, lower.StackTrace, lower.Category, lower.SourceMod));
        Assert.Equal("t", LogEntry.Parse("{\"CallStack\":\"t\"}")!.StackTrace);
        var empty = LogEntry.Parse("{}")!;
        // With no keys the message falls back to the raw line itself, the category to General and
        // the severity to Info.
        Assert.Equal(("{}", "", "General", "", LogSeverity.Info), (empty.Message, empty.StackTrace, empty.Category, empty.SourceMod, empty.Severity));
    }

    [Theory]
    [InlineData("\"Error\"", LogSeverity.Error)]
    [InlineData("\"redlog\"", LogSeverity.Error)]
    [InlineData("\"WARNING\"", LogSeverity.Warning)]
    [InlineData("\"YellowLog\"", LogSeverity.Warning)]
    [InlineData("\"Critical\"", LogSeverity.Critical)]
    [InlineData("\"Exception\"", LogSeverity.Critical)]
    [InlineData("\"Fatal\"", LogSeverity.Info)]
    [InlineData("2", LogSeverity.Info)]
    public void ParseMapsEachSeveritySpellingAndLeavesUnknownOnesInfo(string value, LogSeverity expected)
    {
        // Matching ignores case; "Fatal" and a bare number both fall back to Info.
        Assert.Equal(expected, LogEntry.Parse("{\"Severity\":" + value + "}")!.Severity);
    }

    [Fact]
    public void ParseReadsTheTimestampAndStampsOtherLinesWithTheParseTime()
    {
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 2), LogEntry.Parse("{\"timestamp\":\"2026-12-01T10:00:02\"}")!.Timestamp);
        // A timestamp that cannot be parsed, or a line that is not JSON, gets a time between a
        // minute ago and now, meaning the time it was parsed.
        foreach (string line in new[] { "{\"Timestamp\":\"soon\"}", "not json at all" })
            Assert.InRange(LogEntry.Parse(line)!.Timestamp, DateTime.Now.AddMinutes(-1), DateTime.Now);
        var plain = LogEntry.Parse("not json at all")!;
        Assert.Equal(("not json at all", "General", "not json at all"), (plain.Message, plain.Category, plain.RawJson));
    }

    [Fact]
    public void ParseUnescapesStringsAndReadsNullAndBareValues()
    {
        Assert.Equal("a\nb\tc\"d\\e", LogEntry.Parse("{\"Message\":\"a\\nb\\tc\\\"d\\\\e\"}")!.Message);
        var nulls = LogEntry.Parse("{\"Category\":null,\"SourceMod\": null }")!;
        // A JSON null is treated like a missing key, so the same fallbacks apply.
        Assert.Equal(("General", ""), (nulls.Category, nulls.SourceMod));
        // A bare value is taken as text, with the surrounding spaces dropped.
        Assert.Equal("42", LogEntry.Parse("{\"Category\": 42 ,\"Message\":\"x\"}")!.Category);
        // An unterminated string keeps everything up to the end of the line.
        Assert.Equal("cut off", LogEntry.Parse("{\"Message\":\"cut off")!.Message);
        // An empty line yields no entry at all, unlike a non-JSON line, which still becomes one.
        Assert.Null(LogEntry.Parse(""));
    }

    [Fact]
    public void LoadReportsAMissingOrEmptyFileAndIgnoresASecondLoadWhileOneRuns()
    {
        static void LoadAndWait(string path)
        {
            LogLoader.LoadFileAsync(path);
            Play.WaitForLoad();
        }
        LoadAndWait(Path.Combine(Play.Mods, "missing.jsonl"));
        Assert.Equal("File not found.", LogLoader.LoadingStatus);
        LoadAndWait(Path.Combine(Play.Mods, "Break_Recorder_Pawn_Tracker", "Logs", "empty.jsonl"));
        Assert.Equal("Log file is empty.", LogLoader.LoadingStatus);
        // An empty file leaves no entries, even though the earlier loads had filled the list.
        Assert.Empty(LogLoader.LoadedEntries);

        string big = Path.GetTempFileName();
        File.WriteAllLines(big, Enumerable.Repeat("{}", 100000));
        // This load is still running when the next call arrives, so that second load is ignored
        // and all 100000 entries come from the first file.
        LogLoader.LoadFileAsync(big);
        LoadAndWait(Path.Combine(Play.Mods, "Break_Recorder_Pawn_Tracker", "Logs", "pawn_events.jsonl"));
        Assert.Equal(("Success", 100000), (LogLoader.LoadingStatus, LogLoader.LoadedEntries.Count));
        File.Delete(big);
    }

    [Fact]
    public void DiscoveryNamesFilesByTheirModFolderAndSkipsOthers()
    {
        string mods = Directory.CreateTempSubdirectory().FullName;
        try
        {
            foreach (string folder in new[] { "Break_Recorder_Deep_Save_Data", "My_Mod" })
            {
                Directory.CreateDirectory(Path.Combine(mods, folder, "Logs"));
                // An empty .jsonl file is still listed.
                File.WriteAllText(Path.Combine(mods, folder, "Logs", "a.jsonl"), "");
            }
            // Only .jsonl files count, and a folder with no Logs directory is skipped.
            File.WriteAllText(Path.Combine(mods, "My_Mod", "Logs", "notes.txt"), "");
            Directory.CreateDirectory(Path.Combine(mods, "No_Logs"));
            // The path given need not exist; its sibling folders are scanned, and
            // "Break_Recorder_Deep_Save_Data" becomes "Deep Save Data" and "My_Mod" becomes "My
            // Mod".
            LogLoader.DiscoverFiles(Path.Combine(mods, "Viewer"));
            Assert.Equal(new[] { "[Deep Save Data] a.jsonl", "[My Mod] a.jsonl" }, LogLoader.AvailableFiles.Select(f => f.ToString()).OrderBy(s => s));
        }
        finally
        {
            Directory.Delete(mods, true);
        }
    }
}
