using System.Collections.Generic;
using UnityEngine;

namespace Cyteren
{
    // The Sea Giant, alive. Everything here is slowness and parts, never one jolt:
    //
    //   body  her breathing swell moves the bay water under her.
    //
    //   head  found by name; it rises with each breath, nods and turns slowly.
    //         The eyes and lids are moved onto the head, and each lid swings
    //         shut about an axis taken from its own mesh. Usually both blink
    //         together; sometimes a second blink follows a beat later.
    //
    //   fins  the flippers and the tail, each rowing on its own stroke, out of
    //         phase: a sweep about the vertical with a lift.
    public class Giant : MonoBehaviour
    {
        public Transform Sea;        // the bay water, moved with her breath

        public float Heave = 0.35f;  // metres one full breath moves the water
        public float BreathSecs = 14f;
        public float StrokeSecs = 17f;

        private Transform m_Head;
        private Vector3 m_HeadPos;
        private Quaternion m_HeadRot;
        /// <summary>
        /// Rest height of the water; each frame the breath offset is added to this, never to the
        /// current height.
        /// </summary>
        private float m_SeaY;
        private Lid[] m_Lids = new Lid[0];
        private Limb[] m_Limbs = new Limb[0];

        private struct Lid
        {
            public Transform T;
            public Quaternion Open;
            public Quaternion Shut;
        }

        private struct Limb
        {
            public Transform T;
            public Quaternion Rest;
            public Vector3 Long;    // its long axis in parent space
            public float Sweep;     // yaw swing, degrees
            public float Pitch;     // lift, degrees
            public float Secs, Phase;
        }

        private void Start()
        {
            if (Sea != null)
            {
                m_SeaY = Sea.position.y;
            }

            var parts = new List<(Transform t, string name)>();
            foreach (Transform tr in GetComponentsInChildren<Transform>(true))
            {
                parts.Add((tr, tr.name));
            }

            // Each Flipper_ or Tail part and each lid needs a Renderer on its own transform, since
            // its bounds give its axis.
            Renderer RendererOf(Transform t)
            {
                return t.GetComponent<Renderer>();
            }

            var lids = new List<Lid>();
            var limbs = new List<Limb>();
            foreach ((Transform tr, string name) in parts)
            {
                if (name == "Head")
                {
                    m_Head = tr;
                    m_HeadPos = tr.localPosition;
                    m_HeadRot = tr.localRotation;
                    continue;
                }

                if (name.StartsWith("Flipper_") || name == "Tail")
                {
                    // Where the part's long end points, from its own bounds,
                    // flattened onto the bay so the sweep stays on the water.
                    Renderer r = RendererOf(tr);
                    Transform parent = tr.parent;
                    // Direction from the pivot to the mesh centre, in parent space, with height
                    // dropped so the sweep stays level. This is the limb's long end.
                    Vector3 localCenter = parent.InverseTransformDirection(r.bounds.center - tr.position);
                    localCenter.y = 0f;

                    // Front flippers: 20° sweep, 5.5° lift, StrokeSecs (17 s). Other flippers: 7°,
                    // 2.5°, 17 × 1.3 = 22.1 s. Tail: 6°, 1.5°, 11 s. Phases of 0, 2.2 and 1.3 rad
                    // keep them out of step.
                    bool front = name.StartsWith("Flipper_F");
                    bool tail = name == "Tail";
                    limbs.Add(new Limb
                    {
                        T = tr,
                        Rest = tr.localRotation,
                        Long = localCenter.normalized,
                        Sweep = tail ? 6f : (front ? 20f : 7f),
                        Pitch = tail ? 1.5f : (front ? 5.5f : 2.5f),
                        Secs = tail ? 11f : (front ? StrokeSecs : (StrokeSecs * 1.30f)),
                        Phase = front ? 0f : (tail ? 1.3f : 2.2f),
                    });
                }
            }

            // Eyes and their lids belong to the head, so the whole face
            // breathes and turns with her.
            if (m_Head != null)
            {
                // World position is kept, so eyes and lids stay put visually. This must run before
                // the lid pass, which only walks the head's direct children.
                foreach (Transform tr in GetComponentsInChildren<Transform>(true))
                {
                    if (tr.name.StartsWith("Eye_") || tr.name.StartsWith("Lid_"))
                    {
                        tr.SetParent(m_Head, true);
                    }
                }
            }

            // Each lid swings from its open position to shut, its axis taken
            // from its own mesh.
            if (m_Head != null)
            {
                foreach (Transform tr in m_Head)
                {
                    if (tr.name.StartsWith("Lid_"))
                    {
                        Renderer r = RendererOf(tr);
                        // Shut turns the lid's mesh direction onto ±x in head space. The sign
                        // comes from which side of the head the lid sits.
                        Vector3 axis = m_Head.InverseTransformDirection(r.bounds.center - tr.position).normalized;
                        // Mathf.Sign(0) is 1, so a lid on the centre line closes towards +x.
                        Vector3 side = new Vector3(Mathf.Sign(tr.localPosition.x), 0, 0);
                        lids.Add(new Lid
                        {
                            T = tr,
                            Open = tr.localRotation,
                            Shut = Quaternion.FromToRotation(axis, side) * tr.localRotation,
                        });
                    }
                }
            }

            m_Lids = lids.ToArray();
            m_Limbs = limbs.ToArray();
        }

        /// <summary>
        /// Starting far in the past keeps the lids open until the first blink at 3 s.
        /// </summary>
        private float m_BlinkAt = -10f;
        private float m_NextBlink = 3f;
        private float m_Again = -1f; // a second blink queued

        private void Update()
        {
            float t = Time.time;
            // Runs from -1 to 1 over one BreathSecs period, 14 s by default.
            float phase = Mathf.Sin(t * 2 * Mathf.PI / BreathSecs);

            // The bay water follows her breath.
            if (Sea != null)
            {
                Vector3 p = Sea.position;
                // The water sinks as the head rises. With Heave 0.35 it moves between m_SeaY -
                // 0.35 and m_SeaY + 0.35.
                p.y = m_SeaY - Heave * phase;
                Sea.position = p;
            }

            if (m_Head != null)
            {
                // Two slow sines multiplied, with periods of 47 s and 113 s, give up to ±5° of
                // turn that wanders rather than repeating on a short beat.
                float yaw = 5f * Mathf.Sin(t * 2 * Mathf.PI / 47f) * Mathf.Sin(t * 2 * Mathf.PI / 113f + 1f);
                float nod = 1.5f * Mathf.Sin(t * 2 * Mathf.PI / 31f);
                m_Head.localPosition = m_HeadPos + Vector3.up * (0.45f * phase);
                m_Head.localRotation = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(nod, Vector3.right) * m_HeadRot;
            }

            // Each limb sweeps about the vertical and lifts along its own long
            // axis, the lift keyed to the same phase.
            foreach (Limb l in m_Limbs)
            {
                float w = t * 2 * Mathf.PI / l.Secs + l.Phase;
                // Mirrors the sweep for limbs on opposite sides, so paired flippers row as mirror
                // images.
                float arm = l.Long.x == 0f ? 1f : Mathf.Sign(l.Long.x);
                Quaternion yaw = Quaternion.AngleAxis(l.Sweep * Mathf.Sin(w) * arm, Vector3.up);
                // Cos + 0.6 ranges from -0.4 to 1.6, so the lift stays mostly upward. A front
                // flipper at 5.5° moves between -2.2° and 8.8°.
                float lift = l.Pitch * (Mathf.Cos(w) + 0.6f) * Mathf.Deg2Rad;
                // Tips the horizontal long axis up by the lift angle in the plane it shares with
                // vertical.
                Quaternion tilt = Quaternion.FromToRotation(l.Long, l.Long * Mathf.Cos(lift) + Vector3.up * Mathf.Sin(lift));
                l.T.localRotation = yaw * tilt * l.Rest;
            }

            // Blinks: now and then, and sometimes a second one a moment later.
            if (t >= m_NextBlink)
            {
                m_BlinkAt = t;
                m_NextBlink = t + Random.Range(4.5f, 10f);
                // A 25% chance of a second blink 1.1 s later, just after the 1.05 s first blink
                // has reopened.
                m_Again = Random.value < 0.25f ? t + 1.1f : -1f;
            }
            if (m_Again > 0f && t >= m_Again)
            {
                m_BlinkAt = t;
                m_Again = -1f;
            }
            float d = t - m_BlinkAt;
            // Close over 0.32 s, hold shut for 0.15 s, open over 0.58 s, then stay open.
            float k = d < 0.32f ? Mathf.SmoothStep(0f, 1f, d / 0.32f)
                : d < 0.47f ? 1f
                : d < 1.05f ? 1f - Mathf.SmoothStep(0f, 1f, (d - 0.47f) / 0.58f) : 0f;
            foreach (Lid l in m_Lids)
            {
                l.T.localRotation = Quaternion.Slerp(l.Open, l.Shut, k);
            }
        }
    }
}
