// Stand-in for the kit's extra skill buttons on the HUD: the body keeps its slots; nothing is drawn.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public sealed class GojoExtraSkillHud : MonoBehaviour
    {
        /// <summary>Which button's place on the HUD a slot is drawn beside.</summary>
        public enum BindKey
        {
            ButtonExtra,
            ButtonUtility
        }

        [Serializable]
        public sealed class Slot
        {
            public GenericSkill Skill;
            public Sprite Icon;
            public BindKey Key;
            public string ShortName;
            public Color Accent;
        }

        // Serialized, so the body's clone keeps the slots its prefab was configured with.
        [SerializeField] private Slot[] slots = new Slot[0];

        public IReadOnlyList<Slot> Slots => slots;

        public void Configure(params Slot[] slots)
        {
            this.slots = slots ?? new Slot[0];
        }
    }
}
