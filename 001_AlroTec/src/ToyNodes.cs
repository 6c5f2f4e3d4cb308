using HarmonyLib;
using IDK;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Actions;
using UnityEngine;
