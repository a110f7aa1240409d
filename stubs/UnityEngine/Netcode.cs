// Stand-in for the engine's networking package (Netcode), its UTP transport and its network
// simulator. One process and no network at all: a host is the server and its own only client (id 0),
// so an RPC method simply runs where it is called; StartHost spawns the player prefab for client 0.
// A server has no local client. A client never reaches a host: after ConnectTimeout seconds of game
// time the transport reports the failed connection (OnClientDisconnectCallback with the local id,
// then Shutdown). No socket is ever opened.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum SendTo { Server, ClientsAndHost, SpecifiedInParams }

    /// <summary>Marks an RPC. Nothing intercepts the call: the method runs where it is called.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public SendTo Target { get; }
        public RpcAttribute(SendTo target) { Target = target; }
    }

    public enum RpcTargetUse { Temp, Persistent }

    /// <summary>Who a SpecifiedInParams RPC is for. Kept, not used: the method runs here either way.</summary>
    public class BaseRpcTarget
    {
        internal readonly ulong ClientId;
        internal BaseRpcTarget(ulong clientId) { ClientId = clientId; }
    }

    public static class RpcTarget
    {
        public static BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new BaseRpcTarget(clientId);
    }

    public struct RpcReceiveParams
    {
        /// <summary>The caller; the default, 0, is the host's own client, the only caller there is.</summary>
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;

        // The RPC runs here, so the sender it reports is this process's own client.
        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams
        {
            Receive = new RpcReceiveParams { SenderClientId = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0 },
        };
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    /// <summary>A value with a change event; with one process every copy is the same copy.</summary>
    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// <summary>Called with the old and new value whenever Value changes.</summary>
        public OnValueChangedDelegate OnValueChanged;

        T m_Value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            m_Value = value;
        }

        public T Value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                T previous = m_Value;
                m_Value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public struct NetworkTime
    {
        /// <summary>Seconds since the session started.</summary>
        public double Time { get; }
        public NetworkTime(double time) { Time = time; }
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>Round trip in milliseconds.</summary>
        public abstract ulong GetCurrentRtt(ulong clientId);
    }

    public class NetworkConfig
    {
        /// <summary>Instantiated and spawned as the host's player (client 0) by StartHost.</summary>
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        /// <summary>How long (game seconds) a client tries before its transport gives up.</summary>
        public const float ConnectTimeout = 1f;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        /// <summary>Shutdown finishes at once, so this is never true.</summary>
        public bool ShutdownInProgress => false;
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public IReadOnlyList<ulong> ConnectedClientsIds => m_Connected;
        /// <summary>Time since StartHost/StartServer/StartClient; 0 while not listening.</summary>
        public NetworkTime ServerTime => new NetworkTime(IsListening ? (double)Time.time - m_StartedAt : 0);

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        readonly List<ulong> m_Connected = new List<ulong>();
        internal readonly List<NetworkObject> Spawned = new List<NetworkObject>();
        ulong m_NextObjectId = 1;
        double m_StartedAt;
        float m_GiveUpAt = -1f;

        void Awake() => Singleton = this;

        void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        internal ulong NextObjectId() => m_NextObjectId++;

        bool Begin(string what)
        {
            if (IsListening)
            {
                Debug.LogWarning($"[Netcode] {what} called while a session is running.");
                return false;
            }
            if (NetworkConfig.NetworkTransport == null) NetworkConfig.NetworkTransport = GetComponent<NetworkTransport>();
            if (NetworkConfig.NetworkTransport == null)
            {
                Debug.LogError("[Netcode] No transport on the NetworkManager.");
                return false;
            }
            DisconnectReason = "";
            m_StartedAt = (double)Time.time;
            LocalClientId = ServerClientId;
            IsListening = true;
            return true;
        }

        /// <summary>The server and its own client 0: spawns the player prefab owned by 0, then
        /// reports client 0 connected.</summary>
        public bool StartHost()
        {
            if (!Begin(nameof(StartHost))) return false;
            IsServer = IsHost = IsConnectedClient = true;
            m_Connected.Add(ServerClientId);
            if (NetworkConfig.PlayerPrefab != null)
            {
                var no = Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>();
                if (no != null) no.SpawnAsPlayerObject(ServerClientId);
                else Debug.LogError("[Netcode] The player prefab has no NetworkObject.");
            }
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>A server with no local client; nobody ever connects to it.</summary>
        public bool StartServer()
        {
            if (!Begin(nameof(StartServer))) return false;
            IsServer = true;
            return true;
        }

        /// <summary>Starts trying to connect. There is no network, so after ConnectTimeout the
        /// transport reports the failure: OnClientDisconnectCallback(LocalClientId), then Shutdown.</summary>
        public bool StartClient()
        {
            if (!Begin(nameof(StartClient))) return false;
            m_GiveUpAt = Time.time + ConnectTimeout;
            return true;
        }

        void Update()
        {
            if (m_GiveUpAt < 0 || Time.time < m_GiveUpAt) return;
            m_GiveUpAt = -1f;
            var t = GetComponent<Transports.UTP.UnityTransport>();
            string where = t != null ? $" {t.ConnectionData.Address}:{t.ConnectionData.Port}" : "";
            DisconnectReason = "Failed to connect to server" + where + ".";
            Debug.Log("[Netcode] " + DisconnectReason);
            OnClientDisconnectCallback?.Invoke(LocalClientId);
            if (IsListening) Shutdown();
        }

        /// <summary>Ends the session at once: despawns and destroys every spawned object (their
        /// OnNetworkDespawn runs while IsServer still holds), then clears the roles.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            for (int i = Spawned.Count - 1; i >= 0; i--)
                if (i < Spawned.Count) Spawned[i].Despawn(true);
            Spawned.Clear();
            m_Connected.Clear();
            m_GiveUpAt = -1f;
            IsServer = IsHost = IsConnectedClient = IsListening = false;
            LocalClientId = ServerClientId;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public ulong NetworkObjectId { get; private set; }

        /// <summary>Spawns the object owned by the server.</summary>
        public void Spawn(bool destroyWithScene = false) => DoSpawn(NetworkManager.ServerClientId);

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => DoSpawn(clientId);

        void DoSpawn(ulong owner)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer)
                throw new InvalidOperationException("Only a running server can spawn network objects.");
            if (IsSpawned) return;
            OwnerClientId = owner;
            NetworkObjectId = nm.NextObjectId();
            IsSpawned = true;
            nm.Spawned.Add(this);
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) b.OnNetworkSpawn();
        }

        /// <summary>Runs OnNetworkDespawn on the object's behaviours, then destroys it unless told not to.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) b.OnNetworkDespawn();
            IsSpawned = false;
            NetworkManager.Singleton?.Spawned.Remove(this);
            if (destroy) Destroy(gameObject);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The nearest NetworkObject on this object or above it.</summary>
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public bool IsSpawned => NetworkObject is var o && o != null && o.IsSpawned;
        public ulong OwnerClientId => NetworkObject is var o && o != null ? o.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsServer => NetworkManager is var nm && nm != null && nm.IsServer;
        public bool IsOwner => IsSpawned && NetworkManager is var nm && nm != null && OwnerClientId == nm.LocalClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>Holds the address it is given; it never opens a socket.</summary>
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }

        /// <summary>Nothing travels, so there is no round trip: 0 ms.</summary>
        public override ulong GetCurrentRtt(ulong clientId) => 0;
    }
}

namespace Unity.Multiplayer.Tools.NetworkSimulator.Runtime
{
    /// <summary>A named set of link conditions; stored, not applied (nothing travels).</summary>
    public class NetworkSimulatorPreset
    {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public int PacketDelayMs { get; private set; }
        public int PacketJitterMs { get; private set; }
        public int PacketLossInterval { get; private set; }
        public double PacketLossPercent { get; private set; }

        public static NetworkSimulatorPreset Create(string name, string description = "", int packetDelayMs = 0,
            int packetJitterMs = 0, int packetLossInterval = 0, double packetLossPercent = 0) => new NetworkSimulatorPreset
        {
            Name = name, Description = description, PacketDelayMs = packetDelayMs, PacketJitterMs = packetJitterMs,
            PacketLossInterval = packetLossInterval, PacketLossPercent = packetLossPercent,
        };
    }

    public class NetworkSimulator : MonoBehaviour
    {
        public NetworkSimulatorPreset CurrentPreset { get; private set; }
        public void ChangeConnectionPreset(NetworkSimulatorPreset preset) => CurrentPreset = preset;
    }
}
