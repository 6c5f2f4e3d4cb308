/*
 * Harmony patches and registration that turn the SPAWNPROJ node into an enhanced version with
 * fourteen fields and an optional Unit input. TryRegister must run once the node database exists.
 * After that, NodeBlueprint.Spawn fills default values on each new enhanced node. RunNode on an
 * enhanced node is diverted to Run, which spawns one projectile per connected object, attaches and
 * configures a ProjectileSpawnOptions, and stores live spawns in the node's value pool. The
 * pooling patches call PoolInitialized and Restore on every ProjectileSpawnOptions in the pooled
 * hierarchy, including inactive children, when an instance is initialized and when it is released.
 */
using System;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using UnityEngine;

namespace AlroTec
{
	[HarmonyPatch(typeof(GameObjectPooling.PooledInstance), "Initialize")]
	public static class ProjectileEditingPoolInitPatch
	{
		private static void Postfix(GameObjectPooling.PooledInstance __instance)
		{
			if (__instance.m_gameObject != null)
			{
				foreach (var spawnOptions in __instance.m_gameObject.GetComponentsInChildren<ProjectileSpawnOptions>(true))
					spawnOptions.PoolInitialized();
			}
		}
	}

	[HarmonyPatch(typeof(GameObjectPooling.PooledInstance), "Release")]
	public static class ProjectileEditingPoolPatch
	{
		/// <summary>
		/// Priority.Last makes this prefix run after other prefixes on Release, so Restore happens
		/// just before the original release logic.
		/// </summary>
		[HarmonyPriority(Priority.Last)]
		private static void Prefix(GameObjectPooling.PooledInstance __instance)
		{
			if (__instance.m_gameObject != null)
			{
				foreach (var spawnOptions in __instance.m_gameObject.GetComponentsInChildren<ProjectileSpawnOptions>(true))
					spawnOptions.Restore();
			}
		}
	}

	[HarmonyPatch(typeof(SpawnProjectileNode), "RunNode")]
	public static class SpawnProjectileOverride
	{
		private static bool Prefix(
			SavedNode savedNode,
			Landfall.TABS.Unit unit,
			System.Collections.Generic.List<Node.Connection> connections,
			string[] fields,
			NodeRunner nodeRunner,
			ref System.Collections.IEnumerator __result)
		{
			// Nodes that are not the enhanced SPAWNPROJ variant fall through to the game's own
			// RunNode by returning true.
			if (!NodeVersions.IsEnhanced(savedNode, "SPAWNPROJ"))
				return true;
			// Returning false skips the original method, so the enumerator assigned to __result is
			// what the runner iterates instead.
			__result = Run(savedNode, unit, connections, fields, nodeRunner);
			return false;
		}

		private static System.Collections.IEnumerator Run(SavedNode node, Landfall.TABS.Unit caster, System.Collections.Generic.List<Node.Connection> connections, string[] fields, NodeRunner runner)
		{
			ValuePool pool = node.GetValuePool(caster);
			// Clearing first means the pool holds only the projectiles from this run.
			pool.ClearValues();
			string objectName = X.Get(fields, 0, "");
			// When the catalog is missing, or the name is unknown or maps to null, the node warns
			// and still fires output 0 so the graph keeps running.
			if (SharedEffectCatalog.Projectiles() == null || !SharedEffectCatalog.Projectiles().TryGetValue(objectName, out GameObject projectilePrefab) || projectilePrefab == null)
			{
				ProjectileSpawnOptions.Warn("Cannot find projectile: " + objectName);
				yield return Utility.TriggerConnection(node, runner, 0);
				yield break;
			}
			// Field 11 is "Hit mode". Either "Instant hit" or "Forced target hit" selects the
			// unpooled spawn followed by ForceHit.
			bool forced = X.Get(fields, 11, "Normal projectile") == "Instant hit" || X.Get(fields, 11, "Normal projectile") == "Forced target hit";
			Landfall.TABS.Unit target = null;
			// With a Unit input wired, the target is the first unit it yields, or null if it
			// yields none. Without one, the caster's main target is used.
			if (Utility.GetNode(connections, NodeBlueprint.ConnectionType.Unit) != null)
			{
				Landfall.TABS.Unit[] units = AcNodeFixes.Units(connections, caster);
				if (units.Length != 0)
					target = units[0];
			}
			else
				target = AimX.MainTargetUnit(caster);
			// Each connected object becomes one spawn origin. Null origins are skipped, and when
			// the caster is null every origin is skipped.
			foreach (GameObject origin in NodeToolX.Objects(connections, caster))
			{
				if (origin == null || caster == null)
					continue;
				GameObject spawned = null;
				try
				{
					// Field 1 is "Spread". The normal path passes the origin's position and its
					// transform twice to the game's own spawner.
					spawned = forced
						? ProjectileSpawnOptions.SpawnUnpooled(projectilePrefab, origin.transform, caster, X.Num(fields, 1, 0f))
						: SpawnProjectileNode.SpawnProjectile(projectilePrefab, origin.transform.position, caster, origin.transform, origin.transform, X.Num(fields, 1, 0f));
					if (spawned == null)
						continue;
					// An options component already on the prefab is reused; otherwise one is added
					// so Configure always has a target.
					ProjectileSpawnOptions options = spawned.GetComponent<ProjectileSpawnOptions>();
					if (options == null)
						options = spawned.AddComponent<ProjectileSpawnOptions>();
					options.Configure(fields, caster, target, origin.transform);
					if (forced)
						options.ForceHit();
					// Only spawns still active in the hierarchy after configuration reach the
					// value pool.
					if (spawned != null && spawned.activeInHierarchy)
						pool.AddValue(spawned);
				}
				catch (Exception exception)
				{
					// A failure on one origin destroys that half-made projectile and the loop
					// moves on to the next origin.
					ProjectileSpawnOptions.Warn("Spawn failed: " + exception);
					if (spawned != null)
						UnityEngine.Object.Destroy(spawned);
				}
			}
			yield return Utility.TriggerConnection(node, runner, 0);
		}
	}

	public static class ProjectileNodeReg
	{
		/// <summary>
		/// One default per field, in the same order as the list built in TryRegister (14 entries).
		/// Index 0 is the object name, which the Spawn postfix leaves untouched.
		/// </summary>
		internal static readonly string[] Defaults = new string[]
		{
			"", "0", "Any team", "1", "Off", "Prefab default", "0", "Connected object", "0", "Prefab default", "1", "Normal projectile", "1000", "Yes"
		};

		public static bool Registered;

		/// <summary>
		/// Does nothing until the node database and the enhanced blueprint both exist. It can be
		/// called repeatedly until it succeeds, and Registered stops any later rebuild.
		/// </summary>
		public static void TryRegister()
		{
			if (Registered || Main.nodeDatabase == null)
				return;
			var blueprint = NodeVersions.Enhanced("SPAWNPROJ");
			if (blueprint == null)
				return;
			blueprint.fields = new System.Collections.Generic.List<NodeBlueprint.Field>
			{
				AlroTecPlugin.AbilityField("Object name", NodeBlueprint.Field.FieldType.Projectile),
				AlroTecPlugin.Num("Spread", 0f),
				AlroTecPlugin.Drop("Which team to ignore", "Any team", "Other team only", "Same team only"),
				AlroTecPlugin.Num("Speed multiplier", 1f),
				AlroTecPlugin.Drop("Homing", "Off", "On"),
				AlroTecPlugin.Drop("On parry", "Prefab default", "Disappear", "Keep flying"),
				AlroTecPlugin.Num("Speed (m per s, 0 = prefab)", 0f),
				AlroTecPlugin.Drop("Direction", "Connected object", "Caster facing", "Caster to target"),
				AlroTecPlugin.Num("Aim offset (deg)", 0f),
				AlroTecPlugin.Drop("Gravity", "Prefab default", "Off", "On"),
				AlroTecPlugin.Num("Gravity multiplier", 1f),
				AlroTecPlugin.Drop("Hit mode", "Normal projectile", "Forced target hit"),
				AlroTecPlugin.Num("Target distance limit (m)", 1000f),
				AlroTecPlugin.Drop("Execute collision effect", "Yes", "No")
			};
			// The Contains check keeps repeated registration from adding a second Unit input.
			if (!blueprint.connections.Contains(NodeBlueprint.ConnectionType.Unit))
				blueprint.connections.Add(NodeBlueprint.ConnectionType.Unit);
			Registered = true;
		}
	}

	[HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
	public static class ProjectileEditingDefaults
	{
		private static void Postfix(NodeBlueprint __instance, Node __result)
		{
			if (__result == null || !NodeVersions.IsEnhanced(__instance, "SPAWNPROJ"))
				return;
			// Defaults are applied only when the blueprint carries exactly the registered field
			// list, so the indices line up.
			if (__instance.fields.Count != ProjectileNodeReg.Defaults.Length)
				return;
			for (int index = 1; index < ProjectileNodeReg.Defaults.Length; index++)
				NodeFieldDefaults.Set(__result, index, ProjectileNodeReg.Defaults[index]);
		}
	}
}
