/*
 * Drives the live-mode layout of the demo page: it sizes a guide band above the 3D grid cell,
 * plays short synthesized beep cues, and places a camera preview or caption box in one of four
 * spots. LivePreviewShow stores the place, aspect and drawing flags in shared fields and hooks
 * size changes once. LivePreviewLayout then recomputes each preview view's grid cell, size,
 * margin, z-order and visibility from those fields and the current page size. LivePrepBand and
 * LivePreviewLayout share _prepBand: while a preview is placed, the band only updates that field
 * and LivePreviewLayout adds it to the 3D margin; otherwise the band sets the margin itself. Every
 * real change to the 3D margin is followed by SyncRenderViewPlacement and SyncPlanPlacement, and
 * the remaining helpers pick the live scene id from an environment variable or files on disk.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using NorroRia.Motion.Live;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ライブ駆動「準備」の案内の帯
    private void LivePrepRefit()
    {
        // Captures the guide shown now, so the deferred work below can tell whether it was
        // replaced or cleared before it ran.
        var g = _prepShown;
        if (g == null) return;
        // Runs later on the dispatcher; it clears _prepShown before showing the same guide again
        // with refit: true.
        Dispatcher.Dispatch(() =>
        {
            // If another guide was shown or the guide was cleared in the meantime, this stale
            // refit is dropped.
            if (_prepShown != g) return;
            _prepShown = null;
            LivePrepShow(g, refit: true);
        });
    }
    /// <summary>
    /// 案内の帯（升目（箱）の上）。on= 出すとき。帯の高さ＝升目の高さの
    /// コンパクト=0.62と広い=0.36（最低 140）。
    /// </summary>
    private void LivePrepBand(bool on)
    {
        var gh = Demo3DSurface.Height;
        var widthM = Demo3DSurface.Margin;
        // The outer height counts the current margin, so a band already applied as top margin is
        // counted back into the box.
        double box = gh + widthM.VerticalThickness; // 升目（箱）の高さ
        // Example: a 600-tall box in wide mode gives round(max(140, 216)) = 216, while a 300-tall
        // box gives 108, which is raised to 140; compact mode at 600 gives 372. When the band is
        // off or before layout (box 0), the result is 0.
        double band = on && box > 0
            ? Math.Round(Math.Max(140, box * (LivePrepCompact() ? 0.62 : 0.36)))
            : 0;
        // Changes under one unit are ignored, so repeated calls with a nearly equal box do not
        // churn margins or the log.
        if (Math.Abs(band - _prepBand) < 1.0) return;
        _prepBand = band;
        // With a band, the label is pinned to the top and given the band height less 4; without
        // one, it is centered again with automatic height (-1).
        LiveGuideLabel.VerticalOptions = band > 0
            ? Microsoft.Maui.Controls.LayoutOptions.Start
            : Microsoft.Maui.Controls.LayoutOptions.Center;
        LiveGuideLabel.HeightRequest = band > 0 ? band - 4 : -1; // 案内の帯
        LiveGuideLabel.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        LiveGuideLabel.ZIndex = 50; // 箱の上に重ねる
        // While a preview is placed, LivePreviewLayout owns the 3D margin and adds _prepBand
        // itself, so this method stops after updating the field.
        if (_lpPlace is { })
        {
            LivePreviewLayout();
            return;
        }
        // Only the top margin is replaced by the band; the left, right and bottom margins keep
        // their current values.
        Demo3DSurface.Margin = new Microsoft.Maui.Thickness(
            widthM.Left, band, widthM.Right, widthM.Bottom);
        SyncRenderViewPlacement(); // 3D 景色を箱に寄せる
        SyncPlanPlacement(); // 設計図も
        Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[LivePrep] 案内の帯 {band:0}（3D の升目の高さ {box:0}）"));
    }
    // 短い合図の音（WAV を作って鳴らす）
    private void LivePrepBeep(double hz, double secs = 0.12)
    {
        // Setting EVSALIA_LIVE_BEEP to exactly "0" silences every cue; any other value, or no
        // variable, keeps them.
        if (Environment.GetEnvironmentVariable("EVSALIA_LIVE_BEEP") == "0") return;
        try
        {
            var wav = BeepWav(hz, secs);
            // Each beep builds its own WAV in memory and gets its own player, so overlapping cues
            // do not share state.
            var player = Plugin.Maui.Audio.AudioManager.Current.CreatePlayer(
                new MemoryStream(wav));
            player.Volume = 0.5;
            player.Play();
            _prepBeeps++; // 鳴らした音の数
            // The player is disposed on a background continuation after a fixed 1.5 s delay, which
            // covers the default 0.12 s tone.
            _ = Task.Delay(1500).ContinueWith(__ =>
            {
                try { player.Dispose(); } catch { /* 鳴り終わり同然 */ }
            });
        }
        catch (Exception ex)
        {
            // The post-increment means only the first failure is logged; later failures are only
            // counted.
            if (_prepBeepErrors++ == 0) // 一回だけ
                Log($"[LivePrep] 音を鳴らせない：{ex.GetType().Name}: {ex.Message}");
        }
    }
    // 44100Hz 16bit モノラルの単音の WAV
    private static byte[] BeepWav(double hz, double secs)
    {
        // Example: 0.12 s gives 5292 samples, or 10584 data bytes.
        int n = (int)(44100 * secs);
        using var ms = new MemoryStream(44 + n * 2);
        using (var bw = new BinaryWriter(ms))
        {
            // This writes the standard 44-byte RIFF/WAVE header: the RIFF size is 36 plus the data
            // bytes, followed by a 16-byte fmt chunk with PCM format 1 and one channel.
            bw.Write("RIFF"u8); bw.Write(36 + n * 2);
            bw.Write("WAVE"u8); bw.Write("fmt "u8); bw.Write(16);
            bw.Write((short)1); bw.Write((short)1);
            // The byte rate is 88200 = 44100 samples × 2 bytes; block align 2 and 16 bits per
            // sample match the mono samples written below.
            bw.Write(44100); bw.Write(88200); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data"u8); bw.Write(n * 2);
            int ramp = 441; // 立ち上がり・立ち下がり0.01秒（クリック音を消す）
            for (int i = 0; i < n; i++)
            {
                // The envelope rises linearly over the first 441 samples and falls over the last
                // 441; at i = 220 it is about 0.5. Tones shorter than 0.02 s never reach full
                // level.
                double env = Math.Min(1.0, (double)Math.Min(i, n - 1 - i) / ramp);
                // The amplitude is held at half scale, so samples stay within ±16383 and the cast
                // to short cannot overflow.
                double s = Math.Sin(2 * Math.PI * hz * i / 44100.0) * env * 0.5;
                bw.Write((short)(s * 32767));
            }
        }
        // ToArray is read after the writer has closed the stream; MemoryStream.ToArray still
        // returns the bytes of a closed stream.
        return ms.ToArray();
    }
    // v を 3D の升目と同じ場所に置く
    private void LivePrepPlace(View v)
    {
        // All four grid attachments are copied, so v covers exactly the 3D surface's cell span;
        // the surface's margin is not copied.
        Grid.SetRow(v, Grid.GetRow(Demo3DSurface));
        Grid.SetColumn(v, Grid.GetColumn(Demo3DSurface));
        Grid.SetRowSpan(v, Grid.GetRowSpan(Demo3DSurface));
        Grid.SetColumnSpan(v, Grid.GetColumnSpan(Demo3DSurface));
    }
    // 「準備をやり直す」ボタン
    private void OnLivePrepRedoClicked(object sender, EventArgs e)
    {
        // Does nothing when _ln or its Recv is null.
        var r = _ln?.Recv;
        if (r != null)
        {
            r.RedoPrep();
            Log("[LiveL3] 画面の「準備をやり直す」");
        }
    }
    // ---- LivePreview（撮り画を操作の領域のそばに）----
    // 置き場：EVSALIA_LIVE_PREVIEW_AT=corner|side|popup、ほかは op
    private static LivePreviewPlace LivePreviewPlaceFromEnv()
    {
        // Matching is exact and case-sensitive; an unset variable or any other text falls to Op.
        string v = System.Environment.GetEnvironmentVariable("EVSALIA_LIVE_PREVIEW_AT") ?? "";
        return v switch
        {
            "corner" => LivePreviewPlace.Corner,
            "side" => LivePreviewPlace.Side,
            "popup" => LivePreviewPlace.Popup,
            _ => LivePreviewPlace.Op
        };
    }
    private void LivePreviewShow(LivePreviewPlace place, double aspect,
        bool withImage, string caption)
    {
        // The size handlers are attached only once across repeated shows and are not removed here;
        // after LivePreviewHide clears _lpPlace, they return early.
        if (!_lpHooked)
        {
            _lpHooked = true;
            OpArea.SizeChanged += (_, _) => LivePreviewLayout();
            Demo3DSurface.SizeChanged += (_, _) => LivePreviewLayout();
        }
        _lpPlace = place;
        _lpAspect = aspect;
        _lpClosed = false; // 開くたびに×は解いて出す
        // Without an image the drawable draws dark with only the caption; with one, it mirrors the
        // frame. The old frame is dropped so an earlier image is not drawn.
        _lpDraw.Dark = !withImage;
        _lpDraw.Mirror = withImage; // 鏡写し
        _lpDraw.Caption = caption;
        _lpDraw.Frame = null;
        LiveCameraOverlay.Drawable = _lpDraw;
        LiveCameraHost.IsVisible = withImage; // 画なしの窓では隠す
        LivePreviewLayout();
    }
    /// <summary>画の横÷縦と見出しだけ替える（窓はそのまま）。</summary>
    private void LivePreviewSetAspect(double aspect, string caption)
    {
        // The caption is always replaced, but the layout reruns only when the aspect moves by at
        // least the threshold.
        _lpDraw.Caption = caption;
        if (Math.Abs(aspect - _lpAspect) < 0.2) return;
        _lpAspect = aspect;
        LivePreviewLayout();
    }
    private void LivePreviewHide()
    {
        // Clearing _lpPlace makes LivePreviewLayout and LivePreviewTick return at once until the
        // next show.
        _lpPlace = null;
        LiveCameraHost.IsVisible = false;
        LiveCameraOverlay.IsVisible = false;
        LiveCameraBackdrop.IsVisible = false;
        LiveCameraCloseButton.IsVisible = false;
        LiveCameraShowButton.IsVisible = false;
        OpArea.Margin = new Microsoft.Maui.Thickness(0);
        LiveGuideLabel.Margin = new Microsoft.Maui.Thickness(0);
        _prepBand = 0; // 次の案内で帯を出し直す
        // The 3D margin goes back to zero, which also removes any band; the scene and plan are
        // re-synced only if the margin actually changed.
        if (Demo3DSurface.Margin != new Microsoft.Maui.Thickness(0))
        {
            Demo3DSurface.Margin = new Microsoft.Maui.Thickness(0);
            SyncRenderViewPlacement();
            SyncPlanPlacement();
        }
        // Resetting the logged box size makes the next layout write its log line even if it ends
        // with the same size.
        _lpBox = new Microsoft.Maui.Graphics.Size(0, 0);
    }
    private void OnLiveCameraCloseClicked(object sender, EventArgs e)
    {
        // Closing only hides the preview; the place stays set, so the show button can reopen it
        // with the same layout.
        _lpClosed = true;
        LivePreviewLayout();
    }
    private void OnLiveCameraShowClicked(object sender, EventArgs e)
    {
        _lpClosed = false;
        LivePreviewLayout();
    }
    private void LivePreviewTick(LiveFrame? f)
    {
        // Corner windows are never redrawn per frame, and neither are closed windows or repeated
        // calls with the same frame object.
        if (_lpPlace is not { } || _lpPlace == LivePreviewPlace.Corner ||
            _lpClosed || ReferenceEquals(f, _lpLastFrame))
            return; // 隅の窓／×で畳んだ窓は描き直さない
        var now = Environment.TickCount64 / 1000.0;
        // The preview is invalidated at most once per 0.05 s, about 20 redraws a second; frames
        // that arrive in between are dropped, not queued.
        if (now - _lpInvalidatedAt < 0.05) return; // 再描きは詰める（約20f/s）
        _lpInvalidatedAt = now;
        _lpLastFrame = f;
        _lpDraw.Frame = f;
        LiveCameraOverlay.Invalidate();
    }
    // v を RootGrid の升目に置き、寄せ・大きさ・余白を決める
    private static void LpPut(View v, int row, int col, int rowSpan, int colSpan,
        LayoutOptions horizontal, LayoutOptions vertical, double w, double h, Microsoft.Maui.Thickness m)
    {
        Grid.SetRow(v, row); Grid.SetColumn(v, col);
        Grid.SetRowSpan(v, rowSpan); Grid.SetColumnSpan(v, colSpan);
        v.HorizontalOptions = horizontal; v.VerticalOptions = vertical;
        // A width or height of -1 means automatic size.
        v.WidthRequest = w; v.HeightRequest = h; v.Margin = m;
    }
    private void LivePreviewLayout()
    {
        // Nothing is placed until a place is set and the page has a real size.
        if (_lpPlace is not { } place) return;
        if (Width <= 0 || Height <= 0) return;
        // Aspects of 0.05 or below, including an unset 0, fall back to 0.5625 (width ÷ height, a
        // portrait frame).
        double aspect = _lpAspect > 0.05 ? _lpAspect : 0.5625;
        bool landscape = Landscape;
        int mainRow = Grid.GetRow(Demo3DSurface);
        int mainCol = Grid.GetColumn(Demo3DSurface);
        int mainRowSpan = Grid.GetRowSpan(Demo3DSurface);
        // In landscape, the first column plus spacing belongs to the side column, so it is
        // subtracted from the page width to get the 3D cell width.
        double sideOcc = landscape && RootGrid.ColumnDefinitions.Count > 1
            ? RootGrid.ColumnDefinitions[0].Width.Value + RootGrid.ColumnSpacing : 0;
        // 3D の升目の外寸
        double mainW = Width - RootGrid.Padding.HorizontalThickness - sideOcc;
        double mainH = Demo3DSurface.Height + Demo3DSurface.Margin.VerticalThickness;
        bool opChrome = place == LivePreviewPlace.Op || place == LivePreviewPlace.Popup;
        // Op and Popup both need the control area; when it is hidden, either one falls back to
        // Side.
        if (opChrome && !OpArea.IsVisible) place = LivePreviewPlace.Side; // 操作の領域が隠れているときは 3D の横に
        // dark is true when the preview has an image; it is the inverse of the drawable's Dark
        // flag.
        bool dark = !_lpDraw.Dark; // 画を持つとき
        var mainPad = new Microsoft.Maui.Thickness(0);
        var opPad = new Microsoft.Maui.Thickness(0);
        var labelPad = new Microsoft.Maui.Thickness(0);
        var views = new View[] { LiveCameraHost, LiveCameraOverlay };
        bool spreads = false, closable = false;
        double w, h;
        switch (place)
        {
            // The box is a fixed 192×108 at the bottom-right of the 3D cell, 6 from the edges; the
            // aspect is not used and the 3D keeps its full width.
            case LivePreviewPlace.Corner:
                foreach (var v in views)
                    LpPut(v, mainRow, mainCol, mainRowSpan, 1,
                        LayoutOptions.End, LayoutOptions.End, 192, 108,
                        new Microsoft.Maui.Thickness(0, 0, 6, 6));
                w = 192;
                h = 108;
                break;
            case LivePreviewPlace.Side: // 3D の升目の右に出し、3D はその分を空ける
                {
                    // Example: a portrait cell 400 wide and 500 tall with aspect 0.5625 gives w =
                    // 168 and h = round(298.7) = 299. If h exceeded mainH − 8, it would be capped
                    // and w recomputed from it.
                    w = Math.Round(mainW * (landscape ? 0.38 : 0.42));
                    h = Math.Round(w / aspect);
                    if (h > mainH - 8) { h = mainH - 8; w = Math.Round(h * aspect); }
                    foreach (var v in views)
                        LpPut(v, mainRow, mainCol, mainRowSpan, 1,
                            LayoutOptions.End, LayoutOptions.Center, w, h,
                            new Microsoft.Maui.Thickness(0, 0, landscape ? 6 : 0, 0));
                    // The 3D surface gets a right margin of the box width plus a gap of 12
                    // (landscape) or 6 (portrait), and the guide label gets the same margin.
                    mainPad = new Microsoft.Maui.Thickness(0, 0, w + (landscape ? 12 : 6), 0);
                    labelPad = mainPad;
                    break;
                }
            case LivePreviewPlace.Op: // 操作の領域の行に出し、操作の領域はその分を空ける
                if (!landscape)
                {
                    // 縦向き：高さは操作の領域の実の高さで計り、操作は箱の右へ
                    int opRow = Grid.GetRow(OpArea);
                    // Before the control area has been measured, its height is estimated as the
                    // scroll's requested height plus 20.
                    double bandH = OpArea.Height > 0
                        ? OpArea.Height : OpScroll.HeightRequest + 20;
                    double pageW = Width - RootGrid.Padding.HorizontalThickness;
                    h = Math.Round(bandH);
                    w = Math.Round(h * aspect);
                    // When the width passes the cap, it is clamped and the height is recomputed
                    // from it to keep the aspect.
                    if (w > pageW * 0.5) { w = Math.Round(pageW * 0.5); h = Math.Round(w / aspect); }
                    foreach (var v in views)
                        LpPut(v, opRow, 0, 1, 1,
                            LayoutOptions.Start, LayoutOptions.Start, w, h,
                            new Microsoft.Maui.Thickness(0));
                    // The control area is pushed right by the box width plus 8, so both share the
                    // row.
                    opPad = new Microsoft.Maui.Thickness(w + 8, 0, 0, 0);
                }
                else
                {
                    // 横向き：幅は左の列いっぱい、高さは操作の領域の 0.65 まで。操作は箱の下へ
                    int opRow = Grid.GetRow(OpArea);
                    double cameraL = LandSafeLeft();
                    double sideColW = RootGrid.ColumnDefinitions.Count > 0
                        ? RootGrid.ColumnDefinitions[0].Width.Value : SideColumnWidth;
                    // LandSafeLeft always returns 0, so the box takes the full side-column width.
                    double cameraW = sideColW - cameraL;
                    double bandH = OpArea.Height + OpArea.Margin.VerticalThickness;
                    w = Math.Round(cameraW);
                    h = Math.Round(w / aspect);
                    // Example: a 300-wide column with aspect 0.5625 gives h = 533; with a 400-tall
                    // band this is capped to 260, and w becomes 146.
                    if (bandH > 0 && h > bandH * 0.65)
                    {
                        h = Math.Round(bandH * 0.65);
                        w = Math.Round(h * aspect);
                    }
                    foreach (var v in views)
                        LpPut(v, opRow, 0, 1, 1,
                            LayoutOptions.Start, LayoutOptions.Start, w, h,
                            new Microsoft.Maui.Thickness(cameraL, 0, 0, 0));
                    // The control area moves down by the box height plus 6.
                    opPad = new Microsoft.Maui.Thickness(0, h + 6, 0, 0);
                }
                break;
            default: // LivePreviewPlace.Popup：下地を敷いて重ねて出し、×で畳める
                // Popup lies over a backdrop at a higher z-order and can be folded away with the ×
                // button.
                spreads = true; closable = true;
                if (!landscape)
                {
                    // 縦向き：3D の下の行に重ねる
                    int belowRow = mainRow + 1;
                    // The popup covers every row below the 3D row, and at least one row.
                    int rowSpan = Math.Max(1, RootGrid.RowDefinitions.Count - belowRow);
                    // The available height is the control area plus each visible bar, with row
                    // spacing added for each visible bar.
                    double barsH = (TransportRow.IsVisible ? TransportRow.Height + RootGrid.RowSpacing : 0)
                        + OpArea.Height
                        + (TabBar.IsVisible ? TabBar.Height + RootGrid.RowSpacing : 0);
                    double pageW = Width - RootGrid.Padding.HorizontalThickness;
                    h = Math.Round(barsH - 15);
                    w = Math.Round(h * aspect);
                    if (w > pageW - 15) { w = Math.Round(pageW - 15); h = Math.Round(w / aspect); }
                    LpPut(LiveCameraBackdrop, belowRow, 0, rowSpan, 1,
                        LayoutOptions.Fill, LayoutOptions.Fill, -1, -1, new Microsoft.Maui.Thickness(0));
                    foreach (var v in views)
                        LpPut(v, belowRow, 0, rowSpan, 1, LayoutOptions.Center,
                            LayoutOptions.Center, w, h, new Microsoft.Maui.Thickness(0));
                    LpPut(LiveCameraCloseButton, belowRow, 0, rowSpan, 1, LayoutOptions.End,
                        LayoutOptions.Start, -1, -1, new Microsoft.Maui.Thickness(0, 4, 4, 0));
                }
                else
                {
                    // 横向き：左の列に重ねる
                    int rowSpan = Math.Max(1, RootGrid.RowDefinitions.Count);
                    double ox = LandSafeLeft();
                    double colW = RootGrid.ColumnDefinitions.Count > 0
                        ? RootGrid.ColumnDefinitions[0].Width.Value : SideColumnWidth;
                    w = Math.Round(colW - ox - 8);
                    h = Math.Round(w / aspect);
                    // The box is kept at least 120 shorter than the page, and the width is
                    // recomputed from the capped height.
                    if (h > Height - 120) { h = Math.Round(Height - 120); w = Math.Round(h * aspect); }
                    LpPut(LiveCameraBackdrop, 0, 0, rowSpan, 1,
                        LayoutOptions.Fill, LayoutOptions.Fill, -1, -1, new Microsoft.Maui.Thickness(0));
                    foreach (var v in views)
                        LpPut(v, 0, 0, rowSpan, 1, LayoutOptions.Center,
                            LayoutOptions.Center, w, h, new Microsoft.Maui.Thickness(ox, 0, 0, 0));
                    LpPut(LiveCameraCloseButton, 0, 0, rowSpan, 1, LayoutOptions.End,
                        LayoutOptions.Start, -1, -1, new Microsoft.Maui.Thickness(0, 8, 4, 0));
                }
                break;
        }
        // broad is false after × closes the popup; the box views then hide, the show button
        // appears and all pads collapse to zero.
        bool broad = !_lpClosed;
        // Popup views stack from z 100 upward so they cover the 3D view and the controls; the
        // other places use z 0 to 3.
        int z = spreads ? 100 : 0;
        LiveCameraBackdrop.ZIndex = z;
        LiveCameraHost.ZIndex = z + 1;
        LiveCameraOverlay.ZIndex = z + 2;
        LiveCameraCloseButton.ZIndex = z + 3;
        // The host shows only when there is an image; the overlay never shows in Corner, matching
        // LivePreviewTick, which skips Corner.
        LiveCameraHost.IsVisible = dark && broad;
        LiveCameraOverlay.IsVisible = broad && place != LivePreviewPlace.Corner;
        LiveCameraBackdrop.IsVisible = spreads && broad;
        LiveCameraCloseButton.IsVisible = closable && broad;
        LiveCameraShowButton.IsVisible = closable && !broad;
        if (!broad)
        {
            labelPad = new Microsoft.Maui.Thickness(0);
            mainPad = new Microsoft.Maui.Thickness(0);
            opPad = new Microsoft.Maui.Thickness(0);
        }
        // 案内の帯を出しているときは 3D を帯の分だけ下げる
        if (_prepBand > 0)
            mainPad = new Microsoft.Maui.Thickness(
                mainPad.Left, mainPad.Top + _prepBand, mainPad.Right, mainPad.Bottom);
        // 今の余白の右・下の端数だけ足す
        var curM = Demo3DSurface.Margin;
        // Example: a current right margin of 180.4 adds 0.4 to the new right pad; only the
        // fractional parts of the right and bottom margins carry over.
        mainPad = new Microsoft.Maui.Thickness(mainPad.Left, mainPad.Top,
            mainPad.Right + (curM.Right % 1.0), mainPad.Bottom + (curM.Bottom % 1.0));
        // Each margin is assigned only when it differs, so the 3D re-sync runs only on a real
        // change.
        if (OpArea.Margin != opPad)
            OpArea.Margin = opPad;
        if (LiveGuideLabel.Margin != labelPad)
            LiveGuideLabel.Margin = labelPad;
        if (Demo3DSurface.Margin != mainPad)
        {
            Demo3DSurface.Margin = mainPad;
            SyncRenderViewPlacement(); // 3D 景色を新しい升目に合わせる
            SyncPlanPlacement(); // 設計図も
        }
        // The log line is written only when the effective box size changes; a closed box counts as
        // 0×0.
        var nb = broad ? new Microsoft.Maui.Graphics.Size(w, h) : new Microsoft.Maui.Graphics.Size(0, 0);
        if (nb != _lpBox)
        {
            _lpBox = nb;
            Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[LivePreview] 置き場 {place}（{(landscape ? "横" : "縦")}）・箱 {w:0}×{h:0}（画の横÷縦 {aspect:0.000}）・ページ {Width:0}×{Height:0}・3D の升目 {mainW:0}×{mainH:0}→3D {mainW - mainPad.HorizontalThickness:0}×{mainH:0}・操作の領域の余白 {opPad.Left:0},{opPad.Top:0}{(broad ? "" : "・閉じた")}"));
        }
    }
    // 横向きで左に空ける幅
    private double LandSafeLeft() => 0;
    // ライブのスライドの置き場
    private static string LiveSlidesDir =>
        Path.GetDirectoryName(SceneFilePath(LiveSlidesSceneId))!;
    private static string LiveSlidesSelectionPath =>
        Path.Combine(LiveSlidesDir, "selection.json");
    // EVSALIA_SCENE があればそれ、スライドの場面と選びが揃っていればスライドの場面、ほかは既定の場面
    private static string LiveSceneId()
    {
        // A non-empty EVSALIA_SCENE wins over any files; an empty value counts as unset.
        string? s = Environment.GetEnvironmentVariable("EVSALIA_SCENE");
        if (!string.IsNullOrEmpty(s)) return s;
        // Both the slides scene file and selection.json must exist; if either is missing, the
        // scene is live_stage.
        if (!File.Exists(SceneFilePath(LiveSlidesSceneId)) ||
            !File.Exists(LiveSlidesSelectionPath)) return "live_stage";
        return LiveSlidesSceneId;
    }
    // 既定の見た目（JSON から作る）
    private static System.Text.Json.Nodes.JsonObject LiveDefaultAppearance() =>
        System.Text.Json.Nodes.JsonNode.Parse(LiveDefaultAppearanceJson)!.AsObject();
}
