using System.Diagnostics;
using System.Globalization;

using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Only one hint is appended, in this priority: the pending prop to add, then the multi-select
    /// count, then the bare multi-mode hint. The prop name falls back to the raw id when the
    /// catalog has no entry.
    /// </summary>
    private string PlanEditStatus(string text)
    {
        var add = _planAddItem;
        if (add != null)
        {
            return text + "\n" + Localization.Str.Plan_HintAdd(AssetCatalog.Find("prop/" + add)?.Name.Value ?? add);
        }
        if (_planMulti.Count > 0)
        {
            return text + "\n" + Localization.Str.Plan_MultiCount(_planMulti.Count);
        }
        if (_planMultiMode)
        {
            return text + "\n" + Localization.Str.Plan_HintMulti;
        }
        return text;
    }

    private void UpdatePlanEditRows(bool movable, bool onWall)
    {
        // Returns quietly until the panel controls and plan exist, so callers may run this before
        // the UI is built.
        if (_planAddCards == null || _plan == null)
        {
            return;
        }
        UpdatePlanAddCards();
        // Any lock reason hides every editing row, so a locked plan offers no add, multi-select or
        // operation controls.
        bool locked = PlanLockReason != null;
        _planAddTags.IsVisible = _planAddCards.IsVisible = !locked;
        _planMultiRow.IsVisible = !locked;
        // _planMultiShown caches the last rendered mode, so the button is restyled only when the
        // mode actually flips.
        if (_planMultiShown != _planMultiMode)
        {
            _planMultiShown = _planMultiMode;
            _planMultiButton.Text = _planMultiMode ? Localization.Str.Plan_MultiOn : Localization.Str.Plan_MultiOff;
            _planMultiButton.BackgroundColor = _planMultiMode ? Theme.Accent : Theme.Surface2;
            _planMultiButton.TextColor = _planMultiMode ? Theme.OnAccent : Theme.Ink;
        }
        var targets = PlanTargetKeys();
        bool any = targets.Count > 0;
        // Size chips appear only when every target is a placed item. A single target key missing
        // from _planItems hides them.
        _planSizeChips.IsVisible = any && targets.All(k => _planItems.ContainsKey(k));
        if (_planSizeChips.IsVisible)
        {
            // A target with no raw entry counts as "standard". Two targets sized "standard" and
            // "large" give two distinct sizes, so no chip is selected.
            var sizes = targets.Select(k => _planRaw.TryGetValue(k, out var p) ? p.Size : "standard").Distinct().ToList();
            _planSizeChips.Select(sizes.Count == 1 ? sizes[0] : null);
        }
        _planOpRow.IsVisible = !locked;
        _planCopyButton.IsEnabled = any;
        _planDeleteButton.IsEnabled = any;
        _planUndoButton.IsEnabled = _planUndo.Count > 0;
        // When no set is being built, saving needs the scene to have a stage set; while building
        // one, it needs the build to have a MineId.
        _planSaveMySetButton.IsVisible = !locked && (_setBuild == null ? _scene.StageSet != null : _setBuild.MineId != null);
        var saveText = _setBuild == null ? Localization.Str.MySet_SaveFromWork : Localization.Str.MySet_SaveAsNew;
        // The text is assigned only when it differs, which avoids rewriting the button on every
        // refresh.
        if (_planSaveMySetButton.Text != saveText)
        {
            _planSaveMySetButton.Text = saveText;
        }
        UpdateSetBuildTop();
    }

    private static void ActorLog(string m) => Log("[PresActor] " + m);

    /// <summary>
    /// Per-open state is reset before the received check, so a scene without a pack still starts
    /// with no first job, no dip and a clean cut and cue history.
    /// </summary>
    private void PresActorBegin(string sceneId)
    {
        _presActorFirst = null;
        FinishDip(hideOnly: true);
        _presActorTracked = false;
        _presActorLastCut = null;
        _presActorLastCue = int.MinValue;
        _presActorFrames.Clear();
        _presActorFramesAfter = -1;
        if (!PresPack.IsReceived(sceneId))
        {
            return;
        }

        var key = PresPack.KeyOfScene(sceneId);
        // Jobs survive reopening a scene with the same pack key, so downloads already running or
        // finished are reused rather than restarted.
        if (_presActorKey != key)
        {
            _presActorJobs.Clear();
            _presActorKey = key;
        }
        var refs = PresActor.RefsOf(key);
        if (refs.Count == 0)
        {
            return;
        }
        var src = PresPack.List().FirstOrDefault(r => r.Key == key)?.Source;
        // FinalUrl is preferred when it is non-empty. A source URL that is not absolute leaves
        // srcUri null, and every job then gets a null Url.
        var srcUri = src == null ? null : (Uri.TryCreate(src.FinalUrl is { Length: > 0 } ? src.FinalUrl : src.Url, UriKind.Absolute, out var u) ? u : null);
        foreach (var r in refs)
        {
            // The same actor with the same pack keeps its old job and only resets its per-open
            // fields.
            if (_presActorJobs.TryGetValue(r.Actor, out var old) && PresActor.SamePack(old.Ref, r))
            {
                old.ResetForOpen();
                continue;
            }
            var job = new PresActorJob { Key = key, Ref = r, Url = srcUri == null ? null : PresActor.ResolveUrl(srcUri, r.Url) };
            _presActorJobs[r.Actor] = job;
            // When every item is already stored, the items are registered with their on-disk sizes
            // and the job is marked ready at 0 ms with result "have", so no fetch starts.
            if (PresActor.HaveAll(r))
            {
                PresPack.AddPrivateItems(key, r.Items.Select(i => new PresPack.PrivateItem(
                    i.Kind, i.Id, i.Hash, DirSize(PresPack.SharedItemDir(new(i.Kind, i.Id, i.Hash, 0))))));
                job.Result = new("have", null, 0, 0, 0, r.Items.Count);
                job.ReadyMs = 0;
                ActorLog($"{r.Actor}：演者の私物は前から置き場にある（{r.Items.Count} 個）。落とさない");
                continue;
            }
            job.Fetch = FetchActorAsync(job);
        }
    }

    /// <summary>
    /// Sums file lengths under the directory recursively, and gives 0 when the directory does not
    /// exist.
    /// </summary>
    private static long DirSize(string dir) =>
        Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;

    private async Task FetchActorAsync(PresActorJob job)
    {
        var r = job.Ref;
        // Every failure path hands a code and message to St and returns. Success reaches St only
        // after verification at the end.
        if (job.Url == null)
        {
            RecordFetchOutcome(job, new("actor_url", "演者の包みの URL「" + r.Url + "」が https でない・読めない", 0, 0, 0, 0));
            return;
        }
        ActorLog($"{r.Actor}：演者の包みを裏で落とし始める {job.Url}（{r.Size} バイト）");
        var part = Path.Combine(PresPack.PartialDir, "actor_" + PresPack.KeyOf(job.Url) + ".part");
        PresFetch.Result dl;
        try
        {
            dl = await PresFetch.DownloadAsync(job.Url, part, null, null, null, CancellationToken.None, 20L * 1024 * 1024, false);
        }
        catch (PresFetch.FetchRefused fr)
        {
            RecordFetchOutcome(job, new(fr.Code, fr.Message, 0, 0, 0, 0));
            return;
        }
        catch (Exception ex)
        {
            // Exceptions other than a refusal are split into "cert" or "network" according to
            // PresFetch.IsCertError.
            RecordFetchOutcome(job, new(PresFetch.IsCertError(ex) ? "cert" : "network", PresFetch.Inner(ex), 0, 0, 0, 0));
            return;
        }
        if (dl.Outcome != PresFetch.Outcome.Done)
        {
            // An outcome with no explicit code uses the lowercased outcome name.
            RecordFetchOutcome(job, new(dl.Code ?? dl.Outcome.ToString().ToLowerInvariant(), dl.Message, dl.Bytes, dl.Ms, 0, 0));
            return;
        }
        if (PresActorTestHold)
        {
            var hold = Stopwatch.StartNew();
            while (!job.UsingFallback && hold.ElapsedMilliseconds < 15000)
            {
                await Task.Delay(20);
            }
        }
        var notes = new List<string>();
        var t0 = Stopwatch.StartNew();
        var v = await PresActor.VerifyAndInstallAsync(part, r, job.Key, notes);
        // The partial file and its ".json" companion are removed whatever the verification result,
        // and a failed delete is ignored.
        try
        {
            File.Delete(part);
            File.Delete(part + ".json");
        }
        catch { }
        foreach (var n in notes)
        {
            ActorLog(r.Actor + "：注 " + n);
        }
        // VerifyAndInstallAsync returning null means success; otherwise its code and message
        // become the job's result.
        if (v != null)
        {
            RecordFetchOutcome(job, new(v.Code, v.Message, dl.Bytes, dl.Ms, t0.ElapsedMilliseconds, 0));
        }
        else
        {
            RecordFetchOutcome(job, new("ok", null, dl.Bytes, dl.Ms, t0.ElapsedMilliseconds, 0));
        }
    }

    private (string Face, string Makeup, string Notice)? PresActorFallback(string actorId, string face, string makeup, bool first)
    {
        if (!PresPack.IsReceived(_requestedSceneId))
        {
            return null;
        }
        // An absent face, "latest" or a face already in FaceDataStore counts as automatic, and
        // only then can the real presenter show directly.
        var auto = face == null || face == "latest"
                   || FaceDataStore.List().Any(f => f.FaceId == face);
        if (actorId != null && _presActorJobs.TryGetValue(actorId, out var job))
        {
            // Only the first call records the real face and makeup for the later swap, and it
            // makes this job the one the swap logic follows.
            if (first)
            {
                job.RealFace = face;
                job.RealMakeup = makeup;
                _presActorFirst = job;
            }
            if (auto && (job.Result?.Ok == true || PresActor.HaveAll(job.Ref)))
            {
                return null;
            }
            if (first)
            {
                job.UsingFallback = true;
                job.FallbackAtMs = job.Since.ElapsedMilliseconds;
            }
            // The starter matching the pack's fallback face supplies the makeup and notice id;
            // with no match the first starter is used.
            var st = PresActor.Starters.FirstOrDefault(s => s.Face == job.Ref.FallbackFace) ?? PresActor.Starters[0];
            return (job.Ref.FallbackFace, job.Ref.FallbackMakeup ?? st.Makeup,
                job.Result != null && !job.Result.Ok
                    ? Localization.Str.PresActor_FallbackFailed(st.Id, job.Result.Message ?? job.Result.Code)
                    : Localization.Str.PresActor_Fallback(st.Id));
        }
        if (auto)
        {
            return null;
        }
        var a0 = PresActor.Starters[0];
        return (a0.Face, a0.Makeup, Localization.Str.PresActor_FallbackNoPack(a0.Id));
    }

    private async Task PresActorSwapWhileHiddenAsync()
    {
        var job = _presActorFirst;
        if (job is not { UsingFallback: true, Committed: false, Result.Ok: true })
        {
            return;
        }
        ActorLog($"{job.Ref.Actor}：開く途中に揃ったので、隠したまま本物に替える（既定で組み始め {job.FallbackAtMs} ms・揃った {job.ReadyMs} ms・いま {job.Since.ElapsedMilliseconds} ms）");
        if (!await PrepareActorSwapAsync(job))
        {
            return;
        }
        CommitActorSwap(job, "開く途中（隠している間）");
    }

    /// <summary>
    /// The ??= caches the task, so the tick, hidden-swap and other callers all share one
    /// preparation per job.
    /// </summary>
    private Task<bool> PrepareActorSwapAsync(PresActorJob job) => job.PrepareTask ??= PrepActorAsync(job);

    private void CommitActorSwap(PresActorJob job, string moment)
    {
        var prep = job.Prep;
        if (prep == null || job.Committed)
        {
            return;
        }
        var inv = CultureInfo.InvariantCulture;
        var sw = Stopwatch.StartNew();
        // Collection counts and thread allocation are sampled between phases only to build the
        // breakdown log line below.
        int gen0 = GC.CollectionCount(0);
        int gen1 = GC.CollectionCount(1);
        long allocStart = GC.GetAllocatedBytesForCurrentThread();
        var (ok, detail, headChanged) = _scene.CommitBodySwap(prep);
        job.Committed = true;
        if (!ok)
        {
            ActorLog($"NG 差し替えられない（{moment}）：{detail}。既定のまま続ける");
            return;
        }
        _faceId = job.RealFace;
        _makeups = MakeupSettingStore.List().OrderByDescending(m => m.ModifiedAt).ToList();
        var mk = job.RealMakeup;
        // FindIndex gives -1 when nothing matches, so +1 maps "not found" to 0, the same as no
        // makeup; a match at position 2 gives 3.
        _makeupIndex = mk != null ? _makeups.FindIndex(m => m.SettingId == mk || m.Name == mk) + 1 : 0;
        // A changed head shape with no prepared wig push means the wig is attached afterwards,
        // without awaiting it.
        if (headChanged && !prep.WigPush.HasValue)
        {
            var wig = SelectedWig;
            if (wig != null)
            {
                ActorLog("カツラの押し出しを用意していなかったので後から押す");
                _ = _scene.AttachWigAsync(wig);
            }
        }
        long bodyMs = sw.ElapsedMilliseconds;
        long allocBody = GC.GetAllocatedBytesForCurrentThread();
        // Shells and cards are removed and rebuilt from the last lists so that they fit the new
        // body.
        _scene.RemoveShells();
        _scene.RemoveCards();
        foreach (var (item, shell) in _lastShells)
        {
            AddShellPart(item, shell);
        }
        long shellsMs = sw.ElapsedMilliseconds;
        long allocShells = GC.GetAllocatedBytesForCurrentThread();
        foreach (var (item, cards) in _lastCards)
        {
            AddCardsPart(item, cards);
        }
        long cardsMs = sw.ElapsedMilliseconds;
        long allocCards = GC.GetAllocatedBytesForCurrentThread();
        ApplyHairHide();
        _player?.UseVisemes(VisemeMapForFace(_faceId));
        _scene.UpdateGarment(_clock);
        job.CommitFrameMs = sw.ElapsedMilliseconds;
        const double mb = 1024d * 1024d;
        ActorLog(string.Create(inv, $"差し替えの 1 回の内訳：体 {bodyMs} ms（{_scene.LastCommitBreakdown}）・殻 {_lastShells.Count} 個 {shellsMs - bodyMs} ms・カード {_lastCards.Count} 個 {cardsMs - shellsMs} ms・残り {job.CommitFrameMs - cardsMs} ms・その間の GC 世代 0 {GC.CollectionCount(0) - gen0} 回・世代 1 {GC.CollectionCount(1) - gen1} 回・確保 体 {(allocBody - allocStart) / mb:0.0}・殻 {(allocShells - allocBody) / mb:0.0}・カード {(allocCards - allocShells) / mb:0.0}・残り {(GC.GetAllocatedBytesForCurrentThread() - allocCards) / mb:0.0}MB"));
        job.CommittedMs = job.Since.ElapsedMilliseconds;
        job.CommitClock = _clock;
        job.Moment = moment;
        job.DipAtCommit = _dip?.Alpha ?? 0f;
        job.MemAfterCommit = ProcessMemory.Read();
        PresActorSwaps++;
        // The hidden moment is recognised by comparing against the exact string
        // PresActorSwapWhileHiddenAsync passes.
        bool hidden = moment == "開く途中（隠している間）";
        // A visible swap sets the counter to 0, which makes PresActorTick keep recording frames
        // after the commit; a hidden swap sets it to -1, which stops that recording.
        _presActorFramesAfter = hidden ? -1 : 0;
        ActorLog(string.Create(inv, $"{job.Ref.Actor}：差し替えた（{moment}・場面 {_clock:0.000} 秒・この回 {job.CommitFrameMs} ms・揃ってから {(job.ReadyMs >= 0 ? job.CommittedMs - job.ReadyMs : -1)} ms・用意 {(job.PreparedMs >= 0 ? job.PreparedMs - job.PrepareStartMs : -1)} ms・頭の形 {(headChanged ? "変わった" : "同じ")}・{detail}）・メモリ 用意の前 {job.MemBeforePrepare.Item1:0}・用意の後 {job.MemAfterPrepare.Item1:0}・替えた後 {job.MemAfterCommit.Item1:0}MB（一番多い {job.MemAfterCommit.Item2:0}MB）"));
        if (!hidden)
        {
            SetStatus(Localization.Str.PresActor_Swapped, true);
        }
        else
        {
            PresActorLastSwap = (moment, job.CommitFrameMs, _clock, 0, 0d, 0, 0d, 0, 0, 0);
        }
    }

    private void PresActorTick(double dt)
    {
        if (_player == null)
        {
            return;
        }
        var cut = _player.CameraCutAt(_clock);
        int cue = SlideCueAt(_clock);
        // Both change flags stay false on the first tick after a reset, because there is no
        // previous value yet. Cuts are compared by reference.
        bool cutChanged = _presActorTracked && !ReferenceEquals(cut, _presActorLastCut);
        bool cueChanged = _presActorTracked && cue != _presActorLastCue;
        _presActorLastCut = cut;
        _presActorLastCue = cue;
        _presActorTracked = true;
        TickDip(dt);
        var job = _presActorFirst;
        if (job == null || !job.UsingFallback)
        {
            return;
        }
        // Frames are recorded while waiting for the swap and, after a visible swap, while the
        // counter is not negative.
        if (!job.Committed || _presActorFramesAfter >= 0)
        {
            RecordActorFrame(dt);
        }
        if (job.Committed || job.Result == null)
        {
            return;
        }
        if (!job.Result.Ok)
        {
            if (!job.FailNoted)
            {
                job.FailNoted = true;
                SetStatus(Localization.Str.PresActor_FailedStatus(job.Result.Message ?? job.Result.Code), false);
            }
            return;
        }
        // Preparation starts only after a successful result and never during export; the commit
        // waits for a later tick.
        if (job.Prep == null)
        {
            if (job.PrepareTask == null && !_exporting)
            {
                _ = PrepareActorSwapAsync(job);
            }
            return;
        }
        // No visible swap happens during export or while the build is hidden; those cases go
        // through the other entry points.
        if (_exporting || _scene.BuildHidden)
        {
            return;
        }
        if (cutChanged && _actorMoments.Contains("camera"))
        {
            CommitActorSwap(job, "カメラの切り替え");
            return;
        }
        // A slide change does not swap at once. It starts a dip to black, and TickDip commits the
        // swap when the dip is fully dark.
        if (cueChanged && _dipPhase == DipPhase.None && _actorMoments.Contains("slide"))
        {
            _dipPhase = DipPhase.Down;
            _dipT = 0;
            ActorLog(string.Create(CultureInfo.InvariantCulture, $"めくり（{cue} 枚目へ、場面 {_clock:0.000} 秒）で暗転を始める"));
            TickDip(0);
        }
    }

    /// <summary>
    /// Returns the highest index among cues whose start is at or before t, with a 1e-9 tolerance;
    /// cues without a start are skipped. For starts 0, 5 and 10 with indexes 1, 2 and 3, t = 7
    /// gives 2.
    /// </summary>
    private int SlideCueAt(double t)
    {
        var plate = _slidePlate;
        if (plate == null || plate.Count <= 0)
        {
            return 0;
        }
        int index = 0;
        foreach (var cue in plate.Cues)
        {
            if (cue.Start is double start && start <= t + 1e-9)
            {
                index = Math.Max(index, cue.Index);
            }
        }
        return index;
    }

    private void TickDip(double dt)
    {
        if (_dipPhase == DipPhase.None)
        {
            return;
        }
        // Each step is capped at 1/30 s, so a 0.1 s hitch advances the dip by only about 0.033 s
        // and the fade cannot jump.
        _dipT += Math.Min(dt, 1.0 / 30);
        float alpha;
        if (_dipPhase == DipPhase.Down)
        {
            alpha = (float)Math.Min(1, _dipT / DipHalfSeconds);
            // At full black the plate is held opaque, the swap is committed if prepared, and the
            // dip then fades back up.
            if (alpha >= 1f)
            {
                (_dip ??= new DipPlate(Log)).Set(MainCameraNodeHandle, 1f);
                var job = _presActorFirst;
                if (job != null && !job.Committed && job.Prep != null && !_exporting)
                {
                    CommitActorSwap(job, "めくりの暗転");
                }
                _dipPhase = DipPhase.Up;
                _dipT = 0;
            }
        }
        else
        {
            alpha = (float)Math.Max(0, 1 - _dipT / DipHalfSeconds);
            if (alpha <= 0f)
            {
                FinishDip(hideOnly: true);
                return;
            }
        }
        (_dip ??= new DipPlate(Log)).Set(MainCameraNodeHandle, alpha);
    }

    private void FinishDip(bool hideOnly)
    {
        _dipPhase = DipPhase.None;
        _dipT = 0;
        _dip?.Hide();
    }

    /// <summary>
    /// Called when a video slide covers the 3D view, and it swaps only if "video" is an allowed
    /// moment.
    /// </summary>
    private void PresActorVideoMoment()
    {
        var job = _presActorFirst;
        if (job != null && job.UsingFallback && !job.Committed && job.Prep != null && !_exporting && _actorMoments.Contains("video"))
        {
            CommitActorSwap(job, "動画のスライド（3D が隠れている間）");
        }
    }

    private void PresActorBeforeExport()
    {
        var job = _presActorFirst;
        if (job != null && job.UsingFallback && !job.Committed && job.Prep != null)
        {
            CommitActorSwap(job, "書き出しの前");
        }
        else if (job != null && job.UsingFallback && !job.Committed)
        {
            ActorLog("書き出しの間は替えない（" + (job.Result == null ? "落としている" : job.Prep == null ? "用意している" : "?") + "）。既定の演者で書く");
        }
        FinishDip(hideOnly: true);
    }
}
