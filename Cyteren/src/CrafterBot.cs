/*
 * Runs a bot for the local player that works through recipes until it holds one of each output,
 * asking the host for work and checking every finished job. Update drives a step machine. Decide
 * picks a gather, refine or craft and teleports there. Settle waits a round trip, then snapshots
 * the pockets and sends WorkRpc. Requested waits up to three seconds for a job or a failure, and
 * Working waits for the job to end before Check compares pocket changes and duration with the game
 * data. When the carry limit would be exceeded, MakeRoom pauses Update while a chain of Invokes
 * deposits items at the warehouse, and ReportJson summarises counts, errors and a timeline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using Cyteren.Core;
namespace Cyteren
{
    /// <summary>
    /// Crafts one of every recipe's output in turn, gathering and refining the
    /// missing inputs on the way, and settling after every move. After each job
    /// it checks the result and the duration against the game data (gather,
    /// refine, craft), counting off-trade jobs.
    ///
    /// When the next step would exceed the carry limit, everything the current
    /// recipe does not need is dropped off at the warehouse.
    /// </summary>
    public class CrafterBot : MonoBehaviour
    {
        public bool Done { get; private set; }
        public float DoneAfter { get; private set; } = -1f;
        public string GoalNow { get; private set; } = "";
        /// <summary>
        /// Decide, Settle, Requested, Working, then Decide again; a refusal while Requested or
        /// Working returns to Decide.
        /// </summary>
        enum Step { Decide, Settle, Requested, Working }
        Step m_Step;
        /// <summary>
        /// m_Until is the deadline of the current wait; m_StartedAt stays -1 until the run starts
        /// and is the origin of every timeline time.
        /// </summary>
        float m_Until, m_StartedAt = -1f;
        Interactable m_Target;
        int m_Option;
        Dictionary<string, int> m_Before;
        string m_Doing = "";
        /// <summary>
        /// Copied from the settler view when the job appears, because Working treats a cleared
        /// JobKind as the job's end and Check still needs these values.
        /// </summary>
        string m_JobKind, m_JobTarget; bool m_JobOff; double m_JobDur;
        /// <summary>
        /// Items and counts chosen by MakeRoom and deposited by DropOff.
        /// </summary>
        readonly List<(string item, int count)> m_Drops = new List<(string, int)>();
        /// <summary>
        /// Refusal reasons with their counts, sorted so the report lists them in a stable order.
        /// </summary>
        readonly SortedDictionary<string, int> m_Reasons = new SortedDictionary<string, int>();
        readonly List<string> m_RuleLog = new List<string>();
        readonly List<string> m_Timeline = new List<string>();
        int m_Refused, m_Jobs, m_OffTradeJobs, m_RuleErrors;
        int m_Teleports, m_Deposits;
        /// <summary>
        /// m_LastFail is filled by the economy's Failed event and read as a refusal in Requested
        /// and Working.
        /// </summary>
        bool m_Hooked; string m_LastFail;
        Interactable m_DropAt;
        void Update()
        {
            var eco = Economy.Instance; var me = PlayerMotor.Local;
            if (Done || eco == null || !eco.IsSpawned || me == null) return;
            var v = eco.Me; if (v == null) return;
            // Waits for all expected players before starting; once started, a later drop in player
            // count no longer pauses it.
            if (m_StartedAt < 0f && Boot.Instance != null && PlayerMotor.All.Count < Boot.Instance.Expect) return;
            // Subscribes once, on the first running frame.
            if (!m_Hooked) { eco.Failed += why => m_LastFail = why; m_Hooked = true; }
            if (m_StartedAt < 0f) m_StartedAt = Time.time;
            switch (m_Step)
            {
                case Step.Decide: Decide(eco, v, me); break;
                case Step.Settle:
                    if (Time.time >= m_Until)
                    {
                        m_LastFail = null;
                        // Snapshot taken just before the request, so Check can measure what the
                        // job gained and used.
                        m_Before = new Dictionary<string, int>(v.Pockets);
                        eco.WorkRpc(m_Target.Id, (byte)m_Option);
                        m_Step = Step.Requested; m_Until = Time.time + 3f;
                    }
                    break;
                case Step.Requested:
                    // A reported failure wins over the job starting.
                    if (m_LastFail != null) { Refused(m_LastFail); break; }
                    if (v.JobKind != null)
                    {
                        m_JobKind = v.JobKind; m_JobTarget = v.JobTarget;
                        m_JobOff = v.JobOffTrade;
                        m_JobDur = v.JobEnd - v.JobStart;
                        m_Step = Step.Working;
                    }
                    else if (Time.time > m_Until) Refused("no answer from the host");
                    break;
                case Step.Working:
                    if (m_LastFail != null) { Refused(m_LastFail); break; }
                    // JobKind clearing marks the job's end; it is checked and the next step is
                    // decided on a later frame.
                    if (v.JobKind == null) { Check(v); m_Step = Step.Decide; }
                    break;
            }
        }
        void Refused(string why)
        {
            // The 61st refusal ends the run.
            m_Refused++;
            m_Reasons[why] = m_Reasons.TryGetValue(why, out int c) ? c + 1 : 1;
            Debug.Log($"[SB] Crafter: '{m_Doing}' refused: {why}");
            m_Step = Step.Decide; m_LastFail = null;
            if (m_Refused > 60) Finish("gave up: too many refusals");
        }
        void Finish(string why)
        {
            Done = true; DoneAfter = Time.time - m_StartedAt;
            Debug.Log($"[SB] Crafter finished ({why}) after {DoneAfter:0} s: {m_Jobs} jobs, {m_Refused} refused, {m_RuleErrors} rule errors.");
        }
        /// <summary>
        /// The goal is the first recipe output not held at all. The first input short of its count
        /// is made by refining, and that refine's input is gathered when too little of it is held.
        /// Each branch checks the carry limit first and calls MakeRoom instead if the step would
        /// exceed it.
        /// </summary>
        void Decide(Economy eco, SettlerView v, PlayerMotor me)
        {
            var data = Economy.Data;
            string goal = null;
            foreach (var rec in data.Recipes.Values)
                if (v.Get(rec.Out) < 1) { goal = rec.Out; break; }
            if (goal == null) { Finish("made every part"); return; }
            GoalNow = goal;
            var recipe = data.Recipes[goal];
            // The first input still missing is refined, or its raw material
            // gathered at the nearest node.
            string raw = null;
            foreach (var c in recipe.Inputs)
                if (v.Get(c.Item) < c.Count) { raw = c.Item; break; }
            // All inputs are held, so craft at the bench of the recipe's trade, choosing its
            // matching craft option.
            if (raw == null) { Go(me, Bench(recipe.Trade), OptionIndex(Bench(recipe.Trade), OptionKind.Craft, goal), "craft " + goal); return; }
            var refi = data.RefineByOutput[raw];
            int load = eco.CarryLoad(v);
            // What the refine returns: the fixed off-trade amount when the refine's trade differs
            // from the settler's, else its normal output count.
            int back = refi.Trade != v.Trade ? data.OffTradeRefineOut : refi.OutCount;
            if (v.Get(refi.In) >= refi.InCount)
            {
                // Projected load after refining, never below the current load since max(InCount,
                // back) is added back. With load 18, InCount 2, back 3 and limit 20: 18 - 2 + 3 =
                // 19, so it refines.
                if (load - refi.InCount + Mathf.Max(refi.InCount, back) > data.CarryLimit)
                    MakeRoom(eco, v, me, recipe, refi.In);
                else Go(me, Bench(refi.Trade), 0, "refine " + refi.In + " for " + goal);
            }
            else
            {
                if (load + data.GatherYield > data.CarryLimit) { MakeRoom(eco, v, me, recipe, refi.In); return; }
                var node = NearestNode(refi.In, me.transform.position);
                // No non-empty node holds that input, so the step stays at Decide and tries again
                // next frame.
                if (node == null) { m_Until = Time.time + 1f; return; }
                Go(me, node, 0, "gather " + refi.In + " for " + goal);
            }
        }
        /// <summary>
        /// keepRaw is kept as well because it is the input of the refine the bot is working toward.
        /// </summary>
        void MakeRoom(Economy eco, SettlerView v, PlayerMotor me, RecipeDef rec, string keepRaw)
        {
            var data = Economy.Data;
            var wh = Warehouse();
            // Drop everything that counts toward the load and the recipe does
            // not need; failing that, drop the surplus beyond what it needs.
            var keep = new HashSet<string> { keepRaw };
            foreach (var c in rec.Inputs) keep.Add(c.Item);
            m_Drops.Clear();
            foreach (var p in v.Pockets)
                if (data.CountsTowardCarry(p.Key) && !keep.Contains(p.Key) && p.Value > 0)
                    m_Drops.Add((p.Key, p.Value));
            if (m_Drops.Count == 0)
            {
                foreach (var p in v.Pockets)
                {
                    // An item the recipe needs keeps its required count; keepRaw keeps at least
                    // enough for one refine. With 7 held and 4 needed, 3 are dropped.
                    int keepN = 0; foreach (var c in rec.Inputs) if (c.Item == p.Key) keepN = c.Count;
                    if (p.Key == keepRaw) keepN = Mathf.Max(keepN, data.RefineByInput[keepRaw].InCount);
                    if (data.CountsTowardCarry(p.Key) && p.Value > keepN) m_Drops.Add((p.Key, p.Value - keepN));
                }
                // Everything held is needed, so no trip would make room.
                if (m_Drops.Count == 0) { Finish("gave up: no room to carry " + rec.Out); return; }
            }
            m_DropAt = wh; m_Deposits++;
            m_Doing = "drop off at the warehouse";
            m_Timeline.Add($"{Time.time - m_StartedAt:0.0} {m_Doing}");
            Teleport(me, wh);
            // Disabling stops Update during the trip. DropOff and then Resume run by Invoke, each
            // after a fixed delay plus the round trip, and Resume re-enables the component and
            // returns to Decide.
            enabled = false;
            Invoke(nameof(DropOff), 0.5f + Rtt());
        }
        void DropOff()
        {
            var eco = Economy.Instance;
            // Deposits are sent without waiting for answers; if the economy is gone none are sent,
            // but Resume is still scheduled.
            if (eco != null) foreach (var dr in m_Drops) eco.DepositRpc(m_DropAt.Id, dr.item, dr.count);
            Invoke(nameof(Resume), 0.6f + Rtt());
        }
        void Resume()
        {
            enabled = true; m_Step = Step.Decide; m_LastFail = null;
        }
        void Go(PlayerMotor me, Interactable it, int option, string doing)
        {
            m_Target = it; m_Option = option; m_Doing = doing;
            Teleport(me, it);
            // The settle wait gives the teleport time to reach the host before the work request.
            m_Step = Step.Settle; m_Until = Time.time + 0.5f + Rtt();
            m_Timeline.Add($"{Time.time - m_StartedAt:0.0} {doing}");
        }
        void Teleport(PlayerMotor me, Interactable it)
        {
            // Horizontal direction perpendicular to the line from the stand point to the object,
            // used to place players side by side.
            var toward = Vector3.Cross(Vector3.up, it.transform.position - it.Stand);
            toward.y = 0f;
            // Owner id modulo 4 gives four slots at -1.35, -0.45, 0.45 or 1.35 units to the side,
            // so up to four bots stand apart.
            float side = (((int)(me.OwnerClientId % 4) - 1.5f)) * 0.9f;
            var target = it.Stand + (toward.sqrMagnitude > 0.01f ? toward.normalized * side : Vector3.zero);
            // Unlimited nodes keep the stand height; anything else is placed 1.1 above the shell
            // surface.
            target.y = it.Kind == InteractKind.Node && it.Unlimited
                ? it.Stand.y : Shell.Y(target.x, target.z) + 1.1f;
            // Already close, so there is no teleport, no turn and no count.
            if (Vector3.Distance(me.transform.position, target) < 0.8f) return;
            me.Teleport(target);
            // Look at the thing we are about to interact with.
            if (me.Input is StandStill still)
            {
                var dir = it.transform.position - it.Stand; dir.y = 0f;
                still.Yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            }
            m_Teleports++;
        }
        static float Rtt()
        {
            var nm = NetworkManager.Singleton;
            // The host, or no network, uses a fixed 0.1 s; a client uses the transport's round
            // trip to the server, converted from milliseconds.
            if (nm == null || nm.IsServer) return 0.1f;
            return nm.NetworkConfig.NetworkTransport.GetCurrentRtt(NetworkManager.ServerClientId) / 1000f;
        }
        /// <summary>
        /// First bench whose item equals the trade, or null.
        /// </summary>
        static Interactable Bench(string trade)
        {
            foreach (var b in Interactable.All)
                if (b.Kind == InteractKind.Bench && b.Item == trade) return b;
            return null;
        }
        static Interactable Warehouse()
        {
            foreach (var w in Interactable.All)
                if (w.Kind == InteractKind.Warehouse) return w;
            return null;
        }
        static int OptionIndex(Interactable it, OptionKind kind, string item)
        {
            var opts = Economy.OptionsFor(it);
            for (int i = 0; i < opts.Count; i++)
                if (opts[i].Kind == kind && opts[i].Item == item) return i;
            // Falls back to the first option when none matches.
            return 0;
        }
        Interactable NearestNode(string raw, Vector3 from)
        {
            Interactable best = null; float bd = float.MaxValue;
            // A limited node scores its distance plus 0 to 30. An unlimited node 25 away beats a
            // limited one 10 away only when the wobble exceeds 15, about half the time.
            foreach (var n in Interactable.All)
            {
                if (n.Kind != InteractKind.Node || n.Item != raw || n.Empty) continue;
                // Limited nodes get a random wobble so the choice spreads over them.
                float d = Vector3.Distance(from, n.Stand)
                        + (n.Unlimited ? 0f : UnityEngine.Random.value * 30f);
                if (d < bd) { bd = d; best = n; }
            }
            return best;
        }
        void Check(SettlerView v)
        {
            // Change since the snapshot in Settle; negative when the job used the item.
            int Gain(string item) { return v.Get(item) - (m_Before.TryGetValue(item, out int b) ? b : 0); }
            var data = Economy.Data;
            m_Jobs++; if (m_JobOff) m_OffTradeJobs++;
            string err = null;
            // Value checks run in order and a later failing one replaces the message; duration is
            // checked last and only reported when no other error was found.
            switch (m_JobKind)
            {
                case "Gather":
                {
                    // An off-trade gather is one by hand: its own yield, and slower.
                    int g = Gain(m_JobTarget), exp = m_JobOff ? data.ByHandYield : data.GatherYield;
                    if (g != exp) err = $"gather {m_JobTarget}: +{g}, expected +{exp}";
                    Expect(data.GatherSeconds, m_JobOff ? data.ByHandSecondsMultiplier : 1, ref err);
                    break;
                }
                case "Refine":
                {
                    var refi = data.RefineByInput[m_JobTarget];
                    int expOut = m_JobOff ? data.OffTradeRefineOut : refi.OutCount;
                    // The host's off-trade flag must match whether the refine belongs to another
                    // trade.
                    if (m_JobOff != (refi.Trade != v.Trade)) err = $"refine {refi.Out}: off-trade flag wrong";
                    if (Gain(refi.Out) != expOut) err = $"refine {refi.Out}{(m_JobOff ? " off-trade" : "")}: +{Gain(refi.Out)}, expected +{expOut}";
                    if (Gain(refi.In) != -refi.InCount) err = $"refine {refi.Out}: used {-Gain(refi.In)} {refi.In}, expected {refi.InCount}";
                    Expect(data.RefineSeconds, 1, ref err);
                    break;
                }
                case "Craft":
                {
                    var rec = data.Recipes[m_JobTarget];
                    if (m_JobOff != (rec.Trade != v.Trade)) err = $"craft {rec.Out}: off-trade flag wrong";
                    // A craft must give exactly one output and use exactly each input's count.
                    if (Gain(rec.Out) != 1) err = $"craft {rec.Out}: +{Gain(rec.Out)}";
                    foreach (var c in rec.Inputs) if (Gain(c.Item) != -c.Count) err = $"craft {rec.Out}: used {-Gain(c.Item)} {c.Item}, expected {c.Count}";
                    Expect(rec.Seconds, m_JobOff ? data.OffTradeCraftMultiplier : 1, ref err);
                    break;
                }
            }
            string what = $"{m_JobKind} {m_JobTarget}{(m_JobOff ? " (off-trade)" : "")} {m_JobDur:0.00}s";
            if (err != null) { m_RuleErrors++; m_RuleLog.Add(err); Debug.LogWarning($"[SB] Crafter rule error: {err}"); }
            m_Timeline.Add($"{Time.time - m_StartedAt:0.0}   done: {what}");
        }
        void Expect(double baseSeconds, double mult, ref string err)
        {
            double exp = baseSeconds * mult;
            // Tolerance is 0.05 s plus 1% of the expected time: expecting 4 s accepts 3.91 to 4.09
            // s.
            if (Math.Abs(m_JobDur - exp) > 0.05 + exp * 0.01 && err == null)
                err = $"{m_JobKind} {m_JobTarget}: took {m_JobDur:0.00}s, expected {exp:0.00}s";
        }
        /// <summary>JSON member for the results file.</summary>
        public string ReportJson(Economy eco)
        {
            var ci = CultureInfo.InvariantCulture;
            var v = eco?.Me;
            var o = new StringBuilder();
            // Builds one member of a larger JSON object, ending with a comma; the seconds value
            // uses the invariant culture so its decimal prints with a dot.
            o.Append("  \"crafter\": {\n");
            o.Append($"    \"done\": {(Done ? "true" : "false")},\n");
            // Before the run starts m_StartedAt is -1, clamped to 0 here so the figure is the game
            // time so far.
            o.Append($"    \"seconds\": {(Done ? DoneAfter : Time.time - Mathf.Max(0f, m_StartedAt)).ToString("0.0", ci)},\n");
            o.Append($"    \"goalNow\": \"{GoalNow}\",\n");
            o.Append($"    \"jobs\": {m_Jobs}, \"offTradeJobs\": {m_OffTradeJobs}, \"refused\": {m_Refused}, \"teleports\": {m_Teleports}, \"dropOffs\": {m_Deposits},\n");
            o.Append($"    \"ruleErrors\": {m_RuleErrors},\n");
            o.Append($"    \"ruleLog\": [").Append(Quoted(m_RuleLog)).Append("],\n");
            var reasons = new List<string>();
            foreach (var kv in m_Reasons) reasons.Add($"{kv.Key} x{kv.Value}");
            o.Append($"    \"refusedWhy\": [").Append(Quoted(reasons)).Append("],\n");
            o.Append($"    \"myPockets\": \"").Append(v == null ? "" : Economy.PocketString(v.Pockets)).Append("\",\n");
            o.Append($"    \"timeline\": [").Append(Quoted(m_Timeline)).Append("]\n");
            o.Append("  },\n");
            return o.ToString();
        }
        static string Quoted(List<string> list)
        {
            var parts = new List<string>();
            // Backslashes become slashes and double quotes become single quotes, so an entry
            // cannot break out of its JSON string.
            foreach (var s in list) parts.Add("\"" + s.Replace("\\", "/").Replace("\"", "'") + "\"");
            return string.Join(", ", parts);
        }
    }
}
