using System;
using System.Collections.Generic;

namespace Cyteren.Core
{
    /// <summary>A trade: what it refines, and the tool that gathers its raw.</summary>
    public sealed class TradeDef
    {
        public string Id { get; set; }
        public RefineDef Refine { get; set; }
        /// <summary>The trade's own tool item, or null when it has none.</summary>
        public string Tool { get; set; }
    }

    /// <summary>InCount of In becomes OutCount of Out at the trade's bench.</summary>
    public sealed class RefineDef
    {
        public string Trade { get; set; }
        public string In { get; set; }
        public int InCount { get; set; }
        public string Out { get; set; }
        public int OutCount { get; set; }
    }

    /// <summary>One Out from the Inputs, in Seconds, best done by the Trade.</summary>
    public sealed class RecipeDef
    {
        public string Out { get; set; }
        public string Trade { get; set; }
        public double Seconds { get; set; }
        public List<ItemCount> Inputs { get; set; }
    }

    /// <summary>A stage of the project: Small needs for a small group, Large for a large one.</summary>
    public sealed class StageDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<ItemCount> Small { get; set; }
        public List<ItemCount> Large { get; set; }
    }

    /// <summary>A villager order: its needs and what the one who finishes it gets.</summary>
    public sealed class OrderDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<ItemCount> Needs { get; set; }
        public List<ItemCount> RewardItems { get; set; }
        public int RewardFavour { get; set; }
    }

    /// <summary>
    /// A day's event. Effect is one of <see cref="EventEffects"/>; the other fields are read by
    /// the effects that need them.
    /// </summary>
    public sealed class EventDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public string Effect { get; set; }
        /// <summary>gather_bonus: the raw; warehouse_add: what arrives.</summary>
        public string Item { get; set; }
        /// <summary>gather_bonus, warehouse_add and first_fill_bonus: how many.</summary>
        public int Amount { get; set; }
        /// <summary>buff_all: the buff's length; lost_cat: how long a search takes.</summary>
        public double Seconds { get; set; }
        /// <summary>meal_buff_mult: what a meal's buff length is multiplied by.</summary>
        public double Multiplier { get; set; }
        /// <summary>lost_cat: the favour for finding it.</summary>
        public int Favour { get; set; }
        /// <summary>peddler: how many goods are given and taken in the swap.</summary>
        public int Give { get; set; }
        public int Take { get; set; }
    }

    /// <summary>The game's recipes and rules, read from recipes.json.</summary>
    public sealed class GameData
    {
        public int Version { get; private set; }
        public double DayLengthSeconds { get; private set; }

        public int CarryLimit { get; private set; }
        public int GatherYield { get; private set; }
        public double GatherSeconds { get; set; }
        /// <summary>Gathering off-trade without the raw's tool yields this; 0 turns by-hand off.</summary>
        public int ByHandYield { get; private set; }
        public double ByHandSecondsMultiplier { get; private set; }
        /// <summary>Added to a gather of the raw named by the player's ToolKind.</summary>
        public int ToolGatherBonus { get; private set; }
        public double RefineSeconds { get; set; }
        public int OffTradeRefineOut { get; private set; }
        public double OffTradeCraftMultiplier { get; private set; }

        public string MealItem { get; private set; }
        public int MealsPerDay { get; private set; }
        public double MealBuffSeconds { get; private set; }
        public double MealSpeedMultiplier { get; private set; }
        /// <summary>The item GiveTool hands over, or null.</summary>
        public string ToolItem { get; private set; }

        public int RequestMaxCount { get; private set; }
        public int FavourPerFill { get; private set; }
        public int FavourSpendCost { get; private set; }
        public int FavourSpendRawCount { get; private set; }
        public int OrdersFaceUp { get; private set; }
        public int LargeGroupMinPlayers { get; private set; }

        /// <summary>Every item, raw first, then refined, parts and tools, each in data order.</summary>
        public List<string> ItemOrder { get; } = new List<string>();
        public List<string> TradeOrder { get; } = new List<string>();
        public Dictionary<string, TradeDef> Trades { get; } = new Dictionary<string, TradeDef>(StringComparer.Ordinal);
        /// <summary>By the part (or tool) made.</summary>
        public Dictionary<string, RecipeDef> Recipes { get; } = new Dictionary<string, RecipeDef>(StringComparer.Ordinal);
        public Dictionary<string, RefineDef> RefineByInput { get; } = new Dictionary<string, RefineDef>(StringComparer.Ordinal);
        public Dictionary<string, RefineDef> RefineByOutput { get; } = new Dictionary<string, RefineDef>(StringComparer.Ordinal);
        /// <summary>The tool item that spares a raw from being gathered by hand.</summary>
        public Dictionary<string, string> ToolForRaw { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public List<StageDef> Stages { get; } = new List<StageDef>();
        public List<OrderDef> Orders { get; } = new List<OrderDef>();
        public List<EventDef> Events { get; } = new List<EventDef>();

        readonly Dictionary<string, ItemKind> kinds = new Dictionary<string, ItemKind>(StringComparer.Ordinal);

        public bool IsItem(string item) => item != null && kinds.ContainsKey(item);

        public bool IsKind(string item, ItemKind kind) => item != null && kinds.TryGetValue(item, out var k) && k == kind;

        /// <summary>Raw and refined count toward the carry limit; parts and tools don't.</summary>
        public bool CountsTowardCarry(string item) => IsKind(item, ItemKind.Raw) || IsKind(item, ItemKind.Refined);

        GameData() { }

        /// <summary>Throws a FormatException on anything missing, mistyped or naming an unknown item or trade.</summary>
        public static GameData FromJson(string json)
        {
            var o = MiniJson.Parse(json) as JsonObject ?? throw new FormatException("the game data is a JSON object");
            var d = new GameData
            {
                Version = o.ReqInt("version"),
                DayLengthSeconds = o.ReqNum("dayLengthSeconds"),
                CarryLimit = o.ReqInt("carryLimit"),
                GatherYield = o.ReqInt("gatherYield"),
                GatherSeconds = o.ReqNum("gatherSeconds"),
                ByHandYield = o.ReqInt("byHandYield"),
                ByHandSecondsMultiplier = o.ReqNum("byHandSecondsMultiplier"),
                ToolGatherBonus = o.ReqInt("toolGatherBonus"),
                RefineSeconds = o.ReqNum("refineSeconds"),
                OffTradeRefineOut = o.ReqInt("offTradeRefineOut"),
                OffTradeCraftMultiplier = o.ReqNum("offTradeCraftMultiplier"),
                MealsPerDay = o.ReqInt("mealsPerDay"),
                MealBuffSeconds = o.ReqNum("mealBuffSeconds"),
                MealSpeedMultiplier = o.ReqNum("mealSpeedMultiplier"),
                RequestMaxCount = o.ReqInt("requestMaxCount"),
                FavourPerFill = o.ReqInt("favourPerFill"),
                FavourSpendCost = o.ReqInt("favourSpendCost"),
                FavourSpendRawCount = o.ReqInt("favourSpendRawCount"),
                OrdersFaceUp = o.ReqInt("ordersFaceUp"),
                LargeGroupMinPlayers = o.ReqInt("largeGroupMinPlayers"),
            };

            // "items": { "raw": [...], "refined": [...], "part": [...], "tool": [...] }
            var items = o.ReqObj("items");
            foreach (ItemKind kind in Enum.GetValues(typeof(ItemKind)))
                foreach (var id in items.Arr(kind.ToString().ToLowerInvariant()) ?? new List<object>())
                {
                    var name = id as string ?? throw new FormatException("an item name is a string");
                    d.kinds.Add(name, kind);
                    d.ItemOrder.Add(name);
                }
            d.MealItem = d.Item(o.ReqStr("mealItem"));
            var tool = o.Str("toolItem", null);
            d.ToolItem = tool == null ? null : d.Item(tool);

            foreach (var entry in o.ReqArr("trades"))
            {
                var t = Entry(entry);
                var id = t.ReqStr("id");
                var rj = t.ReqObj("refine");
                var r = new RefineDef
                {
                    Trade = id,
                    In = d.Item(rj.ReqStr("in")),
                    InCount = rj.ReqInt("inCount"),
                    Out = d.Item(rj.ReqStr("out")),
                    OutCount = rj.ReqInt("outCount")
                };
                var tradeTool = t.Str("tool", null);
                d.Trades.Add(id, new TradeDef { Id = id, Refine = r, Tool = tradeTool == null ? null : d.Item(tradeTool) });
                d.TradeOrder.Add(id);
                d.RefineByInput.Add(r.In, r);
                d.RefineByOutput.Add(r.Out, r);
            }
            // "toolForRaw": { "raw": "tool item", ... }
            var tools = o.Obj("toolForRaw");
            if (tools != null)
                foreach (var raw in tools.Keys) d.ToolForRaw.Add(d.Item(raw), d.Item(tools.ReqStr(raw)));

            foreach (var entry in o.ReqArr("recipes"))
            {
                var r = Entry(entry);
                var rc = new RecipeDef
                {
                    Out = d.Item(r.ReqStr("out")),
                    Trade = d.Trade(r.ReqStr("trade")),
                    Seconds = r.ReqNum("seconds"),
                    Inputs = d.Counts(r.ReqObj("inputs"))
                };
                d.Recipes.Add(rc.Out, rc);
            }

            foreach (var entry in o.ReqArr("stages"))
            {
                var s = Entry(entry);
                d.Stages.Add(new StageDef
                {
                    Id = s.ReqStr("id"),
                    Name = s.ReqStr("name"),
                    Small = d.Counts(s.ReqObj("small")),
                    Large = d.Counts(s.ReqObj("large"))
                });
            }

            foreach (var entry in o.ReqArr("orders"))
            {
                var od = Entry(entry);
                d.Orders.Add(new OrderDef
                {
                    Id = od.ReqStr("id"),
                    Name = od.ReqStr("name"),
                    Needs = d.Counts(od.ReqObj("needs")),
                    RewardItems = d.Counts(od.Obj("rewardItems")),
                    RewardFavour = od.Int("rewardFavour", 0)
                });
            }

            foreach (var entry in o.ReqArr("events"))
            {
                var e = Entry(entry);
                var item = e.Str("item", null);
                d.Events.Add(new EventDef
                {
                    Id = e.ReqStr("id"),
                    Name = e.ReqStr("name"),
                    Text = e.Str("text", ""),
                    Effect = e.ReqStr("effect"),
                    Item = item == null ? null : d.Item(item),
                    Amount = e.Int("amount", 0),
                    Seconds = e.Num("seconds", 0),
                    Multiplier = e.Num("multiplier", 1),
                    Favour = e.Int("favour", 0),
                    Give = e.Int("give", 0),
                    Take = e.Int("take", 0)
                });
            }
            return d;
        }

        static JsonObject Entry(object v) => v as JsonObject ?? throw new FormatException("a list entry is an object");

        string Item(string name) => IsItem(name) ? name : throw new FormatException("unknown item '" + name + "'");

        string Trade(string name) => Trades.ContainsKey(name) ? name : throw new FormatException("unknown trade '" + name + "'");

        /// <summary>{ "item": count, ... } in order; null gives an empty list.</summary>
        List<ItemCount> Counts(JsonObject o)
        {
            var list = new List<ItemCount>();
            if (o == null) return list;
            foreach (var key in o.Keys) list.Add(new ItemCount(Item(key), o.ReqInt(key)));
            return list;
        }
    }
}
