/*
 * Tests the utility bubble. Each test casts it, steps 0.5 s so it has risen, then lands blows
 * through Hit. The checks cover who gets wrapped, the armour it adds, the splash it returns to an
 * enemy attacker, and the charge given back when the cast is cut off.
 */
using GojoSatoruMod.Dagon.Content;
using RoR2;
using UnityEngine;
using Xunit;

namespace Dagon.Tests
{
    public class BubbleTests
    {
        /// <summary>
        /// A 10 damage blow with attacker and inflictor both set to the given body, landing at the
        /// target's core; a DotIndex other than None marks it as damage over time.
        /// </summary>
        private static void Hit(CharacterBody target, CharacterBody by, DotController.DotIndex dot = DotController.DotIndex.None) =>
            target.healthComponent.TakeDamage(new DamageInfo
            {
                damage = 10f, attacker = by.gameObject, inflictor = by.gameObject, position = target.corePosition, dotIndex = dot
            });

        [Fact]
        public void Utility_WrapsAnAllyAndAnEnemyBlowBurstsItIntoASoakingSplash()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody ally = Game.Ally("b", 5f, 0f);
            CharacterBody enemy = Game.Enemy("e", 8f, 0f);
            float armour = ally.armor;
            Game.Press(dagon, "utility");
            // After 0.5 s both the caster and the ally 5 m away wear the bubble, and the ally
            // gains 40 armour.
            Engine.Step(0.5f);
            Assert.True(dagon.HasBuff(DagonBuffs.Bubble));
            Assert.True(ally.HasBuff(DagonBuffs.Bubble));
            Assert.Equal(armour + 40f, ally.armor);

            // A direct blow from an enemy bursts the ally's bubble, and the splash hits that enemy
            // for 30 and soaks it.
            Hit(ally, enemy);
            Engine.Step(0.1f);
            Assert.False(ally.HasBuff(DagonBuffs.Bubble));
            Assert.Equal(30f, Game.Lost(enemy), 3);
            Assert.True(enemy.HasBuff(DagonBuffs.Soaked));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Bubble_KeptThroughDamageOverTimeAndSameTeamBlows(bool overTime)
        {
            CharacterBody dagon = Game.Start();
            CharacterBody ally = Game.Ally("b", 5f, 0f);
            CharacterBody enemy = Game.Enemy("e", 8f, 0f);
            Game.Press(dagon, "utility");
            Engine.Step(0.5f);
            // Either a bleed tick from the enemy or a blow from Dagon, who is on the same team;
            // neither bursts the bubble, so the enemy takes nothing.
            if (overTime) Hit(ally, enemy, DotController.DotIndex.Bleed);
            else Hit(ally, dagon);
            Engine.Step(0.1f);
            Assert.True(ally.HasBuff(DagonBuffs.Bubble));
            Assert.Equal(0f, Game.Lost(enemy));
        }

        [Fact]
        public void Bubble_WrapsOnlyAlliesWithin15m()
        {
            CharacterBody dagon = Game.Start();
            // Allies at 14 m and 16 m sit on either side of the 15 m reach.
            CharacterBody near = Game.Ally("near", 14f, 0f);
            CharacterBody far = Game.Ally("far", 16f, 0f);
            Game.Press(dagon, "utility");
            Engine.Step(0.5f);
            Assert.True(near.HasBuff(DagonBuffs.Bubble));
            Assert.False(far.HasBuff(DagonBuffs.Bubble));
        }

        [Fact]
        public void Splash_UsesTheCastersDamageAtCast()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody ally = Game.Ally("b", 5f, 0f);
            CharacterBody enemy = Game.Enemy("e", 8f, 0f);
            Game.Press(dagon, "utility");
            Engine.Step(0.5f);
            // Both Dagon's damage and the wearer's change after the cast; only the cast's 12 counts.
            dagon.level = 5f;
            dagon.RecalculateStats();
            ally.baseDamage = 20f;
            ally.RecalculateStats();
            // Checks that the level-up really changed Dagon's damage, so the later 30 cannot match
            // by chance.
            Assert.NotEqual(12f, dagon.damage);

            Hit(ally, enemy);
            Engine.Step(0.1f);
            // 2.5 × 12 = 30: the splash uses the damage Dagon had at cast time, not its current
            // damage and not the wearer's.
            Assert.Equal(2.5f * 12f, Game.Lost(enemy), 3);
        }

        [Fact]
        public void Cast_CutBeforeTheBubbleRises_GivesItsChargeBack()
        {
            CharacterBody dagon = Game.Start();
            float energy = Game.Energy(dagon);
            Game.Press(dagon, "utility");
            // At 0.1 s the charge is already spent, but the bubble has not risen yet.
            Engine.Step(0.1f);
            Assert.Equal(0, dagon.skillLocator.utility.stock);
            // The special outranks the bubble's cast and cuts it.
            Game.Press(dagon, "special");
            Engine.Step(0.5f);
            Assert.False(dagon.HasBuff(DagonBuffs.Bubble));
            // The charge comes back, and energy is lower only by the special's own cost.
            Assert.Equal(1, dagon.skillLocator.utility.stock);
            Assert.Equal(energy - DagonSurvivor.Costs.BathynomusEnergy, Game.Energy(dagon), 3);
        }
    }
}
