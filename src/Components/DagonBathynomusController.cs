/*
 * Runs one special cast per attacker as a scene object that destroys itself when the cast ends.
 * Launch registers the controller, picks or adopts the victim and calls Settle; FixedUpdate then
 * drives the emergence, a timed chew and finally a burst whose damage grows with the bites landed.
 * The server decides the outcome: it deals the bite and burst damage, pins the victim, picks leap
 * targets and announces rides and bursts through DagonBathynomusSync. Clients follow those
 * messages through AdoptRideFor and BurstFor, and only burst on their own after waiting. The
 * static live map lets a new cast or a recall find the attacker's running controller, and Resolved
 * fires when a controller ends.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.States;
using GojoSatoruMod.Dagon.Visuals;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    // The special's channel. Two isopods rise either side of the caught
    // enemy, bite it on a timer and burst when the hold ends; a victim that dies
    // mid-hold makes the pair leap to the nearest enemy in reach.
    internal sealed class DagonBathynomusController : MonoBehaviour
    {
        /// <summary>
        /// Raised with the owner and throw id when a controller ends, from Burst or, if it was
        /// destroyed without bursting, from OnDestroy; the owner is null when the controller was
        /// launched without an attacker.
        /// </summary>
        internal static event Action<GameObject, byte> Resolved;

        internal const float BodyLength = 32f;
        internal const float HoldSeconds = 5f;
        // Twice a second, each a real hit proccing Soaked; the crush
        // scales with bites swallowed.
        internal const float BiteInterval = 0.5f;
        // attackSpeed shortens the bite cadence only down to this floor.
        internal const float MinBiteInterval = 0.25f;
        internal const float BiteCoefficient = 2f;
        internal const float BurstBaseCoefficient = 5f;
        internal const float BurstPerBiteCoefficient = 1f;
        internal const float BurstRadius = 12f;
        // The next target is re-chosen at the moment of leaping, not
        // promised when the mouth first closed.
        internal const float LeapRange = 25f;
        /// <summary>
        /// Bites counted into the crush damage and the swell; more bites may land, up to MaxChews,
        /// but they add nothing past this.
        /// </summary>
        internal const int MaxBites = 10;
        /// <summary>
        /// Cap on bites for the whole channel, across leaps; at the 0.25s floor a full 5s hold
        /// reaches exactly 20.
        /// </summary>
        internal const int MaxChews = 20;
        internal const float EmergeSeconds = 0.4f;

        /// <summary>
        /// Seconds since launch after which a channel that is not waiting ends, whatever its leaps;
        /// the emergence after each leap counts toward it.
        /// </summary>
        private const float TotalLifeCap = 9f;
        /// <summary>
        /// How long a client waits for the host's burst before it bursts locally.
        /// </summary>
        private const float AwaitSeconds = 1.5f;
        private const float BiteProc = 0.5f;
        /// <summary>
        /// Depth of the downward ground raycast from the victim's core.
        /// </summary>
        private const float GroundProbe = 60f;
        /// <summary>
        /// If the raycast hits nothing, the ground is taken as 12 units below the core.
        /// </summary>
        private const float GroundFallback = 12f;
        /// <summary>
        /// Smallest clearance from the victim: 0.055 × 32 = 1.76 units.
        /// </summary>
        private const float MinimumClearShare = 0.055f;
        /// <summary>
        /// Arch height at the middle of the spine: 0.28 × 32 = 8.96 units.
        /// </summary>
        private const float ArchShare = 0.28f;
        /// <summary>
        /// Length of each spine past the clearance: 0.8 × 32 = 25.6 units.
        /// </summary>
        private const float SpanShare = 0.8f;
        /// <summary>
        /// How far below ground the bodies start when emergence begins: 0.3 × 32 = 9.6 units.
        /// </summary>
        private const float SinkShare = 0.3f;
        private const float BobShare = 0.3f;
        private const float BobSeconds = 0.25f;
        /// <summary>
        /// How long a client keeps an unclaimed ride message for its own launch to pick up.
        /// </summary>
        private const float PendingRideSeconds = 2f;

        /// <summary>
        /// Client-side slot for the last ride message that found no controller; Launch reads and
        /// clears it.
        /// </summary>
        private static GameObject pendingOwner;
        private static byte pendingThrowId;
        private static CharacterBody pendingVictim;
        private static float pendingAt;
        /// <summary>
        /// One-time log flags, shared by every controller.
        /// </summary>
        private static bool quickChewLogged;
        private static bool walledVictimLogged;
        /// <summary>
        /// Maps each attacker to its current controller; Find treats finished or destroyed entries
        /// as absent.
        /// </summary>
        private static readonly Dictionary<GameObject, DagonBathynomusController> live
            = new Dictionary<GameObject, DagonBathynomusController>();
        // Pick exclusion nothing ever populates.
        private static readonly HashSet<HealthComponent> nothingExcluded = new HashSet<HealthComponent>();

        private GameObject attacker;
        private CharacterBody attackerBody;
        private TeamIndex team;
        private float damageStat;
        private byte throwId;
        private CharacterBody victim;
        private Vector3 point;
        private float ground;
        private Vector3 anchorFlat;
        private Vector3 outward = Vector3.right;
        /// <summary>
        /// Body pinned through DagonHold on the server; LetGo releases it before any retarget or
        /// burst.
        /// </summary>
        private CharacterBody pinned;
        /// <summary>
        /// True once Settle has caught a victim; only then does a dead victim start a leap.
        /// </summary>
        private bool bound;
        private float emergeAge;
        /// <summary>
        /// Hold clock after emergence; it is kept across leaps and rebased by AdoptRide, so a leap
        /// does not restart the 5s hold.
        /// </summary>
        private float heldSeconds;
        private float biteStopwatch;
        private float totalAge;
        /// <summary>
        /// Bites landed across every victim of this channel; it is sent with the ride and burst
        /// messages.
        /// </summary>
        private int fed;
        private float chewedSeconds;
        private float coreHeight = 1.5f;
        /// <summary>
        /// Starts at BobSeconds, so there is no bite pull-in until the first bite.
        /// </summary>
        private float bobAge = BobSeconds;
        private bool waiting;
        private float waitAge;
        private bool finished;
        private DagonFishBody left, right;
        /// <summary>
        /// Delegates built once in Launch and handed to Redraw; they read drawClear, drawEase,
        /// coreHeight, ground, anchorFlat and outward as left by the latest Track, Face and Draw.
        /// </summary>
        private Func<float, Vector3> leftSpine;
        private Func<float, Vector3> rightSpine;
        private float drawClear;
        private float drawEase = 1f;
        private float chewBeat;
        /// <summary>
        /// The key this controller is stored under in live; it is null when launched without an
        /// attacker and is cleared by Forget.
        /// </summary>
        private GameObject ownerKey;

        internal static void Launch(GameObject attacker, TeamIndex team, CharacterBody victim, Vector3 point,
            float damageStat, byte throwId)
        {
            // Only one channel per attacker: a running one is crushed at its current centre before
            // the new one starts.
            DagonBathynomusController existing = Find(attacker);
            if (existing) existing.Burst(existing.Centre());
            GameObject host = new GameObject("DagonBathynomus");
            host.transform.position = point;
            DagonBathynomusController controller = host.AddComponent<DagonBathynomusController>();
            controller.attacker = attacker;
            controller.attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            controller.team = team;
            controller.damageStat = damageStat;
            controller.throwId = throwId;
            controller.point = point;
            controller.leftSpine = controller.SpineLeft;
            controller.rightSpine = controller.SpineRight;
            controller.left = DagonFishBody.Create(DagonFishBody.Kind.Isopod, "DagonBathynomusLeft", BodyLength);
            controller.right = DagonFishBody.Create(DagonFishBody.Kind.Isopod, "DagonBathynomusRight", BodyLength);
            // Without an attacker the controller is never registered, so Find, RecallFor,
            // AdoptRideFor and BurstFor cannot reach it.
            if (attacker)
            {
                controller.ownerKey = attacker;
                live[attacker] = controller;
            }

            // A client that heard of the ride before its own launch arrived
            // adopts the host's victim.
            CharacterBody resolvedVictim = victim;
            // The remembered ride must match the owner and throw id, be under 2s old and still be
            // alive; either way the slot is cleared so a later launch cannot claim it.
            if (!NetworkServer.active && pendingOwner == attacker && pendingThrowId == throwId
                && Time.time - pendingAt < PendingRideSeconds && Alive(pendingVictim)) resolvedVictim = pendingVictim;
            pendingOwner = null;
            pendingVictim = null;
            // A dead victim or one across a domain wall from the caster is
            // swapped for the nearest enemy on the caster's side.
            if (NetworkServer.active)
            {
                // If the search finds nothing, resolvedVictim stays null and the emergence ends at
                // point with a crush.
                if (!Alive(resolvedVictim) || WalledFromCaster(controller.attackerBody, resolvedVictim))
                {
                    // Reach on launch is the cast's grab radius, 15, narrower than the 25 allowed for a
                    // leap.
                    resolvedVictim = DagonHunt.Nearest(team, point, Vector3.zero, DagonBathynomusState.GrabRadius,
                        nothingExcluded, controller.attackerBody);
                    if (resolvedVictim)
                    {
                        // Clients learn of the replacement with a bite count of zero.
                        DagonBathynomusSync.AnnounceRide(attacker, throwId, resolvedVictim, 0);
                    }
                }
            }
            // Runs even with a null victim, so the bodies always erupt.
            controller.Settle(resolvedVictim);
        }

        private static bool WalledFromCaster(CharacterBody caster, CharacterBody body)
        {
            // Divides returning null means no wall separates the two; a missing caster or body
            // also counts as not walled.
            if (!caster || !body || DomainBarrier.Divides(caster, body) is null) return false;
            if (!walledVictimLogged)
            {
                walledVictimLogged = true;
                Plugin.Log.LogInfo("bathynomus: first victim across a domain wall replaced who=" + body.GetDisplayName()
                    + " caster=" + caster.GetDisplayName() + " action=nearest-on-caster-side");
            }
            return true;
        }

        // One channel per attacker.
        private static DagonBathynomusController Find(GameObject owner)
        {
            // A null owner is never a key in live.
            if (owner == null) return null;
            DagonBathynomusController controller;
            if (!live.TryGetValue(owner, out controller)) return null;
            // Unity's null check also makes a destroyed controller still left in live read as
            // absent.
            if (!controller || controller.finished) return null;
            return controller;
        }

        private static DagonBathynomusController Find(GameObject owner, byte throwId)
        {
            DagonBathynomusController controller = Find(owner);
            // The throw id keeps messages for an earlier cast from acting on a newer one.
            return controller && controller.throwId == throwId ? controller : null;
        }

        internal static void RecallFor(GameObject owner, byte throwId)
        {
            DagonBathynomusController controller = Find(owner, throwId);
            // Ends the matching channel early with a crush at its current centre, using the bites
            // it holds so far.
            if (controller) controller.Burst(controller.Centre());
        }

        // The host's ride message; if the channel has not started here yet
        // it is remembered briefly for Launch to pick up.
        internal static void AdoptRideFor(GameObject owner, byte throwId, CharacterBody victim, int fed)
        {
            DagonBathynomusController controller = Find(owner, throwId);
            if (controller)
            {
                controller.AdoptRide(victim, fed);
                return;
            }
            // Only a client keeps the message; there is one slot, so a newer message replaces an
            // older one.
            if (owner && !NetworkServer.active)
            {
                pendingOwner = owner;
                pendingThrowId = throwId;
                pendingVictim = victim;
                pendingAt = Time.time;
            }
        }

        internal static void BurstFor(GameObject owner, byte throwId, Vector3 at, int fed)
        {
            DagonBathynomusController controller = Find(owner, throwId);
            if (!controller) return;
            // On clients the host's bite count wins; it is clamped to MaxBites, which is all the
            // crush reads.
            controller.fed = Mathf.Clamp(fed, 0, MaxBites);
            controller.Burst(at);
        }

        private void FixedUpdate()
        {
            if (finished) return;
            float dt = Time.fixedDeltaTime;
            totalAge += dt;
            // The cap is skipped while waiting, because Wait has its own 1.5s timeout.
            if (!waiting && totalAge >= TotalLifeCap) { EndHere(Centre()); return; }
            if (waiting) { Wait(dt); return; }
            Hold(dt);
        }

        private Vector3 Centre()
        {
            // Falls back to the last tracked point once the victim is gone or was never found.
            if (!victim) return point;
            return victim.corePosition;
        }

        private void Hold(float dt)
        {
            // The victim died mid-hold: let go and leap to the next one.
            if (bound && !Alive(victim)) { LetGo(); Leap(); return; }
            // For the 0.4s emergence the hold clock and bites do not advance; if no victim is held
            // when it ends, the channel ends at point.
            if (emergeAge < EmergeSeconds)
            {
                emergeAge += dt;
                Track();
                Draw();
                if (emergeAge >= EmergeSeconds && !victim) EndHere(point);
                return;
            }
            heldSeconds += dt;
            biteStopwatch += dt;
            bobAge += dt;
            Track();
            float biteInterval = CurrentBiteInterval();
            // Catches up several bites in one tick when the stopwatch has passed more than one
            // interval, carries the remainder forward, and stops at MaxChews or when the victim
            // dies. At a 0.5s interval a full 5s hold gives 10 bites.
            while (biteStopwatch >= biteInterval && fed < MaxChews && Alive(victim))
            {
                biteStopwatch -= biteInterval;
                chewedSeconds += biteInterval;
                Bite();
            }
            // Logged once, on the server only, the first time attack speed shortens the interval.
            if (!quickChewLogged && biteInterval < BiteInterval && NetworkServer.active)
            {
                quickChewLogged = true;
                Plugin.Log.LogInfo($"bathynomus: chew quickened interval={biteInterval:0.###}s "
                    + $"attackSpeed={(attackerBody ? attackerBody.attackSpeed : 1f):0.##}");
            }
            Draw();
            // Once the hold clock passes 5s, the channel ends at the victim's centre.
            if (heldSeconds >= HoldSeconds) EndHere(Centre());
        }

        // The anchor follows the victim, so the pair never rises at a stale one.
        private void Track()
        {
            Vector3 at = Centre();
            if (victim) point = at;
            // anchorFlat drops the height, so Spine can add heights measured from the ground.
            anchorFlat = new Vector3(at.x, 0f, at.z);
            RaycastHit hit;
            ground = Physics.Raycast(at, Vector3.down, out hit, GroundProbe,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point.y : at.y - GroundFallback;
            // Kept at least 0.5 even when the core sits at or below the ground hit.
            coreHeight = Mathf.Max(0.5f, at.y - ground);
            // Moves the host object along with the victim.
            transform.position = at;
        }

        private void Settle(CharacterBody caught)
        {
            waiting = false;
            waitAge = 0f;
            victim = caught;
            // bound is false for a null victim, so a missing victim is handled by the emergence
            // end check, not by a leap.
            bound = caught;
            emergeAge = 0f;
            biteStopwatch = 0f;
            // Resets the bite timing but not fed, heldSeconds or chewedSeconds, so a leap keeps
            // the count and the clock.
            bobAge = BobSeconds;
            // Track runs first because Erupt and the spines read the fresh anchor and ground.
            Track();
            Face();
            Swell();
            Draw();
            Erupt();
            if (NetworkServer.active)
            {
                // The pin covers the emergence, the remaining hold and a 0.5s margin: 0.4 + 5 +
                // 0.5 = 5.9s at launch, or 0.4 + 2 + 0.5 = 2.9s for a leap at heldSeconds 3.
                DagonHold.Pin(caught, EmergeSeconds + Mathf.Max(0f, HoldSeconds - heldSeconds) + 0.5f);
                pinned = caught;
                Plugin.Log.LogInfo($"bathynomus: erupt id={throwId} "
                    + "victim=" + (caught ? caught.GetDisplayName() : "none") + " "
                    + $"fed={fed}/{MaxChews} holdLeft={HoldSeconds - heldSeconds:0.0}s");
            }
        }

        // The two bodies rise square to the line from the caster to the victim.
        private void Face()
        {
            // Prefers the caster's body core, then its transform; with neither, the victim's own
            // centre gives a zero direction and the fallback below.
            Vector3 from = attackerBody ? attackerBody.corePosition : attacker ? attacker.transform.position : Centre();
            Vector3 toVictim = Centre() - from;
            toVictim.y = 0f;
            // Turning the flat direction by 90° gives its horizontal perpendicular; a
            // caster-to-victim direction of (1,0,0) gives a side of (0,0,1).
            Vector3 side = new Vector3(-toVictim.z, 0f, toVictim.x);
            // The fallback also covers a caster standing right over the victim.
            outward = side.sqrMagnitude > 0.0001f ? side.normalized : Vector3.right;
        }

        private void Erupt()
        {
            Vector3 floor = anchorFlat + Vector3.up * ground;
            float clear = Clearance();
            // side takes -1 and +1: one eruption under each body, at the current clearance either
            // side of the anchor on the ground.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 at = floor + outward * (side * clear);
                JujutsuImpact.Strike(at, Vector3.up, DagonFishSkin.IsopodGlow, 3.5f, 0.5f);
                JujutsuMotes.Burst(at, Vector3.up, DagonFishSkin.IsopodGlow, 2.5f, JujutsuMoteKind.Black, 10);
            }
            JujutsuSfxAssets.PlayMeleeHeavy(Centre());
            JujutsuSfxAssets.PlayHeavyWhoosh(Centre(), 0.82f);
        }

        // The host's count of bites wins; the hold clock is rebased onto it.
        private void AdoptRide(CharacterBody caught, int fedSoFar)
        {
            if (finished || !Alive(caught)) return;
            int adopted = Mathf.Clamp(fedSoFar, 0, MaxChews);
            // Example: local fed 4 with chewedSeconds 2.0, and the host says 6 at a 0.5s interval,
            // gives 2.0 + 2 × 0.5 = 3.0; if the host says 2, it gives 2 × (2/4) = 1.0.
            float chewed = adopted >= fed
                ? chewedSeconds + (adopted - fed) * CurrentBiteInterval()
                : adopted * (fed > 0 ? chewedSeconds / fed : CurrentBiteInterval());
            fed = adopted;
            chewedSeconds = chewed;
            // The hold clock is set to the chewed time, so the hold left follows the host's bite
            // count.
            heldSeconds = chewed;
            Swell();
            // If the same victim is still held, only the counts change; otherwise the old pin is
            // released and the channel resettles on the host's victim, which restarts the
            // emergence.
            if (!waiting && victim == caught) return;
            LetGo();
            Settle(caught);
            Plugin.Log.LogDebug($"bathynomus: ride adopted id={throwId} "
                + $"victim={caught.GetDisplayName()} fed={fed}/{MaxChews}");
        }

        private void Bite()
        {
            // fed rises on every peer so the swell and pull-in show on clients too, but damage and
            // Soaked apply only on the server.
            fed++;
            bobAge = 0f;
            Swell();
            if (NetworkServer.active)
            {
                GojoDamageUtility.ApplyDamage(attacker, victim.healthComponent,
                    damageStat * BiteCoefficient, Vector3.zero, RollCrit(), baseProc: BiteProc,
                    damageType: DamageTypeCombo.GenericSpecial,
                    damageColorIndex: DamageColorIndex.Default, muzzleColor: DagonFishSkin.IsopodGlow);
                DagonSoaked.Apply(victim, DagonSoaked.HeldSeconds);
            }
            // The bite motes play on every peer.
            JujutsuMotes.Burst(Centre(), Vector3.up, DagonFishSkin.IsopodGlow, 1.4f, JujutsuMoteKind.Water, 6);
        }

        private void Leap()
        {
            // Clients never pick a leap target; they wait, through EndHere, for the host's ride or
            // burst message.
            if (!NetworkServer.active) { EndHere(point); return; }
            // Searches within 25 of the dead victim's last tracked point.
            CharacterBody next = DagonHunt.Nearest(team, point, Vector3.zero, LeapRange, nothingExcluded, attackerBody);
            if (!next)
            {
                Plugin.Log.LogInfo($"bathynomus: leap found none id={throwId} "
                    + $"range={LeapRange:0.#}m fed={fed}/{MaxChews} action=crush");
                // With no target left, the crush lands where the dead victim was.
                Burst(point);
                return;
            }
            Plugin.Log.LogInfo($"bathynomus: leap id={throwId} next={next.GetDisplayName()} "
                + $"fed={fed}/{MaxChews}");
            // fed fits a byte because it is capped at 20.
            DagonBathynomusSync.AnnounceRide(attacker, throwId, next, (byte)fed);
            // Settle keeps fed and heldSeconds, so the new victim gets only the hold time left.
            Settle(next);
        }

        // The server bursts at once; a client waits for the host's burst.
        private void EndHere(Vector3 at)
        {
            if (NetworkServer.active) { Burst(at); return; }
            // A second call while waiting does not restart the wait timer.
            if (waiting) return;
            waiting = true;
            waitAge = 0f;
            // Stores where the crush is expected; Centre falls back to it if the victim is gone.
            point = at;
            Draw();
        }

        private void Wait(float dt)
        {
            waitAge += dt;
            // The pair follows the victim only while it lives; otherwise it stays at the last
            // point.
            if (Alive(victim)) Track();
            Draw();
            if (waitAge >= AwaitSeconds) Burst(Centre());
        }

        private void Burst(Vector3 at)
        {
            // finished makes Burst run only once; Find and FixedUpdate also ignore the controller
            // after this.
            if (finished) return;
            finished = true;
            LetGo();
            // Read before Forget clears them.
            GameObject doneBy = ownerKey;
            byte doneId = throwId;
            Forget();
            // Only the server announces; a client bursting after its wait or from BurstFor sends
            // nothing.
            if (NetworkServer.active)
                DagonBathynomusSync.AnnounceBurst(attacker, doneId, at, (byte)fed);
            int crushBites = CrushBites();
            // Example: damageStat 12 with 7 counted bites gives 12 × (5 + 7) = 144; bites past 10
            // add nothing.
            float damage = damageStat * (BurstBaseCoefficient + BurstPerBiteCoefficient * crushBites);
            // With no attacker object no sphere damage fires, but the Soaked splash and effects
            // still play.
            if (attacker)
            {
                JujutsuDamageUtility.FireSphere(attacker, team, at, BurstRadius, damage, 2600f, 1200f,
                    RollCrit(), 1f, DamageTypeCombo.GenericSpecial,
                    DagonFishSkin.IsopodGlow);
            }
            DagonSoaked.SoakSphere(team, at, BurstRadius, DagonSoaked.SplashSeconds);
            JujutsuImpact.Strike(at, Vector3.up, DagonFishSkin.IsopodGlow, BurstRadius * 0.6f, 1f);
            JujutsuMotes.Burst(at, Vector3.up, DagonFishSkin.IsopodGlow, 6f, JujutsuMoteKind.Black, 24);
            JujutsuSfxAssets.PlayMeleeHeavy(at);
            if (NetworkServer.active) Plugin.Log.LogInfo($"bathynomus: crush id={doneId} fed={fed}/{MaxChews} " + (victim ? $"victim={victim.GetDisplayName()}" : "victim=none")
                + $" damage={damage:0} radius={BurstRadius:0.#}m "
                + $"coef={BurstBaseCoefficient + BurstPerBiteCoefficient * crushBites:0.00}"
                + $" base={damageStat:0.#}"
                + (attacker ? string.Empty : " summoner=gone"));
            // The object is destroyed after this frame; OnDestroy then sees finished set and does
            // not raise Resolved again.
            UnityEngine.Object.Destroy(gameObject);
            Resolved?.Invoke(doneBy, doneId);
        }

        private void LetGo()
        {
            // pinned is only set on the server, in Settle, so clients release nothing.
            if (pinned) DagonHold.Release(pinned);
            pinned = null;
        }

        private bool RollCrit()
            => NetworkServer.active && attackerBody && RoR2.Util.CheckRoll(attackerBody.crit, attackerBody.master);

        private static bool Alive(CharacterBody body)
            => body && body.healthComponent && body.healthComponent.alive;

        private void Forget()
        {
            if (ownerKey is null) return;
            DagonBathynomusController controller;
            // Removes the entry only if it still points at this controller, so a newer controller
            // for the same attacker stays registered.
            if (live.TryGetValue(ownerKey, out controller) && ReferenceEquals(controller, this))
                live.Remove(ownerKey);
            ownerKey = null;
        }

        private void OnDestroy()
        {
            GameObject doneBy = ownerKey;
            // For a controller destroyed without bursting, this releases the pin, drops the live
            // entry, destroys both fish bodies and raises Resolved once.
            bool unresolved = !finished;
            LetGo();
            Forget();
            left?.Destroy();
            right?.Destroy();
            left = null;
            right = null;
            if (unresolved)
            {
                finished = true;
                Resolved?.Invoke(doneBy, throwId);
            }
        }

        // How far out from the victim each body rises; a bite pulls them
        // in briefly.
        private float Clearance()
        {
            // Example: clearance is max(1.76, 0.9 × victim radius), so a victim of radius 3 gives
            // 2.7.
            float clear = Mathf.Max(MinimumClearShare * BodyLength, (victim ? victim.radius : 0f) * 0.9f);
            // bob is 1 right after a bite and decays to 0 over 0.25s, shrinking the clearance by
            // up to 30%, so 2.7 becomes 1.89.
            float bob = Mathf.Clamp01(1f - bobAge / BobSeconds);
            return clear * (1f - BobShare * bob);
        }

        private float Ease()
        {
            float t = Mathf.Clamp01(emergeAge / EmergeSeconds);
            // Ease-out: t of 0.5 gives 0.75, and the end of the emergence gives 1.
            return 1f - (1f - t) * (1f - t);
        }

        private float CurrentBiteInterval()
        {
            float speed = attackerBody ? attackerBody.attackSpeed : 1f;
            // Example: attackSpeed 1.5 gives 0.333s; 3 gives 0.1667, raised to the 0.25 floor;
            // speeds below 1 leave the interval at 0.5.
            return Mathf.Max(MinBiteInterval, BiteInterval / Mathf.Max(1f, speed));
        }

        private int CrushBites() => Mathf.Min(fed, MaxBites);

        // The coming crush prints on the isopods: they swell 45% by the
        // bites that count.
        private void Swell()
        {
            // Example: 4 counted bites give 1.18; 10 or more give 1.45.
            float swell = 1f + 0.45f * CrushBites() / MaxBites;
            if (left != null) left.Swell = swell;
            if (right != null) right.Swell = swell;
        }

        private void Draw()
        {
            if (left == null && right == null) return;
            // Caches the values Spine reads before the two Redraw calls run the spine delegates.
            chewBeat = Time.time;
            drawEase = Ease();
            drawClear = Clearance();
            float leftBeat = Mathf.Sin(chewBeat * 9f);
            // The 2.1 radian offset keeps the two bodies' chewing out of step.
            float rightBeat = Mathf.Sin(chewBeat * 9f + 2.1f);
            // The two trailing arguments swing with the beat, from 3 to 15 and from 5 to 21.
            left?.Redraw(leftSpine, -outward, 9f + 6f * leftBeat, 13f + 8f * leftBeat);
            right?.Redraw(rightSpine, outward, 9f + 6f * rightBeat, 13f + 8f * rightBeat);
        }

        private Vector3 SpineLeft(float t) => Spine(t, 1f);

        private Vector3 SpineRight(float t) => Spine(t, -1f);

        // Each body arches up from the victim's core and out to the ground,
        // sunk below the floor until the emergence eases it up.
        private Vector3 Spine(float t, float side)
        {
            // t runs from 0 at the victim end to 1; along runs from drawClear out to drawClear +
            // 25.6.
            float along = drawClear + t * SpanShare * BodyLength;
            // Height slides from core height down to the ground, plus a sine arch that peaks at
            // 8.96 when t is 0.5.
            float height = Mathf.Lerp(coreHeight, 0f, t) + ArchShare * BodyLength * Mathf.Sin(t * Mathf.PI);
            // During emergence the shape is scaled by the ease and lowered by up to 9.6 below
            // ground at the start; at full ease there is no sink.
            height = height * drawEase - (1f - drawEase) * SinkShare * BodyLength;
            // side is +1 for SpineLeft and -1 for SpineRight, which puts the two bodies on
            // opposite sides along outward.
            return anchorFlat + outward * (side * along) + Vector3.up * (ground + height);
        }
    }
}
