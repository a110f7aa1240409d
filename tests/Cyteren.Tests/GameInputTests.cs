/*
 * Plays the built game from scripted input and checks the text listings each screen command
 * writes, along with its log and its save. Script keeps the command lines plus its own running
 * estimate of position, heading and elapsed time. From that estimate, WalkTo, Visit and Turn turn
 * places into mouse and walk axis commands, and WaitUntil pads to a set time. Play hands the text
 * to GameRun and fails on a nonzero exit, or on "Exception" or "nothing on screen says" anywhere
 * in the output. Some tests run more than once on the same GameRun, so the settings and town.json
 * written by one run are read by the next.
 */
using System;
using System.Text;
using Xunit;
using UnityEngine;

namespace Cyteren.Tests
{
    /// <summary>
    /// Playing by hand: each job tried as a user would, with a script of input (-input), checked
    /// on the text screen (the `screen` listings) or in what the game wrote.
    /// </summary>
    public class GameInputTests
    {
        /// <summary>A script of input. Walking is by the axes: a turn is "Mouse X" for 30 frames at
        /// the default mouse speed, a walk "Vertical" at walking speed, from the host's spawn point.</summary>
        sealed class Script
        {
            /// <summary>
            /// The script as sent to the game, one trimmed command per line.
            /// </summary>
            readonly StringBuilder m_Lines = new StringBuilder();
            /// <summary>
            /// These track where the player should stand and face and how long the script has run
            /// so far. All are worked out from the commands, not read back from the game, so if the
            /// game moves differently, later walks and turns aim from the wrong place.
            /// </summary>
            float m_X, m_Z, m_Yaw, m_Seconds;

            public Script(string lines = "")
            {
                var spawn = Shell.SpawnPoint(0);
                m_X = spawn.x;
                m_Z = spawn.z;
                // Atan2(dx, dz) gives the heading measured from +z toward +x, and dx, dz here
                // point from the spawn to the origin.
                m_Yaw = Mathf.Atan2(-spawn.x, -spawn.z) * Mathf.Rad2Deg;   // facing the crown
                // Lines passed to the constructor are counted like any others, so the clock covers
                // them too.
                Do(lines);
            }

            /// <summary>
            /// Appends each non-empty trimmed line and adds its time. wait, hold and axis add their
            /// last word in seconds; key, click and type add one frame at 60 fps; anything else,
            /// such as screen or quit, adds nothing. So "axis Vertical 1 2.500" adds 2.5 s and
            /// "click Beam" about 0.0167 s.
            /// </summary>
            public Script Do(string lines)
            {
                foreach (var raw in lines.Split('\n'))
                {
                    var line = raw.Trim();
                    if (line.Length == 0) continue;
                    m_Lines.Append(line).Append('\n');
                    var w = line.Split(' ');
                    // Parsing with the invariant culture matches the invariant text that Inv
                    // writes.
                    m_Seconds += w[0] is "wait" or "hold" or "axis" ? float.Parse(w[^1], System.Globalization.CultureInfo.InvariantCulture)
                        : w[0] is "key" or "click" or "type" ? 1f / 60f : 0f;
                }
                return this;
            }

            /// <summary>Waits until this long after the start (the day's timer starts with the first pick).</summary>
            public Script WaitUntil(float seconds) => Do(Inv($"wait {Math.Max(0.02f, seconds - m_Seconds):0.00}"));

            /// <summary>
            /// Each frame moves degrees / (30 × DefaultSensitivity), and over the 30 frames of the
            /// 0.5 s hold that adds up to the whole angle. A run whose mouse speed had been changed
            /// would turn further or less than m_Yaw assumes.
            /// </summary>
            public Script Turn(float degrees)
            {
                m_Yaw += degrees;
                return Do(Inv($"axis \"Mouse X\" {degrees / (30 * HumanInput.DefaultSensitivity):0.0000} 0.5"));
            }

            // The shorter way round, within -180..180 degrees.
            Script TurnTo(float x, float z) => Turn(((Mathf.Atan2(x - m_X, z - m_Z) * Mathf.Rad2Deg - m_Yaw) % 360f + 540f) % 360f - 180f);

            /// <summary>
            /// Turns toward the target, then holds forward for distance / WalkSpeed seconds in a
            /// straight line and assumes it arrived there. Anything in the way has to be routed
            /// round by the caller, as the WalkTo before the dock visit does.
            /// </summary>
            public Script WalkTo(float x, float z)
            {
                // TurnTo wraps the heading difference into -180..180. From yaw -170 to heading
                // 170, the 340 becomes (340 + 540) % 360 - 180 = -20. The added 540 keeps the
                // remainder positive even when C#'s % returns a negative.
                TurnTo(x, z);
                float d = Mathf.Sqrt((x - m_X) * (x - m_X) + (z - m_Z) * (z - m_Z));
                m_X = x;
                m_Z = z;
                return Do(Inv($"axis Vertical 1 {d / PlayerMotor.WalkSpeed:0.000}"));
            }

            /// <summary>Walks to a place of stubs/Player/Scene.cs (at Shell.At(angle, r), its stand
            /// point 2.2 m toward the crown; a negative stand is that far outward) and faces it.</summary>
            public Script Visit(float angle, float r, float stand = 2.2f)
            {
                var p = Shell.At(angle, r);
                float len = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                // The stand point lies on the line from the place toward the crown. A place at
                // (10, 0) with stand 2.2 gives (7.8, 0), and stand -2.2 gives (12.2, 0), beyond
                // it.
                WalkTo(p.x - p.x / len * stand, p.z - p.z / len * stand);
                // After the walk, the script turns to face the place itself rather than the
                // direction it walked.
                return TurnTo(p.x, p.z);
            }

            /// <summary>
            /// Formats with the invariant culture so decimals are written with a dot, the way Do
            /// parses them.
            /// </summary>
            static string Inv(FormattableString s) => FormattableString.Invariant(s);
            public override string ToString() => m_Lines.ToString();
        }

        /// <summary>
        /// The opening most tests share: start a town, let it load for 3 s, then pick Woodworker.
        /// Its waits count toward the script clock.
        /// </summary>
        const string StartAsWoodworker = "wait 0.5\nclick Start a town\nwait 3\nclick Woodworker\nwait 0.3";

        /// <summary>
        /// Runs the script with the given switches and fails on any sign the run went wrong. It
        /// returns the run so its files can be read.
        /// </summary>
        static GameRun Play(GameRun run, Script script, params string[] args)
        {
            run.Play(script.ToString(), args);
            Assert.Equal(0, run.ExitCode);
            Assert.DoesNotContain("nothing on screen says", run.Output);
            Assert.DoesNotContain("Exception", run.Output);
            return run;
        }

        [Fact]
        public void TitleMenuJoinsFailPlainlySettingsAreKeptAndASavedTownContinuesOrStartsAfresh()
        {
            // The first run, in a fresh folder with no save yet.
            var run = Play(new GameRun(), new Script(@"
                wait 0.5
                screen title.txt
                click Settings
                wait 0.3
                click 487 272
                click 535 328
                wait 0.1
                screen settings.txt
                click Done
                wait 0.3
                click Join a friend
                wait 0.3
                screen join.txt
                click Join
                wait 1.5
                screen friend.txt
                click Join the playtest town
                wait 0.3
                screen joining.txt
                wait 1.5
                screen playtest.txt
                click Quit"));
            var title = run.Read("title.txt");
            foreach (var b in new[] { "Start a town", "Join a friend", "Join the playtest town", "Settings", "Quit" }) Assert.Contains($"\"{b}\"", title);
            // There is no save yet, so there is no Continue button.
            Assert.DoesNotContain("Continue your town", title);
            // The sliders have no text, so their tracks are clicked: half volume, twice the mouse speed.
            Assert.Contains("\"50%\"", run.Read("settings.txt"));
            Assert.Contains("\"×2.0\"", run.Read("settings.txt"));
            Assert.Contains("field \"127.0.0.1\"", run.Read("join.txt"));
            // Both failed joins come back with a plain reason, and the title's buttons are offered
            // again.
            Assert.Contains("Couldn't reach a host at 127.0.0.1:7777.", run.Read("friend.txt"));
            Assert.Contains("Joining 203.0.113.10:7790", run.Read("joining.txt"));
            Assert.Contains("Couldn't reach a host at 203.0.113.10:7790.", run.Read("playtest.txt"));
            Assert.Contains("\"Start a town\"", run.Read("playtest.txt"));

            // The next start reads the settings back; a town started there is saved at quit.
            Play(run, new Script(@"
                wait 0.5
                click Settings
                wait 0.3
                screen settings.txt
                key Escape
                wait 0.3
                click Start a town
                wait 3
                screen picker.txt
                click Cook
                wait 0.5
                quit"), "-save", "town.json");
            Assert.Contains("\"50%\"", run.Read("settings.txt"));
            Assert.Contains("\"×2.0\"", run.Read("settings.txt"));
            Assert.Contains("Welcome to Cyteren", run.Read("picker.txt"));
            Assert.Contains("\"Cook\"", run.Read("town.json"));

            // A third run, now with the save present. The title swaps Start a town for Continue
            // and New town, and New town warns before replacing the save.
            Play(run, new Script(@"
                wait 0.5
                screen menu.txt
                click New town
                wait 0.3
                screen newtown.txt
                click Start fresh
                wait 3
                screen fresh.txt
                quit"), "-save", "town.json");
            var menu = run.Read("menu.txt");
            // The listing writes the button's line break as a backslash and n.
            Assert.Contains("Continue your town\\nDay 1, 1 settler, saved", menu);
            Assert.Contains("\"New town\"", menu);
            Assert.DoesNotContain("Start a town", menu);
            Assert.Contains("This replaces your saved town (Day 1, 1 settler", run.Read("newtown.txt"));
            Assert.Contains("Welcome to Cyteren", run.Read("fresh.txt"));
        }

        [Fact]
        public void TheTradePickerShowsFourTradesAndThePickedTradeShowsOnTheHud()
        {
            var run = Play(new GameRun(), new Script(@"
                wait 0.5
                click Start a town
                wait 3
                screen picker.txt
                click Tailor
                wait 0.5
                screen hud.txt
                quit"), "-save", "town.json");
            var picker = run.Read("picker.txt");
            // Every trade in Shell.TradeNames has a label, and there are four Pick buttons and
            // four "nobody yet" notes. Split yields one more piece than there are matches, hence
            // the - 1.
            foreach (var trade in Shell.TradeNames) Assert.Contains($"label \"{trade}\"", picker);
            Assert.Equal(4, picker.Split("label \"Pick\"").Length - 1);
            Assert.Equal(4, picker.Split("\"nobody yet\"").Length - 1);
            var hud = run.Read("hud.txt");
            // The HUD for a fresh Tailor on day 1: trade and id, time of day, the day's event, the
            // dock's first stage, the meals and the tool.
            foreach (var s in new[] { "Tailor #0", "Day 1 · Dawn", "A sleepy first morning", "Landing dock", "\"0/3\"", "Next: Pilings", "Meals: 2 left today", "\"Sickle\"" })
                Assert.Contains(s, hud);
            Assert.DoesNotContain("Welcome to Cyteren", hud);
            Assert.DoesNotContain("Tool_", hud);                    // slot 1's name strip is the tool's name
            Assert.Contains("\"Tailor\"", run.Read("town.json"));
        }

        [Fact]
        public void WorkingByHandWalksAimsAndHoldsEToGatherRefineAndCraft()
        {
            // The script opens F1 help, then goes to the Fiber node. There a 0.5 s hold is let go
            // before the gather finishes, and a 2.5 s hold finishes it. It glances away and over
            // the shoulder, then goes to the bench: the first hold refines, the scroll wheel moves
            // the pick, and the next hold makes a Beam. Last come eating with F and the hotbar
            // keys.
            var s = new Script(StartAsWoodworker).Do("key F1\nwait 0.1\nscreen help.txt\nkey F1")
                // The Fiber node with charges, down the dome: look a little down at it.
                .Visit(45f, 0.5f).Do(@"
                axis ""Mouse Y"" -0.15 0.5
                screen node.txt
                hold E 0.5
                screen working.txt
                wait 0.3
                screen letgo.txt
                hold E 2.5
                wait 0.2
                screen gathered.txt")
                .Turn(30f).Do("screen away.txt\nkey V\nwait 0.1\nscreen shoulder.txt\nkey V").Turn(-30f)
                // The Woodworker's bench, from its outer side (its stand point is beyond it from here).
                .Visit(45f, 0.2f, -2.2f).Do(@"
                screen bench.txt
                hold E 1.6
                wait 1.5
                screen refined.txt
                axis Mouse ScrollWheel -0.1 0.02
                screen wheel.txt
                hold E 2.5
                key F
                wait 0.1
                screen ate.txt
                key Alpha2
                key Tab
                wait 0.1
                click Meal
                wait 0.1
                screen hand.txt
                key Tab
                key Alpha1
                key Tab
                wait 0.1
                screen bare.txt
                quit");
            // -workScale 0.25 shortens the jobs so the 2.5 s holds finish them while the 0.5 s
            // hold doesn't. -demoPockets gives the Log, Plank and Meals used below.
            var run = Play(new GameRun(), s, "-save", "town.json", "-workScale", "0.25", "-demoPockets", "Log:2,Plank:1,Meal:2");
            foreach (var row in new[] { "\"Controls\"", "use / hold to work", "choose at a bench", "hotbar: tool, Tools, Meals", "eat a meal", "\"camera\"" })
                Assert.Contains(row, run.Read("help.txt"));
            Assert.Contains("Fiber  · 6 left", run.Read("node.txt"));
            Assert.Contains("Gather Fiber by hand  (slow: get a Tool from the Smith)", run.Read("node.txt"));
            Assert.Contains("Gathering Fiber", run.Read("working.txt"));
            Assert.Contains("let go of E to stop", run.Read("working.txt"));
            // Letting go stops, and the node gets its charge back.
            Assert.DoesNotContain("Gathering", run.Read("letgo.txt"));
            Assert.Contains("Fiber  · 6 left", run.Read("letgo.txt"));
            Assert.Contains("Fiber  · 5 left", run.Read("gathered.txt"));
            Assert.Contains("+1 Fiber (not your trade)", run.Output);
            // Turned away, the camera ray misses it; from the shoulder (V), facing near it is enough.
            Assert.DoesNotContain("Fiber  ·", run.Read("away.txt"));
            Assert.Contains("Fiber  · 5 left", run.Read("shoulder.txt"));

            // The pockets hold 1 Plank and a Beam takes 3, hence 2 more. The refine, picked first,
            // turns 2 Log into 2 Plank.
            Assert.Contains("▶ Refine 2 Log → 2 Plank", run.Read("bench.txt"));
            Assert.Contains("Make a Beam  = 3 Plank   — need 2 more Plank", run.Read("bench.txt"));
            Assert.Contains("+2 Plank", run.Output);
            // Both Logs are used up, so the refine now lacks 2.
            Assert.Contains("Refine 2 Log → 2 Plank   — need 2 more Log", run.Read("refined.txt"));
            // 1 + 2 = 3 Plank now meets the Beam's need, so its line ends with no shortfall, right
            // at the closing quote.
            Assert.Contains("▶ Make a Beam  = 3 Plank\"", run.Read("wheel.txt"));
            Assert.Contains("+1 Beam", run.Output);
            // F eats one of the two meals; 2 takes the other in hand, 1 empties the hand.
            Assert.Contains("Meals: 1 left today", run.Read("ate.txt"));
            Assert.Contains("fed 60s", run.Read("ate.txt"));
            Assert.Contains("\"You have 1\"", run.Read("hand.txt"));
            Assert.Contains("button \"In your hand\"", run.Read("hand.txt"));
            Assert.Contains("button \"Take it in hand\"", run.Read("bare.txt"));
        }

        [Fact]
        public void ThePanelsPutTakeOrderPostDeliverSpendFavourAndSwapWithThePeddler()
        {
            // The script shows the pockets screen, then visits the warehouse, orders, request
            // board and dock site in turn. Each is reached with Visit and opened with E, and E
            // again closes each panel before the walk on.
            var s = new Script(StartAsWoodworker).Do("key Tab\nwait 0.1\nclick Beam\nwait 0.1\nscreen pockets.txt\nkey Tab")
                .Visit(0f, 0.14f).Do(@"
                key E
                wait 0.1
                screen warehouse.txt
                click Put 1
                wait 0.1
                click Drop off all raw
                wait 0.1
                screen dropped.txt
                click Take all
                wait 0.1
                screen taken.txt
                key E")
                .Visit(180f, 0.14f).Do("key E\nwait 0.1\nscreen orders.txt\nclick Deliver what I have\nwait 0.1\nscreen delivered.txt\nkey E")
                .Visit(90f, 0.14f).Do(@"
                key E
                wait 0.1
                click Rope
                click +
                wait 0.1
                click please
                wait 0.1
                screen posted.txt
                click Take down
                wait 0.1
                screen down.txt
                key E")
                // Round the request board, then out to the dock site, which stands lower: look down.
                .WalkTo(4f, 13.5f).Visit(90f, 0.8f).Do(@"
                axis ""Mouse Y"" -0.38 0.5
                key E
                wait 0.1
                screen dock.txt
                click Deliver
                wait 0.1
                screen built.txt
                quit");
            // These demo pockets hold the Logs to drop off, a Feast to put in, and 2 Beams for the
            // dock.
            var run = Play(new GameRun(), s, "-save", "town.json", "-demoPockets", "Log:3,Plank:6,Nails:2,Rope:3,Meal:2,Lunch:1,Feast:1,Beam:2");
            Assert.Contains("Dock parts", run.Read("pockets.txt"));
            Assert.Contains("The dock still needs 4: take it to the build site.", run.Read("pockets.txt"));
            Assert.Contains("Warehouse · the shared chest", run.Read("warehouse.txt"));
            Assert.Contains("\"(empty)\"", run.Read("warehouse.txt"));
            // Put 1 puts the last row in (a Feast); dropping off all raw takes the Logs.
            var dropped = run.Read("dropped.txt");
            // The number after a label is its place across the screen: 794 is the warehouse's
            // column and 514 the pockets' column.
            Assert.Contains("label \"3 Log\" 794", dropped);
            Assert.Contains("label \"1 Feast\" 794", dropped);
            Assert.DoesNotContain("label \"3 Log\" 514", dropped);
            Assert.DoesNotContain("Feast\" 794", run.Read("taken.txt"));
            Assert.Contains("label \"1 Feast\" 514", run.Read("taken.txt"));
            Assert.Contains("Villager orders · 0 done so far", run.Read("orders.txt"));
            Assert.Contains("Villager orders · 1 done so far", run.Read("delivered.txt"));
            Assert.Contains("Order complete!", run.Output);
            Assert.Contains("label \"You need 2 Rope\"", run.Read("posted.txt"));
            Assert.Contains("\"   (none yet)\"", run.Read("down.txt"));
            Assert.Contains("Deliver 2 parts from your pockets", run.Read("dock.txt"));
            // The 2 Beams from the pockets fill the Pilings' Beam need.
            Assert.Contains("1. Pilings\\n     2/2 Beam · 0/2 Bracket", run.Read("built.txt"));

            // Favour from the lost cat (day 2), spent at the board; the peddler's swap (day 3).
            s = new Script(StartAsWoodworker).Visit(300f, 0.35f).WaitUntil(47f).Do("hold E 11\nscreen found.txt")
                .Visit(90f, 0.14f).Do("key E\nwait 0.1\nscreen board.txt\nclick Fish\nwait 0.1\nscreen spent.txt\nkey E")
                .Visit(270f, 0.14f).WaitUntil(87f).Do(@"
                key E
                wait 0.1
                click 742 319
                click 742 319
                click 742 319
                click 962 319
                click 962 348
                wait 0.1
                screen cart.txt
                click Swap!
                wait 0.1
                screen swapped.txt
                key E
                key Tab
                wait 0.1
                screen pockets.txt
                quit");
            // -events sets the events in order from day 2. At the cart, three clicks on one give
            // row and one click on each of two take rows fill the 3 for 2.
            run = Play(new GameRun(), s, "-save", "town.json", "-events", "lost_cat,peddler", "-dayLength", "40", "-demoPockets", "Log:3");
            Assert.Contains("You found the cat! +3 favour", run.Output);
            Assert.Contains("Request board · you have 3 ★ favour", run.Read("board.txt"));
            Assert.Contains("The village thanks you: 2 Fish.", run.Output);
            Assert.Contains("Request board · you have 0 ★ favour", run.Read("spent.txt"));
            var cart = run.Read("cart.txt");
            Assert.Contains("The peddler's cart", cart);
            Assert.Contains("You give (3/3)", cart);
            Assert.Contains("You take (2/2)", cart);
            Assert.Contains("One swap a day, friend.", run.Read("swapped.txt"));
            // The 3 Log were given, and a Plank and Nails taken in return.
            var pockets = run.Read("pockets.txt");
            Assert.Contains("label \"Plank\"", pockets);
            Assert.Contains("label \"Nails\"", pockets);
            Assert.DoesNotContain("label \"Log\"", pockets);
        }

        [Fact]
        public void EscPausesGoesBackToTheTownToSettingsAndSavesToTheMenuToContinue()
        {
            // -demoPockets gives the Smith a Tool for T to use, and the Meals the continued town
            // must still show.
            var run = Play(new GameRun(), new Script(@"
                wait 0.5
                click Start a town
                wait 3
                click Smith
                wait 0.5
                key Escape
                wait 0.2
                screen paused.txt
                click Back to the town
                wait 0.2
                screen back.txt
                key T
                wait 0.2
                key Escape
                wait 0.2
                click Settings
                wait 0.2
                screen settings.txt
                key Escape
                wait 0.2
                screen card.txt
                click Save and leave to menu
                wait 1
                screen menu.txt
                click Continue your town
                wait 3
                screen continued.txt
                key Escape
                wait 0.2
                click Save and quit"), "-save", "town.json", "-demoPockets", "Meal:2,Tool:1");
            var paused = run.Read("paused.txt");
            foreach (var b in new[] { "Paused", "Back to the town", "Settings", "Save and leave to menu", "Save and quit", "Esc: back to the town" })
                Assert.Contains($"\"{b}\"", paused);
            Assert.DoesNotContain("\"Paused\"", run.Read("back.txt"));
            Assert.Contains("Smith #0", run.Read("back.txt"));
            Assert.Contains("\"Mouse speed\"", run.Read("settings.txt"));
            // Esc leaves the settings for the pause card.
            Assert.Contains("\"Paused\"", run.Read("card.txt"));
            Assert.DoesNotContain("\"Mouse speed\"", run.Read("card.txt"));
            // T puts the Tool to use on the Smith's own raw; the town keeps it.
            Assert.Contains("You use the tool yourself: +1 Ore", run.Output);
            Assert.Contains("\"tool\":\"Ore\"", run.Read("town.json"));
            Assert.Contains("SAVED (leave)", run.Output);
            // Leaving saved the town, so the title now offers Continue.
            Assert.Contains("Continue your town\\nDay 1, 1 settler", run.Read("menu.txt"));
            var back = run.Read("continued.txt");
            Assert.Contains("Smith #0", back);
            Assert.Contains("Welcome back! Your trade and pockets are as you left them.", back);
            Assert.Contains("label \"Meal\"", back);
            Assert.DoesNotContain("Welcome to Cyteren", back);
            Assert.Contains("SAVED (quit)", run.Output);
        }
    }
}
