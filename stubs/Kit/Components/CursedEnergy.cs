// Stand-in for the parent plug-in's cursed energy: a meter on the body, and a skill def that needs
// and spends its flat or fractional energy cost.
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    public sealed class CursedEnergyController : MonoBehaviour
    {
        public float MaxEnergy = 100f;

        public float Energy { get; private set; }

        private void Awake() => Energy = MaxEnergy;

        public bool CanSpend(float amount) => Energy >= amount;

        public bool Spend(float amount)
        {
            if (!CanSpend(amount)) return false;
            Energy -= amount;
            return true;
        }

        /// <summary>Pays a running cost; when the meter cannot pay it, it empties and the caller stops.</summary>
        public bool DrainPriced(float amount)
        {
            if (Spend(amount)) return true;
            Energy = 0f;
            return false;
        }

        public void RestoreFromMelee(float amount) => Energy = Mathf.Min(MaxEnergy, Energy + Mathf.Max(0f, amount));
    }

    public class CursedEnergySkillDef : SkillDef
    {
        public float EnergyCost;
        public float EnergyCostFraction;

        /// <summary>The flat cost plus the fraction of the caster's meter.</summary>
        public float CostFor(GenericSkill skillSlot)
        {
            CursedEnergyController energy = skillSlot ? skillSlot.GetComponent<CursedEnergyController>() : null;
            return EnergyCost + (energy ? EnergyCostFraction * energy.MaxEnergy : 0f);
        }

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new Paid();

        public override bool IsReady(GenericSkill skillSlot)
        {
            CursedEnergyController energy = skillSlot.GetComponent<CursedEnergyController>();
            return base.IsReady(skillSlot) && (!energy || energy.CanSpend(CostFor(skillSlot)));
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            CursedEnergyController energy = skillSlot.GetComponent<CursedEnergyController>();
            float cost = CostFor(skillSlot);
            if (energy && energy.Spend(cost) && skillSlot.skillInstanceData is Paid paid) paid.Energy = cost;
            base.OnExecute(skillSlot);
        }

        /// <summary>Gives back the stock and the energy of a cast that never fired.</summary>
        public static void Refund(GenericSkill skillSlot)
        {
            if (!skillSlot || !(skillSlot.skillInstanceData is Paid paid)) return;
            skillSlot.stock = Mathf.Min(skillSlot.maxStock, skillSlot.stock + skillSlot.skillDef.stockToConsume);
            CursedEnergyController energy = skillSlot.GetComponent<CursedEnergyController>();
            if (energy) energy.RestoreFromMelee(paid.Energy);
            paid.Energy = 0f;
        }

        private sealed class Paid : BaseSkillInstanceData
        {
            internal float Energy;
        }
    }
}
