/*
 * Adds a "Pulse" effect node that makes objects swell and flicker in scale, brightness and alpha.
 * PulseReg adds the blueprint to the node database. PulseNode resolves target objects, then adds
 * or reuses a PulseDriver on each and calls Begin. Each frame the driver computes a waveform in
 * Update and applies it to local scale, material colors and any child BeamDriver. Stop, which
 * OnDisable and OnDestroy also call, puts back the captured scale, colors and beam pulse. Drivers
 * register themselves in the static Active list while running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using UnityEngine;

namespace AlroTec
{

	/// <summary>
	/// Option strings shown in the node's dropdowns. Each helper below tests a channel string, e.g.
	/// "Scale + brightness" gives scale and brightness but not alpha.
	/// </summary>
	public static class PulseX
	{
		public const string KeyPulse = "PULSE";

		public static readonly string[] Targets = { "Connected object", "Me (whole unit)", "My main target" };
		public static readonly string[] Channels = { "Scale only", "Brightness only", "Alpha only", "Scale + brightness", "Scale + brightness + alpha" };
		public static readonly string[] Axes = { "All axes", "X + Y only (thickness of a Z beam)", "Z only (length)" };

		public const string TargetConnected = "Connected object";
		public const string TargetMe = "Me (whole unit)";
		public const string TargetMainTarget = "My main target";

		public const string ChScale = "Scale only";
		public const string ChBright = "Brightness only";
		public const string ChAlpha = "Alpha only";
		public const string ChScaleBright = "Scale + brightness";
		public const string ChAll = "Scale + brightness + alpha";

		public const string AxAll = "All axes";
		public const string AxPerp = "X + Y only (thickness of a Z beam)";
		public const string AxZ = "Z only (length)";

		public static bool HasScale(string ch) { return ch == ChScale || ch == ChScaleBright || ch == ChAll; }
		public static bool HasBright(string ch) { return ch == ChBright || ch == ChScaleBright || ch == ChAll; }
		public static bool HasAlpha(string ch) { return ch == ChAlpha || ch == ChAll; }
	}

	public class PulseDriver : MonoBehaviour
	{
		/// <summary>
		/// Drivers join in Begin and leave in Stop, so the list holds the drivers that are
		/// currently running.
		/// </summary>
		public static readonly List<PulseDriver> Active = new List<PulseDriver>();

		private float _age;
		private Transform _tf;
		private Vector3 _baseScale;
		private bool _baseCaptured;

		private float _amount;
		private float _speed;
		private float _jitter;
		private float _random;
		private float _phase;
		private float _asym;

		private float _seed;
		private bool _doScale;
		private bool _doBright;
		private bool _doAlpha;
		private string _axes;
		private BeamDriver[] _beams = new BeamDriver[0];

		/// <summary>
		/// Parallel lists: the same index gives a material, the color property chosen for it, and
		/// its color at capture time.
		/// </summary>
		private readonly List<Material> _mats = new List<Material>();
		private readonly List<string> _props = new List<string>();
		private readonly List<Color> _baseColors = new List<Color>();

		/// <summary>
		/// A value of -1 means no end time; the driver runs until Stop is called.
		/// </summary>
		private float _endAt = -1f;
		private string _timeMode = "Game time";
		private bool _running;

		public float Amount { get { return _amount; } set { _amount = value; } }
		/// <summary>
		/// Speed is floored at 0.001, and Jitter, Randomness and Asymmetry are clamped to 0..1.
		/// Amount and Phase are not limited.
		/// </summary>
		public float Speed { get { return _speed; } set { _speed = Mathf.Max(0.001f, value); } }
		public float Jitter { get { return _jitter; } set { _jitter = Mathf.Clamp01(value); } }
		public float Randomness { get { return _random; } set { _random = Mathf.Clamp01(value); } }
		public float Phase { get { return _phase; } set { _phase = value; } }
		public float Asymmetry { get { return _asym; } set { _asym = Mathf.Clamp01(value); } }
		public bool Alive { get { return _running; } }

		public void Begin(Renderer[] renderers, string channel, string axes, float amount, float speed,
			float jitter, float randomness, float phase, float asym, float duration, string timeMode)
		{
			// Stop runs first so a previous run's scale, colors and beam values are restored
			// before they are captured again. Calling Begin again therefore restarts cleanly with
			// new settings.
			Stop();
			_mats.Clear(); _props.Clear(); _baseColors.Clear(); _baseCaptured = false;
			_timeMode = timeMode;
			_age = 0f;
			// Child beams, inactive ones included, take this driver as their ExternalPulse.
			// CollectColors skips renderers that carry a BeamDriver, so beams are driven only
			// through SetPulse.
			_beams = GetComponentsInChildren<BeamDriver>(true);
			foreach (var beam in _beams)
				if (beam != null) beam.ExternalPulse = this;

			_doScale = PulseX.HasScale(channel);
			_doBright = PulseX.HasBright(channel);
			_doAlpha = PulseX.HasAlpha(channel);
			_axes = axes;
			Amount = EffectObjectX.Finite(amount, 0.15f);
			Speed = EffectObjectX.Finite(speed, 1.2f);
			Jitter = EffectObjectX.Finite(jitter, 0.25f);
			Randomness = EffectObjectX.Finite(randomness, 0.3f);
			Phase = EffectObjectX.Finite(phase, 0f);
			Asymmetry = EffectObjectX.Finite(asym, 0.5f);

			// A random noise offset lets drivers started in the same frame wobble differently.
			_seed = UnityEngine.Random.value * 100f;
			// Durations up to 0.01 mean forever. Otherwise, for example, duration 2 at time 10
			// ends at 12 on the chosen clock.
			_endAt = duration > 0.01f ? EffectObjectX.Now(_timeMode) + duration : -1f;

			if (_tf == null) _tf = transform;
			if (!_baseCaptured) { _baseScale = _tf.localScale; _baseCaptured = true; }

			if ((_doBright || _doAlpha) && _mats.Count == 0)
				CollectColors(renderers);

			_running = true;
			if (!Active.Contains(this)) Active.Add(this);
		}

		private void CollectColors(Renderer[] renderers)
		{
			_mats.Clear(); _props.Clear(); _baseColors.Clear();
			if (renderers == null) return;
			for (int r = 0; r < renderers.Length; r++)
			{
				Renderer rend = renderers[r];
				if (rend == null) continue;
				if (rend.GetComponent<BeamDriver>() != null) continue;
				Material[] mats;
				// Renderer.materials gives this renderer its own material instances, so color
				// edits do not touch shared materials. A throw here skips just this renderer.
				try { mats = rend.materials; } catch { continue; }
				if (mats == null) continue;
				for (int k = 0; k < mats.Length; k++)
				{
					Material m = mats[k];
					if (m == null) continue;
					string prop = ResolveColorProp(m);
					if (prop == null) continue;
					_mats.Add(m); _props.Add(prop); _baseColors.Add(m.GetColor(prop));
				}
			}
		}

		/// <summary>
		/// Returns the first of _Color, _TintColor or _BaseColor that the material has. With none
		/// it returns null, and that material is left alone.
		/// </summary>
		private static string ResolveColorProp(Material m)
		{
			try
			{
				if (m.HasProperty("_Color")) return "_Color";
				if (m.HasProperty("_TintColor")) return "_TintColor";
				if (m.HasProperty("_BaseColor")) return "_BaseColor";
			}
			catch { }
			return null;
		}

		public void Stop()
		{
			// Removal happens even when not running; the restore below runs only for a driver that
			// was running.
			Active.Remove(this);
			if (!_running) return;
			_running = false;

			if (_doScale && _tf != null && _baseCaptured)
				_tf.localScale = _baseScale;
			// Beams are reset to neutral (1, 1) and released only if this driver still owns them.
			foreach (var beam in _beams)
			{
				if (beam != null && beam.ExternalPulse == this)
				{
					beam.SetPulse(1f, 1f);
					beam.ExternalPulse = null;
				}
			}
			RestoreColors();
		}

		private void RestoreColors()
		{
			for (int i = 0; i < _mats.Count; i++)
			{
				try { if (_mats[i] != null) _mats[i].SetColor(_props[i], _baseColors[i]); } catch { }
			}
		}

		private void OnDisable() { Stop(); }

		private void OnDestroy() { Stop(); }

		private void Update()
		{
			if (!_running) return;
			// The end time is checked before advancing, so the final frame restores originals
			// instead of applying one more step.
			if (_endAt > 0f && EffectObjectX.Now(_timeMode) >= _endAt) { Stop(); return; }

			_age += EffectObjectX.Delta(_timeMode);
			float v = Value(_age);
			// Example with amount 0.15: a wave value of 1 gives 1.15 and -1 gives 0.85. The result
			// is floored at 0, and beams get it only on the enabled channels.
			float mul = Mathf.Max(0f, 1f + _amount * v);

			foreach (var beam in _beams)
				if (beam != null && beam.ExternalPulse == this)
					beam.SetPulse(_doBright ? mul : 1f, _doAlpha ? mul : 1f);

			if (_doScale && _tf != null)
			{
				// Scale never drops below 0.01. "X + Y only" keeps z, "Z only" keeps x and y, and
				// any other axes string scales uniformly.
				float s = 1f + _amount * v;
				if (s < 0.01f) s = 0.01f;
				Vector3 b = _baseScale;
				Vector3 next;
				if (_axes == PulseX.AxPerp) next = new Vector3(b.x * s, b.y * s, b.z);
				else if (_axes == PulseX.AxZ) next = new Vector3(b.x, b.y, b.z * s);
				else next = b * s;
				_tf.localScale = next;
			}

			if (_doBright || _doAlpha)
			{
				for (int i = 0; i < _mats.Count; i++)
				{
					Material m = _mats[i];
					if (m == null) continue;
					try
					{
						// Colors are always computed from the captured base, so frame-to-frame
						// changes do not compound.
						Color c = _baseColors[i];
						if (_doBright)
						{
							float b = 1f + _amount * v;
							if (b < 0f) b = 0f;
							c.r *= b; c.g *= b; c.b *= b;
						}
						if (_doAlpha)
						{
							float a = 1f + _amount * v;
							if (a < 0f) a = 0f;
							c.a *= a;
						}
						m.SetColor(_props[i], c);
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Builds the wave from a sine at _speed cycles per second, offset by phase (1 = one full
		/// cycle), and blends in Perlin noise running 9 times faster. With jitter 0.25 the mix is
		/// 75% sine and 25% noise. Randomness scales the result by a slowly drifting noise factor
		/// of up to 1.4, so values can pass ±1.
		/// </summary>
		private float Value(float t)
		{
			float phase = _phase * Mathf.PI * 2f;

			float sine = Mathf.Sin(Mathf.PI * 2f * _speed * t + phase);

			float w = Mathf.Max(0.01f, _speed) * 9f;
			float fine = Mathf.PerlinNoise(t * w + phase * 3.1f + _seed, 0.37f) * 2f - 1f;

			float v = sine * (1f - Mathf.Clamp01(_jitter)) + fine * Mathf.Clamp01(_jitter);

			if (_random > 0.001f)
			{
				float slow = Mathf.PerlinNoise(t * 0.31f + _seed * 0.5f + phase, 5.1f);
				v *= Mathf.Lerp(1f, slow * 1.4f, Mathf.Clamp01(_random));
			}

			// Asymmetry raises positive values to an exponent below 1 and negative ones to an
			// exponent above 1, which lifts peaks and flattens dips. At 0.5 the exponents are 0.8
			// and 1.35, so 0.5 becomes about 0.57 and -0.5 becomes about -0.39.
			if (_asym > 0.001f)
			{
				float a = Mathf.Clamp01(_asym);
				float posExp = Mathf.Lerp(1f, 0.6f, a);
				float negExp = Mathf.Lerp(1f, 1.7f, a);
				v = v >= 0f ? Mathf.Pow(v, posExp) : -Mathf.Pow(-v, negExp);
			}

			return v;
		}
	}

	public class PulseNode : IBehaviorNode
	{
		public override IEnumerator RunNode(SavedNode savedNode, Landfall.TABS.Unit unit,
			List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
		{
			ValuePool pool = savedNode.GetValuePool(unit);
			pool.ClearValues();

			// Field 0 picks how targets are found. With none, the node warns but still fires its
			// output.
			GameObject[] targets = EffectObjectX.Targets(X.Get(fields, 0, PulseX.TargetConnected), connections, unit);
			if (targets.Length == 0)
				Warn("No target object. Connect a GameObject output to this node.");

			foreach (GameObject target in targets)
			{
				if (target == null) continue;
				DoPulse(target, fields);
				pool.AddValue(target);
			}

			yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
		}

		private static void DoPulse(GameObject host, string[] fields)
		{
			try
			{
				// These field indices follow the field order declared in PulseReg.
				string target = X.Get(fields, 0, PulseX.TargetConnected);
				string channel = X.Get(fields, 1, PulseX.ChScaleBright);
				float amount = X.Num(fields, 2, 0.15f);
				float speed = X.Num(fields, 3, 1.2f);
				float jitter = X.Num(fields, 4, 0.25f);
				float random = X.Num(fields, 5, 0.3f);
				float phase = X.Num(fields, 6, 0f);
				float asym = X.Num(fields, 7, 0.5f);
				float duration = X.Num(fields, 8, 0f);
				string axes = X.Get(fields, 9, PulseX.AxAll);
				string mode = X.Get(fields, 10, "Start or update");
				string timeMode = X.Get(fields, 11, "Game time");

				PulseDriver old = host.GetComponent<PulseDriver>();
				// "Stop and restore" only stops an existing driver and never adds one.
				if (mode == "Stop and restore")
				{
					if (old != null) old.Stop();
					return;
				}

				// Warns when scaling an object that has a DataHandler in its parents.
				if (PulseX.HasScale(channel) && host.GetComponentInParent<DataHandler>() != null)
					Warn("目标 '" + host.name + "' 看起来是个**单位**。" +
						"缩放单位会连布娃娃关节和碰撞体一起缩放，可能出问题。" +
						"只想改亮度/透明度的话，把 Channel 设成 Brightness only。");

				Renderer[] renderers = host.GetComponentsInChildren<Renderer>(true);

				// An existing driver is reused; Begin stops its previous run before applying the
				// new settings.
				PulseDriver driver = host.GetComponent<PulseDriver>();
				if (driver == null) driver = host.AddComponent<PulseDriver>();
				driver.Begin(renderers, channel, axes, amount, speed, jitter, random, phase, asym, duration, timeMode);

				if (AlroTecPlugin.Log != null)
					AlroTecPlugin.Log.LogInfo("(Pulse) " + host.name + " ← " + channel +
						"，幅度 " + (amount * 100f).ToString("0") + "%，慢频 " + speed.ToString("0.##") + "/s" +
						"，抖动 " + (jitter * 100f).ToString("0") + "%，随机 " + (random * 100f).ToString("0") + "%" +
						"，相位 " + phase.ToString("0.##") +
						(duration > 0.01f ? "，时长 " + duration.ToString("0.##") + "s" : "，永久") + "。");
			}
			catch (Exception exc)
			{
				// Errors are logged rather than rethrown, so the remaining targets are still
				// pulsed.
				Warn("出错: " + exc.Message);
			}
		}

		public override ValuePool GetValuePool(SavedNode savedNode, Landfall.TABS.Unit unit,
			List<Node.Connection> connections, string[] fields)
		{
			// This is the same per-unit pool that RunNode fills with the pulsed targets.
			return savedNode.GetValuePool(unit);
		}

		private static void Warn(string msg)
		{
			if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Pulse) " + msg);
		}
	}

	public static class PulseReg
	{
		public static bool Registered;

		public static void TryRegister()
		{
			// An absent or empty database returns without setting Registered, so a later call can
			// try again. An existing PULSE entry is accepted as already registered.
			if (Registered) return;
			try
			{
				var db = Main.nodeDatabase;
				if (db == null || db.Count == 0) return;
				if (db.ContainsKey(PulseX.KeyPulse)) { Registered = true; return; }

				var fields = new List<NodeBlueprint.Field>
				{
					AlroTecPlugin.Drop("Target", PulseX.Targets),
					AlroTecPlugin.Drop("Channel", PulseX.Channels),
					AlroTecPlugin.Num("Amount (0.15 = 15%)", 0.15f),
					AlroTecPlugin.Num("Swells per second", 1.2f),
					AlroTecPlugin.Num("Jitter (0-1, fast wobble)", 0.25f),
					AlroTecPlugin.Num("Randomness (0-1, non-repeating)", 0.3f),
					AlroTecPlugin.Num("Phase (0-1, desync layers)", 0f),
					AlroTecPlugin.Num("Asymmetry (0 = even, 1 = sharp)", 0.5f),
					AlroTecPlugin.Num("Duration (s, 0 = forever)", 0f),
					AlroTecPlugin.Drop("Scale axes", PulseX.Axes),
					AlroTecPlugin.Drop("Action", "Start or update", "Stop and restore"),
					AlroTecPlugin.Drop("Time mode", EffectObjectX.TimeModes)
				};

				// Inputs are program flow plus multiple objects, with Split and Join. The field
				// list above is passed as the node's fields.
				AlroTecPlugin.Add(db, PulseX.KeyPulse, "Pulse (size / brightness)", "Effects",
					new Color(1f, 0.75f, 0.35f),
					new List<NodeBlueprint.ConnectionType> { NodeBlueprint.ConnectionType.Program, NodeBlueprint.ConnectionType.multipleObject, NodeBlueprint.ConnectionType.Split, NodeBlueprint.ConnectionType.Join },
					fields, typeof(PulseNode));
				Registered = true;
				if (AlroTecPlugin.Log != null)
					AlroTecPlugin.Log.LogInfo("(Pulse) 已注册 Pulse (size / brightness)。" +
						" ★ 慢呼吸 + 快抖动 + 随机漂移 + 相位错开，专门为了让波动不像动画。");
			}
			catch (Exception exc)
			{
				// On failure Registered stays false, so the next call retries.
				if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Pulse) 注册失败: " + exc.Message);
			}
		}
	}
}
