/*
 * Drives the main camera. With no local pawn it either slowly orbits the world origin for the
 * title screen or holds a fixed overview shot. With a pawn it sits at eye height in first person
 * or behind the shoulder, taking yaw from the pawn and pitch from the mouse. In first person with
 * the HUD on, SetTool poses the held tool and the right hand, plus the carried item and the left
 * hand, as children of the camera. The tool either copies the animated body hand's motion through
 * FollowBody or falls back to the procedural WorkSwing, and models are rebuilt only when tool,
 * hands or item change.
 */
using Unity.Netcode;
using UnityEngine;

namespace Cyteren
{
    // First-person or behind-the-shoulder camera. Yaw is the body's,
    // pitch is the camera's own: the player tilts it with the mouse.
    public class ViewCamera : MonoBehaviour
    {
        /// <summary>
        /// When set, replaces the mouse pitch every frame.
        /// </summary>
        public static float? DemoPitch;

        /// <summary>
        /// Static, so the V toggle is shared by every ViewCamera and outlives pawn changes.
        /// </summary>
        public static bool ThirdPerson { get; private set; }

        /// <summary>
        /// Degrees, kept between frames; mouse input clamps it to ±85, but DemoPitch is applied
        /// unclamped.
        /// </summary>
        float m_Pitch;
        Transform m_Tool;
        /// <summary>
        /// The pawn followed last frame; non-null on a pawnless frame means the pawn just went, so
        /// the overview shot is taken once.
        /// </summary>
        PlayerMotor m_Shown;
        /// <summary>
        /// Whether the tool's own meshes are hidden; SetTool sets it to the opposite of the wanted
        /// state to force the renderer pass.
        /// </summary>
        bool m_Bare;
        /// <summary>
        /// Job key behind FollowBody's reference pose; null makes the next job renew the reference.
        /// </summary>
        string m_SwingKey;
        Transform m_Item;
        /// <summary>
        /// Item name the left-hand model was built for, compared with Interactor.HeldItem each
        /// frame.
        /// </summary>
        string m_ItemShown;

        void Start() => Overview();

        // The overview shot, framed on the world origin.
        public void Overview()
        {
            var at = Shell.Surface(0, 0);
            var q = Quaternion.Euler(24, 205, 0);
            // Backs off 260 units from the origin's surface along a view pitched 24 degrees down
            // and turned 205, then lifts 10, keeping the origin near frame centre.
            transform.SetPositionAndRotation(at - (q * Vector3.forward) * 260f + Vector3.up * 10f, q);
        }

        // -menuYaw/-menuDist/-menuHeight/-menuLift/-menuPan re-frame
        // the title orbit.
        static float s_OrbitYaw = float.NaN, s_OrbitDist, s_OrbitHeight, s_OrbitLift, s_OrbitPan;

        void TitleOrbit()
        {
            // Reads the value after a command-line flag, or the default when absent; invariant
            // culture keeps the dot as decimal mark, and a malformed value throws.
            float F(string arg, float def)
            {
                var v = Boot.ArgValue(arg);
                return v == null ? def : float.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            // NaN marks the flags as unread, so they are parsed once per process and shared by all
            // cameras.
            if (float.IsNaN(s_OrbitYaw))
            {
                s_OrbitYaw = F("-menuYaw", 213); s_OrbitDist = F("-menuDist", 255);
                s_OrbitHeight = F("-menuHeight", 28); s_OrbitLift = F("-menuLift", 21);
                s_OrbitPan = F("-menuPan", -12);
            }
            var at = Shell.Surface(0, 0);
            // One full cycle every 240 seconds of unscaled time, so a zero time scale doesn't
            // freeze the orbit.
            var p = Time.unscaledTime * Mathf.PI * 2 / 240f;
            // Yaw sways ±9 degrees about the base, 204 to 222 with the default 213.
            var yaw = s_OrbitYaw + Mathf.Sin(p) * 9f;
            // Distance breathes ±4% on a slower, offset wave: 244.8 to 265.2 with the default 255.
            var dist = s_OrbitDist * (1f + 0.04f * Mathf.Sin(p * 0.7f + 1f));
            var dir = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            var pos = at - dir * dist;
            // Height stays fixed above the origin's surface while the orbit moves.
            pos.y = at.y + s_OrbitHeight;
            transform.position = pos;
            // Aims at a point lifted above the origin, then turns the whole view by the pan angle
            // about world up, setting the origin off-centre.
            transform.rotation = Quaternion.Euler(0, s_OrbitPan, 0)
                * Quaternion.LookRotation(at + Vector3.up * s_OrbitLift - pos);
        }

        void LateUpdate()
        {
            var me = PlayerMotor.Local;
            if (me == null)
            {
                // Lobby: no pawn yet.
                if (Boot.MenuCamera) TitleOrbit();
                else if (m_Shown != null) Overview();
                // Every lobby frame forgets the pawn and hides the held models.
                m_Shown = null;
                SetTool(false);
                return;
            }
            m_Shown = me;

            // Only human input with the cursor captured moves pitch or toggles the view; otherwise
            // the last pitch is kept.
            var human = me.Input is HumanInput;
            if (human && HumanInput.Captured)
            {
                // Pitch only: yaw rides the body.
                m_Pitch = Mathf.Clamp(
                    m_Pitch - Input.GetAxis("Mouse Y") * HumanInput.Sensitivity, -85f, 85f);
                if (Input.GetKeyDown(KeyCode.V)) ThirdPerson = !ThirdPerson;
            }
            if (DemoPitch.HasValue) m_Pitch = DemoPitch.Value;

            var look = Quaternion.Euler(m_Pitch, me.ViewYaw, 0);
            var head = me.transform.position + Vector3.up * PlayerMotor.EyeHeight;
            // Non-human input always gets the shoulder view, whatever ThirdPerson says.
            var shoulder = ThirdPerson || !human;
            if (shoulder)
            {
                // Over and behind, pulled in where terrain or a tree is.
                var q = Quaternion.Euler(Mathf.Clamp(m_Pitch + 12f, -20f, 70f), me.ViewYaw, 0);
                // The shoulder view is pitched 12 degrees more, clamped to -20..70, and sits 4.5
                // units behind the head.
                var at = head - (q * Vector3.forward) * 4.5f;
                // A 0.25-radius sphere cast over all layers, ignoring triggers and hits rooted at
                // the pawn, stops the camera 0.1 short of the hit but no nearer than 0.8; a hit at
                // 2.0 puts it at 1.9.
                if (Physics.SphereCast(head, 0.25f, at - head, out var hit, 4.5f,
                        ~0, QueryTriggerInteraction.Ignore)
                    && hit.transform.root != me.transform)
                    at = head + (at - head).normalized * Mathf.Max(0.8f, hit.distance - 0.1f);
                transform.SetPositionAndRotation(at, q);
            }
            else
            {
                // First person, from the head.
                transform.SetPositionAndRotation(head, look);
            }
            // In first person the body only casts shadows.
            foreach (var r in me.BodyRenderers)
                if (r != null) r.shadowCastingMode = shoulder
                    ? UnityEngine.Rendering.ShadowCastingMode.On
                    : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            // Held tool and item show only in first person with the HUD on.
            SetTool(!shoulder && !Boot.NoHud, me);
        }

        /// <summary>
        /// Hands rig for the current trade; its HandR and HandL children are borrowed and
        /// re-parented under the tool and the item.
        /// </summary>
        GameObject m_Hands;
        Transform m_HandR, m_HandL;
        float m_HandLY;
        /// <summary>
        /// HandScale sizes the tool and hands, ItemScale the item; the left hand under an item uses
        /// their ratio.
        /// </summary>
        const float HandScale = 0.8f;
        const float ItemScale = 0.62f;

        /// <summary>
        /// -99 never matches a tool, so the first call always builds one.
        /// </summary>
        int m_ToolTrade = -99;

        // Roll of the held tool per trade.
        static readonly float[] ToolRoll = { 64f, 63f, 60f, 66f };
        /// <summary>
        /// Both roll tables are indexed by the pawn's trade, wrapped by table length.
        /// </summary>
        static readonly float[] RodRoll = { 17f, 16f, 14f, 19f };

        /// <summary>
        /// Hides tool and item when show is false or there is no pawn; otherwise poses both each
        /// frame and rebuilds them only on a change.
        /// </summary>
        void SetTool(bool show, PlayerMotor me = null)
        {
            if (!show || me == null)
            {
                if (m_Tool != null) m_Tool.gameObject.SetActive(false);
                if (m_Item != null) m_Item.gameObject.SetActive(false);
                return;
            }
            // The tool follows the body's current job.
            var body = Economy.Instance?.Me;
            // The tool is picked from the trade and the body's current job; NoTool means bare
            // hands.
            var tool = SettlerLook.ToolFor(me.Trade.Value,
                body?.JobKind, body?.JobTarget, body != null && body.JobOffTrade);
            var bare = tool == SettlerLook.NoTool;
            // Bare hands still build the trade's own tool so the right hand has a parent; only its
            // meshes are hidden below.
            if (bare) tool = me.Trade.Value;
            // The previous tool is deactivated, not destroyed.
            if (m_ToolTrade != tool || m_Tool == null)
            {
                if (m_Tool != null) m_Tool.gameObject.SetActive(false);
                m_ToolTrade = tool;
                var built = ItemArt.Tool(m_ToolTrade);
                // Without art, a thin bar in the trade's colour stands in, its colour index
                // wrapping by table length.
                m_Tool = built != null ? built.transform
                    : StandIn("HeldTool", new Vector3(0.05f, 0.05f, 0.42f),
                        Shell.TradeColors[m_ToolTrade % Shell.TradeColors.Length]);
                m_Bare = !bare;
            }
            m_Tool.gameObject.SetActive(true);
            // Walking bob of up to ±0.015 at walk speed or faster, scaled down linearly below it
            // and zero when still.
            var stride = Mathf.Sin(Time.time * 9f) * 0.015f * Mathf.Clamp01(me.FlatSpeed / PlayerMotor.WalkSpeed);
            // Tool index 3 takes the rod pose.
            var rod = m_ToolTrade == 3;
            // A rod is held lower and closer.
            m_Tool.localPosition = rod
                ? new Vector3(0.22f, -0.24f + stride, 0.44f)
                : new Vector3(0.3f, -0.27f + stride, 0.58f);
            m_Tool.localScale = Vector3.one * HandScale;
            var roll = rod ? RodRoll[me.Trade.Value % RodRoll.Length]
                : ToolRoll[me.Trade.Value % ToolRoll.Length];
            // Base hold pose, then a roll about the tool's forward axis from the tables.
            m_Tool.localRotation = (rod ? Quaternion.Euler(-20f, 4f, -8f)
                : Quaternion.Euler(-68f, 9f, -8f)) * Quaternion.Euler(0, 0, roll);
            // With a job and an applied look, the tool copies the body hand's motion in world
            // space; otherwise the swing is layered onto the local pose.
            if (body != null && body.JobKind != null && FollowBody(me, body,
                out var dp, out var dq))
            {
                m_Tool.position += dp;
                m_Tool.rotation = dq * m_Tool.rotation;
            }
            else
            {
                // With no job the key is cleared, so the next job starts a fresh reference in
                // FollowBody.
                if (body == null || body.JobKind == null) m_SwingKey = null;
                m_Tool.localRotation = WorkSwing() * m_Tool.localRotation;
            }

            // The right hand holds the tool.
            var hands = ItemArt.HandsFor(me.Trade.Value);
            // On a rig change, the borrowed hands go back under the old rig before the new rig's
            // hands are found.
            if (hands != m_Hands)
            {
                if (m_HandR != null) m_HandR.SetParent(m_Hands.transform, false);
                if (m_HandL != null) m_HandL.SetParent(m_Hands.transform, false);
                m_Hands = hands;
                m_HandR = hands != null ? hands.transform.Find("HandR") : null;
                m_HandL = hands != null ? hands.transform.Find("HandL") : null;
            }
            // Re-parents the right hand whenever it isn't under the tool, as after a rebuild, and
            // forces the bare pass again.
            if (m_HandR != null && m_HandR.parent != m_Tool)
            {
                m_HandR.SetParent(m_Tool, false);
                m_Bare = !bare;
            }
            // Bare hands hide the tool mesh but keep the hand.
            if (bare != m_Bare)
            {
                m_Bare = bare;
                // Includes inactive children; meshes under the right hand stay on, so an empty
                // hand still shows.
                foreach (var r in m_Tool.GetComponentsInChildren<Renderer>(true))
                    if (m_HandR == null || !r.transform.IsChildOf(m_HandR))
                        r.enabled = !bare;
            }

            // The left hand follows the thing held, or closes empty.
            var held = Interactor.HeldItem;
            if (held != m_ItemShown || m_Item == null)
            {
                // An item's own model is kept for next time; a stand-in cube, made anew each time,
                // goes with its material copy.
                if (m_Item != null && m_Item.gameObject == ItemArt.Model(m_ItemShown)) m_Item.gameObject.SetActive(false);
                else if (m_Item != null) { Destroy(m_Item.GetComponent<Renderer>().material); Destroy(m_Item.gameObject); }
                m_ItemShown = held;
                var h = ItemArt.Model(held);
                m_Item = h != null ? h.transform : StandIn("HeldItem",
                    new Vector3(0.08f, 0.07f, 0.08f), UiKit.ItemColor(held));
            }
            m_Item.gameObject.SetActive(held != null);
            if (m_HandL != null)
            {
                // Holding, the hand goes under the item at 0.8/0.62 ≈ 1.29, so its net scale 0.62
                // × 1.29 matches HandScale; empty, it returns to the rig at 1.
                var under = held != null ? m_Item : m_Hands.transform;
                var sc = held != null ? HandScale / ItemScale : 1f;
                // The height is measured only on re-parenting: 0.087 × scale above the item's
                // lowest point, or above -0.008 for the item named Tool.
                if (m_HandL.parent != under)
                {
                    m_HandL.SetParent(under, false);
                    // The left hand sits under the item's lowest point.
                    m_HandLY = held != null
                        ? (held == "Tool" ? -0.008f : Bottom(m_Item, m_HandL)) + 0.087f * sc
                        : 0f;
                }
                m_HandL.localPosition = new Vector3(0f, m_HandLY, 0f);
                m_HandL.localScale = Vector3.one * sc;
            }
            // With nothing held, the item stays hidden and keeps its last pose.
            if (held == null) return;
            // The item sits left of the tool, bobbing with the stride times HandScale.
            m_Item.localPosition = new Vector3(-0.25f, -0.24f + stride * HandScale, 0.6f);
            m_Item.localScale = Vector3.one * ItemScale;
            m_Item.localRotation = Quaternion.Euler(18, 28, 4);
        }

        // The item's lowest mesh point, in the item's local space,
        // leaving out the hand's own meshes.
        static float Bottom(Transform item, Transform hand)
        {
            // Starting at zero, the result is never above the item's origin.
            var low = 0f;
            // Only active filters count; each mesh's bottom is the centre of its bounds' lower
            // face, carried through world space into item space.
            foreach (var f in item.GetComponentsInChildren<MeshFilter>())
            {
                if (f.transform.IsChildOf(hand) || f.sharedMesh == null) continue;
                var b = f.sharedMesh.bounds;
                low = Mathf.Min(low, item.InverseTransformPoint(
                    f.transform.TransformPoint(b.center - Vector3.up * b.extents.y)).y);
            }
            return low;
        }

        // The tool follows the hand-slot's motion relative to a reference
        // pose that eases toward the current one.
        Vector3 m_RefP;
        /// <summary>
        /// Reference pose in LookRoot space, eased toward the live hand pose so held offsets fade
        /// and only recent motion moves the tool.
        /// </summary>
        Quaternion m_RefQ = Quaternion.identity;

        /// <summary>
        /// Gives the hand slot's motion since the reference as a world offset and rotation, or
        /// false, with zero and identity, when no look is applied.
        /// </summary>
        bool FollowBody(PlayerMotor me, SettlerView body,
            out Vector3 dp, out Quaternion dq)
        {
            dp = Vector3.zero; dq = Quaternion.identity;
            var look = SettlerLook.Of(me);
            // No look applied yet: fall back to the swing.
            if (look == null || look.HandSlot == null || look.LookRoot == null)
                return false;
            var root = look.LookRoot;
            var hand = look.HandSlot;
            // Taken relative to the look root, so walking or turning the body isn't counted as
            // hand motion.
            var p = root.InverseTransformPoint(hand.position);
            var q = Quaternion.Inverse(root.rotation) * hand.rotation;
            // The first frame after each job change renews the reference.
            var key = body.JobKind + body.JobTarget + body.JobOffTrade;
            if (key != m_SwingKey)
            {
                m_SwingKey = key;
                m_RefP = p; m_RefQ = q;
            }
            // Exponential decay: the same easing at any frame rate.
            var g = 1f - Mathf.Exp(-Time.deltaTime * 0.8f);
            m_RefP = Vector3.Lerp(m_RefP, p, g);
            m_RefQ = Quaternion.Slerp(m_RefQ, q, g);
            // Reference-to-current rotation in root space, conjugated by the root rotation to act
            // in world space.
            dq = root.rotation
                * (q * Quaternion.Inverse(m_RefQ))
                * Quaternion.Inverse(root.rotation);
            // Offset since the reference, turned into world space, damped to 60% and capped at
            // 0.35 units.
            dp = Vector3.ClampMagnitude(root.rotation * (p - m_RefP) * 0.6f, 0.35f);
            return true;
        }

        // A procedural swing when the body's pose can't be followed.
        static Quaternion WorkSwing()
        {
            var body = Economy.Instance?.Me;
            if (body == null || body.JobKind == null) return Quaternion.identity;
            // Clip names not handled below give no swing.
            var mode = SettlerLook.JobClip(body.JobKind, body.JobTarget, false);
            var t = Time.time;
            switch (mode)
            {
                case "Chop": case "Mine": case "Bench":
                    // Raise over the shoulder, drop on the target.
                    var c = t * (mode == "Bench" ? 1.6f : 1.15f) % 1f;
                    // Wind up to -32 degrees over 55% of the cycle, strike to +42 in the next 13%,
                    // ease back over the rest; at 1.15 cycles per second the strike takes about
                    // 0.11 s.
                    return Quaternion.Euler(c < .55f ? Mathf.SmoothStep(0, -32, c / .55f)
                        : c < .68f ? Mathf.Lerp(-32, 42, (c - .55f) / .13f)
                        : Mathf.SmoothStep(42, 0, (c - .68f) / .32f), 0, 0);
                case "Gather":
                    var s = Mathf.Sin(t * 5f);
                    // Sideways sway of ±32 degrees yaw with a counter roll, tipped 28 down.
                    return Quaternion.Euler(28, s * 32, -s * 12);
                case "Fish":
                    // A slow bob between -11 and -5 degrees.
                    return Quaternion.Euler(Mathf.Sin(t * 1.3f) * 3f - 8f, 0, 0);
                default: return Quaternion.identity;
            }
        }

        // A plain cube until someone models it.
        Transform StandIn(string name, Vector3 size, Color col)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Without a collider the cube takes no part in physics.
            Destroy(g.GetComponent<Collider>());
            g.name = name;
            // Parented to the camera with local values, so size and pose are in camera space.
            g.transform.SetParent(transform, false);
            g.transform.localScale = size;
            var r = g.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.material.color = col;
            return g.transform;
        }
    }
}
