// Stand-in for the parent plug-in's domain key handling: while a domain stands, a press of the
// domain key goes to it (a tap as the press itself, a hold as a close); it also prices the entry
// and pays the refund of an early close.
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    public enum DomainPress
    {
        Activate,
        Release,
        Rebuild,
        Expire
    }

    public static class DomainDisengage
    {
        /// <summary>Held this long, a press closes the domain instead of tapping it.</summary>
        public const float HoldSeconds = 0.5f;
        /// <summary>Share of the unused paid time's entry cost given back by an early close.</summary>
        public const float RefundShare = 0.5f;

        /// <summary>True when a standing domain on the caster takes the press.</summary>
        public static bool Request(GameObject caster, DomainPress press)
        {
            IDomainClosable domain = Standing(caster);
            if (domain == null) return false;
            DomainKeyHold hold = caster.GetComponent<DomainKeyHold>() ?? caster.AddComponent<DomainKeyHold>();
            hold.Begin(domain, press);
            return true;
        }

        private static IDomainClosable Standing(GameObject caster)
        {
            if (!caster) return null;
            foreach (IDomainClosable domain in caster.GetComponents<IDomainClosable>())
                if (domain.DomainStanding) return domain;
            return null;
        }

        public static float EntryCost(CursedEnergyController energy, GenericSkill slot) =>
            energy && slot && slot.skillDef is CursedEnergySkillDef def ? def.CostFor(slot) : 0f;

        public static void PayRefund(CharacterBody body, float entryCost, float remaining, float duration)
        {
            CursedEnergyController energy = body ? body.GetComponent<CursedEnergyController>() : null;
            if (!energy || duration <= 0f) return;
            float refund = entryCost * RefundShare * Mathf.Clamp01(remaining / duration);
            energy.RestoreFromMelee(refund);
            Plugin.Log.LogInfo($"domain: closed early, refund={refund:0.#} of entry={entryCost:0.#}");
        }

        public static void Announce(GameObject caster, DomainPress press) =>
            Plugin.Log.LogInfo("domain: " + (caster ? caster.name : "none") + " " + press.ToString().ToLowerInvariant());
    }

    // Watches the domain key after a press: let go in time, the press goes through as it came; kept
    // down, it becomes a close.
    internal sealed class DomainKeyHold : MonoBehaviour
    {
        private IDomainClosable domain;
        private DomainPress press;
        private float heldFor;

        internal void Begin(IDomainClosable target, DomainPress reason)
        {
            domain = target;
            press = reason;
            heldFor = 0f;
            enabled = true;
        }

        private void Update()
        {
            if (domain == null) return;
            heldFor += Time.deltaTime;
            bool down = JujutsuInput.GetKey(JujutsuConfig.DomainKey);
            if (down && heldFor < DomainDisengage.HoldSeconds) return;
            IDomainClosable target = domain;
            domain = null;
            target.AcceptDomainPress(down ? DomainPress.Rebuild : press);
        }
    }
}
