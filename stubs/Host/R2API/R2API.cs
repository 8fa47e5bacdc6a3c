// Stand-in for the modding API: the language table, the network compatibility attribute and the
// network message layer (a message is written to bytes and a freshly read copy reaches OnReceived
// on this host, which is server and local client alike).
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.Set(key, value);
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        NoNeedForSync,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        DifferentModVersionsAreOk,
        EveryoneNeedSameModVersion
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }

        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2
    }

    public static class NetworkingAPI
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();

        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => registered.Add(typeof(TMessage));

        internal static bool IsRegistered(Type type) => registered.Contains(type);
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        /// <summary>Messages sent, for checks.</summary>
        public static readonly List<INetMessage> Sent = new List<INetMessage>();

        /// <summary>
        /// The destination is ignored in this stub, and the copy is delivered at once on this host.
        /// R2API instead routes the message over the network to the server or the clients the
        /// destination names.
        /// </summary>
        public static void Send(this INetMessage message, R2API.Networking.NetworkDestination destination)
        {
            if (!R2API.Networking.NetworkingAPI.IsRegistered(message.GetType()))
            {
                UnityEngine.Debug.LogError("network: no handler registered for " + message.GetType().Name);
                return;
            }
            Sent.Add(message);
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var copy = (INetMessage)Activator.CreateInstance(message.GetType());
            copy.Deserialize(new NetworkReader(writer.ToArray()));
            copy.OnReceived();
        }
    }
}
