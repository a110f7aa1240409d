using UnityEngine;

namespace Cyteren
{
    // A prop grows in rather than popping: when enabled after the scene has
    // opened, it swells from a sliver to full size over a second or so, with a
    // small overshoot. Everything present at the start of a scene is left alone.
    public class GrowIn : MonoBehaviour
    {
        public float Secs = 1.4f;

        private Vector3 m_Full;
        private float m_At = -1f;

        private void Awake()
        {
            // Full size is read once here, so later scale changes made elsewhere are overwritten
            // by a grow.
            m_Full = transform.localScale;
        }

        private void OnEnable()
        {
            // Anything enabled in the first 2 s of a scene counts as present at start. m_At stays
            // -1 and Update leaves it alone.
            if (Time.timeSinceLevelLoad < 2f)
            {
                return;
            }
            m_At = Time.time;
            transform.localScale = m_Full * 0.05f;
        }

        private void Update()
        {
            if (m_At < 0f)
            {
                return;
            }
            float f = (Time.time - m_At) / Secs;
            if (f >= 1f)
            {
                transform.localScale = m_Full;
                m_At = -1f;
                return;
            }
            // The curve is 0 at f = 0 and 1 at f = 1, and passes above 1 on the way. At f = 0.8, e
            // ≈ 1.03.
            float e = 1f + 2.2f * Mathf.Pow(f - 1f, 3f) + 1.2f * Mathf.Pow(f - 1f, 2f);
            transform.localScale = m_Full * Mathf.Max(0.05f, e);
        }
    }
}
