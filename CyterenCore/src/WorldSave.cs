/*
 * Turns a world into a JSON string and rebuilds one from it. Each moment in time is written as
 * seconds before or after the `now` passed in, so a save made at one clock value can be loaded
 * against another. SaveJson writes through the nested JsonWriter. Load parses with MiniJson,
 * checks every item, player, stage, order and event id against the GameData and throws
 * FormatException on anything it does not know. It starts from a bare world made by the private
 * constructor and fills the fields directly, without the public constructor's shuffles and event
 * draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Cyteren.Core
{
    public sealed partial class World
    {
        /// <summary>
        /// Leaves the players, stages, decks and day state empty for Load to fill in; the rng takes
        /// the saved state in place of a seed.
        /// </summary>
        World(GameData data, ulong rngState)
        {
            Data = data;
            rng = new Rng(rngState);
        }

        /// <summary>
        /// Load refuses any save whose version is above this one.
        /// </summary>
        public const int SaveVersion = 1;

        public string SaveJson(double now)
        {
            var sb = new StringBuilder();
            var j = new JsonWriter(sb);
            j.Begin();
            j.Num("saveVersion", SaveVersion);
            j.Num("dataVersion", Data.Version);
            j.Num("day", Day);
            j.Str("todayEvent", TodayEvent?.Id);
            j.Bool("largeGroup", LargeGroup);
            j.Bool("projectStarted", ProjectStarted);
            // Minus one means the project is not finished; otherwise this is the number of seconds
            // since it finished.
            j.Num("projectCompletedAgo", ProjectComplete ? now - ProjectCompletedAt : -1);
            j.Num("requestsPosted", RequestsPosted);
            j.Num("requestsFilled", RequestsFilled);
            j.Num("ordersCompleted", OrdersCompleted);
            // Written as a decimal string rather than through Num, because a double cannot hold
            // every ulong exactly.
            j.Str("rng", rng.State.ToString(CultureInfo.InvariantCulture));
            j.Num("nextRequestId", nextRequestId);
            j.Bool("catFoundToday", catFoundToday);
            j.Bool("firstFillBonusUsedToday", firstFillBonusUsedToday);
            j.Inv("warehouse", Warehouse.All);
            j.Key("players");
            j.BeginArr();
            foreach (var p in players)
            {
                // A running job isn't saved; its inputs go back into the pockets.
                var pockets = p.Pockets.Clone();
                if (p.Job != null)
                    foreach (var c in p.Job.Consumed) pockets.Add(c.Item, c.Count);
                j.Begin();
                j.Str("id", p.Id);
                j.Strs("trades", p.Trades);
                j.Inv("pockets", pockets.All);
                j.Str("tool", p.ToolKind);
                j.Num("favour", p.Favour);
                // Only the time still left is kept; an expired buff is saved as 0.
                j.Num("buffLeft", Math.Max(0, p.BuffUntil - now));
                j.Num("mealsToday", p.MealsEatenToday);
                j.Bool("peddlerUsed", p.PeddlerUsedToday);
                j.Bool("away", p.Away);
                j.Num("offTradeJobs", p.OffTradeJobs);
                j.Num("requestsPosted", p.RequestsPosted);
                j.Num("requestsFilled", p.RequestsFilled);
                j.End();
            }
            j.EndArr();
            j.Key("requests");
            j.BeginArr();
            foreach (var r in requests)
            {
                j.Begin();
                j.Num("id", r.Id);
                j.Str("poster", r.Poster);
                j.Str("item", r.Item);
                j.Num("count", r.Count);
                j.Num("postedAgo", now - r.PostedAt);
                j.Bool("open", r.Open);
                j.Str("filledBy", r.FilledBy);
                j.End();
            }
            j.EndArr();

            j.Key("stages");
            j.BeginArr();
            foreach (var s in stages)
            {
                j.Begin();
                j.Str("id", s.Def.Id);
                j.Inv("delivered", s.Delivered.All);
                j.Num("completedAgo", s.Complete ? now - s.CompletedAt : -1);
                j.End();
            }
            j.EndArr();

            j.Key("orders");
            j.BeginArr();
            // Completed orders stay in this list until dawn, so their complete flag has to be
            // saved with them.
            foreach (var o in faceUpOrders)
            {
                j.Begin();
                j.Str("id", o.Def.Id);
                j.Inv("delivered", o.Delivered.All);
                j.Bool("complete", o.Complete);
                j.End();
            }
            j.EndArr();
            // The decks keep their saved order, and because draws come from the end, the same
            // cards come up after a load.
            j.Ids("orderDeck", orderDeck, o => o.Id);
            j.Ids("orderDiscard", orderDiscard, o => o.Id);
            j.Ids("eventDeck", eventDeck, e => e.Id);
            j.Ids("eventDiscard", eventDiscard, e => e.Id);
            j.End();
            return sb.ToString();
        }

        public static World Load(GameData data, string json, double now)
        {
            // Anything other than a JSON object at the top level throws FormatException.
            var obj = MiniJson.Parse(json) as JsonObject ?? throw new FormatException("a save is a JSON object");
            return Load(data, obj, now);
        }

        public static World Load(GameData data, JsonObject s, double now)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            var saveVer = s.ReqInt("saveVersion");
            if (saveVer > SaveVersion)
                throw new FormatException($"save version {saveVer} is newer than this game ({SaveVersion})");

            // Matches the decimal string written by SaveJson.
            var rngState = ulong.TryParse(s.ReqStr("rng"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var r)
                ? r
                : throw new FormatException("bad rng state");
            var w = new World(data, rngState) { Day = s.ReqInt("day") };
            // A flag that is missing or not a boolean reads as false.
            w.LargeGroup = s["largeGroup"] is bool lg && lg;
            w.ProjectStarted = s["projectStarted"] is bool ps && ps;
            w.RequestsPosted = s.Int("requestsPosted", 0);
            w.RequestsFilled = s.Int("requestsFilled", 0);
            w.OrdersCompleted = s.Int("ordersCompleted", 0);
            var agoDone = s.Num("projectCompletedAgo", -1);
            // An ago value larger than `now` is clamped so the time never goes below 0.
            w.ProjectCompletedAt = agoDone >= 0 ? Math.Max(0, now - agoDone) : -1;
            w.nextRequestId = s.Int("nextRequestId", 1);
            w.catFoundToday = s["catFoundToday"] is bool ct && ct;
            w.firstFillBonusUsedToday = s["firstFillBonusUsedToday"] is bool ff && ff;
            // A missing object comes back as null, which ReadInv treats as empty.
            ReadInv(data, s.Obj("warehouse"), w.Warehouse);

            foreach (var entry in s.ReqArr("players"))
            {
                var pj = entry as JsonObject ?? throw new FormatException("bad player");
                var trades = new List<string>();
                foreach (var t in pj.ReqArr("trades")) trades.Add(t as string);
                var setup = new PlayerSetup(pj.ReqStr("id"), trades.ToArray());
                // The same checks as the public constructor; because byId grows as players are
                // added, a repeated id in the save is rejected.
                var why = w.CheckSetup(setup);
                if (why != null) throw new FormatException(why);
                w.AddUnchecked(setup);
                var p = w.byId[setup.Id];
                ReadInv(data, pj.Obj("pockets"), p.Pockets);
                var tool = pj.Str("tool", null);
                if (tool != null && !data.IsKind(tool, ItemKind.Raw)) throw new FormatException("bad tool kind '" + tool + "'");
                p.ToolKind = tool;
                p.Favour = pj.Int("favour", 0);
                var buffLeft = pj.Num("buffLeft", 0);
                // With no buff left, NegativeInfinity makes IsBuffed false and gives WorkDuration
                // zero sped time.
                p.BuffUntil = buffLeft > 0 ? now + buffLeft : double.NegativeInfinity;
                p.MealsEatenToday = pj.Int("mealsToday", 0);
                p.PeddlerUsedToday = pj["peddlerUsed"] is bool pu && pu;
                p.Away = pj["away"] is bool aw && aw;
                p.OffTradeJobs = pj.Int("offTradeJobs", 0);
                p.RequestsPosted = pj.Int("requestsPosted", 0);
                p.RequestsFilled = pj.Int("requestsFilled", 0);
            }

            foreach (JsonObject rj in s.ReqArr("requests"))
            {
                var item = rj.ReqStr("item");
                if (!data.IsItem(item)) throw new FormatException("unknown item '" + item + "'");
                w.requests.Add(new Request
                {
                    Id = rj.ReqInt("id"),
                    Poster = rj.ReqStr("poster"),
                    Item = item,
                    Count = rj.ReqInt("count"),
                    PostedAt = now - rj.Num("postedAgo", 0),
                    Open = rj["open"] is bool open && open,
                    FilledBy = rj.Str("filledBy", null)
                });
            }

            // Stages are matched by id rather than by position. A stage in the data but not in the
            // save starts empty, and a saved stage the data doesn't know throws once the loop is
            // done.
            var savedStages = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (JsonObject sj in s.ReqArr("stages")) savedStages[sj.ReqStr("id")] = sj;
            foreach (var def in data.Stages)
            {
                // Needs are worked out again from the saved LargeGroup, not read from the save.
                var st = new StageState { Def = def, Needs = w.LargeGroup ? def.Large : def.Small };
                if (savedStages.TryGetValue(def.Id, out var saved))
                {
                    ReadInv(data, saved.Obj("delivered"), st.Delivered);
                    var ago = saved.Num("completedAgo", -1);
                    st.CompletedAt = ago >= 0 ? Math.Max(0, now - ago) : -1;
                    // Removing each matched entry leaves only the unknown stages for the check
                    // below.
                    savedStages.Remove(def.Id);
                }
                w.stages.Add(st);
            }
            if (savedStages.Count > 0) throw new FormatException("the save has stages this data doesn't know");

            var orders = new Dictionary<string, OrderDef>(StringComparer.Ordinal);
            foreach (var od in data.Orders) orders[od.Id] = od;
            // Order ids can arrive as any JSON value; anything that isn't a known string id
            // throws.
            OrderDef Order(object id)
            {
                if (!(id is string key) || !orders.TryGetValue(key, out var found))
                    throw new FormatException($"unknown order '{id}'");
                return found;
            }

            foreach (JsonObject oj in s.ReqArr("orders"))
            {
                var os = new OrderState { Def = Order(oj.ReqStr("id")), Complete = oj["complete"] is bool done && done };
                ReadInv(data, oj.Obj("delivered"), os.Delivered);
                w.faceUpOrders.Add(os);
            }
            foreach (var id in s.ReqArr("orderDeck")) w.orderDeck.Add(Order(id));
            foreach (var id in s.ReqArr("orderDiscard")) w.orderDiscard.Add(Order(id));

            var events = new Dictionary<string, EventDef>(StringComparer.Ordinal);
            foreach (var ed in data.Events) events[ed.Id] = ed;
            EventDef Event(object id)
            {
                if (!(id is string key) || !events.TryGetValue(key, out var found))
                    throw new FormatException($"unknown event '{id}'");
                return found;
            }

            foreach (var id in s.ReqArr("eventDeck")) w.eventDeck.Add(Event(id));
            foreach (var id in s.ReqArr("eventDiscard")) w.eventDiscard.Add(Event(id));
            // Only the reference to the event is restored; ApplyDawnEffect is not run again, so a
            // warehouse gift or buff-all is not applied twice.
            var today = s.Str("todayEvent", null);
            if (today != null) w.TodayEvent = Event(today);
            return w;
        }

        /// <summary>
        /// Adds to the inventory rather than replacing it, so Load only calls this on empty
        /// inventories. A count that isn't an integer falls back to 0.
        /// </summary>
        static void ReadInv(GameData data, JsonObject o, Inventory into)
        {
            if (o == null) return;
            foreach (var item in o.Keys)
            {
                if (!data.IsItem(item)) throw new FormatException("unknown item '" + item + "'");
                var n = o.Int(item, 0);
                if (n < 0) throw new FormatException("negative count for '" + item + "'");
                into.Add(item, n);
            }
        }

        /// <summary>
        /// Each entry on the stack belongs to an open object or array and records whether its next
        /// member is the first one, which tells whether a comma goes in front.
        /// </summary>
        sealed class JsonWriter
        {
            readonly StringBuilder sb;
            readonly Stack<bool> first = new Stack<bool>();

            public JsonWriter(StringBuilder sb)
            {
                this.sb = sb;
            }

            /// <summary>
            /// With no container open, as for the root object, nothing is written. Otherwise a
            /// comma goes in unless this is the first member, and the top entry is then marked as
            /// no longer first.
            /// </summary>
            void Comma()
            {
                if (first.Count == 0) return;
                if (!first.Peek()) sb.Append(',');
                first.Pop();
                first.Push(false);
            }

            /// <summary>
            /// Calls Comma so that objects written one after another inside an array get commas
            /// between them.
            /// </summary>
            public void Begin()
            {
                Comma();
                sb.Append('{');
                first.Push(true);
            }

            public void End()
            {
                first.Pop();
                sb.Append('}');
            }

            /// <summary>
            /// No Comma here: every array follows a Key, and Key has already written the separator.
            /// </summary>
            public void BeginArr()
            {
                sb.Append('[');
                first.Push(true);
            }

            public void EndArr()
            {
                first.Pop();
                sb.Append(']');
            }

            public void Key(string k)
            {
                Comma();
                Quote(k);
                sb.Append(':');
            }

            void Quote(string s)
            {
                sb.Append('"');
                foreach (var c in s)
                {
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                }
                sb.Append('"');
            }

            public void Num(string k, double v)
            {
                Key(k);
                // The "R" format writes a double in a form that reads back to the same value, such
                // as 0.1 as "0.1".
                sb.Append(v.ToString("R", CultureInfo.InvariantCulture));
            }

            public void Str(string k, string v)
            {
                Key(k);
                if (v == null) { sb.Append("null"); return; }
                Quote(v);
            }

            public void Bool(string k, bool v)
            {
                Key(k);
                sb.Append(v ? "true" : "false");
            }

            /// <summary>
            /// Written straight into the builder without touching the stack, since the elements are
            /// plain strings with their own commas.
            /// </summary>
            public void Strs(string k, IEnumerable<string> v)
            {
                Key(k);
                sb.Append('[');
                var firstItem = true;
                foreach (var s in v)
                {
                    if (!firstItem) sb.Append(',');
                    Quote(s);
                    firstItem = false;
                }
                sb.Append(']');
            }

            public void Ids<T>(string k, IEnumerable<T> v, Func<T, string> id)
            {
                var ids = new List<string>();
                foreach (var x in v) ids.Add(id(x));
                Strs(k, ids);
            }

            /// <summary>
            /// Writes an inventory as a JSON object that maps each item id to its count.
            /// </summary>
            public void Inv(string k, IEnumerable<KeyValuePair<string, int>> items)
            {
                Key(k);
                sb.Append('{');
                var firstItem = true;
                foreach (var kv in items)
                {
                    if (!firstItem) sb.Append(',');
                    Quote(kv.Key);
                    sb.Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
                    firstItem = false;
                }
                sb.Append('}');
            }
        }
    }
}
