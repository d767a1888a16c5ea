/*
 * Builds one textured quad per caption image under a node parented to the camera, then shows,
 * hides and fades those quads each frame. Build writes each caption's pixels to a TGA file and a
 * material XML in the cache, creates a hidden mesh plate for each caption, and stores the overlay.
 * Update must come after Build: on its first showing call it sizes every plate to the camera's
 * view through PlaceForCamera, then toggles visibility and sets each material's alpha from the
 * overlay's values for that time. Hide only resets visibility, while Clear also frees every engine
 * object; Build calls Clear first, so rebuilding never stacks plates.
 */
using System.Diagnostics;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;
using NorroRia.Media;

namespace NorroRia.Rbfx;

/// <summary>
/// 字幕を、映っている形の上に重ねて出す。
/// 全部の字幕の絵を、先に板にしてカメラの前に並べて貼っておき、出す時だけ見せる。
///
/// 明るさは板の色で変える。
/// </summary>
public sealed class CaptionPlate
{
    /// <summary>
    /// Engine handles for one caption, plus the last visibility and alpha sent to the engine, so
    /// that Update calls the engine only when these change.
    /// </summary>
    private sealed class Item
    {
        public required CaptionOverlay.Placed Placed;
        public ulong Node, Model, Mesh, Material;
        public bool Visible;
        /// <summary>
        /// -1 lies outside the 0–1 range, so the first time a plate is shown its alpha is always
        /// written.
        /// </summary>
        public float Alpha = -1f;
    }
    private readonly List<Item> _items = new();
    private ulong _root, _cameraNode;
    private readonly Action<string> _log;
    /// <summary>
    /// Shared by all instances and bumped atomically, so each Build names its files with a number
    /// no earlier Build used.
    /// </summary>
    private static int _serial;
    // 板を追わせるのに要る、先に出した長さ
    private (float Dist, float HalfW, float HalfH) _geom;

    /// <summary>今 出ている字幕の数。HUD の「字幕」に写す。</summary>
    public int VisibleCount { get; private set; }

    public CaptionOverlay? Overlay { get; private set; }

    /// <summary>板を並べた時間</summary>
    public double BuildMs { get; private set; }

    /// <summary>画面の右を、カメラ前の X へ写す向き</summary>
    private const float ScreenRightToAppX = -1f;
    public CaptionPlate(Action<string> log) => _log = log;

    /// <summary>全部の字幕を先に板にして置く（作るのは最初の一回だけ）。
    /// 出すか隠すかだけを Update で動かす</summary>
    public bool Build(ulong cameraNode, CaptionOverlay overlay)
    {
        var sw = Stopwatch.StartNew();
        Clear();
        if (!RbfxSceneUtilities.IsHandleValid(cameraNode)) return false;
        if (RbfxBridge.CreateNode("CaptionPreview", out _root) != default)
        {
            _log($"[CaptionPlate] 節を作れない（err={RbfxBridge.GetLastError()}）"); return false;
        }
        RbfxBridge.NodeSetParent(_root, cameraNode);
        RbfxBridge.NodeSetPosition(_root, new RbfxVector3(0, 0, 0));
        RbfxBridge.NodeSetRotation(_root, new RbfxQuaternion(1, 0, 0, 0));
        _cameraNode = cameraNode;

        // Files left from a previous Build are deleted; a file that cannot be deleted is skipped
        // silently.
        var dir = Path.Combine(FileSystem.CacheDirectory, "captions", "preview");
        Directory.CreateDirectory(dir);
        foreach (var old in Directory.EnumerateFiles(dir)) { try { File.Delete(old); } catch { } }
        int serial = Interlocked.Increment(ref _serial);

        // Two triangles over four corners, numbered as PlaceForCamera fills them: 0 top-left, 1
        // top-right, 2 bottom-left, 3 bottom-right. The UVs map those corners to the image corners
        // in the same order.
        uint[] indices = { 0, 2, 1, 1, 2, 3 };
        float[] uvs = { 0, 0, 1, 0, 0, 1, 1, 1 };

        for (int from = 0; from < overlay.Items.Count; from++)
        {
            var p = overlay.Items[from];
            var tga = Path.Combine(dir, $"cap_{serial}_{from}.tga");
            WriteTga(tga, p.Rgba, p.W, p.H);

            var it = new Item { Placed = p };

            // 四隅と面を持つ板
            if (RbfxBridge.DynamicMeshCreate(4, indices, out it.Mesh, uvs, false) != default
                || RbfxBridge.CreateNode($"CaptionPreview{from}", out it.Node) != default
                || RbfxBridge.NodeAttachStaticModel(it.Node, out it.Model) != default
                || RbfxBridge.DynamicMeshAttachToStaticModel(it.Mesh, it.Model) != default)
            {
                // The half-made plate is not yet in _items, so it is freed here first; Clear then
                // removes all earlier plates. Overlay stays null, so Update does nothing.
                _log($"[CaptionPlate] 板 {from} を作れない（err={RbfxBridge.GetLastError()}）");
                Release(it);
                Clear();
                return false;
            }

            RbfxBridge.NodeSetParent(it.Node, _root);
            RbfxBridge.NodeSetPosition(it.Node, new RbfxVector3(0, 0, 0));
            RbfxBridge.NodeSetRotation(it.Node, new RbfxQuaternion(1, 0, 0, 0));

            var xml = Path.Combine(dir, $"cap_{serial}_{from}.material.xml");
            File.WriteAllText(xml,
                "<material>\n" +
                "    <technique name=\"Techniques/DiffUnlitAlpha.xml\" />\n" +
                "    <texture unit=\"diffuse\" name=\"" + System.Security.SecurityElement.Escape(tga) + "\" />\n" +
                "    <parameter name=\"MatDiffColor\" value=\"1 1 1 1\" />\n" +
                "    <cull value=\"none\" />\n" +
                "</material>\n");
            // A material failure is only logged; the plate is kept, without the caption material.
            if (RbfxBridge.MaterialCreateFromPath(xml, out var mat) == default)
            {
                RbfxBridge.StaticModelSetMaterialHandle(it.Model, mat);
                RbfxBridge.MaterialDestroy(mat); // モデルへ写してあるので、見本は放して構わない
            }
            else
            {
                _log($"[CaptionPlate] 板 {from} の材質を作れない（err={RbfxBridge.GetLastError()}）");
            }
            // 字幕は光らせず、影も落とさない。
            RbfxBridge.StaticModelSetCastShadows(it.Model, false);
            // Plates start hidden, and their vertices are not set here but on the next showing
            // Update.
            RbfxBridge.NodeSetVisible(it.Node, false);
            _items.Add(it);
        }
        Overlay = overlay;
        // Resetting the cached geometry makes the next PlaceForCamera write positions into the new
        // meshes even when the camera has not changed.
        _geom = default;
        BuildMs = sw.Elapsed.TotalMilliseconds;
        return true;
    }

    /// <summary>今この時刻に出る字幕を出し、それ以外を隠す。
    /// 見せているかどうかが変わった時だけ触る</summary>
    public void Update(double t, bool show)
    {
        var overlay = Overlay;
        if (overlay is null) return;
        // If the plates cannot be placed, every plate is hidden this frame.
        if (show && !PlaceForCamera()) show = false;
        // Keyed by reference, so two captions with equal contents still count as different plates.
        var playing = new Dictionary<CaptionOverlay.Placed, double>(ReferenceEqualityComparer.Instance);
        if (show)
            foreach (var (p, a) in overlay.VisibleAt(t)) playing[p] = a;
        int n = 0;
        foreach (var it in _items)
        {
            // A plate is shown only if the overlay lists it for time t with alpha above 0.002; a
            // value at or below that counts as invisible.
            bool want = playing.TryGetValue(it.Placed, out double a) && a > 0.002;
            if (want != it.Visible)
            {
                RbfxBridge.NodeSetVisible(it.Node, want);
                it.Visible = want;
            }
            if (want)
            {
                n++;
                float alpha = (float)Math.Clamp(a, 0, 1);
                // The colour is rewritten only when alpha moves by more than 0.002, so a change
                // from 0.500 to 0.501 is skipped. MaterialDestroy is called on the fetched handle
                // after the write, as Build does after setting one.
                if (Math.Abs(alpha - it.Alpha) > 0.002f
                    && RbfxBridge.StaticModelGetMaterialHandle(it.Model, 0, out var m) == default && m != 0)
                {
                    RbfxBridge.MaterialSetShaderParameterVector4(m, "MatDiffColor",
                        new RbfxVector4(1, 1, 1, alpha));
                    RbfxBridge.MaterialDestroy(m);
                    it.Alpha = alpha;
                }
            }
        }
        VisibleCount = n;
    }

    public void Hide()
    {
        foreach (var it in _items)
            if (it.Visible) { RbfxBridge.NodeSetVisible(it.Node, false); it.Visible = false; }
        VisibleCount = 0;
    }

    /// <summary>板をカメラから そのとき座標で送る。画角か作る時の画の大きさが変われば、
    /// 角へ向かう位置を出し直す。変わらなければ動かさない</summary>
    private bool PlaceForCamera()
    {
        var overlay = Overlay;
        if (overlay is null || !RbfxSceneUtilities.IsHandleValid(_cameraNode)) return false;
        if (RbfxBridge.CameraGetFov(_cameraNode, out float fov) != default
            || RbfxBridge.CameraGetNearFar(_cameraNode, out float near, out _) != default) return false;
        // Zoom falls back to 1, and aspect to the overlay frame's width/height, when the engine
        // call fails or returns a non-positive value.
        float zoom = RbfxBridge.CameraGetZoom(_cameraNode, out float z) == default && z > 0 ? z : 1f;
        float aspect = RbfxBridge.CameraGetViewportAspect(_cameraNode, out float a) == default && a > 0
            ? a : (float)overlay.FrameWidth / overlay.FrameHeight;
        const float rate = 1.5f;
        float dist = near * rate;
        // fov is in degrees, so fov·π/360 is half the angle in radians. Example: near 0.1 gives
        // dist 0.15, fov 45 gives halfH = 0.15 × tan 22.5° ≈ 0.062, and aspect 16/9 gives halfW ≈
        // 0.110.
        float halfH = dist * MathF.Tan(fov * MathF.PI / 360f) / zoom;
        float halfW = halfH * aspect;
        // When all three values are within a relative 1e-4 of the last ones, the meshes already
        // match and are left alone.
        if (Math.Abs(dist - _geom.Dist) <= dist * 1e-4f && Math.Abs(halfH - _geom.HalfH) <= halfH * 1e-4f
            && Math.Abs(halfW - _geom.HalfW) <= halfW * 1e-4f) return true;
        _geom = (dist, halfW, halfH);
        // 作った時の画像の大きさに対する位置を、表示の大きさへ比べて置く
        float rX = overlay.FrameWidth, rY = overlay.FrameHeight;
        var verts = new RbfxVector3[4];
        foreach (var it in _items)
        {
            var p = it.Placed;
            for (int k = 0; k < 4; k++)
            {
                // Bit 0 of k picks the right edge and bit 1 the bottom edge, which matches the
                // corner order of the indices and UVs in Build.
                float px = p.X + ((k & 1) == 0 ? 0 : p.W);
                float py = p.Y + ((k & 2) == 0 ? 0 : p.H);
                // Pixel positions become −1…1, with y flipped so the top of the frame is +1. For
                // example, px 480 in a 1920-wide frame gives sx = −0.5, which lands at −0.5·halfW
                // before the X flip.
                float sx = px / rX * 2f - 1f;
                float sy = 1f - py / rY * 2f;
                verts[k] = new RbfxVector3(sx * halfW * ScreenRightToAppX, sy * halfH, dist);
            }
            RbfxBridge.DynamicMeshSetPositions(it.Mesh, verts);
        }
        return true;
    }

    public void Clear()
    {
        foreach (var it in _items) Release(it);
        _items.Clear();
        // Plates are released before the root node is destroyed; Overlay is cleared so Update does
        // nothing until the next successful Build.
        if (RbfxSceneUtilities.IsHandleValid(_root)) RbfxBridge.DestroyNode(_root);
        _root = 0;
        Overlay = null;
        VisibleCount = 0;
    }

    private static void Release(Item it)
    {
        // Handles are zeroed after release, so the same mesh is not released twice.
        if (it.Mesh != 0) RbfxBridge.DynamicMeshRelease(it.Mesh);
        if (RbfxSceneUtilities.IsHandleValid(it.Node)) RbfxBridge.DestroyNode(it.Node);
        it.Mesh = 0;
        it.Node = 0;
    }

    internal static void WriteTga(string path, byte[] rgba, int w, int h)
    {
        // An 18-byte uncompressed TGA header followed by w·h pixels of 4 bytes each; rgba must
        // hold at least w·h·4 bytes. Width and height are stored as 16-bit little-endian values,
        // so only their low 16 bits are kept.
        var tga = new byte[18 + w * h * 4];
        tga[2] = 2;                              // 32bit のままの絵
        tga[12] = (byte)(w & 0xff); tga[13] = (byte)(w >> 8);
        tga[14] = (byte)(h & 0xff); tga[15] = (byte)(h >> 8);
        tga[16] = 32; tga[17] = 0x28;            // 32bit・上から
        for (int i = 0, j = 18; i < w * h * 4; i += 4, j += 4)
        {
            // TGA stores pixels as BGRA, so red and blue are swapped while green and alpha stay in
            // place.
            tga[j] = rgba[i + 2]; tga[j + 1] = rgba[i + 1];
            tga[j + 2] = rgba[i]; tga[j + 3] = rgba[i + 3];
        }
        // The sampler settings go in a sidecar file with the same base name and an .xml extension.
        // For example, cap_3_0.tga gets cap_3_0.xml, which does not clash with the
        // cap_3_0.material.xml that Build writes.
        File.WriteAllBytes(path, tga);
        // 縁で繰り返さないよう、u・v とも clamp にする。
        File.WriteAllText(Path.ChangeExtension(path, ".xml"),
            "<texture>\n    <address coord=\"u\" mode=\"clamp\" />\n    <address coord=\"v\" mode=\"clamp\" />\n</texture>\n");
    }
}
