using System;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    internal sealed class DagonHoverController : MonoBehaviour, IHoverSource
    {
        internal const float HoverEnergyPerSecond = 2f;
        internal const float LiftSeconds = 3f;
        internal const float ClimbSpeed = 6f;
        internal const float DriftScale = 0.75f;

        private const float CancelDoubleTapWindow = 0.34f;

        // Remote copies only estimate the hover from their vertical speed.
        private const float RemoteHoverSpeed = 5f;
        private const float RemoteHoverDuration = 0.6f;

        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest inputBank;
        private EntityStateMachine bodyStateMachine;
        private RootedArmorController rootedArmor;
        private CursedEnergyController cursedEnergy;

        private bool previousJumpDown;
        private bool gravitySuspended;
        private float remoteHoverAge;
        /// <summary>
        /// Set far in the past so the first press after starting never counts as a double tap.
        /// </summary>
        private float lastHoverJumpPress = -10f;
        // The last flat aim, used when the aim points straight up or down.
        private Vector3 lastFlatAim = Vector3.forward;

        internal bool IsHovering { get; private set; }
        bool IHoverSource.IsHovering => IsHovering;
        internal float LiftRemaining { get; private set; } = LiftSeconds;

        private void SuspendGravity()
        {
            // Gravity is only restored if this component turned it off, so a motor that had
            // gravity off before stays off.
            if (gravitySuspended || !motor || !motor.useGravity) return;
            gravitySuspended = true;
            motor.useGravity = false;
        }

        private void RestoreGravity()
        {
            if (!gravitySuspended) return;
            gravitySuspended = false;
            if (motor) motor.useGravity = true;
        }

        // A slow vertical speed held in the air long enough reads as a hover.
        private void UpdateRemoteEstimate()
        {
            if (motor.isGrounded) { remoteHoverAge = 0f; IsHovering = false; return; }
            // A body rising or falling under 5 per second for 0.6 s is shown as hovering; any
            // faster motion restarts the count.
            if (Mathf.Abs(motor.velocity.y) < RemoteHoverSpeed) remoteHoverAge += Time.fixedDeltaTime;
            else remoteHoverAge = 0f;
            IsHovering = remoteHoverAge >= RemoteHoverDuration;
        }

        private void StopHover()
        {
            IsHovering = false;
            lastHoverJumpPress = -10f;
            RestoreGravity();
        }

        private void OnDisable()
        {
            StopHover();
        }

        // WASD on a hover is steering: forward follows the full aim
        // (pitch climbs or dives), right is the flat aim turned a quarter.
        private Vector3 ResolveHoverDirection(Vector3 moveInput)
        {
            Vector3 aim = inputBank.aimDirection;
            if (aim.sqrMagnitude < 0.0001f) aim = lastFlatAim;
            aim.Normalize();
            Vector3 forward = new Vector3(aim.x, 0f, aim.z);
            if (forward.sqrMagnitude < 0.0001f)
                forward = lastFlatAim;
            else
            {
                forward.Normalize();
                lastFlatAim = forward;
            }
            // Turning the flat forward a quarter turn clockwise, viewed from above, gives the
            // right axis.
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            // Only forward carries the aim's pitch, so pushing forward while looking up climbs,
            // and sideways stays level.
            return aim * Vector3.Dot(moveInput, forward)
                 + right * Vector3.Dot(moveInput, right);
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            inputBank = GetComponent<InputBankTest>();
            cursedEnergy = GetComponent<CursedEnergyController>();
            rootedArmor = GetComponent<RootedArmorController>();
            bodyStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        // A jump press in the air starts the hover; a quick second press
        // cancels it. Hovering drains energy and steers the body.
        private void FixedUpdate()
        {
            // Jump is read before any early return so a press is never counted twice after the
            // controller resumes.
            bool jumpDown = inputBank && inputBank.jump.down;
            bool jumpPressed = jumpDown && !previousJumpDown;
            previousJumpDown = jumpDown;

            if (!body || !motor || !inputBank || !body.healthComponent || !body.healthComponent.alive)
            {
                StopHover();
                return;
            }

            // Only the authority spends energy and steers.
            if (!Util.HasEffectiveAuthority(gameObject))
            {
                UpdateRemoteEstimate();
                return;
            }

            // Landing refills the lift and ends the hover.
            if (motor.isGrounded)
            {
                LiftRemaining = LiftSeconds;
                StopHover();
                return;
            }

            bool rooted = rootedArmor && rootedArmor.IsRooted;
            float moveSpeed = Mathf.Max(7f, body.moveSpeed);
            if (!IsHovering)
            {
                if (!jumpPressed) return;
                // Starting requires enough energy for one full second of hovering.
                if (!cursedEnergy || !cursedEnergy.CanSpend(HoverEnergyPerSecond)) return;
                IsHovering = true;
                // The press that starts the hover does not count as the first tap of a cancel.
                lastHoverJumpPress = -10f;
            }
            else if (jumpPressed)
            {
                float now = Time.fixedTime;
                // Two presses within 0.34 s cancel; a slower second press only restarts the
                // window.
                if (now - lastHoverJumpPress <= CancelDoubleTapWindow)
                {
                    StopHover();
                    // The cancel keeps no upward speed.
                    Vector3 drop = motor.velocity;
                    drop.y = Mathf.Min(drop.y, 0f);
                    motor.velocity = drop;
                    return;
                }
                lastHoverJumpPress = now;
            }

            // Running out of energy ends the hover and keeps no upward speed.
            SuspendGravity();
            if (!cursedEnergy || !cursedEnergy.DrainPriced(
                HoverEnergyPerSecond * Time.fixedDeltaTime))
            {
                StopHover();
                Vector3 drop = motor.velocity;
                drop.y = Mathf.Min(drop.y, 0f);
                motor.velocity = drop;
                return;
            }
            // Rooted, or outside the main state: the hover still drains
            // but does not steer.
            if (rooted
                || (bodyStateMachine != null && !(bodyStateMachine.state is GenericCharacterMain)))
                return;

            Vector3 moveInput = inputBank.moveVector;
            moveInput.y = 0f;
            float stickStrength = Mathf.Clamp01(moveInput.magnitude);
            if (moveInput.sqrMagnitude > 1f) moveInput.Normalize();
            bool directed = stickStrength > 0.05f;
            Vector3 drift = directed
                ? ResolveHoverDirection(moveInput)
                    * (moveSpeed * DriftScale)
                : Vector3.zero;
            Vector3 flatDrift = new Vector3(drift.x, 0f, drift.z);

            // Holding jump climbs; otherwise the steering's own pitch sets
            // the climb. Climbing spends the lift.
            float climb = jumpDown ? ClimbSpeed : directed ? drift.y : 0f;
            if (climb > 0f)
            {
                // Lift is spent only while climbing; with none left the body can still drift and
                // dive but not rise.
                if (LiftRemaining <= 0f)
                    climb = 0f;
                else
                    LiftRemaining = Mathf.Max(0f, LiftRemaining - Time.fixedDeltaTime);
            }

            Vector3 velocity = motor.velocity;
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            float accel = Mathf.Max(44f, body.acceleration * 1.1f);
            flat = Vector3.MoveTowards(flat, flatDrift,
                (directed ? accel : accel * 2.6f) * Time.fixedDeltaTime);
            if (climb > 0f || directed)
                velocity.y = Mathf.MoveTowards(velocity.y, climb,
                    accel * 0.8f * Time.fixedDeltaTime);
            else
                velocity.y = 0f;
            velocity.x = flat.x;
            velocity.z = flat.z;
            motor.velocity = velocity;
        }
    }
}
