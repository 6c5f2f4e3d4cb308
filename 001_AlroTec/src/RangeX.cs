/*
 * Holds the fixed text labels, numeric defaults and option arrays for a range query over units.
 * The shape labels are also the values matched in code: UnitQueryVolume.TryCreate finds a label's
 * position in Shapes by exact string match, so a stored choice must equal one of these strings
 * character for character.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.AbilityComponent;
using Landfall.TABS.GameState;
using Landfall.Network;
using Landfall.TABS.FogOfWar;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.ComponentExecutors;
using HarmonyLib;
using GamepadUI.StateManager.Core;
using Newtonsoft.Json;
using Zorro.Core;
using Zorro.Core.CLI;
using BepInEx.Logging;
using UnityEngine.EventSystems;

using Landfall.TABS.GameMode;
using UnityEngine.InputSystem.UI;
using System.Reflection.Emit;
using TFBGames;
using UnityEngine.SceneManagement;

using UnityEngine.Device;
using UI;
using Landfall.TABS.Weapon;
using Entity = Landfall.TABS.Entity;
using System.Xml.XPath;

using CrossPlatformInputManager = InControl.CrossPlatformInputManager;
using Landfall.TABS.AbilityEditor;
using System.Runtime.CompilerServices;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;


namespace AlroTec
{
	public static class RangeX
	{
		public const string KeyUnitsInRange = "UNITSINRANGE";
		public const string CenterSelf = "Self";
		public const string CenterTarget = "From Unit / GameObject";
		public const string WhichEnemies = "Enemies (other team)";
		public const string WhichMyTeam = "My team";
		public const string WhichEveryone = "Everyone";
		public const string Yes = "Yes";
		public const string No = "No";
		public const string OrderNear = "Nearest first";
		public const string OrderFar = "Farthest first";
		public const string OrderWeak = "Lowest health first";
		public const float DefaultRange = 5f;
		public const string Sphere = "Sphere";
		public const string Capsule = "Forward capsule";
		public const string Cylinder = "Forward cylinder";
		public const string Box = "Forward box";
		/// <summary>
		/// Default forward extent for the shapes that reach forward; UnitQueryVolume rejects a
		/// length of zero for the cylinder and box but accepts it for the capsule.
		/// </summary>
		public const float DefaultLength = 12f;
		/// <summary>
		/// Full box height; UnitQueryVolume stores half of it, so 10 becomes 5 above and 5 below
		/// the origin.
		/// </summary>
		public const float DefaultBoxHeight = 10f;
		public static readonly string[] Centers = new string[] { CenterSelf, CenterTarget };
		public static readonly string[] WhichUnits = new string[] { WhichEnemies, WhichMyTeam, WhichEveryone };
		public static readonly string[] YesNo = new string[] { Yes, No };
		public static readonly string[] Orders = new string[] { OrderNear, OrderFar, OrderWeak };
		/// <summary>
		/// The order of entries matters because UnitQueryVolume uses the index as its shape code: 0
		/// sphere, 1 capsule, 2 cylinder, 3 box. Reordering or inserting entries changes which
		/// containment test runs.
		/// </summary>
		public static readonly string[] Shapes = new string[] { Sphere, Capsule, Cylinder, Box };
	}
}
