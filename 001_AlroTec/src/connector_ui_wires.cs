/*
 * Draws wires between linked node connectors in the node editor of the "AbilityCreator" scene as a
 * UI overlay. Harmony patches on NodeManager's Awake and Update attach a controller component to
 * the manager and store it in the static Current. Patches on NodeBlueprint.Spawn and on the
 * connector drag handlers forward new nodes and drag events through static wrappers, which catch
 * exceptions and log them at most every five seconds. Each LateUpdate the controller binds to the
 * "nodesScaler" board, drops destroyed connectors, builds one line per linked pair plus a live
 * drag line in board-local coordinates, and hands them to the graphic.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IDK;
using IDK.Node_Related_Scripts.connection_stuff;
using NodeConnector = IDK.Node_Related_Scripts.connection_stuff.NodeConnector;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlroTec
{
    /// <summary>
    /// Lives on the NodeManager's GameObject. Nothing is drawn until BindBoard has found the board
    /// and created the overlay graphic under it.
    /// </summary>
    internal sealed class AcConnectorWireController : MonoBehaviour
    {
        /// <summary>
        /// Every connector seen so far, with no duplicates because RegisterConnector checks before
        /// adding. Destroyed entries compare equal to null in Unity and are pruned each frame.
        /// </summary>
        private readonly List<NodeConnector> _connectors = new List<NodeConnector>(64);
        /// <summary>
        /// Rebuilt from scratch every frame and handed to the graphic as the full set of lines to
        /// draw.
        /// </summary>
        private readonly List<AcConnectorWireLine> _lines = new List<AcConnectorWireLine>(64);
        private NodeManager _manager;
        private RectTransform _board;
        private Canvas _canvas;
        private AcConnectorWireGraphic _graphic;
        private NodeConnector _dragConnector;
        private Vector2 _dragPointer;
        private bool _dragging;
        /// <summary>
        /// Set once, so the unsupported-canvas warning appears only once per controller.
        /// </summary>
        private bool _unsupportedCanvasLogged;
        /// <summary>
        /// Earliest realtime for the next board search. float.MaxValue disables searching for good.
        /// </summary>
        private float _nextBind;
        private float _nextErrorNotice;

        internal void Initialize(NodeManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// A null manager never matches. This lets the Update prefix re-attach when Current belongs
        /// to a different manager.
        /// </summary>
        internal bool IsFor(NodeManager manager)
        {
            return manager != null && _manager == manager;
        }

        internal void RegisterNode(IDK.Node node)
        {
            if (node == null)
            {
                return;
            }
            // The true argument includes inactive children, so ports that are hidden at spawn are
            // tracked too.
            NodeConnector[] ports = node.GetComponentsInChildren<NodeConnector>(true);
            for (int i = 0; i < ports.Length; i++)
            {
                RegisterConnector(ports[i]);
            }
        }

        internal void Drag(NodeConnector connector, PointerEventData data)
        {
            // Only the left button starts a wire preview. The pointer stored here is replaced by
            // Input.mousePosition every frame while dragging.
            if (connector == null || data == null || data.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            // Registers the port in case it appeared after the board was bound.
            RegisterConnector(connector);
            _dragConnector = connector;
            _dragPointer = data.position;
            _dragging = true;
        }

        internal void EndDrag(NodeConnector connector)
        {
            // A null connector clears any drag. An end-drag from some other port leaves the
            // current drag untouched.
            if (connector == null || connector == _dragConnector)
            {
                _dragConnector = null;
                _dragging = false;
            }
        }

        private void LateUpdate()
        {
            try
            {
                LateUpdateCore();
            }
            catch (Exception error)
            {
                // A failing frame is skipped, and the warning is rate-limited to once per 5
                // seconds of real time.
                if (Time.realtimeSinceStartup < _nextErrorNotice)
                {
                    return;
                }
                _nextErrorNotice = Time.realtimeSinceStartup + 5f;
                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogWarning(
                        "(AC wire overlay) update skipped: " +
                        error.GetType().Name + ": " + error.Message);
                }
            }
        }

        private void LateUpdateCore()
        {
            // Outside the editor scene, or when the manager is gone, the graphic is given an empty
            // line list and any drag is dropped.
            if (_manager == null || SceneManager.GetActiveScene().name != "AbilityCreator")
            {
                _lines.Clear();
                if (_graphic != null)
                {
                    _graphic.SetLines(_lines, 1f);
                }
                _dragConnector = null;
                _dragging = false;
                return;
            }
            if (!BindBoard())
            {
                return;
            }
            if (_dragging)
            {
                // Following the mouse directly makes the preview line track the cursor every
                // frame, not only on drag events.
                _dragPointer = Input.mousePosition;
            }
            _connectors.RemoveAll(delegate(NodeConnector port) { return port == null; });
            _lines.Clear();
            for (int i = 0; i < _connectors.Count; i++)
            {
                NodeConnector first = _connectors[i];
                // Skips ports that are unlinked, inactive, or not under the board.
                if (!InBoard(first) || first.other == null)
                {
                    continue;
                }

                // A linked pair is normally found from both ends. Only the end with the lower
                // instance ID goes on, so each pair yields one line. For example, with IDs -120
                // and -80, the port with ID -120 draws and the port with ID -80 is skipped.
                if (!InBoard(first.other) || first.GetInstanceID() > first.other.GetInstanceID())
                {
                    continue;
                }
                // The line runs from the output-side port to its partner and takes the source
                // port's colour.
                NodeConnector source = SourcePort(first, first.other);
                // If either end cannot be mapped into board space, the pair is left out for this
                // frame.
                if (!TryBoardPoint(source.transform.position, out var from) ||
                    !TryBoardPoint(source.other.transform.position, out var to))
                {
                    continue;
                }
                _lines.Add(new AcConnectorWireLine(from, to, PortColor(source)));
            }

            // The preview line runs from the dragged port to the cursor, both in board-local
            // coordinates.
            if (_dragging &&
                InBoard(_dragConnector) &&
                TryBoardPoint(_dragConnector.transform.position, out var dragFrom) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_board, _dragPointer, null, out var dragTo))
            {
                _lines.Add(new AcConnectorWireLine(dragFrom, dragTo, PortColor(_dragConnector)));
            }
            if (_graphic != null)
            {
                // Also passes the board's current screen-pixel size of one local unit.
                _graphic.SetLines(_lines, PixelsPerLocalUnit());
            }
        }

        private bool BindBoard()
        {
            // Fast path: the board is already bound and still in the manager's scene.
            if (_board != null && _manager.gameObject.scene == _board.gameObject.scene)
            {
                return true;
            }
            // The search walks every transform in the scene, so it is throttled to once per half
            // second.
            if (Time.realtimeSinceStartup < _nextBind)
            {
                return false;
            }
            _nextBind = Time.realtimeSinceStartup + 0.5f;
            // Clearing these first means a failed search leaves nothing half-bound.
            _board = null;
            _canvas = null;
            _graphic = null;
            Scene scene = _manager.gameObject.scene;
            if (!scene.IsValid() || !scene.isLoaded)
            {
                return false;
            }
            GameObject[] roots = scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null)
                {
                    continue;
                }
                // Searches depth-first, including inactive objects. The first RectTransform named
                // "nodesScaler" wins; a plain Transform with that name does not stop the search.
                Transform[] transforms = roots[i].GetComponentsInChildren<Transform>(true);
                for (int j = 0; j < transforms.Length; j++)
                {
                    if (transforms[j] != null && transforms[j].name == "nodesScaler")
                    {
                        _board = transforms[j] as RectTransform;
                        if (_board != null)
                        {
                            break;
                        }
                    }
                }
                if (_board != null)
                {
                    break;
                }
            }
            if (_board == null)
            {
                return false;
            }
            _canvas = _board.GetComponentInParent<Canvas>();
            if (_canvas == null)
            {
                return false;
            }
            // All point conversions here pass a null camera, which suits only Screen Space
            // Overlay. Any other mode logs once and stops binding permanently.
            if (_canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                if (!_unsupportedCanvasLogged && AlroTecPlugin.Log != null)
                {
                    _unsupportedCanvasLogged = true;
                    AlroTecPlugin.Log.LogWarning("(AC wire overlay) skipped: nodesScaler is not under a Screen Space Overlay canvas.");
                }
                _nextBind = float.MaxValue;
                _board = null;
                return false;
            }

            // The overlay stretches to fill the board. Being the first sibling, it renders behind
            // the nodes. It ignores raycasts so it never blocks clicks, and it can be clipped by
            // masks on the board.
            GameObject overlay = new GameObject(
                "AlroTec Connector Wires",
                typeof(RectTransform),
                typeof(AcConnectorWireGraphic));
            RectTransform rect = overlay.transform as RectTransform;
            rect.SetParent(_board, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.SetAsFirstSibling();
            _graphic = overlay.GetComponent<AcConnectorWireGraphic>();
            _graphic.raycastTarget = false;
            _graphic.maskable = true;
            // After a rebind the connector list is rebuilt from everything currently under the
            // board.
            _connectors.Clear();
            NodeConnector[] ports = _board.GetComponentsInChildren<NodeConnector>(true);
            for (int i = 0; i < ports.Length; i++)
            {
                RegisterConnector(ports[i]);
            }

            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogInfo(
                    "(AC wire overlay) attached canvas=" + _canvas.rootCanvas.name +
                    " mode=" + _canvas.rootCanvas.renderMode +
                    " ports=" + _connectors.Count);
            }
            return true;
        }

        /// <summary>
        /// Contains is a linear scan, so each registration costs time proportional to the number of
        /// tracked ports.
        /// </summary>
        private void RegisterConnector(NodeConnector connector)
        {
            if (connector != null && !_connectors.Contains(connector))
            {
                _connectors.Add(connector);
            }
        }

        /// <summary>
        /// IsChildOf is also true for the board itself, and it covers descendants at any depth.
        /// </summary>
        private bool InBoard(NodeConnector connector)
        {
            return connector != null &&
                   connector.isActiveAndEnabled &&
                   _board != null &&
                   connector.transform.IsChildOf(_board);
        }

        /// <summary>
        /// Maps a world point to screen space and then into the board's local rectangle, with a
        /// null camera for the overlay canvas.
        /// </summary>
        private bool TryBoardPoint(Vector3 worldPosition, out Vector2 local)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, worldPosition);
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(_board, screen, null, out local);
        }

        /// <summary>
        /// Averages the on-screen length of one local unit along the board's x and y axes. A board
        /// scaled 0.5 under an unscaled canvas gives (0.5 + 0.5) * 0.5 = 0.5. The 0.01 floor keeps
        /// a collapsed board from producing zero.
        /// </summary>
        private float PixelsPerLocalUnit()
        {
            Vector2 origin = RectTransformUtility.WorldToScreenPoint(null, _board.TransformPoint(Vector3.zero));
            Vector2 x = RectTransformUtility.WorldToScreenPoint(null, _board.TransformPoint(Vector3.right));
            Vector2 y = RectTransformUtility.WorldToScreenPoint(null, _board.TransformPoint(Vector3.up));
            float pixels = (Vector2.Distance(origin, x) + Vector2.Distance(origin, y)) * 0.5f;
            return Mathf.Max(0.01f, pixels);
        }

        /// <summary>
        /// When exactly one port is an output, that port is the source. When both are the same
        /// kind, the lower instance ID wins, which matches the pair filter in LateUpdateCore.
        /// </summary>
        private static NodeConnector SourcePort(NodeConnector first, NodeConnector second)
        {
            bool firstOutput = IsOutput(first.connectionType);
            bool secondOutput = IsOutput(second.connectionType);
            if (firstOutput != secondOutput)
            {
                return firstOutput ? first : second;
            }
            return first.GetInstanceID() <= second.GetInstanceID() ? first : second;
        }

        /// <summary>
        /// Decided by enum name: any name starting with "Give", or exactly "Trigger", counts as an
        /// output.
        /// </summary>
        private static bool IsOutput(NodeBlueprint.ConnectionType type)
        {
            string name = type.ToString();
            return name.StartsWith("Give", StringComparison.Ordinal) || name == "Trigger";
        }

        /// <summary>
        /// Uses the colour of the port's own UI Graphic, falling back to white when there is none.
        /// </summary>
        private static Color PortColor(NodeConnector port)
        {
            Graphic graphic = port != null ? port.GetComponent<Graphic>() : null;
            return graphic != null ? graphic.color : Color.white;
        }

        /// <summary>
        /// Clears Current only when it still points at this controller, so a newer controller is
        /// not unset.
        /// </summary>
        private void OnDestroy()
        {
            if (AcConnectorUiWires.Current == this)
            {
                AcConnectorUiWires.Current = null;
            }
            _manager = null;
            _board = null;
            _canvas = null;
            _graphic = null;
            _connectors.Clear();
            _lines.Clear();
        }
    }

    /// <summary>
    /// Static entry points used by the patches. Current holds the most recently attached
    /// controller, and every forwarded call is a no-op while it is null.
    /// </summary>
    internal static class AcConnectorUiWires
    {
        internal static AcConnectorWireController Current;
        private static float _nextErrorNotice;

        private static void Report(Exception error)
        {
            if (Time.realtimeSinceStartup < _nextErrorNotice)
            {
                return;
            }
            _nextErrorNotice = Time.realtimeSinceStartup + 5f;
            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogWarning(
                    "(AC wire overlay) action skipped: " +
                    error.GetType().Name + ": " + error.Message);
            }
        }

        /// <summary>
        /// Acts only in a loaded, valid scene named "AbilityCreator". It reuses an existing
        /// controller on the manager and always makes it Current.
        /// </summary>
        internal static void Attach(NodeManager manager)
        {
            if (manager == null)
            {
                return;
            }
            Scene scene = manager.gameObject.scene;
            if (!scene.IsValid() || !scene.isLoaded || scene.name != "AbilityCreator")
            {
                return;
            }
            try
            {
                AcConnectorWireController overlay = manager.GetComponent<AcConnectorWireController>();
                if (overlay == null)
                {
                    overlay = manager.gameObject.AddComponent<AcConnectorWireController>();
                }
                overlay.Initialize(manager);
                Current = overlay;
            }
            catch (Exception error)
            {
                Report(error);
            }
        }

        /// <summary>
        /// Forwards a spawned node so its ports are tracked before the next board scan.
        /// </summary>
        internal static void RegisterNode(IDK.Node node)
        {
            try
            {
                if (Current != null)
                {
                    Current.RegisterNode(node);
                }
            }
            catch (Exception error)
            {
                Report(error);
            }
        }

        /// <summary>
        /// Forwards a drag event, with errors reported instead of thrown into the UI event handler.
        /// </summary>
        internal static void Drag(NodeConnector connector, PointerEventData data)
        {
            try
            {
                if (Current != null)
                {
                    Current.Drag(connector, data);
                }
            }
            catch (Exception error)
            {
                Report(error);
            }
        }

        /// <summary>
        /// Forwards the end of a drag under the same error handling.
        /// </summary>
        internal static void EndDrag(NodeConnector connector)
        {
            try
            {
                if (Current != null)
                {
                    Current.EndDrag(connector);
                }
            }
            catch (Exception error)
            {
                Report(error);
            }
        }
    }

    /// <summary>
    /// Attaches as soon as a manager wakes, if it is already in the editor scene.
    /// </summary>
    [HarmonyPatch(typeof(NodeManager), "Awake")]
    internal static class AcConnectorUiWireManagerPatch
    {
        private static void Postfix(NodeManager __instance)
        {
            AcConnectorUiWires.Attach(__instance);
        }
    }

    /// <summary>
    /// Runs before every manager Update. It re-attaches whenever there is no Current or Current
    /// belongs to another manager, for example when Awake ran before the scene was loaded.
    /// </summary>
    [HarmonyPatch(typeof(NodeManager), "Update")]
    internal static class AcConnectorUiWireReadyPatch
    {
        private static void Prefix(NodeManager __instance)
        {
            if (AcConnectorUiWires.Current == null || !AcConnectorUiWires.Current.IsFor(__instance))
            {
                AcConnectorUiWires.Attach(__instance);
            }
        }
    }

    /// <summary>
    /// Registers each spawned node's ports. A null result is ignored by RegisterNode.
    /// </summary>
    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    internal static class AcConnectorUiWireNodeSpawnPatch
    {
        private static void Postfix(IDK.Node __result)
        {
            AcConnectorUiWires.RegisterNode(__result);
        }
    }

    [HarmonyPatch]
    internal static class AcConnectorUiWireDragPatch
    {
        /// <summary>
        /// Uses the interface map to find NodeConnector's own implementation of
        /// IDragHandler.OnDrag, including explicit implementations. If none exists, it throws and
        /// the patch is not applied.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            InterfaceMapping map = typeof(NodeConnector).GetInterfaceMap(typeof(IDragHandler));
            for (int i = 0; i < map.InterfaceMethods.Length; i++)
            {
                if (map.InterfaceMethods[i].Name == "OnDrag")
                {
                    return map.TargetMethods[i];
                }
            }
            throw new MissingMethodException(typeof(NodeConnector).FullName, "OnDrag");
        }

        /// <summary>
        /// As a prefix, it records the drag before the connector's own handler runs.
        /// </summary>
        private static void Prefix(NodeConnector __instance, PointerEventData eventData)
        {
            AcConnectorUiWires.Drag(__instance, eventData);
        }
    }

    [HarmonyPatch]
    internal static class AcConnectorUiWireEndDragPatch
    {
        private static MethodBase TargetMethod()
        {
            InterfaceMapping map = typeof(NodeConnector).GetInterfaceMap(typeof(IEndDragHandler));
            for (int i = 0; i < map.InterfaceMethods.Length; i++)
            {
                if (map.InterfaceMethods[i].Name == "OnEndDrag")
                {
                    return map.TargetMethods[i];
                }
            }
            throw new MissingMethodException(typeof(NodeConnector).FullName, "OnEndDrag");
        }

        /// <summary>
        /// Filters to the left button, matching the filter in Drag, so other buttons cannot end a
        /// left-button preview.
        /// </summary>
        private static void Postfix(NodeConnector __instance, PointerEventData eventData)
        {
            if (eventData != null && eventData.button == PointerEventData.InputButton.Left)
            {
                AcConnectorUiWires.EndDrag(__instance);
            }
        }
    }
}
