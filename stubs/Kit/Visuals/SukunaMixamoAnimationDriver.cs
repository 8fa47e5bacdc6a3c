// Stand-in for the kit's clip player on a model: it knows its clip library and which clip it holds; no pose is computed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public sealed class SukunaMixamoAnimationDriver : MonoBehaviour
    {
        // Serialized, so the body's clone keeps the library its prefab was given.
        [SerializeField] private string[] library = new string[0];

        public string HeldClip { get; private set; }
        public float HeldFromSeconds { get; private set; }
        public float HeldSpeed { get; private set; }

        /// <summary>Replaces the clip names this driver can play (the model's animation file lists them).</summary>
        public void SetLibrary(IEnumerable<string> clips)
        {
            library = clips == null ? new string[0] : clips.Where(clip => clip != null).Distinct().ToArray();
        }

        /// <summary>Holds <paramref name="clip"/> and returns true only when it is in the library.</summary>
        public bool LoopClip(string clip, float fromSeconds, float speed, float upperBlendSeconds)
        {
            if (clip == null || Array.IndexOf(library, clip) < 0) return false;
            HeldClip = clip;
            HeldFromSeconds = fromSeconds;
            HeldSpeed = speed;
            return true;
        }

        public void ReleaseClip()
        {
            HeldClip = null;
        }
    }
}
