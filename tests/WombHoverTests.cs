/*
 * Checks two of Dagon's mechanics by driving a simulated game through the Game and Engine helpers.
 * The first is heal on hit: 4% of damage dealt, 8% against Soaked targets, any heal past max
 * health turned into barrier at half, and none while HealingDisabled is active. The second is
 * hover: a second jump press in the air starts it, it drains 2 energy per second, held jump climbs
 * until lift runs out, landing refills lift, and a quick double press or empty energy drops him.
 * Timing depends on Engine.Step advancing simulated seconds between presses.
 */
using GojoSatoruMod.Components;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.Content;
using RoR2;
using UnityEngine;
using Xunit;

namespace Dagon.Tests
{
    public class WombHoverTests
    {
        [Fact]
        public void Womb_HitsHealFourPercentEightOnSoakedAndOverflowBecomesHalfBarrier()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody enemy = Game.Enemy("a", 0f, 10f);
            HealthComponent health = dagon.healthComponent;
            // Start 50 below max so the whole heal fits without overflow.
            health.health -= 50f;
            Game.Aim(dagon, new Vector3(0f, 1f, 10f));
            Game.Press(dagon, "primary");
            Engine.Step(0.5f);
            // The enemy starts at 1000 health, so this measures what actually landed, and the heal
            // is checked against that.
            float dealt = 1000f - enemy.healthComponent.health;
            Assert.True(dealt > 0f);
            Assert.Equal(dagon.maxHealth - 50f + 0.04f * dealt, health.health, 3);

            enemy.AddTimedBuff(DagonBuffs.Soaked, 4f, 1);
            // Reset to the same 50 deficit; Strike deals damage directly, so no aim or press is
            // needed.
            health.health = dagon.maxHealth - 50f;
            dealt = Strike(dagon, enemy, 100f);
            Assert.Equal(dagon.maxHealth - 50f + 0.08f * dealt, health.health, 3);

            // With 2 missing, the rest of the heal is overflow, half of it barrier.
            health.health = dagon.maxHealth - 2f;
            dealt = Strike(dagon, enemy, 100f);
            Assert.Equal(dagon.maxHealth, health.health, 3);
            // Example: if 100 lands, the heal is 8. Two of it fills health, and the remaining 6
            // becomes 3 barrier.
            Assert.Equal((0.08f * dealt - 2f) / 2f, health.barrier, 3);
        }

        [Fact]
        public void Womb_NoBarrierWhileHealingIsDisabled()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody enemy = Game.Enemy("a", 0f, 10f);
            // Dagon is at full health, so a heal allowed through would show only as overflow
            // barrier; both checks therefore confirm nothing was applied.
            dagon.AddTimedBuff(RoR2Content.Buffs.HealingDisabled, 5f, 1);
            Strike(dagon, enemy, 100f);
            Assert.Equal(dagon.maxHealth, dagon.healthComponent.health, 3);
            Assert.Equal(0f, dagon.healthComponent.barrier);
        }

        [Fact]
        public void Hover_JumpThenPressInTheAirHangsDrainsAndHoldingJumpRises()
        {
            CharacterBody dagon = Game.Start();
            DagonHoverController hover = StartHover(dagon);
            Assert.True(hover.IsHovering);
            Assert.False(dagon.characterMotor.useGravity);
            // The drain is checked at 2 energy per second of hovering, to one decimal.
            float energy = Game.Energy(dagon), height = dagon.transform.position.y;
            Engine.Step(1f);
            Assert.Equal(energy - 2f, Game.Energy(dagon), 1);
            // The press's own step climbs a little; then he hangs.
            Assert.InRange(dagon.transform.position.y, height, height + 0.2f);

            // Hold keeps jump down across steps, unlike Press, so he keeps climbing.
            dagon.inputBank.Hold("jump", true);
            Engine.Step(1f);
            Assert.True(dagon.transform.position.y > height + 3f);
        }

        [Fact]
        public void Hover_LiftRunsOutAfterThreeSecondsOfClimbAndLandingRefillsIt()
        {
            CharacterBody dagon = Game.Start();
            DagonHoverController hover = StartHover(dagon);
            dagon.inputBank.Hold("jump", true);
            Engine.Step(2.9f);
            Assert.True(hover.LiftRemaining > 0f);
            // Lift is used up somewhere between 2.9 and 3.1 seconds of climbing.
            Engine.Step(0.2f);
            Assert.Equal(0f, hover.LiftRemaining);
            float height = dagon.transform.position.y;
            Engine.Step(0.5f);
            Assert.True(hover.IsHovering);
            // With lift gone, holding jump no longer raises him, and the hover keeps him level.
            Assert.Equal(height, dagon.transform.position.y, 2);

            dagon.inputBank.Hold("jump", false);
            // Release jump and let a frame pass so the next Press counts as a new press.
            Engine.Frame();
            Game.Press(dagon, "jump");
            // A second press 0.1 s later drops the hover; three seconds is enough to fall and
            // land.
            Engine.Step(0.1f);
            Game.Press(dagon, "jump");
            Engine.Step(3f);
            Assert.True(dagon.characterMotor.isGrounded);
            // Landing restores lift to the full LiftSeconds.
            Assert.Equal(DagonHoverController.LiftSeconds, hover.LiftRemaining);
        }

        [Fact]
        public void Hover_TwoPressesWithinTheWindowDropASlowerOneDoesNot()
        {
            CharacterBody dagon = Game.Start();
            DagonHoverController hover = StartHover(dagon);
            Engine.Step(0.5f);
            Game.Press(dagon, "jump");
            Engine.Step(0.5f);
            // Presses 0.5 s apart are too slow to drop him.
            Game.Press(dagon, "jump");
            Assert.True(hover.IsHovering);
            Engine.Step(0.1f);
            // This press comes 0.1 s after the previous one, inside the window.
            Game.Press(dagon, "jump");
            Assert.False(hover.IsHovering);
            Assert.True(dagon.characterMotor.useGravity);
            Engine.Step(2f);
            Assert.True(dagon.characterMotor.isGrounded);
        }

        [Fact]
        public void Hover_RunningDryDrops()
        {
            CharacterBody dagon = Game.Start();
            CursedEnergyController energy = dagon.GetComponent<CursedEnergyController>();
            // This leaves 2.5 energy, which at 2 per second lasts 1.25 s. He is still up at 1 s,
            // drops by 1.5 s, and energy stops at 0.
            energy.Spend(energy.Energy - 2.5f);
            DagonHoverController hover = StartHover(dagon);
            Engine.Step(1f);
            Assert.True(hover.IsHovering);
            Engine.Step(0.5f);
            Assert.False(hover.IsHovering);
            Assert.Equal(0f, energy.Energy);
            Assert.True(dagon.characterMotor.useGravity);
        }

        /// <summary>
        /// The first press jumps from the ground, and the second, 0.3 s later in the air, starts
        /// the hover.
        /// </summary>
        private static DagonHoverController StartHover(CharacterBody dagon)
        {
            Game.Press(dagon, "jump");
            Engine.Step(0.3f);
            Game.Press(dagon, "jump");
            return dagon.GetComponent<DagonHoverController>();
        }

        // A blow of Dagon's own, as the game's damage path deals it; returns what landed.
        private static float Strike(CharacterBody dagon, CharacterBody enemy, float damage)
        {
            float before = enemy.healthComponent.health;
            // Dagon is set as the attacker, so his on-hit heal runs on this damage.
            enemy.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = dagon.gameObject, position = enemy.corePosition });
            return before - enemy.healthComponent.health;
        }
    }
}
