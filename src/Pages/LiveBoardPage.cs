/*
 * Runs the phone side of a live session: a page that builds its labels and buttons once, sends
 * each button press as a command through a LiveBoardClient, and redraws everything from the last
 * state object the desk sent. Client events are marshalled onto the main thread, where they
 * replace _state, cache slide thumbnails on disk, or count acks and failures. A 250 ms timer also
 * calls Render, so freshness and the end of the session show even without new messages. Layout is
 * rebuilt only when the orientation flips. Closing stops the timer, releases the screen wake lock
 * and disposes the client, and RunCheckAsync drives the same buttons and hold control to count
 * results.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using NorroRia.LiveNet;
using NorroRia.Localization;
using NorroRia.Motion.Live;
using NorroRia.Storage;
using NorroRia.Ui;
using static NorroRia.Presentation.LiveLink;
using static NorroRia.Localization.Str;

namespace NorroRia.Pages;

/// <summary>
/// リモコンの板（「提示板」）。
///
/// 大きなボタンで めくる／戻る、見え方・動画・声・YouTube への配信を机へ送る。
/// 「止める」は押し切るまで効かない。机の状態（ライブ・準備・カメラ待ち）と、いまの頁・次の頁・メモを写す。
/// </summary>
public sealed class LiveBoardPage : ContentPage
{
    /// <summary>
    /// Every log line gets the LB prefix, so this page's output can be picked out of shared console
    /// output.
    /// </summary>
    const string LB = "[LiveBoard] "; static void Log(string m) => Console.WriteLine(LB + m);

    /// <summary>
    /// Connection details chosen before the page opened; hosts, port, key and name are read from it
    /// when the client is built and in status texts.
    /// </summary>
    readonly Target _target;
    /// <summary>
    /// Not readonly because the self-test replaces it with a fresh client after each completed
    /// stop; every handler reaches the client through this field, so all of them follow the
    /// replacement.
    /// </summary>
    LiveBoardClient _client;
    readonly Label _live, _conn, _slide;
    readonly Image _cur, _next;
    readonly Label _nextCap, _noteCap, _note;
    readonly Button _prev, _nextBtn, _vActor, _vNormal, _vSmall, _vToggle, _vBack, _vHead;
    readonly Label _videoLbl;
    /// <summary>
    /// Kept so that Render can show or hide the whole row of video buttons at once.
    /// </summary>
    Grid? _videoRow;
    readonly Button _voNone, _voHigh, _voLow; readonly Label _voiceLbl; Grid? _voiceRow;
    readonly Button _redo;
    readonly HoldButton _stop;
    readonly Label _msg;
    readonly Image _camQr;
    readonly Label _camQrCap;
    readonly Button _startPrep;
    readonly Label _holdCap, _guide;
    readonly Label _streamLbl;
    readonly Button _streamBtn;
    /// <summary>
    /// Set only after the user confirms the dialog, so the YouTube confirmation appears once per
    /// page instance.
    /// </summary>
    bool _streamAsked;
    /// <summary>
    /// Link last rendered as a QR code; the image is regenerated only when the desk sends a
    /// different link.
    /// </summary>
    string _camQrLink = "";
    /// <summary>
    /// NaN until OnAppearing starts the client; Render compares it with the current time and shows
    /// the hint once more than 6 seconds pass with no connection.
    /// </summary>
    double _startedAt = double.NaN;   // 入ったとき（届かないとき「同じWi-Fi」と案内する）
    readonly Button _quit;
    readonly Grid _root;
    readonly View _info, _ctrl;
    /// <summary>
    /// Last state object from the desk, null until the first one arrives; every read in Render
    /// defaults a missing key instead of failing.
    /// </summary>
    JsonObject? _state;
    /// <summary>
    /// Revision last reported as drawn; it starts at -1, so the first non-negative rev is always
    /// reported.
    /// </summary>
    long _drawnRev = -1;
    /// <summary>
    /// Maps a slide number to a cached JPEG path for the current deck only; the map is cleared when
    /// images for another deck arrive.
    /// </summary>
    readonly Dictionary<int, string> _thumbs = [];
    /// <summary>
    /// Paths currently bound to the two images, so the Image sources are replaced only when the
    /// path changes, not on every 250 ms render.
    /// </summary>
    string? _curPath, _nextPath;
    /// <summary>
    /// Deck that the entries in _thumbs belong to.
    /// </summary>
    string _deck = "";
    IDispatcherTimer? _timer;
    /// <summary>
    /// Lets a new message cancel the pending hide of the previous one.
    /// </summary>
    CancellationTokenSource? _msgCts;
    /// <summary>
    /// Set once closing begins, so QuitAsync and OnDisappearing close the client only once between
    /// them.
    /// </summary>
    bool _closing;
    /// <summary>自動受入の試験で数えるもの。</summary>
    public int StopsSent, Acks, Fails, StatesSeen;
    /// <summary>
    /// Round-trip times in ms, one per Acked event; Q summarises them.
    /// </summary>
    public readonly List<double> AckMs = [];

    /// <summary>
    /// Becomes true once the client reports an end reason, and is cleared only by the self-test
    /// when it reconnects; Press ignores every button while it is set.
    /// </summary>
    public bool Ended { get; private set; }

    /// <summary>
    /// Large accent button used for page flipping, at least 120 high.
    /// </summary>
    static Button Big(string t) => new() { Text = t, FontSize = 26, FontAttributes = FontAttributes.Bold,
        MinimumHeightRequest = 120, CornerRadius = 12, BackgroundColor = Theme.Accent, TextColor = Theme.OnAccent };

    /// <summary>
    /// Smaller chip-style button; Render's Mark sets its colours for the selected state.
    /// </summary>
    static Button ViewBtn(string t) => new() { Text = t, FontSize = 13, Padding = new Thickness(4, 8),
        MinimumHeightRequest = 48, LineBreakMode = LineBreakMode.WordWrap };

    /// <summary>
    /// Builds every control first, then wires the handlers, then places the controls; the Arrange
    /// and Render calls at the end give a first layout and texts before any state exists.
    /// </summary>
    public LiveBoardPage(Target target)
    {
        _target = target;
        Title = Str.LiveBoard_Title;
        BackgroundColor = Theme.Bg;

        _live = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap };
        _conn = new Label { FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
        _slide = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold };
        _cur = new Image { Aspect = Aspect.AspectFit, HeightRequest = 150 };
        _next = new Image { Aspect = Aspect.AspectFit, HeightRequest = 80, Opacity = 0.85 };
        _nextCap = new Label { FontSize = 11, Opacity = 0.7, Text = Str.LiveBoard_Next };
        _noteCap = new Label { FontSize = 11, Opacity = 0.7 };
        _note = new Label { FontSize = 16, LineBreakMode = LineBreakMode.WordWrap };

        _prev = Big("◀ " + Str.LiveBoard_Prev);
        _nextBtn = Big(Str.LiveBoard_NextBtn + " ▶");
        _vActor = ViewBtn(Str.LiveSlides_ViewActor);
        _vNormal = ViewBtn(Str.LiveSlides_ViewNormal);
        _vSmall = ViewBtn(Str.LiveSlides_ViewSmall);

        _vToggle = ViewBtn(Str.LiveVideo_Play); _vBack = ViewBtn(Str.LiveVideo_Back10); _vHead = ViewBtn(Str.LiveVideo_Head);
        _videoLbl = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Theme.Accent, IsVisible = false };
        _voNone = ViewBtn(Str.Stream_VoiceNone); _voHigh = ViewBtn(Str.Stream_VoiceHigh); _voLow = ViewBtn(Str.Stream_VoiceLow);
        _voiceLbl = new Label { Text = Str.Stream_Voice, FontSize = 12, VerticalOptions = LayoutOptions.Center };

        _redo = new Button { Text = Str.Live_PrepRedo, FontSize = 13, Padding = new Thickness(10, 6) };
        _stop = new HoldButton();
        _msg = new Label { FontSize = 13, TextColor = Theme.DangerText, IsVisible = false, LineBreakMode = LineBreakMode.WordWrap };
        _camQr = new Image { WidthRequest = 220, HeightRequest = 220, HorizontalOptions = LayoutOptions.Center,
            Aspect = Aspect.AspectFit, IsVisible = false };
        _camQrCap = new Label { FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center,
            IsVisible = false, Text = Str.LiveBoard_CamQr };
        _startPrep = new Button { Text = Str.LiveBoard_StartPrep, FontSize = 24, FontAttributes = FontAttributes.Bold,
            MinimumHeightRequest = 100, CornerRadius = 12, BackgroundColor = Theme.Accent, TextColor = Theme.OnAccent,
            IsVisible = false };
        _holdCap = new Label { FontSize = 15, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false, Text = Str.LiveBoard_HoldHint };
        _guide = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false, TextColor = Theme.Ink };
        _streamLbl = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        _streamBtn = new Button { Text = Str.Stream_Start, FontSize = 14, Padding = new Thickness(10, 8),
            BackgroundColor = Theme.Danger, TextColor = Colors.White, IsVisible = false };
        _quit = new Button { Text = Str.LiveBoard_Quit, FontSize = 12, Padding = new Thickness(8, 4),
            HorizontalOptions = LayoutOptions.End };

        _root = new Grid();

        // The client is created here but started only in OnAppearing.
        _client = MakeClient();

        // Only Completed sends stop; releasing too early raises TooShort, which just shows a
        // two-second notice.
        _stop.SetTexts(Str.Live_StopHold, Str.Live_StopHolding);
        _stop.Log = m => Log("止める：" + m);
        // StopsSent is counted at the moment of sending, so the self-test can check that short
        // holds produced no stop.
        _stop.Completed += (_, _) =>
        {
            StopsSent++;
            _client.Send("stop");
            Log("止めるを押し切った → 送った");
        };
        _stop.TooShort += (_, s) => _ = ShowMsgAsync(Str.Live_StopTooShort, 2000);

        // Every button goes through Press, which drops the press once the session has ended.
        _prev.Clicked += (_, _) => Press("prev");
        _nextBtn.Clicked += (_, _) => Press("next");
        _vActor.Clicked += (_, _) => Press("view", "actor");
        _vNormal.Clicked += (_, _) => Press("view", "normal");
        _vSmall.Clicked += (_, _) => Press("view", "small");
        _redo.Clicked += (_, _) => Press("redo_prep");
        _vToggle.Clicked += (_, _) => Press("video_toggle");
        _vBack.Clicked += (_, _) => Press("video_back10");
        _vHead.Clicked += (_, _) => Press("video_head");
        _startPrep.Clicked += (_, _) => Press("start_prep");
        _voNone.Clicked += (_, _) => Press("voice", "none"); _voHigh.Clicked += (_, _) => Press("voice", "high"); _voLow.Clicked += (_, _) => Press("voice", "low");
        _streamBtn.Clicked += async (_, _) =>
        {
            if (!_streamAsked)   // 初めの1回だけ、YouTube へ流してよいか聞く
            {
                var ok = await Ui.Dialogs.AlertAsync(this, Str.Stream_ConfirmTitle, Str.Stream_ConfirmBody,
                    Str.Stream_ConfirmYes, Str.Stream_ConfirmNo);
                Log("「YouTube に流し始めます」で " + (ok ? "始める" : "やめる"));
                // Declining leaves _streamAsked false, so the next press asks again.
                if (!ok) return;
                _streamAsked = true;
            }
            Press("stream_start");
        };
        // The quit button asks first unless the session has already ended; see QuitAsync.
        _quit.Clicked += async (_, _) => await QuitAsync(ask: true);

        // 上＝机の様子・画・メモ、下＝操作
        var head = new Grid { ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto),
            } };
        // Header stacks the live state, the stream state and the connection line, with the quit
        // button at the right.
        head.Add(new VerticalStackLayout { Spacing = 2, Children = { _live, _streamLbl, _conn } }, 0, 0);
        head.Add(_quit, 1, 0);

        // The current slide takes two thirds of the width and the next slide one third, aligned to
        // the bottom.
        var pics = new Grid { ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8 };
        pics.Add(_cur, 0, 0);
        pics.Add(new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.End, Children = { _nextCap, _next } }, 1, 0);

        // _info and _ctrl are the two halves that Arrange places side by side or stacked.
        _info = new VerticalStackLayout
        {
            Spacing = 6,
            Children = { head, _camQrCap, _camQr, _guide, _slide, pics, _noteCap, _note },
        };

        var pageRow = new Grid { ColumnDefinitions =
            { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10 };
        pageRow.Add(_prev, 0, 0);
        pageRow.Add(_nextBtn, 1, 0);

        var viewRow = new Grid { ColumnDefinitions =
            { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6 };
        viewRow.Add(_vActor, 0, 0);
        viewRow.Add(_vNormal, 1, 0);
        viewRow.Add(_vSmall, 2, 0);

        // 動画の操作＝いまの頁が動画のあいだだけ出す
        var videoRow = new Grid { ColumnDefinitions =
            { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6, IsVisible = false };
        videoRow.Add(_vToggle, 0, 0);
        videoRow.Add(_vBack, 1, 0);
        videoRow.Add(_vHead, 2, 0);
        _videoRow = videoRow;

        var voiceRow = new Grid { ColumnDefinitions =
            { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6, IsVisible = false };
        voiceRow.Add(_voiceLbl, 0, 0);
        voiceRow.Add(_voNone, 1, 0);
        voiceRow.Add(_voHigh, 2, 0);
        voiceRow.Add(_voLow, 3, 0);
        _voiceRow = voiceRow;

        // Child order here is the vertical order on screen; several of these start hidden, and
        // Render decides which show.
        _ctrl = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                _msg, _holdCap, _startPrep, pageRow, _videoLbl, videoRow, viewRow, _redo, _streamBtn, voiceRow, _stop,
            },
        };

        // The grid sits in a ScrollView, so the stacked portrait layout can be taller than the
        // screen.
        Content = new ScrollView { Content = _root, Padding = new Thickness(16, 12) };

        // At construction the width is not yet positive, so IsLand is false and the portrait
        // layout is used until SizeChanged reports real dimensions.
        SizeChanged += OnSizeChanged;
        Arrange();
        Render();
    }

    // --- つながり・送受 ---

    LiveBoardClient MakeClient()
    {
        // The fourth argument is the device model, or the device name when the model is empty.
        var c = new LiveBoardClient(_target.Hosts, _target.Port, _target.Key,
            DeviceInfo.Current.Model is { Length: > 0 } m ? m : DeviceInfo.Current.Name)
        {
            Log = Log,
        };
        // The ack argument is ignored here; each state replaces _state as a whole and triggers a
        // redraw on the main thread.
        c.StateReceived += (st, ack) => MainThread.BeginInvokeOnMainThread(() => { _state = st; StatesSeen++; Render(); });
        // The JPEG is written to disk inside the handler itself, and only the resulting path is
        // passed to the main thread.
        c.ImageReceived += (k, deck, jpg) =>
        {
            string path;
            // Any failure creating the folder or writing the file drops this one thumbnail with a
            // log line, and the slide then shows without a picture.
            try
            {
                var dir = System.IO.Path.Combine(FileSystem.CacheDirectory, "live_board");
                Directory.CreateDirectory(dir);
                // The folder is normalised and given a trailing separator, so the prefix check
                // below cannot match a sibling folder such as live_board2.
                var root = System.IO.Path.GetFullPath(dir);
                if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar)) root += System.IO.Path.DirectorySeparatorChar;
                // The file name is deck + "_" + slide number, e.g. deck "abc" and slide 3 give
                // abc_3.jpg; GetFullPath resolves any ".." in the deck name before the check.
                path = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, deck + "_" + k + ".jpg"));
                // A deck name that resolves outside the cache folder drops the image without
                // writing anything.
                if (!path.StartsWith(root, StringComparison.Ordinal))
                {
                    Log("小さな絵の名前が置き場の外を指す：" + deck);
                    return;
                }
                File.WriteAllBytes(path, jpg);
            }
            catch (Exception e) { Log("小さな絵を置けない：" + e.Message); return; }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Images from a new deck discard the old map, so slide numbers from the previous
                // deck are not shown against the new one.
                if (deck != _deck) { _thumbs.Clear(); _deck = deck; }
                _thumbs[k] = path;
                Render();
            });
        };
        // A failed command shows a notice naming its button and is counted toward the self-test's
        // Fails.
        c.Failed += (cmd, seq) => MainThread.BeginInvokeOnMainThread(() =>
        {
            Fails++;
            _ = ShowMsgAsync(Str.LiveBoard_NotDelivered(CmdName(cmd)));
        });
        c.Acked += (cmd, seq, ms) => MainThread.BeginInvokeOnMainThread(() =>
        {
            Acks++;
            AckMs.Add(ms);
        });
        // A connection change only triggers a redraw; Render reads the connection facts from the
        // client's own properties.
        c.ConnectionChanged += _ => MainThread.BeginInvokeOnMainThread(Render);
        return c;
    }

    /// <summary>
    /// Maps a command to its button label for the failure notice; an unmapped command such as stop
    /// shows as the raw string.
    /// </summary>
    static string CmdName(string cmd) => cmd switch
    {
        "next" => Str.LiveBoard_NextBtn, "prev" => Str.LiveBoard_Prev, "view" => Str.LiveBoard_ViewCmd,
        "redo_prep" => Str.Live_PrepRedo, "start_prep" => Str.LiveBoard_StartPrep, "stream_start" => Str.Stream_Start, "voice" => Str.Stream_Voice,
        "video_toggle" => Str.LiveVideo_Play + "／" + Str.LiveVideo_Pause, "video_back10" => Str.LiveVideo_Back10, "video_head" => Str.LiveVideo_Head, _ => cmd,
    };

    /// <summary>
    /// Maps the desk's prep guide key to the instruction text; an unknown key gives "", which makes
    /// Render hide the guide label.
    /// </summary>
    static string PrepText(string key) => key switch
    {
        "pos_place" => Str.Live_PrepPlace, "pos_enter" => Str.Live_PrepEnter,
        "pos_closer" => Str.Live_PrepCloser, "pos_back" => Str.Live_PrepBack,
        "pos_tilt_down" => Str.Live_PrepTiltDown, "pos_tilt_up" => Str.Live_PrepTiltUp,
        "pos_right" => Str.Live_PrepRight, "pos_left" => Str.Live_PrepLeft,
        "pos_ok" => Str.Live_PrepPosOk, "pos_timeout" => Str.Live_PrepPosTimeout,
        "calm" => Str.Live_PrepCalm,
        "calm_retry" => Str.Live_PrepRetry,
        "hold" => Str.Live_PrepHold, "ok" => Str.Live_PrepOk, "start" => Str.Live_PrepStart, _ => "",
    };

    // --- ライフサイクル ---

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }   // 待っている間に暗くならないように
        // The timer doubles as a started flag, so returning to the page does not start the client
        // or the timer a second time.
        if (_timer is null)
        {
            _client.Start();
            // LiveWire.Now is compared in seconds with _startedAt and with the client's
            // LastStateAt.
            _startedAt = LiveWire.Now;
            Log($"板を始めた：{(_target.Name.Length > 0 ? _target.Name : "?")}・候補 {string.Join(",", _target.Hosts)}・番号 {_target.Port}・板の番号 {_client.Id.Substring(0, 6)}…");
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(250);
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Fire and forget; QuitAsync shows the dialog and pops the page itself.
        _ = QuitAsync(ask: true);
        return true;   // 離れるかはこちらで聞いてから畳む
    }

    /// <summary>
    /// Runs every 250 ms: it redraws so that freshness can age out, and turns a client end reason
    /// into Ended exactly once.
    /// </summary>
    void Tick()
    {
        Render();
        var r = _client.EndReason;
        if (r is not null && !Ended)
        {
            Ended = true;
            Log("板が終わった：" + r + "・" + _client.Describe);
            // The "boards" reason shows a ten-second notice; other reasons are only logged and
            // reflected by Render.
            if (r == "boards")
                _ = ShowMsgAsync(Str.LiveBoard_TooMany, 10000);
        }
    }

    /// <summary>
    /// Send returns a sequence number used only in the log; the haptic click is limited to phones,
    /// and its exceptions are caught so they never block the command.
    /// </summary>
    void Press(string cmd, string? v = null)
    {
        if (Ended) return;
        var seq = _client.Send(cmd, v);
        try { if (DeviceInfo.Idiom == DeviceIdiom.Phone) HapticFeedback.Default.Perform(HapticFeedbackType.Click); } catch { }
        Log($"押した：{cmd}{(v is null ? "" : ":" + v)} seq {seq}{(_client.Connected ? "" : "（つながっていない・つながったら送る）")}");
    }

    // --- 表示 ---

    /// <summary>机の状態が今も届いているか（最後に届いてから 2 秒未満）。</summary>
    bool Fresh => !double.IsNaN(_client.LastStateAt) && LiveWire.Now - _client.LastStateAt < 2;

    /// <summary>
    /// Rebuilds every visible text, colour and visibility from _state and the client's flags; apart
    /// from the cached image paths, QR link and drawn revision it keeps no state, so repeated calls
    /// just repeat the same assignments.
    /// </summary>
    void Render()
    {
        void Mark(Button bt, bool on)
        {
            bt.BackgroundColor = Theme.ChipBg(on);
            bt.TextColor = Theme.ChipText(on);
        }
        // Formats seconds as m:ss with negatives clamped to 0, e.g. 125.7 gives 2:05.
        static string T(double s) { var t = TimeSpan.FromSeconds(Math.Max(0, s)); return $"{(int)t.TotalMinutes}:{t.Seconds:00}"; }
        var st = _state;
        var live = (string?)st?["live"] ?? "";
        // 終わった板では、最後に届いた状態をつながっているようには写さない
        var gone = Ended || _client.StoppedSeen;
        // 机の状態が*今も*届いているか（最後の状態が残っているだけでは「つながっている」にしない）
        var fresh = Fresh && !gone;
        // The peer name prefers the machine name the desk reported, then the target's name, then a
        // fallback text.
        var peer = (string?)st?["machine"] is { Length: > 0 } pm ? pm : (_target.Name.Length > 0 ? _target.Name : Str.Live_PeerFallback);

        // An end with reason "gone" and no stop seen gets its own message; any other end shows as
        // stopped, naming the board, the phone or the peer as the one who stopped it.
        if (gone && _client.EndReason == "gone" && !_client.StoppedSeen)
        {
            _live.Text = LiveBoard_Gone(peer); _live.TextColor = Theme.Muted;
        }
        else if (gone)
        {
            var who = (string?)st?["stoppedBy"] ?? "";
            _live.Text = LiveBoard_Stopped(who == "board" ? Str.LiveBoard_Name : who == "phone" ? Str.LiveBoard_ByPhone : (peer));
            _live.TextColor = Theme.Muted;
        }
        else
        {
            // since is in seconds, e.g. 754 shows 12:34; a missing value shows a dash.
            var since = (double?)st?["since"] ?? -1;
            _live.Text = live switch
            {
                "live" => "● " + LiveBoard_Live(since >= 0 ? $"{(int)since / 60}:{(int)since % 60:00}" : "—"),
                "prep" => Str.LiveBoard_Prep,
                "hold" => Str.LiveBoard_HoldTitle,
                "calib" => Str.LiveBoard_Calib,
                "cam_lost" => Str.LiveBoard_CamLost,
                "stopping" => Str.Live_Stopping,
                "wait" => Str.LiveBoard_WaitCam,
                _ => Str.LiveBoard_Connecting,
            };
            _live.TextColor = live == "live" ? Theme.DangerText : Theme.Muted;
        }

        var cam = (string?)st?["cam"] ?? "";
        var camOn = (bool?)st?["camOn"] == true;
        // Fresh state shows as connected, an ended session shows nothing, and anything else shows
        // as disconnected; the camera part is appended only while a state exists and the session
        // has not ended.
        _conn.Text = (fresh ? LiveBoard_ConnOn(peer) : gone ? "" : LiveBoard_ConnOff(peer))
            + (st is null || gone ? "" : "・" + (camOn ? LiveBoard_CamOn(cam) : LiveBoard_CamOff));
        // An ended session is not coloured as a failure.
        _conn.TextColor = fresh || gone ? Theme.Success : Theme.DangerText;
        // Once more than 6 seconds have passed since start and the client's Connects count is
        // still 0, the whole line is replaced with the disconnected text and the hint.
        if (!gone && _client is { Connects: 0 } && !double.IsNaN(_startedAt) && LiveWire.Now - _startedAt > 6)
            _conn.Text = LiveBoard_ConnOff(peer) + "\n" + LiveBoard_SameWifi(peer);   // 届かないまま数秒＝同じWi-Fi か案内する

        // カメラをつなぐ QR（カメラを待っているあいだだけ）
        var link = (string?)st?["link"] ?? "";
        // The QR shows only while the desk waits for a camera and has sent a non-empty link.
        var wait = !gone && live == "wait" && link.Length > 0;
        if (wait && link != _camQrLink)
        {
            _camQrLink = link;
            // Regenerated only when the link changes, because Render runs every 250 ms.
            _camQr.Source = QrCodeService.GenerateImageSource(link, 8);
        }
        _camQrCap.IsVisible = wait; _camQr.IsVisible = wait;
        // The start-prep button and its hint show only in the hold state.
        _startPrep.IsVisible = !gone && live == "hold";
        _holdCap.IsVisible = !gone && live == "hold";

        var guide = (string?)st?["guide"] ?? "";
        // A positive n is appended after the guide text; 0 or a missing value adds nothing.
        var guideN = (int?)st?["n"] ?? 0;
        var guideText = !gone && live == "prep" ? PrepText(guide) : "";
        _guide.Text = guideText + (guideN > 0 ? $"　{guideN}" : "");
        // The label hides whenever the guide text is empty, even if n is positive.
        _guide.IsVisible = guideText.Length > 0;

        var slides = (bool?)st?["slides"] == true;
        var slide = (int?)st?["slide"] ?? 0;
        var count = (int?)st?["count"] ?? 0;
        var shown = (bool?)st?["shown"] == true;
        var video = st?["video"] as JsonObject;
        // Checked in order: no slides, no slide shown yet (slide 0), a video page, a shown page,
        // otherwise the actor-only page text.
        _slide.Text = !slides ? Str.LiveBoard_NoSlides
            : slide == 0 ? Str.LiveBoard_SlideNone(count)
            : video is not null ? Str.LiveVideo_PageOf(slide, count)
            : shown ? Str.LiveSlides_PageOf(slide, count)
            : Str.LiveSlides_ActorOnlyPage(slide, count);

        // 動画＝いまの頁が動画のあいだだけ
        if (video is not null && !gone)
        {
            // Missing playing and ended flags count as false, so a video with neither shows as
            // paused.
            var playing = (bool?)video["playing"] == true;
            var ended = (bool?)video["ended"] == true;
            _videoLbl.Text = (ended ? Str.LiveVideo_Ended : playing ? Str.LiveVideo_Playing : Str.LiveVideo_Paused)
                + "　" + T((double?)video["pos"] ?? 0) + " / " + T((double?)video["dur"] ?? 0);
            _vToggle.Text = playing ? Str.LiveVideo_Pause : Str.LiveVideo_Play;
        }
        _videoLbl.IsVisible = video is not null && !gone;
        if (_videoRow is not null) _videoRow.IsVisible = video is not null && !gone;
        // Video buttons stay enabled while the state is stale and are only dimmed.
        foreach (var vb in new[] { _vToggle, _vBack, _vHead })
        { vb.IsEnabled = !gone; vb.Opacity = fresh ? 1 : 0.45; }

        // Slide number for the note caption, never below 1.
        var n = Math.Max(1, slide);
        // Path of the current slide's thumbnail, or null until its image has arrived.
        var curPath = slides && slide >= 1 && _thumbs.TryGetValue(slide, out var cp) ? cp : null;
        if (curPath != _curPath) { _curPath = curPath; _cur.Source = curPath is null ? null : ImageSource.FromFile(curPath); }
        _cur.IsVisible = slides && slide >= 1;

        // Before the first slide (slide 0) the upcoming slide is 1, otherwise slide + 1; it is
        // hidden past the end, e.g. at slide 12 of 12.
        var upcoming = slide == 0 ? 1 : slide + 1;
        var nextPath = slides && upcoming <= count && _thumbs.TryGetValue(upcoming, out var np) ? np : null;
        if (nextPath != _nextPath) { _nextPath = nextPath; _next.Source = nextPath is null ? null : ImageSource.FromFile(nextPath); }
        _next.IsVisible = _nextCap.IsVisible = slides && upcoming <= count;

        var note = (string?)st?["note"] ?? "";
        _note.Text = note;
        // At slide 0 the note belongs to the upcoming slide, so the caption says so.
        _noteCap.Text = slide == 0 ? Str.LiveBoard_NoteNext : Str.LiveBoard_Note(n);
        _note.IsVisible = _noteCap.IsVisible = slides && note.Length > 0;

        var on = !gone;
        // Page and view buttons need a session that has not ended and a deck with slides; while
        // the state is stale they stay enabled but are dimmed.
        foreach (var bt in new[] { _prev, _nextBtn, _vActor, _vNormal, _vSmall })
        { bt.IsEnabled = on && slides; bt.Opacity = on && slides && fresh ? 1 : 0.45; }
        // Overrides the opacity just set for the three view buttons.
        if (video is not null)   // 動画の頁では見え方のボタンを薄くする
            foreach (var bt in new[] { _vActor, _vNormal, _vSmall }) bt.Opacity = 0.35;
        // Redo of the prep shows only in prep, calib or live.
        _redo.IsVisible = !gone && (live == "prep" || live == "calib" || live == "live");
        _redo.IsEnabled = on;
        _stop.IsVisible = !gone;

        // A missing stream value defaults to "off", which gives an empty label.
        var stream = (string?)st?["stream"] ?? "off";
        var strSince = (double?)st?["streamSince"] ?? -1;
        _streamLbl.Text = stream switch
        {
            "on" => Str.LiveBoard_Stream(strSince >= 0 ? $"{(int)strSince / 60}:{(int)strSince % 60:00}" : "—"),
            "starting" => Stream_Starting, "retry" => Stream_Retry("…"), "ending" => Stream_Ending("5"), "failed" => Stream_Failed("—"), _ => "",
        };
        _streamLbl.TextColor = stream == "retry" ? Theme.Accent : stream == "on" || stream == "ending" || stream == "failed" ? Theme.DangerText : Theme.Muted;
        // After the session ends, only an ending stream stays announced; every other stream text
        // is cleared.
        if (gone && stream == "ending")
            _streamLbl.Text = Stream_Ending("5");
        else if (gone)
            _streamLbl.Text = "";
        _streamLbl.IsVisible = st is not null && _streamLbl.Text.Length > 0;
        // The start button needs the desk to allow streaming, no stream running or starting, and
        // one of the listed session states; presses are accepted only while the state is fresh.
        _streamBtn.IsVisible = !gone && (bool?)st?["streamCan"] == true && (stream == "off" || stream == "ended" || stream == "failed")
            && (live == "wait" || live == "hold" || live == "prep" || live == "calib" || live == "live" || live == "cam_lost");
        _streamBtn.IsEnabled = fresh;

        var view = (string?)st?["view"] ?? "actor";
        // "corner" is highlighted as the normal view.
        Mark(_vActor, view == "actor"); Mark(_vNormal, view == "normal" || view == "corner"); Mark(_vSmall, view == "small");
        // 声＝机が声の設定を送ってくるときだけ出す
        var voice = (string?)st?["voice"];
        if (_voiceRow is not null) _voiceRow.IsVisible = !gone && voice is not null;
        // With no voice setting None is marked, although the row is hidden in that case.
        Mark(_voNone, voice == "none" || voice is null); Mark(_voHigh, voice == "high"); Mark(_voLow, voice == "low");
        _voNone.IsEnabled = _voHigh.IsEnabled = _voLow.IsEnabled = fresh;
        _quit.Text = gone ? Str.Common_Close : Str.LiveBoard_Quit;

        // Each new non-negative revision is reported once, e.g. rev 5 is reported once however
        // many renders follow, and rev 6 is reported on its first render.
        var rev = (long?)st?["rev"] ?? -1;
        if (rev >= 0 && rev != _drawnRev)
        {
            _drawnRev = rev;
            _client.ReportDrawn(rev);
        }
    }

    // --- 並び ---

    void Arrange()
    {
        // Clears and rebuilds the root grid: two equal columns in landscape, two auto rows in
        // portrait; _info and _ctrl are reused, not recreated.
        var land = IsLand();
        // Remembered so that OnSizeChanged can skip rebuilding when only the size changed and not
        // the orientation.
        _arrangedLand = land;
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _root.ColumnDefinitions.Clear();
        _root.RowSpacing = 14;
        _root.ColumnSpacing = 16;
        if (land)
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _root.Add(_info, 0, 0);
            _root.Add(_ctrl, 1, 0);
        }
        else
        {
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _root.Add(_info, 0, 0);
            _root.Add(_ctrl, 0, 1);
        }
    }

    bool _arrangedLand;
    bool _arrangeQueued;

    /// <summary>
    /// Landscape needs a positive width greater than the height; before layout the page counts as
    /// portrait.
    /// </summary>
    bool IsLand() => Width > Height && Width > 0;

    void OnSizeChanged(object? sender, EventArgs e)
    {
        // A burst of size changes queues only one check.
        if (_arrangeQueued) return;
        _arrangeQueued = true;
        // 次の描画の前にまとめて、向きが変わったときだけ組み直す
        Dispatcher.Dispatch(() =>
        {
            _arrangeQueued = false;
            if (IsLand() != _arrangedLand) Arrange();
        });
    }

    // --- 知らせ・閉じる ---

    async Task ShowMsgAsync(string text, int ms = 2000)
    {
        // A new message cancels the old delay, so the earlier call returns without hiding the new
        // text.
        _msgCts?.Cancel();
        var cts = _msgCts = new CancellationTokenSource();
        _msg.Text = text;
        _msg.IsVisible = true;
        // When cancelled, it returns before hiding and leaves the label to the newer message.
        try { await Task.Delay(ms, cts.Token); }
        catch (OperationCanceledException) { return; }
        _msg.IsVisible = false;
    }

    async Task QuitAsync(bool ask)
    {
        // Ignores further requests once closing has begun.
        if (_closing) return;
        // There is no confirmation once the session has ended or a stop was seen.
        if (ask && !Ended && !_client.StoppedSeen)
        {
            var ok = await Ui.Dialogs.AlertAsync(this, Str.LiveBoard_QuitTitle, Str.LiveBoard_QuitAsk,
                Str.LiveBoard_QuitYes, Str.Common_Cancel);
            if (!ok) return;
        }
        // Set before closing, so OnDisappearing, raised by the pop, does not close the client
        // again.
        _closing = true;
        await CloseAsync();
        // A failed pop is only logged; the client is already disposed by then.
        try { await Navigation.PopModalAsync(); } catch (Exception e) { Log("閉じられない：" + e.Message); }
    }

    /// <summary>板を閉じる（時計・画面の点灯・つながりを畳む）。</summary>
    async Task CloseAsync()
    {
        // Stopping the timer ends the periodic Tick and Render calls.
        _timer?.Stop();
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
        Log("板を閉じた：" + _client.Describe);
        // Disposal comes last, after the log line has read Describe.
        await _client.DisposeAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Leaving the page by any other route still closes the page's resources exactly once.
        if (!_closing) { _closing = true; _ = CloseAsync(); }
    }

    // -----------------------------------------------------------------
    // 自動受入の試験。つながるのを待ち、めくり・見え方・止める（短い押し・長い押し）を試して数える。
    // ATOI_BOARD_STEPS めくりの回数・ATOI_BOARD_SHORT 短い押しの回数・ATOI_BOARD_LONG 長い押しの回数・
    // ATOI_BOARD_WAIT つながるまで待つ秒・ATOI_BOARD_SEED 押す長さの並び・ATOI_BOARD_START_DELAY 準備を始めるまでの秒。
    // -----------------------------------------------------------------

    public async Task RunCheckAsync()
    {
        // Counts come from environment variables parsed with the invariant culture; a malformed
        // value throws before the try block and ends the check.
        var inv = CultureInfo.InvariantCulture;
        var steps = int.Parse(Env("ATOI_BOARD_STEPS", "10"), inv);
        var shortN = int.Parse(Env("ATOI_BOARD_SHORT", "100"), inv);
        var longN = int.Parse(Env("ATOI_BOARD_LONG", "1"), inv);
        var waitS = double.Parse(Env("ATOI_BOARD_WAIT", "120"), inv);
        _autoStarted = false;   // ページを作り直さなくても、準備を自分で始められるように
        // The fixed default seed 7 makes the random hold lengths repeat from run to run.
        var rnd = new Random(int.Parse(Env("ATOI_BOARD_SEED", "7"), inv));
        Log("===== リモコン 開始 =====");
        var lines = new List<string>();
        int stopped = 0, shorts = 0;
        // Step writes each result line to the log and to the local list.
        void Step(string s) { lines.Add(s); Log(s); }

        // つながってライブ（準備・較正を含む）になるまで待つ。カメラ待ちなら一度だけ〈準備を始める〉を押す。
        async Task<bool> WaitRemoteAsync()
        {
            // Polls every 100 ms until fresh state shows live, calib or prep, for up to waitS
            // seconds, and returns false on timeout.
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < waitS)
            {
                if (Fresh && (string?)_state?["live"] is "live" or "calib" or "prep")
                    return true;
                // In hold it presses start_prep after the configured delay; _autoStarted stops
                // later polls from pressing it again.
                if (Fresh && (string?)_state?["live"] == "hold" && !_autoStarted)
                {
                    _autoStarted = true;
                    var w = double.Parse(Env("ATOI_BOARD_START_DELAY", "1"), inv);
                    Step(string.Create(inv, $"カメラがつながった・準備を待っている → {w:0} 秒後に「準備を始める」"));
                    await Task.Delay(TimeSpan.FromSeconds(w));
                    Press("start_prep");
                }
                await Task.Delay(100);
            }
            return false;
        }

        try
        {
            if (!await WaitRemoteAsync())
            {
                Step("NG つながらない・ライブにならない");
                return;
            }
            Step(string.Create(inv, $"つながった：{_client.Describe}・状態 {(string?)_state?["live"]}"));
            // Pause after connecting, before the first press.
            await Task.Delay(1500);

            // ① めくり（次へ steps 回・戻る steps 回）と見え方 3 種
            if ((bool?)_state?["slides"] == true && steps > 0)
            {
                // Acks is sampled before the loops, so the difference counts the acks of this
                // phase; presses are 300 ms apart, the view presses 500 ms apart. The phase is
                // skipped when the desk reports no slides or steps is 0.
                var first = Acks;
                for (var i = 0; i < steps; i++)
                {
                    Press("next"); await Task.Delay(300);
                }
                for (var i = 0; i < steps; i++)
                {
                    Press("prev"); await Task.Delay(300);
                }
                foreach (var v in new[] { "normal", "small", "actor" }) { Press("view", v); await Task.Delay(500); }
                await Task.Delay(1500);
                // Summarises every ack time collected so far in this page, not only this phase.
                var q = Q(AckMs);
                // The press count is steps * 2 + 3, e.g. 10 steps gives 23.
                Step(string.Create(inv, $"① めくり {steps * 2 + 3} 回：効いた {Acks - first}・届かない {Fails}・押して ack まで（行き来）{q}・最後の頁 {(int?)_state?["slide"]}"));
            }
            else Step("① スライドが無いので めくりは飛ばした");

            // ② 止める短い押し N 回（止まらない）
            {
                // StopsSent is sampled first; any increase means a short hold completed.
                var before = StopsSent;
                for (var i = 0; i < shortN; i++)
                {
                    // Holds last between 0.1 and 1.9 seconds at random; the number that completed
                    // is reported as shorts.
                    await _stop.SimulateHoldAsync(0.1 + rnd.NextDouble() * 1.8);
                    await Task.Delay(250);
                }
                await Task.Delay(1000);
                shorts = StopsSent - before;
                var live = Fresh && (string?)_state?["live"] is "live" or "calib" or "prep";
                Step($"② 短い押し {shortN} 回：止める命令 {shorts} 本・ライブは{(live ? "続いている" : "続いていない")}");
            }

            // ② 止める長い押し M 回（止まる）：止まった印が返るまで待つ
            for (var i = 1; i <= longN; i++)
            {
                // From the second long hold on, the previous hold stopped the session, so the
                // client is disposed and replaced, and _state and Ended are reset before waiting
                // again.
                if (i > 1)
                {
                    await _client.DisposeAsync();   // 前の回で止まったので、つなぎ直す
                    _client = MakeClient();
                    _state = null; Ended = false; _autoStarted = false;
                    _client.Start();
                    if (!await WaitRemoteAsync())
                    {
                        Step($"NG 長い押し {i} 回目：つながらない");
                        break;
                    }
                    await Task.Delay(1000);
                }
                // Hold lengths run from 2.0 to 2.5 seconds at random.
                var hold = 2.0 + rnd.NextDouble() * 0.5;
                var t0 = LiveWire.Now;
                await _stop.SimulateHoldAsync(hold);
                var sw = Stopwatch.StartNew();
                // Waits up to 5 seconds, polling every 20 ms, for the client to see the stop.
                while (!_client.StoppedSeen && sw.Elapsed.TotalSeconds < 5)
                    await Task.Delay(20);
                // Time since the hold began minus the hold length, e.g. t0 at 10.0 s, the stop
                // seen at 12.65 s and a 2.3 s hold give 350 ms; it includes up to 20 ms of
                // polling.
                var lat = (LiveWire.Now - t0 - hold) * 1000;   // 離してから止まった返事まで
                if (_client.StoppedSeen) stopped++;
                Step(string.Create(inv, $"長い押し {i} 回目（{hold:0.00} 秒）：{(_client.StoppedSeen ? $"止めたを受けた（離してから {lat:0} ms）・止めた側 {(string?)_state?["stoppedBy"]}" : "NG 止めたが来ない")}"));
                // Reset readies the hold control for the next round.
                _stop.Reset();
                await Task.Delay(1500);
            }
            Step($"② 長い押し {longN} 回：止まった {stopped} 回");
        }
        catch (Exception e) { Step($"例外 {e}"); }
        finally
        {
            // The summary is always logged, even after an NG result or an exception.
            Step($"結果 短い押しで止める命令 {shorts} 本・長い押しで止まった {stopped}/{longN}・届かない {Fails}・状態 {StatesSeen} 回・{_client.Describe}");
            Log("===== リモコン 終わり =====");
        }
    }

    /// <summary>回数・中央・95%・最大（ms）。</summary>
    static string Q(List<double> v)
    {
        // Sorts a copy and picks nearest-rank values by rounding p * (count - 1), e.g. with 5
        // values the median is index 2, and the 95% value is index round(3.8) = 4, the maximum.
        if (v.Count == 0) return "なし";
        var s = v.OrderBy(x => x).ToList();
        // The index is clamped to the last element.
        double P(double p) => s[Math.Min(s.Count - 1, (int)Math.Floor(p * (s.Count - 1) + 0.5))];
        return string.Create(CultureInfo.InvariantCulture, $"{s.Count} 回 中央 {P(0.5):0.0}・95% {P(0.95):0.0}・最大 {s[^1]:0.0} ms");
    }

    /// <summary>
    /// An unset or empty variable falls back to the default text.
    /// </summary>
    static string Env(string n, string d) => Environment.GetEnvironmentVariable(n) is { Length: > 0 } v ? v : d;
    /// <summary>
    /// Lets the self-test press start_prep only once per wait; RunCheckAsync clears it at the start
    /// of each run.
    /// </summary>
    bool _autoStarted;   // 準備を自分で始めた
}
