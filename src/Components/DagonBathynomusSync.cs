/*
 * Builds and sends DagonBathynomusMessage, after Initialize has registered the type with R2API. A
 * recall travels from a client to the server, while ride and burst travel from the server to
 * clients. Each sender first turns its bodies into network ids and sends nothing when one is
 * missing.
 */
using GojoSatoruMod.Dagon.Content;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    internal static class DagonBathynomusSync
    {
        internal static void Initialize()
        {
            NetworkingAPI.RegisterMessageType<DagonBathynomusMessage>();
        }

        /// <summary>
        /// The key component has already run RecallFor locally, so on a host there is nothing left
        /// to forward.
        /// </summary>
        internal static void AnnounceRecall(GameObject body, byte throwId)
        {
            // The server has already recalled it itself.
            if (NetworkServer.active)
            {
                return;
            }
            // A body without a NetworkIdentity comes back Invalid, so its recall never leaves this
            // client.
            NetworkInstanceId id = IdOf(body);
            if (Missing(id))
            {
                return;
            }
            new DagonBathynomusMessage(DagonBathynomusKind.Recall, id, throwId,
                NetworkInstanceId.Invalid, Vector3.zero, 0).Send(NetworkDestination.Server);
        }

        internal static void AnnounceRide(GameObject body, byte throwId, CharacterBody victim, byte fed)
        {
            NetworkInstanceId owner = IdOf(body);
            // A null victim, or one without a network identity, counts as missing, and the ride is
            // not announced.
            NetworkInstanceId struck = victim && victim.networkIdentity ? victim.networkIdentity.netId : NetworkInstanceId.Invalid;
            if (Missing(owner) || Missing(struck))
            {
                return;
            }
            new DagonBathynomusMessage(DagonBathynomusKind.Ride, owner, throwId, struck,
                Vector3.zero, fed).Send(NetworkDestination.Clients);
        }

        internal static void AnnounceBurst(GameObject body, byte throwId, Vector3 at, byte fed)
        {
            NetworkInstanceId owner = IdOf(body);
            if (Missing(owner))
            {
                return;
            }
            // The burst point travels in the position field, and the victim slot is left Invalid.
            new DagonBathynomusMessage(DagonBathynomusKind.ApexBurst, owner, throwId,
                NetworkInstanceId.Invalid, at, fed).Send(NetworkDestination.Clients);
        }

        private static NetworkInstanceId IdOf(GameObject body)
        {
            if (!body)
            {
                return NetworkInstanceId.Invalid;
            }
            NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
            return identity ? identity.netId : NetworkInstanceId.Invalid;
        }

        /// <summary>
        /// Shared with the message receiver, so senders and receiver treat an absent id the same
        /// way.
        /// </summary>
        internal static bool Missing(NetworkInstanceId id)
        {
            // Both Invalid and 0 mean no one.
            return id == NetworkInstanceId.Invalid || id.IsEmpty();
        }
    }
}
