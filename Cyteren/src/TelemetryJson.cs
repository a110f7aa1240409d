using System.Collections.Generic;
using System.Text;
using Cyteren.Core;

namespace Cyteren
{
    public sealed partial class Telemetry
    {
        // telemetry.json: the same figures as summary.txt, for whatever reads the playtests
        // by machine. Strings go through Q and numbers through N, so no escaping is needed.
        string Json(World w, string why)
        {
            // The JSON is assembled by hand. Section order and comma placement decide whether the
            // output parses, so only the last section may omit its trailing comma.
            var sb = new StringBuilder("{\n");
            // Invariant culture keeps the timestamp's format the same on every machine locale.
            sb.Append($"  \"began\": {Q(m_Began.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))},\n");
            sb.Append($"  \"why\": {Q(why)},\n  \"seconds\": {N(T)},\n");
            sb.Append($"  \"workScale\": {N(Economy.WorkScale)},\n  \"dayLength\": {N(Economy.DayLength)},\n");
            sb.Append($"  \"loadedFrom\": {Q(m_LoadedFrom)},\n  \"day\": {w.Day},\n");
            sb.Append($"  \"settlers\": {w.Players.Count},\n  \"maxPresent\": {m_MaxPresent},\n");
            // A negative m_DockDoneAt means the dock never finished. In that case dockFinishedAt
            // below carries that negative value as-is.
            sb.Append($"  \"dockFinished\": {(m_DockDoneAt >= 0f ? "true" : "false")},\n");
            sb.Append($"  \"dockFinishedAt\": {N(m_DockDoneAt)},\n  \"dockFinishedDay\": {m_DockDoneDay},\n");

            var days = new List<string>();
            foreach (var d in m_Days)
            {
                var players = new List<string>();
                foreach (var kv in d.Players)
                {
                    var r = kv.Value;
                    // Doubled braces in the interpolated strings produce literal JSON braces. Each
                    // day's player rows become one object keyed by player id.
                    players.Add($"{Q(kv.Key)}: {{\"trade\": {Q(r.Trade)}, \"work\": {N(r.Work)}, \"walk\": {N(r.Walk)}, " +
                                $"\"stand\": {N(r.Stand)}, \"away\": {N(r.Away)}, \"longestStand\": {N(r.LongestStand)}, " +
                                $"\"waits\": {r.Waits}, \"jobs\": {r.Jobs}, \"offTrade\": {r.OffTrade}, \"posted\": {r.Posted}, " +
                                $"\"filled\": {r.Filled}, \"gave\": {r.Gave}, \"got\": {r.Got}, \"meals\": {r.Meals}}}");
                }
                // When FpsN is 0, no frames were counted. Both fps fields then report 0 instead of
                // dividing by zero.
                days.Add($"    {{\"day\": {d.Day}, \"event\": {Q(d.Event)}, \"start\": {N(d.Start)}, \"end\": {N(d.End)}, " +
                         $"\"fpsAvg\": {N(d.FpsN > 0 ? d.FpsSum / d.FpsN : 0f)}, \"fpsMin\": {N(d.FpsN > 0 ? d.FpsMin : 0f)}, " +
                         $"\"deliveries\": {d.Deliveries}, \"parts\": {d.Parts}, \"chest\": {d.Chest}, \"orders\": {d.Orders}, " +
                         $"\"peddler\": {d.Peddler}, \"tools\": {d.Tools}, \"players\": {{{string.Join(", ", players)}}}}}");
            }
            // An empty list still yields a valid empty array here, because string.Join of nothing
            // is an empty string.
            sb.Append("  \"days\": [\n").Append(string.Join(",\n", days)).Append("\n  ],\n");

            var settlers = new List<string>();
            foreach (var p in w.Players) settlers.Add($"    {{\"id\": {Q(p.Id)}, \"name\": {Q(Name(w, p.Id))}}}");
            sb.Append("  \"players\": [\n").Append(string.Join(",\n", settlers)).Append("\n  ],\n");

            var stages = new List<string>();
            foreach (var s in m_Stages)
                stages.Add($"    {{\"name\": {Q(s.Name)}, \"first\": {N(s.First)}, \"firstDay\": {s.FirstDay}, " +
                           $"\"done\": {N(s.Done)}, \"doneDay\": {s.DoneDay}}}");
            sb.Append("  \"stages\": [\n").Append(string.Join(",\n", stages)).Append("\n  ],\n");

            var moments = new List<string>();
            foreach (var m in m_Moments) moments.Add("    " + Q(m));
            // This is the last section, so it has no trailing comma and closes the top-level
            // object.
            sb.Append("  \"moments\": [\n").Append(string.Join(",\n", moments)).Append("\n  ]\n}\n");
            return sb.ToString();
        }
    }
}
