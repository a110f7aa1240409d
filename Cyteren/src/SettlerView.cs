/*
 * Plain data holders describing settlers, posted requests, and stage and order progress; none of
 * them has logic beyond two small accessors in SettlerView.
 */
using System.Collections.Generic;

namespace Cyteren
{
    public sealed class SettlerView
    {
        public ulong ClientId;
        public string Trade;
        public bool Away;
        public int JobAt = -1;
        public readonly Dictionary<string, int> Pockets = new Dictionary<string, int>();

        /// <summary>
        /// Returns 0 for a null item or one the settler does not carry.
        /// </summary>
        public int Get(string item) { return item != null && Pockets.TryGetValue(item, out int c) ? c : 0; }
        /// <summary>
        /// Away settlers show as "Trade (away)", others as "Trade #" followed by their client id.
        /// </summary>
        public string Name { get { return Away ? Trade + " (away)" : Trade + " #" + ClientId; } }
        public string JobKind, JobTarget, Tool;
        public double JobStart, JobEnd;
        public bool JobOffTrade;
        public int JobsDone, OffTradeJobs, Favour, MealsToday, Filled, Posted, Delivered;
        public double BuffUntil;
        public bool PeddlerUsed;
    }

    public sealed class RequestView
    {
        public int Id;
        public ulong Poster;
        public string Item;
        public int Count;
        public double PostedAt;
    }

    /// <summary>
    /// Delivered may exceed Need; DockView caps it when computing stage fractions.
    /// </summary>
    public sealed class PartProgress { public string Item; public int Delivered, Need; }
    public sealed class StageView
    {
        public string Name;
        public bool Complete;
        public readonly List<PartProgress> Parts = new List<PartProgress>();
    }

    public sealed class OrderView
    {
        public string Id, Name, Reward;
        public readonly List<PartProgress> Needs = new List<PartProgress>();
    }
}
