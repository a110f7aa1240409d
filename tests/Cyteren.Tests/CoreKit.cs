using System;
using System.Collections.Generic;
using System.IO;
using Cyteren.Core;

namespace Cyteren.Tests
{
    /// <summary>The shipped data and towns built on it, for the core tests.</summary>
    static class CoreKit
    {
        public static readonly string Json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "recipes.json"));

        /// <summary>A fresh copy each time, so no test sees another's changes.</summary>
        public static GameData Data() => GameData.FromJson(Json);

        /// <summary>
        /// A town with players p0, p1, ... in the given trades. Like the game, it rerolls the seed
        /// until the first day opens without a gift, then makes the day a calm one. `want` can
        /// also ask for a town whose dealt orders suit the test.
        /// </summary>
        public static World Town(Func<World, bool> want, params string[] trades)
        {
            var setups = new List<PlayerSetup>();
            for (var i = 0; i < trades.Length; i++) setups.Add(new PlayerSetup("p" + i, new[] { trades[i] }));
            var data = Data();
            for (ulong seed = 1; ; seed++)
            {
                var w = new World(data, setups, seed);
                var fx = w.TodayEvent.Effect;
                if (fx == EventEffects.BuffAll || fx == EventEffects.WarehouseAdd || !want(w)) continue;
                w.ForceEvent("calm", 0);
                return w;
            }
        }

        public static World Town(params string[] trades) => Town(_ => true, trades);

        public static int Has(World w, string player, string item) => w.GetPlayer(player).Pockets.Get(item);
    }
}
