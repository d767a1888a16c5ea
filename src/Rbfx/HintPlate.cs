/*
 * Builds a see-through quad from an RGBA image and shows or hides it in front of the camera. Build
 * writes the image and a material file to the cache, then creates a mesh and a node parented to
 * the camera. The node starts hidden. Show(true) sizes the quad from the camera's current field of
 * view, zoom and aspect before making it visible. Clear releases the handles and must run before
 * the object can be rebuilt, which Build does itself.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

#pragma warning disable CA1416

namespace NorroRia.Rbfx;

/// <summary>登録済み要素の部品を指している間にカメラ前面へ半透明で重ねる平面。常時表示部品には出さない。</summary>
public sealed class HintPlate
{
    private readonly Action<string> _log;
    private ulong _node;
    private ulong _model;
    private ulong _mesh;
    private ulong _cameraNode;
    // 作った geom と画面外枠寸法（配置更新の判定用）。
    private (float d, float w, float h) _geom;
    /// <summary>
    /// Shared by all instances, so each build writes files under a new name.
    /// </summary>
    private static int _serial;

    public HintPlate(Action<string> log) => _log = log;

    public string? Key { get; private set; }
    public bool Visible { get; private set; }
    public int FrameW { get; private set; }
    public int FrameH { get; private set; }
    public (int x, int y, int w, int h) Rect { get; private set; }

    /// <summary>
    /// Returns false, with everything cleared, if the camera is invalid or any mesh, node or model
    /// step fails. A material failure is only logged, and the plate is still built.
    /// </summary>
    public bool Build(ulong cameraNode, string key, byte[] rgba, int w, int h, int frameW, int frameH, int x, int y)
    {
        Clear();
        if (!RbfxSceneUtilities.IsHandleValid(cameraNode)) return false;
        var dir = Path.Combine(FileSystem.CacheDirectory, "hints");
        Directory.CreateDirectory(dir);
        // Earlier hint files are removed first; a file that cannot be deleted is skipped.
        foreach (var old in Directory.EnumerateFiles(dir)) { try { File.Delete(old); } catch { } }
        var n = Interlocked.Increment(ref _serial);
        var png = Path.Combine(dir, $"hint_{n}.tga");
        CaptionPlate.WriteTga(png, rgba, w, h);
        // Four vertices with UVs (0,0), (1,0), (0,1) and (1,1). Bit 0 of the index picks the right
        // edge and bit 1 picks the bottom edge, matching the corner loop in PlaceForCamera.
        if (RbfxBridge.DynamicMeshCreate(4, new uint[] { 0, 2, 1, 1, 2, 3 }, out _mesh,
                new[] { 0f, 0f, 1f, 0f, 0f, 1f, 1f, 1f }, withNormals: false) != 0
            || RbfxBridge.CreateNode("SlideHint", out _node) != 0
            || RbfxBridge.NodeAttachStaticModel(_node, out _model) != 0
            || RbfxBridge.DynamicMeshAttachToStaticModel(_mesh, _model) != 0)
        { _log($"[HintPlate] 板を作れない（err={RbfxBridge.GetLastError()}）"); Clear(); return false; }
        RbfxBridge.NodeSetParent(_node, cameraNode);
        RbfxBridge.NodeSetPosition(_node, new RbfxVector3(0f, 0f, 0f));
        RbfxBridge.NodeSetRotation(_node, new RbfxQuaternion(1f, 0f, 0f, 0f));
        // TGA の α はそのまま透過として描く（再乗算しない）。
        var matPath = Path.Combine(dir, $"hint_{n}.material.xml");
        // The path is escaped because it is placed inside an XML attribute.
        File.WriteAllText(matPath, "<material>\n    <technique name=\"Techniques/DiffUnlitAlpha.xml\" />\n    <texture unit=\"diffuse\" name=\""
            + SecurityElement.Escape(png) + "\" />\n    <parameter name=\"MatDiffColor\" value=\"1 1 1 1\" />\n    <cull value=\"none\" />\n</material>\n");
        if (RbfxBridge.MaterialCreateFromPath(matPath, out var mat) == 0)
        { RbfxBridge.StaticModelSetMaterialHandle(_model, mat); RbfxBridge.MaterialDestroy(mat); }
        else _log($"[HintPlate] 材質を作れない（err={RbfxBridge.GetLastError()}）");
        RbfxBridge.StaticModelSetCastShadows(_model, false);
        RbfxBridge.NodeSetVisible(_node, false);
        _cameraNode = cameraNode;
        // Resetting the cached geometry forces the first Show to upload corner positions.
        _geom = default;
        Key = key; FrameW = frameW; FrameH = frameH; Rect = (x, y, w, h);
        Visible = false;
        return true;
    }

    /// <summary>表示/非表示。表示の瞬間にカメラ姿勢・zoom から距離・寸法を算出し直す（動作中も崩れない）。</summary>
    public void Show(bool on)
    {
        if (Key == null) return;
        // If placement fails, the plate stays or becomes hidden rather than showing at stale
        // positions.
        if (on && !PlaceForCamera()) on = false;
        if (on == Visible) return;
        RbfxBridge.NodeSetVisible(_node, on);
        Visible = on;
    }

    private bool PlaceForCamera()
    {
        if (!RbfxSceneUtilities.IsHandleValid(_cameraNode)) return false;
        if (RbfxBridge.CameraGetFov(_cameraNode, out var fov) != 0
            || RbfxBridge.CameraGetNearFar(_cameraNode, out var near, out _) != 0) return false;
        var zoom = RbfxBridge.CameraGetZoom(_cameraNode, out var z) == 0 && z > 0f ? z : 1f;
        // ビューポートのアスペクト比（横/縦）。カメラの投影と同じ比に plane を合わせ、像に歪みを出さない。
        var aspect = RbfxBridge.CameraGetViewportAspect(_cameraNode, out var ar) == 0 && ar > 0f ? ar
            : (float)FrameW / (float)FrameH;
        // This sets the plate just beyond the near plane. With near 0.1, d is 0.14.
        var d = near * 1.4f;
        // 距離 d の面上で半高さ d*tan(fov/2)/zoom、横はアスペクトで広げる。
        var halfH = d * MathF.Tan(fov * MathF.PI / 360f) / zoom;
        var halfW = halfH * aspect;
        // When all three values are within 0.01% of the last upload, the mesh is left untouched.
        if (Math.Abs(d - _geom.d) <= d * 1e-4f && Math.Abs(halfH - _geom.h) <= halfH * 1e-4f
            && Math.Abs(halfW - _geom.w) <= halfW * 1e-4f) return true;
        _geom = (d, halfW, halfH);
        var (x, y, w, h) = Rect;
        var pos = new RbfxVector3[4];
        for (var i = 0; i < 4; i++)
        {
            var ix = x + ((i & 1) == 0 ? 0 : w);
            var iy = y + ((i & 2) == 0 ? 0 : h);
            // Frame pixels map to −1…1. With FrameW 1000, x 250 gives −0.5. Y is flipped, so the
            // top row maps to +1.
            var ndcX = ix / (float)FrameW * 2f - 1f;
            var ndcY = 1f - iy / (float)FrameH * 2f;
            // 横方向は符号を反転して配置する。
            pos[i] = new RbfxVector3(-(ndcX * halfW), ndcY * halfH, d);
        }
        RbfxBridge.DynamicMeshSetPositions(_mesh, pos);
        return true;
    }

    public void Clear()
    {
        // Handles are zeroed afterward so that a second Clear, or a later Build, does not release
        // them again.
        if (_mesh != 0) RbfxBridge.DynamicMeshRelease(_mesh);
        if (RbfxSceneUtilities.IsHandleValid(_node)) RbfxBridge.DestroyNode(_node);
        _mesh = 0; _node = 0; _cameraNode = 0;
        Key = null; Visible = false;
    }
}
