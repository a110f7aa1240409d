using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using Cyteren.Core;

namespace Cyteren
{
    /// <summary>
    /// A crew of bots playing the whole trade economy. Each bot picks the single
    /// next thing its own settler needs and does it.
    /// </summary>
    public class TeamBot : MonoBehaviour
    {
        enum Step { Decide, Settle, Wait, Working }

        Step m_Step;
        string m_Doing = "";
        float m_Until;
        float m_StartedAt = -1f;
        int m_SnapAtSend;
        Interactable m_At;
        System.Action m_Send;
        bool m_IsWork;
        string m_LastFail;

        // Idle time and the reasons for refusals, kept for the report.
        float m_IdleSince = -1f;
        public bool Tools = true;

        readonly SortedDictionary<string, int> m_Reasons = new SortedDictionary<string, int>();
        readonly Dictionary<int, float> m_MyRequestSeenAt = new Dictionary<int, float>();

        bool m_Hooked;

        int m_Jobs, m_Off, m_Refused, m_Posts, m_Fills, m_Deliveries;
        int m_ToolsGiven, m_Meals, m_Withdrawals, m_DropOffs, m_FavourSpent, m_Orders, m_CatSearches;
        float m_Idle;

        bool m_SawJob;

        /// <summary>How long a bot waits for someone else to fill a request of its
        /// own before making the part itself — scaled with WorkScale like every
        /// other in-game interval.</summary>
        static float Patience => 90f * Economy.WorkScale + 2f;

        void Update()
        {
            var eco   = Economy.Instance;
            var me    = PlayerMotor.Local;
            if (eco == null || !eco.IsSpawned || me == null) return;
            var v = eco.Me;
            if (v == null) return;
            // Wait until the expected number of settlers has arrived.
            if (m_StartedAt < 0f && Boot.Instance != null &&
                eco.Settlers.Count < Boot.Instance.Expect) return;
            // Subscribed once. Each refusal overwrites the last, and Settle clears it before every
            // send.
            if (!m_Hooked) { eco.Failed += why => m_LastFail = why; m_Hooked = true; }
            if (m_StartedAt < 0f)
            {
                m_StartedAt = Time.time;
                Debug.Log($"[SB] Team bot ({v.Trade}) starts.");
            }

            // The town is built. Everyone stops working for the dock and
            // fills villager orders, at most one attempt a second.
            if (eco.ProjectComplete && m_Step == Step.Decide)
            {
                if (Time.time >= m_Until)
                {
                    m_Until = Time.time + 1f;
                    // An empty goal list reserves nothing for goals, since no dock work is left.
                    var spare = SpareOrder(eco, v, new List<string>());
                    if (spare != null)
                    {
                        var board = Find(InteractKind.OrderBoard);
                        Go(board, "villager order", false,
                            () => { eco.OrderRpc(board.Id, spare); m_Orders++; });
                    }
                }
                // Returning here keeps Decide from planning dock work once the project is
                // complete.
                return;
            }

            switch (m_Step)
            {
                case Step.Decide: m_LastFail = null; Decide(eco, v, me); break;

                case Step.Settle:
                    if (Time.time < m_Until) break;
                    // Records the snapshot count before sending, so only a later snapshot can
                    // count as showing the result.
                    m_SnapAtSend = eco.SnapshotsReceived;
                    // Clears any earlier refusal so it is not blamed on this send.
                    m_LastFail = null;
                    m_Send();
                    m_Step = m_IsWork ? Step.Working : Step.Wait;
                    m_Until = Time.time + Rtt() + 0.35f;
                    break;

                case Step.Wait:
                    // The host says why it refused.
                    if (m_LastFail != null) { Refused(m_LastFail); break; }
                    // Leaves only once a snapshot newer than the send has arrived and the minimum
                    // wait is over. Otherwise it gives up 3 seconds after m_Until.
                    if (eco.SnapshotsReceived > m_SnapAtSend && Time.time >= m_Until)
                    {
                        m_Step = Step.Decide;
                    }
                    else if (Time.time > m_Until + 3f)
                    {
                        m_Step = Step.Decide;
                    }
                    break;

                case Step.Working:
                    if (m_LastFail != null) { Refused(m_LastFail); break; }
                    // JobKind stays set while the host runs the job. The job counts only after it
                    // has been seen set and then cleared.
                    if (v.JobKind != null)
                        // Counted only once the job is done.
                        { m_SawJob = true; }
                    else if (m_SawJob || Time.time > m_Until + 3f)
                    {
                        if (m_SawJob) m_Jobs++;
                        m_SawJob = false;
                        m_Step = Step.Decide;
                    }
                    break;
            }
        }

        /// <summary>The host refused a job — count it, keep the reason, and replan.</summary>
        void Refused(string why)
        {
            m_Refused++;
            m_Reasons[why] = m_Reasons.TryGetValue(why, out var k) ? k + 1 : 1;
            m_LastFail = null; m_SawJob = false;
            m_Step = Step.Decide;
        }

        /// <summary>Head for something and, once standing beside it, do it exactly
        /// once.</summary>
        void Go(Interactable at, string doing, bool work, System.Action send)
        {
            m_At = at; m_Doing = doing; m_IsWork = work; m_Send = send; m_IdleSince = -1f;
            var me = PlayerMotor.Local;
            bool moved = at != null && TeleportNear(me, at.Stand, at.transform.position);
            m_Step = Step.Settle;
            // There is no settle delay when the bot did not move. That covers a null target and
            // already standing within 1.2.
            m_Until = Time.time + (moved ? 0.5f + Rtt() : 0f);
        }

        /// <summary>Walk over to another settler before handing something to it.</summary>
        void GoToSettler(PlayerMotor them, string doing, System.Action send)
        {
            m_Doing = doing; m_IsWork = false; m_Send = send; m_IdleSince = -1f;
            var me = PlayerMotor.Local;
            var spot = them.transform.position;
            var side = new Vector3(1.6f, 0f, 0f);
            TeleportNear(me, new Vector3(spot.x + side.x,
                Shell.Y(spot.x + side.x, spot.z) + 1.1f, spot.z + side.z), spot, exact: true);
            m_Step = Step.Settle;
            m_Until = Time.time + 0.6f + Rtt();
        }

        /// <summary>Move next to <paramref name="thing"/> from <paramref name="stand"/>,
        /// offset sideways per bot so several bots do not stand on the same spot.
        /// Returns false when already close enough.</summary>
        static bool TeleportNear(PlayerMotor me, Vector3 stand, Vector3 thing, bool exact = false)
        {
            var p = stand;
            if (!exact)
            {
                var side = Vector3.Cross(Vector3.up, thing - stand);
                side.y = 0;
                // Gives each bot one of four sideways offsets. OwnerClientId % 4 of 0..3 maps to
                // -1.35, -0.45, 0.45 or 1.35. Ids four apart share the same spot.
                float step = ((int)(me.OwnerClientId % 4) - 1.5f) * 0.9f;
                // When the thing lies straight above or below the stand, the cross product is near
                // zero and no offset is applied.
                if (side.sqrMagnitude > 0.01f) p += side.normalized * step;
                // Where Shell.R at the shifted point is under 0.92, height is raised to 1.1 above
                // Shell.Y there, but never below the stand's own height.
                if (Shell.R(p.x, p.z) < 0.92f)
                    p.y = Mathf.Max(stand.y, Shell.Y(p.x, p.z) + 1.1f);
            }
            if (Vector3.Distance(me.transform.position, p) < 1.2f) return false;
            me.Teleport(p);
            // Teleporting moves the body but not the head — face the thing.
            if (me.Input is StandStill s)
            {
                var to = thing - p; to.y = 0;
                // Atan2(x, z) makes yaw 0 face +z. For example, a target along +x gives 90
                // degrees.
                if (to.sqrMagnitude > 0.01f) s.Yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            }
            return true;
        }

        /// <summary>Round-trip time to the server in seconds.</summary>
        static float Rtt()
        {
            var nm = NetworkManager.Singleton;
            // On the server, a fixed 0.1 s is used. The transport reports milliseconds, hence the
            // division by 1000.
            return nm == null || nm.IsServer
                ? 0.1f
                : nm.NetworkConfig.NetworkTransport.GetCurrentRtt(NetworkManager.ServerClientId) / 1000f;
        }

        static Interactable Find(InteractKind kind, string item = null)
        {
            foreach (var it in Interactable.All)
                if (it.Kind == kind && !it.Hidden && (item == null || it.Item == item)) return it;
            return null;
        }

        static int Covered(Economy eco, string part)
        {
            int have = eco.Warehouse.TryGetValue(part, out var whv) ? whv : 0;
            foreach (var s in eco.Settlers.Values)
            {
                // Away settlers add nothing.
                if (s.Away) continue;   // off the roster: its pockets are not on the site
                have += s.Get(part);
                // A craft in progress for this part counts as one more unit, so it is not planned
                // twice.
                if (s.JobKind == "Craft" && s.JobTarget == part) have++;
            }
            return have;
        }

        static bool TradePresent(Economy eco, string trade)
        {
            foreach (var s in eco.Settlers.Values) if (s.Trade == trade && !s.Away) return true;
            return false;
        }

        static bool Owns(Economy eco, SettlerView me, string trade)
        {
            if (me.Trade == trade) return true;
            // A trade held by another present settler belongs to them. A trade nobody present
            // holds falls to the present settler with the lowest client id.
            if (TradePresent(eco, trade)) return false;
            ulong low = ulong.MaxValue;
            foreach (var s in eco.Settlers.Values) if (!s.Away) low = System.Math.Min(low, s.ClientId);
            return low == me.ClientId;
        }

        List<string> Goals(Economy eco, SettlerView me)
        {
            var d = Economy.Data;
            var g = new List<string>();
            if (Tools && d.ToolItem != null && Owns(eco, me, d.Recipes[d.ToolItem].Trade))
            {
                int hands = 0;
                // Needs one tool per present settler without one, minus tools already covered. For
                // example, 3 empty hands with 1 covered adds 2 tool goals.
                foreach (var s in eco.Settlers.Values) if (s.Tool == null && !s.Away) hands++;
                for (int i = Covered(eco, d.ToolItem); i < hands; i++) g.Add(d.ToolItem);
            }

            var asked = new HashSet<string>();
            foreach (var st in eco.Stages)
                foreach (var p in st.Parts)
                {
                    if (!asked.Add(p.Item)) continue;   // each part counted once across stages
                    if (!d.Recipes.TryGetValue(p.Item, out var r) || !Owns(eco, me, r.Trade)) continue;
                    // A negative need adds nothing. Goals end up tools first, then parts in stage
                    // order.
                    int need = eco.DockRemaining(p.Item) - Covered(eco, p.Item);
                    for (int i = 0; i < need; i++) g.Add(p.Item);
                }
            return g;
        }

        /// <summary>What the first <paramref name="k"/> goals consume.</summary>
        static Dictionary<string, int> InputsFor(List<string> goals, int k)
        {
            var need = new Dictionary<string, int>();
            // Only the first k goals count, so callers look just one to three crafts ahead.
            for (int i = 0; i < goals.Count && i < k; i++)
                foreach (var c in Economy.Data.Recipes[goals[i]].Inputs)
                    need[c.Item] = need.TryGetValue(c.Item, out var v) ? v + c.Count : c.Count;
            return need;
        }

        /// <summary>The lowest client id among settlers that are present.</summary>
        static ulong LowestPresent(Economy eco)
        {
            ulong low = ulong.MaxValue;
            foreach (var s in eco.Settlers.Values) if (!s.Away) low = System.Math.Min(low, s.ClientId);
            return low;
        }

        static int Get(Dictionary<string, int> m, string k) => m.TryGetValue(k, out var v) ? v : 0;

        /// <summary>Is this refined part something <b>this settler's own trade</b> makes?</summary>
        static bool IsMine(SettlerView me, string refined) =>
            Economy.Data.RefineByOutput.TryGetValue(refined, out var r) && r.Trade == me.Trade;

        /// <summary>Everything this bot has asked for and not been given — so it
        /// posts each shortfall once instead of refiling the same request every
        /// time its pocket empties.</summary>
        static int OpenRequestTotal(Economy eco, ulong poster, string item)
        {
            int n = 0;
            foreach (var r in eco.Requests)
                if (r.Poster == poster && r.Item == item) n += r.Count;
            return n;
        }

        /// <summary>How much of this refined part is needed: by the own goals and by
        /// other settlers' open requests.</summary>
        static int OwnRefinedNeeded(Economy eco, SettlerView me, List<string> goals, string refined)
        {
            // Only the first two goals count, plus all of other settlers' open requests.
            int n = Get(InputsFor(goals, 2), refined);
            foreach (var r in eco.Requests)
                if (r.Poster != me.ClientId && r.Item == refined) n += r.Count;
            return n;
        }

        /// <summary>The raw a settler has to bring to refine its own trade's shortfall.</summary>
        static int RawNeeded(Economy eco, SettlerView me, List<string> goals, string raw)
        {
            if (!Economy.Data.RefineByInput.TryGetValue(raw, out var r) || r.Trade != me.Trade) return 0;
            int shortfall = OwnRefinedNeeded(eco, me, goals, r.Out) - me.Get(r.Out);
            if (shortfall <= 0) return 0;
            int yield = r.OutCount;
            // Rounds the shortfall up to whole refine batches, then converts batches to raw. For
            // example, a shortfall of 5 with OutCount 2 and InCount 3 gives (5 + 1) / 2 = 3
            // batches, so 9 raw.
            return (shortfall + yield - 1) / yield * r.InCount;
        }

        void Decide(Economy eco, SettlerView v, PlayerMotor me)
        {
            var d = Economy.Data;
            var goals = Goals(eco, v);

            // 1. Parts the dock is still short of are delivered first.
            foreach (var p in v.Pockets)
                if (d.IsKind(p.Key, ItemKind.Part) && eco.DockRemaining(p.Key) > 0)
                { var dock = Find(InteractKind.DockSite); Go(dock, "deliver parts", false,
                      () => { eco.DeliverRpc(dock.Id); m_Deliveries++; }); return; }

            // 1b. Hand a spare tool to the first settler without one, in trade order.
            if (d.ToolItem != null && v.Get(d.ToolItem) > 0)
            {
                SettlerView need = null;
                foreach (var tradeId in d.TradeOrder)
                {
                    foreach (var s in eco.Settlers.Values)
                        if (s.Tool == null && !s.Away && s.Trade == tradeId) { need = s; break; }
                    // The inner break only leaves the settler scan. This stops the trade scan once
                    // someone is found.
                    if (need != null) break;
                }
                if (need != null)
                {
                    // The tool is tied to the recipient's own refine input. Gather adds the bonus
                    // only when Tool equals the raw being gathered.
                    string raw = d.Trades[need.Trade].Refine.In;
                    if (need.ClientId == v.ClientId)
                    { Go(null, "use my tool", false, () => { eco.GiveToolRpc(v.ClientId, raw); m_ToolsGiven++; }); return; }
                    PlayerMotor them = null;
                    // If several motors share the owner id, the last one wins.
                    foreach (var pm in PlayerMotor.All) if (pm.OwnerClientId == need.ClientId) them = pm;
                    if (them != null)
                    { ulong to = need.ClientId;
                      GoToSettler(them, "give a tool to " + need.Name, () => { eco.GiveToolRpc(to, raw); m_ToolsGiven++; }); return; }
                }
            }

            // 2. Eat when a meal is spare beyond what the next goal consumes.
            int mealsAhead = Get(InputsFor(goals, 1), d.MealItem);
            // Eats only below the daily cap, after the current buff has ended, and with more meals
            // held than the first goal consumes.
            if (v.MealsToday < d.MealsPerDay && v.Get(d.MealItem) > mealsAhead && eco.Now >= v.BuffUntil)
            { Go(null, "eat", false, () => { eco.EatRpc(); m_Meals++; }); return; }

            // 3. The request board: post what is needed, fill what can be filled.
            var board = Find(InteractKind.RequestBoard);
            var acts = BoardActions(eco, v, goals, board);
            if (acts.Count > 0)
            {
                // Every board action runs in one visit, in the order fill, post, raw post, meal
                // post, cancel, favour.
                Go(board, "request board", false, () => { foreach (var a in acts) a(); });
                return;
            }

            // 4. Draw from the warehouse what this settler's goals need.
            var wh = Find(InteractKind.Warehouse);
            int room = d.CarryLimit - eco.CarryLoad(v);
            foreach (var stock in eco.Warehouse)
            {
                // Parts and other kinds get a wish of 0. A negative wish means nothing is taken.
                int wish = d.IsKind(stock.Key, ItemKind.Raw)
                    ? RawNeeded(eco, v, goals, stock.Key) - v.Get(stock.Key)
                    : d.IsKind(stock.Key, ItemKind.Refined)
                        ? Get(InputsFor(goals, 2), stock.Key) - v.Get(stock.Key)
                        : 0;
                // Bounded by the wish, the stock and the free carry room.
                int take = Mathf.Min(wish, stock.Value, room);
                if (take > 0)
                { string item = stock.Key;
                  Go(wh, "take from the warehouse", false,
                      () => { eco.ChestRpc(wh.Id, item, take, false); m_Withdrawals++; }); return; }
            }

            // 4b. A lost cat: only the settler with the lowest id goes searching.
            if (eco.EventEffect == EventEffects.LostCat && !eco.CatFound
                && v.JobKind == null && LowestPresent(eco) == v.ClientId)
            {
                var cat = Interactable.Get(Economy.CatSpotToday(eco.Day));
                if (cat != null && !cat.Hidden)
                { Go(cat, "search for the cat", true,
                      () => { eco.WorkRpc(cat.Id, (byte)0); m_CatSearches++; }); return; }
            }

            // 5. Work.
            if (ChooseJob(eco, v, goals)) return;

            // 6. Nothing needed — fill a villager order.
            string order = SpareOrder(eco, v, goals);
            if (order != null)
            { var ob = Find(InteractKind.OrderBoard);
              Go(ob, "villager order", false, () => { eco.OrderRpc(ob.Id, order); m_Orders++; }); return; }

            // Marks when idling began and adds each idle frame's time to the total.
            if (m_IdleSince < 0f) m_IdleSince = Time.time;
            m_Idle += Time.deltaTime;
        }

        /// <summary>What to do at the request board: fill other settlers' requests
        /// from this pocket, post own shortfalls, cancel stale own requests and
        /// spend favour on the own trade's raw.</summary>
        List<System.Action> BoardActions(Economy eco, SettlerView v, List<string> goals, Interactable board)
        {
            var d = Economy.Data;
            var acts = new List<System.Action>();
            // Fills modelled earlier in the loop reduce what later requests can draw on.
            var pocket = new Dictionary<string, int>(v.Pockets);   // modelled draw-downs

            // Fill requests, keeping back what the next goal needs and what the
            // poster can still carry.
            var need = InputsFor(goals, 1);
            // Tracks each poster's remaining carry room across several fills in this visit.
            var spoken = new Dictionary<ulong, int>();
            foreach (var r in eco.Requests)
            {
                if (r.Poster == v.ClientId) continue;
                // Refined parts of this settler's own trade are not held back for the next goal.
                int reserved = IsMine(v, r.Item) ? 0 : Get(need, r.Item);
                int spare = Get(pocket, r.Item) - reserved;
                // Only whole requests are filled, and only for posters who are present.
                if (spare < r.Count
                    || !eco.Settlers.TryGetValue(r.Poster, out var poster) || poster.Away) continue;
                if (!spoken.TryGetValue(r.Poster, out int left))
                    left = d.CarryLimit - eco.CarryLoad(poster);
                if (left < r.Count) continue;
                spoken[r.Poster] = left - r.Count;
                pocket[r.Item] = Get(pocket, r.Item) - r.Count;
                int id = r.Id;
                acts.Add(() => { eco.FillRequestRpc(board.Id, id); m_Fills++; });
            }

            // Posts and cancellations share the refined needs.
            var refinedNeed = InputsFor(goals, 2);

            foreach (var kv in refinedNeed)
            {
                // Only refined parts that other trades make are requested.
                if (IsMine(v, kv.Key)) continue;
                if (!d.IsKind(kv.Key, ItemKind.Refined)) continue;
                // Subtracts what is held and what is already posted, so a shortfall is posted
                // once.
                int missing = kv.Value - v.Get(kv.Key) - OpenRequestTotal(eco, v.ClientId, kv.Key);
                if (missing <= 0) continue;
                string item = kv.Key;
                acts.Add(() => { eco.PostRequestRpc(board.Id, item, missing); m_Posts++; });
            }

            // The own refinery's raw input is requested too.
            var myRaw = d.Trades[v.Trade].Refine.In;
            // Raw is posted in lots of 4, and only when at least 4 are short and no raw request is
            // open.
            if (RawNeeded(eco, v, goals, myRaw) - v.Get(myRaw) >= 4
                && OpenRequestTotal(eco, v.ClientId, myRaw) == 0)
                acts.Add(() => { eco.PostRequestRpc(board.Id, myRaw, 4); m_Posts++; });

            // Meals are requested only when another settler has the trade that
            // makes them.
            bool baker = false;
            foreach (var s in eco.Settlers.Values)
                if (s.ClientId != v.ClientId && s.Trade == d.RefineByOutput[d.MealItem].Trade) baker = true;
            if (baker && v.MealsToday < d.MealsPerDay && v.Get(d.MealItem) == 0
                && OpenRequestTotal(eco, v.ClientId, d.MealItem) == 0)
                acts.Add(() => { eco.PostRequestRpc(board.Id, d.MealItem, 1); m_Posts++; });

            // Cancel own requests that are no longer needed.
            foreach (var r in eco.Requests)
            {
                if (r.Poster != v.ClientId) continue;
                bool stale;
                // A meal request no goal needs is stale once the daily meals are done or a meal is
                // held.
                if (r.Item == d.MealItem && Get(refinedNeed, d.MealItem) == 0)
                    stale = v.MealsToday >= d.MealsPerDay || v.Get(d.MealItem) > 0;
                else if (d.IsKind(r.Item, ItemKind.Raw))
                    stale = RawNeeded(eco, v, goals, r.Item) - v.Get(r.Item) <= 0;
                else
                    stale = Get(refinedNeed, r.Item) - v.Get(r.Item) <= 0;
                if (stale)
                {
                    int id = r.Id;
                    acts.Add(() => { eco.CancelRequestRpc(board.Id, id); });
                }
            }

            // Favour spend: buy the own trade's raw when it is short and there is
            // pocket room for it.
            if (v.Favour >= d.FavourSpendCost
                && RawNeeded(eco, v, goals, myRaw) - v.Get(myRaw) > 0
                && d.CarryLimit - eco.CarryLoad(v) >= d.FavourSpendRawCount)
            {
                acts.Add(() => { eco.FavourRpc(board.Id, myRaw); m_FavourSpent++; });
            }
            return acts;
        }

        // ── Work ────────────────────────────────────────────────────────────────

        bool ChooseJob(Economy eco, SettlerView v, List<string> goals)
        {
            var d = Economy.Data;

            // Craft first whatever goal is fully stocked.
            foreach (var g in goals)
            {
                var recipe = d.Recipes[g];
                bool full = true;
                // A goal is crafted only when every input is held in full.
                foreach (var inCount in recipe.Inputs) if (v.Get(inCount.Item) < inCount.Count) full = false;
                if (full)
                {
                    var bench = Find(InteractKind.Bench, recipe.Trade);
                    // Option falls back to index 0 when no matching craft option exists.
                    int opt = Option(bench, OptionKind.Craft, g);
                    Go(bench, $"craft {g}", true, () => eco.WorkRpc(bench.Id, (byte)opt));
                    return true;
                }
            }

            var own = d.Trades[v.Trade].Refine;
            if (OwnRefinedNeeded(eco, v, goals, own.Out) - v.Get(own.Out) > 0
                && Produce(eco, v, own.In)) return true;

            // Make an own requested part off-trade once nobody of its trade is
            // present or the request has waited longer than Patience.
            foreach (var r in eco.Requests)
            {
                if (r.Poster != v.ClientId) continue;
                // The patience timer starts the first time this check sees the request, not when
                // it was posted.
                if (!m_MyRequestSeenAt.ContainsKey(r.Id)) m_MyRequestSeenAt[r.Id] = Time.time;
                // Meals are never made off-trade here.
                if (!d.IsKind(r.Item, ItemKind.Refined) || r.Item == d.MealItem) continue;
                var rec = d.RefineByOutput[r.Item];
                // Waits out Patience while the request's trade is present. For example, WorkScale
                // 1 gives 92 s.
                if (Time.time - m_MyRequestSeenAt[r.Id] < Patience && TradePresent(eco, rec.Trade)) continue;
                if (Produce(eco, v, rec.In)) { m_Off++; return true; }
            }

            // Last, gather raw that other settlers have requested.
            foreach (var r in eco.Requests)
                if (r.Poster != v.ClientId && d.IsKind(r.Item, ItemKind.Raw)
                    && v.Get(r.Item) < r.Count && Gather(eco, v, r.Item)) return true;

            return false;
        }

        /// <summary>The first villager order this pocket can contribute to without
        /// giving away anything still needed elsewhere.</summary>
        string SpareOrder(Economy eco, SettlerView v, List<string> goals)
        {
            var d = Economy.Data;
            var need = InputsFor(goals, 3);

            foreach (var o in eco.Orders)
            {
                bool contributed = false;
                bool canFill = true;
                foreach (var p in o.Needs)
                {
                    // Gives the smaller of what is held and what the order still lacks.
                    int give = Mathf.Min(v.Get(p.Item), p.Need - p.Delivered);
                    if (give <= 0) continue;
                    // What this item is already spoken for: goals, the day's meals and
                    // the dock's remaining parts.
                    int claimed = Get(need, p.Item);
                    // Meals still to eat today stay reserved.
                    if (p.Item == d.MealItem) claimed += Mathf.Max(0, d.MealsPerDay - v.MealsToday);
                    if (d.IsKind(p.Item, ItemKind.Part)) claimed += Mathf.Max(0, eco.DockRemaining(p.Item));
                    // An order is skipped whole if any of its items is one another settler has
                    // requested from this one.
                    if (IsRequestedFromMe(eco, v, p.Item)) { canFill = false; break; }
                    if (v.Get(p.Item) - claimed < give) { canFill = false; break; }
                    contributed = true;
                }
                // An order qualifies only if at least one of its items gets a contribution and
                // none is blocked.
                if (contributed && canFill) return o.Id;
            }
            return null;
        }

        static int Option(Interactable it, OptionKind kind, string item)
        {
            var opts = Economy.OptionsFor(it);
            for (int i = 0; i < opts.Count; i++)
                if (opts[i].Kind == kind && opts[i].Item == item) return i;
            return 0;
        }

        /// <summary>Refine a raw when enough of it is held, otherwise gather it —
        /// and make room first when the result would not fit in the pocket.</summary>
        bool Produce(Economy eco, SettlerView v, string raw)
        {
            var d = Economy.Data;
            var recipe = d.RefineByInput[raw];
            if (v.Get(raw) >= recipe.InCount)
            {
                // Refining off-trade yields OffTradeRefineOut instead of the recipe's own output
                // count.
                int yield = recipe.Trade == v.Trade ? recipe.OutCount : d.OffTradeRefineOut;
                // Checks the load with the inputs removed plus the larger of input and output, so
                // the pocket fits on either side of the swap. For example, load 8, InCount 2,
                // yield 3 gives 8 - 2 + 3 = 9, which passes a limit of 10.
                if (eco.CarryLoad(v) - recipe.InCount + Mathf.Max(recipe.InCount, yield) > d.CarryLimit)
                    return MakeRoom(eco, v, raw, recipe.InCount);
                var bench = Find(InteractKind.Bench, recipe.Trade);
                Go(bench, $"refine {raw}", true, () => eco.WorkRpc(bench.Id, (byte)0));
                return true;
            }
            return Gather(eco, v, raw);
        }

        bool Gather(Economy eco, SettlerView v, string raw)
        {
            var d = Economy.Data;
            int got = d.GatherYield + (v.Tool == raw ? d.ToolGatherBonus : 0);
            // With no room for a full gather, including the tool bonus, it makes room instead,
            // keeping what it holds of this raw.
            if (eco.CarryLoad(v) + got > d.CarryLimit) return MakeRoom(eco, v, raw, v.Get(raw));

            // Nearest non-empty source, with limited sources jittered so bots spread out.
            Interactable src = null;
            float sd = float.MaxValue;
            var me = PlayerMotor.Local;
            foreach (var n in Interactable.All)
            {
                if (n.Kind != InteractKind.Node || n.Item != raw || n.Empty) continue;
                // Limited nodes get up to 30 added at random so bots spread out. Unlimited nodes
                // go by distance alone.
                float dist = Vector3.Distance(me.transform.position, n.Stand) + (n.Unlimited ? 0f : Random.value * 30f);
                if (dist < sd) { sd = dist; src = n; }
            }
            if (src == null) return false;

            var node = src;
            Go(node, $"gather {raw}", true, () => eco.WorkRpc(node.Id, (byte)0));
            return true;
        }

        /// <summary>Deposit surplus raw at the warehouse or, if there is none, refined
        /// stock beyond what the goals need and nobody requests from this settler.</summary>
        bool MakeRoom(Economy eco, SettlerView v, string keepRaw, int keepCount)
        {
            var d = Economy.Data;
            var wh = Find(InteractKind.Warehouse);
            var drops = new List<(string item, int count)>();

            foreach (var pair in v.Pockets)
                if (d.IsKind(pair.Key, ItemKind.Raw))
                {
                    // Keeps back keepCount of the raw about to be refined or gathered. Every
                    // other raw is dropped.
                    int extra = pair.Key == keepRaw ? pair.Value - keepCount : pair.Value;
                    if (extra > 0) drops.Add((pair.Key, extra));
                }
            // Refined stock is dropped only when there is no raw to drop, and only the part beyond
            // the first two goals' needs.
            if (drops.Count == 0)
            {
                var need = InputsFor(Goals(eco, v), 2);
                foreach (var pair in v.Pockets)
                    if (d.IsKind(pair.Key, ItemKind.Refined) && pair.Value > Get(need, pair.Key)
                        && !IsRequestedFromMe(eco, v, pair.Key))
                        drops.Add((pair.Key, pair.Value - Get(need, pair.Key)));
            }
            if (drops.Count == 0) return false;

            Go(wh, "make room at the warehouse", false, () =>
            {
                // All drops go in one visit and count as one drop-off.
                foreach (var (item, count) in drops) eco.ChestRpc(wh.Id, item, count, true);
                m_DropOffs++;
            });
            return true;
        }

        /// <summary>Is this a refined part of this settler's own trade that another
        /// settler has an open request for?</summary>
        static bool IsRequestedFromMe(Economy eco, SettlerView v, string item)
        {
            if (!IsMine(v, item)) return false;
            foreach (var r in eco.Requests)
                if (r.Poster != v.ClientId && r.Item == item) return true;
            return false;
        }

        /// <summary>The round's metrics, for the autoplay runner's log.</summary>
        public string ReportJson(Economy eco)
        {
            var ci = CultureInfo.InvariantCulture;
            var v  = eco?.Me;
            var sb = new StringBuilder("  \"team\": {\n");
            sb.Append("    \"trade\": \"" + v?.Trade + "\",\n");
            // Before the bot has started, this reports time since the game began.
            sb.Append("    \"seconds\": " + (Time.time - Mathf.Max(0f, m_StartedAt)).ToString("0.0", ci) + ",\n");
            sb.Append($"    \"jobs\": {m_Jobs}, \"offTradeJobs\": {(v?.OffTradeJobs ?? 0)}, \"refused\": {m_Refused},\n");
            sb.Append($"    \"posted\": {m_Posts}, \"filled\": {m_Fills}, \"deliveries\": {m_Deliveries}, \"partsDelivered\": {v?.Delivered ?? 0},\n");
            sb.Append($"    \"toolsGiven\": {m_ToolsGiven}, \"meals\": {m_Meals}, \"withdrawals\": {m_Withdrawals}, \"dropOffs\": {m_DropOffs}, \"favourSpent\": {m_FavourSpent}, \"orderGives\": {m_Orders}, \"catSearches\": {m_CatSearches},\n");
            sb.Append($"    \"hostSaysFilled\": {v?.Filled ?? 0}, \"hostSaysPosted\": {v?.Posted ?? 0}, \"tool\": \"{v?.Tool}\",\n");
            var reasons = new List<string>();
            // Reasons come out sorted by text. Double quotes become single ones so the JSON string
            // stays closed.
            foreach (var kv in m_Reasons) reasons.Add($"\"{kv.Key.Replace("\"", "'")} x{kv.Value}\"");
            sb.Append("    \"refusedWhy\": [" + string.Join(", ", reasons) + "]\n");
            // The trailing comma lets this block sit inside a larger object.
            sb.Append("  },\n");
            return sb.ToString();
        }
    }
}
