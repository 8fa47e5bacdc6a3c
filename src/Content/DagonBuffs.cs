/*
 * Creates two buff definitions, adds them to the shared content pack's buff list and exposes them
 * as properties: Bubble, a non-stacking boon with the bubble icon, and Soaked, a non-stacking
 * debuff with the tide icon. The icons are read from DagonAssets, so its Initialize must run first
 * or both icons are null.
 */
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Content;

internal static class DagonBuffs
{
    internal static BuffDef Bubble   { get; private set; }
    internal static BuffDef Soaked { get; private set; }

    internal static void Register()
    {
        // Repeat calls return here, so neither buff is added to the pack twice.
        if (Bubble) return;

        var bubble = ScriptableObject.CreateInstance<BuffDef>();
        bubble.name = "bdDagonBubble";
        bubble.buffColor = DagonLanguage.Colour;
        bubble.iconSprite = DagonAssets.BubbleIcon;
        bubble.canStack = false;
        bubble.isDebuff = false;
        bubble.isCooldown = false;
        bubble.isHidden = false;
        bubble.ignoreGrowthNectar = false;
        JujutsuContentPack.Buffs.Add(bubble);
        Bubble = bubble;
        Plugin.Log.LogInfo("buff: registered name=bdDagonBubble ends=first-hit");

        var soaked = ScriptableObject.CreateInstance<BuffDef>();
        soaked.name = "bdDagonSoaked";
        soaked.buffColor = DagonLanguage.Colour;
        soaked.iconSprite = DagonAssets.TideIcon;
        soaked.canStack = false;
        soaked.isDebuff = true;
        soaked.isCooldown = false;
        soaked.isHidden = false;
        soaked.ignoreGrowthNectar = false;
        JujutsuContentPack.Buffs.Add(soaked);
        Soaked = soaked;
        Plugin.Log.LogInfo("buff: registered name=bdDagonSoaked");
    }
}
