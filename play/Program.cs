// The example host: does the game's part and no more. It loads the kit's plug-in and Dagon through
// the loader stand-in, opens a stage, spawns Dagon as the player at the origin facing +z, and plays
// the commands read from standard input, one a line ('#' starts a comment).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon;
using GojoSatoruMod.Guide;
using RoR2;
using UnityEngine;

namespace Play
{
    public static class Program
    {
        /// <summary>
        /// Names printed in the unknown-key message. Key asks the input bank about these names
        /// first, so this list only feeds the error text.
        /// </summary>
        private static readonly string[] Buttons = { "primary", "secondary", "utility", "special", "jump" };
        /// <summary>
        /// Maps a command name to its body for "hit" and "status". A later spawn with the same name
        /// replaces the entry. For example, "enemy dagon 0 0 5" makes "dagon" point to the new
        /// monster, while player still holds Dagon.
        /// </summary>
        private static readonly Dictionary<string, CharacterBody> bodies = new Dictionary<string, CharacterBody>();
        private static CharacterBody player;

        public static void Main()
        {
            // Both cultures are set to invariant so the status lines format numbers with '.' on
            // any machine. Number passes the invariant culture to TryParse itself as well.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The plug-ins register their characters while they load, so this must come before the
            // lookup below. If Dagon never registered, Find gives null and the program stops
            // before anything spawns.
            Chainloader.Load(typeof(GojoSatoruMod.Plugin), typeof(DagonPlugin));
            Stage.Open();
            JujutsuCharacter dagon = JujutsuCharacters.Find("Dagon");
            if (dagon == null)
            {
                Console.WriteLine("Dagon is not registered; nothing to play.");
                return;
            }
            player = Stage.SpawnPlayer(dagon.Survivor, Vector3.zero, Vector3.forward);
            bodies["dagon"] = player;
            // The body's first frame passes before the player can act, as in the game.
            Engine.Frame();
            string line;
            // ReadLine returns null only at the end of input, so the session ends when standard
            // input closes.
            while ((line = Console.ReadLine()) != null)
            {
                int hash = line.IndexOf('#');
                // Text from the first '#' onward is dropped and runs of spaces collapse. For
                // example, "wait  1.5 # settle" becomes ["wait", "1.5"], and a line that is only a
                // comment leaves no words and is skipped.
                string[] words = (hash >= 0 ? line.Substring(0, hash) : line)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // Only CommandException is caught here. A bad command prints a message and play
                // goes on, while any other exception ends the program.
                try
                {
                    Run(words);
                }
                catch (CommandException e)
                {
                    Console.WriteLine($"> {string.Join(" ", words)}: {e.Message}");
                }
            }
        }

        private sealed class CommandException : Exception
        {
            public CommandException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// The first word picks the command, and missing or malformed arguments throw
        /// CommandException through Word and Number. For example, "enemy imp 0 0 5 50" spawns a
        /// Monster-team body named imp at (0, 0, 5) with 50 health. Without a sixth word the health
        /// is 100.
        /// </summary>
        private static void Run(string[] w)
        {
            switch (w[0])
            {
                case "enemy":
                case "ally":
                    string name = Word(w, 1);
                    Vector3 at = Point(w, 2);
                    float health = w.Length > 5 ? Number(w, 5) : 100f;
                    bodies[name] = Stage.SpawnMonster(name, at, w[0] == "enemy" ? TeamIndex.Monster : TeamIndex.Player, health);
                    break;
                case "aim":
                    // The aim becomes the direction from the aim origin to the given point. The
                    // input bank normalises it, and a point equal to the origin gives a zero
                    // vector, which leaves the old aim in place.
                    player.inputBank.aimDirection = Point(w, 1) - player.inputBank.aimOrigin;
                    break;
                case "move":
                    // The move vector stays set across later frames until another "move" changes
                    // it. It is worked out from the aim at this moment, so a later "aim" does not
                    // turn it.
                    player.inputBank.moveVector = Move(Word(w, 1));
                    break;
                case "press":
                    Key(Word(w, 1), true);
                    // The key is down for exactly one frame. The release that follows runs no
                    // frame of its own, so the next frame run by some later command is the first
                    // to see the key up.
                    Engine.Frame();
                    // w[1] is safe here because Word already checked that it exists.
                    Key(w[1], false);
                    break;
                case "hold":
                    Key(Word(w, 1), true);
                    break;
                case "release":
                    // Up for one step, so a press right after it is a fresh press.
                    Key(Word(w, 1), false);
                    Engine.Frame();
                    break;
                case "wait":
                    Engine.Step(Number(w, 1));
                    break;
                case "level":
                    // The level must be set before RecalculateStats so that max health and damage
                    // follow it. With the body here, a rise in max health is also added to current
                    // health.
                    player.level = Number(w, 1);
                    player.RecalculateStats();
                    break;
                case "hit":
                    CharacterBody target = Body(Word(w, 1));
                    // Only the form "hit <name> <amount> by <name>" sets an attacker, and an
                    // unknown attacker name throws. Without "by", the attacker is null, so the
                    // same-team check in TakeDamage cannot reject the blow.
                    GameObject attacker = w.Length > 4 && w[3] == "by" ? Body(w[4]).gameObject : null;
                    target.healthComponent.TakeDamage(new DamageInfo
                    {
                        damage = Number(w, 2), attacker = attacker, inflictor = attacker, position = target.corePosition
                    });
                    break;
                case "status":
                    Status();
                    break;
                case "guide":
                    Guide();
                    break;
                default:
                    throw new CommandException($"unknown command '{w[0]}'");
            }
        }

        private static void Key(string key, bool down)
        {
            // The input bank's own button names are tried first. Only "tide" and "domain" then
            // fall through to the configured keyboard keys, pressed through Input.
            if (player.inputBank.Hold(key, down)) return;
            ConfigEntry<KeyboardShortcut> entry = key == "tide" ? JujutsuConfig.SideSkill2Key
                : key == "domain" ? JujutsuConfig.DomainKey : null;
            if (entry == null) throw new CommandException($"unknown key '{key}' (keys: {string.Join(", ", Buttons)}, tide, domain)");
            // The configured shortcut's main key is used, so the command follows whatever key the
            // config holds.
            Input.SetKey(entry.Value.MainKey, down);
        }

        private static Vector3 Move(string direction)
        {
            // Directions are relative to the current aim flattened onto the ground. For example,
            // aim (0, 0, 1) gives forward (0, 0, 1) and right (1, 0, 0). Aim straight up flattens
            // to zero, so every direction gives no movement.
            Vector3 aim = player.inputBank.aimDirection;
            Vector3 forward = new Vector3(aim.x, 0f, aim.z).normalized;
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            switch (direction)
            {
                case "forward": return forward;
                case "back": return -forward;
                case "left": return -right;
                case "right": return right;
                case "none": return Vector3.zero;
                default: throw new CommandException($"unknown direction '{direction}'");
            }
        }

        private static void Status()
        {
            // The player must carry a CursedEnergyController and an IHoverSource. If either is
            // missing, this throws an exception that is not a CommandException, so the program
            // ends.
            var energy = player.GetComponent<CursedEnergyController>();
            // The shoal shows as the primary's stock and the hover through the kit's interface: the
            // plug-in's own classes are its business.
            GenericSkill shoal = player.skillLocator.primary;
            var hover = player.GetComponent<IHoverSource>();
            // Lists every GenericSkill on the body as skillName=stock, not only the four slot
            // skills.
            string stocks = string.Join(" ", player.GetComponents<GenericSkill>().Select(s => $"{s.skillName}={s.stock}"));
            Console.WriteLine($"dagon: health {player.healthComponent.health:0.#}/{player.maxHealth:0.#} "
                + $"barrier {player.healthComponent.barrier:0.#} energy {energy.Energy:0.#}/{energy.MaxEnergy:0.#} "
                + $"stocks {stocks} shoal {shoal.stock}/{shoal.maxStock} hover {(hover.IsHovering ? "yes" : "no")} "
                + $"height {player.transform.position.y:0.##}");
            foreach (KeyValuePair<string, CharacterBody> pair in bodies)
            {
                CharacterBody body = pair.Value;
                // Destroyed bodies fail Unity's object check and are skipped. A body that is
                // present but at zero health still prints, as "dead".
                if (!body) continue;
                HealthComponent health = body.healthComponent;
                string buffs = string.Join(",", body.activeBuffs.Select(b => b.name));
                Console.WriteLine($"  {pair.Key}: health {(health.alive ? health.health.ToString("0.#") : "dead")} "
                    + $"armor {body.armor:0.#} buffs {(buffs.Length > 0 ? buffs : "-")} at {body.transform.position}");
            }
        }

        private static void Guide()
        {
            // Each task and moment is checked against the player's state at this moment, so the
            // answers change as play goes on.
            GuideBook book = JujutsuCharacters.Find("Dagon").Guide();
            foreach (GuidePage page in book.Pages)
            {
                Console.WriteLine($"page {page.Id}: {GuideText.Resolve(page.Title)}");
                foreach (GuideCard card in page.Cards)
                {
                    Console.WriteLine($"  {GuideText.Resolve(card.Title)}: {GuideText.Resolve(card.Text)}");
                    foreach (GuideTask task in card.Tasks)
                        Console.WriteLine($"    task '{task.Name}': {(task.Holds(player) ? "done" : "not done")}");
                }
            }
            foreach (GuideMoment moment in book.Moments)
                Console.WriteLine($"moment {moment.Id} '{GuideText.Resolve(moment.Card.Title)}': "
                    + (moment.Holds(new GuideContext(player)) ? "now" : "not now"));
        }

        /// <summary>
        /// Throws both for an unknown name and for a body whose object has been destroyed.
        /// </summary>
        private static CharacterBody Body(string name) =>
            bodies.TryGetValue(name, out CharacterBody body) && body ? body : throw new CommandException($"no body named '{name}'");

        /// <summary>
        /// Words are counted from 0, with the command itself as word 0. So "enemy imp" reports
        /// "missing word 2" for the first coordinate.
        /// </summary>
        private static string Word(string[] w, int at) =>
            at < w.Length ? w[at] : throw new CommandException("missing word " + at);

        private static float Number(string[] w, int at) =>
            float.TryParse(Word(w, at), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                ? value : throw new CommandException($"'{w[at]}' is not a number");

        /// <summary>
        /// Reads three words in a row as x, y and z. For example, Point(w, 2) uses w[2], w[3] and
        /// w[4].
        /// </summary>
        private static Vector3 Point(string[] w, int at) => new Vector3(Number(w, at), Number(w, at + 1), Number(w, at + 2));
    }
}
