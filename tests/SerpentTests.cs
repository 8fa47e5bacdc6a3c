/*
 * Checks Dagon's secondary skill, the serpent. It bites each enemy near the aim line once, for six
 * times the damage, and costs 10 energy. A soaked target takes half again as much. A cast cut
 * short returns its stock and energy. The eel's flight ends at a wall or at the end of its life.
 * Damage is compared exactly because crits are off.
 */
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using Xunit;

namespace Dagon.Tests
{
    public class SerpentTests
    {
        [Fact]
        public void Serpent_BitesEachEnemyNearTheAimOnce()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody a = Game.Enemy("a", 2f, 14f);
            // The two targets stand 2 m off either side of the aim line at different ranges. Each
            // is bitten once, for 6 × damage.
            CharacterBody b = Game.Enemy("b", -2f, 22f);
            Game.Aim(dagon, new Vector3(0f, 1f, 14f));
            float energy = Game.Energy(dagon);
            Game.Press(dagon, "secondary");
            Engine.Step(2f);
            Assert.Equal(6 * dagon.damage, Game.Lost(a));
            Assert.Equal(6 * dagon.damage, Game.Lost(b));
            Assert.Equal(energy - 10f, Game.Energy(dagon));
        }

        [Fact]
        public void Soaked_TakesHalfAgainAsMuch()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody a = Game.Enemy("a", 0f, 14f);
            // Soaked for 4 s, which outlasts the 2 s of the cast and bite.
            DagonSoaked.Apply(a, 4f);
            Game.Aim(dagon, new Vector3(0f, 1f, 14f));
            Game.Press(dagon, "secondary");
            Engine.Step(2f);
            Assert.Equal(1.5f * 6 * dagon.damage, Game.Lost(a));
        }

        [Fact]
        public void CastCutBeforeFiring_GivesTheStockAndEnergyBack()
        {
            CharacterBody dagon = Game.Start();
            float energy = Game.Energy(dagon);
            Game.Press(dagon, "secondary");
            // The special outranks the serpent's cast and cuts it before its 0.2 s.
            Game.Press(dagon, "special");
            Engine.Frame();
            Assert.Equal(1, dagon.skillLocator.secondary.stock);
            // With the serpent's stock and energy returned, the 25 that is gone comes from the
            // special alone.
            Assert.Equal(energy - 25f, Game.Energy(dagon));
        }

        [Theory]
        [InlineData(true, 14f, 0f, 0.1f)]
        [InlineData(false, 115f, 1.48f, 1.54f)]
        public void Eel_EndsAtASteepWallOrAtItsLife(bool wall, float enemyZ, float least, float most)
        {
            CharacterBody dagon = Game.Start();
            // The wall stands at z 6, between Dagon and the aim point at z 14.
            if (wall) Stage.Wall("Wall", new Vector3(0f, 3f, 6f), new Vector3(20f, 6f, 1f));
            CharacterBody a = Game.Enemy("a", 0f, enemyZ);
            Game.Aim(dagon, new Vector3(0f, 1f, 14f));
            Game.Press(dagon, "secondary");
            // The launch and the eel's end each throw one burst of motes.
            int bursts = JujutsuMotes.Bursts;
            // The first loop waits up to 50 frames for the launch burst. The second counts frames
            // until the end burst, and frames × fixedDeltaTime gives the eel's time in flight.
            for (int i = 0; i < 50 && JujutsuMotes.Bursts == bursts; i++) Engine.Frame();
            int frames = 0;
            for (; frames < 100 && JujutsuMotes.Bursts == bursts + 1; frames++) Engine.Frame();
            Assert.InRange(frames * Time.fixedDeltaTime, least, most);
            Engine.Step(1f);
            // In both cases the target takes nothing: it is behind the wall in the first, and out
            // of reach at z 115 in the second.
            Assert.Equal(0f, Game.Lost(a));
        }
    }
}
