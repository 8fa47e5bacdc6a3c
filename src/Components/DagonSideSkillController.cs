/*
 * Turns two configured keys into presses of a domain skill and a tide skill for the locally
 * controlled player. Each Update fires a skill only on the frame its key goes down, only when the
 * "Body" state machine accepts an interrupt at skill priority, and only when the skill's own check
 * passes. For the domain skill, DomainDisengage must not take the press; for the tide skill, no
 * tide cast may be waiting to fire. Configure sets both skills.
 */
using BepInEx.Configuration;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.Dagon.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Components
{
    internal sealed class DagonSideSkillController : MonoBehaviour
    {
        [SerializeField] private GenericSkill domainSkill;
        [SerializeField] private GenericSkill tideSkill;

        private bool wasDomainHeld;
        private bool wasTideHeld;
        /// <summary>
        /// Static, so the refusal is logged once for the whole process across all instances.
        /// </summary>
        private static bool tideGateLogged;
        private EntityStateMachine bodyMachine;

        internal GenericSkill DomainSkill => domainSkill;

        internal void Configure(GenericSkill domain, GenericSkill tide)
        {
            domainSkill = domain;
            tideSkill = tide;
        }

        private void Update()
        {
            var body = GetComponent<CharacterBody>();

            // Clearing both held flags means a key still down when the block lifts counts as a new
            // press.
            if (JujutsuInput.IsBlocked || !body || !body.isPlayerControlled || !body.hasEffectiveAuthority)
            {
                wasDomainHeld = false;
                wasTideHeld = false;
                return;
            }

            wasDomainHeld = DomainEdge(wasDomainHeld);
            wasTideHeld = Edge(JujutsuConfig.SideSkill2Key, wasTideHeld, tideSkill, TideUnfired());
        }

        // Unfired, not unfinished: between the cast starting and the wave going out is
        // the whole refused window, and a wave already out is free to be pressed again.
        private bool TideUnfired()
        {
            var machine = tideSkill ? tideSkill.stateMachine : null;
            return machine && machine.state is DagonTideState tide && !tide.Fired;
        }

        private bool DomainEdge(bool wasHeld)
        {
            bool isHeld = JujutsuInput.GetKey(JujutsuConfig.DomainKey);

            // DomainDisengage.Request is called only on a fresh press, and the skill runs only
            // when it returns false.
            if (isHeld && !wasHeld
                && !DomainDisengage.Request(gameObject, DomainPress.Activate)
                && domainSkill
                && BodyIsFree())
            {
                domainSkill.ExecuteIfReady();
            }

            return isHeld;
        }

        // Edge detection itself survives the gate, so a key that is down while the base
        // is interrupted cannot fire the instant the body becomes free.
        private bool Edge(ConfigEntry<KeyboardShortcut> key, bool wasHeld, GenericSkill skill, bool busy = false)
        {
            bool isHeld = JujutsuInput.GetKey(key);

            if (isHeld && !wasHeld && skill && BodyIsFree())
            {
                // A refused press still counts as the edge, so holding the key does not retry once
                // the wave has fired.
                if (busy)
                {
                    if (!tideGateLogged)
                    {
                        tideGateLogged = true;
                        Plugin.Log.LogInfo(
                            $"tide: press refused before the wave, stock={skill.stock}/{skill.maxStock}");
                    }
                }
                else
                {
                    skill.ExecuteIfReady();
                }
            }

            return isHeld;
        }

        /// <summary>
        /// Looks up the machine named "Body" until it is found, then caches it. With no such
        /// machine the body counts as free.
        /// </summary>
        private bool BodyIsFree()
        {
            if (!bodyMachine)
            {
                bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            }

            return !bodyMachine || bodyMachine.CanInterruptState(InterruptPriority.Skill);
        }
    }
}
