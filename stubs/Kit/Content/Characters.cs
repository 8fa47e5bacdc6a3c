// Stand-in for the parent plug-in's character roster and body builder: a character registered
// here can be listed and spawned; Build assembles a survivor's body prefab from its stats, model
// and skill slots.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Guide;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Content
{
    public enum JujutsuStockFamily
    {
        Standard,
        Certificate
    }

    public sealed class JujutsuCharacter
    {
        public string Key;
        public string BodyPrefix;
        public int MenuOrder;
        public SurvivorDef Survivor;
        public Func<GuideBook> Guide;
        public Color EnergyColour;
    }

    public static class JujutsuCharacters
    {
        private static readonly List<JujutsuCharacter> roster = new List<JujutsuCharacter>();

        public static IReadOnlyList<JujutsuCharacter> All => roster;

        public static void Register(JujutsuCharacter character)
        {
            roster.RemoveAll(c => c.Key == character.Key);
            roster.Add(character);
            roster.Sort((a, b) => a.MenuOrder.CompareTo(b.MenuOrder));
        }

        public static JujutsuCharacter Find(string key) => roster.FirstOrDefault(c => c.Key == key);
    }

    /// <summary>
    /// A rigged model from the plug-in's folder. The model file lists its bones, one a line:
    /// "name parent x y z" (parent "-" for the root, the offset local to the parent); the
    /// animation file lists the clip names its driver holds.
    /// </summary>
    public sealed class MixamoCharacterModel
    {
        public MixamoCharacterModel(string name, string modelFile, string texturePrefix, float scale, string animationFile)
        {
            Name = name;
            ModelFile = modelFile;
            TexturePrefix = texturePrefix;
            Scale = scale;
            AnimationFile = animationFile;
        }

        public string Name { get; }
        public string ModelFile { get; }
        public string TexturePrefix { get; }
        public float Scale { get; }
        public string AnimationFile { get; }

        public Transform Build(Transform parent)
        {
            var model = new GameObject("mdl" + Name).transform;
            model.SetParent(parent, false);
            model.localScale = Vector3.one * Scale;
            model.gameObject.AddComponent<CharacterModel>();
            var bones = new Dictionary<string, Transform>();
            foreach (string[] bone in Lines(ModelFile).Select(l => l.Split(' ')).Where(p => p.Length == 5))
            {
                var node = new GameObject(bone[0]).transform;
                node.SetParent(bone[1] != "-" && bones.TryGetValue(bone[1], out Transform up) ? up : model, false);
                node.localPosition = new Vector3(Number(bone[2]), Number(bone[3]), Number(bone[4]));
                bones[bone[0]] = node;
            }
            model.gameObject.AddComponent<SukunaMixamoAnimationDriver>().SetLibrary(Lines(AnimationFile));
            return model;
        }

        private static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

        private static string[] Lines(string file)
        {
            string path = JujutsuAssetPaths.Find(file);
            if (path == null)
            {
                Plugin.Log.LogWarning("model: file missing " + file);
                return new string[0];
            }
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
        }
    }

    /// <summary>The skin's icon, kept on the body for the loadout screen.</summary>
    public sealed class JujutsuSkinIcon : MonoBehaviour
    {
        public Sprite Icon;
    }

    public static class JujutsuNewcomers
    {
        public sealed class SkillSlot
        {
            public string Name;
            public string TokenSuffix;
            public Type State;
            public Sprite Icon;
            public float Cooldown;
            public int MaxStock = 1;
            public float EnergyCost;
            public float EnergyCostFraction;
            public bool MustKeyPress = true;
            public InterruptPriority Priority = InterruptPriority.Skill;
            public JujutsuStockFamily Family;
            /// <summary>Makes the slot's own skill def; without it the slot gets a cursed energy skill def.</summary>
            public Func<SkillDef> MakeSkillDef;
        }

        public sealed class SideSlots
        {
            public Dictionary<string, GenericSkill> Made = new Dictionary<string, GenericSkill>();
            public Color Accent;
        }

        private static readonly string[] MainSlots = { "Primary", "Secondary", "Utility", "Special" };

        /// <summary>
        /// Builds the body prefab (kept inactive, as a prefab) and its survivor. The main skills run
        /// on the "Weapon" machine, each side skill on a machine of its own.
        /// </summary>
        public static SurvivorDef Build(string bodyName, string masterName, string displayName, string characterName,
            string tokenPrefix, Color colour, float maxEnergy, MixamoCharacterModel model, float maxHealth, float armor,
            float damage, float moveSpeed, Dictionary<string, SkillSlot> skills, Dictionary<string, SkillSlot> sideSkills,
            Texture2D portrait, Sprite passiveIcon, Action<GameObject, SideSlots> configure)
        {
            var prefab = new GameObject(bodyName) { layer = LayerIndex.entityPrecise.intVal };
            prefab.SetActive(false);
            prefab.AddComponent<NetworkIdentity>();
            var body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = tokenPrefix + "NAME";
            body.baseMaxHealth = maxHealth;
            body.levelMaxHealth = maxHealth * 0.3f;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            body.baseArmor = armor;
            body.baseMoveSpeed = moveSpeed;
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            prefab.AddComponent<CharacterMotor>();
            prefab.AddComponent<CharacterDirection>();
            prefab.AddComponent<InputBankTest>();
            prefab.AddComponent<SetStateOnHurt>();
            var hurtBox = prefab.AddComponent<SphereCollider>();
            hurtBox.center = Vector3.up * body.coreHeight;
            hurtBox.radius = body.radius;
            prefab.AddComponent<ModelLocator>().modelTransform = model.Build(prefab.transform);
            Machine(prefab, "Body", typeof(GenericCharacterMain));
            Machine(prefab, "Weapon", typeof(Idle));
            prefab.AddComponent<CursedEnergyController>().MaxEnergy = maxEnergy;

            var locator = prefab.AddComponent<SkillLocator>();
            foreach (KeyValuePair<string, SkillSlot> slot in skills)
            {
                GenericSkill skill = Skill(prefab, slot.Key, slot.Value, "Weapon", tokenPrefix);
                switch (Array.IndexOf(MainSlots, slot.Key))
                {
                    case 0: locator.primary = skill; break;
                    case 1: locator.secondary = skill; break;
                    case 2: locator.utility = skill; break;
                    case 3: locator.special = skill; break;
                }
            }
            var side = new SideSlots { Accent = colour };
            foreach (KeyValuePair<string, SkillSlot> slot in sideSkills)
            {
                Machine(prefab, slot.Key, typeof(Idle));
                side.Made[slot.Key] = Skill(prefab, slot.Key, slot.Value, slot.Key, tokenPrefix);
            }
            configure?.Invoke(prefab, side);

            var display = new GameObject(displayName);
            display.SetActive(false);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = characterName;
            survivor.bodyPrefab = prefab;
            survivor.displayPrefab = display;
            survivor.displayNameToken = tokenPrefix + "NAME";
            survivor.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivor.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            survivor.primaryColor = colour;
            Plugin.Log.LogInfo($"newcomer: built {characterName} body={bodyName} master={masterName} "
                + $"skills={skills.Count}+{sideSkills.Count} portrait={(portrait ? portrait.name : "none")} "
                + $"passive={(passiveIcon ? passiveIcon.name : "none")}");
            return survivor;
        }

        public static void GiveSkinIcon(GameObject bodyPrefab, string iconName)
        {
            bodyPrefab.AddComponent<JujutsuSkinIcon>().Icon = GojoAssets.LoadIcon(iconName, () => null);
        }

        private static void Machine(GameObject prefab, string name, Type main)
        {
            var machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = new SerializableEntityStateType(main);
            machine.mainStateType = new SerializableEntityStateType(main);
        }

        private static GenericSkill Skill(GameObject prefab, string key, SkillSlot slot, string machine, string tokenPrefix)
        {
            SkillDef def = slot.MakeSkillDef?.Invoke();
            if (!def)
            {
                var energy = ScriptableObject.CreateInstance<CursedEnergySkillDef>();
                energy.EnergyCost = slot.EnergyCost;
                energy.EnergyCostFraction = slot.EnergyCostFraction;
                def = energy;
            }
            def.name = slot.Name;
            def.skillName = slot.Name;
            def.skillNameToken = tokenPrefix + slot.TokenSuffix + "_NAME";
            def.skillDescriptionToken = tokenPrefix + slot.TokenSuffix + "_DESCRIPTION";
            def.icon = slot.Icon;
            def.activationState = new SerializableEntityStateType(slot.State);
            def.activationStateMachineName = machine;
            def.interruptPriority = slot.Priority;
            def.baseRechargeInterval = slot.Cooldown;
            def.baseMaxStock = slot.MaxStock;
            def.mustKeyPress = slot.MustKeyPress;
            var skill = prefab.AddComponent<GenericSkill>();
            skill.skillName = key;
            skill.skillDef = def;
            return skill;
        }
    }
}
