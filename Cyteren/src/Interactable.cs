using System.Collections.Generic;
using UnityEngine;

namespace Cyteren
{
    // Something you can use in the world: a standing bench where you hold to craft,
    // a shop, the warehouse, a notice board, the dock, or a person with a line to give.
    //
    // A finite resource keeps count of what is left, and can hide or darken parts
    // of itself once it runs dry.
    public class Interactable : MonoBehaviour
    {
        public const float Reach = 3.5f;
        public const float HostReach = 4.5f;

        /// <summary>
        /// Every awake instance, kept sorted by Id only when All is next read after an add or
        /// remove.
        /// </summary>
        private static readonly List<Interactable> s_All = new List<Interactable>();
        private static bool s_Sorted;

        public int Id;
        public InteractKind Kind;
        public string Item;
        public string Title;

        // Finite resources only: how many of Item there are here.
        public int Charges;
        // How long a resource takes to come back once used up.
        public float RegrowSeconds = 60f;
        public Vector3 Stand;
        public GameObject[] HideWhenEmpty;
        public Renderer[] DarkenWhenEmpty;

        // How many charges are left; starts at Charges.
        public int Left { get; private set; }

        // EventProp hides these until its day's event is running.
        public bool Hidden { get; set; }

        // Anything but a resource with charges never runs out.
        public bool Unlimited => Kind != InteractKind.Node || Charges <= 0;

        public bool Empty => !Unlimited && Left <= 0;

        private MaterialPropertyBlock m_Block;
        private bool m_ShownEmpty;
        private static readonly int s_Color = Shader.PropertyToID("_Color");

        public static IReadOnlyList<Interactable> All
        {
            get
            {
                if (!s_Sorted)
                {
                    s_All.Sort((a, b) => a.Id.CompareTo(b.Id));
                    s_Sorted = true;
                }
                return s_All;
            }
        }

        public static Interactable Get(int id)
        {
            // A stale Id falls through to null, not index-out-of-range.
            IReadOnlyList<Interactable> all = All;
            // The list position is used as the Id. Get only finds anything when the Ids run 0, 1,
            // 2 … with no gaps or repeats.
            return id >= 0 && id < all.Count && all[id].Id == id ? all[id] : null;
        }

        private void Awake()
        {
            s_All.Add(this);
            s_Sorted = false;
            // m_ShownEmpty starts false, so a first SetLeft to zero still hides and darkens.
            Left = Charges;
        }

        private void OnDestroy()
        {
            s_All.Remove(this);
            s_Sorted = false;
        }

        public void SetLeft(int left)
        {
            Left = left;
            // Only a change between empty and not empty touches the scene. Count changes alone
            // cost nothing.
            if (Empty == m_ShownEmpty)
            {
                return;
            }
            m_ShownEmpty = Empty;
            foreach (GameObject o in HideWhenEmpty)
            {
                if (o != null)
                {
                    o.SetActive(!m_ShownEmpty);
                }
            }
            if (m_Block == null)
            {
                m_Block = new MaterialPropertyBlock();
            }
            foreach (Renderer r in DarkenWhenEmpty)
            {
                if (r == null)
                {
                    continue;
                }
                if (m_ShownEmpty)
                {
                    // A property block darkens this renderer to 45% of its material's colour
                    // without changing the shared material.
                    m_Block.SetColor(s_Color, r.sharedMaterial.color * 0.45f);
                    r.SetPropertyBlock(m_Block);
                }
                else
                {
                    // A null block restores the material's own colour.
                    r.SetPropertyBlock(null);
                }
            }
        }

        // Closest surface distance, for picking the nearest when two are in range.
        // Concave mesh colliders are measured by their bounds.
        public float DistanceFrom(Vector3 p)
        {
            float best = float.MaxValue;
            // With no colliders, the distance stays float.MaxValue, so this is never the nearest.
            foreach (Collider col in GetComponentsInChildren<Collider>())
            {
                Vector3 closest;
                if (col is MeshCollider mc && !mc.convex)
                {
                    // Collider.ClosestPoint does not accept concave mesh colliders, so their
                    // bounding box is used. That can read closer than the real surface.
                    closest = col.bounds.ClosestPoint(p);
                }
                else
                {
                    closest = col.ClosestPoint(p);
                }
                best = Mathf.Min(best, Vector3.Distance(p, closest));
            }
            return best;
        }

    }
}
