/*
 * Keeps one black, unlit quad in front of a camera and fades it to the requested darkness. Set is
 * the only entry point: it hides the plate for alpha near zero, builds the node, mesh and material
 * on first use or when the camera changes, resizes the quad to the current view, then writes the
 * alpha into the material colour and shows the plate. Hide only toggles visibility, while Destroy
 * frees the engine objects and clears the camera so that the next Set builds again.
 */
using System.Globalization;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>
/// 暗転の幕。カメラの前に置く黒い板。
///
/// 明るさは黒の板の色で変える。
/// </summary>
public sealed class DipPlate
{
    private ulong _root, _node, _model, _mesh, _material, _camera;
    private bool _visible;
    /// <summary>
    /// -1 lies outside 0–1, so the first Set after a build always writes the colour.
    /// </summary>
    private float _alpha = -1f;
    private (float Dist, float HalfW, float HalfH) _geom;
    private readonly Action<string> _log;
    private static int _serial;

    public DipPlate(Action<string> log) => _log = log;

    /// <summary>今の暗さ</summary>
    public float Alpha => _visible ? _alpha : 0f;

    /// <summary>このカメラから暗さで出す。0 は隠す</summary>
    public void Set(ulong cameraNode, float alpha)
    {
        // Alpha at or below 0.001, or an invalid camera, only hides the plate and keeps the built
        // objects.
        if (alpha <= 0.001f || !RbfxSceneUtilities.IsHandleValid(cameraNode)) { Hide(); return; }
        if (cameraNode != _camera || _node == 0)
        {
            Destroy();
            // If building fails, Destroy has already reset everything and nothing is shown.
            if (!Build(cameraNode)) return;
        }
        if (!Place()) { Hide(); return; }
        // Values above 1 are capped, and the colour is written only when it differs from the last
        // written value by more than 0.002.
        alpha = Math.Min(1f, alpha);
        if (Math.Abs(alpha - _alpha) > 0.002f)
        {
            RbfxBridge.MaterialSetShaderParameterVector4(_material, "MatDiffColor",
                new RbfxVector4(0, 0, 0, alpha));
            _alpha = alpha;
        }
        if (!_visible) { RbfxBridge.NodeSetVisible(_node, true); _visible = true; }
    }

    public void Hide()
    {
        if (_visible && _node != 0) RbfxBridge.NodeSetVisible(_node, false);
        _visible = false;
    }

    private bool Build(ulong cameraNode)
    {
        var dir = Path.Combine(FileSystem.CacheDirectory, "slides", "_materials");
        Directory.CreateDirectory(dir);
        var xml = Path.Combine(dir, $"dip_{Interlocked.Increment(ref _serial)}.material.xml");
        File.WriteAllText(xml,
            "<material>\n" +
            "    <technique name=\"Techniques/NoTextureUnlitAlpha.xml\" />\n" +
            "    <parameter name=\"MatDiffColor\" value=\"0 0 0 0\" />\n" +
            "    <cull value=\"none\" />\n</material>\n");
        // The first failing step stops the chain, and Destroy frees whatever was created up to
        // that point.
        if (RbfxBridge.MaterialCreateFromPath(xml, out _material) != default
            || RbfxBridge.CreateNode("PresDip", out _root) != default
            || RbfxBridge.CreateNode("PresDipPlate", out _node) != default
            || RbfxBridge.DynamicMeshCreate(4, new uint[] { 0, 2, 1, 1, 2, 3 },
                out _mesh, new float[] { 0, 0, 1, 0, 0, 1, 1, 1 }, false) != default
            || RbfxBridge.NodeAttachStaticModel(_node, out _model) != default
            || RbfxBridge.DynamicMeshAttachToStaticModel(_mesh, _model) != default)
        {
            _log($"[PresActor] 暗転の板を作れない（err={RbfxBridge.GetLastError()}）");
            Destroy();
            return false;
        }
        RbfxBridge.NodeSetParent(_root, cameraNode);
        RbfxBridge.NodeSetPosition(_root, new RbfxVector3(0, 0, 0));
        RbfxBridge.NodeSetRotation(_root, new RbfxQuaternion(1, 0, 0, 0));
        RbfxBridge.NodeSetParent(_node, _root);
        RbfxBridge.NodeSetPosition(_node, new RbfxVector3(0, 0, 0));
        RbfxBridge.NodeSetRotation(_node, new RbfxQuaternion(1, 0, 0, 0));
        RbfxBridge.StaticModelSetCastShadows(_model, false);
        RbfxBridge.StaticModelSetMaterialHandle(_model, _material);
        RbfxBridge.NodeSetVisible(_node, false);
        _camera = cameraNode;
        // Resetting these makes the first Set write the colour and the first Place write the
        // vertices.
        _alpha = -1f;
        _visible = false;
        _geom = default;
        return true;
    }

    /// <summary>板をカメラから そのとき座標で送る（近い面より少し先）</summary>
    private bool Place()
    {
        if (RbfxBridge.CameraGetFov(_camera, out float fov) != default
            || RbfxBridge.CameraGetNearFar(_camera, out float near, out _) != default) return false;
        float zoom = RbfxBridge.CameraGetZoom(_camera, out float z) == default && z > 0 ? z : 1f;
        // When the viewport aspect is unavailable, 16:9 is assumed.
        float aspect = RbfxBridge.CameraGetViewportAspect(_camera, out float a) == default && a > 0
            ? a : 16f / 9f;
        // At 1.2 × near, the dip plate sits closer to the camera than caption plates at 1.5 ×
        // near. Example: near 0.1, fov 45 and zoom 1 give dist 0.12 and halfH ≈ 0.12 × 0.414 × 1.1
        // ≈ 0.055.
        float dist = near * 1.2f;
        // 画面の端から少しはみ出すよう、1.1 倍広げて置く。
        float halfH = dist * MathF.Tan(fov * MathF.PI / 360f) / zoom * 1.1f;
        float halfW = halfH * aspect;
        if (Math.Abs(dist - _geom.Dist) <= dist * 1e-4f && Math.Abs(halfH - _geom.HalfH) <= halfH * 1e-4f
            && Math.Abs(halfW - _geom.HalfW) <= halfW * 1e-4f) return true;
        _geom = (dist, halfW, halfH);
        var v = new RbfxVector3[4];
        for (int k = 0; k < 4; k++)
            v[k] = new RbfxVector3((k & 1) == 0 ? -halfW : halfW, (k & 2) == 0 ? halfH : -halfH, dist);
        RbfxBridge.DynamicMeshSetPositions(_mesh, v);
        return true;
    }

    public void Destroy()
    {
        if (_mesh != 0) RbfxBridge.DynamicMeshRelease(_mesh);
        if (RbfxSceneUtilities.IsHandleValid(_node)) RbfxBridge.DestroyNode(_node);
        if (RbfxSceneUtilities.IsHandleValid(_root)) RbfxBridge.DestroyNode(_root);
        // _camera is cleared so that the next Set rebuilds for whatever camera it is given.
        _mesh = 0; _node = 0; _root = 0; _model = 0; _camera = 0;
        _visible = false; _alpha = -1f; _geom = default;
        _material = 0;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal point, so half darkness prints as "暗転 0.50".
    /// </summary>
    public override string ToString() => $"暗転 {Alpha.ToString("0.00", CultureInfo.InvariantCulture)}";
}
