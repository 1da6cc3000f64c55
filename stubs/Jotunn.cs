// Stand-in for the helper library (Jotunn): its GUID, which plug-ins name as a dependency, and the
// network compatibility declaration. Declarations only: checking them on joining is the host's part.
namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    using System;

    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        Patch,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) : Attribute
    {
        public CompatibilityLevel Level { get; } = level;
        public VersionStrictness Strictness { get; } = strictness;
    }
}
