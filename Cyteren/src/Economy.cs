/*
 * Runs one shared town on the host and mirrors it to every peer as a plain-text snapshot. Server
 * RPCs from clients (join, pick a trade, work, give, chest, requests, orders, dock, peddler) first
 * check that the sender has a player and is close enough, then act on the host-only World, and
 * each marks the state dirty. On the server, Update moves the paused-adjusted clock, regrows node
 * charges, starts new days, finishes jobs, saves and writes telemetry, then sends Snapshot through
 * StateRpc at most every 0.1 s. Each peer parses that text into its public view collections.
 * Client ids and player-id strings are mapped both ways, so a player who leaves can come back
 * under the same key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Cyteren.Core;
using Unity.Netcode;
using UnityEngine;

namespace Cyteren
{
    /// <summary>
    /// The town's economy. The host holds the world and checks every ask
    /// from the clients against it. It then sends everyone the same
    /// plain-text snapshot, so no player's screen disagrees with anyone else's.
    /// </summary>
    public class Economy : NetworkBehaviour
    {
        /// <summary>How close you have to be to work something or give to someone.</summary>
        public const float GiveReach = 4.5f;

        //Where the saved town is read from and where it is written to.
        public static string LoadPath;
        /// <summary>
        /// SaveNow does nothing while this is null or empty. It writes to this path plus ".tmp"
        /// first.
        /// </summary>
        public static string SavePath;

        //Test knobs: scale every work time and every dock part count.
        public static float WorkScale = 1f;
        /// <summary>
        /// Scaled counts are rounded and kept at least 1. For example, a need of 4 at 0.1 gives
        /// 0.4, which rounds to 0 and is then raised to 1.
        /// </summary>
        public static float DockScale = 1f;
        /// <summary>A day length that replaces the recipes' own when it is above zero.</summary>
        public static float DayLengthOverride = -1f;

        /// <summary>Events forced at dawn, in order: day 2, 3, 4...</summary>
        public static string[] ForcedEvents;

        /// <summary>"kind:count,kind:count", granted once to every player.</summary>
        public static string DemoPockets;

        /// <summary>How often the loop saves, in case the game is never closed properly.</summary>
        public const float AutoSaveEvery = 120f;

        /// <summary>Whether this is a dedicated server, where the town waits while nobody is in it.</summary>
        public static bool Dedicated;

        /// <summary>Client ids from here up stand for players who are away.</summary>
        public const ulong AwayBase = 1000000UL;

        /// <summary>Which player id each client id plays, and back.</summary>
        private readonly Dictionary<ulong, string> m_PidOf = new();
        /// <summary>
        /// Both maps change together. Bind writes both, OnDisconnected removes both, and JoinRpc
        /// drops the old reverse entry when a client switches to another key. Ordinal comparison
        /// keeps key matching exact.
        /// </summary>
        private readonly Dictionary<string, ulong> m_ClientOf = new(StringComparer.Ordinal);

        /// <summary>
        /// Set in OnNetworkSpawn on every peer. OnNetworkDespawn clears it only if it still points
        /// at this object.
        /// </summary>
        public static Economy Instance { get; private set; }
        /// <summary>
        /// Cached by LoadData. Once it is set, WorkScale and DockScale are never applied again, so
        /// both must be set before the first LoadData call.
        /// </summary>
        public static GameData Data { get; private set; }

        /// <summary>
        /// These mirrors are written only by StateRpc from the G line. On the host they show the
        /// last snapshot it received, not m_World directly.
        /// </summary>
        public int Day { get; private set; }
        public string EventName { get; private set; } = "";
        public string EventText { get; private set; } = "";
        /// <summary>
        /// The host's m_DayStart, measured on the paused-adjusted clock that Now gives, so a peer
        /// can compare it with its own Now.
        /// </summary>
        public double DayStartedAt { get; private set; }
        /// <summary>
        /// Stays -1 while the dock is unfinished. ProjectComplete tests for a value of zero or
        /// more.
        /// </summary>
        public double ProjectCompletedAt { get; private set; } = -1;
        /// <summary>The effect of today's event, as the host sent it.</summary>
        public string EventEffect { get; private set; } = "";

        public bool LargeGroup { get; private set; }
        public int RequestsPosted { get; private set; }
        public int RequestsFilled { get; private set; }
        public int OrdersCompleted { get; private set; }
        /// <summary>Whether the lost cat has been found today, somewhere, by anyone.</summary>
        public bool CatFound { get; private set; }
        /// <summary>
        /// Counts every StateRpc applied on this peer.
        /// </summary>
        public int SnapshotsReceived { get; private set; }

        /// <summary>This client's own settler, or null.</summary>
        public SettlerView Me =>
            NetworkManager != null && Settlers.TryGetValue(NetworkManager.LocalClientId, out var me) ? me : null;

        /// <summary>The server clock minus the time the town spent waiting.</summary>
        public double Now => NetworkManager.ServerTime.Time - m_PausedFor.Value;

        public bool ProjectComplete => ProjectCompletedAt >= 0;

        /// <summary>
        /// The override wins only when it is strictly positive, so the default -1, or 0, falls back
        /// to the recipe value. Reading this calls LoadData, which loads the recipes the first
        /// time.
        /// </summary>
        public static float DayLength => DayLengthOverride > 0f ? DayLengthOverride : (float)LoadData().DayLengthSeconds;

        /// <summary>
        /// Host-side tallies. Refuse increments Rejected, and Update increments Completed for each
        /// finished job.
        /// </summary>
        public int Rejected { get; private set; }
        public int Completed { get; private set; }
        /// <summary>
        /// Null on clients. On the host it stays null until a save loads or the first trade is
        /// picked.
        /// </summary>
        public World HostWorld => m_World;
        /// <summary>
        /// Null unless Telemetry.Enabled was true at spawn, which is why every use goes through ?.
        /// </summary>
        public Telemetry Tel { get; private set; }

        /// <summary>How long the town has waited with nobody in it.</summary>
        private readonly NetworkVariable<double> m_PausedFor = new(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// Set when a dedicated server empties. m_FrozenAt holds the Now value at that moment, and
        /// Update grows m_PausedFor from it while nobody is there.
        /// </summary>
        private bool m_Frozen;
        private double m_FrozenAt;

        /// <summary>
        /// The authoritative town, on the host only.
        /// </summary>
        private World m_World;
        /// <summary>
        /// Charges left per interactable, by position in Interactable.All as it was at spawn.
        /// m_RegrowAt holds the Now time when an emptied node refills.
        /// </summary>
        private int[] m_Left;
        private double[] m_RegrowAt;
        /// <summary>
        /// The Now value at which the current day began. A new day starts once Now minus this
        /// reaches DayLength.
        /// </summary>
        private double m_DayStart;
        /// <summary>
        /// The last Now that Update saw. SaveNow uses it when the NetworkManager is no longer
        /// listening.
        /// </summary>
        private double m_LastNow;
        /// <summary>
        /// Set by every change and cleared when Update sends a snapshot.
        /// </summary>
        private bool m_Dirty;
        /// <summary>
        /// A Time.time deadline. Every successful save pushes it forward.
        /// </summary>
        private float m_NextAutoSave;
        /// <summary>
        /// Maps a client id to the interactable its current job was started at. StopWork uses it to
        /// refund charges, Update uses it for the distance check, and the snapshot's P line reports
        /// it.
        /// </summary>
        private readonly Dictionary<ulong, int> m_WorkingAt = new();

        /// <summary>The recipes, read once and scaled for tests.</summary>
        public static GameData LoadData()
        {
            // Returns the cached copy, so the scaling below runs at most once per process.
            if (Data != null) return Data;
            var data = GameData.FromJson(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "recipes.json")));
            // Mathf.Approximately keeps a scale of 1 from touching the data. For example, at 0.5 a
            // 10 s recipe becomes 5 s.
            if (!Mathf.Approximately(WorkScale, 1f))
            {
                data.GatherSeconds *= WorkScale;
                data.RefineSeconds *= WorkScale;
                foreach (var recipe in data.Recipes.Values)
                    recipe.Seconds *= WorkScale;
                Debug.Log($"[SB] Work times scaled x{WorkScale} (test).");
            }
            // Scales the small and large part lists of every dock stage.
            if (!Mathf.Approximately(DockScale, 1f))
            {
                foreach (var stage in data.Stages)
                {
                    ScaleCounts(stage.Small);
                    ScaleCounts(stage.Large);
                }
                Debug.Log($"[SB] Dock part counts scaled x{DockScale} (test).");
            }
            Data = data;
            return data;
        }

        /// <summary>
        /// Writes each scaled entry back into the same slot, so the list order is kept. For
        /// example, 7 parts at 0.3 is 2.1, which rounds to 2.
        /// </summary>
        private static void ScaleCounts(List<ItemCount> list)
        {
            for (int i = 0; i < list.Count; i++)
                list[i] = new ItemCount(list[i].Item, Mathf.Max(1, Mathf.RoundToInt(list[i].Count * DockScale)));
        }

        /// <summary>
        /// Ids from AwayBase up are the ones ClientOf gives to players with no connected client, so
        /// they map to the fixed "?away" rather than being bound. Any other unknown client is bound
        /// on first sight to the default key "c" plus its id; client 3 becomes "c3".
        /// </summary>
        private string Pid(ulong clientId)
        {
            if (clientId >= AwayBase) return "?away";
            if (!m_PidOf.TryGetValue(clientId, out var pid))
                Bind(clientId, pid = "c" + clientId);
            return pid;
        }

        /// <summary>
        /// Used wherever a client id takes a player id, so that ClientOf can resolve the player id
        /// back to the same client.
        /// </summary>
        private void Bind(ulong clientId, string pid)
        {
            m_PidOf[clientId] = pid;
            m_ClientOf[pid] = clientId;
        }

        /// <summary>The client playing this player, or an away id past <see cref="AwayBase"/>.</summary>
        private ulong ClientOf(string pid)
        {
            // A connected player resolves through the reverse map. Otherwise the player's position
            // in World.Players is added to AwayBase, so the third player listed gets 1000002. A
            // pid that is not in the world gets AwayBase + 999.
            if (m_ClientOf.TryGetValue(pid, out var id)) return id;
            var players = m_World.Players;
            for (int i = 0; i < players.Count; i++)
                if (players[i].Id == pid) return AwayBase + (ulong)i;
            return AwayBase + 999;
        }

        /// <summary>What can be done at an interactable, in the order the menu shows it.</summary>
        public static List<WorkOption> OptionsFor(Interactable it)
        {
            // The position of each option in this list is what WorkRpc's option byte selects.
            // TryWork rebuilds the list and indexes into it, so the order must come out the same
            // on client and host.
            var options = new List<WorkOption>();
            var data = LoadData();
            switch (it.Kind)
            {
                case InteractKind.Node:
                    options.Add(new WorkOption { Kind = OptionKind.Gather, Item = it.Item });
                    break;
                case InteractKind.Bench:
                    // A bench's Item names a trade. Its refine option, if the trade has one, comes
                    // first, followed by that trade's recipes in the order the recipe dictionary
                    // gives them.
                    if (data.Trades.TryGetValue(it.Item, out var trade))
                        options.Add(new WorkOption { Kind = OptionKind.Refine, Item = trade.Refine.In });
                    foreach (var recipe in data.Recipes.Values)
                        if (recipe.Trade == it.Item)
                            options.Add(new WorkOption { Kind = OptionKind.Craft, Item = recipe.Out });
                    break;
                case InteractKind.Cat:
                    options.Add(new WorkOption { Kind = OptionKind.Search, Item = "cat" });
                    break;
                // Open is listed here, but TryWork's switch has no case for it and refuses it.
                default:
                    options.Add(new WorkOption { Kind = OptionKind.Open });
                    break;
            }
            return options;
        }

        /// <summary>
        /// The first two steps run on every peer, because clients need Instance and the recipes for
        /// menus and views. Everything after the IsServer check is host-only.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            Instance = this;
            LoadData();
            if (!IsServer) return;

            var all = Interactable.All;
            // Sized from Interactable.All at this moment. Update and Snapshot walk m_Left by
            // position.
            m_Left = new int[all.Count];
            m_RegrowAt = new double[all.Count];
            for (int i = 0; i < all.Count; i++)
                m_Left[i] = all[i].Charges;

            // These handlers are removed again in OnNetworkDespawn.
            NetworkManager.OnClientConnectedCallback += OnConnected;
            NetworkManager.OnClientDisconnectCallback += OnDisconnected;
            // The save is loaded before telemetry starts, so Tel can record that an existing town
            // was continued.
            if (LoadPath != null) LoadSave(LoadPath);
            if (Telemetry.Enabled)
            {
                Tel = new Telemetry(LoadedFrom);
                if (m_World != null) Tel.Moment($"Continued the saved town on day {m_World.Day}");
                // The telemetry and autosave deadlines use Time.time, not the town clock, so they
                // keep running while a dedicated town is paused.
                m_NextTelWrite = UnityEngine.Time.time + TelemetryEvery;
                UnityEngine.Debug.Log($"[SB] Telemetry goes to {Tel.Dir}");
            }
            m_NextAutoSave = UnityEngine.Time.time + AutoSaveEvery;
            // Makes sure the first Update sends a snapshot.
            m_Dirty = true;
            Debug.Log($"[SB] Economy up: {all.Count} interactables, {Data.Recipes.Count} recipes, day {DayLength:0} s.");
        }

        /// <summary>
        /// Unsubscribes only on the server, where OnNetworkSpawn subscribed.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (IsServer && NetworkManager != null)
            {
                NetworkManager.OnClientConnectedCallback -= OnConnected;
                NetworkManager.OnClientDisconnectCallback -= OnDisconnected;
            }
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Only marks the state dirty. The player is bound later, by JoinRpc or by Pid's default
        /// key.
        /// </summary>
        private void OnConnected(ulong id) => m_Dirty = true;

        /// <summary>Where the town started from this session, or null.</summary>
        public string LoadedFrom { get; private set; }
        /// <summary>How many times progress was written down.</summary>
        public int Saves { get; private set; }

        /// <summary>
        /// Carries the town on from where it was left. A file that cannot be
        /// read is not used at all: the town just starts fresh and says so.
        /// </summary>
        private void LoadSave(string path)
        {
            try
            {
                // Anything other than a JSON object raises FormatException, which the catch below
                // handles like any other load failure.
                var root = MiniJson.Parse(File.ReadAllText(path)) as JsonObject
                    ?? throw new FormatException("not a save file");
                // The loaded world's timings are rebased on the current Now, not on the clock from
                // the saved session.
                double now = Now;
                m_World = World.Load(Data, root.ReqObj("world"), now);
                // For example, a save made 30 s into a day and loaded at Now 500 gives a day start
                // of 470, so the day continues from where it was left.
                m_DayStart = now - root.Num("dayElapsed");
                // Every saved player starts away. JoinRpc with a matching key brings that player
                // back.
                foreach (var p in m_World.Players)
                    m_World.SetAway(p.Id, true);
                LoadedFrom = path;
                // Builds an "item:delivered" summary of every dock stage for the log line.
                var stages = new System.Text.StringBuilder();
                foreach (var s in m_World.Stages)
                foreach (var need in s.Needs)
                    stages.Append(need.Item).Append(':').Append(s.Delivered.Get(need.Item)).Append(' ');
                Debug.Log($"[SB] LOADED day {m_World.Day} +{now - m_DayStart:0.0}s dock [{stages.ToString().Trim()}] posted {m_World.RequestsPosted} filled {m_World.RequestsFilled}");
                Debug.Log($"[SB] Loaded {path}: day {m_World.Day}, {m_World.Players.Count} settlers, dock " +
                          (m_World.ProjectComplete ? "finished" : "in progress") + ".");
            }
            catch (Exception e)
            {
                // Drops any partly built world, so the next PickTradeRpc starts a new one.
                // LoadedFrom stays null.
                m_World = null;
                Debug.LogError($"[SB] Couldn't load {path}: {e.Message}. Starting a new town.");
                Hud.Announce("Couldn't load the saved town, so this is a new one.");
            }
        }

        /// <summary>
        /// Writes the town down, through a temporary file so a failed write
        /// never leaves half a save behind.
        /// </summary>
        public bool SaveNow(string why)
        {
            // Only the host with a world and a SavePath writes.
            if (!IsServer || m_World == null || string.IsNullOrEmpty(SavePath)) return false;
            try
            {
                bool listening = NetworkManager != null && NetworkManager.IsListening;
                // Once the network has stopped listening, for example during quit, the last Now
                // that Update saw is used instead.
                double now = listening ? Now : m_LastNow;
                // dayElapsed is what LoadSave later subtracts from its own Now to rebuild
                // m_DayStart. Num formats it with the invariant culture.
                string json = "{\"saveFile\":1,\"dayElapsed\":" + Num(now - m_DayStart) +
                              ",\"world\":" + m_World.SaveJson(now) + "}";
                string dir = Path.GetDirectoryName(Path.GetFullPath(SavePath));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The full text goes to the temp file first. File.Replace then swaps it over an
                // existing save, and File.Move puts it in place the first time.
                string tmp = SavePath + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(SavePath)) File.Replace(tmp, SavePath, null);
                else File.Move(tmp, SavePath);
                Saves++;
                // Any successful save, not only an autosave, resets the autosave timer.
                m_NextAutoSave = UnityEngine.Time.time + AutoSaveEvery;
                var stages = new System.Text.StringBuilder();
                foreach (var s in m_World.Stages)
                    foreach (var need in s.Needs)
                        stages.Append(need.Item).Append(':').Append(s.Delivered.Get(need.Item)).Append(' ');
                Debug.Log($"[SB] SAVED ({why}) day {m_World.Day} +{now - m_DayStart:0.0}s" +
                          (listening ? "" : $" (clock off, raw {Now - m_DayStart:0.0}s)") +
                          $" dock [{stages.ToString().Trim()}] to {SavePath}");
                return true;
            }
            catch (Exception e) { Debug.LogError($"[SB] Save failed: {e.Message}"); return false; }
        }

        /// <summary>Saves once more, and writes the telemetry, when the game closes.</summary>
        private void OnApplicationQuit()
        {
            // On the host, saves and writes telemetry one last time.
            if (!IsServer) return;
            SaveNow("quit");
            WriteTelemetry("quit");
        }

        /// <summary>Writes this run's telemetry down and schedules the next write.</summary>
        public void WriteTelemetry(string why)
        {
            // Requires a host with telemetry enabled and a world. Every write pushes the next
            // periodic write a full TelemetryEvery away.
            if (!IsServer || Tel == null || m_World == null) return;
            Tel.Write(m_World, why);
            m_NextTelWrite = UnityEngine.Time.time + TelemetryEvery;
        }

        /// <summary>One set of pockets per client id, as the host holds them.</summary>
        public string HostPocketsJson()
        {
            // Keys come from ClientOf, so away players appear under ids from AwayBase up. Values
            // are PocketString text.
            if (m_World == null) return "{}";
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var p in m_World.Players)
            {
                if (!first) sb.Append(", ");
                first = false;
                sb.Append('"').Append(ClientOf(p.Id)).Append("\": \"")
                  .Append(PocketString(p.Pockets.All)).Append('"');
            }
            return sb.Append('}').ToString();
        }

        /// <summary>One set of pockets per player, keyed by player id.</summary>
        public string HostPocketsByKeyJson()
        {
            // Same shape as HostPocketsJson, but keyed by the player id string, which stays the
            // same across reconnects.
            if (m_World == null) return "{}";
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var p in m_World.Players)
            {
                if (!first) sb.Append(", ");
                first = false;
                sb.Append('"').Append(p.Id).Append("\": \"")
                  .Append(PocketString(p.Pockets.All)).Append('"');
            }
            return sb.Append('}').ToString();
        }

        /// <summary>Pockets as comma-separated kind:count, ordinal kind so it reads the same everywhere.</summary>
        public static string PocketString(IEnumerable<KeyValuePair<string, int>> items)
        {
            // Entries of zero or less are dropped. The "kind:count" strings are sorted ordinally,
            // so the same contents always give the same text; {stone:2, berry:5} gives
            // "berry:5,stone:2".
            var parts = new List<string>();
            foreach (var kv in items)
                if (kv.Value > 0) parts.Add(kv.Key + ":" + kv.Value);
            parts.Sort(StringComparer.Ordinal);
            return string.Join(",", parts);
        }

        /// <summary>Somebody left. Their player stays, marked away, with their things.</summary>
        private void OnDisconnected(ulong id)
        {
            // Runs while the pid mapping still exists. StopWork resolves the player through
            // Pid(id), which would bind a fresh "c"+id key if the mapping were removed first.
            StopWork(id, refundNode: true);
            if (m_PidOf.TryGetValue(id, out var pid))
            {
                // The world is null until someone has picked a trade or a save has loaded.
                var gone = m_World?.GetPlayer(pid);
                if (gone != null)
                {
                    m_World.SetAway(pid, true);
                    // The first trade serves as the display name, with the client id added.
                    AnnounceAllRpc($"{gone.Trades[0]} #{id} has left. Their things wait for them.");
                    Tel?.Moment($"Day {m_World.Day}: {gone.Trades[0]} ({pid}) left");
                    Debug.Log($"[SB] AWAY {pid} client {id} day {m_World.Day} pockets [{PocketString(gone.Pockets.All)}] tool {gone.ToolKind ?? "-"} favour {gone.Favour}");
                }
                // Removing both entries frees the key, so a later JoinRpc from another client can
                // take this player back.
                m_PidOf.Remove(id);
                m_ClientOf.Remove(pid);
            }
            m_Dirty = true;
        }

        //--- client asks -------------------------------------------------

        /// <summary>Whether the host answered the last <see cref="JoinRpc"/>.</summary>
        public bool JoinAnswered { get; private set; }
        /// <summary>Whether the host knew this player already.</summary>
        public bool Rejoined { get; private set; }

        /// <summary>
        /// Tells the host which player this client is. A key the host already
        /// knows picks that player up where they left off.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void JoinRpc(string key, RpcParams rpc = default)
        {
            // The player is identified by the sender id from the RPC parameters, not by anything
            // in the message.
            var sender = rpc.Receive.SenderClientId;
            // An empty key, or one longer than 64 characters, falls back to "c" plus the sender
            // id.
            if (string.IsNullOrEmpty(key) || key.Length > 64) key = "c" + sender;
            // A key already bound to another live client gets "#" and the sender id added; "abc"
            // held by client 2 and asked for by client 5 becomes "abc#5".
            if (m_ClientOf.TryGetValue(key, out var taken) && taken != sender) key = key + "#" + sender;
            // If this client was bound to a different key, its old reverse entry is removed, so
            // ClientOf no longer points that key at this client.
            if (m_PidOf.TryGetValue(sender, out var old) && old != key) m_ClientOf.Remove(old);
            Bind(sender, key);
            // A known key means a returning player. That player is marked present and announced to
            // everyone.
            bool known = m_World?.GetPlayer(key) != null;
            if (known)
            {
                m_World.SetAway(key, false);
                var back = m_World.GetPlayer(key);
                AnnounceAllRpc($"{back.Trades[0]} #{sender} is back!");
                Tel?.Moment($"Day {m_World.Day}: {back.Trades[0]} ({key}) came back");
                Debug.Log($"[SB] BACK {key} client {sender} day {m_World.Day} pockets [{PocketString(back.Pockets.All)}] tool {back.ToolKind ?? "-"} favour {back.Favour} trade {back.Trades[0]}");
            }
            // Replies only to the sender, using a temporary single-client target.
            JoinedRpc(known, RpcTarget.Single(sender, RpcTargetUse.Temp));
            m_Dirty = true;
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void JoinedRpc(bool known, RpcParams rpc = default)
        {
            // Runs on the joining client and records the host's answer.
            JoinAnswered = true;
            Rejoined = known;
            if (known) Hud.Announce("Welcome back! Your trade and pockets are as you left them.");
        }

        [Rpc(SendTo.Server)]
        public void PickTradeRpc(byte trade, RpcParams rpc = default)
        {
            // The trade byte indexes TradeOrder. A value past its end is refused.
            ulong sender = rpc.Receive.SenderClientId;
            var data = Data;
            var def = trade < data.TradeOrder.Count ? data.TradeOrder[trade] : null;
            if (def == null) { Refuse(sender, "No such trade."); return; }

            // The new player gets only the one chosen trade, under the id Pid returns for the
            // sender.
            var setup = new PlayerSetup(Pid(sender), new[] { def });
            // The first player to pick a trade creates the world.
            if (m_World == null)
            {
                //The first day must not open with a free gift: reroll the seed until it doesn't.
                ulong seed = (ulong)System.Environment.TickCount;
                // Each try uses the next seed. The loop repeats while today's event has the
                // BuffAll or WarehouseAdd effect.
                do m_World = new World(data, new[] { setup }, seed++, Now);
                while (m_World.TodayEvent != null && (m_World.TodayEvent.Effect == EventEffects.BuffAll || m_World.TodayEvent.Effect == EventEffects.WarehouseAdd));
                // After the loop, the first day's event is set to "yawn" through ForceEvent,
                // whatever the seed rolled. The day clock starts now.
                m_World.ForceEvent("yawn", Now);
                m_DayStart = Now;
            }
            else if (m_World.GetPlayer(setup.Id) != null) { Refuse(sender, "You already have a trade."); return; }
            else
            {
                // Later players are added to the existing world, and World decides whether the add
                // is allowed.
                var res = m_World.AddPlayer(setup);
                if (!res.Ok) { Refuse(sender, res.Reason); return; }
            }
            Debug.Log($"[SB] Client {sender} is the {def}.");
            Tel?.Moment($"Day {m_World.Day}: {Pid(sender)} arrived and picked {def}");
            m_Dirty = true;
        }

        [Rpc(SendTo.Server)]
        public void WorkRpc(int target, byte option, RpcParams rpc = default)
        {
            ulong sender = rpc.Receive.SenderClientId;
            // TryWork returns null when the job started, or a reason to show otherwise.
            string err = TryWork(sender, target, option);
            if (err != null) Refuse(sender, err);
            m_Dirty = true;
        }

        /// <summary>
        /// A cancel always refunds a gather charge to the node.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void CancelRpc(RpcParams rpc = default)
        {
            StopWork(rpc.Receive.SenderClientId, refundNode: true);
            m_Dirty = true;
        }

        /// <summary>
        /// <paramref name="deposit"/> true puts pockets into the warehouse,
        /// false takes from it.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void ChestRpc(int warehouse, string item, int count, bool deposit, RpcParams rpc = default)
        {
            // Act checks the warehouse kind and reach, and deposit chooses between Deposit and
            // Withdraw. The success callback returns null, so the player gets no message, only the
            // telemetry note.
            ulong id = rpc.Receive.SenderClientId;
            Act(id, warehouse, InteractKind.Warehouse,
                pid => deposit ? m_World.Deposit(pid, item, count) : m_World.Withdraw(pid, item, count),
                () => { Tel?.Note(m_World, Pid(id), "chest"); return null; });
        }

        /// <summary>
        /// Calls the server RPC with default parameters; the host itself reads the sender.
        /// </summary>
        public void DepositRpc(int warehouse, string item, int count) => ChestRpc(warehouse, item, count, true);

        /// <summary>Empties the pockets into the warehouse in one go: raw, or everything refined.</summary>
        [Rpc(SendTo.Server)]
        public void DropAllRpc(int warehouse, bool refined, RpcParams rpc = default)
        {
            // moved is captured by both callbacks, so the success message reports the total the
            // apply step counted.
            ulong id = rpc.Receive.SenderClientId;
            int moved = 0;
            Act(id, warehouse, InteractKind.Warehouse, pid =>
            {
                var p = m_World.GetPlayer(pid);
                var want = refined ? ItemKind.Refined : ItemKind.Raw;
                // The pockets are copied first, because each Deposit changes them while they are
                // being walked.
                foreach (var kv in new List<KeyValuePair<string, int>>(p.Pockets.All))
                {
                    if (!Data.IsKind(kv.Key, want)) continue;
                    // Only deposits that succeed add to the total.
                    if (m_World.Deposit(pid, kv.Key, kv.Value).Ok) moved += kv.Value;
                }
                return moved > 0 ? Result.Success(moved)
                                 : Result.Fail(refined ? "no refined goods in your pockets" : "no raw in your pockets");
            }, () => { Tel?.Note(m_World, Pid(id), "chest"); return $"Dropped off {moved} at the warehouse."; });
        }

        /// <summary>Hands things to another settler standing close by.</summary>
        [Rpc(SendTo.Server)]
        public void GiveRpc(ulong to, string item, int count, RpcParams rpc = default)
        {
            // CheckNear covers both players existing, not giving to yourself, both settlers
            // present and a distance within GiveReach.
            ulong sender = rpc.Receive.SenderClientId;
            string err = CheckNear(sender, to);
            if (err == null)
            {
                var res = m_World.Give(Pid(sender), Pid(to), item, count);
                // The receiver-full reason is reworded from the giver's point of view, and any
                // other reason passes through.
                if (!res.Ok) err = res.Reason == "receiver's pockets are full" ? "their pockets are full" : res.Reason;
                else { Tel?.Note(m_World, Pid(sender), "gave", count); Tel?.Note(m_World, Pid(to), "got", count);
                       Tell(sender, $"You gave {count} {item} to {NameOf(to)}."); Tell(to, $"{NameOf(sender)} gave you {count} {item}.");
                       // Act 0 plays the Give animation on every peer.
                       ActRpc(sender, 0); }
            }
            if (err != null) Refuse(sender, err);
            m_Dirty = true;
        }

        /// <summary>
        /// Hands a tool for a raw resource to someone close by, or keeps it
        /// for yourself when <paramref name="to"/> is you.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void GiveToolRpc(ulong to, string raw, RpcParams rpc = default)
        {
            // Keeping the tool yourself only needs a player, with no distance check. Handing it
            // over goes through CheckNear.
            ulong sender = rpc.Receive.SenderClientId;
            string err = to == sender ? CheckReach(sender, null, null, false) : CheckNear(sender, to);
            if (err == null)
            {
                var res = m_World.GiveTool(Pid(sender), Pid(to), raw);
                if (!res.Ok) err = res.Reason;
                else if (to == sender) Tell(sender, $"You use the tool yourself: +{Data.ToolGatherBonus} {raw} every time you gather it.");
                else { Tel?.Note(m_World, Pid(sender), "tool"); Tell(sender, $"You gave {NameOf(to)} a tool for {raw}."); Tell(to, $"{NameOf(sender)} gave you a tool: +{Data.ToolGatherBonus} {raw} every time you gather it."); ActRpc(sender, 0); }
            }
            if (err != null) Refuse(sender, err);
            m_Dirty = true;
        }

        /// <summary>Leaves a request at the board, for anyone to fill from their own pockets.</summary>
        [Rpc(SendTo.Server)]
        public void PostRequestRpc(int board, string item, int count, RpcParams rpc = default)
        {
            // Act requires a request board within reach. World.PostRequest decides whether the
            // request itself is allowed.
            ulong id = rpc.Receive.SenderClientId;
            Act(id, board, InteractKind.RequestBoard,
                pid => m_World.PostRequest(pid, item, count, Now),
                () => $"Posted: {count} {item}, please!");
        }

        [Rpc(SendTo.Server)]
        public void CancelRequestRpc(int board, int requestId, RpcParams rpc = default)
        {
            // Act checks the board and reach. World.CancelRequest decides whether this player may
            // take the request down.
            ulong id = rpc.Receive.SenderClientId;
            Act(id, board, InteractKind.RequestBoard,
                pid => m_World.CancelRequest(pid, requestId),
                () => "Request taken down.");
        }

        [Rpc(SendTo.Server)]
        public void FillRequestRpc(int board, int requestId, RpcParams rpc = default)
        {
            ulong id = rpc.Receive.SenderClientId;
            // The request's details are read before Act runs, so the messages still have the
            // poster and amounts after FillRequest has changed the request.
            var req = m_World?.GetRequest(requestId);
            string poster = req?.Poster;
            string item = req?.Item;
            // paid is filled from the favour value that FillRequest returns.
            int count = req?.Count ?? 0, paid = 0;
            Act(id, board, InteractKind.RequestBoard,
                pid => { var res = m_World.FillRequest(pid, requestId); paid = res.Value; return res; },
                () =>
                {
                    // Tells the poster through their current client id, which comes from ClientOf.
                    if (poster != null) Tell(ClientOf(poster), $"{NameOf(id)} filled your request: {count} {item}.");
                    return $"You filled {(poster != null ? NameOf(ClientOf(poster)) : "a")}'s request ({count} {item}). +{paid} favour.";
                });
        }

        /// <summary>Spends the favour pile on one raw resource, from the favour board.</summary>
        [Rpc(SendTo.Server)]
        public void FavourRpc(int board, string raw, RpcParams rpc = default)
        {
            // Spending favour also happens at a request board. The success text quotes
            // FavourSpendRawCount from the recipes.
            ulong id = rpc.Receive.SenderClientId;
            Act(id, board, InteractKind.RequestBoard,
                pid => m_World.SpendFavour(pid, raw),
                () => $"The village thanks you: {Data.FavourSpendRawCount} {raw}.");
        }

        /// <summary>Eats a meal from the pockets, wherever you are.</summary>
        [Rpc(SendTo.Server)]
        public void EatRpc(RpcParams rpc = default)
        {
            // needThing false means a meal can be eaten anywhere, as long as the sender has a
            // player.
            ulong id = rpc.Receive.SenderClientId;
            string err = CheckReach(id, null, null, false);
            if (err == null)
            {
                var res = m_World.Eat(Pid(id), Now);
                // The World's reasons are reworded for the player, and any other reason passes
                // through.
                if (!res.Ok) err = res.Reason == "already ate today" ? $"you've had your {Data.MealsPerDay} meals today"
                                 : res.Reason == "no meal" ? "you have no Meal (ask the Cook)" : res.Reason;
                else { Tel?.Note(m_World, Pid(id), "meal");
                       Tell(id, $"Mmm. You work {Data.MealSpeedMultiplier:0.##}x faster for a while.");
                       // Act 1 plays the Eat animation.
                       ActRpc(id, 1); }
            }
            if (err != null) Refuse(id, err);
            m_Dirty = true;
        }

        /// <summary>Hands the dock every part from the pockets that it still needs.</summary>
        [Rpc(SendTo.Server)]
        public void DeliverRpc(int dock, RpcParams rpc = default)
        {
            // parts and stagesDone are shared between the apply and success callbacks.
            ulong id = rpc.Receive.SenderClientId;
            int parts = 0, stagesDone = 0;
            Act(id, dock, InteractKind.DockSite,
                pid =>
                {
                    // Works on a copy, because each delivery takes parts out of the pockets being
                    // walked.
                    foreach (var kv in new List<KeyValuePair<string, int>>(m_World.GetPlayer(pid).Pockets.All))
                    {
                        if (!Data.IsKind(kv.Key, ItemKind.Part)) continue;
                        // Delivers no more than the dock still needs. With 5 planks in the pockets
                        // and 3 needed, 3 go in and 2 stay.
                        int amt = Mathf.Min(kv.Value, m_World.ProjectRemaining(kv.Key));
                        if (amt <= 0) continue;
                        // res.Value counts the stages this delivery finished. A failed part is
                        // skipped without ending the loop.
                        var res = m_World.DeliverToProject(pid, kv.Key, amt, Now);
                        if (!res.Ok) continue;
                        parts += amt; stagesDone += res.Value;
                    }
                    return parts > 0 ? Result.Success(parts) : Result.Fail("you have no parts the dock still needs");
                },
                () =>
                {
                    // The session's delivered total per player, shown in the P line of the
                    // snapshot.
                    m_Delivered[Pid(id)] = m_Delivered.TryGetValue(Pid(id), out var had) ? had + parts : parts;
                    Tel?.Note(m_World, Pid(id), "deliver", parts);
                    ActRpc(id, 0);
                    // A stage is announced only if it finished at this very Now, within 1e-3, so
                    // stages finished earlier are not announced again.
                    if (stagesDone > 0)
                        for (int i = 0; i < m_World.Stages.Count; i++)
                            if (m_World.Stages[i].Complete && Math.Abs(m_World.Stages[i].CompletedAt - Now) < 1e-3)
                                AnnounceAllRpc($"Stage {i + 1} of the dock is finished: {m_World.Stages[i].Def.Name}!");
                    // The whole-dock announcement uses the same same-moment test.
                    if (m_World.ProjectComplete && Math.Abs(m_World.ProjectCompletedAt - Now) < 1e-3)
                        AnnounceAllRpc("The Landing Dock is finished! Cyteren can come ashore.");
                    return $"Delivered {parts} part{(parts == 1 ? "" : "s")} to the dock.";
                });
        }

        /// <summary>
        /// Swaps goods with the travelling peddler at their cart.
        /// <paramref name="give"/> and <paramref name="take"/> are "item:count,item:count".
        /// </summary>
        [Rpc(SendTo.Server)]
        public void PeddlerRpc(int cart, string give, string take, RpcParams rpc = default)
        {
            // Malformed parts of give and take are dropped by ParseItemCounts. PeddlerSwap decides
            // whether the swap is allowed.
            ulong id = rpc.Receive.SenderClientId;
            Act(id, cart, InteractKind.Peddler,
                pid => m_World.PeddlerSwap(pid, ParseItemCounts(give), ParseItemCounts(take)),
                () => { Tel?.Note(m_World, Pid(id), "peddler");
                        Tel?.Moment($"Day {m_World.Day}: {NameOf(id)} swapped with the peddler");
                        return "Swapped with the peddler. Come back tomorrow... if they're still here!"; });
        }

        /// <summary>
        /// Picks today's cat spot from the cat interactables in Interactable.All order. With 3
        /// spots on day 2, (14 + 3) % 3 = 2 selects the third. It returns -1 when there are none
        /// and is static, so any peer can call it.
        /// </summary>
        public static int CatSpotToday(int day)
        {
            int count = 0; int first = -1;
            foreach (var it in Interactable.All) if (it.Kind == InteractKind.Cat) { if (first < 0) first = it.Id; count++; }
            if (count == 0) return -1;
            int slot = (day * 7 + 3) % count, n = 0;
            foreach (var it in Interactable.All) if (it.Kind == InteractKind.Cat) { if (n++ == slot) return it.Id; }
            // Returned only if the second pass finds no match for the slot.
            return first;
        }

        /// <summary>Feeds whatever the order still wants, from the pockets down.</summary>
        [Rpc(SendTo.Server)]
        public void OrderRpc(int board, string orderId, RpcParams rpc = default)
        {
            // given and done are shared between the apply and success callbacks.
            ulong id = rpc.Receive.SenderClientId;
            int given = 0; bool done = false;
            Act(id, board, InteractKind.OrderBoard,
                pid =>
                {
                    var p = m_World.GetPlayer(pid);
                    var ord = m_World.GetOrder(orderId);
                    // An order id that is no longer known is refused with the reason below.
                    if (ord == null) return Result.Fail("that order is gone");
                    foreach (var need in ord.Def.Needs)
                    {
                        // Each need takes the smaller of what the pockets hold and what the order
                        // still wants.
                        int amt = Mathf.Min(p.Pockets.Get(need.Item), ord.Remaining(need.Item));
                        if (amt <= 0) continue;
                        var res = m_World.DeliverToOrder(pid, orderId, need.Item, amt);
                        // If a later item fails after earlier ones went in, the call stops there
                        // and still reports the amount already given as a success.
                        if (!res.Ok) return given > 0 ? Result.Success(given) : res;
                        given += amt;
                        // A result value of 1 means this delivery completed the order.
                        if (res.Value == 1) done = true;
                    }
                    return given > 0 ? Result.Success(given) : Result.Fail("you have nothing this order needs");
                },
                () => { Tel?.Note(m_World, Pid(id), "order", given);
                        if (done) Tel?.Moment($"Day {m_World.Day}: {NameOf(id)} completed a villager order ({orderId})");
                        return !done ? $"Delivered {given} toward the order."
                                     : "Order complete! The reward is in your pockets."; });
        }

        //--- results, for all ------------------------------------------

        /// <summary>A refusal, for the player whose ask caused it.</summary>
        [Rpc(SendTo.SpecifiedInParams)]
        private void RefusedRpc(string why, RpcParams rpc = default)
        {
            // Runs on the asking client. It shows the reason and raises Failed for local
            // listeners.
            Hud.Announce(why);
            Failed?.Invoke(why);
        }

        /// <summary>Something has finished for this player only.</summary>
        [Rpc(SendTo.SpecifiedInParams)]
        private void FinishedRpc(string what, RpcParams rpc = default)
        {
            // Runs on the chosen client. It shows the message and raises Finished.
            Hud.Announce(what);
            Finished?.Invoke(what);
        }

        /// <summary>
        /// Both events are raised on the receiving peer, with the same text the HUD showed.
        /// </summary>
        public event Action<string> Failed;
        public event Action<string> Finished;

        [Rpc(SendTo.ClientsAndHost)]
        private void AnnounceAllRpc(string what) => Hud.Announce(what);

        /// <summary>
        /// Lets every client show a settler giving or eating. Visual only;
        /// nothing here decides anything.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void ActRpc(ulong who, byte act) => SettlerLook.Act(who, act == 1 ? "Eat" : "Give");

        /// <summary>
        /// Counts the refusal on the host, turns the reason into a sentence and sends it only to
        /// that client.
        /// </summary>
        private void Refuse(ulong id, string why)
        {
            Rejected++;
            RefusedRpc(Sentence(why), RpcTarget.Single(id, RpcTargetUse.Temp));
        }

        /// <summary>
        /// Sends a success message only to the given client.
        /// </summary>
        private void Tell(ulong id, string what) => FinishedRpc(what, RpcTarget.Single(id, RpcTargetUse.Temp));

        /// <summary>
        /// Gives the trade plus "#id", or just "#id" with no player. Because it goes through Pid,
        /// an unknown client is bound to its default key as a side effect.
        /// </summary>
        private string NameOf(ulong id)
        {
            var p = m_World?.GetPlayer(Pid(id));
            return p != null ? $"{p.Trades[0]} #{id}" : $"#{id}";
        }

        /// <summary>
        /// The shape every "use this, here" call takes: is the player there,
        /// are they close enough, then do it and say how it went.
        /// </summary>
        private void Act(ulong id, int at, InteractKind kind,
                         Func<string, Result> apply, Func<string> success)
        {
            // An index that Interactable.Get cannot resolve arrives here as null, and CheckReach
            // refuses it.
            string err = CheckReach(id, Interactable.Get(at), kind);
            if (err == null)
            {
                var res = apply(Pid(id));
                if (!res.Ok) err = res.Reason;
                else if (success != null) { var ok = success(); if (ok != null) Tell(id, ok); }
            }
            if (err != null) Refuse(id, err);
            // Every path, including refusals, marks the state for resending.
            m_Dirty = true;
        }

        /// <summary>
        /// Capitalises the first letter and adds a full stop unless the text ends in "." or "!".
        /// "too far away: walk closer" becomes "Too far away: walk closer."; empty text comes back
        /// unchanged.
        /// </summary>
        private static string Sentence(string why) =>
            why.Length == 0 ? why : char.ToUpperInvariant(why[0]) + why.Substring(1) +
                                    (why.EndsWith(".") || why.EndsWith("!") ? "" : ".");

        /// <summary>
        /// A linear scan of PlayerMotor.All by owner client. It returns null when the client has no
        /// spawned settler.
        /// </summary>
        private PlayerMotor Settler(ulong id)
        {
            foreach (var p in PlayerMotor.All) if (p.OwnerClientId == id) return p;
            return null;
        }

        /// <summary>
        /// The checks run in this order: the player exists, a thing is needed, the interactable
        /// exists and matches kind, the settler is spawned, and the distance is no more than
        /// GiveReach (4.5).
        /// </summary>
        private string CheckReach(ulong id, Interactable it, InteractKind? kind = null, bool needThing = true)
        {
            if (m_World == null || m_World.GetPlayer(Pid(id)) == null) return "pick a trade first";
            if (!needThing) return null;
            if (it == null || (kind.HasValue && it.Kind != kind.Value)) return "there's nothing to work at there";
            var pm = Settler(id);
            if (pm == null) return "you're not here";
            if (it.DistanceFrom(pm.transform.position) > GiveReach) return "too far away: walk closer";
            return null;
        }

        /// <summary>
        /// The giver must have a player and not be giving to themselves, and the receiver must have
        /// a player. Both settlers must be spawned.
        /// </summary>
        private string CheckNear(ulong id, ulong to)
        {
            var mine = CheckReach(id, null, null, false);
            if (mine != null) return mine;
            if (to == id) return "that's you";
            if (m_World.GetPlayer(Pid(to)) == null) return "they haven't picked a trade yet";
            var pm = Settler(id);
            var them = Settler(to);
            if (pm == null || them == null) return "they're not here";
            // Measured between the two settlers' transform positions.
            return Vector3.Distance(pm.transform.position, them.transform.position) > GiveReach ? "too far away: walk up to them" : null;
        }

        /// <summary>Starts whatever this client asked for, if it is legal right now.</summary>
        private string TryWork(ulong id, int target, int option)
        {
            // CheckReach is called without a kind, so any interactable passes as long as it is
            // close enough.
            var it = Interactable.Get(target);
            string err = CheckReach(id, it);
            if (err != null) return err;
            var options = OptionsFor(it);
            // The option index is checked against the same list OptionsFor gave the client.
            if (option < 0 || option >= options.Count) return "you can't do that here";
            var opt = options[option];
            string pid = Pid(id);
            double now = Now;
            Result res;
            switch (opt.Kind)
            {
                case OptionKind.Gather:
                    // A limited node with no charges left is refused. The message uses the node's
                    // lower-cased title.
                    if (!it.Unlimited && m_Left[it.Id] <= 0)
                        return "this " + it.Title.ToLowerInvariant() + " is bare: it grows back soon";
                    res = m_World.StartGather(pid, opt.Item, now);
                    if (!res.Ok && res.Reason == "pockets full")
                        return "pockets full: drop something off at the warehouse first";
                    // A charge is taken only after the gather starts. When the count reaches 0,
                    // regrowth is scheduled; a 3-charge node's third gather sets m_RegrowAt to now
                    // plus RegrowSeconds.
                    if (res.Ok && !it.Unlimited && --m_Left[it.Id] == 0) m_RegrowAt[it.Id] = now + it.RegrowSeconds;
                    break;
                case OptionKind.Refine:
                    res = m_World.StartRefine(pid, opt.Item, now);
                    if (!res.Ok && res.Reason == "not enough raw")
                        return $"you need {Data.RefineByInput[opt.Item].InCount} {opt.Item} to refine";
                    if (!res.Ok && res.Reason == "pockets full")
                        return "pockets full: drop something off at the warehouse first";
                    break;
                case OptionKind.Craft:
                    res = m_World.StartCraft(pid, opt.Item, now);
                    break;
                case OptionKind.Search:
                    // The search only works at today's cat spot, as CatSpotToday picks it.
                    if (CatSpotToday(m_World.Day) != it.Id) return "nothing here";
                    res = m_World.StartSearchCat(pid, now);
                    break;
                default: return "you can't do that here";
            }
            if (!res.Ok) return res.Reason;
            // Records where the job started, for the walk-away check and charge refunds.
            m_WorkingAt[id] = it.Id;
            return null;
        }

        /// <summary>Where a settler is standing, by player id. Null once they have left town.</summary>
        private Vector3? PositionOf(string pid)
        {
            // Passed to telemetry. Away players resolve to AwayBase ids that own no PlayerMotor,
            // so they give null.
            var pm = Settler(ClientOf(pid));
            return pm != null ? pm.transform.position : null;
        }

        /// <summary>
        /// Passed to telemetry. It gives 0 for a player with no finished jobs this session.
        /// </summary>
        private int JobsDoneBy(string pid) => m_JobsDone.TryGetValue(pid, out var d) ? d : 0;

        // Per-player counts for this session, kept by the host.
        private readonly Dictionary<string, int> m_JobsDone = new();
        /// <summary>
        /// These session counts are not part of the save. Because they are keyed by player id, they
        /// still count a player who reconnects within the session.
        /// </summary>
        private readonly Dictionary<string, int> m_Delivered = new();

        /// <summary>
        /// Stops whatever this client is working on. A gather given up can
        /// hand its charge back to the node.
        /// </summary>
        private void StopWork(ulong id, bool refundNode)
        {
            // Does nothing without a world or without a current job.
            if (m_World == null) return;
            var p = m_World.GetPlayer(Pid(id));
            if (p?.Job == null) return;
            // A charge goes back only for a gather, only when refundNode is set, and only if the
            // start point is known.
            if (refundNode && p.Job.Kind == JobKind.Gather && m_WorkingAt.TryGetValue(id, out var at))
            {
                var it = Interactable.Get(at);
                // Capped at Charges. For example, a node emptied by this gather gets 1 back.
                if (it != null && !it.Unlimited) m_Left[at] = Mathf.Min(it.Charges, m_Left[at] + 1);
            }
            // The job is removed from the World and from m_WorkingAt.
            m_World.CancelWork(p.Id);
            m_WorkingAt.Remove(id);
        }

        private void Update()
        {
            // Everything below runs on the spawned host only.
            if (!IsSpawned || !IsServer) return;

            //Nobody home, town waits (only on the dedicated server)
            if (Dedicated)
            {
                // Only on a dedicated server does the town wait when nobody is connected.
                if (NetworkManager.ConnectedClientsIds.Count == 0)
                {
                    if (!m_Frozen)
                    {
                        // The first empty frame records the current Now and saves once.
                        m_Frozen = true;
                        m_FrozenAt = Now;
                        SaveNow("empty");
                        Debug.Log($"[SB] Nobody here: the town waits (day {m_World?.Day ?? 0}).");
                    }
                    // m_PausedFor grows with server time, so Now stays at m_FrozenAt. Frozen at
                    // 300 with nothing paused before, server time 900 gives a pause of 600, and
                    // Now stays at 300 after waking. The variable is networked, so clients
                    // subtract the same amount.
                    m_PausedFor.Value = NetworkManager.ServerTime.Time - m_FrozenAt;
                    m_LastNow = m_FrozenAt;
                    return;
                }
                // Nothing else happens on wake. Now carries on from m_FrozenAt because m_PausedFor
                // keeps its value.
                if (m_Frozen) { m_Frozen = false; Debug.Log("[SB] Someone joined: the town wakes."); }
            }

            double now = Now;
            m_LastNow = now;

            //Bushes grow back
            var all = Interactable.All;
            // Walks node charges by position. A limited node with no charges left refills to its
            // full count once its regrow time has passed.
            for (int i = 0; i < m_Left.Length; i++)
                if (!all[i].Unlimited && m_Left[i] == 0 && now >= m_RegrowAt[i]) { m_Left[i] = all[i].Charges; m_Dirty = true; }

            if (m_World != null)
            {
                //A new day dawns
                if (now - m_DayStart >= DayLength)
                {
                    m_DayStart = now;
                    m_World.AdvanceDay(now);
                    //m_World.Day already points at the new day here: the first
                    //forced event is for day 2.
                    int forced = m_World.Day - 2;
                    if (ForcedEvents != null && forced >= 0 && forced < ForcedEvents.Length)
                        m_World.ForceEvent(ForcedEvents[forced], now);
                    var ev = m_World.TodayEvent;
                    AnnounceAllRpc($"Day {m_World.Day}: {ev?.Name ?? "a quiet day"}.");
                    m_Dirty = true;
                    // Each dawn saves, records a telemetry tick and moment, and writes telemetry.
                    SaveNow("dawn");
                    Tel?.Tick(m_World, PositionOf, JobsDoneBy);
                    Tel?.Moment($"Day {m_World.Day} dawns: {ev?.Name ?? "a quiet day"}");
                    WriteTelemetry("dawn");
                }

                //Demo pockets, granted once to everyone there.
                if (DemoPockets != null && m_World.Players.Count > 0)
                {
                    foreach (var p in m_World.Players)
                        foreach (var part in DemoPockets.Split(','))
                        {
                            var kv = part.Split(':', '=');
                            m_World.DebugGrant(p.Id, kv[0], kv.Length > 1 ? int.Parse(kv[1]) : 1);
                        }
                    DemoPockets = null;
                    m_Dirty = true;
                }

                // The autosave follows the game clock deadline set by the last save.
                if (UnityEngine.Time.time >= m_NextAutoSave) SaveNow("autosave");
                Tel?.Tick(m_World, PositionOf, JobsDoneBy);
                // Writes telemetry once the deadline that WriteTelemetry pushes forward has
                // passed.
                if (UnityEngine.Time.time >= m_NextTelWrite) WriteTelemetry("every minute");
                foreach (var p in m_World.Players)
                {
                    if (p.Job == null) continue;
                    ulong id = ClientOf(p.Id);
                    var me = Settler(id);
                    var node = m_WorkingAt.TryGetValue(id, out int at) ? Interactable.Get(at) : null;
                    // Work stops when the settler is gone, the start point is unknown, or the
                    // settler is more than 6 units away. That limit is wider than GiveReach, so a
                    // settler who started at 4.5 can drift 1.5 further.
                    if (me == null || node == null || node.DistanceFrom(me.transform.position) > 6)
                    {
                        StopWork(id, refundNode: true);
                        // Away players have no settler, so nobody is told.
                        if (me != null) RefusedRpc("You walked away, so you stopped working.", RpcTarget.Single(id, RpcTargetUse.Temp));
                        m_Dirty = true; continue;
                    }
                    // A small tolerance lets a job whose end time equals now finish this frame.
                    if (now + 1e-6 < p.Job.End) continue;

                    // The job is kept before CompleteWork, whose result this code then reports
                    // from job.Kind and job.Produces.
                    var job = p.Job;
                    var res = m_World.CompleteWork(p.Id, now);
                    if (!res.Ok) continue;
                    Completed++;
                    m_JobsDone[p.Id] = m_JobsDone.TryGetValue(p.Id, out var n) ? n + 1 : 1;
                    m_WorkingAt.Remove(id);
                    if (job.Kind == JobKind.SearchCat)
                    {
                        // A positive value is the favour earned. Zero means someone else found the
                        // cat first.
                        if (res.Value > 0) { Tell(id, $"You found the cat! +{res.Value} favour"); AnnounceAllRpc(NameOf(id) + " found the lost cat!"); Tel?.Moment($"Day {m_World.Day}: {NameOf(id)} found the lost cat"); }
                        else Tell(id, "Someone found the cat first.");
                    }
                    else
                    {
                        var got = new System.Text.StringBuilder("+");
                        // Lists what the job produced, for example "+3 wood", and notes off-trade
                        // work.
                        foreach (var c in job.Produces) got.Append(c.Count).Append(' ').Append(c.Item).Append(' ');
                        if (job.OffTrade) got.Append("(not your trade)");
                        Tell(id, got.ToString().Trim());
                    }
                    m_Dirty = true;
                }
            }

            //Push the latest state, at most ten times a second.
            if (m_Dirty && Time.unscaledTime >= m_NextSend)
            {
                m_Dirty = false;
                m_NextSend = Time.unscaledTime + 0.1f;
                StateRpc(Snapshot());
            }
        }

        /// <summary>
        /// The earliest unscaledTime for the next snapshot.
        /// </summary>
        private float m_NextSend;
        private float m_NextTelWrite;
        /// <summary>How often telemetry is written out, so a killed host still leaves some behind.</summary>
        public const float TelemetryEvery = 60f;

        /// <summary>Numbers in saves and snapshots read the same on every machine.</summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Up to three decimals, invariant.</summary>
        private static string Num(double v) => v.ToString("0.###", Inv);

        /// <summary>"item:count,item:count", in whatever order the map gives, skipping zeros.</summary>
        private static void Counts(System.Text.StringBuilder sb, IEnumerable<KeyValuePair<string, int>> items)
        {
            // Unlike PocketString, the order is not sorted. Readers put the pairs into a
            // dictionary, so order does not matter there.
            bool first = true;
            foreach (var kv in items)
            {
                if (kv.Value <= 0) continue;
                if (!first) sb.Append(',');
                sb.Append(kv.Key).Append(':').Append(kv.Value);
                first = false;
            }
        }

        /// <summary>
        /// What everyone is shown, as plain text lines: P for each player,
        /// W the warehouse, R open requests, S dock stages, O open orders,
        /// G the day, and N the charges left on every node.
        /// </summary>
        private string Snapshot()
        {
            // Without a world, only the N line is sent.
            var sb = new System.Text.StringBuilder();
            if (m_World != null)
            {
                var w = m_World;
                foreach (var p in w.Players)
                {
                    // Players are identified by client id. Away players get their AwayBase id.
                    ulong id = ClientOf(p.Id);
                    var j = p.Job;
                    // P fields in order: client id, trade, job kind, target, start, end, off-trade
                    // flag and start point, then pockets, tool, jobs done, off-trade jobs, favour,
                    // meals today, buff end, requests filled, requests posted, delivered, away and
                    // peddler flags. StateRpc reads them by the same positions, f[1] to f[20].
                    sb.Append("P|").Append(id).Append('|').Append(p.Trades[0]).Append('|')
                      .Append(j == null ? "-" : j.Kind.ToString()).Append('|')
                      .Append(j?.Target ?? "-").Append('|').Append(Num(j?.Start ?? 0)).Append('|').Append(Num(j?.End ?? 0)).Append('|')
                      .Append(j != null && j.OffTrade ? '1' : '0').Append('|')
                      .Append(j != null && m_WorkingAt.TryGetValue(id, out int at) ? at : -1).Append('|');
                    // Pocket counts are written with commas, so the P line's pipe fields stay in
                    // place.
                    Counts(sb, p.Pockets.All); sb.Append('|')
                      .Append(p.ToolKind ?? "-").Append('|').Append(m_JobsDone.TryGetValue(p.Id, out var done) ? done : 0).Append('|')
                      .Append(p.OffTradeJobs).Append('|').Append(p.Favour).Append('|').Append(p.MealsEatenToday).Append('|')
                      .Append(Num(double.IsNegativeInfinity(p.BuffUntil) ? 0 : p.BuffUntil)).Append('|').Append(p.RequestsFilled)
                      .Append('|').Append(p.RequestsPosted).Append('|').Append(m_Delivered.TryGetValue(p.Id, out var deliv) ? deliv : 0).Append('|').Append(p.Away ? '1' : '0').Append('|')
                      .Append(p.PeddlerUsedToday ? '1' : '0').Append('\n');
                }
                // The warehouse line uses the same comma-separated counts as the pockets.
                sb.Append("W|"); Counts(sb, w.Warehouse.All); sb.Append('\n');
                // Open requests are separated by ';', each as id, poster client id, item, count
                // and posted time.
                sb.Append("R|");
                bool first = true;
                foreach (var r in w.Requests)
                {
                    if (!r.Open) continue;
                    if (!first) sb.Append(';');
                    sb.Append(r.Id).Append(',').Append(ClientOf(r.Poster)).Append(',')
                      .Append(r.Item).Append(',').Append(r.Count).Append(',').Append(Num(r.PostedAt));
                    first = false;
                }
                sb.Append('\n');

                // One S line per stage: name, complete flag and "item:delivered/needed" pairs.
                foreach (var s in w.Stages)
                {
                    sb.Append("S|").Append(s.Def.Name).Append('|')
                      .Append(s.Complete ? '1' : '0').Append('|');
                    bool f = true;
                    foreach (var need in s.Needs)
                    {
                        if (!f) sb.Append(',');
                        sb.Append(need.Item).Append(':').Append(s.Delivered.Get(need.Item))
                          .Append('/').Append(need.Count);
                        f = false;
                    }
                    sb.Append('\n');
                }
                // Only unfinished orders are sent. The last field joins the rewards, for example
                // "2 plank + 5 favour".
                foreach (var o in w.Orders)
                {
                    if (o.Complete) continue;
                    sb.Append("O|").Append(o.Def.Id).Append('|').Append(o.Def.Name).Append('|');
                    bool f = true;
                    foreach (var need in o.Def.Needs)
                    {
                        if (!f) sb.Append(',');
                        sb.Append(need.Item).Append(':').Append(o.Delivered.Get(need.Item)).Append('/').Append(need.Count);
                        f = false;
                    }
                    var rw = new List<string>();
                    foreach (var r in o.Def.RewardItems) rw.Add($"{r.Count} {r.Item}");
                    if (o.Def.RewardFavour > 0) rw.Add($"{o.Def.RewardFavour} favour");
                    sb.Append('|').Append(string.Join(" + ", rw)).Append('\n');
                }

                var ev = w.TodayEvent;
                // The event text has '|' replaced with '/', so it cannot break the field split.
                sb.Append("G|").Append(w.Day).Append('|').Append(ev?.Name ?? "").Append('|')
                  .Append((ev?.Text ?? "").Replace('|', '/')).Append('|').Append(Num(m_DayStart)).Append('|')
                  .Append(w.LargeGroup ? '1' : '0').Append('|').Append(Num(w.ProjectCompletedAt)).Append('|')
                  .Append(w.RequestsPosted).Append('|').Append(w.RequestsFilled).Append('|').Append(w.OrdersCompleted).Append('|')
                  .Append(ev?.Effect ?? "").Append('|').Append(w.CatFoundToday ? '1' : '0').Append('\n');
            }
            // Written with or without a world. Unlimited nodes are sent as -1, which StateRpc
            // skips.
            sb.Append("N|");
            var nodes = Interactable.All;
            for (int i = 0; i < m_Left.Length; i++)
                sb.Append(i == 0 ? "" : ",").Append(nodes[i].Unlimited ? -1 : m_Left[i]);
            return sb.ToString();
        }

        private static void ParseCounts(string s, Dictionary<string, int> into)
        {
            // Clears first, so an empty field leaves an empty map.
            into.Clear();
            if (s.Length == 0) return;
            foreach (string part in s.Split(','))
            {
                int colon = part.IndexOf(':');
                into[part.Substring(0, colon)] = int.Parse(part.Substring(colon + 1), Inv);
            }
        }

        private static void ParseProgress(string s, List<PartProgress> into)
        {
            into.Clear();
            if (s.Length == 0) return;
            foreach (string part in s.Split(','))
            {
                // "plank:2/5" gives item plank, 2 delivered and 5 needed.
                int colon = part.IndexOf(':'), slash = part.IndexOf('/');
                into.Add(new PartProgress
                {
                    Item = part.Substring(0, colon),
                    Delivered = int.Parse(part.Substring(colon + 1, slash - colon - 1), Inv),
                    Need = int.Parse(part.Substring(slash + 1), Inv),
                });
            }
        }

        /// <summary>Applies the host's snapshot. Everyone gets the same text.</summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void StateRpc(string snapshot)
        {
            // Runs on every peer, the host included, which is how the host's own views get filled.
            SnapshotsReceived++;
            var seen = new HashSet<ulong>();
            // These three lists are rebuilt from scratch. Settlers and Warehouse are updated in
            // place.
            Requests.Clear(); Stages.Clear(); Orders.Clear();
            foreach (string line in snapshot.Split('\n'))
            {
                // Skips the empty text after the last newline.
                if (line.Length < 2) continue;
                string[] f = line.Split('|');
                switch (f[0])
                {
                    case "P":
                    {
                        ulong id = ulong.Parse(f[1], Inv);
                        // SettlerView objects are reused across snapshots, so references held
                        // elsewhere stay current.
                        if (!Settlers.TryGetValue(id, out var s)) Settlers[id] = s = new SettlerView { ClientId = id };
                        seen.Add(id);
                        s.Trade = f[2]; s.JobKind = f[3] == "-" ? null : f[3]; s.JobTarget = f[4] == "-" ? null : f[4];
                        s.JobStart = double.Parse(f[5], Inv); s.JobEnd = double.Parse(f[6], Inv);
                        s.JobOffTrade = f[7] == "1"; s.JobAt = int.Parse(f[8], Inv); ParseCounts(f[9], s.Pockets);
                        s.Tool = f[10] == "-" ? null : f[10]; s.JobsDone = int.Parse(f[11], Inv);
                        s.OffTradeJobs = int.Parse(f[12], Inv); s.Favour = int.Parse(f[13], Inv); s.MealsToday = int.Parse(f[14], Inv);
                        s.BuffUntil = double.Parse(f[15], Inv); s.Filled = int.Parse(f[16], Inv);
                        // Length checks let a shorter P line leave the away and peddler flags
                        // false.
                        s.Posted = int.Parse(f[17], Inv); s.Delivered = int.Parse(f[18], Inv); s.Away = f.Length > 19 && f[19] == "1"; s.PeddlerUsed = f.Length > 20 && f[20] == "1";
                        break;
                    }
                    case "W": ParseCounts(f[1], Warehouse); break;
                    case "R":
                        if (f[1].Length > 0)
                            foreach (string part in f[1].Split(';'))
                            {
                                var c = part.Split(',');
                                // Poster is a client id, as ClientOf gave it on the host.
                                Requests.Add(new RequestView { Id = int.Parse(c[0], Inv), Poster = ulong.Parse(c[1], Inv),
                                    Item = c[2], Count = int.Parse(c[3], Inv), PostedAt = double.Parse(c[4], Inv) });
                            }
                        break;
                    case "S":
                        var st = new StageView { Name = f[1], Complete = f[2] == "1" };
                        ParseProgress(f[3], st.Parts);
                        Stages.Add(st);
                        break;
                    case "O":
                        // The reward text sits in f[4], after the needs in f[3].
                        var ord = new OrderView { Id = f[1], Name = f[2], Reward = f[4] };
                        ParseProgress(f[3], ord.Needs);
                        Orders.Add(ord);
                        break;
                    case "G":
                        Day = int.Parse(f[1], Inv); EventName = f[2]; EventText = f[3];
                        DayStartedAt = double.Parse(f[4], Inv); LargeGroup = f[5] == "1"; ProjectCompletedAt = double.Parse(f[6], Inv);
                        RequestsPosted = int.Parse(f[7], Inv); RequestsFilled = int.Parse(f[8], Inv); OrdersCompleted = int.Parse(f[9], Inv);
                        // A G line without the last two fields leaves the effect empty and
                        // CatFound false.
                        EventEffect = f.Length > 10 ? f[10] : ""; CatFound = f.Length > 11 && f[11] == "1";
                        break;
                    case "N":
                        var all = Interactable.All;
                        var vals = f[1].Split(',');
                        // Stops at whichever is shorter, the list sent or this peer's
                        // interactables.
                        for (int i = 0; i < vals.Length && i < all.Count; i++)
                        {
                            int left = int.Parse(vals[i], Inv);
                            // Negative values mark unlimited nodes and are not applied.
                            if (left >= 0) all[i].SetLeft(left);
                        }
                        break;
                }
            }
            // Settlers missing from this snapshot are removed. They are collected first because
            // the dictionary cannot change while it is enumerated.
            var gone = new List<ulong>();
            foreach (var id in Settlers.Keys)
                if (!seen.Contains(id)) gone.Add(id);
            foreach (var id in gone) Settlers.Remove(id);
        }

        //--- what the town feeds the rest of the game ---------------------

        public readonly Dictionary<ulong, SettlerView> Settlers = new();
        /// <summary>
        /// These view collections are filled only by StateRpc.
        /// </summary>
        public readonly Dictionary<string, int> Warehouse = new();
        public readonly List<RequestView> Requests = new();
        public readonly List<StageView> Stages = new();
        public readonly List<OrderView> Orders = new();

        /// <summary>Things carried that count toward the carry limit.</summary>
        public int CarryLoad(SettlerView v)
        {
            // Adds up only the items the recipes say count toward carrying.
            int n = 0;
            foreach (var kv in v.Pockets) if (Data.CountsTowardCarry(kv.Key)) n += kv.Value;
            return n;
        }

        /// <summary>All the parts one item still needs, across every stage.</summary>
        public int DockRemaining(string item)
        {
            // Max(0) keeps an over-delivered stage from lowering the total. Planks at 3/5 and 0/4
            // give 2 + 4 = 6.
            int n = 0;
            foreach (var s in Stages)
                foreach (var part in s.Parts)
                    if (part.Item == item) n += Mathf.Max(0, part.Need - part.Delivered);
            return n;
        }

        /// <summary>
        /// Returns "?" for a null view.
        /// </summary>
        public string NameOf(SettlerView v) => v != null ? v.Name : "?";

        /// <summary>Reads "item:count,item:count", skipping any part that does not parse.</summary>
        internal static List<ItemCount> ParseItemCounts(string s)
        {
            // Null reads as empty. colon > 0 skips parts with no kind, so "wood:3,bad,:2,stone:x"
            // gives only 3 wood. No range check is made on the counts.
            var outs = new List<ItemCount>();
            foreach (string p in (s ?? "").Split(','))
            {
                int colon = p.IndexOf(':');
                if (colon > 0 && int.TryParse(p.Substring(colon + 1), NumberStyles.Integer, Inv, out int n))
                    outs.Add(new ItemCount(p.Substring(0, colon), n));
            }
            return outs;
        }
    }
}
