/*
 * Runs a flooded domain around a fixed centre for the body it sits on. Activate records the centre
 * and the caster's damage, opens music, visuals and a registry room, and arms a cursed-energy
 * sustain for the time between the paid duration and the walls' lifetime. Each fixed update holds
 * the domain skill's cooldown at zero and counts time down. On the server it also splits a damage
 * pool across living enemies inside the current radius every 0.3 s, slowing and soaking them. When
 * paid time ends it tries to sustain; when sustain runs dry or elapses, or a press closes it,
 * Close tears everything down. A static list of standing fields lets other code ask for the
 * nearest enemy inside a same-team domain.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    /// <summary>
    /// The fish's own domain: a flooded hunting ground around a fixed centre.
    ///
    /// <para>
    /// Enemies standing inside are slowed and soaked (<see cref="DagonSoaked"/>)
    /// and share a pool of damage every tick. Once the paid duration runs out the
    /// walls can be sustained on cursed energy up to their lifetime.
    /// </para>
    /// </summary>
    internal sealed class DagonDomainField : MonoBehaviour, IDomainClock, IDomainClosable, IDomainGrowable
    {
        internal const float Radius = 24f, Duration = 10f;
        private const float TickInterval = 0.3f;
        private const float PoolCoefficient = 12f;
        private const float SlowSeconds = 1f;

        private CharacterBody body;
        private GenericSkill domainSkill;
        /// <summary>
        /// Looks up the domain skill from DagonSideSkillController on this object and caches it,
        /// looking again while the cache is null or destroyed.
        /// </summary>
        private GenericSkill Slot()
        {
            if (!domainSkill) domainSkill = GetComponent<DagonSideSkillController>()?.DomainSkill;
            return domainSkill;
        }
        // Held at zero every fixed update while the domain stands.
        private void HoldCooldown()
        {
            GenericSkill slot = Slot();
            if (slot) slot.rechargeStopwatch = 0f;
        }
        /// <summary>
        /// Refilled by every server tick, then read by the damage loop of the same tick.
        /// </summary>
        private readonly List<CharacterBody> standing = new List<CharacterBody>();
        private readonly DomainSustain sustain = new DomainSustain();
        private Vector3 centre;
        /// <summary>
        /// Handle from DomainRegistry.Open; Tick reports on it whether any enemy is inside, and
        /// Close clears it.
        /// </summary>
        private DomainRegistry.Room registryRoom;
        /// <summary>
        /// remaining counts paid seconds down from Duration and can end one fixed step below zero,
        /// which is why RemainingSeconds clamps it.
        /// </summary>
        private float damageStat, remaining;
        private float tickStopwatch, ambientStopwatch;
        private RuntimeDomainVisual visual;
        /// <summary>
        /// themePending defers the theme's start to the next FixedUpdate after DomainMusic.Open
        /// succeeds; themeTaken records that this field opened the theme, so sustain keeps it
        /// playing.
        /// </summary>
        private bool themePending, themeTaken;
        /// <summary>
        /// Only increases through DomainGrow; Activate resets it to 1.
        /// </summary>
        private float scale = 1f;

        internal float CurrentRadius { get { return Radius * scale; } }
        public GenericSkill DomainSlot { get { return Slot(); } }
        private static readonly Color ShellTint = new Color(0.35f, 0.8f, 0.75f, 1f);

        /// <summary>
        /// entryCost is measured at activation and paid back by a Rebuild press during paid time;
        /// wallsLifetime is the total time the visual is built to last.
        /// </summary>
        private float entryCost, stoodSeconds, wallsLifetime;

        // Redraw failures are reported once per run.
        private static bool growFailureReported;

        /// <summary>
        /// While sustained this reports the sustain's own remaining time, not the spent paid time.
        /// </summary>
        public float RemainingSeconds { get { return sustain.Active ? sustain.Remaining : Mathf.Max(0f, remaining); } }
        public float FullDuration { get { return Duration; } }
        /// <summary>
        /// Shared by every field; Activate adds an entry and Close removes it, so only activated
        /// fields are searched.
        /// </summary>
        private static readonly List<DagonDomainField> standingFields = new List<DagonDomainField>();

        /// <summary>
        /// Returns true with the nearest living enemy inside the first standing same-team field
        /// whose current radius contains the position. For example, a point 20 units from a centre
        /// at scale 1 is inside, since 400 ≤ 24² = 576.
        /// </summary>
        internal static bool TryGetHuntingGround(TeamIndex team, Vector3 position, out CharacterBody prey)
        {
            prey = null;
            for (int i = 0; i < standingFields.Count; i++)
            {
                DagonDomainField field = standingFields[i];
                if (!field || !field.DomainStanding || !field.body || !field.body.teamComponent
                    || field.body.teamComponent.teamIndex != team) continue;
                float reach = field.CurrentRadius;
                if ((position - field.centre).sqrMagnitude > reach * reach) continue;
                // Only the first containing field is asked; if it has no enemy inside, the search
                // ends false without trying later fields.
                prey = field.Nearest(position);
                return prey;
            }

            return false;
        }

        /// <summary>
        /// Enemies are filtered by distance to this field's centre but ranked by distance to the
        /// given position, so the result is the enemy inside the domain closest to the asker.
        /// </summary>
        private CharacterBody Nearest(Vector3 position)
        {
            TeamIndex team = body.teamComponent.teamIndex;
            ReadOnlyCollection<CharacterBody> all = CharacterBody.readOnlyInstancesList;
            CharacterBody best = null;
            float bestSquared = float.MaxValue, reach = CurrentRadius;
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody candidate = all[i];
                if (!candidate || candidate.teamComponent == null || candidate.teamComponent.teamIndex == team
                    || !candidate.healthComponent || !candidate.healthComponent.alive) continue;
                if ((candidate.corePosition - centre).sqrMagnitude > reach * reach) continue;
                float distance = (candidate.corePosition - position).sqrMagnitude;
                if (distance < bestSquared) { bestSquared = distance; best = candidate; }
            }

            return best;
        }

        /// <summary>
        /// Gates FixedUpdate and presses: the field counts as standing during paid time or an
        /// active sustain.
        /// </summary>
        public bool DomainStanding { get { return remaining > 0f || sustain.Active; } }
        public float DomainStoodSeconds { get { return stoodSeconds; } }
        public bool DomainOnPaidTime { get { return remaining > 0f; } }
        public bool DomainExtended { get { return sustain.Wanted; } }
        public bool Sustains { get { return sustain.Wanted; } }
        public float RentPerSecond { get { return sustain.LiveRent; } }

        /// <summary>
        /// Release presses and presses on a fallen domain do nothing. The sustain gets first claim
        /// on a press. Otherwise a Rebuild during paid time refunds the entry cost on authority,
        /// and any unclaimed press closes the domain.
        /// </summary>
        public void AcceptDomainPress(DomainPress reason)
        {
            if (reason == DomainPress.Release || !DomainStanding) return;
            if (sustain.AcceptPress(reason)) return;
            if (reason == DomainPress.Rebuild && remaining > 0f && Util.HasEffectiveAuthority(gameObject))
                DomainDisengage.PayRefund(body, entryCost, remaining, Duration);
            Close();
        }

        private void Awake() { body = GetComponent<CharacterBody>(); }

        /// <summary>
        /// tickStopwatch starts at TickInterval, so the first server update deals damage at once.
        /// The registry receives lambdas, so it reads the live centre and the grown radius.
        /// </summary>
        internal void Activate(Vector3 at, float casterDamage)
        {
            centre = at;
            damageStat = casterDamage;
            remaining = Duration;
            tickStopwatch = TickInterval;
            ambientStopwatch = 0f;
            stoodSeconds = 0f;
            sustain.Stop();
            bool authority = Util.HasEffectiveAuthority(gameObject);
            // Only the authoritative copy measures a cost; other copies keep 0.
            entryCost = authority ? DomainDisengage.EntryCost(GetComponent<CursedEnergyController>(), Slot()) : 0f;
            // A reactivated field is not listed twice.
            if (!standingFields.Contains(this)) standingFields.Add(this);
            themePending = DomainMusic.Open(this, centre, Radius);
            themeTaken = themePending;
            if (visual) Destroy(visual.gameObject);
            // The sustain is armed with only the time beyond the paid Duration, so paid and
            // sustained time together reach the walls' lifetime.
            wallsLifetime = DomainSustain.CeilingLifetime(Duration, authority);
            sustain.Arm(wallsLifetime - Duration);
            visual = RuntimeVisuals.CreateDomain(centre, Radius, wallsLifetime, DagonLanguage.Colour, ShellTint, 0);
            scale = 1f;
            registryRoom = DomainRegistry.Open(this, body, () => centre, () => CurrentRadius, true, true, DagonLanguage.Colour);
        }

        /// <summary>
        /// Growth only widens the domain. The redrawn shell is given the walls' lifetime minus the
        /// time already stood; for example, a 20 s lifetime after 7 s stood gives a 13 s shell, so
        /// it still ends on schedule.
        /// </summary>
        public void DomainGrow(float newScale)
        {
            if (newScale <= scale) return;
            scale = newScale;

            // scale is already raised, so a failed redraw still leaves the wider radius in force
            // for damage and hunting.
            try
            {
                if (visual)
                    visual = RuntimeVisuals.RegrowDomain(visual, centre, CurrentRadius,
                        Mathf.Max(0f, wallsLifetime - stoodSeconds), DagonLanguage.Colour, ShellTint, 0);
                DomainBarrierVisual.SpawnSeal(centre, DagonLanguage.Colour, CurrentRadius, GojoTechniqueStyle.Chant);
            }
            catch (Exception exception)
            {
                if (!growFailureReported)
                {
                    growFailureReported = true;
                    Plugin.Log.LogWarning("domain pooling: horizon redraw failed scale=" + scale.ToString("0.00", CultureInfo.InvariantCulture) + " ex=" + exception);
                }
            }

            Plugin.Log.LogInfo("domain pooling: horizon grew scale=" + scale.ToString("0.00", CultureInfo.InvariantCulture)
                + " radius=" + CurrentRadius.ToString("0.#", CultureInfo.InvariantCulture) + " stood=" + stoodSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s");
        }

        /// <summary>
        /// Order per step: hold cooldown, advance timers, start a pending theme, emit motes, server
        /// damage tick, then either run the sustain or check for expiry.
        /// </summary>
        private void FixedUpdate()
        {
            if (!DomainStanding) return;
            HoldCooldown();
            stoodSeconds += Time.fixedDeltaTime;
            if (remaining > 0f) remaining -= Time.fixedDeltaTime;
            if (themePending)
            {
                themePending = false;
                DomainMusic.PlayTheme(DagonAssets.DomainTheme, DomainMusic.ThemeVolume);
            }
            Ambience();

            // Only the server deals damage; other copies still run timers, music and motes.
            if (NetworkServer.active)
            {
                tickStopwatch += Time.fixedDeltaTime;
                if (tickStopwatch >= TickInterval)
                {
                    // Subtracting keeps the overshoot, so ticks stay on a 0.3 s rhythm; 0.32 s
                    // accumulated ticks and carries 0.02 s.
                    tickStopwatch -= TickInterval;
                    Tick();
                }
            }

            // This branch returns, so the paid-time expiry check below runs only before sustain
            // begins.
            if (sustain.Active)
            {
                if (themeTaken) DomainMusic.KeepTheme(DagonAssets.DomainTheme, DomainMusic.ThemeVolume);
                switch (sustain.Tick(Time.fixedDeltaTime, GetComponent<CursedEnergyController>(), Util.HasEffectiveAuthority(gameObject)))
                {
                    // Running dry announces expiry from every copy; the Elapsed case below
                    // announces only from authority, and both close.
                    case DomainSustainStep.RanDry:
                        Plugin.Log.LogInfo(string.Format("horizon: ran dry sustained={0:0.00}s", sustain.Sustained));
                        DomainDisengage.Announce(gameObject, DomainPress.Expire);
                        Close();
                        break;
                    case DomainSustainStep.Elapsed:
                        if (Util.HasEffectiveAuthority(gameObject))
                        {
                            Plugin.Log.LogInfo(string.Format("horizon: walls lifetime reached sustained={0:0.00}s", sustain.Sustained));
                            DomainDisengage.Announce(gameObject, DomainPress.Expire);
                        }
                        Close();
                        break;
                }
                return;
            }

            // When paid time ends, a refused sustain closes the domain, and only the authoritative
            // copy announces expiry.
            if (remaining <= 0f && !BeginSustain())
            {
                if (Util.HasEffectiveAuthority(gameObject)) DomainDisengage.Announce(gameObject, DomainPress.Expire);
                Close();
            }
        }

        private bool BeginSustain()
        {
            // A missing or dead caster cannot sustain the walls.
            if (!body || !body.healthComponent || !body.healthComponent.alive) return false;
            return sustain.Begin(Duration, DomainSustain.UpkeepFor(Duration), Util.HasEffectiveAuthority(gameObject));
        }

        // A small burst of motes inside the shell every half second
        private void Ambience()
        {
            ambientStopwatch += Time.fixedDeltaTime;
            if (ambientStopwatch < 0.5f) return;
            ambientStopwatch = 0f;
            // Motes land within 80% of the current radius horizontally, 19.2 units at radius 24,
            // and 0.5 to 4 units above the centre.
            Vector2 flat = UnityEngine.Random.insideUnitCircle * (CurrentRadius * 0.8f);
            JujutsuMotes.Burst(centre + new Vector3(flat.x, UnityEngine.Random.Range(0.5f, 4f), flat.y),
                UnityEngine.Random.onUnitSphere, DagonLanguage.Colour, 1.2f, JujutsuMoteKind.Chant, 6);
        }

        private void Tick()
        {
            if (!body || body.teamComponent == null) return;
            TeamIndex team = body.teamComponent.teamIndex;
            float radiusSqr = CurrentRadius * CurrentRadius;
            ReadOnlyCollection<CharacterBody> all = CharacterBody.readOnlyInstancesList;

            standing.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody candidate = all[i];
                if (!candidate || candidate.teamComponent == null || candidate.teamComponent.teamIndex == team
                    || !candidate.healthComponent || !candidate.healthComponent.alive) continue;
                if ((candidate.corePosition - centre).sqrMagnitude > radiusSqr) continue;
                standing.Add(candidate);
            }
            // Set false as well as true, so the registry sees a room emptied between ticks.
            if (registryRoom != null) registryRoom.EnemyInside = standing.Count > 0;
            if (standing.Count == 0) return;

            // The pool per tick is 3.6 times the damage stat, whatever the head count: with damage
            // 12 it is 43.2, so three enemies take 14.4 each and a lone enemy takes all of it.
            float total = damageStat * PoolCoefficient * TickInterval;
            float each = total / standing.Count;
            for (int i = 0; i < standing.Count; i++)
            {
                CharacterBody victim = standing[i];
                if (!victim || !victim.healthComponent) continue;
                // The 1 s slow is renewed every 0.3 s tick, so it holds while an enemy stays
                // inside and lapses soon after leaving; the soak outlasts it by 0.2 s.
                victim.AddTimedBuff(RoR2Content.Buffs.Slow50, SlowSeconds, 1);
                DagonSoaked.Apply(victim, SlowSeconds + 0.2f);
                GojoDamageUtility.ApplyDamage(body.gameObject, victim.healthComponent, each, Vector3.zero, false, 0f,
                    DamageTypeCombo.GenericSpecial, DamageColorIndex.Default, DagonLanguage.Colour, 0.15f, null, true);
            }
        }

        /// <summary>
        /// Closing by request lets the visual dissolve; OnDisable and OnDestroy remove it outright.
        /// </summary>
        internal void Close() { Close(true); }

        /// <summary>
        /// Called from OnDisable and again from OnDestroy, so it can run more than once for one
        /// field.
        /// </summary>
        private void Close(bool dissolve)
        {
            DomainRegistry.Close(this);
            registryRoom = null;
            themePending = false;
            themeTaken = false;
            remaining = 0f;
            sustain.Stop();
            standingFields.Remove(this);
            standing.Clear();
            DomainMusic.Stop(this);
            if (visual)
            {
                if (dissolve) visual.Dismiss();
                else Destroy(visual.gameObject);
                visual = null;
            }
        }

        private void OnDisable() { Close(false); }
        private void OnDestroy() { Close(false); }
    }
}
