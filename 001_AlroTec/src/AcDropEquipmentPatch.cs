/*
 * When the equipment switch is on, replaces the let-go node with a coroutine that makes each
 * connected unit drop held items. The choice "Both" drops everything, "Right hand" or "Left hand"
 * drops that hand's item, and any other value drops nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
namespace AlroTec {
[HarmonyPatch(typeof(LetGoNode), "RunNode")]
public static class AcDropEquipmentPatch { static bool Prefix(SavedNode savedNode, Unit unit, List<IDK.Node.Connection> connections,
 string[] fields, NodeRunner nodeRunner, ref IEnumerator __result) {
if(!AcNodeFixes.Equipment)return true;__result=Run(savedNode,unit,connections,fields,nodeRunner);return false; }
static IEnumerator Run(SavedNode node, Unit caster, List<IDK.Node.Connection> connections, string[] fields, NodeRunner runner) {
// Units without a holding handler are skipped. Each unit has its own try, so one failure is logged
// and the rest are still processed.
string choice=X.Get(fields,0,"Both");foreach(Unit target in AcNodeFixes.Units(connections,caster)){if(target==null||target.holdingHandler==null)continue;try{HoldingHandler handler=target.holdingHandler;if(choice=="Both"){handler.LetGoOfAll();continue;}Holdable held=choice=="Right hand"?handler.rightObject:choice=="Left hand"?handler.leftObject:null;if(held!=null)handler.LetGoOfWeapon(held.gameObject);}catch(Exception e){AcNodeFixes.Warn("Drop equipment",e);}}
yield return AcNodeFixes.Tail(node,runner);}}
}
