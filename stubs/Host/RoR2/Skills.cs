// Stand-in for the game's skills and entity state machines: a GenericSkill holds a SkillDef, its
// stock and recharge; a SkillDef's OnExecute puts the activation state on its machine and spends
// stock; a machine runs its states with interrupt priorities.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public sealed class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        /// <summary>What an ammo pack does to the body that picks it up.</summary>
        public void ApplyAmmoPack() => On.RoR2.SkillLocator.CallApplyAmmoPack(this);

        internal void ApplyAmmoPackCore()
        {
            foreach (GenericSkill skill in new[] { primary, secondary, utility, special })
                if (skill && skill.stock < skill.maxStock) skill.stock = Mathf.Min(skill.maxStock, skill.stock + skill.skillDef.rechargeStock);
        }
    }

    public sealed class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
        public string skillName;

        public int stock;
        public float rechargeStopwatch;
        public int maxStock { get; private set; } = 1;
        /// <summary>
        /// This is the def's base interval alone. The game shrinks it by the body's cooldown scale
        /// and flat reduction, with a floor, so here items and buffs never shorten a recharge.
        /// </summary>
        public float finalRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; private set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine { get; private set; }
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;

        private void Awake()
        {
            if (!skillDef) return;
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            skillInstanceData = skillDef.OnAssigned(this);
            RecalculateValues();
            stock = maxStock;
        }

        private void FixedUpdate()
        {
            if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        public void RecalculateValues()
        {
            // The game adds the body's bonus stock to the def's count, but this stub never does,
            // so extra charges from items do not exist here.
            maxStock = skillDef ? skillDef.GetMaxStock(this) : 1;
            stock = Mathf.Min(stock, maxStock);
        }

        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
        }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool IsReady() => skillDef && skillDef.IsReady(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);
    }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }

        public Type stateType { get; }
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        private EntityState nextState;

        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string name)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == name) return machine;
            return null;
        }

        private void Start()
        {
            if (state == null && initialStateType.stateType != null) SetState(Create(initialStateType));
        }

        private void FixedUpdate()
        {
            if (nextState != null)
            {
                EntityState next = nextState;
                nextState = null;
                SetState(next);
            }
            state?.FixedUpdate();
        }

        private void Update() => state?.Update();

        private void OnDestroy() => state?.OnExit();

        public bool HasPendingState() => nextState != null;

        public bool CanInterruptState(InterruptPriority priority) =>
            (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public void SetNextStateToMain() => SetNextState(Create(mainStateType));

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        internal static EntityState Create(SerializableEntityStateType type) =>
            (EntityState)Activator.CreateInstance(type.stateType, true);
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool mustKeyPress;
        public bool hideCooldown;

        public class BaseSkillInstanceData
        {
        }

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState()
            && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        /// <summary>
        /// Here the state is only queued and stock spent. The game also stops sprinting where the
        /// def asks, can reset the recharge timer, and tells the body that a skill was activated,
        /// which item effects that listen for skill use depend on.
        /// </summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityState state = EntityStateMachine.Create(activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            skillSlot.DeductStock(stockToConsume);
        }

        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) => skillSlot.RunRecharge(deltaTime);
    }
}
