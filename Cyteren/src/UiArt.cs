using UnityEngine;
using System.Collections.Generic;

namespace Cyteren
{
    // Runtime art for the UI: fonts for the letters, the logo, named textures
    // and one badge per trade.
    public class UiArt : MonoBehaviour
    {
        public static UiArt Instance { get; private set; }
        public string[] Names = new string[0];
        public Texture2D[] Textures = new Texture2D[0];
        public Texture2D[] Badges = new Texture2D[0];   // one per trade index
        readonly Dictionary<string, Texture2D> m_Tex = new Dictionary<string, Texture2D>();
        // Name -> texture lookup, built once.
        void Awake()
        {
            // The most recent Awake becomes the shared instance.
            Instance = this;
            // Pairs names and textures by index up to the shorter array. A repeated name keeps the
            // later texture.
            for (int i = 0; i < Names.Length && i < Textures.Length; i++) m_Tex[Names[i]] = Textures[i];
        }
        /// <summary>
        /// Returns null when there is no instance or the name is unknown.
        /// </summary>
        public static Texture2D Tex(string name) =>
            Instance != null && Instance.m_Tex.TryGetValue(name, out var t) ? t : null;
        /// <summary>
        /// Returns null when there is no instance or the trade index is out of range.
        /// </summary>
        public static Texture2D Badge(int trade) =>
            Instance != null && trade >= 0 && trade < Instance.Badges.Length ? Instance.Badges[trade] : null;
        public Font Regular, Bold;
        public Texture2D Logo;
    }
}
