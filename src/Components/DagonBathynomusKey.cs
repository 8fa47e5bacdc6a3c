using GojoSatoruMod.Dagon.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Components
{
    /// <summary>
    /// Recall rides the Special key: a fresh press while the pair is out
    /// and Special has no stock left crushes early.
    ///
    /// Special's recharge is held for as long as the pair is out, so the
    /// key stays free for the recall until that throw resolves.
    ///
    /// Only the player's own body, where it has authority, watches its
    /// key; a client sends the recall on to the server.
    /// </summary>
    internal sealed class DagonBathynomusKey : MonoBehaviour
    {
        /// <summary>
        /// Wraps from 255 back to 1, so an id only tells throws apart until 256 more have been
        /// made; it is shared by every body.
        /// </summary>
        private static byte nextThrowId;

        private CharacterBody body;
        private bool wasHeld;
        private bool thrownUnresolved;
        private byte thrownId;

        /// <summary>
        /// True from a throw until the controller resolves that same throw id for this body.
        /// </summary>
        internal bool PairOut => thrownUnresolved;

        internal static byte NextThrowId()
        {
            nextThrowId++;
            return nextThrowId;
        }

        internal static void NoteThrow(GameObject owner, byte throwId)
        {
            // A destroyed or absent owner leaves nothing to record.
            if (!owner)
            {
                return;
            }
            DagonBathynomusKey link = owner.GetComponent<DagonBathynomusKey>();
            // Only bodies carrying this component track throws; on any other owner the note is
            // dropped.
            if (link)
            {
                link.thrownUnresolved = true;
                link.thrownId = throwId;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            // Subscribed only while enabled, so a disabled key misses resolutions and keeps its
            // throw marked out.
            DagonBathynomusController.Resolved += OnResolved;
        }

        private void OnDisable()
        {
            DagonBathynomusController.Resolved -= OnResolved;
        }

        private void OnResolved(GameObject owner, byte throwId)
        {
            // Both the id and the owner must match, so an older throw's late resolve cannot clear
            // a newer one.
            if (thrownUnresolved && throwId == thrownId && owner == gameObject)
            {
                thrownUnresolved = false;
            }
        }

        private void FixedUpdate()
        {
            if (!body || !Util.HasEffectiveAuthority(gameObject))
            {
                // Resetting here means a key held when authority returns counts as a fresh press.
                wasHeld = false;
                return;
            }
            GenericSkill special = body.skillLocator ? body.skillLocator.special : null;
            if (thrownUnresolved && special)
            {
                // Holding the stopwatch at zero keeps Special from recharging while the throw is
                // out.
                special.rechargeStopwatch = 0f;
            }
            bool held = body.inputBank && body.inputBank.skill4.down;
            // Only the rising edge counts, so holding the key recalls once, not every tick.
            bool pressed = held && !wasHeld;
            wasHeld = held;
            if (!pressed || !thrownUnresolved || !body.isPlayerControlled)
            {
                return;
            }
            // While Special still holds stock, the press is a cast of its
            // own and recalls nothing.
            if (special && special.stock > 0)
            {
                return;
            }
            // Recalled locally first, then announced; on the server the announce is dropped
            // because this call already did the work.
            DagonBathynomusController.RecallFor(gameObject, thrownId);
            DagonBathynomusSync.AnnounceRecall(gameObject, thrownId);
        }
    }
}
