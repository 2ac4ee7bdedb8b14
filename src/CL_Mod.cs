/*
 * Registers the viewer with the game: it stores this mod's folder, applies the Harmony patches in
 * this assembly and adds a settings page with an open button. A postfix on the in-game UI root
 * opens or closes the viewer on Ctrl+L. Both routes go through OpenViewer, which closes an open
 * viewer rather than adding a second one.
 */
using HarmonyLib;
using RimWorld;
using System;
using UnityEngine;
using Verse;

namespace BreakRecorderViewer
{
    /// <summary>
    /// Mod Entry Point. Initializes Harmony patch and settings categories.
    /// </summary>
    public class BreakRecorderViewerMod : Mod
    {
        /// <summary>
        /// This mod's root folder, used as the starting point for log discovery.
        /// </summary>
        public static string ModRootDirectory = "";

        public BreakRecorderViewerMod(ModContentPack content) : base(content)
        {
            ModRootDirectory = content.RootDir;
            try
            {
                Harmony harmony = new Harmony("breakrecorder.viewer");
                // PatchAll applies every [HarmonyPatch] class in this assembly, including the
                // keyboard shortcut below.
                harmony.PatchAll();
                Log.Message("[Break Recorder: Viewer] Helix Diagnostic Engine Initialized. Press [Ctrl + L] or use Mod Settings to open.");
            }
            catch (Exception ex)
            {
                Log.Error($"[Break Recorder: Viewer] Error during startup initialization: {ex.Message}");
            }
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            GUI.color = BreakRecorderViewerWindow.HelixTextNormal;
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 36f), "Break Recorder: Viewer");

            Text.Font = GameFont.Small;
            GUI.color = BreakRecorderViewerWindow.HelixTextMuted;
            string desc = "An interactive, high-performance in-game diagnostic dashboard inspired by the Helix terminal editor. Reads your asynchronous JSONL telemetry logs in real-time from active Break Recorder modules.";
            // The description is measured so the button can sit just below it.
            float descHeight = Text.CalcHeight(desc, inRect.width - 20f);
            Widgets.Label(new Rect(inRect.x, inRect.y + 40f, inRect.width - 20f, descHeight), desc);

            Rect openBtn = new Rect(inRect.x, inRect.y + 45f + descHeight, 320f, 40f);
            GUI.color = Color.white;
            if (Widgets.ButtonText(openBtn, "Open Diagnostic Viewer (:launch)"))
            {
                OpenViewer();
            }

            base.DoSettingsWindowContents(inRect);
        }

        public override string SettingsCategory()
        {
            return "Break Recorder: Viewer";
        }

        /// <summary>
        /// Acts as a toggle: removes an open viewer, otherwise opens a new one, which starts
        /// discovery and loading again.
        /// </summary>
        public static void OpenViewer()
        {
            var existingWindow = Find.WindowStack.WindowOfType<BreakRecorderViewerWindow>();
            if (existingWindow != null)
            {
                Find.WindowStack.TryRemove(existingWindow);
            }
            else
            {
                Find.WindowStack.Add(new BreakRecorderViewerWindow(ModRootDirectory));
            }
        }
    }

    /// <summary>
    /// Hooks into RimWorld's root UI loop to open or close the viewer via Ctrl + L shortcut.
    /// </summary>
    [HarmonyPatch(typeof(UIRoot_Play), "UIRootOnGUI")]
    public static class KeyboardShortcutPatch
    {
        /// <summary>
        /// Runs after UIRoot_Play.UIRootOnGUI on each GUI event, so the shortcut works only while a
        /// game is being played.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            if (Event.current.type == EventType.KeyDown && Event.current.control && Event.current.keyCode == KeyCode.L)
            {
                BreakRecorderViewerMod.OpenViewer();
                // Consumes the key event so nothing else handles the same Ctrl+L.
                Event.current.Use();
            }
        }
    }
}
