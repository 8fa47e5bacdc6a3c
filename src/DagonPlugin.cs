/*
 * Loads Dagon as a BepInEx plugin that runs only once the core Jujutsu contract accepts it. When
 * the contract refuses, Awake returns before anything is registered. Otherwise it records a
 * failure mark, gives the shared startup helper this plugin as its host, and adds this plugin's
 * folder to the asset search paths. It then runs the named steps in their written order: text,
 * assets, buffs, sounds, the bubble, its shell effect, then the Bathynomus sync. The survivor
 * comes last, and Loaded reports the result with the mark taken before any step.
 */
using System.IO;
using BepInEx;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.Dagon.Visuals;
using R2API.Utils;
using UnityEngine;

namespace GojoSatoruMod.Dagon
{
    [NetworkCompatibility(
        CompatibilityLevel.EveryoneMustHaveMod,
        VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dev.draralix.satorugojo", "1.4.3")]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class DagonPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dev.draralix.dagon";
        public const string PluginVersion = GeneratedVersion.Value;
        public const string PluginName = "Dagon";

        void Awake()
        {
            // The contract is checked before any shared startup state is touched, so a refused
            // load leaves the host, the asset paths and every registration untouched.
            if (!JujutsuCoreContract.Accepts(
                    1,
                    PluginVersion,
                    PluginName,
                    PluginVersion,
                    Logger))
            {
                return;
            }

            // The mark is read before the first step so that Loaded is measured against the state
            // from before this plugin's own steps.
            int markAfter = JujutsuStartup.FailureMark();
            JujutsuStartup.UseHost(this);

            // The folder comes from the plugin assembly's own location, and it is added before any
            // step that loads assets.
            JujutsuAssetPaths.AddPlugin(Path.GetDirectoryName(Info.Location));
            JujutsuStartup.Step(
                "Dagon's text",
                DagonLanguage.Register);
            JujutsuStartup.Step(
                "Dagon's assets",
                DagonAssets.Initialize);
            JujutsuStartup.Step(
                "Dagon's buffs",
                DagonBuffs.Register);
            JujutsuStartup.Step(
                "Dagon's sounds",
                DagonAssets.LoadSounds);
            JujutsuStartup.Step(
                "Dagon's bubble",
                DagonBubble.Initialize);
            JujutsuStartup.Step(
                "Dagon's bubble shell",
                DagonBubbleFx.Initialize);
            JujutsuStartup.Step(
                "Dagon's Bathynomus",
                DagonBathynomusSync.Initialize);
            JujutsuStartup.Survivor(
                PluginName,
                DagonSurvivor.Initialize);
            JujutsuStartup.Loaded(
                PluginName,
                PluginVersion,
                markAfter,
                Logger);
        }
    }
}
