/*
 * Draws the viewer window: a header with the filter box and file menu, a list pane, a detail pane
 * and a status bar, redrawn on each IMGUI event. The constructor discovers log files and starts
 * loading one; all list data then comes from LogLoader's static state, and while it reports
 * loading the list pane shows only progress. The list pane and the keyboard handler each build the
 * same filtered view of LoadedEntries, and a selection is held both as an index into that view and
 * as the entry object; drawing a row brings the two back into line. The detail pane, the copy
 * button and the status counter all read that selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace BreakRecorderViewer
{
    /// <summary>
    /// A high-performance GUI log viewer inspired by the dark violet Helix editor workspace.
    /// </summary>
    public class BreakRecorderViewerWindow : Window
    {
        /// <summary>
        /// Starting size in pixels, width by height.
        /// </summary>
        public override Vector2 InitialSize => new Vector2(1050, 680);

        // Active folder context for mod discovery
        private static string _activeModRoot = "";

        // --- Custom Helix-Inspired Color Palette ---
        private static readonly Color HelixBackground = new Color(0.09f, 0.08f, 0.11f); // #16131a - Deep violet dark
        /// <summary>
        /// Background fills for panels, the status bar and its mode badge, and the selected row.
        /// </summary>
        private static readonly Color HelixPanelBg = new Color(0.12f, 0.10f, 0.14f); // #1f1a24 - Panel container
        private static readonly Color HelixStatusBarBg = new Color(0.17f, 0.13f, 0.20f); // #2c2133 - Violet interface accent
        private static readonly Color HelixStatusModeBg = new Color(0.45f, 0.25f, 0.52f); // #723f85 - Normal Mode Indigo
        private static readonly Color HelixSelectionBg = new Color(0.24f, 0.18f, 0.29f); // #3d2f4a - Hover selection
        /// <summary>
        /// Text colours: normal text for content, muted for labels and metadata.
        /// </summary>
        internal static readonly Color HelixTextNormal = new Color(0.85f, 0.82f, 0.88f); // #d9d1e0 - Crisp text
        internal static readonly Color HelixTextMuted = new Color(0.55f, 0.52f, 0.58f); // #8c8594 - Muted metadata

        // Severity accents
        private static readonly Color SeverityColorInfo = new Color(0.52f, 0.78f, 0.55f); // Green
        /// <summary>
        /// Each severity has its own colour, used for the list dot, the category tag and the
        /// severity line in the detail pane.
        /// </summary>
        private static readonly Color SeverityColorWarning = new Color(0.89f, 0.72f, 0.44f); // Amber
        private static readonly Color SeverityColorError = new Color(0.92f, 0.44f, 0.44f); // Red
        private static readonly Color SeverityColorCritical = new Color(0.96f, 0.32f, 0.40f); // Bright Magenta Red

        /// <summary>
        /// Kept separately so moving through the list does not move the detail pane, which is reset
        /// to the top on each new selection.
        /// </summary>
        private Vector2 _leftScrollPosition = Vector2.zero;
        private Vector2 _rightScrollPosition = Vector2.zero;
        /// <summary>
        /// The selected entry object; survives filter changes, unlike the index.
        /// </summary>
        private LogEntry? _selectedEntry = null;
        private string _searchQuery = "";
        /// <summary>
        /// Index into the currently filtered list, or -1 when nothing is selected.
        /// </summary>
        private int _selectedLogIndex = -1;

        // Active file selection
        private LogSourceFile? _activeFile = null;

        /// <summary>
        /// Takes the folder of this mod; discovery searches that folder's parent.
        /// </summary>
        public BreakRecorderViewerWindow(string modRoot)
        {
            // Stored in a static so the "No logs found" menu option can repeat discovery with the
            // same root.
            _activeModRoot = modRoot;
            // The game keeps running, Escape closes the window, and clicks outside it still reach
            // the game.
            forcePause = false;
            doCloseButton = false;
            doCloseX = true;
            closeOnAccept = false;
            closeOnCancel = true;
            absorbInputAroundWindow = false;

            // Discover files on launch and target the first logic log file
            LogLoader.DiscoverFiles(_activeModRoot);
            if (LogLoader.AvailableFiles.Count > 0)
            {
                // Prefers the first file whose name contains "logic", otherwise takes the first
                // file found.
                _activeFile = LogLoader.AvailableFiles.FirstOrDefault(f => f.FileName!.Contains("logic")) ?? LogLoader.AvailableFiles[0];
                LogLoader.LoadFileAsync(_activeFile.FullPath!);
            }
        }

        /// <summary>
        /// Draws the three bands, then handles keys after drawing, once layout for this event is
        /// done.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            // Force clean background override
            GUI.color = Color.white;
            Widgets.DrawBoxSolid(inRect, HelixBackground);

            // Layout regions
            float headerHeight = 45f;
            float statusBarHeight = 26f;
            // Example: with inRect height 640 the workspace gets 554 px, runs from y 50 to 604,
            // and leaves a 10 px gap above the status bar at 614.
            float contentHeight = inRect.height - headerHeight - statusBarHeight - 15f;

            Rect headerRect = new Rect(inRect.x, inRect.y, inRect.width, headerHeight);
            Rect workspaceRect = new Rect(inRect.x, inRect.y + headerHeight + 5f, inRect.width, contentHeight);
            Rect statusBarRect = new Rect(inRect.x, inRect.y + inRect.height - statusBarHeight, inRect.width, statusBarHeight);

            DrawHeader(headerRect);
            DrawWorkspace(workspaceRect);
            DrawStatusBar(statusBarRect);

            // Keyboard navigation overrides
            HandleKeyboardInput();
        }

        /// <summary>
        /// Draws the filter box and the file picker; changing the filter clears the selected index.
        /// </summary>
        private void DrawHeader(Rect rect)
        {
            Widgets.DrawBoxSolid(rect, HelixPanelBg);

            // Filter Label & Input Box
            Rect labelRect = new Rect(rect.x + 15f, rect.y + 12f, 75f, 24f);
            Text.Font = GameFont.Small;
            GUI.color = HelixTextMuted;
            Widgets.Label(labelRect, ":filter ");

            Rect inputRect = new Rect(labelRect.xMax, rect.y + 10f, 320f, 25f);
            GUI.color = HelixTextNormal;
            string oldQuery = _searchQuery;
            // The filter is applied each frame to Message and Category text, ignoring case.
            _searchQuery = Widgets.TextField(inputRect, _searchQuery);
            // An index from the old filtered list points at a different entry in the new one, so
            // it is cleared; the selected entry object is kept and the list pane finds it again.
            if (oldQuery != _searchQuery)
            {
                _selectedLogIndex = -1;
            }

            // Dynamic Dropdown for Log File discovery
            Rect dropLabelRect = new Rect(rect.xMax - 360f, rect.y + 12f, 80f, 24f);
            GUI.color = HelixTextMuted;
            Widgets.Label(dropLabelRect, "Active Log:");

            Rect dropRect = new Rect(dropLabelRect.xMax, rect.y + 10f, 260f, 25f);
            GUI.color = HelixTextNormal;
            string currentFileName = _activeFile != null ? _activeFile.ToString() : "Select File...";
            // The button shows the active file as [mod] name and opens a float menu listing every
            // discovered file.
            if (Widgets.ButtonText(dropRect, currentFileName))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>();
                foreach (LogSourceFile file in LogLoader.AvailableFiles)
                {
                    // Choosing a file clears the selection before loading; if a load is still
                    // running, the choice is ignored and the active file stays as it was.
                    options.Add(new FloatMenuOption(file.ToString(), delegate
                    {
                        if (LogLoader.IsLoading) return;
                        _activeFile = file;
                        _selectedEntry = null;
                        _selectedLogIndex = -1;
                        LogLoader.LoadFileAsync(file.FullPath!);
                    }));
                }
                if (options.Count == 0)
                {
                    // With no files found, the single option reruns discovery; the menu must be
                    // opened again to see the results.
                    options.Add(new FloatMenuOption("No logs found. Try reloading", () => LogLoader.DiscoverFiles(_activeModRoot)));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
        }

        /// <summary>
        /// Splits the workspace 40/60 between list and detail, with a 10 px gutter.
        /// </summary>
        private void DrawWorkspace(Rect rect)
        {
            float paneLeftWidth = rect.width * 0.40f;
            float paneRightWidth = rect.width - paneLeftWidth - 10f;

            Rect leftPaneRect = new Rect(rect.x, rect.y, paneLeftWidth, rect.height);
            Rect rightPaneRect = new Rect(rect.x + paneLeftWidth + 10f, rect.y, paneRightWidth, rect.height);

            // Draw pane outlines
            Widgets.DrawBoxSolid(leftPaneRect, HelixPanelBg);
            Widgets.DrawBoxSolid(rightPaneRect, HelixPanelBg);

            DrawLeftPane(leftPaneRect);
            DrawRightPane(rightPaneRect);
        }

        /// <summary>
        /// Lists the filtered entries newest first, one 44 px row each, and handles row clicks.
        /// </summary>
        private void DrawLeftPane(Rect rect)
        {
            if (LogLoader.IsLoading)
            {
                Text.Anchor = TextAnchor.MiddleCenter;
                Text.Font = GameFont.Small;
                GUI.color = HelixTextNormal;
                // Example: progress 0.374 shows as "37%".
                Widgets.Label(rect, $"{LogLoader.LoadingStatus}\n{(LogLoader.LoadingProgress * 100f).ToString("F0")}%");
                Text.Anchor = TextAnchor.UpperLeft;
                return;
            }

            List<LogEntry> filtered;
            // Locks the same list object the loader locks before swapping in new entries.
            lock (LogLoader.LoadedEntries)
            {
                // With no filter the loaded list itself is used, not a copy.
                filtered = string.IsNullOrEmpty(_searchQuery) 
                    ? LogLoader.LoadedEntries 
                    : LogLoader.LoadedEntries.Where(e => (e.Message!.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0) || (e.Category!.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            }

            if (filtered.Count == 0)
            {
                Text.Anchor = TextAnchor.MiddleCenter;
                Text.Font = GameFont.Small;
                GUI.color = HelixTextMuted;
                Widgets.Label(rect, "No matching telemetry logs found.");
                Text.Anchor = TextAnchor.UpperLeft;
                return;
            }

            float rowHeight = 44f;
            // The content rect is 16 px narrower than the pane to leave room for the vertical
            // scrollbar; every filtered row is laid out on each pass.
            Rect viewRect = new Rect(0f, 0f, rect.width - 16f, filtered.Count * rowHeight);
            Widgets.BeginScrollView(rect, ref _leftScrollPosition, viewRect);

            for (int i = 0; i < filtered.Count; i++)
            {
                var entry = filtered[i];
                Rect rowRect = new Rect(0f, i * rowHeight, viewRect.width, rowHeight);
                // A row counts as selected if it matches either the stored index or the stored
                // entry, and the assignments below align the other.
                bool isSelected = (_selectedLogIndex == i) || (_selectedEntry == entry);

                // Row Background
                if (isSelected)
                {
                    // After a filter change this restores _selectedLogIndex to the kept entry's
                    // position in the new list.
                    _selectedEntry = entry;
                    _selectedLogIndex = i;
                    Widgets.DrawBoxSolid(rowRect, HelixSelectionBg);
                }
                else if (i % 2 == 1)
                {
                    Widgets.DrawBoxSolid(rowRect, new Color(0.15f, 0.13f, 0.17f)); // slight contrast offset
                }

                Widgets.DrawHighlightIfMouseover(rowRect);
                if (Widgets.ButtonInvisible(rowRect))
                {
                    _selectedEntry = entry;
                    _selectedLogIndex = i;
                    // A new selection scrolls the detail pane back to the top.
                    _rightScrollPosition = Vector2.zero;
                }

                // Row Contents
                float xPad = 8f;

                // Line Number
                Rect lineRect = new Rect(xPad, rowRect.y + 14f, 32f, 20f);
                Text.Font = GameFont.Tiny;
                GUI.color = HelixTextMuted;
                // Rows are numbered from the bottom, so the oldest entry is 1 and the top row
                // carries the count.
                Widgets.Label(lineRect, (filtered.Count - i).ToString().PadLeft(3));

                // Severity Dot
                Rect dotRect = new Rect(lineRect.xMax + 5f, rowRect.y + 15f, 8f, 12f);
                Color dotColor = GetSeverityColor(entry.Severity);
                Widgets.DrawBoxSolid(dotRect, dotColor);

                // Entry Time & Category
                Rect timeRect = new Rect(dotRect.xMax + 10f, rowRect.y + 4f, 100f, 18f);
                Text.Font = GameFont.Tiny;
                GUI.color = HelixTextMuted;
                Widgets.Label(timeRect, entry.Timestamp.ToString("HH:mm:ss.fff"));

                Rect catRect = new Rect(timeRect.xMax + 5f, rowRect.y + 4f, rowRect.width - timeRect.xMax - 15f, 18f);
                Text.Font = GameFont.Tiny;
                GUI.color = dotColor;
                Widgets.Label(catRect, $"[{entry.Category}]");

                // Message Preview
                Rect msgRect = new Rect(dotRect.xMax + 10f, rowRect.y + 20f, rowRect.width - dotRect.xMax - 15f, 20f);
                Text.Font = GameFont.Small;
                GUI.color = HelixTextNormal;
                string cleanedMsg = entry.Message!.Replace('\n', ' ').Replace('\r', ' ');
                // Messages over 48 characters are cut to 45 plus "...", so a 60-character message
                // shows as 48 characters.
                if (cleanedMsg.Length > 48) cleanedMsg = cleanedMsg.Substring(0, 45) + "...";
                Widgets.Label(msgRect, cleanedMsg);
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Shows every field of the selected entry in a scroll view, with a button that copies them
        /// as text.
        /// </summary>
        private void DrawRightPane(Rect rect)
        {
            if (_selectedEntry == null)
            {
                Text.Anchor = TextAnchor.MiddleCenter;
                Text.Font = GameFont.Small;
                GUI.color = HelixTextMuted;
                Widgets.Label(rect, "Select a log entry to view full diagnostic telemetry.");
                Text.Anchor = TextAnchor.UpperLeft;
                return;
            }

            // Draw Detailed Log Diagnostic
            float padding = 15f;
            // Leaves padding on both sides and 16 px for the scrollbar.
            float contentWidth = rect.width - padding * 2f - 16f;
            float lineH = 22f;

            // Compute expected heights
            string messageText = _selectedEntry.Message + "\n\n" + _selectedEntry.StackTrace;
            // Scroll height is the measured message and stack text plus 120 px reserved for the
            // fixed rows and the copy button.
            float calculatedTextHeight = Text.CalcHeight(messageText, contentWidth) + 120f;
            Rect viewRect = new Rect(0f, 0f, rect.width - 24f, calculatedTextHeight);

            Widgets.BeginScrollView(rect, ref _rightScrollPosition, viewRect);

            float curY = padding;

            // Timestamp & Severity
            Text.Font = GameFont.Tiny;
            GUI.color = HelixTextMuted;
            Widgets.Label(new Rect(padding, curY, contentWidth, lineH), $"RECORDER TIMESTAMP: {_selectedEntry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff")}");
            curY += lineH;

            Color dotColor = GetSeverityColor(_selectedEntry.Severity);
            GUI.color = dotColor;
            Text.Font = GameFont.Small;
            // The enum name in capitals, for example "ERROR".
            Widgets.Label(new Rect(padding, curY, contentWidth, lineH), $"SEVERITY LEVEL: {_selectedEntry.Severity.ToString().ToUpper()}");
            curY += lineH + 5f;

            // Category & Source
            GUI.color = HelixTextMuted;
            string catStr = $"CATEGORY: {_selectedEntry.Category}";
            // The origin mod is appended only when the entry has one.
            if (!string.IsNullOrEmpty(_selectedEntry.SourceMod)) catStr += $"  |  ORIGIN MOD: {_selectedEntry.SourceMod}";
            Widgets.Label(new Rect(padding, curY, contentWidth, lineH), catStr);
            curY += lineH;

            // Divider
            GUI.color = HelixSelectionBg;
            Widgets.DrawLineHorizontal(padding, curY, contentWidth);
            curY += 10f;

            // Message Body
            GUI.color = HelixTextNormal;
            Text.Font = GameFont.Small;
            // Each block is measured at the content width so the next element starts below it.
            float msgTextHeight = Text.CalcHeight(_selectedEntry.Message, contentWidth);
            Widgets.Label(new Rect(padding, curY, contentWidth, msgTextHeight), _selectedEntry.Message);
            curY += msgTextHeight + 15f;

            // Stack Trace
            if (!string.IsNullOrEmpty(_selectedEntry.StackTrace))
            {
                GUI.color = HelixTextMuted;
                Text.Font = GameFont.Tiny;
                Widgets.Label(new Rect(padding, curY, contentWidth, lineH), "--- FORENSIC CALLSTACK & TRACE ---");
                curY += lineH + 5f;

                GUI.color = new Color(0.81f, 0.70f, 0.89f); // Slightly pinkish-plum trace highlight
                string stackText = _selectedEntry.StackTrace;
                float traceHeight = Text.CalcHeight(stackText, contentWidth);
                Widgets.Label(new Rect(padding + 5f, curY, contentWidth, traceHeight), stackText);
                curY += traceHeight + 15f;
            }

            // Copy Clipboard Button
            GUI.color = Color.white;
            Rect copyBtnRect = new Rect(padding, curY, 150f, 30f);
            if (Widgets.ButtonText(copyBtnRect, "Copy Diagnostic"))
            {
                // The copied text holds timestamp, severity, category, message and trace, but not
                // the source mod.
                string diagText = $"--- BREAK RECORDER DIAGNOSTIC ---\nTimestamp: {_selectedEntry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff")}\nSeverity: {_selectedEntry.Severity}\nCategory: {_selectedEntry.Category}\nMessage: {_selectedEntry.Message}\nStackTrace:\n{_selectedEntry.StackTrace}";
                GUIUtility.systemCopyBuffer = diagText;
                Messages.Message("Diagnostic copied to clipboard.", MessageTypeDefOf.TaskCompletion, false);
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Draws the mode badge, the active file name and a position counter.
        /// </summary>
        private void DrawStatusBar(Rect rect)
        {
            Widgets.DrawBoxSolid(rect, HelixStatusBarBg);

            // Mode badge (NOR on the left)
            float modeWidth = 60f;
            Rect modeRect = new Rect(rect.x, rect.y, modeWidth, rect.height);
            Widgets.DrawBoxSolid(modeRect, HelixStatusModeBg);

            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = Color.white;
            // FIL while a filter is active, NOR otherwise.
            string modeLabel = string.IsNullOrEmpty(_searchQuery) ? " NOR " : " FIL ";
            Widgets.Label(modeRect, modeLabel);

            // Current File Path (inside status bar)
            Rect pathRect = new Rect(modeRect.xMax + 10f, rect.y + 4f, 400f, rect.height - 4f);
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = HelixTextMuted;
            string fileLabel = _activeFile != null ? $"Logs/{_activeFile.FileName}" : "no_file_loaded";
            Widgets.Label(pathRect, fileLabel);

            // Right Status Indicators (e.g. line/col, file encoding)
            Rect encRect = new Rect(rect.xMax - 260f, rect.y + 4f, 240f, rect.height - 4f);
            Text.Anchor = TextAnchor.MiddleRight;
            GUI.color = HelixTextNormal;
            int totalCount = LogLoader.LoadedEntries.Count;
            // The selected entry's own bottom-up number in the loaded list, as its row shows with no
            // filter, against the full loaded count; example: with 200 entries and the newest selected
            // it shows 200:200 under any filter, and with no selection it shows 0.
            int currentSelVal = _selectedLogIndex != -1 ? (totalCount - LogLoader.LoadedEntries.IndexOf(_selectedEntry!)) : 0;
            // The encoding text is fixed and does not come from the file.
            string encStr = $"{currentSelVal}:{totalCount}  |  UTF-8";
            Widgets.Label(encRect, encStr);

            // Anchor and font go back to their defaults so later drawing does not inherit them.
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// Moves the selection with the Up and Down arrows through the same filtered view the list
        /// pane shows.
        /// </summary>
        private void HandleKeyboardInput()
        {
            // Handles basic scrolling using the arrow keys
            if (Event.current.type == EventType.KeyDown)
            {
                // Calculate filtered list
                List<LogEntry> filtered = LogLoader.LoadedEntries;
                if (!string.IsNullOrEmpty(_searchQuery))
                {
                    // Same match rule as the list pane, so indices line up with the drawn rows.
                    filtered = filtered.Where(e => (e.Message!.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0) || (e.Category!.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                }

                if (filtered.Count > 0)
                {
                    if (Event.current.keyCode == KeyCode.DownArrow)
                    {
                        // From no selection (-1) Down selects the top row; at the last row it
                        // stays there.
                        _selectedLogIndex = Mathf.Min(_selectedLogIndex + 1, filtered.Count - 1);
                        _selectedEntry = filtered[_selectedLogIndex];
                        _rightScrollPosition = Vector2.zero;
                        // Marks the key as used so other controls do not act on it too.
                        Event.current.Use();
                    }
                    else if (Event.current.keyCode == KeyCode.UpArrow)
                    {
                        // From -1 Up also lands on row 0.
                        _selectedLogIndex = Mathf.Max(_selectedLogIndex - 1, 0);
                        _selectedEntry = filtered[_selectedLogIndex];
                        _rightScrollPosition = Vector2.zero;
                        Event.current.Use();
                    }
                }
            }
        }

        /// <summary>
        /// Maps a severity to its accent colour; a value outside the four named ones gets the
        /// normal text colour.
        /// </summary>
        private Color GetSeverityColor(LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Info: return SeverityColorInfo;
                case LogSeverity.Warning: return SeverityColorWarning;
                case LogSeverity.Error: return SeverityColorError;
                case LogSeverity.Critical: return SeverityColorCritical;
                default: return HelixTextNormal;
            }
        }
    }
}
