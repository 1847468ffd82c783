namespace Rift.Integration
{
    /// <summary>
    /// Skill block asked of the skill-tree plug-in while a silence lasts. The block is held here
    /// and handed on to the plug-in through SkillTreeBridge, which refuses its skill use with the
    /// message until the block ends.
    /// </summary>
    internal static class SkillTreeSilence
    {
        internal static float Until { get; private set; }
        internal static string Message { get; private set; } = "";

        internal static void SetUntil(float until, string message)
        {
            Until = until;
            Message = message ?? "";
            SkillTreeBridge.TryBlockSkills(Until, Message);
        }

        internal static void Clear()
        {
            Until = 0f;
            Message = "";
            SkillTreeBridge.TryClearSkillBlock();
        }
    }
}
