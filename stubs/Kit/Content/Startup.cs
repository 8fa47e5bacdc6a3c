// Stand-in for the parent plug-in's start-up helpers: the contract a dependant plug-in must speak,
// guarded load steps (a throwing step is logged and counted, the next still runs), the asset folders
// and the shared content pack.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    public static class JujutsuCoreContract
    {
        /// <summary>The contract number this kit speaks.</summary>
        public const int Spoken = 1;

        public static bool Accepts(int contract, string pluginVersion, string pluginName, string buildVersion, ManualLogSource log)
        {
            if (contract == Spoken) return true;
            log.LogError($"{pluginName} {pluginVersion} (build {buildVersion}) speaks core contract {contract}, "
                + $"this kit speaks {Spoken}: nothing registered");
            return false;
        }
    }

    public static class JujutsuStartup
    {
        private static readonly List<string> ran = new List<string>();
        private static readonly List<string> failures = new List<string>();
        private static MonoBehaviour host;

        /// <summary>Steps that finished, coroutine steps once their last frame ran.</summary>
        public static IReadOnlyList<string> Ran => ran;
        public static IReadOnlyList<string> Failures => failures;

        public static void UseHost(MonoBehaviour plugin) => host = plugin;

        public static int FailureMark() => failures.Count;

        public static void Step(string name, Action step)
        {
            try
            {
                step();
                ran.Add(name);
            }
            catch (Exception e)
            {
                Fail(name, e);
            }
        }

        /// <summary>A step spread over frames runs as a coroutine on the host plug-in.</summary>
        public static void Step(string name, Func<IEnumerator> step)
        {
            IEnumerator guarded = Guard(name, step);
            if (host) host.StartCoroutine(guarded);
            else while (guarded.MoveNext()) { }
        }

        public static void Survivor(string name, Action build) => Step(name + "'s survivor", build);

        public static void Loaded(string name, string version, int mark, ManualLogSource log)
        {
            string[] since = failures.Skip(mark).ToArray();
            log.LogInfo(since.Length == 0
                ? $"{name} {version} loaded: no failure"
                : $"{name} {version} loaded with {since.Length} failure(s): {string.Join(", ", since)}");
        }

        private static IEnumerator Guard(string name, Func<IEnumerator> make)
        {
            IEnumerator inner;
            try
            {
                inner = make();
            }
            catch (Exception e)
            {
                Fail(name, e);
                yield break;
            }
            while (true)
            {
                object current;
                try
                {
                    if (!inner.MoveNext()) break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    Fail(name, e);
                    yield break;
                }
                yield return current;
            }
            ran.Add(name);
        }

        private static void Fail(string name, Exception e)
        {
            failures.Add(name);
            Plugin.Log.LogError($"start-up: step '{name}' failed: {e}");
        }
    }

    public static class JujutsuAssetPaths
    {
        private static readonly List<string> folders = new List<string>();

        public static void AddPlugin(string folder)
        {
            if (!string.IsNullOrEmpty(folder) && !folders.Contains(folder)) folders.Add(folder);
        }

        /// <summary>The first registered folder's file of that relative path, or null; assets may sit in an assets folder.</summary>
        public static string Find(string relative)
        {
            foreach (string folder in folders)
            foreach (string candidate in new[] { Path.Combine(folder, relative), Path.Combine(folder, "assets", relative) })
                if (File.Exists(candidate)) return candidate;
            return null;
        }
    }

    public static class JujutsuContentPack
    {
        public static readonly List<BuffDef> Buffs = new List<BuffDef>();
    }

    public static class StatText
    {
        public static string Number(float value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        public static string Percent(float share) => Number(share * 100f) + "%";

        public static string Damage(string text) => "<style=cIsDamage>" + text + "</style>";

        public static string EnergyRule() => "Skills spend cursed energy; landing hits restores it.";

        public static string PoolingRule(bool perEnemy) => perEnemy
            ? "Every enemy inside takes the full damage."
            : "The damage is pooled and split evenly among the enemies inside.";
    }
}
