/*
 * Holds the constant identifier, display name and version string that identify the mod.
 */
namespace Kitbag
{
    /// <summary>The mod's identity.</summary>
    internal static class ModInfo
    {
        public const string Guid = "com.callazo.kitbag";
        public const string Name = "Kitbag";
        public const string Version = "0.1.0";
    }
}
