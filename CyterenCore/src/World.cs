using System;
using System.Collections.Generic;

namespace Cyteren.Core
{
    /// <summary>
    /// One world: the home, the players, the city project. Everything the game
    /// can do is a method here, so a headless test can drive a whole day
    /// without a screen.
    ///
    /// Every player action answers with a <see cref="Result"/>. Time is passed
    /// in (`double now`, seconds) rather than read from a clock, so tests are
    /// deterministic.
    /// </summary>
    public sealed partial class World
    {
        /// <summary>
        /// Starts at 1 and goes up by one on each AdvanceDay; the value returned there is the new
        /// day.
        /// </summary>
        public int Day { get; private set; } = 1;

        public Inventory Warehouse { get; } = new Inventory();

        private readonly List<Player> players = new List<Player>();
        /// <summary>
        /// Ordinal comparison, so player ids match exactly and case counts.
        /// </summary>
        private readonly Dictionary<string, Player> byId = new Dictionary<string, Player>(StringComparer.Ordinal);
        private readonly List<Request> requests = new List<Request>();
        private readonly List<StageState> stages = new List<StageState>();
        private readonly List<OrderState> faceUpOrders = new List<OrderState>();

        // Decks are lists drawn from the end; only a refill shuffles.
        private readonly List<OrderDef> orderDeck = new List<OrderDef>();
        private readonly List<OrderDef> orderDiscard = new List<OrderDef>();
        private readonly List<EventDef> eventDeck = new List<EventDef>();
        private readonly List<EventDef> eventDiscard = new List<EventDef>();

        /// <summary>
        /// Every shuffle draws from this one generator, so the same seed and the same calls give
        /// the same decks. Its state is saved and restored with the world.
        /// </summary>
        private readonly Rng rng;
        /// <summary>
        /// Request ids only ever go up; a cancelled or filled request keeps its id and its number
        /// is never handed out again.
        /// </summary>
        private int nextRequestId = 1;

        // Per-day flags, reset whenever the day's event is drawn.
        private bool catFoundToday;
        private bool firstFillBonusUsedToday;

        public GameData Data { get; }
        public EventDef TodayEvent { get; private set; }
        public bool LargeGroup { get; private set; }
        public bool ProjectStarted { get; private set; }

        /// <summary>The project is complete the moment the last stage is.</summary>
        public double ProjectCompletedAt { get; private set; } = -1d;

        public IReadOnlyList<Player> Players => players;
        public IReadOnlyList<Request> Requests => requests;
        public IReadOnlyList<StageState> Stages => stages;
        public IReadOnlyList<OrderState> Orders => faceUpOrders;
        public bool ProjectComplete => ProjectCompletedAt >= 0;
        public int RequestsPosted { get; private set; }
        public int RequestsFilled { get; private set; }
        public int OrdersCompleted { get; private set; }
        public bool CatFoundToday => catFoundToday;

        /// <summary>
        /// Throws rather than answering with a Result: null data, no setups or any bad setup stops
        /// construction. `now` only matters to the first event's dawn effect.
        /// </summary>
        public World(GameData data, IList<PlayerSetup> setups, ulong seed, double now = 0)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            if (setups == null || setups.Count == 0) throw new ArgumentException("need at least one player");
            rng = new Rng(seed);

            // Each setup is checked before it is added; a bad one throws.
            foreach (var setup in setups)
            {
                var why = CheckSetup(setup);
                if (why != null) throw new ArgumentException(why);
                AddUnchecked(setup);
            }

            // The group size picks which of each stage's needs apply.
            LargeGroup = players.Count >= data.LargeGroupMinPlayers;
            // Each stage's needs come from the group size at creation; AddPlayer may re-pick them
            // until the project starts.
            foreach (var def in data.Stages)
                stages.Add(new StageState { Def = def, Needs = LargeGroup ? def.Large : def.Small });

            // The order deck is shuffled before the first deal, so the opening face-up orders
            // depend on the seed.
            orderDeck.AddRange(data.Orders);
            rng.Shuffle(orderDeck);
            RefillOrders();

            eventDeck.AddRange(data.Events);
            rng.Shuffle(eventDeck);
            // The first day's event is drawn here, so TodayEvent is set from the start unless the
            // data has no events.
            DrawEvent(now);
        }

        string CheckSetup(PlayerSetup s)
        {
            // `s?.Id` keeps the message from failing on a null setup. Because the constructor adds
            // each player before checking the next, a repeated id in one setups list is caught
            // here too.
            if (s == null || string.IsNullOrEmpty(s.Id) || byId.ContainsKey(s.Id)) return "bad or duplicate player id '" + s?.Id + "'";
            if (s.Trades == null || s.Trades.Length == 0) return "player " + s.Id + " has no trade";
            foreach (var t in s.Trades)
                if (!Data.Trades.ContainsKey(t)) return "unknown trade '" + t + "'";
            return null;
        }

        void AddUnchecked(PlayerSetup s)
        {
            // The trades are cloned, so later changes to the caller's array leave the player
            // untouched.
            var p = new Player { Id = s.Id, Trades = (string[])s.Trades.Clone() };
            players.Add(p);
            byId[p.Id] = p;
        }

        public Result AddPlayer(PlayerSetup setup)
        {
            var why = CheckSetup(setup);
            if (why != null) return Result.Fail(why);
            AddUnchecked(setup);
            // Once anything has been delivered the needs stay fixed, so delivered counts always
            // refer to the needs they were measured against.
            if (!ProjectStarted)
            {
                LargeGroup = players.Count >= Data.LargeGroupMinPlayers;
                foreach (var st in stages) st.Needs = LargeGroup ? st.Def.Large : st.Def.Small;
            }
            return Result.Success(0);
        }

        public Player GetPlayer(string id) => id != null && byId.TryGetValue(id, out var p) ? p : null;

        // --- Carry load (carry is the constraint) -----------------------

        /// <summary>Raw + refined in the pockets, plus what the current job has reserved.</summary>
        public int CarryLoad(Player p)
        {
            var n = 0;
            foreach (var kv in p.Pockets.All)
                if (Data.CountsTowardCarry(kv.Key)) n += kv.Value;
            // The running job's reservation counts as load, so its output already has room when it
            // lands.
            if (p.Job != null) n += p.Job.ReservedCarry;
            return n;
        }

        /// <summary>
        /// Negative when the load is over the limit.
        /// </summary>
        public int CarryFree(Player p) => Data.CarryLimit - CarryLoad(p);

        /// <summary>
        /// An item that doesn't count toward carry always fits.
        /// </summary>
        bool Fits(Player p, string item, int n) => !Data.CountsTowardCarry(item) || CarryLoad(p) + n <= Data.CarryLimit;

        int CarryCount(List<ItemCount> list)
        {
            var n = 0;
            foreach (var e in list) if (Data.CountsTowardCarry(e.Item)) n += e.Count;
            return n;
        }

        // --- Buffs ------------------------------------------------------

        public bool IsBuffed(Player p, double now) => now < p.BuffUntil;

        /// <summary>
        /// How long a work item really takes, given the buff window: the buff
        /// only speeds the part of a job that falls inside it.
        /// </summary>
        public double WorkDuration(Player p, double work, double now)
        {
            // Example: speed 2, 30 s of buff left, 100 s of work. 60 s of work fits in the buff
            // and takes 30 s; the other 40 s run at normal speed, 70 s in all.
            var speed = Data.MealSpeedMultiplier;
            var spedWall = Math.Max(0, p.BuffUntil - now);
            var spedWork = Math.Min(work, spedWall * speed);
            return spedWork / speed + (work - spedWork);
        }

        // --- Costs ------------------------------------------------------

        /// <summary>True when this raw is something this player refines in their own trade.</summary>
        public bool IsSpecialistRefiner(Player p, string raw) =>
            Data.RefineByInput.TryGetValue(raw, out var r) && p.HasTrade(r.Trade);

        /// <summary>True when this part is something this player's trade builds.</summary>
        public bool IsSpecialistCrafter(Player p, string part) => Data.Recipes.TryGetValue(part, out var rc) && p.HasTrade(rc.Trade);
        /// <summary>Off-trade for this raw and without its tool in the pockets: gathering by hand.</summary>
        public bool ByHand(Player p, string raw) => Data.ByHandYield > 0 && Data.RefineByInput.TryGetValue(raw, out var r) && !p.HasTrade(r.Trade)
            && Data.ToolForRaw.TryGetValue(raw, out var tool) && !p.Pockets.Has(tool, 1);

        /// <summary>
        /// By hand yields the by-hand amount plus the day's gather bonus; otherwise
        /// the normal yield, the tool bonus and the day's gather bonus.
        /// </summary>
        public int GatherYield(Player p, string raw)
        {
            var byHand = ByHand(p, raw);
            var n = byHand ? Data.ByHandYield : Data.GatherYield;
            // By hand skips the tool bonus but still gets the day's gather bonus.
            if (byHand) return n + (TodayEvent != null && TodayEvent.Effect == EventEffects.GatherBonus && TodayEvent.Item == raw ? TodayEvent.Amount : 0);
            if (p.ToolKind == raw) n += Data.ToolGatherBonus;
            if (TodayEvent != null && TodayEvent.Effect == EventEffects.GatherBonus && TodayEvent.Item == raw) n += TodayEvent.Amount;
            return n;
        }

        // --- Project / orders -------------------------------------------

        /// <summary>Summed across all stages.</summary>
        public int ProjectRemaining(string item)
        {
            var n = 0;
            foreach (var s in stages) n += s.Remaining(item);
            return n;
        }

        public Request GetRequest(int id)
        {
            foreach (var r in requests) if (r.Id == id) return r;
            return null;
        }

        public OrderState GetOrder(string orderId)
        {
            // Completed orders stay face-up until the next dawn but are not returned here.
            foreach (var o in faceUpOrders) if (o.Def.Id == orderId && !o.Complete) return o;
            return null;
        }

        // --- The commons ------------------------------------------------

        /// <summary>Warehouse, pockets, running jobs' inputs (already out of the
        /// pockets), and what stages and orders have received.</summary>
        public int CountEverywhere(string item)
        {
            var n = Warehouse.Get(item);
            foreach (var p in players)
            {
                n += p.Pockets.Get(item);
                // Running jobs' inputs are counted because they have left the pockets. Their
                // outputs are not counted until they land.
                if (p.Job != null) foreach (var ic in p.Job.Consumed) if (ic.Item == item) n += ic.Count;
            }
            foreach (var s in stages) n += s.Delivered.Get(item);
            foreach (var o in faceUpOrders) n += o.Delivered.Get(item);
            return n;
        }
    }
}
