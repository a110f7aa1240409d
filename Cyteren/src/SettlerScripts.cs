using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Cyteren
{
	/// <summary>
	/// Local player input. Yaw is mouse-look driven; movement is relative to yaw.
	/// Jump and Wave are one-shot: latched on KeyDown, returned once by Tick(), then
	/// cleared, so fixed-step sampling never misses a single-frame keypress.
	/// </summary>
	public class HumanInput : IPlayerInput
	{
		public const float DefaultSensitivity = 2.2f;
		/// <summary>
		/// Degrees of yaw per unit of the "Mouse X" axis. It is static, so every HumanInput shares
		/// it.
		/// </summary>
		public static float Sensitivity = DefaultSensitivity;

		public static HumanInput Current { get; private set; }

		private bool m_JumpLatch;
		private bool m_WaveLatch;

		public HumanInput(float yaw)
		{
			Yaw = yaw;
			// The most recently constructed instance.
			Current = this;
		}

		public Vector3 Move { get; private set; }
		public float Yaw { get; private set; }
		public bool Sprint { get; private set; }
		public bool Jump { get; private set; }
		public bool Wave { get; private set; }

		public void SetYaw(float yaw) { Yaw = yaw; }

		/// <summary>True while the cursor is captured; movement and keys are inert otherwise.</summary>
		public static bool Captured => Cursor.lockState == CursorLockMode.Locked;

		/// <summary>Reads mouse look and latches one-shot key presses.</summary>
		public void Poll()
		{
			// While the cursor is free, presses are not latched, so they are lost rather than
			// queued.
			if (!Captured) return;
			Yaw += Input.GetAxis("Mouse X") * Sensitivity;
			if (Input.GetKeyDown(KeyCode.Space)) m_JumpLatch = true;
			if (Input.GetKeyDown(KeyCode.Q)) m_WaveLatch = true;
		}

		public void Tick(float dt)
		{
			bool captured = Captured;
			float ax = captured ? Input.GetAxisRaw("Horizontal") : 0f;
			float az = captured ? Input.GetAxisRaw("Vertical") : 0f;
			// The clamp keeps diagonals at walking speed: (1, 0, 1) becomes length 1, not 1.41.
			Move = Quaternion.Euler(0f, Yaw, 0f) * Vector3.ClampMagnitude(new Vector3(ax, 0f, az), 1f);
			Sprint = captured && Input.GetKey(KeyCode.LeftShift);

			// Read then clear, so one press gives exactly one tick with Jump true.
			Jump = m_JumpLatch;
			m_JumpLatch = false;

			Wave = m_WaveLatch;
			m_WaveLatch = false;
		}
	}

	/// <summary>
	/// A wandering bot for playtests: it walks to random points on the shell, jumps
	/// when stuck and waves now and then. Deterministic per client.
	/// </summary>
	public class Bot : IPlayerInput
	{
		private readonly PlayerMotor m_Me;
		private readonly System.Random m_Rng;
		private Vector3 m_Target;
		private float m_NextPick;
		private float m_StuckFor;
		private float m_NextWave;
		private float m_NextEdge;
		private bool m_GoingOver;
		private int m_SplashesSeen;

		public Vector3 Move { get; private set; }
		public float Yaw { get; private set; }
		public bool Sprint { get; private set; }
		public bool Jump { get; private set; }
		public bool Wave { get; private set; }

		/// <summary>Client 1's bot walks over the edge every while and is put back after the splash.</summary>
		public bool EdgeTester { get; }

		public Bot(PlayerMotor me)
		{
			m_Me = me;
			// The seed depends only on the owner id, so a given client always gets the same run.
			// Client 2 seeds 1000 + 2 * 7919 = 16838.
			m_Rng = new System.Random(1000 + (int)me.OwnerClientId * 7919);
			EdgeTester = me.OwnerClientId == 1;
			// The first wave comes 10 to 20 s in.
			m_NextWave = 10f + (float)m_Rng.NextDouble() * 10f;
			m_NextEdge = 25f;
		}

		private float Rand(float a, float b) { return a + (float)m_Rng.NextDouble() * (b - a); }

		public void Tick(float dt)
		{
			Move = Vector3.zero;
			Jump = false;
			Wave = false;
			// Bots stay still until the expected number of settlers has spawned.
			if (Boot.Instance != null && PlayerMotor.All.Count < Boot.Instance.Expect) return;

			float now = Time.time;
			Vector3 p = m_Me.transform.position;

			if (EdgeTester && !m_GoingOver && now > m_NextEdge)
			{
				m_GoingOver = true;
				float a = Rand(0f, 360f);
				// A normalized radius of 1.05 lies past the dome's edge (1), so reaching it means
				// walking off.
				m_Target = Shell.At(a, 1.05f);
				m_NextPick = now + 40f;
			}

			if (!m_GoingOver && (now > m_NextPick || Flat(m_Target - p).magnitude < 2f))
			{
				float a = Rand(0f, 360f);
				// The square root spreads targets evenly by area rather than bunching them at the
				// centre.
				float r = Mathf.Sqrt(Rand(0f, 1f)) * Shell.WalkR;
				m_Target = Shell.At(a, r);
				m_NextPick = now + Rand(15f, 35f);
			}
			// A new splash ends the trip. The next edge walk comes 45 s later, and m_NextPick = 0
			// forces a fresh target on the next tick.
			if (m_GoingOver && m_Me.Splashes > m_SplashesSeen)
			{
				m_SplashesSeen = m_Me.Splashes;
				m_GoingOver = false;
				m_NextEdge = now + 45f;
				m_NextPick = 0f;
			}

			Vector3 dir = Flat(m_Target - p);
			// Inside 0.5 m the bot stands and keeps its last Yaw and Sprint.
			if (dir.sqrMagnitude > 0.25f)
			{
				Move = dir.normalized;
				// Atan2(x, z) gives yaw 0 along +z, matching Quaternion.Euler(0, yaw, 0).
				Yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
				Sprint = dir.magnitude > 40f;
			}

			// Stuck means trying to move but covering under 0.6 m/s. After 0.8 s of that it jumps,
			// and off an edge trip it retargets half a second later.
			if (Move.sqrMagnitude > 0.1f && m_Me.FlatSpeed < 0.6f) m_StuckFor += dt;
			else m_StuckFor = 0f;
			if (m_StuckFor > 0.8f)
			{
				Jump = true;
				m_StuckFor = 0f;
				if (!m_GoingOver) m_NextPick = now + 0.5f;
			}

			if (now > m_NextWave)
			{
				Wave = true;
				m_NextWave = now + Rand(15f, 30f);
			}
		}

		private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
	}

	[RequireComponent(typeof(Rigidbody), typeof(CapsuleCollider))]
	public class PlayerMotor : NetworkBehaviour
	{
		public const float WalkSpeed = 4.5f;
		public const float RunSpeed = 7f;
		/// <summary>
		/// From standstill this reaches WalkSpeed in 4.5 / 30 = 0.15 s.
		/// </summary>
		public const float Accel = 30f;
		public const float JumpSpeed = 5.6f;
		public const float StepHeight = 0.45f;
		public const float StepUpSpeed = 3.2f;
		public const float EyeHeight = 0.65f;

		/// <summary>
		/// Every spawned settler, owned or not. Spawn adds to it and despawn removes from it.
		/// </summary>
		public static readonly List<PlayerMotor> All = new List<PlayerMotor>();
		public static PlayerMotor Local { get; private set; }

		public readonly NetworkVariable<byte> Trade = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
		public readonly NetworkVariable<bool> Waving = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

		/// <summary>Renderers whose material takes the trade tint.</summary>
		public Renderer[] TradeTinted;

		/// <summary>Lowest and highest heights the owner has been at.</summary>
		public float MinY { get; private set; } = float.MaxValue;
		public float MaxY { get; private set; } = float.MinValue;

		/// <summary>The settler's body meshes.</summary>
		public Renderer[] BodyRenderers;
		/// <summary>Shoulder pivot raised while waving; may be null.</summary>
		public Transform Arm;

		private Rigidbody m_Body;
		private Vector3 m_LastPos;
		private float m_Yaw;
		private float m_WaveUntil;
		private float m_ArmAngle;
		private bool m_Grounded;

		public IPlayerInput Input { get; set; }
		/// <summary>Facing yaw: the local player's mouse-look for camera, otherwise the movement yaw.</summary>
		public float ViewYaw => (Input as HumanInput)?.Yaw ?? m_Yaw;

		public float FlatSpeed { get; private set; }
		public int Splashes { get; private set; }
		public int ThroughShell { get; private set; }
		/// <summary>Horizontal distance walked by the owner.</summary>
		public float Walked { get; private set; }

		private void Awake()
		{
			m_Body = GetComponent<Rigidbody>();
		}

		public override void OnNetworkSpawn()
		{
			All.Add(this);
			Debug.Log($"[SB] Settler {OwnerClientId} spawned (owner={IsOwner}), {All.Count} settlers");
			// Only the owner simulates. Other copies are kinematic, so local physics never pushes
			// them.
			m_Body.isKinematic = !IsOwner;
			m_Body.interpolation = IsOwner ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;

			// Every copy, owned or not, tints on each change and once now for the value it already
			// has.
			Trade.OnValueChanged += (_, t) => Tint(t);
			Tint(Trade.Value);
			m_LastPos = transform.position;

			if (!IsOwner) return;
			Local = this;

			// The trade wraps by client id: client 5 gets 5 % 4 = 1.
			Trade.Value = (byte)(NetworkManager.LocalClientId % (ulong)Shell.TradeNames.Length);
			// There are eight spawn points, so client 9 shares point 1 with client 1.
			Vector3 spawn = Shell.SpawnPoint((int)(NetworkManager.LocalClientId % 8));
			// The yaw faces from the spawn point towards the dome's centre. It must be set before
			// the inputs below, which take it.
			m_Yaw = Mathf.Atan2(-spawn.x, -spawn.z) * Mathf.Rad2Deg;
			// An input assigned before spawn is kept.
			if (Input == null)
			{
				Boot boot = Boot.Instance;
				if (boot != null && (boot.Crafter || boot.Team)) Input = new StandStill(m_Yaw);
				else if (boot != null && boot.BotMode && boot.ClimbTest) Input = new ClimbTest(this);
				else Input = boot != null && boot.BotMode ? new Bot(this) : new HumanInput(m_Yaw);
			}
			Teleport(spawn);
		}

		public override void OnNetworkDespawn()
		{
			All.Remove(this);
			Debug.Log($"[SB] Settler {OwnerClientId} despawned, {All.Count} settlers");
			if (Local == this) Local = null;
		}

		private void Tint(byte trade)
		{
			if (TradeTinted == null) return;
			var color = Shell.TradeColors[trade % Shell.TradeColors.Length];
			foreach (var r in TradeTinted)
			{
				if (r != null) r.material.color = color;
			}
		}

		public void Teleport(Vector3 pos)
		{
			// Body and transform are both set so the move applies at once. Velocity is zeroed so
			// the speed of a fall does not carry over, and the last position too, so the jump
			// counts as neither walking nor speed.
			m_Body.position = pos;
			transform.position = pos;
			m_LastPos = pos;
			m_Body.linearVelocity = Vector3.zero;
		}

		private void Update()
		{
			// While waving the arm is raised and rocks; the owner ends the wave
			// once its time is up.
			float target = Waving.Value ? 160f + Mathf.Sin(Time.time * 12f) * 18f : 0f;
			// At 600°/s, raising the arm to 160° takes about 0.27 s.
			m_ArmAngle = Mathf.MoveTowards(m_ArmAngle, target, 600f * Time.deltaTime);
			if (Arm != null) Arm.localRotation = Quaternion.Euler(0f, 0f, m_ArmAngle);

			// Only the owner may write Waving.
			if (IsOwner && Waving.Value && Time.time > m_WaveUntil) Waving.Value = false;
		}

		private void FixedUpdate()
		{
			Vector3 p = transform.position;
			Vector3 moved = p - m_LastPos;
			moved.y = 0f;
			// This runs before the owner check, so remote copies also get a FlatSpeed for their
			// animation.
			FlatSpeed = moved.magnitude / Time.fixedDeltaTime;
			m_LastPos = p;

			if (!IsSpawned || !IsOwner || Input == null) return;

			Walked += moved.magnitude;
			MinY = Mathf.Min(MinY, p.y);
			MaxY = Mathf.Max(MaxY, p.y);

			Input.Tick(Time.fixedDeltaTime);
			m_Yaw = Input.Yaw;

			if (Input.Wave)
			{
				Waving.Value = true;
				m_WaveUntil = Time.time + 2f;
			}

			// A 0.3 m sphere cast 0.7 m down from the body's centre, ignoring triggers.
			m_Grounded = Physics.SphereCast(p, 0.3f, Vector3.down, out _, 0.7f, ~0, QueryTriggerInteraction.Ignore);
			Vector3 want = Input.Move * (Input.Sprint ? RunSpeed : WalkSpeed);
			Vector3 vel = m_Body.linearVelocity;

			// Step up a low ledge: something steep just ahead near the feet, and
			// nothing ahead at step height above it.
			if (m_Grounded && want.sqrMagnitude > 0.1f && vel.y < StepUpSpeed)
			{
				Vector3 fwd = want.normalized;
				// The ray height sits 0.78 m below the body's centre.
				Vector3 knee = p + Vector3.up * -0.78f;
				// Only static geometry steeper than 60° (normal.y < 0.5) counts as a step.
				// Rigidbodies never do.
				if (Physics.Raycast(knee, fwd, out var below, 0.6f, ~0, QueryTriggerInteraction.Ignore)
					&& below.rigidbody == null && below.normal.y < 0.5f
					&& !Physics.Raycast(knee + Vector3.up * StepHeight, fwd, 0.75f, ~0, QueryTriggerInteraction.Ignore))
				{
					vel.y = StepUpSpeed;
				}
			}

			// The change is capped at Accel * dt per step, 0.6 m/s at a 0.02 s step. Vertical
			// speed is left to gravity, step-up or jump.
			Vector3 horiz = Vector3.MoveTowards(new Vector3(vel.x, 0f, vel.z), want, Accel * Time.fixedDeltaTime);
			m_Body.linearVelocity = new Vector3(horiz.x, vel.y, horiz.z);
			// A jump overrides any step-up speed set above.
			if (Input.Jump && m_Grounded)
			{
				m_Body.linearVelocity = new Vector3(horiz.x, JumpSpeed, horiz.z);
			}

			m_Body.MoveRotation(Quaternion.Euler(0f, m_Yaw, 0f));

			// Inside normalized radius 0.91 and over 1.5 m below the dome: the settler has dropped
			// through and is put back above that spot. The return skips the splash check.
			if (Shell.R(p.x, p.z) < 0.91f && p.y < Shell.Y(p.x, p.z) - 1.5f)
			{
				ThroughShell++;
				Debug.LogWarning($"[SB] Settler {OwnerClientId} fell through the shell at {p}");
				Teleport(Shell.Surface(p.x, p.z) + Vector3.up * 1.3f);
				return;
			}
			// FallY (-2.5) lies above BaseY (-4), so walking off the dome's edge counts as a fall.
			if (p.y < Shell.FallY)
			{
				Splashes++;
				Teleport(Shell.RespawnNear(p));
				Hud.Announce("Splash! You climb back up the rope ladder.");
			}
		}
	}
}
