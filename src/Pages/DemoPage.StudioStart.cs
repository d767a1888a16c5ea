/*
 * Serves the studio front end and its automated checks. Saving a stage set deep-copies the current
 * set's JSON, relabels it, records where it came from, copies its files into a user set and
 * reapplies the stage. A studio request "card:request:arg" first turns the card into a genre; the
 * genre decides which tabs show and in what column order. The request then opens a scene, template
 * list, scenes list, picker, live or record panel, and its outcome text is logged and handed to
 * StudioStarted. A failed request sends the page back home. Read-only properties expose readiness,
 * tab order and the 3D rectangle to checks, and an environment-driven routine opens samples and
 * saves stills.
 */
using System.Diagnostics;

namespace NorroRia.Pages;

public partial class DemoPage
{
    internal async Task<string?> SaveSetAsUserSetAsync()
    {
        // With no built stage set, only a status message is shown and null is returned, so nothing
        // is written.
        var built = _scene.StageSet;
        if (built is null)
        {
            SetStatus(Localization.Str.Set_NoSet, false);
            return null;
        }
        var s = built.Set;
        // The clone keeps the edits below out of the loaded set's Raw; the cast throws if Raw is
        // not a JSON object.
        var raw = (System.Text.Json.Nodes.JsonObject)s.Raw!.DeepClone();
        raw["display"] = new System.Text.Json.Nodes.JsonObject
        {
            ["ja"] = s.DisplayName + "（自分のセット）",
            ["en"] = "My set",
        };
        var origin = $"「{s.DisplayName}」（{s.Id} 版{s.Version}）から {DateTime.Now:yyyy-MM-dd HH:mm} に作った";
        // A string source keeps its text after the new origin (source "X" becomes origin +
        // "。元の出所：X"), an object source is nested under "original" beside "copied_from", and a
        // missing or non-string value is replaced by the origin alone.
        raw["source"] = raw["source"] switch
        {
            System.Text.Json.Nodes.JsonValue v when v.TryGetValue<string>(out var s0) => (System.Text.Json.Nodes.JsonNode)(origin + "。元の出所：" + s0),
            System.Text.Json.Nodes.JsonObject old => new System.Text.Json.Nodes.JsonObject
            {
                ["copied_from"] = origin,
                ["original"] = old.DeepClone(),
            },
            _ => origin,
        };
        // Horizon and brightness are written only when photo stats exist and background is already
        // an object, rounded to three places (0.41237 becomes 0.412).
        if (built.PhotoStats is not null && raw["background"] is System.Text.Json.Nodes.JsonObject bg)
        {
            bg["horizon"] = System.Math.Round(built.Horizon, 3);
            bg["brightness"] = System.Math.Round(built.Brightness, 3);
        }
        // Empty names and names whose materialize call returns null are left out; a name repeated
        // in FileNames just overwrites the same ordinal key.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in s.FileNames)
        {
            if (name is { Length: > 0 } && await Motion.StageSetCatalog.MaterializeAsync(s, name) is { } f)
            {
                files[name] = f;
            }
        }
        // The returned id becomes the selected set, and the stage is reapplied against the current
        // player's source so the new set shows at once, before the list and buttons are rebuilt.
        var id = await _setCatalog.SaveUserSetAsync(raw, files, s.Directory);
        Log($"[SetEdit] セットとして保存：{s.Id} 版{s.Version} → {id}（写したファイル {string.Join("・", files.Keys)}）");
        _uiSet = id;
        var notes = await ApplyStageSetAsync(_player?.Source);
        RebuildSetEditorList();
        UpdateButtons();
        SetStatusWithDev(Localization.Str.Set_UserSetCreated(_setCatalog.DisplayNameOf(id), id),
            "セット：" + _scene.StageSetNote + "／" + NotesText(notes), true);
        return id;
    }

    /// <summary>
    /// A still may be taken only with a player loaded, no restore running, no operations in flight
    /// and no picker busy.
    /// </summary>
    internal bool StoreShotReady => _player is not null && !_restoring && _opsInFlight == 0 && !_pickBusy;

    /// <summary>画面に出ている時刻だけ動かしておく（動かしっ放しのタイマーを上書きする）。</summary>
    internal void StoreShotPauseAt(double t)
    {
        if (_running)
        {
            _running = false;
            PauseAudio();
            PlayButton.Text = Localization.Str.Common_Play;
        }
        if (_player is not null)
        {
            // Clamps to between 0 and 0.05 s before the end: length 10 and t 12 gives 9.95; length
            // 0.03 gives an upper bound of max(0, -0.02) = 0. Without a player, t passes through
            // unclamped.
            t = Math.Clamp(t, 0, Math.Max(0, _player.LengthSeconds - 0.05));
        }
        SetClockForCheck(t);
    }

    internal Task StoreShotPlanAsync(bool on) => SetPlanModeAsync(on);

    /// <summary>出している 3D の場所（画面の pt）。</summary>
    internal Rect? StoreShot3DRect()
    {
        // Null when the surface is hidden, has no width yet, or the page has no content to measure
        // against.
        if (!Demo3DSurface.IsVisible || Demo3DSurface.Width <= 0 || Content is not { } page)
        {
            return null;
        }
        double x = 0, y = 0;
        // Sums each ancestor's position plus translation up to, but not including, the page
        // content, giving the surface's place in page points.
        for (Element? e = Demo3DSurface; e is not null && e != page; e = e.Parent)
        {
            if (e is VisualElement v)
            {
                x += v.X + v.TranslationX;
                y += v.Y + v.TranslationY;
            }
        }
        return new Rect(x, y, Demo3DSurface.Width, Demo3DSurface.Height);
    }

    /// <summary>スタジオの見た目の鍵（残作業 50）：頼むカード・選ぶジャンル・出しているタブ。
    /// check-studio が「この頼みの後、どのカードが出たか」を見分ける。</summary>
    internal string StudioStateForCheck =>
        $"カード {_studioCard ?? "（なし＝全部入り）"}・ジャンル {_studioGenre ?? "—"}・" +
        $"タブ {string.Join("・", VisibleTabIds())}・" +
        $"ライブの行 {(LiveStartRow.IsVisible ? "出す" : "出さない")}・スライド {(LiveSlidesPickButton.IsVisible ? "出す" : "出さない")}・" +
        $"AR のボタン {(ArEnterButton.IsVisible ? "出す" : "出さない")}・3D の初期化 {RbfxInitCount} 回目";

    internal bool ArEnterCapableForCheck => ArEnterCapable;

    internal string StudioTabsForCheck => string.Join("・", VisibleTabIds());
    /// <summary>
    /// Copied into a list so the caller gets a snapshot rather than a query over the live buttons.
    /// </summary>
    internal IReadOnlyList<string> VisibleTabIdsForCheck => [.. VisibleTabIds()];

    /// <summary>テンプレートの一覧に出している数（残作業 50）：出ていなければ -1。
    /// check-studio が「松葉杖（AR）のカードで AR のひな型が一つもない」を見る鍵。</summary>
    internal int TemplateCountForCheck => !TemplatePanel.IsVisible ? -1 : TemplateList.Children.Count;

    internal int RbfxInitCountForCheck => RbfxInitCount;

    /// <summary>check-studio 用（残作業 50）：作品を開く。</summary>
    internal async Task<bool> OpenSceneForCheckAsync(string id)
    {
        // The selected id is set and the buttons refreshed before opening, so the UI shows the
        // choice even while the open is pending.
        _uiSceneId = id;
        UpdateButtons();
        return await OpenSceneAsync(id);
    }

    /// <summary>check-scenespanel 用（残作業 29）：作品の一覧のカードを開く。</summary>
    internal Task ScenesOpenForCheckAsync(string id) => ScenesOpenAsync(id);

    /// <summary>
    /// Ordering by grid column makes the result follow the genre's tab order, because
    /// ApplyStudioTabs puts each fixed tab in the column of its index.
    /// </summary>
    private IEnumerable<string> VisibleTabIds() =>
        new[]
        {
            TabLookButton, TabSetButton, TabCameraButton, TabMoveButton, TabVoiceButton, TabSongButton, TabShareButton,
        }.Concat(TailorTabButtons)
         .Where(b => b.IsVisible)
         .OrderBy(Grid.GetColumn)
         .Select(b => b.ClassId);

    /// <summary>見本を開く・戻す・循環チェック（check-video 相当を端末で）の前に、同梱の作品をアプリ文書へ置く。
    /// シミュレータではアプリ同梱はコード署名で要るので、置いてから外からコピーする所もここを通す。
    /// 同梱の声があれば添える（シミュレータの文書は毎回作り直されて空なので、声も要る。リプレイ・開く版）。</summary>
    internal static async Task<string> EnsureBundledSceneDirAsync(string sceneId)
    {
        // The scene file is placed first, then any bundled audio beside it; the directory of the
        // placed file is returned.
        var file = await EnsureSceneFileAsync(sceneId);
        await EnsureBundledAudioAsync(sceneId);
        return Path.GetDirectoryName(file)!;
    }

    /// <summary>スタジオの頼み "&lt;カード&gt;:&lt;頼み&gt;:&lt;引数&gt;" を実行して、何をしたかを返す。</summary>
    private async Task StartFromStudioAsync(string start)
    {
        // At most three pieces, so the argument may hold colons: "song:sample:a:b" gives card
        // song, request sample, arg "a:b"; missing pieces become empty strings.
        var parts = start.Split(':', 3);
        var card = parts[0];
        var what = parts.Length > 1 ? parts[1] : "";
        var arg = parts.Length > 2 ? parts[2] : "";
        // An intro request is run as opening a scene on the pres card.
        if (what == "intro")
        {
            card = "pres"; what = "scene";
        }
        var sw = Stopwatch.StartNew();
        // Open panels are closed first so the request starts from the plain page.
        if (TemplatePanel.IsVisible) CloseTemplatePanel();
        if (ScenesPanel.IsVisible) OnScenesBackClicked(null, EventArgs.Empty);
        await Studio.StudioCatalog.LoadAsync();
        // The card "all" becomes null, which shows every tab.
        if (card == "all") await ApplyStudioCardAsync(null); else await ApplyStudioCardAsync(card);
        Log("[Studio] 頼み「" + start + "」：" + StudioStateForCheck);
        var backToStudio = false;
        string result;
        // A locked request shows the lock sheet without awaiting it and runs nothing; the result
        // names the tier the feature needs.
        if (LockedStart(start) is { } feature)
        {
            // 見える頼みだけは通ってくる（残作業 69）：板を出してから戻る
            Billing.TierLock.ShowAsync(this, feature);
            result = $"錠 {feature}（{Billing.FeatureTiers.NameOf(Billing.FeatureTiers.Required(feature))} から）";
        }
        else
        {
            switch (what)
            {
                case "sample" or "scene":
                    string? packSaid = null;
                    // Only starter samples need the sample pack; if it cannot be had, the request
                    // returns to the studio, and the pack's message is shown only when it is not
                    // the "installing" text and the page is on screen.
                    if (Storage.StarterAssets.SampleScenes.Contains(arg) &&
                        !await Ui.PackPrompt.EnsureSamplesAsync(this, s => packSaid = s, Log))
                    {
                        result = "見本の 2 本目が無いので開かなかった → スタジオへ戻る";
                        backToStudio = true;
                        if (packSaid is not null && packSaid != Localization.Str.Pack_Installing(Localization.Str.Pack_Samples) && ShownNow)
                        {
                            await Ui.Dialogs.AlertAsync(this, null, packSaid, Localization.Str.Common_Close);
                        }
                        break;
                    }
                    // ライブの始め方（残作業 36）：話すと歌うを見分ける
                    var startAct = what == "sample" && card == "song" ? "sing"
                        : what == "sample" && card == "talk" ? "talk" : null;
                    // startAct is "sing" for a sample on the song card, "talk" on the talk card,
                    // otherwise null; light start applies to the demo_narrated sample or, once, to
                    // the scene in OpenLightOnce, which is cleared when used.
                    var lightStart = what == "sample" && arg == "demo_narrated" ? "light" : null;
                    if (what == "scene" && OpenLightOnce == arg)
                    {
                        // スタジオが作った作品 1 回だけ（残作業 63）
                        lightStart = "light";
                        OpenLightOnce = null;
                    }
                    // The open counter before the call lets OpenGaveUp tell whether another open
                    // took over meanwhile.
                    var seqBefore = _openSeq;
                    // With a start act the mode is "start" and the matching confirm texts are
                    // passed, else "scene"; the result is "opened" when _openSceneId equals arg,
                    // "gave up" when the start was abandoned or the page moved to another scene,
                    // otherwise the status text.
                    await StartSceneFromHomeAsync(start, arg,
                        startAct is null ? "scene" : "start",
                        action: startAct == "sing" ? Localization.Str.Layout_StartSingAction
                            : startAct == "talk" ? Localization.Str.Layout_StartTalkAction : null,
                        label: startAct == "sing" ? Localization.Str.Layout_StartSingLabel
                            : startAct == "talk" ? Localization.Str.Layout_StartTalkLabel : null,
                        garment: lightStart, startKind: startAct ?? start);
                    // 開くのに成功したかで決まる（残作業 31）。残作業 58：開くのをやめても返る
                    result = _openSceneId == arg ? $"開いた {arg}"
                        : _startGaveUp || OpenGaveUp(seqBefore, arg) ? $"やめた {arg}（開く途中で頁が別の作品へ移った、残作業 58）"
                        : $"開けない {arg}：{StatusLabel.Text}";
                    break;
                case "template":
                    // The back flag set on success makes leaving the template list return home.
                    await ResetForNewAsync();
                    if (await OpenTemplatePanelAsync())
                    {
                        _tplBackHome = true;
                        result = "テンプレートの一覧";
                    }
                    else
                    {
                        result = "テンプレートの一覧を出せない";
                    }
                    break;
                // Script and song requests share MakeFromPickerAsync, which also decides whether
                // to return to the studio.
                case "script":
                    (result, backToStudio) = await MakeFromPickerAsync(ScriptFromPickerAsync, "台本から作った", "台本を選ばなかった");
                    break;
                case "bring":
                    (result, backToStudio) = await MakeFromPickerAsync(BringSongFromPickerAsync, "曲から作った", "曲を選ばなかった");
                    break;
                case "scenes":
                    await ResetForNewAsync();
                    // The open task is stored in _uiTask as well as awaited.
                    await (_uiTask = OpenScenesPanelAsync());
                    _scenesBackHome = true;
                    result = "作品の一覧";
                    break;
                case "camera":
                    // ライブのカメラ（残作業 36）。開くのは映像を始めない
                    await ResetForNewAsync();
                    // Live actions call the button handlers directly with a null sender, as a tap
                    // would.
                    OnLiveCameraClicked(null, EventArgs.Empty);
                    result = "ライブ（カメラ）を押した";
                    break;
                case "send":
                    await ResetForNewAsync();
                    OnLiveSendClicked(null, EventArgs.Empty);
                    result = "ライブ（送る）を押した";
                    break;
                case "board":
                    // ライブのリモコン
                    await ResetForNewAsync();
                    OnLiveBoardClicked(null, EventArgs.Empty);
                    result = "リモコンを押した";
                    break;
                case "recv":
                    await ResetForNewAsync();
                    OnLiveRecvClicked(null, EventArgs.Empty);
                    result = "ライブ（受ける）を押した";
                    break;
                case "open":
                    await ResetForNewAsync();
                    // Only clears the current state, leaving the live tab for an automated check.
                    result = "ライブのタブだけ（自動確認）";
                    break;
                case "record":
                    // 録音の区画を開く（残作業 38・41）
                    await ResetForNewAsync();
                    // If the record panel cannot open, the status text becomes the result and,
                    // when the page is shown, an alert before returning to the studio.
                    if (!await OpenRecordPanelAsync(arg))
                    {
                        // 詰まると詰まった理由を板にする（残作業 54）
                        result = $"録音の区画を開けない {arg}：{StatusLabel.Text} → スタジオへ戻る";
                        backToStudio = true;
                        if (ShownNow)
                        {
                            await Ui.Dialogs.AlertAsync(this, null, StatusLabel.Text, Localization.Str.Common_Close);
                        }
                        break;
                    }
                    _recBackHome = true;
                    // Both variables must be non-empty to place the WAV directly; otherwise the
                    // file picker opens.
                    if (Environment.GetEnvironmentVariable("ATOI_IMPORT_WAV") is { Length: > 0 } wav &&
                        Environment.GetEnvironmentVariable("ATOI_AUTORUN") is { Length: > 0 })
                    {
                        result = PlaceRecording(wav, Localization.Str.Record_WhatPicked(Path.GetFileName(wav))) ? $"録音を置いた {arg}" : $"録音を置けない {arg}：{RecordStatus.Text}";
                    }
                    else
                    {
                        OnRecordPickWavClicked(null, EventArgs.Empty);
                        result = $"録音の区画 {arg}";
                    }
                    break;
                default:
                    result = $"NG 知らない始め方「{what}」";
                    break;
            }
        }
        // The outcome carries elapsed seconds to one decimal and the state key, e.g. "作品の一覧（0.4
        // 秒）・カード …".
        var outcome = $"{result}（{sw.Elapsed.TotalSeconds:0.0} 秒）・{StudioStateForCheck}";
        Log("[Studio] 頼み「" + start + "」の後：" + outcome);
        // TrySetResult leaves an already completed source unchanged.
        StudioStarted?.TrySetResult(outcome);
        // Going home is deferred and happens only if this page is still shown and no new request
        // is pending.
        if (backToStudio)
        {
            // 気づかずに別の作品にいたら邪魔になるので、ホームへ戻す（スタジオが次を頼むのを待つ）
            Dispatcher.Dispatch(() =>
            {
                if (ShownNow && PendingStart is null)
                {
                    OnBackHomeClicked(null!, EventArgs.Empty);
                }
            });
        }
    }

    /// <summary>
    /// The reason is kept for MakeFromPickerAsync as well as shown in the status line.
    /// </summary>
    private void PickFailed(string text)
    {
        _pickFailure = text;
        StatusLabel.Text = text;
    }

    private async Task<(string Result, bool Back)> MakeFromPickerAsync(Func<Task<bool>> make, string made, string quit)
    {
        // Failure, voice-pack and open-counter state are reset so only this pick's effects are
        // compared afterwards.
        await ResetForNewAsync();
        _pickFailure = null;
        _voicePackStopped = false;
        var seqBefore = _openSeq;
        var uiBefore = _uiSceneId;
        if (await make()) return (made, false);
        // Exactly one more open and a changed selected scene mean the scene was placed before the
        // voice download was stopped.
        if (_voicePackStopped && _openSeq == seqBefore + 1 && _uiSceneId != uiBefore)
        {
            // 声のダウンロードを途中でやめた：作品は置かれた（残作業 60）
            return ($"作品「{_uiSceneId}」を置いた後、声のダウンロードをやめた → スタジオへ戻る", true);
        }
        // Any other movement means the pick reached opening a scene, so the page stays rather than
        // going back.
        if (_openSeq != seqBefore || _uiSceneId != uiBefore)
        {
            return ("作品を開く所まで進んで終わった：" + StatusLabel.Text, false);
        }
        // The failure is shown in an alert only while this page is on screen.
        var fail = _pickFailure;
        if (fail != null && ShownNow)
        {
            await Ui.Dialogs.AlertAsync(this, null, fail, Localization.Str.Common_Close);
        }
        // With no failure the user simply quit; either way the studio is asked for again.
        return ((_pickFailure is null ? quit : "作れなかった：" + _pickFailure) + " → スタジオへ戻る", true);
    }

    /// <summary>いま見えている頁がこのページか（スタジオの頼みで送った先に、気づかずに別の作品にいないか）。</summary>
    private bool ShownNow => Shell.Current?.CurrentPage == this;

    /// <summary>スタジオの頼みを始める前に「今ある」を片づける（初期化 1 回目はそのまま）。</summary>
    private async Task ResetForNewAsync()
    {
        // On the first initialisation there is nothing to clear.
        if (RbfxInitCount <= 1) return;
        _requestedSceneId = null;
        _requestedBody = false;
        // Pending scene and body requests are dropped before the restore so it does not reopen
        // them.
        await RestoreAfterReinitAsync(null);
    }

    /// <summary>残作業 50：カードをジャンルとして選ぶ。
    /// <c>ar</c>（残作業 49 の b）だけは、作品がジャンルを書いていなくても talk の見え方にする。</summary>
    private async Task ApplyStudioCardAsync(string? card)
    {
        // The card is stored before the AR button update, and a null card shows all tabs without
        // loading the catalog.
        _studioCard = card;
        UpdateArEnterButton();
        if (card is null)
        {
            ApplyStudioTabs(null);
            return;
        }
        var all = await Studio.StudioCatalog.LoadAsync();
        // The ar card uses the talk tabs; a card that is no genre id in the catalog shows all
        // tabs.
        if (card == "ar") ApplyStudioTabs("talk");
        else
        ApplyStudioTabs(all.Any(g => g.Id == card) ? card : null);
    }

    internal string ShownSceneName(string? sceneId)
    {
        // Checked in order: tailor scene, learn scene, live scenes, then the catalog name, falling
        // back to the id.
        if (string.IsNullOrEmpty(sceneId)) return "";
        if (sceneId == TailorSceneId) return _tailor?.Name ?? Localization.Str.Scene_ActorTailor;
        if (_learn is { } L && L.Scene == sceneId) return L.Name.Value;
        if (sceneId == "live_stage" || sceneId == LiveSlidesSceneId)
        {
            return Localization.Str.Scene_Live;
        }
        return Studio.StudioCatalog.SceneName(sceneId) ?? sceneId;
    }

    private void StudioSceneOpened(string sceneId, string? rawJson)
    {
        // With no card, the live card or no JSON, the genre of an opened scene never changes the
        // tabs.
        if (_studioCard is null or "live" || rawJson is null) return; // 全部入りはジャンルを問わない
        var genre = Studio.StudioCatalog.GenreOfJson(rawJson, out var said);
        // An unchanged genre skips the rebuild.
        if (genre == _studioGenre) return;
        Log($"[Studio] 作品「{sceneId}」のジャンル {genre}（{(said ? "書いてある" : "中身で決めた")}）→ タブを替える");
        // The tabs touch UI, so work off the main thread is posted to it.
        if (MainThread.IsMainThread)
        {
            ApplyStudioTabs(genre);
            return;
        }
        MainThread.BeginInvokeOnMainThread(() => ApplyStudioTabs(genre));
    }

    private void ApplyStudioTabs(string? key)
    {
        // An unknown key, or a genre with no tabs, shows AllTabs with no genre recorded.
        var g = key is null ? null : Studio.StudioCatalog.Find(key);
        _studioGenre = g is null ? null : key;
        _studioTabs = g is null || g.Tabs.Count == 0 ? AllTabs : g.Tabs.ToArray();
        // Blocks move into the song or share section when that tab is in use, and the null target
        // is passed otherwise.
        MoveBlock(BringSongButton, _studioTabs.Contains("song") ? SecSong : null);
        MoveBlock(CaptionChips, _studioTabs.Contains("song") ? SecSong : null);
        MoveBlock(ScenesPresSection, _studioTabs.Contains("share") ? SecShare : null);

        var order = new[] { TabLookButton, TabSetButton, TabCameraButton, TabMoveButton, TabVoiceButton, TabSongButton, TabShareButton };
        // One equal column per tab; each fixed tab takes the column of its index in the list, e.g.
        // tabs voice, song, share put voice in 0, song in 1, share in 2 and hide the rest.
        TabBar.ColumnDefinitions.Clear();
        for (var i = 0; i < _studioTabs.Length; i++)
        {
            TabBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        foreach (var b in order)
        {
            var pos = Array.IndexOf(_studioTabs, b.ClassId!);
            b.IsVisible = pos >= 0;
            if (pos >= 0)
            {
                Grid.SetColumn(b, pos);
            }
        }
        var live = key == "live";
        SetLiveStartShown(LiveStartRow, live);
        // The slides button shows only on the live genre once slide setup is done.
        SetLiveStartShown(LiveSlidesPickButton, live && _liveSlidesInitDone); // 既定の置き場（残作業 46）
        FitTabTexts();
        // If the tab being viewed vanished (other than scene, export and start), the genre's first
        // tab is shown; on share the section is rebuilt for the new genre.
        if (_tab is not ("scene" or "export" or "start") && !_studioTabs.Contains(_tab))
        {
            // 見ているタブが、ジャンルで消えた（残作業 50）：代わりはそのジャンルの一番前のタブ
            ShowTab(_studioTabs[0]);
        }
        else if (_tab == "share")
        {
            // 受ける枠の列の並べ方は、いま見えているジャンルで替わる（残作業 34）
            BuildPresSection();
        }
        Log($"[Studio] タブ：{key ?? "全部入り"} → {string.Join("・", _studioTabs)}・ライブの行 {(live ? "出す" : "出さない")}");
    }

    // ---------- スタジオの見本の静止画（ATOI_STILLS）----------

    /// <summary>指定した見本を順に開いて静止画にする。
    /// スタジオを端から端まで見る目（残作業 16）。指定は「部品=見本@秒,部品=見本@秒」
    /// （部品 talk/song/pres/live）。出した先は一時フォルダの atoi_studio_stills。</summary>
    private async Task StudioStillsAsync()
    {
        // Each item is "name=scene@seconds"; an item missing "=" or "@" throws and ends the run.
        var spec = Environment.GetEnvironmentVariable("ATOI_STILLS")
            ?? "talk=demo_narrated@7.5,song=idol_chorus@12,pres=pres_sample@9,live=live_stage@4";
        var outDir = Path.Combine(Path.GetTempPath(), "atoi_studio_stills");
        Directory.CreateDirectory(outDir);
        // Aspect defaults to 16:9 and the watermark is turned off for the stills.
        _exportAspect = Media.VideoExportPlan.ParseAspect(Environment.GetEnvironmentVariable("ATOI_EXPORT_ASPECT") ?? "16:9");
        _exportWatermark = false;
        Log("[Stills] ===== 開始：" + spec + " =====");
        // Seconds are parsed with the invariant culture, so "7.5" reads the same in every locale.
        foreach (var item in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = item.Split('=');
            var part = kv[1].Split('@');
            var name = kv[0];
            var scene = part[0];
            var at = double.Parse(part[1], System.Globalization.CultureInfo.InvariantCulture);
            // The light garment mode is used only for demo_narrated.
            _uiGarmentMode = scene == "demo_narrated" ? "light" : null;
            if (!await OpenSceneAsync(scene)) Log($"[Stills] NG {name}：{scene} を開けない");
            else
            {
                // The clock is set and 1.5 s given to draw before capturing.
                _clock = at;
                await Task.Delay(1500); // 止めて描く
                var png = await CaptureStillAsync();
                // Each still is copied to name.png, replacing an earlier one.
                if (png is null) Log($"[Stills] NG {name}：撮れない");
                else { File.Copy(png, Path.Combine(outDir, name + ".png"), true); Log($"[Stills] OK {name}：{scene} の {at:0.0} 秒 → {Path.Combine(outDir, name + ".png")}"); }
            }
        }
        Log("[Stills] 置き場：" + outDir);
        Log("[Stills] ===== 終わり =====");
    }

    /// <summary>スタジオで作った作品（残作業 49 の a）へジャンルの印を書く。</summary>
    private void StampStudioGenre(string sceneId, string? genre)
    {
        // Failures are only logged, and a null mode means nothing was written.
        try
        {
            var mode = Studio.StudioCatalog.StampGenre(SceneFilePath(sceneId), genre);
            if (mode is not null) Log($"[Studio] 作品「{sceneId}」にジャンル {mode} を書いた（{(genre is null ? "中身で決めた" : "作り方で決めた")}）");
        }
        catch (Exception e)
        {
            Log($"[Studio] 作品「{sceneId}」にジャンルを書けない：{e.Message}");
        }
    }
}
