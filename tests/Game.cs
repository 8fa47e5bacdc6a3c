// Plays the host's part for the tests as play does: the loader creates the kit's plug-in and Dagon
// once, and each test opens a fresh stage and spawns Dagon as the player.
using System.Linq;
using BepInEx.Bootstrap;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Dagon.Tests
{
    internal static class Game
    {
        private static bool loaded;

        internal static void Load()
        {
            if (loaded) return;
            loaded = true;
            Chainloader.Load(typeof(GojoSatoruMod.Plugin), typeof(DagonPlugin));
            // The sound step is a coroutine that runs over the next frames.
            Engine.Step(0.1f);
        }

        /// <summary>A fresh stage with Dagon spawned at the origin facing +z.</summary>
        internal static CharacterBody Start()
        {
            Load();
            Stage.Open();
            JujutsuInput.IsBlocked = false;
            CharacterBody dagon = Stage.SpawnPlayer(JujutsuCharacters.Find("Dagon").Survivor, Vector3.zero, Vector3.forward);
            // No crits, so damage checks are exact.
            dagon.baseCrit = 0f;
            dagon.RecalculateStats();
            Engine.Frame();
            return dagon;
        }

        internal static CharacterBody Enemy(string name, float x, float z, float health = 1000f) =>
            Stage.SpawnMonster(name, new Vector3(x, 0f, z), TeamIndex.Monster, health);

        internal static CharacterBody Ally(string name, float x, float z, float health = 1000f) =>
            Stage.SpawnMonster(name, new Vector3(x, 0f, z), TeamIndex.Player, health);

        internal static void Aim(CharacterBody body, Vector3 point) =>
            body.inputBank.aimDirection = point - body.inputBank.aimOrigin;

        /// <summary>Down for one step, then up, as play's press does.</summary>
        internal static void Press(CharacterBody body, string button)
        {
            body.inputBank.Hold(button, true);
            Engine.Frame();
            body.inputBank.Hold(button, false);
        }

        internal static void PressKey(KeyCode key)
        {
            Input.SetKey(key, true);
            Engine.Frame();
            Input.SetKey(key, false);
        }

        internal static float Energy(CharacterBody body) => body.GetComponent<CursedEnergyController>().Energy;

        internal static float Lost(CharacterBody body) => body.maxHealth - body.healthComponent.health;
    }
}
