using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyteren
{
	/// <summary>
	/// Shows the look for the settler's trade and plays the clip that matches
	/// what it is doing, with the matching prop in hand.
	/// </summary>
	public class SettlerLook : MonoBehaviour
	{
		public GameObject[] Looks = Array.Empty<GameObject>();

		/// <summary>The prop shown for a clip; an empty name shows none.</summary>
		private static readonly Dictionary<string, string> s_Prop = new Dictionary<string, string>
		{
			{ "Chop", "Prop_Axe" }, { "Mine", "Prop_Pick" }, { "Gather", "Prop_Sickle" },
			{ "Fish", "Prop_Rod" }, { "Bench", "Prop_Hammer" }, { "Eat", "Prop_Bowl" },
			{ "Give", "Prop_Parcel" }, { "Hand", "" },
		};

		/// <summary>
		/// Indexed by trade 0 to 3, in the same order ToolFor returns for Chop, Mine, Gather and
		/// Fish.
		/// </summary>
		private static readonly string[] s_TradeProp = { "Prop_Axe", "Prop_Pick", "Prop_Sickle", "Prop_Rod" };
		/// <summary>
		/// One past the trade tools, so it never clashes with a trade index.
		/// </summary>
		public const int HammerTool = 4;
		public const int NoTool = -1;

		/// <summary>
		/// The tool a settler carries: the trade's own without a job, otherwise
		/// the one its job's clip uses.
		/// </summary>
		public static int ToolFor(int trade, string jobKind, string jobTarget, bool byHand)
		{
			// With no job, the tool index is simply the trade.
			if (jobKind == null) return trade;
			string clip = JobClip(jobKind, jobTarget, byHand);
			// Any other clip ("Bench") gets the hammer.
			return clip == "Chop" ? 0 : clip == "Mine" ? 1
				: clip == "Gather" ? 2
				: clip == "Fish" ? 3 : clip == "Hand" ? NoTool : HammerTool;
		}

		public Transform LookRoot { get; private set; }
		/// <summary>The right hand's tool socket on the active look.</summary>
		public Transform HandSlot { get; private set; }

		private Animation m_Anim;
		private PlayerMotor m_Motor;
		private Renderer[] m_Props = Array.Empty<Renderer>();
		private string m_Clip;
		private string m_OneShot;
		private float m_OneShotUntil;
		private int m_Trade = -1;
		private float m_AirSince = -1f;

		private void Awake()
		{
			m_Motor = GetComponent<PlayerMotor>();
		}

		/// <summary>Shows the chosen look's mesh and its Animation. Called whenever m_Motor.Trade changes.</summary>
		public void SetTrade(int trade)
		{
			if (Looks.Length == 0) return;
			// An out-of-range trade shows the nearest look: trade 5 with four looks shows look 3.
			trade = Mathf.Clamp(trade, 0, Looks.Length - 1);
			if (trade == m_Trade) return;
			m_Trade = trade;
			for (int i = 0; i < Looks.Length; i++)
			{
				if (Looks[i] != null) Looks[i].SetActive(i == trade);
			}
			m_Anim = Looks[trade].GetComponent<Animation>();
			LookRoot = Looks[trade].transform;
			HandSlot = null;
			foreach (var t in Looks[trade].GetComponentsInChildren<Transform>(true))
			{
				if (t.name == "handslot.r") { HandSlot = t; break; }
			}
			m_Props = Props(Looks[trade]);
			// Cleared so Update starts a clip on the new look.
			m_Clip = null;
		}

		/// <summary>Plays a one-shot clip on the settlers owned by the client.</summary>
		public static void Act(ulong client, string clip)
		{
			foreach (PlayerMotor m in PlayerMotor.All)
			{
				if (m != null && m.OwnerClientId == client && m.TryGetComponent(out SettlerLook lk)) lk.PlayOnce(clip);
			}
		}

		private void PlayOnce(string clip)
		{
			if (m_Anim == null || m_Anim[clip] == null) return;
			m_OneShot = clip;
			m_OneShotUntil = Time.time + m_Anim[clip].length;
			// Cleared so Update starts the one-shot even if the same clip was playing.
			m_Clip = null;
		}

		public static string JobClip(string kind, string target, bool byHand = false)
		{
			if (kind == "Gather")
			{
				if (byHand) return "Hand";
				return target == "Log" ? "Chop" : target == "Ore" ? "Mine" : target == "Fish" ? "Fish" : "Gather";
			}
			if (kind == "SearchCat") return "Hand";
			return "Bench";
		}

		public static SettlerLook Of(PlayerMotor m)
		{
			return m != null && m.TryGetComponent(out SettlerLook lk) ? lk : null;
		}

		private string Pick()
		{
			// A one-shot outranks everything else until its length has passed.
			if (m_OneShot != null && Time.time < m_OneShotUntil) return m_OneShot;
			m_OneShot = null;

			// Airborne for more than a moment: the jump pose.
			bool grounded = Physics.SphereCast(transform.position, 0.3f, Vector3.down, out _, 0.7f, ~0, QueryTriggerInteraction.Ignore);
			// -1 means grounded. Otherwise this holds the time the settler first left the ground.
			m_AirSince = grounded ? -1f : (m_AirSince < 0f ? Time.time : m_AirSince);
			// The 0.12 s grace keeps small drops and steps from flashing the jump pose.
			if (m_AirSince >= 0f && Time.time - m_AirSince > 0.12f) return "Jump";

			// A job outranks waving and movement. Off-trade gathering shows the bare-hand clip.
			if (Economy.Instance is var eco && eco != null && eco.Settlers.TryGetValue(m_Motor.OwnerClientId, out var s) && s.JobKind != null)
				return JobClip(s.JobKind, s.JobTarget, s.JobKind == "Gather" && s.JobOffTrade);
			if (m_Motor.Waving.Value) return "Wave";

			float v = m_Motor.FlatSpeed;
			// 5.4 lies between WalkSpeed (4.5) and RunSpeed (7), so only sprinting plays Run.
			return v > 5.4f ? "Run" : v > 0.35f ? "Walk" : "Idle";
		}

		private void Update()
		{
			if (m_Motor == null || !m_Motor.IsSpawned) return;
			if (m_Trade != m_Motor.Trade.Value) SetTrade(m_Motor.Trade.Value);
			if (m_Anim == null) return;

			string want = Pick();
			if (want != m_Clip && m_Anim[want] != null)
			{
				// The jump and one-shots cut in faster and restart from their first frame.
				Play(m_Anim, want, want == "Jump" || want == m_OneShot ? 0.08f : 0.2f, want == "Jump" || want == m_OneShot);
				ShowProp(m_Props, want, m_Trade);
				m_Clip = want;
			}

			// The stride follows speed: at 4.5 m/s Walk plays at 1.5x.
			if (m_Clip == "Walk") m_Anim["Walk"].speed = Mathf.Clamp(m_Motor.FlatSpeed / 3f, 0.6f, 1.6f);
			else if (m_Clip == "Run") m_Anim["Run"].speed = Mathf.Clamp(m_Motor.FlatSpeed / PlayerMotor.WalkSpeed, 1.0f, 1.7f);
		}

		private static void Play(Animation anim, string clip, float fade, bool restart)
		{
			AnimationState st = anim[clip];
			// These three hold their last frame. All other clips loop.
			st.wrapMode = clip == "Jump" || clip == "Give" || clip == "Eat" ? WrapMode.ClampForever : WrapMode.Loop;
			if (restart) st.time = 0f;
			anim.CrossFade(clip, fade);
		}

		private static Renderer[] Props(GameObject look)
		{
			var list = new List<Renderer>();
			foreach (var r in look.GetComponentsInChildren<Renderer>(true))
			{
				if (r.name.StartsWith("Prop_")) list.Add(r);
			}
			return list.ToArray();
		}

		private static void ShowProp(Renderer[] props, string clip, int trade)
		{
			if (!s_Prop.TryGetValue(clip, out string want))
				want = trade >= 0 && trade < s_TradeProp.Length ? s_TradeProp[trade] : "";
			// An empty name matches no "Prop_" renderer, so every prop is hidden.
			foreach (var r in props) r.enabled = r.name == want;
		}

		/// <summary>
		/// A standalone copy of a look, playing one clip. `at` freezes it at that
		/// normalized point of the clip; a negative value leaves it running.
		/// </summary>
		public static GameObject Display(GameObject look, Vector3 pos, Quaternion rot, string clip, float at)
		{
			// The look's own local rotation is kept on top of rot.
			var copy = UnityEngine.Object.Instantiate(look, pos, rot * look.transform.localRotation);
			copy.SetActive(true);
			var anim = copy.GetComponent<Animation>();
			ShowProp(Props(copy), clip, -1);
			if (anim != null && anim[clip] != null)
			{
				Play(anim, clip, 0f, true);
				// Speed 0 holds the pose at that point.
				if (at >= 0f) { anim[clip].normalizedTime = at; anim[clip].speed = 0f; }
			}
			return copy;
		}
	}
}
