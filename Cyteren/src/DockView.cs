/*
 * Shows dock construction pieces in proportion to each stage's delivered parts, or for a forced
 * number of completed stages, and redoes the work only when a signature of the deliveries changes.
 */
using UnityEngine;

namespace Cyteren
{
    public class DockView : MonoBehaviour
    {
        public static int ForceStages = -1;
        public GameObject[] Pieces;
        public int[] PieceStage;
        int m_Shown = -1;

        void Update()
        {
            var eco = Economy.Instance;
            int sig = 0;
            if (eco != null)
                foreach (var s in eco.Stages)
                    foreach (var p in s.Parts)
                        sig = sig * 31 + p.Delivered + 7;
            // Forced signatures are -2 or lower, so they never equal the initial -1 and differ for
            // each forced count.
            if (ForceStages >= 0) sig = -2 - ForceStages;
            if (sig == m_Shown) return;
            m_Shown = sig;

            int stages = (object)eco != null ? eco.Stages.Count : 0;
            for (int si = 0; si < 8; si++)
            {
                float frac = 0f;
                if (ForceStages >= 0)
                    frac = si < ForceStages ? 1f : 0f;
                else if (eco != null && si < stages)
                {
                    int have = 0, need = 0;
                    foreach (var p in eco.Stages[si].Parts) { have += Mathf.Min(p.Delivered, p.Need); need += p.Need; }
                    frac = need > 0 ? (float)have / need : 0f;
                }

                int total = 0;
                for (int i = 0; i < Pieces.Length; i++) if (PieceStage[i] == si) total++;
                // The small epsilon keeps an exact fraction like 2/3 of 3 pieces from rounding
                // down to 1; the first onCount pieces of the stage in array order are shown.
                int onCount = Mathf.FloorToInt(frac * total + 1e-4f);
                int idx = 0;
                for (int i = 0; i < Pieces.Length; i++)
                    if (PieceStage[i] == si) Pieces[i].SetActive(idx++ < onCount);
            }
        }
    }
}
