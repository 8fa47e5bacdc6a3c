/*
 * Holds the assembly's version string as a compile-time constant.
 */
namespace GojoSatoruMod.Dagon
{
    internal static class GeneratedVersion
    {
        internal const string Value = "1.4.4";
    }
}
