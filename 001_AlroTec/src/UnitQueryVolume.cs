/*
 * Describes a query volume in world space and tests whether a point lies inside it. TryCreate
 * validates the inputs, maps the shape label to its index in RangeX.Shapes and stores the
 * rotation's right, up and forward axes. Contains projects the offset from the origin onto those
 * axes. BuildOutline hands the same parameters to DetectionWireGeometry for drawing.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Landfall.Network;
using Landfall.TABS;
using Landfall.TABS.AbilityComponent;
using Landfall.TABS.FogOfWar;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.ComponentExecutors;
using HarmonyLib;
using GamepadUI.StateManager.Core;
using Newtonsoft.Json;
using BepInEx.Logging;
using BepInEx;
using Zorro.Core;
using Zorro.Core.CLI;
using UnityEngine.EventSystems;
using Landfall.TABS.GameState;
using Landfall.TABS.GameMode;
using UnityEngine.InputSystem.UI;
using System.Reflection.Emit;
using UnityEngine.Device;
using TFBGames;
using UnityEngine.SceneManagement;
using Landfall.Modding;
using System.Linq;
using UI;
using Landfall.TABS.Weapon;
using Entity = Landfall.TABS.Entity;
using System.Xml.XPath;

using CrossPlatformInputManager = InControl.CrossPlatformInputManager;
using Landfall.TABS.AbilityEditor;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace AlroTec
{
	internal struct UnitQueryVolume
	{
		/// <summary>
		/// Index into RangeX.Shapes: 0 sphere, 1 capsule, 2 cylinder, 3 box.
		/// </summary>
		private int _shape;
		private Vector3 _origin, _right, _up, _forward;
		/// <summary>
		/// Doubles keep the squared comparisons precise. For the box, _radius is the half-width.
		/// </summary>
		private double _radius, _radiusSquared, _length, _halfHeight;

		internal static bool TryCreate(string shape, Vector3 origin, Quaternion rotation, float radius,
			float length, float boxHeight, out UnitQueryVolume volume)
		{
			volume = default(UnitQueryVolume);
			int index = Array.IndexOf(RangeX.Shapes, shape);
			// Rejects unknown labels and a NaN, infinite or non-positive radius. Length may be
			// zero for a capsule, which then behaves as a sphere, but must be positive for the
			// cylinder and box, and the box also needs a positive height.
			if (index < 0 || !Finite(origin) || !Finite(radius) || radius <= 0f) return false;
			if (index != 0 && (!Finite(length) || length < 0f)) return false;
			if ((index == 2 || index == 3) && length <= 0f) return false;
			if (index == 3 && (!Finite(boxHeight) || boxHeight <= 0f)) return false;

			Vector3 right = rotation * Vector3.right, up = rotation * Vector3.up, forward = rotation * Vector3.forward;
			// The sphere ignores rotation, so only the other shapes need finite axes.
			if (index != 0 && (!Finite(right) || !Finite(up) || !Finite(forward))) return false;
			volume._shape = index;
			volume._origin = origin;
			volume._right = right;
			volume._up = up;
			volume._forward = forward;
			volume._radius = radius;
			volume._radiusSquared = (double)radius * radius;
			volume._length = length;
			volume._halfHeight = boxHeight * 0.5;
			return true;
		}

		/// <summary>
		/// distanceSquared is the squared distance from the origin for every shape and is set even
		/// when the point is outside. It stays 0 only for a non-finite position.
		/// </summary>
		internal bool Contains(Vector3 position, out double distanceSquared)
		{
			distanceSquared = 0.0;
			if (!Finite(position)) return false;
			double dx = (double)position.x - _origin.x;
			double dy = (double)position.y - _origin.y;
			double dz = (double)position.z - _origin.z;
			distanceSquared = dx * dx + dy * dy + dz * dz;
			// Sphere example: radius 5 gives 25, so an offset of (3,4,0) also gives 25 and counts
			// as inside.
			if (_shape == 0) return distanceSquared <= _radiusSquared;

			// axial is the signed distance of the point along forward from the origin.
			double axial = dx * _forward.x + dy * _forward.y + dz * _forward.z;
			if (_shape == 1)
			{
				// Capsule: clamps the projection to [0, length] and measures to that nearest point
				// on the segment. With length 12 and radius 5, a point 14 ahead on the axis is 2
				// from the end and counts as inside.
				double clamped = Math.Max(0.0, Math.Min(_length, axial));
				dx -= _forward.x * clamped; dy -= _forward.y * clamped; dz -= _forward.z * clamped;
				return dx * dx + dy * dy + dz * dz <= _radiusSquared;
			}
			// The cylinder and box span only from the origin to length along forward, with flat
			// ends.
			if (axial < 0.0 || axial > _length) return false;
			double lateral = dx * _right.x + dy * _right.y + dz * _right.z;
			double vertical = dx * _up.x + dy * _up.y + dz * _up.z;
			if (_shape == 2) return lateral * lateral + vertical * vertical <= _radiusSquared;
			// Box: the width spans 2×radius along right and the height spans 2×half-height along
			// up.
			return Math.Abs(lateral) <= _radius && Math.Abs(vertical) <= _halfHeight;
		}

		private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
		private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }

		internal bool BuildOutline(List<Vector3> lines)
		{
			return DetectionWireGeometry.Build(_shape, _origin, _right, _up, _forward,
				(float)_radius, (float)_length, (float)_halfHeight, lines);
		}
	}
}
