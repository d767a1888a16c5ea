/*
 * Draws three debug overlays made of cylinder nodes in the rbfx scene: one for tracked-pose
 * landmark pairs, one for model bone pairs, and a striped height ruler beside the loaded
 * character. All three follow one lifecycle. A Build method destroys the previous nodes, creates
 * new cylinder nodes and stores (node, animated model) handle pairs in an array field. A
 * SetVisible method flips every stored node, and an Update method places each cylinder at a
 * segment midpoint, rotates its Y axis onto the segment and stretches it to the segment length.
 * Skeleton cylinders map landmark coordinates into model space with a scale and offset taken from
 * captured T-pose bone positions.
 */
using Microsoft.Maui.Essentials;
using Microsoft.Maui.Graphics;
using System.Collections.Concurrent;
using System.IO;
using NorroRia.Pose;
using RbfxMauiHost.Native;
namespace NorroRia.Pages
{
    public partial class RbfxTestPage : ContentPage
    {
        /// <summary>
        /// Frames the main camera on the T-pose spine midpoint, using sizes derived from the
        /// hip-to-shoulder height; it returns silently whenever a precondition or camera lookup
        /// fails.
        /// </summary>
        private void FocusCameraOnSkeletonOverlay(string reasonTag)
        {
            // The framing is built from the captured T-pose hip and shoulder midpoints, so nothing
            // can be done before the T-pose is captured.
            if (_tPoseWorldPositions.Count == 0) return;
            if (!initialized_ || fatalError_) return;
            var ensureRc = EnsureMainCameraReady();
            if (ensureRc != RbfxApiResult.Ok) return;
            if (RbfxBridge.CameraGetMainNode(out ulong camNode) != RbfxApiResult.Ok ||
                !RbfxSceneUtilities.IsHandleValid(camNode))
                return;

            // Example: hip mid Y 0.9 and shoulder mid Y 1.4 give spineHeight 0.5 and span 0.9, so
            // distance is max(1.4, 1.89) = 1.89, lift is max(0.8, 0.405) = 0.8, near is 0.018 and
            // far is 100.
            var spineCenter = new RbfxVector3(
                (_tPoseHipMidWorld.X + _tPoseShoulderMidWorld.X) * 0.5f,
                (_tPoseHipMidWorld.Y + _tPoseShoulderMidWorld.Y) * 0.5f,
                (_tPoseHipMidWorld.Z + _tPoseShoulderMidWorld.Z) * 0.5f);
            float spineHeight = Math.Abs(_tPoseShoulderMidWorld.Y - _tPoseHipMidWorld.Y);
            float skeletonSpan = Math.Max(0.5f, spineHeight * 1.8f);
            float distance = Math.Max(1.4f, skeletonSpan * 2.1f);
            float verticalLift = Math.Max(0.8f, skeletonSpan * 0.45f);
            float near = Math.Max(0.01f, skeletonSpan * 0.02f);
            float far = Math.Max(100.0f, skeletonSpan * 60.0f);

            // The camera sits above the spine centre and on its -Z side, then looks back toward +Z
            // at the centre with world +Y as up.
            var camPos = new RbfxVector3(spineCenter.X, spineCenter.Y + verticalLift, spineCenter.Z - distance);
            RbfxBridge.NodeSetPosition(camNode, camPos);
            RbfxBridge.NodeLookAt(camNode, spineCenter, new RbfxVector3(0.0f, 1.0f, 0.0f));
            RbfxBridge.CameraSetPerspective(camNode, 42.0f, near, far);
            // Clears any follow target, leaving the camera at the position set above.
            RbfxBridge.CameraClearFollowTarget(camNode);
            // Moves the follow light to match the new camera position and target.
            SyncCameraFollowLight(camPos, spineCenter, reasonTag);
            // Requests a frame so the new camera pose is rendered.
            ScheduleNextFrame();
        }
        // --- Skeleton overlay methods ---

        static string GetCylinderMdlPath()
        {
            // Builds the path inside the Mac Catalyst app bundle's Resources folder, where the
            // cylinder model used by every overlay lives.
            var bundle = Foundation.NSBundle.MainBundle.BundlePath;
            return Path.Combine(bundle, "Contents", "Resources", "CoreData", "Models", "Cylinder.mdl");
        }

        /// <summary>
        /// Lazily creates a red material and caches its handle. If creation fails, 0 is returned
        /// and the field stays 0, so the next call tries again.
        /// </summary>
        ulong GetOrCreateRedCylinderMat()
        {
            if (_redCylinderMatHandle != 0) return _redCylinderMatHandle;
            if (RbfxBridge.MaterialCreateFromPath(
                    "CoreData/Materials/DefaultGrey.xml", out ulong mat) == RbfxApiResult.Ok)
            {
                RbfxBridge.MaterialSetColorRgba(mat, 1.0f, 0.0f, 0.0f, 1.0f);
                _redCylinderMatHandle = mat;
            }
            return _redCylinderMatHandle;
        }

        /// <summary>
        /// Same lazy cache as the red material but white; the height ruler alternates the two.
        /// </summary>
        ulong GetOrCreateWhiteCylinderMat()
        {
            if (_whiteCylinderMatHandle != 0) return _whiteCylinderMatHandle;
            if (RbfxBridge.MaterialCreateFromPath(
                    "CoreData/Materials/DefaultGrey.xml", out ulong mat) == RbfxApiResult.Ok)
            {
                RbfxBridge.MaterialSetColorRgba(mat, 1.0f, 1.0f, 1.0f, 1.0f);
                _whiteCylinderMatHandle = mat;
            }
            return _whiteCylinderMatHandle;
        }

        /// <summary>
        /// Rebuilds the landmark skeleton overlay from scratch, one hidden cylinder node per
        /// PoseOverlaySegments entry, and stores the pairs in _skelSegNodes.
        /// </summary>
        void BuildSkeletonOverlay()
        {
            // Previously built segment nodes are destroyed first so repeated builds don't pile up
            // nodes in the scene.
            foreach (var (segNode, _) in _skelSegNodes)
                if (RbfxSceneUtilities.IsHandleValid(segNode))
                    RbfxBridge.DestroyNode(segNode);
            _skelSegNodes = Array.Empty<(ulong, ulong)>();

            string modelPath = GetCylinderMdlPath();
            // The existence check is only logged; a missing file doesn't stop nodes being built.
            bool exists = File.Exists(modelPath);
            LogManaged($"[SkelOverlay] cylinder={modelPath} exists={exists}");

            var segs = new List<(ulong, ulong)>();
            for (int i = 0; i < PoseOverlaySegments.Length; i++)
            {
                var rc = RbfxBridge.CreateNode($"SkelSeg{i}", out ulong nh);
                if (rc != RbfxApiResult.Ok) continue;
                var rc2 = RbfxBridge.NodeAttachAnimatedModel(nh, out ulong ah);
                // When the animated model can't be attached, the bare node is destroyed so no
                // empty node remains in the scene.
                if (rc2 != RbfxApiResult.Ok) { RbfxBridge.DestroyNode(nh); continue; }

                var rc3 = RbfxBridge.AnimatedModelSetModelPath(ah, modelPath);
                // A failed model path is only logged, and the node is still kept in the list.
                if (rc3 != RbfxApiResult.Ok)
                {
                    LogManaged($"[SkelOverlay] seg{i} SetModelPath failed rc={rc3}");
                }

                // Thumb segments: red material
                if (PoseOverlaySegments[i].EndLandmark.Contains("Thumb"))
                {
                    // If no red material could be created, the segment keeps its default material.
                    ulong mat = GetOrCreateRedCylinderMat();
                    if (mat != 0) RbfxBridge.AnimatedModelSetMaterialHandle(ah, 0, mat);
                }

                // Nodes are enabled but start hidden; visibility is controlled later by
                // SetSkeletonOverlayVisible and per-frame updates.
                RbfxBridge.NodeSetEnabled(nh, 1);
                RbfxBridge.NodeSetVisible(nh, false);
                segs.Add((nh, ah));
            }
            _skelSegNodes = segs.ToArray();
            LogManaged($"[SkelOverlay] Built {_skelSegNodes.Length} segment nodes");

            // Position nodes at initial frame
            var initFrame = _currentPoseFrame ?? _poseSequence?.Frames?.FirstOrDefault();
            if (initFrame is not null)
            {
                // UpdateSkeletonOverlayFrame marks each placed segment visible, so the overlay is
                // hidden again afterwards to leave the nodes positioned but not shown.
                SetSkeletonOverlayVisible(true);
                UpdateSkeletonOverlayFrame(initFrame);
                SetSkeletonOverlayVisible(false);
                LogManaged($"[SkelOverlay] Initial frame positioned (frameId={initFrame.Index})");
            }
        }

        void SetSkeletonOverlayVisible(bool visible)
        {
            foreach (var (segNode, _) in _skelSegNodes)
                if (RbfxSceneUtilities.IsHandleValid(segNode))
                    RbfxBridge.NodeSetVisible(segNode, visible);
        }

        (float scale, RbfxVector3 offset) ComputeSkeletonScaleOffset(
            Dictionary<string, PoseLandmarkEntry>? lmMap = null)
        {
            // Identity scale and zero offset are returned when the T-pose lacks Upper_arm_L or
            // Thigh_L.
            float scale = 1.0f;
            RbfxVector3 offset = new RbfxVector3(0, 0, 0);

            if (_tPoseWorldPositions.TryGetValue("Upper_arm_L", out var upperArm) &&
                _tPoseWorldPositions.TryGetValue("Thigh_L", out var thigh))
            {
                float mpShoulderY, mpHipY, mpHipX;
                // Landmark values from the given frame are used when it has both hips and the left
                // shoulder; otherwise fixed fallback values stand in.
                if (lmMap is not null &&
                    lmMap.TryGetValue("LeftShoulder", out var ls) &&
                    lmMap.TryGetValue("LeftHip", out var lh) &&
                    lmMap.TryGetValue("RightHip", out var rh))
                {
                    var lsW = LandmarkToWorld(ls);
                    var lhW = LandmarkToWorld(lh);
                    var rhW = LandmarkToWorld(rh);
                    mpShoulderY = lsW.Y;
                    mpHipY = (lhW.Y + rhW.Y) * 0.5f;
                    // Only the left hip's X is used, matching the left thigh bone it is paired
                    // with below.
                    mpHipX = lhW.X;
                }
                else
                {
                    mpShoulderY = 0.175f;
                    mpHipY = -0.087f;
                    mpHipX = -0.035f;
                }
                // Scale is the model's upper-arm-to-thigh height divided by the landmark
                // shoulder-to-hip height. Example: 1.4 - 0.9 = 0.5 over 0.2 - (-0.05) = 0.25 gives
                // scale 2.
                float modelUpperArmSpan = upperArm.Y - thigh.Y;
                float mpUpperArmSpan = mpShoulderY - mpHipY;
                // Spans of 0.01 or less keep scale at 1, avoiding a huge or infinite ratio.
                if (Math.Abs(mpUpperArmSpan) > 0.01f)
                    scale = modelUpperArmSpan / mpUpperArmSpan;
                // The offset maps the left-hip landmark X and the mean hip Y onto Thigh_L.
                // Example: thigh (0.1, 0.9), hip landmark (-0.05, -0.05) and scale 2 give offset
                // (0.2, 1.0), and -0.05 × 2 + 1.0 = 0.9. Z takes thigh.Z directly.
                offset = new RbfxVector3(
                    thigh.X - mpHipX * scale,
                    thigh.Y - mpHipY * scale,
                    thigh.Z);
            }

            return (scale, offset);
        }

        /// <summary>
        /// Positions every skeleton cylinder for one pose frame, using the scale and offset from
        /// ComputeSkeletonScaleOffset, optionally re-anchored on the model's live hips.
        /// </summary>
        void UpdateSkeletonOverlayFrame(PoseFrameEntry frame)
        {
            // Doing nothing while the overlay is disabled also makes the initial positioning in
            // BuildSkeletonOverlay a no-op.
            if (!_skelOverlayEnabled) return;
            if (_skelSegNodes.Length == 0) return;
            // Landmarks are keyed by Type; duplicate types within one frame would make
            // ToDictionary throw.
            var lmMap = frame.Landmarks.ToDictionary(lm => lm.Type);
            var (scale, offset) = ComputeSkeletonScaleOffset(lmMap);

            // With alignment on, the offset is shifted so the overlay's hip midpoint lands on the
            // midpoint of the model's current Thigh_L and Thigh_R world positions; scale is left
            // unchanged.
            if (_skelAlignToModel &&
                _boneNodeHandles.TryGetValue("Thigh_L", out ulong tLadjH) &&
                _boneNodeHandles.TryGetValue("Thigh_R", out ulong tRadjH) &&
                lmMap.TryGetValue("LeftHip", out var lhAdj) &&
                lmMap.TryGetValue("RightHip", out var rhAdj))
            {
                RbfxBridge.NodeGetWorldPosition(tLadjH, out var thighLWpAdj);
                RbfxBridge.NodeGetWorldPosition(tRadjH, out var thighRWpAdj);
                var modelHipMidAdj = new RbfxVector3(
                    (thighLWpAdj.X + thighRWpAdj.X) * 0.5f,
                    (thighLWpAdj.Y + thighRWpAdj.Y) * 0.5f,
                    (thighLWpAdj.Z + thighRWpAdj.Z) * 0.5f);
                var lhAdjW = LandmarkToWorld(lhAdj);
                var rhAdjW = LandmarkToWorld(rhAdj);
                var overlayMidAdj = new RbfxVector3(
                    offset.X + (lhAdjW.X + rhAdjW.X) * 0.5f * scale,
                    offset.Y + (lhAdjW.Y + rhAdjW.Y) * 0.5f * scale,
                    offset.Z + (lhAdjW.Z + rhAdjW.Z) * 0.5f * scale);
                // Adding the difference moves every mapped point equally. Example: model hip mid Y
                // 0.95 and overlay hip mid Y 0.9 raise offset.Y by 0.05.
                offset = new RbfxVector3(
                    offset.X + (modelHipMidAdj.X - overlayMidAdj.X),
                    offset.Y + (modelHipMidAdj.Y - overlayMidAdj.Y),
                    offset.Z + (modelHipMidAdj.Z - overlayMidAdj.Z));
            }

            // Taking the smaller count keeps the index inside both arrays if some nodes failed to
            // build.
            int segCount = Math.Min(PoseOverlaySegments.Length, _skelSegNodes.Length);
            for (int i = 0; i < segCount; i++)
            {
                var (nodeH, _) = _skelSegNodes[i];
                if (!RbfxSceneUtilities.IsHandleValid(nodeH)) continue;
                var seg = PoseOverlaySegments[i];

                // A segment whose start or end landmark is missing from this frame is hidden
                // instead of drawn.
                if (!lmMap.TryGetValue(seg.StartLandmark, out var start) ||
                    !lmMap.TryGetValue(seg.EndLandmark, out var end))
                {
                    RbfxBridge.NodeSetVisible(nodeH, false);
                    continue;
                }
                RbfxBridge.NodeSetVisible(nodeH, true);

                var startW = LandmarkToWorld(start);
                var endW = LandmarkToWorld(end);
                // Each landmark maps to world space as offset + landmark × scale, per axis.
                var adjStart = new RbfxVector3(offset.X + startW.X * scale,
                                                offset.Y + startW.Y * scale,
                                                offset.Z + startW.Z * scale);
                var adjEnd = new RbfxVector3(offset.X + endW.X * scale,
                                              offset.Y + endW.Y * scale,
                                              offset.Z + endW.Z * scale);

                // Position = midpoint, scale Y = full length, diameter 6% of length (min 0.04)
                var mid = new RbfxVector3((adjStart.X + adjEnd.X) * 0.5f,
                                           (adjStart.Y + adjEnd.Y) * 0.5f,
                                           (adjStart.Z + adjEnd.Z) * 0.5f);
                var diff = PoseSubtract(adjEnd, adjStart);
                float length = PoseLength(diff);
                // Segments shorter than 0.0001 are skipped so a zero vector is never normalized.
                if (length < 0.0001f) { RbfxBridge.NodeSetVisible(nodeH, false); continue; }

                var dir = PoseNormalize(diff);
                // The rotation turns the cylinder's +Y axis onto the segment direction, so scaling
                // Y by the length spans start to end.
                var rot = RotationFromTo(new RbfxVector3(0, 1, 0), dir);
                // Example: length 0.5 gives 0.03, which is clamped to 0.04; length 1.0 gives 0.06.
                float diameter = Math.Max(0.04f, length * 0.06f);
                var cylScale = new RbfxVector3(diameter, length, diameter);

                RbfxBridge.NodeSetPosition(nodeH, mid);
                RbfxBridge.NodeSetRotation(nodeH, rot);
                RbfxBridge.NodeSetScale(nodeH, cylScale);
            }
        }

        /// <summary>
        /// Flips the bone overlay flag. Turning it on requires a loaded model and always rebuilds
        /// the cylinders from the current bone list.
        /// </summary>
        void ToggleBoneOverlayButton_Clicked(object? sender, EventArgs e)
        {
            _boneOverlayEnabled = !_boneOverlayEnabled;
            if (_boneOverlayEnabled)
            {
                if (!RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
                {
                    LogManaged("[BoneOverlay] No model loaded.");
                    // With no model, the flag is reverted and the method returns before any
                    // visibility, camera or label change.
                    _boneOverlayEnabled = false;
                    return;
                }
                BuildBoneOverlay();
            }
            if (!_boneOverlayEnabled) SetBoneOverlayVisible(false);
            // The character model is kept visible whichever way the overlay is switched.
            if (RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
                RbfxBridge.NodeSetVisible(demoNodeHandle_, true);
            // Reapplies the selected model's camera after the toggle.
            TryReapplySelectedMdlCamera("bone-overlay-toggle");
            if (sender is Button btn)
                btn.Text = _boneOverlayEnabled ? "ボーン表示 OFF" : "ボーン表示 ON";
            SetJawStatus(_boneOverlayEnabled ? "ボーン骨格表示: ON" : "ボーン骨格表示: OFF", true);
        }

        /// <summary>
        /// Turns model alignment on and, when the skeleton overlay is enabled and a frame is
        /// available, re-places the overlay once and refocuses the camera. Nothing here turns
        /// alignment back off.
        /// </summary>
        void ToggleSkelAlignButton_Clicked(object? sender, EventArgs e)
        {
            _skelAlignToModel = true;
            var frame = _currentPoseFrame ?? _poseSequence?.Frames?.FirstOrDefault();
            if (frame is not null && _skelOverlayEnabled)
            {
                UpdateSkeletonOverlayFrame(frame);
                // The camera frames the model when one is loaded, and otherwise frames the
                // skeleton from its T-pose data.
                if (RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
                    TryFocusMainCameraOnNode(demoNodeHandle_, "skel-align-oneshot", false);
                else
                    FocusCameraOnSkeletonOverlay("skel-align-oneshot");
            }
            ScheduleNextFrame();
            SetJawStatus("ML位置合わせ: 完了", true);
        }

        /// <summary>
        /// Rebuilds the bone overlay: one hidden cylinder per bone-pair entry, then positions them
        /// at once through UpdateBoneOverlay.
        /// </summary>
        void BuildBoneOverlay()
        {
            foreach (var (nodeH, _) in _boneSegNodes)
                if (RbfxSceneUtilities.IsHandleValid(nodeH))
                    RbfxBridge.DestroyNode(nodeH);
            _boneSegNodes = Array.Empty<(ulong, ulong)>();

            string modelPath = GetCylinderMdlPath();
            // Build overlay nodes for every bone segment, or the limb segments as fallback
            int count = _allBoneSegments.Count > 0 ? _allBoneSegments.Count : PoseLimbSegments.Length;
            var segs = new List<(ulong, ulong)>(count);
            for (int i = 0; i < count; i++)
            {
                var rc = RbfxBridge.CreateNode($"BoneSeg{i}", out ulong nh);
                if (rc != RbfxApiResult.Ok) continue;
                var rc2 = RbfxBridge.NodeAttachAnimatedModel(nh, out ulong ah);
                if (rc2 != RbfxApiResult.Ok) { RbfxBridge.DestroyNode(nh); continue; }
                var rc3 = RbfxBridge.AnimatedModelSetModelPath(ah, modelPath);
                if (rc3 != RbfxApiResult.Ok) LogManaged($"[BoneOverlay] seg{i} SetModelPath rc={rc3}");
                // Thumb colouring applies only to named bone pairs, and a pair is red when either
                // bone's name contains "Thumb".
                if (i < _allBoneSegments.Count)
                {
                    var (pn, en) = _allBoneSegments[i];
                    if (pn.Contains("Thumb") || en.Contains("Thumb"))
                    {
                        ulong mat = GetOrCreateRedCylinderMat();
                        if (mat != 0) RbfxBridge.AnimatedModelSetMaterialHandle(ah, 0, mat);
                    }
                }
                RbfxBridge.NodeSetEnabled(nh, 1);
                RbfxBridge.NodeSetVisible(nh, false);
                segs.Add((nh, ah));
            }
            _boneSegNodes = segs.ToArray();
            LogManaged($"[BoneOverlay] Built {_boneSegNodes.Length} segment nodes (allSegs={_allBoneSegments.Count})");
            // Placement follows the same all-pairs or limb-fallback choice used for the count
            // above.
            UpdateBoneOverlay();
        }

        void SetBoneOverlayVisible(bool visible)
        {
            foreach (var (nodeH, _) in _boneSegNodes)
                if (RbfxSceneUtilities.IsHandleValid(nodeH))
                    RbfxBridge.NodeSetVisible(nodeH, visible);
        }

        /// <summary>
        /// Flips the height ruler flag. Turning it on needs a loaded model and a successful build;
        /// on failure the flag is reverted and an error status is shown.
        /// </summary>
        void ToggleHeightRulerButton_Clicked(object? sender, EventArgs e)
        {
            _heightRulerEnabled = !_heightRulerEnabled;
            if (_heightRulerEnabled)
            {
                if (!RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
                {
                    _heightRulerEnabled = false;
                    SetJawStatus("身長定規: 失敗（モデル未読み込み。先にrbfxchar→mdl Test等でモデルを表示してください）", false);
                    return;
                }
                // The ruler is rebuilt on every switch-on, so it reflects the model's current
                // position and scale.
                if (!BuildHeightRuler())
                {
                    _heightRulerEnabled = false;
                    SetJawStatus("身長定規: 失敗（モデル形状の取得不可。詳細はデバッグログ参照）", false);
                    return;
                }
            }
            // Visibility and the button label change only after the checks above have passed.
            SetHeightRulerVisible(_heightRulerEnabled);
            if (sender is Button btn)
                btn.Text = _heightRulerEnabled ? "身長定規 OFF" : "身長定規 ON";
            SetJawStatus(_heightRulerEnabled ? "身長定規: ON" : "身長定規: OFF", true);
        }

        void SetHeightRulerVisible(bool visible)
        {
            foreach (var (nodeH, _) in _heightRulerNodes)
                if (RbfxSceneUtilities.IsHandleValid(nodeH))
                    RbfxBridge.NodeSetVisible(nodeH, visible);
        }

        /// <summary>
        /// Builds a stack of 10 cm cylinder bands beside the model, starting at the model's lowest
        /// vertex. It returns false when any model query fails or no band could be created.
        /// </summary>
        bool BuildHeightRuler()
        {
            foreach (var (nodeH, _) in _heightRulerNodes)
                if (RbfxSceneUtilities.IsHandleValid(nodeH))
                    RbfxBridge.DestroyNode(nodeH);
            _heightRulerNodes = Array.Empty<(ulong, ulong)>();

            if (!RbfxSceneUtilities.IsHandleValid(demoNodeHandle_)) return false;

            // Only the focus point is used, for X and Z placement; the radius is discarded.
            if (!TryComputeFocusTargetAndRadius(demoNodeHandle_, out var focus, out var _))
                return false;

            if (RbfxBridge.NodeGetWorldPosition(demoNodeHandle_, out var worldPos) != RbfxApiResult.Ok)
                return false;
            if (RbfxBridge.NodeGetWorldScale(demoNodeHandle_, out var worldScale) != RbfxApiResult.Ok)
                return false;
            if (!TryCollectModelVertices(null, out var verts) || verts.Count == 0)
                return false;

            // The largest absolute scale component (at least 0.001) converts model-space vertex
            // heights to world units.
            float maxScale = Math.Max(0.001f, Math.Max(Math.Abs(worldScale.X),
                                           Math.Max(Math.Abs(worldScale.Y), Math.Abs(worldScale.Z))));
            float modelMinY = verts[0].Y;
            for (int vi = 1; vi < verts.Count; vi++)
                if (verts[vi].Y < modelMinY) modelMinY = verts[vi].Y;
            // Example: node Y 0, lowest vertex Y -0.9 and scale 1 put the floor at world Y -0.9.
            float floorWorldY = worldPos.Y + modelMinY * maxScale;

            // Use the stored cm → world units calibration, if any.
            float worldUnitsPerCm;
            // A stored calibration gives world units per centimetre; without one, 0.01 (one unit
            // per metre) is used.
            if (_heightRulerWorldUnitsPerCm is { } calibrated)
            {
                worldUnitsPerCm = calibrated;
            }
            else
            {
                // If no calibration exists yet, assume 1 unit = 1 meter.
                worldUnitsPerCm = 0.01f;
                LogManaged("[HeightRuler] _nativeHeightCm unknown — falling back to 1 world unit = 1m assumption.");
            }

            // Example: at 0.01 units/cm each band is 0.1 units tall and 0.025 wide, and the side
            // offset is HeightRulerSideOffsetCm × 0.01.
            float bandHeight = 10.0f * worldUnitsPerCm;
            float bandWidth = Math.Max(0.001f, 2.5f * worldUnitsPerCm);
            float sideOffset = HeightRulerSideOffsetCm * worldUnitsPerCm;

            // Place the ruler to one side of the model (along world +X), bottom flush with the floor.
            var basePos = new RbfxVector3(focus.X + sideOffset, floorWorldY, focus.Z);

            string modelPath = GetCylinderMdlPath();
            // Fetch both materials before the band loop.
            ulong mat1 = GetOrCreateRedCylinderMat();
            ulong mat2 = GetOrCreateWhiteCylinderMat();
            var bands = new List<(ulong, ulong)>();
            for (int i = 0; i < HeightRulerBandCount; i++)
            {
                var rc = RbfxBridge.CreateNode($"HeightRulerBand{i}", out ulong nh);
                if (rc != RbfxApiResult.Ok) continue;
                var rc2 = RbfxBridge.NodeAttachAnimatedModel(nh, out ulong ah);
                if (rc2 != RbfxApiResult.Ok) { RbfxBridge.DestroyNode(nh); continue; }

                RbfxBridge.AnimatedModelSetModelPath(ah, modelPath);
                // Even bands get the red material and odd bands the white one, giving alternating
                // stripes; a band with a 0 handle keeps its default material.
                ulong mat = (i % 2 == 0) ? mat1 : mat2;
                if (mat != 0) RbfxBridge.AnimatedModelSetMaterialHandle(ah, 0, mat);

                // Band i is centred half a band above its lower edge, so it spans floor + i × h to
                // floor + (i + 1) × h. Example: h = 0.1 centres band 0 at floor + 0.05.
                float cy = basePos.Y + (i + 0.5f) * bandHeight;
                var cylPos = new RbfxVector3(basePos.X, cy, basePos.Z);
                RbfxBridge.NodeSetPosition(nh, cylPos);
                RbfxBridge.NodeSetScale(nh, new RbfxVector3(bandWidth, bandHeight, bandWidth));
                // Bands are only enabled here; whether they show is left to SetHeightRulerVisible,
                // which the toggle calls after a successful build.
                RbfxBridge.NodeSetEnabled(nh, 1);

                bands.Add((nh, ah));
            }

            _heightRulerNodes = bands.ToArray();
            LogManaged($"[HeightRuler] Built {_heightRulerNodes.Length} bands (10cm each = {bandHeight:F4} world units, " +
                $"calibration={worldUnitsPerCm:F5} units/cm), base={basePos}");
            // The build counts as successful only when at least one band was created.
            return _heightRulerNodes.Length > 0;
        }

        /// <summary>
        /// Repositions every bone cylinder between two bone nodes' current world positions. It runs
        /// only when enabled, built and with a valid model.
        /// </summary>
        void UpdateBoneOverlay()
        {
            if (!_boneOverlayEnabled) return;
            if (_boneSegNodes.Length == 0) return;
            if (!RbfxSceneUtilities.IsHandleValid(demoNodeHandle_)) return;

            // The same choice as in BuildBoneOverlay: named bone pairs when available, otherwise
            // the limb segments.
            bool useAll = _allBoneSegments.Count > 0;
            int count = useAll ? _allBoneSegments.Count : PoseLimbSegments.Length;

            for (int i = 0; i < count && i < _boneSegNodes.Length; i++)
            {
                var (nodeH, _) = _boneSegNodes[i];
                if (!RbfxSceneUtilities.IsHandleValid(nodeH)) continue;

                ulong startH, endH;
                string parentName, childName;

                if (useAll)
                {
                    (parentName, childName) = _allBoneSegments[i];
                    // Named pairs look up cached bone node handles; a pair with either bone
                    // missing is hidden.
                    if (!_boneNodeHandles.TryGetValue(parentName, out startH) ||
                        !_boneNodeHandles.TryGetValue(childName, out endH))
                    { RbfxBridge.NodeSetVisible(nodeH, false); continue; }
                }
                else
                {
                    var seg = PoseLimbSegments[i];
                    // The limb fallback searches the model's node tree by bone name (the true flag
                    // is passed on each search); a pair that isn't found is hidden.
                    if (!RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, seg.BoneName, true, out startH) ||
                        !RbfxSceneUtilities.TryFindChildNodeByName(demoNodeHandle_, seg.EndBoneName, true, out endH))
                    { RbfxBridge.NodeSetVisible(nodeH, false); continue; }
                }

                RbfxBridge.NodeGetWorldPosition(startH, out var startWp);
                RbfxBridge.NodeGetWorldPosition(endH, out var endWp);

                var mid = new RbfxVector3((startWp.X + endWp.X) * 0.5f,
                                           (startWp.Y + endWp.Y) * 0.5f,
                                           (startWp.Z + endWp.Z) * 0.5f);
                var diff = PoseSubtract(endWp, startWp);
                float bLen = PoseLength(diff);

                // Zero-length pairs are hidden rather than rotated from a zero vector.
                if (bLen < 0.0001f)
                { RbfxBridge.NodeSetVisible(nodeH, false); continue; }

                var dir = PoseNormalize(diff);
                var rot = RotationFromTo(new RbfxVector3(0, 1, 0), dir);
                // Bone cylinders are 4% of their length thick with a 0.02 minimum. Example: a 0.3
                // bone gives 0.012, which is clamped to 0.02.
                var scale = new RbfxVector3(Math.Max(0.02f, bLen * 0.04f), bLen,
                                             Math.Max(0.02f, bLen * 0.04f));

                RbfxBridge.NodeSetVisible(nodeH, true);
                RbfxBridge.NodeSetPosition(nodeH, mid);
                RbfxBridge.NodeSetRotation(nodeH, rot);
                RbfxBridge.NodeSetScale(nodeH, scale);
            }
        }

        // --- Pose playback ---
        void StartPosePlayback()
        {
            // Playback needs a loaded sequence with frames and a captured T-pose; either missing
            // logs a message and returns without changing state.
            if (_poseSequence is null || _poseSequence.Frames.Length == 0) { LogManaged("[Pose] StartPosePlayback: no sequence loaded"); return; }
            if (_tPoseWorldPositions.Count == 0) { LogManaged("[Pose] StartPosePlayback: T-pose not captured, reload model first"); SetJawStatus("Pose: モデルをリロードしてからPose再生してください", false); return; }
            LogManaged($"[Pose] StartPosePlayback: frames={_poseSequence.Frames.Length} tPosePos={_tPoseWorldPositions.Count} tPoseRot={_tPoseWorldRotations.Count}");
            // Playback restarts from frame 0. A last-logged index of -1 lets the first frame be
            // logged, and the current frame is cleared until a new one is applied.
            _poseFrameIndex = 0;
            _poseLastLoggedFrameIdx = -1;
            _currentPoseFrame = null;
            _posePlaybackActive = true;
            // Steps to the first frame immediately instead of waiting for the next tick.
            AdvancePoseFrame();
        }

        void StopPosePlayback()
        {
            // Clearing the current frame makes later overlay code fall back to the sequence's
            // first frame.
            _posePlaybackActive = false;
            _currentPoseFrame = null;
            // Redraws the bone overlay from the bones' current positions once playback stops.
            if (_boneOverlayEnabled)
                UpdateBoneOverlay();
            LogManaged("[Pose] StopPosePlayback");
            // Reframes the camera on the model after playback when one is loaded.
            if (RbfxSceneUtilities.IsHandleValid(demoNodeHandle_))
                TryFocusMainCameraOnNode(demoNodeHandle_, "post-pose-stop", false);
        }
    }
}
