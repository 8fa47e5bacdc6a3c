using System.Linq;
using BepInEx.Logging;
using EntityStates;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.States;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace Dagon.Tests
{
    // Dagon sends; a second Dagon at his spot, without authority, is the other peer's copy.
    // A failed test leaves the client flag to the next stage, opened as the server.
    public class WireTests
    {
        [Fact]
        public void SwarmState_FromTheWire_ThrowsTheSendersOrderAlongHisAim()
        {
            CharacterBody dagon = Game.Start(), peer = Peer();
            DagonShoal copy = peer.GetComponent<DagonShoal>();
            // A first volley into a wall leaves the sender six fish; the copy keeps twelve.
            Stage.Wall("wall", new Vector3(-6f, 5f, 0f), new Vector3(1f, 10f, 40f));
            Game.Aim(dagon, new Vector3(-6f, 1f, 0f));
            Cast(dagon, "primary");
            Engine.Step(0.7f);
            Game.Aim(dagon, new Vector3(30f, 1f, 0f));
            NetworkServer.active = false;
            Play(peer, new DagonSwarmState(), Cast(dagon, "primary"));
            Engine.Step(0.3f);
            // A re-plan would throw the copy's first six and keep six; a re-aim, along +z.
            Assert.Equal(0, copy.Count);
            var fish = Object.FindObjectsOfType<DagonFishController>();
            Assert.Equal(12, fish.Length);
            Assert.All(fish, f => Assert.True(f.transform.position.x > 2f * Mathf.Abs(f.transform.position.z)));
            Engine.Step(0.4f);
            // Both volleys gone, the next cast is the grown fish alone.
            Play(peer, new DagonSwarmState(), Cast(dagon, "primary"));
            Engine.Step(0.2f);
            Assert.False(copy.BigReady);
            NetworkServer.active = true;
        }

        [Fact]
        public void Messages_RideMovesAClientsPair_RecallCrushesOnlyOnTheServer()
        {
            var (dagon, peer, a, b, cast) = Special();
            var own = Pairs().Single();
            NetworkServer.active = false;
            Play(peer, new DagonBathynomusState(), cast);
            Engine.Step(0.3f);
            var copy = Pairs().Single(p => p != own);
            Assert.Equal(a.corePosition, copy.transform.position);
            Send(DagonBathynomusKind.Ride, peer, b, 3);
            // A client leaves a recall to the server.
            Send(DagonBathynomusKind.Recall, dagon, null, 0);
            Engine.Frame();
            Assert.Equal(b.corePosition, copy.transform.position);
            Assert.Contains(ManualLogSource.Written, l => l.EndsWith($"ride adopted id={ThrowId()} victim=b fed=3/20"));
            Assert.True(own);
            NetworkServer.active = true;
            Send(DagonBathynomusKind.Recall, dagon, null, 0);
            Engine.Frame();
            Assert.Contains(ManualLogSource.Written, l => l.Contains($"bathynomus: crush id={ThrowId()} "));
            Assert.False(own);
        }

        [Theory]
        [InlineData(1f, true)]
        [InlineData(2.5f, false)]
        public void Ride_BeforeTheChannel_IsAdoptedWhenItStartsWithinTwoSeconds(float early, bool adopted)
        {
            var (_, peer, a, b, cast) = Special();
            var own = Pairs().Single();
            NetworkServer.active = false;
            Send(DagonBathynomusKind.Ride, peer, b, 2);
            // The copy's throw leaves 0.26 s after it starts.
            Engine.Step(early - 0.26f);
            Play(peer, new DagonBathynomusState(), cast);
            Engine.Step(0.3f);
            Assert.Equal(adopted ? b.corePosition : a.corePosition, Pairs().Single(p => p != own).transform.position);
            NetworkServer.active = true;
        }

        // Dagon's pair rises on a; b stands beyond its crush.
        private static (CharacterBody, CharacterBody, CharacterBody, CharacterBody, byte[]) Special()
        {
            CharacterBody dagon = Game.Start(), peer = Peer(), a = Game.Enemy("a", 0f, 10f, 1e5f), b = Game.Enemy("b", 0f, 25f, 1e5f);
            Game.Aim(dagon, a.corePosition);
            byte[] cast = Cast(dagon, "special");
            Engine.Step(0.3f);
            return (dagon, peer, a, b, cast);
        }

        private static CharacterBody Peer()
        {
            CharacterBody peer = Stage.SpawnPlayer(JujutsuCharacters.Find("Dagon").Survivor, Vector3.zero, Vector3.forward);
            peer.GetComponent<NetworkIdentity>().hasAuthority = false;
            return peer;
        }

        // The state the press entered, as the game sends it; the skills share one machine.
        private static byte[] Cast(CharacterBody body, string button)
        {
            Game.Press(body, button);
            Engine.Frame();
            var writer = new NetworkWriter();
            body.skillLocator.primary.stateMachine.state.OnSerialize(writer);
            return writer.ToArray();
        }

        private static void Play(CharacterBody peer, EntityState state, byte[] bytes)
        {
            state.OnDeserialize(new NetworkReader(bytes));
            peer.skillLocator.primary.stateMachine.SetState(state);
        }

        private static void Send(DagonBathynomusKind kind, CharacterBody owner, CharacterBody victim, byte fed) =>
            new DagonBathynomusMessage(kind, owner.networkIdentity.netId, ThrowId(),
                    victim ? victim.networkIdentity.netId : NetworkInstanceId.Invalid, Vector3.zero, fed)
                .Send(kind == DagonBathynomusKind.Recall ? NetworkDestination.Server : NetworkDestination.Clients);

        // Dagon's throw, as the server logged it.
        private static byte ThrowId() =>
            byte.Parse(ManualLogSource.Written.Last(l => l.Contains("erupt id=")).Split("erupt id=")[1].Split(' ')[0]);

        private static DagonBathynomusController[] Pairs() => Object.FindObjectsOfType<DagonBathynomusController>();
    }
}
