/*
 * Tests the special skill by aiming it at an enemy, pressing it, stepping the engine and comparing
 * the damage the target lost with the total that Chewed rebuilds. Chewed takes the number of bites
 * that landed and, separately, the number of bites the crush counts, which is capped at 10. Each
 * test starts a fresh game, so no bites carry over between tests.
 */
using GojoSatoruMod.Dagon.Content;
using RoR2;
using UnityEngine;
using Xunit;

namespace Dagon.Tests
{
    public class BathynomusTests
    {
        // Bites deal 2 x 12 and the crush (5 + bites up to 10) x 12.
        private static float Chewed(int bites, int counted) => bites * 24f + (5 + counted) * 12f;

        /// <summary>
        /// Aims at the victim's core before pressing, so the special locks onto that body;
        /// returning the victim lets a test spawn and cast in one expression.
        /// </summary>
        private static CharacterBody Cast(CharacterBody dagon, CharacterBody victim)
        {
            Game.Aim(dagon, victim.corePosition);
            Game.Press(dagon, "special");
            return victim;
        }

        [Fact]
        public void Special_PinsChewsAndCrushesTheEnemyAfter5s()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody enemy = Cast(dagon, Game.Enemy("a", 0f, 12f, 5000f));
            // Six seconds covers the 5 s hold and the crush: Chewed(10, 10) = 240 + 180 = 420.
            Engine.Step(6f);
            Assert.Equal(Chewed(10, 10), Game.Lost(enemy), 2);
            Assert.True(enemy.HasBuff(DagonBuffs.Soaked));
            // It stands at the crush's centre, so its own crush does not throw it.
            Assert.Equal(new Vector3(0f, 0f, 12f), enemy.transform.position);
        }

        [Fact]
        public void SecondPress_CrushesAtOnceAndLetsGo_ThePinHoldsAndStunsUntilThen()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody enemy = Cast(dagon, Game.Enemy("a", 0f, 12f, 5000f));
            Engine.Step(1f);
            // The enemy is told to walk right, but after another second it is stunned and still at
            // x = 0, held by the pin.
            enemy.characterMotor.moveDirection = Vector3.right;
            Engine.Step(1f);
            Assert.True(enemy.GetComponent<SetStateOnHurt>().isStunned);
            Assert.Equal(0f, enemy.transform.position.x, 1);

            // A second press crushes at once, after two bites: Chewed(2, 2) = 48 + 84 = 132.
            Game.Press(dagon, "special");
            Engine.Step(0.1f);
            Assert.Equal(Chewed(2, 2), Game.Lost(enemy), 2);
            // Once let go, the enemy can walk past x = 3, and no further damage reaches it.
            enemy.characterMotor.moveDirection = Vector3.right;
            Engine.Step(1f);
            Assert.Equal(Chewed(2, 2), Game.Lost(enemy), 2);
            Assert.True(enemy.transform.position.x > 3f);
        }

        [Fact]
        public void DeadVictim_ThePairLeapsToTheNextEnemyKeepingItsBites()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody weak = Cast(dagon, Game.Enemy("c", 0f, 12f, 60f));
            CharacterBody next = Game.Enemy("d", 8f, 14f, 5000f);
            // The weak enemy has only 60 health, so the pair moves on to d, which stands 8 m
            // aside.
            Engine.Step(6.5f);
            Assert.False(weak.healthComponent.alive);
            // Three bites killed c; d takes the other seven and a crush that counts all ten.
            Assert.Equal(Chewed(7, 10), Game.Lost(next), 2);
            // Like the first target, d is pinned where it stood.
            Assert.Equal(new Vector3(8f, 0f, 14f), next.transform.position);
        }

        [Fact]
        public void Crush_CountsAtMost10Bites()
        {
            CharacterBody dagon = Game.Start();
            // Attack speed 2 halves the bite interval: 20 bites in the hold.
            dagon.baseAttackSpeed = 2f;
            dagon.RecalculateStats();
            CharacterBody enemy = Cast(dagon, Game.Enemy("a", 0f, 12f, 5000f));
            // Chewed(20, 10) = 480 + 180 = 660; twenty bites land, but the crush still counts only
            // ten.
            Engine.Step(6f);
            Assert.Equal(Chewed(20, 10), Game.Lost(enemy), 2);
        }
    }
}
