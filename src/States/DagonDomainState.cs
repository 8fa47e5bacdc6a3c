/*
 * Runs a two-second rooted cast, then opens the domain. OnEnter stores a flat facing, suspends
 * gravity, shows the cut-in card and pushes rooted armor. FixedUpdate reapplies the lock and the
 * gravity suspension on every tick, opens the domain once at CastDuration, and leaves a further
 * 0.4 s later. OnExit undoes each of these: it restores gravity only if this state turned it off,
 * releases the cut-in, pops the armor, and refunds when the domain never opened.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.States
{
    /// <summary>
    /// Borrowed domain. Holds the caster still on the Unlimited Void pose for the cast, then
    /// opens the domain field at the caster and seals a 24 m barrier around it.
    /// </summary>
    public sealed class DagonDomainState : BaseSkillState, IPosedState
    {
        internal const float CastDuration = 2f;
        const float Settle                = 0.4f;

        bool activated;
        bool gravitySuspended;
        Vector3 lockedFacing;
        DomainCast cutIn;

        bool IPosedState.DrivesPose => true;
        GojoCpuPose IPosedState.Pose => GojoCpuPose.UnlimitedVoid;
        /// <summary>
        /// Runs from 0 to 1 over the cast, for example 0.5 at 1 s, and holds at 1 through the
        /// settle.
        /// </summary>
        float IPosedState.PosePhase => Mathf.Clamp01(fixedAge / CastDuration);
        float IPosedState.PoseBob => 0f;
        float IPosedState.PosePitch => 0f;
        bool IPosedState.HoldsSlashPose => false;
        int IPosedState.PosePriority => 30;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(CastDuration + 1f);
            // The facing is flattened onto the horizontal plane so the lock keeps the caster
            // upright; a forward pointing straight up projects to near zero, which LockMovement
            // then ignores.
            lockedFacing = characterDirection ? Vector3.ProjectOnPlane(characterDirection.forward, Vector3.up).normalized
                                              : Vector3.ProjectOnPlane(characterBody.transform.forward, Vector3.up).normalized;
            // Recording the suspension lets OnExit restore gravity only when this state is the one
            // that disabled it.
            if (characterMotor && characterMotor.useGravity) { gravitySuspended = true; characterMotor.useGravity = false; }
            LockMovement();
            // Cut-in card for the length of the cast.
            cutIn = DomainCutIn.Announce(characterBody, DomainShots.Dagon, CastDuration, isAuthority);
            // Paired with the Pop in OnExit, so every exit path releases the armor.
            RootedArmorController.Find(characterBody)?.Push();
            // Whoosh and voice line at cast start.
            JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.6f);
            DagonAssets.PlayDomainVoice(characterBody.corePosition);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            LockMovement();
            // Checked again on every tick in case gravity was turned back on during the cast.
            if (characterMotor && characterMotor.useGravity) { gravitySuspended = true; characterMotor.useGravity = false; }
            if (!activated && fixedAge >= CastDuration)
            {
                activated = true;
                cutIn?.Seal();
                Open();
            }
            // With the 0.4 s settle, the state ends at 2.4 s.
            if (fixedAge >= CastDuration + Settle && isAuthority) outer.SetNextStateToMain();
        }

        void Open()
        {
            Vector3 center = characterBody.corePosition;
            // A body without the field component still gets the barrier visual and sound.
            characterBody.GetComponent<DagonDomainField>()?.Activate(center, damageStat);
            DomainBarrierVisual.SpawnSeal(center, DagonLanguage.Colour,
                DagonDomainField.Radius, GojoTechniqueStyle.Dagon);
            JujutsuSfxAssets.PlayMeleeHeavy(center);
        }

        void LockMovement()
        {
            // Only the authority writes motor velocity and facing.
            if (!isAuthority) return;
            if (characterMotor) { characterMotor.velocity = Vector3.zero; characterMotor.rootMotion = Vector3.zero; }
            if (characterDirection && lockedFacing.sqrMagnitude > 0.01f)
            { characterDirection.moveVector = lockedFacing; characterDirection.forward = lockedFacing; }
        }

        public override void OnExit()
        {
            if (gravitySuspended)
            {
                gravitySuspended = false;
                if (characterMotor) characterMotor.useGravity = true;
            }
            cutIn?.Release();
            cutIn = null;
            RootedArmorController.Find(characterBody)?.Pop();
            // A cast interrupted before it opens the domain gives its charge back.
            if (!activated && isAuthority) CursedEnergySkillDef.Refund(activatorSkillSlot);
            base.OnExit();
        }

        /// <summary>
        /// Needs PrioritySkill or higher to interrupt, a higher bar than the Skill priority the
        /// other casts here use.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
