/*
 * Drives a day cycle on the directional light it sits on, from a fraction of the day between 0 and
 * 1. DayFraction picks that fraction from a demo override, the economy's clock, or a menu value.
 * Update finds the keyframe pair around it in T and eases every table by the same weight u. The
 * result sets the sun's angle, intensity and colour, the ambient and fog colours, global sky
 * shader values, the sea material, and the brightness of every point light gathered once in Awake.
 */
using UnityEngine;

namespace Cyteren
{
    [RequireComponent(typeof(Light))]
    public class DayNight : MonoBehaviour
    {
        /// <summary>
        /// Negative means unset; a value of 0 or more overrides the computed day fraction.
        /// </summary>
        public static float DemoTime = -1f;
        /// <summary>
        /// Used only when no spawned economy has started a day; if it is also negative, 0.3 is the
        /// fallback.
        /// </summary>
        public static float MenuTime = -1f;
        public Material LampMaterial;
        public Material SeaMaterial;

        /// <summary>
        /// Keyframe times for all tables below; each table has one entry per time, and the last
        /// entry repeats the first so the cycle closes.
        /// </summary>
        static readonly float[] T = { 0f, 0.10f, 0.45f, 0.80f, 0.88f, 0.92f, 0.985f, 1f };
        static readonly float[] Elev = { 4f, 22f, 58f, 22f, 2f, -14f, -14f, 4f };
        static readonly float[] Intensity = { 0.55f, 0.82f, 0.95f, 0.80f, 0.45f, 0.24f, 0.24f, 0.55f };
        static readonly Color[] SunCol = { C("#ffb27a"), C("#ffe2bf"), C("#fff3e0"), C("#ffd2a0"), C("#ff9466"), C("#8fa6ff"), C("#8fa6ff"), C("#ffb27a") };
        static readonly Color[] Sky    = { C("#f2c3a0"), C("#f3dcc4"), C("#ece3d2"), C("#f3cfa6"), C("#f0a98c"), C("#34406a"), C("#34406a"), C("#f2c3a0") };
        static readonly Color[] Zenith = { C("#8fa3c8"), C("#86abd3"), C("#79a6d6"), C("#8a9cc4"), C("#6d6f9e"), C("#141c33"), C("#141c33"), C("#8fa3c8") };
        static readonly Color[] Cloud  = { C("#f4b6a6"), C("#fbe9de"), C("#fffaf2"), C("#f7c4a4"), C("#e99a9a"), C("#3a4466"), C("#3a4466"), C("#f4b6a6") };
        static readonly float[] Glow = { 1.4f, 0.8f, 0.5f, 1.0f, 1.7f, 0.35f, 0.35f, 1.4f };
        static readonly int s_Zenith = Shader.PropertyToID("_SbSkyZenith");
        static readonly int s_Horizon = Shader.PropertyToID("_SbSkyHorizon");
        static readonly int s_Ground = Shader.PropertyToID("_SbSkyGround");
        static readonly int s_SunCol = Shader.PropertyToID("_SbSunCol");
        static readonly int s_SunDir = Shader.PropertyToID("_SbSunDir");
        static readonly int s_CloudCol = Shader.PropertyToID("_SbCloudCol");
        static readonly int s_SunSize = Shader.PropertyToID("_SbSunSize");
        static readonly int s_CloudAmt = Shader.PropertyToID("_SbCloudAmt");
        static readonly int s_Glow = Shader.PropertyToID("_SbGlow");
        static readonly int s_Lamp = Shader.PropertyToID("_SbLamp");
        static readonly Color[] AmbSky = { C("#7a7090"), C("#6f7d99"), C("#7486a3"), C("#76708a"), C("#5f4f6e"), C("#2b3654"), C("#2b3654"), C("#7a7090") };
        static readonly Color[] AmbEq = { C("#9a7d6c"), C("#8c7f6c"), C("#918672"), C("#94785e"), C("#7a5650"), C("#273049"), C("#273049"), C("#9a7d6c") };
        static readonly Color[] AmbGround = { C("#3d3630"), C("#3a392e"), C("#3c3b30"), C("#3d342a"), C("#33282a"), C("#141a29"), C("#141a29"), C("#3d3630") };
        static readonly float[] LampGlow = { 0.6f, 0f, 0f, 0.3f, 1.3f, 1.8f, 1.8f, 0.6f };
        static readonly Color[] SeaCol = { C("#3a6f8a"), C("#2f7f96"), C("#2f8199"), C("#33728e"), C("#3a5c7a"), C("#13233b"), C("#13233b"), C("#3a6f8a") };
        static readonly int s_Emission = Shader.PropertyToID("_EmissionColor");

        static Color C(string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out var col);
            return col;
        }

        Light m_Sun;
        Camera m_Cam;
        Light[] m_Lamps = System.Array.Empty<Light>();
        float[] m_LampMax = System.Array.Empty<float>();

        void Awake()
        {
            m_Sun = GetComponent<Light>();
            if (LampMaterial != null) LampMaterial.EnableKeyword("_EMISSION");
            var lamps = new System.Collections.Generic.List<Light>();
            // Includes inactive objects, so lamps disabled at load are still driven later; each
            // lamp's current intensity is kept as its full brightness.
            foreach (var l in FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (l.type == LightType.Point) lamps.Add(l);
            m_Lamps = lamps.ToArray();
            m_LampMax = new float[m_Lamps.Length];
            for (int i = 0; i < m_Lamps.Length; i++) m_LampMax[i] = m_Lamps[i].intensity;
        }

        public static float DayFraction()
        {
            if (DemoTime >= 0f) return DemoTime;
            var eco = Economy.Instance;
            if (eco == null || !eco.IsSpawned || eco.Day <= 0)
                return MenuTime >= 0f ? MenuTime : 0.3f;
            // Elapsed time over the day length, clamped so a day running past its length stays at
            // 1.
            return Mathf.Clamp01((float)(eco.Now - eco.DayStartedAt) / Economy.DayLength);
        }

        public static string Part(float f)
        {
            if (f < 0.1f) return "Dawn";
            if (f < 0.35f) return "Morning";
            if (f < 0.55f) return "Noon";
            if (f < 0.8f) return "Afternoon";
            if (f < 0.9f) return "Dusk";
            return "Night";
        }

        void Update()
        {
            float f = DayFraction();
            int k = 0;
            while (k < T.Length - 2 && f > T[k + 1]) k++;
            float u = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(T[k], T[k + 1], f));

            float elev = Mathf.Lerp(Elev[k], Elev[k + 1], u);
            // Below 6 degrees the angle is remapped rather than used: 6 stays 6, 4 becomes 8.9 and
            // -14 becomes 35, so the light never dips under the horizon.
            if (elev < 6f) elev = Mathf.Lerp(6f, 35f, Mathf.InverseLerp(6f, -14f, elev));
            // Azimuth moves linearly with f, not eased, from -170 to -40 degrees.
            float azim = Mathf.Lerp(-170f, -40f, f);
            transform.rotation = Quaternion.Euler(elev, azim, 0f);

            m_Sun.intensity = Mathf.Lerp(Intensity[k], Intensity[k + 1], u);
            m_Sun.color = Color.Lerp(SunCol[k], SunCol[k + 1], u);

            var up = Color.Lerp(Sky[k], Sky[k + 1], u);
            RenderSettings.ambientSkyColor = Color.Lerp(AmbSky[k], AmbSky[k + 1], u);
            RenderSettings.ambientEquatorColor = Color.Lerp(AmbEq[k], AmbEq[k + 1], u);
            RenderSettings.ambientGroundColor = Color.Lerp(AmbGround[k], AmbGround[k + 1], u);
            RenderSettings.fogColor = up;
            // Camera.main is looked up again each frame while no camera has been found.
            if (m_Cam == null) m_Cam = Camera.main;
            if (m_Cam != null) m_Cam.backgroundColor = up;

            Shader.SetGlobalColor(s_Horizon, up);
            Shader.SetGlobalColor(s_Zenith, Color.Lerp(Zenith[k], Zenith[k + 1], u));
            Shader.SetGlobalColor(s_Ground, Color.Lerp(SeaCol[k], SeaCol[k + 1], u) * 0.8f);
            Shader.SetGlobalColor(s_CloudCol, Color.Lerp(Cloud[k], Cloud[k + 1], u));
            Shader.SetGlobalColor(s_SunCol, m_Sun.color);
            // Points from the scene toward the sun, opposite to the light's forward direction.
            Shader.SetGlobalVector(s_SunDir, -transform.forward);
            Shader.SetGlobalFloat(s_SunSize, 0.0007f);
            Shader.SetGlobalFloat(s_CloudAmt, 0.85f);
            Shader.SetGlobalFloat(s_Glow, Mathf.Lerp(Glow[k], Glow[k + 1], u));

            if (SeaMaterial != null)
                SeaMaterial.color = Color.Lerp(SeaCol[k], SeaCol[k + 1], u);

            float lamp = Mathf.Lerp(LampGlow[k], LampGlow[k + 1], u);
            if (LampMaterial != null) LampMaterial.SetColor(s_Emission, new Color(1f, 0.75f, 0.35f) * lamp);
            Shader.SetGlobalFloat(s_Lamp, lamp);
            for (int i = 0; i < m_Lamps.Length; i++)
            {
                var l = m_Lamps[i];
                if (l == null) continue;
                // A LampGlow of 1.8, the night value, gives each lamp its Awake intensity; at 0.6
                // it gets a third, and below 0.05 the light is switched off.
                l.intensity = m_LampMax[i] * Mathf.Clamp01(lamp / 1.8f);
                l.enabled = lamp > 0.05f;
            }
        }
    }
}
