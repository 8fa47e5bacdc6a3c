// Stand-in for the parent plug-in itself: loaded before the plug-ins that depend on it, it binds the
// shared keys, joins the ammo pack to the kit's refill, and lends its log to the kit's users.
using BepInEx;
using BepInEx.Logging;
using GojoSatoruMod.Components;

namespace GojoSatoruMod
{
    [BepInPlugin("dev.draralix.satorugojo", "GojoSatoruMod", "1.4.3")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>The kit's log; it exists before the plug-in loads so early callers still write somewhere.</summary>
        public static ManualLogSource Log { get; private set; } = new ManualLogSource("GojoSatoruMod");

        private void Awake()
        {
            Log = Logger;
            JujutsuConfig.Bind(Config);
            On.RoR2.SkillLocator.ApplyAmmoPack += JujutsuAmmoPack.Refill;
        }
    }
}
