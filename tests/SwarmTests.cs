/*
 * Checks the primary skill, which throws fish from a shoal whose count is mirrored in the
 * primary's stock. Each volley takes six fish and bites, and each volley restores 3 energy once. A
 * grown ferocious fish is thrown once the shoal runs low. Capacity and regrowth speed scale with
 * level. Watch records each frame's throw as a fish count or "ferocious", building the sequence a
 * held button produces. Until steps frame by frame to a condition and returns the time at which it
 * held, so regrowth gaps can be measured. An ammo pack refills the shoal at once.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.Dagon.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace Dagon.Tests
{
    public class SwarmTests
    {
        [Fact]
        public void Swarm_PressAtAnEnemy_BitesItAndTakesSixFromTheShoal()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody a = Game.Enemy("a", 0f, 10f);
            Game.Aim(dagon, new Vector3(0f, 1f, 10f));
            DagonShoal shoal = dagon.GetComponent<DagonShoal>();
            // A level 1 shoal starts full at 12.
            Assert.Equal(12, shoal.Count);
            Game.Press(dagon, "primary");
            Engine.Step(0.5f);
            Assert.True(Game.Lost(a) > 0f);
            Assert.Equal(6, shoal.Count);
            // The primary's stock follows the shoal count.
            Assert.Equal(6, dagon.skillLocator.primary.stock);
        }

        [Fact]
        public void Plan_AHoldThrowsSixSixTheFerociousFishThenWaitsForSix_ATapThrowsWhatIsLeft()
        {
            CharacterBody dagon = Game.Start();
            DagonShoal shoal = dagon.GetComponent<DagonShoal>();
            var throws = new List<string>();
            dagon.inputBank.Hold("primary", true);
            // Stops after four throws, or after 250 frames so a stall cannot loop forever.
            for (int i = 0; i < 250 && throws.Count < 4; i++) Watch(shoal, throws);
            dagon.inputBank.Hold("primary", false);
            // After the hold, the tap waits until two fish have swum back, so it throws exactly 2.
            Until(() => shoal.Count == 2);
            Game.Press(dagon, "primary");
            for (int i = 0; i < 10; i++) Watch(shoal, throws);
            // Held from 12: 6 and 6 empty the shoal, the ferocious fish goes, and the fourth throw
            // waits for six fish to regrow.
            Assert.Equal(new[] { "6", "6", "ferocious", "6", "2" }, throws);
        }

        [Theory]
        [InlineData(1f, 12, 1f)]
        [InlineData(5f, 16, 4f / 3f)]
        [InlineData(20f, 24, 2f)]
        public void Regrowth_AndCapacity_FollowTheLevel(float level, int capacity, float haste)
        {
            CharacterBody dagon = Game.Start();
            dagon.level = level;
            dagon.RecalculateStats();
            // Two seconds let the shoal fill to the new, larger capacity.
            Engine.Step(2f);
            DagonShoal shoal = dagon.GetComponent<DagonShoal>();
            Assert.Equal(capacity, shoal.Count);
            Assert.Equal(capacity, dagon.skillLocator.primary.maxStock);
            // Held from full, the volleys take the shoal below six and then the ferocious fish goes.
            dagon.inputBank.Hold("primary", true);
            // Until returns Time.time, so each of these is the moment its condition first held.
            float thrown = Until(() => !shoal.BigReady);
            dagon.inputBank.Hold("primary", false);
            int left = shoal.Count;
            float first = Until(() => shoal.Count > left);
            float full = Until(() => shoal.Count == capacity);
            float grown = Until(() => shoal.BigReady);
            // The first fish returns 0.8 to 0.9 s after the throw, divided by haste. At level 20,
            // with haste 2, that is 0.4 to 0.48 s, plus 0.03 s of frame slack.
            Assert.InRange(first - thrown, 0.8f / haste, 0.9f / haste + 0.03f);
            // Each later fish takes 0.1 s divided by haste. For example, at level 1 with none
            // left, 11 gaps take 1.1 s.
            Assert.Equal((capacity - left - 1) * 0.1f / haste, full - first, 0.05f);
            Assert.Equal(0.6f / haste, grown - full, 0.05f);
        }

        [Fact]
        public void Volley_RestoresThreeEnergyOncePerVolley()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody a = Game.Enemy("a", 0f, 10f);
            Game.Aim(dagon, new Vector3(0f, 1f, 10f));
            // Spending 50 first leaves room, so refunds are not lost at a full bar.
            dagon.GetComponent<CursedEnergyController>().Spend(50f);
            float energy = Game.Energy(dagon);
            Game.Press(dagon, "primary");
            Engine.Step(0.7f);
            Game.Press(dagon, "primary");
            Engine.Step(0.7f);
            // Twelve bites in two volleys: two refunds.
            Assert.Equal(12 * dagon.damage, Game.Lost(a));
            // Two volleys give two refunds of 3.
            Assert.Equal(energy + 6f, Game.Energy(dagon));
        }

        [Fact]
        public void Ferocious_BitesEachBodyOnItsPathOnceForSevenTimesTheDamage()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody a = Game.Enemy("a", 0f, 10f);
            CharacterBody b = Game.Enemy("b", 0f, 20f);
            // Two volleys thrown away behind leave the ferocious fish next.
            Game.Aim(dagon, new Vector3(0f, 1f, -10f));
            Game.Press(dagon, "primary");
            Engine.Step(0.7f);
            Game.Press(dagon, "primary");
            Engine.Step(0.7f);
            // Spent after those volleys, so only the ferocious fish's refund is measured.
            dagon.GetComponent<CursedEnergyController>().Spend(50f);
            float energy = Game.Energy(dagon);
            Game.Aim(dagon, new Vector3(0f, 1f, 10f));
            Game.Press(dagon, "primary");
            Engine.Step(1.5f);
            Assert.False(dagon.GetComponent<DagonShoal>().BigReady);
            Assert.Equal(7 * dagon.damage, Game.Lost(a));
            Assert.Equal(7 * dagon.damage, Game.Lost(b));
            // The ferocious fish's hits restore 7 in all.
            Assert.Equal(energy + 7f, Game.Energy(dagon));
        }

        [Fact]
        public void AmmoPack_FillsTheShoalAtOnce()
        {
            CharacterBody dagon = Game.Start();
            DagonShoal shoal = dagon.GetComponent<DagonShoal>();
            Game.Press(dagon, "primary");
            Engine.Step(0.2f);
            Assert.Equal(6, shoal.Count);
            dagon.skillLocator.ApplyAmmoPack();
            // No frame passes, so the ammo pack fills the shoal at once.
            Assert.Equal(12, shoal.Count);
        }

        // One frame, noting a throw as the fish it took or the ferocious fish.
        private static void Watch(DagonShoal shoal, List<string> throws)
        {
            int before = shoal.Count;
            bool big = shoal.BigReady;
            Engine.Frame();
            // A count that drops records a volley's size. The big flag falling records the
            // ferocious fish, and both can happen in one frame.
            if (shoal.Count < before) throws.Add((before - shoal.Count).ToString());
            if (big && !shoal.BigReady) throws.Add("ferocious");
        }

        private static float Until(Func<bool> done)
        {
            // At most 500 frames. The assert fails the test if the condition never held.
            for (int i = 0; i < 500 && !done(); i++) Engine.Frame();
            Assert.True(done());
            return Time.time;
        }
    }
}
