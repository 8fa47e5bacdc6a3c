/*
 * Builds the character's in-game guide as a fixed series of pages, each a set of cards carrying
 * key caps, wording, a screen target, the skill token it teaches, and sometimes a task whose
 * completion is a predicate on the player's body. Numbers in the wording come from the gameplay
 * constants (volley size, shoal capacity, lift time, domain durations), so most of the text
 * follows those values. Two contextual moments are attached to existing pages and fire on their
 * own predicates. Every predicate finds its component on the body through a one-entry cache held
 * in static fields, refreshed whenever a different body is passed in.
 */
using System;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.States;
using GojoSatoruMod.Guide;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Content
{
    internal static class DagonGuide
    {
        /// <summary>
        /// Skill-name tokens. They are wrapped by Name into placeholders inside card text and
        /// passed bare to Teaches, so one constant ties a card's wording and its skill link to the
        /// same token.
        /// </summary>
        private const string PrimaryName = "CODEX_DAGON_PRIMARY_NAME";
        private const string SecondaryName = "CODEX_DAGON_SECONDARY_NAME";
        private const string UtilityName = "CODEX_DAGON_UTILITY_NAME";
        private const string SpecialName = "CODEX_DAGON_SPECIAL_NAME";
        private const string TideName = "CODEX_DAGON_TIDE_NAME";
        private const string DomainName = "CODEX_DAGON_DOMAIN_NAME";
        private const string PassiveName = "CODEX_DAGON_PASSIVE_NAME";
        /// <summary>
        /// The shoal predicates stay false until the body has existed longer than this many
        /// seconds, measured with localStartTime.timeSince.
        /// </summary>
        private const float SettleSeconds = 1f;

        /// <summary>
        /// Pages are added in the order the chain below lists them. The shared energy page is
        /// renamed with As, and the two moments are added last.
        /// </summary>
        internal static GuideBook Build()
        {
            // The energy page is told what a volley restores and what hovering drains each second.
            // These figures only feed the guide's wording.
            GuideEnergy energy = GuideEnergy.Of()
                .Pay(Name(PrimaryName), DagonSurvivor.Costs.VolleyRestore)
                .SpendPerSecond("hanging in the air", DagonHoverController.HoverEnergyPerSecond);
            // The shared domain page is given this character's field duration.
            GuideDomain domain = GuideDomain.Of(DagonDomainField.Duration);

            // Each GuideMoment's second argument repeats a page id from this class ("dagon.shoal",
            // "dagon.hover"), so renaming a page id means changing the matching moment too.
            return new GuideBook()
                .Add(GuideShared.Welcome())
                .Add(Different())
                .Add(Shoal())
                .Add(Shark())
                .Add(GuideShared.Energy(energy).As("energy@2"))
                .Add(TideAndEel())
                .Add(Bubble())
                .Add(Isopods())
                .Add(Hang())
                .Add(Horizon())
                .Add(GuideShared.Domain(domain))
                .Add(GuideMoment.Of("dagon.shoal.empty", "dagon.shoal", ShoalEmpty,
                    GuideCard.Of("Out of fish")
                        .Say("Your shoal is empty, so {Primary} waits. Let go: a new press held now throws the first fish back alone, then waits.")
                        .At(GuideTarget.Skill(RoR2.SkillSlot.Primary))
                        .Teaches(new[] { PrimaryName })))
                .Add(GuideMoment.Of("dagon.lift.spent", "dagon.hover", LiftSpent,
                    GuideCard.Of("Out of lift")
                        .Say("{Jump} no longer lifts you: the climb is spent until you land. Look down and press {MoveForward} to sink.")
                        .Anchored(typeof(DagonHoverController))));
        }

        /// <summary>
        /// Introduces the three differences: soaking before the eel, the healing passive, and which
        /// extra keys do nothing. Each card is anchored to the component it describes.
        /// </summary>
        private static GuidePage Different()
        {
            return GuidePage.Of("dagon.different", "What is different",
                GuideCard.Of("Water first, then teeth")
                    .Keys(GuideCap.Tap(GuideKey.Side2).Labelled("soak"), GuideCap.Words("wave out").Then,
                          GuideCap.Tap(GuideKey.Secondary).Then.Labelled("send"))
                    .Say("Your water leaves enemies Soaked: the shark swerves to them, " + Name(SecondaryName)
                        + " bites them harder, you heal double off them.")
                    .Anchored(typeof(DagonSoaked)),
                GuideCard.Of("Your hits heal you")
                    .Say(Name(PassiveName) + ": every hit you land heals you a share of its damage; past full health, half the overflow becomes barrier.")
                    .At(GuideTarget.Health)
                    .Anchored(typeof(DagonWombController)),
                GuideCard.Of("Your extra keys")
                    .Keys(GuideCap.Tap(GuideKey.Side2).Labelled("tide"), GuideCap.Tap(GuideKey.Domain).Labelled("domain"),
                          GuideCap.Dead(GuideKey.Side1), GuideCap.Dead(GuideKey.Stance), GuideCap.Dead(GuideKey.Rct))
                    .Say("{Side1}, {Stance} and {Rct} do nothing for you. Your extra keys are {Side2} and {Domain}.")
                    .At(GuideTarget.StripAll)
                    .Anchored(typeof(DagonSideSkillController)));
        }

        /// <summary>
        /// The volley size is formatted once and reused in all three cards, so changing
        /// DagonShoal.VolleySize rewrites every mention. Thrown completes the "Throw a volley"
        /// task.
        /// </summary>
        private static GuidePage Shoal()
        {
            string fish = GuideText.Number(DagonShoal.VolleySize);

            return GuidePage.Of("dagon.shoal", "Your fish",
                GuideCard.Of("Your fish are your ammo")
                    .Keys(GuideCap.Tap(GuideKey.Primary))
                    .Say("{Primary} throws " + fish + " of the fish behind you at your crosshair. The number on its icon counts them. It costs no energy.")
                    .At(GuideTarget.Skill(RoR2.SkillSlot.Primary))
                    .Do("Throw a volley", Thrown)
                    .Teaches(PrimaryName),
                GuideCard.Of("Stop, and they come back")
                    .Say("They swim back a moment after your last throw. Every level adds a fish, "
                        + GuideText.Number(DagonShoal.BaseCapacity) + " up to "
                        + GuideText.Number(DagonShoal.MaxCapacity) + ", and hurries them back.")
                    .At(GuideTarget.Skill(RoR2.SkillSlot.Primary))
                    .Teaches(PrimaryName),
                GuideCard.Of("Tap or hold")
                    .Keys(GuideCap.Tap(GuideKey.Primary).Labelled("up to " + fish), GuideCap.Hold(GuideKey.Primary).Or.Labelled("full volleys"))
                    .Say("Kept held, {Primary} waits for full volleys of " + fish + ". A fresh press throws up to " + fish + ", down to the last fish.")
                    .Teaches(PrimaryName));
        }

        /// <summary>
        /// The fish count follows DagonShoal.VolleySize, but "at level 1, the third throw" is
        /// literal text and has to be kept in step with the shoal constants by hand.
        /// </summary>
        private static GuidePage Shark()
        {
            string fish = GuideText.Number(DagonShoal.VolleySize);

            return GuidePage.Of("dagon.shark", "Red fish and the shark",
                GuideCard.Of("Red fish hunt")
                    .Say("Red fish, which you see waiting behind you, chase an enemy near your crosshair. Violet ones fly straight.")
                    .Teaches(PrimaryName),
                GuideCard.Of("A full shoal grows a shark")
                    .Say("Leave a full shoal alone a moment and a shark grows in the middle of the ring. It swims through every body on its line.")
                    .Teaches(PrimaryName),
                GuideCard.Of("When the shark comes out")
                    .Keys(GuideCap.Tap(GuideKey.Primary).Labelled(fish),
                          GuideCap.Again(GuideKey.Primary).Then.Labelled(fish),
                          GuideCap.Again(GuideKey.Primary).Then.Labelled("shark"))
                    .Say("The first press with fewer than " + fish + " fish left throws it: at level 1, the third throw. A held {Primary} throws it too.")
                    .At(GuideTarget.Skill(RoR2.SkillSlot.Primary))
                    .Teaches(PrimaryName));
        }

        /// <summary>
        /// The page id is "dagon.soak" rather than a name built from the method. Cards teach the
        /// tide and secondary tokens separately.
        /// </summary>
        private static GuidePage TideAndEel()
        {
            return GuidePage.Of("dagon.soak", "Tide and eel",
                GuideCard.Of("A ring of water")
                    .Keys(GuideCap.Tap(GuideKey.Side2))
                    .Say("{Side2} rolls a ring of water out every way, from the floor even in mid-air. Each enemy it reaches is hit and Soaked.")
                    .At(GuideTarget.Strip(GuideKey.Side2))
                    .Teaches(TideName),
                GuideCard.Of("Your eel hunts")
                    .Keys(GuideCap.Tap(GuideKey.Secondary))
                    .Say("{Secondary}: " + Name(SecondaryName) + ", an eel, darts at the enemy nearest your crosshair, then on to the next, biting each once.")
                    .At(GuideTarget.Skill(RoR2.SkillSlot.Secondary))
                    .Teaches(SecondaryName));
        }

        /// <summary>
        /// The buff def is read inside a lambda, so DagonBuffs.Bubble is looked up each time the
        /// target is resolved, not when the book is built.
        /// </summary>
        private static GuidePage Bubble()
        {
            GuideTarget buff = GuideTarget.BuffIcon("dagon.bubble", () => DagonBuffs.Bubble);

            return GuidePage.Of("dagon.bubble", "The bubble",
                GuideCard.Of("Armour and speed for all")
                    .Keys(GuideCap.Tap(GuideKey.Utility))
                    .Say("{Utility} wraps you and every ally near you in water: extra armour and faster feet until an enemy's blow bursts it, or it runs out.")
                    .At(buff)
                    .Do("Wrap yourself in a bubble", Bubbled)
                    .Teaches(UtilityName),
                GuideCard.Of("The burst is the attack")
                    .Say("It bursts round whoever wore it: every enemy near is hit, shoved and Soaked. Bubble a friend in a crowd.")
                    .Teaches(UtilityName));
        }

        /// <summary>
        /// Three cards: the cast, the early crush on a second press, and moving on after a kill.
        /// SpecialSpent completes the "Send the isopods" task.
        /// </summary>
        private static GuidePage Isopods()
        {
            return GuidePage.Of("dagon.isopods", "The isopods",
                GuideCard.Of("Aim at the one big thing")
                    .Keys(GuideCap.Tap(GuideKey.Special))
                    .Say("{Special}: two giant isopods erupt round the enemy at your crosshair, pin it, bosses too, and chew it, keeping it Soaked.")
                    .At(GuideTarget.Skill(RoR2.SkillSlot.Special))
                    .Do("Send the isopods", SpecialSpent)
                    .Teaches(SpecialName),
                GuideCard.Of("{Special} again: crush")
                    .Keys(GuideCap.Tap(GuideKey.Special).Labelled("isopods"), GuideCap.Again(GuideKey.Special).Then.Labelled("crush"))
                    .Say("Press {Special} again while they hold, though its icon is dark: they crush all near, harder the more they chewed.")
                    .At(GuideTarget.Skill(RoR2.SkillSlot.Special))
                    .Teaches(SpecialName),
                GuideCard.Of("Kill it and they move on")
                    .Say("Kill what they hold and they rise round the next enemy near, keeping their bites. Nobody near: they crush.")
                    .Teaches(SpecialName));
        }

        /// <summary>
        /// One climb value drives the timeline length, the end mark, the climbing zone and the
        /// wording. With a LiftSeconds of 2, for example, the bar runs from 0 to 2, "rise" sits at
        /// 0, and the no-lift mark and the end of the zone sit at 2.
        /// </summary>
        private static GuidePage Hang()
        {
            float climb = DagonHoverController.LiftSeconds;

            return GuidePage.Of("dagon.hover", "The hang",
                GuideCard.Of("Hang in the air")
                    .Keys(GuideCap.Tap(GuideKey.Jump).Labelled("jump"), GuideCap.Again(GuideKey.Jump).Then.Labelled("in the air"), GuideCap.Words("hang").Then)
                    .Say("Jump, then {Jump} again in the air: you stop falling and hang, for energy each second, until you land or run dry.")
                    .At(GuideTarget.Energy(GuideBarPart.StateLine))
                    .Do("Hang in the air", Hanging)
                    .Anchored(typeof(DagonHoverController)),
                GuideCard.Of("Hold {Jump} to climb")
                    .Over(new GuideTimeline
                    {
                        Key = GuideKey.Jump,
                        Length = climb,
                        Marks = new[]
                            {
                                new GuideMark(0f, "rise"),
                                new GuideMark(climb, GuideText.Seconds(climb) + ": no lift left"),
                            },
                        Zones = new[] { new GuideZone(0f, climb, "climbing", false) },
                    })
                    .Say("Hold {Jump} to rise: " + GuideText.Seconds(climb) + " of climb until you land again. Two quick taps of {Jump} drop you instead.")
                    .Anchored(typeof(DagonHoverController)),
                GuideCard.Of("Drift along your aim")
                    .Keys(GuideCap.Hold(GuideKey.MoveForward), GuideCap.Hold(GuideKey.MoveBack).Or.Labelled("along aim"),
                          GuideCap.Hold(GuideKey.MoveLeft), GuideCap.Hold(GuideKey.MoveRight).Or.Labelled("level"))
                    .Say("{MoveForward} and {MoveBack} follow your aim: look down and press {MoveForward} to sink. {MoveLeft} and {MoveRight} stay level.")
                    .Anchored(typeof(DagonHoverController)));
        }

        /// <summary>
        /// The hand-sign length comes from DagonDomainState.CastDuration. The pool and aiming cards
        /// carry no numbers.
        /// </summary>
        private static GuidePage Horizon()
        {
            return GuidePage.Of("dagon.horizon", "Your domain",
                GuideCard.Of("The hand sign")
                    .Keys(GuideCap.Tap(GuideKey.Domain))
                    .Say("{Domain}: you stand making a hand sign for " + GuideText.Seconds(DagonDomainState.CastDuration) + ", even in mid-air, then the room seals round you.")
                    .At(GuideTarget.Strip(GuideKey.Domain))
                    .Teaches(DomainName),
                GuideCard.Of("One pool, shared out")
                    .Say("Every enemy inside is hit from one pool: one alone takes all of it, a crowd shares it. All inside are slowed and Soaked.")
                    .Teaches(DomainName),
                GuideCard.Of("Your fish cannot miss")
                    .Say("Every fish you throw into it, the shark too, turns onto the nearest enemy inside.")
                    .Teaches(DomainName));
        }

        /// <summary>
        /// For example, Name(SecondaryName) returns "{Skill:CODEX_DAGON_SECONDARY_NAME}", which is
        /// spliced into card text.
        /// </summary>
        private static string Name(string token)
        {
            return "{Skill:" + token + "}";
        }

        // The shoal behind the body, found once and remembered until the
        // body changes.
        private static DagonShoal ShoalOf(RoR2.CharacterBody body)
        {
            // ReferenceEquals compares references and bypasses Unity's overloaded equality, so
            // only a different object refreshes the cache. A null or destroyed body makes the
            // cached shoal null through the bool conversion.
            if (!ReferenceEquals(body, shoalBody))
            {
                shoalBody = body;
                shoal = body ? body.GetComponent<DagonShoal>() : null;
            }
            return shoal;
        }

        /// <summary>
        /// Same single-entry cache as ShoalOf, for the hover controller.
        /// </summary>
        private static DagonHoverController HoverOf(RoR2.CharacterBody body)
        {
            if (!ReferenceEquals(body, hoverBody))
            {
                hoverBody = body;
                hover = body ? body.GetComponent<DagonHoverController>() : null;
            }
            return hover;
        }

        /// <summary>
        /// False for a null or destroyed body; otherwise true only after SettleSeconds have passed
        /// since the body's local start.
        /// </summary>
        private static bool Settled(RoR2.CharacterBody body)
        {
            return body && body.localStartTime.timeSince > SettleSeconds;
        }

        // The shoal holds fewer than all it has room for.
        private static bool Thrown(RoR2.CharacterBody body)
        {
            // Also needs Settled. A full shoal returns false, and any count below capacity returns
            // true, e.g. 2 of 5.
            var s = ShoalOf(body);
            return s != null && Settled(body) && s.Count < s.Capacity;
        }

        // Every fish thrown, the big shark included.
        private static bool ShoalEmpty(GuideContext context)
        {
            // A null context passes a null body on, which caches a null shoal and returns false.
            var body = context != null ? context.Body : null;
            var s = ShoalOf(body);
            // Count 0 with BigReady still true returns false, so the moment waits until the shark
            // has been thrown as well.
            return s != null && Settled(body) && s.Count == 0 && !s.BigReady;
        }

        private static bool Hanging(RoR2.CharacterBody body)
        {
            // Completes the hover task as soon as the controller reports hovering, with no settle
            // delay.
            var h = HoverOf(body);
            return h != null && h.IsHovering;
        }

        // Hanging, with none of the climb left.
        private static bool LiftSpent(GuideContext context)
        {
            var h = HoverOf(context != null ? context.Body : null);
            // Uses <= 0 so that a remaining lift driven below zero still counts as spent; it also
            // needs hovering, so standing on the ground never fires it.
            return h != null && h.IsHovering && h.LiftRemaining <= 0f;
        }

        private static bool Bubbled(RoR2.CharacterBody body)
        {
            // The buff def is checked first, so the predicate is false while DagonBuffs.Bubble is
            // unset, rather than calling HasBuff with it.
            return body && DagonBuffs.Bubble && body.HasBuff(DagonBuffs.Bubble);
        }

        private static bool SpecialSpent(RoR2.CharacterBody body)
        {
            // True while the key component reports PairOut; false when the body has no such
            // component.
            var k = KeyOf(body);
            return k != null && k.PairOut;
        }

        /// <summary>
        /// One cached body and component per lookup. They are static, so they are shared by every
        /// call in the process; a call with another body replaces the pair, and calls alternating
        /// between two bodies trigger a GetComponent on each switch.
        /// </summary>
        private static RoR2.CharacterBody shoalBody;
        private static DagonShoal shoal;
        private static RoR2.CharacterBody hoverBody;
        private static DagonHoverController hover;
        private static RoR2.CharacterBody keyBody;
        private static DagonBathynomusKey key;

        /// <summary>
        /// Same single-entry cache as ShoalOf, for the isopod key component.
        /// </summary>
        private static DagonBathynomusKey KeyOf(RoR2.CharacterBody body)
        {
            if (!ReferenceEquals(body, keyBody))
            {
                keyBody = body;
                key = body ? body.GetComponent<DagonBathynomusKey>() : null;
            }
            return key;
        }
    }
}
