/*
 * Checks the tide, a side skill cast from the configured key. One cast hits each enemy in the ring
 * once for 9 × damage, soaks and launches them, and costs 9 energy from the 95 the body has here.
 * A held key casts once. Presses during the cast, before the wave, are refused and logged once; a
 * wall shields what is behind it; and a cast ended before its wave returns its charge and energy.
 * A blocked input casts nothing. The skill is found by its name among the body's GenericSkills.
 */
using System.Linq;
using BepInEx.Logging;
using GojoSatoruMod.Components;
using GojoSatoruMod.Dagon.Content;
using RoR2;
using UnityEngine;
using Xunit;

namespace Dagon.Tests
{
    public class TideTests
    {
        private static KeyCode Key => JujutsuConfig.SideSkill2Key.Value.MainKey;

        private static GenericSkill Tide(CharacterBody dagon) =>
            dagon.GetComponents<GenericSkill>().Single(s => s.skillName == "SideTide");

        [Fact]
        public void Tide_PressHitsEnemiesOnBothSidesOnceLaunchesAndSoaks()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody a = Game.Enemy("a", 10f, 0f);
            CharacterBody b = Game.Enemy("b", 0f, -15f);
            Game.PressKey(Key);
            Engine.Step(0.6f);
            foreach (CharacterBody enemy in new[] { a, b })
            {
                // The targets stand on opposite sides, at +x and −z, since the ring spreads all
                // round. Damage is compared to three decimals.
                Assert.Equal(9f * dagon.damage, Game.Lost(enemy), 3);
                Assert.True(enemy.HasBuff(DagonBuffs.Soaked));
                // A height above 1 m shows the tide launched the enemy.
                Assert.True(enemy.transform.position.y > 1f, enemy.name + " is not in the air");
            }
            Engine.Step(2f);
            Assert.Equal(9f * dagon.damage, Game.Lost(a), 3);
            // Two more seconds add no damage, so each enemy was hit only once.
            Assert.Equal(9f * dagon.damage, Game.Lost(b), 3);
            Assert.Equal(95f - 9f, Game.Energy(dagon), 3);
        }

        [Fact]
        public void HeldKey_CastsOnce()
        {
            CharacterBody dagon = Game.Start();
            Input.SetKey(Key, true);
            // Past the 5 s cooldown, so only the held key keeps a second cast away.
            Engine.Step(6f);
            Input.SetKey(Key, false);
            Assert.Equal(95f - 9f, Game.Energy(dagon), 3);
            Assert.Equal(1, Tide(dagon).stock);
        }

        [Fact]
        public void PressBeforeTheWave_IsRefusedAndLoggedOnce_AfterItCastsAgain()
        {
            CharacterBody dagon = Game.Start();
            GenericSkill tide = Tide(dagon);
            Game.PressKey(Key);
            Engine.Step(0.1f);
            // The running state object is kept so its identity can be compared later.
            object cast = tide.stateMachine.state;
            // A charge back (as a cooldown reset gives) so only the gate can refuse the presses.
            tide.stock = 1;
            Game.PressKey(Key);
            Game.PressKey(Key);
            Assert.Same(cast, tide.stateMachine.state);
            Assert.Equal(1, tide.stock);
            // Two refused presses give one log line.
            Assert.Single(ManualLogSource.Written, l => l.Contains("tide: press refused before the wave"));
            // At 0.3 s into the cast the gate is open, so this press starts a new state and a
            // second 9 is spent.
            Engine.Step(0.2f);
            Game.PressKey(Key);
            Engine.Frame();
            Assert.NotSame(cast, tide.stateMachine.state);
            Assert.Equal(95f - 18f, Game.Energy(dagon), 3);
        }

        [Fact]
        public void Wall_StopsTheRingBehindIt()
        {
            Game.Start();
            // The wall at z 8 stands between Dagon and the enemy at z 15. The enemy at −z 15 is in
            // the open.
            Stage.Wall("wall", new Vector3(0f, 3f, 8f), new Vector3(10f, 6f, 1f));
            CharacterBody behind = Game.Enemy("behind", 0f, 15f);
            CharacterBody open = Game.Enemy("open", 0f, -15f);
            Game.PressKey(Key);
            Engine.Step(2f);
            Assert.Equal(0f, Game.Lost(behind));
            Assert.True(Game.Lost(open) > 0f);
        }

        [Fact]
        public void CastEndedBeforeTheWave_GivesItsChargeBack()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody a = Game.Enemy("a", 5f, 0f);
            GenericSkill tide = Tide(dagon);
            Game.PressKey(Key);
            Engine.Step(0.1f);
            // Cut short as a stun would.
            tide.stateMachine.SetNextStateToMain();
            Engine.Step(1f);
            Assert.Equal(0f, Game.Lost(a));
            Assert.Equal(95f, Game.Energy(dagon), 3);
            // Ending the cast before the wave refunds both the energy and the stock.
            Assert.Equal(1, tide.stock);
        }

        [Fact]
        public void BlockedInput_CastsNothing()
        {
            CharacterBody dagon = Game.Start();
            JujutsuInput.IsBlocked = true;
            Game.PressKey(Key);
            Engine.Step(1f);
            Assert.Equal(95f, Game.Energy(dagon), 3);
            JujutsuInput.IsBlocked = false;
            Game.PressKey(Key);
            // Once unblocked, the press casts at once, with no further frame needed before the
            // check.
            Assert.Equal(95f - 9f, Game.Energy(dagon), 3);
        }
    }
}
