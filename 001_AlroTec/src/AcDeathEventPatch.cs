/*
 * When the events switch is on, replaces the unit-death node's StartFrame with a subscription to
 * the unit's own die action, held in an AcDeathSubscriptions component on the node runner. The
 * prefix finds or adds that component and registers the node, and skipping the original method
 * means only this path subscribes. Each node keeps at most one binding, and destroying the
 * component unsubscribes every remaining callback.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
namespace AlroTec {
public sealed class AcDeathSubscriptions : MonoBehaviour {
 sealed class Binding{public SavedNode Node;public HealthHandler Health;public Action Callback;}
 readonly List<Binding> _bindings=new List<Binding>();
 /// <summary>
 /// Any earlier binding for the same node is unsubscribed first, so running StartFrame again
 /// replaces the callback instead of stacking it. The callback starts the node's connection only
 /// while the runner is still active and enabled and the node and unit still exist.
 /// </summary>
 internal void Register(SavedNode node,Unit unit,NodeRunner runner){if(node==null||unit==null||unit.data==null||unit.data.healthHandler==null||runner==null)return;for(int i=_bindings.Count-1;i>=0;i--){if(_bindings[i].Node==node){Remove(_bindings[i]);_bindings.RemoveAt(i);}}Binding binding=new Binding{Node=node,Health=unit.data.healthHandler};binding.Callback=delegate{if(runner==null||!runner.isActiveAndEnabled||node==null||unit==null)return;runner.StartCoroutine(runner.TriggerConnection(node));};binding.Health.AddDieAction(binding.Callback);_bindings.Add(binding);}
 static void Remove(Binding binding){if(binding.Health!=null)binding.Health.RemoveDieAction(binding.Callback);}
 void OnDestroy(){foreach(Binding binding in _bindings)Remove(binding);_bindings.Clear();}
}
[HarmonyPatch(typeof(WhenUnitDies), "StartFrame")]
public static class AcDeathEventPatch { static bool Prefix(SavedNode savedNode, Unit unit, NodeRunner nodeRunner){if(!AcNodeFixes.Events)return true;if(nodeRunner==null)return false;AcDeathSubscriptions subs=nodeRunner.GetComponent<AcDeathSubscriptions>();if(subs==null)subs=nodeRunner.gameObject.AddComponent<AcDeathSubscriptions>();subs.Register(savedNode,unit,nodeRunner);return false;}}
}
