/*
 * Takes over zoom and pan of the ability editor's node board, the transform named nodesScaler.
 * Harmony patches attach a viewport to each NodeManager on Awake, mark it ready when the manager's
 * initializer iterator ends, and pass it the node scene when the scene-enter iterator ends.
 * Restore applies the saved zoom once, after both have happened. Wheel zooms around the cursor,
 * Pan moves the board on middle drag, and AcNodeDrag moves selected node windows together. The
 * static _current is the viewport every static entry point acts on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IDK;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
namespace AlroTec {
public sealed class AcGraphViewport : MonoBehaviour {
 /// <summary>
 /// Reflection handle to NodeManager's zoom field. It may be null, so every write checks it first.
 /// </summary>
 static readonly FieldInfo NativeZoom=AccessTools.Field(typeof(NodeManager),"zoom");
 /// <summary>
 /// A Loaded call that arrives while no viewport exists is parked in the pending fields, and the
 /// next Attach consumes it.
 /// </summary>
 static AcGraphViewport _current;static NodeScene _pendingScene;static bool _pendingLoaded;
 /// <summary>
 /// _nextBind limits the hierarchy search in Bind to once per half second of unscaled time.
 /// </summary>
 NodeManager _manager;Transform _board;bool _ready,_loaded,_restored;NodeScene _scene;float _nextBind;
 /// <summary>
 /// With no current scene the viewport counts as loaded with a null scene, so Restore uses zoom 1.
 /// A pending load replaces that.
 /// </summary>
 internal static void Attach(NodeManager manager){if(manager==null)return;AcEditorInputProbe.Attach(manager);AcGraphViewport viewport=manager.GetComponent<AcGraphViewport>();if(viewport==null)viewport=manager.gameObject.AddComponent<AcGraphViewport>();viewport._manager=manager;_current=viewport;if(StreamedSceneManager.currentscene==null){viewport._scene=null;viewport._loaded=true;}if(_pendingLoaded){viewport._scene=_pendingScene;viewport._loaded=true;_pendingScene=null;_pendingLoaded=false;}}
 /// <summary>
 /// Clears the current viewport and any pending scene, so nothing from an earlier session is
 /// restored into the next one.
 /// </summary>
 internal static void BeginEdit(){_current=null;_pendingScene=null;_pendingLoaded=false;}
 internal static void Ready(NodeManager manager){if(_current!=null&&_current._manager==manager){_current._ready=true;_current.Restore();}}
 internal static void Loaded(NodeScene scene){if(_current==null){_pendingScene=scene;_pendingLoaded=true;return;}_current._scene=scene;_current._loaded=true;_current.Restore();}
 /// <summary>
 /// Binds only inside a loaded active scene named AbilityCreator. A cached board is reused while it
 /// stays in that scene; otherwise every root, including inactive children, is searched and the
 /// first nodesScaler found is taken.
 /// </summary>
 bool Bind(){Scene scene=SceneManager.GetActiveScene();if(_manager==null||scene.name!="AbilityCreator"||!scene.isLoaded)return false;if(_board!=null&&_board.gameObject.scene==scene)return true;if(Time.unscaledTime<_nextBind)return false;_nextBind=Time.unscaledTime+0.5f;foreach(GameObject root in scene.GetRootGameObjects())foreach(Transform transform in root.GetComponentsInChildren<Transform>(true))if(transform.name=="nodesScaler"){_board=transform;return true;}return false;}
 static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
 /// <summary>
 /// Examples: NaN, 0 or -1 gives 1; 10 gives 4; 0.01 gives 0.05; 1.5 stays 1.5.
 /// </summary>
 static float SafeScale(float value){return Finite(value)&&value>0f?Mathf.Clamp(value,0.05f,4f):1f;}
 /// <summary>
 /// Runs only once, and only when ready, loaded, bound and still on the same current scene; until
 /// then later calls retry. After the board is scaled, each node under it is put back at its saved
 /// world position. The scale is then mirrored into manager.scale and the native zoom.
 /// </summary>
 void Restore(){if(_restored||!_ready||!_loaded||!Bind())return;if(_scene!=StreamedSceneManager.currentscene)return;float restored=_scene!=null?SafeScale(_scene.zoom):1f;_board.localScale=Vector3.one*restored;if(_scene!=null&&_scene.everyNode!=null)foreach(SavedNode saved in _scene.everyNode)if(saved!=null&&saved.corispondingNode!=null&&saved.corispondingNode.transform.IsChildOf(_board))saved.corispondingNode.transform.position=saved.position;_manager.scale=Vector3.one*restored;if(NativeZoom!=null)NativeZoom.SetValue(_manager,restored);_restored=true;if(AlroTecPlugin.Log!=null)AlroTecPlugin.Log.LogInfo("(AC viewport) restored zoom="+restored+" nativeZoom="+(_scene!=null?_scene.zoom:0f)+"; world positions preserved");}
 /// <summary>
 /// Throws instead of returning a default, so a save never records the zoom of an unbound or
 /// unrestored board. Restore is tried first in case its conditions have been met since.
 /// </summary>
 internal static float CaptureZoom(NodeManager manager){if(_current==null||_current._manager!=manager||!_current.Bind())throw new InvalidOperationException("技能画布尚未准备好，已取消保存");_current.Restore();if(!_current._restored)throw new InvalidOperationException("技能画布尚未加载完毕，已取消保存");return SafeScale(_current._board.localScale.x);}
 /// <summary>
 /// Returning true tells the caller to hold off the editor's own zoom, even when clamping leaves
 /// the zoom unchanged. The camera stays null for overlay canvases. The step is 1.08^y with y
 /// clamped to ±10, and the result is clamped to 0.05..4. Example: old 1 and y 1 give 1.08, and the
 /// board moves to world + (position − world)·1.08, so the point under the cursor stays put.
 /// </summary>
 internal static bool Wheel(NodeManager manager,Vector2 wheel){if(manager==null||!manager.canScroll||wheel.y==0f||!Finite(wheel.y)||_current==null||_current._manager!=manager||!_current.Bind())return false;AcGraphViewport viewport=_current;viewport.Restore();if(!viewport._restored||!viewport._board.gameObject.activeInHierarchy)return false;RectTransform parent=viewport._board.parent as RectTransform;if(parent==null)return false;Canvas canvas=parent.GetComponentInParent<Canvas>();Camera camera=canvas!=null&&canvas.renderMode!=RenderMode.ScreenSpaceOverlay?canvas.worldCamera:null;if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,Input.mousePosition,camera,out Vector2 local))return false;Vector3 world=parent.TransformPoint(local);float old=SafeScale(viewport._board.localScale.x),next=Mathf.Clamp(old*Mathf.Pow(1.08f,Mathf.Clamp(wheel.y,-10f,10f)),0.05f,4f);if(Mathf.Approximately(old,next))return true;viewport._board.SetPositionAndRotation(world+(viewport._board.position-world)*(next/old),viewport._board.rotation);viewport._board.localScale=Vector3.one*next;manager.scale=Vector3.one*next;if(NativeZoom!=null)NativeZoom.SetValue(manager,next);return true;}
 /// <summary>
 /// Uses the current viewport's manager when none is passed. Only the middle button pans, and the
 /// local-space pointer delta is turned into a world offset through the parent.
 /// </summary>
 internal static void Pan(PointerEventData data,NodeManager manager){if(manager==null&&_current!=null)manager=_current._manager;if(data==null||data.button!=PointerEventData.InputButton.Middle||manager==null||!manager.CanMove||_current==null||_current._manager!=manager||!_current.Bind())return;_current.Restore();if(!_current._restored||!_current._board.gameObject.activeInHierarchy)return;RectTransform parent=_current._board.parent as RectTransform;Vector2 delta;if(Delta(parent,data,out delta))_current._board.position+=parent.TransformVector(delta);}
 /// <summary>
 /// Maps the previous pointer point (position − delta) and the current one into the parent's local
 /// space. It fails if either mapping fails or the difference is not finite.
 /// </summary>
 internal static bool Delta(RectTransform parent,PointerEventData data,out Vector2 delta){delta=Vector2.zero;if(parent==null||data==null)return false;Vector2 from,to;if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,data.position-data.delta,data.pressEventCamera,out from)||!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,data.position,data.pressEventCamera,out to))return false;delta=to-from;return Finite(delta.x)&&Finite(delta.y);}
 /// <summary>
 /// Only nodes spawned directly under nodesScaler are handled. Their local scale is reset to one,
 /// so their size comes from the board alone, and their window gets the drag helper.
 /// </summary>
 internal static void Spawned(IDK.Node node){if(node==null||node.transform.parent==null||node.transform.parent.name!="nodesScaler")return;node.transform.localScale=Vector3.one;NodeWindow window=node.GetComponent<NodeWindow>();if(window!=null)AcNodeDrag.Ensure(window);}
 /// <summary>
 /// Clears _current only if it still points here, so a newer viewport is left alone.
 /// </summary>
 void OnDestroy(){if(_current==this)_current=null;_board=null;_scene=null;_manager=null;}
}
/// <summary>
/// Drag is not an interface callback, so it only runs when called from elsewhere. It starts the
/// drag itself if OnBeginDrag never arrived.
/// </summary>
public sealed class AcNodeDrag : MonoBehaviour, IBeginDragHandler, IEndDragHandler {
 readonly List<RectTransform> _group=new List<RectTransform>();
 NodeWindow _window;bool _dragging;
 internal static AcNodeDrag Ensure(NodeWindow window){if(window==null)return null;AcNodeDrag drag=window.GetComponent<AcNodeDrag>();if(drag==null)drag=window.gameObject.AddComponent<AcNodeDrag>();drag._window=window;return drag;}
 /// <summary>
 /// The group is every selected window sharing this window's parent, without duplicates, but only
 /// if this node is itself selected. Otherwise it is this window alone. Only the left button starts
 /// a drag.
 /// </summary>
 public void OnBeginDrag(PointerEventData data){_group.Clear();_dragging=false;NodeManager manager=_window!=null?_window.NodeManager:null;if(data==null||data.button!=PointerEventData.InputButton.Left||manager==null||!manager.CanMove||_window.dragRectTransform==null)return;IDK.Node own=_window.GetComponent<IDK.Node>();IDK.Node[] selected=manager.SelectedNodes;bool active=false;if(selected!=null)foreach(IDK.Node item in selected)if(item==own){active=true;break;}if(active)foreach(IDK.Node item in selected){NodeWindow window=item!=null?item.GetComponent<NodeWindow>():null;if(window!=null&&window.dragRectTransform!=null&&window.dragRectTransform.parent==_window.dragRectTransform.parent&&!_group.Contains(window.dragRectTransform))_group.Add(window.dragRectTransform);}if(_group.Count==0)_group.Add(_window.dragRectTransform);_dragging=true;}
 internal void Drag(PointerEventData data){if(!_dragging)OnBeginDrag(data);NodeManager manager=_window!=null?_window.NodeManager:null;if(!_dragging||manager==null||!manager.CanMove||data==null||data.button!=PointerEventData.InputButton.Left)return;Vector2 delta;if(!AcGraphViewport.Delta(_window.dragRectTransform.parent as RectTransform,data,out delta))return;foreach(RectTransform item in _group)if(item!=null)item.anchoredPosition+=delta;}
 /// <summary>
 /// When snapping is enabled, this window's position is snapped and the whole group shifts by the
 /// same offset, which keeps their relative layout.
 /// </summary>
 public void OnEndDrag(PointerEventData data){if(_dragging&&NodeGrid.SnapEnabled&&_window!=null&&_window.dragRectTransform!=null){Vector2 delta=_window.dragRectTransform.anchoredPosition,snapped=NodeGrid.Snap(delta)-delta;foreach(RectTransform item in _group)if(item!=null)item.anchoredPosition+=snapped;}_dragging=false;_group.Clear();}
 /// <summary>
 /// Drops drag state so a drag cut off by disabling does not carry on later.
 /// </summary>
 void OnDisable(){_dragging=false;_group.Clear();}
}
[HarmonyPatch(typeof(NodeManager),"Awake")] internal static class AcViewportAttachPatch{static void Postfix(NodeManager __instance){AcGraphViewport.Attach(__instance);}}
[HarmonyPatch] internal static class AcViewportReadyPatch{
 /// <summary>
 /// Both fields are resolved in TargetMethod and read in Postfix.
 /// </summary>
 static FieldInfo _owner,_items;
 static MethodBase TargetMethod(){
  MethodInfo method=RuntimePerf.Iterator(AccessTools.Method(typeof(NodeManager),"Awakeinternal"));
  if(!MethodPatchSafety.Allows(method))throw new InvalidOperationException("AC viewport initializer cannot be patched safely");
  // The owner field of the iterator object must be a NodeManager. Otherwise patching throws at
  // patch time instead of failing later.
  _owner=method!=null?AccessTools.Field(method.DeclaringType,"<>4__this"):null;if(_owner==null||_owner.FieldType!=typeof(NodeManager))throw new MissingFieldException("AC initializer owner");
  _items=AccessTools.Field(typeof(NodeManager),"itemsList");if(_items==null||_items.FieldType!=typeof(GameObject))throw new MissingFieldException("AC initializer final UI reference");
  return method;
 }
 /// <summary>
 /// __result false means the iterator has finished. Ready fires then, or on any earlier step once
 /// itemsList is set.
 /// </summary>
 static void Postfix(object __instance,bool __result){NodeManager manager=__instance!=null?_owner.GetValue(__instance) as NodeManager:null;if(manager!=null&&(!__result||(_items.GetValue(manager) as GameObject)!=null))AcGraphViewport.Ready(manager);}
}
/// <summary>
/// The prefix records the current scene. The postfix reports it only when the iterator has
/// finished, the scene did not change during that step, and the active scene is AbilityCreator.
/// </summary>
[HarmonyPatch] internal static class AcViewportLoadedPatch{ static MethodBase TargetMethod(){MethodInfo method=RuntimePerf.Iterator(AccessTools.Method(typeof(StreamedSceneManager),"EnterNodeSceneEnumerator"));if(!MethodPatchSafety.Allows(method))throw new InvalidOperationException("AC viewport load iterator cannot be patched safely");return method;} static void Prefix(out NodeScene __state){__state=StreamedSceneManager.currentscene;} static void Postfix(bool __result,NodeScene __state){if(!__result&&__state==StreamedSceneManager.currentscene&&SceneManager.GetActiveScene().name=="AbilityCreator")AcGraphViewport.Loaded(__state);}}
[HarmonyPatch(typeof(NodeBlueprint),"Spawn")] internal static class AcViewportSpawnPatch{static void Postfix(IDK.Node __result){AcGraphViewport.Spawned(__result);}}
/// <summary>
/// The wheel zooms around the cursor, unless the lab window or the resource list owns it. Either way
/// the editor's own zoom is held off for that frame.
/// </summary>
[HarmonyPatch(typeof(NodeManager),"Update")] internal static class AcViewportWheelPatch{static void Prefix(NodeManager __instance,out bool __state){__state=false;if(__instance==null||!__instance.canScroll)return;Vector2 wheel=AcEditorScroll.Filter(__instance);if(Input.mouseScrollDelta.y==0f)return;if(wheel.y==0f||AcGraphViewport.Wheel(__instance,wheel)){__instance.canScroll=false;__state=true;}} static void Postfix(NodeManager __instance,bool __state){if(__state)__instance.canScroll=true;}}
}
