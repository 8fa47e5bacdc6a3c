/*
 * Builds and registers the Dagon survivor. Initialize passes the body, master and display names,
 * the model, stat figures and six skill slots to JujutsuNewcomers.Build. Build calls ConfigureBody
 * back with the body prefab and the side slots it made. The resulting SurvivorDef is stored and
 * registered with JujutsuCharacters for the menu. ConfigureBody attaches Dagon's behaviour
 * components and wires the two side skills into a controller and an extra HUD, while Costs holds
 * the cooldown and energy figures the slots read.
 */
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Content
{
    // The survivor body, assembled from the shared Jujutsu kit, plus the
    // components and side skills it carries.
    internal static class DagonSurvivor
    {
        /// <summary>
        /// Scale handed to the model loader for the body model.
        /// </summary>
        private const float ModelScale = 1.15f;

        /// <summary>
        /// Set by Initialize and null until it runs.
        /// </summary>
        internal static SurvivorDef SurvivorDef { get; private set; }

        internal static void Initialize()
        {
            // Four main slots and two side slots, keyed by name; ConfigureBody looks up the side
            // skills by the same keys "SideTide" and "SideDomain".
            SurvivorDef = JujutsuNewcomers.Build(
                "DagonBody",
                "DagonMonsterMaster",
                "DagonDisplay",
                "Dagon",
                DagonLanguage.Prefix,
                DagonLanguage.Colour,
                95f,
                new MixamoCharacterModel("Dagon", "dagon.model", "dagon", ModelScale, "dagon.anim"),
                150f,
                10.4f,
                12f,
                6.6f,
                new Dictionary<string, JujutsuNewcomers.SkillSlot>
                {
                    ["Primary"] = new JujutsuNewcomers.SkillSlot
                    {
                        Name = "DagonDeathSwarm", TokenSuffix = "PRIMARY",
                        State = typeof(States.DagonSwarmState), Icon = DagonAssets.SwarmIcon,
                        Cooldown = Costs.SwarmCooldown, MaxStock = Components.DagonShoal.BaseCapacity,
                        // Stock is the whole meter, so the 0s cooldown is hidden.
                        MakeSkillDef = () =>
                        {
                            // The primary's skill def is created here as the swarm's own skill def
                            // type; this factory sets only hideCooldown on it.
                            Components.DagonSwarmSkillDef skill = ScriptableObject.CreateInstance<Components.DagonSwarmSkillDef>();
                            skill.hideCooldown = true;
                            return skill;
                        },
                        MustKeyPress = false,
                        Priority = EntityStates.InterruptPriority.Any
                    },
                    ["Secondary"] = new JujutsuNewcomers.SkillSlot
                    {
                        Name = "DagonSeaSerpent", TokenSuffix = "SECONDARY",
                        State = typeof(States.DagonSerpentState), Icon = DagonAssets.SerpentIcon,
                        Cooldown = Costs.SerpentCooldown, EnergyCost = Costs.SerpentEnergy
                    },
                    ["Utility"] = new JujutsuNewcomers.SkillSlot
                    {
                        Name = "DagonCursedBubble", TokenSuffix = "UTILITY",
                        State = typeof(States.DagonBubbleState), Icon = DagonAssets.BubbleIcon,
                        Cooldown = Costs.BubbleCooldown, EnergyCost = Costs.BubbleEnergy
                    },
                    ["Special"] = new JujutsuNewcomers.SkillSlot
                    {
                        Name = "DagonBathynomus", TokenSuffix = "SPECIAL",
                        State = typeof(States.DagonBathynomusState), Icon = DagonAssets.BathynomusIcon,
                        Cooldown = Costs.BathynomusCooldown, EnergyCost = Costs.BathynomusEnergy,
                        Priority = EntityStates.InterruptPriority.PrioritySkill
                    }
                },
                new Dictionary<string, JujutsuNewcomers.SkillSlot>
                {
                    ["SideTide"] = new JujutsuNewcomers.SkillSlot
                    {
                        Name = "DagonDisasterTides", TokenSuffix = "TIDE",
                        State = typeof(States.DagonTideState), Icon = DagonAssets.TideIcon,
                        Cooldown = Costs.TideCooldown,
                        EnergyCost = Costs.TideEnergy,
                        Family = JujutsuStockFamily.Certificate
                    },
                    ["SideDomain"] = new JujutsuNewcomers.SkillSlot
                    {
                        Name = "DagonDomain", TokenSuffix = "DOMAIN",
                        State = typeof(States.DagonDomainState), Icon = DagonAssets.HorizonIcon,
                        Cooldown = Costs.DomainCooldown, EnergyCostFraction = 0.9f,
                        Priority = EntityStates.InterruptPriority.PrioritySkill
                    }
                },
                GojoAssets.LoadPersistentTexture("ui/dagon-portrait.png", "texDagonPortrait"),
                DagonAssets.WombIcon,
                ConfigureBody);
            // Registers the built survivor under the key "Dagon" at menu position 6, with its
            // guide builder and energy colour (0.62, 0.22, 0.95).
            JujutsuCharacters.Register(new JujutsuCharacter
            {
                Key = "Dagon", BodyPrefix = "Dagon", MenuOrder = 6,
                Survivor = SurvivorDef, Guide = DagonGuide.Build,
                EnergyColour = new Color(0.62f, 0.22f, 0.95f, 1f)
            });
        }

        private static void ConfigureBody(GameObject bodyPrefab, JujutsuNewcomers.SideSlots slots)
        {
            // These components and the skin icon are added to every body, whether or not the side
            // skills were made.
            bodyPrefab.AddComponent<Components.DagonTentacleSway>();
            bodyPrefab.AddComponent<Components.DagonShoal>();
            bodyPrefab.AddComponent<Components.DagonWombController>();
            bodyPrefab.AddComponent<RootedArmorController>();
            bodyPrefab.AddComponent<Components.DagonHoverController>();
            bodyPrefab.AddComponent<Components.DagonBathynomusKey>();
            JujutsuNewcomers.GiveSkinIcon(bodyPrefab, "dagon-skin-default");
            // If Build did not make both side skills, the body gets no side-skill controller,
            // domain field or extra HUD.
            if (!slots.Made.ContainsKey("SideTide") || !slots.Made.ContainsKey("SideDomain"))
            {
                return;
            }
            Components.DagonSideSkillController side = bodyPrefab.AddComponent<Components.DagonSideSkillController>();
            // Configure takes the domain skill first, then the tide.
            side.Configure(slots.Made["SideDomain"], slots.Made["SideTide"]);
            // The domain field is added only together with the side-skill controller.
            bodyPrefab.AddComponent<Components.DagonDomainField>();
            // Tide is shown on the extra button and the domain on the utility button, both with
            // the slot accent colour.
            bodyPrefab.AddComponent<GojoExtraSkillHud>().Configure(
                new GojoExtraSkillHud.Slot
                {
                    Skill = slots.Made["SideTide"], Icon = DagonAssets.TideIcon,
                    Key = GojoExtraSkillHud.BindKey.ButtonExtra, ShortName = "TIDE", Accent = slots.Accent
                },
                new GojoExtraSkillHud.Slot
                {
                    Skill = slots.Made["SideDomain"], Icon = DagonAssets.HorizonIcon,
                    Key = GojoExtraSkillHud.BindKey.ButtonUtility, ShortName = "DOMAIN", Accent = slots.Accent
                });
        }

        internal static class Costs
        {
            /// <summary>
            /// No cooldown: the primary is limited by its stock, which is the shoal's base
            /// capacity.
            /// </summary>
            internal const float SwarmCooldown = 0f;
            /// <summary>
            /// The energy restored by a volley's first bite and by the shark's first body; the fish
            /// read them.
            /// </summary>
            internal const float VolleyRestore = 3f;
            internal const float SharkRestore = 7f;

            /// <summary>
            /// Tide is a side skill in the Certificate stock family.
            /// </summary>
            internal const float TideCooldown = 5f;
            internal const float TideEnergy = 9f;

            internal const float BubbleCooldown = 12f;
            internal const float BubbleEnergy = 6f;

            internal const float BathynomusCooldown = 12f;
            /// <summary>
            /// The special has the largest fixed energy cost here, at 25.
            /// </summary>
            internal const float BathynomusEnergy = 25f;

            internal const float SerpentCooldown = 7f;
            internal const float SerpentEnergy = 10f;

            /// <summary>
            /// The domain has no energy constant; its cost is set on its slot as EnergyCostFraction
            /// 0.9.
            /// </summary>
            internal const float DomainCooldown = 80f;
        }
    }
}
