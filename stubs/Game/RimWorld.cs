/*
 * Stand-in of the game's RimWorld types the mod uses; not the game's code.
 */
using Verse;

namespace RimWorld
{
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef TaskCompletion = new MessageTypeDef();
    }

    /// <summary>The in-game UI root: each GUI event draws the window stack.</summary>
    public class UIRoot_Play
    {
        public virtual void UIRootOnGUI() => Find.WindowStack.WindowStackOnGUI();
    }
}
