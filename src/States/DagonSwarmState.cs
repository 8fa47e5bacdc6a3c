using System.Collections.Generic;
using EntityStates;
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
    /// Send the fish out. Small orders fan out toward the aim point as one volley, hunter fish
    /// locking onto the first enemy in the aim cone. Big orders throw ferocious fish at the aim
    /// point, each locking onto the first enemy within 50 m along the aim.
    /// </summary>
    public sealed class DagonSwarmState : DagonCastState
    {
        /// <summary>
        /// Fire happens at this share of the scaled duration; at attack speed 2 the cast lasts 0.3
        /// s and fish leave at 0.045 s.
        /// </summary>
        const float BaseDuration = 0.6f, FireShare = 0.15f;
        internal const float Coefficient = 1f;
        const float HunterLockRange = 60f, AimReach = 80f, AimBodyRadius = 1f;
        internal const float HunterLockConeDegrees = 20f;
        /// <summary>
        /// Delay between successive fish in a small volley, divided by attack speed at launch; the
        /// sixth fish leaves 0.1 s after the first at speed 1.
        /// </summary>
        const float Ripple = 0.02f;

        // Per-slot offsets for a fan of six: sideways, upward, and a scale on each fish's reach.
        static readonly float[] Across = { 0f, -0.35f, 0.35f, -0.6f, 0.6f, 0f };
        static readonly float[] Lift   = { 0f,  0.18f, 0.18f, -0.15f, -0.15f, 0.3f };
        static readonly float[] Pace   = { 1f, 0.98f, 0.98f, 0.96f, 0.96f, 1.02f };
        /// <summary>
        /// Shared across casts and cleared before use; holds at most the one locked hunter target
        /// per cast, so every hunter in a volley chases the same body.
        /// </summary>
        static readonly List<CharacterBody> candidates = new List<CharacterBody>(1);
        /// <summary>
        /// Filled by the shoal or by Improvise and cleared at the end of Fire; an early return on
        /// an empty list leaves nothing behind.
        /// </summary>
        static readonly List<DagonShoal.Thrown> thrown = new List<DagonShoal.Thrown>(6);

        float duration;
        bool fired;
        Vector3 aimOrigin, aimDirection;
        DagonShoal.Order order;
        bool fromWire;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = BaseDuration / attackSpeedStat;
            // Keeps the aim pose for one extra base duration past the cast.
            characterBody.SetAimTimer(duration + BaseDuration);
            // Clients rebuild aim and order from the wire.
            if (!fromWire) // an order sent with the state arrives in OnDeserialize, before OnEnter
            {
                Ray aim = GetAimRay();
                aimOrigin = aim.origin; aimDirection = aim.direction;
                var shoal = GetComponent<DagonShoal>();
                // With no shoal component a default order of six is thrown from in front of the
                // caster.
                if (!shoal) order = new DagonShoal.Order { Count = DagonShoal.VolleySize };
                else if (!shoal.TryCollect(out order))
                {
                    // When nothing is waiting to be collected, plan a fresh order and collect it
                    // so the shoal treats it as taken.
                    order = shoal.Plan(true);
                    shoal.TryCollect(out _);
                }
            }
            // An empty order plays no clip and no call; Fire also returns early on it.
            if (order.IsEmpty) return;

            // Small orders alternate left and right swims by blocks of six on the head index:
            // heads 0 to 5 swim right, 6 to 11 left.
            string swim = order.Big ? DagonClipWork.SendBig : (order.Head / 6 & 1) == 0 ? DagonClipWork.SendR : DagonClipWork.SendL;
            float anchor = order.Big ? DagonClipWork.SendBigPalms : DagonClipWork.SendPoint;
            float from = order.Big ? DagonClipWork.SendBigFrom : DagonClipWork.SendFrom;
            TakeClip(swim, from, anchor, duration * FireShare);
            if (isAuthority) DagonAssets.PlaySwarmCall(characterBody.corePosition);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(aimOrigin);
            writer.Write(aimDirection);
            writer.Write(order.Head);
            // Count and the Big flag share one byte, so Count must stay below 128; 6 with Big set
            // goes out as 134.
            writer.Write((byte)(order.Count | (order.Big ? 128 : 0)));
            writer.Write(order.Remaining);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            aimOrigin = reader.ReadVector3();
            aimDirection = reader.ReadVector3();
            order.Head = reader.ReadUInt16();
            byte packed = reader.ReadByte();
            order.Count = (byte)(packed & 0x7F);
            order.Big = (packed & 128) != 0;
            order.Remaining = reader.ReadByte();
            // Marks aim and order as already set so OnEnter does not overwrite them with a local
            // aim ray.
            fromWire = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fires exactly once, on server and clients alike, from the stored aim rather than a
            // fresh aim ray.
            if (!fired && fixedAge >= duration * FireShare) { fired = true; Fire(); }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        void Fire()
        {
            if (order.IsEmpty) return;
            Ray aim = new Ray(aimOrigin, aimDirection);
            TeamIndex team = GetTeam();
            var shoal = GetComponent<DagonShoal>();
            if (shoal) shoal.Release(order, thrown);
            else Improvise(aim);
            if (thrown.Count == 0) return;                // nothing to throw

            // Computed here from the stored ray, so each machine resolves the convergence point
            // itself.
            Vector3 aimPoint = AimPoint(aim, team, characterBody);
            // One right/up frame per cast, falling back to the right axis only when the aim
            // is straight up or down — the whole fan puts its spread on one plane.
            Vector3 right = Vector3.Cross(aim.direction, Vector3.up);
            // Crossing with up gives zero when aiming straight up or down, so the right axis is
            // used instead.
            if (right.sqrMagnitude < 1e-4f) right = Vector3.Cross(aim.direction, Vector3.right);
            right.Normalize();
            Vector3 up = Vector3.Cross(right, aim.direction);

            candidates.Clear();
            // Only small orders share a volley object; ferocious fish launch independently.
            var volley = order.Big ? null : new DagonFishController.Volley();
            Vector3 heart = Vector3.zero;
            for (int n = 0; n < thrown.Count; n++)
            {
                DagonShoal.Thrown one = thrown[n];
                heart += one.Position;
                if (order.Big) { ThrowFerocious(team, aim, one, aimPoint); continue; }
                // Offsets repeat every six fish, so a seventh takes the first slot's place.
                int slot = n % 6;
                Vector3 wanted = aimPoint + right * Across[slot] + up * Lift[slot] - one.Position;
                // A fish already sitting on its target point flies straight along the aim.
                wanted = wanted.sqrMagnitude > 1e-4f ? wanted.normalized : aim.direction;

                CharacterBody target = null;
                if (one.Hunter)
                {
                    // Looks up a hunter target once per cast and reuses it for every later hunter.
                    if (candidates.Count == 0)
                        DagonHunt.Collect(team, aim, HunterLockRange, HunterLockConeDegrees, candidates, 1, characterBody);
                    target = candidates.Count > 0 ? candidates[0] : null;
                }
                DagonFishController.Launch(gameObject, team, one.Position, wanted,
                    (one.Hunter ? DagonFishController.HunterSpeed : DagonFishController.Speed) * Pace[slot], damageStat * Coefficient,
                    RollCrit(), one.Hunter, target,
                    slot * 1.0472f, n * Ripple / attackSpeedStat, one.Body,
                    volley);
            }
            // Average release position, used as the centre of the splash burst; thrown is
            // non-empty here.
            heart /= thrown.Count;
            JujutsuMotes.Burst(heart, aim.direction, DagonLanguage.Colour,
                order.Big ? 1f : 0.7f, JujutsuMoteKind.Water, order.Big ? 12 : 8);
            thrown.Clear();
        }

        void ThrowFerocious(TeamIndex team, Ray aim, DagonShoal.Thrown one, Vector3 aimPoint)
        {
            Vector3 wanted = aimPoint - one.Position;
            wanted = wanted.sqrMagnitude > 1e-4f ? wanted.normalized : aim.direction;
            // Ferocious fish deal seven times damage and lock onto the first enemy within 50 m
            // along the aim.
            DagonFerociousController.Launch(gameObject, team, one.Position, wanted,
                damageStat * DagonFerociousController.Coefficient, RollCrit(),
                DagonHunt.First(team, aim, 50f, 6f, characterBody), one.Body);
        }

        // Where the swarm converges: the ray's hit, or — against nearby flesh — the first
        // enemy's own body (at its core) along the same ray, whichever the ray meets first.
        // Re-derived where the fish are actually sent, never wired to the clients.
        static Vector3 AimPoint(Ray aim, TeamIndex team, CharacterBody caster)
        {
            Vector3 wall = Physics.Raycast(aim, out var wallHit, AimReach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? wallHit.point : aim.origin + aim.direction * AimReach;
            var body = DagonHunt.FirstBodyAlong(team, aim.origin, wall, AimBodyRadius, caster, true);
            if (!body) return wall;
            float d = Vector3.Dot(body.corePosition - aim.origin, aim.direction);
            // Projects the body onto the ray and keeps at least AimBodyRadius, so a body behind or
            // on the caster never pulls the point backwards.
            return aim.origin + aim.direction * Mathf.Max(d, AimBodyRadius);
        }

        void Improvise(Ray aim)
        {
            // Without a shoal the count is still thrown, all from just ahead of the caster.
            thrown.Clear();
            // Every fish starts 0.8 m ahead of the aim origin with no body attached.
            Vector3 from = aim.origin + aim.direction * 0.8f;
            for (int n = 0; n < order.Count; n++)
                thrown.Add(new DagonShoal.Thrown { Serial = (ushort)n, Position = from });
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
