/*
 * When the spawn switch is on, replaces the spawn node with a coroutine. It clears the node's
 * value pool for this caster, looks up a unit blueprint by the first field, spawns one unit at
 * each connected object's position, and adds every spawned unit to the pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using TFBGames;
using UnityEngine;
namespace AlroTec {
[HarmonyPatch(typeof(SpawnUnitNode), "RunNode")]
public static class AcSpawnUnitOncePatch { static bool Prefix(SavedNode savedNode, Unit unit, List<IDK.Node.Connection> connections,
 string[] fields, NodeRunner nodeRunner, ref IEnumerator __result) {
if(!AcNodeFixes.Spawn)return true;__result=Run(savedNode,unit,connections,fields,nodeRunner);return false; }
static IEnumerator Run(SavedNode node, Unit caster, List<IDK.Node.Connection> connections, string[] fields, NodeRunner runner) {
// Because the pool is cleared first, it holds only this run's units. A team field other than "My
// Team" spawns for the opposing team. An unknown blueprint spawns nothing but still reaches the
// tail.
if(caster==null||node==null)yield break;ValuePool pool=node.GetValuePool(caster);pool.ClearValues();if(Main.units!=null&&Main.units.TryGetValue(X.Get(fields,0,""),out UnitBlueprint unit)&&unit!=null){Team team=X.Get(fields,1,"My Team")=="My Team"?caster.Team:caster.Team.GetOtherTeam();foreach(GameObject source in AcNodeFixes.Objects(connections,caster)){if(source==null)continue;try{unit.Spawn(source.transform.position,Quaternion.identity,team,out Unit spawned);if(spawned!=null)pool.AddValue(spawned);}catch(Exception e){AcNodeFixes.Warn("Spawn unit",e);}}}
yield return AcNodeFixes.Tail(node,runner);}}
}
