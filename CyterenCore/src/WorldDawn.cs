namespace Cyteren.Core
{
    public sealed partial class World
    {
        // --- The dawn ---------------------------------------------------

        /// <summary>Clears finished orders, deals new ones, starts the next day
        /// and draws its event.</summary>
        public Result AdvanceDay(double now)
        {
            // Completed orders leave before the refill, so their slots are dealt fresh.
            faceUpOrders.RemoveAll(o => o.Complete);
            RefillOrders();
            Day++;
            foreach (var p in players)
            {
                p.MealsEatenToday = 0;
                p.PeddlerUsedToday = false;
            }
            // Drawing the event also clears the cat and first-fill flags.
            DrawEvent(now);
            return Result.Success(Day);
        }

        /// <summary>Away players can't act; going away cancels any running job.</summary>
        public Result SetAway(string playerId, bool away)
        {
            var p = GetPlayer(playerId);
            if (p == null) return Result.Fail("unknown player");
            // The job is cancelled before the flag is set, so its inputs return to the pockets.
            if (away && p.Job != null) CancelWork(playerId); // inputs back
            p.Away = away;
            return Result.Success(0);
        }
    }
}
