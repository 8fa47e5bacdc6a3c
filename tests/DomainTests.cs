/*
 * Tests the domain, cast with a configured key. The key press spends energy, and after a 2 s cast
 * a field opens that pays out a damage pool every 0.3 s, split among the enemies inside. The field
 * stands for 10 paid seconds, or longer on energy in overtime, and a held key closes it early with
 * a partial refund. Open presses the key and steps until the field has stood for the given time.
 */
using System.Linq;
using BepInEx.Logging;
using GojoSatoruMod.Components;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;
using Xunit;

namespace Dagon.Tests
{
    public class DomainTests
    {
        /// <summary>
        /// Read from the config, so the tests follow whatever key is bound.
        /// </summary>
        private static KeyCode Key => JujutsuConfig.DomainKey.Value.MainKey;

        // 0.9 of the 95 energy.
        private const float AfterCast = 95f - 85.5f;

        // The pool of one 0.3 s tick: 3.6 times the caster's damage.
        private static float Pool(CharacterBody dagon) => 3.6f * dagon.damage;

        /// <summary>Casts the domain and steps until its field has stood for the given seconds.</summary>
        private static DagonDomainField Open(CharacterBody dagon, float stood)
        {
            Game.PressKey(Key);
            // The 2 s cast, then the time the field has stood.
            Engine.Step(2f + stood);
            return dagon.GetComponent<DagonDomainField>();
        }

        [Fact]
        public void Domain_PressOpensTheFieldAfterTwoSeconds_EnemiesInsideSharePoolSlowAndSoak()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody a = Game.Enemy("a", 10f, 0f, 5000f);
            CharacterBody b = Game.Enemy("b", 0f, -15f, 5000f);
            CharacterBody outside = Game.Enemy("out", 0f, 40f, 5000f);
            Game.PressKey(Key);
            // At 1.9 s the energy is already spent, but the field has not opened: nothing is hurt
            // and the caster has not moved.
            Engine.Step(1.9f);
            Assert.Equal(AfterCast, Game.Energy(dagon), 3);
            Assert.Equal(0f, Game.Lost(a));
            Assert.Equal(Vector3.zero, dagon.transform.position);
            // By 2.9 s the field stands; a at 10 m and b at 15 m take equal shares, while the
            // enemy 40 m away gets no damage and no buffs.
            Engine.Step(1f);
            Assert.True(dagon.GetComponent<DagonDomainField>().DomainStanding);
            Assert.True(Game.Lost(a) > 0f);
            Assert.Equal(Game.Lost(a), Game.Lost(b), 3);
            foreach (CharacterBody enemy in new[] { a, b })
            {
                Assert.True(enemy.HasBuff(RoR2Content.Buffs.Slow50));
                Assert.True(enemy.HasBuff(DagonBuffs.Soaked));
            }
            Assert.Equal(0f, Game.Lost(outside));
            Assert.Empty(outside.activeBuffs);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        public void Pool_IsSplitEvenlyAmongTheEnemiesInside(int count)
        {
            CharacterBody dagon = Game.Start();
            // Enemies spaced 5 m apart along x, so every one of them is inside the field.
            CharacterBody[] enemies = Enumerable.Range(0, count).Select(i => Game.Enemy("e" + i, 5f * (i + 1), 0f, 5000f)).ToArray();
            Open(dagon, 0.5f);
            // Two ticks have landed: one as the field opens, one 0.3 s later.
            Assert.All(enemies, e => Assert.Equal(2f * Pool(dagon) / count, Game.Lost(e), 2));
        }

        [Fact]
        public void Field_ClosesAfterThePaidTime_AndTheDomainRecharges()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody a = Game.Enemy("a", 10f, 0f, 5000f);
            // At 9.9 s the field still stands, and the domain does not recharge while it does.
            DagonDomainField field = Open(dagon, 9.9f);
            GenericSkill slot = field.DomainSlot;
            Assert.True(field.DomainStanding);
            Assert.Equal(0f, slot.rechargeStopwatch);
            // Passing 10 s closes it: the room list is empty, the music holder is cleared, damage
            // stops and the recharge starts.
            Engine.Step(0.2f);
            Assert.False(field.DomainStanding);
            Assert.Empty(DomainRegistry.Rooms);
            Assert.Null(DomainMusic.Holder);
            float lost = Game.Lost(a);
            Engine.Step(1f);
            Assert.Equal(lost, Game.Lost(a));
            Assert.True(slot.rechargeStopwatch > 0f);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, false)]
        public void Overtime_TapTogglesIt_ItRunsOnEnergyUntilDry(int taps, bool overtime)
        {
            CharacterBody dagon = Game.Start();
            DagonDomainField field = Open(dagon, 1f);
            // Each tap gets its own frame so it counts as a separate press; two taps toggle
            // overtime back off.
            for (int i = 0; i < taps; i++)
            {
                Game.PressKey(Key);
                Engine.Frame();
            }
            // At 9.5 s stood the field is still within its paid time, so energy is untouched.
            Engine.Step(8.5f);
            Assert.True(field.DomainStanding);
            Assert.Equal(AfterCast, Game.Energy(dagon), 3);
            // At 10.5 s only overtime keeps the field up, and it draws energy to do so.
            Engine.Step(1f);
            Assert.Equal(overtime, field.DomainStanding);
            Assert.Equal(overtime, Game.Energy(dagon) < AfterCast);
            // 9.5 energy at 4 a second lasts under 2.4 s.
            Engine.Step(2.5f);
            Assert.False(field.DomainStanding);
            // Overtime drains energy to 0 before closing; without it energy stays at what was left
            // after the cast.
            Assert.Equal(overtime ? 0f : AfterCast, Game.Energy(dagon), 3);
        }

        [Fact]
        public void HeldKey_ClosesTheField_RefundingForThePaidTimeLeft()
        {
            CharacterBody dagon = Game.Start();
            DagonDomainField field = Open(dagon, 1f);
            // Holding the key for 0.6 s closes the field early.
            Input.SetKey(Key, true);
            Engine.Step(0.6f);
            Input.SetKey(Key, false);
            Assert.False(field.DomainStanding);
            Assert.Empty(DomainRegistry.Rooms);
            // Half the entry cost for the share of the paid time left, about 8.5 of 10 s.
            Assert.Equal(AfterCast + 85.5f * 0.5f * 0.85f, Game.Energy(dagon), 0.5);
            Assert.Contains(ManualLogSource.Written, l => l.Contains("domain: closed early, refund="));
        }

        [Fact]
        public void Fish_ThrownFromInside_StopsAtTheWall()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody outside = Game.Enemy("out", 0f, 30f, 5000f);
            Open(dagon, 0.5f);
            // A fish thrown from inside toward an enemy 30 m out does not reach it.
            Game.Aim(dagon, outside.corePosition);
            Game.Press(dagon, "primary");
            Engine.Step(1.5f);
            Assert.Equal(0f, Game.Lost(outside));
            // Once the field has closed the same throw bites.
            Engine.Step(10f);
            Game.Press(dagon, "primary");
            Engine.Step(1.5f);
            Assert.True(Game.Lost(outside) > 0f);
        }
    }
}
