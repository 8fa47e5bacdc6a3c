// Stand-in for two of the game's namespaces that the plug-in imports without using a type from
// them; each needs one type to exist for the import to resolve.
namespace RoR2.Orbs
{
    public abstract class Orb
    {
    }
}

namespace RoR2.Networking
{
    public static class NetworkManagerSystem
    {
    }
}
