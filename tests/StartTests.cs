/*
 * Checks that loading and spawning give a complete Dagon. Loading runs the named startup steps
 * with no failures, logs that it loaded, and fills the asset fields with icons, a theme, voices
 * and a clip. Every text token from the skills, the survivor and the codex resolves, and the guide
 * cards keep no skill placeholders. A spawned body carries the Dagon components, with each skill
 * slot bound to its state type and a domain skill held by the side-skill controller.
 */
using System.Linq;
using BepInEx.Logging;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.Dagon.States;
using GojoSatoruMod.Guide;
using RoR2;
using Xunit;

namespace Dagon.Tests
{
    public class StartTests
    {
        [Fact]
        public void Load_RunsEveryStepWithNoFailureAndLoadsTheAssets()
        {
            Game.Load();
            // Each listed step must appear in Ran; Ran may hold more steps.
            Assert.Subset(JujutsuStartup.Ran.ToHashSet(), new[]
            {
                "Dagon's text", "Dagon's assets", "Dagon's buffs", "Dagon's sounds", "Dagon's bubble",
                "Dagon's bubble shell", "Dagon's Bathynomus", "Dagon's survivor"
            }.ToHashSet());
            Assert.Empty(JujutsuStartup.Failures);
            Assert.Contains(ManualLogSource.Written, l => l.EndsWith("Dagon 1.4.4 loaded: no failure"));
            Assert.Equal("texDagonSwarm", DagonAssets.SwarmIcon.texture.name);
            Assert.Equal("texDagonHorizon", DagonAssets.HorizonIcon.texture.name);
            Assert.NotNull(DagonAssets.DomainTheme);
            Assert.Equal(2, DagonAssets.DomainVoices.Length);
            // A positive length shows the clip's audio actually loaded.
            Assert.True(DagonAssets.SwarmCall.Seconds > 0f);
        }

        [Fact]
        public void Text_EveryTokenResolves()
        {
            CharacterBody dagon = Game.Start();
            SurvivorDef survivor = JujutsuCharacters.Find("Dagon").Survivor;
            // Takes the name and description tokens of each skill on the body, then adds the body,
            // survivor and codex tokens by name.
            var tokens = dagon.GetComponents<GenericSkill>()
                .SelectMany(s => new[] { s.skillDef.skillNameToken, s.skillDef.skillDescriptionToken })
                .Concat(new[] { dagon.baseNameToken, survivor.descriptionToken, survivor.outroFlavorToken,
                    survivor.mainEndingEscapeFailureFlavorToken, "CODEX_DAGON_SUBTITLE",
                    "CODEX_DAGON_PASSIVE_NAME", "CODEX_DAGON_PASSIVE_DESCRIPTION" });
            // The token is passed as the message, so a failure names the one that did not resolve.
            Assert.All(tokens, t => Assert.False(Language.IsTokenInvalid(t), t));
            Assert.Contains("Launch 6 fish", Language.GetString("CODEX_DAGON_PRIMARY_DESCRIPTION"));
            // A freshly built book, not the registered one, is checked for leftover "{Skill:"
            // markers.
            GuideBook book = DagonGuide.Build();
            Assert.All(book.Pages.SelectMany(p => p.Cards), c => Assert.DoesNotContain("{Skill:", GuideText.Resolve(c.Text)));
        }

        [Fact]
        public void Character_SpawnsWithItsComponentsAndSkills()
        {
            CharacterBody dagon = Game.Start();
            Assert.Equal("Dagon", dagon.GetDisplayName());
            Assert.NotNull(dagon.GetComponent<DagonShoal>());
            Assert.NotNull(dagon.GetComponent<DagonWombController>());
            Assert.NotNull(dagon.GetComponent<DagonHoverController>());
            Assert.NotNull(dagon.GetComponent<DagonBathynomusKey>());
            Assert.NotNull(dagon.GetComponent<DagonTentacleSway>());
            Assert.NotNull(dagon.GetComponent<DagonDomainField>());
            DagonSideSkillController side = dagon.GetComponent<DagonSideSkillController>();
            // The domain skill is held by the side-skill controller and is not one of the
            // locator's four slots.
            Assert.Equal(typeof(DagonDomainState), side.DomainSkill.skillDef.activationState.stateType);
            SkillLocator skills = dagon.skillLocator;
            Assert.Equal(new[] { typeof(DagonSwarmState), typeof(DagonSerpentState), typeof(DagonBubbleState), typeof(DagonBathynomusState) },
                new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => s.skillDef.activationState.stateType));
            // Six skills: the four slots plus two side skills, one of which the tide tests find as
            // "SideTide".
            Assert.Equal(6, dagon.GetComponents<GenericSkill>().Length);
        }
    }
}
