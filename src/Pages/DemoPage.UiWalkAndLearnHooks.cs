/*
 * Runs scripted walks through the page's UI and reports layout and frame-time problems to the log,
 * plus hooks that let checks read and drive the learning session. LogClipped measures each visible
 * Button or Label against its laid-out size. PanelsWalkAsync opens panels by sending clicks and
 * sums LogClipped with its own count of controls shorter than 44. FullViewWalkAsync and
 * RotateWalkAsync mark the current length of _frameDts before toggling full view or resizing, then
 * read only the frame intervals recorded after that mark. AddLearnRowsAsync inserts learning rows
 * into the tailor sections that TailorSection maps, and the Press/Text hooks find those rows again
 * by their "learn_row" ClassId.
 */
using NorroRia.Rbfx;
using NorroRia.Studio;
using Microsoft.Maui.Controls.Shapes;
using System.Diagnostics;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages
{
	public partial class DemoPage
	{
		// 字の欠けを調べる（動作確認用。欠けた数を返す）
		int LogClipped(string where)
		{
			int n = 0;
			// Each visible Button or Label is checked by measuring its text again and comparing
			// the result with its current Width and Height.
			foreach (View v in LayoutDescendants(RootGrid).OfType<View>()
				.Where(v => (v is Button || v is Label) && ChainVisible(v)))
			{
				if (v == StatusLabel || v == TopSceneName
					|| v == SceneInfoLabel) continue;
				// A view with no width or height has no laid-out area to compare against, so it is
				// skipped.
				if (v.Width <= 0 || v.Height <= 0) continue;
				// Text is null when VisibleBounds finds the view scrolled out of an enclosing
				// ScrollView, so the check below skips it.
				string? t = VisibleBounds(v) == null ? null
					: v is Button b ? b.Text
					: v is Label lb ? lb.Text : null;
				if (string.IsNullOrEmpty(t)) continue;
				LineBreakMode mode = v is Button bb ? bb.LineBreakMode
					: v is Label ll ? ll.LineBreakMode : LineBreakMode.WordWrap;
				// Wrapping text grows downward, so it is measured at the view's width and compared
				// on height. Non-wrapping text is measured with unlimited width and compared on
				// width.
				bool wrap = mode == LineBreakMode.WordWrap
					|| mode == LineBreakMode.CharacterWrap;
				Size m = ((IView)v).Measure(
					wrap ? v.Width : double.PositiveInfinity,
					double.PositiveInfinity);
				((IView)v).InvalidateMeasure();   // 測ったのが残らないように
				// The 0.5 and 1 margins absorb rounding. For example, a wrapped label 20 high that
				// measures 20.4 passes, but one that measures 20.6 is counted.
				bool short_ = wrap
					? m.Height > v.Height + 0.5
					: m.Width > v.Width + 1;
				if (short_)
				{
					n++;
					Log($"[UiWalk] NG 字の欠け（{where}）：「{t.Replace('\n', '⏎')}」"
						+ (wrap
							? $"高さ {m.Height:0}＞{v.Height:0}"
							: $"幅 {m.Width:0}＞{v.Width:0}")
						+ $"（{v.GetType().Name}・{mode}）");
				}
			}
			return n;
		}

		// 🔧 区画ごとの歩き。ボタンを押して回る。
		async Task PanelsWalkAsync(string root)
		{
			// Both totals are updated by the local Check function through its closure, so they sum
			// over every panel visited.
			int clip = 0, low = 0;
			ShowTab("set"); OnOpenSetEditorClicked(null, EventArgs.Empty);
			await Check("set_editor"); OnCloseSetEditorClicked(null, EventArgs.Empty);

			ShowTab("voice"); OnOpenRecordClicked(null, EventArgs.Empty);
			await Check("record");
			await CloseRecordPanelAsync(false);

			ShowTab("scene"); await TapAsync(TemplateButton); await Check("template");
			var tplRow = TemplateList.Children.OfType<Layout>()
				.SelectMany(l => l.Children.OfType<Button>()).FirstOrDefault();
			// With no button row in the template list, the form step is skipped and the back
			// button is pressed only once.
			if (tplRow != null)
			{
				// 使う → 台帳の用紙
				await TapAsync(tplRow); await Check("template_form");
				await TapAsync(TemplateBackButton);
			}
			await TapAsync(TemplateBackButton);

			ShowTab("move"); await TapAsync(EditButton); await Check("edit");
			OnEditBackClicked(null, EventArgs.Empty);

			ShowTab("scene"); await TapAsync(ScenesButton); await Check("scenes");
			OnScenesBackClicked(null, EventArgs.Empty);

			ShowTab("scene");
			await Task.Delay(500);
			Log($"[UiWalk] 区画 5 つ：字の欠け {clip}・高さ 44 未満 {low}");
			return;

			// 押して、走った仕事が終わるまで待つ。
			async Task TapAsync(Button button)
			{
				// Resetting _uiTask before the click means the await waits only for work the click
				// handler stores there. If the handler stores nothing, the await finishes at once.
				_uiTask = Task.CompletedTask;
				((IButtonController)button).SendClicked();
				await _uiTask;
			}

			async Task Check(string name)
			{
				// The half-second delay comes before any measuring, so the newly shown panel is
				// laid out first.
				await Task.Delay(500);
				clip += LogClipped(name);
				foreach (var v in LayoutDescendants(RootGrid).OfType<View>().Where(v =>
					(v is Button || v is Label || v is Microsoft.Maui.Controls.Switch || v is Entry
						|| v is Picker || v is ActivityIndicator) && ChainVisible(v)))
				{
					if (v.Width <= 0 || v.Height <= 0) continue;
					// An ActivityIndicator is judged by its smaller side. For example, a 60×40
					// indicator gives 40 and is counted as low.
					double h = v is ActivityIndicator ? Math.Min(v.Width, v.Height) : v.Height;
					// 43.5 rather than 44 lets controls that are 44 high but rounded slightly
					// below still pass.
					if (h < 43.5)
					{
						low++;
						string t = v is Button b ? b.Text
							: v is Label l ? l.Text
							: v.GetType().Name;
						Log($"[UiWalk] NG 高さ {h:0}（{name}）：「{Snip(t)}」"
							+ $"（{v.GetType().Name}）");
					}
				}
			}
		}

		// 窓をはみ出ていないかも見る
		static Rect? VisibleBounds(VisualElement v)
		{
			// The rectangle is narrowed by each ScrollView ancestor in turn. Null means it is
			// clipped away entirely or down to a sliver 1 or less wide or high.
			Rect r = BoundsInWindow(v);
			for (Element? p = v.Parent; p != null; p = p.Parent)
			{
				if (p is not ScrollView sc) continue;
				Rect s = BoundsInWindow(sc);
				if (!r.IntersectsWith(s)) return null;
				r = r.Intersect(s);
				if (r.Width <= 1 || r.Height <= 1) return null;
			}
			return r;
		}

		// 切り替えてから 1 秒のコマの刻み（ミリ秒）
		static List<double> FrameMsSince(List<double> dts, int mark)
			=> dts.Skip(mark).Select(d => d * 1000).ToList();

		async Task FullViewWalkAsync()
		{
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			string kind = Landscape ? "畳む" : "全画面";
			Log($"[UiWalk] {kind}：始め 3D {Dbg3D()}・列 {(Landscape ? RootGrid.ColumnDefinitions[0].Width.Value : 0):0}・つまみ {SceneSlider.Width:0}×{SceneSlider.Height:0}・時刻「{SceneTimeLabel.Text}」{SceneTimeLabel.Width:0}×{SceneTimeLabel.Height:0}{Surface3DInWindowText()}");
			Log($"[UiWalk] 再生の列：TransportRow {V(TransportRow)}・TransportSlider {V(TransportSlider)} 余白 {TransportSlider.Margin.Left:0}/{TransportSlider.Margin.Right:0}・つまみ {V(SceneSlider)}・時刻 {V(SceneTimeLabel)}・再生 {V(PlayButton)}・畳む {V(FullViewButton)}・ボタンの列 {V(TransportButtons)}・AR {V(ArEnterButton)} 見える {ArEnterButton.IsVisible}・TopBar {V(TopBar)}・TabBar {V(TabBar)}・OpArea {V(OpArea)}・RootGrid 余白 {RootGrid.Padding.Left:0},{RootGrid.Padding.Top:0}");
			for (int i = 0; i < 3; i++)
			{
				foreach (bool big in new[] { true, false })
				{
					// The mark is taken before the click, so dts holds only intervals recorded
					// after the switch.
					int mark = _frameDts.Count;
					// In landscape, the "back" half of each round uses RailOpenButton. In
					// portrait, a second FullViewButton click toggles back.
					if (big) ((IButtonController)FullViewButton).SendClicked();
					else if (Landscape) ((IButtonController)RailOpenButton).SendClicked();
					else ((IButtonController)FullViewButton).SendClicked();
					await Task.Delay(1000);
					var dts = FrameMsSince(_frameDts, mark);
					// The largest of the first six intervals after a switch is logged separately
					// from the one-second average.
					var first6 = dts.Take(6).ToList();
					string rail = Landscape
						? $"・帯 {(RailBar.IsVisible ? "見える" : "隠れている")}（{string.Join("／", LayoutDescendants(RailBar).OfType<Button>().Where(ChainVisible).Select(b => $"{b.Text}={b.Width:0}×{b.Height:0}"))}）"
						: "";
					Log(string.Create(inv,
						$"[UiWalk] {kind} {i + 1} 回目 {(big ? (Landscape ? "畳んだ" : "全画面") : (Landscape ? "開いた" : "戻した"))}：3D {Dbg3D()}{rail}・切り替え後の 6 コマの最大 {(first6.Count > 0 ? first6.Max() : 0.0):0.0}ms・1 秒の平均 {(dts.Count > 0 ? dts.Average() : 0.0):0.0}ms（{dts.Count} 間隔）"));
					// The rail buttons are checked, and the screenshot taken, only on the first
					// landscape collapse.
					if (i == 0 && big && Landscape)
					{
						var bad = LayoutDescendants(RailBar).OfType<Button>()
							.Where(b => ChainVisible(b) && b.Height < 43.5).ToList();
						Log($"[UiWalk] 帯のボタン 44 未満 {bad.Count}{Surface3DInWindowText()}");
						await ShotAsync("rail");
					}
				}
			}
		}

		// 画面の方向を回す歩き。回したあとのページの寸法とコマの刻みを記録する。
		// 🔧 戻り値は「デスクトップか」。
		async Task<bool> RotateWalkAsync()
		{
			// These baselines are compared at the end, so the summary covers only this walk.
			int init0 = RbfxInitCount, sw0 = _orientationSwitches;
			OnRewindClicked(null, EventArgs.Empty);
			if (!_running) OnPlayClicked(null, EventArgs.Empty);
			// デスクトップは窓の大きさを変えて回す（窓の角度は動かせない）。
			bool desktop = OperatingSystem.IsMacCatalyst()
				|| OperatingSystem.IsWindows();
			// Desktop uses four window sizes. Other platforms get seven stops alternating portrait
			// and landscape: 縦1, 横1, 縦2, 横2, 縦3, 横3, 縦4.
			var stops = desktop
				? new[] {
					("1280×800", false, 1280.0, 800.0),
					("900×860", false, 900.0, 860.0),
					("760×900", true, 760.0, 900.0),   // 縦長にして戻す
					("1280×800", false, 1280.0, 800.0) }
				// 縦横を三度ずつ回し、最後を縦で終える
				:
				(from i in Enumerable.Range(0, 3)
				 from c in new[] { ($"縦{i + 1}", true, 0.0, 0.0),
								   ($"横{i + 1}", false, 0.0, 0.0) }
				 select c).Append(("縦4", true, 0.0, 0.0)).ToArray();
			foreach (var (name, p, w, h) in stops)
			{
				int before = _orientationSwitches;
				int mark = _frameDts.Count;
				// RequestUiOrientation also works by resizing the window, so both branches end in
				// SetUiWindowSize.
				if (desktop) SetUiWindowSize(w, h); else RequestUiOrientation(p);
				await Task.Delay(3000);
				var dts = FrameMsSince(_frameDts, mark);
				Log($"[UiWalk] 回す {name} の枠：{SafeAreaText()}{Surface3DInWindowText()}");
				Log(string.Create(
					System.Globalization.CultureInfo.InvariantCulture,
					$"[UiWalk] 回す {name}：{(Landscape ? "横" : "縦")}・ページ {Width:0}×{Height:0}・窓 {Window?.Width ?? 0:0}×{Window?.Height ?? 0:0}・3D {Demo3DSurface.Width:0}×{Demo3DSurface.Height:0}・この間の切り替え {_orientationSwitches - before} 回・3D の初期化 {RbfxInitCount} 回・3 秒の最大 {(dts.Count > 0 ? dts.Max() : 0.0):0.0}ms・平均 {(dts.Count > 0 ? dts.Average() : 0.0):0.0}ms"));
			}
			// The walk is reported OK only when RbfxInitCount did not change, meaning no stop
			// caused the 3D view to be initialised again.
			Log($"[UiWalk] {(RbfxInitCount == init0 ? "OK" : "NG")} 回す：切り替え {_orientationSwitches - sw0} 回・3D の初期化 {init0} → {RbfxInitCount} 回・再生中 {_running}");
			return desktop;
		}

		async Task ShotAsync(string name)
		{
			try
			{
				var shot = await RootGrid.CaptureAsync();
				// A null capture returns without logging anything.
				if (shot == null) return;
				// An exception anywhere in saving the image is caught below and logged with the
				// shot's name instead of being thrown.
				string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "atoi_ui_walk");
				using var stream = await shot.OpenReadAsync(ScreenshotFormat.Png);
				using var f = File.Create(System.IO.Path.Combine(dir, name + ".png"));
				await stream.CopyToAsync(f);
				Log($"[UiWalk] 画 {name}：{shot.Width}×{shot.Height}");
			}
			catch (Exception ex) { Log("[UiWalk] 画を撮れない " + name + ": " + ex.Message); }
		}

		// 🔧 縦向きの指定は広い窓では効かない。窓の大きさを
		//   変えて回す（縦 650×1074、横 1280×800）
		bool RequestUiOrientation(bool portrait)
		{
			// Portrait gives 650×1074 and landscape gives 1280×800. The method always returns
			// true.
			SetUiWindowSize(portrait ? 650 : 1280, portrait ? 1074 : 800);
			return true;
		}

		void SetUiWindowSize(double w, double h)
		{
			Window? win = Window;
			// Without a window, the size is left unchanged.
			if (win == null) return;
			win.Width = w; win.Height = h;
		}

		string SafeAreaText()
		{
			return "";
		}

		void PlaceArEnterButton(bool landscape)
		{
			// In landscape the button sits in TransportRow at row 2, column 0, filling its cell.
			// In portrait it sits in TransportButtons at row 0, column 3, aligned to the end.
			var host = landscape ? TransportRow : TransportButtons;
			// The button is removed from its old layout only when that layout is a different host.
			// If it is already in the host, the Add below is skipped.
			if (ArEnterButton.Parent is Layout old && old != host)
				old.Remove(ArEnterButton);
			if (ArEnterButton.Parent == null) host.Add(ArEnterButton);
			if (landscape)
			{
				Grid.SetRow(ArEnterButton, 2); Grid.SetColumn(ArEnterButton, 0);
				Grid.SetColumnSpan(ArEnterButton, 1);
				ArEnterButton.HorizontalOptions = LayoutOptions.Fill;
			}
			else
			{
				Grid.SetRow(ArEnterButton, 0); Grid.SetColumn(ArEnterButton, 3);
				Grid.SetColumnSpan(ArEnterButton, 1);
				ArEnterButton.HorizontalOptions = LayoutOptions.End;
			}
		}

		// ---------- 学習会 ----------
		// 検査が見るもの

        internal bool LearnOn => _learn is not null;
		internal string? LearnIdForCheck => _learn?.Id;
        internal bool LearnFromTailorForCheck => _learnTailorKeep is not null;
        /// <summary>
        /// The session counts as done once the clock is within 0.7 s of the player's length.
        /// </summary>
        internal bool LearnDoneForCheck
			=> _learn is not null && _player is not null
			&& _clock >= _player.LengthSeconds - 0.7;
        internal double LearnClockForCheck => _clock;
        internal double LearnLengthForCheck => _player?.LengthSeconds ?? 0;
        internal bool LearnChromeForCheck
			=> !TabBar.IsVisible
			&& !TransportRow.IsVisible
			&& !TabExportButton.IsVisible
			&& !TabSceneButton.IsVisible
			&& BackHomeButton.IsVisible
			&& SecLearn.IsVisible;
		// 検査用：主のボタンを押す
		internal void PressLearnPrimaryForCheck() { ((IButtonController?)_learnPrimary)?.SendClicked(); }
		// 検査用：もう一度
		internal void PressLearnAgainForCheck() { ((IButtonController?)_learnAgain)?.SendClicked(); }
		// 検査用：仕立てタブの学習の行を押す
		internal bool PressLearnRowForCheck(string tab)
		{
			Layout? sec = TailorSection(tab);
			if (sec == null) return false;
			// The row is found by the ClassId that AddLearnRowsAsync gives it. The first such
			// button in the section is used.
			var b = sec.Children.OfType<Button>()
				.FirstOrDefault(b => b.ClassId == "learn_row");
			if (b == null) return false;
			((IButtonController)b).SendClicked(); return true;
		}
		internal string? LearnRowTextForCheck(string tab)
		{
			Layout? sec = TailorSection(tab);
			if (sec == null) return null;
			return sec.Children.OfType<Button>()
				.FirstOrDefault(b => b.ClassId == "learn_row")?.Text;
		}

		/// <summary>
		/// An unknown tab yields null, so the hooks above return false or null and
		/// AddLearnRowsAsync skips the entry.
		/// </summary>
		VerticalStackLayout? TailorSection(string tab) => tab switch
		{
			"a_face" => SecAFace,
			"a_makeup" => SecAMakeup,
			"a_hair" => SecAHair,
			"a_wear" => SecAWear,
			"a_body" => SecABody,
			_ => null,
		};

		// 仕立てタブに学習の行を置く。タブのない見本には置かない。
		async Task AddLearnRowsAsync()
		{
			foreach (LearnCatalog.Entry e in await LearnCatalog.LoadAsync())
			{
				// Catalog entries without a tab get no row.
				if (e.Tab == null) continue;
				Layout? sec = TailorSection(e.Tab);
				if (sec == null) continue;
				var entry = e;
				var b = new Button
				{
					Text = Localization.Str.Learn_TabRow(e.Name.Value, e.Seconds),
					ClassId = "learn_row",
					AutomationId = "learn_row_" + e.Id,
					FontSize = 13, FontAttributes = FontAttributes.Bold,
					TextColor = Ui.Theme.Accent,
					BackgroundColor = Colors.Transparent, BorderWidth = 0,
					Padding = new Thickness(0, 4),
					MinimumHeightRequest = 44, HorizontalOptions = LayoutOptions.Start,
					LineBreakMode = LineBreakMode.WordWrap,
				};
				b.Clicked += async (_, _) =>
				{
					await StartLearnFromTailorAsync(entry);
				};
				// Inserting at index 0 puts the row first in its section. When several entries
				// share a tab, later entries end up above earlier ones.
				sec.Children.Insert(0, b);
			}
		}

		async Task StartLearnFromTailorAsync(LearnCatalog.Entry e)
		{
			// Nothing starts unless a tailor is open and no learning session is already running.
			if (_tailor == null || _learn != null) return;
			PendingStartTick = Stopwatch.GetTimestamp();
			await StartLearnAsync("learn:" + e.Id + ":tailor");
		}
	}
}
