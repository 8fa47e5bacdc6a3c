/*
 * Byte-backed enum naming three kinds: Recall, Ride and ApexBurst.
 */
namespace GojoSatoruMod.Dagon.Components
{
    internal enum DagonBathynomusKind : byte
    {
        Recall,
        Ride,
        ApexBurst
    }
}
