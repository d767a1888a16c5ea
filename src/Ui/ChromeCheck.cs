/*
 * Runs a self-test across the app's Shell pages. RunAsync navigates to each route and checks that
 * every page except demo has its content wrapped in AppChrome. For each page it counts clipped
 * text with LogClipped and captures the page to a PNG in a temp folder. It can then resize the
 * window, repeat the clip check and the captures, and restore the size. Finally it clicks buttons
 * by AutomationId through Press, which polls the Shell location for the expected route. Page
 * failures and clip counts stay local to RunAsync, press failures collect in the static _pressNg,
 * and all are summed in the closing log.
 */
using NorroRia.Localization;
using NorroRia.Pages;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace NorroRia.Ui;

/// <summary>
/// 下の帯・枠・字の欠けの自動点検。
/// 1. 全頁を順に開く。枠が付くか・字が欠けていないかを見て、各頁を png に撮る
/// 2. 窓の幅と高さを変えて同じ頁を開き直し、欠けを見て撮り直す
/// 3. 下の帯・←・歯車を実際に押して歩き、行き先の頁に着いたかを見る
/// 結果はコンソールに出す
/// </summary>
public static class ChromeCheck
{
	/// <summary>
	/// Counts Press calls that never reached their route. It is added to the page NG count only in
	/// the final summary line.
	/// </summary>
	static int _pressNg;     // 押しての NG
	static void Log(string m) => System.Console.WriteLine(m);

	/// <summary>下の帯・枠・字の欠けの点検</summary>
	public static async Task RunAsync()
	{
		// Every run writes into this same folder, so the old PNGs are deleted to keep only this
		// run's captures.
		var dir = Path.Combine(Path.GetTempPath(), "atoi_ui_chrome");
		Directory.CreateDirectory(dir);
		// 前回の画を消す
		foreach (var f in Directory.GetFiles(dir, "*.png")) File.Delete(f);
		Log($"[UiChrome] ===== 開始：下の帯 {AppChrome.TabTitles()}・言葉 {(Str.IsEnglish ? "en" : "ja")} =====");
		await Task.Delay(2500);    // 立ち上がりを待つ

		// ------ 帯にある全頁を順に開く ------
		int clipped = 0, ng = 0;   // 字の欠けの数・頁の NG の数
		// Only the exact value "1" drops the 3D pages. Unset or any other value keeps them.
		bool no3d = Environment.GetEnvironmentVariable("ATOI_UICHROME_NO3D") == "1";
		// 撮る頁——3D の頁（makeup・demo）は ATOI_UICHROME_NO3D=1 で外す
		var pages = no3d
			? new[] { "home", "actor", "assets", "dataManagement", "settings" }
			: new[] { "home", "actor", "assets", "dataManagement", "settings", "makeup", "demo" };
		foreach (var path in pages)
		{
			var wall = System.Diagnostics.Stopwatch.StartNew();
			await Shell.Current.GoToAsync($"//{path}");
			// The wait is 6 s for makeup and demo and 1.5 s for other pages. It falls inside the
			// elapsed time logged below.
			await Task.Delay(path == "makeup" || path == "demo" ? 6000 : 1500);  // 3D の頁は開くのに時がかかる
			if (Shell.Current.CurrentPage is not ContentPage page) { Log($"[UiChrome] NG {path}：頁が無い"); ng++; continue; }
			// デモ以外の頁は枠（AppChrome）で包む
			bool wantWrap = path != "demo";
			// `is` binds tighter than `!=`, so this is NG when the wrap state differs from what is
			// wanted: demo must be bare, every other page wrapped.
			if (wantWrap != page.Content is AppChrome)
			{
				Log($"[UiChrome] NG {path}：枠が{(page.Content is AppChrome ? "ある" : "無い")}");
				ng++;
			}
			var wrap = page.Content as AppChrome;
			var placement = wrap?.Placement ?? "枠なし（自分の上の帯）";
			var labels = page.GetVisualTreeDescendants()
				.OfType<Label>().Where(l => l.IsVisible && !string.IsNullOrEmpty(l.Text)).ToList();
			// Groups the font family of each visible, non-empty label, with null shown as default,
			// and orders the groups by count, e.g. "X 12・（既定） 3".
			var fonts = string.Join("・", labels.Select(l => l.FontFamily ?? "（既定）")
				.GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count()}"));
			var clip = LogClipped(page, path);
			clipped += clip;
			Log($"[UiChrome] {path}：題「{page.Title}」・{placement}・頁 {page.Width:0}×{page.Height:0}・字の形 {fonts}・字の欠け {clip}・{wall.ElapsedMilliseconds} ms");
			await Save(page, dir, path);
		}

		// ------ 窓の幅と高さを変えて開き直す ------
		var rotate = Environment.GetEnvironmentVariable("ATOI_UICHROME_ROTATE") != "0";
		if (rotate)
		{
			var win = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
			// Without a window both sizes are 0, and RequestOrientation then does nothing.
			var (oldW, oldH) = (win?.Width ?? 0, win?.Height ?? 0);
			ChromeCheck.RequestOrientation(false, win);
			await Task.Delay(2500);
			// Only the non-3D pages are reopened in the resized window.
			pages = new[] { "home", "actor", "assets", "dataManagement", "settings" };
			foreach (var path in pages)
			{
				await Shell.Current.GoToAsync($"//{path}");
				await Task.Delay(1500);
				// Unlike the first pass, a missing ContentPage is skipped here without counting
				// NG.
				if (Shell.Current.CurrentPage is not ContentPage r) continue;
				var clip = LogClipped(r, $"{path}（向きを変えた）");
				clipped += clip;
				Log($"[UiChrome] 向きを変えた {path}：{(r.Content as AppChrome)?.Placement ?? "枠なし"}・頁 {r.Width:0}×{r.Height:0}・字の欠け {clip}");
				await Save(r, dir, path + "_rot");
			}
			ChromeCheck.RequestOrientation(true, win, (oldW, oldH));
			await Task.Delay(2500);
			// Every Press below clicks a button found on the current page. The order therefore
			// matters: each expected route is the page holding the next button.
			await Shell.Current.GoToAsync("//home");  // 押しての点検を home から始める
			await Task.Delay(1500);
		}

		// ------ 押して歩く ------
		if (!no3d) await Press("demo の ←", () => DemoPage.Instance?.PressBackHome(), "//home");
		await Press("下の帯 アクター", () => ChromeCheck.Click(Shell.Current.CurrentPage, "tab_actor"), "//actor");
		await Press("下の帯 アセット", () => ChromeCheck.Click(Shell.Current.CurrentPage, "tab_assets"), "//assets");
		await Press("下の帯 アクター（戻す）", () => ChromeCheck.Click(Shell.Current.CurrentPage, "tab_actor"), "//actor");
		if (!no3d)
		{
			await Press("アクターの メイク", () => ChromeCheck.Click(Shell.Current.CurrentPage, "actor_makeup"), "//makeup");
			await Press("メイクの ←", () => ChromeCheck.Click(Shell.Current.CurrentPage, "chrome_back_makeup"), "//actor");
		}
		await Press("右上の歯車", () => ChromeCheck.Click(Shell.Current.CurrentPage, "chrome_settings_actor"), "//settings");
		await Press("設定の ←", () => ChromeCheck.Click(Shell.Current.CurrentPage, "chrome_back_settings"), "//actor");
		await Press("下の帯 スタジオ", () => ChromeCheck.Click(Shell.Current.CurrentPage, "tab_home"), "//home");

		Log($"[UiChrome] 画の置き場：{dir}");
		// NG adds page and press failures. The clip count covers both the normal and the resized
		// passes.
		Log($"[UiChrome] まとめ：NG {ng + _pressNg}・字の欠け {clipped}");
		Log("[UiChrome] ===== 終わり =====");
	}

	/// <summary>
	/// A capture failure is logged and swallowed so the remaining pages still get captured. Null
	/// content or a null capture writes no file.
	/// </summary>
	static async Task Save(ContentPage page, string dir, string name)
	{
		try
		{
			var v = page.Content;
			if (v != null)
			{
				// 撮れなくても残りを撮る
				var shot = await v.CaptureAsync();
				if (shot != null)
				using (var s = await shot.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png, 100))
				using (var fs = File.Create(Path.Combine(dir, name + ".png"))) await s.CopyToAsync(fs);
			}
		}
		catch (Exception ex) { Log($"[UiChrome] {name}：画を撮れない {ex.Message}"); }
	}

	/// <summary>撮って一時フォルダの下に置く（戻りは画の場所。撮れなければ null）</summary>
	internal static async Task<string?> SaveShot(VisualElement el, string sub, string name)
	{
		// Unlike Save, this creates its own folder and reports the file path, or null on any
		// failure.
		var dir = Path.Combine(Path.GetTempPath(), sub);
		try
		{
			Directory.CreateDirectory(dir);
			var path = Path.Combine(dir, name + ".png");
			var shot = await el.CaptureAsync();
			if (shot == null) return null;
			using (var s = await shot.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png, 100))
			using (var fs = File.Create(path)) await s.CopyToAsync(fs);
			return path;
		}
		catch (Exception ex) { Log($"[UiChrome] {name}：画を撮れない {ex.Message}"); return null; }
	}

	/// <summary>向きを変える（縦でないときは窓を 650×1074 に、縦に戻すときは元の大きさに）</summary>
	internal static void RequestOrientation(bool portrait, Microsoft.Maui.Controls.Window? win, (double W, double H)? restore = null)
	{
		if (win == null) return;
		// Any non-portrait request sets 650×1074. Restoring needs a saved width above 0, so the
		// (0, 0) saved without a window leaves the size unchanged.
		if (!portrait) { win.Width = 650d; win.Height = 1074d; }
		else if (restore is { } r && r.W > 0) { win.Width = r.W; win.Height = r.H; }
	}

	/// <summary>押して、行き先の頁に着いたかを見る</summary>
	static async Task Press(string what, Action press, string want)
	{
		press();
		var now = "";
		// 行き先に着くまで待つ
		for (var i = 0; i < 60; i++) { await Task.Delay(100); now = Shell.Current.CurrentState.Location.OriginalString; if (now.StartsWith(want, StringComparison.Ordinal)) break; }
		await Task.Delay(1500);
		// Judged on the last polled location, taken before the 1.5 s settle wait.
		var ok = now.StartsWith(want, StringComparison.Ordinal);
		if (!ok) _pressNg++;
		Log($"[UiChrome] {(ok ? "OK" : "NG")} {what} → {now}");
	}

	/// <summary>ボタンの AutomationId で押す</summary>
	static void Click(Page? page, string automationId)
	{
		// Only the first Button with this id anywhere in the tree is used. A missing button logs
		// NG but does not increase _pressNg.
		var btn = page?.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(x => x.AutomationId == automationId);
		if (btn == null) { Log($"[UiChrome] NG ボタン {automationId} が無い"); return; }
		((IButtonController)btn).SendClicked();
	}

	/// <summary>
	/// 字の欠けの検査（戻りは欠けの数）。見えている Button・Label の字を量り、
	/// 一行のものは幅、折り返すものは高さが収まるかを見る。
	/// デモ頁がわざと切っているもの・アイコンの字（FluentUI）・skipView が外すものは見ない
	/// </summary>
	internal static int LogClipped(Element page, string where, string tag = "[UiChrome]", Func<View, bool>? skipView = null)
	{
		int count = 0;
		// Intended truncations are excluded only when the page itself is a DemoPage.
		var designed = (page as DemoPage)?.DesignedTruncation.ToHashSet() ?? new HashSet<View>();
		foreach (var v in page.GetVisualTreeDescendants().OfType<View>().Where(v => v is Button || v is Label))
		{
			// Views with a zero size have not been laid out yet and are not judged.
			if (!ChainVisible(v) || v.Width <= 0 || v.Height <= 0 || designed.Contains(v)) continue;
			if (skipView != null && skipView(v)) continue;
			var text = v is Button b ? b.Text : v is Label l ? l.Text : null;
			if (string.IsNullOrEmpty(text)) continue;
			if (v is Button { FontFamily: "FluentUI" } || v is Label { FontFamily: "FluentUI" }) continue;
			var mode = v is Button bb ? bb.LineBreakMode : v is Label ll ? ll.LineBreakMode : LineBreakMode.WordWrap;
			// Only WordWrap and CharacterWrap can wrap. Every other mode, including the truncating
			// ones, is checked as one line.
			bool singleLine = mode is not (LineBreakMode.WordWrap or LineBreakMode.CharacterWrap);
			// A single line is measured at infinite width to get its full length. Wrapping text is
			// measured at its current width plus margins, so extra lines show up as extra height.
			var measured = ((IView)v).Measure(singleLine ? double.PositiveInfinity : v.Width + v.Margin.HorizontalThickness, double.PositiveInfinity);
			((IView)v).InvalidateMeasure();
			// The measured size includes the margins, so they are subtracted to compare with Width
			// and Height.
			var w = measured.Width - v.Margin.HorizontalThickness;
			var h = measured.Height - v.Margin.VerticalThickness;
			// Slack is 1 in width and 10 in height. For example, a 100-wide label measuring 101.5
			// is NG while 100.8 passes, and a 40-high wrapped label passes up to 50.
			if (singleLine ? w > v.Width + 1 : h > v.Height + 10)
			{
				count++;
				Log($"{tag} NG 字の欠け（{where}）：「{text.Replace('\n', '⏎')}」{(singleLine ? $"幅 {w:0}＞{v.Width:0}" : $"高さ {h:0}＞{v.Height:0}")}（{v.GetType().Name}・{mode}）");
			}
		}
		return count;
	}

	/// <summary>選び（Picker）の欠けの検査。WidthRequest を外して中身の幅を量り、元に戻す</summary>
	internal static int LogClippedPickers(Element page, string where, string tag = "[UiChrome]")
	{
		int count = 0;
		foreach (var p in page.GetVisualTreeDescendants().OfType<Picker>())
		{
			if (!ChainVisible(p) || p.Width <= 0 || p.Height <= 0) continue;
			// Uses the selected item's string first, then the item at SelectedIndex if that index
			// is in range, then the Title.
			var text = p.SelectedItem?.ToString()
				?? (p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : p.Title);
			if (string.IsNullOrEmpty(text)) continue;
			var req = p.WidthRequest;
			// Removes WidthRequest so that the measure reports the content's own width, and
			// restores it right after.
			if (req >= 0) p.WidthRequest = -1;
			var measured = ((IView)p).Measure(double.PositiveInfinity, p.Height + p.Margin.VerticalThickness);
			if (req >= 0) p.WidthRequest = req;
			((IView)p).InvalidateMeasure();
			var w = measured.Width - p.Margin.HorizontalThickness;
			// Written as a negation so that a NaN width also counts as clipped.
			if (!(w <= p.Width + 1))
			{
				count++;
				Log($"{tag} NG 字の欠け（{where}）：選びの「{text}」幅 {w:0}＞{p.Width:0}（Picker{(req >= 0 ? $"・WidthRequest {req:0}" : "")}）");
			}
		}
		return count;
	}

	/// <summary>自分と親がすべて見えているか</summary>
	internal static bool ChainVisible(this Element e)
	{
		// Walks up to the root. Any invisible VisualElement on the way hides the element, and
		// non-visual parents are ignored.
		for (var x = e; x != null; x = x.Parent)
			if (x is VisualElement ve && !ve.IsVisible) return false;
		return true;
	}
}
