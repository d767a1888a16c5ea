/*
 * Runs a live slide show on the presenter page by choosing which slide page and which layout
 * (actor only, normal, small, corner) the player draws, and by overriding each frame's camera and
 * clock to match. LiveSlidesBegin resets the shared _liveSlide* state and builds one camera cut
 * per layout. LiveSlideStep and SetLiveSlideView change the page or layout from buttons, remote
 * commands or the board, and stamp a press time. LiveSlidesAfterUpdate notes the frame where the
 * slide plate actually switched, LiveSlidesFrameStart turns that into a press-to-draw latency on a
 * later frame, and LiveSlidesEnd logs a summary of those latencies. Separately, it rewrites an
 * outdated actor appearance in the saved scene file and builds the label for the slide-picker
 * button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Buffers.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
using HttpMethod = System.Net.Http.HttpMethod;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
	/// <summary>
	/// 前の版のライブの演者（顔「latest」＋wig_medium_loose_wave_headlocal）をやめ、
	/// 見本のスミレに書き換える。
	/// <br/>書き換えるのは外見（appearance）だけで、ほかはそのまま残す。
	/// </summary>
	static void LiveSlidesMigrateActor()
	{
		// Any failure in reading, parsing or writing is caught and logged, so a bad scene file is
		// left untouched and the caller carries on.
		try
		{
			var scenePath = SceneFilePath(LiveSlidesSceneId);
			var src = File.ReadAllText(scenePath);
			// Comments and trailing commas are accepted because the scene file can begin with //
			// lines; the node tree drops those lines, which is why they are copied back before
			// writing.
			var scene = JsonNode.Parse(src,
				documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip,
					AllowTrailingCommas = true })?.AsObject();
			// Only the first actor is checked; a missing or empty actors array gives null, and the
			// method returns.
			var appearance = (scene?["actors"] as JsonArray)?.Count > 0
				? (scene!["actors"]![0] as JsonObject)?["appearance"] as JsonObject
				: null;
			// Both face and wig must match exactly, so a scene that was already rewritten, or any
			// other look, returns without writing.
			if (appearance == null
				|| appearance["face"]?.GetValue<string>() != "latest"
				|| appearance["wig"]?.GetValue<string>() != "wig_medium_loose_wave_headlocal") return;

			var actor = (JsonObject)scene!["actors"]![0]!;
			actor["appearance"] = LiveDefaultAppearance();	// 見本のスミレへ
			// ファイル先頭のコメント行は、書き直しても残す
			int headLen = 0;
			// Adds up the leading lines that start with // after whitespace, plus one for each
			// '\n' that Split removed; for example, header lines of 10 and 12 characters give
			// headLen 24, and src[..24] keeps both lines with their breaks.
			foreach (var line in src.Split('\n'))
			{
				if (!line.TrimStart().StartsWith("//", StringComparison.Ordinal)) break;
				headLen += line.Length + 1;
			}
			File.WriteAllText(scenePath,
				src[..headLen] + scene.ToJsonString(new JsonSerializerOptions
					{ WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
				new UTF8Encoding(false));
			Console.WriteLine($"{LS}前の版のライブの演者（顔 latest＋medium_loose_wave）を見本のスミレに書き換えた（残作業 16）");
		}
		catch (Exception ex) { Console.WriteLine($"{LS}NG 演者の書き換え：{ex.Message}"); }
	}

	void LiveSlidesBegin(bool phone)
	{
		// Live mode needs at least one slide on the plate, a player and at least one stage screen;
		// otherwise the count stays 0 and the panel is hidden.
		_liveSlidesOn = _slidePlate is { Count: > 0 } && _player != null && _scene.StageSet?.Screens?.Count > 0;
		_liveSlideCount = _liveSlidesOn ? _slidePlate!.Count : 0;
		// Page 0 is the actor-only start page, and slide pages run from 1 to _liveSlideCount.
		_liveSlidePage = 0;
		_liveSlideView = LiveSlideView.Actor;
		_liveSlideSize = phone ? LiveSlideView.Corner : LiveSlideView.Normal;	// スマートフォン 1 台＝隅の小窓
		_liveSlideCuts.Clear();
		_liveSlideCmds = _liveSlideMoves = _liveSlideEdges = 0;
		_liveSlideLatMs.Clear();
		_liveSlidePressTicks = 0;
		_liveSlideSwapFrame = -1;
		_lastCut = null;
		if (_liveSlidesOn)
		{
			// 並べ方の 4 つの写し方
			var me = _player.ActorId;
			// Sets the palm angle: "off" gives null, an invariant-culture number is used as given,
			// and anything else, including unset, falls back to LiveSlidesFaceDeg.
			var f = Environment.GetEnvironmentVariable("ATOI_LIVE_SLIDES_FACE_DEG") ?? "";
			double? palm = f == "off"
				? null : double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : LiveSlidesFaceDeg;
			// Each layout gets one fixed cut at time 0, which LiveSlidesFrame and SlideCutAt
			// return in place of the timeline's cuts.
			_liveSlideCuts[LiveSlideView.Actor] = new(0, "upper_body", me);
			_liveSlideCuts[LiveSlideView.Normal] = new(0, "slides_full", me, Side: "right", ActorSize: "normal", FaceSlideDeg: palm);
			_liveSlideCuts[LiveSlideView.Small] = new(0, "slides_full", me, Side: "right", ActorSize: "small", FaceSlideDeg: palm);
			_liveSlideCuts[LiveSlideView.Corner] = new(0, "slides_full", me, Side: "right", ActorSize: "corner", FaceSlideDeg: palm);
			_cameraFollowsScene = true;
			Log($"{LS}ライブのスライド {_liveSlideCount} 枚：演者だけから始める（{(phone ? "スマートフォン 1 台・隅" : "演者 普通")}）・窓の作り {(_slidePlate!.Windowed ? "あり" : "なし")}・並べ方で演者がスライドへ向いて見える角度 {(palm is { } a ? a.ToString("0.#", CultureInfo.InvariantCulture) + "°" : "なし（今までの写し方）")}");
		}
		UpdateSlideControls();
		LiveVideoLoad(phone);
		LiveSlidesPanelUpdate();
	}

	void LiveSlidesEnd()
	{
		LiveVideoEndLive();
		// Video teardown runs first, even when live mode never started.
		if (!_liveSlidesOn) { LiveSlidesBox.IsVisible = false; return; }
		if (_liveSlideLatMs.Count > 0)
		{
			// LatencyQuantiles returns the median, 95th percentile and maximum of the latencies that
			// LiveSlidesFrameStart recorded.
			var (med, p95, max) = LatencyQuantiles(_liveSlideLatMs);
			Log(LS + string.Create(CultureInfo.InvariantCulture, $"まとめ：命令 {_liveSlideCmds}・動いた {_liveSlideMoves}・端で動かない {_liveSlideEdges}・押してから描くまで {_liveSlideLatMs.Count} 回 中央 {med:0.0}・95% {p95:0.0}・最大 {max:0.0} ms"));
		}
		_liveSlidesOn = false;
		_liveSlideView = LiveSlideView.Actor;
		_lastCut = null;
		UpdateSlideControls();
		LiveSlidesBox.IsVisible = false;
	}

	// ライブの間は、並べ方の写し方でカメラを上書きする
	ScenePlayer.Frame LiveSlidesFrame(ScenePlayer.Frame f)
	{
		// Outside live mode, or when the current layout has no cut, the frame passes through
		// unchanged.
		if (!_liveSlidesOn || !_liveSlideCuts.TryGetValue(_liveSlideView, out var cut)) return f;
		return f with { Camera = cut };
	}

	// ライブの間は、頁の真ん中の時刻を使う
	double LiveSlidesTime(double clock)
	{
		if (!_liveSlidesOn) return clock;
		// Page n is sampled at n + 0.5; for example, page 3 gives 3.5, the middle of that page.
		return _liveSlidePage + 0.5;
	}

	ScenePlayer.CameraCut? SlideCutAt(double t)
	{
		// Outside live mode the cut comes from the player's timeline; in live mode it comes from
		// the current layout, or null if there is none.
		if (!_liveSlidesOn) return _player?.CameraCutAt(t);
		return _liveSlideCuts.GetValueOrDefault(_liveSlideView);
	}

	void LiveSlideStep(int d, string source, long raisedTicks = 0)
	{
		// raisedTicks is a Stopwatch timestamp of when a remote command was raised; 0 means the
		// press time is taken as now.
		var pressTicks = raisedTicks;	// 命令が上がった時刻（0 なら押した時）
		_liveSlideCmds++;
		var old = _liveSlidePage;
		var oldView = _liveSlideView;
		// With 10 slides, next on page 10 stays on 10 and previous on page 0 stays on 0.
		var page = Math.Clamp(old + d, 0, _liveSlideCount);	// 最後（_liveSlideCount）で止まる
		// Any forward step from page 0 lands on page 1, so a step of 3 still gives 1, not 3.
		if (d > 0 && old == 0) page = 1;	// 演者だけから始まった頁からは、次へで最初のスライドへ寄る
		// スライドの頁は、大きさの選びを使う
		var view = page == 0 ? LiveSlideView.Actor
			: _liveSlideSize;
		// A page with a video always uses the actor view, whatever size was chosen.
		if (_liveVideos.ContainsKey(page)) view = LiveSlideView.Actor; // ビデオのページは普通にならない
		// 最後の頁で次へを押した時は、動画を飛ばす
		if (d > 0 && page == old && _lvPlayer != null)
		{
			// Pressing next on the last page while a video player exists skips the video rather
			// than counting as an edge, and leaves the page and view unchanged.
			_liveSlideMoves++;
			_liveSlidePressTicks = pressTicks != 0 ? pressTicks : Stopwatch.GetTimestamp();
			_liveSlidePressWhat = $"次へ（{source}）{old}：最後の頁の動画を飛ばした";
			Log(LS + _liveSlidePressWhat);
			LiveVideoSkip(source);
			LiveSlidesPanelUpdate();
			if (_ln != null && source != "board") LiveBoardPublish(_ln, "めくり");
			return;
		}
		// 端では動かない
		if (page == old && view == oldView)
		{
			// A step counts as an edge only when both page and view stay the same; for example,
			// next on the last page in actor view without a video switches to the chosen size and
			// counts as a move.
			_liveSlideEdges++;
			Log($"{LS}{(d > 0 ? "次へ" : "前へ")}（{source}）：端なので動かない（{old} / {_liveSlideCount}）");
			LiveSlidesPanelUpdate();
			return;
		}
		_liveSlideMoves++;
		_liveSlidePage = page;
		_liveSlideView = view;
		_liveSlidePressTicks = pressTicks != 0 ? pressTicks : Stopwatch.GetTimestamp();
		_liveSlidePressWhat = $"{(d > 0 ? "次へ" : "前へ")}（{source}）{old}→{page}{(view != oldView ? $"・{oldView}→{view}" : "")}";
		// Clearing the swap frame and saving the plate's current swap count lets
		// LiveSlidesAfterUpdate detect the first switch after this press.
		_liveSlideSwapFrame = -1;
		_liveSlideSwaps0 = _slidePlate?.Swaps ?? 0;
		Log(LS + _liveSlidePressWhat);
		LiveVideoOnPage(page, source);
		LiveSlidesPanelUpdate();
		// Commands that arrived from the board are not published back to it.
		if (_ln != null && source != "board")	// 板を通して押した時には、やり返さない
			LiveBoardPublish(_ln, "めくり");
	}

	void SetLiveSlideView(LiveSlideView v, string source)
	{
		if (!_liveSlidesOn) return;
		if (LiveVideoShowing)	// 動画を見せている間は、並べ方を効かせない
		{
			Log($"{LS}並べ方（{source}）{v}：動画の頁の間は効かせない（配信の画は動画）");
			LiveSlidesPanelUpdate();
			return;
		}
		// 演者以外の写し方は、大きさの選びとして残す
		if (v != LiveSlideView.Actor) _liveSlideSize = v;
		// Choosing a slide layout from the actor-only start page also moves to page 1.
		if (v != LiveSlideView.Actor && _liveSlidePage == 0) { LiveSlideStep(1, source); return; }	// 演者だけから始まった頁からは、最初のスライドへ寄る
		// Choosing the current layout again only refreshes the panel and starts no timing.
		if (v == _liveSlideView) { LiveSlidesPanelUpdate(); return; }
		var old = _liveSlideView;
		_liveSlideView = v;
		_liveSlidePressTicks = Stopwatch.GetTimestamp();
		_liveSlidePressWhat = $"並べ方（{source}）{old}→{v}";
		_liveSlideSwapFrame = -1;
		_liveSlideSwaps0 = _slidePlate?.Swaps ?? 0;
		Log($"{LS}{_liveSlidePressWhat}・頁 {_liveSlidePage}");
		LiveSlidesPanelUpdate();
		if (_ln != null && source != "board") LiveBoardPublish(_ln, "並べ方");
	}

	/// <summary>押した後、スライドの板が切り替わったコマを覚える</summary>
	void LiveSlidesAfterUpdate()
	{
		// The switch frame is recorded once per press. In actor view it is the frame where the
		// full slide plate is hidden. In slide views it is the frame where the plate is fully
		// visible and either its swap count changed since the press or the press was a layout
		// change, which need not swap the slide.
		if (_liveSlidesOn && _liveSlidePressTicks != 0 && _liveSlideSwapFrame < 0 && _slidePlate is { } plateEvt
			&& (_liveSlideView == LiveSlideView.Actor
				? !plateEvt.FullVisible
				: plateEvt.FullVisible && (plateEvt.Swaps != _liveSlideSwaps0
					|| _liveSlidePressWhat.StartsWith("並べ方", StringComparison.Ordinal))))
			_liveSlideSwapFrame = _frameCount;
	}

	void LiveSlidesFrameStart()
	{
		// Latency is taken on a frame after the switch frame, and the timing is then cleared so
		// each press is counted once.
		if (_liveSlideSwapFrame >= 0 && _frameCount > _liveSlideSwapFrame && _liveSlidePressTicks != 0)
		{
			var latMs = Stopwatch.GetElapsedTime(_liveSlidePressTicks).TotalMilliseconds;
			_liveSlideLatMs.Add(latMs);
			Log(LS + string.Create(CultureInfo.InvariantCulture, $"描いた：{_liveSlidePressWhat}・押してから {latMs:0.0} ms（{_frameCount - _liveSlideSwapFrame} コマ後）"));
			_liveSlidePressTicks = 0;
			_liveSlideSwapFrame = -1;
		}
	}

	/// <summary>押して使う操作の欄</summary>
	void LiveSlidesPanelUpdate()
	{
		LiveSlidesBox.IsVisible = _liveSlidesOn;
		if (!_liveSlidesOn) return;
		LiveSlidesPageLabel.Text = _liveSlidePage == 0
			? Str.LiveSlides_ActorOnlyStart
			: LiveVideoShowing
				? Str.LiveVideo_PageOf(_liveSlidePage, _liveSlideCount)	// ビデオの窓を見せている頁
				: _liveSlideView == LiveSlideView.Actor
				? Str.LiveSlides_ActorOnlyPage(_liveSlidePage, _liveSlideCount)
				: Str.LiveSlides_PageOf(_liveSlidePage, _liveSlideCount);
		// On the last page, next stays fully visible in actor view without a video, because next
		// still switches to the slide view; it also stays visible while a video is showing,
		// because next then skips the video.
		LiveSlidesPrevButton.Opacity = _liveSlidePage == 0 ? 0.4 : 1.0;
		LiveSlidesNextButton.Opacity = _liveSlidePage >= _liveSlideCount
			&& (_liveSlideView != LiveSlideView.Actor || _liveVideos.ContainsKey(_liveSlidePage)) && !LiveVideoShowing ? 0.4 : 1.0;
		// 隅にいる時は「小さく」を隠し、「普通」を「スライド」に置き換える
		var isCorner = _liveSlideSize == LiveSlideView.Corner;
		// In corner size the Normal button stands for the corner layout, so Small is hidden.
		LiveSlidesViewSmall.IsVisible = !isCorner;
		LiveSlidesViewNormal.Text = isCorner ? Str.LiveSlides_ViewSlides : Str.LiveSlides_ViewNormal;
		void Mark(Button b, bool on) { b.BackgroundColor = Theme.ChipBg(on); b.TextColor = Theme.ChipText(on); }
		Mark(LiveSlidesViewActor, _liveSlideView == LiveSlideView.Actor);
		// Corner marks the Normal button, matching the swap that OnLiveSlidesViewClicked makes.
		Mark(LiveSlidesViewNormal, _liveSlideView is LiveSlideView.Normal or LiveSlideView.Corner);
		Mark(LiveSlidesViewSmall, _liveSlideView == LiveSlideView.Small);
	}

	void OnLiveSlidesPrevClicked(object? _, EventArgs e) { if (_liveSlidesOn) LiveSlideStep(-1, "button"); }
	void OnLiveSlidesNextClicked(object? _, EventArgs e) { if (_liveSlidesOn) LiveSlideStep(1, "button"); }
	void OnLiveSlidesViewClicked(object? sender, EventArgs e)
	{
		// 「普通」は、隅にいる時は隅の写し方
		var v = sender == LiveSlidesViewActor ? LiveSlideView.Actor
			: sender == LiveSlidesViewSmall ? LiveSlideView.Small
			: _liveSlideSize == LiveSlideView.Corner ? LiveSlideView.Corner
			: LiveSlideView.Normal;
		// In corner size the Normal button sends Corner, so the corner size is kept.
		SetLiveSlideView(v, "button");
	}

	void LiveSlidesInit()
	{
		// The picker button is shown only when the studio genre is "live".
		LiveSlidesPickButton.IsVisible = _studioGenre == "live";
		_liveSlidesInitDone = true;
		LiveSlidesPickButton.Text = LiveSlidesLabel();
	}

	static string LiveSlidesLabel()
	{
		try
		{
			// Returns the "none" label when either the selection file or the scene is missing, and
			// also when any read or parse fails.
			if (!File.Exists(LiveSlidesSelectionPath) || !File.Exists(SceneFilePath(LiveSlidesSceneId))) return Str.LiveSlides_None;
			var n = JsonNode.Parse(File.ReadAllText(LiveSlidesSelectionPath));
			// A missing label becomes an empty string and a missing count becomes 0.
			return Str.LiveSlides_Chosen(ShownFilesLabel((string?)n!["label"] ?? ""), (int?)n["count"] ?? 0);
		}
		catch (Exception) { return Str.LiveSlides_None; }
	}

	/// <summary>「資料」の選びの表示：「… ほか N 個」「… and N more」のラベルを、今の言語で書き直す</summary>
	static string ShownFilesLabel(string label)
	{
		// For example, "a.pdf ほか 2 個" or "a.pdf and 2 more" gives name "a.pdf" and n = 2, which is
		// rewritten in the current language; any other label is returned as it is.
		var m = Regex.Match(label, @"^(.+) (?:ほか (\d+) 個|and (\d+) more)$");
		if (!m.Success) return label;
		var n = int.Parse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value, CultureInfo.InvariantCulture);
		return Str.LiveSlides_FilesLabel(m.Groups[1].Value, n);
	}

	/// <summary>
	/// 「資料」の選び：ファイルから・発表の場面から・外す。作った板の結果を知らせ、ボタンの字を今の選びにする
	/// </summary>
	async Task ShowLiveSlidesPopupAsync()
	{
		var choice = await Dialogs.ActionSheetAsync(this, Str.LiveSlides_PopupTitle, Str.Common_Cancel, null,
			Str.LiveSlides_PickFiles, Str.LiveSlides_FromPack, Str.LiveSlides_Clear);
		(bool ok, string note) made;
		if (choice == Str.LiveSlides_PickFiles)
		{
			var picked = await FilePicker.Default.PickMultipleAsync(new PickOptions { PickerTitle = Str.LiveSlides_PickTitle });
			var files = picked?.Where(f => f != null).Select(f => f!.FullPath).ToList() ?? [];
			if (files.Count == 0) return;
			made = LiveSlidesFromFiles(files);
		}
		else if (choice == Str.LiveSlides_FromPack)
		{
			// 発表の場面はスライドを持つ場面（確かめ用は除く）
			var packs = (await SceneArchive.ListAsync(BundledSceneIds, 200)).Entries
				.Where(e => !e.CheckOnly && e.Id != LiveSlidesSceneId && File.Exists(SceneFilePath(e.Id))
					&& File.ReadAllText(SceneFilePath(e.Id)).Contains("\"slides\"", StringComparison.Ordinal))
				.Select(e => e.Id).ToArray();
			if (packs.Length == 0) { SetStatus(Str.LiveSlides_NoPacks, false); return; }
			var pack = await PickFromListAsync(Str.LiveSlides_PickTitle, packs);
			if (pack is null) return;
			made = LiveSlidesFromPack(pack);
		}
		else if (choice == Str.LiveSlides_Clear)
		{
			if (File.Exists(LiveSlidesSelectionPath)) File.Delete(LiveSlidesSelectionPath);
			made = (true, "");
		}
		else return;
		Log($"{LS}選んだ：{(made.ok ? "OK" : "NG")} {LiveSlidesLabel()} {made.note}");
		if (!made.ok) SetStatus(Str.LiveSlides_Failed(made.note), false);
		else if (made.note.Length > 0) SetStatus(Str.LiveSlides_Notes(made.note), true);
		LiveSlidesPickButton.Text = LiveSlidesLabel();
	}

	/// <summary>「資料」の選びの窓を開く</summary>
	async void OnLiveSlidesPickClicked(object? _, EventArgs e)
	{
		// The flag stops a second popup from opening while one is open, and the finally clears it
		// even when the popup throws; exceptions are caught here because this handler is async
		// void.
		if (LiveUiBusy || _liveSlidesPopupOpen) return;
		_liveSlidesPopupOpen = true;
		try { await ShowLiveSlidesPopupAsync(); }
		catch (Exception ex) { Log($"{LS}例外: {ex}"); }
		finally { _liveSlidesPopupOpen = false; }
	}
}
