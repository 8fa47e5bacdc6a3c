// Stand-in for the parent plug-in's shared guide pages (welcome, energy, domain) and the figures a character tells them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GojoSatoruMod.Guide
{
    /// <summary>The kit's own pages, worded from the figures each character gives them.</summary>
    public static class GuideShared
    {
        public static GuidePage Welcome()
        {
            return GuidePage.Of("welcome", "Welcome",
                GuideCard.Of("How to read this book")
                    .Say("Each page covers one part of your character, in the order you will meet it."),
                GuideCard.Of("Tasks and tips")
                    .Say("Some cards set a task, ticked off when you do it. Tips appear by themselves when something happens to you."));
        }

        public static GuidePage Energy(GuideEnergy energy)
        {
            if (energy == null)
            {
                throw new ArgumentNullException(nameof(energy));
            }
            var cards = new List<GuideCard>
            {
                GuideCard.Of("Your energy")
                    .Say("Energy is the bar under your health. Some skills fill it and some actions drain it.")
                    .At(GuideTarget.Energy(GuideBarPart.StateLine)),
            };
            if (energy.Pays.Count > 0)
            {
                cards.Add(GuideCard.Of("Filling it")
                    .Say("Energy comes back as you fight: "
                        + string.Join("; ", energy.Pays.Select(p => p.Skill + " restores " + GuideText.Number(p.Amount))) + "."));
            }
            if (energy.Spends.Count > 0)
            {
                cards.Add(GuideCard.Of("Draining it")
                    .Say("Energy runs down while you act: "
                        + string.Join("; ", energy.Spends.Select(s => s.Action + " costs " + GuideText.Number(s.PerSecond) + " a second")) + "."));
            }
            return GuidePage.Of("energy", "Energy", cards.ToArray());
        }

        public static GuidePage Domain(GuideDomain domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException(nameof(domain));
            }
            return GuidePage.Of("domain", "Domain",
                GuideCard.Of("Opening your domain")
                    .Keys(GuideCap.Tap(GuideKey.Domain))
                    .Say("{Domain} opens your domain. It lasts " + GuideText.Seconds(domain.Seconds) + ", then closes on its own.")
                    .At(GuideTarget.Strip(GuideKey.Domain)));
        }
    }

    /// <summary>What fills and drains a character's energy, for the energy page's wording only.</summary>
    public sealed class GuideEnergy
    {
        private readonly List<(string Skill, float Amount)> pays = new List<(string Skill, float Amount)>();
        private readonly List<(string Action, float PerSecond)> spends = new List<(string Action, float PerSecond)>();

        private GuideEnergy()
        {
        }

        internal IReadOnlyList<(string Skill, float Amount)> Pays => pays;

        internal IReadOnlyList<(string Action, float PerSecond)> Spends => spends;

        public static GuideEnergy Of()
        {
            return new GuideEnergy();
        }

        /// <summary>A skill (usually a {Skill:TOKEN} name) that restores this much energy.</summary>
        public GuideEnergy Pay(string skill, float amount)
        {
            pays.Add((skill, amount));
            return this;
        }

        /// <summary>An action, in words, that drains this much energy each second.</summary>
        public GuideEnergy SpendPerSecond(string action, float perSecond)
        {
            spends.Add((action, perSecond));
            return this;
        }
    }

    /// <summary>How long a character's domain lasts, for the domain page's wording only.</summary>
    public sealed class GuideDomain
    {
        private GuideDomain(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }

        public static GuideDomain Of(float seconds)
        {
            return new GuideDomain(seconds);
        }
    }
}
