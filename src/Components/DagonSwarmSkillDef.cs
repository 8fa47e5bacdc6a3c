/*
 * Skill definition that ties a skill slot to a DagonShoal on the same object. Readiness comes from
 * the shoal's CanThrow, not from stock, and executing asks the shoal to Plan a throw before the
 * base behaviour runs. Each fixed update copies the fish count into stock, and when the shoal's
 * capacity changes it recalculates the slot's values, which include GetMaxStock. Without a shoal
 * the skill always counts as loaded and falls back to the base maximum stock.
 */
using EntityStates;
using GojoSatoruMod.Dagon.Content;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Components
{
    public sealed class DagonSwarmSkillDef : SkillDef
    {
        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return new InstanceData { Shoal = skillSlot.GetComponent<DagonShoal>() };
        }

        // The instance data caches rather than binds, so a shoal added after OnAssigned
        // is still found.
        private static DagonShoal ShoalOf(GenericSkill skillSlot)
        {
            var data = skillSlot.skillInstanceData as InstanceData;
            if (data == null)
            {
                return null;
            }

            if (!data.Shoal)
            {
                data.Shoal = skillSlot.GetComponent<DagonShoal>();
            }

            return data.Shoal;
        }

        private static bool FreshPress(GenericSkill skillSlot)
        {
            var body = skillSlot.characterBody;
            // A press the input bank has not yet claimed counts as fresh. A slot with no body or
            // input bank always counts as fresh.
            return !body || !body.inputBank || !body.inputBank.skill1.hasPressBeenClaimed;
        }

        private static bool Loaded(GenericSkill skillSlot)
        {
            var shoal = ShoalOf(skillSlot);
            return !shoal || shoal.CanThrow(FreshPress(skillSlot));
        }

        /// <summary>
        /// Replaces the base checks: the shoal must be loaded, and the slot's machine must have no
        /// pending state and accept an interrupt at this skill's priority.
        /// </summary>
        public override bool CanExecute(GenericSkill skillSlot)
        {
            if (!Loaded(skillSlot))
            {
                return false;
            }

            var machine = skillSlot.stateMachine;
            return machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            return Loaded(skillSlot);
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            var shoal = ShoalOf(skillSlot);

            if (shoal)
            {
                // Planned before base.OnExecute, so the order is already stored when the base call
                // runs.
                shoal.Plan(FreshPress(skillSlot));
            }

            base.OnExecute(skillSlot);
        }

        public override int GetMaxStock(GenericSkill skillSlot)
        {
            var shoal = ShoalOf(skillSlot);
            return shoal ? shoal.Capacity : base.GetMaxStock(skillSlot);
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            var shoal = ShoalOf(skillSlot);

            if (shoal)
            {
                // Stock mirrors the shoal directly, overwriting whatever the slot held.
                skillSlot.stock = shoal.Count;

                var data = skillSlot.skillInstanceData as InstanceData;
                int capacity = shoal.Capacity;

                // Capacity starts at 0 in new instance data, so the first fixed update with a
                // shoal always recalculates.
                if (data != null && data.Capacity != capacity)
                {
                    data.Capacity = capacity;
                    skillSlot.RecalculateValues();
                }
            }
        }

        private sealed class InstanceData : BaseSkillInstanceData
        {
            internal DagonShoal Shoal;
            internal int Capacity;
        }
    }
}
