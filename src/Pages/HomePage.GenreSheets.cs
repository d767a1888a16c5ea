/*
 * Builds the home screen's genre sheets, the "continue" list and the received-presentation popup,
 * and routes every choice to a start key such as "genre:scene:id" that GoAsync hands to DemoPage.
 * The _moving flag is shared by all paths that leave the page, so a second tap is ignored while
 * navigation is under way. RefreshContinueAsync fills _mine, which the genre sheets also read, so
 * drafts only appear in a sheet after it has run. _sheetButtons and _presSeenRows collect the
 * buttons last shown, so the check routines can find and press them.
 */
using NorroRia.Diagnostics;
using NorroRia.Localization;
using NorroRia.Presentation;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;

namespace NorroRia.Pages;

// ひとつめの画面。ジャンル一覧と「つづきから」だけを出して、ジャンルを押すと、
// そのジャンルの押すところや見本や作りかけを下から出す（Ui/BottomSheet）。
public partial class HomePage : ContentPage
{
    /// <summary>
    /// Builds the sheet body from top to bottom: description, intro, AR notice, new-start choices,
    /// samples, then the user's drafts. Each choice carries a start key made from the genre id.
    /// </summary>
    async Task OpenGenreSheetAsync(StudioCatalog.Genre g)
	{
		// Ignores the tap while the page is leaving or another sheet is already up.
		if (_moving || BottomSheet.IsOpen)
			return;
		// Cleared first so that the button list logged below reflects only this sheet.
		_sheetButtons.Clear();
		string? chosen = null;
		// 板の始め方のボタン。錠の掛かった始め方は「🔒 」を付け、選ぶと "lock:<Feature>" を返す
		Button Choice(string text, string start, string aid, bool accent = false)
		{
			// "home:" の始め方（指示文の頁・受け取ったプレゼンを開く板）はプレゼンの道なので、
			// "pres" と選ぶものの id（"sheet_<ジャンル>_<id>" の末尾）で錠を見る
			var locked = DemoPage.LockedStart(start.StartsWith("home:", StringComparison.Ordinal)
				? "pres:" + aid[(aid.LastIndexOf('_') + 1)..] : start);
			var b = SheetButton(locked is null ? text : "🔒 " + text, aid, null, c => chosen = c,
				locked is { } f ? "lock:" + f : start);
			if (accent) b.Style = (Style)Application.Current!.Resources["AccentButton"];
			return b;
		}
		var body = new VerticalStackLayout { Spacing = 10 };
		body.Add(new Label { Text = g.Desc.Value, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap });

		if (g.Intro is { } intro)
			body.Add(Choice("▶ " + intro.Name.Value, g.Id + ":intro:" + intro.Scene, "sheet_" + g.Id + "_intro"));
		// AR の機構の無い端末では押せないことを先に言う
		var arOff = g.Id == "ar" && !ArAvailable;
		if (arOff)
			body.Add(new Label { Text = Str.Studio_ArUnavailable, FontSize = 13, TextColor = Theme.DangerText, LineBreakMode = LineBreakMode.WordWrap });
		var starts = g.StartsHere.ToList();
		if (starts.Count > 0)
		{
			body.Add(SheetHead(Str.Studio_SheetNew));
			foreach (var s in starts)
				if (s.Id == "prompt")
					body.Add(Choice(s.Name.Value, "home:prompt", "sheet_" + g.Id + "_" + s.Id));
				else if (s.Id == "open")
					// 受け取ったプレゼンを開く経路の板へ
					body.Add(Choice(s.Name.Value, "home:pres", "sheet_" + g.Id + "_" + s.Id));
				else
					body.Add(Choice(s.Name.Value, g.Id + ":" + s.Id, "sheet_" + g.Id + "_" + s.Id, body.OfType<Button>().All(b => b.Style == null)));
		}
		if (g.Samples.Count > 0 && !arOff)
		{
			body.Add(SheetHead(g.Id == "ar" ? Str.Studio_ArPick : Str.Studio_SheetSamples));
			// 見本は横に並べる
			var samples = new HorizontalStackLayout { Spacing = 10 };
			foreach (var sm in g.Samples)
			{
				var card = new VerticalStackLayout { Spacing = 4, WidthRequest = 160 };
				card.Add(new Border
				{
					Padding = 0,
					StrokeThickness = 1,
					Content = new Image
					{
						Source = Raw(sm.Image),
						HeightRequest = 90,
						WidthRequest = 160,
						Aspect = Aspect.AspectFill
					}
				});
				var sb = Choice(sm.Name.Value, g.Id + ":sample:" + sm.Scene, "sheet_" + g.Id + "_sample_" + sm.Scene);
				sb.FontSize = 13;
				sb.LineBreakMode = LineBreakMode.WordWrap;
				// The native UIButton exists only once the handler is attached, so its title label
				// is centred here rather than at creation.
				sb.HandlerChanged += (_, _) =>
				{
					if (sb.Handler?.PlatformView is UIKit.UIButton nb && nb.TitleLabel is { } tl)
						tl.TextAlignment = UIKit.UITextAlignment.Center;
				};
				card.Add(sb);
				samples.Add(card);
			}
			body.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = samples });
		}

		// 作りかけのシーン
		if (!arOff && g.Id != "live")
		{
			// Takes at most six non-official drafts of this genre, in the order _mine holds them.
			var mine = _mine.Where(e => e.Genre == g.Id && !e.Bundled).Take(6).ToList();
			if (mine.Count > 0)
			{
				body.Add(SheetHead(Str.Studio_SheetMine));
				foreach (var e in mine)
					body.Add(Choice(RowText(e), g.Id + ":scene:" + e.Id, "sheet_" + g.Id + "_scene_" + e.Id));
				// Compares against all of _mine across genres. For example, 2 AR drafts plus 5
				// from other genres gives 7 > 2, so the "all" row is shown.
				if (g.Id == "ar" && _mine.Count > mine.Count)
					body.Add(Choice(Str.Studio_ContinueAll, g.Id + ":scenes", "sheet_" + g.Id + "_scene_all"));
			}
		}

		Log($"[Studio] 板「{g.Name.Value}」：ボタン {_sheetButtons.Count}（{string.Join("／", _sheetButtons.Select(b => b.AutomationId))}）");
		await BottomSheet.ShowAsync(this, g.Name.Value, body, g.Color);

		if (chosen == null)
			return;
		Log("[Studio] 板「" + g.Name.Value + "」で選んだ：" + chosen);
		if (chosen.StartsWith("lock:", StringComparison.Ordinal))
		{
			// Strips the five-character "lock:" prefix and parses the rest as a Billing.Feature
			// name. Enum.Parse throws if the name is not a member.
			await Billing.TierLock.ShowAsync(this, Enum.Parse<Billing.Feature>(chosen.Substring(5)));
			return;
		}
		if (chosen == "home:pres")
		{
			await ShowPresOpenSheetAsync();
			return;
		}
		if (chosen == "home:prompt")
		{
			await OpenPresPromptAsync();
			return;
		}
		// With AR off, only intro choices go on to GoAsync.
		if (arOff && !chosen.Contains(":intro:", StringComparison.Ordinal))
			return;
		await GoAsync(chosen);
	}

	// 画面に出した板のボタン。点検から、出した先で押せるかを見る
	internal IReadOnlyList<Button> SheetButtonsForCheck => _sheetButtons;

	// ジャンルを、押したのと同じように開く
	internal bool OpenGenreSheetForCheck(string genreId)
	{
		var g = _genres.FirstOrDefault(x => x.Id == genreId);
		if (g == null)
			return false;
		// Not awaited, so the check can inspect the open sheet; true only means the genre exists
		// and opening has started.
		_ = OpenGenreSheetAsync(g);
		return true;
	}

	// プレゼンの脚本を書く画面を出す。送ると pres:script へ進む（試験の差し込みがあればそちらへ）
	async Task<PresPromptPage?> OpenPresPromptAsync()
	{
		// When the check hook PresPromptImportForCheck is set it receives "pres:script"; otherwise
		// GoAsync does.
		var p = new PresPromptPage(async () => await (PresPromptImportForCheck ?? GoAsync)("pres:script"));
		await Navigation.PushModalAsync(p);
		return p;
	}

	internal Task ShowPresOpenSheetForCheckAsync() => ShowPresOpenSheetAsync();

	// 「受け取ったプレゼンを開く」経路の板
	async Task ShowPresOpenSheetAsync()
	{
		string? act = null;
		var bodyInner = new VerticalStackLayout { Spacing = 8 };
		_sheetButtons.Clear();
		// A missing button is not shown, but a stand-alone button with the expected AutomationId
		// is still recorded for the checks.
		void add(Button? b, string name)
		{
			if (b != null) { bodyInner.Add(b); _sheetButtons.Add(b); }
			else _sheetButtons.Add(new Button { AutomationId = "sheet_" + name });
		}
		add(PresScanButton, "scan");
		add(PresUrlButton, "url");
		add(PresSeenButton, "seen");
		await BottomSheet.ShowAsync(this, Str.Studio_PresOpenRow, bodyInner, Studio.StudioCatalog.Find("pres")?.Color);
		if (act == "scan") OnPresScanClicked(null, EventArgs.Empty);
		else if (act == "url") OnPresUrlClicked(null, EventArgs.Empty);
		else if (act == "seen") OnPresSeenClicked(null, EventArgs.Empty);
	}

	/// <summary>
	/// Shows the id with the update time in local time when one exists, otherwise the bare id.
	/// </summary>
	static string RowText(SceneArchive.Entry e)
		=> e.UpdatedAt is { } at ? Str.Studio_ContinueRow(e.Id, at.ToLocalTime()) : e.Id;

	async Task RefreshContinueAsync()
	{
		try
		{
			var all = (await SceneArchive.ListAsync(DemoPage.BundledScenes)).Entries;
			// Bundled and check-only entries are dropped; the result is kept in _mine for the
			// genre sheets.
			_mine = all.Where(e => !e.Bundled && !e.CheckOnly).ToList();
			// The home list shows only the first three entries.
			var shown = _mine.Take(3).ToList();
			ContinueList.Children.Clear();
			foreach (var e in shown)
			{
				// id は行を作った時点で取る
				var id = e.Id;
				var genre = StudioCatalog.Find(e.Genre);
				var row = new Grid
				{
					ColumnDefinitions =
					{
						new ColumnDefinition(GridLength.Auto),
						new ColumnDefinition(GridLength.Star)
					},
					ColumnSpacing = 8
				};
				row.Add(new Label
				{
					Text = genre?.Glyph ?? "",
					FontFamily = "FluentUI",
					FontSize = 20,
					TextColor = genre?.Color ?? Theme.Muted,
					VerticalOptions = LayoutOptions.Center,
					WidthRequest = 24
				}, 0, 0);
				var btn2 = new Button { Text = RowText(e), LineBreakMode = LineBreakMode.TailTruncation, MinimumHeightRequest = 48 };
				btn2.AutomationId = "home_continue_" + id;
				// The handler captures the entry's genre and id, so a tap starts exactly that
				// scene.
				btn2.Clicked += async (_, _) => await GoAsync(e.Genre + ":scene:" + id);
				row.Add(btn2, 1, 0);
				ContinueList.Children.Add(row);
			}
			// The header stays hidden when there is nothing to continue.
			ContinueHead.IsVisible = shown.Count > 0;
		}
		catch (Exception ex)
		{
			// On failure the header visibility is not changed, and the list keeps whatever rows
			// were added before the error.
			Log("[Home] つづきを読めなかった：" + ex.Message);
		}
	}

	// 一覧の「全部見る」
	async void OnContinueAllClicked(object? sender, EventArgs e)
	{
		await GoAsync("all:scenes");
	}

	static T? TryListPres<T>(Func<T> list) where T : class
	{
		try { return list(); }
		catch (Exception ex) { Log("[Home] 受け取ったプレゼンを読めなかった：" + ex.Message); return null; }
	}

	void RefreshPresRecent()
	{
		var n = 0;
		// If listing fails, n stays 0 and the button is hidden.
		try { n = PresPack.List().Count; }
		catch (Exception ex) { Log("[Home] 受け取ったプレゼンを読めなかった：" + ex.Message); }
		PresSeenButton.Text = Str.Home_PresSeen(n);
		PresSeenButton.IsVisible = n > 0;
	}

	async void OnPresSeenClicked(object? sender, EventArgs e)
	{
		if (_moving) return;
		var items = TryListPres(() => PresPack.List());
		if (items == null) return;
		// The list can empty between showing the button and the tap, so the button is refreshed
		// instead of showing an empty popup.
		if (items.Count == 0) { RefreshPresRecent(); return; }
		_presSeenRows.Clear();
		PresLink.Parsed? chosen = null;
		var pop = new CommunityToolkit.Maui.Views.Popup { Padding = 12, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
		var list = new VerticalStackLayout { Spacing = 6 };
		// 行に版の署名の主も出す
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		foreach (var r in items)
		{
			// Entries whose URL is not absolute get no row.
			if (!Uri.TryCreate(r.Source.Url, UriKind.Absolute, out var uri)) continue;
			var b = new Button
			{
				Text = Str.Pres_ReceivedRow(r.Title, uri.Host, (r.Bytes / 1_048_576.0).ToString("0.0", inv), r.Source.FetchedAt.LocalDateTime.ToString("M/d HH:mm", inv))
					+ (PresSign.IssuerOf(r.Key) is { } k ? "\n" + PresSign.IssuerText(k) : ""),
				FontSize = 13,
				Padding = new Thickness(8, 4),
				LineBreakMode = LineBreakMode.WordWrap
			};
			b.AutomationId = "home_pres_seen_" + r.Key;
			var link = new PresLink.Parsed(uri, r.Title, "recent");
			// Records the link, then closes the popup; the open happens after ShowPopupAsync
			// returns.
			b.Clicked += async (_, _) => { chosen = link; await PopupClose.SafeAsync(pop); };
			list.Add(b);
			_presSeenRows.Add(b);
		}
		var close = new Button { Text = Str.Common_Close, FontSize = 13 };
		close.Clicked += async (_, _) => await PopupClose.SafeAsync(pop);
		// Clamps the width to 240–560. A page width of 1000 gives 968 and then 560; a width of 200
		// gives 168 and then 240.
		var width = Math.Min(Math.Max(Width - 32, 240), 560);
		pop.Content = new VerticalStackLayout
		{
			WidthRequest = width,
			Spacing = 8,
			Children =
			{
				new Label { Text = Str.Home_PresSeenTitle, FontSize = 18, FontAttributes = FontAttributes.Bold },
				new Label { Text = Str.Home_PresSeenHint, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap },
				new ScrollView { Content = list, MaximumHeightRequest = Math.Max(200, Height * 0.6) },
				close
			}
		};
		Log($"[Home] 前に見たプレゼンの Popup：{items.Count} 件");
		await this.ShowPopupAsync(pop, new PopupOptions { CanBeDismissedByTappingOutsideOfPopup = true });
		if (chosen != null)
			await OpenPresAsync(chosen);
	}

	async void OnPresScanClicked(object? sender, EventArgs e)
	{
		await Task.CompletedTask;
	}

	async void OnPresUrlClicked(object? sender, EventArgs e)
	{
		if (_moving) return;
		var text = await Dialogs.PromptAsync(this, Str.Home_PresTitle, Str.Home_PresUrlPrompt, Str.Pres_Open, Str.Common_Cancel,
			Str.Pres_UrlPlaceholder, 2000, Keyboard.Url, "");
		// A cancelled or blank entry does nothing.
		if (string.IsNullOrWhiteSpace(text)) return;
		await OpenPresTextAsync(text.Trim());
	}

	async Task OpenPresTextAsync(string text)
	{
		// Live links go to DemoPage's live handling before any presentation parsing.
		if (LiveLink.IsLive(text))
		{
			DemoPage.HandleLiveLink(text, "ホームの QR", false);
			return;
		}
		// TryParse gives either a link or an error text, which is shown in the alert.
		var (link, err) = PresLink.TryParse(text, true);
		if (link == null)
		{
			await Dialogs.AlertAsync(this, Str.Home_PresTitle, Str.Pres_BadUrl(err), Str.Common_Close);
			return;
		}
		await OpenPresAsync(link);
	}

	async Task OpenPresAsync(PresLink.Parsed link)
	{
		if (_moving) return;
		_moving = true;
		Log($"[Home] プレゼンを開く：{link.PackUrl}（{link.Form}）");
		await StarterAssets.EnsureInstalledAsync(Log);
		await DemoPage.OpenFromOutsideAsync(link);
	}

	async Task GoAsync(string start)
	{
		if (_moving) return;
		_moving = true;
		// The timestamp is taken before asset installation, so any wait measured from it includes
		// that step.
		DemoPage.PendingStartTick = System.Diagnostics.Stopwatch.GetTimestamp();
		await StarterAssets.EnsureInstalledAsync(Log);
		DemoPage.PendingStart = start;
		// _moving is cleared only when navigation reports failure, so the user can tap again.
		if (!await DemoPage.GoWithPendingAsync("ホーム " + start))
			_moving = false;
	}

	// 前に見たプレゼンの Popup を出し、行を押して開けるかを見る
	async Task HomePresCheckAsync()
	{
		Log($"[Home] 前に見たプレゼンのボタン：見える {PresSeenButton.IsVisible}・「{PresSeenButton.Text}」");
		OnPresSeenClicked(PresSeenButton, EventArgs.Empty);
		// Fixed wait so the popup has built its rows before they are counted.
		await Task.Delay(1500);
		Log($"[Home] Popup の行 {_presSeenRows.Count}：{string.Join(" / ", _presSeenRows.Select(b => b.Text.Replace('\n', ' ')))}");
		if (_presSeenRows.Count == 0)
		{
			Log("[Home] NG Popup に行が無い");
			Log("[Home] ===== 終わり =====");
			return;
		}
		// ATOI_HOME_PRES_KEY picks a row by pack key; without it the first row is used.
		var key = Environment.GetEnvironmentVariable("ATOI_HOME_PRES_KEY");
		var row = string.IsNullOrEmpty(key)
			? _presSeenRows[0]
			: _presSeenRows.FirstOrDefault(b => b.AutomationId == "home_pres_seen_" + key);
		if (row == null)
		{
			Log("[Home] NG 鍵 " + key + " の行が無い");
			Log("[Home] ===== 終わり =====");
			return;
		}
		Log("[Home] 押す行：" + row.AutomationId);
		((IButtonController)row).SendClicked();
		var sw = System.Diagnostics.Stopwatch.StartNew();
		string? opened = null;
		// Polls every 500 ms for up to two minutes until DemoPage reports an open scene that
		// PresPack knows as received.
		while (sw.ElapsedMilliseconds < 120_000)
		{
			await Task.Delay(500);
			var id = DemoPage.Instance?.OpenSceneIdForCheck;
			if (id != null && PresPack.IsReceived(id))
			{
				opened = id;
				break;
			}
		}
		Log(opened != null ? $"[Home] OK 行を押して開いた：{opened}（{sw.ElapsedMilliseconds} ms）" : "[Home] NG 2 分待っても開かない");
		// A positive ATOI_HOME_PRES_HOLD keeps the app running that many seconds after opening
		// before the final log line.
		if (opened != null && int.TryParse(Environment.GetEnvironmentVariable("ATOI_HOME_PRES_HOLD"), out var hold) && hold > 0)
		{
			await Task.Delay(hold * 1000);
			Log($"[Home] 開いてから {hold} 秒、落ちずに動いている（頁 {Shell.Current?.CurrentState.Location}）");
		}
		Log("[Home] ===== 終わり =====");
	}

	static void PpOk(string m)
	{
		// The static counters tally results across the whole PresPrompt check run.
		_ppOk++;
		Log("[PresPromptCheck] OK " + m);
	}

	static void PpNg(string m)
	{
		_ppNg++;
		Log("[PresPromptCheck] NG " + m);
	}

	static void PpLog(string m) => Log("[PresPromptCheck] " + m);

	static string PresPromptDir => Path.Combine(Path.GetTempPath(), "atoi_pres_prompt");

	static PresPrompt.Input PpWithNewline(PresPrompt.Input i, string sep)
	{
		// Replaces every "\n" in each field with sep, e.g. sep "\r\n" turns "a\nb" into "a\r\nb".
		string R(string x) => x.Replace("\n", sep);
		return new PresPrompt.Input(R(i.Topic), R(i.Audience), R(i.Seconds), R(i.Slides),
			R(i.Images), R(i.Videos));
	}
}
