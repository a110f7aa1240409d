/*
 * Checks the town's rule engine through World directly, with towns, data and JSON text from the
 * shared CoreKit helpers and no game running. Most tests make the same calls the game makes and
 * compare either the exact Result reason or the counts left in pockets and jobs. The rest pin the
 * seeded deck order, what MiniJson accepts and refuses, and what GameData.FromJson refuses.
 * Reasons are matched as whole strings, so rewording a message in the core means rewording it here
 * too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyteren.Core;
using Xunit;
using static Cyteren.Tests.CoreKit;

namespace Cyteren.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class CoreRulesTests
    {
        /// <summary>
        /// The save is compared before and after the whole batch. A refused call that changed
        /// anything first, such as taking a Plank before refusing a Give, would show up as a
        /// different save.
        /// </summary>
        [Fact]
        public void RefusedActionsSayWhyAndLeaveTheTownAsItWas()
        {
            var w = Town("Woodworker", "Smith");
            // Two Planks are one short of every case asking for 3. They are also one short of the
            // 3 a Beam takes, which gives the "missing Plank" case.
            w.DebugGrant("p0", "Plank", 2);
            var before = w.SaveJson(0);
            var cases = new (Func<Result> act, string why)[]
            {
                (() => w.StartGather("zz", "Log", 0), "unknown player"),
                (() => w.StartGather("p0", "Plank", 0), "not a raw item"),
                (() => w.StartRefine("p0", "Plank", 0), "nothing refines that"),
                (() => w.StartRefine("p0", "Log", 0), "not enough raw"),
                (() => w.StartCraft("p0", "Log", 0), "no recipe for that"),
                (() => w.StartCraft("p0", "Beam", 0), "missing Plank"),
                (() => w.CompleteWork("p0", 0), "not working"),
                (() => w.CancelWork("p0"), "not working"),
                (() => w.Give("p0", "p0", "Plank", 1), "cannot give to yourself"),
                (() => w.Give("p0", "p1", "Plank", 0), "count must be positive"),
                (() => w.Give("p0", "p1", "Gold", 1), "unknown item"),
                (() => w.Give("p0", "p1", "Plank", 3), "not enough to give"),
                (() => w.Deposit("p0", "Plank", 3), "not enough to deposit"),
                (() => w.Withdraw("p0", "Plank", 1), "warehouse doesn't have that many"),
                (() => w.PostRequest("p0", "Log", 11, 0), "too many in one request"),
                (() => w.FillRequest("p1", 1), "no such open request"),
                (() => w.SpendFavour("p0", new[] { "Log" }), "pick exactly 2 raw"),
                (() => w.SpendFavour("p0", new[] { "Log", "Plank" }), "can only take raw"),
                (() => w.SpendFavour("p0", "Log"), "not enough favour"),
                (() => w.Eat("p0", 0), "no meal"),
                (() => w.GiveTool("p0", "p1", "Log"), "no tool to give"),
                (() => w.DeliverToProject("p0", "Plank", 1, 0), "the project doesn't need that many"),
                (() => w.DeliverToProject("p0", "Plank", 1, 0, 4), "no such stage"),
                (() => w.DeliverToOrder("p0", "nope", "Plank", 1), "no such open order"),
                (() => w.PeddlerSwap("p0", new ItemCount[0], new ItemCount[0]), "no peddler today"),
            };
            foreach (var (act, why) in cases) Assert.Equal(why, act().Reason);
            Assert.Equal(before, w.SaveJson(0));

            // From here on the town changes. A real request lets its own poster be turned away,
            // and Value is the new request's id.
            var id = w.PostRequest("p0", "Log", 1, 0).Value;
            Assert.Equal("cannot fill your own request", w.FillRequest("p0", id).Reason);
            // p0 holds no Log, so this refine would also fail for want of raw. Getting "already
            // working" instead shows the busy check comes first.
            w.StartGather("p0", "Log", 0);
            Assert.Equal("already working", w.StartRefine("p0", "Log", 0).Reason);

            w.ForceEvent("peddler", 0);
            w.DebugGrant("p1", "Ore", 2);
            // ore3 gives 2 + 1 = 3 Ore on two lines and rope2 takes 2, the required 3 for 2. Lines
            // for the same item must therefore be summed.
            var ore3 = new[] { new ItemCount("Ore", 2), new ItemCount("Ore", 1) };
            var rope2 = new[] { new ItemCount("Rope", 2) };
            // Each call breaks one rule only: taking raw Log, giving a Tool, or taking 1 Rope for
            // 3.
            Assert.Equal("can only take refined", w.PeddlerSwap("p1", ore3, new[] { new ItemCount("Log", 2) }).Reason);
            Assert.Equal("can only give raw or refined", w.PeddlerSwap("p1", new[] { new ItemCount("Tool", 3) }, rope2).Reason);
            Assert.Equal("swap exactly 3 for 2", w.PeddlerSwap("p1", ore3, new[] { new ItemCount("Rope", 1) }).Reason);
            Assert.Equal("not enough to swap", w.PeddlerSwap("p1", ore3, rope2).Reason);   // the two Ore add up
            // Now p1 holds the 3 Ore it gives, so the same call succeeds.
            w.DebugGrant("p1", "Ore", 1);
            Assert.True(w.PeddlerSwap("p1", ore3, rope2).Ok);
        }

        [Fact]
        public void RawAndRefinedCountTowardTheCarryLimitAndRunningJobsReserveTheirShare()
        {
            var w = Town("Woodworker", "Smith");
            var p0 = w.GetPlayer("p0");
            w.DebugGrant("p0", "Log", 17);
            Assert.True(w.StartGather("p0", "Log", 0).Ok);               // 17 + 3 fits 20 exactly
            // The 17 Logs held plus the 3 the running gather reserves.
            Assert.Equal(20, w.CarryLoad(p0));
            w.CancelWork("p0");
            w.DebugGrant("p0", "Log", 1);
            // Now 18 held + 3 reserved = 21, which is over 20.
            Assert.Equal("pockets full", w.StartGather("p0", "Log", 0).Reason);
            w.DebugGrant("p0", "Beam", 5);                              // parts and tools don't count
            w.DebugGrant("p0", "Tool", 2);
            Assert.Equal(18, w.CarryLoad(p0));

            w.DebugGrant("p1", "Log", 3);
            w.Deposit("p1", "Log", 3);
            // At 18, p0 can take 2 to reach 20, but not 3.
            Assert.Equal("pockets full", w.Withdraw("p0", "Log", 3).Reason);
            Assert.True(w.Withdraw("p0", "Log", 2).Ok);
            w.DebugGrant("p1", "Ore", 1);
            // p0 is at 20 and Ore counts toward the load, so even 1 is refused. The Beam below is
            // a part and goes through.
            Assert.Equal("receiver's pockets are full", w.Give("p1", "p0", "Ore", 1).Reason);
            w.DebugGrant("p1", "Beam", 1);
            Assert.True(w.Give("p1", "p0", "Beam", 1).Ok);
            var id = w.PostRequest("p0", "Ore", 1, 0).Value;
            Assert.Equal("poster's pockets are full", w.FillRequest("p1", id).Reason);
            // Favour is set so that only the pockets can refuse. p1 kept the 1 Ore its failed give
            // didn't pass on; with 19 Fiber that makes 20, and the Fish would go over.
            w.GetPlayer("p1").Favour = 3;
            w.DebugGrant("p1", "Fiber", 19);
            Assert.Equal("pockets full", w.SpendFavour("p1", "Fish").Reason);

            // A refine reserves the larger side: 2 Log in, 1 Plank out off-trade.
            var smith = Town("Smith");
            smith.DebugGrant("p0", "Log", 20);
            Assert.True(smith.StartRefine("p0", "Log", 0).Ok);
            // The 2 Logs leave the pockets when the job starts. The reservation keeps their share
            // counted, so 18 + 2 fills the limit and nothing is free.
            Assert.Equal((18, 2), (smith.GetPlayer("p0").Pockets.Get("Log"), smith.GetPlayer("p0").Job.ReservedCarry));
            Assert.Equal(0, smith.CarryFree(smith.GetPlayer("p0")));
        }

        /// <summary>
        /// Read across the rows: own trade gives 3 in 4 s and by hand 1 in 8 s. A matching tool
        /// kind adds 1, except by hand. A Tool in the pockets lifts off-trade work to trade rate.
        /// The shoal adds 2 to Fish, so 1 becomes 3 and 4 becomes 6.
        /// </summary>
        [Theory]
        [InlineData("Woodworker", "Log", false, null, false, 3, 4)]   // own trade
        [InlineData("Woodworker", "Log", false, "Log", false, 4, 4)]  // plus the tool bonus
        [InlineData("Smith", "Log", false, null, false, 1, 8)]        // by hand: less, slower
        [InlineData("Smith", "Log", false, "Log", false, 1, 8)]       // by hand skips the tool bonus
        [InlineData("Smith", "Log", true, null, false, 3, 4)]         // a Tool in the pockets spares the hands
        [InlineData("Smith", "Log", true, "Log", false, 4, 4)]
        [InlineData("Smith", "Fish", false, null, true, 3, 8)]        // the day's bonus counts by hand too
        [InlineData("Cook", "Fish", false, "Fish", true, 6, 4)]
        public void GatherYieldAndTimeFollowTradeToolAndTheDay(string trade, string raw, bool holdsTool, string toolKind, bool shoal, int yield, double seconds)
        {
            var w = Town(trade);
            var p = w.GetPlayer("p0");
            if (holdsTool) w.DebugGrant("p0", "Tool", 1);
            p.ToolKind = toolKind;
            if (shoal) w.ForceEvent("shoal", 0);
            // The 8 s rows count as by hand; the 4 s rows don't.
            var byHand = seconds > w.Data.GatherSeconds;
            Assert.True(w.StartGather("p0", raw, 0).Ok);
            // Started at 0, End equals the duration. The reservation equals the yield, since a
            // gather takes nothing in.
            Assert.Equal((yield, seconds, yield, byHand), (p.Job.Produces[0].Count, p.Job.End, p.Job.ReservedCarry, p.Job.OffTrade));
            w.CompleteWork("p0", seconds);
            Assert.Equal((yield, byHand ? 1 : 0), (p.Pockets.Get(raw), p.OffTradeJobs));
        }

        /// <summary>
        /// Now is 500 and the buff doubles speed. In row one, 30 s of buff covers 60 s of work and
        /// the other 40 s run normally: 30 + 40 = 70.
        /// </summary>
        [Theory]
        [InlineData(30, 100, 70)]       // 60 s of work fits in the buff and takes 30 s; 40 s run normally
        [InlineData(100, 100, 50)]      // all inside the buff
        [InlineData(0, 100, 100)]
        [InlineData(-20, 10, 10)]       // an expired buff
        public void TheBuffOnlySpeedsWorkInsideItsWindow(double buffLeft, double work, double expected)
        {
            var w = Town("Woodworker");
            var p = w.GetPlayer("p0");
            // BuffUntil is a clock time, so a negative buffLeft means the buff has already ended.
            p.BuffUntil = 500 + buffLeft;
            Assert.Equal(expected, w.WorkDuration(p, work, 500), 9);
        }

        [Fact]
        public void AJobsEndIsFixedWhenItStarts()
        {
            var w = Town("Woodworker");
            w.DebugGrant("p0", "Meal", 2);
            w.StartGather("p0", "Log", 0);
            w.Eat("p0", 1);                                             // a meal now doesn't shorten it
            Assert.Equal(4, w.GetPlayer("p0").Job.End);
            w.CompleteWork("p0", 4);
            // The 4 s of work run at double speed: 4 + 2 = 6.
            w.StartGather("p0", "Log", 4);                             // inside the buff: twice as fast
            Assert.Equal(6, w.GetPlayer("p0").Job.End);
        }

        /// <summary>
        /// Plays 20 days on the given seed. Each day it records the day's event id and the open
        /// order ids, so two runs can be compared line by line.
        /// </summary>
        static List<string> Draws(ulong seed)
        {
            var w = new World(Data(), new[] { new PlayerSetup("p0", new[] { "Cook" }) }, seed);
            var seen = new List<string>();
            for (var day = 1; day <= 20; day++)
            {
                // Finishing an order each day runs the order deck dry, so its discard is reshuffled too.
                var o = w.Orders.First(x => !x.Complete);
                // Granting each need and then delivering it completes the first open order every
                // day.
                foreach (var n in o.Def.Needs) { w.DebugGrant("p0", n.Item, n.Count); w.DeliverToOrder("p0", o.Def.Id, n.Item, n.Count); }
                seen.Add(w.TodayEvent.Id + " " + string.Join(",", w.Orders.Select(x => x.Def.Id)));
                w.AdvanceDay(day * 100);
            }
            return seen;
        }

        [Fact]
        public void TheSameSeedDealsTheSameDecksThroughEveryReshuffle()
        {
            var a = Draws(42);
            Assert.Equal(a, Draws(42));
            Assert.NotEqual(a, Draws(43));
            // Over the first N days, where N is the event count, each event shows exactly once. So
            // the deck deals every card before it reshuffles.
            var events = Data().Events.Count;
            Assert.Equal(events, a.Take(events).Select(s => s.Split(' ')[0]).Distinct().Count());
        }

        [Fact]
        public void MiniJsonReadsEscapesNumbersAndNesting()
        {
            var o = (JsonObject)MiniJson.Parse(" {\"s\": \"q\\\"b\\\\s\\/n\\n\\t\\u00e9\\u20AC\", \"n\": [0, -12, 3.5, 1e3, -2.5E-1],"
                                               + " \"o\": {\"deep\": [[true, false, null], {}]}, \"big\": 2.5} ");
            Assert.Equal("q\"b\\s/n\n\té€", o.ReqStr("s"));
            // Every number comes back as a double: 1e3 is 1000 and -2.5E-1 is -0.25.
            Assert.Equal(new object[] { 0d, -12d, 3.5, 1000d, -0.25 }, o.ReqArr("n"));
            var deep = o.ReqObj("o").ReqArr("deep");
            Assert.Equal(new object[] { true, false, null }, (List<object>)deep[0]);
            Assert.Empty(((JsonObject)deep[1]).Keys);
            Assert.Equal(new[] { "s", "n", "o", "big" }, o.Keys);
            Assert.Null(o["missing"]);
            // The non-Req getters fall back on a missing key: the given 7, 0 for Num, and null for
            // objects and arrays.
            Assert.Equal((7, 0d, null, null), (o.Int("missing", 7), o.Num("missing"), o.Obj("missing"), o.Arr("missing")));
            // The Req getters throw on a missing key or a wrong type, as when the array "n" is
            // read as a string.
            Assert.Throws<FormatException>(() => o.ReqInt("missing"));
            Assert.Throws<FormatException>(() => o.ReqStr("n"));
            Assert.Throws<FormatException>(() => o.Int("big", 0));      // not a whole number
        }

        /// <summary>
        /// Each row breaks the grammar once: empty text, an unclosed object, trailing commas, a
        /// missing colon, an unquoted key, an unclosed string, a bad or short escape, a raw newline
        /// in a string, a leading zero, an unfinished number or literal, or text after the value.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{")]
        [InlineData("[1,]")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{a:1}")]
        [InlineData("\"open")]
        [InlineData("\"\\x\"")]
        [InlineData("\"\\u12\"")]
        [InlineData("\"a\nb\"")]
        [InlineData("01")]
        [InlineData("-")]
        [InlineData("1.")]
        [InlineData("1e")]
        [InlineData("tru")]
        [InlineData("[1] 2")]
        public void MiniJsonRefusesWhatIsNotJson(string text)
        {
            Assert.Throws<FormatException>(() => MiniJson.Parse(text));
        }

        [Theory]
        [InlineData("\"carryLimit\": 20,", "")]
        [InlineData("\"carryLimit\": 20", "\"carryLimit\": \"20\"")]
        [InlineData("\"inputs\": { \"Plank\": 3 }", "\"inputs\": { \"Planks\": 3 }")]
        [InlineData("\"trade\": \"Cook\"", "\"trade\": \"Chef\"")]
        public void GameDataRefusesMissingMistypedOrUnknownNames(string find, string replace)
        {
            // This is checked first because, if the data text lost this piece, Replace would do
            // nothing. The test would then fail with no hint why.
            Assert.Contains(find, Json);
            Assert.Throws<FormatException>(() => GameData.FromJson(Json.Replace(find, replace)));
        }
    }
}
