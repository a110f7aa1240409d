/*
 * Drives the game core end to end, one test per job, each on a World built from the shipped
 * recipes data and checked through its public state. Most tests start from Town, which seats
 * players p0, p1 and so on in the named trades on a calm first day, then hand out stock with
 * DebugGrant. Actions return a result whose Ok, Value or Reason is asserted, so refusals are
 * pinned to their exact text. Time is passed in as plain seconds on every call, and BusyTown
 * builds one mid-day state that the save and load tests share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyteren.Core;
using Xunit;
using static Cyteren.Tests.CoreKit;

namespace Cyteren.Tests
{
    /// <summary>One test per job the core does, through World with the shipped recipes.json.</summary>
    public class CoreJobsTests
    {
        /// <summary>
        /// Checks the loaded tables first, then that the group size chooses between each stage's
        /// Small and Large needs only while no part has been delivered.
        /// </summary>
        [Fact]
        public void DataLoadsAndTheGroupSizePicksStageNeedsUntilTheProjectStarts()
        {
            var d = Data();
            // TradeOrder keeps the data's order, so this list must match the file exactly.
            Assert.Equal(new[] { "Woodworker", "Smith", "Tailor", "Cook" }, d.TradeOrder);
            // Every raw has a tool (so gathering by hand happens) and every recipe input is refined.
            foreach (var t in d.Trades.Values) Assert.Equal(d.ToolItem, d.ToolForRaw[t.Refine.In]);
            // Recipes take only refined items, so every crafted part has to pass through a refine
            // step first.
            foreach (var r in d.Recipes.Values) Assert.All(r.Inputs, c => Assert.True(d.IsKind(c.Item, ItemKind.Refined)));
            // Each effect kind appears in at least one event, so the day loop in the later test
            // reaches every dawn branch.
            foreach (var fx in new[] { EventEffects.None, EventEffects.BuffAll, EventEffects.GatherBonus, EventEffects.WarehouseAdd,
                         EventEffects.Peddler, EventEffects.MealBuffMult, EventEffects.LostCat, EventEffects.FirstFillBonus })
                Assert.Contains(d.Events, e => e.Effect == fx);
            Assert.Contains(d.Events, e => e.Id == "yawn" && e.Effect == EventEffects.None);

            // Each helper player has exactly one trade.
            PlayerSetup P(string id, string trade) => new PlayerSetup(id, new[] { trade });
            var w = new World(d, new[] { P("a", "Smith") }, 7);
            // One player counts as a small group, so the stages use their Small needs.
            Assert.False(w.LargeGroup);
            Assert.All(w.Stages, s => Assert.Same(s.Def.Small, s.Needs));
            Assert.Equal(d.OrdersFaceUp, w.Orders.Count);
            Assert.NotNull(w.TodayEvent);
            Assert.True(w.AddPlayer(P("b", "Cook")).Ok);
            Assert.True(w.AddPlayer(P("c", "Tailor")).Ok);
            // A third player switches the town to a large group and every stage's needs to Large.
            Assert.True(w.LargeGroup);
            Assert.All(w.Stages, s => Assert.Same(s.Def.Large, s.Needs));
            // AddPlayer reports a bad player as a Reason, while the constructor throws for the
            // same fault.
            Assert.Equal("bad or duplicate player id 'a'", w.AddPlayer(P("a", "Cook")).Reason);
            Assert.Equal("unknown trade 'Baker'", w.AddPlayer(P("d", "Baker")).Reason);
            // A town needs at least one player.
            Assert.Throws<ArgumentException>(() => new World(d, new PlayerSetup[0], 1));
            Assert.Throws<ArgumentException>(() => new World(d, new[] { P("a", "Cook"), P("a", "Smith") }, 1));

            // Once a part is delivered, joiners no longer change the needs.
            var started = new World(d, new[] { P("a", "Woodworker") }, 7);
            // Only a delivered part freezes the needs. Granting the Beam alone changes nothing.
            started.DebugGrant("a", "Beam", 1);
            Assert.True(started.DeliverToProject("a", "Beam", 1, 0).Ok);
            started.AddPlayer(P("b", "Cook"));
            started.AddPlayer(P("c", "Tailor"));
            // Two joiners bring the count to three, yet the needs stay Small because delivery has
            // begun.
            Assert.False(started.LargeGroup);
            Assert.All(started.Stages, s => Assert.Same(s.Def.Small, s.Needs));
        }

        /// <summary>
        /// Traces work timing: every job holds its result until CompleteWork is called at or after
        /// Job.End.
        /// </summary>
        [Fact]
        public void WorkLandsItsOutputOnCompletionAndCancelHandsTheInputsBack()
        {
            var w = Town("Woodworker", "Smith");
            // Gathering Log from 0 ends at 4 and yields 3. The yield counts toward the carry load
            // while the job runs.
            Assert.True(w.StartGather("p0", "Log", 0).Ok);
            Assert.Equal(3, w.CarryLoad(w.GetPlayer("p0")));            // the yield is reserved
            // Completing at 3.9, just before End, is refused and leaves the job running.
            Assert.Equal("not finished yet", w.CompleteWork("p0", 3.9).Reason);
            Assert.Equal(3, w.CompleteWork("p0", 4).Value);
            Assert.Equal(3, Has(w, "p0", "Log"));

            // Refining takes 2 of the 3 Logs at the start, leaving 1, and pays 2 Planks at 15.
            Assert.True(w.StartRefine("p0", "Log", 10).Ok);
            Assert.Equal(1, Has(w, "p0", "Log"));                       // inputs leave up front
            Assert.Equal(2, w.CompleteWork("p0", 15).Value);
            Assert.Equal(2, Has(w, "p0", "Plank"));

            // A Smith refining Log works outside the trade: 2 Logs give 1 Plank at 5, and the job
            // is counted in OffTradeJobs.
            w.DebugGrant("p1", "Log", 2);                               // off-trade refine
            w.StartRefine("p1", "Log", 0);
            Assert.Equal(1, w.CompleteWork("p1", 5).Value);
            Assert.Equal(1, w.GetPlayer("p1").OffTradeJobs);

            w.DebugGrant("p0", "Plank", 1);
            Assert.True(w.StartCraft("p0", "Beam", 20).Ok);
            Assert.Equal(0, Has(w, "p0", "Plank"));
            // CountEverywhere includes items held by a running job. The 3 Planks in the Beam craft
            // plus p1's 1 make 4.
            Assert.Equal(4, w.CountEverywhere("Plank"));                // p1's one, and the running job's inputs
            // Cancelling gives all 3 Planks back and pays no Beam.
            Assert.True(w.CancelWork("p0").Ok);
            Assert.Null(w.GetPlayer("p0").Job);
            Assert.Equal(3, Has(w, "p0", "Plank"));
            Assert.Equal(0, Has(w, "p0", "Beam"));
            w.StartCraft("p0", "Beam", 30);
            // A Beam craft started at 30 ends at 38.
            Assert.Equal(38, w.GetPlayer("p0").Job.End);
            Assert.Equal(1, w.CompleteWork("p0", 38).Value);
            Assert.Equal(1, Has(w, "p0", "Beam"));

            // Nails make the Bracket a non-Woodworker part, so the job is flagged OffTrade and
            // runs 40 to 56.
            w.DebugGrant("p0", "Nails", 3);                             // someone else's part: twice as long
            w.StartCraft("p0", "Bracket", 40);
            Assert.True(w.GetPlayer("p0").Job.OffTrade);
            Assert.Equal(56, w.GetPlayer("p0").Job.End);
        }

        /// <summary>
        /// Searching is refused until a lost_cat event is forced. Two players can search at once,
        /// but only the first to complete finds the cat.
        /// </summary>
        [Fact]
        public void TheFirstToFinishSearchingFindsTheLostCatAndTheFavour()
        {
            var w = Town("Woodworker", "Smith");
            Assert.Equal("no lost cat today", w.StartSearchCat("p0", 0).Reason);
            w.ForceEvent("lost_cat", 0);
            Assert.True(w.StartSearchCat("p0", 0).Ok);
            Assert.True(w.StartSearchCat("p1", 1).Ok);
            // A search lasts 10 seconds.
            Assert.Equal(10, w.GetPlayer("p0").Job.End);
            // The finder gets 3 favour, and CatFoundToday is set.
            Assert.Equal(3, w.CompleteWork("p0", 10).Value);
            Assert.True(w.CatFoundToday);
            // p1 completes later and gets 0, with no favour.
            Assert.Equal(0, w.CompleteWork("p1", 11).Value);
            Assert.Equal(3, w.GetPlayer("p0").Favour);
            Assert.Equal(0, w.GetPlayer("p1").Favour);
            // Once the cat is found, new searches are refused for the rest of the day.
            Assert.Equal("the cat was already found", w.StartSearchCat("p1", 12).Reason);
        }

        /// <summary>
        /// Give, Deposit and Withdraw only move items, so the total Planks stays at the 5 granted.
        /// </summary>
        [Fact]
        public void ItemsMoveBetweenPocketsAndTheWarehouse()
        {
            var w = Town("Woodworker", "Smith");
            w.DebugGrant("p0", "Plank", 5);
            // p0 keeps 3 and later takes 1 back out of the warehouse, ending with 4.
            Assert.True(w.Give("p0", "p1", "Plank", 2).Ok);
            Assert.True(w.Deposit("p1", "Plank", 2).Ok);
            Assert.True(w.Withdraw("p0", "Plank", 1).Ok);
            Assert.Equal(4, Has(w, "p0", "Plank"));
            Assert.Equal(0, Has(w, "p1", "Plank"));
            Assert.Equal(1, w.Warehouse.Get("Plank"));
            Assert.Equal(5, w.CountEverywhere("Plank"));
        }

        /// <summary>
        /// Follows the request board from post to fill, then spends the favour earned on raw items.
        /// </summary>
        [Fact]
        public void TheRequestBoardPaysFavourAndFavourBuysRaw()
        {
            var w = Town("Woodworker", "Smith");
            // Request ids are given out in order from 1. The last argument is the time.
            Assert.Equal(1, w.PostRequest("p0", "Nails", 2, 5).Value);
            Assert.Equal(2, w.PostRequest("p0", "Rope", 1, 6).Value);
            Assert.Equal("only the poster can take it down", w.CancelRequest("p1", 2).Reason);
            Assert.True(w.CancelRequest("p0", 2).Ok);
            // A cancelled request is kept but closed, so filling it is refused.
            Assert.False(w.GetRequest(2).Open);
            Assert.Equal("no such open request", w.FillRequest("p1", 2).Reason);

            w.ForceEvent("helping_hands", 0);                           // first fill today: +2
            w.DebugGrant("p1", "Nails", 4);
            // The base reward of 1 plus helping_hands' +2 on the first fill of the day gives 3.
            // The requested Nails go into the poster's pockets.
            Assert.Equal(3, w.FillRequest("p1", 1).Value);
            Assert.Equal("p1", w.GetRequest(1).FilledBy);
            Assert.Equal(2, Has(w, "p0", "Nails"));
            // A second fill on the same day gets only the base 1, bringing p1 to 4 favour.
            Assert.Equal(1, w.FillRequest("p1", w.PostRequest("p0", "Nails", 2, 7).Value).Value);
            var p1 = w.GetPlayer("p1");
            Assert.Equal((4, 2), (p1.Favour, p1.RequestsFilled));
            // RequestsPosted counts the cancelled request too, so it reads 3 against 2 filled.
            Assert.Equal((3, 2), (w.RequestsPosted, w.RequestsFilled));

            // Two different raws cost 3 favour, 4 down to 1, and give one of each.
            Assert.True(w.SpendFavour("p1", new[] { "Log", "Ore" }).Ok);
            Assert.Equal(1, p1.Favour);
            Assert.Equal((1, 1), (Has(w, "p1", "Log"), Has(w, "p1", "Ore")));
            p1.Favour = 3;
            // Naming a single kind gives FavourSpendRawCount of it, here 2 Fish.
            Assert.True(w.SpendFavour("p1", "Fish").Ok);                // one kind, FavourSpendRawCount of it
            Assert.Equal(2, Has(w, "p1", "Fish"));
        }

        /// <summary>
        /// Covers meal buffs, the daily limit on eating, the harvest doubling, and handing tools
        /// over.
        /// </summary>
        [Fact]
        public void MealsBuffUpToTheDailyLimitAndToolsAreHandedOver()
        {
            var w = Town("Cook", "Smith");
            var cook = w.GetPlayer("p0");
            w.DebugGrant("p0", "Meal", 3);
            // A meal at 100 buffs until 160, which is 60 seconds.
            Assert.True(w.Eat("p0", 100).Ok);
            Assert.Equal(160, cook.BuffUntil);
            w.Eat("p0", 130);
            // The second meal extends the current buff from 160 by 60 rather than from the eating
            // time.
            Assert.Equal(220, cook.BuffUntil);                          // buffs stack
            // Two meals a day is the limit, so a third is refused.
            Assert.Equal("already ate today", w.Eat("p0", 140).Reason);
            w.AdvanceDay(200);
            w.ForceEvent("harvest", 200);                               // meals last twice as long
            // With harvest, a meal at 300 lasts 120 and ends at 420.
            Assert.True(w.Eat("p0", 300).Ok);
            Assert.Equal(420, cook.BuffUntil);

            w.DebugGrant("p1", "Tool", 2);
            Assert.True(w.GiveTool("p1", "p0", "Fish").Ok);
            Assert.Equal("Fish", cook.ToolKind);
            // A player holds at most one tool. A player can also give a tool to themself.
            Assert.Equal("already has a tool", w.GiveTool("p1", "p0", "Log").Reason);
            Assert.True(w.GiveTool("p1", "p1", "Ore").Ok);
            // p1's 2 Tools are used up after two hand-overs.
            Assert.Equal("no tool to give", w.GiveTool("p1", "p0", "Log").Reason);
            w.StartGather("p0", "Fish", 1000);
            // Gathering with a matching tool yields the bonus amount of 4.
            Assert.Equal(4, w.CompleteWork("p0", 2000).Value);          // tool bonus
        }

        /// <summary>
        /// Walks the dock through its stages by delivery, then fills a villager order whose payout
        /// overflows to the warehouse.
        /// </summary>
        [Fact]
        public void DeliveriesCompleteStagesTheDockAndVillagerOrders()
        {
            var w = Town("Woodworker");
            foreach (var (item, n) in new[] { ("Beam", 5), ("Bracket", 2), ("Cable", 2), ("Railing", 2), ("Banner", 1) })
                w.DebugGrant("p0", item, n);
            // The last argument aims the Beam at stage 1. Value is the number of stages completed
            // by the delivery, here none.
            Assert.Equal(0, w.DeliverToProject("p0", "Beam", 1, 10, 1).Value); // aimed at the deck
            Assert.Equal((2, 1), (w.Stages[0].Remaining("Beam"), w.Stages[1].Remaining("Beam")));
            // Without a stage index, delivery fills stages in order. The 2 Beams clear stage 0's
            // need, leaving only stage 1's 1.
            Assert.Equal(0, w.DeliverToProject("p0", "Beam", 2, 10).Value);   // in order: the pilings first
            Assert.Equal(1, w.ProjectRemaining("Beam"));
            Assert.Equal(1, w.DeliverToProject("p0", "Bracket", 2, 11).Value);
            // Stage 0 completes with the Brackets, and CompletedAt records 11.
            Assert.Equal(11, w.Stages[0].CompletedAt);
            // Asking for more than the whole project still needs is refused outright, not partly
            // delivered.
            Assert.Equal("the project doesn't need that many", w.DeliverToProject("p0", "Beam", 2, 13).Reason);
            var steps = new[] { ("Beam", 1, 0), ("Cable", 2, 1), ("Railing", 2, 0) };
            // Cable completes stage 1. Beam and Railing only add to it or the next stage.
            foreach (var (item, n, done) in steps) Assert.Equal(done, w.DeliverToProject("p0", item, n, 14).Value);
            Assert.False(w.ProjectComplete);
            // The Banner completes the last stage, and with it the project, at 20.
            Assert.Equal(1, w.DeliverToProject("p0", "Banner", 1, 20).Value);
            Assert.True(w.ProjectComplete);
            Assert.Equal(20, w.ProjectCompletedAt);

            // "supper" wants 2 Meal and pays 3 Log + 3 Ore + 1 favour: what doesn't fit goes to the warehouse.
            w = Town(t => t.GetOrder("supper") != null, "Cook");
            // The 17 Fiber nearly fill p0's pockets, so only part of the payout can be carried.
            w.DebugGrant("p0", "Meal", 2);
            w.DebugGrant("p0", "Fiber", 17);
            // Value counts completed orders: the first Meal leaves the order open and the second
            // closes it.
            Assert.Equal(0, w.DeliverToOrder("p0", "supper", "Meal", 1).Value);
            Assert.Equal(1, w.DeliverToOrder("p0", "supper", "Meal", 1).Value);
            // The 3 Logs fit in the pockets. The 3 Ore do not and go to the warehouse.
            Assert.Equal((3, 0), (Has(w, "p0", "Log"), Has(w, "p0", "Ore")));
            Assert.Equal((0, 3), (w.Warehouse.Get("Log"), w.Warehouse.Get("Ore")));
            Assert.Equal((1, 1), (w.GetPlayer("p0").Favour, w.OrdersCompleted));
            // GetOrder no longer finds a completed order, but it stays face up in Orders until the
            // next day begins.
            Assert.Null(w.GetOrder("supper"));
            Assert.Contains(w.Orders, o => o.Def.Id == "supper" && o.Complete);   // until dawn
            w.AdvanceDay(100);
            // At dawn completed orders leave, and the face-up count is back to 2.
            Assert.Equal(2, w.Orders.Count);
            Assert.DoesNotContain(w.Orders, o => o.Complete || o.Def.Id == "supper");
        }

        /// <summary>
        /// The peddler trades any items given for any items taken, and only once per player per day
        /// while its event is up.
        /// </summary>
        [Fact]
        public void ThePeddlerSwapsOnceADay()
        {
            var w = Town("Woodworker");
            var give = new[] { new ItemCount("Log", 2), new ItemCount("Plank", 1) };
            var take = new[] { new ItemCount("Rope", 1), new ItemCount("Meal", 1) };
            Assert.Equal("no peddler today", w.PeddlerSwap("p0", give, take).Reason);
            w.ForceEvent("peddler", 0);
            w.DebugGrant("p0", "Log", 2);
            w.DebugGrant("p0", "Plank", 1);
            Assert.True(w.PeddlerSwap("p0", give, take).Ok);
            // Give and take need not match in count: 3 items went in and 2 came out.
            Assert.Equal(new[] { 0, 0, 1, 1 }, new[] { "Log", "Plank", "Rope", "Meal" }.Select(i => Has(w, "p0", i)));
            Assert.True(w.GetPlayer("p0").PeddlerUsedToday);
            Assert.Equal("already used the peddler today", w.PeddlerSwap("p0", give, take).Reason);
        }

        /// <summary>
        /// Advances through as many days as there are events, checking that each is dealt exactly
        /// once and that dawn applies its effect.
        /// </summary>
        [Fact]
        public void DaysDealEveryEventOnceAndRunTheirDawnEffects()
        {
            var d = Data();
            var w = new World(d, new[] { new PlayerSetup("p0", new[] { "Cook" }), new PlayerSetup("p1", new[] { "Smith" }) }, 5);
            // Day 1's event is already dealt by the constructor, so the loop starts at day 2.
            var seen = new List<string> { w.TodayEvent.Id };
            // These flags are set up so that the final check shows dawn clears them.
            w.GetPlayer("p0").MealsEatenToday = 2;
            w.GetPlayer("p0").PeddlerUsedToday = true;
            for (var day = 2; day <= d.Events.Count; day++)
            {
                var logs = w.Warehouse.Get("Log");
                Assert.Equal(day, w.AdvanceDay(day * 100).Value);
                var ev = w.TodayEvent;
                seen.Add(ev.Id);
                // Only a WarehouseAdd dawn changes the warehouse Log count, by its Amount.
                Assert.Equal(logs + (ev.Effect == EventEffects.WarehouseAdd ? ev.Amount : 0), w.Warehouse.Get("Log"));
                // BuffAll sets every player's buff to end Seconds after the dawn time.
                if (ev.Effect == EventEffects.BuffAll) Assert.All(w.Players, p => Assert.Equal(day * 100 + ev.Seconds, p.BuffUntil));
            }
            // Compared as sorted lists, so the deal order does not matter, only that no event
            // repeats or is missed.
            Assert.Equal(d.Events.Select(e => e.Id).OrderBy(x => x), seen.OrderBy(x => x));
            Assert.Equal((0, false), (w.GetPlayer("p0").MealsEatenToday, w.GetPlayer("p0").PeddlerUsedToday));

            var logsNow = w.Warehouse.Get("Log");
            w.ForceEvent("driftwood", 1000);
            // ForceEvent applies the dawn effect at once: driftwood adds 6 Logs.
            Assert.Equal(logsNow + 6, w.Warehouse.Get("Log"));
            Assert.Throws<ArgumentException>(() => w.ForceEvent("nope", 1000));

            w.DebugGrant("p1", "Ore", 2);
            w.StartRefine("p1", "Ore", 1000);
            // Going away cancels the running refine and returns its Ores.
            Assert.True(w.SetAway("p1", true).Ok);
            Assert.Null(w.GetPlayer("p1").Job);
            Assert.Equal(2, Has(w, "p1", "Ore"));                       // the job's inputs came back
            Assert.Equal("player is away", w.StartGather("p1", "Ore", 1000).Reason);
            // Away players can neither work nor receive, and the Reason names which side failed.
            Assert.Equal("receiver: player is away", w.Give("p0", "p1", "Ore", 1).Reason);
            w.SetAway("p1", false);
            Assert.True(w.StartGather("p1", "Ore", 1000).Ok);
            Assert.Equal("unknown player", w.SetAway("zz", true).Reason);

            w.DebugGrant("p0", "Log", 25);                              // no carry check
            // A negative CarryFree shows that DebugGrant let the pockets go past capacity.
            Assert.Equal(-5, w.CarryFree(w.GetPlayer("p0")));
            // Items the data doesn't define are rejected even by DebugGrant.
            Assert.Throws<ArgumentException>(() => w.DebugGrant("p0", "Gold", 1));
        }

        /// <summary>A town mid-day: a running job, a tool, a buff, an away player, a request,
        /// part of a stage and of an order delivered.</summary>
        static World BusyTown(out double now)
        {
            // The returned now, 50, falls after every timed action below, while p0's refine is
            // still running.
            now = 50;
            var w = Town("Woodworker", "Smith", "Cook");
            w.AdvanceDay(10);
            w.ForceEvent("calm", 10);
            w.DebugGrant("p0", "Log", 4);
            w.StartRefine("p0", "Log", 45);
            w.DebugGrant("p1", "Tool", 1);
            // The tool goes to p0, which is already at work.
            w.GiveTool("p1", "p0", "Log");
            w.DebugGrant("p2", "Meal", 1);
            w.Eat("p2", 40);
            w.DebugGrant("p1", "Log", 2);
            w.Deposit("p1", "Log", 2);
            w.PostRequest("p2", "Plank", 2, 30);
            w.DebugGrant("p2", "Beam", 1);
            w.DeliverToProject("p2", "Beam", 1, 35);
            // The first face-up order is whatever the seed dealt, so its first need is read rather
            // than named.
            var need = w.Orders[0].Def.Needs[0];
            w.DebugGrant("p2", need.Item, 1);
            w.DeliverToOrder("p2", w.Orders[0].Def.Id, need.Item, 1);
            w.SetAway("p1", true);
            return w;
        }

        /// <summary>
        /// Checks that saving then loading gives a World whose save matches, and that both copies
        /// go on to deal identical days.
        /// </summary>
        [Fact]
        public void ASavedTownLoadsTheSameAndGoesOnTheSame()
        {
            var w = BusyTown(out var now);
            var json = w.SaveJson(now);
            var back = World.Load(w.Data, json, now);
            // Saving the loaded world again gives the same text as the original save.
            Assert.Equal(json, back.SaveJson(now));
            // Running jobs are not restored. The job's 2 Logs go back to the pockets, so p0 holds
            // all 4 again.
            Assert.Null(back.GetPlayer("p0").Job);
            Assert.Equal(4, Has(back, "p0", "Log"));                    // the running job's inputs are back
            // The buff from eating at 40 survives the load with its end time of 100.
            Assert.Equal(100, back.GetPlayer("p2").BuffUntil);

            // The generator and decks come back too: the next days deal the same.
            w.CancelWork("p0");
            // Twelve dawns on each copy only match if the random state and the event and order
            // decks were saved.
            for (var day = 1; day <= 12; day++)
            {
                w.AdvanceDay(now + day);
                back.AdvanceDay(now + day);
            }
            Assert.Equal(w.SaveJson(100), back.SaveJson(100));

            // A finished dock loads finished, stage by stage, on a clock that has run less time
            // than has passed since it was finished.
            var done = Town("Woodworker");
            // Delivers each stage's full needs aimed at that stage, all at time 20.
            for (var i = 0; i < done.Stages.Count; i++)
                foreach (var need in done.Stages[i].Needs)
                {
                    done.DebugGrant("p0", need.Item, need.Count);
                    done.DeliverToProject("p0", need.Item, need.Count, 20, i);
                }
            // Loading at 5, before the completion time of 20, must still keep every stage and the
            // project complete.
            var loaded = World.Load(done.Data, done.SaveJson(100), 5);
            Assert.True(loaded.ProjectComplete);
            Assert.All(loaded.Stages, s => Assert.True(s.Complete));
        }

        /// <summary>
        /// Each row swaps one piece of a valid save for a newer version number or a name the data
        /// doesn't define, and the load must throw FormatException.
        /// </summary>
        [Theory]
        [InlineData("\"saveVersion\":1", "\"saveVersion\":2")]
        [InlineData("\"Log\":", "\"Gold\":")]
        [InlineData("[\"Woodworker\"]", "[\"Baker\"]")]
        [InlineData("\"id\":\"pilings\"", "\"id\":\"pier\"")]
        [InlineData("\"shelves\"", "\"chairs\"")]
        [InlineData("\"calm\"", "\"storm\"")]
        public void ALoadRefusesANewerSaveOrNamesTheDataDoesNotKnow(string find, string replace)
        {
            var w = BusyTown(out var now);
            var json = w.SaveJson(now);
            // Makes sure the text being replaced is in the save, so each row really changes it.
            Assert.Contains(find, json);
            Assert.Throws<FormatException>(() => World.Load(w.Data, json.Replace(find, replace), now));
        }
    }
}
