/*
 * Replaces the run behaviour of the game's RGB and HSV color-object nodes with an enhanced version
 * that reads eleven positional fields, resolves a target color for each material, and can fade to
 * it over time. Harmony prefixes send enhanced nodes to ColorEditing.Run, which gathers renderers
 * from a custom-data value pool or from connected objects and passes each one to an
 * ObjectTintDriver on the renderer's GameObject. The driver swaps each chosen material slot for a
 * private copy and remembers the previous material so it can restore it. It paints the copy at
 * once or across LateUpdate frames, and rewrites particle-system colors when the source hue is
 * replaced. Register must run once the node database exists so the blueprints gain their four
 * extra fields. The Spawn postfix then fills in UI defaults and clamps opacity edits.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using IDK;
using NodeScripts = IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AlroTec
{
	/// <summary>
	/// One parsed node configuration. Values holds RGB or HSV components depending on HSV, and
	/// Change turns them into offsets added to the current color instead of absolute targets.
	/// </summary>
	internal sealed class ColorEditSettings
	{
		internal Vector3 Values = Vector3.one;
		internal float Opacity = 1f;
		internal float Brightness = 1f;
		internal bool Children = true;
		internal bool ReplaceSource = true;
		internal int Slot = -1;
		internal float Duration;
		internal bool HSV;
		internal bool Change;
		internal string TimeMode = "Game time";

		/// <summary>
		/// In HSV mode, hue wraps with Repeat while saturation and value clamp. For example, with
		/// Change, a current hue of 0.9 plus an offset of 0.2 gives 1.1, which wraps to 0.1. In RGB
		/// mode each channel clamps to 0..1 and alpha starts at 1.
		/// </summary>
		internal Color Resolve(Color current)
		{
			Color color;
			if (HSV)
			{
				float h = Values.x;
				float s = Values.y;
				float v = Values.z;
				if (Change)
				{
					Color.RGBToHSV(current, out float currentH, out float currentS, out float currentV);
					h += currentH;
					s += currentS;
					v += currentV;
				}

				color = Color.HSVToRGB(Mathf.Repeat(h, 1f), Mathf.Clamp01(s), Mathf.Clamp01(v));
			}
			else
			{
				color = new Color(
					Mathf.Clamp01(Values.x + (Change ? current.r : 0f)),
					Mathf.Clamp01(Values.y + (Change ? current.g : 0f)),
					Mathf.Clamp01(Values.z + (Change ? current.b : 0f)), 1f);
			}

			// Brightness is applied after clamping, so channels can exceed 1 (Read allows up to
			// 20) and give HDR colors; alpha is not scaled.
			color.r *= Brightness;
			color.g *= Brightness;
			color.b *= Brightness;
			// With Set, alpha is Opacity alone; with Change, Opacity is added to the current
			// alpha. For example, a current alpha of 0.8 with Opacity -0.3 gives 0.5.
			color.a = Mathf.Clamp01(Opacity + (Change ? current.a : 0f));
			return color;
		}

		/// <summary>
		/// Fields are positional and match the eleven blueprint fields built by Register, each read
		/// with its own default. RGB defaults to (1,1,1) and HSV to (0,0,1). A slot below -1
		/// becomes -1, meaning every slot. Duration is clamped to 0..60 and brightness to 0..20.
		/// Any Source color other than "Multiply source color" keeps ReplaceSource true.
		/// </summary>
		internal static ColorEditSettings Read(string[] fields, bool hsv)
		{
			return new()
			{
				HSV = hsv,
				Values = new Vector3(
					EffectObjectX.Finite(X.Num(fields, 0, hsv ? 0f : 1f), 0f),
					EffectObjectX.Finite(X.Num(fields, 1, hsv ? 0f : 1f), hsv ? 0f : 1f),
					EffectObjectX.Finite(X.Num(fields, 2, 1f), 1f)),
				Opacity = EffectObjectX.Finite(X.Num(fields, 3, 1f), 1f),
				Slot = Mathf.Max(-1, Mathf.RoundToInt(EffectObjectX.Finite(X.Num(fields, 4, -1f), -1f))),
				Children = X.Get(fields, 5, "Color children") == "Color children",
				Change = X.Get(fields, 6, "Set") == "Change",
				Duration = Mathf.Clamp(EffectObjectX.Finite(X.Num(fields, 7, 0f), 0f), 0f, 60f),
				TimeMode = X.Get(fields, 8, "Game time"),
				Brightness = Mathf.Clamp(EffectObjectX.Finite(X.Num(fields, 9, 1f), 1f), 0f, 20f),
				ReplaceSource = X.Get(fields, 10, "Replace source hue") != "Multiply source color"
			};
		}

	}

	internal static class ColorEditing
	{
		/// <summary>
		/// Maps each key to the blueprint already extended, so calling Register again on the same
		/// blueprint object does not append the extra fields twice.
		/// </summary>
		static readonly Dictionary<string, NodeBlueprint> Registered = new();
		/// <summary>
		/// Keys already logged, so each legacy node key is reported once per session.
		/// </summary>
		static readonly HashSet<string> LegacyNotices = new();
		static float _nextNotice;

		/// <summary>
		/// Rate-limits warnings to one per five unscaled seconds, whatever the message. Messages
		/// that arrive in between are dropped, not queued.
		/// </summary>
		static void Notice(string message)
		{
			if (Time.unscaledTime < _nextNotice) return;
			_nextNotice = Time.unscaledTime + 5f;
			EffectObjectX.Warn(message);
		}

		internal static void NoticeLegacy(SavedNode node)
		{
			string key = node != null && node.blueprint != null ? node.blueprint.key : "unknown";
			if (LegacyNotices.Add(key) && AlroTecPlugin.Log != null)
				AlroTecPlugin.Log.LogInfo("(Color object) Legacy node " + key + " keeps original coloring. " +
					"Lab uses the upgraded Color/HSV nodes with Source color and Transition duration.");
		}

		/// <summary>
		/// Rewrites a saved opacity field in place as an invariant-culture number clamped to 0..1,
		/// or to -1..1 when field 6 is "Change", because Change treats opacity as an offset. A
		/// blank or missing field is left alone. An unparseable, NaN or infinite value becomes 1.
		/// The "R" format round-trips the float.
		/// </summary>
		internal static void NormalizeSaved(List<string> fields)
		{
			if (fields.Count <= 3 || X.IsBlank(fields[3])) return;
			if (!float.TryParse(fields[3],
				    NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
				    out float opacity) || float.IsNaN(opacity) || float.IsInfinity(opacity))
				opacity = 1f;
			bool change = fields.Count > 6 && fields[6] == "Change";
			fields[3] = Mathf.Clamp(opacity, change ? -1f : 0f, 1f)
				.ToString("R", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Extends the enhanced COLOR and COLORHSV blueprints from seven fields to eleven. It
		/// renames fields 0 to 4 and appends duration, time base, brightness and source color in
		/// the order Read expects. A blueprint is skipped when it is absent, is already recorded in
		/// Registered, or does not have exactly seven fields, so repeated calls do not append
		/// again.
		/// </summary>
		internal static void Register()
		{
			if (Main.nodeDatabase == null) return;
			foreach (string key in new[] { "COLOR", "COLORHSV" })
			{
				NodeBlueprint blueprint = NodeVersions.Enhanced(key);
				if (blueprint == null || ReferenceEquals(
					    Registered.TryGetValue(key, out NodeBlueprint done) ? done : null,
					    blueprint) || blueprint.fields == null || blueprint.fields.Count != 7) continue;
				string[] names = key == "COLOR"
					? new[] { "Red (0 to 1)", "Green (0 to 1)", "Blue (0 to 1)" }
					: new[] { "Hue (0 to 1)", "Saturation (0 to 1)", "Value (0 to 1)" };
				for (int i = 0; i < 3; i++)
				{
					// Each field entry is read out, renamed and stored back, so the list itself
					// holds the new name.
					NodeBlueprint.Field field = blueprint.fields[i];
					field.name = names[i];
					blueprint.fields[i] = field;
				}
				NodeBlueprint.Field opacity = blueprint.fields[3];
				opacity.name = "Opacity (0 invisible, 1 solid)";
				blueprint.fields[3] = opacity;
				NodeBlueprint.Field slot = blueprint.fields[4];
				slot.name = "Material slot (-1 = all, 0 = first)";
				blueprint.fields[4] = slot;
				blueprint.fields.Add(AlroTecPlugin.Num("Transition duration (s)", 0f));
				blueprint.fields.Add(AlroTecPlugin.Drop("Time base", EffectObjectX.TimeModes));
				blueprint.fields.Add(AlroTecPlugin.Num("Brightness (HDR)", 1f));
				blueprint.fields.Add(AlroTecPlugin.Drop("Source color",
					new[] { "Replace source hue", "Multiply source color" }));
				// The customData connection is what lets Run take renderers from a value pool
				// instead of from object connections.
				if (!blueprint.connections.Contains(NodeBlueprint.ConnectionType.customData))
					blueprint.connections.Add(NodeBlueprint.ConnectionType.customData);
				Registered[key] = blueprint;
			}
		}


		/// <summary>
		/// Collects renderers on the object itself, or on it and all children (inactive ones
		/// included) when Children is set. Returns the total number of material slots painted; a
		/// null object gives 0.
		/// </summary>
		internal static int Apply(GameObject obj, ColorEditSettings settings)
		{
			if (obj == null) return 0;
			int applied = 0;
			Renderer[] renderers = settings.Children ? obj.GetComponentsInChildren<Renderer>(true) : obj.GetComponents<Renderer>();
			foreach (Renderer renderer in renderers) applied += Apply(renderer, settings);
			return applied;
		}

		/// <summary>
		/// One driver per renderer GameObject is reused across calls, so earlier tints and their
		/// saved previous materials survive later node runs.
		/// </summary>
		internal static int Apply(Renderer renderer, ColorEditSettings settings)
		{
			if (renderer == null) return 0;
			ObjectTintDriver driver = renderer.GetComponent<ObjectTintDriver>();
			if (driver == null) driver = renderer.gameObject.AddComponent<ObjectTintDriver>();
			return driver.Apply(renderer, settings);
		}

		/// <summary>
		/// When a customData node is connected, only Renderer components from its value pool are
		/// tinted, each once even if the pool repeats it. Otherwise every non-null connected
		/// GameObject is tinted. Output connection 0 fires as soon as the tints are set up, without
		/// waiting for a transition to finish.
		/// </summary>
		internal static IEnumerator Run(SavedNode node, Unit unit, List<Node.Connection> connections,
			string[] fields, NodeRunner runner, bool hsv)
		{
			ColorEditSettings settings = ColorEditSettings.Read(fields, hsv);
			int objects = 0;
			int applied = 0;
			SavedNode data = Utility.GetNode(connections, NodeBlueprint.ConnectionType.customData);
			if (data != null)
			{
				NodeScripts.ValuePool pool = Utility.GetValuePoolSmart(data, unit);
				HashSet<Renderer> renderers = new();
				if (pool != null) foreach (Component component in pool.GetValues<Component>())
					{
						Renderer renderer = component as Renderer;
						if (renderer == null || !renderers.Add(renderer)) continue;
						objects++;
						applied += Apply(renderer, settings);
					}
			}
			else
			{
				foreach (GameObject target in NodeToolX.Objects(connections, unit))
				{
					if (target == null) continue;
					objects++;
					applied += Apply(target, settings);
				}
			}
			// Nothing painted usually means the slot index is outside every renderer's material
			// count, for example slot 3 on a single-material renderer. The second warning covers a
			// transition that cannot advance because game time is effectively paused.
			if (applied == 0)
				Notice("Color object applied no materials: objects=" + objects + ", slot=" +
				       settings.Slot + ", children=" + settings.Children + ". " +
				       "Check the spawned object's GameObject connection and material slot (-1 = all).");
			else if (settings.Duration > 0f && settings.TimeMode == "Game time" && Time.timeScale <= 0.00001f)
				Notice("Color object transition is paused with Game time (duration=" +
				       settings.Duration + "). Resume the game or use Unscaled time for a real-time preview.");
			yield return Utility.TriggerConnection(node, runner, 0);
		}

		/// <summary>
		/// Returns the first color property the material has, in the order _BaseColor, _Color,
		/// _TintColor. Returns null for a null material or when none exists, and callers then skip
		/// setting color and read the current color as white.
		/// </summary>
		internal static string Property(Material material)
		{
			if (material == null) return null;
			string[] names = { "_BaseColor", "_Color", "_TintColor" };
			foreach (string name in names) if (material.HasProperty(name)) return name;
			return null;
		}


		/// <summary>
		/// Prepares a material to show alpha below 1. Shaders that are neither Standard-family nor
		/// particle, transparent or sprite shaders are swapped for a legacy alpha-blended particle
		/// shader, or Sprites/Default if that is not found, carrying over the main texture and tint
		/// color. Standard-family shaders are switched to blended mode. Every material then gets
		/// ZWrite off, the Transparent render-type tag and the transparent render queue.
		/// </summary>
		internal static void OpacityShader(Material material)
		{
			string name = material.shader != null ? material.shader.name : "";
			bool opaqueCapable = name == "Standard" || name.StartsWith("Standard (")
				|| name == "Particles/Standard Unlit" || name == "Particles/Standard Surface";
			bool transparentCapable = name.IndexOf("Particles/", System.StringComparison.OrdinalIgnoreCase) >= 0
				|| name.IndexOf("Transparent", System.StringComparison.OrdinalIgnoreCase) >= 0
				|| name == "Sprites/Default";
			if (!opaqueCapable && !transparentCapable)
			{
				Texture texture = material.mainTexture;
				// The color is read before the shader swap because the fallback shader may expose
				// a different color property.
				Color color = Property(material) != null ? material.GetColor(Property(material)) : Color.white;
				Shader fallback = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
					Shader.Find("Sprites/Default");
				if (fallback != null)
				{
					material.shader = fallback;
					material.mainTexture = texture;
					if (Property(material) != null) material.SetColor(Property(material), color);
				}
			}
			if (opaqueCapable)
			{
				// Particles/Standard materials already in fade or transparent mode keep their mode.
				bool particle = name.StartsWith("Particles/Standard ", System.StringComparison.Ordinal);
				if (!particle || !material.HasProperty("_Mode") ||
				    material.GetFloat("_Mode") < 2f)
				{
					// Standard shader mode 2 is fade, which pairs with SrcAlpha/OneMinusSrcAlpha
					// blending and the _ALPHABLEND_ON keyword.
					if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 2f);
					if (material.HasProperty("_SrcBlend"))
						material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
					if (material.HasProperty("_DstBlend"))
						material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
					material.DisableKeyword("_ALPHATEST_ON");
					material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
					material.EnableKeyword("_ALPHABLEND_ON");
				}
			}
			if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
			material.SetOverrideTag("RenderType", "Transparent");
			material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
		}


	}

	/// <summary>
	/// Owns the tinted material copies for the renderers on one GameObject, keyed by renderer and
	/// slot. Execution order 900 makes its LateUpdate run after scripts with a lower order, so its
	/// colors are written late in the frame. It disables itself when nothing needs repainting.
	/// </summary>
	[DefaultExecutionOrder(900)]
	public sealed class ObjectTintDriver : MonoBehaviour, IRuntimeObjectResourceOwner, System.IDisposable
	{
		/// <summary>
		/// On the first call for a slot, it copies the shared material and records the previous one
		/// in Before. Later calls reuse that copy, and if something else replaced the slot in the
		/// meantime, ReplaceMaterial copies from the new material instead. The first
		/// IRuntimeVisualOpacity found on the object or its parents becomes the opacity owner whose
		/// runtime opacity scales painted alpha. Returns the number of non-null slots touched.
		/// </summary>
		internal int Apply(Renderer renderer, ColorEditSettings settings)
		{
			Material[] materials = renderer.sharedMaterials;
			if (!_slots.TryGetValue(renderer, out Dictionary<int, Tint> bySlot))
				_slots.Add(renderer, bySlot = new());
			MonoBehaviour opacityOwner = null;
			foreach (MonoBehaviour behaviour in renderer.GetComponentsInParent<MonoBehaviour>(true))
				if (behaviour is IRuntimeVisualOpacity)
				{
					opacityOwner = behaviour;
					break;
				}

			int applied = 0;
			// Particle colors are neutralized only when the call covers all slots or the sole
			// slot. For example, slot 0 on a single-material renderer qualifies, but slot 1 does
			// not.
			if (settings.Slot < 0 || (materials.Length == 1 && settings.Slot == 0))
				ParticleSource(renderer, settings.ReplaceSource);
			for (int i = 0; i < materials.Length; i++)
			{
				if (settings.Slot >= 0 && settings.Slot != i) continue;
				if (materials[i] == null) continue;
				applied++;
				if (!bySlot.TryGetValue(i, out Tint tint))
				{
					var material = new Material(materials[i]) { name = materials[i].name + " [TORLELIN tint]" };
					tint = new Tint { Renderer = renderer, Slot = i, Before = materials[i], Material = material };
					_tints.Add(tint);
					bySlot.Add(i, tint);
					materials[i] = material;
				}
				else if (tint.Material != materials[i])
				{
					ReplaceMaterial(tint, materials[i]);
					materials[i] = tint.Material;
				}
				tint.OpacityOwner = opacityOwner;
				tint.Opacity = opacityOwner as IRuntimeVisualOpacity;
				ConfigureTint(tint, settings);
			}
			// Assigning the array back is what installs the copies on the renderer.
			renderer.sharedMaterials = materials;
			// Before Start has run, the driver stays enabled so Start can reconcile. After that it
			// is enabled only while a transition or an opacity change needs per-frame painting.
			enabled = !_started || NeedsUpdates();
			return applied;
		}

		bool NeedsUpdates()
		{
			foreach (Tint tint in _tints)
				if (tint.Material && tint.Renderer &&
				    (tint.Duration > 0f || (tint.OpacityOwner && tint.Opacity.OpacityChanging)))
					return true;
			return false;
		}

		/// <summary>
		/// Advances each transition by the time base's delta and eases it with smoothstep. For
		/// example, age 0.5 of duration 2 gives t 0.25, which eases to 0.15625. A finished
		/// transition paints To exactly and sets Duration to 0. The driver disables itself on a
		/// frame where nothing changed.
		/// </summary>
		void LateUpdate()
		{
			bool changed = false;
			foreach (Tint tint in _tints)
			{
				if (tint.Material == null || tint.Renderer == null) continue;
				bool opacityChanging = tint.OpacityOwner != null && tint.Opacity.OpacityChanging;
				// With no transition running, To is repainted only while the owner's opacity is
				// changing, since Paint multiplies in the live runtime opacity.
				if (tint.Duration <= 0f)
				{
					if (opacityChanging)
					{
						Paint(tint, tint.To);
						changed = true;
					}
					continue;
				}
				tint.Age += EffectObjectX.Delta(tint.TimeMode);
				float t = Mathf.Clamp01(tint.Age / tint.Duration);
				t = t * t * (3f - 2f * t);
				Paint(tint, Color.LerpUnclamped(tint.From, tint.To, t));
				if (tint.Age >= tint.Duration)
				{
					tint.Duration = 0f;
				}
				else
				{
					changed = true;
				}
				if (opacityChanging) changed = true;
			}
			if (!changed) enabled = false;
		}

		/// <summary>
		/// Clamps alpha, then multiplies it by the owner's runtime opacity; for example, alpha 0.8
		/// at runtime 0.5 paints 0.4. When the material has _EmissionColor, emission is switched on
		/// and set to the color premultiplied by alpha with alpha 1, so fading also dims the glow.
		/// Any known intensity floats are forced to 1.
		/// </summary>
		static void Paint(Tint tint, Color color)
		{
			color.a = Mathf.Clamp01(color.a);
			if (tint.OpacityOwner != null) color.a *= tint.Opacity.RuntimeOpacity;
			if (tint.Property != null) tint.Material.SetColor(tint.Property, color);
			if (tint.Material.HasProperty("_EmissionColor"))
			{
				tint.Material.EnableKeyword("_EMISSION");
				if (tint.Material.HasProperty("_EmissionEnabled"))
					tint.Material.SetFloat("_EmissionEnabled", 1f);
				tint.Material.SetColor("_EmissionColor", new Color(color.r * color.a, color.g * color.a,
					color.b * color.a, 1f));
				tint.Material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
			}
			foreach (string name in Intensities)
				if (tint.Material.HasProperty(name)) tint.Material.SetFloat(name, 1f);
		}

		/// <summary>
		/// Puts Before back only where the slot still holds this driver's copy, so a material
		/// installed by other code stays. It then releases color sources, destroys the copies and
		/// restores the saved particle gradients. Clearing the collections and _particleNeutral
		/// lets a later Apply start fresh.
		/// </summary>
		public void Dispose()
		{
			foreach (Tint tint in _tints)
			{
				if (tint.Renderer != null)
				{
					Material[] materials = tint.Renderer.sharedMaterials;
					if (tint.Slot < materials.Length && materials[tint.Slot] == tint.Material)
					{
						materials[tint.Slot] = tint.Before;
						tint.Renderer.sharedMaterials = materials;
					}
				}
				tint.Source.Dispose();
				if (tint.Material != null) UnityEngine.Object.Destroy(tint.Material);
			}
			if (_particleNeutral && _particles != null)
			{
				ParticleSystem.MainModule main = _particles.main;
				main.startColor = _start;
				ParticleSystem.ColorOverLifetimeModule lifetime = _particles.colorOverLifetime;
				lifetime.color = _lifetime;
				ParticleSystem.ColorBySpeedModule speed = _particles.colorBySpeed;
				speed.color = _speed;
			}
			_tints.Clear();
			_slots.Clear();
			enabled = false;
			_particleNeutral = false;
		}

		/// <summary>
		/// Destroying the component or its object reverts the materials.
		/// </summary>
		void OnDestroy() { Dispose(); }

		/// <summary>
		/// Tints in creation order for per-frame iteration; _slots indexes the same objects by
		/// renderer and slot so repeated Apply calls reuse them.
		/// </summary>
		readonly List<Tint> _tints = new();
		readonly Dictionary<Renderer, Dictionary<int, Tint>> _slots = new();

		bool _started;
		/// <summary>
		/// Only one particle system per driver is tracked. The _start, _lifetime and _speed fields
		/// keep the gradients to restore, and the _neutral fields keep what was written, so that
		/// later writes by other code can be detected.
		/// </summary>
		ParticleSystem _particles;
		ParticleSystem.MinMaxGradient _start;
		ParticleSystem.MinMaxGradient _lifetime;
		ParticleSystem.MinMaxGradient _speed;
		ParticleSystem.MinMaxGradient _neutralStart;
		ParticleSystem.MinMaxGradient _neutralLifetime;
		ParticleSystem.MinMaxGradient _neutralSpeed;
		bool _particleNeutral;

		/// <summary>
		/// Acts only on a ParticleSystemRenderer with a ParticleSystem on the same object, and does
		/// nothing when already in the requested state. Neutral mode saves the start, lifetime and
		/// speed colors, replaces them with EffectColorSource.Neutral's versions and rewrites live
		/// particles. Non-neutral mode puts the saved colors back.
		/// </summary>
		void ParticleSource(Renderer renderer, bool neutral)
		{
			if (!(renderer is ParticleSystemRenderer)) return;
			ParticleSystem system = renderer.GetComponent<ParticleSystem>();
			if (system == null || _particleNeutral == neutral) return;
			ParticleSystem.MainModule main = system.main;
			ParticleSystem.ColorOverLifetimeModule lifetime = system.colorOverLifetime;
			ParticleSystem.ColorBySpeedModule speed = system.colorBySpeed;
			if (neutral)
			{
				_particles = system;
				_start = main.startColor;
				_lifetime = lifetime.color;
				_speed = speed.color;
				main.startColor = _neutralStart = EffectColorSource.Neutral(_start);
				lifetime.color = _neutralLifetime = EffectColorSource.Neutral(_lifetime);
				speed.color = _neutralSpeed = EffectColorSource.Neutral(_speed);
				NeutralLiveParticles(system);
			}
			else
			{
				main.startColor = _start;
				lifetime.color = _lifetime;
				speed.color = _speed;
			}
			_particleNeutral = neutral;
		}

		/// <summary>
		/// Module color changes apply to newly emitted particles, so existing particles have their
		/// start colors rewritten too. Zero particles returns early, and only the filled count is
		/// written back.
		/// </summary>
		static void NeutralLiveParticles(ParticleSystem system)
		{
			int count = system.particleCount;
			if (count == 0) return;
			ParticleSystem.Particle[] particles = new ParticleSystem.Particle[count];
			int filled = system.GetParticles(particles);
			for (int i = 0; i < filled; i++)
				particles[i].startColor = EffectColorSource.Neutral(particles[i].startColor);
			system.SetParticles(particles, filled);
		}

		/// <summary>
		/// Compares two gradients by mode and only the members that mode uses.
		/// </summary>
		static bool Same(ParticleSystem.MinMaxGradient left, ParticleSystem.MinMaxGradient right)
		{
			if (left.mode != right.mode) return false;
			switch (left.mode)
			{
				case ParticleSystemGradientMode.Color: return left.color == right.color;
				case ParticleSystemGradientMode.TwoColors:
					return left.colorMin == right.colorMin && left.colorMax == right.colorMax;
				case ParticleSystemGradientMode.TwoGradients:
					return Equals(left.gradientMin, right.gradientMin) && Equals(left.gradientMax, right.gradientMax);
				default: return Equals(left.gradient, right.gradient);
			}
		}

		/// <summary>
		/// Runs once before the driver's first update, possibly after several Apply calls. Any tint
		/// whose slot now holds a different non-null material than its copy is recopied from that
		/// material, reconfigured with its stored settings and reinstalled. Arrays are cached per
		/// renderer so each renderer is read and assigned once. Particle colors are then
		/// reconciled.
		/// </summary>
		void Start()
		{
			_started = true;
			if (_tints.Count == 0) { enabled = false; return; }
			Dictionary<Renderer, Material[]> materialCache = new();
			HashSet<Renderer> changed = null;
			foreach (Tint tint in _tints)
			{
				if (tint.Renderer == null) continue;
				if (!materialCache.TryGetValue(tint.Renderer, out Material[] materials))
				{
					materials = tint.Renderer.sharedMaterials;
					materialCache.Add(tint.Renderer, materials);
				}
				if (tint.Slot >= materials.Length || materials[tint.Slot] == null ||
				    ReferenceEquals(materials[tint.Slot], tint.Material)) continue;
				ReplaceMaterial(tint, materials[tint.Slot]);
				ConfigureTint(tint, tint.Settings);
				materials[tint.Slot] = tint.Material;
				(changed ?? (changed = new())).Add(tint.Renderer);
			}
			if (changed != null) foreach (Renderer renderer in changed) if (renderer != null) renderer.sharedMaterials = materialCache[renderer];
			ReconcileParticleSource();
			enabled = NeedsUpdates();
		}

		/// <summary>
		/// If other code wrote new particle colors after neutralizing, those become the colors to
		/// restore later and are neutralized again. Live particles are rewritten once if any module
		/// changed.
		/// </summary>
		void ReconcileParticleSource()
		{
			if (!_particleNeutral || _particles == null) return;
			ParticleSystem.MainModule main = _particles.main;
			ParticleSystem.ColorOverLifetimeModule lifetime = _particles.colorOverLifetime;
			ParticleSystem.ColorBySpeedModule speed = _particles.colorBySpeed;
			bool changedLive = false;
			if (!Same(main.startColor, _neutralStart))
			{
				_start = main.startColor;
				main.startColor = _neutralStart = EffectColorSource.Neutral(_start);
				changedLive = true;
			}
			if (!Same(lifetime.color, _neutralLifetime))
			{
				_lifetime = lifetime.color;
				lifetime.color = _neutralLifetime = EffectColorSource.Neutral(_lifetime);
				changedLive = true;
			}
			if (!Same(speed.color, _neutralSpeed))
			{
				_speed = speed.color;
				speed.color = _neutralSpeed = EffectColorSource.Neutral(_speed);
				changedLive = true;
			}
			if (changedLive) NeutralLiveParticles(_particles);
		}

		/// <summary>
		/// Makes a fresh copy from source and runs DetachCopiedTextures on it before disposing the
		/// old color source and destroying the old copy. Before moves to source only when that call
		/// returns false; otherwise the earlier Before is kept for restoring.
		/// </summary>
		static void ReplaceMaterial(Tint tint, Material source)
		{
			var material = new Material(source) { name = source.name + " [TORLELIN tint]" };
			bool copiedTextures = tint.Source.DetachCopiedTextures(material);
			tint.Source.Dispose();
			if (tint.Material != null) UnityEngine.Object.Destroy(tint.Material);
			if (!copiedTextures) tint.Before = source;
			tint.Material = material;
			tint.Source = new EffectColorSource();
		}

		/// <summary>
		/// Prepares the copy's color source: Prepare when replacing the hue, Original when
		/// multiplying. _ColorMode and the color keywords are cleared when replacing and copied
		/// from Before when multiplying. The current alpha is divided by the owner's runtime
		/// opacity so From and To do not depend on it; for example, painted 0.4 at runtime 0.5
		/// reads back as 0.8. It then resets the age and paints To immediately, or From to start a
		/// fade.
		/// </summary>
		static void ConfigureTint(Tint tint, ColorEditSettings settings)
		{
			tint.Settings = settings;
			if (settings.ReplaceSource) tint.Source.Prepare(tint.Material);
			else tint.Source.Original(tint.Material);
			if (tint.Material.HasProperty("_ColorMode"))
			{
				tint.Material.SetFloat("_ColorMode", settings.ReplaceSource ? 0f :
					tint.Before.GetFloat("_ColorMode"));
				foreach (string name in ColorKeywords)
					if (!settings.ReplaceSource && tint.Before.IsKeywordEnabled(name))
						tint.Material.EnableKeyword(name);
					else tint.Material.DisableKeyword(name);
			}
			string property = ColorEditing.Property(tint.Material);
			Color current = property != null ? tint.Material.GetColor(property) : Color.white;
			if (tint.OpacityOwner != null && tint.Opacity.RuntimeOpacity > 0.00001f)
				current.a = Mathf.Clamp01(current.a / tint.Opacity.RuntimeOpacity);
			tint.From = current;
			tint.To = settings.Resolve(current);
			// Either end of the transition being below full alpha requires the transparent
			// material setup.
			if (tint.To.a < .9999f || current.a < .9999f)
				ColorEditing.OpacityShader(tint.Material);
			// The property is looked up again because OpacityShader may have swapped to a shader
			// with a different color property.
			tint.Property = ColorEditing.Property(tint.Material);
			tint.Age = 0f;
			tint.Duration = settings.Duration;
			tint.TimeMode = settings.TimeMode;
			Paint(tint, tint.Duration <= 0f ? tint.To : tint.From);
		}

		static readonly string[] ColorKeywords = { "_COLOROVERLAY_ON", "_COLORCOLOR_ON", "_COLORADDSUBDIFF_ON" };
		static readonly string[] Intensities = { "_EmissionIntensity", "_EmissiveIntensity", "_GlowIntensity" };

		/// <summary>
		/// One tinted slot: Before is kept for restoring, Material is the owned copy, From, To, Age
		/// and Duration drive the transition, and Settings is reused when Start recopies.
		/// </summary>
		sealed class Tint
		{
			internal Renderer Renderer;
			internal int Slot;
			internal Material Before;
			internal Material Material;
			internal string Property;
			internal string TimeMode;
			internal Color From;
			internal Color To;
			internal float Age;
			internal float Duration;
			internal IRuntimeVisualOpacity Opacity;
			internal MonoBehaviour OpacityOwner;
			internal EffectColorSource Source = new();
			internal ColorEditSettings Settings;
		}
	}

	/// <summary>
	/// Returning false skips the game's RunNode and hands back Run's enumerator as its result.
	/// Legacy nodes return true and run unchanged after a one-time log entry.
	/// </summary>
	[HarmonyPatch(typeof(NodeScripts.ColorObjectNode), nameof(NodeScripts.ColorObjectNode.RunNode))]
	public static class ColorEditRGBPatch
	{
		static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
			string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
		{
			if (!NodeVersions.IsEnhanced(savedNode, "COLOR"))
			{
				ColorEditing.NoticeLegacy(savedNode);
				return true;
			}
			__result = ColorEditing.Run(savedNode, unit, connections, fields, nodeRunner, false);
			return false;
		}
	}

	/// <summary>
	/// Same routing as the RGB patch, with Run in HSV mode.
	/// </summary>
	[HarmonyPatch(typeof(NodeScripts.ColorObjectNodeHSV), nameof(NodeScripts.ColorObjectNodeHSV.RunNode))]
	public static class ColorEditHSVPatch
	{
		static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
			string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
		{
			if (!NodeVersions.IsEnhanced(savedNode, "COLORHSV"))
			{
				ColorEditing.NoticeLegacy(savedNode);
				return true;
			}
			__result = ColorEditing.Run(savedNode, unit, connections, fields, nodeRunner, true);
			return false;
		}
	}

	/// <summary>
	/// After a node spawns from an enhanced blueprint with all eleven fields, writes each field's
	/// default text to match Read's defaults, (0,0,1) for HSV and (1,1,1) for RGB. It then hooks
	/// the opacity input so edits are clamped as NormalizeSaved does. Fields are found by name
	/// under the node's "Fields" child.
	/// </summary>
	[HarmonyPatch(typeof(NodeBlueprint), nameof(NodeBlueprint.Spawn))]
	public static class ColorEditDefaults
	{
		static void Postfix(NodeBlueprint __instance, Node __result)
		{
			if (__result == null || (!NodeVersions.IsEnhanced(__instance, "COLOR") &&
				    !NodeVersions.IsEnhanced(__instance, "COLORHSV")) ||
				    __instance.fields.Count != 11) return;
			string[] defaults = {
				NodeVersions.IsEnhanced(__instance, "COLORHSV") ? "0" : "1",
				NodeVersions.IsEnhanced(__instance, "COLORHSV") ? "0" : "1",
				"1", "1", "-1", "Color children", "Set", "0", "Game time", "1", "Replace source hue" };
			for (int i = 0; i < defaults.Length; i++)
				NodeFieldDefaults.Set(__result, i, defaults[i]);
			Transform opacity = __result.transform.Find("Fields")?.Find(__instance.fields[3].name);
			TMPro.TMP_InputField input = opacity?.GetComponentInChildren<TMPro.TMP_InputField>(true);
			if (input != null) input.onEndEdit.AddListener(value =>
			{
				if (!float.TryParse(value, NumberStyles.Float | NumberStyles.AllowLeadingSign,
					    CultureInfo.InvariantCulture, out float num) || float.IsNaN(num) ||
				    float.IsInfinity(num)) num = 1f;
				// The mode field is read at edit time, so the current Set or Change choice sets
				// the lower bound. For example, -0.4 stays under Change but becomes 0 under Set,
				// and unparseable text becomes 1.
				Transform mode = __result != null ? __result.transform.Find("Fields")?.Find(__instance.fields[6].name) : null;
				NodeField modeField = mode?.GetComponentInChildren<NodeField>(true);
				input.text = Mathf.Clamp(num, modeField != null && modeField.Value == "Change" ? -1f : 0f, 1f)
					.ToString("R", CultureInfo.InvariantCulture);
			});
		}
	}
}
