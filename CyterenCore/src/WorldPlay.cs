/*
 * Deals the face-up orders and draws each day's event from decks that are taken from the end and
 * reshuffled from their discards only when they run dry, then applies an event's effects that
 * happen at dawn. The constructor and AdvanceDay reach these through RefillOrders and DrawEvent.
 * ForceEvent and DebugGrant set the day's event or hand out items directly, without drawing from a
 * deck or running the usual action checks.
 */
using System;
using System.Collections.Generic;

namespace Cyteren.Core
{
    public sealed partial class World
    {
        void RefillOrders()
        {
            // Completed orders leave the face-up list only at dawn, so a finished order keeps its
            // slot until AdvanceDay removes it.
            while (faceUpOrders.Count < Data.OrdersFaceUp)
            {
                if (orderDeck.Count == 0)
                {
                    // Once both the deck and the discard are empty, the list stays short of
                    // Data.OrdersFaceUp.
                    if (orderDiscard.Count == 0) break; // nothing left to deal
                    orderDeck.AddRange(orderDiscard);
                    orderDiscard.Clear();
                    rng.Shuffle(orderDeck);
                }
                // Taking the last element makes the removal cheap; the shuffle is what makes the
                // draw random.
                var last = orderDeck.Count - 1;
                var def = orderDeck[last];
                orderDeck.RemoveAt(last);
                faceUpOrders.Add(new OrderState { Def = def });
            }
        }

        /// <summary>Draws the day's event, reshuffling the discard when the deck
        /// runs out, then runs what it does at dawn.</summary>
        void DrawEvent(double now)
        {
            if (eventDeck.Count == 0)
            {
                eventDeck.AddRange(eventDiscard);
                eventDiscard.Clear();
                rng.Shuffle(eventDeck);
            }
            // The flags are reset before the empty-deck check, so even a day with no event starts
            // with them cleared.
            catFoundToday = false;
            firstFillBonusUsedToday = false;
            // This happens only when the data has no events at all; every event check then treats
            // the day as plain.
            if (eventDeck.Count == 0) { TodayEvent = null; return; }
            var lastIdx = eventDeck.Count - 1;
            var def = eventDeck[lastIdx];
            eventDeck.RemoveAt(lastIdx);
            // The event goes to the discard the moment it is drawn, so a later reshuffle can deal
            // it again.
            eventDiscard.Add(def);
            TodayEvent = def;
            ApplyDawnEffect(def, now);
        }

        void ApplyDawnEffect(EventDef ev, double now)
        {
            // Only these effects act at dawn; the others are checked while actions run.
            switch (ev.Effect)
            {
                case EventEffects.WarehouseAdd:
                    Warehouse.Add(ev.Item, ev.Amount);
                    break;
                case EventEffects.BuffAll:
                    foreach (var p in players)
                        p.BuffUntil = Math.Max(p.BuffUntil, now) + ev.Seconds;
                    break;
            }
        }

        /// <summary>Makes the named event today's without drawing it from the deck,
        /// and runs its dawn effect.</summary>
        public void ForceEvent(string eventId, double now)
        {
            foreach (var e in Data.Events)
                if (e.Id == eventId)
                {
                    TodayEvent = e;
                    // The decks and the discard are left as they are.
                    catFoundToday = false; firstFillBonusUsedToday = false;
                    ApplyDawnEffect(e, now);
                    return;
                }
            throw new ArgumentException("unknown event '" + eventId + "'");
        }

        /// <summary>Puts items straight into a player's pockets.</summary>
        public void DebugGrant(string playerId, string item, int count)
        {
            if (!Data.IsItem(item) || count <= 0) throw new ArgumentException("bad grant");
            // Skips the carry-limit check that Give and Withdraw apply, so a grant can push a
            // player past the limit.
            GetPlayer(playerId).Pockets.Add(item, count);
        }
    }
}
