// Stand-in for the parent plug-in's key settings: the default keys of the shared side-skill and
// domain bindings.
using UnityEngine;

namespace GojoSatoruMod.Config
{
    public static class JujutsuKeys
    {
        public const KeyCode SideSkill2 = KeyCode.F;
        public const KeyCode Domain = KeyCode.V;
    }
}
