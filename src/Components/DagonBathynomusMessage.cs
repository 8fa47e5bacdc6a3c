/*
 * Carries a Bathynomus event between server and clients as the Recall, Ride or ApexBurst kind,
 * with the fields each needs; the remaining fields go zeroed or Invalid. Serialize and Deserialize
 * walk the same six fields in the same order. OnReceived then splits by kind: a recall is acted on
 * only where the server is active, and the display kinds only where it is not, each resolving the
 * owner's network id back to its body first.
 */
using GojoSatoruMod.Dagon.Content;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    /// <summary>
    /// Recall is an order for the server; the rest keep clients
    /// showing the fight it belongs to.
    /// </summary>
    public sealed class DagonBathynomusMessage : INetMessage
    {
        /// <summary>
        /// Kept as the raw byte of DagonBathynomusKind so it travels as one byte; OnReceived
        /// compares against the same casts.
        /// </summary>
        private byte kind;
        private NetworkInstanceId owner;
        private byte throwId;
        private NetworkInstanceId victim;
        private Vector3 at;
        private byte fed;

        /// <summary>
        /// The receiving side needs an empty message to build before Deserialize fills it.
        /// </summary>
        public DagonBathynomusMessage()
        {
        }

        internal DagonBathynomusMessage(DagonBathynomusKind kind, NetworkInstanceId owner, byte throwId,
            NetworkInstanceId victim, Vector3 at, byte fed)
        {
            this.kind = (byte)kind;
            this.owner = owner;
            this.throwId = throwId;
            this.victim = victim;
            this.at = at;
            this.fed = fed;
        }

        /// <summary>
        /// Field order here must match Deserialize exactly; swapping any two writes shifts every
        /// later read.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(kind);
            writer.Write(owner);
            writer.Write(throwId);
            writer.Write(victim);
            writer.Write(at);
            writer.Write(fed);
        }

        public void Deserialize(NetworkReader reader)
        {
            kind = reader.ReadByte();
            owner = reader.ReadNetworkId();
            throwId = reader.ReadByte();
            victim = reader.ReadNetworkId();
            at = reader.ReadVector3();
            fed = reader.ReadByte();
        }

        public void OnReceived()
        {
            if (kind == (byte)DagonBathynomusKind.Recall)
            {
                // A recall that lands on a client has no effect there.
                if (!NetworkServer.active)
                {
                    return;
                }
                // If the owner's body no longer exists on the server, the recall is dropped
                // silently.
                GameObject body = Util.FindNetworkObject(owner);
                if (body)
                {
                    DagonBathynomusController.RecallFor(body, throwId);
                }
                return;
            }
            // Display kinds are drawn on clients; the server drew its own.
            if (NetworkServer.active)
            {
                return;
            }
            GameObject puppet = Util.FindNetworkObject(owner);
            if (!puppet)
            {
                return;
            }
            if (kind == (byte)DagonBathynomusKind.Ride)
            {
                // Missing screens out Invalid and zero ids before the lookup; a victim the client
                // cannot find skips the ride entirely.
                GameObject struck = DagonBathynomusSync.Missing(victim) ? null : Util.FindNetworkObject(victim);
                CharacterBody struckBody = struck ? struck.GetComponent<CharacterBody>() : null;
                if (struckBody)
                {
                    DagonBathynomusController.AdoptRideFor(puppet, throwId, struckBody, fed);
                }
                return;
            }
            if (kind == (byte)DagonBathynomusKind.ApexBurst)
            {
                // Only ApexBurst reads the position; a kind matching none of these branches does
                // nothing.
                DagonBathynomusController.BurstFor(puppet, throwId, at, fed);
            }
        }
    }
}
