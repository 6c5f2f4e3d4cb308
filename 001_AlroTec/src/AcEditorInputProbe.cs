/*
 * Logs diagnostic evidence about pointer input and render layers in the "AbilityCreator" scene. A
 * probe component bound to a NodeManager reacts to each left-button press: when the press lands
 * inside a NodeConnector or within 36 pixels of one, it logs the nearest connector and the first
 * UI raycast hits. Harmony prefixes on NodeConnector's OnDrag and OnEndDrag share a static set of
 * instance IDs, so only the first drag event of each drag is logged. A postfix on
 * NodeManager.TestUnit makes an attached probe log large on-screen renderers, graphics and game
 * cameras at 0.5 s and 1.5 s.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using IDK;
using IDK.Node_Related_Scripts.connection_stuff;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlroTec
{
    // These measurements show when AC's output-port hit area stops receiving pointer events.
    internal sealed class AcEditorInputProbe : MonoBehaviour
    {
        /// <summary>
        /// One raycast buffer is shared by every probe instance; it is cleared before each
        /// RaycastAll, so hits from an earlier click never reach a log line.
        /// </summary>
        private static readonly List<RaycastResult> Hits = new List<RaycastResult>(16);
        /// <summary>
        /// Holds instance IDs of connectors whose current drag is already logged. An ID is added on
        /// the first OnDrag and removed on OnEndDrag, which gives one log line per drag instead of
        /// one per drag frame.
        /// </summary>
        private static readonly HashSet<int> DragLogged = new HashSet<int>();
        private NodeManager _manager;

        /// <summary>
        /// Repeated calls reuse the probe already on the manager's GameObject instead of adding a
        /// second one, and rebind it to this manager. A null manager does nothing.
        /// </summary>
        internal static void Attach(NodeManager manager)
        {
            if (manager == null) return;
            var probe = manager.GetComponent<AcEditorInputProbe>();
            if (probe == null) probe = manager.gameObject.AddComponent<AcEditorInputProbe>();
            probe._manager = manager;
        }

        private void Update()
        {
            // The probe runs only on the frame the left button goes down, and only in the
            // AbilityCreator scene, so the full connector scan in Probe is not paid every frame.
            if (_manager == null || !Input.GetMouseButtonDown(0) ||
                SceneManager.GetActiveScene().name != "AbilityCreator")
                return;
            Probe(Input.mousePosition);
        }

        private static void Probe(Vector2 pointer)
        {
            var scene = SceneManager.GetActiveScene();
            // Collects connectors from the active scene only. Inactive ones are included by the
            // true argument, and the loop then drops them through isActiveAndEnabled.
            var connectors = new List<NodeConnector>();
            foreach (var root in scene.GetRootGameObjects())
                connectors.AddRange(root.GetComponentsInChildren<NodeConnector>(true));

            NodeConnector nearest = null;
            var nearestDistance = float.PositiveInfinity;
            var nearestInside = false;
            for (int i = 0; i < connectors.Count; i++)
            {
                var connector = connectors[i];
                if (connector == null || !connector.isActiveAndEnabled) continue;
                var rect = connector.transform as RectTransform;
                if (rect == null) continue;
                var canvas = rect.GetComponentInParent<Canvas>();
                // RectTransformUtility needs a null camera for screen-space overlay canvases and
                // the canvas's world camera for the other render modes.
                var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null;
                var screenPoint = RectTransformUtility.WorldToScreenPoint(camera, rect.position);
                var distance = Vector2.Distance(pointer, screenPoint);
                var inside = RectTransformUtility.RectangleContainsScreenPoint(rect, pointer, camera);
                // A connector is a candidate if its rect contains the pointer or its pivot is
                // under 36 px away. For example, a pivot 40 px away with the pointer outside the
                // rect is skipped.
                if (!inside && distance >= 36.0f) continue;
                // A connector that contains the pointer beats one that is only near; between two
                // of the same kind, the smaller distance wins. For example, A outside at 10 px is
                // replaced by B inside at 30 px, and a later C inside at 20 px replaces B.
                if (nearest == null ||
                    !nearestInside && inside ||
                    inside == nearestInside && distance < nearestDistance)
                {
                    nearest = connector;
                    nearestDistance = distance;
                    nearestInside = inside;
                }
            }
            // A click that is not near any port writes no log line.
            if (nearest == null) return;

            var eventSystem = EventSystem.current;
            var raycast = "<no EventSystem>";
            if (eventSystem != null)
            {
                // The event is built at the click position with the left button, so RaycastAll
                // reports what the EventSystem would hit for this click.
                var data = new PointerEventData(eventSystem) { position = pointer, button = PointerEventData.InputButton.Left };
                Hits.Clear();
                eventSystem.RaycastAll(data, Hits);
                if (Hits.Count == 0)
                {
                    raycast = "<no raycast hits>";
                }
                else
                {
                    // At most six hits are logged, in the order RaycastAll returns them.
                    var count = Math.Min(6, Hits.Count);
                    var parts = new string[count];
                    for (int i = 0; i < count; i++) parts[i] = Describe(Hits[i]);
                    raycast = string.Join(" | ", parts);
                }
            }

            var screenDim = ScreenDimLayer.Existing;
            // Next to the raycasts, the line records whether EffectLab has an input owner and
            // whether an existing ScreenDimLayer is Active.
            AlroTecPlugin.Log.LogInfo(
                "(AC input probe) clickNearPort=" + Path(nearest.transform) +
                " distancePx=" + nearestDistance.ToString("0.0") +
                " f9LabOpen=" + (EffectLab.InputOwner != null) +
                " screenDimActive=" + (screenDim != null && screenDim.Active) +
                " raycasts=" + raycast);
        }

        /// <summary>
        /// Called from the TestUnit postfix. The coroutine runs on this component, so it stops if
        /// the component's GameObject is deactivated or destroyed.
        /// </summary>
        internal void PreviewStarted() { StartCoroutine(ReportPreviewLayers()); }

        private System.Collections.IEnumerator ReportPreviewLayers()
        {
            // Realtime waits still sample while Time.timeScale is zero. The second wait adds 1.0
            // s, so the second sample is taken 1.5 s after the start.
            yield return new WaitForSecondsRealtime(0.5f);
            ReportPreviewLayersAt("0.5s");
            yield return new WaitForSecondsRealtime(1.0f);
            ReportPreviewLayersAt("1.5s");
        }

        /// <summary>
        /// Walks the root objects of every loaded scene. Active game cameras are summarized and
        /// test renderers under the same root that pass their culling mask; active canvases test
        /// their graphics. Anything covering enough of the screen becomes an OverlayCandidate, and
        /// the largest sixteen are logged together with the camera list.
        /// </summary>
        private static void ReportPreviewLayersAt(string sample)
        {
            var overlays = new List<OverlayCandidate>();
            // Nested canvases would return the same graphic once for each enclosing canvas; this
            // set keeps only the first visit.
            var seenGraphics = new HashSet<int>();
            var cameraSummaries = new List<string>();
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                var scene = SceneManager.GetSceneAt(s);
                if (!scene.IsValid() || !scene.isLoaded) continue;
                foreach (var root in scene.GetRootGameObjects())
                {
                    foreach (var camera in root.GetComponentsInChildren<Camera>(true))
                    if (camera != null && camera.isActiveAndEnabled)
                    {
                        if (camera.cameraType == CameraType.Game)
                            cameraSummaries.Add(scene.name + ":" + camera.name +
                                " type=" + camera.cameraType +
                                " depth=" + camera.depth.ToString("0.0") +
                                " mask=0x" + camera.cullingMask.ToString("X8") +
                                " rect=" + camera.rect +
                                " target=" + (camera.targetTexture == null
                                    ? "screen" : camera.targetTexture.name));
                        // Only game cameras are used for renderer projection; scene-view and
                        // preview cameras are skipped here as well as in the summary.
                        if (camera.cameraType != CameraType.Game) continue;
                        // Project the actual bounds corners so the evidence distinguishes a
                        // part that was never framed from a small preview rendering off-screen.
                        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                        if (renderer != null && renderer.enabled &&
                            renderer.gameObject.activeInHierarchy &&
                            (camera.cullingMask & (1 << renderer.gameObject.layer)) != 0)
                        {
                            var bounds = renderer.bounds;
                            var center = bounds.center;
                            var extents = bounds.extents;
                            var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                            var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                            var hasScreenPoint = false;
                            // The bits of corner pick the sign on x, y and z, which covers all
                            // eight box corners. For example, corner 5 (binary 101) gives +x, -y,
                            // +z.
                            for (int corner = 0; corner < 8; corner++)
                            {
                                var world = center + Vector3.Scale(extents,
                                    new Vector3((corner & 1) == 0 ? -1f : 1f,
                                                (corner & 2) == 0 ? -1f : 1f,
                                                (corner & 4) == 0 ? -1f : 1f));
                                var projected = camera.WorldToScreenPoint(world);
                                // Corners behind the camera are dropped. If all eight are behind,
                                // hasScreenPoint stays false and the renderer is skipped.
                                if (projected.z <= 0.0f) continue;
                                hasScreenPoint = true;
                                min = Vector2.Min(min, projected);
                                max = Vector2.Max(max, projected);
                            }
                            if (!hasScreenPoint) continue;
                            // Area is the screen fraction covered by the projected bounding
                            // rectangle, clamped to 0..1; the divisor is at least 1 to avoid
                            // dividing by zero. For example, a 960x540 rectangle on a 1920x1080
                            // screen gives 0.25, below the 0.30 cutoff.
                            var area = Mathf.Clamp01(
                                Mathf.Max(0f, max.x - min.x) * Mathf.Max(0f, max.y - min.y) /
                                Mathf.Max(1f, Screen.width * Screen.height));
                            if (area < 0.30f) continue;
                            var materialNames = new List<string>();
                            foreach (var material in renderer.sharedMaterials)
                            {
                                if (material == null) { materialNames.Add("<null material>"); continue; }
                                var description = material.name + "/" +
                                    (material.shader != null ? material.shader.name : "<no shader>") +
                                    "/q" + material.renderQueue;
                                // material.color is read only when the shader has a _Color
                                // property.
                                if (material.HasProperty("_Color"))
                                {
                                    var mc = material.color;
                                    description += " color=" + mc.r.ToString("0.00") + "," +
                                        mc.g.ToString("0.00") + "," + mc.b.ToString("0.00") + "," +
                                        mc.a.ToString("0.00");
                                }
                                materialNames.Add(description);
                            }
                            overlays.Add(new OverlayCandidate
                            {
                                Area = area,
                                Description = scene.name + ":" + Path(renderer.transform) +
                                " renderer=" + renderer.GetType().Name +
                                " area=" + (area * 100.0f).ToString("0.0") +
                                "% layer=" + renderer.gameObject.layer +
                                " materials=" + string.Join(",", materialNames.ToArray())
                            });
                        }
                    }

                    foreach (var canvas in root.GetComponentsInChildren<Canvas>(true))
                    {
                        if (canvas == null || !canvas.isActiveAndEnabled) continue;
                        foreach (var graphic in canvas.GetComponentsInChildren<Graphic>(true))
                        {
                            if (graphic == null || !graphic.isActiveAndEnabled ||
                                !seenGraphics.Add(graphic.GetInstanceID())) continue;
                            var rect = graphic.transform as RectTransform;
                            if (rect == null) continue;
                            var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                                ? null : canvas.worldCamera;
                            // GetWorldCorners fills four corners. min and max start from the first
                            // projected corner and expand over the other three.
                            var corners = new Vector3[4];
                            rect.GetWorldCorners(corners);
                            var min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
                            var max = min;
                            for (int i = 1; i < 4; i++)
                            {
                                var point = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                                min = Vector2.Min(min, point);
                                max = Vector2.Max(max, point);
                            }
                            var area = Mathf.Clamp01(
                                Mathf.Max(0f, max.x - min.x) * Mathf.Max(0f, max.y - min.y) /
                                Mathf.Max(1f, Screen.width * Screen.height));
                            var opacity = graphic.color;
                            // Graphics need at least 18% of the screen, a lower cutoff than the
                            // renderers' 30%, and an alpha of at least 0.15. For example, a
                            // full-screen Image with alpha 0.1 is skipped.
                            if (area < 0.18f || opacity.a < 0.15f) continue;
                            var raw = graphic as RawImage;
                            var image = graphic as Image;
                            var textureName = raw != null && raw.texture != null
                                ? " texture=" + raw.texture.name : "";
                            var spriteName = image != null && image.sprite != null
                                ? " sprite=" + image.sprite.name : "";
                            overlays.Add(new OverlayCandidate
                            {
                                Area = area,
                                Description = scene.name + ":" + Path(graphic.transform) +
                                " graphic=" + graphic.GetType().Name +
                                " area=" + (area * 100.0f).ToString("0.0") +
                                "% color=" + opacity.r.ToString("0.00") + "," +
                                opacity.g.ToString("0.00") + "," + opacity.b.ToString("0.00") +
                                "," + opacity.a.ToString("0.00") +
                                " raycast=" + graphic.raycastTarget +
                                " canvas=" + canvas.name + "/" + canvas.renderMode + "/" +
                                canvas.sortingLayerName + "/" + canvas.sortingOrder +
                                textureName + spriteName
                            });
                        }
                    }
                }
            }

            // Sorting by Area in descending order makes the sixteen kept entries the largest ones,
            // while largeGraphics reports the count before truncation.
            overlays.Sort(delegate(OverlayCandidate a, OverlayCandidate b)
            {
                return b.Area.CompareTo(a.Area);
            });
            var count = Math.Min(16, overlays.Count);
            var summaries = new string[count];
            for (int i = 0; i < count; i++) summaries[i] = overlays[i].Description;
            AlroTecPlugin.Log.LogInfo(
                "(AC preview layers) sample=" + sample +
                " scene=" + SceneManager.GetActiveScene().name +
                " largeGraphics=" + overlays.Count +
                (count == 0 ? " <none>" : " | " + string.Join(" | ", summaries)) +
                " cameras=" + (cameraSummaries.Count == 0
                    ? "<none>" : string.Join(" | ", cameraSummaries.ToArray())));
        }

        /// <summary>
        /// Pairs the sort key with its finished log text, so sorting needs no recomputation.
        /// </summary>
        private sealed class OverlayCandidate
        {
            internal float Area;
            internal string Description;
        }

        /// <summary>
        /// Formats one raycast hit with its path, raycaster type, depth, whether it is or sits
        /// under a NodeConnector, and its canvas and Graphic details. A hit whose object is gone
        /// gives a placeholder.
        /// </summary>
        private static string Describe(RaycastResult hit)
        {
            var target = hit.gameObject;
            if (target == null) return "<destroyed hit>";
            var graphic = target.GetComponent<Graphic>();
            var canvas = target.GetComponentInParent<Canvas>();
            var port = target.GetComponentInParent<NodeConnector>();
            var graphicInfo = graphic == null ? "no Graphic" :
                graphic.GetType().Name + " raycast=" + graphic.raycastTarget +
                " alpha=" + graphic.color.a.ToString("0.00") +
                " rgb=" + graphic.color.r.ToString("0.00") + "," +
                graphic.color.g.ToString("0.00") + "," + graphic.color.b.ToString("0.00");
            var canvasInfo = canvas == null ? "no Canvas" :
                "Canvas=" + canvas.name + " mode=" + canvas.renderMode + " sort=" + canvas.sortingOrder;
            return Path(target.transform) + " via=" + hit.module.GetType().Name +
                " depth=" + hit.depth + " port=" + (port != null) + " " + canvasInfo + " " + graphicInfo;
        }

        /// <summary>
        /// The guard allows at most five ancestors, so the path has at most six names and deeper
        /// hierarchies are cut off at the top. For example, an object seven levels deep loses its
        /// topmost names.
        /// </summary>
        private static string Path(Transform transform)
        {
            var result = transform != null ? transform.name : "<none>";
            int guard = 0;
            while (transform != null && transform.parent != null && guard++ < 5)
            {
                transform = transform.parent;
                result = transform.name + "/" + result;
            }
            return result;
        }

        // A connector sees its own drag event only after AC's EventSystem has delivered one.
        internal static void DragReached(NodeConnector connector, PointerEventData data)
        {
            if (connector == null || data == null ||
                data.button != PointerEventData.InputButton.Left ||
                SceneManager.GetActiveScene().name != "AbilityCreator") return;
            var id = connector.GetInstanceID();
            // HashSet.Add returns false for an ID that is already present, so only the first
            // OnDrag of a drag reaches the log.
            if (!DragLogged.Add(id)) return;
            // The line renderer is reported as not created when m_lineRenderer is null.
            var line = connector.m_lineRenderer;
            var canvas = connector.GetComponentInParent<Canvas>();
            AlroTecPlugin.Log.LogInfo(
                "(AC connector probe) OnDrag reached port=" + Path(connector.transform) +
                " pointer=" + data.position +
                " line=" + (line == null ? "<not created>" :
                    "enabled=" + line.enabled + ",positions=" + line.positionCount +
                    ",layer=" + line.gameObject.layer +
                    ",sorting=" + line.sortingLayerName + "/" + line.sortingOrder) +
                " canvas=" + (canvas == null ? "<none>" :
                    canvas.name + "/" + canvas.renderMode + "/" + canvas.sortingOrder));
        }

        /// <summary>
        /// Removing the ID re-arms logging for the connector's next drag; the event data is not
        /// used.
        /// </summary>
        internal static void DragEnded(NodeConnector connector, PointerEventData data)
        {
            if (connector != null) DragLogged.Remove(connector.GetInstanceID());
        }

        /// <summary>
        /// Reads NodeConnector's interface map to find the method that implements the named
        /// interface member, including an explicit implementation. Throws MissingMethodException if
        /// there is none, so the patch class that asked cannot be applied.
        /// </summary>
        internal static MethodInfo InterfaceMethod(Type contract, string name)
        {
            var map = typeof(NodeConnector).GetInterfaceMap(contract);
            for (int i = 0; i < map.InterfaceMethods.Length; i++)
                if (map.InterfaceMethods[i].Name == name) return map.TargetMethods[i];
            throw new MissingMethodException(typeof(NodeConnector).FullName, name);
        }
    }

    [HarmonyPatch]
    internal static class AcConnectorDragProbePatch
    {
        /// <summary>
        /// Harmony patches whichever NodeConnector method implements IDragHandler.OnDrag.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AcEditorInputProbe.InterfaceMethod(typeof(IDragHandler), "OnDrag");
        }
        /// <summary>
        /// Runs before the connector's own OnDrag and only records the event.
        /// </summary>
        private static void Prefix(NodeConnector __instance, PointerEventData eventData)
        {
            AcEditorInputProbe.DragReached(__instance, eventData);
        }
    }

    [HarmonyPatch]
    internal static class AcConnectorEndDragProbePatch
    {
        private static MethodBase TargetMethod()
        {
            return AcEditorInputProbe.InterfaceMethod(typeof(IEndDragHandler), "OnEndDrag");
        }
        /// <summary>
        /// Clearing the ID before OnEndDrag runs lets the next drag of this connector be logged
        /// again.
        /// </summary>
        private static void Prefix(NodeConnector __instance, PointerEventData eventData)
        {
            AcEditorInputProbe.DragEnded(__instance, eventData);
        }
    }

    [HarmonyPatch(typeof(NodeManager), "TestUnit")]
    internal static class AcPreviewLayerProbePatch
    {
        /// <summary>
        /// Runs after TestUnit returns. Only managers that already got a probe through Attach
        /// report preview layers.
        /// </summary>
        private static void Postfix(NodeManager __instance)
        {
            if (__instance == null) return;
            var probe = __instance.GetComponent<AcEditorInputProbe>();
            if (probe != null) probe.PreviewStarted();
        }
    }
}
