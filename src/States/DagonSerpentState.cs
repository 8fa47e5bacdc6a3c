using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.Dagon.Visuals;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.States
{
    /// <summary>
    /// Serpentine fang. Strongest single hit, homing on the first enemy in the aim cone.
    /// </summary>
    public sealed class DagonSerpentState : DagonCastState
    {
        const float Duration = 0.5f, FireAt = 0.2f;
        internal const float Coefficient = 6f;
        const float HuntRange = 60f;
        internal const float HuntConeDegrees = 30f;

        bool fired;
        Vector3 aimOrigin, aimDirection;
        bool fromWire;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(0.9f);
            // Without this the client would replace the sender's aim with its own.
            if (!fromWire) // an aim ray sent with the state arrives in OnDeserialize, before OnEnter
            {
                Ray aim = GetAimRay();
                aimOrigin = aim.origin; aimDirection = aim.direction;
            }
            // Thrust whoosh, at the body.
            JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.8f);
            TakeClip(DagonClipWork.Thrust, 0f, DagonClipWork.ThrustOut, FireAt);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(aimOrigin);
            writer.Write(aimDirection);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            aimOrigin = reader.ReadVector3();
            aimDirection = reader.ReadVector3();
            fromWire = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= FireAt) { fired = true; Fire(); }
            if (fixedAge >= Duration && isAuthority) outer.SetNextStateToMain();
        }

        void Fire()
        {
            Ray aim = new Ray(aimOrigin, aimDirection);
            // Muzzle sits 1.5 m ahead along the aim.
            Vector3 origin = aim.origin + aim.direction * 1.5f;
            // Pull the spawn back in front of any wall between the aim origin and the muzzle.
            if (Physics.Linecast(aim.origin, origin, out var wall, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                origin = wall.point - aim.direction * 0.3f;

            TeamIndex team = GetTeam();
            // Target may be null when no enemy is within 60 m and 30 degrees; the fang still flies
            // along the aim.
            CharacterBody target = DagonHunt.First(team, aim, HuntRange, HuntConeDegrees, characterBody);
            DagonSerpentController.Launch(gameObject, team, origin, aim.direction,
                damageStat * Coefficient, RollCrit(), target);
            JujutsuMotes.Burst(origin, aim.direction, DagonLanguage.Colour, 1.2f, JujutsuMoteKind.Cursed, 10);
        }

        /// <summary>
        /// A fang that never fired gives its charge back.
        /// </summary>
        public override void OnExit()
        {
            if (!fired && isAuthority) CursedEnergySkillDef.Refund(activatorSkillSlot);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
