// Stand-in for the game's model, overlay and camera-rig types: they keep what is set on them; nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        // The game's brittle overlay, which other overlays copy; set it to null to play it unloaded.
        public static Material brittleMaterial = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap"))
        {
            name = "matBrittle"
        };

        // Made on first use, so a clone of a prefab never shares its prefab's list.
        private List<TemporaryOverlayInstance> overlays;

        public List<TemporaryOverlayInstance> temporaryOverlays =>
            overlays ?? (overlays = new List<TemporaryOverlayInstance>());
    }

    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject) =>
            new TemporaryOverlayInstance(gameObject);
    }

    // The game ticks overlays' durations and alpha curves; here an overlay stays until Destroy.
    public class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public Material originalMaterial;
        public Material materialInstance;
        public bool animateShaderAlpha;
        public float duration;
        public bool destroyComponentOnEnd;
        public bool destroyObjectOnEnd;
        public CharacterModel assignedCharacterModel;

        public TemporaryOverlayInstance(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }

        public void AddToCharacterModel(CharacterModel characterModel)
        {
            if (!materialInstance && originalMaterial)
                materialInstance = new Material(originalMaterial);
            assignedCharacterModel = characterModel;
            if (characterModel && !characterModel.temporaryOverlays.Contains(this))
                characterModel.temporaryOverlays.Add(this);
        }

        public void Destroy()
        {
            if (assignedCharacterModel)
                assignedCharacterModel.temporaryOverlays.Remove(this);
            assignedCharacterModel = null;
            if (materialInstance)
                UnityEngine.Object.Destroy(materialInstance);
            materialInstance = null;
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();

        // Empty unless a test or the example places a rig.
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList =
            new ReadOnlyCollection<CameraRigController>(instancesList);

        public Camera sceneCam;

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }
    }
}
