using Cyteren.Core;
using UnityEngine;

namespace Cyteren
{
    // An event-only scene object hides itself until its day's event is underway.
    // Off, it is not drawn and takes no clicks.
    public class EventProp : MonoBehaviour
    {
        public string Effect;

        private Renderer[] m_Renderers;
        private Collider[] m_Colliders;
        private Interactable m_It;
        private bool m_Shown = true;

        // Auditing: show every event at once.
        public static bool ShowAll;

        private void Awake()
        {
            // Inactive children are included, so parts switched on later are still toggled.
            m_Renderers = GetComponentsInChildren<Renderer>(true);
            m_Colliders = GetComponentsInChildren<Collider>(true);
            m_It = GetComponent<Interactable>();
            // Start hidden so the prop never shows for a frame before Update has asked whether its
            // event is running.
            Show(false);
        }

        public static bool ShouldShow(Interactable it, Economy eco)
        {
            if (ShowAll)
            {
                return true;
            }
            // Before the economy is spawned or the first day has begun, nothing event-only shows.
            if (eco == null || !eco.IsSpawned || eco.Day <= 0)
            {
                return false;
            }
            if (it.Kind == InteractKind.Peddler)
            {
                return eco.EventEffect == EventEffects.Peddler;
            }
            // The cat sits out on the morning it ran, at the spot the day names;
            // anything else shows on any running day.
            return it.Kind != InteractKind.Cat
                || (eco.EventEffect == EventEffects.LostCat && !eco.CatFound
                && Economy.CatSpotToday(eco.Day) == it.Id);
        }

        private void Update()
        {
            // Without an Interactable there is nothing to ask ShouldShow about, so the prop stays
            // hidden as Awake left it.
            if (m_It == null)
            {
                return;
            }
            bool should = ShouldShow(m_It, Economy.Instance);
            if (should != m_Shown)
            {
                Show(should);
            }
        }

        private void Show(bool on)
        {
            m_Shown = on;
            if (m_It != null)
            {
                m_It.Hidden = !on;
            }
            foreach (Renderer r in m_Renderers)
            {
                if (r != null)
                {
                    r.enabled = on;
                }
            }
            foreach (Collider c in m_Colliders)
            {
                if (c != null)
                {
                    c.enabled = on;
                }
            }
        }
    }
}
