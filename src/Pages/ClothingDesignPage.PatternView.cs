/*
 * The pattern view of the clothing design page. RenderPatternImage paints each piece's finished
 * fabric texture into a picture the size of the pattern view, through the same UV-to-view fit the
 * drawable uses, so the outlines drawn over it line up; the picture is built off the UI thread and
 * only the newest request is shown. Touches on the pattern pick a piece (a tap) or move the fabric
 * or the one-point motif of the pieces being dressed (a drag).
 */
using Microsoft.Maui.Controls;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using SixLabors.ImageSharp.PixelFormats;
using Point = Microsoft.Maui.Graphics.Point;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    /// <summary>
    /// Each call to RenderPatternImage raises this counter, and a finished picture is shown only if
    /// its number still matches, so a slow older render can never replace a newer one.
    /// </summary>
    int _patternRenderRequest;
    /// <summary>
    /// Null while no press is in progress, so a move or release that arrives without a press is
    /// ignored.
    /// </summary>
    Point? _patternDown;
    /// <summary>
    /// Drag deltas are measured from this point, and MovePatternFabric updates it after each step,
    /// so every move applies only the distance since the last one.
    /// </summary>
    Point _patternLast;
    /// <summary>
    /// Set once a press has moved past the threshold; a release then moves the fabric instead of
    /// selecting a piece.
    /// </summary>
    bool _patternDragged;

    /// <summary>型紙の駒に布の絵を貼った画を作り直す（新しい頼みだけを映す）。</summary>
    void RenderPatternImage()
    {
        if (_patternImage == null) return;
        float w = (float)PatternGraphicsView.Width, h = (float)PatternGraphicsView.Height;
        // The method returns here before the request counter is raised, so a render already in
        // flight can still be shown.
        if (w <= 1 || h <= 1 || _drawable.Extent is not { } extent) return;
        var fit = ClothingPatternDrawable.Fit(extent, w, h);
        // 描くものを今のうちに写す（UI の外で読むため）
        var jobs = new List<(PatternPiece Piece, (double, double) Offset, FabricDone Done, float U0, float U1, float V0, float V1)>();
        foreach (var piece in _generatedPieces)
        {
            if (!_pieceLayout.TryGetValue(piece.Id, out var offset)) continue;
            // PaintPiece reads pixels as `ty * W + tx`, so a pixel array that is not exactly W×H
            // long is skipped.
            if (!_fabricDone.TryGetValue(piece.Id, out var done) || done.Px.Length != done.W * done.H) continue;
            // An empty texture range would make PaintPiece divide by zero, so such pieces are left
            // out.
            if (TryLoadPatternTexture(piece.Id) is not (_, var u0, var u1, var v0, var v1, _) || u1 <= u0 || v1 <= v0) continue;
            jobs.Add((piece, offset, done, u0, u1, v0, v1));
        }
        // The counter is raised on the UI thread before the background task starts.
        int request = ++_patternRenderRequest;
        // Rounding up makes the picture cover a fractional view size; a width of 300.4 becomes 301
        // pixels.
        int width = (int)Math.Ceiling(w), height = (int)Math.Ceiling(h);
        Task.Run(() =>
        {
            // Pixels that no piece covers stay opaque white.
            using var img = new SixLabors.ImageSharp.Image<Rgba32>(width, height, new Rgba32(255, 255, 255, 255));
            foreach (var job in jobs)
                PaintPiece(img, fit, job.Piece, job.Offset, job.Done, job.U0, job.U1, job.V0, job.V1);
            using var ms = new MemoryStream();
            img.Save(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            return ms.ToArray();
        }).ContinueWith(t => Dispatcher.Dispatch(() =>
        {
            // On failure the message is logged and the image that is already shown stays.
            if (t.IsFaulted)
            {
                Console.WriteLine("[ClothingPage] 型紙の画を作れない：" + t.Exception?.GetBaseException().Message);
                return;
            }
            // 後から頼まれた画があれば、この画は捨てる
            if (request != _patternRenderRequest) return;
            var bytes = t.Result;
            _patternImageBytes = bytes;
            // The stream factory makes a new MemoryStream over the same bytes on each call, so the
            // source can be read more than once.
            _patternImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            _patternImageGen++;
        }));
    }

    /// <summary>駒の三角形ごとに、中の画素へ布の絵の画素を写す。</summary>
    static void PaintPiece(SixLabors.ImageSharp.Image<Rgba32> img, ClothingPatternDrawable.FitMap fit, PatternPiece piece,
        (double, double) offset, FabricDone done, float u0, float u1, float v0, float v1)
    {
        foreach (var tri in piece.Triangles)
        {
            // Each corner's laid-out UV (the piece UV plus its origin) is mapped to view pixels.
            float ax = fit.X(piece.U[tri[0]] + offset.Item1), ay = fit.Y(piece.V[tri[0]] + offset.Item2);
            float bx = fit.X(piece.U[tri[1]] + offset.Item1), by = fit.Y(piece.V[tri[1]] + offset.Item2);
            float cx = fit.X(piece.U[tri[2]] + offset.Item1), cy = fit.Y(piece.V[tri[2]] + offset.Item2);
            // The triangle's bounding box is clamped to the image, so off-screen parts cost
            // nothing.
            int x0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
            int x1 = Math.Min(img.Width - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
            int y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
            int y1 = Math.Min(img.Height - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
            for (int py = y0; py <= y1; py++)
                for (int px = x0; px <= x1; px++)
                {
                    float sx = px + 0.5f, sy = py + 0.5f;
                    // Edge tests: a pixel is inside when no two of the cross products have
                    // opposite signs, which works for either winding; pixels exactly on an edge
                    // count as inside.
                    float d1 = Cross2(ax, ay, bx, by, sx, sy);
                    float d2 = Cross2(bx, by, cx, cy, sx, sy);
                    float d3 = Cross2(cx, cy, ax, ay, sx, sy);
                    bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
                    bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
                    if (hasNeg && hasPos) continue;
                    // 画面の点 → 型紙シートの UV → 駒の UV → 布の絵の画素
                    var (u, v) = fit.Inverse(sx, sy);
                    double lu = u - offset.Item1, lv = v - offset.Item2;
                    // With u0 = 0, u1 = 0.5, lu = 0.25 and W = 200, tx = 100.
                    int tx = (int)((lu - u0) / (u1 - u0) * done.W);
                    // V is flipped, so lv equal to v1 gives texture row 0.
                    int ty = (int)((v1 - lv) / (v1 - v0) * done.H);
                    if (tx < 0 || ty < 0 || tx >= done.W || ty >= done.H) continue;
                    img[px, py] = done.Px[ty * done.W + tx];
                }
        }
    }

    /// <summary>当てる駒の印を描き直す。</summary>
    void RedrawOutlines()
    {
        _drawable.SetSelected(FabricTargets());
        PatternGraphicsView.Invalidate();
        // The selection marks are redrawn at once, while the textured picture follows when its
        // background render finishes.
        RenderPatternImage();
    }

    /// <summary>型紙の上の指を受ける（押す・動かす・離す）。</summary>
    void AttachPatternTouch()
    {
        var pointer = new PointerGestureRecognizer();
        pointer.PointerPressed += (_, e) => { if (e.GetPosition(PatternGraphicsView) is { } p) PatternPointer(0, p); };
        pointer.PointerMoved += (_, e) => { if (e.GetPosition(PatternGraphicsView) is { } p) PatternPointer(1, p); };
        pointer.PointerReleased += (_, e) => { if (e.GetPosition(PatternGraphicsView) is { } p) PatternPointer(2, p); };
        PatternGraphicsView.GestureRecognizers.Add(pointer);
    }

    /// <summary>
    /// 型紙の上の指：0＝押す、1＝動かす、2＝離す。動かさずに離せば駒を選び、
    /// 動かせば当てる駒の柄（ワンポイントを動かす時はその絵）をずらす。
    /// </summary>
    void PatternPointer(int phase, Point p)
    {
        switch (phase)
        {
            case 0:
                _patternDown = p;
                _patternLast = p;
                _patternDragged = false;
                break;
            case 1:
                if (_patternDown is not { } down) return;
                // 8 px までは指の揺れとみる
                if (!_patternDragged && Math.Abs(p.X - down.X) + Math.Abs(p.Y - down.Y) < 8) return;
                _patternDragged = true;
                MovePatternFabric(p);
                break;
            case 2:
                if (_patternDown is not { } start) return;
                _patternDown = null;
                if (_patternDragged)
                {
                    MovePatternFabric(p);
                    return;
                }
                // The piece is found at the press point, not the release point.
                var hit = _drawable.HitTest((float)start.X, (float)start.Y, _pieceLayout, _generatedPieces);
                if (hit == null) return;
                // Switching from another target mode starts a new selection, tapping a piece that
                // is already picked unpicks it, and an empty selection falls back to "all".
                if (_fabricTarget != "piece") _fabricPicked.Clear();
                _fabricTarget = "piece";
                if (!_fabricPicked.Add(hit)) _fabricPicked.Remove(hit);
                if (_fabricPicked.Count == 0) _fabricTarget = "all";
                RefreshFabricTab();
                RedrawOutlines();
                break;
        }
    }

    /// <summary>前の指の位置からの動きを cm にして、柄かワンポイントをずらす。</summary>
    void MovePatternFabric(Point p)
    {
        double scale = _drawable.LastScale;
        // Without a positive scale nothing is moved, but the last point is still updated so that
        // the next move does not jump.
        if (scale <= 0) { _patternLast = p; return; }
        // 型紙は左右が鏡になっているので、横は逆向き
        double dxCm = -(p.X - _patternLast.X) / scale * 100.0;
        // Both axes are negated; at a scale of 500 per unit, a 10 px move gives −2 cm.
        double dyCm = -(p.Y - _patternLast.Y) / scale * 100.0;
        _patternLast = p;
        if (dxCm == 0 && dyCm == 0) return;
        // A one-point move does nothing when the looks have no OnePoint.
        if (_moveOnePoint)
            EditLooks(l => { if (l.OnePoint != null) { l.OnePoint.XCm += dxCm; l.OnePoint.YCm += dyCm; } }, "ワンポイントを動かす");
        else
            EditLooks(l => { l.OffsetXCm += dxCm; l.OffsetYCm += dyCm; }, "柄をずらす");
    }
}
