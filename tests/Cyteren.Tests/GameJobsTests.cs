/*
 * Each test starts the built player with one job's switches, lets it run itself and quit, then
 * reads what it wrote. Run splits one string on single spaces into arguments, so no argument may
 * contain a space. Passing an earlier GameRun back in runs in the same folder, which is how the
 * load, rejoin and server tests see the saves of the run before. Json parses a written file with
 * System.Text.Json.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using static Cyteren.Tests.CoreKit;

namespace Cyteren.Tests
{
    /// <summary>
    /// One test per job on Boot's command line: the built player runs with the game's own switches
    /// in a fresh folder, and the test reads the report, save, telemetry or screen listing it wrote.
    /// Every run also has to end cleanly with no "Exception in" from the frame loop (the world view
    /// on the placeholders included).
    /// </summary>
    public class GameJobsTests
    {
        /// <summary>
        /// Returns the run so calls can chain.
        /// </summary>
        static GameRun Clean(GameRun g)
        {
            Assert.DoesNotContain("Exception in", g.Output);
            Assert.Equal(0, g.ExitCode);
            return g;
        }

        static GameRun Run(string args, GameRun g = null) => Clean((g ?? new GameRun()).Run(args.Split(' ')));

        static JsonElement Json(GameRun g, string name) => JsonDocument.Parse(g.Read(name)).RootElement;

        [Fact]
        public void TeamBotBuildsTheDockAndShootsItAfterwards()
        {
            var g = Run("-host -team -autotest 300 -workScale 0.1 -dockScale 0.3 -shot dock.txt -shotAfterDock -out r.json");
            var r = Json(g, "r.json");
            Assert.True(r.GetProperty("dockFinished").GetBoolean());
            // "stages" is one string of stages joined by " | ", and three of them must read "
            // done:".
            Assert.Equal(3, r.GetProperty("stages").GetString().Split(" | ").Count(s => s.Contains(" done:")));
            Assert.Contains("[SB] The Landing Dock is finished!", g.Output);
            // -shotAfterDock: the shot 3 s after the dock, the quit 2 s after that, well before 300 s.
            double after = r.GetProperty("dockFinishedAfter").GetDouble();
            // The dock must finish within 200 s, well inside the 300 s budget.
            Assert.InRange(after, 1, 200);
            // 3 s to the shot and 2 s to the quit make 5 s. The range allows 2 s less and 1 s
            // more.
            Assert.InRange(r.GetProperty("seconds").GetDouble(), after + 3, after + 6);
            Assert.Contains("Finished!", g.Read("dock.txt"));

            // A pocket full of Ore: making room to gather Log drops the Ore and keeps the one Log,
            // so nothing has to come back out of the warehouse.
            var team = Json(Run("-host -team -demoPockets Log:1,Ore:19 -autotest 10 -workScale 0.1 -dockScale 0.3 -out r.json"), "r.json").GetProperty("team");
            // Log:1 and Ore:19 make 20 carried, a full load. The run should make one drop-off and
            // no withdrawals.
            Assert.Equal(1, team.GetProperty("dropOffs").GetInt32());
            Assert.Equal(0, team.GetProperty("withdrawals").GetInt32());
        }

        [Fact]
        public void CrafterBotMakesOneOfEveryRecipeWithinTheRules()
        {
            var g = Run("-host -crafter -autotest 300 -workScale 0.1 -out r.json");
            var r = Json(g, "r.json");
            var crafter = r.GetProperty("crafter");
            Assert.True(crafter.GetProperty("done").GetBoolean());
            Assert.Equal(0, crafter.GetProperty("ruleErrors").GetInt32());
            string pockets = r.GetProperty("myPockets").GetString();
            // myPockets lists items as Name:count, so every recipe's output must appear followed
            // by a colon.
            foreach (var recipe in Data().Recipes.Values) Assert.Contains(recipe.Out + ":", pockets);
            Assert.Contains("[SB] Every settler has made every part", g.Output);
        }

        [Fact]
        public void WanderingBotWalksTheShellAndTheClimbTestLogsItsClimb()
        {
            var walk = Json(Run("-host -bot -autotest 60 -out r.json"), "r.json");
            Assert.True(walk.GetProperty("walkedM").GetDouble() > 0);
            // A plain -bot run is not the edge tester.
            Assert.False(walk.GetProperty("edgeTester").GetBoolean());

            // The placeholder scene has no ramp, so the climb never reaches the gallery; it still
            // starts at the foot of the ramp and logs its progress every 3 s.
            var climb = Run("-host -bot -climbTest -autotest 12 -out r.json");
            Assert.Contains("[SB] CLIMB start at", climb.Output);
            // 12 s at one line every 3 s gives at least 3 progress lines.
            Assert.True(Regex.Matches(climb.Output, @"\[SB\] CLIMB t \d+ phase 1 angle").Count >= 3);
            Assert.True(Json(climb, "r.json").GetProperty("walkedM").GetDouble() > 0);
        }

        [Fact]
        public void SaveOnAutosaveDawnAndQuit_LoadContinuesTheSettler_ABadSaveStartsFresh()
        {
            // With -dayLength 130, a 135 s run crosses one dawn, so it saves by autosave, at dawn
            // and at quit. -key K1 names the settler so the load below can bring it back.
            var g = Run("-host -bot -key K1 -save town.json -dayLength 130 -demoPockets Plank:3 -autotest 135");
            foreach (var why in new[] { "autosave", "dawn", "quit" }) Assert.Contains($"[SB] SAVED ({why}) day", g.Output);
            var saved = Json(g, "town.json").GetProperty("world");
            Assert.Equal(2, saved.GetProperty("day").GetInt32());
            Assert.Equal("K1", saved.GetProperty("players")[0].GetProperty("id").GetString());

            // Same GameRun, same folder: the save is loaded, and K1 comes back on day 2 with its 3
            // Planks.
            Run("-host -bot -key K1 -load town.json -autotest 5 -out r.json", g);
            var r = Json(g, "r.json");
            Assert.Equal("town.json", r.GetProperty("loadedFrom").GetString());
            Assert.Equal(2, r.GetProperty("day").GetInt32());
            Assert.Equal("Plank:3", r.GetProperty("myPockets").GetString());
            Assert.True(r.GetProperty("rejoined").GetBoolean());

            // A file that isn't JSON, placed in the run's own folder.
            File.WriteAllText(g.PathOf("bad.json"), "not a save {");
            Run("-host -bot -load bad.json -autotest 5 -out r.json", g);
            Assert.Contains("Couldn't load bad.json", g.Output);
            Assert.Contains("Couldn't load the saved town, so this is a new one.", g.Output);
            r = Json(g, "r.json");
            // A failed load leaves loadedFrom empty and starts the town on day 1.
            Assert.Equal("", r.GetProperty("loadedFrom").GetString());
            Assert.Equal(1, r.GetProperty("day").GetInt32());
            Assert.False(r.GetProperty("rejoined").GetBoolean());
        }

        [Fact]
        public void RejoinTestLeavesToTheMenuAndContinuesTheTown()
        {
            var g = Run("-host -bot -rejoinTest -save town.json -autotest 10 -out r.json");
            Assert.Contains("[SB] Rejoin test: leaving to the menu.", g.Output);
            Assert.Contains("[SB] SAVED (leave)", g.Output);
            Assert.Contains("[SB] Rejoin test: back in.", g.Output);
            var r = Json(g, "r.json");
            Assert.True(r.GetProperty("rejoined").GetBoolean());
            Assert.Equal("town.json", r.GetProperty("loadedFrom").GetString());
        }

        [Fact]
        public void TelemetryWritesTheSessionsDaysSettlersAndDockStages()
        {
            // Days of 20 s over a 45 s run give days 1 to 3. With no -key, the one settler is
            // listed as c0.
            var g = Run("-host -bot -dayLength 20 -telemetry tel -autotest 45 -out r.json");
            Assert.Equal("tel", Json(g, "r.json").GetProperty("telemetryDir").GetString());
            var t = Json(g, "tel/telemetry.json");
            Assert.Equal(3, t.GetProperty("day").GetInt32());
            Assert.Equal(new[] { 1, 2, 3 }, t.GetProperty("days").EnumerateArray().Select(d => d.GetProperty("day").GetInt32()));
            Assert.Equal(1, t.GetProperty("settlers").GetInt32());
            Assert.Equal("c0", t.GetProperty("players")[0].GetProperty("id").GetString());
            // The telemetry lists every dock stage of the game data, by name and in order.
            Assert.Equal(Data().Stages.Select(s => s.Name), t.GetProperty("stages").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
            string summary = g.Read("tel/summary.txt");
            Assert.Contains("Settlers: 1 in the town", summary);
            Assert.Contains("DOCK STAGES", summary);
        }

        [Fact]
        public void DedicatedServerContinuesATownThatWaitsWhileNobodyIsIn()
        {
            // A short host run writes town.json with K1 holding 2 Planks.
            var g = Run("-host -bot -key K1 -save town.json -demoPockets Plank:2 -autotest 3");
            Run("-server -load town.json -save server.json -autotest 20 -out r.json", g);
            Assert.Contains("[SB] SERVER up on UDP 7777", g.Output);
            Assert.Contains("[SB] SAVED (empty)", g.Output);
            Assert.Contains("[SB] Nobody here: the town waits", g.Output);
            var r = Json(g, "r.json");
            Assert.Equal("town.json", r.GetProperty("loadedFrom").GetString());
            Assert.Equal(("server", true), (r.GetProperty("role").GetString(), r.GetProperty("connected").GetBoolean()));
            // 20 s on the server, and the town's clock hasn't moved.
            var before = Json(g, "town.json");
            var after = Json(g, "server.json");
            // The day's elapsed time agrees to one decimal place, so the empty server's clock
            // stood still.
            Assert.Equal(before.GetProperty("dayElapsed").GetDouble(), after.GetProperty("dayElapsed").GetDouble(), 1);
            var settler = after.GetProperty("world").GetProperty("players")[0];
            Assert.Equal("K1", settler.GetProperty("id").GetString());
            Assert.Equal(2, settler.GetProperty("pockets").GetProperty("Plank").GetInt32());
        }

        [Theory]
        [InlineData("-client 127.0.0.1 -lag 200", "Couldn't reach a host at 127.0.0.1:7777.", "[SB] Simulating ~200 ms round trip.")]
        [InlineData("-client 127.0.0.1 -port x", "That port isn't a number (normally 7777).", "")]
        public void JoiningWithNoHostComesBackToTheMenuAndSaysWhy(string args, string why, string logged)
        {
            // A failed join leaves the session, so -autotest no longer runs: the script quits.
            var g = Clean(new GameRun().Play("wait 3\nscreen menu.txt\nquit", args.Split(' ')));
            string menu = g.Read("menu.txt");
            Assert.Contains(why, menu);
            Assert.Contains("Start a town", menu);
            // The bad-port row expects nothing logged, and an empty string is found in any output.
            Assert.Contains(logged, g.Output);
            // The playtest host the title menu offers must appear nowhere, because these joins
            // don't fall back to it.
            Assert.DoesNotContain("203.0.113.10", g.Output + menu);
        }

        [Fact]
        public void ReportForcedEventsDayLengthAndDemoPockets()
        {
            var g = Run("-host -bot -events peddler,lost_cat -dayLength 20 -demoPockets Plank:3 -autotest 45 -out r.json");
            Assert.Contains("[SB] Day 2: The peddler.", g.Output);
            Assert.Contains("[SB] Day 3: The lost cat.", g.Output);
            Assert.Contains("[SB] Report written to r.json", g.Output);
            var r = Json(g, "r.json");
            Assert.Equal("host", r.GetProperty("role").GetString());
            Assert.True(r.GetProperty("connected").GetBoolean());
            Assert.Equal(3, r.GetProperty("day").GetInt32());
            Assert.Equal(45, r.GetProperty("seconds").GetDouble(), 0);
            Assert.Equal("Plank:3", r.GetProperty("myPockets").GetString());
        }

        /// <summary>
        /// Each row's switches open one screen. The shot must show the given text, or nothing at
        /// all for the two rows with no text.
        /// </summary>
        [Theory]
        [InlineData("-host -uiDemo warehouse", "Warehouse · the shared chest")]
        [InlineData("-host -uiDemo dock", "The Landing Dock")]
        [InlineData("-host -uiDemo tree", "Gathering Log")]
        [InlineData("-host -uiDemo cat -showProps", "Search here. Is that the lost cat?")]
        [InlineData("-host -uiDemo spot -dayTime 0.9", "Day 1 · Night")]
        [InlineData("-menuDemo join", "Test lag")]
        [InlineData("-menuDemo settings", "Mouse speed")]
        [InlineData("-menuDemo loading", "Joining 192.168.1.20:7777")]
        [InlineData("-host -menuDemo pause", "Save and leave to menu")]
        [InlineData("-host -uiDemo dockview -dockStages 2 -noHud", "")]
        [InlineData("-overview", "")]
        public void DemoSwitchesShowTheirScreenInTheShot(string args, string shown)
        {
            // Every row gets the shot, 7 s of run and a report added to its switches.
            var g = Run(args + " -shot shot.txt -autotest 7 -out r.json");
            Assert.Contains("[SB] Screenshot shot.txt", g.Output);
            string shot = g.Read("shot.txt");
            // -noHud and -overview draw no menu or overlay at all.
            if (shown == "") Assert.Equal("", shot.Trim());
            else Assert.Contains(shown, shot);
        }
    }
}
