/*
 * A scoped collector: constructing it makes it this thread's Current, and Track records the
 * GameObjects passed while it is open, mapping a component to its GameObject. Dispose restores the
 * previous scope. A nested group hands its objects to the enclosing one. The outermost group
 * passes only the objects with no tracked ancestor to VisualBudget.Admit, and skips this when
 * nothing was tracked or while ObjectConstruction.Preparing is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace AlroTec{internal sealed class VisualGroup:System.IDisposable{[ThreadStatic] internal static VisualGroup Current;readonly VisualGroup _before;HashSet<GameObject> _objects;
 internal VisualGroup(){_before=Current;Current=this;}
 /// <summary>
 /// Returns its argument unchanged, and records nothing when no group is open.
 /// </summary>
 internal static T Track<T>(T value)where T:UnityEngine.Object{if(Current!=null){var go=value as GameObject;var comp=value as Component;if(go==null&&comp!=null)go=comp.gameObject;if(go!=null){if(Current._objects==null)Current._objects=new HashSet<GameObject>();Current._objects.Add(go);}}return value;}
 public void Dispose(){Current=_before;if(_objects==null)return;
  if(_before!=null){if(_before._objects==null)_before._objects=new HashSet<GameObject>();foreach(var go in _objects)_before._objects.Add(go);return;}
  if(_objects.Count==0||ObjectConstruction.Preparing)return;var roots=new List<GameObject>();
  foreach(var go in _objects)
   if(go==null)continue;
   else{bool inside=false;for(var parent=go.transform.parent;parent!=null;parent=parent.parent)if(_objects.Contains(parent.gameObject)){inside=true;break;}if(!inside)roots.Add(go);}VisualBudget.Admit(roots);}}}
