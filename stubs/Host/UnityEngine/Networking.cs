// Stand-in for the engine's networking layer: this machine is the host (NetworkServer.active is
// true unless a test plays a client), every identity gets a fresh netId when it wakes, and
// NetworkWriter/NetworkReader really write and read bytes.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>Settable so a test can play a client peer.</summary>
        public static bool active { get; set; } = true;
    }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }

        public uint Value { get; }
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool IsEmpty() => Value == 0;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static uint last;
        private static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        private NetworkInstanceId id;

        public NetworkInstanceId netId => id;

        /// <summary>Stand-in only: whether this peer has authority over the object (the local player's body).</summary>
        public bool hasAuthority;

        private void Awake()
        {
            id = new NetworkInstanceId(++last);
            spawned[id.Value] = this;
        }

        private void OnDestroy() => spawned.Remove(id.Value);

        /// <summary>The live object with that id, as the server's and the client's scenes look it up.</summary>
        public static GameObject Find(NetworkInstanceId netId) =>
            spawned.TryGetValue(netId.Value, out NetworkIdentity identity) && identity ? identity.gameObject : null;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter() { writer = new BinaryWriter(stream); }

        public void Write(byte value) => writer.Write(value);
        public void Write(ushort value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(string value) => writer.Write(value ?? string.Empty);
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);

        public void Write(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }

        public byte ReadByte() => reader.ReadByte();
        public ushort ReadUInt16() => reader.ReadUInt16();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public string ReadString() => reader.ReadString();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
