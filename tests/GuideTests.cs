/*
 * Checks the Dagon guide book that the loaded plug-ins register: its page order, its card text
 * once placeholders are resolved, and its two moments. Task tests spawn a body, drive real button
 * presses through the input bank, and check that each named task flips from false to true. Moment
 * tests run the shoal or the hover down and check when each moment's condition holds. A moment is
 * checked through a new GuideContext built on the body. Tasks and moments are looked up by name on
 * a freshly fetched book.
 */
using System.Linq;
using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using RoR2;
using UnityEngine;
using Xunit;

namespace Dagon.Tests
{
    public class GuideTests
    {
        [Fact]
        public void Guide_TheRegisteredBookHasItsPagesInOrderWithNamesResolved()
        {
            // Loading alone is enough here: the book comes from the registered character, and no
            // stage or body is needed.
            Game.Load();
            GuideBook book = JujutsuCharacters.Find("Dagon").Guide();
            Assert.Equal(new[]
            {
                "Welcome", "What is different", "Your fish", "Red fish and the shark", "Energy", "Tide and eel",
                "The bubble", "The isopods", "The hang", "Your domain", "Domain"
            }, book.Pages.Select(p => p.Title));
            // Every card's title and text is joined and resolved, so a "{" left over is a
            // placeholder that failed to resolve, and the phrases below pin numbers that only
            // resolution supplies.
            string text = string.Join("\n", book.Pages.SelectMany(p => p.Cards).Select(c => GuideText.Resolve(c.Title + ": " + c.Text)));
            Assert.DoesNotContain("{", text);
            Assert.Contains("Death Swarm restores 3", text);
            Assert.Contains("hanging in the air costs 2 a second", text);
            Assert.Contains("Cursed Womb: every hit", text);
            Assert.Contains("It lasts 10 s", text);
            // Moments sit outside the pages and are compared in the order the book lists them.
            Assert.Equal(new[] { "Out of fish", "Out of lift" }, book.Moments.Select(m => m.Card.Title));
        }

        [Theory]
        [InlineData("Throw a volley", "primary")]
        [InlineData("Wrap yourself in a bubble", "utility")]
        [InlineData("Send the isopods", "special")]
        [InlineData("Hang in the air", "jump jump")]
        public void Tasks_TurnTrueWhenTheBodyDoesTheThing(string name, string buttons)
        {
            CharacterBody dagon = Game.Start();
            Game.Enemy("a", 0f, 10f);
            Game.Aim(dagon, new Vector3(0f, 1f, 10f));
            // The 1.1 s wait puts the body past one second old, which the volley task needs, as
            // the under-one-second test below shows.
            Engine.Step(1.1f);
            GuideTask task = Task(name);
            // Checked before any press, so a task that is already true at spawn cannot pass.
            Assert.False(task.Holds(dagon));
            // "jump jump" splits into two presses 0.3 s apart: the first lifts the body and the
            // second starts the hang.
            foreach (string button in buttons.Split(' '))
            {
                Game.Press(dagon, button);
                Engine.Step(0.3f);
            }
            Assert.True(task.Holds(dagon));
        }

        [Fact]
        public void Tasks_NoVolleyOnABodyUnderOneSecondOld()
        {
            CharacterBody dagon = Game.Start();
            // No wait after Start, so the press lands while the body is still under one second
            // old.
            Game.Press(dagon, "primary");
            Engine.Step(0.3f);
            Assert.False(Task("Throw a volley").Holds(dagon));
        }

        [Fact]
        public void Moments_OutOfFishWhenTheShoalAndTheSharkAreGone()
        {
            CharacterBody dagon = Game.Start();
            GuideMoment moment = Moment("Out of fish");
            Engine.Step(1.1f);
            // Two volleys empty the shoal; the shark still waits for the third press.
            for (int i = 0; i < 2; i++)
            {
                Game.Press(dagon, "primary");
                Engine.Step(0.65f);
            }
            Assert.False(moment.Holds(new GuideContext(dagon)));
            Game.Press(dagon, "primary");
            Engine.Step(0.1f);
            Assert.True(moment.Holds(new GuideContext(dagon)));
            // Fish swim back before a new shark grows.
            Engine.Step(1f);
            Assert.False(moment.Holds(new GuideContext(dagon)));
        }

        [Fact]
        public void Moments_OutOfLiftWhileHangingWithNoLiftLeft()
        {
            CharacterBody dagon = Game.Start();
            GuideMoment moment = Moment("Out of lift");
            Game.Press(dagon, "jump");
            Engine.Step(0.3f);
            dagon.inputBank.Hold("jump", true);
            // After 2 s of held jump the body still has lift. By 3.5 s in total it has none, and
            // the moment turns true.
            Engine.Step(2f);
            Assert.False(moment.Holds(new GuideContext(dagon)));
            Engine.Step(1.5f);
            Assert.True(moment.Holds(new GuideContext(dagon)));
            // Dropped: still in the air with no lift, but not hanging.
            dagon.inputBank.Hold("jump", false);
            Engine.Frame();
            Game.Press(dagon, "jump");
            Engine.Step(0.1f);
            Game.Press(dagon, "jump");
            // Two more presses leave the body airborne without a hang, so the moment must stay
            // false.
            Assert.False(moment.Holds(new GuideContext(dagon)));
        }

        /// <summary>
        /// Single fails the test if a task name is missing, or if it appears on two cards.
        /// </summary>
        private static GuideTask Task(string name) =>
            DagonBook().Pages.SelectMany(p => p.Cards).SelectMany(c => c.Tasks).Single(t => t.Name == name);

        private static GuideMoment Moment(string title) => DagonBook().Moments.Single(m => m.Card.Title == title);

        private static GuideBook DagonBook() => JujutsuCharacters.Find("Dagon").Guide();
    }
}
