/*
 * Measures the per-frame light garment path for one scene and writes the results to the log.
 * LightLiveCheckAsync reads its settings through EnvOr, can first build a lengthened copy of the
 * scene with MakeLongSceneAsync, and then opens the scene. It can compare the per-frame plan
 * against the prebaked garments, then plays the scene while timing lists fill, and reports sorted
 * percentiles before running a short timed export. DescribeDiff reduces two bakes to one line of
 * distance statistics. The L-1 methods replay a recorded pose session. LiveL1Reset must run first;
 * after that, LiveFrameTick (wall clock) or LiveExportTick (export time) calls LiveL1StepTo, which
 * advances the shared _l1Next cursor and writes _scene.LiveUpper and _scene.LiveMorphs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Bake;
using NorroRia.Media;
using NorroRia.Motion.VideoFit;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>軽いの毎フレーム方式の確認。場面を開き、作り置きとの比較・再生・書き出しを測ってログに出す。
    /// ATOI_LIVE_LONG を指定すると、場面を指定の秒まで延ばした写し（MakeLongSceneAsync）で測る。</summary>
    private async Task LightLiveCheckAsync()
    {
        var inv = CultureInfo.InvariantCulture;
        // Any value other than "0" turns the comparison on.
        bool compare = (EnvOr("ATOI_LIVE_COMPARE", "1") != "0"); // 作り置きとの比較（0＝しない）
        double playS = double.Parse(EnvOr("ATOI_LIVE_PLAY_S", "0"), inv);    // 再生は指定の秒まで（0＝場面の終わり）
        double exportS = double.Parse(EnvOr("ATOI_LIVE_EXPORT_S", "3"), inv);// 書き出しは指定の秒（0＝無し）
        int longS = int.Parse(EnvOr("ATOI_LIVE_LONG", "0"), inv);            // 場面を指定の秒の長さに延す（0＝今の長さ）
        string id = EnvOr("ATOI_SCENE", "demo_explainer");                   // 比べる場面
        Log("[Live] ===== 軽いの毎フレーム方式 開始（" + id + "）=====");
        Log("[Live] 起動直後：" + Mem);
        try
        {
            // The lengthened copy is built before the scene is opened, and id is replaced, so
            // everything after this measures "<id>_long<seconds>" rather than the base scene.
            if (longS > 0)
            {
                id = await MakeLongSceneAsync(id, longS);
                Log("[Live] 伸ばした場面 " + id + " を作った");
            }
            if (EnvOr("ATOI_LIVE_BODY", "") is { Length: > 0 } body) _overrideBody = body;
            // The outfit is a '+'-joined list with empty pieces dropped: "a++b" gives ["a","b"].
            // Both overrides are set before OpenSceneAsync runs.
            if (EnvOr("ATOI_LIVE_OUTFIT", "") is { Length: > 0 } outfit) _overrideGarments = outfit.Split('+', StringSplitOptions.RemoveEmptyEntries);
            var sw = Stopwatch.StartNew();
            if (!await OpenSceneAsync(id))
            {
                Log("[Live] NG 場面を開けなかった：" + StatusLabel.Text);
                return;
            }
            Log($"[Live] 場面を開いた {sw.Elapsed.TotalSeconds:0.0}秒（{_player.LengthSeconds:0.0} 秒・衣服 {string.Join("+", _garments)}・{ModeLabel}{(_lastLivePlan != null ? "・毎フレーム" : "・作り置き")}）：{Mem}");
            var plan = _lastLivePlan;
            // A null plan means no per-frame path was prepared. The size in MB counts each
            // Positions element as 4 bytes: 3,000,000 elements gives 11.4MB.
            if (plan == null)
                Log("[Live] 毎フレーム方式の準備が無い（" + (LightMode ? "作り置き ATOI_LIGHT_PREBAKE=1" : "焼く") + "）。比較は飛ばし、再生と書き出しだけ測る" + (_lastBakes == null ? "" : "：作り置き " + string.Join("・", _lastBakes.Select(kv => $"{kv.Key} {kv.Value.Frames} フレーム × {kv.Value.Verts} 頂点 = {kv.Value.Positions.Length * 4 / 1048576.0:0.0}MB"))));
            else
            {
                Log($"[Live] 準備 {plan.BuildSeconds:F1} 秒・1 フレーム {plan.MsPerFrame:F2}ms（骨で動かす {plan.SkinMs:F2}＋袖 {plan.ArmMs:F2}＋寄せる {plan.TuckMs:F2}、1 スレッド）");
                foreach (var g in plan.Garments)
                    Log($"[Live] {g.Id}：頂点 {g.Verts}・描く三角形 {g.DrawIndices.Length / 3}・袖 {(g.ArmPush == null ? "なし" : g.Shrink == null ? "腕の外へ" : "沿わせる＋腕の外へ")}");
            }

            // Playback is held stopped while the comparison runs.
            _running = false;
            _cameraFollowsScene = true;
            if (compare && plan != null)
                await CompareWithPrebakeAsync(plan);

            // 再生（場面の終わりまで、または指定秒まで）
            _liveGarmentMs.Clear(); _liveGarmentWriteMs.Clear(); _frameDts.Clear();
            _liveSwayDeg.Clear();
            // The tuck profile is zeroed so the breakdown logged after playback covers only this
            // run.
            System.Array.Clear(TuckInside.Profile);
            _clock = 0;
            _running = true;
            PlayButton.Text = Localization.Str.Common_Pause;
            var play = Stopwatch.StartNew();
            // playS is clamped to the scene length. On a 12 s scene, 5 gives 5 and 20 gives 12; 0
            // means the whole scene.
            double until = playS > 0 ? Math.Min(playS, _player.LengthSeconds) : _player.LengthSeconds;
            // Polls every 100 ms. It stops when _running drops, when the clock reaches until (with
            // 1e-6 slack), or 30 s of wall time past until, whichever comes first.
            while (_running && _clock < until - 1e-6 && play.Elapsed.TotalSeconds < until + 30)
                await Task.Delay(100);
            _running = false;
            PlayButton.Text = Localization.Str.Common_Play;
            var ms = _liveGarmentMs.ToArray();
            var wr = _liveGarmentWriteMs.ToArray();
            var dt = _frameDts.ToArray();
            (double rss, double edge) = ProcessMemory.Read(); // rss＝いまのメモリ、edge＝最大
            if (ms.Length > 0)
            {
                // Only ms is sorted; wr and dt are only averaged. The 95% point uses index
                // (int)(n*0.95), so 200 frames read index 190, and the median reads n/2.
                Array.Sort(ms);
                // dt is in seconds. An average of 0.0167 logs as 16.7ms and about 60 fps.
                Log(string.Create(inv, $"[Live] 再生 {_clock:0.0} 秒（{ms.Length} フレーム）：軽い 1 フレーム 平均 {ms.Average():0.00}ms・中央 {ms[ms.Length / 2]:0.00}・95%点 {ms[(int)(ms.Length * 0.95)]:0.00}・最大 {ms[^1]:0.00}ms／頂点を書く 平均 {wr.Average():0.00}ms／刻み 平均 {(dt.Length > 0 ? dt.Average() * 1000 : 0):0.0}ms（{(dt.Length > 0 ? 1.0 / dt.Average() : 0):0} fps 相当）／メモリ いま {rss:0}MB・最大 {edge:0}MB"));
            }
            else Log($"[Live] 再生：軽いの刻みが記録されなかった（{dt.Length} フレーム）");
            if (plan != null)
                Log("[Live] 再生中の寄せる処理（袖を腕の外へ・重ね着）の内訳：" + TuckInside.ProfileText());
            // Sway statistics are logged only when some garment has a Hang and sway samples were
            // recorded.
            if (_liveSwayDeg.Count > 0 && plan != null && plan.Garments.Any(g => g.Hang != null))
            {
                var sd = _liveSwayDeg.ToArray();
                Array.Sort(sd);
                Log(string.Create(inv, $"[Live] 再生中の揺れ骨の揺れ（静的な形からの角度）：平均 {sd.Average():0.0}°・中央 {sd[sd.Length / 2]:0.0}・95%点 {sd[(int)(sd.Length * 0.95)]:0.0}・最大 {sd[^1]:0.0}°（{sd.Length} フレーム、1 フレームの揺れ骨 {plan.HangMs:0.00}ms）／{string.Join("／", plan.Garments.Where(g => g.Hang != null).Select(g => g.Id + "：" + g.Hang.Note))}"));
            }
            if (exportS > 0)
            {
                // The export uses fixed settings: portrait, standard 1080, exportS seconds,
                // watermark on, no audio, no green background. UpdateExportButtons then reflects
                // them.
                _exportAspect = ExportAspect.Portrait;
                _exportQuality = ExportQuality.Standard1080;
                _exportLengthOverride = exportS;
                _exportWatermark = true;
                _exportAudio = false;
                _exportGreen = false;
                UpdateExportButtons();
                var esw = Stopwatch.StartNew();
                var eo = await StartExportAsync();
                // A null result or one without Ok logs NG. Per-frame time is
                // TotalSeconds*1000/max(1,Frames), so 180 frames in 9 s gives 50.0ms.
                var st = eo?.Stats;
                Log($"[Live] 書き出し {exportS:0} 秒 {(eo?.Ok == true ? "OK" : "NG")} {esw.Elapsed.TotalSeconds:0.0}秒" +
                    (st == null ? "" : $"：{st.Frames} フレーム・1 フレーム {st.TotalSeconds * 1000 / Math.Max(1, st.Frames):0.0}ms（当てる 平均 {st.Apply.AvgMs:0.0}・描く {st.Render.AvgMs:0.0}・読み戻す {st.Read.AvgMs:0.0}・エンコード {st.Encode.AvgMs:0.0}ms）・最大メモリ {st.PeakMb:0}MB") +
                    "：" + ExportStatusLabel.Text.Replace('\n', '／'));
                _cameraFollowsScene = true;
            }
            Log($"[Live] 終わり：{Mem}");
        }
        catch (Exception ex)
        {
            // Exceptions are logged, not rethrown. The finally line is written even after the
            // early return when the scene fails to open.
            Log($"[Live] NG 例外：{ex}");
        }
        finally
        {
            Log("[Live] ===== 軽いの毎フレーム方式 終了 =====");
        }
    }

    /// <summary>二つの焼き上がりの頂点の差を from コマ目から比べて、一行にまとめる。</summary>
    private static string DescribeDiff(BakeData a, BakeData b, int from)
    {
        // Different vertex counts end the comparison before any frame is read.
        if (a.Verts != b.Verts) return $"NG 頂点数が違う（{a.Verts} と {b.Verts}）";
        // Only frames both bakes have are compared, starting at from.
        int n = Math.Min(a.Frames, b.Frames), v = a.Verts;
        if (n <= from) return "NG フレームが無い";
        // One distance per vertex per frame. The size is multiplied as long so the product cannot
        // overflow int.
        var diff = new float[(long)(n - from) * v];
        double worst = 0; int worstF = -1; long over = 0, dim = 0;
        for (int f = from; f < n; f++)
        {
            var sa = a.Frame(f); var sb = b.Frame(f);
            double fmax = 0;
            for (int i = 0; i < v; i++)
            {
                // Each frame span holds x,y,z per vertex, so vertex i starts at i*3.
                float dx = sa[i * 3] - sb[i * 3], dy = sa[i * 3 + 1] - sb[i * 3 + 1], dz = sa[i * 3 + 2] - sb[i * 3 + 2];
                float d = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
                diff[dim++] = d;
                if (d > 1e-5f) over++; // 1e-5cm より動いた頂点
                fmax = Math.Max(fmax, d);
            }
            // The strict > keeps the earliest frame that has the largest distance.
            if (fmax > worst) { worst = fmax; worstF = f; }
        }

        Array.Sort(diff);
        // Triangle lists are the same only when their lengths and every index match.
        var same = a.Indices.Length == b.Indices.Length && a.Indices.AsSpan().SequenceEqual(b.Indices);
        bool identical = worst == 0;
        // The worst frame is turned into seconds after from at 60 frames per second: worstF =
        // from+90 gives 1.50秒.
        return string.Create(CultureInfo.InvariantCulture, $"{(identical ? "一致" : "差あり")}・最大 {worst:0.000000}cm（{(worstF < 0 ? "-" : $"{(worstF - from) / 60.0:0.00}秒")}）・中央 {diff[diff.Length / 2]:0.000000}cm・1e-5cm より動いた頂点 {over}/{diff.Length}（{100.0 * over / diff.Length:0.00}%）・描く三角形 {(same ? "同じ" : "違う")}（{a.Indices.Length / 3} と {b.Indices.Length / 3}）");
    }

    /// <summary>場面を seconds 秒の長さに延ばした写しを作り、その場面の id を返す。動きの並びは
    /// 元の場面の長さずつずらして繰り返し、音・字幕・題字・テンプレートは外す。</summary>
    private static async Task<string> MakeLongSceneAsync(string baseId, int seconds)
    {
        var json = await File.ReadAllTextAsync(await EnsureSceneFileAsync(baseId));
        // Comments and trailing commas are accepted. AsObject throws if the root is not an object.
        var root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).AsObject();
        double len = root["length_s"]?.GetValue<double>() ?? 10.0;
        // Takes a length of 10 when length_s is missing. Repeats round up: 25 s over a 10 s scene
        // gives 3, and never fewer than 1.
        int reps = Math.Max(1, (int)Math.Ceiling(seconds / len));
        root["length_s"] = seconds;
        foreach (var key in new[] { "audio", "captions", "titles", "template" })
            root.Remove(key);

        foreach (var actor in root["actors"]?.AsArray() ?? new JsonArray())
        {
            if (actor?["tracks"] is not JsonObject tracks) continue;
            // The keys are copied to a list first because tracks[name] is reassigned inside the
            // loop.
            foreach (var name in tracks.Select(kv => kv.Key).ToList())
            {
                var src = tracks[name].AsArray();
                var dst = new JsonArray();
                for (int r = 0; r < reps; r++)
                {
                    foreach (var item in src)
                    {
                        // Each item is cloned by reserializing it, because a System.Text.Json node
                        // can belong to only one parent.
                        var copy = JsonNode.Parse(item.ToJsonString()).AsObject();
                        // Numeric times shift by r*len, and copies that land at or past seconds
                        // are dropped. With len 10 and seconds 25, at 8 in repeat 2 becomes 28 and
                        // is dropped.
                        if (copy["at"] is JsonValue at && at.TryGetValue<double>(out var t))
                        {
                            double shifted = t + r * len;
                            if (shifted >= seconds) continue;
                            copy["at"] = shifted;
                        }
                        else if (r > 0 && copy["at"] == null) continue; // 時刻の無い物は一度だけ
                        dst.Add(copy);
                    }
                }
                tracks[name] = dst;
            }
        }

        if (root["camera"] is JsonArray cams)
        {
            var kept = new JsonArray();
            foreach (var cam in cams)
            {
                var copy = JsonNode.Parse(cam.ToJsonString()).AsObject();
                // Camera keys are not repeated. Only keys timed at or after seconds are removed;
                // keys with no numeric time are kept.
                if (copy["at"] is not JsonValue at || !at.TryGetValue<double>(out var t) || !(t >= seconds))
                    kept.Add(copy);
            }
            root["camera"] = kept;
        }

        string id = $"{baseId}_long{seconds}";
        string path = SceneFilePath(id);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Writes to a fixed id, so a later run with the same base scene and length replaces the
        // earlier copy.
        await File.WriteAllTextAsync(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return id;
    }

    // ===== L-1（録ったライブの動きを場面の上半身と表情へ流す） =====
    private void LiveL1Reset()
    {
        // A fresh solver is built from the recording's size and rate, and every counter and the
        // _l1Next cursor are rewound. Without this, LiveL1StepTo cannot go back in time.
        _l1 = new Motion.Live.LiveSolver(_l1Assets, _l1Rec.Width, _l1Rec.Height, _l1Rec.Fps, _l1Opt);
        _l1Meas.Clear();
        _l1Next = 0;
        _l1StepMs.Clear();
        _l1PoseMs.Clear();
        _l1Calib = 0;
        _l1Lost = 0;
        _scene.LiveUpper = null;
        _scene.LiveMorphs = null;
    }

    /// recT まで（まだ流していないコマを）流す。再生は再生の時刻で、書き出しは書く動画の時刻で呼ぶ
    private void LiveL1StepTo(double recT)
    {
        if (_l1 == null || _l1Rec == null) return;
        Motion.Live.LiveOutput lo = null;
        // Consumes recorded frames in order while their time is at or before recT. The cursor only
        // moves forward, so a call with an earlier time does nothing.
        while (_l1Next < _l1Rec.Frames.Count && _l1Rec.Frames[_l1Next].T <= recT + 1e-6)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _l1Rec.BeforeStep(_l1, _l1Next);
            var o = _l1.Step(_l1Rec.Frames[_l1Next]);
            double stepMs = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
            // Calibration frames yield no deltas. They are counted apart and left out of the
            // timing lists.
            var deltas = o.Calib ? null : _l1.UpperDeltas(o);
            double poseMs = sw.Elapsed.TotalMilliseconds;
            if (deltas != null && _l1Realtime)
                _l1DeltasOut?.WriteLine(Motion.Live.LiveRecordWriter.DeltasLine(o.T, o.Lost, deltas));
            if (o.Calib) _l1Calib++; else { _l1StepMs.Add(stepMs); _l1PoseMs.Add(poseMs); }
            // Export measurements come from the solver's LastAll posed through the rig, and are
            // taken only on frames that produced deltas.
            if (deltas != null && _l1Export)
            {
                var d = _l1.LastAll;
                if (d != null)
                    _l1Meas.Add((o.T, o.TouchW, o.CrossW, o.ArmFront,
                        ApplyFit.LiveMeasure(_l1.Apply.LivePosed(d, _l1Assets.Rigdef))));
            }
            if (o.Lost) _l1Lost++;
            if (deltas != null)
            {
                // Delta arrays hold w,x,y,z, while Quaternion takes x,y,z,w, so element 0 moves to
                // last. Calibration frames leave the previous LiveUpper in place.
                _scene.LiveUpper = deltas.ToDictionary(kv => kv.Key, kv => new Quaternion((float)kv.Value[1], (float)kv.Value[2], (float)kv.Value[3], (float)kv.Value[0]));
            }
            // Morphs are cleared during calibration or when the face is empty. Otherwise they are
            // copied into a new dictionary.
            _scene.LiveMorphs = o.Calib || o.Face.Count == 0 ? null : new System.Collections.Generic.Dictionary<string, double>(o.Face);
            lo = o;
            _l1Next++;
        }
        // Status and preview are refreshed once per call, using the last consumed frame.
        if (lo != null && _l1Realtime)
        {
            StatusLabel.Text = lo.Calib ? L1CalibGuide : $"ライブ L-1 {lo.T:0.0} 秒";
            LivePreviewTick(_l1Rec.Frames[_l1Next - 1]);
        }
    }

    private void LiveFrameTick()
    {
        if (!_l1Realtime) return;
        // Wall time since _l1Wall0 serves as the recording time.
        LiveL1StepTo(_wall.Elapsed.TotalSeconds - _l1Wall0);
    }

    /// 書き出しの時刻 t まで L-1 を進める
    private void LiveExportTick(double t)
    {
        if (!_l1Export) return;
        LiveL1StepTo(t);
    }

    private static string L1Stats(List<double> v)
    {
        if (v.Count == 0) return "無し";
        // Sorts a copy and uses the same median and 95% indexing as the playback log; an empty
        // list gives "無し".
        var s = v.OrderBy(x => x).ToArray();
        return string.Create(CultureInfo.InvariantCulture, $"中央 {s[s.Length / 2]:0.00}ms・95%点 {s[(int)(s.Length * 0.95)]:0.00}ms・最大 {s[^1]:0.00}ms（{s.Length} コマ）");
    }
}
