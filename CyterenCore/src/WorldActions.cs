using System;
using System.Collections.Generic;

namespace Cyteren.Core
{
    public sealed partial class World
    {
        // --- Validation primitives ---------------------------------------

        Result CheckPlayer(string id, out Player p)
        {
            // An unknown player and an away player both fail.
            p = GetPlayer(id);
            if (p == null) return Result.Fail("unknown player");
            if (p.Away) return Result.Fail("player is away");
            return Result.Success(0);
        }

        Result CheckIdle(Player p) => p.Job == null ? Result.Success(0) : Result.Fail("already working");

        Result CheckItemCount(string item, int count)
        {
            if (!Data.IsItem(item)) return Result.Fail("unknown item");
            // Zero and negative counts are refused, so no move can run backwards.
            if (count <= 0) return Result.Fail("count must be positive");
            return Result.Success(0);
        }

        // --- Work (Gather / Refine / Craft / SearchCat) -------------------

        /// <summary>Puts the player on the clock for a gather. The yield is
        /// reserved against the carry now and lands when <see cref="CompleteWork"/>
        /// says so.</summary>
        public Result StartGather(string playerId, string raw, double now)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            err = CheckIdle(p);
            if (!err.Ok) return err;
            if (!Data.IsKind(raw, ItemKind.Raw)) return Result.Fail("not a raw item");

            var got = GatherYield(p, raw);
            // The whole yield must fit now, since it is reserved for the length of the job.
            if (CarryLoad(p) + got > Data.CarryLimit) return Result.Fail("pockets full");

            // Gathering by hand takes longer.
            var byHand = ByHand(p, raw);
            // Example: GatherSeconds 10 with a by-hand multiplier of 3 gives 30 s of work before
            // any buff.
            var work = Data.GatherSeconds * (byHand ? Data.ByHandSecondsMultiplier : 1);
            // End is fixed at the start using the buff as it stands now, so a meal eaten later
            // doesn't shorten this job.
            p.Job = new Job
            {
                Kind = JobKind.Gather,
                Target = raw,
                Start = now,
                End = now + WorkDuration(p, work, now),
                ReservedCarry = got,
                OffTrade = byHand
            };
            // The yield is only recorded here; it reaches the pockets in CompleteWork.
            p.Job.Produces.Add(new ItemCount(raw, got));
            return Result.Success(0);
        }

        /// <summary>Turns raw into refined; off-trade yields the off-trade amount.
        /// The inputs leave the pockets up front.</summary>
        public Result StartRefine(string playerId, string raw, double now)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            err = CheckIdle(p);
            if (!err.Ok) return err;
            // `raw ?? ""` keeps a null item from reaching the lookup as a key.
            if (!Data.RefineByInput.TryGetValue(raw ?? "", out var r)) return Result.Fail("nothing refines that");
            if (!p.Pockets.Has(raw, r.InCount)) return Result.Fail("not enough raw");

            var off = !p.HasTrade(r.Trade);
            var outCount = off ? Data.OffTradeRefineOut : r.OutCount;
            var reserved = Math.Max(r.InCount, outCount);
            // The job reserves whichever side is bigger.
            if (CarryLoad(p) - r.InCount + reserved > Data.CarryLimit) return Result.Fail("pockets full");

            // The pockets change only after every check has passed, so a refused refine leaves
            // them untouched.
            p.Pockets.Remove(raw, r.InCount);
            p.Job = new Job
            {
                Kind = JobKind.Refine,
                Target = raw,
                Start = now,
                End = now + WorkDuration(p, Data.RefineSeconds, now),
                ReservedCarry = reserved,
                OffTrade = off
            };
            // Consumed is what CancelWork and the save hand back.
            p.Job.Consumed.Add(new ItemCount(raw, r.InCount));
            p.Job.Produces.Add(new ItemCount(r.Out, outCount));
            return Result.Success(0);
        }

        /// <summary>Crafts one part from its recipe; off-trade takes longer.</summary>
        public Result StartCraft(string playerId, string part, double now)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            err = CheckIdle(p);
            if (!err.Ok) return err;
            if (!Data.Recipes.TryGetValue(part ?? "", out var rc)) return Result.Fail("no recipe for that");
            foreach (var inp in rc.Inputs)
                if (!p.Pockets.Has(inp.Item, inp.Count)) return Result.Fail("missing " + inp.Item);

            var off = !p.HasTrade(rc.Trade);
            var outputs = new List<ItemCount> { new ItemCount(rc.Out, 1) };
            // Both sides exist at once while crafting: no silent teleport into the
            // carry, so reserve whichever side is bigger.
            var reserved = Math.Max(CarryCount(rc.Inputs), CarryCount(outputs));

            foreach (var inp in rc.Inputs) p.Pockets.Remove(inp.Item, inp.Count);

            // Off-trade multiplies the recipe's time before the buff is applied.
            var work = rc.Seconds * (off ? Data.OffTradeCraftMultiplier : 1);
            p.Job = new Job
            {
                Kind = JobKind.Craft,
                Target = part,
                Start = now,
                End = now + WorkDuration(p, work, now),
                ReservedCarry = reserved,
                OffTrade = off
            };
            p.Job.Consumed.AddRange(rc.Inputs);
            p.Job.Produces.AddRange(outputs);
            return Result.Success(0);
        }

        /// <summary>Searches for the day's lost cat.</summary>
        public Result StartSearchCat(string playerId, double now)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            err = CheckIdle(p);
            if (!err.Ok) return err;
            if (TodayEvent == null || TodayEvent.Effect != EventEffects.LostCat) return Result.Fail("no lost cat today");
            if (catFoundToday) return Result.Fail("the cat was already found");
            // A search reserves no carry and consumes and produces nothing.
            p.Job = new Job
            {
                Kind = JobKind.SearchCat,
                Target = TodayEvent.Id,
                Start = now,
                End = now + WorkDuration(p, TodayEvent.Seconds, now)
            };
            return Result.Success(0);
        }

        /// <summary>Completes the current job at `now` and lands its outputs in the
        /// pockets. Finishing a search while the day's cat is still lost finds it
        /// and pays its favour.</summary>
        public Result CompleteWork(string playerId, double now)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            var j = p.Job;
            if (j == null) return Result.Fail("not working");
            // The 1e-6 slack lets a caller pass the computed End exactly despite floating-point
            // rounding.
            if (now + 1e-6 < j.End) return Result.Fail("not finished yet");
            // The job is cleared before the outputs land, so its reservation stops counting as
            // they join the pockets.
            p.Job = null;

            var n = 0;
            // The result value is the number of items produced, replaced by the favour paid when a
            // cat is found.
            foreach (var o in j.Produces) { p.Pockets.Add(o.Item, o.Count); n += o.Count; }
            if (j.OffTrade) p.OffTradeJobs++;

            // Target holds the event id from when the search started. If the day has moved on, or
            // someone else found the cat first, the search completes with no reward.
            if (j.Kind == JobKind.SearchCat && TodayEvent != null && TodayEvent.Id == j.Target && !catFoundToday)
            {
                catFoundToday = true;
                p.Favour += TodayEvent.Favour;
                n = TodayEvent.Favour;
            }
            return Result.Success(n);
        }

        /// <summary>Stops the current job and returns its inputs; nothing is produced.</summary>
        public Result CancelWork(string playerId)
        {
            // GetPlayer rather than CheckPlayer, so this also works on an away player; SetAway
            // relies on it.
            var p = GetPlayer(playerId);
            if (p == null) return Result.Fail("unknown player");
            if (p.Job == null) return Result.Fail("not working");
            var j = p.Job;
            p.Job = null;
            // Gathers and searches have no inputs, so cancelling them returns nothing.
            foreach (var c in j.Consumed) p.Pockets.Add(c.Item, c.Count);
            return Result.Success(0);
        }

        // --- Pockets and warehouse ---------------------------------------

        /// <summary>Hands items from one player's pockets to another's.</summary>
        public Result Give(string fromId, string toId, string item, int count)
        {
            var err = CheckPlayer(fromId, out var from);
            if (!err.Ok) return err;
            err = CheckPlayer(toId, out var to);
            if (!err.Ok) return Result.Fail("receiver: " + err.Reason);
            // Reference comparison of the two looked-up players.
            if (from == to) return Result.Fail("cannot give to yourself");
            err = CheckItemCount(item, count);
            if (!err.Ok) return err;
            if (!from.Pockets.Has(item, count)) return Result.Fail("not enough to give");
            // Only the receiver's carry is checked; the giver only gets lighter.
            if (!Fits(to, item, count)) return Result.Fail("receiver's pockets are full");

            from.Pockets.Remove(item, count);
            to.Pockets.Add(item, count);
            return Result.Success(0);
        }

        /// <summary>Moves items from the pockets into the shared warehouse.</summary>
        public Result Deposit(string playerId, string item, int count)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            err = CheckItemCount(item, count);
            if (!err.Ok) return err;
            if (!p.Pockets.Has(item, count)) return Result.Fail("not enough to deposit");
            p.Pockets.Remove(item, count);
            Warehouse.Add(item, count);
            return Result.Success(0);
        }

        public Result Withdraw(string playerId, string item, int count)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            err = CheckItemCount(item, count);
            if (!err.Ok) return err;
            if (!Warehouse.Has(item, count)) return Result.Fail("warehouse doesn't have that many");
            if (!Fits(p, item, count)) return Result.Fail("pockets full");
            Warehouse.Remove(item, count);
            p.Pockets.Add(item, count);
            return Result.Success(0);
        }

        // --- Requests (anyone but the poster may fill) -------------------

        public Result PostRequest(string playerId, string item, int count, double now)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            err = CheckItemCount(item, count);
            if (!err.Ok) return err;
            if (count > Data.RequestMaxCount) return Result.Fail("too many in one request");

            // The id is taken before the counter moves on, and it is returned as the result value.
            var req = new Request { Id = nextRequestId++, Poster = p.Id, Item = item, Count = count, PostedAt = now, Open = true };
            requests.Add(req);
            p.RequestsPosted++;
            RequestsPosted++;
            return Result.Success(req.Id);
        }

        /// <summary>Poster only: you may always take your own request down.
        /// You never fill your own; that would only farm favour.</summary>
        public Result CancelRequest(string playerId, int requestId)
        {
            var rq = GetRequest(requestId);
            // No CheckPlayer here, so an away poster can still take their request down.
            if (rq == null || !rq.Open) return Result.Fail("no such open request");
            if (rq.Poster != playerId) return Result.Fail("only the poster can take it down");
            rq.Open = false;
            return Result.Success(0);
        }

        /// <summary>The cooperation reward: filling someone's want pays the filler
        /// favour at once, plus the day's first-fill bonus if it is still unclaimed.</summary>
        public Result FillRequest(string fillerId, int requestId)
        {
            var err = CheckPlayer(fillerId, out var filler);
            if (!err.Ok) return err;
            var rq = GetRequest(requestId);
            if (rq == null || !rq.Open) return Result.Fail("no such open request");
            if (rq.Poster == filler.Id) return Result.Fail("cannot fill your own request");
            Player poster;
            // The poster must exist and not be away, since the goods go to their pockets.
            err = CheckPlayer(rq.Poster, out poster);
            if (!err.Ok) return Result.Fail("poster: " + err.Reason);
            if (!filler.Pockets.Has(rq.Item, rq.Count)) return Result.Fail("not enough to fill it");
            // The poster's carry is checked before anything moves.
            if (!Fits(poster, rq.Item, rq.Count)) return Result.Fail("poster's pockets are full");

            filler.Pockets.Remove(rq.Item, rq.Count);
            poster.Pockets.Add(rq.Item, rq.Count);
            rq.Open = false;
            rq.FilledBy = filler.Id;

            var f = Data.FavourPerFill;
            // One bonus per day across all players; the flag is reset when the day's event is
            // drawn.
            if (TodayEvent != null && TodayEvent.Effect == EventEffects.FirstFillBonus && !firstFillBonusUsedToday)
            {
                f += TodayEvent.Amount;
                firstFillBonusUsedToday = true;
            }
            filler.Favour += f;
            filler.RequestsFilled++;
            RequestsFilled++;
            // The result value is the favour paid, bonus included.
            return Result.Success(f);
        }

        // --- Favour tab: fixed cost, no haggling; won't overfill --------

        /// <summary>The Favour tab pays in raw: you pick the kinds, and the raw is
        /// handed over now for a fixed favour cost.</summary>
        public Result SpendFavour(string playerId, IList<string> raws)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            // The list must hold exactly the configured number of picks.
            if (raws == null || raws.Count != Data.FavourSpendRawCount)
                return Result.Fail(string.Format("pick exactly {0} raw", Data.FavourSpendRawCount));
            // The same raw kind may be picked more than once; each pick gives one.
            foreach (var r in raws) if (!Data.IsKind(r, ItemKind.Raw)) return Result.Fail("can only take raw");
            if (p.Favour < Data.FavourSpendCost) return Result.Fail("not enough favour");
            // Each pick adds one to the load.
            if (CarryLoad(p) + raws.Count > Data.CarryLimit) return Result.Fail("pockets full");

            p.Favour -= Data.FavourSpendCost;
            foreach (var r in raws) p.Pockets.Add(r, 1);
            return Result.Success(0);
        }

        public Result SpendFavour(string playerId, string raw)
        {
            // Max(0, ...) keeps the array size non-negative; a wrong count is then reported by the
            // list overload.
            var n = Math.Max(0, Data.FavourSpendRawCount);
            var raws = new string[n];
            for (var i = 0; i < n; i++) raws[i] = raw;
            return SpendFavour(playerId, raws);
        }


        /// <summary>Eats a meal, up to the daily limit. The buff extends from now
        /// (or from when the current one ends) and only speeds work that falls
        /// inside it.</summary>
        public Result Eat(string playerId, double now)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            // MealsEatenToday is reset each dawn.
            if (p.MealsEatenToday >= Data.MealsPerDay) return Result.Fail("already ate today");
            if (!p.Pockets.Has(Data.MealItem, 1)) return Result.Fail("no meal");
            p.Pockets.Remove(Data.MealItem, 1);
            p.MealsEatenToday++;
            var len = Data.MealBuffSeconds;
            if (TodayEvent != null && TodayEvent.Effect == EventEffects.MealBuffMult) len *= TodayEvent.Multiplier;
            // The buff stacks. Example: 20 s left and a 60 s meal gives 80 s from now; an expired
            // buff restarts from now.
            p.BuffUntil = Math.Max(p.BuffUntil, now) + len;
            return Result.Success(0);
        }

        // --- Tools --------------------------------------------------------

        /// <summary>Hands a tool item over; the receiver's tool then boosts their
        /// gathering of the named raw kind. A player holds at most one.</summary>
        public Result GiveTool(string fromId, string toId, string rawKind)
        {
            var err = CheckPlayer(fromId, out var from);
            if (!err.Ok) return err;
            err = CheckPlayer(toId, out var to);
            if (!err.Ok) return Result.Fail("receiver: " + err.Reason);
            if (!from.Pockets.Has(Data.ToolItem, 1)) return Result.Fail("no tool to give");
            if (!Data.IsKind(rawKind, ItemKind.Raw)) return Result.Fail("a tool must boost a raw kind");
            if (to.ToolKind != null) return Result.Fail("already has a tool");

            // The tool item is used up. The receiver gets a ToolKind, not an item, and the check
            // above stops a second one being given.
            from.Pockets.Remove(Data.ToolItem, 1);
            to.ToolKind = rawKind;
            return Result.Success(0);
        }

        // --- Delivery ------------------------------------------------------

        /// <summary>Sends `count` of `item` from your pockets into the project.
        /// Pass <paramref name="stageIndex"/> to aim a delivery at one specific
        /// stage; otherwise it fills stages in order. Fails if the project (or
        /// that stage) doesn't need that many. Returns how many stages this
        /// delivery completed.</summary>
        public Result DeliverToProject(string playerId, string item, int count, double now, int stageIndex = -1)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            err = CheckItemCount(item, count);
            if (!err.Ok) return err;
            if (!p.Pockets.Has(item, count)) return Result.Fail("not enough to deliver");
            // -1 means any stage; every other negative index is refused.
            if (stageIndex >= stages.Count || stageIndex < -1) return Result.Fail("no such stage");
            var need = stageIndex >= 0 ? stages[stageIndex].Remaining(item) : ProjectRemaining(item);
            // The whole count must be needed; a delivery is never partly accepted.
            if (need < count) return Result.Fail("the project doesn't need that many");

            p.Pockets.Remove(item, count);
            // The first delivery fixes the group size; AddPlayer stops re-picking needs after
            // this.
            ProjectStarted = true;
            var left = count;
            var done = 0;
            for (var i = 0; i < stages.Count && left > 0; i++)
            {
                // An aimed delivery touches only its own stage.
                if (stageIndex >= 0 && i != stageIndex) continue;
                var s = stages[i];
                var used = Math.Min(left, s.Remaining(item));
                if (used == 0) continue;
                s.Delivered.Add(item, used);
                left -= used;
                // CompletedAt is set once per stage; `done` counts only stages this delivery
                // finished.
                if (!s.Complete && s.AllMet()) { s.CompletedAt = now; done++; }
            }
            // The project's completion time is set once, by the delivery that finishes the last
            // stage.
            if (!ProjectComplete)
            {
                var all = true;
                foreach (var s in stages) if (!s.Complete) all = false;
                if (all) ProjectCompletedAt = now;
            }
            return Result.Success(done);
        }

        public Result DeliverToOrder(string playerId, string orderId, string item, int count)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            err = CheckItemCount(item, count);
            if (!err.Ok) return err;
            var o = GetOrder(orderId);
            if (o == null) return Result.Fail("no such open order");
            // The order's need is checked before the pockets, so an over-delivery reports that
            // first.
            if (o.Remaining(item) < count) return Result.Fail("the order doesn't need that many");
            if (!p.Pockets.Has(item, count)) return Result.Fail("not enough to deliver");

            p.Pockets.Remove(item, count);
            o.Delivered.Add(item, count);

            // A partial delivery answers 0; only the delivery that finishes the order answers 1.
            if (!o.AllMet()) return Result.Success(0);

            // The order is filled: the finisher takes the reward. Carried rewards go
            // to the pockets as far as they fit, the rest to the warehouse.
            o.Complete = true;
            OrdersCompleted++;
            foreach (var reward in o.Def.RewardItems)
            {
                // Example: a reward of 5 with 2 free gives 2 to the pockets and 3 to the
                // warehouse. Max(0, ...) covers pockets already over the limit.
                var toPockets = Data.CountsTowardCarry(reward.Item) ? Math.Max(0, Math.Min(reward.Count, CarryFree(p))) : reward.Count;
                p.Pockets.Add(reward.Item, toPockets);
                Warehouse.Add(reward.Item, reward.Count - toPockets);
            }
            p.Favour += o.Def.RewardFavour;
            // The order is discarded now but stays face-up, marked Complete, until the next dawn.
            orderDiscard.Add(o.Def);
            return Result.Success(1);
        }

        /// <summary>The once-a-day swap with the peddler: give exactly the event's
        /// count of raw or refined, take exactly its count of refined.</summary>
        public Result PeddlerSwap(string playerId, IList<ItemCount> give, IList<ItemCount> take)
        {
            var err = CheckPlayer(playerId, out var p);
            if (!err.Ok) return err;
            var ev = TodayEvent;
            if (ev == null || ev.Effect != EventEffects.Peddler) return Result.Fail("no peddler today");
            if (p.PeddlerUsedToday) return Result.Fail("already used the peddler today");
            if (give == null || take == null) return Result.Fail("bad swap");
            var giveTotal = 0;
            var takeTotal = 0;
            // inHand adds up repeated kinds, so the pockets are checked against each kind's total.
            var inHand = new Inventory();
            foreach (var e in give)
            {
                // `e.Item ?? ""` keeps a null item out of the lookup.
                if (e.Count <= 0 || !Data.CountsTowardCarry(e.Item ?? "")) return Result.Fail("can only give raw or refined");
                inHand.Add(e.Item, e.Count);
                giveTotal += e.Count;
            }
            foreach (var e in take)
            {
                if (e.Count <= 0 || !Data.IsKind(e.Item, ItemKind.Refined)) return Result.Fail("can only take refined");
                takeTotal += e.Count;
            }
            // Both totals must match the event exactly; a partial swap is refused.
            if (giveTotal != ev.Give || takeTotal != ev.Take) return Result.Fail($"swap exactly {ev.Give} for {ev.Take}");
            foreach (var kv in inHand.All)
                if (!p.Pockets.Has(kv.Key, kv.Value)) return Result.Fail("not enough to swap");
            // Only the net change in load must fit.
            if (CarryLoad(p) - giveTotal + takeTotal > Data.CarryLimit) return Result.Fail("pockets full");
            foreach (var kv in inHand.All) p.Pockets.Remove(kv.Key, kv.Value);
            foreach (var e in take) p.Pockets.Add(e.Item, e.Count);
            p.PeddlerUsedToday = true;
            return Result.Success(0);
        }
    }
}
