using System.Collections.Generic;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Visuals
{
    // Dagon's upper-body clipwork: the sea rising from under his palms (Send), pressed and
    // released (Send Big), thrust, the bubble held out. Playback and its release are the
    // driver's.
    internal static class DagonClipWork
    {
        internal const string SendR = "SendR";
        internal const string SendL = "SendL";
        internal const string SendBig = "SendBig";
        internal const string Thrust = "Thrust";
        internal const string Bubble = "Bubble";
        internal const string Tide = "Tide";
        internal const string Heave = "Heave";

        // The anchor the throw is pinned to: the send rises to the palm push.
        internal const float SendPoint = 0.10f;

        // The send begins under his palms.
        internal const float SendFrom = 0.02f;

        // The big send pressed in from its own start and was released at its own point.
        internal const float SendBigPalms = 0.12f;
        internal const float SendBigFrom = 0.03f;

        // Thrust is a press: the arms straight out and back on the return.
        internal const float ThrustOut = 0.2f;

        // The bubble holds the press of the arms wide.
        internal const float BubbleWide = 0.2f;

        // The tide is planted once before the water comes; the uppercut's rise is read at its
        // top.
        internal const float TidePlant = 0.22f;
        internal const float HeaveTop = 0.25f;

        internal const float SeamFloor = 0.035f;
        internal const float SeamCeiling = 0.12f;

        // The speed that brings an anchor of the clip to footing exactly as the cast reaches
        // firing, from wherever the pose is held: (anchor - from) / fireSeconds.
        internal static float SpeedFor(
            float anchor,
            float from,
            float fireSeconds)
        {
            return Mathf.Max(
                0.05f,
                (anchor - from) /
                Mathf.Max(0.01f, fireSeconds));
        }

        // Returns whether the clip is held; when it is not, the cast's own animation serves
        // instead.
        internal static bool Loop(
            CharacterBody body,
            string clip,
            float fromSeconds,
            float speed,
            float upperBlendSeconds)
        {
            SukunaMixamoAnimationDriver driver = Driver(body);
            bool held =
                driver &&
                driver.LoopClip(
                    clip,
                    fromSeconds,
                    speed,
                    upperBlendSeconds);
            Report(driver, clip, held);
            return held;
        }

        internal static void Release(CharacterBody body)
        {
            SukunaMixamoAnimationDriver driver = Driver(body);
            if (driver) driver.ReleaseClip();
        }

        /// <summary>
        /// The driver is searched for under the model including inactive children; no body, no
        /// locator or no model yields null.
        /// </summary>
        static SukunaMixamoAnimationDriver Driver(
            CharacterBody body)
        {
            Transform model = body && body.modelLocator
                ? body.modelLocator.modelTransform
                : null;
            return model
                ? model.GetComponentInChildren<
                    SukunaMixamoAnimationDriver>(true)
                : null;
        }

        // Once per clip, and in the log: a clip that quietly fails to hold leaves him standing
        // under a cast.
        static readonly HashSet<string> reported =
            new HashSet<string>();

        static void Report(
            SukunaMixamoAnimationDriver driver,
            string clip,
            bool taken)
        {
            // A null clip name is recorded as the empty key, so it too is reported only once.
            if (taken || !reported.Add(clip ?? string.Empty)) return;
            Plugin.Log.LogInfo(
                "[DagonClipWork] clip '" + clip + "' not held " +
                (driver
                    ? "(not in his library)"
                    : "(no animation driver on the model)") +
                ": he casts from his locomotion pose.");
        }
    }
}
