/*
 * Shields the caster partway through a short cast. OnEnter starts the bubble clip, and FixedUpdate
 * applies the shield and its burst effects at 0.2 s, then returns to the main state at 0.5 s. The
 * applied flag is shared between FixedUpdate and OnExit, so a cast that ends early can be told
 * apart from one that shielded.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.Dagon.Visuals;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.States
{
    public sealed class DagonBubbleState : DagonCastState
    {
        const float Duration = 0.5f, ApplyAt = 0.2f;
        bool applied;

        public override void OnEnter()
        {
            base.OnEnter();
            TakeClip(DagonClipWork.Bubble, 0f, DagonClipWork.BubbleWide, ApplyAt);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The flag latches the effect; fixedAge keeps growing, so without it the shield would
            // reapply on every tick after 0.2 s.
            if (!applied && fixedAge >= ApplyAt)
            {
                applied = true;
                DagonBubble.Shield(characterBody);
                JujutsuImpact.Strike(characterBody.corePosition, Vector3.up,
                    DagonLanguage.Colour, 5.25f, 0.4f, true, true);
                JujutsuMotes.Burst(characterBody.corePosition, Vector3.up, DagonLanguage.Colour, 2.5f, JujutsuMoteKind.Cursed, 16);
            }
            // Only the authority side moves the machine back to its main state.
            if (fixedAge >= Duration && isAuthority) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Only a cast that actually shields keeps its charge; one that exits before the
        /// shield goes up is refunded.
        /// </summary>
        public override void OnExit()
        {
            if (!applied && isAuthority) CursedEnergySkillDef.Refund(activatorSkillSlot);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
