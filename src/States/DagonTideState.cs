/*
 * Sends a tide wave up from the ground under the caster at 0.22 s of a 0.6 s cast. FixedUpdate
 * fires once, guarded by the fired flag, which OnExit also reads to decide on a refund. Fire finds
 * the ground, launches the wave there, and plays the strike, motes and sound.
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
    /// <summary>
    /// Pillar of tides. Launches a wave from the ground beneath the caster.
    /// </summary>
    public sealed class DagonTideState : DagonCastState
    {
        const float Duration = 0.6f, FireAt = 0.22f;
        internal const float Coefficient = 9f;

        bool fired;
        /// <summary>
        /// Exposes the flag for reading only.
        /// </summary>
        internal bool Fired => fired;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(1.1f);
            TakeClip(DagonClipWork.Tide, 0f, DagonClipWork.TidePlant, FireAt);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= FireAt) { fired = true; Fire(); }
            if (fixedAge >= Duration && isAuthority) outer.SetNextStateToMain();
        }

        void Fire()
        {
            // The fallback center sits 0.3 m above the feet and is used when the downward ray
            // finds nothing within 200 m.
            Vector3 center = characterBody.footPosition + Vector3.up * 0.3f;
            // The ray starts 0.5 m above the feet so that feet just inside the surface still hit
            // it. A caster 10 m in the air gets a center on the ground 10 m below.
            if (Physics.Raycast(characterBody.footPosition + Vector3.up * 0.5f, Vector3.down,
                out var hit, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                center = hit.point + Vector3.up * 0.3f;

            // The wave deals nine times damageStat.
            DagonTideWaveController.Launch(gameObject, GetTeam(), center, damageStat * Coefficient, RollCrit());
            JujutsuImpact.Strike(center, Vector3.up, DagonLanguage.Colour,
                2.5f, Duration, true, true);
            JujutsuMotes.Burst(center, Vector3.up, DagonLanguage.Colour, 1.8f, JujutsuMoteKind.Cursed, 12);
            // The sound plays at the caster's core rather than at the wave center.
            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);
        }

        /// <summary>
        /// A cast that never fired gives its charge back.
        /// </summary>
        public override void OnExit()
        {
            if (!fired && isAuthority) CursedEnergySkillDef.Refund(activatorSkillSlot);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
