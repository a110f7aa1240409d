using System;
using System.Collections.Generic;

namespace Cyteren.Core
{
    /// <summary>What every player action answers: Ok with a value, or the reason it was refused.</summary>
    public sealed class Result
    {
        public bool Ok { get; }
        public string Reason { get; }
        public int Value { get; }

        Result(bool ok, string reason, int value)
        {
            Ok = ok;
            Reason = reason;
            Value = value;
        }

        public static Result Success(int value) => new Result(true, null, value);
        public static Result Fail(string reason) => new Result(false, reason, 0);
    }

    /// <summary>Counts of items by name. A count that reaches zero leaves the list.</summary>
    public sealed class Inventory
    {
        readonly Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Every item held, in the order it first came in.</summary>
        public IEnumerable<KeyValuePair<string, int>> All => counts;

        public int Get(string item) => counts.TryGetValue(item, out var n) ? n : 0;

        public bool Has(string item, int count) => Get(item) >= count;

        public void Add(string item, int count)
        {
            var n = Get(item) + count;
            if (n == 0) counts.Remove(item);
            else counts[item] = n;
        }

        /// <summary>Callers check <see cref="Has"/> first.</summary>
        public void Remove(string item, int count) => Add(item, -count);

        public Inventory Clone()
        {
            var copy = new Inventory();
            foreach (var kv in counts) copy.counts[kv.Key] = kv.Value;
            return copy;
        }
    }

    /// <summary>So many of one item.</summary>
    public sealed class ItemCount
    {
        public string Item { get; }
        public int Count { get; }

        public ItemCount(string item, int count)
        {
            Item = item;
            Count = count;
        }

        /// <summary>What a list of needs still wants of one item, given what was delivered.</summary>
        internal static int Remaining(List<ItemCount> needs, Inventory delivered, string item)
        {
            var n = 0;
            foreach (var need in needs) if (need.Item == item) n += need.Count;
            return Math.Max(0, n - delivered.Get(item));
        }

        internal static bool AllMet(List<ItemCount> needs, Inventory delivered)
        {
            foreach (var need in needs) if (Remaining(needs, delivered, need.Item) > 0) return false;
            return true;
        }
    }

    /// <summary>Who joins the town, and in which trades.</summary>
    public sealed class PlayerSetup
    {
        public string Id { get; }
        public string[] Trades { get; }

        public PlayerSetup(string id, string[] trades)
        {
            Id = id;
            Trades = trades;
        }
    }

    public sealed class Player
    {
        public string Id { get; set; }
        public string[] Trades { get; set; }
        public Inventory Pockets { get; } = new Inventory();
        /// <summary>The running job, or null.</summary>
        public Job Job { get; set; }
        /// <summary>The raw kind this player's tool boosts, or null without a tool.</summary>
        public string ToolKind { get; set; }
        public int Favour { get; set; }
        /// <summary>When the meal buff ends; NegativeInfinity means no buff.</summary>
        public double BuffUntil { get; set; } = double.NegativeInfinity;
        public int MealsEatenToday { get; set; }
        public bool PeddlerUsedToday { get; set; }
        public bool Away { get; set; }
        public int OffTradeJobs { get; set; }
        public int RequestsPosted { get; set; }
        public int RequestsFilled { get; set; }

        public bool HasTrade(string trade) => Array.IndexOf(Trades, trade) >= 0;

        public bool IsWorking => Job != null;
    }

    /// <summary>A job on the clock: its inputs have left the pockets, its outputs land on completion.</summary>
    public sealed class Job
    {
        public JobKind Kind { get; set; }
        /// <summary>The raw, the part, or (for a search) the event id.</summary>
        public string Target { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
        /// <summary>Carry held back for the job, counted in the load while it runs.</summary>
        public int ReservedCarry { get; set; }
        public bool OffTrade { get; set; }
        public List<ItemCount> Consumed { get; } = new List<ItemCount>();
        public List<ItemCount> Produces { get; } = new List<ItemCount>();
    }

    /// <summary>A want on the request board.</summary>
    public sealed class Request
    {
        public int Id { get; set; }
        public string Poster { get; set; }
        public string Item { get; set; }
        public int Count { get; set; }
        public double PostedAt { get; set; }
        public bool Open { get; set; }
        public string FilledBy { get; set; }
    }

    /// <summary>One stage of the project and what it has received.</summary>
    public sealed class StageState
    {
        public StageDef Def { get; set; }
        /// <summary>The stage's Small or Large needs, by group size.</summary>
        public List<ItemCount> Needs { get; set; }
        public Inventory Delivered { get; } = new Inventory();
        /// <summary>-1 until the stage is complete.</summary>
        public double CompletedAt { get; set; } = -1;
        public bool Complete => CompletedAt >= 0;

        public int Remaining(string item) => ItemCount.Remaining(Needs, Delivered, item);
        public bool AllMet() => ItemCount.AllMet(Needs, Delivered);
    }

    /// <summary>A face-up villager order and what it has received.</summary>
    public sealed class OrderState
    {
        public OrderDef Def { get; set; }
        public Inventory Delivered { get; } = new Inventory();
        public bool Complete { get; set; }

        public int Remaining(string item) => ItemCount.Remaining(Def.Needs, Delivered, item);
        public bool AllMet() => ItemCount.AllMet(Def.Needs, Delivered);
    }
}
