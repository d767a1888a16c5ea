/*
 * Runs two caption self-checks on the demo page. The preview check opens a scene and may resize
 * the window. It then presses the style button a few times, and for each listed style and overlay
 * item it takes live screenshots with and without captions and renders matching export stills.
 * DiffBox finds the caption box in each pair, and the on-screen and export boxes are compared edge
 * by edge. The second check hands off to CaptionChecksAsync and logs process memory around it.
 * Overlays for the live view are built through a single-entry cache keyed by player, style and
 * size.
 */
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using Microsoft.Maui.Controls;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
	/// <summary>
	/// Both the button and the chips are disabled when there is no player or it has no captions.
	/// The chips highlight the UI override style, and PickScene when there is none.
	/// </summary>
	void RefreshCaptionButton()
	{
		CaptionStyleButton.Text = CaptionButtonLabel;
		CaptionStyleButton.IsEnabled = (_player?.Captions.Count ?? 0) > 0;
		CaptionChips.IsEnabled = CaptionStyleButton.IsEnabled;
		CaptionChips.Select(_uiCaptionStyle ?? PickScene);
	}

	/// <summary>
	/// Failures add to the local ng tally and processing moves on, so a single run reports every
	/// problem. The UI style override is cleared only if the run gets to the end.
	/// </summary>
	async Task CaptionPreviewCheckAsync()
	{
		var inv = CultureInfo.InvariantCulture;
		Log("[CaptionPreview] ===== 画面の字幕の確認 開始 =====");
		var sceneId = Env("ATOI_SCENE", "demo_narrated_captions");
		if (!await OpenSceneAsync(sceneId)) { Log("[CaptionPreview] NG 場面を開けなかった: " + StatusLabel.Text); return; }
		// Clears _running and pauses audio before the check starts placing _clock by hand at each
		// sampled time.
		_running = false;
		PauseAudio();

		/* Resize first, then sample the same card again. A clean post-setup rebuild is allowed; a card
		   that first appears or changes only after the resize remains a failure. */
		var win = Env("ATOI_PREVIEW_WINDOW", "");
		if (!string.IsNullOrEmpty(win) && Window is { } wnd)
		{
			// ATOI_PREVIEW_WINDOW is read as "width,height" in invariant culture, for example
			// "1280,720".
			var wh = win.Split(',');
			if (_player.Captions.FirstOrDefault(c => c.Kind == "caption") is { } cue) _clock = (cue.Start + cue.End) / 2;
			// Waits up to 100 × 100 ms = 10 s for an overlay that is not being rebuilt. After that
			// it carries on regardless.
			for (var i = 0; i < 100 && (_plateBuilding || _captionPlate?.Overlay == null); i++) await Task.Delay(100);
			await Task.Delay(300);
			// The visible count before the resize is logged next to the count 0.3 s after it,
			// which shows whether the card stays across the resize.
			var before = _captionPlate?.VisibleCount ?? 0;
			wnd.Width = double.Parse(wh[0], inv);
			wnd.Height = double.Parse(wh[1], inv);
			await Task.Delay(300);
			Log($"[CaptionPreview] 窓を変える前に見えている板 {before}・変えた 0.3 秒後 {_captionPlate?.VisibleCount ?? 0}（作り直し中 {_plateBuilding}）");
			await Task.Delay(1500);
			Log(string.Format(inv, "[CaptionPreview] 窓 {0}×{1}・描画面 {2:0}×{3:0}（縦横比 {4:0.000}）",
				wnd.Width, wnd.Height, Demo3DSurface.Width, Demo3DSurface.Height, ScreenAspect));
		}
		// Puts the clock in the middle of the cue whose id ends in "/s2": start 4 and end 6 give
		// 5.
		if (_player.Captions.FirstOrDefault(c => c.Id.EndsWith("/s2", StringComparison.Ordinal)) is { } shortCue)
			_clock = (shortCue.Start + shortCue.End) / 2;
		// Press 0 only logs the starting state, and presses 1 to 4 each cycle the style. Each
		// press waits up to 15 s for the overlay style to match CaptionStyleNow.
		for (var press = 0; press <= 4; ++press)
		{
			if (press > 0) OnCycleCaptionStyleClicked(null, EventArgs.Empty);
			for (var i = 0; i < 150 && (_plateBuilding || _captionPlate?.Overlay?.Style != CaptionStyleNow); i++) await Task.Delay(100);
			await Task.Delay(300);
			Log($"[CaptionPreview] ボタン {press} 回：「{CaptionStyleButton.Text}」・板の絵 {_captionPlate?.Overlay?.Style}（{_captionPlate?.Overlay?.Items.Count} 枚）・見えている板 {_captionPlate?.VisibleCount}");
		}

		var outDir = Path.Combine(Path.GetTempPath(), "atoi_demo_caption_preview", sceneId);
		Directory.CreateDirectory(outDir);
		int ng = 0;
		// Percent of the shorter side: the default 0.6 on a 1280×720 frame allows 4.32 pixels.
		var tol = double.Parse(Env("ATOI_CAPTION_PREVIEW_TOL", "0.6"), inv);
		foreach (var style in Env("ATOI_CAPTION_STYLES", "outline,band").Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			_uiCaptionStyle = style;
			RefreshCaptionButton();
			for (var i = 0; i < 150; i++)
			{
				/* After a resize the live overlay may briefly be an old one. Count it as built only once
				   its size matches the preview size again. */
				if (!_plateBuilding && _captionPlate?.Overlay?.Style == style
					&& _plateKey is { } key && PreviewCaptionSize() is var (pw, ph) && key.Item3 == pw && key.Item4 == ph) break;
				await Task.Delay(100);
			}
			// If the 15 s wait times out, this is whatever overlay exists at that moment, which
			// may still be stale.
			var overlay = _captionPlate?.Overlay;
			if (overlay == null)
			{
				Log("[CaptionPreview] NG " + style + "：板ができない");
				ng++;
				continue;
			}
			Log($"[CaptionPreview] {style}：画面の絵 {overlay.FrameWidth}×{overlay.FrameHeight}（{overlay.Items.Count} 枚）");
			var ids = Env("ATOI_CAPTION_PREVIEW_IDS", "");
			// An empty ATOI_CAPTION_PREVIEW_IDS takes every item. Otherwise it is a comma list of
			// cue ids.
			foreach (var item in overlay.Items.Where(p => ids.Length == 0 || ids.Split(',').Contains(p.Cue.Id)))
			{
				var t = (item.Start + item.End) / 2;
				// Style "band", cue "song/l3" and page 1 give "band_song_l3_2". Page 0 gets no
				// suffix.
				var name = style + "_" + item.Cue.Id.Replace('/', '_') + (item.Page > 0 ? $"_{item.Page + 1}" : "");

				_cameraFollowsScene = true; _lastCut = null; _clock = t;

				_captionPreviewHidden = false;
				var onPath = await ScreenShotAsync(Path.Combine(outDir, name + "_画面.png"));

				// The second shot hides the live captions. The flag is turned back off straight
				// away so the page is not left hiding them.
				_captionPreviewHidden = true;
				var offPath = await ScreenShotAsync(Path.Combine(outDir, name + "_画面_字幕なし.png"));
				_captionPreviewHidden = false;

				if (onPath == null || offPath == null)
				{
					Log("[CaptionPreview] NG " + name + "：画面を保存できない");
					ng++;
					continue;
				}

				/* Where the captions show on screen: the difference to the same frame without them. */
				var screen = DiffBox(onPath, offPath);
				if (screen == null)
				{
					Log($"[CaptionPreview] NG {name}：画面に字幕が出ていない（板あり・なしの差が無い、見えている板 {_captionPlate!.VisibleCount}）");
					ng++;
					continue;
				}
				var (screenBox, screenSize) = screen.Value;
				var (sw, sh0) = screenSize;

				/* The same frame as an even-sized export, with and without its captions. */
				var ew = sw & ~1;
				var eh = sh0 & ~1;
				var expOn = Path.Combine(outDir, name + "_書き出し.png");
				var expOff = Path.Combine(outDir, name + "_書き出し_字幕なし.png");
				// The export overlay is built fresh at the export size and does not come from the
				// live cache.
				var expCap = await CaptionOverlay.BuildAsync(_player, style, ew, eh, null);
				bool expFailed = !await ExportStillForCheckAsync(expOn, ew, eh, t, expCap);
				// The caption-free still is rendered only if the captioned one succeeded.
				if (!expFailed) expFailed = !await ExportStillForCheckAsync(expOff, ew, eh, t, null);
				if (expFailed)
				{
					Log("[CaptionPreview] NG " + name + "：書き出しの静止画が書けない");
					ng++;
					continue;
				}
				/* Where the captions show in the export: the difference to the same still without them. */
				var expBox = DiffBox(expOn, expOff);
				if (expBox == null)
				{
					Log("[CaptionPreview] NG " + name + "：書き出しに字幕が無い");
					ng++;
					continue;
				}
				/* Displayed card vs export card: all four edges must line up within the tolerance,
				   given in percent of the shorter side. */
				var rect = screenBox;
				var rectExport = expBox.Value.Box;
				var unit = Math.Min(sw, sh0);
				/* Card differences in pixels: displayed minus export, both edges on each axis. */
				var dl = (rect.Left - rectExport.Left) * sw;
				var dr = (rect.Right - rectExport.Right) * sw;
				var dt = (rect.Top - rectExport.Top) * sh0;
				var db = (rect.Bottom - rectExport.Bottom) * sh0;
				// The worst absolute edge difference over the shorter side: 2.56 / 720 × 100 ≈
				// 0.36%, which passes at 0.6.
				var worst = (new[] { dl, dr, dt, db }).Max(Math.Abs) / unit * 100;
				var okCard = worst <= tol;
				if (!okCard) ng++;
				Log(string.Format(inv, "[CaptionPreview] {0} {1:0.00}秒 {2}×{3}：画面 x {4:0.0}〜{5:0.0}%・y {6:0.0}〜{7:0.0}%／書き出し x {8:0.0}〜{9:0.0}%・y {10:0.0}〜{11:0.0}%／差 左 {12:+0;-0}・右 {13:+0;-0}・上 {14:+0;-0}・下 {15:+0;-0} 画素（最大 短い辺の {16:0.00}%）{17}",
					name, t, sw, sh0,
					rect.Left * 100, rect.Right * 100, rect.Top * 100, rect.Bottom * 100,
					rectExport.Left * 100, rectExport.Right * 100, rectExport.Top * 100, rectExport.Bottom * 100,
					dl, dr, dt, db, worst, okCard ? "OK" : "NG"));
			}
		}
		// Removes the override so the live view goes back to the source's own style.
		_uiCaptionStyle = null;
		RefreshCaptionButton();
		Log("[CaptionPreview] 画 → " + outDir);
		Log($"[CaptionPreview] ===== 画面の字幕の確認 終わり：NG {ng} 件 =====");
	}

	/// <summary>
	/// Returns null when the bridge reports non-zero or writes no file. The source file is deleted
	/// after copying so a later call cannot pick up an old frame.
	/// </summary>
	async Task<string?> ScreenShotAsync(string dst)
	{
		await Task.Delay(512);
		var src = VisualProofPath;
		if (RbfxBridge.SaveVisualProof() != 0 || !File.Exists(src)) return null;
		File.Copy(src, dst, true);
		File.Delete(src);
		return dst;
	}

	/// <summary>Render one still the way the export does, with the given captions baked in.</summary>
	async Task<bool> ExportStillForCheckAsync(string path, int w, int h, double t, CaptionOverlay? captions)
	{
		// A null captions argument produces the caption-free still. Audio and watermark are off.
		var opt = new VideoExportOptions { Width = w, Height = h, Fps = 30, Watermark = false, WithAudio = false, Captions = captions };
		var src = new ExportFrameSource(this) { LipsyncLeadSeconds = 0 };
		_cameraFollowsScene = true; _lastCut = null;
		// The live frame loop is paused during capture, and finally resumes it even if the capture
		// throws.
		PauseFrameLoop();
		try { return (await VideoExporter.CaptureStillAsync(opt, src, t, path, Log)).Ok; }
		finally { ResumeFrameLoop(); }
	}

	/// <summary>Bounding box of the pixels that differ between two same-sized images, as fractions of
	/// their size; null when they do not differ (or do not match in size).</summary>
	static ((double Left, double Top, double Right, double Bottom) Box, (int Width, int Height) Size)? DiffBox(string a, string b)
	{
		using var ia = SixLabors.ImageSharp.Image.Load<Rgba32>(a);
		using var ib = SixLabors.ImageSharp.Image.Load<Rgba32>(b);
		if (ia.Width != ib.Width || ia.Height != ib.Height) return null;
		int w = ia.Width, h = ia.Height;
		// Counts of differing pixels for each row and each column.
		int[] rows = new int[h], cols = new int[w];
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				var p = ia[x, y];
				var q = ib[x, y];
				// A pixel counts as different when any colour channel moves by more than 24. Alpha
				// is ignored.
				if (Math.Abs(p.R - q.R) > 24 || Math.Abs(p.G - q.G) > 24 || Math.Abs(p.B - q.B) > 24)
				{
					rows[y]++;
					cols[x]++;
				}
			}
		/* Ignore stray pixels so antialiasing at the card edge does not stretch the box. */
		int top = Array.FindIndex(rows, n => n >= 4), bot = Array.FindLastIndex(rows, n => n >= 4);
		int l = Array.FindIndex(cols, n => n >= 4), r = Array.FindLastIndex(cols, n => n >= 4);
		// When no row reaches 4 differing pixels the images count as equal. Right and Bottom are
		// exclusive, so columns 100 to 299 of 1000 give 0.1 to 0.3.
		if (top < 0 || l < 0) return null;
		return (((double)l / w, (double)top / h, (double)(r + 1) / w, (double)(bot + 1) / h),
			(w, h));
	}

	/// <summary>
	/// Precedence is the UI override, then the source's style, then "off".
	/// </summary>
	string CaptionStyleNow => _uiCaptionStyle ?? _player?.Source.CaptionStyle ?? "off";
	async Task<CaptionOverlay?> BuildCaptionOverlayAsync(int w, int h)
	{
		if (_player == null || _player.Captions.Count == 0) return null;
		// A cache hit needs the same player instance, style, width and height. There is only one
		// entry, so a new size replaces it.
		if (_captionCache is { } c && ReferenceEquals(c.Item1, _player) && c.Item2 == CaptionStyleNow && c.Item3 == w && c.Item4 == h) return c.Item5;
		try
		{
			// If building fails, the error is logged and null is returned, and the cache keeps its
			// previous entry.
			var overlay = await CaptionOverlay.BuildAsync(_player, CaptionStyleNow, w, h, null);
			_captionCache = (_player, CaptionStyleNow, w, h, overlay);
			Log($"[Captions] {w}×{h}・{overlay.Style}：{overlay.Items.Count} 枚を作り置いた {overlay.BuildMs:0}ms（字体の読み込み {CaptionFont.LoadMs:0}ms）");
			return overlay;
		}
		catch (Exception ex) { Log("[Captions] 字幕を作れない：" + ex.Message); return null; }
	}

	async Task CaptionCheckAsync()
	{
		Log("[Captions] ===== 字幕の確認 開始 =====");
		var sceneId = Env("ATOI_SCENE", "demo_narrated_captions");
		// Read before the scene opens so the log can compare memory across the check.
		var mem0 = ProcessMemory.Read();

		if (!await OpenSceneAsync(sceneId)) { Log("[Captions] NG 場面を開けなかった: " + StatusLabel.Text); return; }
		// Shots are taken only when ATOI_CAPTION_SHOTS is exactly "1". The output folder is named
		// after the scene and the style in effect after opening.
		int ng = await CaptionChecksAsync(sceneId, Env("ATOI_CAPTION_SHOTS", "1") == "1",
			Path.Combine(Path.GetTempPath(), "atoi_demo_captions", sceneId + "_" + CaptionStyleNow));
		var mem = ProcessMemory.Read();
		Log($"[Captions] メモリ：開く前 {mem0.Item2:0}MB → 後 最大 {mem.Item2:0}MB／{ProcessMemory.Describe()}");
		Log($"[Captions] ===== 字幕の確認 終わり：NG {ng} 件 =====");
	}

	/// <summary>
	/// Lyric cues are the ones whose id starts with "song/l", compared ordinally.
	/// </summary>
	static bool IsLyricCue(string id) => id.StartsWith("song/l", StringComparison.Ordinal);
}
