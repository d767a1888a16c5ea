/*
 * Drives the app's Shell screens in one loop. Each step picks an action: press or fill a control,
 * go back, stop and resume the window, or resize. The action comes from a seeded random generator
 * or from a recorded steps file. Each step is written as a JSON line before it is performed.
 * Controls are found by walking the topmost page or modal, sorted into kinds, weighted, and
 * checked for cover. A watchdog thread, error reports and blocked-window events feed
 * findings.jsonl. RunAsync must start a run, since it opens the writers and sets _running.
 * FinishAsync clears _running and writes the summaries.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using UIKit;

namespace NorroRia.Diagnostics;

/// <summary>
/// 人の手に代わってアプリを押し回す試験機構。
///
/// 親玉：_running・生存確認（UI のスレッドが返事をしなくなれば固まりとして記録する）・時間切れ。
/// 子供：押せそうな物を拾って押すだけ。
/// 止まる道：時間が来る／手数が尽きる／やり直しの記録が尽きる — どれかで止まって記録を残す。
/// </summary>
public static class Monkey
{
    static void Log(string m) => System.Console.WriteLine($"[Monkey] {m}");

    /// <summary>
    /// Set by RunAsync and cleared by FinishAsync. The watchdog loop and Answering both read it, so
    /// the watchdog thread ends within about one 500 ms sleep after a run finishes.
    /// </summary>
    static bool _running;
    /// <summary>
    /// Both writers stay null until RunAsync opens them. Every write goes through _lock and a
    /// null-conditional call, so a dialog or event arriving before the run starts writes nothing.
    /// </summary>
    static StreamWriter? _steps, _findings;
    /// <summary>
    /// Seed 1 is only a default until RunAsync replaces it. Draws depend on the seed and on the
    /// number of earlier draws, so a run repeats only while the screens offer the same candidates
    /// in the same order.
    /// </summary>
    static Random _rng = new(1);
    /// <summary>
    /// The run folder under OutRoot, named by tag or seed. It stays empty until RunAsync sets it.
    /// </summary>
    static string _out = "";
    /// <summary>
    /// Started once per run. It gives every step, finding, dialog and watchdog reading its
    /// millisecond time.
    /// </summary>
    static readonly Stopwatch _sw = new();
    /// <summary>
    /// Counts recorded steps. Record increments it before writing, so the first step is numbered 1.
    /// </summary>
    static int _step;
    /// <summary>
    /// Text describing the latest action. It is copied into every finding and into hang reports.
    /// </summary>
    static string _last = "";
    /// <summary>
    /// Keyed by Cand.Key. Holds how often MonkeyRules refused that candidate and the latest reason,
    /// and is written to skipped.tsv with the most refused first.
    /// </summary>
    static readonly Dictionary<string, (int Count, string Why)> _skipped = [];
    /// <summary>
    /// Number of performed actions per candidate kind, listed in the summary.
    /// </summary>
    static readonly Dictionary<string, int> _pressedKinds = [];
    /// <summary>
    /// Routes visited, with a suffix when a modal was on top.
    /// </summary>
    static readonly HashSet<string> _pagesSeen = [];
    /// <summary>
    /// Keys of distinct candidates actually acted on, written to pressed.tsv.
    /// </summary>
    static readonly HashSet<string> _distinctPressed = [];
    /// <summary>
    /// Written on the main thread and read by the watchdog thread, so both sides use Interlocked
    /// for this long.
    /// </summary>
    static long _lastPong;
    /// <summary>
    /// Totals for the summary: reports, hangs, leaked windows, handler throws and replay steps not
    /// found.
    /// </summary>
    static int _reports, _hangs, _leaks, _syncThrows, _notFound;
    // やり直し：記録した手を同じ順に打つ。
    static List<JsonObject>? _replay;
    /// <summary>
    /// Recorded dialog answers. AnswerAsync matches them by title rather than by order.
    /// </summary>
    static readonly Queue<JsonObject> _replayAnswers = [];
    /// <summary>
    /// Index of the next planned step. The main loop ends when it reaches _replay.Count.
    /// </summary>
    static int _replayAt;
    // 問いの窓が出ている間は押さない。
    static int _dialogOpen, _looks, _looksBad, _looksDead;
    /// <summary>
    /// Bounds in milliseconds for the random pause before each step and for dialog answer waits.
    /// Environment variables can override both.
    /// </summary>
    static int _minMs = 50, _maxMs = 2000;

    /// <summary>作業場所に移って押し回している最中か。</summary>
    public static bool Answering => MonkeyWorkspace.Active && _running;

    /// <summary>
    /// Handler for AppLog.Reported. It counts the report and copies its file into the run's reports
    /// folder, overwriting and ignoring copy failures. It then records an exception finding with
    /// the message cut to 120 characters.
    /// </summary>
    static void OnReported(DiagReport r)
    {
        _reports++;
        try
        {
            File.Copy(r.Path, Path.Combine(_out, "reports", Path.GetFileName(r.Path)), true);
        }
        catch { }
        Finding("exception", new JsonObject
        {
            ["severity"] = r.Severity,
            ["source"] = r.Source,
            ["where"] = r.Where,
            ["fingerprint"] = r.Fingerprint,
            ["type"] = r.Type,
            ["message"] = Short(r.Message),
            ["frames"] = new JsonArray([.. r.TopFrames.Select(f => (JsonNode)f)]),
            ["file"] = Path.GetFileName(r.Path),
        });
    }

    /// <summary>
    /// Handler for MonkeyWorkspace.BlockedEvent. Each call is one leak finding naming the window.
    /// </summary>
    static void OnBlocked(string what)
    {
        _leaks++;
        Finding("leak", new JsonObject { ["window"] = what });
    }

    /// <summary>
    /// Every 500 ms this queues a timestamp update on the main thread and measures how long ago the
    /// last update ran. Over 5000 ms of silence starts a hang, dated back to when the silence
    /// began. Silence under 1000 ms ends it, and the length is recorded. Example: silent 5200 ms at
    /// 60000 ms gives a start of 54800; recovering at 63000 gives 8.2 seconds.
    /// </summary>
    static void StartWatchdog()
    {
        _lastPong = _sw.ElapsedMilliseconds;
        new System.Threading.Thread(() =>
        {
            var stuck = false;
            var since = 0L;
            var stuckLast = "";
            while (_running)
            {
                // 返事をするのは MAIN のスレッド。ここでは頼んで待つだけ。
                MainThread.BeginInvokeOnMainThread(() => Interlocked.Exchange(ref _lastPong, _sw.ElapsedMilliseconds));
                System.Threading.Thread.Sleep(500);
                var silent = _sw.ElapsedMilliseconds - Interlocked.Read(ref _lastPong);
                if (!stuck && silent > 5000)
                {
                    stuck = true;
                    since = _sw.ElapsedMilliseconds - silent;
                    stuckLast = _last;
                    Log($"UI のスレッドが {silent / 1000.0:0.0} 秒返事をしない（最後に押した物 {stuckLast}）");
                    // Flushed at once, so the log reaches disk even if the main thread never
                    // recovers.
                    AppLog.Flush();
                }
                else if (stuck && silent < 1000)
                {
                    stuck = false;
                    var secs = _sw.ElapsedMilliseconds - since;
                    _hangs++;
                    Log($"固まった {secs / 1000.0:0.0} 秒（最後に押した物 {stuckLast}）");
                    Finding("hang", new JsonObject
                    {
                        ["seconds"] = Math.Round(secs / 1000.0, 1),
                        ["pressed"] = stuckLast,
                        ["log_tail"] = new JsonArray([.. AppLog.Tail(40).Select(x => (JsonNode)x!)]),
                    });
                }
            }
        })
        { IsBackground = true, Name = "monkey-watchdog" }.Start();
    }


    /// <summary>
    /// Every run folder and any relative replay path are resolved under this temp folder.
    /// </summary>
    public static string OutRoot() => Path.Combine(Path.GetTempPath(), "atoi_monkey_out");

    /// <summary>
    /// やり直し。記録した steps から手と問いの窓の答えを分けて取り出す。
    /// </summary>
    static void LoadReplay(string path)
    {
        // A relative path is taken from OutRoot, so a file in an earlier run folder can be named
        // by its folder and file name.
        if (!Path.IsPathRooted(path)) path = Path.Combine(OutRoot(), path);
        // Every non-empty line must parse as a JSON object. A malformed line throws here, before
        // any writer is opened or _running is set.
        var all = File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => JsonNode.Parse(l)!.AsObject()).ToList();
        // Dialog lines are split off because AnswerAsync answers them on demand by title, not in
        // step order.
        _replay = [.. all.Where(o => o["kind"]?.GetValue<string>() != "dialog")];
        foreach (var o in all.Where(o => o["kind"]?.GetValue<string>() == "dialog")) _replayAnswers.Enqueue(o);
        Log($"やり直しの記録 {path}：手 {_replay.Count}・問いの窓の答え {_replayAnswers.Count}");
    }

    /// <summary>
    /// Reads settings from environment variables: seed, minutes (invariant culture, default 30),
    /// step limit (default unlimited), delay bounds, tag and replay path. It refuses to run unless
    /// MonkeyWorkspace is active. It then loops until time, steps or replay lines run out, and
    /// finally calls FinishAsync.
    /// </summary>
    public static async Task RunAsync()
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable("ATOI_MONKEY_SEED"), out var seed))
            seed = Environment.TickCount & int.MaxValue;
        var minutes = double.TryParse(Environment.GetEnvironmentVariable("ATOI_MONKEY_MINUTES"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : 30.0;
        var maxSteps = int.TryParse(Environment.GetEnvironmentVariable("ATOI_MONKEY_STEPS"), out var s) ? s : int.MaxValue;
        if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_MONKEY_MIN_MS"), out var a)) _minMs = a;
        if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_MONKEY_MAX_MS"), out var b)) _maxMs = b;
        var tag = Environment.GetEnvironmentVariable("ATOI_MONKEY_TAG");
        // The tag names the output folder when set, otherwise the seed does. A rerun with the same
        // seed therefore overwrites that folder's files.
        var run = !string.IsNullOrEmpty(tag) ? tag : $"s{seed}";
        _out = Path.Combine(OutRoot(), run);
        Directory.CreateDirectory(Path.Combine(_out, "reports"));
        // The check comes after the folder is created, so error.txt has somewhere to go.
        if (!MonkeyWorkspace.Active)
        {
            Log("NG 作業場所に移っていない（依頼主のデータに触るので始めない）");
            File.WriteAllText(Path.Combine(_out, "error.txt"), "作業場所に移っていない");
            return;
        }
        _rng = new Random(seed);
        var replay = Environment.GetEnvironmentVariable("ATOI_MONKEY_REPLAY");
        if (!string.IsNullOrEmpty(replay)) LoadReplay(replay);
        // Opening with append false replaces any earlier run's file in the same folder. AutoFlush
        // keeps each line on disk if the app dies mid-run.
        _steps = new StreamWriter(Path.Combine(_out, "steps.jsonl"), false, new UTF8Encoding(false)) { AutoFlush = true };
        _findings = new StreamWriter(Path.Combine(_out, "findings.jsonl"), false, new UTF8Encoding(false)) { AutoFlush = true };
        AppLog.SetContext("monkey_seed", seed.ToString());
        AppLog.SetContext("monkey_tag", run);
        AppLog.Reported += OnReported;
        MonkeyWorkspace.BlockedEvent += OnBlocked;
        // Must be true before StartWatchdog, or the watchdog loop exits at once.
        _running = true;
        _sw.Start();
        StartWatchdog();
        Log($"===== 開始：種 {seed}・{minutes} 分・間隔 {_minMs}〜{_maxMs} ms・{(_replay is null ? "でたらめ" : $"やり直し {_replay.Count} 手")}・出力 {_out} =====");
        // 画面と Shell が落ち着くまで待つ。
        await Task.Delay(4000);
        var deadline = TimeSpan.FromMinutes(minutes);
        long lastGc = 0;
        // In replay mode the loop also ends when the recorded steps run out. The time and step
        // limits still apply.
        while (_sw.Elapsed < deadline && _step < maxSteps
               && (_replay is null || _replayAt < _replay.Count))
        {
            JsonObject? planned = null;
            if (_replay is not null) { planned = _replay[_replayAt++]; }
            // Random delays are log-uniform between _minMs and _maxMs, so each order of magnitude
            // is equally likely. With 50 and 2000, a draw of 0.5 gives exp((ln 50 + ln 2000) / 2),
            // about 316 ms. Replay uses the recorded delay, or 300 when none was recorded.
            var delay = planned is not null
                ? planned["delay"]?.GetValue<int>() ?? 300
                : (int)Math.Round(Math.Exp(_rng.NextDouble() * (Math.Log(_maxMs) - Math.Log(_minMs)) + Math.Log(_minMs)));
            await Task.Delay(delay);
            // 問いの窓が出ている間は押さない。
            while (Volatile.Read(ref _dialogOpen) > 0) await Task.Delay(30);
            // A throw from a step is only logged, and the loop goes on to the next step.
            try { await StepAsync(delay, planned); }
            catch (Exception ex) { Log($"手を打てなかった：{ex.GetType().Name}: {ex.Message}"); }
            // たまに片付ける（30 秒に 1 度まで）。
            if (_sw.ElapsedMilliseconds - lastGc > 30 * 1000)
            {
                lastGc = _sw.ElapsedMilliseconds;
                // Runs on the thread pool without being awaited, so collection does not hold up
                // the step loop. The second collect picks up objects freed by finalizers.
                _ = Task.Run(() => { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); });
            }
            // These checks run after every loop turn even when _step did not change. A replay step
            // that is not found records nothing, so the same multiple can trigger twice in a row.
            if (_step % 10 == 0) ProbeLooks();
            if (_step % 50 == 0) Log($"途中：{_step} 手・{_sw.Elapsed:mm\\:ss}・頁 {_pagesSeen.Count}・例外 {_reports}・固まった {_hangs}・漏れ {_leaks}");
        }
        await FinishAsync(seed, run);
    }

    /// <summary>
    /// 見た目（腕の位置）を測る。測れないときは判定しない（_looks にも数えない）。
    /// </summary>
    static void ProbeLooks()
    {
        // Runs only when the demo page instance exists and is not busy, and the Shell location
        // starts with //demo. A null probe result counts nothing. An unmeasurable result adds to
        // _looksDead. A measured one adds to _looks, and becomes a bad-looks finding when
        // HandsHidden or HandsInside is true.
        try
        {
            // 見た目を測れるのは実演の頁に居るときだけ。
            if (NorroRia.Pages.DemoPage.Instance is not { BusyForCheck: false } demo) return;
            if (Shell.Current?.CurrentState?.Location?.OriginalString?.StartsWith("//demo", StringComparison.Ordinal) != true) return;
            var loc = demo.ProbeArmsForCheck();
            if (loc is null) return;
            if (!loc.Measurable) { _looksDead++; Log($"見た目：測れない（{loc}）"); return; }
            _looks++;
            if (!loc.HandsHidden && !loc.HandsInside) return;
            _looksBad++;
            Log($"見た目：腕が外れている（{loc}）");
            Finding("looks", new JsonObject { ["arms"] = loc.ToString() });
        }
        catch (Exception ex) { Log($"見た目を測れない：{ex.Message}"); }
    }

    /// <summary>
    /// Adds what, step, time, last action and page to the caller's body and writes it as one line.
    /// Writing under _lock matters because the watchdog thread calls this too. The page comes from
    /// the Shell location, else AppLog's page context, else empty.
    /// </summary>
    static void Finding(string what, JsonObject body)
    {
        body["what"] = what;
        body["step"] = _step;
        body["t"] = _sw.ElapsedMilliseconds;
        body["last"] = _last;
        body["page"] = Shell.Current?.CurrentState?.Location?.OriginalString ?? AppLog.GetContext("page") ?? "";
        lock (_lock) _findings?.WriteLine(body.ToJsonString());
    }

    /// <summary>
    /// Reads the non-public fields behind these events to list handler delegates in HandlersOf. If
    /// a field is not found the value is null, and those handlers are simply not listed.
    /// </summary>
    static readonly FieldInfo? ClickedField = typeof(Button).GetField("Clicked", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo? ImageClickedField = typeof(ImageButton).GetField("Clicked", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo? TappedField = typeof(TapGestureRecognizer).GetField("Tapped", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo? ToggledField = typeof(Microsoft.Maui.Controls.Switch).GetField("Toggled", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Values typed into Entry and Editor: empty, short, non-ASCII, numeric edge values, an emoji,
    /// a 301-character string and characters that file names cannot contain.
    /// </summary>
    static readonly string[] Texts = ["", "a", "テスト", "1234", "-1", "0", "99999", "monkey 🎤", "あ" + new string('い', 300), "a/b:c*?\"<>|"];

    /// <summary>
    /// Looked up by name among public and non-public methods, and the first match is taken. When
    /// none exists, SendTapped falls back to the Command.
    /// </summary>
    static readonly MethodInfo? SendTappedMethod = typeof(TapGestureRecognizer).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .FirstOrDefault(m => m.Name == "SendTapped");

    /// <summary>もうダンプした頁（頁・板・押せる物の数）。</summary>
    static readonly HashSet<string> _dumped = [];

    /// <summary>
    /// Logs a page's candidates once per signature of route, modal type and candidate count, so a
    /// page whose count changes is dumped again. At most 150 are listed, each with window bounds,
    /// any covering element and any MonkeyRules reason.
    /// </summary>
    static void DumpOnce(Page top, string route, bool modal, List<Cand> cands)
    {
        // 同じ頁（押せる物の数も同じ）を何度もダンプしない。
        var sig = route + (modal ? "|modal:" + top.GetType().Name : "") + "|" + cands.Count;
        if (!_dumped.Add(sig)) return;
        Log($"頁 {route}{(modal ? "（板 " + top.GetType().Name + "）" : "")}：押せる物 {cands.Count}");
        foreach (var c in cands.Take(150))
        {
            var r = WindowBounds(c.View);
            var occ = Occluder(top, c);
            var why = MonkeyRules.Deny(c);
            Log($"  {c.Kind} {c.Type}「{c.Text}」{c.Id} {c.Handlers} @{r.X:0},{r.Y:0} {r.Width:0}×{r.Height:0}"
                + (occ is null ? "" : $" 重なって届かない（{occ.GetType().Name} {occ.AutomationId} @{WindowBounds(occ).X:0},{WindowBounds(occ).Y:0} {occ.Width:0}×{occ.Height:0}）")
                + (why is null ? "" : " 飛ばす:" + why));
        }
    }

    /// <summary>
    /// 何をするかを決める。ほとんどは押す。たまに戻る・裏へ回る・大きさを変える。
    /// </summary>
    static string PickKind()
    {
        // One uniform draw is split into bands. Below 0.04 is back (4%), up to 0.055 is background
        // (1.5%), up to 0.07 is resize (1.5%), and the remaining 93% is act.
        var r = _rng.NextDouble();
        return r < 0.04 ? "back" : r < 0.055 ? "background" : r < 0.07 ? "resize" : "act";
    }

    static string PickSize()
    {
        // Width x height strings. The chosen string is recorded as it stands, so replay reapplies
        // the same size through Resize.
        string[] sizes = ["1280x800", "650x1074", "1024x700", "1468x919", "900x600", "1600x1000"];
        return sizes[_rng.Next(sizes.Length)];
    }

    static void Resize(Microsoft.Maui.Controls.Window window, string size)
    {
        // Expects the form WxH. A recorded size without an x throws here, and RunAsync's per-step
        // catch logs it.
        var p = size.Split('x');
        window.Width = double.Parse(p[0]);
        window.Height = double.Parse(p[1]);
    }

    static Page? PageOfRoute(Shell shell, string route)
    {
        // Returns the page of the first content whose own, item or section route matches. Used
        // when a recorded step names an on route.
        foreach (ShellItem item in shell.Items)
            foreach (ShellSection section in item.Items)
                foreach (ShellContent content in section.Items)
                    if (content.Route == route || item.Route == route || section.Route == route)
                        return ((IShellContentController)content).Page;
        return null;
    }

    /// <summary>
    /// 今見えている一番上と、板かどうか。板が出ていればそれ、なければ Shell の今の頁。
    /// </summary>
    static (Page Page, bool Modal) TopPage(Shell shell)
    {
        // The last entry of the modal stack is the topmost modal, and it wins over the Shell page.
        // With no modal and no current page, the Shell itself is walked.
        var modal = shell.Navigation.ModalStack.LastOrDefault();
        if (modal is not null) return (modal, true);
        return (shell.CurrentPage ?? (Page)shell, false);
    }

    /// <summary>押せそうな物を集める。</summary>
    static List<Cand> Collect(Page top)
    {
        // Candidates are gathered in visual-tree order and tagged with the Shell location. Walk
        // gives each one a path of child indexes.
        var list = new List<Cand>();
        var route = Shell.Current?.CurrentState?.Location?.OriginalString ?? "?";
        Walk(top, "", list, route);
        return list;
    }

    static void Walk(IVisualTreeElement e, string path, List<Cand> list, string route)
    {
        if (e is VisualElement v)
        {
            // A hidden or disabled element prunes its whole subtree.
            if (!v.IsVisible || !v.IsEnabled) return;
            // 入力を受けない物は調べない。
            if (v.InputTransparent && (v is not Layout l || l.CascadeInputTransparent)) return;
            // RbfxView subtrees are never walked.
            if (v is RbfxView) return;
            // Zero-size elements are not candidates, but their children are still walked.
            if (v.Width > 0 && v.Height > 0)
            {
                var kind = Classify(v);
                if (kind is not null)
                    list.Add(new Cand(v, kind, v.GetType().Name, v.AutomationId ?? v.StyleId ?? "", TextOf(v), HandlersOf(v), path, route));
            }
        }
        var i = 0;
        // The path joins child indexes with slashes, for example /0/2/1. Replay uses it to tell
        // apart otherwise identical controls.
        foreach (var c in e.GetVisualChildren()) Walk(c, path + "/" + i++, list, route);
    }

    /// <summary>
    /// A checked RadioButton and a Picker with no items give null and are left out. Button and
    /// ImageButton are matched before the generic rule, which makes any other view with a tap
    /// recognizer a tap candidate.
    /// </summary>
    static string? Classify(VisualElement v) => v switch
    {
        Button or ImageButton => "press",
        RadioButton rb => rb.IsChecked ? null : "radio",
        Microsoft.Maui.Controls.Switch => "toggle",
        CheckBox => "check",
        Slider => "slide",
        Stepper => "step",
        Entry or Editor => "text",
        Picker p => (p.ItemsSource?.Count ?? p.Items.Count) > 0 ? "picker" : null,
        View w when w.GestureRecognizers.OfType<TapGestureRecognizer>().Any() => "tap",
        _ => null,
    };

    /// <summary>表示用の文字（なければ中の Label、それもなければ説明）。40 文字で切る。</summary>
    static string TextOf(VisualElement v)
    {
        // Prefers the control's own label: text, placeholder, title or radio content. Next comes
        // the first non-empty descendant Label, then the semantic description, with newlines
        // turned into spaces. Example: a 50-character text keeps its first 40 characters plus an
        // ellipsis.
        var text = v switch
        {
            Button b => b.Text,
            Entry en => en.Placeholder,
            Editor ed => ed.Placeholder,
            Picker p => p.Title,
            RadioButton rb => rb.Content?.ToString(),
            _ => null,
        };
        if (string.IsNullOrEmpty(text))
            text = v.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).FirstOrDefault(x => !string.IsNullOrEmpty(x));
        text ??= SemanticProperties.GetDescription(v);
        text = (text ?? "").Replace('\n', ' ').Trim();
        return text.Length <= 40 ? text : text[..40] + "…";
    }

    /// <summary>
    /// A candidate control with what is recorded about it in steps.jsonl and matched by Find on
    /// replay.
    /// </summary>
    public sealed record Cand(VisualElement View, string Kind, string Type, string Id, string Text, string Handlers, string Path, string Route)
    {
        /// <summary>
        /// Leaves out Path and Kind, so a control that moves within the tree still counts as one
        /// entry in the skip and pressed lists.
        /// </summary>
        public string Key => $"{Route}|{Type}|{Id}|{Text}|{Handlers}";
    }

    /// <summary>
    /// タップを送る。内部の SendTapped が取れればそれで、取れなければ Command を打つ。
    /// </summary>
    [DynamicDependency("SendTapped", typeof(TapGestureRecognizer))]
    static void SendTapped(TapGestureRecognizer tap, View v)
    {
        // Builds an argument array with the method's full parameter count, puts the view first and
        // leaves the rest null.
        if (SendTappedMethod is not null)
        {
            var args = new object?[SendTappedMethod.GetParameters().Length];
            args[0] = v;
            SendTappedMethod.Invoke(tap, args);
            return;
        }
        // The fallback runs the Command only when CanExecute allows it. Tapped event handlers are
        // not raised on this path.
        if (tap.Command?.CanExecute(tap.CommandParameter) == true) tap.Command.Execute(tap.CommandParameter);
    }

    /// <summary>
    /// イベントに付いている物の名前を拾う（Delegate.Method から自動生成の名前を表示用に戻す）。
    /// </summary>
    static string HandlersOf(VisualElement v)
    {
        // Collects Type.Method names for the delegates on the control's events and tap
        // recognizers, plus Command where one is bound. The distinct names are joined with commas.
        // The result is part of Cand.Key and of replay matching, so a renamed handler changes
        // both.
        var names = new List<string>();

        void AddNames(Delegate? d)
        {
            if (d is null) return;
            foreach (var h in d.GetInvocationList())
            {
                var method = h.Method;
                var name = method.Name;
                // A name starting with a bracket, such as <OnLoad>b__3_0, keeps only the part
                // between the brackets and gains a λ, giving OnLoadλ.
                if (name.StartsWith('<'))
                {
                    var end = name.IndexOf('>');
                    if (end > 1) name = name[1..end] + "λ";
                }
                var t = method.DeclaringType;
                while (t is not null && t.Name.StartsWith('<')) t = t.DeclaringType;
                names.Add(t?.Name + "." + name);
            }
        }

        try
        {
            switch (v)
            {
                case Button b:
                    AddNames(ClickedField?.GetValue(b) as Delegate);
                    if (b.Command is not null) names.Add("Command");
                    break;
                case ImageButton ib:
                    AddNames(ImageClickedField?.GetValue(ib) as Delegate);
                    if (ib.Command is not null) names.Add("Command");
                    break;
                case Microsoft.Maui.Controls.Switch sw:
                    AddNames(ToggledField?.GetValue(sw) as Delegate);
                    break;
            }
            if (v is View w)
                foreach (var tap in w.GestureRecognizers.OfType<TapGestureRecognizer>())
                {
                    AddNames(TappedField?.GetValue(tap) as Delegate);
                    if (tap.Command is not null) names.Add("Command");
                }
        }
        catch { }
        return string.Join(",", names.Distinct());
    }

    /// <summary>
    /// 窓の上での置きどころ（親の位置と移動を足し、スクロールを引く）。
    /// </summary>
    static Rect WindowBounds(VisualElement v)
    {
        // Adds each visual ancestor's position and translation, subtracts ScrollView scroll
        // offsets, and stops at the first non-visual parent. Example: a child at y 20 directly
        // inside a ScrollView at y 100, scrolled 50 down, gives y 70.
        double x = v.X + v.TranslationX, y = v.Y + v.TranslationY;
        Microsoft.Maui.Controls.Element? p = v.Parent;
        while (p is VisualElement pv)
        {
            if (pv is ScrollView sv) { x -= sv.ScrollX; y -= sv.ScrollY; }
            x += pv.X + pv.TranslationX;
            y += pv.Y + pv.TranslationY;
            p = p.Parent;
        }
        return new(x, y, v.Width, v.Height);
    }

    /// <summary>他の物に隠れて届かないか。</summary>
    static bool Occluded(Page top, Cand c, List<Cand> cands)
        => Occluder(top, c) is not null;

    /// <summary>
    /// 当たった端末のビューを MAUI の要素に戻す。
    /// </summary>
    static VisualElement? FindElement(Page top, UIKit.UIView hit)
    {
        // Walks up from the hit view through its superviews. At each level it scans the page's
        // descendants for the element whose handler's platform view is that view, so the nearest
        // mapped element wins.
        for (UIView? v = hit; v is not null; v = v.Superview)
            foreach (var c in top.GetVisualTreeDescendants())
                if (c is VisualElement ve && ReferenceEquals(ve.Handler?.PlatformView, v)) return ve;
        return null;
    }

    /// <summary>
    /// False when the element or any visual ancestor is hidden.
    /// </summary>
    static bool ChainVisible(VisualElement v)
    {
        Microsoft.Maui.Controls.Element? e = v;
        while (e is VisualElement ve) { if (!ve.IsVisible) return false; e = e.Parent; }
        return true;
    }

    /// <summary>
    /// True only when anc is a strict ancestor of e.
    /// </summary>
    static bool IsAncestor(Microsoft.Maui.Controls.Element anc, Microsoft.Maui.Controls.Element e)
    {
        var p = e.Parent;
        while (p is not null) { if (ReferenceEquals(p, anc)) return true; p = p.Parent; }
        return false;
    }

    /// <summary>
    /// 物の中心に実際に当たる別の物（届かない訳が分かるようにする）。UIKit では hit test で調べる。
    /// </summary>
    static VisualElement? Occluder(Page top, Cand c)
    {
        // With a native view inside a window, the control's centre is hit-tested in window
        // coordinates. If the nearest enclosing scroll view does not show that centre, the result
        // is null. A hit on the control, inside it or on one of its ancestors also gives null. Any
        // other hit returns its mapped element, or the control itself when no element maps.
        if (c.View.Handler?.PlatformView is UIView pv && pv.Window is UIWindow w)
        {
            var center = pv.ConvertPointToView(new CoreGraphics.CGPoint(pv.Bounds.Width / 2, pv.Bounds.Height / 2), w);
            for (UIView? up = pv.Superview; up is not null; up = up.Superview)
                if (up is UIScrollView su)
                {
                    var q = pv.ConvertPointToView(new CoreGraphics.CGPoint(pv.Bounds.Width / 2, pv.Bounds.Height / 2), su);
                    if (!su.Bounds.Contains(q)) return null;
                    break;
                }
            var hit = w.HitTest(center, null);
            if (hit is null) return null;
            // The hit view is the control or lies inside it, for example a label drawn within it.
            for (UIView? up = hit; up is not null; up = up.Superview) if (ReferenceEquals(up, pv)) return null;
            // The hit view is one of the control's containers.
            for (UIView? down = pv; down is not null; down = down.Superview) if (ReferenceEquals(down, hit)) return null;
            return FindElement(top, hit) ?? c.View;
        }
        // 端末のビューが無いときは、木でこの物より後ろ（手前に描かれる）にあって、
        // 実体のある物が中心に重なっているかを見る。
        var b = WindowBounds(c.View);
        var p = new Microsoft.Maui.Graphics.Point(b.Center.X, b.Center.Y);
        var after = false;
        foreach (var e in top.GetVisualTreeDescendants())
        {
            if (ReferenceEquals(e, c.View)) { after = true; continue; }
            if (!after) continue;
            // Only elements that look solid or take input count. These are buttons, text inputs, a
            // solid brush or background colour with alpha above 0.05, any gradient, or any gesture
            // recognizer. Ancestors and descendants of the control are ignored.
            if (e is VisualElement v && v.Width > 0 && ChainVisible(v) && !IsAncestor(c.View, v) && !IsAncestor(v, c.View)
                && (v is Button or ImageButton or Entry or Editor
                    || (v.Background is SolidColorBrush sb && sb.Color is { } bc && bc.Alpha > .05f)
                    || v.Background is GradientBrush
                    || (v.BackgroundColor is { } cc && cc.Alpha > .05f)
                    || (v is View vw && vw.GestureRecognizers.Count > 0))
                && !v.InputTransparent
                && WindowBounds(v).Contains(p))
                return v;
        }
        return null;
    }

    /// <summary>
    /// Serialises writes to both JSONL writers from the step loop, dialog answers and the watchdog
    /// thread.
    /// </summary>
    static readonly object _lock = new();

    /// <summary>
    /// Matching falls back in four steps: same type, id, text and handlers at the same path; then
    /// the same at any path; then the same type at the same path; then the same type with a
    /// non-empty equal id. Null tells StepAsync to retry.
    /// </summary>
    static Cand? Find(List<Cand> cands, JsonObject planned)
    {
        var type = planned["type"]?.GetValue<string>() ?? "";
        var id = planned["id"]?.GetValue<string>() ?? "";
        var text = planned["text"]?.GetValue<string>() ?? "";
        var handlers = planned["handlers"]?.GetValue<string>() ?? "";
        var path = planned["path"]?.GetValue<string>() ?? "";
        var sameKind = cands.Where(c => c.Type == type && c.Id == id && c.Text == text && c.Handlers == handlers).ToList();
        return sameKind.FirstOrDefault(c => c.Path == path)
               ?? sameKind.FirstOrDefault()
               ?? cands.FirstOrDefault(c => c.Path == path && c.Type == type)
               ?? cands.FirstOrDefault(c => c.Type == type && c.Id == id && c.Id.Length > 0);
    }

    /// <summary>種類ごとの選ばれやすさ。</summary>
    static double KindWeight(string kind) => kind switch { "press" => 10, "tap" => 4, "text" or "picker" or "radio" => 1, _ => 0.6 };

    /// <summary>
    /// 問いの窓の答え。やり直しの記録に同じ題の答えがあればそれを使い、
    /// なければ選択肢からでたらめに選ぶ。
    /// </summary>
    public static async Task<string?> AnswerAsync(string kind, string title, string message, string[] options)
    {
        // Answers a dialog the app shows during a run. In replay, the first queued answer with a
        // matching title is taken out and the rest keep their order. Otherwise the wait is random
        // and the answer is a random option, or null when there are none. The answer is logged as
        // a dialog line, and the main loop stays paused during the wait.
        JsonObject? hit = null;
        if (_replay is not null)
            lock (_replayAnswers)
            {
                // A null title matches a recorded empty title.
                hit = _replayAnswers.FirstOrDefault(x => x["title"]?.GetValue<string>() == (title ?? ""));
                if (hit is not null)
                {
                    var rest = _replayAnswers.Where(x => x != hit).ToList();
                    _replayAnswers.Clear();
                    foreach (var r in rest) _replayAnswers.Enqueue(r);
                }
            }
        int wait;
        string? answer;
        if (hit is not null)
        {
            wait = hit["wait"]?.GetValue<int>() ?? 300;
            answer = hit["answer"]?.GetValue<string>();
        }
        else
        {
            // Keeps the upper bound at least _minMs + 1, so a configured maximum below the minimum
            // does not make Random.Next throw.
            wait = _rng.Next(_minMs, Math.Max(_minMs + 1, _maxMs));
            answer = options.Length == 0 ? null : options[_rng.Next(options.Length)];
        }
        // A recorded answer equal to the cancel marker string becomes null, the same as
        // cancelling.
        if (answer == "\0cancel") answer = null;
        // The dialog line takes the current _step without incrementing it, so it shares the number
        // of the step that opened the dialog.
        var dialog = new JsonObject
        {
            ["i"] = _step, ["t"] = _sw.ElapsedMilliseconds, ["kind"] = "dialog", ["dialog"] = kind,
            ["title"] = title ?? "", ["message"] = Short(message),
            ["options"] = new JsonArray([.. options.Select(x => (JsonNode)x)]),
            ["answer"] = answer, ["wait"] = wait,
        };
        lock (_lock)
            _steps?.WriteLine(dialog.ToJsonString());
        Log($"問いの窓（{kind}）「{title}」に {wait} ms 後「{answer ?? "やめる"}」");
        // Decremented in finally, so the main loop resumes even if the wait throws.
        Interlocked.Increment(ref _dialogOpen);
        try { await Task.Delay(wait); }
        finally { Interlocked.Decrement(ref _dialogOpen); }
        return answer;
    }

    /// <summary>
    /// Cuts text to 120 characters plus an ellipsis; null becomes empty.
    /// </summary>
    static string Short(string? s) => s is null ? "" : s.Length <= 120 ? s : s[..120] + "…";

    /// <summary>
    /// Increments _step and writes one steps.jsonl line with the time, delay, page, modal flag and
    /// kind. It adds the candidate's identifying fields and any extra fields. Each extra entry is
    /// removed from extra before being added here, because a JSON node can have only one parent.
    /// </summary>
    static void Record(int delay, string route, bool modal, string kind, Cand? c, JsonObject? extra = null)
    {
        _step++;
        var o = new JsonObject
        {
            ["i"] = _step, ["t"] = _sw.ElapsedMilliseconds, ["delay"] = delay,
            ["page"] = route, ["modal"] = modal, ["kind"] = kind,
        };
        if (c is not null)
        {
            o["type"] = c.Type; o["id"] = c.Id; o["text"] = c.Text; o["handlers"] = c.Handlers; o["path"] = c.Path;
        }
        if (extra is not null)
            foreach (var kv in extra.ToList())
            {
                extra.Remove(kv.Key);
                o[kv.Key] = kv.Value;
            }
        lock (_lock) _steps?.WriteLine(o.ToJsonString());
    }

    /// <summary>
    /// 1 手。押す前に打つ値を決めて記録し、それから押す。
    /// </summary>
    static async Task StepAsync(int delay, JsonObject? planned)
    {
        // Performs one action on the first window. With no window or no current Shell, nothing is
        // recorded and _step stays the same. Every branch records before acting, so the log holds
        // the step even if the action hangs or crashes.
        if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault() is not { } window) return;
        if (Shell.Current is { } shell)
        {
            // 板が出ていれば板、出ていなければ Shell の今の頁。
            var (top, modal) = TopPage(shell);
            var route = shell.CurrentState?.Location?.OriginalString ?? "?";
            // Modal pages get a suffix, so one route with and without a modal counts as two pages.
            _pagesSeen.Add(route + (modal ? "（板）" : ""));

            var kind = planned?["kind"]?.GetValue<string>() ?? PickKind();
            switch (kind)
            {
                case "resize":
                {
                    var size = planned?["size"]?.GetValue<string>() ?? PickSize();
                    Record(delay, route, modal, kind, null, new JsonObject { ["size"] = size });
                    _last = $"大きさ {size}";
                    Resize(window, size);
                    break;
                }
                case "back":
                    Record(delay, route, modal, kind, null);
                    _last = "戻る";
                    shell.SendBackButtonPressed();
                    break;
                case "background":
                {
                    // 裏へ回して戻す。
                    var away = planned?["away_ms"]?.GetValue<int>() ?? _rng.Next(200, 3000);
                    Record(delay, route, modal, kind, null, new JsonObject { ["away_ms"] = away });
                    _last = $"裏へ回る {away} ms";
                    ((IWindow)window).Stopped();
                    await Task.Delay(away);
                    ((IWindow)window).Resumed();
                    break;
                }
                default:
                    if (kind == "none")
                    {
                        Record(delay, route, modal, "none", null);
                        break;
                    }
                    var overRoute = planned?["on"]?.GetValue<string>();
                    // A recorded on route sends the search to that Shell page, even when another
                    // page is visible.
                    if (!string.IsNullOrEmpty(overRoute) && PageOfRoute(shell, overRoute) is { } alt) top = alt;
                    var cands = Collect(top);
                    DumpOnce(top, route, modal, cands);
                    // An empty page is still recorded, as a none step.
                    if (cands.Count == 0)
                    {
                        Record(delay, route, modal, "none", null);
                        break;
                    }
                    Cand? c;
                    if (planned is not null)
                    {
                        // やり直し。少しの間隔で再探索し、それでも見つからなければ飛ばす。
                        c = Find(cands, planned);
                        // Up to six retries 250 ms apart, about 1.5 s in all. Each retry collects
                        // again from the current top page in case navigation or a modal is still
                        // settling.
                        for (var tries = 0; tries < 6 && c is null; tries++)
                        {
                            await Task.Delay(250);
                            (top, modal) = TopPage(shell);
                            var onRoute = planned["on"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(onRoute) && PageOfRoute(shell, onRoute) is { } routePage) top = routePage;
                            cands = Collect(top);
                            c = Find(cands, planned);
                        }
                        if (c is null)
                        {
                            // Nothing is recorded for a missing step, so the new steps.jsonl is
                            // shorter than the recording it replays.
                            _notFound++;
                            Log($"やり直し：{_replayAt} 手目の {planned["type"]}「{planned["text"]}」({planned["id"]}) が見つからない → 飛ばす");
                            break;
                        }
                    }
                    else
                    {
                        // 種類ごとの重みで種類を選び、その中から一つ選ぶ。隠れて届かない物は選び直す。
                        c = null;
                        // Kinds are chosen by weight: press 10, tap 4, text, picker and radio 1,
                        // and others 0.6. Keys are sorted ordinally, so a roll always maps to the
                        // same kind. Example: with press and tap the total is 14, and a draw of
                        // 0.8 rolls 11.2. Press takes 10, leaving 1.2, and tap brings it to -2.8,
                        // so tap is chosen.
                        var byKind = cands.GroupBy(x => x.Kind).ToDictionary(g => g.Key, g => g.ToList());
                        for (var tries = 0; tries < 12 && c is null; tries++)
                        {
                            var weighted = byKind.Keys.Sum(KindWeight);
                            var roll = _rng.NextDouble() * weighted;
                            // Starts at the first key, so a kind is always set even if rounding
                            // leaves the roll just above zero after the last key.
                            var sel = byKind.Keys.OrderBy(k => k, StringComparer.Ordinal).First();
                            foreach (var k in byKind.Keys.OrderBy(k => k, StringComparer.Ordinal))
                            {
                                roll -= KindWeight(k);
                                if (roll <= 0) { sel = k; break; }
                            }
                            var list = byKind[sel];
                            var pick = list[_rng.Next(list.Count)];
                            // A covered pick is redrawn, up to twelve draws. If every draw is
                            // covered, a none step is recorded instead.
                            if (!Occluded(top, pick, cands)) c = pick;
                        }
                        if (c is null) { Record(delay, route, modal, "none", null); break; }
                    }
                    // 押さない物は MonkeyRules に集めてある。押さずに理由を数える。
                    var why = MonkeyRules.Deny(c);
                    if (why is not null)
                    {
                        // Counted under lock and recorded as a skip step with the reason; the
                        // control is not touched.
                        lock (_skipped) _skipped[c.Key] = (_skipped.GetValueOrDefault(c.Key).Count + 1, why);
                        Record(delay, route, modal, "skip", c, new JsonObject { ["why"] = why });
                        break;
                    }
                    // 打つ値を先に決めて記録する（押した後では物が消えることがある）。
                    var extra = new JsonObject();
                    // The dry run decides the slider value, stepper direction, text and
                    // completion, or picker index, and writes it into extra for the record. The
                    // same decided value is passed to the real Act below, so the log and the
                    // action agree.
                    var decided = Act(c, planned, extra, dryRun: true, null);
                    Record(delay, route, modal, c.Kind, c, extra);
                    _last = $"{c.Type}「{c.Text}」({c.Id}・{c.Handlers})・頁 {route}";
                    // Set before acting, so a report raised by this action carries the step that
                    // caused it.
                    AppLog.SetContext("monkey_last", _last);
                    AppLog.SetContext("monkey_step", _step.ToString());
                    _distinctPressed.Add(c.Key);
                    lock (_pressedKinds) _pressedKinds[c.Kind] = _pressedKinds.GetValueOrDefault(c.Kind) + 1;
                    // 一番近いスクロールの中で見える所まで寄せる（長くは待たない）。
                    for (Microsoft.Maui.Controls.Element? pa = c.View.Parent; pa is not null; pa = pa.Parent)
                        if (pa is ScrollView sa)
                        {
                            // Only the nearest ScrollView is scrolled. The wait is capped at 500
                            // ms, and a failed or slow scroll still goes on to act.
                            try { _ = await Task.WhenAny(sa.ScrollToAsync(c.View, ScrollToPosition.MakeVisible, animated: false), Task.Delay(500)); }
                            catch { }
                            // Yields once so queued UI work can run before the action.
                            await Task.Yield();
                            break;
                        }
                    try
                    {
                        Act(c, planned, extra, dryRun: false, decided);
                    }
                    catch (Exception ex)
                    {
                        // A synchronous throw from a handler is counted apart from other reports
                        // and handed to AppLog.
                        _syncThrows++;
                        AppLog.ReportUnhandled(ex, "Monkey: 押した手元で投げた");
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// 物を動かす。dryRun では打つ値だけ決めて extra に書き、その値を返す。
    /// </summary>
    static object? Act(Cand c, JsonObject? planned, JsonObject extra, bool dryRun, object? decided = null)
    {
        // Drives each control kind through its controller or by setting its value. In a dry run
        // only slider, stepper, text input and picker decide and return a value, and the rest
        // return null. The value comes first from decided, then from the recorded value, then from
        // the generator.
        switch (c.View)
        {
            case Button b:
                if (!dryRun) ((IButtonController)b).SendClicked();
                return null;
            case ImageButton ib:
                if (!dryRun) ((IButtonController)ib).SendClicked();
                return null;
            case RadioButton rb:
                if (!dryRun) rb.IsChecked = true;
                return null;
            case Microsoft.Maui.Controls.Switch sw:
                if (!dryRun) sw.IsToggled = !sw.IsToggled;
                return null;
            case CheckBox cb:
                if (!dryRun) cb.IsChecked = !cb.IsChecked;
                return null;
            case Slider sl:
            {
                // A fresh value is uniform in [Minimum, Maximum).
                var v = decided is double d ? d : planned?["value"]?.GetValue<double>() ?? (sl.Minimum + _rng.NextDouble() * (sl.Maximum - sl.Minimum));
                if (dryRun) { extra["value"] = v; return v; }
                sl.Value = v;
                return null;
            }
            case Stepper st:
            {
                // The step is -1 or +1, times Increment, then clamped. Example: value 5, increment
                // 2, maximum 6 and +1 give min(7, 6) = 6.
                var step = decided is int si ? si : planned?["value"]?.GetValue<int>() ?? (_rng.Next(2) == 0 ? -1 : 1);
                if (dryRun) { extra["value"] = step; return step; }
                st.Value = Math.Clamp(st.Value + step * st.Increment, st.Minimum, st.Maximum);
                return null;
            }
            case InputView t:
            {
                var (text, complete) = decided is ValueTuple<string, bool> dt ? dt
                    : (planned?["value"]?.GetValue<string>() ?? Texts[_rng.Next(Texts.Length)],
                       planned?["complete"]?.GetValue<bool>() ?? (_rng.Next(2) == 0));
                if (dryRun) { extra["value"] = text; extra["complete"] = complete; return (text, complete); }
                t.Text = text;
                // Completed is sent only to an Entry; an Editor only gets its text.
                if (complete && t is Entry en) ((IEntryController)en).SendCompleted();
                return null;
            }
            case Picker pk:
            {
                var n = pk.ItemsSource?.Count ?? pk.Items.Count;
                var i = decided is int pi ? pi : planned?["value"]?.GetValue<int>() ?? _rng.Next(n);
                if (dryRun) { extra["value"] = i; return i; }
                // An index at or past the current item count, such as one from a longer recorded
                // list, is ignored.
                if (i < n) pk.SelectedIndex = i;
                return null;
            }
            // Every tap recognizer on the view is fired in order, over a copied list.
            case View view when c.Kind == "tap":
                if (!dryRun)
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        SendTapped(tap, view);
                return null;
        }
        return null;
    }

    /// <summary>終わり：まとめ・飛ばした物・押した物を書き出し、作業場所を出る。</summary>
    static async Task FinishAsync(int seed, string tag)
    {
        // Clearing _running stops the watchdog loop. The 1.5 s pause gives its last 500 ms sleep
        // time to end before the files are written.
        _running = false;
        await Task.Delay(1500);
        var summary = new StringBuilder();
        summary.AppendLine($"種 {seed}・タグ {tag}・{_sw.Elapsed:hh\\:mm\\:ss}・{_step} 手（押した物の種類 {_distinctPressed.Count}）・頁 {_pagesSeen.Count}");
        summary.AppendLine($"例外 {_reports} 件・固まった {_hangs} 回・押した手元で投げた {_syncThrows}・OS の窓の漏れ {_leaks}・やり直しで見つからない {_notFound}・見た目（腕）を測った {_looks} 回で外れ {_looksBad}（骨が読めず測れない {_looksDead}）");
        summary.AppendLine("手の種類：" + string.Join("・", _pressedKinds.OrderByDescending(k => k.Value).Select(k => $"{k.Key} {k.Value}")));
        summary.AppendLine("頁：" + string.Join("・", _pagesSeen.OrderBy(x => x, StringComparer.Ordinal)));
        File.WriteAllText(Path.Combine(_out, "summary.txt"), summary.ToString());
        // The header row is followed by one row per key, most skipped first.
        var skipped = new List<string> { "count\twhy\tpage|type|id|text|handlers" };
        lock (_skipped)
            skipped.AddRange(_skipped.OrderByDescending(k => k.Value.Count)
                .Select(k => $"{k.Value.Count}\t{k.Value.Why}\t{k.Key}"));
        File.WriteAllLines(Path.Combine(_out, "skipped.tsv"), skipped);
        File.WriteAllLines(Path.Combine(_out, "pressed.tsv"), _distinctPressed.OrderBy(x => x, StringComparer.Ordinal));
        Log("まとめ：" + summary.ToString().Replace("\n", " ／ "));
        // The writers are disposed before the log ring is copied and the workspace is left.
        AppLog.Reported -= OnReported;
        MonkeyWorkspace.BlockedEvent -= OnBlocked;
        _steps?.Dispose();
        _findings?.Dispose();
        AppLog.Flush();
        try { File.Copy(AppLog.RingPath, Path.Combine(_out, "ring.log"), true); } catch { }
        MonkeyWorkspace.Leave();
        MakeReadable(_out);
        // Written last, so its presence marks a run that reached the end.
        File.WriteAllText(Path.Combine(_out, "done.txt"), DateTime.Now.ToString("o"));
        Log("===== 終わり =====");
        // The app quits unless this variable is exactly 0. The run is marked as a clean exit
        // before Quit is called.
        if (Environment.GetEnvironmentVariable("ATOI_MONKEY_QUIT") != "0")
        {
            AppLog.MarkCleanExit("monkey の終わり");
            await Task.Delay(500);
            Microsoft.Maui.Controls.Application.Current?.Quit();
        }
    }

    static void MakeReadable(string dir) { }
}
