/*
 * Runs one persistent in-game workbench, opened and closed with F9, for previewing catalog
 * effects, procedural beams and slashes, colour edits, post-processing, background dimming and
 * sounds. Ensure finds or creates the single DontDestroyOnLoad instance. Each frame, Update
 * handles hotkeys, keeps the input shield over the window, advances catalog merging and target
 * scans, and runs the single-step clock; OnGUI draws a draggable window whose _page index picks
 * one of seven panel functions. OnOpen records the entry time scale, the scene handle and the
 * camera, and OnClose undoes everything the session created. Scene changes, disabling the
 * component and destroying it all lead into OnClose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using Landfall.TABS;

namespace AlroTec
{
    public class EffectLab : MonoBehaviour
    {
        /// <summary>
        /// The one live lab. Ensure sets it, and OnDestroy clears it only if it still points at the
        /// object being destroyed, so destroying a second copy leaves the live one registered.
        /// </summary>
        private static EffectLab _inst;

        /// <summary>
        /// Window open flag. It is set only by the F9 toggle and cleared by that toggle or by
        /// OnClose; most per-frame work and every panel draw check it first.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Mirrors the room checkbox. OnClose resets it to false, and OnOpen rebuilds the room only
        /// while it is still set.
        /// </summary>
        private bool _showRoom;
        /// <summary>
        /// Stopwatch timestamp taken in OnOpen. OnGUI logs the time to the first Repaint and then
        /// zeroes it, so the log appears once per opening.
        /// </summary>
        private long _openStamp;
        /// <summary>
        /// Lease on the shared time-scale channel. WriteLabTime creates it lazily; RestoreLabTime
        /// disposes it, and SetSpeed also disposes it once it reports inactive.
        /// </summary>
        private StateChannel<float>.Lease _timeLease;
        /// <summary>
        /// Vertical space reserved above the scrolling panel for the title, bloom row and page
        /// tabs; HandleLabDrag uses the same value to decide whether a press landed inside the
        /// panel.
        /// </summary>
        private const float PanelTop = 122f;
        /// <summary>
        /// Space reserved below the panel for the transport buttons and the status line.
        /// </summary>
        private const float PanelBottom = 76f;
        /// <summary>
        /// Row pitch shared by the browser and favourites lists; their virtualization divides the
        /// scroll offset by it.
        /// </summary>
        private const float BrowserRowHeight = 24f;
        /// <summary>
        /// Set by the close button inside the GUI window callback and consumed at the start of the
        /// next Update, so OnClose never runs inside the window callback.
        /// </summary>
        private bool _labCloseRequested;
        /// <summary>
        /// Expanded state of the beam panel's motion section and advanced section. The shape and
        /// colour flags are declared further down and start open.
        /// </summary>
        private bool _beamMotionOpen;
        private bool _beamAdvancedOpen;
        /// <summary>
        /// Category index in the browser. It indexes both _labCatalogs and LabX.Tabs.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Index into Pages; DrawWindow maps 0 to DrawBeamPanel, 1 to DrawBrowser, 2 to
        /// DrawLiveParams, 3 to DrawPostFx, 4 to DrawPerformancePanel, 5 to DrawColorPalette and 6
        /// to DrawAudioPanel.
        /// </summary>
        private int _page;
        /// <summary>
        /// Dictionary that BuildRows last grouped. It is compared by reference to detect that a
        /// different source is now shown.
        /// </summary>
        private Dictionary<string, GameObject> _catalog;
        /// <summary>
        /// Number of group rows produced by the last row build; the browser footer shows it.
        /// </summary>
        private int _rootCount;
        /// <summary>
        /// Value of _onlyRoots when _rows was last built. It is part of the row cache key.
        /// </summary>
        private bool _rowsOnlyRoots;
        /// <summary>
        /// Object whose particle and renderer arrays are cached for the inspector. A different
        /// target forces a rescan.
        /// </summary>
        private GameObject _inspectorTarget;
        /// <summary>
        /// Unscaled time after which DrawInspector rescans the target's components. Each scan sets
        /// it one second ahead.
        /// </summary>
        private float _nextInspectorRefresh;
        private bool _showInspector;
        private Vector2 _listScroll;
        private Vector2 _panelScroll;
        private BeamDriver _selectedBeam;
        private bool _paused;
        private bool _stepPending;
        private int _stepPhase;

        /// <summary>
        /// Reports false before Ensure has created an instance.
        /// </summary>
        public static bool IsOpen => _inst != null && _inst._open;

        /// <summary>
        /// Adopts an existing lab component if one is found, otherwise creates a new persistent
        /// GameObject with one. Exceptions are swallowed and leave _inst null, so the next call
        /// tries again.
        /// </summary>
        public static void Ensure()
        {
            if (_inst != null)
            {
                return;
            }
            try
            {
                // Adopting the first found component avoids a second lab when the static reference
                // is null but a component is still alive.
                EffectLab[] existing = SafeSearch.FindObjectsOfType<EffectLab>();
                if (existing != null && existing.Length != 0)
                {
                    _inst = existing[0];
                    return;
                }
                GameObject go = new GameObject("AlroTec_EffectLab");
                // The lab survives scene loads. Per-session state is torn down by the scene
                // callbacks instead of by destruction.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<EffectLab>();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pairs with DisableLab, which removes the same handlers on disable, so enabling and
        /// disabling repeatedly never stacks duplicate subscriptions.
        /// </summary>
        void OnEnable()
        {
            SceneManager.activeSceneChanged += LabSceneChanged;
            SceneManager.sceneUnloaded += LabSceneUnloaded;
        }

        /// <summary>
        /// Any active-scene switch closes the session while the window is open or a post-processing
        /// preview is held, because spawned previews and targets belong to the old scene.
        /// </summary>
        void LabSceneChanged(Scene previous, Scene current)
        {
            if (_open || _fx.HasPreview)
            {
                OnClose();
            }
        }

        /// <summary>
        /// Only unloading the scene recorded on open closes the session; other scenes unloading
        /// leave it running.
        /// </summary>
        void LabSceneUnloaded(Scene scene)
        {
            if (scene.handle == _sessionScene)
            {
                OnClose();
            }
        }

        /// <summary>
        /// Removes the handlers added in OnEnable and then runs the full close teardown. OnDisable
        /// and OnDestroy both call it.
        /// </summary>
        void DisableLab()
        {
            SceneManager.activeSceneChanged -= LabSceneChanged;
            SceneManager.sceneUnloaded -= LabSceneUnloaded;
            OnClose();
        }

        /// <summary>
        /// Per-frame driver. A close requested from the GUI runs first, then the input shield and
        /// palette are updated, then hotkeys are read, then the page-specific refreshers run.
        /// HandleStep comes last. Because OnGUI runs after Update, a step armed from the GUI in one
        /// frame starts in the next frame's Update.
        /// </summary>
        void Update()
        {
            if (_labCloseRequested)
            {
                _labCloseRequested = false;
                OnClose();
            }

            SyncLabInput();
            TickPalette();
            // Ctrl+Shift+B flips bloom whether or not the window is open. The current state is
            // read through BloomRuntime.Ensure, which provides a runtime even before the lab has
            // touched bloom.
            if (Input.GetKeyDown(KeyCode.B) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
            {
                _fx.SetBloomOn(!BloomRuntime.Ensure().IsOn);
            }
            // Only Ctrl is excluded, so F9 together with Shift or Alt still toggles the window.
            if (Input.GetKeyDown(KeyCode.F9) && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
            {
                _open = !_open;
                if (_open)
                {
                    OnOpen();
                }
                else
                {
                    OnClose();
                }
            }

            // Both calls return early unless the window is open on the library page, so catalog
            // and target work costs nothing on other pages.
            RefreshLabCatalog();
            TickLabTargets();
            // The beam list is rebuilt every frame on the beam page, so DrawBeamPanel sees beams
            // that appeared or died since the last frame.
            if (_open && _page == 0)
            {
                RefreshVisibleBeams();
            }
            if (_open && _page == 3)
            {
                // Post-processing state is refreshed only while its page is shown.
                _fx.Refresh();
            }
            HandleStep();
        }

        /// <summary>
        /// Two-call state machine armed by StepOne. The first call writes time scale 1 and the
        /// second writes 0 and disarms, so game time runs at scale 1 between two consecutive
        /// Updates and is frozen again afterwards.
        /// </summary>
        void HandleStep()
        {
            if (!_stepPending)
            {
                return;
            }
            if (_stepPhase == 0)
            {
                WriteLabTime(1f);
                _stepPhase = 1;
            }
            else
            {
                WriteLabTime(0f);
                _stepPhase = 0;
                _stepPending = false;
            }
        }

        /// <summary>
        /// Arms one step. If time is running it is frozen first. _paused and _speed are updated so
        /// the footer shows the paused state; _resumeSpeed is left alone, so Play resumes at the
        /// previous speed.
        /// </summary>
        public void StepOne()
        {
            if (Time.timeScale > 0.0001f)
            {
                WriteLabTime(0f);
            }
            _paused = true;
            _speed = 0f;
            _stepPending = true;
            _stepPhase = 0;
        }

        /// <summary>
        /// Captures what the session later restores or compares against: the time scale at entry
        /// (SetSpeed multiplies by it), the active scene handle (used by the scene-unload and
        /// target checks) and the open timestamp. It then clears per-session caches, reloads
        /// favourites unless an unsaved note would be lost, resets targets and places the spawn
        /// point.
        /// </summary>
        void OnOpen()
        {
            _entryTimeScale = Time.timeScale;
            _speed = 1f;
            _paused = false;
            _sessionScene = SceneManager.GetActiveScene().handle;
            _openStamp = System.Diagnostics.Stopwatch.GetTimestamp();
            _labMessage = "";
            _beamNumbers.Clear();
            _catalogRefreshRequested = false;
            OpenFavorites();
            ResetLabTargets();
            SaveCamera();
            if (_cam != null)
            {
                // Spawn point 8 units along the camera's view. For example, a camera at (0,1,0)
                // looking along +Z gives (0,1,8). Without a camera the point is (0,2,0).
                _labPos = _cam.transform.position + (_cam.transform.forward * 8f);
            }
            else
            {
                _labPos = new Vector3(0f, 2f, 0f);
            }

            // When the room is built, BuildRoom moves the spawn point again, to 10 units ahead of
            // the room root at camera height.
            if (_showRoom)
            {
                BuildRoom();
            }

            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogInfo("(Lab) F9 已打开。调试房间可选，Ctrl+Shift+B 快速控制 Bloom。");
            }
        }

        /// <summary>
        /// Teardown for everything a session can create. The favourite note is saved before any
        /// state is reset. The catalog merge and IMGUI controls are released before previews are
        /// removed. Clear returns spawned objects and forgets replay requests. The room, dummy and
        /// time lease go last. It also runs when nothing is open (from DisableLab and the scene
        /// callbacks).
        /// </summary>
        void OnClose()
        {
            SaveFavoriteNote();
            // Computed before _open and _sessionScene are reset, so the closing log line appears
            // only when a session, a preview or a recorded scene actually existed.
            bool wasActive = _open || _fx.HasPreview || _sessionScene >= 0;
            _open = false;
            _sessionScene = -1;
            CancelLabCatalog();
            ReleaseLabInput();
            RestoreDimPreview();
            _fx.ReleasePreview();
            // Releases every spawned preview to the pool or destroys it, and drops the palette,
            // inspector and replay state.
            Clear();

            DestroyRoom();
            DestroyDummy();
            _showRoom = false;
            RestoreCamera();
            RestoreLabTime();
            _cam = null;
            _selectedBeam = null;
            _visibleBeams.Clear();
            ResetLabTargets();
            if (wasActive && AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogInfo("(Lab) 已关闭，生成的特效已清除，时间已恢复正常。");
            }
        }

        /// <summary>
        /// Builds a box of five collider-free slabs (floor, ceiling, left, right and back; the far
        /// side is left open) under a root placed at the camera and turned to its horizontal
        /// facing. The box is 30 wide, 16 high and 30 deep. It then moves the spawn point and
        /// spawns a dummy unit.
        /// </summary>
        void BuildRoom()
        {
            // Removes any previous room and re-resolves the camera, so repeated calls replace the
            // room instead of stacking rooms.
            DestroyRoom();
            SaveCamera();
            if (_cam == null)
            {
                return;
            }

            try
            {
                _room = new GameObject("TORLELINLabRoom");
                UnityEngine.Object.DontDestroyOnLoad(_room);

                Vector3 fwd = _cam.transform.forward;
                // Flattening the forward vector keeps the room level. A camera looking straight up
                // or down has almost no horizontal component, so +Z is used instead of normalizing
                // a near-zero vector.
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 1e-6f)
                {
                    fwd = Vector3.forward;
                }
                fwd.Normalize();
                _room.transform.position = _cam.transform.position;
                _room.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);

                const float length = 30f;
                const float width = 30f;
                const float height = 16f;

                Material roomMat = MakeRoomMat();

                // cz = 30 * 0.5 - 5 = 10. The box's centre is 10 units in front of the root, so
                // the back wall sits 5 units behind the camera and the open side 25 units ahead.
                float cz = (length * 0.5f) - 5f;
                const float cx = 0f;

                // Spawn point 10 units ahead of the root on the room's centre line, at the
                // camera's height.
                _labPos = _room.transform.TransformPoint(new Vector3(0f, 0f, 10f));

                // Slabs are 0.5 thick. In room-local space the floor and ceiling sit at y = -8 and
                // +8, the side walls at x = -15 and +15, and the back wall at z = -5.
                MakeBox("floor", new Vector3(cx, 0f - height * 0.5f, cz), new Vector3(width, 0.5f, length), roomMat);
                MakeBox("ceil", new Vector3(cx, height * 0.5f, cz), new Vector3(width, 0.5f, length), roomMat);
                MakeBox("wallL", new Vector3(cx - width * 0.5f, 0f, cz), new Vector3(0.5f, height, length), roomMat);
                MakeBox("wallR", new Vector3(cx + width * 0.5f, 0f, cz), new Vector3(0.5f, height, length), roomMat);
                MakeBox("wallB", new Vector3(cx, 0f, cz - length * 0.5f), new Vector3(width, height, 0.5f), roomMat);

                BuildDummy();

                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogInfo("(Lab) 实验室房间已搭好（" + width + "×" + height + "×" + length + "），生成点在前方 " + 10f + " 米。");
                }
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogWarning("(Lab) 搭房间失败: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Spawns one real unit on the red team and freezes it in place. The blueprint is the one
        /// named by _dummyUnitName if the units table contains it; otherwise it is the first
        /// non-null entry, and that entry's key is written back to the name field.
        /// </summary>
        void BuildDummy()
        {
            DestroyDummy();
            try
            {
                if (IDK.Main.units == null || IDK.Main.units.Count == 0)
                {
                    if (AlroTecPlugin.Log != null)
                    {
                        AlroTecPlugin.Log.LogWarning("(Lab) Main.units 是空的，生成不了假人。");
                    }
                    return;
                }

                UnitBlueprint bp = null;
                if (!string.IsNullOrEmpty(_dummyUnitName) && IDK.Main.units.ContainsKey(_dummyUnitName))
                {
                    bp = IDK.Main.units[_dummyUnitName];
                }
                if (bp == null)
                {
                    foreach (KeyValuePair<string, UnitBlueprint> kv in IDK.Main.units)
                    {
                        if (kv.Value == null)
                        {
                            continue;
                        }
                        bp = kv.Value;
                        _dummyUnitName = kv.Key;
                        break;
                    }
                }
                if (bp == null)
                {
                    return;
                }

                // With a room, the unit stands 10 units ahead of the root and 8 below it, at the
                // floor slab's centre height; without a room it stands at _labPos.
                Vector3 pos = _room != null ? _room.transform.TransformPoint(new Vector3(0f, -8f + 0, 10f)) : _labPos;
                Quaternion rot = Quaternion.LookRotation(_room != null ? _room.transform.forward : (_cam != null ? _cam.transform.forward : Vector3.forward), Vector3.up);

                // The root of the first spawned object's hierarchy is taken as the unit, and it is
                // the object later scaled, destroyed and excluded from targets.
                GameObject[] spawned = bp.Spawn(pos, rot, Team.Red, 1f, null);
                if (spawned == null || spawned.Length == 0)
                {
                    Warn("假人生成失败（Spawn 返回空）。");
                    return;
                }

                _dummy = spawned[0].transform.root.gameObject;
                _dummy.name = "TORLELINLabDummy";

                // Each freeze step has its own try block, so if one component cannot be added or
                // started, the other step and the scaling below still run.
                try
                {
                    UnitDontWalkFor dm = _dummy.GetComponent<UnitDontWalkFor>();
                    if (dm == null)
                    {
                        dm = _dummy.AddComponent<UnitDontWalkFor>();
                    }
                    // 999999 seconds keeps the unit from walking for the rest of any practical
                    // session; the attack stop below uses the same duration.
                    dm.time = 999999f;
                    dm.Go();
                }
                catch
                {
                }
                try
                {
                    StopAttacks sa = _dummy.GetComponent<StopAttacks>();
                    if (sa == null)
                    {
                        sa = _dummy.AddComponent<StopAttacks>();
                    }
                    sa.StopAttacksFor(999999f);
                }
                catch
                {
                }

                // Uses the dummy-size slider value; DrawLiveParams also rescales a live dummy when
                // that slider moves.
                _dummy.transform.localScale = Vector3.one * _dummyScale;

                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogInfo("(Lab) 已生成真单位假人：'" + _dummyUnitName + "'（真 Unit，可被绿色 unit 节点选中）。已定身：不许走、不许攻击。");
                }
            }
            catch (Exception e)
            {
                Warn("建假人失败: " + e.Message);
            }
        }

        /// <summary>
        /// Logs with the lab prefix. Nothing happens when the plugin logger is not available.
        /// </summary>
        static void Warn(string msg)
        {
            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogWarning("(Lab) " + msg);
            }
        }

        /// <summary>
        /// Deactivating first hides the dummy and takes it out of active-hierarchy checks right
        /// away, because Destroy only takes effect at the end of the frame.
        /// </summary>
        void DestroyDummy()
        {
            if (_dummy != null)
            {
                _dummy.SetActive(false);
                UnityEngine.Object.Destroy(_dummy);
                _dummy = null;
            }
        }

        /// <summary>
        /// Builds one dark material and caches it in a static field, so it outlives room rebuilds
        /// and sessions. If the first shader is not found it falls back to a second built-in one,
        /// and it writes the colour to whichever of the two common colour properties the shader
        /// has.
        /// </summary>
        Material MakeRoomMat()
        {
            if (_roomMat != null)
            {
                return _roomMat;
            }
            Shader sh = Shader.Find("Unlit/Color");
            if (sh == null)
            {
                sh = Shader.Find("Sprites/Default");
            }
            _roomMat = new Material(sh);
            _roomMat.name = "TORLELINLabRoomMat";
            Color c = new Color(0.05f, 0.055f, 0.07f);
            if (_roomMat.HasProperty("_Color"))
            {
                _roomMat.SetColor("_Color", c);
            }
            if (_roomMat.HasProperty("_TintColor"))
            {
                _roomMat.SetColor("_TintColor", c);
            }
            return _roomMat;
        }

        /// <summary>
        /// Makes one room slab. The collider is removed so the room never blocks physics, raycasts
        /// or units. Parenting with worldPositionStays false makes localPos and scale relative to
        /// the room root. Shadow casting and receiving are turned off on the slab.
        /// </summary>
        void MakeBox(string name, Vector3 localPos, Vector3 scale, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "room_" + name;
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(_room.transform, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
        }

        /// <summary>
        /// Destroying the root also destroys every slab under it; deactivating first hides the room
        /// immediately.
        /// </summary>
        void DestroyRoom()
        {
            if (_room != null)
            {
                _room.SetActive(false);
                UnityEngine.Object.Destroy(_room);
                _room = null;
            }
        }

        /// <summary>
        /// Prefers Camera.main. Otherwise it takes the first camera found that is active and
        /// enabled. An exception stops the search silently, leaving _cam as it was at that point.
        /// </summary>
        void SaveCamera()
        {
            try
            {
                _cam = Camera.main;
                if (_cam == null)
                {
                    Camera[] all = SafeSearch.FindObjectsOfType<Camera>();
                    if (all != null)
                    {
                        for (int i = 0; i < all.Length; i++)
                        {
                            if (all[i] != null && all[i].isActiveAndEnabled)
                            {
                                _cam = all[i];
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        void RestoreCamera()
        {
        }

        /// <summary>
        /// Runs the same teardown as disabling, then destroys the two palette textures. They are
        /// created with HideAndDontSave, so scene unloads do not clean them up.
        /// </summary>
        private void OnDestroy()
        {
            DisableLab();
            if (_paletteSquare != null)
            {
                UnityEngine.Object.Destroy(_paletteSquare);
            }
            if (_paletteHueTexture != null)
            {
                UnityEngine.Object.Destroy(_paletteHueTexture);
            }
            if (_inst == this)
            {
                _inst = null;
            }
        }

        /// <summary>
        /// Maps a catalog key to the root of its group. With tab 1, text before the first '+' is
        /// the root: 'Fire+Spark' groups under 'Fire', and a key without '+', or starting with '+',
        /// is its own root. With other tabs only trailing '+' characters are removed, so 'Fire++'
        /// joins 'Fire'. Tab -1 marks keys from the merged all-categories dictionary: keys under
        /// the '[Particles] ' prefix keep that prefix and follow the tab-1 rule, so '[Particles]
        /// Fire+Spark' becomes '[Particles] Fire', and all other keys lose trailing '+' characters.
        /// </summary>
        static string RootOf(string name, int tab)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            const string prefix = "[Particles] ";
            if (tab == -1) // qualified all-library key
            {
                if (name.StartsWith(prefix, StringComparison.Ordinal))
                    return prefix + RootOf(name.Substring(prefix.Length), 1);
                return name.TrimEnd('+');
            }
            if (tab == 1)
            {
                int ix = name.IndexOf('+');
                if (ix <= 0)
                {
                    return name;
                }
                return name.Substring(0, ix);
            }
            return name.TrimEnd('+');
        }

        /// <summary>
        /// Two-stage cache that turns a catalog dictionary into the flat row list the browser
        /// draws. The grouping stage runs again only when the dictionary reference, the tab or the
        /// entry count changes: it groups keys by RootOf, adds procedural slash groups and sorts.
        /// The row stage runs again when grouping ran, _rowsDirty is set, or the search text or
        /// roots-only flag changed. The shared _rows list is returned and is overwritten by later
        /// calls.
        /// </summary>
        private List<LabRow> BuildRows(Dictionary<string, GameObject> d)
        {
            int count = d != null ? d.Count : 0;
            // True only for the merged dictionary, whose keys carry a '[Tab] ' prefix and
            // therefore need the tab -1 grouping rule.
            bool qualified = d != null && ReferenceEquals(d, _allCatalog);
            // The entry count is part of the key, so the same dictionary object is regrouped when
            // its size changes.
            bool built = !ReferenceEquals(_catalog, d) || _catalogTab != _tab || _catalogCount != count;
            if (built)
            {
                _catalog = d;
                _catalogTab = _tab;
                _catalogCount = count;
                _groups.Clear();
                Dictionary<string, LabGroup> roots = new Dictionary<string, LabGroup>(StringComparer.Ordinal);
                if (d != null)
                {
                    foreach (KeyValuePair<string, GameObject> kv in d)
                    {
                        if (kv.Value == null)
                        {
                            continue;
                        }
                        // A group's spawn name starts as the first key enumerated for its root. If
                        // the root itself is also a key it takes over. For example, on tab 1 the
                        // keys 'Fire+A' and 'Fire' give root 'Fire' spawning 'Fire', while
                        // 'Fire+A' and 'Fire+B' alone spawn whichever of them was enumerated
                        // first.
                        string r = RootOf(kv.Key, qualified ? -1 : _tab);
                        LabGroup group;
                        if (!roots.TryGetValue(r, out group))
                        {
                            group = new LabGroup { Root = r, SpawnName = kv.Key };
                            roots.Add(r, group);
                            _groups.Add(group);
                        }
                        group.Members.Add(kv.Key);
                        if (kv.Key == r)
                        {
                            group.SpawnName = r;
                        }
                    }
                }
                // Procedural slash styles are added as one-member groups on tab 1 or in the merged
                // view. Their spawn names carry the AACSLICE: prefix, which SpawnLabPreview sends
                // to the slash generator instead of the prefab lookup.
                if (_tab == 1 || qualified)
                {
                    foreach (string style in SliceX.Styles)
                    {
                        LabGroup group = new LabGroup { Root = "TORLELIN slash: " + style, SpawnName = "AACSLICE:" + style };
                        group.Members.Add(group.Root);
                        _groups.Add(group);
                    }
                    // The group matching the game's built-in slice effect is redirected to spawn
                    // the 'Original Slice' style instead of its prefab. In the merged view group
                    // roots carry the '[Particles] ' prefix, so the comparison adds it.
                    if (IDK.Main.sliceEffect != null)
                    {
                        foreach (LabGroup group in _groups)
                        {
                            if (group.Root == (qualified ? "[Particles] " : "") + IDK.Main.sliceEffect.name)
                            {
                                group.SpawnName = "AACSLICE:Original Slice";
                            }
                        }
                    }
                }
                // Groups and members are sorted case-insensitively, so the list order does not
                // depend on dictionary enumeration order.
                _groups.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Root, b.Root));
                foreach (LabGroup group in _groups)
                {
                    group.Members.Sort(StringComparer.OrdinalIgnoreCase);
                }
                // New groups make any earlier row list invalid.
                _rowsDirty = true;
            }
            string filter = _search ?? "";
            // Nothing in the row cache key changed, so the previous rows are returned unchanged.
            if (!_rowsDirty && filter == _rowsSearch && _onlyRoots == _rowsOnlyRoots)
            {
                return _rows;
            }
            // The list scroll resets only when the content, filter or roots-only flag changed.
            // Expanding a group sets only _rowsDirty and keeps the scroll position.
            if (built || filter != _rowsSearch || _onlyRoots != _rowsOnlyRoots)
            {
                _listScroll = Vector2.zero;
            }
            _rowsSearch = filter;
            _rowsOnlyRoots = _onlyRoots;
            _rowsDirty = false;

            filter = filter.Trim();
            _rows.Clear();
            _rootCount = 0;
            // Splits on whitespace; an empty or all-space filter gives no tokens, which means no
            // search is active.
            string[] tokens = LabSearchTokens(filter);
            bool searching = tokens.Length != 0;
            foreach (LabGroup group in _groups)
            {
                // A group is shown when its root matches every token or when at least one member
                // does.
                bool rootMatch = !searching || LabSearchMatches(group.Root, tokens);
                bool childMatch = false;
                if (!rootMatch)
                {
                    foreach (string member in group.Members)
                    {
                        if (LabSearchMatches(member, tokens))
                        {
                            childMatch = true;
                            break;
                        }
                    }
                }
                if (!rootMatch && !childMatch)
                {
                    continue;
                }
                // The root key is not counted as a child: a group with keys 'Fire' and 'Fire+A'
                // reports 1. Slash groups contain only their root and report 0.
                int kids = group.Members.Count - (group.Members.Contains(group.Root) ? 1 : 0);
                _rows.Add(new LabRow { Name = group.Root, SpawnName = group.SpawnName, IsRoot = true, Kids = kids });
                _rootCount++;
                // Without a search, members appear only when roots-only is off and the group is
                // expanded.
                if (!searching && _onlyRoots)
                {
                    continue;
                }
                // While searching, expansion and roots-only are ignored; members of every shown
                // group are listed, but only those that match the tokens.
                if (!searching && !_expanded.Contains(group.Root))
                {
                    continue;
                }
                foreach (string member in group.Members)
                {
                    if (member == group.Root)
                    {
                        continue;
                    }
                    if (searching && !LabSearchMatches(member, tokens))
                    {
                        continue;
                    }
                    _rows.Add(new LabRow { Name = member, SpawnName = member });
                }
            }
            return _rows;
        }

        /// <summary>
        /// Picks the dictionary the browser shows. A non-blank search switches to the merged
        /// dictionary, once it exists, so a search covers all categories. Otherwise it uses the
        /// current tab's merged catalog, or the shared catalog's preview for that tab before the
        /// first merge finishes. Exceptions return null, which BuildRows treats as an empty list.
        /// </summary>
        Dictionary<string, GameObject> CurrentDict()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_search) && _allCatalog != null)
                {
                    return _allCatalog;
                }
                return _labCatalogs != null ? _labCatalogs[_tab] : NativeLabCatalog(_tab);
            }
            catch
            {
            }
            return null;
        }

        void Spawn(string name)
        {
            SpawnLabPreview(name);
        }

        /// <summary>
        /// Stops any audio preview, then hands every spawned object back to the preview pool;
        /// objects the pool does not take are destroyed through RuntimeObjectTemplate. It also
        /// resets the palette, the inspector caches and the replay list, so Respawn must copy that
        /// list before calling it.
        /// </summary>
        void Clear()
        {
            StopLabAudio();
            for (int i = 0; i < _spawned.Count; i++)
            {
                if (_spawned[i] != null)
                {
                    // Deactivating first hides the object right away, whichever release path
                    // follows.
                    _spawned[i].SetActive(false);
                    if (!VisualPreviewPool.Release(_spawned[i]))
                    {
                        RuntimeObjectTemplate.DestroyOwned(_spawned[i]);
                    }
                }
            }
            _spawned.Clear();
            ResetPalette();
            _inspected = null;
            _inspectorTarget = null;
            _inspectorParticles = new ParticleSystem[0];
            _inspectorRenderers = new Renderer[0];
            _labReplayRequests.Clear();
            _paletteRequest = null;
        }

        /// <summary>
        /// Copies the replay requests, clears everything, then runs each request again in its
        /// original order. ExecuteLabPreview adds each successful request back to the list, so the
        /// list is rebuilt with the same objects; requests that now fail drop out. Beam previews
        /// are not in this list and are not recreated.
        /// </summary>
        void Respawn()
        {
            LabPreviewRequest[] replay = _labReplayRequests.ToArray();
            Clear();
            foreach (LabPreviewRequest r in replay)
            {
                ExecuteLabPreview(r);
            }
        }

        /// <summary>
        /// The first write acquires the lease with the value; later writes go through the same
        /// lease.
        /// </summary>
        void WriteLabTime(float value)
        {
            if (_timeLease == null)
                _timeLease = SharedState.TimeScale.Acquire(value);
            else
                _timeLease.Write(value);
        }

        /// <summary>
        /// Runs the game at s times the time scale captured on open, or s times 1 when that scale
        /// was 0. For example, an entry scale of 0.5 and s of 0.35 gives 0.175. A positive s also
        /// becomes the speed the Play button resumes with.
        /// </summary>
        void SetSpeed(float s)
        {
            if (s > 0f)
            {
                _resumeSpeed = s;
            }
            // A lease that reports itself inactive is disposed, so WriteLabTime acquires a fresh
            // one instead of writing through the old one.
            if (_timeLease != null && !_timeLease.Active)
            {
                _timeLease.Dispose();
                _timeLease = null;
            }
            WriteLabTime((_entryTimeScale > 0f ? _entryTimeScale : 1f) * s);
            // Speeds at or below 0.0001 count as paused, which the footer's Play/Pause label
            // reads.
            _paused = s <= 0.0001f;
            _speed = s;
        }

        /// <summary>
        /// Writes no time scale itself; it disposes the lease and cancels any half-finished step,
        /// and clears the paused flag.
        /// </summary>
        void RestoreLabTime()
        {
            if (_timeLease != null)
            {
                _timeLease.Dispose();
                _timeLease = null;
            }
            _stepPending = false;
            _stepPhase = 0;
            _paused = false;
        }

        /// <summary>
        /// ReleasePendingLabControl runs before the open check, so a drag or colour pick cut short
        /// by closing still frees its hot control on the next GUI event. Styles are built lazily,
        /// and a failed build skips drawing for this event. The window is then sized, kept on
        /// screen and drawn, with HandleLabDrag running first.
        /// </summary>
        void OnGUI()
        {
            ReleasePendingLabControl();
            if (!_open)
            {
                return;
            }
            try
            {
                if (!LabStyle.Ready)
                {
                    LabStyle.Build();
                }
            }
            catch
            {
                return;
            }
            if (!LabStyle.Ready || LabStyle.Win == null)
            {
                return;
            }
            // Width is the smaller of 620 (wide) or 480 and the screen width minus 24, but never
            // below 280. For example, a 1920-wide screen gives 620 and a 400-wide screen gives
            // 376. Height follows the same pattern with a 980 cap and a 40 margin.
            _win.width = Mathf.Min(_wideWindow ? 620f : 480f, Mathf.Max(280f, Screen.width - 24f));
            _win.height = Mathf.Min(980f, Mathf.Max(280f, Screen.height - 40f));
            // Clamping keeps the window's top-left corner on screen after a resize or a drag.
            _win.x = Mathf.Clamp(_win.x, 0f, Mathf.Max(0f, Screen.width - _win.width));
            _win.y = Mathf.Clamp(_win.y, 0f, Mathf.Max(0f, Screen.height - _win.height));
            // Runs outside the window so its scroll drag can take the mouse before controls inside
            // the window see the event.
            HandleLabDrag();
            // Window id 31324 identifies this IMGUI window across events. The title text is drawn
            // inside DrawWindow rather than by the window itself.
            _win = LabText.Gui.Window(31324, _win, DrawWindow, "", LabStyle.Win);
            // Logs the open-to-first-paint time once, on the first Repaint after opening.
            if (_openStamp != 0L && Event.current.type == EventType.Repaint)
            {
                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogInfo("(Lab) First visible frame: " + RuntimePerf.Elapsed(_openStamp).ToString("0.0") + " ms; catalog builds only on the library page.");
                }
                _openStamp = 0L;
            }
        }

        /// <summary>
        /// Draws the fixed header, the scrolling page body and the transport footer. Each page
        /// function takes the running y and returns it advanced, so sections stack; the final y
        /// sets the content height used for the next scroll view and for drag clamping.
        /// </summary>
        private void DrawWindow(int id)
        {
            LabText.Gui.Label(new Rect(14f, 9f, _win.width - 278f, 27f), "TORLELIN Effect Lab", LabStyle.Title);
            if (LabText.Gui.Button(new Rect(_win.width - 258f, 10f, 78f, 25f), LabText.English ? "中文" : "English", LabStyle.Btn))
            {
                // Switching language also drops keyboard focus from any text field.
                LabText.Switch();
                GUI.FocusControl(null);
            }
            if (LabText.Gui.Button(new Rect(_win.width - 174f, 10f, 74f, 25f), _wideWindow ? LabText.T("紧凑") : LabText.T("宽面板"), LabStyle.Btn))
            {
                _wideWindow = !_wideWindow;
            }
            if (LabText.Gui.Button(new Rect(_win.width - 94f, 10f, 80f, 25f), LabText.T("关闭 F9"), LabStyle.Btn))
            {
                // The close is deferred to Update rather than run inside the window callback.
                _labCloseRequested = true;
            }

            // Existing is read without creating a runtime, so the button shows the default state
            // until something has overridden bloom.
            BloomRuntime bloom = BloomRuntime.Existing;
            bool bloomOn = bloom != null && bloom.IsOn;
            string bloomState = bloom == null || !bloom.HasOverride
                ? LabText.T("泛光 · 默认")
                : bloomOn ? LabText.T("泛光 · 开启") : LabText.T("泛光 · 关闭");
            if (LabText.Gui.Button(new Rect(14f, 43f, 126f, 26f), bloomState, bloomOn ? LabStyle.BtnOn : LabStyle.Btn))
            {
                _fx.SetBloomOn(!bloomOn);
            }
            if (LabText.Gui.Button(new Rect(146f, 43f, 85f, 26f), LabText.T("恢复默认"), LabStyle.Btn))
            {
                _fx.RestoreBloomDefault();
            }
            // Turning the room on builds it, including its dummy, right away; turning it off
            // removes both.
            bool rm = LabText.Gui.Toggle(new Rect(244f, 46f, _win.width - 256f, 24f), _showRoom, LabText.T("独立预览房间"), LabStyle.Toggle);
            if (rm != _showRoom)
            {
                _showRoom = rm;
                if (rm)
                {
                    BuildRoom();
                }
                else
                {
                    DestroyRoom();
                    DestroyDummy();
                }
            }

            const float tabTop = 82f;
            const float tabH = 30f;
            float tw = _win.width - 40f;
            // The seven page tabs split the window width minus margins evenly.
            float tabWidth = (_win.width - 28f) / Pages.Length;
            for (int i = 0; i < Pages.Length; i++)
            {
                if (LabText.Gui.Button(new Rect(14f + (i * tabWidth), tabTop, tabWidth - 4f, tabH), LabText.T(Pages[i]), _page == i ? LabStyle.TabOn : LabStyle.Tab))
                {
                    // Switching pages stores the panel scroll for the old page, restores the new
                    // page's scroll and cancels any colour pick in progress.
                    _pageScrolls[_page] = _panelScroll;
                    _palettePicking = false;
                    _page = i;
                    _panelScroll = _pageScrolls[i];
                    GUI.FocusControl(null);
                }
            }

            // The content rectangle uses the height measured during the previous draw.
            _panelScroll = GUI.BeginScrollView(new Rect(8f, PanelTop, _win.width - 16f, _win.height - PanelTop - PanelBottom), _panelScroll, new Rect(0f, 0f, tw, _contentHeight));
            float x = 0f;
            float y = 4f;
            if (_page == 0)
            {
                y = DrawBeamPanel(x, y, tw);
            }
            else if (_page == 1)
            {
                y = DrawBrowser(x, y, tw);
            }
            else if (_page == 2)
            {
                y = DrawLiveParams(x, y, tw);
            }
            else if (_page == 3)
            {
                y = DrawPostFx(x, y, tw);
            }
            else if (_page == 4)
            {
                y = DrawPerformancePanel(x, y, tw);
            }
            else if (_page == 5)
            {
                y = DrawColorPalette(x, y, tw);
            }
            else if (_page == 6)
            {
                y = DrawAudioPanel(x, y, tw);
            }
            // At least 200; the 18 extra pixels leave a margin below the last control.
            _contentHeight = Mathf.Max(200f, y + 18f);
            GUI.EndScrollView();

            float bottomY = _win.height - PanelBottom + 6f;
            // The footer splits into five equal columns.
            float colW = (_win.width - 28f) / 5f;
            if (LabText.Gui.Button(new Rect(14f, bottomY, colW - 4f, 28f), _paused ? LabText.T("播放") : LabText.T("暂停"), LabStyle.Btn))
            {
                // Pausing passes 0, which SetSpeed does not store as the resume speed, so Play
                // returns to the speed used before the pause.
                SetSpeed(_paused ? _resumeSpeed : 0f);
            }
            if (LabText.Gui.Button(new Rect(14f + colW, bottomY, colW - 4f, 28f), LabText.T("速度 ") + _resumeSpeed.ToString("0.##") + "×", LabStyle.Btn))
            {
                // Cycles through 1, 0.35, 0.15, 0.05 and back to 1: each press picks the next
                // preset below the current resume speed, and 0.05 or less wraps to 1. Applying a
                // speed also unpauses.
                SetSpeed(_resumeSpeed > 0.35f ? 0.35f : _resumeSpeed > 0.15f ? 0.15f : _resumeSpeed > 0.05f ? 0.05f : 1f);
            }
            if (LabText.Gui.Button(new Rect(14f + (colW * 2f), bottomY, colW - 4f, 28f), LabText.T("单步"), LabStyle.Btn))
            {
                StepOne();
            }
            if (LabText.Gui.Button(new Rect(14f + (colW * 3f), bottomY, colW - 4f, 28f), LabText.T("重播特效"), LabStyle.Btn))
            {
                Respawn();
            }
            if (LabText.Gui.Button(new Rect(14f + (colW * 4f), bottomY, colW - 4f, 28f), LabText.T("清空预览"), LabStyle.Btn))
            {
                Clear();
            }
            LabText.Gui.Label(new Rect(14f, bottomY + 34f, _win.width - 28f, 22f), (_paused ? LabText.T("已暂停") : LabText.T("播放速度 ") + _speed.ToString("0.##") + "×") + LabText.T("  ·  右键拖动面板滚动  ·  拖动标题移动窗口"), LabStyle.Small);
            // Only the title strip to the left of the header buttons drags the window, so those
            // buttons keep their clicks.
            GUI.DragWindow(new Rect(0f, 0f, _win.width - 266f, 36f));
        }

        /// <summary>
        /// Collapsible section header. It returns the flipped state when clicked, and callers store
        /// the result in their own flag. It always advances y by 34, open or closed.
        /// </summary>
        private static bool LabSection(float x, ref float y, float w, string title, bool open)
        {
            if (LabText.Gui.Button(new Rect(x, y, w, 28f), (open ? "−  " : "+  ") + title, open ? LabStyle.TabOn : LabStyle.Tab))
            {
                open = !open;
            }
            y += 34f;
            return open;
        }

        /// <summary>
        /// Library page: preview-mode controls, the catalog/favourites switch, then either the
        /// favourites list or the category tabs, the search box and a virtualized list of grouped
        /// effects, followed by list actions and favourite details.
        /// </summary>
        private float DrawBrowser(float x, float y, float w)
        {
            // Shown while the shared catalog is still building or this lab is still merging it;
            // the page stays usable meanwhile.
            if (SharedEffectCatalog.Building || _catalogMerge != null)
            {
                LabText.Gui.Label(new Rect(x, y, w, 22f), LabText.T("正在分批准备素材，可继续操作：") + LabText.Stage(SharedEffectCatalog.BuildStage), LabStyle.Small);
                y += 25f;
            }
            y = DrawLabPreviewControls(x, y, w);
            y = DrawFavoriteTabs(x, y, w);
            if (_showFavorites)
            {
                return DrawFavoriteBrowser(x, y, w);
            }
            float tabW = w / LabX.Tabs.Length;
            for (int i = 0; i < LabX.Tabs.Length; i++)
            {
                GUIStyle ts = _tab == i ? LabStyle.TabOn : LabStyle.Tab;
                if (LabText.Gui.Button(new Rect(x + (i * tabW), y, tabW - 2f, 22f), LabText.Category(i), ts))
                {
                    _tab = i;
                }
            }
            y += 26f;

            LabText.Gui.Label(new Rect(x, y + 2f, 78f, 18f), LabText.T("搜索全部5类"), LabStyle.Label);
            _search = GUI.TextField(new Rect(x + 78f, y, w - 78f, 20f), _search ?? "", LabStyle.Field);
            y += 24f;

            // List height is 38% of the window height, kept between 180 and 370; a 760-high window
            // gives 288.8.
            float listH = Mathf.Clamp(_win.height * 0.38f, 180f, 370f);
            _browserViewHeight = listH - 8f;
            LabText.Gui.Box(new Rect(x, y, w, listH), GUIContent.none, LabStyle.Box);
            Dictionary<string, GameObject> d = CurrentDict();
            List<LabRow> rows = BuildRows(d);
            int count = _rootCount;

            // Stored in window coordinates for HandleLabDrag. 12 is the panel's left offset of 8
            // plus the list inset of 4, 126 is PanelTop plus 4, and the panel scroll is subtracted
            // so the rectangle follows the scrolled content.
            _browserDragRect = new Rect(12f + x, 126f + y - _panelScroll.y, w - 24f, listH - 8f);
            Rect viewport = new Rect(0f, 0f, w - 24f, rows.Count * BrowserRowHeight + 4f);
            _browserListContentHeight = viewport.height;
            _listScroll = GUI.BeginScrollView(new Rect(x + 4f, y + 4f, w - 8f, listH - 8f), _listScroll, viewport);
            // Virtualization: drawing starts one row above the first visible row and covers the
            // box height plus three rows. For example, scroll 240 gives first = 10 - 1 = 9, and a
            // 288.8-high list gives last = 9 + 13 + 3 = 25, capped at the row count.
            int first = Mathf.Clamp(Mathf.FloorToInt(_listScroll.y / BrowserRowHeight) - 1, 0, rows.Count);
            int last = Mathf.Min(rows.Count, first + Mathf.CeilToInt(listH / BrowserRowHeight) + 3);
            for (int i = first; i < last; i++)
            {
                LabRow r = rows[i];
                float indent = r.IsRoot ? 0f : 16f;
                float w2 = viewport.width - (r.IsRoot ? 0f : 16f);
                // Toggling a group sets _rowsDirty, so the next BuildRows rebuilds the rows
                // without resetting the scroll.
                if (r.IsRoot && r.Kids > 0)
                {
                    bool open = _expanded.Contains(r.Name);
                    if (LabText.Gui.Button(new Rect(indent, i * BrowserRowHeight, 18f, 22f), open ? "v" : ">", LabStyle.Btn))
                    {
                        if (open)
                        {
                            _expanded.Remove(r.Name);
                        }
                        else
                        {
                            _expanded.Add(r.Name);
                        }
                        _rowsDirty = true;
                    }
                }
                // Row width is shared by the expander (19), the name button, the part-count label
                // for expandable roots and the favourite button at the right edge; the label and
                // button widths depend on the language.
                float bx = indent + ((r.IsRoot && r.Kids > 0) ? 19f : 0f);
                float modelW = LabText.English ? 64f : 44f;
                float favoriteW = LabText.English ? 62f : 48f;
                float nameW = w2 - ((r.IsRoot && r.Kids > 0) ? 19f : 0f) - ((r.IsRoot && r.Kids > 0) ? modelW : 0f) - favoriteW - 4f;
                // The favourite identity built for the row also supplies the spawn name the name
                // button uses, so clicking and favouriting refer to the same resource. The
                // highlight compares it with the palette's current preview name.
                EffectLabFavorite entry = BrowserFavorite(r, ReferenceEquals(d, _allCatalog));
                string favoriteSpawnName = FavoriteSpawnName(entry);
                if (LabText.Gui.Button(new Rect(bx, i * BrowserRowHeight, nameW, 22f), (r.IsRoot ? "" : "   ") + r.Name, _paletteName == favoriteSpawnName ? LabStyle.BtnOn : LabStyle.Btn))
                {
                    Spawn(favoriteSpawnName);
                }
                bool favorited = _favoriteIndex.ContainsKey(entry.Identity);
                if (LabText.Gui.Button(new Rect(viewport.width - favoriteW, i * BrowserRowHeight, favoriteW, 22f), LabText.T(favorited ? "已收藏" : "收藏"), favorited ? LabStyle.BtnOn : LabStyle.Btn))
                {
                    // AddFavorite selects an existing entry instead of adding it twice.
                    AddFavorite(entry);
                }
                if (r.IsRoot && r.Kids > 0)
                {
                    LabText.Gui.Label(new Rect(bx + nameW, i * BrowserRowHeight + 1f, modelW, 20f), r.Kids + LabText.T("件"), LabStyle.Small);
                }
            }
            GUI.EndScrollView();
            y += listH + 4f;

            if (LabText.Gui.Button(new Rect(x, y, 92f, 20f), _onlyRoots ? LabText.T("只看主特效") : LabText.T("展开部件"), _onlyRoots ? LabStyle.BtnOn : LabStyle.Btn))
            {
                _onlyRoots = !_onlyRoots;
            }
            if (LabText.Gui.Button(new Rect(x + 96f, y, 70f, 20f), LabText.T("全展开"), LabStyle.Btn))
            {
                // Expands only groups present in the current rows, then turns roots-only off so
                // the expanded members show.
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i].IsRoot && rows[i].Kids > 0)
                    {
                        _expanded.Add(rows[i].Name);
                    }
                }
                _onlyRoots = false;
                _rowsDirty = true;
            }
            if (LabText.Gui.Button(new Rect(x + 170f, y, 70f, 20f), LabText.T("全收起"), LabStyle.Btn))
            {
                _expanded.Clear();
                _rowsDirty = true;
            }
            if (LabText.Gui.Button(new Rect(x + 244f, y, 70f, 20f), LabText.T("刷新列表"), LabStyle.Btn))
            {
                // Picked up by RefreshLabCatalog on the next Update and passed to the shared
                // catalog.
                _catalogRefreshRequested = true;
            }
            y += 22f;
            // The footer shows the raw entry count of the shown dictionary, the number of group
            // rows and the number of drawn rows.
            LabText.Gui.Label(new Rect(x, y, w, 16f), (d != null ? d.Count : 0) + LabText.T(" 个 · ") + count + LabText.T(" 个主特效 · ") + rows.Count + LabText.T(" 行 · 点名字生成"), LabStyle.Small);
            y += 18f;
            LabText.Gui.Label(new Rect(x, y, w, 35f), LabText.T("点击名称预览；播放、单步和重播在窗口底部。搜索支持空格分词。"), LabStyle.Small);
            y += 38f;
            return DrawFavoriteDetails(x, y, w);
        }

        /// <summary>
        /// Post-processing page: the dim panel first, then, once a PostProcessVolume has been
        /// found, the bloom controls, three bloom sliders and on/off buttons for six other effects.
        /// </summary>
        private float DrawPostFx(float x, float y, float w)
        {
            y = DrawDimPanel(x, y, w);
            LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("✦ 后处理（泛光等）"), LabStyle.Header);
            y += 20f;
            // Without a found volume only the dim panel and a notice are drawn.
            if (!_fx.Found)
            {
                LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("还没找到 PostProcessVolume（进战斗后就找得到）"), LabStyle.Small);
                y += 22f;
                return y;
            }

            bool bloomOn = _fx.BloomOn;
            if (LabText.Gui.Button(new Rect(x, y, 110f, 22f), bloomOn ? LabText.T("泛光: 开") : LabText.T("泛光: 关"), bloomOn ? LabStyle.BtnOn : LabStyle.Btn))
            {
                _fx.SetBloomOn(!bloomOn);
            }
            if (LabText.Gui.Button(new Rect(x + 114f, y, w - 114f, 22f), LabText.T("清空生成的特效"), LabStyle.Btn))
            {
                Clear();
            }
            y += 26f;
            if (LabText.Gui.Button(new Rect(x, y, w, 22f), LabText.T("恢复场景默认泛光（Ctrl+Shift+B 快速开关）"), LabStyle.Btn))
            {
                _fx.RestoreBloomDefault();
            }
            y += 24f;
            LabText.Gui.Label(new Rect(x, y, w, 18f), BloomRuntime.Ensure().Status, LabStyle.Small);
            y += 20f;

            // The sliders edit the live bloom settings through Slider, which first lets _fx record
            // the prior state.
            if (_fx.Bloom != null)
            {
                y = Slider(x, y, w, LabText.T("泛光强度"), _fx.Bloom.intensity, 0f, 8f, 1.2f);
                y = Slider(x, y, w, LabText.T("泛光阈值"), _fx.Bloom.threshold, 0f, 3f, 0.9f);
                y = Slider(x, y, w, LabText.T("边缘柔化"), _fx.Bloom.softKnee, 0f, 1f, 0.5f);
            }

            float bw = w / 3f;
            // Each button shows a check mark when its effect is enabled and leaves the change to
            // _fx.TogglePreview; effects that are missing are shown greyed with a dash.
            Toggle(x + (0f * bw), y, bw - 2f, LabText.T("暗角"), _fx.Vig, false);
            Toggle(x + (1f * bw), y, bw - 2f, LabText.T("动态模糊"), _fx.Blur, false);
            Toggle(x + (2f * bw), y, bw - 2f, LabText.T("景深"), _fx.Dof, false);
            y += 24f;
            Toggle(x + (0f * bw), y, bw - 2f, LabText.T("环境光遮蔽"), _fx.Ao, false);
            Toggle(x + (1f * bw), y, bw - 2f, LabText.T("色彩校正"), _fx.Grading, true);
            Toggle(x + (2f * bw), y, bw - 2f, LabText.T("自动曝光"), _fx.Expo, true);
            y += 24f;
            return y;
        }

        /// <summary>
        /// Components page. It lists the first three entries of the active pulse and scroll driver
        /// registries, with sliders that write each property straight to the driver; a dead or null
        /// entry still uses up one of the three slots. Below come the inspector and the dummy
        /// controls.
        /// </summary>
        private float DrawLiveParams(float x, float y, float w)
        {
            int liveCount = 0;
            List<PulseDriver> pulses = PulseDriver.Active;
            for (int i = 0; i < pulses.Count && i < 3; i++)
            {
                PulseDriver p = pulses[i];
                if (p == null || !p.Alive)
                {
                    continue;
                }
                LabText.Gui.Label(new Rect(x, y, w, 16f), "PULSE #" + (i + 1) + "   " + p.name, LabStyle.Small);
                y += 17f;
                y = SliderF(x, y, w, LabText.T("幅度"), p.Amount, 0f, 1.5f, (float v) => p.Amount = v);
                y = SliderF(x, y, w, LabText.T("慢频"), p.Speed, 0.05f, 8f, (float v) => p.Speed = v);
                y = SliderF(x, y, w, LabText.T("抖动"), p.Jitter, 0f, 1f, (float v) => p.Jitter = v);
                y = SliderF(x, y, w, LabText.T("随机"), p.Randomness, 0f, 1f, (float v) => p.Randomness = v);
                y = SliderF(x, y, w, LabText.T("相位"), p.Phase, 0f, 1f, (float v) => p.Phase = v);
                y = SliderF(x, y, w, LabText.T("不对称"), p.Asymmetry, 0f, 1f, (float v) => p.Asymmetry = v);
                liveCount++;
            }
            List<ScrollDriver> scrolls = ScrollDriver.Active;
            for (int i = 0; i < scrolls.Count && i < 3; i++)
            {
                ScrollDriver s = scrolls[i];
                if (s == null || !s.Alive)
                {
                    continue;
                }
                LabText.Gui.Label(new Rect(x, y, w, 16f), "SCROLLTEX #" + (i + 1) + "   " + s.name, LabStyle.Small);
                y += 17f;
                y = SliderF(x, y, w, LabText.T("横向"), s.SpeedU, -6f, 6f, (float v) => s.SpeedU = v);
                y = SliderF(x, y, w, LabText.T("纵向"), s.SpeedV, -6f, 6f, (float v) => s.SpeedV = v);
                liveCount++;
            }
            // The notice appears only when none of the listed drivers was alive.
            if (liveCount == 0)
            {
                LabText.Gui.Label(new Rect(x, y, w, 30f), LabText.T("场上还没有 BEAM / PULSE / SCROLLTEX 组件。\n") + LabText.T("放一个技能（或先在上面生成特效）就会出现在这里。"), LabStyle.Small);
                y += 32f;
            }
            y += 2f;

            LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("🔍 检视（游戏特效也能调）"), LabStyle.Header);
            y += 20f;
            _showInspector = LabText.Gui.Toggle(new Rect(x, y, w, 20f), _showInspector, LabText.T("展开生成物件的粒子和材质检视"));
            y += 22f;
            if (_showInspector)
            {
                y = DrawInspector(x, y, w);
            }

            y += 2f;
            LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("🧍 小假人（Self unit 占位）"), LabStyle.Header);
            y += 20f;
            LabText.Gui.Label(new Rect(x, y, 42f, 18f), LabText.T("单位"), LabStyle.Label);
            // Editing the name takes effect only on the next spawn.
            _dummyUnitName = GUI.TextField(new Rect(x + 42f, y, w - 42f - 128f, 20f), _dummyUnitName ?? "", LabStyle.Field);
            if (LabText.Gui.Button(new Rect(x + w - 124f, y, 60f, 20f), LabText.T("生成"), LabStyle.Btn))
            {
                BuildDummy();
            }
            if (LabText.Gui.Button(new Rect(x + w - 60f, y, 60f, 20f), LabText.T("清除"), LabStyle.Btn))
            {
                DestroyDummy();
            }
            y += 22f;
            LabText.Gui.Label(new Rect(x, y, w, 16f), LabText.T("真 Unit（可被绿色 unit 节点选中）· 已定身：不走不打 · 建议 Peasant / Squire / Clubber"), LabStyle.Small);
            y += 18f;
            // Dummy scale runs from 0.5 to 4 and is applied to a live dummy as soon as the slider
            // moves.
            float newDummyScale = GUI.HorizontalSlider(new Rect(x + 68f, y + 4f, w - 68f - 46f, 16f), _dummyScale, 0.5f, 4f);
            LabText.Gui.Label(new Rect(x, y, 66f, 18f), LabText.T("假人大小"), LabStyle.Label);
            LabText.Gui.Label(new Rect(x + w - 44f, y, 44f, 18f), newDummyScale.ToString("0.00"), LabStyle.Small);
            if (Mathf.Abs(newDummyScale - _dummyScale) > 0.00001f)
            {
                _dummyScale = newDummyScale;
                if (_dummy != null)
                {
                    _dummy.transform.localScale = Vector3.one * _dummyScale;
                }
            }
            y += 22f;
            return y + 4f;
        }

        /// <summary>
        /// Shows and edits one spawned object. With nothing chosen it takes the newest live entry
        /// in _spawned. The target button steps forward through _spawned, skipping destroyed
        /// entries, and the newest button jumps back to the last live one. Below are the uniform
        /// scale and, for the first two particle systems, sliders for simulation speed, lifetime,
        /// start speed, size and emission rate.
        /// </summary>
        private float DrawInspector(float x, float y, float w)
        {
            if (_inspected == null)
            {
                for (int i = _spawned.Count - 1; i >= 0; i--)
                {
                    if (_spawned[i] != null)
                    {
                        _inspected = _spawned[i];
                        _inspectIndex = i;
                        break;
                    }
                }
            }
            if (_inspected == null)
            {
                LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("先在上面生成一个特效（点列表里的名字）"), LabStyle.Small);
                return y + 20f;
            }

            if (LabText.Gui.Button(new Rect(x, y, w - 90f, 20f), LabText.T("目标: ") + _inspected.name, LabStyle.Btn))
            {
                if (_spawned.Count > 0)
                {
                    // For example, with five spawned objects and index 4 the next index is 0; if
                    // object 0 has been destroyed the loop moves on to 1.
                    _inspectIndex = (_inspectIndex + 1) % _spawned.Count;
                    for (int k = 0; k < _spawned.Count; k++)
                    {
                        int idx = (_inspectIndex + k) % _spawned.Count;
                        if (_spawned[idx] != null)
                        {
                            _inspected = _spawned[idx];
                            _inspectIndex = idx;
                            break;
                        }
                    }
                }
            }
            if (LabText.Gui.Button(new Rect(x + w - 86f, y, 86f, 20f), LabText.T("选最新"), LabStyle.Btn))
            {
                for (int i = _spawned.Count - 1; i >= 0; i--)
                {
                    if (_spawned[i] != null)
                    {
                        _inspected = _spawned[i];
                        _inspectIndex = i;
                        break;
                    }
                }
            }
            y += 22f;

            GameObject t = _inspected;
            // Unity's null check also catches an object destroyed since it was chosen; the
            // selection is then cleared.
            if (t == null)
            {
                _inspected = null;
                return y;
            }

            // The slider reads only the x scale and writes a uniform scale, so a non-uniform scale
            // is flattened on the first edit.
            float oldScale = t.transform.localScale.x;
            float newScale = GUI.HorizontalSlider(new Rect(x + 68f, y + 4f, w - 68f - 46f, 16f), oldScale, 0.05f, 8f);
            LabText.Gui.Label(new Rect(x, y, 66f, 18f), LabText.T("缩放"), LabStyle.Label);
            LabText.Gui.Label(new Rect(x + w - 44f, y, 44f, 18f), newScale.ToString("0.00"), LabStyle.Small);
            if (Mathf.Abs(newScale - oldScale) > 0.00001f)
            {
                t.transform.localScale = Vector3.one * newScale;
            }
            y += 20f;

            // Arrays are cached per target and rescanned at most once per second of unscaled time,
            // inactive children included.
            if (_inspectorTarget != t || Time.unscaledTime >= _nextInspectorRefresh)
            {
                _inspectorTarget = t;
                _nextInspectorRefresh = Time.unscaledTime + 1f;
                _inspectorParticles = t.GetComponentsInChildren<ParticleSystem>(true);
                _inspectorRenderers = t.GetComponentsInChildren<Renderer>(true);
            }
            ParticleSystem[] pss = _inspectorParticles;
            for (int i = 0; i < pss.Length && i < 2; i++)
            {
                ParticleSystem ps = pss[i];
                if (ps == null)
                {
                    continue;
                }
                LabText.Gui.Label(new Rect(x, y, w, 16f), LabText.T("粒子 #") + (i + 1) + "   " + ps.name, LabStyle.Small);
                y += 17f;
                // The module accessors are structs that write through to their particle system, so
                // setting fields on these local copies changes the system.
                var main = ps.main;
                var emission = ps.emission;

                float oldSpeed = main.simulationSpeed;
                float newSpeed = GUI.HorizontalSlider(new Rect(x + 68f, y + 4f, w - 68f - 46f, 16f), oldSpeed, 0f, 4f);
                LabText.Gui.Label(new Rect(x, y, 66f, 18f), LabText.T("模拟速度"), LabStyle.Label);
                LabText.Gui.Label(new Rect(x + w - 44f, y, 44f, 18f), newSpeed.ToString("0.00"), LabStyle.Small);
                // Writes only when the slider actually moved, so drawing the panel never
                // overwrites values changed elsewhere.
                if (Mathf.Abs(newSpeed - oldSpeed) > 0.00001f)
                {
                    main.simulationSpeed = newSpeed;
                }
                y += 20f;

                float oldLifetime = main.startLifetimeMultiplier;
                float newLifetime = GUI.HorizontalSlider(new Rect(x + 68f, y + 4f, w - 68f - 46f, 16f), oldLifetime, 0.05f, 6f);
                LabText.Gui.Label(new Rect(x, y, 66f, 18f), LabText.T("寿命"), LabStyle.Label);
                LabText.Gui.Label(new Rect(x + w - 44f, y, 44f, 18f), newLifetime.ToString("0.00"), LabStyle.Small);
                if (Mathf.Abs(newLifetime - oldLifetime) > 0.00001f)
                {
                    main.startLifetimeMultiplier = newLifetime;
                }
                y += 20f;

                float oldStartSpeed = main.startSpeedMultiplier;
                float newStartSpeed = GUI.HorizontalSlider(new Rect(x + 68f, y + 4f, w - 68f - 46f, 16f), oldStartSpeed, 0f, 20f);
                LabText.Gui.Label(new Rect(x, y, 66f, 18f), LabText.T("速度"), LabStyle.Label);
                LabText.Gui.Label(new Rect(x + w - 44f, y, 44f, 18f), newStartSpeed.ToString("0.00"), LabStyle.Small);
                if (Mathf.Abs(newStartSpeed - oldStartSpeed) > 0.00001f)
                {
                    main.startSpeedMultiplier = newStartSpeed;
                }
                y += 20f;

                float oldSize = main.startSizeMultiplier;
                float newSize = GUI.HorizontalSlider(new Rect(x + 68f, y + 4f, w - 68f - 46f, 16f), oldSize, 0f, 10f);
                LabText.Gui.Label(new Rect(x, y, 66f, 18f), LabText.T("大小"), LabStyle.Label);
                LabText.Gui.Label(new Rect(x + w - 44f, y, 44f, 18f), newSize.ToString("0.00"), LabStyle.Small);
                if (Mathf.Abs(newSize - oldSize) > 0.00001f)
                {
                    main.startSizeMultiplier = newSize;
                }
                y += 20f;

                float oldRate = emission.rateOverTimeMultiplier;
                float newRate = GUI.HorizontalSlider(new Rect(x + 68f, y + 4f, w - 68f - 46f, 16f), oldRate, 0f, 200f);
                LabText.Gui.Label(new Rect(x, y, 66f, 18f), LabText.T("发射率"), LabStyle.Label);
                LabText.Gui.Label(new Rect(x + w - 44f, y, 44f, 18f), newRate.ToString("0"), LabStyle.Small);
                if (Mathf.Abs(newRate - oldRate) > 0.001f)
                {
                    emission.rateOverTimeMultiplier = newRate;
                }
                y += 20f;
            }

            // Hands the inspected object to the palette as a live instance with no prefab, turns
            // auto replay off (replay needs a prefab or slice style) and switches to the palette
            // page.
            if (LabText.Gui.Button(new Rect(x, y, w, 23f), LabText.T("在共用调色盘中编辑颜色"), LabStyle.Btn))
            {
                PaletteSource(null, t);
                _paletteReplay = false;
                _page = 5;
            }
            y += 27f;
            return y + 4f;
        }

        /// <summary>
        /// Labelled slider from 0 to maximum that calls set only when the value moved; returns y
        /// advanced by one 20-pixel row.
        /// </summary>
        private float ColorRow(float x, float y, float w, string label, float value, FloatSet set, float maximum = 4f)
        {
            const float row = 20f;
            float labelW = (LabText.English ? 116f : 66f);
            LabText.Gui.Label(new Rect(x, y, labelW, 18f), label, LabStyle.Label);
            float nv = GUI.HorizontalSlider(new Rect(x + labelW + 2f, y + 4f, w - labelW - 48f, 16f), value, 0f, maximum);
            LabText.Gui.Label(new Rect(x + w - 44f, y, 44f, 18f), nv.ToString("0.00"), LabStyle.Small);
            if (Mathf.Abs(nv - value) > 0.00001f)
            {
                set(nv);
            }
            return y + row;
        }

        /// <summary>
        /// Shows status text from the texture cache, visual budget and preview pool plus the
        /// shared-state yield count, and binds three RuntimePerf switches directly to toggles. The
        /// snapshot button logs the status and hot nodes when the logger exists.
        /// </summary>
        private float DrawPerformancePanel(float x, float y, float w)
        {
            LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("节点性能"), LabStyle.Header);
            y += 20f;
            LabText.Gui.Label(new Rect(x, y, w, 64f), NeutralTextureCache.Status + "\n" + VisualBudget.Status + "\n" + VisualPreviewPool.Status + LabText.T("\n共享状态让出次数 ") + SharedState.ExternalChanges, LabStyle.Small);
            y += 68f;
            RuntimePerf.Enabled = LabText.Gui.Toggle(new Rect(x, y, w * 0.55f, 20f), RuntimePerf.Enabled, LabText.T("运行时优化"));
            RuntimePerf.VerboseLogs = LabText.Gui.Toggle(new Rect(x + w * 0.55f, y, w * 0.45f, 20f), RuntimePerf.VerboseLogs, LabText.T("详细节点日志"));
            y += 22f;
            RuntimePerf.Profiling = LabText.Gui.Toggle(new Rect(x, y, w * 0.5f, 20f), RuntimePerf.Profiling, LabText.T("采样统计（1 秒窗口）"));
            if (LabText.Gui.Button(new Rect(x + w * 0.5f, y, w * 0.5f, 20f), LabText.T("把统计写入日志"), LabStyle.Btn) && AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogInfo("(Perf Snapshot) " + RuntimePerf.Status + "\n" + RuntimePerf.HotNodes);
            }
            y += 22f;
            LabText.Gui.Label(new Rect(x, y, w, 66f), RuntimePerf.Profiling ? RuntimePerf.Status : LabText.T("采样未开启。减少日志、重复扫描和协程分配。\n带逻辑的对象完整生成；纯视觉预算见统计与配置。"), LabStyle.Small);
            y += 68f;
            if (RuntimePerf.Profiling)
            {
                LabText.Gui.Label(new Rect(x, y, w, 32f), RuntimePerf.HotNodes, LabStyle.Small);
                y += 34f;
            }
            return y;
        }

        /// <summary>
        /// Restores the dim layer only if its revision still equals the one this lab's preview
        /// recorded; any other revision is left untouched. The recorded revision is always
        /// forgotten.
        /// </summary>
        void RestoreDimPreview()
        {
            ScreenDimLayer layer = ScreenDimLayer.Existing;
            if (layer != null && _dimPreviewRevision == layer.Revision)
            {
                layer.RestoreInstant();
            }
            _dimPreviewRevision = -1;
        }

        /// <summary>
        /// Dims the background to _dimBrightness while keeping every lab-spawned object and every
        /// live beam bright. The revision it records lets later slider moves and the close path
        /// know the preview is still this lab's.
        /// </summary>
        void StartDimPreview()
        {
            // A copy, so beam objects can be appended without changing _spawned.
            List<GameObject> effects = new List<GameObject>(_spawned);
            List<BeamDriver> beams = BeamDriver.Active;
            for (int i = 0; i < beams.Count; i++)
            {
                if (beams[i] != null && beams[i].Alive)
                {
                    effects.Add(beams[i].gameObject);
                }
            }
            ScreenDimLayer dim = ScreenDimLayer.Ensure();
            dim.Preview(effects, _dimBrightness);
            _dimPreviewRevision = dim.Revision;
        }

        /// <summary>
        /// Background dim controls. A slider change is applied live only while this lab's own
        /// preview is active (layer active and revision matching); otherwise the value is just
        /// stored for the next preview. Restore fades back over 0.25 seconds and forgets the
        /// revision, so the close path does not restore a second time.
        /// </summary>
        private float DrawDimPanel(float x, float y, float w)
        {
            LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("背景压暗（独立于 Bloom）"), LabStyle.Header);
            y += 20f;
            LabText.Gui.Label(new Rect(x, y, 100f, 18f), LabText.T("剩余亮度"), LabStyle.Label);
            float dimValue = GUI.HorizontalSlider(new Rect(x + 102f, y + 4f, w - 148f, 16f), _dimBrightness, 0f, 1f);
            // Shown as a percentage: 0.1 displays as 10%.
            LabText.Gui.Label(new Rect(x + w - 42f, y, 42f, 18f), (dimValue * 100f).ToString("0") + "%", LabStyle.Small);
            y += 22f;

            ScreenDimLayer dimLayer = ScreenDimLayer.Existing;
            if (Mathf.Abs(dimValue - _dimBrightness) > 0.00001f)
            {
                _dimBrightness = dimValue;
                if (dimLayer != null && dimLayer.Active && _dimPreviewRevision == dimLayer.Revision)
                {
                    StartDimPreview();
                }
            }
            if (LabText.Gui.Button(new Rect(x, y, w * 0.65f - 2f, 22f), LabText.T("压暗预览（特效保亮）"), LabStyle.Btn))
            {
                StartDimPreview();
            }
            if (LabText.Gui.Button(new Rect(x + w * 0.65f, y, w * 0.35f, 22f), LabText.T("恢复背景"), LabStyle.Btn))
            {
                if (dimLayer != null)
                {
                    dimLayer.Restore(0.25f);
                }
                _dimPreviewRevision = -1;
            }
            y += 24f;
            LabText.Gui.Label(new Rect(x, y, w, 32f), (dimLayer != null ? dimLayer.Status : LabText.T("背景：正常")) + LabText.T("\n预览保亮：实验室生成物件及当前光波。关闭 F9 恢复本次预览。"), LabStyle.Small);
            return y + 36f;
        }

        /// <summary>
        /// Beam page: spawn buttons, a layer-name filter, wrapping selection arrows, copy and
        /// export actions and four collapsible sections of sliders bound to named beam parameters.
        /// </summary>
        private float DrawBeamPanel(float x, float y, float w)
        {
            LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("光波调试（可改色、扩张、逐层调节）"), LabStyle.Header);
            y += 20f;
            if (LabText.Gui.Button(new Rect(x, y, w * 0.5f - 2f, 22f), LabText.T("生成单层光波"), LabStyle.Btn))
            {
                SpawnBeamPreview(false);
            }
            if (LabText.Gui.Button(new Rect(x + w * 0.5f, y, w * 0.5f, 22f), LabText.T("生成三层参考样例"), LabStyle.Btn))
            {
                SpawnBeamPreview(true);
            }
            y += 24f;
            LabText.Gui.Label(new Rect(x, y, 58f, 20f), LabText.T("层名筛选"), LabStyle.Label);
            _beamFilter = GUI.TextField(new Rect(x + 60f, y, w - 60f, 20f), _beamFilter, LabStyle.Field);
            y += 23f;

            List<BeamDriver> visible = _visibleBeams;
            if (visible.Count == 0)
            {
                LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("没有匹配的光波。可从 AC 触发技能或生成上方样例。"), LabStyle.Small);
                return y + 20f;
            }
            // RefreshVisibleBeams already fixes the selection each frame; this guards the draw
            // against a list it has not fixed yet.
            if (!visible.Contains(_selectedBeam))
            {
                _selectedBeam = visible[0];
            }
            int selectedIndex = visible.IndexOf(_selectedBeam);
            if (LabText.Gui.Button(new Rect(x, y, 40f, 22f), "<", LabStyle.Btn))
            {
                // Count is added before subtracting one so the modulo stays non-negative: index 0
                // of 4 wraps to 3.
                _selectedBeam = visible[(selectedIndex + visible.Count - 1) % visible.Count];
            }
            if (LabText.Gui.Button(new Rect(x + w - 40f, y, 40f, 22f), ">", LabStyle.Btn))
            {
                _selectedBeam = visible[(selectedIndex + 1) % visible.Count];
            }
            // A selected beam that died this frame stops the panel after the arrows.
            if (_selectedBeam == null || !_selectedBeam.Alive)
            {
                return y + 24f;
            }
            LabText.Gui.Label(new Rect(x + 44f, y, w - 88f, 22f), (visible.IndexOf(_selectedBeam) + 1) + "/" + visible.Count + "  " + _selectedBeam.LayerName, LabStyle.Label);
            y += 24f;

            BeamDriver beam = _selectedBeam;
            // Vertex count is (Rings + 1) * (Sides + 1), plus 2 when end caps are on; 32 rings and
            // 32 sides give 1089, or 1091 with caps.
            LabText.Gui.Label(new Rect(x, y, w, 18f), LabText.T("物件 ") + beam.gameObject.name + LabText.T(" · 顶点 ") + ((beam.Rings + 1) * (beam.Sides + 1) + (beam.EndCaps ? 2 : 0)), LabStyle.Small);
            y += 19f;
            beam.ShowGuides = LabText.Gui.Toggle(new Rect(x, y, w * 0.6f, 20f), beam.ShowGuides, LabText.T("显示轴线和截面（绿起点、红终点）"));
            if (LabText.Gui.Button(new Rect(x + w * 0.6f, y, w * 0.4f, 20f), LabText.T("淡出并停止"), LabStyle.Btn))
            {
                beam.FadeAndStop(0.3f);
            }
            y += 23f;
            if (LabText.Gui.Button(new Rect(x, y, w * 0.5f - 2f, 22f), LabText.T("复制本层参数"), LabStyle.Btn))
            {
                UnityEngine.GUIUtility.systemCopyBuffer = beam.CopySettings();
                _labMessage = LabText.T("本层参数已复制到剪贴板。");
            }
            // Export errors are shown in the message line below instead of being rethrown.
            if (LabText.Gui.Button(new Rect(x + w * 0.5f, y, w * 0.5f, 22f), LabText.T("导出为新 BEAM 节点"), LabStyle.Btn))
            {
                try
                {
                    beam.ExportNode();
                    _labMessage = LabText.T("已新增 BEAM 节点。连接触发线及挂载物件后保存技能。");
                }
                catch (Exception ex)
                {
                    _labMessage = ex.Message;
                }
            }
            y += 24f;
            LabText.Gui.Label(new Rect(x, y, w, 30f), _labMessage, LabStyle.Small);
            y += 31f;

            _beamShapeOpen = LabSection(x, ref y, w, LabText.T("轮廓与挂载"), _beamShapeOpen);
            if (_beamShapeOpen)
            {
                y = CycleBeam(x, y, w, LabText.T("形状"), beam.Shape, BeamX.Shapes, v => beam.Shape = v);
                y = CycleBeam(x, y, w, LabText.T("朝向更新"), beam.AimMode, BeamX.AimModes, v => beam.AimMode = v);
                y = BeamValue(x, y, w, beam, LabText.T("长度"), "Length", 0.1f, 120f);
                y = BeamValue(x, y, w, beam, LabText.T("主体半径"), "Radius", 0.01f, 12f);
                // These rows are shown only when the shape is the exact option string compared
                // here.
                if (beam.Shape == "Flare near origin")
                {
                    y = BeamValue(x, y, w, beam, LabText.T("出射口比例"), "Start radius multiplier", 0f, 1f);
                    y = BeamValue(x, y, w, beam, LabText.T("扩张距离"), "Flare length", 0.01f, 12f);
                }
                y = BeamValue(x, y, w, beam, LabText.T("末端半径倍数"), "End radius multiplier", 0f, 3f);
            }
            _beamColorOpen = LabSection(x, ref y, w, LabText.T("材质与颜色"), _beamColorOpen);
            if (_beamColorOpen)
            {
                y = CycleBeam(x, y, w, LabText.T("材质"), beam.Pattern, BeamX.Patterns, v => beam.Pattern = v);
                y = CycleBeam(x, y, w, LabText.T("混合"), beam.Blend, BeamX.Blends, v => beam.Blend = v);
                y = BeamValue(x, y, w, beam, LabText.T("亮度"), "Brightness", 0f, 8f);
                y = BeamValue(x, y, w, beam, LabText.T("透明度"), "Opacity", 0f, 1f);
                y = BeamValue(x, y, w, beam, LabText.T("颜色 R"), "Color R", 0f, 1f);
                y = BeamValue(x, y, w, beam, LabText.T("颜色 G"), "Color G", 0f, 1f);
                y = BeamValue(x, y, w, beam, LabText.T("颜色 B"), "Color B", 0f, 1f);
                // Hue rows appear only for the two hue patterns named in the comparison.
                if (beam.Pattern == "Continuous hue flow" || beam.Pattern == "Continuous hue streaks")
                {
                    y = BeamValue(x, y, w, beam, LabText.T("轴向色相变化"), "Hue along", -1f, 1f);
                    y = BeamValue(x, y, w, beam, LabText.T("绕轴色相变化"), "Hue around", -1f, 1f);
                    y = BeamValue(x, y, w, beam, LabText.T("色相变化速度"), "Hue speed", -2f, 2f);
                    y = BeamValue(x, y, w, beam, LabText.T("色相饱和度"), "Saturation", 0f, 1f);
                    y = BeamValue(x, y, w, beam, LabText.T("本层色相偏移"), "Radial hue offset", -1f, 1f);
                }
            }
            _beamMotionOpen = LabSection(x, ref y, w, LabText.T("流动与波形"), _beamMotionOpen);
            if (_beamMotionOpen)
            {
                y = BeamValue(x, y, w, beam, LabText.T("贴图重复"), "Texture repeat", 0.1f, 10f);
                y = BeamValue(x, y, w, beam, LabText.T("贴图滚动"), "Scroll speed", -8f, 8f);
                y = BeamValue(x, y, w, beam, LabText.T("波动幅度"), "Wave amount", 0f, 1f);
                y = BeamValue(x, y, w, beam, LabText.T("波数"), "Waves", 0f, 20f);
                y = BeamValue(x, y, w, beam, LabText.T("波速"), "Wave speed", -20f, 20f);
                y = BeamValue(x, y, w, beam, LabText.T("相位"), "Phase", 0f, 1f);
            }
            _beamAdvancedOpen = LabSection(x, ref y, w, LabText.T("位置、时间与网格"), _beamAdvancedOpen);
            if (_beamAdvancedOpen)
            {
                y = CycleBeam(x, y, w, LabText.T("时间基准"), beam.TimeMode, EffectObjectX.TimeModes, v => beam.TimeMode = v);
                y = BeamValue(x, y, w, beam, LabText.T("偏移 X"), "Offset X", -5f, 5f);
                y = BeamValue(x, y, w, beam, LabText.T("偏移 Y"), "Offset Y", -5f, 5f);
                y = BeamValue(x, y, w, beam, LabText.T("偏移 Z"), "Offset Z", -5f, 5f);
                y = BeamValue(x, y, w, beam, LabText.T("绕轴旋转"), "Roll", -180f, 180f);
                y = BeamValue(x, y, w, beam, LabText.T("边数"), "Sides", 3f, 64f);
                y = BeamValue(x, y, w, beam, LabText.T("环数"), "Rings", 1f, 128f);
            }
            LabText.Gui.Label(new Rect(x, y, w, 32f), LabText.T("数值框支持精确输入，按右侧按钮应用。导出只新增节点。\nHue 参数用于 Continuous hue 材质；径向色差由不同半径的层组成。"), LabStyle.Small);
            return y + 36f;
        }

        /// <summary>
        /// Button that moves to the next option and wraps around. A value missing from the list
        /// gives index -1, so the next press picks option 0.
        /// </summary>
        private float CycleBeam(float x, float y, float w, string label, string value, string[] options, Action<string> set)
        {
            LabText.Gui.Label(new Rect(x, y, 94f, 20f), label, LabStyle.Label);
            if (LabText.Gui.Button(new Rect(x + 96f, y, w - 96f, 21f), value, LabStyle.Btn))
            {
                int index = Array.IndexOf(options, value);
                set(options[(index + 1) % options.Length]);
            }
            return y + 23f;
        }

        /// <summary>
        /// Rebuilds _visibleBeams from live drivers whose layer name contains the filter,
        /// case-insensitively; a null name counts as empty. When the selection is no longer visible
        /// it moves to the first entry, or to null when the list is empty.
        /// </summary>
        void RefreshVisibleBeams()
        {
            _visibleBeams.Clear();
            foreach (BeamDriver b in BeamDriver.Active)
            {
                if (b == null || !b.Alive)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(_beamFilter) && (b.LayerName ?? "").IndexOf(_beamFilter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                _visibleBeams.Add(b);
            }
            if (!_visibleBeams.Contains(_selectedBeam))
            {
                _selectedBeam = _visibleBeams.Count > 0 ? _visibleBeams[0] : null;
            }
        }

        /// <summary>
        /// Slider plus exact-entry box for one beam parameter. The slider shows the value clamped
        /// to [min, max] but writes only when moved, so a typed value outside the range stays in
        /// place. The box text is kept in _beamNumbers per beam instance and parameter, so a
        /// half-typed number survives redraws. The set button parses it with the invariant culture
        /// and then shows the value the beam actually kept; unparsable text leaves the parameter
        /// unchanged.
        /// </summary>
        private float BeamValue(float x, float y, float w, BeamDriver b, string label, string param, float min, float max)
        {
            float value = b.GetParameter(param);
            LabText.Gui.Label(new Rect(x, y, 100f, 19f), label, LabStyle.Label);
            float next = GUI.HorizontalSlider(new Rect(x + 102f, y + 4f, w - 194f, 16f), Mathf.Clamp(value, min, max), min, max);
            // Keyed by instance id and parameter name, so two beams never share an edit box.
            string key = b.GetInstanceID() + ":" + param;
            string edit;
            if (!_beamNumbers.TryGetValue(key, out edit))
            {
                edit = value.ToString("0.###", CultureInfo.InvariantCulture);
            }
            if (Mathf.Abs(next - Mathf.Clamp(value, min, max)) > 0.00001f)
            {
                b.SetParameter(param, next);
                // After a slider change the box shows what the beam stored, not the raw slider
                // value.
                edit = b.GetParameter(param).ToString("0.###", CultureInfo.InvariantCulture);
            }
            edit = GUI.TextField(new Rect(x + w - 88f, y, 50f, 20f), edit, LabStyle.Field);
            if (LabText.Gui.Button(new Rect(x + w - 36f, y, 36f, 20f), LabText.T("设"), LabStyle.Btn))
            {
                float typed;
                if (float.TryParse(edit, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out typed))
                {
                    b.SetParameter(param, typed);
                }
                edit = b.GetParameter(param).ToString("0.###", CultureInfo.InvariantCulture);
            }
            _beamNumbers[key] = edit;
            return y + 23f;
        }

        /// <summary>
        /// Creates an empty origin 5 units to the left of _labPos, facing right (the room's right,
        /// else the camera's right, else world +X), and one or three beam layers following its
        /// forward direction. Origin and layers all go into _spawned, so Clear removes them, but no
        /// replay request is recorded. Layered mode builds Core, Aura and Streaks layers that
        /// differ in pattern and several numeric arguments; the last layer created becomes the
        /// selection.
        /// </summary>
        private void SpawnBeamPreview(bool layered)
        {
            GameObject origin = new GameObject("TORLELINLabBeamOrigin");
            origin.transform.position = _labPos - ((_room != null ? _room.transform.right : (_cam != null ? _cam.transform.right : Vector3.right)) * 5f);
            origin.transform.rotation = Quaternion.LookRotation(_room != null ? _room.transform.right : (_cam != null ? _cam.transform.right : Vector3.right));
            _spawned.Add(origin);

            for (int i = 0, count = layered ? 3 : 1; i < count; i++)
            {
                GameObject child = new GameObject("TORLELINLabBeam");
                _spawned.Add(child);
                BeamDriver beam = child.AddComponent<BeamDriver>();
                beam.Begin(origin.transform, null, null, "Connected object's forward", i == 1 ? "Continuous hue flow" : i == 0 ? "Soft energy (editable color)" : "Continuous hue streaks", "Glow (additive)", 10f, i == 1 ? 1.35f : i == 0 ? 1.1f : 1.5f, 32, 32, 1f, 2f, Color.white, i == 0 ? 2f : 1.1f, i == 0 ? 0.05f : 0.15f, 4f, 6f, i / 3f, 0f, "Uniform (same all around)", 0f, 0f, i == 1 ? "Aura" : i == 0 ? "Core" : "Streaks", Vector3.zero, "Track direction", 1.2f, 0.15f, 0.3f, false, "Game time", false, 0f, "Flare near origin", 0.08f, 1f, 0.1f, 0.35f, 0.8f, 0.85f, i * 0.04f, i == 0 ? 1f : 0.55f, true);
                _selectedBeam = beam;
            }
        }

        /// <summary>
        /// Labelled slider that calls set only when the value moved; the label width depends on the
        /// language.
        /// </summary>
        private float SliderF(float x, float y, float w, string label, float value, float min, float max, FloatSet set)
        {
            const float row = 20f;
            float labelW = (LabText.English ? 116f : 66f);
            LabText.Gui.Label(new Rect(x, y, labelW, 18f), label, LabStyle.Label);
            float nv = GUI.HorizontalSlider(new Rect(x + labelW + 2f, y + 4f, w - labelW - 48f, 16f), value, min, max);
            LabText.Gui.Label(new Rect(x + w - 44f, y, 44f, 18f), nv.ToString("0.00"), LabStyle.Small);
            if (Mathf.Abs(nv - value) > 0.00001f)
            {
                set(nv);
            }
            return y + row;
        }

        /// <summary>
        /// Edits a post-processing float. Before the change, _fx is told so it can record the
        /// previous bloom state; overrideState is then set so the volume uses the new value. A
        /// missing parameter draws nothing and leaves y unchanged.
        /// </summary>
        private float Slider(float x, float y, float w, string label, FloatParameter p, float min, float max, float def)
        {
            if (p == null)
            {
                return y;
            }
            float cur = p.value;
            float labelW = (LabText.English ? 116f : 76f);
            LabText.Gui.Label(new Rect(x, y, labelW, 18f), label, LabStyle.Label);
            float nv = GUI.HorizontalSlider(new Rect(x + labelW + 2f, y + 4f, w - labelW - 46f, 16f), cur, min, max);
            LabText.Gui.Label(new Rect(x + w - 42f, y, 42f, 18f), nv.ToString("0.00"), LabStyle.Small);
            if (Mathf.Abs(nv - cur) > 0.00001f)
            {
                _fx.BeforeBloomChange();
                p.overrideState = true;
                p.value = nv;
            }
            return y + 20f;
        }

        /// <summary>
        /// A null setting is drawn as a greyed label with a dash; otherwise clicking hands the
        /// setting to _fx.TogglePreview.
        /// </summary>
        private void Toggle<T>(float x, float y, float w, string label, T s, bool def) where T : PostProcessEffectSettings
        {
            if (s == null)
            {
                LabText.Gui.Label(new Rect(x, y, w, 20f), label + " —", LabStyle.Small);
                return;
            }
            bool on = s.enabled.value;
            if (LabText.Gui.Button(new Rect(x, y, w, 20f), label + (on ? " ✓" : ""), on ? LabStyle.BtnOn : LabStyle.Btn))
            {
                _fx.TogglePreview(s);
            }
        }

        /// <summary>
        /// Catalog pump for the library page. It passes any manual refresh request to the shared
        /// catalog and ticks it. When the shared generation changes, a merge still running for the
        /// old generation is dropped and a new one starts. The merge is stepped until it finishes
        /// or about one millisecond has passed, spreading the build of the merged dictionary over
        /// frames. A merge that throws marks its generation as done, so it is not retried until the
        /// catalog changes again.
        /// </summary>
        void RefreshLabCatalog()
        {
            if (!_open || _page != 1)
            {
                return;
            }
            SharedEffectCatalog.RequestRefresh(_catalogRefreshRequested);
            _catalogRefreshRequested = false;
            SharedEffectCatalog.TickRefresh();
            int generation = SharedEffectCatalog.Generation;
            if (_catalogMerge != null && _mergingGeneration != generation)
            {
                (_catalogMerge as IDisposable)?.Dispose();
                _catalogMerge = null;
            }
            if (_catalogMerge == null && _labGeneration != generation)
            {
                _mergingGeneration = generation;
                _catalogMerge = MergeLabCatalog(generation);
            }
            if (_catalogMerge == null)
            {
                return;
            }
            // Despite its name this is the start timestamp; the loop compares the milliseconds
            // elapsed since it with 1.
            long deadline = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                do
                {
                    if (!_catalogMerge.MoveNext())
                    {
                        (_catalogMerge as IDisposable)?.Dispose();
                        _catalogMerge = null;
                        break;
                    }
                }
                while (RuntimePerf.Elapsed(deadline) < 1d);
            }
            catch (Exception ex)
            {
                (_catalogMerge as IDisposable)?.Dispose();
                _catalogMerge = null;
                _labGeneration = generation;
                EffectObjectX.Warn("Catalog refresh failed: " + ex);
            }
        }

        /// <summary>
        /// Copies the five category previews into one dictionary keyed '[Tab] key', yielding after
        /// every entry so the caller's time budget can stop between entries. Results are published
        /// only at the end, so the browser keeps the previous catalogs until the whole merge
        /// completes. Dictionary.Add throws on a repeated qualified key, which ends the merge
        /// through the catch in RefreshLabCatalog.
        /// </summary>
        private System.Collections.IEnumerator MergeLabCatalog(int generation)
        {
            Dictionary<string, GameObject>[] catalogs = new Dictionary<string, GameObject>[5];
            Dictionary<string, GameObject> all = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            for (int tab = 0; tab < 5; tab++)
            {
                catalogs[tab] = SharedEffectCatalog.Preview(tab);
                if (catalogs[tab] != null)
                {
                    foreach (KeyValuePair<string, GameObject> item in catalogs[tab])
                    {
                        all.Add("[" + LabX.Tabs[tab] + "] " + item.Key, item.Value);
                        yield return null;
                    }
                }
            }
            _labCatalogs = catalogs;
            _allCatalog = all;
            _labGeneration = generation;
            // -1 never equals a real tab, so the next BuildRows regroups even if the dictionary
            // and count look unchanged.
            _catalogTab = -1;
            _rowsDirty = true;
            _listScroll = Vector2.zero;
        }

        static Dictionary<string, GameObject> NativeLabCatalog(int tab)
        {
            return SharedEffectCatalog.Preview(tab);
        }

        /// <summary>
        /// Drops the lab's merge and cancels the shared catalog refresh.
        /// </summary>
        void CancelLabCatalog()
        {
            if (_catalogMerge != null)
            {
                (_catalogMerge as IDisposable)?.Dispose();
                _catalogMerge = null;
            }
            SharedEffectCatalog.CancelRefresh();
        }

        /// <summary>
        /// Looks a spawn name up in this order: a '[Tab] ' qualified name goes straight to that
        /// tab's dictionary with no fallback; otherwise the merged dictionary, the currently shown
        /// dictionary, then every tab's dictionary. Null prefab entries count as missing. Returns
        /// null when nothing matches.
        /// </summary>
        GameObject ResolveLabPrefab(string name)
        {
            GameObject prefab;
            int qualified;
            string key;
            if (TryQualifiedLabName(name, out qualified, out key))
            {
                Dictionary<string, GameObject> d = _labCatalogs != null ? _labCatalogs[qualified] : NativeLabCatalog(qualified);
                return d != null && d.TryGetValue(key, out prefab) && prefab != null ? prefab : null;
            }
            if (_allCatalog != null && _allCatalog.TryGetValue(name, out prefab) && prefab != null)
            {
                return prefab;
            }
            Dictionary<string, GameObject> current = CurrentDict();
            if (current != null && current.TryGetValue(name, out prefab) && prefab != null)
            {
                return prefab;
            }
            if (_labCatalogs != null)
            {
                foreach (Dictionary<string, GameObject> d in _labCatalogs)
                {
                    if (d != null && d.TryGetValue(name, out prefab) && prefab != null)
                    {
                        return prefab;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Recognizes the '[Tab] ' prefix made by MergeLabCatalog and FavoriteSpawnName and returns
        /// the tab index and the bare key. The first tab whose prefix matches wins; a null name
        /// never matches.
        /// </summary>
        static bool TryQualifiedLabName(string name, out int tab, out string key)
        {
            for (int i = 0; i < LabX.Tabs.Length; i++)
            {
                string prefix = "[" + LabX.Tabs[i] + "] ";
                if (name != null && name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    tab = i;
                    key = name.Substring(prefix.Length);
                    return true;
                }
            }
            tab = -1;
            key = null;
            return false;
        }

        /// <summary>
        /// Splits on spaces, tabs and line breaks and drops empty pieces, so '  fire  red ' gives
        /// two tokens.
        /// </summary>
        private static string[] LabSearchTokens(string filter)
        {
            return filter.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// True when every token appears in the name, ignoring case; an empty token array matches
        /// everything.
        /// </summary>
        private static bool LabSearchMatches(string name, string[] tokens)
        {
            foreach (string token in tokens)
            {
                if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One drawn line of the browser: either a group root, with its child count, or a member of
        /// an expanded or searched group.
        /// </summary>
        class LabRow
        {
            public string Name;
            public string SpawnName;
            public bool IsRoot;
            public int Kids;
        }

        /// <summary>
        /// Keys sharing one RootOf root. SpawnName is what a click on the root resolves.
        /// </summary>
        sealed class LabGroup
        {
            public string Root;
            public string SpawnName;
            public readonly List<string> Members = new List<string>();
        }

        /// <summary>
        /// Everything needed to repeat a preview: the name, a slice style or a prefab resolved
        /// once, the mode after automatic promotion, and the target. HadTarget records whether the
        /// target was valid when the request was made, so a replay fails instead of quietly running
        /// without a target once that unit is gone.
        /// </summary>
        sealed class LabPreviewRequest
        {
            internal string Name;
            internal string Slice;
            internal GameObject Prefab;
            internal LabPreviewMode Mode;
            internal Unit Target;
            internal bool HadTarget;
        }

        /// <summary>
        /// One choice in the palette's target list; Slot -1 means every material on the path.
        /// </summary>
        sealed class PaletteTargetRow
        {
            internal string Path;
            internal string Label;
            internal int Slot;
        }

        private delegate void FloatSet(float v);

        /// <summary>
        /// The order matches the three mode buttons in DrawLabPreviewControls, which cast the
        /// button index to this enum.
        /// </summary>
        enum LabPreviewMode
        {
            Automatic,
            UnitEffect,
            Particles
        }

        /// <summary>
        /// Favourites file under the BepInEx config directory, in AlroTec/EffectLab.
        /// </summary>
        public static string FavoritesPath => Path.Combine(BepInEx.Paths.ConfigPath, "AlroTec", "EffectLab", "favorites.json");

        /// <summary>
        /// Resolves the selected identity against the current index, so a selection whose entry
        /// disappeared after a reload reads as null.
        /// </summary>
        private EffectLabFavorite SelectedFavorite =>
            _selectedFavorite != null && _favoriteIndex.TryGetValue(_selectedFavorite, out EffectLabFavorite entry) ? entry : null;

        /// <summary>
        /// True when the note text being edited differs from the stored note of the selected entry.
        /// </summary>
        private bool FavoriteNoteDirty
        {
            get
            {
                EffectLabFavorite selected = SelectedFavorite;
                return selected != null && selected.Note != _favoriteNoteDraft;
            }
        }

        /// <summary>
        /// Reloads on open unless the draft note differs from the stored one, because reloading
        /// would overwrite the draft.
        /// </summary>
        void OpenFavorites()
        {
            if (!FavoriteNoteDirty)
            {
                ReloadFavorites();
            }
        }

        /// <summary>
        /// Reads the favourites file. A snapshot with an empty revision is written back immediately
        /// and the written result is used. On success writing is enabled and the note draft is
        /// reset to the selected entry. On failure writing is disabled, so later commits cannot
        /// overwrite a file that failed to load. The loaded flag is set either way, so lazy loading
        /// does not retry every frame.
        /// </summary>
        void ReloadFavorites()
        {
            _favoritesLoaded = true;
            try
            {
                EffectLabFavoritesSnapshot snapshot = EffectLabFavoritesFile.Read(FavoritesPath);
                if (snapshot.Revision == "")
                {
                    snapshot = EffectLabFavoritesFile.Write(FavoritesPath, snapshot.Favorites, snapshot.Revision);
                }
                ApplyFavorites(snapshot);
                _favoritesWritable = true;
                EffectLabFavorite selected = SelectedFavorite;
                _favoriteNoteDraft = selected != null ? selected.Note : "";
                _favoriteStatus = LabText.T("收藏文件已读取。");
            }
            catch (Exception ex)
            {
                _favoritesWritable = false;
                FavoriteFailure("收藏文件读取失败，原文件未改动：", ex);
            }
        }

        /// <summary>
        /// Replaces the in-memory snapshot and rebuilds the identity index; a repeated identity
        /// makes Dictionary.Add throw to the caller. The selection is dropped if its entry is gone,
        /// and the favourite rows are marked for rebuilding.
        /// </summary>
        void ApplyFavorites(EffectLabFavoritesSnapshot snapshot)
        {
            _favorites = snapshot;
            _favoriteIndex.Clear();
            foreach (EffectLabFavorite entry in snapshot.Favorites)
            {
                _favoriteIndex.Add(entry.Identity, entry);
            }
            if (_selectedFavorite != null && !_favoriteIndex.ContainsKey(_selectedFavorite))
            {
                _selectedFavorite = null;
            }
            _favoriteRowsDirty = true;
        }

        void FavoriteFailure(string message, Exception error)
        {
            _favoriteStatus = LabText.T(message) + error.Message;
            EffectObjectX.Warn("Effect Lab favorites: " + error.Message);
        }

        /// <summary>
        /// Every favourites edit goes through here. The complete new list is written together with
        /// the revision last read, and the returned snapshot replaces the in-memory one. On an
        /// exception the in-memory state stays as it was and the failure is shown.
        /// </summary>
        bool CommitFavorites(List<EffectLabFavorite> entries, string message)
        {
            if (!_favoritesWritable || _favorites == null)
            {
                _favoriteStatus = LabText.T("收藏文件不可写，请修复后重新读取。");
                return false;
            }
            try
            {
                ApplyFavorites(EffectLabFavoritesFile.Write(FavoritesPath, entries, _favorites.Revision));
                _favoriteStatus = LabText.T(message);
                return true;
            }
            catch (Exception ex)
            {
                FavoriteFailure("收藏保存失败，原文件未改动：", ex);
                return false;
            }
        }

        /// <summary>
        /// Saves the draft by replacing the selected entry in a copied list with a new entry
        /// carrying the draft note. It returns true when there was nothing to save, so callers can
        /// run it before changing the selection.
        /// </summary>
        bool SaveFavoriteNote()
        {
            if (!FavoriteNoteDirty)
            {
                return true;
            }
            EffectLabFavorite selected = SelectedFavorite;
            List<EffectLabFavorite> entries = new List<EffectLabFavorite>(_favorites.Favorites);
            int selectedIndex = entries.FindIndex(entry => entry.Identity == selected.Identity);
            entries[selectedIndex] = new EffectLabFavorite(selected.Type, selected.Key, _favoriteNoteDraft);
            return CommitFavorites(entries, "备注已保存。");
        }

        /// <summary>
        /// Changing the selection first saves the pending note; if that save fails, the selection
        /// stays, keeping the unsaved draft with its entry.
        /// </summary>
        bool SelectFavorite(EffectLabFavorite entry)
        {
            if (_selectedFavorite == entry.Identity)
            {
                return true;
            }
            if (!SaveFavoriteNote())
            {
                return false;
            }
            _selectedFavorite = entry.Identity;
            _favoriteNoteDraft = entry.Note;
            GUI.FocusControl(null);
            return true;
        }

        /// <summary>
        /// Keys starting with '[preview only ' are refused. An identity already present is selected
        /// instead of added. Otherwise the pending note is saved, the entry appended and committed,
        /// then selected with a focus request so DrawFavoriteDetails scrolls to the note editor.
        /// </summary>
        void AddFavorite(EffectLabFavorite entry)
        {
            if (!_favoritesLoaded)
            {
                ReloadFavorites();
            }
            if (entry.Key.StartsWith("[preview only ", StringComparison.Ordinal))
            {
                _favoriteStatus = LabText.T("该资源身份重复，仅可临时预览，不能可靠地收藏和分享。");
                return;
            }
            EffectLabFavorite existing;
            if (_favoriteIndex.TryGetValue(entry.Identity, out existing))
            {
                if (SelectFavorite(existing))
                {
                    _favoriteStatus = LabText.T("已在收藏夹中，可在下方编辑备注。");
                    _favoriteFocusRequested = true;
                }
                return;
            }
            if (!SaveFavoriteNote())
            {
                return;
            }
            if (_favorites == null)
            {
                _favoriteStatus = LabText.T("收藏文件不可写，请修复后重新读取。");
                return;
            }
            List<EffectLabFavorite> entries = new List<EffectLabFavorite>(_favorites.Favorites)
            {
                entry
            };
            if (CommitFavorites(entries, "已收藏，可在下方编辑备注。") && SelectFavorite(entry))
            {
                _favoriteFocusRequested = true;
            }
        }

        /// <summary>
        /// Removes every entry with the same identity, after saving any pending note.
        /// </summary>
        void RemoveFavorite(EffectLabFavorite entry)
        {
            if (!SaveFavoriteNote())
            {
                return;
            }
            List<EffectLabFavorite> entries = new List<EffectLabFavorite>(_favorites.Favorites);
            entries.RemoveAll(item => item.Identity == entry.Identity);
            CommitFavorites(entries, "已移出收藏夹。");
        }

        /// <summary>
        /// Known tab types show their category label; the slash type gets its own label; any other
        /// type is shown as stored.
        /// </summary>
        static string FavoriteLabel(EffectLabFavorite entry)
        {
            int tab = Array.IndexOf(LabX.Tabs, entry.Type);
            string label = tab >= 0 ? LabText.Category(tab) : entry.Type == "TORLELINSlash" ? LabText.T("AAC斩击") : entry.Type;
            return "[" + label + "] " + entry.Key;
        }

        /// <summary>
        /// Builds the name SpawnLabPreview understands: 'AACSLICE:' plus the style for slashes,
        /// '[Type] key' for everything else.
        /// </summary>
        static string FavoriteSpawnName(EffectLabFavorite entry)
        {
            return entry.Type == "TORLELINSlash" ? "AACSLICE:" + entry.Key : "[" + entry.Type + "] " + entry.Key;
        }

        /// <summary>
        /// A slash favourite is available when its style still exists. A catalog favourite needs a
        /// known type, a key not starting with '[preview only ' and a non-null prefab under that
        /// key in its tab.
        /// </summary>
        bool FavoriteAvailable(EffectLabFavorite entry)
        {
            if (entry.Type == "TORLELINSlash")
            {
                return Array.IndexOf(SliceX.Styles, entry.Key) >= 0;
            }
            int tab = Array.IndexOf(LabX.Tabs, entry.Type);
            if (tab < 0 || entry.Key.StartsWith("[preview only ", StringComparison.Ordinal))
            {
                return false;
            }
            Dictionary<string, GameObject> catalog = _labCatalogs != null ? _labCatalogs[tab] : NativeLabCatalog(tab);
            GameObject prefab;
            return catalog != null && catalog.TryGetValue(entry.Key, out prefab) && prefab != null;
        }

        /// <summary>
        /// Slash rows become the slash type. In the merged view a qualified name is split into tab
        /// and key. Otherwise the current tab gives the type; for example, row 'Fire' on tab 2
        /// gives type LabX.Tabs[2] and key 'Fire'.
        /// </summary>
        EffectLabFavorite BrowserFavorite(LabRow row, bool all)
        {
            if (row.SpawnName.StartsWith("AACSLICE:", StringComparison.Ordinal))
            {
                return new EffectLabFavorite("TORLELINSlash", row.SpawnName.Substring("AACSLICE:".Length), "");
            }
            int qualified;
            string key;
            if (all && TryQualifiedLabName(row.SpawnName, out qualified, out key))
            {
                return new EffectLabFavorite(LabX.Tabs[qualified], key, "");
            }
            return new EffectLabFavorite(LabX.Tabs[_tab], row.SpawnName, "");
        }

        /// <summary>
        /// Loads favourites lazily on first draw. Switching between catalog and favourites resets
        /// both scrolls and drops focus.
        /// </summary>
        float DrawFavoriteTabs(float x, float y, float w)
        {
            if (!_favoritesLoaded)
            {
                ReloadFavorites();
            }
            if (LabText.Gui.Button(new Rect(x, y, w * 0.5f - 2f, BrowserRowHeight), LabText.T("素材目录"), !_showFavorites ? LabStyle.TabOn : LabStyle.Tab))
            {
                _showFavorites = false;
                _listScroll = Vector2.zero;
                _panelScroll.y = 0f;
                GUI.FocusControl(null);
            }
            string label = LabText.T("收藏夹") + " (" + _favoriteIndex.Count + ")";
            if (LabText.Gui.Button(new Rect(x + w * 0.5f, y, w * 0.5f, BrowserRowHeight), label, _showFavorites ? LabStyle.TabOn : LabStyle.Tab))
            {
                _showFavorites = true;
                _listScroll = Vector2.zero;
                _panelScroll.y = 0f;
                GUI.FocusControl(null);
            }
            return y + 28f;
        }

        /// <summary>
        /// Cached on the dirty flag, the search text and the language; the language matters because
        /// labels include translated category names, and the search looks at those labels.
        /// </summary>
        List<EffectLabFavorite> BuildFavoriteRows()
        {
            if (!_favoriteRowsDirty && _favoriteRowsSearch == _favoriteSearch && _favoriteRowsEnglish == LabText.English)
            {
                return _favoriteRows;
            }
            if (_favoriteRowsSearch != _favoriteSearch)
            {
                _listScroll = Vector2.zero;
            }
            _favoriteRowsDirty = false;
            _favoriteRowsSearch = _favoriteSearch;
            _favoriteRowsEnglish = LabText.English;
            _favoriteRows.Clear();
            string[] tokens = LabSearchTokens(_favoriteSearch ?? "");
            if (_favorites != null)
            {
                foreach (EffectLabFavorite entry in _favorites.Favorites)
                {
                    // The search covers the shown label, the raw type and the note.
                    if (LabSearchMatches(FavoriteLabel(entry) + " " + entry.Type + " " + entry.Note, tokens))
                    {
                        _favoriteRows.Add(entry);
                    }
                }
            }
            return _favoriteRows;
        }

        /// <summary>
        /// Favourites list, virtualized like the catalog list. Its content height is at least the
        /// view height, so drag clamping never goes negative. Unavailable entries are tinted and
        /// carry a tooltip note. Clicking a name selects it and, if the resource is available,
        /// spawns it.
        /// </summary>
        float DrawFavoriteBrowser(float x, float y, float w)
        {
            LabText.Gui.Label(new Rect(x, y + 2f, 88f, 18f), LabText.T("搜索收藏"), LabStyle.Label);
            _favoriteSearch = GUI.TextField(new Rect(x + 88f, y, w - 88f, 20f), _favoriteSearch, LabStyle.Field);
            y += 24f;
            List<EffectLabFavorite> rows = BuildFavoriteRows();
            float listH = Mathf.Clamp(_win.height * 0.38f, 180f, 370f);
            _browserViewHeight = listH - 8f;
            LabText.Gui.Box(new Rect(x, y, w, listH), GUIContent.none, LabStyle.Box);
            _browserDragRect = new Rect(12f + x, 126f + y - _panelScroll.y, w - 24f, listH - 8f);
            _browserListContentHeight = Mathf.Max(_browserViewHeight, rows.Count * BrowserRowHeight + 4f);
            Rect viewport = new Rect(0f, 0f, w - 24f, _browserListContentHeight);
            _listScroll = GUI.BeginScrollView(new Rect(x + 4f, y + 4f, w - 8f, listH - 8f), _listScroll, viewport);
            int first = Mathf.Clamp(Mathf.FloorToInt(_listScroll.y / BrowserRowHeight) - 1, 0, rows.Count);
            int last = Mathf.Min(rows.Count, first + Mathf.CeilToInt(listH / BrowserRowHeight) + 3);
            for (int i = first; i < last; i++)
            {
                EffectLabFavorite row = rows[i];
                float yy = i * BrowserRowHeight;
                bool available = FavoriteAvailable(row);
                string tip = row.Note + (available ? "" : "\n" + LabText.T("资源尚未就绪或缺失；条目会保留，请刷新素材或检查所需模组。"));
                Color oldColour = GUI.color;
                if (!available)
                {
                    GUI.color = oldColour * new Color(1f, 0.72f, 0.45f, 1f);
                }
                bool clicked = LabText.Gui.Button(new Rect(0f, yy, viewport.width - 116f, 22f), new GUIContent(FavoriteLabel(row), tip), _selectedFavorite == row.Identity ? LabStyle.BtnOn : LabStyle.Btn);
                GUI.color = oldColour;
                // The spawn only happens when the selection actually changed, which requires any
                // pending note to have been saved.
                if (clicked && SelectFavorite(row))
                {
                    if (available)
                    {
                        Spawn(FavoriteSpawnName(row));
                    }
                    else
                    {
                        _favoriteStatus = LabText.T("资源尚未就绪或缺失；条目会保留，请刷新素材或检查所需模组。");
                    }
                }
                if (LabText.Gui.Button(new Rect(viewport.width - 112f, yy, 52f, 22f), LabText.T("备注"), LabStyle.Btn) && SelectFavorite(row))
                {
                    _favoriteFocusRequested = true;
                }
                // Remove does not need the entry to be selected.
                if (LabText.Gui.Button(new Rect(viewport.width - 56f, yy, 56f, 22f), LabText.T("移除"), LabStyle.Btn))
                {
                    RemoveFavorite(row);
                }
            }
            if (rows.Count == 0)
            {
                LabText.Gui.Label(new Rect(8f, 8f, viewport.width - 16f, 45f), LabText.T("暂无匹配收藏。可在素材目录中点击“收藏”，搜索也支持备注。"), LabStyle.Small);
            }
            GUI.EndScrollView();
            y += listH + 4f;
            if (LabText.Gui.Button(new Rect(x, y, 100f, 22f), LabText.T("刷新素材"), LabStyle.Btn))
            {
                _catalogRefreshRequested = true;
            }
            LabText.Gui.Label(new Rect(x + 108f, y + 2f, w - 108f, 20f), LabText.T("点击名称直接预览；收藏夹不分大类。"), LabStyle.Small);
            y += 26f;
            return DrawFavoriteDetails(x, y, w);
        }

        /// <summary>
        /// Details for the selected favourite: label, availability notice, note editor (capped at
        /// 4096 characters) and save button, then the status line, reload and copy-path buttons and
        /// the sharing text with the path.
        /// </summary>
        float DrawFavoriteDetails(float x, float y, float w)
        {
            EffectLabFavorite selected = SelectedFavorite;
            if (selected != null)
            {
                if (_favoriteFocusRequested)
                {
                    // A focus request scrolls the panel so this block starts near the top, then
                    // clears itself.
                    _panelScroll.y = Mathf.Max(0f, y - 4f);
                    _favoriteFocusRequested = false;
                }
                LabText.Gui.Label(new Rect(x, y, w, 34f), FavoriteLabel(selected), LabStyle.Small);
                y += 36f;
                if (!FavoriteAvailable(selected))
                {
                    LabText.Gui.Label(new Rect(x, y, w, 36f), LabText.T("资源尚未就绪或缺失；条目会保留，请刷新素材或检查所需模组。"), LabStyle.Small);
                    y += 38f;
                }
                LabText.Gui.Label(new Rect(x, y, w, 20f), LabText.T(FavoriteNoteDirty ? "备注（未保存）" : "备注"), LabStyle.Label);
                y += 22f;
                if (_favoriteNoteStyle == null)
                {
                    _favoriteNoteStyle = new GUIStyle(LabStyle.Field) { wordWrap = true };
                }
                GUI.SetNextControlName("TORLELINLabFavoriteNote");
                _favoriteNoteDraft = GUI.TextArea(new Rect(x, y, w, 56f), _favoriteNoteDraft, 4096, _favoriteNoteStyle);
                y += 60f;
                if (LabText.Gui.Button(new Rect(x, y, 110f, 22f), LabText.T("保存备注"), LabStyle.Btn))
                {
                    SaveFavoriteNote();
                }
                LabText.Gui.Label(new Rect(x + 118f, y + 2f, w - 118f, 32f), LabText.T("切换条目或关闭 F9 时也会保存备注。"), LabStyle.Small);
                y += 36f;
            }
            if (!string.IsNullOrEmpty(_favoriteStatus))
            {
                float height = Mathf.Max(22f, LabStyle.Small.CalcHeight(new GUIContent(_favoriteStatus), w));
                LabText.Gui.Label(new Rect(x, y, w, height), _favoriteStatus, LabStyle.Small);
                y += height + 4f;
            }
            // The reload label changes when a draft exists, because reloading discards it.
            string refreshLabel = FavoriteNoteDirty ? "放弃备注并重读" : "重新读取";
            if (LabText.Gui.Button(new Rect(x, y, 150f, 22f), LabText.T(refreshLabel), LabStyle.Btn))
            {
                ReloadFavorites();
            }
            if (LabText.Gui.Button(new Rect(x + 156f, y, 150f, 22f), LabText.T("复制文件路径"), LabStyle.Btn))
            {
                GUIUtility.systemCopyBuffer = FavoritesPath;
            }
            y += 26f;
            string share = LabText.T("分享 favorites.json；对方需安装相同资源模组。替换文件后点击“重新读取”。");
            float shareHeight = LabStyle.Small.CalcHeight(new GUIContent(share), w);
            LabText.Gui.Label(new Rect(x, y, w, shareHeight), share, LabStyle.Small);
            y += shareHeight + 4f;
            float pathHeight = LabStyle.Small.CalcHeight(new GUIContent(FavoritesPath), w);
            LabText.Gui.Label(new Rect(x, y, w, pathHeight), FavoritesPath, LabStyle.Small);
            return y + pathHeight + 4f;
        }

        /// <summary>
        /// True while the window is open and the mouse is over it or a scroll drag is in progress.
        /// Input's mouse position has y up from the bottom, so it is flipped to GUI coordinates
        /// before the test.
        /// </summary>
        internal bool PointerInside => _open && (_dragging || _win.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)));

        /// <summary>
        /// While the window is open, it claims InputOwner and keeps a transparent UI rectangle
        /// matching the window, so UI raycasts under the window hit that rectangle. The canvas is
        /// created once and moved each frame.
        /// </summary>
        private void SyncLabInput()
        {
            if (!_open)
            {
                ReleaseLabInput();
                return;
            }
            InputOwner = this;
            if (_inputCanvas == null)
            {
                _inputCanvas = new GameObject("F9 pointer shield", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.GraphicRaycaster));
                _inputCanvas.transform.SetParent(transform, false);
                Canvas canvas = _inputCanvas.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A very high sorting order places the rectangle above other overlay canvases.
                canvas.sortingOrder = 32760;
                GameObject shield = new GameObject("Window bounds", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(LabPointerShield));
                shield.transform.SetParent(_inputCanvas.transform, false);
                shield.GetComponent<UnityEngine.UI.Image>().color = Color.clear;
                _inputRect = shield.GetComponent<RectTransform>();
                // Top-left anchors and pivot with a negative y map GUI coordinates, which grow
                // downward, onto the canvas, which grows upward.
                _inputRect.anchorMin = _inputRect.anchorMax = _inputRect.pivot = new Vector2(0f, 1f);
            }
            _inputRect.anchoredPosition = new Vector2(_win.x, -_win.y);
            _inputRect.sizeDelta = _win.size;
        }

        /// <summary>
        /// Gives up input ownership and destroys the shield. If a drag or colour pick held the
        /// IMGUI hot control, a release is flagged and tried now; with no current GUI event, as in
        /// Update, it waits for the next OnGUI.
        /// </summary>
        private void ReleaseLabInput()
        {
            if (_dragging || _palettePicking)
            {
                _releaseLabControl = true;
            }
            ReleasePendingLabControl();
            _palettePicking = false;
            _dragCandidate = _dragging = false;
            if (InputOwner == this)
            {
                InputOwner = null;
            }
            if (_inputCanvas != null)
            {
                _inputCanvas.SetActive(false);
                Destroy(_inputCanvas);
            }
            _inputCanvas = null;
            _inputRect = null;
        }

        /// <summary>
        /// Runs only with a pending release and a current GUI event, and clears the hot control
        /// only if it still belongs to the lab's drag or picker.
        /// </summary>
        private void ReleasePendingLabControl()
        {
            if (!_releaseLabControl || Event.current == null)
            {
                return;
            }
            if (GUIUtility.hotControl == _dragControl || GUIUtility.hotControl == _palettePickControl)
            {
                GUIUtility.hotControl = 0;
            }
            _releaseLabControl = false;
        }

        /// <summary>
        /// Scroll by dragging. A right or middle press anywhere in the panel, or a left press on
        /// the browser list, becomes a drag candidate. Moving more than 5 pixels (squared distance
        /// over 25) turns it into a drag that takes the hot control and scrolls vertically only.
        /// Releasing the button or leaving the window ends it. This runs before the window is
        /// drawn, so the mouse position is in screen GUI coordinates.
        /// </summary>
        private void HandleLabDrag()
        {
            Event evt = Event.current;
            _dragControl = GUIUtility.GetControlID(699561, FocusType.Passive);
            Vector2 mouse = evt.mousePosition;
            bool inContent = new Rect(_win.x + 8f, _win.y + PanelTop, _win.width - 16f, _win.height - PanelTop - PanelBottom).Contains(mouse);
            // The list rectangle is stored relative to the window, so the window origin is
            // subtracted from the mouse position first.
            bool onList = _page == 1 && _browserDragRect.Contains(mouse - new Vector2(_win.x, _win.y)) && inContent;
            if (evt.type == EventType.MouseDown && inContent && (evt.button == 1 || evt.button == 2 || (evt.button == 0 && onList)))
            {
                _dragCandidate = true;
                _dragging = false;
                _dragList = onList;
                _dragButton = evt.button;
                _dragStart = mouse;
                _dragScroll = onList ? _listScroll : _panelScroll;
            }
            // A short left click on a list row never passes the threshold, so the row's button
            // still receives it.
            if (_dragCandidate && evt.type == EventType.MouseDrag && evt.button == _dragButton)
            {
                if ((mouse - _dragStart).sqrMagnitude > 25f)
                {
                    _dragging = true;
                }
                if (_dragging)
                {
                    GUIUtility.hotControl = _dragControl;
                    Vector2 next = _dragScroll - (mouse - _dragStart);
                    next.x = 0f;
                    // The list clamps to its content height minus its view height; the panel
                    // clamps to content height minus the visible panel height. For example,
                    // content 1200 in a 760-high window leaves a 562 panel, so the scroll range is
                    // 0 to 638.
                    next.y = Mathf.Clamp(next.y, 0f, _dragList ? Mathf.Max(0f, _browserListContentHeight - _browserViewHeight) : Mathf.Max(0f, _contentHeight - (_win.height - PanelTop - PanelBottom)));
                    if (_dragList)
                    {
                        _listScroll = next;
                    }
                    else
                    {
                        _panelScroll = next;
                    }
                    evt.Use();
                }
            }
            if (_dragCandidate && (evt.rawType == EventType.MouseUp || evt.type == EventType.MouseLeaveWindow))
            {
                if (_dragging)
                {
                    GUIUtility.hotControl = 0;
                    evt.Use();
                }
                _dragCandidate = _dragging = false;
            }
        }

        private void OnDisable()
        {
            DisableLab();
        }

        /// <summary>
        /// Forgets targets and the editor flag. Setting the refresh time to 0 makes the next tick
        /// rescan immediately, and clearing the chosen flag allows a new automatic first pick.
        /// </summary>
        void ResetLabTargets()
        {
            _labTargets.Clear();
            _labTarget = null;
            _labTargetChosen = false;
            _labHasEditor = false;
            _labNextTargetRefresh = 0f;
            _labPreviewStatus = "";
        }

        /// <summary>
        /// Rescans at most once per second, and only on the library page.
        /// </summary>
        void TickLabTargets()
        {
            if (_open && _page == 1 && Time.unscaledTime >= _labNextTargetRefresh)
            {
                RefreshLabTargets();
            }
        }

        /// <summary>
        /// A valid target needs the open lab in a scene with the node editor, a live unit that is
        /// active in the session's scene and is the Unit on its own hierarchy root, and that is not
        /// the lab's dummy.
        /// </summary>
        bool IsLabTestTarget(Unit target)
        {
            if (!_open || !_labHasEditor || target == null || target.data == null || target.data.Dead || !target.gameObject.activeInHierarchy
                || target.gameObject.scene.handle != _sessionScene || target.transform.root.GetComponent<Unit>() != target)
            {
                return false;
            }
            return _dummy == null || target.transform.root.gameObject != _dummy;
        }

        /// <summary>
        /// Rescans test units. It runs only when the active scene is the session scene, loaded,
        /// matches the scene name or path in the check and contains a node manager. Targets are
        /// sorted by team and then instance id for a stable order. An invalid selected target is
        /// dropped and never replaced automatically; the one automatic pick happens only until
        /// _labTargetChosen is set.
        /// </summary>
        void RefreshLabTargets()
        {
            // Set first, so an early return still throttles the next automatic scan.
            _labNextTargetRefresh = Time.unscaledTime + 1f;
            _labTargets.Clear();
            _labHasEditor = false;
            Scene scene = SceneManager.GetActiveScene();
            if (!_open || scene.handle != _sessionScene || !scene.IsValid() || !scene.isLoaded)
            {
                return;
            }
            if (scene.name != "AbilityCreator" && !scene.path.EndsWith("/AbilityCreator.unity", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _labHasEditor = LoadedSceneComponents.Find<IDK.NodeManager>().Count > 0;
            GameObject[] roots = scene.GetRootGameObjects();
            if (!_labHasEditor)
            {
                _labTarget = null;
                return;
            }
            foreach (GameObject root in roots)
            {
                if (root == null || !root.activeInHierarchy)
                {
                    continue;
                }
                foreach (Unit unit in root.GetComponentsInChildren<Unit>())
                {
                    if (IsLabTestTarget(unit))
                    {
                        _labTargets.Add(unit);
                    }
                }
            }
            _labTargets.Sort((a, b) =>
            {
                int team = ((int)a.Team).CompareTo((int)b.Team);
                return team != 0 ? team : a.GetInstanceID().CompareTo(b.GetInstanceID());
            });
            if (_labTarget != null && !IsLabTestTarget(_labTarget))
            {
                _labTarget = null;
            }
            if (!_labTargetChosen && _labTargets.Count > 0)
            {
                _labTarget = _labTargets[0];
                _labTargetChosen = true;
            }
        }

        /// <summary>
        /// Team label, the unit name without its clone suffix, and the instance id to tell
        /// identical units apart.
        /// </summary>
        static string LabTargetLabel(Unit unit)
        {
            if (unit == null)
            {
                return LabText.T("未选择兵种");
            }
            string team = unit.Team == Team.Red ? LabText.T("红方") : unit.Team == Team.Blue ? LabText.T("蓝方") : unit.Team.ToString();
            return "[" + team + "] " + unit.name.Replace("(Clone)", "").Trim() + " #" + unit.GetInstanceID();
        }

        /// <summary>
        /// Label sized to the word-wrapped height of the message, at least 20; returns y just below
        /// it.
        /// </summary>
        static float LabPreviewText(float x, float y, float w, string message)
        {
            float height = Mathf.Max(20f, LabStyle.Small.CalcHeight(new GUIContent(message), w));
            LabText.Gui.Label(new Rect(x, y, w, height), message, LabStyle.Small);
            return y + height + 4f;
        }

        /// <summary>
        /// Preview mode buttons (changing the mode clears the status), a target button that opens a
        /// short list of test units, and hints that depend on the editor, the target and the mode.
        /// </summary>
        float DrawLabPreviewControls(float x, float y, float w)
        {
            string[] modes = { "自动预览", "应用到兵种", "只播粒子" };
            for (int i = 0; i < modes.Length; i++)
            {
                if (LabText.Gui.Button(new Rect(x + i * w / 3f, y, w / 3f - 3f, 25f), LabText.T(modes[i]), (int)_labPreviewMode == i ? LabStyle.BtnOn : LabStyle.Btn))
                {
                    _labPreviewMode = (LabPreviewMode)i;
                    _labPreviewStatus = "";
                }
            }
            y += 29f;
            if (LabText.Gui.Button(new Rect(x, y, w - 100f, BrowserRowHeight), LabText.T("目标：") + LabTargetLabel(_labTarget), LabStyle.Btn))
            {
                _labTargetsOpen = !_labTargetsOpen;
            }
            if (LabText.Gui.Button(new Rect(x + w - 96f, y, 96f, BrowserRowHeight), LabText.T("刷新兵种"), LabStyle.Btn))
            {
                RefreshLabTargets();
            }
            y += 28f;
            if (_labTargetsOpen && _labTargets.Count > 0)
            {
                // The box holds at most four 25-pixel rows. Drawing starts at the first visible
                // row and draws at most six, enough to cover partly visible rows.
                float listH = Mathf.Min(100f, _labTargets.Count * 25f + 4f);
                _labTargetScroll = GUI.BeginScrollView(new Rect(x, y, w, listH), _labTargetScroll, new Rect(0f, 0f, w - 22f, _labTargets.Count * 25f));
                int first = Mathf.Max(0, (int)(_labTargetScroll.y / 25f));
                for (int i = first; i < _labTargets.Count && i < first + 6; i++)
                {
                    Unit unit = _labTargets[i];
                    if (LabText.Gui.Button(new Rect(0f, i * 25f, w - 24f, 23f), LabTargetLabel(unit), unit == _labTarget ? LabStyle.BtnOn : LabStyle.Btn))
                    {
                        _labTarget = unit;
                        _labTargetChosen = true;
                        _labTargetsOpen = false;
                    }
                }
                GUI.EndScrollView();
                y += listH + 4f;
            }
            if (!_labHasEditor)
            {
                y = LabPreviewText(x, y, w, LabText.T("兵种预览需要进入 AC 编辑器测试场。"));
            }
            else if (!IsLabTestTarget(_labTarget))
            {
                y = LabPreviewText(x, y, w, LabText.T("先在 AC 测试场召唤兵种，再刷新并选择目标。目标失效后不会自动换人。"));
            }
            string hint = _labPreviewMode == LabPreviewMode.Automatic
                ? "状态会真实应用到测试兵种；其他资源在空地生成。重置兵种请停止 AC 测试。"
                : _labPreviewMode == LabPreviewMode.UnitEffect
                    ? "会真实施加状态和伤害；清空或关闭 F9 不提前中断状态，重置请停止 AC 测试。"
                    : "仅播放粒子，模型发射器绑定所选测试兵种；不施加石化或伤害。";
            y = LabPreviewText(x, y, w, LabText.T(hint));
            if (!string.IsNullOrEmpty(_labPreviewStatus))
            {
                y = LabPreviewText(x, y, w, _labPreviewStatus);
            }
            return y + 4f;
        }

        /// <summary>
        /// Rescans targets so the request records the current selection and whether it is valid.
        /// AACSLICE: names become slice requests; anything else resolves its prefab now. In
        /// automatic mode a prefab that carries a unit-effect component is switched to unit-effect
        /// mode.
        /// </summary>
        void SpawnLabPreview(string name)
        {
            RefreshLabTargets();
            LabPreviewRequest request = new LabPreviewRequest { Name = name, Mode = _labPreviewMode, Target = _labTarget, HadTarget = IsLabTestTarget(_labTarget) };
            if (name.StartsWith("AACSLICE:", StringComparison.Ordinal))
            {
                request.Slice = name.Substring("AACSLICE:".Length);
            }
            else
            {
                request.Prefab = ResolveLabPrefab(name);
            }
            if (request.Prefab != null && request.Mode == LabPreviewMode.Automatic && request.Prefab.GetComponent<UnitEffectBase>() != null)
            {
                request.Mode = LabPreviewMode.UnitEffect;
            }
            ExecuteLabPreview(request);
        }

        /// <summary>
        /// Checks that the slice style or prefab exists, then either applies a unit effect or
        /// creates a visual on a grid three wide. Successful requests join the replay list, which
        /// keeps at most 64 with the oldest dropped first; a failure only sets the status text and
        /// is logged.
        /// </summary>
        void ExecuteLabPreview(LabPreviewRequest request)
        {
            try
            {
                if ((request.Slice != null && Array.IndexOf(SliceX.Styles, request.Slice) < 0) || (request.Slice == null && request.Prefab == null))
                {
                    throw new InvalidOperationException(LabText.T("资源尚未就绪或缺失；条目会保留，请刷新素材或检查所需模组。"));
                }
                if (request.Mode == LabPreviewMode.UnitEffect)
                {
                    ApplyLabUnitEffect(request);
                }
                else
                {
                    int index = _spawned.Count;
                    // Grid slot from the current spawn count: x offsets -2.5, 0 and +2.5, then a
                    // new row every three objects, 2.5 further along z. With 4 objects already
                    // spawned the next goes to (0, 0, +2.5) from _labPos.
                    Vector3 position = _labPos + new Vector3((index % 3) * 2.5f - 2.5f, 0f, (index / 3) * 2.5f);
                    GameObject preview = CreateLabVisual(request, position);
                    TrackLabVisual(request, preview);
                    _labPreviewStatus = LabText.T(request.Mode == LabPreviewMode.Particles ? "已生成粒子预览：" : "已生成预览：") + request.Name;
                }
                // Respawn passes requests already in this list, so the reference check keeps them
                // from being added twice.
                if (!_labReplayRequests.Contains(request))
                {
                    if (_labReplayRequests.Count >= 64)
                    {
                        _labReplayRequests.RemoveAt(0);
                    }
                    _labReplayRequests.Add(request);
                }
                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogInfo("(Lab) preview=" + request.Mode + " resource=" + request.Name + " target=" + (request.HadTarget ? LabTargetLabel(request.Target) : "none"));
                }
            }
            catch (Exception ex)
            {
                _labPreviewStatus = LabText.T("预览失败：") + ex.Message;
                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogWarning("(Lab) " + _labPreviewStatus);
                }
            }
        }

        /// <summary>
        /// Needs a target that was valid at request time and is still valid. AddEffectToTarget's
        /// non-null result is treated as an existing effect and pinged. Otherwise a new instance is
        /// parented to the target, placed on it, given its team and started; if that throws, the
        /// half-built effect is destroyed and an error raised. Applied effects never enter
        /// _spawned, so Clear does not remove them.
        /// </summary>
        void ApplyLabUnitEffect(LabPreviewRequest request)
        {
            if (!request.HadTarget || !IsLabTestTarget(request.Target))
            {
                throw new InvalidOperationException(LabText.T("目标已失效或未选择；请在 AC 测试场重新选择兵种。"));
            }
            UnitEffectBase source = request.Prefab != null ? request.Prefab.GetComponent<UnitEffectBase>() : null;
            if (source == null)
            {
                throw new InvalidOperationException(LabText.T("该资源不是兵种状态，请使用自动预览或只播粒子。"));
            }
            UnitEffectBase effect = UnitEffectBase.AddEffectToTarget(request.Target.gameObject, source);
            bool reused = effect != null;
            if (reused)
            {
                effect.Ping();
            }
            else
            {
                effect = UnityEngine.Object.Instantiate(source, request.Target.transform);
                try
                {
                    effect.transform.position = request.Target.transform.position;
                    TeamHolder.AddTeamHolder(effect.gameObject, request.Target, request.Target.GetComponentInParent<TeamHolder>());
                    effect.DoEffect();
                }
                catch (Exception ex)
                {
                    if (effect != null)
                    {
                        UnityEngine.Object.Destroy(effect.gameObject);
                    }
                    EffectObjectX.Warn("Lab unit effect initialization: " + ex);
                    throw new InvalidOperationException(LabText.T("状态初始化失败；请停止 AC 测试并重新召唤兵种，详情见日志。"));
                }
            }
            ResetPalette();
            _paletteRequest = null;
            // The palette is reset and the inspector pointed at the applied effect.
            _inspected = effect != null ? effect.gameObject : null;
            _labPreviewStatus = LabText.T(reused ? "已复用现有状态：" : "已应用状态：") + request.Name + " → " + LabTargetLabel(request.Target) + "\n" + LabText.T("状态按原逻辑结束；重置请停止 AC 测试。调色请用只播粒子。");
        }

        /// <summary>
        /// Slices come from the slash pool. Particle mode checks that the target is still valid and
        /// binds the particles to it. Any other mode instantiates the prefab unrotated at the
        /// position.
        /// </summary>
        GameObject CreateLabVisual(LabPreviewRequest request, Vector3 position)
        {
            if (request.Slice != null)
            {
                return CreateSlashPreview(request.Slice, position);
            }
            if (request.Mode == LabPreviewMode.Particles)
            {
                if (request.HadTarget && !IsLabTestTarget(request.Target))
                {
                    throw new InvalidOperationException(LabText.T("目标已失效或未选择；请在 AC 测试场重新选择兵种。"));
                }
                return LabParticlePreview.Create(request.Prefab, request.HadTarget ? request.Target : null, position);
            }
            return UnityEngine.Object.Instantiate(request.Prefab, position, Quaternion.identity);
        }

        /// <summary>
        /// Names and tracks the new object, then points the palette at it. PaletteSource clears
        /// _paletteRequest, so the request, name and slice style are set again after it.
        /// </summary>
        void TrackLabVisual(LabPreviewRequest request, GameObject preview)
        {
            preview.name = "[lab] " + request.Name;
            _spawned.Add(preview);
            PaletteSource(request.Prefab, preview);
            _paletteRequest = request;
            _paletteName = request.Name;
            _paletteSliceStyle = request.Slice;
        }

        /// <summary>
        /// Points the palette at an instance as a whole. It remembers the prefab for replay and a
        /// resource reference for export, schedules the next replay, marks colours for applying,
        /// restarts animations and particles and lists the hierarchy.
        /// </summary>
        void PaletteSource(GameObject prefab, GameObject instance)
        {
            _paletteRequest = null;
            _paletteSliceStyle = null;
            _palettePath = ".";
            _paletteResource = prefab != null ? SharedEffectCatalog.Reference(prefab) : "TORLELIN procedural visual";
            _palettePrefab = prefab;
            _paletteTarget = instance;
            _paletteName = prefab != null ? prefab.name : "特效";
            SchedulePaletteReplay();
            _paletteDirty = true;
            StartPalettePreview(instance);
            RefreshPaletteTargets();
        }

        /// <summary>
        /// Empties every palette target field; the slider colours, opacity and timing are kept.
        /// </summary>
        void ResetPalette()
        {
            _paletteRequest = null;
            _paletteRows.Clear();
            _paletteEditTarget = null;
            _paletteResource = "";
            _palettePath = ".";
            _paletteSliceStyle = null;
            _paletteSlotsTarget = null;
            _paletteTarget = _palettePrefab = null;
            _paletteSlots = 0;
            _paletteName = "尚未选择特效";
            _paletteDirty = true;
        }

        /// <summary>
        /// The next replay is at least 2 seconds away, or half a second after the transition ends
        /// if that is later; a 3-second transition gives 3.5 seconds. Measured on the palette's
        /// chosen clock.
        /// </summary>
        void SchedulePaletteReplay()
        {
            _paletteNextReplay = EffectObjectX.Now(_paletteTimeMode) + Mathf.Max(2f, _paletteTransition + 0.5f);
        }

        /// <summary>
        /// Packs the palette's current HSV colour, options and timing into the settings object
        /// ColorEditing applies.
        /// </summary>
        ColorEditSettings PaletteSettings(float opacity, float duration)
        {
            return new ColorEditSettings
            {
                HSV = true,
                Values = new Vector3(_paletteHue, _paletteSaturation, _paletteValue),
                Opacity = opacity,
                ReplaceSource = _paletteReplace,
                Brightness = _paletteBrightness,
                Slot = _paletteSlot,
                Children = _paletteChildren,
                Duration = duration,
                TimeMode = _paletteTimeMode
            };
        }

        /// <summary>
        /// Runs only on the palette page. It replays when due and something can be recreated, then
        /// applies pending colour settings once per change. A path containing '::' names a Renderer
        /// component, so that renderer is edited; otherwise the chosen object. Applying also pushes
        /// the next replay back so the transition can finish first.
        /// </summary>
        void TickPalette()
        {
            if (!_open || _page != 5)
            {
                return;
            }
            if (_paletteReplay && (_palettePrefab != null || _paletteSliceStyle != null) && EffectObjectX.Now(_paletteTimeMode) >= _paletteNextReplay)
            {
                ReplayPalette();
            }
            if (!_paletteDirty || _paletteTarget == null)
            {
                return;
            }
            Renderer renderer = ObjectPath.ResolveComponent(_paletteTarget, _palettePath) as Renderer;
            if (_palettePath.IndexOf("::", StringComparison.Ordinal) >= 0)
            {
                ColorEditing.Apply(renderer, PaletteSettings(_paletteOpacity, _paletteTransition));
            }
            else
            {
                ColorEditing.Apply(_paletteEditTarget, PaletteSettings(_paletteOpacity, _paletteTransition));
            }
            _paletteDirty = false;
            SchedulePaletteReplay();
        }

        /// <summary>
        /// Recreates the palette preview and swaps it into _spawned in place of the old one. With a
        /// recorded request the library's creation path is used, so mode and target carry over, and
        /// a failure turns auto replay off. Without one, the slice style or prefab is created at
        /// _labPos. In both cases the old object is pooled or destroyed, dead entries are pruned,
        /// targets are listed again and colours are marked for applying.
        /// </summary>
        void ReplayPalette()
        {
            if (_palettePrefab == null && _paletteSliceStyle == null)
            {
                return;
            }
            if (_paletteRequest != null)
            {
                try
                {
                    GameObject preview = CreateLabVisual(_paletteRequest, _labPos);
                    if (_paletteTarget != null)
                    {
                        _spawned.Remove(_paletteTarget);
                        if (!VisualPreviewPool.Release(_paletteTarget))
                        {
                            RuntimeObjectTemplate.DestroyOwned(_paletteTarget);
                        }
                    }
                    _spawned.RemoveAll(go => go == null);
                    _paletteTarget = preview;
                    preview.name = "[lab] " + _paletteRequest.Name;
                    _spawned.Add(preview);
                    StartPalettePreview(preview);
                    RefreshPaletteTargets();
                    _paletteDirty = true;
                }
                catch (Exception ex)
                {
                    _paletteReplay = false;
                    _labPreviewStatus = LabText.T("预览失败：") + ex.Message;
                    if (AlroTecPlugin.Log != null)
                    {
                        AlroTecPlugin.Log.LogWarning("(Lab) Palette replay: " + ex.Message);
                    }
                }
                SchedulePaletteReplay();
                return;
            }
            if (_paletteTarget != null)
            {
                _spawned.Remove(_paletteTarget);
                if (!VisualPreviewPool.Release(_paletteTarget))
                {
                    RuntimeObjectTemplate.DestroyOwned(_paletteTarget);
                }
            }
            _spawned.RemoveAll(go => go == null);
            _paletteTarget = _paletteSliceStyle != null ? CreateSlashPreview(_paletteSliceStyle, _labPos) : UnityEngine.Object.Instantiate(_palettePrefab, _labPos, Quaternion.identity);
            _paletteTarget.name = "[lab] " + (_paletteSliceStyle != null ? "AACSLICE:" + _paletteSliceStyle : _paletteName);
            _spawned.Add(_paletteTarget);
            StartPalettePreview(_paletteTarget);
            RefreshPaletteTargets();
            SchedulePaletteReplay();
            _paletteDirty = true;
        }

        /// <summary>
        /// Starts active code animations with PlayIn and plays every particle system that is not
        /// already playing, children included. The animation search includes inactive objects but
        /// skips them; the particle search covers active ones only.
        /// </summary>
        static void StartPalettePreview(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }
            foreach (CodeAnimation animation in instance.GetComponentsInChildren<CodeAnimation>(true))
            {
                if (animation.gameObject.activeInHierarchy)
                {
                    animation.PlayIn();
                }
            }
            foreach (ParticleSystem ps in instance.GetComponentsInChildren<ParticleSystem>())
            {
                if (!ps.isPlaying)
                {
                    ps.Play(true);
                }
            }
        }

        /// <summary>
        /// Takes a slash object from the pool keyed by style; the factory runs only when the pool
        /// has none. The returned object is moved to the position and activated.
        /// </summary>
        GameObject CreateSlashPreview(string style, Vector3 position)
        {
            GameObject preview = VisualPreviewPool.Acquire("procedural:" + style, () => NewSlashPreview(style, position));
            preview.transform.SetPositionAndRotation(position, Quaternion.identity);
            preview.SetActive(true);
            return preview;
        }

        /// <summary>
        /// Builds the object inactive so the driver is set up before it activates. The slice
        /// defaults are cloned so the shared template array is not modified, a few fields are
        /// overridden by index and the driver starts. On failure the half-built object is destroyed
        /// and the exception passed on to the preview's error handling.
        /// </summary>
        GameObject NewSlashPreview(string style, Vector3 position)
        {
            GameObject go = new GameObject("[lab] AACSLICE:" + style);
            go.SetActive(false);
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 0f, 0f));
            string[] values = (string[])SliceX.Defaults.Clone();
            values[0] = style;
            values[4] = "1.2";
            values[15] = "Unscaled time";
            values[18] = "Yes";
            try
            {
                go.AddComponent<SliceStyleDriver>().Begin(values, null);
                go.SetActive(true);
                return go;
            }
            catch
            {
                UnityEngine.Object.Destroy(go);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the pick list: one root row, one row per descendant covering all its materials,
        /// and one row per material slot on each renderer, addressed by the renderer's component
        /// path. If the stored path no longer resolves, the selection falls back to the root.
        /// </summary>
        void RefreshPaletteTargets()
        {
            _paletteRows.Clear();
            _paletteSlotsTarget = null;
            _paletteEditTarget = ObjectPath.Resolve(_paletteTarget, _palettePath);
            if (_paletteTarget == null)
            {
                return;
            }
            if (_paletteEditTarget == null)
            {
                _palettePath = ".";
                _paletteEditTarget = _paletteTarget;
            }
            _paletteRows.Add(new PaletteTargetRow { Path = ".", Slot = -1, Label = "根物体 / 全部材质" });
            foreach (Transform child in _paletteTarget.GetComponentsInChildren<Transform>(true))
            {
                string path = ObjectPath.Of(_paletteTarget.transform, child);
                if (child != _paletteTarget.transform)
                {
                    _paletteRows.Add(new PaletteTargetRow { Path = path, Slot = -1, Label = path + " / 全部材质" });
                }
                Renderer[] renderers = child.GetComponents<Renderer>();
                for (int r = 0; r < renderers.Length; r++)
                {
                    Material[] materials = renderers[r].sharedMaterials;
                    for (int slot = 0; slot < materials.Length; slot++)
                    {
                        Material mat = materials[slot];
                        _paletteRows.Add(new PaletteTargetRow
                        {
                            Path = ObjectPath.OfComponent(_paletteTarget.transform, renderers[r]),
                            Slot = slot,
                            Label = path + " | " + renderers[r].GetType().Name + " #" + r + " | slot " + slot + " | " + (mat == null ? "空" : mat.name + " | " + (mat.shader != null ? mat.shader.name : "无 Shader"))
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Resource reference, instructions, a refresh button showing the current path and a
        /// virtualized list of six 23-pixel rows in a 112-pixel box. Picking a slot row turns child
        /// colouring off; picking an object row turns it on.
        /// </summary>
        float DrawPaletteTargets(float x, float y, float w)
        {
            LabText.Gui.Label(new Rect(x, y, w, 38f), LabText.T(_paletteResource), LabStyle.Small);
            y += 40f;
            LabText.Gui.Label(new Rect(x, y, w, 36f), LabText.T("选物体 / Renderer / 材质槽，复制下方路径。\n选 Renderer 时：路径节点的 Component 输出接 Color 的 Component 输入。"), LabStyle.Small);
            y += 38f;
            if (LabText.Gui.Button(new Rect(x, y, w, 22f), LabText.T("刷新层级（当前路径：") + _palettePath + "）", LabStyle.Btn))
            {
                RefreshPaletteTargets();
            }
            y += 24f;
            _paletteTargetScroll = GUI.BeginScrollView(new Rect(x, y, w, 112f), _paletteTargetScroll, new Rect(0f, 0f, w - 22f, _paletteRows.Count * 23f));
            int first = Mathf.Max(0, (int)(_paletteTargetScroll.y / 23f));
            for (int i = first; i < _paletteRows.Count && i < first + 6; i++)
            {
                PaletteTargetRow row = _paletteRows[i];
                string label = row.Slot >= 0 ? row.Label : row.Path == "." ? LabText.T("根物体 / 全部材质") : row.Path + LabText.T(" / 全部材质");
                if (LabText.Gui.Button(new Rect(0f, i * 23f, w - 24f, 22f), label, LabStyle.Btn))
                {
                    _palettePath = row.Path;
                    _paletteSlot = row.Slot;
                    _paletteChildren = row.Slot < 0;
                    _paletteEditTarget = ObjectPath.Resolve(_paletteTarget, row.Path);
                    _paletteSlotsTarget = null;
                    _paletteDirty = true;
                }
            }
            GUI.EndScrollView();
            return y + 116f;
        }

        /// <summary>
        /// Creates a 180-by-1 hue strip once, and a 128-by-128 saturation/value square that is
        /// refilled only when the hue changes; the -1 starting hue forces the first fill. Columns
        /// map to saturation 0 to 1 and rows to value 0 to 1. Texture row 0 is the bottom, so value
        /// increases upward, matching the picker, which treats the top edge as value 1.
        /// </summary>
        void PaletteTextures()
        {
            if (_paletteHueTexture == null)
            {
                _paletteHueTexture = new Texture2D(180, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
                Color[] hues = new Color[180];
                for (int i = 0; i < hues.Length; i++)
                {
                    hues[i] = Color.HSVToRGB(i / 179f, 1f, 1f);
                }
                _paletteHueTexture.SetPixels(hues);
                _paletteHueTexture.Apply();
            }
            if (_paletteSquare == null)
            {
                _paletteSquare = new Texture2D(128, 128, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            }
            if (Mathf.Abs(_paletteSquareHue - _paletteHue) < 0.00001f)
            {
                return;
            }
            _paletteSquareHue = _paletteHue;
            Color[] pixels = new Color[128 * 128];
            for (int row = 0; row < 128; row++)
            {
                for (int col = 0; col < 128; col++)
                {
                    pixels[row * 128 + col] = Color.HSVToRGB(_paletteHue, col / 127f, row / 127f);
                }
            }
            _paletteSquare.SetPixels(pixels);
            _paletteSquare.Apply();
        }

        /// <summary>
        /// Palette page: source buttons, replay and children toggles, the target list, an SV square
        /// with a swatch, HSV, opacity and brightness sliders, the transition time, clock and
        /// source-colour mode, the material slot, and the two exported parameter texts.
        /// </summary>
        float DrawColorPalette(float x, float y, float w)
        {
            LabText.Gui.Label(new Rect(x, y, w, 20f), LabText.T("实时调色板 · 与 Color object 共用调色逻辑"), LabStyle.Header);
            y += 23f;
            LabText.Gui.Label(new Rect(x, y, w, 36f), LabText.T("先在特效库点名字生成，再回这里调色。\n数值可原样用于 RGB 和 HSV 两个调色节点。"), LabStyle.Small);
            y += 38f;
            if (LabText.Gui.Button(new Rect(x, y, w * 0.5f - 2f, 23f), LabText.T("打开特效库选择"), LabStyle.Btn))
            {
                _page = 1;
            }
            if (LabText.Gui.Button(new Rect(x + w * 0.5f, y, w * 0.5f, 23f), LabText.T("重播当前预览"), LabStyle.Btn))
            {
                ReplayPalette();
            }
            y += 27f;
            LabText.Gui.Label(new Rect(x, y, w, 20f), _paletteTarget == null ? LabText.T("尚未选择特效") : _paletteName, LabStyle.Label);
            y += 23f;
            bool replay = LabText.Gui.Toggle(new Rect(x, y, w * 0.5f, 20f), _paletteReplay, LabText.T("自动重播（等待渐变结束）"));
            bool children = LabText.Gui.Toggle(new Rect(x + w * 0.5f, y, w * 0.5f, 20f), _paletteChildren, LabText.T("包括子物件"));
            if (replay != _paletteReplay)
            {
                _paletteReplay = replay;
            }
            if (children != _paletteChildren)
            {
                _paletteSlotsTarget = null;
                _paletteChildren = children;
                _paletteDirty = true;
            }
            y += 24f;
            y = DrawPaletteTargets(x, y, w);
            PaletteTextures();

            Rect square = new Rect(x, y, Mathf.Min(220f, w * 0.58f), 140f);
            GUI.DrawTexture(square, _paletteSquare);
            Event evt = Event.current;
            // A left press inside the square takes the hot control. While it is held, x sets
            // saturation and y sets value, top = 1; a click 25% across and 40% down gives S 0.25
            // and V 0.6. If another control takes the hot control, picking just stops.
            int control = GUIUtility.GetControlID(699417, FocusType.Passive);
            if (evt.type == EventType.MouseDown && evt.button == 0 && square.Contains(evt.mousePosition))
            {
                _palettePicking = true;
                _palettePickControl = control;
                GUIUtility.hotControl = control;
            }
            if (_palettePicking && GUIUtility.hotControl == _palettePickControl)
            {
                if (evt.type == EventType.MouseDown || (evt.type == EventType.MouseDrag && evt.button == 0))
                {
                    _paletteSaturation = Mathf.Clamp01((evt.mousePosition.x - square.x) / square.width);
                    _paletteValue = 1f - Mathf.Clamp01((evt.mousePosition.y - square.y) / square.height);
                    _paletteDirty = true;
                    evt.Use();
                }
                if (evt.rawType == EventType.MouseUp || evt.type == EventType.MouseLeaveWindow)
                {
                    _palettePicking = false;
                    GUIUtility.hotControl = 0;
                    evt.Use();
                }
            }
            else if (_palettePicking)
            {
                _palettePicking = false;
            }
            // Ring marker centred on the current saturation/value point.
            LabText.Gui.Label(new Rect(square.x + _paletteSaturation * square.width - 6f, square.y + (1f - _paletteValue) * square.height - 9f, 18f, 18f), "○", LabStyle.Label);
            Color picked = Color.HSVToRGB(_paletteHue, _paletteSaturation, _paletteValue);
            Color oldColour = GUI.color;
            GUI.color = new Color(picked.r, picked.g, picked.b, 1f);
            GUI.DrawTexture(new Rect(square.xMax + 12f, y, w - square.width - 12f, 58f), LabStyle.White);
            GUI.color = oldColour;
            LabText.Gui.Label(new Rect(square.xMax + 12f, y + 66f, w - square.width - 12f, 70f), LabText.T("左侧点选颜色\n下方控制不透明度\n0 = 消失\n1 = 完全显示"), LabStyle.Small);
            y += 146f;

            GUI.DrawTexture(new Rect(x + 68f, y + 2f, w - 128f, 16f), _paletteHueTexture);
            // The hue slider stops just short of 1.
            y = PaletteSlider(x, y, w, LabText.T("色相 H"), ref _paletteHue, 0f, 0.99999f);
            y = PaletteSlider(x, y, w, LabText.T("饱和 S"), ref _paletteSaturation, 0f, 1f);
            y = PaletteSlider(x, y, w, LabText.T("明度 V"), ref _paletteValue, 0f, 1f);
            y = PaletteSlider(x, y, w, LabText.T("不透明度"), ref _paletteOpacity, 0f, 1f);
            y = PaletteSlider(x, y, w, LabText.T("发光亮度"), ref _paletteBrightness, 0f, 10f);

            LabText.Gui.Label(new Rect(x, y, 142f, 20f), LabText.T("渐变时间（秒）"), LabStyle.Label);
            // Invalid text stays in the field but is ignored. A valid number is clamped to 0–60,
            // and the text is rewritten when clamping changed it: '75' becomes 60 and the field
            // shows '60'.
            string transition = GUI.TextField(new Rect(x + 142f, y, 82f, 20f), _paletteTransitionText, LabStyle.Field);
            if (transition != _paletteTransitionText)
            {
                _paletteTransitionText = transition;
                float parsed;
                if (float.TryParse(transition, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && !float.IsNaN(parsed) && !float.IsInfinity(parsed))
                {
                    _paletteTransition = Mathf.Clamp(parsed, 0f, 60f);
                    _paletteDirty = true;
                    if (parsed != _paletteTransition)
                    {
                        _paletteTransitionText = _paletteTransition.ToString("R", CultureInfo.InvariantCulture);
                    }
                }
            }
            LabText.Gui.Label(new Rect(x + 230f, y, w - 230f, 20f), LabText.T("0–60，0 = 立即"), LabStyle.Small);
            y += 24f;
            // Switching the clock marks colours for applying and reschedules the replay, because
            // the replay time is measured on that clock.
            if (LabText.Gui.Button(new Rect(x, y, w, 22f), _paletteTimeMode == "Game time" ? LabText.T("时间基准：Game time（跟随暂停和慢动作）") : LabText.T("时间基准：Unscaled time（真实时间）"), LabStyle.Btn))
            {
                _paletteTimeMode = _paletteTimeMode == "Game time" ? "Unscaled time" : "Game time";
                _paletteDirty = true;
                SchedulePaletteReplay();
            }
            y += 26f;
            // Warns that a game-time transition is frozen while the time scale is 0.
            if (_paletteTransition > 0f && _paletteTimeMode == "Game time" && Time.timeScale <= 0.00001f)
            {
                LabText.Gui.Label(new Rect(x, y, w, 20f), LabText.T("游戏已暂停：颜色渐变也暂停，继续播放后推进。"), LabStyle.Small);
                y += 23f;
            }
            LabText.Gui.Label(new Rect(x, y, w, 34f), LabText.T("重播：从原色渐变到目标色。短寿命特效可能先结束。\n复制参数包含 Transition duration；无效输入沿用上次有效值。"), LabStyle.Small);
            y += 38f;
            if (LabText.Gui.Button(new Rect(x, y, w, 22f), _paletteReplace ? LabText.T("源色：替换原色相") : LabText.T("源色：与原色相乘"), LabStyle.Btn))
            {
                _paletteReplace = !_paletteReplace;
                _paletteDirty = true;
            }
            y += 26f;

            // The slot count is cached per edit target. A renderer path gives its own material
            // count; otherwise the largest count among the object's renderers, including children
            // when child colouring is on.
            if (_paletteSlotsTarget != _paletteEditTarget)
            {
                _paletteSlotsTarget = _paletteEditTarget;
                _paletteSlots = 0;
                Renderer renderer = ObjectPath.ResolveComponent(_paletteTarget, _palettePath) as Renderer;
                if (renderer != null)
                {
                    _paletteSlots = renderer.sharedMaterials.Length;
                }
                else if (_paletteEditTarget != null)
                {
                    foreach (Renderer r in _paletteChildren ? _paletteEditTarget.GetComponentsInChildren<Renderer>(true) : _paletteEditTarget.GetComponents<Renderer>())
                    {
                        _paletteSlots = Mathf.Max(_paletteSlots, r.sharedMaterials.Length);
                    }
                }
            }
            string slotLabel = _paletteSlot >= 0
                ? LabText.T("作用材质：第 ") + (_paletteSlot + 1) + LabText.T(" 个（节点填 ") + _paletteSlot + "）"
                : LabText.T("作用材质：全部（节点填 -1）");
            // Cycles -1, 0, 1, … up to slot count minus one, then back to -1; with no slots the
            // button stays at -1.
            if (LabText.Gui.Button(new Rect(x, y, w, 22f), slotLabel, LabStyle.Btn))
            {
                _paletteSlot++;
                if (_paletteSlot >= _paletteSlots)
                {
                    _paletteSlot = -1;
                }
                _paletteDirty = true;
            }
            y += 26f;
            if (LabText.Gui.Button(new Rect(x, y, w, 23f), LabText.T("不透明度设为 0（按上方时间淡出）"), LabStyle.Btn))
            {
                _paletteOpacity = 0f;
                _paletteDirty = true;
            }
            y += 27f;
            string rgb = PaletteExport(false);
            string hsv = PaletteExport(true);
            if (LabText.Gui.Button(new Rect(x, y, w * 0.5f - 2f, 23f), LabText.T("复制 RGB 节点参数"), LabStyle.Btn))
            {
                GUIUtility.systemCopyBuffer = rgb;
            }
            if (LabText.Gui.Button(new Rect(x + w * 0.5f, y, w * 0.5f, 23f), LabText.T("复制 HSV 节点参数"), LabStyle.Btn))
            {
                GUIUtility.systemCopyBuffer = hsv;
            }
            y += 27f;
            GUI.TextArea(new Rect(x, y, w, 190f), rgb + "\n\n" + hsv, LabStyle.Field);
            y += 194f;
            return y;
        }

        /// <summary>
        /// Slider bound by reference to one palette field; a real change marks colours for
        /// applying.
        /// </summary>
        float PaletteSlider(float x, float y, float w, string label, ref float value, float min, float max)
        {
            LabText.Gui.Label(new Rect(x, y, 68f, 20f), label, LabStyle.Label);
            float next = GUI.HorizontalSlider(new Rect(x + 68f, y + 3f, w - 128f, 16f), value, min, max);
            LabText.Gui.Label(new Rect(x + w - 56f, y, 56f, 20f), next.ToString("0.000", CultureInfo.InvariantCulture), LabStyle.Small);
            if (Mathf.Abs(next - value) > 0.000001f)
            {
                value = next;
                _paletteDirty = true;
            }
            return y + 24f;
        }

        /// <summary>
        /// Text block for the colour node in RGB or HSV form. Numbers use round-trip formatting
        /// with the invariant culture, so pasted values match the preview exactly.
        /// </summary>
        string PaletteExport(bool hsv)
        {
            Color rgb = Color.HSVToRGB(_paletteHue, _paletteSaturation, _paletteValue);
            Func<float, string> f = v => v.ToString("R", CultureInfo.InvariantCulture);
            return "Resource=" + _paletteResource
                + "\nGet object at path: " + _palettePath
                + "\n" + (hsv
                    ? "Color object (HSV)\nHue=" + f(_paletteHue) + "  Saturation=" + f(_paletteSaturation) + "  Value=" + f(_paletteValue)
                    : "Color object\nRed=" + f(rgb.r) + "  Green=" + f(rgb.g) + "  Blue=" + f(rgb.b))
                + "\nOpacity=" + f(_paletteOpacity) + "  Brightness=" + f(_paletteBrightness)
                + "\nTarget input=" + (_palettePath.Contains("::") ? "Component (Renderer)" : "GameObject")
                + "\nMaterial slot=" + _paletteSlot + "  Color children=" + (_paletteChildren ? "Color children" : "Don't")
                + "\nSource color=" + (_paletteReplace ? "Replace source hue" : "Multiply source color")
                + "\nSetOrMod=Set  Transition duration=" + f(_paletteTransition) + "  Time base=" + _paletteTimeMode;
        }

        /// <summary>
        /// Rebuilds the sound list from the game's sound bank, one entry per category-and-ref pair
        /// with the key 'Category&amp;ref', with duplicates removed and the list sorted
        /// case-insensitively. The selection is matched again by key, and playback stops if it is
        /// gone. Failures still mark the list as loaded, so the panel does not retry every frame,
        /// and the message becomes the status.
        /// </summary>
        void RefreshLabSounds()
        {
            _sounds.Clear();
            _soundRowsSearch = null;
            try
            {
                SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
                SoundBank bank = player != null ? player.soundBank : null;
                if (bank == null || bank.Categories == null)
                {
                    throw new InvalidOperationException(LabText.T("音频库尚未就绪，请稍后刷新。"));
                }
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (SoundBankCategory category in bank.Categories)
                {
                    if (category == null || category.soundEffects == null)
                    {
                        continue;
                    }
                    foreach (SoundEffectInstance effect in category.soundEffects)
                    {
                        if (effect == null || string.IsNullOrEmpty(effect.soundRef))
                        {
                            continue;
                        }
                        string key = category.categoryName + "&" + effect.soundRef;
                        if (seen.Add(key))
                        {
                            _sounds.Add(new LabSound { Key = key, Effect = effect, Category = category });
                        }
                    }
                }
                _sounds.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
                if (_sound != null)
                {
                    string selected = _sound.Key;
                    _sound = _sounds.Find(item => item.Key == selected);
                    if (_sound == null)
                    {
                        StopLabAudio();
                    }
                }
                _soundsLoaded = true;
                _soundStatus = "";
            }
            catch (Exception ex)
            {
                _soundsLoaded = true;
                _soundStatus = ex.Message;
                SoundEditX.Warn("Lab audio catalog: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the first clip group of the effect is used; missing data returns an empty array.
        /// </summary>
        AudioClip[] LabSoundClips()
        {
            SoundEffectInstance effect = _sound != null ? _sound.Effect : null;
            if (effect == null || effect.clipTypes == null || effect.clipTypes.Length == 0 || effect.clipTypes[0] == null || effect.clipTypes[0].clips == null)
            {
                return new AudioClip[0];
            }
            return effect.clipTypes[0].clips;
        }

        /// <summary>
        /// Selecting a sound stops playback, resets to random variant and starts reading the
        /// waveform of its first non-null clip.
        /// </summary>
        void SelectLabSound(LabSound sound)
        {
            StopLabAudio();
            _sound = sound;
            _soundVariant = -1;
            _soundStatus = "";
            AudioClip[] clips = LabSoundClips();
            AudioClip first = null;
            foreach (AudioClip clip in clips)
            {
                if (clip != null)
                {
                    first = clip;
                    break;
                }
            }
            PrepareLabWave(first);
        }

        /// <summary>
        /// Parses one edit box with the invariant culture and throws a user-facing error for text
        /// that is not a finite number.
        /// </summary>
        float SoundValue(int index)
        {
            float value;
            if (!float.TryParse(_soundNumbers[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ArgumentException(LabText.T("请输入有效的音频参数。"));
            }
            return value;
        }

        /// <summary>
        /// Order: volume, pitch, trim start, trim end, speed. Volume and pitch must be 0–3, trims
        /// non-negative and speed 0.1–3; a positive trim end must be later than trim start, and 0
        /// means play to the end.
        /// </summary>
        float[] SoundValues()
        {
            float[] values = new float[5];
            for (int i = 0; i < 5; i++)
            {
                values[i] = SoundValue(i);
            }
            if (values[0] < 0f || values[0] > 3f || values[1] < 0f || values[1] > 3f || values[2] < 0f || values[3] < 0f || values[4] < 0.1f || values[4] > 3f)
            {
                throw new ArgumentException(LabText.T("音量/音高为0–3，倍速为0.1–3，裁剪时间不能为负。"));
            }
            if (values[3] > 0f && values[3] <= values[2])
            {
                throw new ArgumentException(LabText.T("裁剪结束必须晚于开始，0表示播到末尾。"));
            }
            return values;
        }

        /// <summary>
        /// Validates the parameters, picks the fixed variant or a random non-null clip and plays it
        /// through a new non-spatial AudioSource under the lab. Errors stop playback and become the
        /// status.
        /// </summary>
        void PlayLabAudio()
        {
            try
            {
                float[] values = SoundValues();
                AudioClip[] clips = LabSoundClips();
                List<AudioClip> usable = new List<AudioClip>();
                foreach (AudioClip clip in clips)
                {
                    if (clip != null)
                    {
                        usable.Add(clip);
                    }
                }
                if (_sound == null || usable.Count == 0)
                {
                    throw new InvalidOperationException(LabText.T("请选择有音频片段的条目。"));
                }
                AudioClip chosen = _soundVariant >= 0 && _soundVariant < clips.Length ? clips[_soundVariant] : usable[UnityEngine.Random.Range(0, usable.Count)];
                if (chosen == null)
                {
                    throw new InvalidOperationException(LabText.T("所选变体已失效，请刷新音频库。"));
                }
                StopLabAudio();
                _soundPreview = new GameObject("TORLELIN Effect Lab audio preview");
                _soundPreview.transform.SetParent(transform, false);
                _soundSource = _soundPreview.AddComponent<AudioSource>();
                _soundSource.playOnAwake = false;
                _soundSource.loop = false;
                SoundEditRequest previous = SoundEditAudio.Current;
                // The trim is applied by briefly installing a request in SoundEditAudio.Current
                // around AssignClip; the previous request is put back in finally, even when
                // assignment throws.
                try
                {
                    SoundEditAudio.Current = new SoundEditRequest { Start = values[2], End = values[3], SoundRef = _sound.Key };
                    SoundEditAudio.AssignClip(_soundSource, chosen);
                }
                finally
                {
                    SoundEditAudio.Current = previous;
                }
                if (_soundSource.clip == null || _soundSource.clip.samples <= 1)
                {
                    throw new InvalidOperationException(LabText.T("裁剪为空或此音频不支持读取采样；可设0–0试听完整音频。"));
                }
                if (values[0] > 1f)
                {
                    // Volume above 1 is rounded to quarter steps and baked into a boosted clip
                    // played at volume 1; 1.6 becomes round(6.4) / 4 = 1.5. If boosting fails, the
                    // clip plays at volume 1.
                    float gain = (float)Math.Round(values[0] * 4f) / 4f;
                    AudioClip boosted = SoundVolumeFixPatch.PreviewGain(_soundSource.clip, gain);
                    _soundSource.clip = boosted != null ? boosted : _soundSource.clip;
                    _soundSource.volume = 1f;
                    if (boosted == null)
                    {
                        _soundStatus = LabText.T("该音频无法放大，已按音量1试听。");
                    }
                }
                else
                {
                    _soundSource.volume = values[0];
                }
                SoundEffectInstance effect = _sound.Effect;
                float categoryPitch = _sound.Category != null ? _sound.Category.pitchMultiplier : 1f;
                // Pitch combines the effect's random range, the category multiplier and the edited
                // pitch-and-speed factor clamped to 0.05–3; a result of 0 is replaced by 1.
                float pitch = UnityEngine.Random.Range(effect.pitch.x, effect.pitch.y) * categoryPitch * Mathf.Clamp(SoundEditX.Pitch(values[1]) * SoundEditX.Speed(values[4]), 0.05f, 3f);
                _soundSource.pitch = pitch == 0f ? 1f : pitch;
                _soundSource.outputAudioMixerGroup = effect.overrideMixerGroup != null ? effect.overrideMixerGroup : (_sound.Category != null ? _sound.Category.categoryMixerGroup : null);
                _soundSource.spatialBlend = 0f;
                // Ignoring listener pause keeps previews audible while the game is paused.
                _soundSource.ignoreListenerPause = true;
                // The source plays the trimmed clip from 0, so the waveform playhead adds this
                // start offset.
                _playedTrimStart = values[2];
                _soundSource.Play();
                PrepareLabWave(chosen);
                if (string.IsNullOrEmpty(_soundStatus))
                {
                    _soundStatus = LabText.T("正在试听：") + _sound.Key;
                }
            }
            catch (Exception ex)
            {
                StopLabAudio();
                _soundStatus = ex.Message;
                SoundEditX.Warn("Lab audio playback: " + ex.Message);
            }
        }

        /// <summary>
        /// Always stops and destroys the preview source. When the lab is closed it also stops the
        /// waveform reader and drops the whole sound list, so the next opening loads it again.
        /// </summary>
        void StopLabAudio()
        {
            if (_soundSource != null)
            {
                _soundSource.Stop();
            }
            _soundSource = null;
            if (_soundPreview != null)
            {
                UnityEngine.Object.Destroy(_soundPreview);
            }
            _soundPreview = null;
            if (!_open)
            {
                if (_waveRoutine != null)
                {
                    StopCoroutine(_waveRoutine);
                }
                _waveRoutine = null;
                _soundWave = null;
                _waveClip = null;
                _sound = null;
                _sounds.Clear();
                _soundRows.Clear();
                _soundsLoaded = false;
                _soundRowsSearch = null;
            }
        }

        /// <summary>
        /// Returns early when the clip's waveform is already finished. Otherwise it stops any
        /// reader in progress, clears the waveform and starts a new reader for a non-null clip.
        /// </summary>
        void PrepareLabWave(AudioClip clip)
        {
            if (_waveClip == clip && _soundWave != null)
            {
                return;
            }
            if (_waveRoutine != null)
            {
                StopCoroutine(_waveRoutine);
            }
            _waveClip = clip;
            _soundWave = null;
            _waveStatus = "";
            if (clip != null)
            {
                _waveRoutine = StartCoroutine(ReadLabWave(clip));
            }
        }

        /// <summary>
        /// Builds a 240-bar peak overview over several frames. It loads audio data if needed, waits
        /// up to 2 seconds of real time while loading, and gives up for streaming clips, channel
        /// counts outside 1–16 or empty clips. A newer clip choice, a closed lab or a destroyed
        /// clip drops the result.
        /// </summary>
        private System.Collections.IEnumerator ReadLabWave(AudioClip clip)
        {
            bool loading = false;
            try
            {
                if (clip != null)
                {
                    if (clip.loadState != AudioDataLoadState.Loaded)
                    {
                        clip.LoadAudioData();
                    }
                    loading = true;
                }
            }
            catch (Exception ex)
            {
                _waveStatus = LabText.T("此音频不能显示波形，仍可试听。 ") + ex.Message;
            }
            if (!loading)
            {
                yield break;
            }
            float deadline = Time.realtimeSinceStartup + 2f;
            while (clip != null && clip.loadState == AudioDataLoadState.Loading && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            if (clip == null || clip != _waveClip)
            {
                yield break;
            }
            if (clip.loadState != AudioDataLoadState.Loaded || clip.loadType == AudioClipLoadType.Streaming || clip.channels <= 0 || clip.channels > 16 || clip.samples < 1)
            {
                _waveStatus = LabText.T("此音频不能显示波形，仍可试听。 ");
                yield break;
            }
            float[] peaks = new float[240];
            // Each bar reads a window of at most 128 frames of every channel.
            int frames = Math.Min(128, clip.samples);
            float[] samples = new float[frames * clip.channels];
            for (int i = 0; i < peaks.Length; i++)
            {
                if (clip == null || clip != _waveClip || !_open)
                {
                    yield break;
                }
                bool read = false;
                try
                {
                    // Bars are spread evenly so the last window ends at the clip's end: offset = i
                    // * (samples - 128) / 239. A 44,128-sample clip gives steps of 184 and a last
                    // offset of 44,000.
                    read = clip.GetData(samples, (int)((long)i * Math.Max(0, clip.samples - frames) / (peaks.Length - 1)));
                }
                catch (Exception)
                {
                }
                if (!read)
                {
                    _waveStatus = LabText.T("此音频不能显示波形，仍可试听。 ");
                    yield break;
                }
                float peak = 0f;
                // The bar is the largest absolute finite sample in the window, clamped to 1.
                foreach (float sample in samples)
                {
                    if (!float.IsNaN(sample) && !float.IsInfinity(sample))
                    {
                        peak = Mathf.Max(peak, Mathf.Abs(sample));
                    }
                }
                peaks[i] = Mathf.Clamp01(peak);
                // Yields after every 24 bars, spreading the 240 reads over ten frames.
                if (i % 24 == 23)
                {
                    yield return null;
                }
            }
            if (clip == _waveClip)
            {
                _soundWave = peaks;
                _waveRoutine = null;
            }
        }

        /// <summary>
        /// The text box holds the value. The slider starts from the parsed number, or min when it
        /// does not parse, and moving it rewrites the text to three decimals. Typed values outside
        /// the slider range are allowed here and checked later by SoundValues.
        /// </summary>
        float AudioNumber(float x, float y, float w, int index, string label, float min, float max)
        {
            float labelW = Mathf.Min(160f, w * 0.47f);
            LabText.Gui.Label(new Rect(x, y + 3f, labelW, 22f), LabText.T(label), LabStyle.Label);
            float value;
            if (!float.TryParse(_soundNumbers[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.IsNaN(value) || float.IsInfinity(value))
            {
                value = min;
            }
            float next = GUI.HorizontalSlider(new Rect(x + labelW + 4f, y + 7f, Mathf.Max(10f, w - labelW - 94f), 18f), Mathf.Clamp(value, min, max), min, max);
            if (Mathf.Abs(next - Mathf.Clamp(value, min, max)) > 0.00001f)
            {
                _soundNumbers[index] = next.ToString("0.###", CultureInfo.InvariantCulture);
            }
            _soundNumbers[index] = GUI.TextField(new Rect(x + w - 82f, y, 82f, BrowserRowHeight), _soundNumbers[index], LabStyle.Field);
            return y + 30f;
        }

        /// <summary>
        /// Audio page: a library tab with a searchable virtualized list (clicking selects and
        /// plays), then, for the selected sound, variant controls, the waveform and play/stop
        /// buttons. The processing tab adds parameter boxes, the resulting duration and copy/export
        /// buttons.
        /// </summary>
        float DrawAudioPanel(float x, float y, float w)
        {
            if (!_soundsLoaded)
            {
                RefreshLabSounds();
            }
            if (LabText.Gui.Button(new Rect(x, y, w / 2f - 2f, 28f), LabText.T("音频库"), !_audioEdit ? LabStyle.TabOn : LabStyle.Tab))
            {
                _audioEdit = false;
            }
            if (LabText.Gui.Button(new Rect(x + w / 2f, y, w / 2f, 28f), LabText.T("音频处理"), _audioEdit ? LabStyle.TabOn : LabStyle.Tab))
            {
                _audioEdit = true;
            }
            y += 34f;
            if (!_audioEdit)
            {
                _soundSearch = GUI.TextField(new Rect(x, y, w - 88f, BrowserRowHeight), _soundSearch, LabStyle.Field);
                if (LabText.Gui.Button(new Rect(x + w - 82f, y, 82f, BrowserRowHeight), LabText.T("刷新列表"), LabStyle.Btn))
                {
                    RefreshLabSounds();
                }
                y += 30f;
                // The filtered rows are rebuilt only when the search text changes;
                // RefreshLabSounds resets the cached search to force a rebuild.
                if (_soundRowsSearch != _soundSearch)
                {
                    _soundRowsSearch = _soundSearch;
                    _soundRows.Clear();
                    _soundScroll = Vector2.zero;
                    string[] tokens = LabSearchTokens(_soundSearch ?? "");
                    foreach (LabSound sound in _sounds)
                    {
                        if (LabSearchMatches(sound.Key, tokens))
                        {
                            _soundRows.Add(sound);
                        }
                    }
                }
                float listH = Mathf.Clamp(_win.height * 0.33f, 160f, 300f);
                LabText.Gui.Box(new Rect(x, y, w, listH), GUIContent.none, LabStyle.Box);
                _soundScroll = GUI.BeginScrollView(new Rect(x + 4f, y + 4f, w - 8f, listH - 8f), _soundScroll, new Rect(0f, 0f, w - 30f, _soundRows.Count * 27f));
                int first = Mathf.Max(0, (int)(_soundScroll.y / 27f) - 1);
                int last = Mathf.Min(_soundRows.Count, first + (int)(listH / 27f) + 3);
                for (int i = first; i < last; i++)
                {
                    LabSound sound = _soundRows[i];
                    if (LabText.Gui.Button(new Rect(0f, i * 27f, w - 32f, 25f), sound.Key, ReferenceEquals(_sound, sound) ? LabStyle.BtnOn : LabStyle.Btn))
                    {
                        SelectLabSound(sound);
                        PlayLabAudio();
                    }
                }
                GUI.EndScrollView();
                y += listH + 6f;
                y = LabPreviewText(x, y, w, _soundRows.Count + " / " + _sounds.Count + LabText.T(" 个音频 · 点击名称试听，处理页可调参数。"));
            }
            if (_sound == null)
            {
                return LabPreviewText(x, y, w, string.IsNullOrEmpty(_soundStatus) ? LabText.T("请先在音频库选择音效。") : _soundStatus);
            }
            y = LabPreviewText(x, y, w, _sound.Key);
            AudioClip[] clips = LabSoundClips();
            string variant = _soundVariant < 0 ? LabText.T("随机变体") : (_soundVariant + 1) + " / " + clips.Length;
            if (LabText.Gui.Button(new Rect(x, y, 90f, 25f), LabText.T("上一变体"), LabStyle.Btn))
            {
                StopLabAudio();
                // Previous from random or from the first clip goes to the last clip. Next from the
                // last goes back to random. With three clips, next runs -1, 0, 1, 2, -1.
                _soundVariant = _soundVariant <= 0 ? clips.Length - 1 : _soundVariant - 1;
                PrepareLabWave(_soundVariant >= 0 ? clips[_soundVariant] : null);
            }
            LabText.Gui.Label(new Rect(x + 96f, y + 3f, w - 278f, 22f), variant, LabStyle.Label);
            if (LabText.Gui.Button(new Rect(x + w - 178f, y, 86f, 25f), LabText.T("下一变体"), LabStyle.Btn))
            {
                StopLabAudio();
                _soundVariant = _soundVariant + 1 >= clips.Length ? -1 : _soundVariant + 1;
                PrepareLabWave(_soundVariant >= 0 ? clips[_soundVariant] : clips.Length != 0 ? clips[0] : null);
            }
            if (LabText.Gui.Button(new Rect(x + w - 86f, y, 86f, 25f), LabText.T("随机变体"), LabStyle.Btn))
            {
                StopLabAudio();
                _soundVariant = -1;
            }
            y += 31f;
            SoundEditInfo info = null;
            try
            {
                info = SoundEditMetadata.Get(_sound.Key);
            }
            catch (Exception ex)
            {
                SoundEditX.Warn(ex.Message);
            }
            y = LabPreviewText(x, y, w, LabText.T("源时长：") + (info != null ? info.Duration : "—"));
            y = DrawSoundWave(x, y, w);
            if (LabText.Gui.Button(new Rect(x, y, w / 2f - 2f, 28f), LabText.T("试听 / 重播"), LabStyle.BtnOn))
            {
                _soundStatus = "";
                PlayLabAudio();
            }
            if (LabText.Gui.Button(new Rect(x + w / 2f, y, w / 2f, 28f), LabText.T("停止试听"), LabStyle.Btn))
            {
                StopLabAudio();
                _soundStatus = LabText.T("已停止试听。");
            }
            y += 34f;
            if (_audioEdit)
            {
                y = AudioNumber(x, y, w, 0, "音量 / 增益", 0f, 3f);
                y = AudioNumber(x, y, w, 1, "音高（0按1处理）", 0f, 3f);
                // The trim sliders span the loaded clip's length, or 60 seconds before a clip is
                // known.
                float length = _waveClip != null ? _waveClip.length : 60f;
                y = AudioNumber(x, y, w, 2, "裁剪开始（秒）", 0f, length);
                y = AudioNumber(x, y, w, 3, "裁剪结束（0=末尾）", 0f, length);
                y = AudioNumber(x, y, w, 4, "播放倍速（联动音高）", 0.1f, 3f);
                _soundGlobal = LabText.Gui.Toggle(new Rect(x, y, w, BrowserRowHeight), _soundGlobal, LabText.T("全局播放（忽略距离）"));
                y += 28f;
                try
                {
                    float[] values = SoundValues();
                    if (info != null)
                    {
                        // Duration text appears only when all values pass validation; otherwise
                        // the validation message is shown instead.
                        y = LabPreviewText(x, y, w, LabText.T("播放时长：") + info.Playback(values[2], values[3], values[4], values[1]));
                    }
                }
                catch (Exception ex)
                {
                    y = LabPreviewText(x, y, w, ex.Message);
                }
                if (LabText.Gui.Button(new Rect(x, y, w / 2f - 2f, 28f), LabText.T("复制节点参数"), LabStyle.Btn))
                {
                    CopyLabSound();
                }
                if (LabText.Gui.Button(new Rect(x + w / 2f, y, w / 2f, 28f), LabText.T("生成 Play sound 节点"), LabStyle.Btn))
                {
                    ExportLabSound();
                }
                y += 34f;
            }
            y = LabPreviewText(x, y, w, LabText.T("试听为2D；改参数后点击重播。节点可选择物体位置或全局播放，随机变体由游戏选择。"));
            if (!string.IsNullOrEmpty(_soundStatus))
            {
                y = LabPreviewText(x, y, w, _soundStatus);
            }
            return y;
        }

        /// <summary>
        /// Waveform box. On Repaint each bar is coloured by whether its time falls inside the trim
        /// range, and a playhead is drawn at trim start plus source time while playing. Without a
        /// waveform the reading status is shown.
        /// </summary>
        float DrawSoundWave(float x, float y, float w)
        {
            LabText.Gui.Box(new Rect(x, y, w, 88f), GUIContent.none, LabStyle.Box);
            if (_soundWave != null && Event.current.type == EventType.Repaint)
            {
                Color oldColour = GUI.color;
                try
                {
                    float trimStart = 0f;
                    float trimEnd = 0f;
                    float.TryParse(_soundNumbers[2], NumberStyles.Float, CultureInfo.InvariantCulture, out trimStart);
                    float.TryParse(_soundNumbers[3], NumberStyles.Float, CultureInfo.InvariantCulture, out trimEnd);
                    float length = _waveClip != null ? _waveClip.length : 1f;
                    for (int i = 0; i < _soundWave.Length; i++)
                    {
                        // Bar time is its share of the clip: bar 120 of 240 on a 2-second clip is
                        // 1.0 second.
                        float time = i * length / _soundWave.Length;
                        GUI.color = time >= trimStart && (trimEnd <= 0f || time <= trimEnd) ? new Color(0.3f, 0.85f, 0.86f) : new Color(0.25f, 0.32f, 0.36f);
                        float barH = Mathf.Max(1f, _soundWave[i] * 72f);
                        GUI.DrawTexture(new Rect(x + 5f + i * (w - 10f) / _soundWave.Length, y + 44f - barH / 2f, Mathf.Max(1f, (w - 10f) / _soundWave.Length - 1f), barH), Texture2D.whiteTexture);
                    }
                    if (_soundSource != null && _soundSource.isPlaying && length > 0f)
                    {
                        GUI.color = Color.white;
                        float progress = Mathf.Clamp01((_playedTrimStart + _soundSource.time) / length);
                        GUI.DrawTexture(new Rect(x + 5f + progress * (w - 10f), y + 4f, 2f, 80f), Texture2D.whiteTexture);
                    }
                }
                finally
                {
                    GUI.color = oldColour;
                }
            }
            else if (_soundWave == null)
            {
                LabText.Gui.Label(new Rect(x + 10f, y + 28f, w - 20f, 40f), string.IsNullOrEmpty(_waveStatus) ? LabText.T("正在读取波形概览……") : _waveStatus, LabStyle.Small);
            }
            if (_waveClip != null)
            {
                LabText.Gui.Label(new Rect(x, y + 91f, w, 22f), _waveClip.name + "  ·  " + _waveClip.frequency + " Hz  ·  " + _waveClip.channels + " ch", LabStyle.Small);
            }
            return y + 118f;
        }

        /// <summary>
        /// Nine node fields in the order ExportLabSound checks: ref, the five values to three
        /// decimals, source duration, playback duration and playback space. Throws when no sound is
        /// selected or a value is invalid.
        /// </summary>
        string[] LabSoundFields()
        {
            if (_sound == null)
            {
                throw new InvalidOperationException(LabText.T("请先在音频库选择音效。"));
            }
            float[] values = SoundValues();
            string[] fields = new string[9];
            fields[0] = _sound.Key;
            for (int i = 0; i < values.Length; i++)
            {
                fields[i + 1] = values[i].ToString("0.###", CultureInfo.InvariantCulture);
            }
            SoundEditInfo info = SoundEditMetadata.Get(_sound.Key);
            fields[6] = info != null ? info.Duration : "Duration unavailable";
            fields[7] = info != null ? info.Playback(values[2], values[3], values[4], values[1]) : "Duration unavailable";
            fields[8] = _soundGlobal ? "Global (ignore distance)" : "Spatial (object position)";
            return fields;
        }

        void CopyLabSound()
        {
            try
            {
                string[] fields = LabSoundFields();
                GUIUtility.systemCopyBuffer = "SoundRef=" + fields[0] + "\nVolume=" + fields[1] + "\nPitch=" + fields[2] + "\nTrim start (s)=" + fields[3] + "\nTrim end (s, 0 = full)=" + fields[4] + "\nPlayback speed=" + fields[5] + "\nPlayback space=" + fields[8];
                _soundStatus = LabText.T("节点参数已复制。");
            }
            catch (Exception ex)
            {
                _soundStatus = ex.Message;
            }
        }

        /// <summary>
        /// Needs an open editor canvas that passes the editor-save check. It finds the V2
        /// play-sound blueprint and checks that its nine field names match the order LabSoundFields
        /// fills; a mismatch stops before any node exists. The new node's fields are set by index
        /// and the node is moved to 70% across and halfway down the screen on its parent canvas. If
        /// anything throws after spawning, the node is destroyed.
        /// </summary>
        void ExportLabSound()
        {
            IDK.Node node = null;
            try
            {
                if (!EditorAudio.Active)
                {
                    throw new InvalidOperationException(LabText.T("请先打开 AC 技能画布。"));
                }
                GraphIntegrity.RequireEditorSave(IDK.StreamedSceneManager.currentscene);
                AcGraphViewport.CaptureZoom(EditorAudio.Manager);
                string[] fields = LabSoundFields();
                SoundEditReg.TryRegister();
                IDK.NodeBlueprint blueprint;
                if (!IDK.Main.nodeDatabase.TryGetValue("AACEX_PLAYSOUND_V2", out blueprint) || blueprint == null || blueprint.fields == null || blueprint.fields.Count != 9)
                {
                    throw new InvalidOperationException(LabText.T("增强 Play sound 节点尚未就绪。"));
                }
                string[] names = { "SoundRef", "Volume", "Pitch", "Trim start (s)", "Trim end (s, 0 = full)", "Playback speed (x, changes pitch)", "Source duration (read only)", "Playback duration (read only)", "Playback space" };
                for (int i = 0; i < names.Length; i++)
                {
                    if (blueprint.fields[i].name != names[i])
                    {
                        throw new InvalidOperationException("Play sound schema mismatch");
                    }
                }
                node = blueprint.Spawn();
                for (int i = 0; i < fields.Length; i++)
                {
                    NodeFieldDefaults.Set(node, i, fields[i]);
                }
                RectTransform parent = node.transform.parent as RectTransform;
                Canvas canvas = parent != null ? parent.GetComponentInParent<Canvas>() : null;
                // A screen-space overlay canvas converts points without a camera; other canvases
                // use their world camera.
                Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                Vector3 world;
                if (parent != null && RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, new Vector2(Screen.width * 0.7f, Screen.height * 0.5f), camera, out world))
                {
                    node.transform.position = world;
                }
                _soundStatus = LabText.T("已生成 Play sound 节点；请连接 GameObject 输入和执行箭头，再保存技能。");
            }
            catch (Exception ex)
            {
                if (node != null)
                {
                    UnityEngine.Object.Destroy(node.gameObject);
                }
                _soundStatus = ex.Message;
                SoundEditX.Warn("Lab audio node export: " + ex.Message);
            }
        }

        /// <summary>
        /// Time scale captured in OnOpen; SetSpeed multiplies by it.
        /// </summary>
        private float _entryTimeScale = 1f;

        /// <summary>
        /// Starting window rectangle; OnGUI resizes and clamps it on every draw.
        /// </summary>
        private Rect _win = new Rect(32f, 32f, 600f, 760f);

        /// <summary>
        /// One stored panel scroll for each of the seven pages.
        /// </summary>
        private readonly Vector2[] _pageScrolls = new Vector2[7];

        private bool _wideWindow = true;

        private bool _beamShapeOpen = true, _beamColorOpen = true;
        private float _browserViewHeight = 250f;

        /// <summary>
        /// -1 never matches a real tab, so the first BuildRows always groups.
        /// </summary>
        private int _catalogTab = -1;
        private int _catalogCount = -1;
        private bool _rowsDirty = true;
        private readonly List<LabGroup> _groups = new List<LabGroup>();
        private readonly List<LabRow> _rows = new List<LabRow>();
        private string _rowsSearch = "";
        /// <summary>
        /// Start empty rather than null, so drawing before the first scan loops zero times.
        /// </summary>
        private ParticleSystem[] _inspectorParticles = new ParticleSystem[0];
        private Renderer[] _inspectorRenderers = new Renderer[0];

        private string _search = "";

        /// <summary>
        /// Height of the panel content as measured in the last draw, used for the scroll view and
        /// drag clamping.
        /// </summary>
        private float _contentHeight = 1200f;

        private readonly List<BeamDriver> _visibleBeams = new List<BeamDriver>();

        private string _beamFilter = "";

        private string _labMessage = "";
        /// <summary>
        /// Fraction of background brightness kept when dimming: 0.1 keeps 10%.
        /// </summary>
        private float _dimBrightness = 0.1f;
        /// <summary>
        /// Dim-layer revision of this lab's active preview, or -1 when none is held.
        /// </summary>
        private int _dimPreviewRevision = -1;
        /// <summary>
        /// Half-typed beam number texts keyed 'instanceId:parameter'; cleared on open.
        /// </summary>
        private readonly Dictionary<string, string> _beamNumbers = new Dictionary<string, string>();

        private float _speed = 1f;

        private float _resumeSpeed = 1f;

        /// <summary>
        /// Every lab-created preview object; Clear releases or destroys each one.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();

        private Vector3 _labPos;

        private GameObject _room;

        private GameObject _dummy;

        private GameObject _inspected;

        private int _inspectIndex = -1;

        private float _dummyScale = 1f;

        private string _dummyUnitName = "Peasant";

        private readonly HashSet<string> _expanded = new HashSet<string>();

        private bool _onlyRoots;

        private Camera _cam;

        private readonly LabPostFx _fx = new LabPostFx();

        /// <summary>
        /// Static, so one material is shared by every room and every lab instance.
        /// </summary>
        private static Material _roomMat;
        private Dictionary<string, GameObject>[] _labCatalogs;
        private Dictionary<string, GameObject> _allCatalog;

        /// <summary>
        /// Scene handle recorded on open; -1 while closed.
        /// </summary>
        private int _sessionScene = -1;
        /// <summary>
        /// Shared catalog generation last merged here, and the generation of the merge in progress.
        /// </summary>
        private int _labGeneration = -1;
        private int _mergingGeneration = -1;
        private bool _catalogRefreshRequested;
        private System.Collections.IEnumerator _catalogMerge;

        private bool _showFavorites;
        private bool _favoritesLoaded;
        private bool _favoritesWritable;
        private bool _favoriteFocusRequested;
        private EffectLabFavoritesSnapshot _favorites;
        /// <summary>
        /// Favourites keyed by identity with ordinal comparison.
        /// </summary>
        private readonly Dictionary<string, EffectLabFavorite> _favoriteIndex = new Dictionary<string, EffectLabFavorite>(StringComparer.Ordinal);
        private string _selectedFavorite;
        private readonly List<EffectLabFavorite> _favoriteRows = new List<EffectLabFavorite>();
        private bool _favoriteRowsDirty = true;
        private string _favoriteRowsSearch;
        private bool _favoriteRowsEnglish;
        private string _favoriteNoteDraft = "";
        private GUIStyle _favoriteNoteStyle;
        private string _favoriteSearch = "";
        private string _favoriteStatus = "";
        private float _browserListContentHeight;

        /// <summary>
        /// Set while the lab window is open and cleared when input is released.
        /// </summary>
        internal static EffectLab InputOwner;

        private GameObject _inputCanvas;
        private RectTransform _inputRect;
        private Rect _browserDragRect;
        private Vector2 _dragStart, _dragScroll;
        private bool _dragCandidate, _dragging, _dragList;
        private bool _releaseLabControl;
        private int _dragButton;
        private int _dragControl;
        private readonly List<Unit> _labTargets = new List<Unit>();
        private LabPreviewMode _labPreviewMode = LabPreviewMode.Automatic;
        /// <summary>
        /// Request the palette preview came from; ReplayPalette uses it to recreate the preview the
        /// same way.
        /// </summary>
        private LabPreviewRequest _paletteRequest;
        private Unit _labTarget;
        private bool _labTargetChosen;
        private bool _labTargetsOpen, _labHasEditor;
        private float _labNextTargetRefresh;
        private Vector2 _labTargetScroll;
        private readonly List<LabPreviewRequest> _labReplayRequests = new List<LabPreviewRequest>();
        private string _labPreviewStatus = "";

        private GameObject _palettePrefab;
        private GameObject _paletteTarget;
        private bool _paletteReplace = true;
        private string _paletteName = "尚未选择特效";
        private float _paletteHue = 0.55f;
        private float _paletteSaturation = 0.4f;
        private float _paletteValue = 1f;
        private float _paletteOpacity = 1f;
        private float _paletteBrightness = 1f;
        /// <summary>
        /// -1 never equals a valid hue, so the first PaletteTextures call fills the square.
        /// </summary>
        private float _paletteSquareHue = -1f;
        private string _paletteTransitionText = "0";
        /// <summary>
        /// Only the two strings compared by the clock button are used.
        /// </summary>
        private string _paletteTimeMode = "Unscaled time";
        private readonly List<PaletteTargetRow> _paletteRows = new List<PaletteTargetRow>();
        /// <summary>
        /// '.' is the root path used throughout the palette.
        /// </summary>
        private string _palettePath = ".";
        private string _paletteResource = "";
        private string _paletteSliceStyle;
        private bool _palettePicking;
        private int _palettePickControl;
        private bool _paletteReplay = true, _paletteChildren = true, _paletteDirty = true;
        private int _paletteSlot = -1;
        private float _paletteNextReplay, _paletteTransition;
        private GameObject _paletteEditTarget;
        private Vector2 _paletteTargetScroll;
        private GameObject _paletteSlotsTarget;
        private int _paletteSlots;
        private Texture2D _paletteSquare, _paletteHueTexture;

        private string _soundRowsSearch;
        private bool _soundsLoaded, _audioEdit, _soundGlobal;
        private Vector2 _soundScroll;
        private readonly List<LabSound> _sounds = new List<LabSound>();
        private readonly List<LabSound> _soundRows = new List<LabSound>();
        private LabSound _sound;
        private GameObject _soundPreview;
        private AudioSource _soundSource;
        private AudioClip _waveClip;
        /// <summary>
        /// Edit texts for volume, pitch, trim start, trim end and speed, in the order SoundValues
        /// reads them.
        /// </summary>
        private readonly string[] _soundNumbers = { "1", "1", "0", "0", "1" };
        private string _soundSearch = "";
        private string _soundStatus = "";
        private float[] _soundWave;
        private Coroutine _waveRoutine;
        private int _soundVariant = -1;
        private string _waveStatus = "";
        private float _playedTrimStart;
        /// <summary>
        /// One sound entry: its 'Category&amp;ref' key, the effect and its category.
        /// </summary>
        sealed class LabSound
        {
            internal string Key;
            internal SoundEffectInstance Effect;
            internal SoundBankCategory Category;
        }
        /// <summary>
        /// Page labels in the order DrawWindow branches on _page.
        /// </summary>
        private static readonly string[] Pages = { "光波", "特效库", "组件", "画面", "性能", "调色", "音频" };
    }
}
