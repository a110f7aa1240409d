/*
 * Drives start-up and the session's life from launch to quit. Start reads the command-line
 * switches and either stops at a menu screenshot or starts a dedicated server, host or client at
 * once; otherwise the IMGUI title menu calls the same StartHost and StartClient paths. Each start
 * ends in Began, which stamps m_StartedAt. Until that stamp is set, Update only handles menu input
 * and the cursor. After it, each frame Update measures the session, sends the join request and
 * trade pick, places demo settlers and checks bot completion, then takes a scheduled screenshot
 * and, at the -autotest time, saves, writes a JSON report and quits. LeaveToMenu resets the
 * per-session fields so the next start begins clean.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Cyteren.Core;
using Unity.Multiplayer.Tools.NetworkSimulator.Runtime;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyteren
{
    // Host-or-join UI and experiment hooks, run from the boot menu or the command line.
    public class Boot : MonoBehaviour
    {
        /// <summary>
        /// Time of day handed to DayNight.MenuTime while the title menu shows; MenuStart skips it
        /// for -overview shots, so those keep their own lighting.
        /// </summary>
        public const float TitleTime = 0.8f;
        // Loading shows for at least this long, so a quick local start never just blinks past.
        private const float LoadingMin = 1.2f;
        /// <summary>
        /// Seconds over which the loading overlay fades out once the world is ready. Loading also
        /// passes it to Logo as the rock factor, so the crest sways at 0.6 of its full swing there.
        /// </summary>
        private const float LoadingFade = 0.6f;

        // The town the team plays in.
        const string PlaytestAddress = "203.0.113.10";
        /// <summary>
        /// Used with PlaytestAddress by the main menu's playtest button, which copies both into the
        /// join fields and calls StartClient, so the playtest join goes through the ordinary client
        /// path and its timeout.
        /// </summary>
        const string PlaytestPort = "7790";
        /// <summary>
        /// Which title page Title draws. MenuStart picks the first one from -menuDemo, and Esc on
        /// any page other than Main goes back to Main.
        /// </summary>
        enum Page { Main, Join, Settings, NewTown }

        /// <summary>
        /// Set in Awake. The static Paused and MenuCamera read it and report false while it is
        /// still null.
        /// </summary>
        public static Boot Instance { get; private set; }
        /// <summary>
        /// Instantiated and network-spawned by StartHost and StartServerOnly. When it is
        /// unassigned, both log an error and still call Began, so the session runs without an
        /// economy.
        /// </summary>
        public GameObject EconomyPrefab;

        /// <summary>
        /// Set in Start from -bot, -crafter or -team. It turns off all GUI, the join watchdog and
        /// cursor locking, and it lets AutoPickTrade choose a trade.
        /// </summary>
        public bool BotMode { get; private set; }

        /// <summary>
        /// The title page currently shown; LeaveToMenu puts it back to Main.
        /// </summary>
        private Page m_Page = Page.Main;

        // When every part, or the dock, was done; -1 until then.
        private float m_AllDoneAt = -1f;

        /// <summary>
        /// m_PanelOpenPrev holds last frame's Interactor.PanelOpen, so the Esc that closes a panel
        /// does not also open the pause menu. m_PauseSettings swaps the pause card for the settings
        /// page.
        /// </summary>
        private bool m_Paused, m_PauseSettings, m_PanelOpenPrev;
        private string m_MenuDemo;       // screenshot-only doubles of the real flows
        private string m_FakeSave;       // stands in for the save line in menu screenshots
        /// <summary>
        /// m_ReadyAt is when the world first became playable this session, or -1; it drives the
        /// loading fade, the pause demo and the rejoin test. m_RejoinAt stamps when the rejoin test
        /// left the game.
        /// </summary>
        private float m_ReadyAt = -1f, m_RejoinAt;
        /// <summary>
        /// Rejoin test step: -1 off, 0 waiting to leave, 1 waiting for shutdown to finish, 2
        /// waiting to be back in, 3 finished.
        /// </summary>
        private int m_RejoinPhase = -1;
        /// <summary>
        /// Whether world TextMesh labels are rendered now. It starts true, so the first MenuUpdate
        /// on the title sees a change and hides them.
        /// </summary>
        private bool m_LabelsShown = true;
        /// <summary>
        /// Horizontal centre for the logo and cards. Title moves it left on wide screens, and
        /// Loading and Pause reset it to mid-screen before drawing.
        /// </summary>
        private float m_Cx;

        /// <summary>
        /// Added in Start for -team runs; WriteReport appends its report JSON.
        /// </summary>
        private TeamBot m_Team;
        /// <summary>
        /// Set once CheckDockDone has seen the finished dock, so the finish time is recorded and
        /// the quit pulled in only once; the report uses it to tell a dock time from a crafter
        /// time.
        /// </summary>
        private bool m_DockReported;
        /// <summary>
        /// Extra distance from -demoBack that PlaceDemo steps away from its target; 0 leaves the
        /// stand point as it is.
        /// </summary>
        private float m_DemoBack;
        /// <summary>
        /// Raw -demoSpot text, parsed by PlaceDemo for the spot demo.
        /// </summary>
        private string m_DemoSpot;
        /// <summary>
        /// Set once the demo settler has been placed, so PlaceDemo teleports only once per session;
        /// LeaveToMenu clears it.
        /// </summary>
        private bool m_DemoPlaced;
        /// <summary>
        /// NaN means no -demoPitch was given, so PlaceDemo keeps its own per-demo pitch.
        /// </summary>
        private float m_DemoPitch = float.NaN;
        /// <summary>
        /// Yaw the demo settler faces. It stays NaN until PlaceDemo sets it, and from then on every
        /// frame re-applies it so the view stays fixed.
        /// </summary>
        private float m_DemoYaw = float.NaN;
        /// <summary>
        /// Trade name from -trade, or Woodworker for UI demos. AutoPickTrade falls back to the
        /// client id when this is null or not in the trade order.
        /// </summary>
        private string m_BotTrade;
        /// <summary>
        /// Set once a trade has been chosen or a rejoin has kept the old one; LeaveToMenu clears it
        /// for the next session.
        /// </summary>
        private bool m_TradePicked;
        /// <summary>
        /// Whether JoinRpc has gone out this session; LeaveToMenu clears it, so the next start asks
        /// again.
        /// </summary>
        private bool m_JoinSent;
        /// <summary>
        /// Report path from -out. When it is null, the report goes to report.json in the persistent
        /// data folder.
        /// </summary>
        private string m_Out;
        /// <summary>
        /// Screenshot path from -shot. Update clears it after the one capture.
        /// </summary>
        private string m_Shot;
        /// <summary>
        /// From -shotAfterDock: time the screenshot from the finished dock rather than from
        /// -shotAt.
        /// </summary>
        private bool m_ShotAfterDock;
        private bool m_IsClientRole;
        /// <summary>
        /// Whether the local client ever connected on this attempt. It chooses between the
        /// lost-connection message and the can't-reach message.
        /// </summary>
        private bool m_WasConnected;
        /// <summary>
        /// Guards the client callbacks so they are subscribed once per Boot, whatever the number of
        /// join attempts.
        /// </summary>
        private bool m_ClientHooked;
        /// <summary>
        /// Same one-time guard for the host's disconnect log.
        /// </summary>
        private bool m_HostHooked;
        /// <summary>
        /// Running round-trip total, maximum and sample count; Measure fills them only while
        /// connected as a client, and the report divides sum by count.
        /// </summary>
        private float m_RttSum;
        private float m_RttMax;
        private int m_RttN;
        /// <summary>
        /// Frames counted since the session started, for the report's fps and frames.
        /// </summary>
        private int m_Frames;
        /// <summary>
        /// Largest player count seen during the run.
        /// </summary>
        private int m_MaxPlayers;

        /// <summary>
        /// Number of players a test run waits for, from -expect. Measure stamps when that many are
        /// present, and CheckCraftersDone waits for that many settlers.
        /// </summary>
        public int Expect { get; private set; } = 1;

        /// <summary>
        /// Join fields, edited as text on the join page. -port also sets the port used by host and
        /// server starts.
        /// </summary>
        private string m_Address = "127.0.0.1";
        private string m_Port = "7777";
        /// <summary>
        /// Simulated round trip in milliseconds, kept as text. StartClient parses it and simulates
        /// nothing unless it is a positive integer.
        /// </summary>
        private string m_Lag = "0";
        /// <summary>
        /// Message shown above the main menu buttons; an empty string hides the card.
        /// </summary>
        private string m_Status = "";
        /// <summary>
        /// When the finished dock was first seen, for -shotAfterDock; -1 until then.
        /// </summary>
        private float m_DockSeenAt = -1f;
        /// <summary>
        /// Seconds after the start at which the run saves, reports and quits. Zero or below means
        /// off, and the bot checks may pull it earlier.
        /// </summary>
        private float m_AutoTest = -1f;
        /// <summary>
        /// Seconds after the start for the -shot capture, unless the shot waits for the dock.
        /// </summary>
        private float m_ShotAt = 5f;
        /// <summary>
        /// -1 while on the menu. Began sets it and LeaveToMenu clears it, and Update does no
        /// session work while it is negative.
        /// </summary>
        private float m_StartedAt = -1f;
        /// <summary>
        /// When the player count first reached Expect; the report gives it as seconds after the
        /// start.
        /// </summary>
        private float m_AllHereAt = -1f;
        /// <summary>
        /// When the pending join began, or -1 when none is pending. OnGUI shows loading instead of
        /// the title while it is set, and CheckJoin times out against it.
        /// </summary>
        private float m_JoinStartedAt = -1f;

        /// <summary>
        /// The loading screen cycles through these, moving to the next one every six seconds of
        /// unscaled time.
        /// </summary>
        private static string[] Tips =
        {
            "Hold E to work. Your own trade's work is quick; anyone else's is slow.",
            "A Tool from the Smith makes gathering quicker for whoever uses it.",
            "A Meal from the Cook gives you a boost for a while. Press F to eat.",
            "Need something you can't make? Post a request on the board in the square.",
            "Cyteren never stops walking. The whole town rides on her shell.",
            "The landing dock needs every trade. Bring parts to the build site.",
            "Press Tab to see everything you carry, and to give things away.",
            "The town saves itself every dawn, and when the host leaves.",
        };

        /// <summary>
        /// Sets the title up from the -menuDemo value. It loads settings, picks the starting page,
        /// sets m_FakeSave for any demo so Saved never reads the real file, and arms the rejoin
        /// test when -rejoinTest is present. Start calls it on every launch, with null when there
        /// is no demo.
        /// </summary>
        private void MenuStart(string demo)
        {
            m_MenuDemo = demo;
            LoadSettings();
            if (!OverviewShot)
            {
                DayNight.MenuTime = TitleTime;
            }
            // Unknown names, including pause and loading, fall through to Main.
            m_Page = demo switch
            {
                "join" => Page.Join,
                "settings" => Page.Settings,
                "newtown" => Page.NewTown,
                _ => Page.Main,
            };
            if (demo != null)
            {
                m_FakeSave = "Day 6, 4 settlers, saved Sat 18:40";
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rejoinTest") >= 0)
            {
                // Phase 0 makes RejoinTest wait until five seconds after the game is ready.
                m_RejoinPhase = 0;
            }
        }

        /// <summary>
        /// Handles menu input each frame. Esc toggles pause in game or returns to the main page on
        /// the title, pause is forced off whenever no session is listening, and world labels are
        /// shown or hidden. joining is true while a client join is pending, which keeps inGame
        /// false, so Esc cannot pause over the loading screen.
        /// </summary>
        private void MenuUpdate(bool joining)
        {
            var nm = NetworkManager.Singleton;
            // In game means listening, not waiting on a join, and GameReady; m_ReadyAt takes the
            // first frame this holds.
            bool inGame = nm.IsListening && !joining && GameReady;
            if (inGame && m_ReadyAt < 0)
            {
                m_ReadyAt = Time.time;
            }
            if (inGame && !BotMode)
            {
                var pickingTrade = Interactor.Instance != null && Interactor.Instance.NeedsTrade(out _);
                // Esc is ignored when a panel was open last frame or is open now, or while the
                // trade picker is up, so those take the key first.
                if (Input.GetKeyDown(KeyCode.Escape) && !m_PanelOpenPrev &&
                    !Interactor.PanelOpen && !pickingTrade)
                {
                    // Esc inside the pause settings goes back to the pause card and stores the
                    // settings, rather than leaving pause.
                    if (m_PauseSettings)
                    {
                        m_PauseSettings = false;
                        SaveSettings();
                    }
                    else
                    {
                        // Unpausing relocks the cursor here. Pausing leaves the unlock to Update,
                        // which frees the cursor every paused frame.
                        m_Paused = !m_Paused;
                        if (!m_Paused)
                        {
                            Cursor.lockState = CursorLockMode.Locked;
                        }
                    }
                }
                // Demo conditions: hold the pause up once -menuDemo's settle time has passed,
                // so a screenshot of the pause menu doesn't come back showing the game.
                if (m_MenuDemo == "pause" && !m_Paused && Time.time - m_ReadyAt > 3f)
                {
                    // Renaming the demo stops it from forcing pause again after the player
                    // unpauses.
                    m_Paused = true;
                    m_MenuDemo = "paused";
                }
            }
            else if (!nm.IsListening && Input.GetKeyDown(KeyCode.Escape) && m_Page != Page.Main)
            {
                // Leaving settings by Esc saves, just as Done does.
                if (m_Page == Page.Settings)
                {
                    SaveSettings();
                }
                m_Page = Page.Main;
            }
            if (!nm.IsListening)
            {
                // With no session, both pause flags are cleared, so a later start never opens
                // paused.
                m_Paused = m_PauseSettings = false;
            }
            // Recorded after the Esc check, for next frame's comparison.
            m_PanelOpenPrev = Interactor.PanelOpen;

            // World labels stay hidden on the title and while a trade is being picked.
            bool want = (nm.IsListening && !(Interactor.Instance != null && Interactor.Instance.NeedsTrade(out _)))
                        || OverviewShot;
            // Renderers are toggled only when the wanted state changes, so the scene-wide search,
            // inactive objects included, runs only then. The objects stay active; only their
            // MeshRenderers switch.
            if (want != m_LabelsShown)
            {
                m_LabelsShown = want;
                foreach (var tm in FindObjectsByType<TextMesh>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (tm.TryGetComponent(out MeshRenderer mr))
                    {
                        mr.enabled = want;
                    }
                }
            }

            // Runs every frame; it does nothing unless -rejoinTest set phase 0.
            RejoinTest(inGame);
        }

        // Test of the flow: leave to the menu once in game, then continue the saved town.
        private void RejoinTest(bool inGame)
        {
            var nm = NetworkManager.Singleton;
            // Each phase waits on its condition, then advances. Phase 0 leaves five seconds after
            // ready. Phase 1 starts a host on the saved town two seconds after shutdown has fully
            // finished. Phase 2 logs the rebuilt state once the local settler exists. Phases 3 and
            // -1 do nothing.
            switch (m_RejoinPhase)
            {
                case 0:
                    if (inGame && Time.time - m_ReadyAt > 5f)
                    {
                        Debug.Log("[SB] Rejoin test: leaving to the menu.");
                        LeaveGame();
                        m_RejoinPhase = 1; m_RejoinAt = Time.time;
                    }
                    break;
                case 1:
                    if (!nm.IsListening && !nm.ShutdownInProgress && Time.time - m_RejoinAt > 2f)
                    {
                        Debug.Log("[SB] Rejoin test: continuing the town.");
                        // Points the load at the save path that LeaveGame wrote to when hosting.
                        Economy.LoadPath = Economy.SavePath;
                        StartHost();
                        m_RejoinPhase = 2;
                    }
                    break;
                case 2:
                    if (inGame && Economy.Instance.Me != null)
                    {
                        var e = Economy.Instance;
                        Debug.Log($"[SB] Rejoin test: back in. Day {e.Day}, {e.Settlers.Count} settler(s), " +
                                  $"me {e.Me.Trade}, rejoined {e.Rejoined}, loaded {e.LoadedFrom}.");
                        m_RejoinPhase = 3;
                    }
                    break;
            }
        }

        /// <summary>
        /// Only the server saves; a client just disconnects. The empty reason leaves no status card
        /// on the main menu.
        /// </summary>
        private void LeaveGame()
        {
            if (NetworkManager.Singleton.IsServer)
            {
                Economy.Instance?.SaveNow("leave");
            }
            LeaveToMenu("");
        }

        /// <summary>
        /// The world counts as playable once the economy object is spawned, the local player exists
        /// and the join request has been answered. Until then the loading screen stays up and pause
        /// is unavailable.
        /// </summary>
        private bool GameReady
        {
            get
            {
                var e = Economy.Instance;
                return e != null && e.IsSpawned && PlayerMotor.Local != null && e.JoinAnswered;
            }
        }

        // True while the pause menu is up.
        public static bool Paused => Instance != null && Instance.m_Paused;

        // The menu camera is used except for overview shots and bots.
        public static bool MenuCamera => Instance != null
            && !OverviewShot && !Instance.BotMode;

        // Set by -overview, for a screenshot with no title menu.
        public static bool OverviewShot;

        // Volume and mouse speed, from the player's prefs.
        public static void LoadSettings()
        {
            // Defaults: volume 0.8 and HumanInput's default sensitivity when no value has been
            // stored.
            AudioListener.volume = PlayerPrefs.GetFloat("sb.volume", 0.8f);
            HumanInput.Sensitivity = PlayerPrefs.GetFloat("sb.mouse", HumanInput.DefaultSensitivity);
        }

        /// <summary>
        /// Writes the two live values back under the keys LoadSettings reads, and flushes them with
        /// PlayerPrefs.Save.
        /// </summary>
        private static void SaveSettings()
        {
            PlayerPrefs.SetFloat("sb.volume", AudioListener.volume);
            PlayerPrefs.SetFloat("sb.mouse", HumanInput.Sensitivity);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Draws in this order: nothing for bots or -noHud, a fixed loading screen for the loading
        /// demo, the title while no session or join is pending, and otherwise the loading overlay
        /// until ready and then the pause menu. Loading never ends before LoadingMin after the
        /// start. With a start at 10 s and ready at 10.5 s, readyAt is 11.2 s, and the overlay
        /// fades between 11.2 and 11.8 s.
        /// </summary>
        private void OnGUI()
        {
            if (NoHud || BotMode)
            {
                return;
            }
            var nm = NetworkManager.Singleton;
            if (nm == null)
            {
                return;
            }
            // A lower depth draws on top of GUI from other scripts with a higher depth.
            GUI.depth = -10;   // the pause menu goes over the dock panel, the loading screen over everything
            UiKit.ApplySkin();
            if (m_MenuDemo == "loading")
            {
                Loading(1f);
                return;
            }
            // A pending join skips the title and goes on to the loading path.
            if (!nm.IsListening && m_JoinStartedAt < 0)
            {
                if (!OverviewShot)
                {
                    Title();
                }
                return;
            }
            float readyAt = m_ReadyAt < 0 ? -1f : Mathf.Max(m_ReadyAt, m_StartedAt + LoadingMin);
            if (readyAt < 0 || Time.time < readyAt)
            {
                Loading(1f);
            }
            else if (Time.time < readyAt + LoadingFade)
            {
                // Alpha falls linearly from 1 to 0 across the fade; halfway through, at 0.3 s, it
                // is 0.5.
                Loading(1f - (Time.time - readyAt) / LoadingFade);
            }
            if (m_Paused)
            {
                Pause();
            }
        }

        /// <summary>
        /// Screen size in pixels, read fresh on every use, so the layout follows window resizes.
        /// </summary>
        private static float W => Screen.width;
        private static float H => Screen.height;

        // The logo, rocking gently, centred on m_Cx; the word-mark stands in when there is no art.
        private float Logo(float y, float w, float rock = 1f)
        {
            // Returns the height it used, so callers stack the next element below it; the
            // word-mark fallback always reports 80.
            var crest = UiArt.Instance != null ? UiArt.Instance.Logo : null;
            if (crest == null)
            {
                UiKit.Shadowed(new Rect(m_Cx - W / 2, y, W, 80), "CYTEREN", UiKit.Text(64, TextAnchor.MiddleCenter, true));
                return 80;
            }
            // Height keeps the art's aspect ratio at the given width: a 400 by 200 texture drawn
            // 600 wide is 300 high.
            float h = w * crest.height / crest.width;
            float t = Time.unscaledTime;
            var save = GUI.matrix;
            // Rotation pivots on the crest's bottom centre, so it sways about its base. rock
            // scales both the sway angle and the vertical bob, and 0 holds the crest still.
            GUIUtility.RotateAroundPivot(Mathf.Sin(t * 0.55f) * 0.8f * rock, new Vector2(m_Cx, y + h));
            GUI.DrawTexture(new Rect(m_Cx - w / 2, y + Mathf.Sin(t * 1.1f) * 2.5f * rock, w, h),
                crest, ScaleMode.ScaleToFit, true);
            // Restoring the matrix keeps the rotation off every control drawn after the logo.
            GUI.matrix = save;
            return h;
        }

        /// <summary>
        /// Seconds CheckJoin waits for a connection before returning to the menu with CantReach;
        /// Loading counts down from it.
        /// </summary>
        const float JoinTimeout = 12f;

        /// <summary>
        /// Lays out the title. Screens 1180 px or wider put the column at W times 0.27 but no less
        /// than 380 px; narrower ones centre it. At 1920 wide the centre is 518.4, and at 1200 wide
        /// it is 380. The logo comes next, then the current page, the build line, and a button for
        /// the playtest notes folder when that folder exists.
        /// </summary>
        private void Title()
        {
            bool wide = W >= 1180;
            m_Cx = wide ? Mathf.Max(W * 0.27f, 380f) : W / 2f;
            GUI.DrawTexture(new Rect(0, H * 0.3f, W, H * 0.7f), UiKit.Shade);
            if (wide)
            {
                // Behind the card only: the two read as one, with the text on the dark of the left.
                var prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.55f);
                GUI.DrawTexture(new Rect(0, 0, m_Cx * 2.1f, H), UiKit.Side);
                GUI.color = prev;
            }
            // Logo width: at 1920 wide, 0.42 times W is 806.4, capped to 800.
            float w = Mathf.Min(wide ? W * 0.42f : W * 0.52f, 800f);
            float y = H * 0.06f;
            y += Logo(y, w, 1f) + H * 0.035f;
            switch (m_Page)
            {
                case Page.Main: MainMenu(y); break;
                case Page.Join: JoinPage(y); break;
                case Page.Settings: SettingsPage(y, () => { m_Page = Page.Main; }); break;
                case Page.NewTown: NewTownPage(y); break;
            }
            UiKit.Shadowed(new Rect(18, H - 34, 400, 22), "Playtest build · first shore", UiKit.Text(13, TextAnchor.MiddleLeft, false, UiKit.Dim));
            // Opens the folder with the playtest notes.
            if (System.IO.Directory.Exists(Telemetry.PlaytestsRoot)
                && UiKit.Button(new Rect(W - 250, H - 48, 232, 34), "Open playtest notes", UiKit.ButtonKind.Small, 13))
            {
                // Backslashes become forward slashes so the folder path forms a file URL.
                Application.OpenURL("file:///" + Telemetry.PlaytestsRoot.Replace("\\", "/"));
            }
        }

        private string Saved() => m_FakeSave ?? SaveSummary(Economy.SavePath);

        /// <summary>
        /// Stacks the status card, then either Continue plus New town when a save exists or a
        /// single Start button, then the two join buttons, and finally Settings and Quit side by
        /// side. The start and join buttons are passed !busy, tied to whether a network shutdown is
        /// still in progress.
        /// </summary>
        private void MainMenu(float y)
        {
            bool busy = NetworkManager.Singleton.ShutdownInProgress;
            float bx = m_Cx - 190, bw = 380;
            const float rh = 60, gap = 12;
            // Why the last attempt failed, above the buttons.
            if (m_Status.Length > 0)
            {
                var sst = UiKit.Text(15, TextAnchor.MiddleCenter, false, UiKit.Ink);
                sst.wordWrap = true;
                // Card height follows the wrapped text at the label's 440 px width, plus 34 px of
                // padding.
                float shgt = sst.CalcHeight(new GUIContent(m_Status), 440) + 34;
                var srow = new Rect(m_Cx - 250, y, 500, shgt);
                UiKit.Card(srow, 0.6f);
                GUI.Label(new Rect(srow.x + 30, srow.y + 15, 440, shgt - 30), m_Status, sst);
                y += shgt + 12;
            }
            // A saved town comes first.
            string saved = Saved();
            if (saved != null)
            {
                if (UiKit.Button(new Rect(bx, y, bw, 76), "Continue your town\n<size=14><color=#4a2e1ab0>" + saved + "</color></size>",
                    UiKit.ButtonKind.Main, 22, !busy))
                {
                    // Continue loads the save file back; New town only opens the confirmation
                    // page.
                    Economy.LoadPath = Economy.SavePath;
                    StartHost();
                }
                y += 88;
                if (UiKit.Button(new Rect(bx, y, bw, rh), "New town", UiKit.ButtonKind.Main, 20, !busy))
                {
                    m_Page = Page.NewTown;
                }
                y += rh + gap;
            }
            else
            {
                if (UiKit.Button(new Rect(bx, y, bw, 68), "Start a town", UiKit.ButtonKind.Main, 22, !busy))
                {
                    // A null load path starts a fresh town.
                    Economy.LoadPath = null;
                    StartHost();
                }
                y += 68 + gap;
            }
            if (UiKit.Button(new Rect(bx, y, bw, rh), "Join a friend", UiKit.ButtonKind.Main, 20, !busy))
            {
                m_Status = "";
                m_Page = Page.Join;
            }
            y += rh + gap;
            if (UiKit.Button(new Rect(bx, y, bw, rh), "Join the playtest town", UiKit.ButtonKind.Main, 20, !busy))
            {
                m_Status = "";
                // Overwrites whatever the player typed on the join page.
                m_Address = PlaytestAddress;
                m_Port = PlaytestPort;
                StartClient();
            }
            y += rh + 18;
            // Settings and Quit share one row: (380 - 12) / 2 gives 184 px each.
            float half = (bw - gap) / 2;
            if (UiKit.Button(new Rect(bx, y, half, 52), "Settings", UiKit.ButtonKind.Quiet, 18))
            {
                m_Page = Page.Settings;
            }
            if (UiKit.Button(new Rect(bx + half + gap, y, half, 52), "Quit", UiKit.ButtonKind.Quiet, 18))
            {
                Application.Quit();
            }
        }

        // A card with the page title on it. Returns the card so the body can hang off it.
        private Rect CardWithTitle(float y, float w, float h, string title, string sub = null)
        {
            // Centred on m_Cx, so the card follows the title's left column on wide screens and the
            // middle in Pause.
            var card = new Rect(m_Cx - w / 2, y, w, h);
            UiKit.Card(card, 1f);
            GUI.Label(new Rect(card.x, card.y + 22, card.width, 34), title, UiKit.Text(28, TextAnchor.MiddleCenter, true, UiKit.Ink));
            if (sub != null)
            {
                var st = UiKit.Text(14, TextAnchor.UpperCenter, false, UiKit.InkDim);
                st.wordWrap = true;
                GUI.Label(new Rect(card.x + 40, card.y + 58, card.width - 80, 44), sub, st);
            }
            return card;
        }

        /// <summary>
        /// Bold label 44 px in from the card's left edge, 150 px wide, so the fields to its right
        /// can start at about card.x + 190.
        /// </summary>
        private static void RowLabel(Rect card, float y, string label)
        {
            GUI.Label(new Rect(card.x + 44, y, 150, 44), label, UiKit.Text(17, TextAnchor.MiddleLeft, true, UiKit.Ink));
        }

        /// <summary>
        /// Edits address, port and lag as free text. Nothing is checked until StartClient parses
        /// the port and the lag.
        /// </summary>
        private void JoinPage(float y)
        {
            var card = CardWithTitle(y, 580, 370, "Join a friend",
                "Ask the host for their address. Two copies on one PC: start a town in one, join 127.0.0.1 in the other.");
            float ry = card.y + 110, fx = card.x + 190;
            RowLabel(card, ry, "Address");
            GUI.SetNextControlName("addr");
            m_Address = UiKit.Field(new Rect(fx, ry, 340, 44), m_Address, 18);
            ry += 54;
            RowLabel(card, ry, "Port");
            m_Port = UiKit.Field(new Rect(fx, ry, 120, 44), m_Port, 18);
            ry += 54;
            RowLabel(card, ry, "Test lag");
            m_Lag = UiKit.Field(new Rect(fx, ry, 120, 44), m_Lag, 18);
            GUI.Label(new Rect(fx + 132, ry, 220, 44), "ms, to try a slow link", UiKit.Text(13, TextAnchor.MiddleLeft, false, UiKit.InkDim));
            ry += 66;
            // Return acts as the Join button. It is read from the raw key event, so it fires
            // whichever field has focus.
            bool enter = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return;
            if (UiKit.Button(new Rect(card.x + 44, ry, 300, 58), "Join", UiKit.ButtonKind.Main, 22) || enter)
            {
                StartClient();
            }
            if (UiKit.Button(new Rect(card.xMax - 44 - 170, ry + 3, 170, 52), "Back", UiKit.ButtonKind.Quiet, 18))
            {
                m_Page = Page.Main;
            }
        }

        /// <summary>
        /// Confirms replacing the saved town. Start fresh clears LoadPath before StartHost, so the
        /// new town begins empty; Keep my town goes back to the main page.
        /// </summary>
        private void NewTownPage(float y)
        {
            // Falls back to the words your town when no summary can be read.
            string saved = Saved() ?? "your town";
            var card = CardWithTitle(y, 560, 250, "Start a new town?",
                "This replaces your saved town (" + saved + "). It can't be brought back.");
            float ry = card.y + 140;
            if (UiKit.Button(new Rect(card.x + 44, ry, 240, 58), "Start fresh", UiKit.ButtonKind.Main, 20))
            {
                Economy.LoadPath = null;
                StartHost();
            }
            if (UiKit.Button(new Rect(card.xMax - 44 - 210, ry + 3, 210, 52), "Keep my town", UiKit.ButtonKind.Quiet, 18))
            {
                m_Page = Page.Main;
            }
        }

        /// <summary>
        /// Shared by the title and the pause menu; done says where the Done button leads. The
        /// sliders write straight into the live volume and sensitivity, so changes apply at once,
        /// and Done or Esc stores them.
        /// </summary>
        private void SettingsPage(float y, Action done)
        {
            var card = CardWithTitle(y, 600, 400, "Settings");
            float ry = card.y + 84;
            float vx = card.x + 230, sw = 250;
            RowLabel(card, ry, "Volume");
            // Volume runs 0 to 1 and is shown as a rounded percent.
            AudioListener.volume = UiKit.Slider(new Rect(vx, ry + 16, sw, 14), AudioListener.volume, 0f, 1f);
            GUI.Label(new Rect(vx + sw + 16, ry, 80, 44), Mathf.RoundToInt(AudioListener.volume * 100) + "%", UiKit.Text(16, TextAnchor.MiddleLeft, true, UiKit.InkDim));
            ry += 56;
            RowLabel(card, ry, "Mouse speed");
            // Sensitivity ranges from 0.5 to 6. The label beside it shows it as a multiple of the
            // default, to one decimal place.
            HumanInput.Sensitivity = UiKit.Slider(new Rect(vx, ry + 16, sw, 14), HumanInput.Sensitivity, 0.5f, 6f);
            GUI.Label(new Rect(vx + sw + 16, ry, 80, 44), "×" + (HumanInput.Sensitivity / HumanInput.DefaultSensitivity).ToString("0.0"),
                UiKit.Text(16, TextAnchor.MiddleLeft, true, UiKit.InkDim));
            ry += 56;
            RowLabel(card, ry, "Screen");
            bool windowed = Screen.fullScreenMode == FullScreenMode.Windowed;
            // Each mode button acts only when that mode is not already active. Windowed picks the
            // largest listed size no wider than 1600, or the first size when none is that narrow,
            // or 1600 by 900 when the list is empty.
            if (UiKit.Button(new Rect(vx, ry + 4, 136, 36), "Windowed", windowed ? UiKit.ButtonKind.Small : UiKit.ButtonKind.Main, 15) && !windowed)
            {
                var sizes = Sizes();
                var pick = sizes.Count > 0 ? sizes[Mathf.Max(0, sizes.FindLastIndex(v => v.x <= 1600))] : new Vector2Int(1600, 900);
                Screen.SetResolution(pick.x, pick.y, FullScreenMode.Windowed);
            }
            if (UiKit.Button(new Rect(vx + 146, ry + 4, 136, 36), "Full screen", windowed ? UiKit.ButtonKind.Main : UiKit.ButtonKind.Small, 15) && windowed)
            {
                var mode = Screen.currentResolution;
                // Full screen uses the monitor's current mode as its size.
                Screen.SetResolution(mode.width, mode.height, FullScreenMode.FullScreenWindow);
            }
            ry += 56;
            RowLabel(card, ry, "Size");
            var sz = Sizes();
            // -1 when the window size is not in the list.
            int idx = sz.FindIndex(v => v.x == Screen.width && v.y == Screen.height);
            // Back is offered unless the window is already at the first size; from an unlisted
            // size it jumps to the first.
            if (UiKit.Button(new Rect(vx, ry + 4, 44, 36), "‹", UiKit.ButtonKind.Small, 22, sz.Count > 0 && idx != 0))
            {
                var p = sz[idx < 0 ? 0 : idx - 1];
                Screen.SetResolution(p.x, p.y, Screen.fullScreenMode);
            }
            GUI.Label(new Rect(vx + 44, ry, 194, 44), Screen.width + " × " + Screen.height, UiKit.Text(17, TextAnchor.MiddleCenter, true, UiKit.Ink));
            // Forward is offered unless the window is at the last size; from an unlisted size it
            // jumps to the last.
            if (UiKit.Button(new Rect(vx + 238, ry + 4, 44, 36), "›", UiKit.ButtonKind.Small, 22, sz.Count > 0 && idx < sz.Count - 1))
            {
                var p = sz[idx < 0 ? sz.Count - 1 : idx + 1];
                Screen.SetResolution(p.x, p.y, Screen.fullScreenMode);
            }
            if (UiKit.Button(new Rect(card.x + card.width / 2 - 130, card.yMax - 92, 260, 58), "Done", UiKit.ButtonKind.Main, 22))
            {
                SaveSettings();
                done();
            }
        }

        /// <summary>
        /// Built on first use and then reused for the life of this Boot.
        /// </summary>
        List<Vector2Int> m_Sizes;
        /// <summary>
        /// Collects distinct display resolutions of at least 1024 by 600, sorted by width and then
        /// height. Entries that differ only in refresh rate collapse into one. For example, two
        /// 1920 by 1080 modes become a single entry, while 1280 by 720 and 1280 by 1024 stay
        /// separate.
        /// </summary>
        private List<Vector2Int> Sizes()
        {
            if (m_Sizes != null)
            {
                return m_Sizes;
            }
            m_Sizes = new List<Vector2Int>();
            foreach (var r in Screen.resolutions)
            {
                var v = new Vector2Int(r.width, r.height);
                if (v.x >= 1024 && v.y >= 600 && !m_Sizes.Contains(v))
                {
                    m_Sizes.Add(v);
                }
            }
            m_Sizes.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
            return m_Sizes;
        }

        /// <summary>
        /// Draws a full-screen overlay at the given alpha: a dark tint, the logo, a status line
        /// chosen by session kind, a bar with no fixed end, a countdown and Cancel for joins, and a
        /// rotating tip. GUI.color is restored at the end, so later drawing is not faded.
        /// </summary>
        private void Loading(float alpha)
        {
            m_Cx = W / 2f;
            var col = GUI.color;
            GUI.color = new Color(1, 1, 1, alpha);
            GUI.DrawTexture(new Rect(0, 0, W, H), UiKit.White, ScaleMode.StretchToFill, true, 0,
                new Color(0.13f, 0.16f, 0.1f, 0.86f), 0, 0);
            GUI.DrawTexture(new Rect(0, H * 0.4f, W, H * 0.6f), UiKit.Shade);
            float w = Mathf.Min(W * 0.4f, 660f);
            float y = H * 0.2f;
            y += Logo(y, w, LoadingFade) + H * 0.06f;
            // The loading demo always shows the join variant.
            bool joining = m_JoinStartedAt >= 0 || m_MenuDemo == "loading";
            string what = m_MenuDemo == "loading" ? "Joining 192.168.1.20:7777 …"
                : joining ? "Joining " + m_Address + ":" + m_Port + " …"
                : Economy.LoadPath != null ? "Waking the town …"
                : "Rowing out to Cyteren …";
            UiKit.Shadowed(new Rect(0, y, W, 30), what, UiKit.Text(24, TextAnchor.MiddleCenter, true));
            y += 44;
            var bar = new Rect(W / 2 - 200, y, 400, 14);
            // A segment sliding back and forth: the wait has no known length.
            float seg = 110;
            // swing runs from 0 to 1 and back. The 110 px segment's left edge slides from 0 to 290
            // px along the 400 px bar.
            float swing = Mathf.Sin(Time.unscaledTime * 1.6f) * 0.5f + 0.5f;
            UiKit.Bar(bar, 0f);
            UiKit.Sliced("fill", new Rect(bar.x + swing * (bar.width - seg), bar.y, seg, bar.height));
            y += 34;
            if (joining)
            {
                // A join begun at 10 s and now at 13.4 s gives 12 - 3.4 = 8.6, shown as 9 s. Max
                // keeps the count from going below 0 before CheckJoin gives up.
                int left = m_MenuDemo == "loading" ? 9 : Mathf.CeilToInt(JoinTimeout - (Time.time - m_JoinStartedAt));
                UiKit.Shadowed(new Rect(0, y, W, 20), "giving up in " + Mathf.Max(0, left) + " s",
                    UiKit.Text(14, TextAnchor.MiddleCenter, false, UiKit.Dim));
                y += 34;
                // The demo's Cancel is drawn but does nothing.
                if (UiKit.Button(new Rect(W / 2 - 100, y, 200, 52), "Cancel", UiKit.ButtonKind.Quiet, 18) && m_MenuDemo != "loading")
                {
                    LeaveToMenu("");
                }
            }
            // The tip index moves on every six seconds and wraps around: at 50 s it is 8 mod 8,
            // the first tip.
            int tip = (int)(Time.unscaledTime / 6f) % Tips.Length;
            UiKit.Shadowed(new Rect(W / 2 - 400, H - 84, 800, 24), "<color=#f5c466>Tip</color>   " + Tips[tip],
                UiKit.Text(16, TextAnchor.MiddleCenter, false, UiKit.Cream));
            GUI.color = col;
        }

        /// <summary>
        /// Dims the game, then shows either the shared settings page, whose Done comes back here,
        /// or the pause card. The leave and quit labels mention saving only when this machine is
        /// the server.
        /// </summary>
        private void Pause()
        {
            m_Cx = W / 2f;
            GUI.DrawTexture(new Rect(0, 0, W, H), UiKit.White, ScaleMode.StretchToFill, true, 0,
                new Color(0.06f, 0.05f, 0.04f, 0.5f), 0, 0);
            float w = Mathf.Min(W * 0.34f, 560f);
            float y = H * 0.07f;
            y += Logo(y, w, 0.5f) + H * 0.03f;
            if (m_PauseSettings)
            {
                SettingsPage(y, () => { m_PauseSettings = false; });
                return;
            }
            bool host = NetworkManager.Singleton.IsServer;
            var card = CardWithTitle(y, 460, 420, "Paused",
                "The town keeps going while you're here.");
            float bx = card.x + (card.width - 340) / 2f, bw = 340;
            float by = card.y + 108;
            if (UiKit.Button(new Rect(bx, by, bw, 58), "Back to the town", UiKit.ButtonKind.Main, 20))
            {
                m_Paused = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
            by += 68;
            if (UiKit.Button(new Rect(bx, by, bw, 58), "Settings", UiKit.ButtonKind.Main, 20))
            {
                m_PauseSettings = true;
            }
            by += 72;
            if (UiKit.Button(new Rect(bx, by, bw, 52), host ? "Save and leave to menu" : "Leave to menu", UiKit.ButtonKind.Quiet, 17))
            {
                // LeaveGame saves first when this machine is the server.
                LeaveGame();
            }
            by += 60;
            if (UiKit.Button(new Rect(bx, by, bw, 52), host ? "Save and quit" : "Quit to desktop", UiKit.ButtonKind.Quiet, 17))
            {
                Application.Quit();
            }
            UiKit.Shadowed(new Rect(0, card.yMax + 10, W, 22), "Esc: back to the town", UiKit.Text(14, TextAnchor.MiddleCenter, false, UiKit.Dim));
        }

        /// <summary>
        /// Registers the instance and keeps the game running while its window is unfocused, so two
        /// copies on one machine both keep their sessions moving.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Application.runInBackground = true;
            if (Application.isBatchMode)
            {
                // Headless runs have no display to pace them; hold them to a steady rate.
                Application.targetFrameRate = 60;
            }
        }

        /// <summary>
        /// Set from -crafter; Start adds a CrafterBot, and CheckCraftersDone only acts when this is
        /// set.
        /// </summary>
        public bool Crafter { get; private set; }
        /// <summary>
        /// Set from -climbTest and exposed for other code to read.
        /// </summary>
        public bool ClimbTest { get; private set; }
        /// <summary>
        /// Set from -team; Start adds a TeamBot, and CheckDockDone only acts when this is set.
        /// </summary>
        public bool Team { get; private set; }
        /// <summary>
        /// Name given after -uiDemo, or null. PlaceDemo and AutoPickTrade act on it.
        /// </summary>
        public string UiDemo { get; private set; }

        // One settler per player, so closing and reopening the game lands where you stopped.
        // Stored on the device rather than in the town, because it's a key, not the settler.
        public string PlayerKey { get; private set; }
        /// <summary>
        /// Returns the stored key, or makes one: the letter k plus the first 12 of the 32 hex
        /// digits of a new GUID. The new key is saved at once, so later launches reuse it.
        /// </summary>
        private static string LocalKey()
        {
            string k = PlayerPrefs.GetString("sb.playerKey", "");
            if (k.Length == 0)
            {
                k = "k" + Guid.NewGuid().ToString("N")[..12];
                PlayerPrefs.SetString("sb.playerKey", k);
                PlayerPrefs.Save();
            }
            return k;
        }
        /// <summary>
        /// Set only for -crafter runs; CheckCraftersDone and the report read it.
        /// </summary>
        CrafterBot m_Crafter;

        // Hides every menu and overlay, for clean screenshots.
        public static bool NoHud;

        // Each machine keeps its own town, under the user's data folder rather than the build folder,
        // so joining one friend never takes over another town on the same PC. -save overrides it.
        public static string DefaultSavePath =>
            System.IO.Path.Combine(Application.persistentDataPath, "town.json");

        /// <summary>
        /// Reads every switch once at launch. The local Arg returns the word after a name, or null
        /// when the name is missing or last; Has only tests whether the name appears. After
        /// MenuStart, overview and menu shots stop there. Otherwise -server, -host and -client are
        /// tried in that order, and with none of them the title menu waits for the player.
        /// </summary>
        void Start()
        {
            // Automated runs: '-bot' alone, or a crafter or team bot driving a settler.
            var args = Environment.GetCommandLineArgs();
            string Arg(string name)
            {
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i] == name)
                    {
                        return args[i + 1];
                    }
                }
                return null;
            }
            bool Has(string name) => Array.IndexOf(args, name) >= 0;

            Crafter = Has("-crafter");
            ClimbTest = Has("-climbTest");
            Team = Has("-team");
            // Crafter and team runs count as bot runs too.
            BotMode = Has("-bot") || Crafter || Team;
            // Without -trade this stays null, and AutoPickTrade picks by client id.
            m_BotTrade = Arg("-trade");

            // Bots and UI demos get no stored key, so they never take over the player's settler.
            PlayerKey = Arg("-key") ?? (BotMode || Has("-uiDemo") ? "" : LocalKey());
            // Automated runs never touch the player's town.
            Economy.SavePath = Arg("-save") ??
                               (Has("-bot") || Has("-crafter") || Has("-team") || Has("-uiDemo")
                                   ? null
                                   : DefaultSavePath);
            // -load followed by a path loads that file. A bare -load, or one followed by another
            // switch, loads the save path, or the default file when automated runs left that null.
            if (Has("-load"))
            {
                string p = Arg("-load");
                Economy.LoadPath = p != null && !p.StartsWith("-") ? p : Economy.SavePath ?? DefaultSavePath;
            }
            UiDemo = Arg("-uiDemo");
            NoHud = Has("-noHud");
            EventProp.ShowAll = Has("-showProps");
            if (Arg("-dockStages") is {} dockStages)
            {
                // Numeric switches use the invariant culture, so 0.5 parses the same under any
                // system locale. A value that does not parse throws a FormatException, which ends
                // Start before the later switches are read.
                DockView.ForceStages = int.Parse(dockStages, CultureInfo.InvariantCulture);
            }
            m_DemoSpot = Arg("-demoSpot");
            if (Arg("-demoBack") is {} db)
            {
                m_DemoBack = float.Parse(db, CultureInfo.InvariantCulture);
            }
            if (Arg("-demoPitch") is {} dp)
            {
                m_DemoPitch = float.Parse(dp, CultureInfo.InvariantCulture);
            }
            // -telemetry names the log folder; automated runs keep none unless asked.
            Telemetry.DirOverride = Arg("-telemetry");
            // Telemetry is on for normal play, and for automated runs only when -telemetry names a
            // folder.
            Telemetry.Enabled = Telemetry.DirOverride != null || (!Has("-bot") && !Has("-crafter") && !Has("-team") && !Has("-uiDemo"));
            // A UI demo plays a Woodworker unless -trade names another.
            if (UiDemo != null && m_BotTrade == null)
            {
                m_BotTrade = "Woodworker";
            }
            if (Arg("-workScale") is {} ws)
            {
                Economy.WorkScale = float.Parse(ws, CultureInfo.InvariantCulture);
            }
            if (Arg("-dockScale") is {} dsm)
            {
                Economy.DockScale = float.Parse(dsm, CultureInfo.InvariantCulture);
            }
            if (Arg("-events") is {} ev)
            {
                // A comma-separated list, kept as given with no trimming.
                Economy.ForcedEvents = ev.Split(',');
            }
            Economy.DemoPockets = Arg("-demoPockets");
            Interactor.DemoHold = Arg("-demoHold");
            Interactor.DemoPanel = Arg("-demoPanel");
            Interactor.DemoSel = Arg("-demoSel");
            if (Arg("-dayTime") is {} daytime)
            {
                DayNight.DemoTime = float.Parse(daytime, CultureInfo.InvariantCulture);
            }
            if (Arg("-dayLength") is {} dl)
            {
                Economy.DayLengthOverride = float.Parse(dl, CultureInfo.InvariantCulture);
            }
            if (Crafter)
            {
                m_Crafter = gameObject.AddComponent<CrafterBot>();
            }
            if (Team)
            {
                m_Team = gameObject.AddComponent<TeamBot>();
                // -noTools turns off the team bots' tool use.
                m_Team.Tools = !Has("-noTools");
            }
            if (Arg("-expect") is {} expect)
            {
                Expect = int.Parse(expect, CultureInfo.InvariantCulture);
            }
            if (Arg("-port") is {} port)
            {
                m_Port = port;
            }
            if (Arg("-lag") is {} lag)
            {
                m_Lag = lag;
            }
            if (Arg("-autotest") is {} at)
            {
                m_AutoTest = float.Parse(at, CultureInfo.InvariantCulture);
            }
            if (Arg("-shotAt") is {} shotAt)
            {
                m_ShotAt = float.Parse(shotAt, CultureInfo.InvariantCulture);
            }
            m_Out = Arg("-out");
            m_Shot = Arg("-shot");
            m_ShotAfterDock = Has("-shotAfterDock");
            OverviewShot = Has("-overview");
            // Runs for every launch, with null when there is no -menuDemo.
            MenuStart(Arg("-menuDemo"));
            if (OverviewShot)
            {
                m_StartedAt = Time.time;  // no session to wait for
                return;
            }
            // The pause demo needs a live game, so it goes on to start a session.
            if (m_MenuDemo != null && m_MenuDemo != "pause")
            {
                m_StartedAt = Time.time;  // a menu screenshot needs no session
                return;
            }

            if (Has("-server"))
            {
                // Marks the economy as running with no local player.
                Economy.Dedicated = true;
                // Continues this machine's own town if there is one.
                if (System.IO.File.Exists(Economy.SavePath ?? DefaultSavePath))
                {
                    // Loads the existing file only when it is there; otherwise the server starts a
                    // fresh town.
                    Economy.LoadPath = Economy.SavePath ?? DefaultSavePath;
                }
                StartServerOnly();
            }
            else if (Has("-host"))
            {
                StartHost();
            }
            else if (Arg("-client") is {} addr)
            {
                m_Address = addr;
                StartClient();
            }
        }

        /// <summary>
        /// Reads the save's world object for its day and player count, and the file's last write
        /// time. A missing file, JSON that does not parse, or a file with no world object all give
        /// null, which the menu treats as no save. Day 3 with one player reads "Day 3, 1 settler,
        /// saved" followed by the weekday and time.
        /// </summary>
        private static string SaveSummary(string path)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return null;
                }
                var w = (MiniJson.Parse(System.IO.File.ReadAllText(path)) as JsonObject)?.Obj("world");
                if (w == null) { return null; }
                int n = w.Arr("players")?.Count ?? 0;
                return $"Day {w.Int("day", 0)}, {n} settler{(n == 1 ? "" : "s")}, saved {System.IO.File.GetLastWriteTime(path):ddd HH:mm}";
            }
            catch { return null; }
        }

        /// <summary>
        /// The transport component on the network manager, configured before each start.
        /// </summary>
        private static UnityTransport Transport()
            => NetworkManager.Singleton.GetComponent<UnityTransport>();

        /// <summary>
        /// Checks the port, sets the transport to listen on every interface at that port, starts
        /// the host, spawns the economy and calls Began. A bad port only sets the menu message and
        /// starts nothing.
        /// </summary>
        private void StartHost()
        {
            // ushort.TryParse rejects anything outside 0 to 65535, so 70000 or abc stops here;
            // surrounding spaces are trimmed first.
            if (!ushort.TryParse(m_Port.Trim(), out ushort port))
            {
                m_Status = "That port isn't a number (normally 7777).";
                return;
            }
            m_Status = "";
            Transport().SetConnectionData("127.0.0.1", port, "0.0.0.0");
            // Hooked once, not per start, so each disconnect is logged once.
            if (!m_HostHooked)
            {
                m_HostHooked = true;
                NetworkManager.Singleton.OnClientDisconnectCallback +=
                    id => Debug.Log($"[SB] Client {id} disconnected: {NetworkManager.Singleton.DisconnectReason}");
            }
            // The economy is spawned after StartHost, since spawning a NetworkObject needs a
            // running server.
            NetworkManager.Singleton.StartHost();
            if (EconomyPrefab != null)
            {
                Instantiate(EconomyPrefab).GetComponent<NetworkObject>().Spawn();
            }
            else
            {
                Debug.LogError("[SB] No economy prefab: rebuild the scene.");
            }
            Began();
        }

        /// <summary>
        /// Like StartHost but with no local player, for -server. It logs each connect with the
        /// current client count, and each disconnect with its reason. A bad port or a failed start
        /// only logs an error, since there is no menu to show it on.
        /// </summary>
        private void StartServerOnly()
        {
            if (!ushort.TryParse(m_Port.Trim(), out ushort port))
            {
                Debug.LogError("[SB] -port isn't a number.");
                return;
            }
            Transport().SetConnectionData("0.0.0.0", port, "0.0.0.0");
            var nm = NetworkManager.Singleton;
            nm.OnClientConnectedCallback += id => Debug.Log($"[SB] Client {id} connected ({nm.ConnectedClientsIds.Count} here).");
            nm.OnClientDisconnectCallback += id => Debug.Log($"[SB] Client {id} disconnected: {nm.DisconnectReason}");
            if (!nm.StartServer())
            {
                Debug.LogError($"[SB] Couldn't start the server on port {port}.");
                return;
            }
            if (EconomyPrefab != null)
            {
                Instantiate(EconomyPrefab).GetComponent<NetworkObject>().Spawn();
            }
            else
            {
                Debug.LogError("[SB] No economy prefab: rebuild the scene.");
            }
            // Only a successful start reaches Began, so a failed server leaves m_StartedAt at -1.
            Debug.Log($"[SB] SERVER up on UDP {port}, saving to {Economy.SavePath}.");
            Began();
        }

        /// <summary>
        /// Points the transport at the typed address and port, hooks the disconnect handling once,
        /// and starts the client. It stamps m_JoinStartedAt for the watchdog and, when asked,
        /// schedules a simulated slow link.
        /// </summary>
        private void StartClient()
        {
            if (!ushort.TryParse(m_Port.Trim(), out ushort port))
            {
                m_Status = "That port isn't a number (normally 7777).";
                return;
            }
            // The trimmed address is written back, so the loading line and CantReach show it
            // without spaces.
            m_Address = m_Address.Trim();
            Transport().SetConnectionData(m_Address, port);
            // Marks this as a client session, so the disconnect handler below ignores drops that
            // happen while hosting or running a server.
            m_IsClientRole = true;
            m_WasConnected = false;
            m_Status = "";
            var nm = NetworkManager.Singleton;
            // Hooked once, not per attempt, so a failed join is handled only once.
            if (!m_ClientHooked && !BotMode)
            {
                m_ClientHooked = true;
                // Ignored when this machine is the server or not joining as a client. Otherwise
                // only the local id, or id 0 for the server, ends the session. Before the first
                // connect that means an unreachable host; after it, a lost connection.
                nm.OnClientDisconnectCallback += id =>
                {
                    if (nm.IsServer || !m_IsClientRole)
                    {
                        return;
                    }
                    // Only our own connection counts, not another settler's.
                    if (id != nm.LocalClientId && id != 0)
                    {
                        return;
                    }
                    LeaveToMenu(m_WasConnected ? "Lost the connection to the host." : CantReach());
                };
                // Marks the attempt as having connected, which changes the message on a later
                // drop.
                nm.OnClientConnectedCallback += id =>
                {
                    if (!nm.IsServer && id == nm.LocalClientId)
                    {
                        m_WasConnected = true;
                    }
                };
            }
            // A false return means the client could not even begin, so the role flag is dropped
            // and no watchdog is started.
            if (!nm.StartClient())
            {
                m_Status = "Couldn't start joining. Check the address.";
                m_IsClientRole = false;
                return;
            }
            m_JoinStartedAt = Time.time;
            // Lag text that is not an integer counts as 0, which simulates nothing.
            int lagMs = int.TryParse(m_Lag, NumberStyles.Integer, CultureInfo.InvariantCulture, out int l) ? l : 0;
            if (lagMs > 0)
            {
                StartCoroutine(ApplyLag(lagMs));
            }
            Began();
        }

        // A connect attempt that gives nothing back is reported on the menu.
        private string CantReach()
            => "Couldn't reach a host at " + m_Address + ":" + m_Port + ".\n"
               + "Is someone hosting? Is the address right?"
               + (m_Address == "127.0.0.1" ? "\n(127.0.0.1 only works for a second copy of the game on this PC.\nTo play, click Start a town.)" : "");

        /// <summary>
        /// Returns to the title with why as its status. It clears the join and start stamps, so
        /// OnGUI shows the title and CheckJoin stops, unlocks the cursor, and resets the
        /// per-session flags. The next start then sends a fresh join, picks a trade again and
        /// re-places any demo.
        /// </summary>
        private void LeaveToMenu(string why)
        {
            m_Status = why;
            m_JoinStartedAt = -1f;
            // Cleared before Shutdown, so the client disconnect handler returns early and does not
            // replace why with a lost-connection message.
            m_IsClientRole = false;
            m_StartedAt = -1f;
            if (NetworkManager.Singleton.IsListening)
            {
                NetworkManager.Singleton.Shutdown();
            }
            Cursor.lockState = CursorLockMode.None;
            m_JoinSent = m_TradePicked = m_DemoPlaced = false;
            m_Paused = false;
            m_Page = Page.Main;
            m_ReadyAt = -1f;
            // Per-world state: a new join must not look like a rejoin.
            Interactor.Instance?.ResetForNewGame();
        }

        /// <summary>
        /// Watches a pending client join each frame. A connection ends the wait. Otherwise the
        /// cursor stays free so Cancel can be clicked, and after JoinTimeout the attempt is dropped
        /// with the can't-reach message.
        /// </summary>
        private void CheckJoin()
        {
            var nm = NetworkManager.Singleton;
            if (m_JoinStartedAt < 0 || !m_IsClientRole)
            {
                return;
            }
            if (nm.IsConnectedClient)
            {
                m_JoinStartedAt = -1f;
                m_WasConnected = true;
                return;
            }
            if (Cursor.lockState == CursorLockMode.Locked)
            {
                Cursor.lockState = CursorLockMode.None;
            }
            if (Time.time - m_JoinStartedAt > JoinTimeout)
            {
                LeaveToMenu(CantReach());
            }
        }

        // Wait a frame, then swap in a simulated slow link.
        private System.Collections.IEnumerator ApplyLag(int ms)
        {
            // Waits one frame after StartClient before touching the simulator.
            yield return null;
            var sim = NetworkManager.Singleton.GetComponent<NetworkSimulator>();
            if (sim == null)
            {
                Debug.LogWarning("[SB] No NetworkSimulator; -lag ignored.");
                yield break;
            }
            // Half the round trip goes in as packet delay and a tenth as jitter, with no loss; 200
            // ms gives 100 and 20.
            sim.ChangeConnectionPreset(NetworkSimulatorPreset.Create("lag", "", ms / 2, ms / 10, 0, 0));
            Debug.Log($"[SB] Simulating ~{ms} ms round trip.");
        }

        /// <summary>
        /// Marks the session start for loading, timing and the report. It locks the cursor for a
        /// person at a display.
        /// </summary>
        private void Began()
        {
            m_StartedAt = Time.time;
            if (!Application.isBatchMode && !BotMode)
            {
                Cursor.lockState = CursorLockMode.Locked;
            }
        }

        /// <summary>
        /// Polls input and the join watchdog, runs the menu, then settles the cursor. Once a
        /// session has started, it measures, handles join and demos, checks bot completion, takes
        /// the screenshot and runs the timed quit, in that order.
        /// </summary>
        private void Update()
        {
            HumanInput.Current?.Poll();
            if (!BotMode)
            {
                CheckJoin();
            }
            bool joining = m_JoinStartedAt >= 0;
            MenuUpdate(joining);
            // The pause menu frees the cursor; a click in the game takes it back.
            if (m_Paused)
            {
                // Freed every paused frame, so nothing else can hold it locked under the menu.
                Cursor.lockState = CursorLockMode.None;
            }
            else if (Input.GetMouseButtonDown(0) && NetworkManager.Singleton.IsListening
                     && !BotMode && !joining && !Interactor.PanelOpen
                     && !(Interactor.Instance != null && Interactor.Instance.NeedsTrade(out _)))
            {
                // A left click in game relocks the cursor, except while joining, while a panel is
                // open, or while the trade picker is up.
                Cursor.lockState = CursorLockMode.Locked;
            }
            // The cursor shows whenever it is free.
            Cursor.visible = Cursor.lockState != CursorLockMode.Locked;

            if (m_StartedAt < 0)
            {
                return; // still on the Play menu
            }
            // Measure comes first, so the frame that quits is also counted.
            Measure();
            AutoPickTrade();
            PlaceDemo();
            float elapsed = Time.time - m_StartedAt;
            CheckCraftersDone(elapsed);
            CheckDockDone(elapsed);

            // Stamped once, on the first frame the dock reads as complete.
            if (m_ShotAfterDock && m_DockSeenAt < 0 && Economy.Instance != null
                && Economy.Instance.ProjectComplete)
            {
                m_DockSeenAt = Time.time;
            }
            // A shot is due a while after the start, or three seconds after the dock is done.
            bool shotDue = m_ShotAfterDock ? m_DockSeenAt >= 0 && Time.time - m_DockSeenAt >= 3f
                          : elapsed >= m_ShotAt;
            // Takes one shot: due m_ShotAt seconds after the start, or three seconds after the
            // dock was first seen done.
            if (m_Shot != null && shotDue)
            {
                Screenshot(m_Shot);
                m_Shot = null;
                // elapsed + 2 replaces the planned quit time, even one that was further off.
                if (m_ShotAfterDock && m_AutoTest > 0)
                {
                    // Hold the quit until the screenshot has had a chance to be written.
                    m_AutoTest = elapsed + 2f;
                }
            }
            // Clearing it first keeps the quit sequence to a single run. Only the server saves and
            // writes end telemetry before the report.
            if (m_AutoTest > 0 && elapsed >= m_AutoTest)
            {
                m_AutoTest = -1f;
                if (NetworkManager.Singleton.IsServer)
                {
                    Economy.Instance?.SaveNow("quit");
                    Economy.Instance?.WriteTelemetry("end of test");
                }
                WriteReport(m_Out ?? System.IO.Path.Combine(Application.persistentDataPath, "report.json"));
                Application.Quit();
            }
        }

        /// <summary>
        /// Public lookup for other code, using the same rule as the private Arg.
        /// </summary>
        public static string ArgValue(string name) => Arg(name);
        /// <summary>
        /// Returns the word after the name, or null when the name is missing or is the last
        /// argument.
        /// </summary>
        private static string Arg(string name)
        {
            var a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
            {
                if (a[i] == name) { return a[i + 1]; }
            }
            return null;
        }

        // A row of settlers in front of the camera, one per look, each in the pose named for it.
        private void SpawnCast(string cast)
        {
            // Reads an optional float switch, using def when it is absent.
            float F(string arg, float def)
            {
                string v = Arg(arg);
                return v == null ? def : float.Parse(v, CultureInfo.InvariantCulture);
            }
            var look = PlayerMotor.Local != null ? PlayerMotor.Local.GetComponent<SettlerLook>() : null;
            // Does nothing without a local SettlerLook that has looks to show.
            if (look == null || look.Looks.Length == 0)
            {
                return;
            }
            float at = F("-demoCastAt", 0.3f);
            float turn = F("-demoCastTurn", 20f);
            float dist = F("-demoCastDist", 4.2f);
            string[] poses = cast.Split(',');
            var facing = Quaternion.Euler(0f, m_DemoYaw, 0f);
            Vector3 origin = PlayerMotor.Local.transform.position;
            for (int i = 0; i < look.Looks.Length; i++)
            {
                // Settlers stand 1.25 m apart, centred on the middle one, dist metres ahead along
                // the demo yaw. With four looks the sideways offsets are -1.875, -0.625, 0.625 and
                // 1.875 m.
                Vector3 p = origin + facing * new Vector3((i - (look.Looks.Length - 1) * 0.5f) * 1.25f, 0f, dist);
                // Drops each settler onto whatever surface lies below, casting from 6 m above down
                // 20 m and ignoring triggers; a miss keeps the flat point.
                if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 20f, -1, QueryTriggerInteraction.Ignore))
                {
                    p = hit.point;
                }
                // Each settler faces back toward the camera, turned by -demoCastTurn degrees. When
                // there are more looks than poses, the last pose is reused.
                var shown = SettlerLook.Display(look.Looks[i], p, facing * Quaternion.Euler(0f, 180f + turn, 0f),
                    poses[Mathf.Min(i, poses.Length - 1)], at);
                foreach (var r in shown.GetComponentsInChildren<Renderer>())
                {
                    r.shadowCastingMode = ShadowCastingMode.On;
                }
            }
        }

        // -uiDemo: stand the settler at a chosen spot or in front of a chosen thing, for screenshots.
        private void PlaceDemo()
        {
            // Once placed, the yaw is set again every frame, so mouse input cannot turn the shot.
            if (m_DemoPlaced && !float.IsNaN(m_DemoYaw) && PlayerMotor.Local?.Input is HumanInput held)
            {
                held.SetYaw(m_DemoYaw);
            }
            // Waits until a demo is named, the local settler exists in the economy, and the local
            // motor is driven by a person's input.
            if (UiDemo == null || m_DemoPlaced || Economy.Instance?.Me == null
                || !(PlayerMotor.Local?.Input is HumanInput input))
            {
                return;
            }
            if (UiDemo == "spot")
            {
                // Four comma-separated numbers, with the default used when -demoSpot is absent.
                // The first two go to Shell.At, the third is the yaw, and the fourth lifts the
                // settler above the 1.1 m stand height. Missing ones read as 0.
                string[] spot = (m_DemoSpot ?? "90,0.8,0,0").Split(',');
                float V(int i) => i < spot.Length ? float.Parse(spot[i], CultureInfo.InvariantCulture) : 0f;
                PlayerMotor.Local.Teleport(Shell.At(V(0), V(1)) + Vector3.up * (1.1f + V(3)));
                m_DemoYaw = V(2);
                input.SetYaw(m_DemoYaw);
                ViewCamera.DemoPitch = float.IsNaN(m_DemoPitch) ? 0f : m_DemoPitch;
                m_DemoPlaced = true;
                if (NoHud)
                {
                    foreach (var tm in FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
                    {
                        tm.gameObject.SetActive(false);
                    }
                }
                if (Arg("-demoCast") is {} cast)
                {
                    SpawnCast(cast);
                }
                return;
            }

            // Maps board, site and creature demos to an interactable kind; bench, tree, ore,
            // forest and unknown names get null.
            InteractKind? kind = UiDemo switch
            {
                "dock" or "dockview" => InteractKind.DockSite,
                "requests" => InteractKind.RequestBoard,
                "orders" => InteractKind.OrderBoard,
                "warehouse" => InteractKind.Warehouse,
                "peddler" => InteractKind.Peddler,
                "cat" => InteractKind.Cat,
                _ => null,
            };
            Interactable target = null;
            // Bench keeps the last Woodworker bench in the list. Tree and ore keep the first
            // match. Forest keeps the log with the smallest Shell.R. Cat keeps the one whose Id
            // matches CatSpotToday(2). Every other kind takes the first of its kind.
            foreach (var t in Interactable.All)
            {
                if (UiDemo == "bench" && t.Kind == InteractKind.Bench && t.Item == "Woodworker")
                {
                    target = t;
                }
                if (UiDemo == "tree" && target == null && t.Kind == InteractKind.Node && t.Item == "Log")
                {
                    target = t;
                }
                if (UiDemo == "ore" && target == null && t.Kind == InteractKind.Node && t.Item == "Ore")
                {
                    target = t;
                }
                if (UiDemo == "forest" && t.Kind == InteractKind.Node && t.Item == "Log"
                    && (target == null || Shell.R(t.transform.position.x, t.transform.position.z)
                        < Shell.R(target.transform.position.x, target.transform.position.z)))
                {
                    target = t;
                }
                if (UiDemo == "cat")
                {
                    if (t.Kind == InteractKind.Cat && t.Id == Economy.CatSpotToday(2))
                    {
                        target = t;
                    }
                }
                else if (kind.HasValue && target == null && t.Kind == kind.Value)
                {
                    target = t;
                }
            }
            // With no match, nothing is placed, and the search runs again next frame.
            if (target == null)
            {
                return;
            }
            m_DemoPlaced = true;
            Vector3 stand = target.Stand;
            if (kind.HasValue)
            {
                // Step back from a board or site so the whole of it is in view.
                Vector3 away = stand - target.transform.position;
                away.y = 0f;
                // Skipped when the stand point is almost directly over the target, where there is
                // no sideways direction to step along.
                if (away.sqrMagnitude > 0.01f)
                {
                    stand += away.normalized * 2.5f;
                }
                // Height is read from Shell.Y at the new spot, plus the 1.1 m stand height.
                stand.y = Shell.Y(stand.x, stand.z) + 1.1f;
            }
            PlayerMotor.Local.Teleport(stand);
            Vector3 toward = target.transform.position - stand;
            toward.y = 0f;
            input.SetYaw(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg);
            // Default pitch per demo: 38 for the bench, 12 for the dock views, 5 otherwise;
            // -demoPitch below overrides it.
            ViewCamera.DemoPitch = UiDemo == "bench" ? 38f : UiDemo.StartsWith("dock") ? 12f : 5f;
            if (m_DemoBack > 0f)
            {
                // Forest steps back along the negated target position; every other demo steps
                // directly away from its target.
                Vector3 back = UiDemo == "forest" ? -target.transform.position : stand - target.transform.position;
                back.y = 0f;
                stand += back.normalized * m_DemoBack;
                stand.y = Shell.Y(stand.x, stand.z) + 1.1f;
                PlayerMotor.Local.Teleport(stand);
            }
            if (!float.IsNaN(m_DemoPitch))
            {
                ViewCamera.DemoPitch = m_DemoPitch;
            }
            Vector3 face = target.transform.position - stand;
            face.y = 0f;
            m_DemoYaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            input.SetYaw(m_DemoYaw);
            if (NoHud)
            {
                foreach (var tm in FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
                {
                    tm.gameObject.SetActive(false);
                }
            }
            // Cat puts the settler back on the cat's own stand point, at a steeper pitch.
            if (UiDemo == "cat")
            {
                stand = target.Stand;
                PlayerMotor.Local.Teleport(stand);
                ViewCamera.DemoPitch = 22f;
            }
            // Board and site demos then open their panel, except dockview and cat.
            if (kind.HasValue && UiDemo != "dockview" && UiDemo != "cat" && Interactor.Instance != null)
            {
                StartCoroutine(OpenDemoPanel(target));
            }
        }

        private System.Collections.IEnumerator OpenDemoPanel(Interactable it)
        {
            // Waits half a second before opening the panel.
            yield return new WaitForSeconds(0.5f);
            Interactor.Instance.DemoOpen(it);
        }

        // Team bots: once the dock is finished, the run winds down.
        private void CheckDockDone(float elapsed)
        {
            // Only team runs with a timed quit act here, and only once.
            if (!Team || m_AutoTest <= 0f || m_DockReported)
            {
                return;
            }
            var e = Economy.Instance;
            if (e == null || !e.ProjectComplete)
            {
                return;
            }
            m_DockReported = true;
            m_AllDoneAt = elapsed;
            // Pulls the quit in to 25 s after the finish on the server and 18 s elsewhere, never
            // later than the planned time. A finish at 300 s with -autotest 600 quits at 325 s on
            // the server.
            m_AutoTest = Mathf.Min(m_AutoTest, elapsed + (NetworkManager.Singleton.IsServer ? 25f : 18f));
            Debug.Log($"[SB] The dock is finished ({elapsed:0} s).");
        }

        // Asks to join once spawned, mirrors the trade the town gave us, and picks one for bots and demos.
        private void AutoPickTrade()
        {
            var e = Economy.Instance;
            var me = PlayerMotor.Local;
            if (e == null || !e.IsSpawned || me == null)
            {
                return;
            }
            // The join request goes out on the first frame the economy and local player both
            // exist, and nothing else runs that frame.
            if (!m_JoinSent)
            {
                e.JoinRpc(PlayerKey, default);
                m_JoinSent = true;
                return;
            }
            SettlerView mine = e.Me;
            if (mine != null)
            {
                // Copies the trade the town assigned into the motor's networked value as its index
                // in the trade order.
                int shown = Economy.Data.TradeOrder.IndexOf(mine.Trade);
                if (shown >= 0 && me.Trade.Value != shown)
                {
                    me.Trade.Value = (byte)shown;
                }
            }
            // Picking falls to bots and UI demos only. It waits for the join answer and happens
            // once per session.
            if (!BotMode && (UiDemo == null || Arg("-demoPick") != null
                             || Array.IndexOf(Environment.GetCommandLineArgs(), "-demoPick") >= 0)
                || m_TradePicked || !e.JoinAnswered)
            {
                return;
            }
            // A returning settler keeps the trade it already has.
            if (e.Rejoined)
            {
                m_TradePicked = true;
                return;
            }
            var order = Economy.LoadData().TradeOrder;
            int pick = m_BotTrade != null ? order.IndexOf(m_BotTrade) : -1;
            if (pick < 0)
            {
                // Without a known trade name, the client id chooses: with five trades, client 7
                // gets index 2.
                pick = (int)(NetworkManager.Singleton.LocalClientId % (ulong)order.Count);
            }
            // Set locally at once, and also sent to the server with PickTradeRpc.
            me.Trade.Value = (byte)pick;
            e.PickTradeRpc((byte)pick, default);
            m_TradePicked = true;
        }

        // Crafter bots: the run winds down once every settler has made every part.
        private void CheckCraftersDone(float elapsed)
        {
            // Only crafter runs with a timed quit act here.
            if (!Crafter || m_AutoTest <= 0f)
            {
                return;
            }
            if (!NetworkManager.Singleton.IsServer)
            {
                // A client quits three seconds after its own bot reports done.
                if (m_Crafter != null && m_Crafter.Done && m_AllDoneAt < 0f)
                {
                    m_AllDoneAt = elapsed;
                    m_AutoTest = elapsed + 3f;
                }
                return;
            }
            var e = Economy.Instance;
            // The server waits until Expect settlers are present and stops once it has recorded a
            // finish.
            if (e == null || m_AllDoneAt >= 0f || e.Settlers.Count < Expect)
            {
                return;
            }
            GameData data = Economy.Data;
            foreach (SettlerView s in e.Settlers.Values)
            {
                foreach (RecipeDef r in data.Recipes.Values)
                {
                    // Any settler short of any recipe's output ends the check for this frame.
                    if (s.Get(r.Out) < 1)
                    {
                        return;
                    }
                }
            }
            m_AllDoneAt = elapsed;
            // Pulls the quit in to eight seconds after everyone finishes, never later than the
            // planned time.
            m_AutoTest = Mathf.Min(m_AutoTest, elapsed + 8f);
            Debug.Log($"[SB] Every settler has made every part ({elapsed:0} s).");
        }

        // Frame count, crowd size and round trip, for the report.
        private void Measure()
        {
            // Runs only after Began, so the count covers the session alone.
            m_Frames++;
            var nm = NetworkManager.Singleton;
            m_MaxPlayers = Mathf.Max(m_MaxPlayers, PlayerMotor.All.Count);
            if (m_AllHereAt < 0f && PlayerMotor.All.Count >= Expect)
            {
                m_AllHereAt = Time.time;
            }
            if (m_IsClientRole && nm.IsConnectedClient)
            {
                // Round trip to id 0, the server, sampled every connected frame for the report's
                // average and maximum.
                float rtt = nm.NetworkConfig.NetworkTransport.GetCurrentRtt(0);
                m_RttSum += rtt;
                m_RttN++;
                m_RttMax = Mathf.Max(m_RttMax, rtt);
            }
        }

        // A JSON summary of the run, for whatever drives the automated tests.
        private void WriteReport(string path)
        {
            // Builds the JSON by hand: Num writes values unquoted, and Str quotes them without
            // escaping. Every entry ends with a comma except frames, which is written last, so any
            // JSON the bots append must also end its entries with commas.
            var nm = NetworkManager.Singleton;
            var me = PlayerMotor.Local;
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("{\n");
            void Num(string k, object v, bool last = false) =>
                sb.Append("  \"").Append(k).Append("\": ").Append(Convert.ToString(v, inv)).Append(last ? "\n" : ",\n");
            void Str(string k, string v) =>
                sb.Append("  \"").Append(k).Append("\": \"").Append(v).Append("\",\n");

            Str("role", nm.IsHost ? "host" : nm.IsServer ? "server" : "client");
            Num("clientId", nm.LocalClientId);
            // Booleans go in as the strings true and false, so Num writes them unquoted.
            Num("connected", nm.IsServer || nm.IsConnectedClient ? "true" : "false");
            Num("players", PlayerMotor.All.Count);
            Num("maxPlayers", m_MaxPlayers);
            Num("seconds", Time.time - m_StartedAt);
            Num("allHereAfter", m_AllHereAt < 0f ? -1f : m_AllHereAt - m_StartedAt);
            // Average frame rate over the whole session; the 0.01 s floor avoids dividing by zero.
            Num("fps", m_Frames / Mathf.Max(0.01f, Time.time - m_StartedAt));
            Num("rttAvgMs", m_RttN > 0 ? m_RttSum / m_RttN : 0f);
            Num("rttMaxMs", m_RttMax);
            if (me != null)
            {
                // The modulo keeps any stored value inside the name table.
                Str("trade", Shell.TradeNames[me.Trade.Value % Shell.TradeNames.Length]);
                Num("edgeTester", me.Input is Bot bot && bot.EdgeTester ? "true" : "false");
                Num("walkedM", me.Walked);
                Num("splashes", me.Splashes);
                Num("throughShell", me.ThroughShell);
                Num("minY", me.MinY);
                Num("maxY", me.MaxY);
            }
            int remoteSeen = 0, remoteOff = 0;
            foreach (var p in PlayerMotor.All)
            {
                if (p == me)
                {
                    continue;
                }
                remoteSeen++;
                Vector3 pos = p.transform.position;
                // Counts other players within Shell.R 0.91 whose height is more than 2.5 m away
                // from the surface height plus 0.9.
                if (Shell.R(pos.x, pos.z) < 0.91f && Mathf.Abs(pos.y - Shell.Y(pos.x, pos.z) - 0.9f) > 2.5f)
                {
                    remoteOff++;
                }
            }
            var e = Economy.Instance;
            if (e != null)
            {
                Num("snapshots", e.SnapshotsReceived);
                SettlerView mine = e.Me;
                Str("myTrade", mine?.Trade ?? "");
                Str("myPockets", mine == null ? "" : Economy.PocketString(mine.Pockets));
                if (nm.IsServer)
                {
                    Num("hostCompleted", e.Completed);
                    Num("hostRejected", e.Rejected);
                    Num("allPartsAfter", m_AllDoneAt);
                    sb.Append("  \"hostPockets\": ").Append(e.HostPocketsJson()).Append(",\n");
                    sb.Append("  \"hostPocketsByKey\": ").Append(e.HostPocketsByKeyJson()).Append(",\n");
                    var snap = new StringBuilder("{");
                    foreach (SettlerView s in e.Settlers.Values)
                    {
                        // A length above 1 means an entry already follows the opening brace, so a
                        // separator is needed.
                        snap.Append(snap.Length > 1 ? ", " : "").Append('"').Append(s.ClientId).Append("\": \"")
                            .Append(Economy.PocketString(s.Pockets)).Append('"');
                    }
                    sb.Append("  \"snapshotPockets\": ").Append(snap.Append('}')).Append(",\n");
                }
            }
            if (m_Crafter != null)
            {
                sb.Append(m_Crafter.ReportJson(e));
            }
            if (m_Team != null)
            {
                sb.Append(m_Team.ReportJson(e));
            }
            if (e != null)
            {
                // Runs with no key are reported as c plus the client id.
                Str("playerKey", !string.IsNullOrEmpty(PlayerKey) ? PlayerKey : "c" + nm.LocalClientId);
                Num("rejoined", e.Rejoined ? "true" : "false");
                if (nm.IsServer)
                {
                    Num("saves", e.Saves);
                    Str("loadedFrom", (e.LoadedFrom ?? "").Replace("\\", "/"));
                    Str("telemetryDir", (e.Tel?.Dir ?? "").Replace("\\", "/"));
                }
                int away = 0;
                foreach (SettlerView s in e.Settlers.Values)
                {
                    if (s.Away)
                    {
                        away++;
                    }
                }
                Num("awayNow", away);
                Num("day", e.Day);
                Num("dockFinished", e.ProjectComplete ? "true" : "false");
                Num("dockFinishedAfter", m_DockReported ? m_AllDoneAt : -1f);
                Num("dockFinishedServerTime", e.ProjectCompletedAt);
                Num("requestsPosted", e.RequestsPosted);
                Num("requestsFilled", e.RequestsFilled);
                Num("ordersCompleted", e.OrdersCompleted);
                var stages = new StringBuilder();
                foreach (StageView st in e.Stages)
                {
                    // Each stage reads as its name, done when complete, then item delivered/needed
                    // pairs, with stages separated by a bar, for example Name done: Item 4/4 |
                    // Name: Item 1/3.
                    stages.Append(stages.Length > 0 ? " | " : "").Append(st.Name).Append(st.Complete ? " done:" : ":");
                    foreach (PartProgress part in st.Parts)
                    {
                        stages.Append(' ').Append(part.Item).Append(' ').Append(part.Delivered).Append('/').Append(part.Need);
                    }
                }
                Str("stages", stages.ToString());
                var orders = new StringBuilder();
                foreach (OrderView o in e.Orders)
                {
                    orders.Append(orders.Length > 0 ? " | " : "").Append(o.Name).Append(':');
                    foreach (PartProgress part in o.Needs)
                    {
                        orders.Append(' ').Append(part.Item).Append(' ').Append(part.Delivered).Append('/').Append(part.Need);
                    }
                }
                // Double quotes become single quotes, so order names cannot break the quoted
                // string.
                Str("orders", orders.ToString().Replace("\"", "'"));
                Str("warehouse", Economy.PocketString(e.Warehouse));
            }
            Num("remoteSeen", remoteSeen);
            Num("remoteOffSurface", remoteOff);
            // The last entry has no trailing comma, which keeps the object valid.
            Num("frames", m_Frames, true);
            sb.Append("}\n");
            System.IO.File.WriteAllText(path, sb.ToString());
            Debug.Log("[SB] Report written to " + path);
        }

        // Headless runs have no screen to capture, so the main camera renders into a texture instead.
        private void Screenshot(string path)
        {
            // With a display, the engine captures the screen at the end of the frame; the log line
            // is written when the capture is requested.
            if (!Application.isBatchMode)
            {
                ScreenCapture.CaptureScreenshot(path);
                Debug.Log("[SB] Screenshot " + path);
                return;
            }
            var cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            // Always 1280 by 720 with a 24-bit depth buffer, whatever the window size.
            var rt = new RenderTexture(1280, 720, 24);
            cam.targetTexture = rt;
            cam.Render();
            // ReadPixels copies from the active render texture, so this must be set before the
            // read.
            RenderTexture.active = rt;
            var tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
            tex.Apply();
            // Detaching the target sends the camera's output back to the screen, and the texture
            // is then destroyed.
            cam.targetTexture = null;
            RenderTexture.active = null;
            System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
            Destroy(rt);
            Debug.Log("[SB] Screenshot " + path);
        }
    }
}
