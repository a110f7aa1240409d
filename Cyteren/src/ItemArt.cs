using System.Collections.Generic;
using UnityEngine;

namespace Cyteren
{
	/// <summary>
	/// Item icons and models looked up by item name, plus tool and hand models
	/// looked up by trade. Lookups return null for anything not assigned.
	/// </summary>
	public class ItemArt : MonoBehaviour
	{
		/// <summary>
		/// Set in Awake, so every lookup returns null until this component has woken.
		/// </summary>
		public static ItemArt Instance { get; private set; }

		private void Awake()
		{
			Instance = this;
			// Names, Icons and Models are parallel: a name's index in Names picks its icon and its
			// model. A name listed twice maps to its last index.
			for (int i = 0; i < Names.Length; i++)
				m_Index[Names[i]] = i;
		}

		public string[] Names = System.Array.Empty<string>();

		public Texture2D[] Icons = System.Array.Empty<Texture2D>();

		public GameObject[] Models = System.Array.Empty<GameObject>();

		/// <summary>Tool models indexed by trade.</summary>
		public GameObject[] Tools = System.Array.Empty<GameObject>();

		/// <summary>The model used for the hammer tool.</summary>
		public GameObject Hammer;

		public GameObject[] Hands = System.Array.Empty<GameObject>();

		private readonly Dictionary<string, int> m_Index = new Dictionary<string, int>();

		public static Texture2D Icon(string item)
		{
			if (Instance == null || item == null || !Instance.m_Index.TryGetValue(item, out int slot))
				return null;
			return Instance.Icons[slot];
		}

		/// <summary>
		/// The model drawn for an item, or null if none is assigned.
		/// </summary>
		public static GameObject Model(string item)
		{
			if (Instance == null || item == null || !Instance.m_Index.TryGetValue(item, out int slot))
				return null;
			return Instance.Models[slot];
		}

		/// <summary>
		/// The hand model for a trade, or null if none is assigned.
		/// </summary>
		public static GameObject HandsFor(int trade)
		{
			if (Instance == null || trade < 0 || trade >= Instance.Hands.Length)
				return null;
			return Instance.Hands[trade];
		}

		/// <summary>
		/// A tool's model: the hammer for the hammer tool, otherwise the trade's own tool.
		/// </summary>
		public static GameObject Tool(int trade)
		{
			// HammerTool is tested before Tools is indexed, so trade 4 always gives Hammer. NoTool
			// (-1) falls through to ToolOf and gets null.
			return trade == SettlerLook.HammerTool ? Instance?.Hammer : ToolOf(trade);
		}

		private static GameObject ToolOf(int trade)
		{
			return Instance != null && trade >= 0 && trade < Instance.Tools.Length ? Instance.Tools[trade] : null;
		}
	}
}
