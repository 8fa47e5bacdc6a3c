/*
 * Checks what Dagon's visuals do each frame: the thrown fish's painted texture and a mesh that is
 * rebuilt along its flight, the tentacle sway that is built from named bones, and the animation
 * driver that holds a clip for each cast. It also checks the tide's face mesh as it follows the
 * ring, and the bubble's overlay material and shell. Most tests find a generated object by name
 * among the scene's objects, step the engine, and compare vertex positions, texture pixels or
 * logged lines before and after. The helpers do the geometry: the mean of a mesh, the brightness
 * of a pixel, the horizontal distance from the origin, and finding a bone.
 */
using System.Linq;
using BepInEx.Logging;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Dagon.Tests
{
    public class LooksTests
    {
        [Fact]
        public void ThrownFish_IsPaintedAndItsMeshLiesAlongItsPath()
        {
            Game.Press(Game.Start(), "primary");
            Engine.Step(0.2f);
            // A thrown fish wears the body it hung in; by now it is far ahead of Dagon.
            MeshFilter fish = Object.FindObjectsOfType<MeshFilter>()
                .First(f => f.name == "DagonShoalFish" && Mean(f.sharedMesh.vertices).z > 5f);
            var skin = (Texture2D)fish.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex");
            Assert.Equal(192, skin.width);
            Color32[] pixels = skin.GetPixels32();
            // More than 1000 distinct colours show a painted texture rather than a flat fill.
            Assert.True(pixels.Distinct().Count() > 1000);
            // Mid-body, the belly (v 0.22) is paler than the dorsal midline (v 0).
            Assert.True(Sum(pixels[42 * 192 + 96]) > Sum(pixels[96]) + 200);
            Vector3 before = Mean(fish.sharedMesh.vertices);
            Engine.Frame();
            // The change in the vertex mean over one frame gives the fish's movement for that
            // frame.
            Vector3 step = Mean(fish.sharedMesh.vertices) - before;
            Assert.True(step.z > 1.2f);
            // The cross product of each vertex's offset with the unit step is that vertex's
            // distance from the line of flight, so every vertex lies within 1 m of the path.
            Assert.All(fish.sharedMesh.vertices, v => Assert.True(Vector3.Cross(v - before, step.normalized).magnitude < 1f));
        }

        [Fact]
        public void Sway_TurnsTheChainsBeforeEveryRender()
        {
            Transform bone = Bone(Game.Start().gameObject, "L_faceleg_A1");
            // The swing starts from rest; then it turns a fraction of a degree a frame.
            Engine.Step(0.5f);
            // Turning Vector3.down by the local rotation gives the direction the bone points. One
            // frame later that direction has to differ.
            Vector3 first = bone.localRotation * Vector3.down;
            Engine.Frame();
            Assert.True(Vector3.Distance(first, bone.localRotation * Vector3.down) > 1e-6f);
            // Eight chains of three bones each give 24.
            Assert.Contains(ManualLogSource.Written, l => l.EndsWith("sway: built chains=8 bones=24"));
        }

        [Fact]
        public void Sway_BuildsNoChainForAStemMissingABone()
        {
            Game.Start();
            // The prefab is instantiated by hand so a bone can be renamed before activation, when
            // the sway looks its bones up.
            GameObject body = Object.Instantiate(JujutsuCharacters.Find("Dagon").Survivor.bodyPrefab);
            Bone(body, "L_faceleg_B2").name = "stump";
            body.SetActive(true);
            Engine.Step(0.1f);
            Assert.Contains(ManualLogSource.Written, l => l.EndsWith("chains=7 bones=21 missing=L_faceleg_B2"));
            // B1 is still at identity after 0.1 s, so no chain turns the stem that lost B2.
            Assert.Equal(Quaternion.identity, Bone(body, "L_faceleg_B1").localRotation);
        }

        [Fact]
        public void Casts_HoldTheirClipsAndReleaseThemOnExit()
        {
            CharacterBody dagon = Game.Start();
            var driver = dagon.modelLocator.modelTransform.GetComponentInChildren<SukunaMixamoAnimationDriver>(true);
            // Two volleys empty the shoal, so the third press throws the grown fish.
            string[] buttons = { "primary", "primary", "primary", "secondary", "utility", "special", "tide" };
            string[] clips = { "SendR", "SendL", "SendBig", "Thrust", "Bubble", "Heave", "Tide" };
            for (int i = 0; i < clips.Length; i++)
            {
                // The seventh cast is the tide, which comes from the configured keyboard key and
                // not from an input-bank button.
                if (i == 6) Game.PressKey(JujutsuConfig.SideSkill2Key.Value.MainKey);
                else Game.Press(dagon, buttons[i]);
                Engine.Frame();
                Assert.Equal(clips[i], driver.HeldClip);
                Engine.Step(0.7f);
                // By 0.7 s each cast has let go of its clip, before the next press.
                Assert.Null(driver.HeldClip);
            }
            Assert.DoesNotContain(ManualLogSource.Written, l => l.Contains("not held"));
        }

        [Fact]
        public void Tide_FaceSheetIsRebuiltAlongTheRing()
        {
            Game.Start();
            Game.PressKey(JujutsuConfig.SideSkill2Key.Value.MainKey);
            Engine.Step(0.4f);
            Mesh face = Object.FindObjectsOfType<MeshFilter>().Single(f => f.name == "DagonTideWaveFace").sharedMesh;
            // The first 33 vertices form the bottom row. Flat measures how far each one is from
            // Dagon, who stands at the origin.
            float before = face.vertices.Take(33).Average(Flat);
            Engine.Frame();
            // The bottom row runs round the ring's foot, which rolls out at 44 m/s.
            Vector3[] foot = face.vertices.Take(33).ToArray();
            // At 44 m/s, a step of 0.88 m is one frame of 0.02 s. The average is compared to two
            // decimals.
            Assert.Equal(before + 0.88f, foot.Average(Flat), 2);
            Assert.All(foot, v => Assert.InRange(Flat(v), before + 0.2f, before + 1.6f));
        }

        [Fact]
        public void Bubble_OverlayCopiesTheBrittleMaterial_ShellsFollowAndFade()
        {
            CharacterBody dagon = Game.Start();
            CharacterBody enemy = Game.Enemy("e", 0f, 20f);
            Game.Press(dagon, "utility");
            Engine.Step(0.6f);
            // Single fails unless the bubble has added exactly one temporary overlay.
            Material overlay = dagon.modelLocator.modelTransform.GetComponent<CharacterModel>().temporaryOverlays.Single().materialInstance;
            Assert.Same(CharacterModel.brittleMaterial.shader, overlay.shader);
            Assert.Equal("texDagonBubble", overlay.GetTexture("_MainTex").name);
            Assert.Equal("rampDagonBubble", overlay.GetTexture("_RemapTex").name);
            Transform shell = Object.FindObjectsOfType<Transform>().Single(t => t.name == "DagonBubbleSphere");
            dagon.transform.position = new Vector3(3f, 0f, 2f);
            Engine.Frame();
            // After the body is moved, the shell takes the body's core position within one frame.
            Assert.Equal(dagon.corePosition, shell.position);
            Material wall = shell.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            dagon.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = enemy.gameObject });
            Engine.Step(0.06f);
            // One hit dims the wall's tint alpha into a narrow band within 0.06 s.
            Assert.InRange(wall.GetColor("_TintColor").a, 0.01f, 0.19f);
            Engine.Step(0.2f);
            // Unity's bool conversion of a destroyed object is false, so this checks that the
            // shell is gone.
            Assert.False(shell);
        }

        /// <summary>
        /// Sums the points and divides by their count. An empty array gives NaN components.
        /// </summary>
        private static Vector3 Mean(Vector3[] points) => points.Aggregate(Vector3.zero, (sum, p) => sum + p) / points.Length;

        private static int Sum(Color32 c) => c.r + c.g + c.b;

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// Searches inactive children too. Single fails if the bone is missing or duplicated.
        /// </summary>
        private static Transform Bone(GameObject body, string name) => body.GetComponent<CharacterBody>()
            .modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);
    }
}
