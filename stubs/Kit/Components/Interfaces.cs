// Stand-in for the parent plug-in's shared interfaces, which the kit reads from the characters that
// implement them.
using RoR2;

namespace GojoSatoruMod.Components
{
    /// <summary>A body part that holds waiting ammunition and is filled by an ammo pack.</summary>
    public interface IJujutsuAmmoPackRefill
    {
        void RefillFromAmmoPack();
    }

    /// <summary>A hold that keeps a body in place; Reanchor moves the spot to where it stands now.</summary>
    public interface IJujutsuPin
    {
        void Reanchor();
    }

    public interface IHoverSource
    {
        bool IsHovering { get; }
    }

    public interface IDomainClock
    {
        float RemainingSeconds { get; }
        float FullDuration { get; }
    }

    public interface IDomainClosable
    {
        bool DomainStanding { get; }
        void AcceptDomainPress(DomainPress reason);
    }

    public interface IDomainGrowable
    {
        void DomainGrow(float newScale);
    }

    public enum GojoCpuPose
    {
        Still,
        UnlimitedVoid
    }

    /// <summary>A state that drives the body's pose while it runs; the highest priority wins.</summary>
    public interface IPosedState
    {
        bool DrivesPose { get; }
        GojoCpuPose Pose { get; }
        float PosePhase { get; }
        float PoseBob { get; }
        float PosePitch { get; }
        bool HoldsSlashPose { get; }
        int PosePriority { get; }
    }

    public static class JujutsuAmmoPack
    {
        /// <summary>After the game's own restock, every ammunition holder on the body fills up.</summary>
        internal static void Refill(On.RoR2.SkillLocator.orig_ApplyAmmoPack original, SkillLocator self)
        {
            original(self);
            foreach (IJujutsuAmmoPackRefill holder in self.GetComponents<IJujutsuAmmoPackRefill>())
                holder.RefillFromAmmoPack();
        }
    }

    public static class JujutsuWorldRules
    {
        /// <summary>A body with no motor of any kind cannot be moved, so holds leave it where it stands.</summary>
        public static bool Anchored(CharacterBody body) =>
            body && !body.characterMotor && !body.GetComponent<RigidbodyMotor>();
    }

    public sealed class RootedArmorController : UnityEngine.MonoBehaviour
    {
        private int holds;

        public bool IsRooted => holds > 0;

        public static RootedArmorController Find(CharacterBody body) => body ? body.GetComponent<RootedArmorController>() : null;

        public void Push() => holds++;

        public void Pop() => holds = System.Math.Max(0, holds - 1);
    }
}
