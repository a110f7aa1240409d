/*
 * Records a play session as per-day and per-settler tallies and writes them out as a readable
 * sheet and a JSON file. Note adds event counts to today's row. Tick runs once per frame: it logs
 * frame rate and dock progress every frame, and every Sample seconds it credits each settler's
 * elapsed time to work, walk, stand or away and adds their counter deltas. Today opens a new
 * DayRow whenever the world's day changes, so all state lives in m_Days, m_Track, m_Stages and
 * m_Moments until Write renders it. Both files are rewritten whole on every Write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Cyteren.Core;

namespace Cyteren
{
    // ==========================================================================
    // PLAYTEST TELEMETRY
    //
    // The paper playtest sheet, filled in automatically. The day/player events
    // report to Note; the frame sampling in Tick runs HOST-SIDE ONLY, because
    // that is where every settler lives.
    //
    // CUMULATIVE: m_Track seeds from the player's own counters whenever a player
    // first appears this session, so only what happens from then on is counted
    // as this session's work.
    // ==========================================================================
    public sealed partial class Telemetry
    {
        // Kill switch for the whole recorder.
        public static bool Enabled = true;

        /// <summary>
        /// Adds f over every per-player row of one day; a day with no players sums to 0.
        /// </summary>
        int SumOverPlayers(DayRow d, Func<PlayerDay, int> f) { int t = 0; foreach (var pd in d.Players.Values) t += f(pd); return t; }
        public static string DirOverride;   // when set, the folder to write into

        public const float Sample = 0.5f;    // seconds between samples
        public const float MoveEps = 0.35f;  // farther than this between samples is moving

        public static string PlaytestsRoot =>
            System.IO.Path.Combine(Application.persistentDataPath, "playtests");
        /// <summary>
        /// The threshold shrinks when work is sped up but never grows past 60: WorkScale 0.25 gives
        /// 15 s, and WorkScale 2 still gives 60 s.
        /// </summary>
        public static float WaitCounts => 60f * Mathf.Min(1f, Economy.WorkScale);    // standing still for this long (real seconds) is a wait

        readonly List<DayRow> m_Days = new List<DayRow>();
        /// <summary>
        /// Keyed by player id and kept for the whole session, unlike the per-day rows, so snapshots
        /// and stand runs carry across day changes.
        /// </summary>
        readonly Dictionary<string, Track> m_Track = new Dictionary<string, Track>();
        readonly List<StageRow> m_Stages = new List<StageRow>();
        readonly List<string> m_Moments = new List<string>();
        /// <summary>
        /// m_Began dates the folder and the sheet header, while m_T0 anchors T, the session seconds
        /// taken from unscaled time so pausing or time scaling does not distort them.
        /// </summary>
        readonly DateTime m_Began = DateTime.Now;
        readonly float m_T0 = Time.unscaledTime;
        float m_NextSample;
        /// <summary>
        /// -1 means the dock is not finished yet, so the finish moment is recorded only once.
        /// </summary>
        float m_DockDoneAt = -1f;
        int m_DockDoneDay;
        /// <summary>
        /// The highest count of settlers present in any one sample this session.
        /// </summary>
        int m_MaxPresent;
        string m_LoadedFrom;

        public string Dir { get; }
        public int Writes { get; private set; }

        public Telemetry(string loadedFrom)
        {
            m_LoadedFrom = loadedFrom;
            // One folder per session, stamped with when this recorder began.
            Dir = DirOverride ?? System.IO.Path.Combine(PlaytestsRoot,
                m_Began.ToString("yyyy-MM-dd_HHmm",
                    System.Globalization.CultureInfo.InvariantCulture));
        }

        float T => Time.unscaledTime - m_T0;
        /// <summary>
        /// Formats seconds as minutes:seconds, e.g. 125.7 becomes "2:05"; minutes are not wrapped
        /// into hours.
        /// </summary>
        static string Clock(float s) =>
            $"{Mathf.FloorToInt(s / 60):0}:{Mathf.FloorToInt(s % 60):00}";

        DayRow Today(World w)
        {
            // A day that differs from the last row's day always appends a new row, even if that
            // day number appeared before.
            if (m_Days.Count == 0 || m_Days[m_Days.Count - 1].Day != w.Day)
            {
                // The row being left is stamped with its end time before the new one is added.
                if (m_Days.Count > 0) m_Days[m_Days.Count - 1].End = T;
                m_Days.Add(new DayRow { Day = w.Day, Event = w.TodayEvent?.Name ?? "a quiet day", Start = T });
            }
            return m_Days[m_Days.Count - 1];
        }

        PlayerDay Of(DayRow d, Player p)
        {
            // Creates the player's row on first use that day, taking their trades joined with "+".
            if (!d.Players.TryGetValue(p.Id, out var r))
                d.Players[p.Id] = r = new PlayerDay { Trade = string.Join("+", p.Trades) };
            return r;
        }

        /// <summary>A named moment, stamped with when it happened this session.</summary>
        public void Moment(string what) => m_Moments.Add($"{Clock(T)}  {what}");

        // ------------------------------------------------------------------
        // Events (host-side only).

        public void Note(World w, string pid, string what, int n = 1)
        {
            // A missing world ignores the event.
            if (w == null) return;
            var d = Today(w);
            // An unknown or null pid leaves pd null, so per-player kinds are dropped while
            // town-wide kinds still count.
            var p = pid != null ? w.GetPlayer(pid) : null;
            var pd = p != null ? Of(d, p) : null;
            switch (what)
            {
                case "gave": if (pd != null) pd.Gave += n; break;
                case "got": if (pd != null) pd.Got += n; break;
                case "meal": if (pd != null) pd.Meals += n; break;
                case "tool": d.Tools += n; break;
                // A delivery counts once however many parts it carried, while n adds to the part
                // total.
                case "deliver": d.Deliveries++; d.Parts += n; break;
                case "chest": d.Chest += n; break;
                case "order": d.Orders += n; break;
                // Any other kind string is ignored without error.
                case "peddler": d.Peddler += n; break;
            }
        }

        // ------------------------------------------------------------------
        // Sampling (host-side only). `position` returns null for a settler who
        // is not here to be seen; that time counts as away.

        public void Tick(World w, Func<string, Vector3?> position, Func<string, int> jobsDone)
        {
            if (w == null) return;
            var d = Today(w);
            float rawDt = Time.unscaledDeltaTime;
            // Each frame's rate is 1/dt, e.g. dt 0.02 gives 50; the average is the mean of these
            // per-frame rates, and frames in the first 10 s of the session are skipped.
            if (rawDt > 0f && T > 10f)                 // ignore the boot hitch
            {   d.FpsSum += 1f / rawDt; d.FpsN++;
                // WORST FRAME of the day.
                d.FpsMin = Mathf.Min(d.FpsMin, 1f / rawDt); }

            // Docks, every frame: they resolve in an instant and an interval misses them.
            for (int i = 0; i < w.Stages.Count; i++)
            {
                while (m_Stages.Count <= i) m_Stages.Add(new StageRow { Name = w.Stages[i].Def.Name });
                // m_Stages is grown to match and indexed like w.Stages, so stages are assumed to
                // keep their order.
                var st = w.Stages[i]; var r = m_Stages[i];
                bool any = false;
                foreach (var n in st.Needs) if (st.Delivered.Get(n.Item) > 0) { any = true; break; }
                // A stage's start is the first frame on which any of its needed items shows a
                // delivery.
                if (any && r.First < 0f) { r.First = T; r.FirstDay = w.Day; }
                if (st.Complete && r.Done < 0f) { r.Done = T; r.DoneDay = w.Day; Moment($"Day {w.Day}: dock stage {i + 1} finished ({r.Name})"); }
            }
            if (w.ProjectComplete && m_DockDoneAt < 0f) { m_DockDoneAt = T; m_DockDoneDay = w.Day; Moment($"Day {w.Day}: THE DOCK IS FINISHED"); }

            // Everything below runs at most once per Sample interval.
            if (Time.unscaledTime < m_NextSample) return;
            // The span is the real time since the previous sample. The first sample gets 0 because
            // m_NextSample starts at 0. For example, if the previous sample was at 10.0 and the
            // next one was due at 10.5, a frame at 10.62 gives 0.5 + 0.12 = 0.62 s.
            float span = m_NextSample <= 0f ? 0f : Sample + (Time.unscaledTime - m_NextSample);
            m_NextSample = Time.unscaledTime + Sample;

            int present = 0;
            foreach (var p in w.Players)
            {
                var pd = Of(d, p);
                if (!m_Track.TryGetValue(p.Id, out var tr)) m_Track[p.Id] = tr = new Track();

                int jobs = jobsDone(p.Id);
                // If jobsDone reports 7 on first sight, tr.Jobs becomes 7 and the line below adds
                // 0. If it reports 9 at the next sample, today's row gains 2.
                if (!tr.Seeded)
                {
                    // SEED FROM WHAT ALREADY HAPPENED. A joiner walking into a
                    // warm town would otherwise count every job of theirs since
                    // the day began as THIS SESSION'S WORK, though none of it was.
                    tr.Jobs = jobs;
                    tr.OffTrade = p.OffTradeJobs;
                    tr.Posted = p.RequestsPosted;
                    tr.Filled = p.RequestsFilled;
                    tr.Seeded = true;
                }
                // Deltas go into today's row, so work is credited to the day in which a sample saw
                // it.
                pd.Jobs += jobs - tr.Jobs; tr.Jobs = jobs;
                pd.OffTrade += p.OffTradeJobs - tr.OffTrade; tr.OffTrade = p.OffTradeJobs;
                pd.Posted += p.RequestsPosted - tr.Posted; tr.Posted = p.RequestsPosted;
                pd.Filled += p.RequestsFilled - tr.Filled; tr.Filled = p.RequestsFilled;

                // AWAY = the settler is away from their stand, or has no position here.
                var pos = p.Away ? null : position(p.Id);
                if (pos == null)
                {
                    pd.Away += span;
                    // Clearing HasLast stops the jump from wherever the settler reappears from
                    // counting as movement.
                    tr.HasLast = false;
                    EndStand(pd, tr);
                    continue;
                }

                present++;
                // Moving means covering more than MoveEps between two samples, not within one
                // frame.
                bool moved = tr.HasLast && (pos.Value - tr.Last).magnitude > MoveEps;
                tr.Last = pos.Value; tr.HasLast = true;

                // Working outranks moving, so walking while a job runs counts as work.
                if (p.IsWorking)
                {
                    pd.Work += span; EndStand(pd, tr);
                }
                else if (moved)
                {
                    pd.Walk += span; EndStand(pd, tr);
                }
                else
                {
                    pd.Stand += span;
                    // The run adds up over consecutive still samples and only turns into a wait
                    // when EndStand closes it. A run still open when Write is called is not yet
                    // counted.
                    tr.StandRun += span;
                    pd.LongestStand = Mathf.Max(pd.LongestStand, tr.StandRun);
                }
            }
            m_MaxPresent = Mathf.Max(m_MaxPresent, present);
        }

        static void EndStand(PlayerDay pd, Track tr)
        {
            // Closes the current still run: for example, a 75 s run with a 60 s threshold adds one
            // wait, while a 40 s run adds none. The run is reset either way.
            if (tr.StandRun >= WaitCounts) pd.Waits++;
            tr.StandRun = 0f;
        }

        // ------------------------------------------------------------------
        // Output: summary.txt (the observer sheet, readable) and telemetry.json.

        public void Write(World w, string why)
        {
            if (w == null) return;
            try
            {
                // Both files are overwritten on each call, so the latest Write holds the whole
                // session so far.
                System.IO.Directory.CreateDirectory(Dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, "summary.txt"), Summary(w, why));
                System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, "telemetry.json"), Json(w, why));
                // Counts only writes where both files succeeded. An exception is logged and not
                // rethrown, so a failed write never interrupts play.
                Writes++;
            }
            catch (Exception e) { Debug.LogError("[SB] Telemetry write failed: " + e.Message); }
        }

        string Name(World w, string pid)
        {
            var p = w.GetPlayer(pid);
            // Falls back to the bare id for a player the world no longer knows.
            return p != null ? string.Join("+", p.Trades) + " (" + pid + ")" : pid;
        }

        string Summary(World w, string why)
        {
            var sb = new System.Text.StringBuilder();
            void Row(string label, Func<DayRow, int> f)
            {
                // Each row is the label padded to 38 characters, then one 6-wide column per day,
                // then the session total.
                string line = $"{label,-38}";
                int all = 0;
                foreach (var d in m_Days) { int v = f(d); all += v; line += $"{v,6}"; }
                sb.AppendLine(line + $"{all,6}");
            }

            sb.AppendLine("CYTEREN PLAYTEST - what the game saw (the paper observer sheet, filled in)");
            sb.AppendLine($"Session began {m_Began:yyyy-MM-dd HH:mm}, written {System.DateTime.Now:HH:mm} ({why}), {Clock(T)} of play this session.");
            // The test-run line appears only when work is scaled or the day length is overridden.
            if (!Mathf.Approximately(Economy.WorkScale, 1f) || Economy.DayLengthOverride > 0f)
                sb.AppendLine($"TEST RUN: work times x{Economy.WorkScale:0.##}, day {Economy.DayLength:0} s, waits count from {WaitCounts:0} s (walking is not sped up).");
            if (m_LoadedFrom != null) sb.AppendLine("Continued a saved town (" + System.IO.Path.GetFileName(m_LoadedFrom) + ").");
            sb.AppendLine($"Settlers: {w.Players.Count} in the town, up to {m_MaxPresent} here at once. Day {w.Day}.");
            sb.AppendLine(m_DockDoneAt >= 0f
                ? $"THE DOCK WAS FINISHED on day {m_DockDoneDay}, {Clock(m_DockDoneAt)} into this session."
                : "The dock is not finished yet.");
            sb.AppendLine();

            sb.AppendLine("TALLY EACH DAY");
            string head = $"{"",-38}";
            foreach (var d in m_Days) head += $"{"D" + d.Day,6}";
            sb.AppendLine(head + "   all");
            Row("Requests posted", d => SumOverPlayers(d, p => p.Posted));
            Row("Requests filled", d => SumOverPlayers(d, p => p.Filled));
            Row("Someone had nothing to do (1+ min)", d => SumOverPlayers(d, p => p.Waits));
            Row("Another trade's slow work (jobs)", d => SumOverPlayers(d, p => p.OffTrade));
            Row("Gives between settlers", d => SumOverPlayers(d, p => p.Gave));
            Row("Meals eaten", d => SumOverPlayers(d, p => p.Meals));
            Row("Tools handed out", d => d.Tools);
            Row("Parts delivered to the dock", d => d.Parts);
            Row("Warehouse visits", d => d.Chest);
            Row("Villager order deliveries", d => d.Orders);
            Row("Peddler swaps", d => d.Peddler);
            string fpsRow = $"{"Host FPS (avg / min)",-38}";
            foreach (var d in m_Days)
                fpsRow += $"{(d.FpsN > 0 ? $"{Mathf.RoundToInt(d.FpsSum / d.FpsN)}/{Mathf.RoundToInt(d.FpsMin)}" : "-"),6}";
            sb.AppendLine(fpsRow);
            sb.AppendLine();
            sb.AppendLine("Events: " + string.Join(" | ", m_Days.ConvertAll(d => $"D{d.Day} {d.Event}")));
            sb.AppendLine();

            sb.AppendLine("EACH SETTLER (whole session)");
            sb.AppendLine($"{"",-26}{"work",7}{"walk",7}{"stand",7}{"away",7}{"longest",9}{"waits",7}{"jobs",6}{"offTrd",8}{"posted",8}{"filled",8}{"gave",6}{"got",6}");
            var rows = new List<string>();
            // Only settlers currently in the world get a line; those who have left keep their day
            // rows but are not listed.
            foreach (var p in w.Players) rows.Add(p.Id);
            foreach (var id in rows)
            {
                float work = 0, walk = 0, stand = 0, away = 0, longest = 0;
                int waits = 0, jobs = 0, off = 0, posted = 0, filled = 0, gave = 0, got = 0;
                foreach (var d in m_Days)
                {
                    if (!d.Players.TryGetValue(id, out var r)) continue;
                    work += r.Work; walk += r.Walk; stand += r.Stand; away += r.Away; longest = Mathf.Max(longest, r.LongestStand);
                    waits += r.Waits; jobs += r.Jobs; off += r.OffTrade; posted += r.Posted; filled += r.Filled; gave += r.Gave; got += r.Got;
                }
                // Shares exclude away time. For example, 60 s of work, 30 s of walking and 10 s
                // standing read 60%, 30% and 10%.
                float all = work + walk + stand;
                string nm = Name(w, id);
                // Truncated to 25 characters so the 26-wide name column stays aligned.
                if (nm.Length > 25) nm = nm.Substring(0, 25);
                sb.AppendLine($"{nm,-26}{Pct(work, all),7}{Pct(walk, all),7}{Pct(stand, all),7}{Clock(away),7}" +
                              $"{Clock(longest),9}{waits,7}{jobs,6}{off,8}{posted,8}{filled,8}{gave,6}{got,6}");
            }
            sb.AppendLine("work/walk/stand are shares of the time they were here; stand = not working and not moving (reading a");
            sb.AppendLine("board or a menu counts). A wait = standing still for a minute or more. offTrd = jobs in another trade.");
            sb.AppendLine();

            sb.AppendLine("DOCK STAGES");
            for (int i = 0; i < m_Stages.Count; i++)
            {
                var s = m_Stages[i];
                string first = s.First >= 0 ? $"first part {Clock(s.First)} (day {s.FirstDay})" : "no parts yet";
                // The duration runs from the first part delivered to completion, both in session
                // time.
                string done = s.Done >= 0 ? $"finished {Clock(s.Done)} (day {s.DoneDay}), took {Clock(s.Done - s.First)} from its first part" : "not finished";
                sb.AppendLine($"  {i + 1}. {s.Name,-16} {first}; {done}");
            }
            sb.AppendLine();

            sb.AppendLine("MOMENTS");
            foreach (var m in m_Moments) sb.AppendLine("  " + m);
            return sb.ToString();
        }

        /// <summary>
        /// Returns "-" instead of dividing by zero when no time was recorded.
        /// </summary>
        static string Pct(float part, float all) => all <= 0f ? "-" : $"{Mathf.RoundToInt(100f * part / all)}%";
        /// <summary>
        /// Wraps a value in double quotes, turning null into an empty string, backslashes into
        /// slashes and inner double quotes into single ones, so no escape sequences are needed.
        /// </summary>
        static string Q(string s) => "\"" + (s ?? "").Replace("\\", "/").Replace("\"", "'") + "\"";
        /// <summary>
        /// At most one decimal place with a dot separator in any locale: 2.46 becomes "2.5" and 3.0
        /// becomes "3".
        /// </summary>
        static string N(float f) => f.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        // ------------------------------------------------------------------
        sealed class DayRow
        {
            public int Day;
            public float Start, End;
            public float FpsSum;
            public int FpsN;
            /// <summary>
            /// Starts high so the first measured frame sets the day's minimum.
            /// </summary>
            public float FpsMin = 999f;
            public int Deliveries, Parts, Chest, Orders, Peddler, Tools;
            public string Event = "";
            public readonly Dictionary<string, PlayerDay> Players = new Dictionary<string, PlayerDay>();
        }

        sealed class PlayerDay
        {
            public float Work, Walk, Stand, Away, LongestStand;
            public int Waits, Jobs, OffTrade, Posted, Filled, Gave, Got, Meals;
            public string Trade = "";
        }

        /// <summary>
        /// One per player for the whole session: the position and counters seen at the last sample,
        /// plus the current still run.
        /// </summary>
        sealed class Track                  // the counter snapshot the last sample left behind
        {
            public Vector3 Last;
            public bool HasLast;
            public float StandRun;
            public int Jobs, OffTrade, Posted, Filled;
            public bool Seeded;              // first seen this session: record, do not count up
        }

        sealed class StageRow
        {
            public string Name;
            /// <summary>
            /// -1 marks a stage that has not received a part or has not finished yet.
            /// </summary>
            public float First = -1f, Done = -1f;
            public int FirstDay, DoneDay;
        }
    }
}
