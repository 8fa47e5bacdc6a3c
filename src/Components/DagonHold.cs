/*
 * Holds a living body in place on the server for a leased number of seconds. Pin adds or reuses
 * one hold per body, restarting its lease and anchor at the body's current place. While holding,
 * FixedUpdate ages the lease and ends it on death, expiry or a non-server machine. Otherwise each
 * step it zeroes motion and snaps back drift, and every half second it reissues a stun. Release
 * and expiry only disable the component, so a later Pin reuses it.
 */
using EntityStates;
using GojoSatoruMod.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    // The hold: a living body held by a fish stays where it was caught,
    // and is stunned again every half second for the rest of the hold.
    internal sealed class DagonHold : MonoBehaviour, IJujutsuPin
    {
        private const float RestunInterval = 0.5f;
        /// <summary>
        /// Drift up to 0.12 units is left alone; past that the body snaps back.
        /// </summary>
        private const float DriftAllowance = 0.12f;
        /// <summary>
        /// Cap on each reissued stun.
        /// </summary>
        private const float StunOfferSeconds = 1f;

        private CharacterBody body;
        private CharacterMotor motor;
        private RigidbodyMotor rigidbodyMotor;
        private Rigidbody physicsBody;
        private Vector3 anchor;
        private float age;
        private float life;
        private float sinceRestun;
        private bool holding;

        private static bool reanchorLogged;
        private static bool anchoredLogged;

        // Server only. Re-holding an already pinned body resets its
        // lease and re-reads its place.
        internal static void Pin(CharacterBody victim, float seconds)
        {
            // Clients, missing bodies and non-positive lengths do nothing.
            if (!NetworkServer.active || !victim || seconds <= 0f) return;
            DagonHold hold = victim.GetComponent<DagonHold>();
            if (!hold) hold = victim.gameObject.AddComponent<DagonHold>();
            // Re-enabled because Sleep disables it.
            hold.enabled = true;
            hold.Begin(seconds);
        }

        // Let the body go early.
        internal static void Release(CharacterBody victim)
        {
            var hold = victim ? victim.GetComponent<DagonHold>() : null;
            if (hold) hold.Sleep(true);
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            rigidbodyMotor = GetComponent<RigidbodyMotor>();
            physicsBody = GetComponent<Rigidbody>();
        }

        private void Begin(float seconds)
        {
            age = 0f;
            life = seconds;
            // Starting at the interval makes the first held step stun at once.
            sinceRestun = RestunInterval;
            holding = true;
            anchor = transform.position;
        }

        // Moves the hold's anchor to where the body stands now.
        public void Reanchor()
        {
            if (!holding || !NetworkServer.active) return;
            anchor = transform.position;
            if (!reanchorLogged)
            {
                reanchorLogged = true;
                Plugin.Log.LogInfo("hold: re-anchored body=" + name
                    + $" at={anchor}");
            }
        }

        private void FixedUpdate()
        {
            if (!holding) return;
            // Off the server the hold drops rather than moving bodies.
            if (!NetworkServer.active) { Sleep(true); return; }
            age += Time.fixedDeltaTime;
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                Sleep(true);
                return;
            }
            // With a 2 s lease the first stun asks for 1 s, because about 1.98 s remain. Near the
            // end, 0.48 s remaining asks for 0.48.
            if (age >= life)
            {
                Plugin.Log.LogDebug("hold: lease expired body=" + name
                    + $" age={age:0.##}s held=none");
                Sleep(true);
                return;
            }
            Still();
            sinceRestun += Time.fixedDeltaTime;
            if (sinceRestun >= RestunInterval)
            {
                sinceRestun = 0f;
                // Stun for what is left of the hold, within 0.1 s and 1 s.
                SetStateOnHurt.SetStunOnObject(body.gameObject,
                    Mathf.Clamp(life - age, 0.1f, StunOfferSeconds));
            }
        }

        // Kills every move input and snaps a drifting body back to its
        // anchor. An anchored body keeps its arena spot instead.
        private void Still()
        {
            // An anchored body's anchor follows it, so it is stilled but never snapped.
            bool anchored = JujutsuWorldRules.Anchored(body);
            if (anchored)
            {
                anchor = transform.position;
                if (!anchoredLogged)
                {
                    anchoredLogged = true;
                    Plugin.Log.LogInfo("hold: anchored body=" + name
                        + " keeps its arena spot, no snap");
                }
            }
            if (motor)
            {
                motor.moveDirection = Vector3.zero;
                motor.rootMotion = Vector3.zero;
                motor.velocity = Vector3.zero;
                var drift = transform.position - anchor;
                // Compared squared: a 0.1 drift stays, while a 0.2 drift snaps back.
                if (!anchored && drift.sqrMagnitude > DriftAllowance * DriftAllowance)
                {
                    // Moves through the motor when it has one, else sets the transform.
                    if (motor.Motor)
                        motor.Motor.SetPosition(anchor);
                    else
                        transform.position = anchor;
                }
            }
            if (rigidbodyMotor)
                rigidbodyMotor.moveVector = Vector3.zero;
            // Kinematic bodies are left alone.
            if (physicsBody && !physicsBody.isKinematic)
            {
                physicsBody.velocity = Vector3.zero;
                physicsBody.angularVelocity = Vector3.zero;
                if (!anchored)
                    physicsBody.position = anchor;
            }
        }

        private void Sleep(bool quiet)
        {
            if (holding && !quiet)
                Plugin.Log.LogDebug("hold: released body=" + name
                    + $" age={age:0.##}s");
            holding = false;
            // Disabling stops FixedUpdate until Pin enables and restarts it.
            enabled = false;
        }
    }
}
