namespace Rift.Integration
{
    /// <summary>
    /// Skill block asked of the skill-tree plug-in while a silence lasts. The plug-in has no known
    /// member for it, so the block is only held here.
    /// </summary>
    internal static class SkillTreeSilence
    {
        internal static float Until { get; private set; }
        internal static string Message { get; private set; } = "";

        internal static void SetUntil(float until, string message)
        {
            Until = until;
            Message = message ?? "";
        }

        internal static void Clear()
        {
            Until = 0f;
            Message = "";
        }
    }
}
