/*
 * Drives a player through a scripted climb as an IPlayerInput. After a two-second wait it
 * teleports the player to a start point. It then steers the player along a spiral around a centre
 * point until it reaches deck height near the middle, and after that walks it in a circle. Each
 * Tick updates Move and Yaw and logs progress every three seconds.
 */
using UnityEngine;
namespace Cyteren {
public class ClimbTest : IPlayerInput {
    public Vector3 Move { get; private set; }
    public float Yaw { get; private set; }
    public bool Sprint => false; public bool Jump => false; public bool Wave => false;
    /// <summary>
    /// Angles are in degrees around m_Base and keep growing past 360 as the player circles; heights
    /// are relative to m_Base.y.
    /// </summary>
    const float A0 = -60f, ARamp = 452f, AEnd = 480f, RMid = 3.75f, DeckTop = 13.45f;
    PlayerMotor m_Me; Vector3 m_Base; float m_T, m_NextLog, m_StuckT, m_A = A0 - 6f;
    int m_Phase; float m_LastA;
    public ClimbTest(PlayerMotor me) { m_Me = me; m_Base = Shell.At(90f, 0.78f); }
    Vector3 At(float aDeg, float r) {
        float a = aDeg * Mathf.Deg2Rad;
        return new Vector3(m_Base.x + Mathf.Cos(a) * r, 0f, m_Base.z + Mathf.Sin(a)*r);
    }
    /// <summary>
    /// Unwraps the atan2 angle to within 180° of the last angle m_A so it stays continuous: with
    /// m_A at 350 and atan2 at -5, -5 is below 170 and becomes 355.
    /// </summary>
    float AngleOf(Vector3 p) {
        float a = Mathf.Atan2(p.z - m_Base.z, p.x - m_Base.x) * Mathf.Rad2Deg;
        while (a < m_A - 180f) a += 360f;
        while (a > m_A + 180f) a -= 360f;
        return a;
    }
    public void Tick(float dt) {
        // height is measured from m_Base.
        m_T += dt; var p = m_Me.transform.position; float height = p.y - m_Base.y;
        if (m_Phase == 0) {
            if (m_T < 2f) { Move = Vector3.zero; return; }
            var g = At(A0 - 8f, 4.65f); g.y = Shell.Y(g.x, g.z) + 1.2f;
            // Sets m_A to the start angle before AngleOf first runs, so the unwrap begins next to
            // the teleport point.
            m_Me.Teleport(g); m_Phase = 1; m_A = A0 - 8f; m_LastA = m_A; m_StuckT = m_T;
            Debug.Log($"[SB] CLIMB start at {g}");
            return;
        }
        m_MaxY = Mathf.Max(m_MaxY, height);
        m_A = AngleOf(p);
        if (m_Phase == 1) {
            // Aims 14° ahead on the mid radius until 18° short of AEnd, then heads for the point
            // at angle 460 and radius 2.4, nearer the middle.
            var dst = m_A < AEnd - 18f ? At(m_A + 14f, RMid) : At(AEnd - 20f, 2.4f);
            var d = dst - new Vector3(p.x, 0, p.z);
            Move = d.normalized; Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Progress means at least 3° past the last mark; eight seconds without it logs STUCK
            // and restarts the timer, but the climb goes on.
            if (m_A > m_LastA + 3f) { m_LastA = m_A; m_StuckT = m_T; }
            // On the deck: within 0.2 of DeckTop and less than 3 from the centre horizontally.
            if (height > DeckTop - 0.2f && new Vector2(p.x - m_Base.x, p.z - m_Base.z).magnitude < 3f) {
                m_Phase = 2; m_StuckT = m_T;
                Debug.Log($"[SB] CLIMB on the gallery after {m_T:0.0} s, height {height:0.00}");
            }
            else if (m_T - m_StuckT > 8f) { Debug.Log($"[SB] CLIMB STUCK at angle {m_A:0} height {height:0.00} pos {p}"); m_StuckT = m_T; }
        } else {
            float tt = (m_T - m_StuckT);
            // Starts at angle 100 when this phase begins and advances 25° per second on a 4.5
            // radius, at 0.8 speed.
            var dst = At(100f + tt * 25f, 4.5f);
            var d = dst - new Vector3(p.x, 0, p.z);
            Move = d.normalized * 0.8f; Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }
        if (m_T >= m_NextLog) { m_NextLog = m_T + 3f;
            Debug.Log($"[SB] CLIMB t {m_T:0} phase {m_Phase} angle {m_A:0} height {height:0.00} max {m_MaxY:0.00} r {new Vector2(p.x - m_Base.x, p.z - m_Base.z).magnitude:0.00}"); }
    }
    float m_MaxY = float.MinValue;
}
public class StandStill : IPlayerInput {
    /// <summary>
    /// Holds still facing a set yaw; Yaw stays writable so other code can turn the player.
    /// </summary>
    public StandStill(float yaw) { Yaw = yaw; }
    public void Tick(float dt) { }
    public Vector3 Move => Vector3.zero;
    public float Yaw { get; set; }
    public bool Sprint => false; public bool Jump => false; public bool Wave => false;
}
}
