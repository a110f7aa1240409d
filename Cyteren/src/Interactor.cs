/*
 * Handles the local player's interaction input each frame and draws the matching on-screen UI.
 * Update picks what the player aims at: by raycast in first person, or by the nearest thing faced
 * in third person. It also reads the hotbar keys, the mouse wheel and the G, T and F keys. Holding
 * E sends a work claim through Economy, and letting go cancels it. Open panels are modal: while
 * one is up, Update only checks whether to close it. OnGUI reads the same fields Update writes
 * (m_Look, m_Option, m_Held, m_Panel) to draw the hotbar, the prompt or progress bar, and the open
 * panel. Both steps run only after Ready passes.
 */
using System.Collections.Generic;
using System.Text;
using Cyteren.Core;
using Unity.Netcode;
using UnityEngine;

namespace Cyteren
{
    /// <summary>
    /// One key, one thing at a time: aim at something, HOLD E to work on it,
    /// let go to stop. E does nothing when you're not aiming at anything.
    /// </summary>
    public class Interactor : MonoBehaviour
    {
        /// <summary>
        /// None means no panel is up, so aiming and work input are live; every other value makes
        /// Update skip straight to its close checks.
        /// </summary>
        private enum Panel { None, Warehouse, Requests, Orders, Dock, Give, Peddler, Pockets }
        /// <summary>
        /// Set in Awake, so the most recently awakened Interactor is the one the static helpers
        /// read.
        /// </summary>
        public static Interactor Instance { get; private set; }
        /// <summary>
        /// False when there is no instance, so callers can ask without null checks of their own.
        /// </summary>
        public static bool PanelOpen => Instance != null && Instance.m_Panel != Panel.None;

        /// <summary>Slots in the hotbar, bare hands included.</summary>
        public const int HotbarSlots = 6;
        /// <summary>What's in hand now (cleared once spent).</summary>
        public static string HeldItem => Instance != null ? Instance.m_Held : null;

        /// <summary>
        /// Item shown in the pockets detail pane; PocketsPanel drops it again once the player holds
        /// none of it.
        /// </summary>
        private string m_PocketSel;


        #region Demo hooks
        // Startup requests for a particular view (screenshots). Each is honoured
        // the next frame it can be. Null in a real session.
        public static string DemoPanel;
        /// <summary>
        /// Copied into m_PocketSel when the pockets demo view opens.
        /// </summary>
        public static string DemoSel;
        /// <summary>
        /// Not cleared here, so it overrides the hand every frame that the item is in the hotbar
        /// list.
        /// </summary>
        public static string DemoHold;
        #endregion

        /// <summary>
        /// Labels slot 1 by the player's trade index, wrapping with modulo when there are more
        /// trades than names.
        /// </summary>
        private static readonly string[] s_ToolNames = { "Axe", "Pickaxe", "Sickle", "Rod" };

        private string m_Held; // the item in the character's hand
        /// <summary>
        /// Peddler items chosen to give, item to count; emptied by every Open and after each swap.
        /// </summary>
        private readonly Dictionary<string, int> m_PedGive = new Dictionary<string, int>();
        /// <summary>
        /// Peddler items chosen to take, same shape and lifetime as m_PedGive.
        /// </summary>
        private readonly Dictionary<string, int> m_PedTake = new Dictionary<string, int>();
        /// <summary>
        /// Game time until which a sent work claim is still awaited; -1 means nothing is pending.
        /// </summary>
        private float m_PendingUntil = -1f;
        private Interactable m_Look;
        private SettlerView m_LookSettler;     // a person in front of us
        /// <summary>
        /// Index into Economy.OptionsFor(m_Look); it is reset only when the look target changes.
        /// </summary>
        private int m_Option;                  // which choice (wheel)
        private bool m_Holding;
        /// <summary>
        /// Lets a release of E cancel only a job this component asked for, and only once.
        /// </summary>
        private bool m_Requested;   // a work claim is out
        /// <summary>
        /// Set by PickTrade so the trade picker stops showing before the server answers; cleared by
        /// ResetForNewGame.
        /// </summary>
        private bool m_Picked;
        private Panel m_Panel = Panel.None;
        private Interactable m_PanelAt;
        /// <summary>
        /// Client id of the receiving settler while the Give panel is open; 0 for the other panels.
        /// </summary>
        private ulong m_PanelSettler;
        private Vector2 m_Scroll;
        /// <summary>
        /// Index into the list of carry-counted items on the request board, clamped each time the
        /// panel draws.
        /// </summary>
        private int m_PostItem;
        /// <summary>
        /// Amount for a posted request, kept between 1 and RequestMaxCount by the panel's buttons.
        /// </summary>
        private int m_PostCount = 1;

        private void Awake() => Instance = this;

        // Input counts when the human has it, or while a UI demo runs.
        private static bool Active => HumanInput.Captured || Boot.Instance?.UiDemo != null;

        /// <summary>
        /// Both out values are assigned even when the check fails. It returns true only when the
        /// Economy is spawned and the local motor is driven by HumanInput, so bots or remote input
        /// never reach the rest of the code.
        /// </summary>
        private static bool Ready(out Economy eco, out PlayerMotor me)
        {
            eco = Economy.Instance;
            me = PlayerMotor.Local;
            return eco != null && eco.IsSpawned && me != null && me.Input is HumanInput;
        }

        /// <summary>
        /// The picker is wanted only after the join has been answered, for a fresh join and not a
        /// rejoin, while no settler view exists yet and no pick has been sent locally.
        /// </summary>
        public bool NeedsTrade(out Economy eco)
        {
            if (!Ready(out eco, out _)) return false;
            return !m_Picked && eco.JoinAnswered && !eco.Rejoined && eco.Me == null;
        }

        /// <summary>
        /// Clears the pick flag, panel, look target and held item. Look-settler, claim and pending
        /// state are left as they are.
        /// </summary>
        public void ResetForNewGame()
        {
            m_Picked = false;
            m_Panel = Panel.None;
            m_Look = null;
            m_Held = null;
        }

        /// <summary>
        /// Sets m_Picked first so the picker hides at once. It writes the choice to the motor's
        /// network value and sends it to the Economy. Both take a byte, so the index must lie in
        /// 0–255. Relocking the cursor returns mouse look.
        /// </summary>
        public void PickTrade(int trade)
        {
            var eco = Economy.Instance;
            var me = PlayerMotor.Local;
            if (eco == null || me == null) return;
            m_Picked = true;
            me.Trade.Value = (byte)trade;
            eco.PickTradeRpc((byte)trade);
            Cursor.lockState = CursorLockMode.Locked;
        }

        #region Demonstration
        /// <summary>
        /// Opens the panel a thing belongs to directly, for demo captures.
        /// </summary>
        public void DemoOpen(Interactable it) => Open(PanelFor(it), it, 0UL);
        #endregion

        // Which panel a thing opens, if any.
        private static Panel PanelFor(Interactable it)
        {
            // Any kind without a panel maps to Panel.None, so DemoOpen on such a thing leaves no
            // panel up but still unlocks the cursor through Open.
            return it.Kind switch
            {
                InteractKind.Warehouse => Panel.Warehouse,
                InteractKind.RequestBoard => Panel.Requests,
                InteractKind.OrderBoard => Panel.Orders,
                InteractKind.DockSite => Panel.Dock,
                InteractKind.Peddler => Panel.Peddler,
                _ => Panel.None,
            };
        }

        /// <summary>
        /// Resets the scroll position and both peddler pick lists, so each opening starts fresh.
        /// Unlocking the cursor lets the mouse work the panel's buttons.
        /// </summary>
        private void Open(Panel p, Interactable at = null, ulong settler = 0)
        {
            m_Panel = p;
            m_PanelAt = at;
            m_PanelSettler = settler;
            m_Scroll = Vector2.zero;
            m_PedGive.Clear();
            m_PedTake.Clear();
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// The cursor stays free while a UI demo runs, so the demo view can still be clicked.
        /// </summary>
        private void Close()
        {
            m_Panel = Panel.None;
            if (Boot.Instance?.UiDemo == null)
                Cursor.lockState = CursorLockMode.Locked;
        }

        /// <summary>
        /// Order matters here. First the readiness gate, then modal panel handling, the pockets
        /// demo, the look update, the one-shot keys, hotbar selection, the option wheel, and
        /// finally the hold-to-work logic that sends and cancels claims.
        /// </summary>
        private void Update()
        {
            // Dropping the look target and panel here means nothing stale is drawn or acted on
            // once the Economy or the local player goes away.
            if (!Ready(out var eco, out var me)) { m_Look = null; m_Panel = Panel.None; return; }
            var view = eco.Me;
            // With no settler view yet, as before a trade is picked, there is nothing to aim with;
            // the panel is left as it was.
            if (view == null) { m_Look = null; return; }
            if (Boot.Paused) return;

            if (m_Panel != Panel.None)
            {
                // A panel tied to a thing closes once the player is farther than GiveReach from
                // it. The pockets panel has no thing, so distance never closes it.
                var walked = m_PanelAt != null && m_PanelAt.DistanceFrom(me.transform.position) > Economy.GiveReach;
                if (m_Panel == Panel.Give)
                {
                    // The receiver is matched by owner client id; a receiver who has left counts
                    // as walked away and closes the panel.
                    PlayerMotor receiver = null;
                    foreach (var other in PlayerMotor.All)
                        if (other.OwnerClientId == m_PanelSettler) receiver = other;
                    walked = receiver == null || Vector3.Distance(receiver.transform.position, me.transform.position) > Economy.GiveReach;
                }
                if (walked || Input.GetKeyDown(KeyCode.E)
                    || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab)
                    || m_Panel == Panel.Pockets && Input.GetKeyDown(KeyCode.I))
                    Close();
                // Returning keeps aiming, hotbar and work keys inert while any panel is open.
                return;
            }

            // A startup request for the pockets view, once there's something in them.
            if (DemoPanel == "pockets" && view.Pockets.Count > 0)
            {
                // Clearing the request makes it fire once; it waits until the pockets hold
                // something so the view is not empty.
                DemoPanel = null;
                Open(Panel.Pockets);
                m_PocketSel = DemoSel;
                return;
            }

            // Runs before the key checks so that G, T and the wheel act on this frame's target.
            LookAround(eco, me, view);

            // Opening pockets returns at once; the panel's own close check starts next frame, so
            // this press does not shut it again.
            if (Active && (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.I)))
            {
                Open(Panel.Pockets);
                return;
            }

            // Only sends the request; whether a meal is eaten is decided by the Economy.
            if (Active && Input.GetKeyDown(KeyCode.F))
                eco.EatRpc();

            // Holding an item is the way to give it: aim at someone, G.
            if (Active && Input.GetKeyDown(KeyCode.G) && m_LookSettler != null)
                GiveHeld(eco, view, m_LookSettler);

            // T puts a Tool to use: for the settler aimed at, or for yourself, on their own raw.
            if (Active && Input.GetKeyDown(KeyCode.T))
            {
                // The tool sent is keyed by the refine input of the recipient's own trade, read
                // from that settler's trade data.
                var to = m_LookSettler ?? view;
                eco.GiveToolRpc(to.ClientId, Economy.Data.Trades[to.Trade].Refine.In);
            }

            // What can go in the hotbar: tools, then the meal.
            var items = SlotItems(view);
            // The held item falls back to bare hands once its count reaches zero, for example
            // after eating the last meal.
            if (m_Held != null && view.Get(m_Held) <= 0) m_Held = null;
            // The tree demo starts with the first hotbar item in hand.
            if (m_Held == null && items.Count > 0 && Boot.Instance?.UiDemo == "tree") m_Held = items[0];
            if (DemoHold != null && items.Contains(DemoHold)) m_Held = DemoHold;
            // Scroll input is ignored while input is not active, so the wheel cannot change
            // anything then.
            var scroll = Active ? Input.GetAxis("Mouse ScrollWheel") : 0f;
            // Zero when aiming at nothing; the value decides whether the wheel cycles options or
            // pockets.
            var options = m_Look != null ? Economy.OptionsFor(m_Look).Count : 0;
            if (Active)
            {
                // Key 1 is always bare hands.
                if (Input.GetKeyDown(KeyCode.Alpha1)) m_Held = null;
                // Keys 2 to 6 map to items[0..4]. Pressing the key of the item already in hand, or
                // of an empty slot, gives bare hands. With items [A, B], pressing 3 holds B,
                // pressing 3 again empties the hand, and pressing 5 also empties it.
                for (var i = 1; i < HotbarSlots; i++)
                    if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i)))
                        m_Held = i - 1 < items.Count && m_Held != items[i - 1] ? items[i - 1] : null;
            }

            // Scrolling goes through the pockets when nothing here has a menu of
            // its own, so there's a way to choose without walking off mid-task.
            if (options <= 1 && Mathf.Abs(scroll) > 0.01f && items.Count > 0)
            {
                // Bare hands is -1 here, so it takes its own place in the cycle.
                var at = m_Held == null ? -1 : items.IndexOf(m_Held);
                // The cycle has one more slot than items because bare hands is part of it.
                var count = items.Count + 1;             // plus bare hands
                // Shifts to 0..count-1 with bare hands at 0. Adding 2 then subtracting 1 steps
                // forward, and adding 0 then subtracting 1 steps back; the double modulo keeps
                // negatives in range. With 2 items, count 3: from bare hands (-1) scrolling up
                // gives ((-1)%3+3)%3-1 = 1, the last item, and from at 1 scrolling down gives
                // (3%3)-1 = -1, bare hands.
                at = ((at + (scroll < 0 ? 2 : 0)) % count + count) % count - 1;
                // Any negative result means bare hands.
                m_Held = at >= 0 ? items[at] : null;
            }

            if (m_Look != null && Active)
            {
                // With a single option both steps leave m_Option at 0, and the pockets cycle above
                // has used the scroll instead.
                var n = options;
                // Adding n-1 steps back without going negative. With n = 3, option 0 scrolled up
                // becomes 2.
                if (scroll > 0.01f) m_Option = (m_Option + n - 1) % n;
                if (scroll < -0.01f) m_Option = (m_Option + 1) % n;
                // An Open option never sends a work claim. E opens the panel, letting go of E stops
                // a running job, and the early return skips the hold logic below. The panel's own
                // E-to-close check only starts on the next frame, so this press doesn't shut it
                // again.
                if (Economy.OptionsFor(m_Look)[m_Option].Kind == OptionKind.Open)
                {
                    // PanelFor picks which panel this thing opens.
                    if (Input.GetKeyDown(KeyCode.E)) Open(PanelFor(m_Look), m_Look);
                    // A job claimed earlier by holding E is cancelled once E is up, because the
                    // hold logic below is skipped for Open options.
                    if (!Input.GetKey(KeyCode.E) && view.JobKind != null && m_Requested) { eco.CancelRpc(); m_Requested = false; }
                    // m_Holding is set here even when E is not held.
                    m_Holding = true;
                    return;
                }
            }

            // A claim that never lands must not pin the hold for good: working
            // proves it landed, and otherwise the wait runs out after 1.5 s.
            var working = view.JobKind != null;
            // A running job clears the pending wait, since the claim has clearly landed.
            if (working) m_PendingUntil = -1f;
            // Pending stays true for up to 1.5 s after a claim so it is not resent every frame.
            var pending = m_PendingUntil > Time.time;
            // The tree and ore demos hold E for the player; a null demo name matches neither
            // pattern.
            var hold = Active && (Input.GetKey(KeyCode.E) || Boot.Instance?.UiDemo is "tree" or "ore");
            if (hold && !working && !pending && m_Look != null)
            {
                // Resent at most once per pending window. A claim at t = 10 that never starts a
                // job can be sent again at t = 11.5 if E is still held.
                eco.WorkRpc(m_Look.Id, (byte)m_Option);
                m_PendingUntil = Time.time + 1.5f;     // until it answers
                m_Requested = true;
            }
            // A job this component did not claim is left running when E is up.
            if (!hold && working && m_Requested)
            {
                // Let go while working: stop, once.
                eco.CancelRpc();
                m_Requested = false;
            }

            // Once nothing is running, awaited or held, the claim flag is cleared so a stray later
            // job is not cancelled by mistake.
            if (!working && !pending && !hold) m_Requested = false;
            m_Holding = hold;
        }

        // ---------------------------------------------------------------
        // What's in front of us, and what you could do about it.
        private void LookAround(Economy eco, PlayerMotor me, SettlerView view)
        {
            // In first person it casts a ray from the camera. In third person it scans all
            // interactables for the nearest one in front. The result replaces m_Look and
            // m_LookSettler.
            Interactable found = null;
            SettlerView person = null;
            var cam = Camera.main;
            if (cam != null && Active && !ViewCamera.ThirdPerson)
            {
                var ray = new Ray(cam.transform.position, cam.transform.forward);
                // RaycastAll does not sort its hits, so the nearest accepted hit is tracked by
                // hand.
                var near = float.MaxValue;
                // ~0 takes all layers, and Collide includes triggers so trigger-only interactables
                // are found. The ray reaches GiveReach so people can be picked at give range.
                foreach (var h in Physics.RaycastAll(ray, Economy.GiveReach, ~0, QueryTriggerInteraction.Collide))
                {
                    // Skips the player's own body, and any hit no nearer than the best so far.
                    if (h.transform.root == me.transform || h.distance >= near) continue;
                    // A player hit makes that person the target and clears any thing found behind
                    // them. The settler view is looked up by owner id and is null if none is
                    // known.
                    var mover = h.collider.GetComponentInParent<PlayerMotor>();
                    if (mover != null)
                    {
                        near = h.distance;
                        found = null;
                        person = eco.Settlers.TryGetValue(mover.OwnerClientId, out var v) ? v : null;
                        continue;
                    }
                    // Things beyond Interactable.Reach are skipped without updating near, so they
                    // neither count nor block a nearer person farther along the ray.
                    if (h.distance > Interactable.Reach) continue;
                    var it = h.collider.GetComponentInParent<Interactable>();
                    // A trigger counts only when it belongs to something; any
                    // solid collider blocks the view.
                    if (it == null && h.collider.isTrigger) continue;
                    // A solid collider with no Interactable still claims the nearest spot with
                    // found set to null, so it hides anything behind it.
                    near = h.distance;
                    found = it;
                    person = null;
                }
            }
            else if (cam != null && Active)
            {
                // From the shoulder, look ahead instead: nearest thing we face.
                var best = Interactable.Reach;
                // Hidden things are skipped. Only things nearer than Reach whose flat direction
                // has a dot product above 0.3 with the player's forward count, which is roughly
                // 72° either side. No person is targeted in this mode.
                foreach (var it in Interactable.All)
                {
                    if (it.Hidden) continue;
                    var d = it.DistanceFrom(me.transform.position);
                    var to = it.transform.position - me.transform.position;
                    to.y = 0;
                    if (d < best && Vector3.Dot(to.normalized, me.transform.forward) > 0.3f) { best = d; found = it; }
                }
            }

            // The settler target is refreshed every frame, even when the thing target is
            // unchanged.
            m_LookSettler = person;
            // m_Option is reset only on a change of target, so a wheel choice sticks while the
            // player keeps looking at the same thing.
            if (found != m_Look)
            {
                m_Look = found;
                m_Option = found != null ? DefaultOption(view, found) : 0;
            }
        }

        // Start on the first thing you could make right now; otherwise the
        // first option.
        private static int DefaultOption(SettlerView v, Interactable it)
        {
            // With options [Gather, Craft lacking an input, Craft with all inputs], this returns
            // 2; with no craftable option it returns 0.
            var opts = Economy.OptionsFor(it);
            for (var i = 0; i < opts.Count; i++)
                if (opts[i].Kind == OptionKind.Craft && Missing(v, opts[i]).Length == 0) return i;
            return 0;
        }

        // What's wanting, if anything.
        private static string Missing(SettlerView v, WorkOption o)
        {
            // An empty result means nothing is lacking. Gather, Search and Open options always
            // return empty. A refine that needs 3 of X while 1 is held gives "2 more X".
            var data = Economy.Data;
            var s = new StringBuilder();
            if (o.Kind == OptionKind.Refine)
            {
                var need = data.RefineByInput[o.Item].InCount;
                if (v.Get(o.Item) < need) s.Append($"{need - v.Get(o.Item)} more {o.Item}");
            }
            else if (o.Kind == OptionKind.Craft)
            {
                // Each short recipe input adds its own "N more Y" entry, joined with commas.
                foreach (var x in data.Recipes[o.Item].Inputs)
                    if (v.Get(x.Item) < x.Count)
                    {
                        if (s.Length > 0) s.Append(", ");
                        s.Append($"{x.Count - v.Get(x.Item)} more {x.Item}");
                    }
            }
            return s.ToString();
        }

        // What an option does, in words.
        private static string Describe(SettlerView v, WorkOption o, Interactable it)
        {
            // Builds the prompt line for one option from the shared data and this settler's trade
            // and holdings.
            var data = Economy.Data;
            switch (o.Kind)
            {
                case OptionKind.Gather:
                    // The tool comes from ToolForRaw. The hint names the trade whose recipe makes
                    // that tool, or "its trade" when no recipe makes it.
                    if (ByHand(v, o.Item))
                    {
                        var tool = data.ToolForRaw[o.Item];
                        var maker = data.Recipes.TryGetValue(tool, out var toolRecipe) ? toolRecipe.Trade : "its trade";
                        return $"Gather {o.Item} by hand  (slow: get a {tool} from the {maker})";
                    }
                    return $"Gather {o.Item}";
                case OptionKind.Refine:
                {
                    var refine = data.RefineByInput[o.Item];
                    // Refining outside your trade yields OffTradeRefineOut instead of the recipe's
                    // OutCount, and that number is what the text shows.
                    var off = refine.Trade != v.Trade;
                    return $"Refine {refine.InCount} {refine.In} → " +
                           $"{(off ? data.OffTradeRefineOut : refine.OutCount)} {refine.Out}" +
                           (off ? "  (not your trade: slow)" : "");
                }
                case OptionKind.Craft:
                {
                    var r = data.Recipes[o.Item];
                    // "a" or "an" before what's made.
                    var an = "AEIOU".IndexOf(r.Out[0]) >= 0 ? "an" : "a";
                    var need = new List<string>();
                    foreach (var x in r.Inputs) need.Add($"{x.Count} {x.Item}");
                    // Off-trade crafting shows the time multiplier with no decimals.
                    var off = r.Trade != v.Trade;
                    return $"Make {an} {r.Out}  = " + string.Join(" + ", need) +
                           (off ? $"  (not your trade: takes {data.OffTradeCraftMultiplier:0}x as long)" : "");
                }
                case OptionKind.Search:
                    return "Search here. Is that the lost cat?";
                case OptionKind.Open:
                    return it.Kind switch
                    {
                        InteractKind.Warehouse => "Press E: open the shared chest",
                        InteractKind.RequestBoard => "Press E: read and post requests",
                        InteractKind.OrderBoard => "Press E: see what the villagers need",
                        InteractKind.DockSite => "Press E: deliver parts to the dock",
                        InteractKind.Peddler => "Press E: trade with the peddler (once today)",
                        _ => "Press E",
                    };
            }
            // Reached for any option kind not handled above.
            return "";
        }

        // Gathering without the tool, outside your own trade, goes by hand.
        private static bool ByHand(SettlerView v, string raw)
        {
            // All four must hold: by-hand gathering is enabled (ByHandYield above 0), the raw has
            // a refine, that refine belongs to another trade, and the settler carries none of its
            // tool. A raw of your own trade is never by hand.
            var data = Economy.Data;
            return data.ByHandYield > 0
                && data.RefineByInput.TryGetValue(raw, out var refine) && refine.Trade != v.Trade
                && data.ToolForRaw.TryGetValue(raw, out var tool) && v.Get(tool) == 0;
        }

        /// <summary>
        /// Maps job kind strings to the verb the progress bar shows; unknown kinds read "Working".
        /// </summary>
        private static string Verb(string kind)
        {
            return kind switch
            {
                "Gather" => "Gathering",
                "Refine" => "Refining",
                "Craft" => "Making",
                "SearchCat" => "Searching",
                _ => "Working",
            };
        }

        // --------------------------------------------------------------
        // Drawing.
        private void OnGUI()
        {
            // A hidden HUD draws nothing at all.
            if (Boot.NoHud) return;
            // Nothing is drawn until Ready passes, matching Update's gate.
            if (!Ready(out var eco, out var me)) return;
            // Until a trade is picked, the chooser owns the screen.
            if (NeedsTrade(out _)) { TradePicker(); return; }
            // A missing settler view draws nothing, not even the hotbar.
            var view = eco.Me;
            if (view == null) return;

            // Drawn before the panel so any open panel paints over it.
            Hotbar(eco, view);

            // With no panel up, only one hint shows. A running job wins over an aimed thing, which
            // wins over an aimed person.
            switch (m_Panel)
            {
                case Panel.Warehouse: WarehousePanel(eco, view); break;
                case Panel.Requests: RequestPanel(eco, view); break;
                case Panel.Orders: OrderPanel(eco, view); break;
                case Panel.Dock: DockPanel(eco, view); break;
                case Panel.Give: GivePanel(eco, view); break;
                case Panel.Peddler: PeddlerPanel(eco, view); break;
                case Panel.Pockets: PocketsPanel(eco, view); break;
                default:
                    if (view.JobKind != null) Progress(eco, view);
                    else if (m_Look != null) Prompt(view);
                    else if (m_LookSettler != null)
                        Hint(m_LookSettler.Away ? m_LookSettler.Name
                            : m_Held == null ? $"{m_LookSettler.Name}\nG: give them something"
                            : $"{m_LookSettler.Name}\nG: give 1 {m_Held}  ·  Shift+G: all {view.Get(m_Held)}");
                    break;
            }
        }

        /// <summary>
        /// A copy of the skin's box style, left-aligned and word-wrapped at the given size.
        /// </summary>
        private static GUIStyle Box(int size = 14)
        {
            return new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = size, wordWrap = true };
        }

        /// <summary>
        /// The first line uses the title style and the rest the body style. Width is the widest
        /// line plus 36, kept between 120 and 640. Height is 36 plus 19 per extra line, so three
        /// lines give 74. The box sits 26 px below screen centre.
        /// </summary>
        private static void Hint(string text)
        {
            var lines = text.Split('\n');
            var titleStyle = UiKit.Text(15, TextAnchor.MiddleCenter, bold: true);
            var bodyStyle = UiKit.Text(13, TextAnchor.MiddleCenter);
            var w = 120f;
            foreach (var line in lines)
                w = Mathf.Max(w, (line == lines[0] ? titleStyle : bodyStyle).CalcSize(new GUIContent(line)).x + 36);
            w = Mathf.Min(w, 640);
            var h = 20 + 16 + (lines.Length - 1) * 19;
            w = Mathf.Round(w);
            var r = new Rect(Mathf.Round(Screen.width / 2f - w / 2), Screen.height / 2 + 26, w, h);
            UiKit.Panel(r);
            var y = r.y + 7;
            for (var n = 0; n < lines.Length; n++)
            {
                UiKit.Shadowed(new Rect(r.x + 8, y, w - 16, n == 0 ? 22 : 19), lines[n], n == 0 ? titleStyle : bodyStyle);
                // Advances by the same row heights used for the box height, so the text fills it
                // exactly.
                y += n == 0 ? 22 : 19;
            }
        }

        // --------------------------------------------------------------
        // Every joiner picks a trade before playing.
        private void TradePicker()
        {
            // The picker needs the mouse, so a locked cursor is freed while it shows.
            if (Cursor.lockState == CursorLockMode.Locked)
                Cursor.lockState = CursorLockMode.None;

            // TradeOrder sets both the card order and the index that PickTrade sends.
            var data = Economy.Data;
            // What each trade is for, so the menu says more than a name.
            var says = new Dictionary<string, string>
            {
                { "Woodworker", "Logs into Planks. Makes the Beams, the dock's backbone." },
                { "Smith", "Ore into Nails. Makes Brackets, and Tools for everyone." },
                { "Tailor", "Fiber into Rope. Makes Cables, Railings and Banners." },
                { "Cook", "Fish into Meals. Makes Lunches for the crew, and the Feast." },
            };
            // How full each trade already is, so nobody doubles up by accident.
            var crowd = new Dictionary<string, int>();
            // Counts every known settler by trade, so the card shows "N already" or "nobody yet".
            foreach (var s in Economy.Instance.Settlers.Values)
                crowd[s.Trade] = (crowd.TryGetValue(s.Trade, out var already) ? already : 0) + 1;

            var w = (float)Screen.width;
            var h = (float)Screen.height;
            // Dims the whole screen behind the cards.
            GUI.DrawTexture(new Rect(0, 0, w, h), UiKit.White, ScaleMode.StretchToFill, true, 0, new Color(0.06f, 0.05f, 0.04f, 0.58f), 0, 0);

            var gap = 20f;
            var n = data.TradeOrder.Count;
            var bw = 230f;
            var bh = 340f;
            // Total row width. With 4 trades that is 4×230 + 3×20 = 980, centred on the screen.
            var row = n * bw + (n - 1) * gap;
            var x0 = w / 2 - row / 2;
            var top = h / 2 - bh / 2 + 24;

            UiKit.Shadowed(new Rect(0, top - 96, w, 44), "Welcome to Cyteren", UiKit.Text(36, TextAnchor.MiddleCenter, bold: true));
            UiKit.Shadowed(new Rect(0, top - 52, w, 26), "Pick your trade. Anyone can do any job, but other trades' work is slow.", UiKit.Text(16, TextAnchor.MiddleCenter, color: UiKit.Dim));

            for (var i = 0; i < n; i++)
            {
                var name = data.TradeOrder[i];
                var r = new Rect(x0 + i * (bw + gap), top, bw, bh);
                // The hover lift is applied before drawing, so the card and its contents move
                // together.
                if (r.Contains(Event.current.mousePosition)) r.y -= 6;     // a card that answers the cursor
                UiKit.Card(r, 0.8f);
                // Trade colours cycle by index when there are more trades than colours.
                var tint = Shell.TradeColors[i % Shell.TradeColors.Length];
                UiKit.Badge(new Rect(r.x + bw / 2 - 64, r.y + 22, 128, 128), i, name);
                GUI.Label(new Rect(r.x, r.y + 156, bw, 32), name, UiKit.Text(23, TextAnchor.MiddleCenter, bold: true, color: Color.Lerp(tint, Color.black, 0.18f)));
                var blurbStyle = UiKit.Text(14, TextAnchor.UpperCenter, color: UiKit.Ink);
                blurbStyle.wordWrap = true;
                GUI.Label(new Rect(r.x + 22, r.y + 192, bw - 44, 60), says.TryGetValue(name, out var s) ? s : "", blurbStyle);
                var have = crowd.TryGetValue(name, out var c) ? $"{c} already" : "nobody yet";
                GUI.Label(new Rect(r.x, r.y + 250, bw, 20), have, UiKit.Text(13, TextAnchor.MiddleCenter, color: UiKit.InkDim));

                var pressed = UiKit.Button(new Rect(r.x + 24, r.yMax - 66, bw - 48, 48), "Pick", UiKit.ButtonKind.Main, 19);
                // An invisible button over the whole card makes a click anywhere on it count, not
                // just on "Pick".
                if (!pressed && GUI.Button(r, GUIContent.none, GUIStyle.none)) pressed = true;  // the whole card is the button
                if (pressed) PickTrade(i);
            }
        }

        // --------------------------------------------------------------
        // Hotbar, pockets, overweight.

        // Tools first, then the meal: the things a hand can hold.
        private static List<string> SlotItems(SettlerView v)
        {
            // Tools come in ItemOrder order, then the meal. Only the first five fill hotbar slots
            // 2 to 6, though scrolling cycles through all of them.
            var data = Economy.Data;
            var items = new List<string>();
            foreach (var i in data.ItemOrder)
                if (data.IsKind(i, ItemKind.Tool) && v.Get(i) > 0) items.Add(i);
            if (data.IsItem(data.MealItem) && v.Get(data.MealItem) > 0) items.Add(data.MealItem);
            return items;
        }

        /// <summary>
        /// An unknown trade falls back to index 0.
        /// </summary>
        private static int TradeIndex(SettlerView v) =>
            Mathf.Max(0, Economy.Data.TradeOrder.IndexOf(v.Trade));

        // G: give the item in hand. Shift: all of it. With bare hands it opens
        // the give menu.
        private void GiveHeld(Economy eco, SettlerView v, SettlerView them)
        {
            // Away settlers cannot be given anything.
            if (them.Away) return;
            // With bare hands the Give panel opens for that settler, listing everything carried.
            if (m_Held == null)
            {
                Open(Panel.Give, null, them.ClientId);
                return;
            }
            var all = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Shift gives the whole stack; otherwise one.
            eco.GiveRpc(them.ClientId, m_Held, all ? v.Get(m_Held) : 1);
        }

        /// <summary>
        /// Draws six slots centred at the bottom, with load and pockets to the right and meals to
        /// the left. The slot order matches the number keys read in Update.
        /// </summary>
        private void Hotbar(Economy eco, SettlerView v)
        {
            var data = Economy.Data;
            var items = SlotItems(v);
            const float size = 62;
            const float gap = 6;
            // 6×62 + 5×6 = 402 px wide.
            var width = HotbarSlots * size + (HotbarSlots - 1) * gap;
            var x0 = Screen.width / 2 - width / 2;
            var y = Screen.height - size - 18;

            var load = eco.CarryLoad(v);

            // Slot 1 is bare hands, which is always a valid choice.
            UiKit.Slot(new Rect(x0, y, size, size), "Tool_" + data.TradeOrder[TradeIndex(v)], 1, m_Held == null, "1",
                label: s_ToolNames[TradeIndex(v) % s_ToolNames.Length]);
            for (var s = 1; s < HotbarSlots; s++)
            {
                // Slot s shows items[s-1] and is labelled with key s+1; slots past the list draw
                // empty.
                var item = s - 1 < items.Count ? items[s - 1] : null;
                UiKit.Slot(new Rect(x0 + s * (size + gap), y, size, size), item, item != null ? v.Get(item) : 0,
                    item != null && item == m_Held, (s + 1).ToString());
            }

            // Carried load against the limit.
            var loadRect = new Rect(x0 + width + 10, y + 6, 92, 26);
            UiKit.Panel(loadRect);
            // Reaching the limit exactly already counts as heavy.
            var heavy = load >= data.CarryLimit;
            UiKit.Shadowed(loadRect, $"{load}/{data.CarryLimit} carried", UiKit.Text(12, TextAnchor.MiddleCenter, bold: true, color: heavy ? new Color(1f, 0.55f, 0.4f) : UiKit.Cream));
            var spare = 0;
            // Counts held items that have no hotbar slot, shown next to the Tab key.
            foreach (var i in data.ItemOrder) if (v.Get(i) > 0 && !items.Contains(i)) spare++;
            var tabRect = new Rect(x0 + width + 10, y + 36, 92, 22);
            UiKit.Key(tabRect.x, tabRect.y, "Tab", 22);
            UiKit.Shadowed(new Rect(tabRect.x + 40, tabRect.y, 80, 22), spare > 0 ? $"pockets · {spare}" : "pockets", UiKit.Text(11, TextAnchor.MiddleLeft, color: UiKit.Dim));
            if (heavy) UiKit.Shadowed(new Rect(x0, y - 24, width, 20), "Pockets full: drop some off at the warehouse", UiKit.Text(13, TextAnchor.MiddleCenter, bold: true, color: heavy ? new Color(1f, 0.55f, 0.4f) : UiKit.Cream));

            // Meals left today.
            var meals = new Rect(x0 - 112, y + 16, 102, 28);
            UiKit.Panel(meals);
            // Meals left is the daily allowance minus meals eaten today.
            var left = data.MealsPerDay - v.MealsToday;
            UiKit.Shadowed(new Rect(meals.x + 8, meals.y + 4, meals.width - 12, 20), $"Meals: {left} left today", UiKit.Text(11, TextAnchor.MiddleLeft, color: UiKit.Dim));
            // A reminder of F when a meal would help.
            if (m_Panel == Panel.None && v.JobKind == null)
            {
                var show = new List<string>();
                // The eat hint needs a meal in hand, meals left today and no active buff.
                if (v.Get(data.MealItem) > 0 && left > 0 && eco.Now >= v.BuffUntil) show.Add("F: eat a meal");
                if (show.Count > 0) UiKit.Shadowed(new Rect(x0, y + size + 1, width, 16), string.Join("    ", show), UiKit.Text(11, TextAnchor.MiddleCenter, color: UiKit.Dim));

            }
        }

        /// <summary>
        /// A grid of held items grouped by kind sits on the left. The right pane explains the
        /// selected item and offers eat, take-in-hand and give buttons.
        /// </summary>
        private void PocketsPanel(Economy eco, SettlerView v)
        {
            var data = Economy.Data;
            var r = PanelRect(820, 540);
            GUI.DrawTexture(r, UiKit.White, ScaleMode.StretchToFill, true, 0, new Color(0.07f, 0.06f, 0.05f, 0.82f), 0, 9);
            UiKit.Panel(r);

            var bulk = eco.CarryLoad(v);
            UiKit.Shadowed(new Rect(r.x + 18, r.y + 12, 300, 24), "Pockets", UiKit.Text(18, TextAnchor.MiddleLeft, bold: true));
            UiKit.Shadowed(new Rect(r.x + 110, r.y + 14, r.width - 250, 22), $"{bulk}/{data.CarryLimit} raw and refined carried · parts and tools don't count",
                UiKit.Text(12, TextAnchor.MiddleLeft, color: bulk >= data.CarryLimit ? new Color(1f, 0.55f, 0.4f) : UiKit.Dim));
            if (GUI.Button(new Rect(r.xMax - 108, r.y + 12, 92, 24), "Close (Tab)")) { Close(); return; }

            var x0 = r.x + 18;
            var y = r.y + 48;
            var cols = 7;
            // Grouped by what they are.
            var kinds = new[] { (ItemKind.Raw, "Raw"), (ItemKind.Refined, "Refined"), (ItemKind.Part, "Dock parts"), (ItemKind.Tool, "Tools") };
            // Drops a selection the player no longer holds, so the detail pane never shows a
            // missing item.
            if (m_PocketSel != null && v.Get(m_PocketSel) <= 0) m_PocketSel = null;
            foreach (var (kind, label) in kinds)
            {
                UiKit.Shadowed(new Rect(x0, y, 300, 18), label, UiKit.Text(12, TextAnchor.MiddleLeft, bold: true, color: UiKit.Gold));
                y += 20;
                var ids = new List<string>();
                foreach (var i in data.ItemOrder) if (data.IsKind(i, kind) && v.Get(i) > 0) ids.Add(i);
                if (ids.Count == 0)
                {
                    UiKit.Shadowed(new Rect(x0, y, 300, 20), "(none)", UiKit.Text(12, TextAnchor.MiddleLeft, color: UiKit.Dim));
                    y += 28;
                    continue;
                }
                for (var n = 0; n < ids.Count; n++)
                {
                    // Seven columns on a 64 px pitch.
                    var sr = new Rect(x0 + (n % cols) * 64, y + (n / cols) * 64, 58, 58);
                    UiKit.Slot(sr, ids[n], v.Get(ids[n]), ids[n] == m_PocketSel);
                    if (GUI.Button(sr, GUIContent.none, GUIStyle.none)) m_PocketSel = ids[n];
                }
                // Advances by whole rows. Nine items use ((9-1)/7+1)×64 + 6 = 134 px.
                y += ((ids.Count - 1) / cols + 1) * 64 + 6;
            }

            // The detail pane starts 492 px in, to the right of the seven-column grid.
            var dr = new Rect(r.x + 492, r.y + 48, r.width - 510, r.height - 66);
            GUI.DrawTexture(dr, UiKit.White, ScaleMode.StretchToFill, true, 0, new Color(0, 0, 0, 0.22f), 0, 8);
            if (m_PocketSel == null)
            {
                UiKit.Shadowed(new Rect(dr.x + 14, dr.y + 14, dr.width - 28, 60), "Click something to see what it's for\nand what you can do with it.",
                    new GUIStyle(UiKit.Text(13, TextAnchor.UpperLeft, color: UiKit.Dim)) { wordWrap = true });
                return;
            }

            var id = m_PocketSel;
            // The item's icon, when it has one.
            var pic = ItemArt.Icon(id);
            if (pic != null) GUI.DrawTexture(new Rect(dr.x + 10, dr.y + 6, 96, 96), pic, ScaleMode.ScaleToFit);
            UiKit.Shadowed(new Rect(dr.x + 112, dr.y + 22, dr.width - 120, 26), id, UiKit.Text(20, TextAnchor.MiddleLeft, bold: true));
            UiKit.Shadowed(new Rect(dr.x + 112, dr.y + 50, dr.width - 120, 20), $"You have {v.Get(id)}", UiKit.Text(13, TextAnchor.MiddleLeft, color: UiKit.Dim));
            var box = new GUIStyle(UiKit.Text(13, TextAnchor.UpperLeft)) { wordWrap = true };
            var about = About(eco, id);
            // Measuring the wrapped text lets the buttons start just below it.
            var used = box.CalcHeight(new GUIContent(about), dr.width - 28);
            GUI.Label(new Rect(dr.x + 14, dr.y + 108, dr.width - 28, used), about, box);
            var ay = dr.y + 116 + used;

            // One full-width button under the last, pressed only when enabled.
            bool Act(string label, bool on = true)
            {
                // Each call draws one button and moves ay down by 32. A disabled button never
                // reports a press.
                GUI.enabled = on;
                var pressed = GUI.Button(new Rect(dr.x + 14, ay, dr.width - 28, 28), label);
                GUI.enabled = true;
                ay += 32;
                return pressed && on;
            }

            // Hands: what you can do with this on its own.
            if (id == data.MealItem)
            {
                var left = data.MealsPerDay - v.MealsToday;
                // Enabled only with meals left today and the current buff expired.
                if (Act(left > 0 ? "Eat one (F)" : "No more meals today", left > 0 && eco.Now >= v.BuffUntil))
                    eco.EatRpc();
            }
            if (SlotItems(v).Contains(id))
            {
                // Taking an item in hand closes the pockets so the player is back in control.
                if (Act(m_Held == id ? "In your hand" : "Take it in hand", m_Held != id))
                { m_Held = id; Close(); return; }
            }

            // Who's near enough to hand this to.
            ay += 4;
            // Lists other players within GiveReach who have a non-away settler view.
            var near = new List<SettlerView>();
            foreach (var other in PlayerMotor.All)
            {
                if (other == PlayerMotor.Local) continue;
                if (Vector3.Distance(other.transform.position, PlayerMotor.Local.transform.position) > Economy.GiveReach) continue;
                if (eco.Settlers.TryGetValue(other.OwnerClientId, out var s) && !s.Away) near.Add(s);
            }
            if (near.Count == 0)
            {
                UiKit.Shadowed(new Rect(dr.x + 14, ay, dr.width - 28, 20), "Stand near someone to give it to them.", UiKit.Text(12, TextAnchor.MiddleLeft, color: UiKit.Dim));
                return;
            }
            foreach (var s in near)
            {
                // Stops listing people once the pane runs out of room.
                if (ay > dr.yMax - 30) break;
                var half = (dr.width - 34) / 2;
                if (GUI.Button(new Rect(dr.x + 14, ay, half, 26), $"Give 1 to {s.Name}")) eco.GiveRpc(s.ClientId, id, 1);
                if (GUI.Button(new Rect(dr.x + 20 + half, ay, half, 26), $"Give all ({v.Get(id)})")) eco.GiveRpc(s.ClientId, id, v.Get(id));
                ay += 30;
            }
        }

        // Built from the data, so a new recipe describes itself.
        private static string About(Economy eco, string id)
        {
            // A description built from the shared data. The "Goes into" text lists every recipe
            // that uses the item.
            var data = Economy.Data;
            var makes = new List<string>();
            foreach (var r in data.Recipes.Values)
                foreach (var cost in r.Inputs)
                    if (cost.Item == id) makes.Add(r.Out);
            var goesInto = makes.Count > 0 ? " Goes into " + string.Join(", ", makes) + "." : "";

            // Checks run in order: raw, refined, part, then tools. Any other item gets "A tool.".
            if (data.IsKind(id, ItemKind.Raw))
                return data.RefineByInput.TryGetValue(id, out var r)
                    ? "Raw. The " + r.Trade + " turns it into " + r.Out + " at their bench."
                    : "Raw.";
            if (data.IsKind(id, ItemKind.Refined))
            {
                var made = data.RefineByOutput.TryGetValue(id, out var ro) ? " Made by the " + ro.Trade + " from " + ro.In + "." : "";
                var meal = id == data.MealItem ? $" Eat one to work faster for a while ({data.MealsPerDay} a day)." : "";
                return "Refined." + made + goesInto + meal;
            }
            if (data.IsKind(id, ItemKind.Part))
            {
                var made = data.Recipes.TryGetValue(id, out var rp) ? " Made by the " + rp.Trade + "." : "";
                // How many more of this part the dock needs; zero or less reads as complete.
                var left = eco.DockRemaining(id);
                return "A part for the dock." + made +
                       (left > 0 ? $" The dock still needs {left}: take it to the build site." : " The dock has all it needs of these.") + goesInto;
            }
            // Names the trade whose Tool is this item, but only for a trade that has a refine.
            foreach (var t in data.Trades.Values)
                if (t.Tool == id && t.Refine != null)
                    return "The " + t.Id + "'s tool. Carry it to gather " + t.Refine.In + " at full speed instead of slowly by hand. " +
                        "The " + t.Id + " makes spares at their bench.";
            return "A tool.";
        }

        // The peddler's wagon: a swap, not a shop. You choose what leaves your
        // hands and what comes off the wagon.
        private void PeddlerPanel(Economy eco, SettlerView v)
        {
            var data = Economy.Data;
            // Give and take counts come from the peddler event, defaulting to 3 and 2 when none is
            // defined.
            var e = data.Events.Find(x => x.Effect == EventEffects.Peddler);
            var give = e?.Give ?? 3;
            var take = e?.Take ?? 2;
            // Serialises picks as "Item:count" joined by commas, skipping zeros, so {A:2, B:0}
            // becomes "A:2".
            string Fmt(Dictionary<string, int> d)
            {
                var parts = new List<string>();
                foreach (var kv in d) if (kv.Value > 0) parts.Add($"{kv.Key}:{kv.Value}");
                return string.Join(",", parts);
            }

            var closeMe = Begin("The peddler's cart", 620, 460);
            // The panel only trades while the peddler event is active.
            if (eco.EventEffect != EventEffects.Peddler) { GUILayout.Label("The peddler has moved on."); End(closeMe); return; }
            if (v.PeddlerUsed) { GUILayout.Label("\"Pleasure doing business! One swap a day, friend.\""); End(closeMe); return; }
            GUILayout.Label($"\"Give me any {give} raw or refined goods, and pick {take} refined goods from my cart.\"");

            // Totals of both pick lists, used to cap the + buttons and to enable Swap.
            var given = 0; var taken = 0;
            foreach (var kv in m_PedGive) given += kv.Value;
            foreach (var kv in m_PedTake) taken += kv.Value;

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(280));
            GUILayout.Label($"You give ({given}/{give})");
            // Only items that count toward carry can be given.
            foreach (var i in Carried(v, false))
            {
                var want = m_PedGive.TryGetValue(i, out var g) ? g : 0;
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{i}  (have {v.Get(i)})", GUILayout.Width(150));
                if (GUILayout.Button("−", GUILayout.Width(28)) && want > 0) m_PedGive[i] = want - 1;
                GUILayout.Label(want.ToString(), GUILayout.Width(22));
                // + is capped both by what is held of that item and by the total give count.
                if (GUILayout.Button("+", GUILayout.Width(28)) && want < v.Get(i) && given < give) m_PedGive[i] = want + 1;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            GUILayout.Label($"You take ({taken}/{take})");
            foreach (var i in data.ItemOrder)
            {
                if (!data.IsKind(i, ItemKind.Refined)) continue;
                var want = m_PedTake.TryGetValue(i, out var q) ? q : 0;
                GUILayout.BeginHorizontal();
                GUILayout.Label(i, GUILayout.Width(90));
                if (GUILayout.Button("−", GUILayout.Width(28)) && want > 0) m_PedTake[i] = want - 1;
                GUILayout.Label(want.ToString(), GUILayout.Width(22));
                // Take picks are capped only by the total take count.
                if (GUILayout.Button("+", GUILayout.Width(28)) && taken < take) m_PedTake[i] = want + 1;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
            // Swap is enabled only when both totals match exactly.
            GUI.enabled = given == give && taken == take;
            if (GUILayout.Button(GUI.enabled ? "Swap!" : $"Pick {give} to give and {take} to take", GUILayout.Height(34)))
            {
                // The swap request is sent with the peddler's id, and local picks are cleared
                // right after.
                eco.PeddlerRpc(m_PanelAt.Id, Fmt(m_PedGive), Fmt(m_PedTake));
                m_PedGive.Clear(); m_PedTake.Clear();
            }
            GUI.enabled = true;
            End(closeMe);
        }

        // ---------------------------------------------------------------
        // Panels.

        private void Progress(Economy eco, SettlerView v)
        {
            // The span has a floor of 0.01 so a zero-length job cannot divide by zero. A job from
            // 10 s to 14 s viewed at 11 s fills 0.25 of the bar.
            var span = Mathf.Max(0.01f, (float)(v.JobEnd - v.JobStart));
            var elapsed = Mathf.Clamp01((float)((eco.Now - v.JobStart) / span));
            const float w = 420;
            var x = Screen.width / 2 - w / 2;
            var y = Screen.height - 160;
            // Refine jobs name their output; other jobs name their target.
            var what = v.JobKind == "SearchCat" ? "Searching for the cat" :
                Verb(v.JobKind) + " " + (v.JobKind == "Refine" ? Economy.Data.RefineByInput[v.JobTarget].Out : v.JobTarget) +
                (v.JobOffTrade ? " <color=#ffb070>(not your trade)</color>" : "");

            UiKit.Shadowed(new Rect(x, y, w, 20), what, UiKit.Text(14, TextAnchor.MiddleLeft, bold: true));
            // Shares the label's rect but is right-aligned. Remaining time has one decimal and
            // never shows below zero.
            UiKit.Shadowed(new Rect(x, y, w, 20), $"{Mathf.Max(0f, (float)(v.JobEnd - eco.Now)):0.0} s  ·  let go of E to stop", UiKit.Text(12, TextAnchor.MiddleRight, color: UiKit.Dim));
            // The trade's own colour, so one is recognisably the smith's work.
            var tint = Shell.TradeColors[Mathf.Max(0, Economy.Data.TradeOrder.IndexOf(v.Trade)) % Shell.TradeColors.Length];
            UiKit.Bar(new Rect(x, y + 23, w, 9), elapsed, tint);
        }

        private void Prompt(SettlerView v)
        {
            // Builds the aimed thing's title and stock line, then one line per option with the
            // current choice marked and anything lacking appended.
            var opts = Economy.OptionsFor(m_Look);
            var b = new StringBuilder();
            b.Append(m_Look.Title);
            // Limited things show their remaining stock, or that they are bare.
            if (!m_Look.Unlimited) b.Append(m_Look.Empty ? "  · bare, grows back soon" : $"  · {m_Look.Left} left");
            b.Append('\n');

            for (var i = 0; i < opts.Count; i++)
            {
                var need = Missing(v, opts[i]);
                var mark = i == m_Option;
                // Markers and dimming appear only when there is more than one option to choose
                // from.
                if (opts.Count > 1) b.Append(mark ? "<color=#f0c060>▶ " : "<color=#ffffffaa>   ");
                b.Append(Describe(v, opts[i], m_Look));
                if (need.Length > 0) b.Append("   — need ").Append(need);
                if (opts.Count > 1) b.Append("</color>");
                b.Append('\n');
            }
            // Open options carry their own "Press E" wording from Describe, so no hold hint is
            // added.
            if (opts[0].Kind != OptionKind.Open) b.Append(opts.Count > 1 ? "Wheel: choose  ·  hold E: work" : "Hold E");

            // TrimEnd drops the final newline so Hint does not size an empty last line.
            Hint(b.ToString().TrimEnd());
        }

        // One panel layout for all of them, rounded to whole pixels.
        private Rect PanelRect(float w = 600, float h = 480) =>
            new Rect(Mathf.Round(Screen.width / 2f - w / 2), Mathf.Round(Screen.height / 2f - h / 2), Mathf.Round(w), Mathf.Round(h));

        /// <summary>
        /// Opens the panel area, title row and scroll view, and returns whether Close was clicked.
        /// Each call must be matched by End on every path so the GUILayout groups stay balanced.
        /// </summary>
        private bool Begin(string title, float w = 600, float h = 480)
        {
            GUILayout.BeginArea(PanelRect(w, h), GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"<b>{title}</b>", new GUIStyle(GUI.skin.label) { richText = true, fontSize = 16 });
            GUILayout.FlexibleSpace();
            var close = GUILayout.Button("Close (E)", GUILayout.Width(90));
            GUILayout.EndHorizontal();
            m_Scroll = GUILayout.BeginScrollView(m_Scroll);
            return close;
        }

        /// <summary>
        /// Closes the scroll view and area before acting on a close click, so the layout is
        /// finished first.
        /// </summary>
        private void End(bool close)
        {
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            if (close) Close();
        }

        /// <summary>
        /// Lists held items in ItemOrder order. When partsToo is false, only items that count
        /// toward carry are listed.
        /// </summary>
        private static IEnumerable<string> Carried(SettlerView v, bool partsToo)
        {
            var data = Economy.Data;
            foreach (var i in data.ItemOrder)
                if (v.Get(i) > 0 && (partsToo || data.CountsTowardCarry(i))) yield return i;
        }

        // --------------------------------------------------------------
        private void WarehousePanel(Economy eco, SettlerView v)
        {
            // The left column moves items from pockets into the chest and the right column takes
            // them out, each through ChestRpc with the chest's id.
            var close = Begin("Warehouse · the shared chest");
            var id = m_PanelAt.Id;

            GUILayout.BeginHorizontal();
            // The flag picks the kind: false for raw, true for refined.
            if (GUILayout.Button("Drop off all raw")) eco.DropAllRpc(id, false);
            if (GUILayout.Button("Drop off all refined")) eco.DropAllRpc(id, true);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(280));
            GUILayout.Label("Your pockets");
            foreach (var item in Carried(v, true))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{v.Get(item)} {item}", GUILayout.Width(130));
                if (GUILayout.Button("Put 1")) eco.ChestRpc(id, item, 1, true);
                if (GUILayout.Button("Put all")) eco.ChestRpc(id, item, v.Get(item), true);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            GUILayout.Label("In the chest");
            // "(empty)" shows only when the chest has no entries; entries at zero are skipped
            // without it.
            if (eco.Warehouse.Count == 0) GUILayout.Label("(empty)");
            foreach (var item in Economy.Data.ItemOrder)
            {
                if (!eco.Warehouse.TryGetValue(item, out var n) || n <= 0) continue;
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{n} {item}", GUILayout.Width(130));
                if (GUILayout.Button("Take 1")) eco.ChestRpc(id, item, 1, false);
                if (GUILayout.Button("Take all")) eco.ChestRpc(id, item, n, false);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            End(close);
        }

        private void RequestPanel(Economy eco, SettlerView v)
        {
            var data = Economy.Data;
            // Open requests come first, then posting a request, then spending favour.
            var close = Begin($"Request board · you have {v.Favour} ★ favour");
            var id = m_PanelAt.Id;

            GUILayout.Label("Open requests (fill one from your pockets to earn favour):");
            if (eco.Requests.Count == 0) GUILayout.Label("   (none yet)");
            foreach (var req in eco.Requests)
            {
                // Your own requests can be taken down; anyone else's can be filled.
                var mine = req.Poster == v.ClientId;
                var who = mine ? "You" : eco.Settlers.TryGetValue(req.Poster, out var s) ? s.Name : "#" + req.Poster;
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{who} need{(mine ? "" : "s")} {req.Count} {req.Item}", GUILayout.Width(330));
                if (mine)
                {
                    if (GUILayout.Button("Take down")) eco.CancelRequestRpc(id, req.Id);
                }
                else
                {
                    // Fill is enabled only when the player holds the full requested count.
                    GUI.enabled = v.Get(req.Item) >= req.Count;
                    if (GUILayout.Button(GUI.enabled ? $"Give {req.Count} {req.Item}" : $"(you have {v.Get(req.Item)})"))
                        eco.FillRequestRpc(id, req.Id);
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(10);
            GUILayout.Label("Post a request:");
            var carriedIds = new List<string>();
            foreach (var i in data.ItemOrder)
                if (data.CountsTowardCarry(i)) carriedIds.Add(i);
            // Keeps the selection valid if the number of carry-counted items has changed.
            m_PostItem = Mathf.Clamp(m_PostItem, 0, carriedIds.Count - 1);
            m_PostItem = GUILayout.SelectionGrid(m_PostItem, carriedIds.ToArray(), 4);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("−", GUILayout.Width(30))) m_PostCount = Mathf.Max(1, m_PostCount - 1);
            GUILayout.Label($"{m_PostCount}", GUILayout.Width(30));
            // Counts stay between 1 and RequestMaxCount.
            if (GUILayout.Button("+", GUILayout.Width(30))) m_PostCount = Mathf.Min(data.RequestMaxCount, m_PostCount + 1);
            if (GUILayout.Button($"Post: {m_PostCount} {carriedIds[m_PostItem]}, please"))
                eco.PostRequestRpc(id, carriedIds[m_PostItem], m_PostCount);
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
            GUILayout.Label($"Spend {data.FavourSpendCost} ★: the village gives you {data.FavourSpendRawCount} raw of one kind.");
            GUILayout.BeginHorizontal();
            // One button per raw item, all enabled only when favour covers the cost.
            GUI.enabled = v.Favour >= data.FavourSpendCost;
            foreach (var item in data.ItemOrder)
                if (data.IsKind(item, ItemKind.Raw) && GUILayout.Button(item)) eco.FavourRpc(id, item);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            End(close);
        }

        private void OrderPanel(Economy eco, SettlerView v)
        {
            // An order is done when every need is delivered. Its deliver button is enabled only
            // while the player carries some item the order still needs.
            var close = Begin($"Villager orders · {eco.OrdersCompleted} done so far");
            GUILayout.Label("Help the villagers: deliver what an order needs, get the reward. New orders come at dawn.");
            if (eco.Orders.Count == 0) GUILayout.Label("   (no orders right now)");
            foreach (var o in eco.Orders)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                var done = true;
                var parts = new List<string>();
                foreach (var need in o.Needs)
                {
                    parts.Add($"{need.Delivered}/{need.Need} {need.Item}");
                    if (need.Delivered < need.Need) done = false;
                }
                GUILayout.Label($"{o.Name}{(done ? "  ✓ done" : "")}\nNeeds: {string.Join(", ", parts)}\nReward: {o.Reward}");
                if (!done)
                {
                    var anyCarried = false;
                    foreach (var need in o.Needs)
                        if (need.Delivered < need.Need && v.Get(need.Item) > 0) anyCarried = true;
                    GUI.enabled = anyCarried;
                    if (GUILayout.Button(anyCarried ? "Deliver what I have" : "(you have none of it)"))
                        eco.OrderRpc(m_PanelAt.Id, o.Id);
                    GUI.enabled = true;
                }
                GUILayout.EndVertical();
            }
            End(close);
        }

        private void DockPanel(Economy eco, SettlerView v)
        {
            // The button counts each carried part only up to what the dock still needs, then lists
            // every stage's progress.
            var close = Begin(eco.ProjectComplete ? "The Landing Dock · FINISHED!" : "The Landing Dock");
            // Carrying 5 of a part the dock needs 3 of adds 3 to the total.
            var total = 0;
            foreach (var i in Carried(v, true))
                if (Economy.Data.IsKind(i, ItemKind.Part)) total += Mathf.Min(v.Get(i), eco.DockRemaining(i));
            GUI.enabled = total > 0;
            if (GUILayout.Button(total > 0 ? $"Deliver {total} part{(total == 1 ? "" : "s")} from your pockets" : "(you carry no parts the dock needs)", GUILayout.Height(32)))
                eco.DeliverRpc(m_PanelAt.Id);
            GUI.enabled = true;

            for (var i = 0; i < eco.Stages.Count; i++)
            {
                var st = eco.Stages[i];
                var parts = new List<string>();
                // Delivered counts are capped at the need, so the display never reads past full.
                foreach (var p in st.Parts) parts.Add($"{Mathf.Min(p.Delivered, p.Need)}/{p.Need} {p.Item}");
                GUILayout.Label($"{i + 1}. {st.Name}{(st.Complete ? "  ✓" : "")}\n     {string.Join(" · ", parts)}");
            }
            if (eco.LargeGroup) GUILayout.Label("(big group: the dock is twice the size)");
            End(close);
        }

        private void GivePanel(Economy eco, SettlerView v)
        {
            // Falls back to "#" and the client id when the settler view is unknown.
            var name = eco.Settlers.TryGetValue(m_PanelSettler, out var s) ? s.Name : "#" + m_PanelSettler;
            var close = Begin("Give to " + name, 520, 420);
            foreach (var item in Carried(v, true))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{v.Get(item)} {item}", GUILayout.Width(160));
                if (GUILayout.Button("Give 1")) eco.GiveRpc(m_PanelSettler, item, 1);
                if (GUILayout.Button("Give all")) eco.GiveRpc(m_PanelSettler, item, v.Get(item));
                GUILayout.EndHorizontal();
            }
            End(close);
        }
    }
}
