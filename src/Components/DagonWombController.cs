using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    internal sealed class DagonWombController : MonoBehaviour
    {
        /// <summary>
        /// HealShare is the fraction of damage dealt returned as healing. BarrierShare is the
        /// fraction of overflow healing turned into barrier.
        /// </summary>
        internal const float HealShare = 0.04f;
        internal const float BarrierShare = 0.5f;

        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
        }

        private void OnDisable()
        {
            GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
        }

        /// <summary>
        /// Runs only on the server, only for damage this body deals to other bodies, and only while
        /// this body is alive.
        /// </summary>
        private void OnDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || !body || report == null
                || report.attackerBody != body || report.victimBody == body
                || report.damageDealt <= 0f || !body.healthComponent || !body.healthComponent.alive)
                return;

            float gain = report.damageDealt * HealShare;
            if (DagonSoaked.Is(report.victimBody))
                gain *= DagonSoaked.WombMultiplier;
            HealthComponent target = body.healthComponent;
            float missing = Mathf.Max(0f, target.fullHealth - target.health);
            target.Heal(gain, default(ProcChainMask), true);
            // The part of the heal beyond missing health becomes half barrier. For example, 100
            // damage gives a 4 heal; with 1 health missing, the 3 excess gives 1.5 barrier. Heal
            // runs before the HealingDisabled check, which only blocks the barrier.
            float applied = gain - missing;
            if (applied <= 0f)
                return;
            if (RoR2Content.Buffs.HealingDisabled &&
                body.HasBuff(RoR2Content.Buffs.HealingDisabled))
                return;
            target.AddBarrier(applied * BarrierShare);
        }
    }
}
