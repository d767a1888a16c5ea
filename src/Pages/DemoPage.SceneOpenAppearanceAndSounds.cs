/*
 * Supports the scene-opening path of the demo page. Chain motions are rebuilt into the motion
 * list, and a pose-difference table is cached under a key built from motion names and environment
 * settings. A script's appearance is resolved into body, face, wig, makeup, garment and item
 * selections, with a warning collected for each thing not found. Scene IDs cycle through bundled
 * scenes and then through saved folders that hold a scene.json. Audio clips become players in
 * PrepareSounds and are trimmed by SyncSounds after edits; AdvanceClock starts each clip on time
 * and ties the scene clock to one leading sound.
 */
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Utilities;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage : NorroRia.Rbfx.RbfxHostPage
{
    // 振付の連なり（Chain）を作り、動きの一覧へ足す。作れたときの報告を返す。
    private async Task<IReadOnlyList<string>> EnsureChainsAsync(ScenePlayer.Scene scene)
    {
        var choreo = scene.Choreography;
        // Without a chain rule the method returns early and leaves _motions untouched.
        if (choreo is null || choreo.Rules.All(r => !r.Chain.HasValue))
            return Array.Empty<string>();

        var sw = Stopwatch.StartNew();
        // Existing chain motions are filtered out first, so chains are built only from ordinary
        // motions and old chains are never fed back in; _motions must already be loaded.
        var (chains, notes) = await ChoreoChains.PrepareAsync(
            choreo,
            _motions!.Where(m => !ChoreoChains.IsChain(m.Name)).ToList(),
            Path.Combine(FileSystem.CacheDirectory, "chains"));
        // Old chain entries are replaced rather than appended, so repeated calls never duplicate
        // chains.
        _motions = _motions!.Where(m => !ChoreoChains.IsChain(m.Name)).Concat(chains).ToList();
        foreach (var note in notes)
            Log("[Chain] " + note);
        Log($"[Chain] 動きの一覧へ {chains.Count} 本（{sw.Elapsed.TotalMilliseconds:0} ms）");
        return notes;
    }

    // 場面で使う動きの組と設定が同じなら、前に作った姿勢の差の表を使い回す。
    private async Task<MotionPoseTable?> PoseTableForAsync(ScenePlayer.Scene scene)
    {
        // Setting EVSALIA_AUTO_BLEND to "off" or "0" disables the table, and callers get null.
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTO_BLEND") is "off" or "0")
            return null;

        // Builds the key from every distinct motion named by any actor's track entries plus the
        // choreography motions, sorted ordinally, so the same set gives the same string; tracks
        // using "walk" and "idle" give "idle,walk".
        var key = string.Join(",", scene.Actors
            .SelectMany(a => a.Tracks)
            .SelectMany(t => t.Value)
            .Select(e => e.Motion)
            .OfType<string>()
            .Concat(ScenePlayer.ChoreoMotionNames(scene, _motions))
            .Distinct()
            .OrderBy(n => n, StringComparer.Ordinal));

        var entry = Environment.GetEnvironmentVariable("EVSALIA_AUTO_ENTRY") switch
        {
            "none" => MotionPoseTable.EntryCap.None,
            "beat1" => MotionPoseTable.EntryCap.Beat1,
            _ => MotionPoseTable.EntryCap.Turn,
        };
        var touch = Environment.GetEnvironmentVariable("EVSALIA_TOUCH_CHECK") is not ("off" or "0");
        // The minimum is 0.5 when the variable is exactly "0.5" or the entry cap is None, and 1.0
        // otherwise.
        var entryMin = Environment.GetEnvironmentVariable("EVSALIA_AUTO_ENTRY_MIN") == "0.5" || entry == MotionPoseTable.EntryCap.None ? 0.5 : 1.0;
        // Appending the settings means a change to any of them misses the cache, e.g.
        // "idle,walk|Turn|True|1".
        key += $"|{entry}|{touch}|{entryMin}";

        // Only one table is held, and a different key rebuilds and replaces it.
        if (_poseTable is { } cached && cached.Item1 == key)
            return cached.Item2;

        using (OpSpans.Measure("姿勢の差の表を作る（MotionPoseTable）"))
        {
            var tableSw = Stopwatch.StartNew();
            var table = await MotionPoseTable.ForSceneAsync(scene, _motions);
            Log($"[Demo] 姿勢の差の表：動き {table.MotionCount} 本の .ani を読んだ {tableSw.Elapsed.TotalMilliseconds:0} ms（5-59 (3)）");
            // Settings are set before caching, so the cached table always matches the settings in
            // its key.
            table.Entry = entry;
            table.EntryMinBeats = entryMin;
            table.TouchCheckEnabled = touch;
            _poseTable = (key, table);
            return table;
        }
    }

    // 台本の装いを選び、見つからなかった品の言葉を返す。
    private List<string> SelectAppearance(ScenePlayer.Appearance a, string? actorId = null)
    {
        var warnings = new List<string>();

        var body = a.Body;
        if (body is not null)
        {
            var bodyIndex = BodyMeshLoader.Patterns.ToList().FindIndex(p => p.BodyId == body);
            // When the body is not found, _bodyIndex keeps its previous value, as do the wig and
            // makeup indices below.
            if (bodyIndex >= 0)
                _bodyIndex = bodyIndex;
            else
                warnings.Add(Str.Main_BodyMissing(body));
        }

        // Both null and "latest" mean no specific face.
        _faceId = a.Face is null or "latest" ? null : a.Face;
        var makeupName = a.Makeup;
        // A fallback tuple supplies the face, the makeup and a warning, and the makeup list is
        // reloaded newest first before the lookup below.
        if (PresActorFallback(actorId, a.Face, a.Makeup, true) is { } fallback)
        {
            _faceId = fallback.Item1;
            makeupName = fallback.Item2;
            warnings.Add(fallback.Item3);
            _makeups = MakeupSettingStore.List().OrderByDescending(m => m.ModifiedAt).ToList();
        }
        else if (PresPack.IsReceived(_requestedSceneId))
        {
            _makeups = MakeupSettingStore.List().OrderByDescending(m => m.ModifiedAt).ToList();
        }

        // The face is checked against stored face data, including a face that came from the
        // fallback.
        if (_faceId is not null && FaceDataStore.List().All(f => f.FaceId != _faceId))
            warnings.Add(Str.Actor_FaceMissing(_faceId));

        var wig = a.Wig;
        if (wig is not null)
        {
            // Wig and makeup indices count from 1, with 0 meaning none; a wig file at position 2
            // gives _wigIndex 3. _wigFiles must be loaded.
            var wigIndex = Array.FindIndex(_wigFiles!, f => Path.GetFileNameWithoutExtension(f) == wig);
            if (wigIndex >= 0)
                _wigIndex = wigIndex + 1;
            else
                warnings.Add(Str.Actor_WigMissing(wig));
        }
        else
        {
            _wigIndex = 0;
        }

        if (makeupName is not null)
        {
            var makeup = makeupName;
            // A makeup matches by either its setting ID or its name.
            var makeupIndex = _makeups!.FindIndex(m => m.SettingId == makeup || m.Name == makeup);
            if (makeupIndex >= 0)
                _makeupIndex = makeupIndex + 1;
            else
                warnings.Add(Str.Actor_MakeupMissing(makeup));
        }
        else
        {
            _makeupIndex = 0;
        }

        _garments = a.Garments;
        _garmentSteps = a.GarmentSteps;
        _primaryColors = a.GarmentColors;
        _primaryFabrics = a.GarmentFabrics;
        _scene!.HairColor = a.HairColor;
        _scene.WigPitchDeg = a.WigPitchDeg;
        (_scene.WigUpCm, _scene.WigFwdCm, _scene.WigScale) = a.WigOffset ?? (0f, 0f, 1f);

        _items = a.Items;
        _itemsOff = false;
        if (Environment.GetEnvironmentVariable("EVSALIA_ITEMS_OFF") == "1")
        {
            // EVSALIA_ITEMS_OFF=1 clears the items and marks them off.
            _items = Array.Empty<JsonNode>();
            _itemsOff = true;
        }
        // Override items replace the list even when items are switched off, and _itemsOff stays
        // true.
        if (_overrideItems is not null)
            _items = _overrideItems;
        foreach (var item in _items)
        {
            // Each item ID is checked against the catalog; with no catalog every item is reported
            // missing.
            if (_catalog?.DefinitionOf(AppearanceItem.IdOf(item)) is null)
                warnings.Add(Str.Main_ItemMissing(AppearanceItem.IdOf(item)));
        }

        // Overrides are applied after the script's values so that they win.
        if (_overrideGarments is not null)
            _garments = _overrideGarments;
        if (_overrideSteps is not null)
            _garmentSteps = _overrideSteps;
        if (_overrideBody is not null)
        {
            var overrideIndex = BodyMeshLoader.Patterns.ToList().FindIndex(p => p.BodyId == _overrideBody);
            if (overrideIndex >= 0)
                _bodyIndex = overrideIndex;
            else
                warnings.Add(Str.Main_BodyMissing(_overrideBody));
        }

        // A kept look is applied last and replaces wig, makeup, items, body and the off flag,
        // though warnings already gathered are still returned.
        if (_keepLook is { } keep)
        {
            _wigIndex = keep.Wig;
            _makeupIndex = keep.Makeup;
            _items = keep.Items;
            _bodyIndex = keep.Body;
            _itemsOff = keep.ItemsOff;
        }

        UpdateButtons();
        return warnings;
    }

    private async void OnOpenSceneClicked(object sender, EventArgs e)
    {
        // The task is stored in _uiTask before awaiting, so the running open can be reached
        // through that field.
        var open = OpenSceneAsync(_uiSceneId);
        _uiTask = open;
        await open;
    }

    // 同梱の作品と、受け取って保存した作品を順に巡る。
    private void OnCycleSceneClicked(object sender, EventArgs e)
    {
        // Bundled IDs come first, then saved folder names in ordinal order that are not bundled
        // and contain scene.json.
        var ids = BundledSceneIds.ToList();
        var root = Path.Combine(AppStoragePaths.DataRoot, "scenes");
        if (Directory.Exists(root))
        {
            foreach (var name in Directory.EnumerateDirectories(root).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal))
            {
                if (name is not null && !ids.Contains(name) && File.Exists(Path.Combine(root, name, "scene.json")))
                    ids.Add(name);
            }
        }
        // An unknown current ID gives IndexOf -1 and so selects the first entry; the last entry
        // wraps to the first.
        var index = ids.IndexOf(_uiSceneId);
        _uiSceneId = ids[(index + 1) % ids.Count];
        UpdateButtons();
    }

    private void PrepareSounds(string sceneId, ScenePlayer.Scene scene, IReadOnlyDictionary<string, AudioEnvelope> envelopes)
    {
        // Earlier players are always released, so a muted page ends with no sounds.
        DisposeAudio();
        if (AudioMuted)
            return;

        foreach (var clip in scene.Audio)
        {
            // A clip is skipped when it is not a sound, has no file name or has no envelope;
            // playback length comes from the envelope, not the player.
            if (!clip.Sound || clip.File.Length == 0 || !envelopes.TryGetValue(clip.Id, out var envelope))
                continue;
            // Clip files resolve relative to the scene file's folder.
            var path = Path.Combine(Path.GetDirectoryName(SceneFilePath(sceneId))!, clip.File);
            try
            {
                var player = CreateFilePlayer(path, out var source);
                _sounds.Add(new SceneSound { Clip = clip, Player = player, Source = source, Duration = envelope.DurationSeconds });
                Log(string.Create(CultureInfo.InvariantCulture,
                    $"[Audio] 鳴らす部品 {_sounds.Count}「{clip.Id}」：{clip.At:0.000}〜{clip.At + envelope.DurationSeconds:0.000} 秒（部品の長さ {player.Duration:0.000}秒・包絡 {envelope.DurationSeconds:0.000}秒）"));
            }
            catch (Exception ex)
            {
                // A failed clip is logged and skipped, and the remaining clips still load.
                Log($"[Audio] 「{clip.Id}」の部品を作れない: {ex.Message}");
            }
        }
    }

    // 台本の書き換え後、まだ台本にある音だけを残す。
    private void SyncSounds(ScenePlayer.Scene scene)
    {
        // Pausing clears Started, so AdvanceClock restarts kept clips from the current clock.
        PauseAudio();
        for (var i = 0; i < _sounds.Count; i++)
        {
            var clip = scene.Audio.FirstOrDefault(a => a.Id == _sounds[i].Clip.Id && a.Sound);
            if (clip is null)
            {
                _sounds[i].Release(false);
                // Stepping i back keeps the next sound from being skipped after a removal.
                _sounds.RemoveAt(i--);
            }
            else
            {
                // Kept sounds take the new clip object, so edited start times apply.
                _sounds[i].Clip = clip;
            }
        }
    }

    private void DisposeAudio()
    {
        foreach (var sound in _sounds)
            sound.Release(true);
        _sounds.Clear();
        _masterSound = null;
    }

    private void PauseAudio()
    {
        foreach (var sound in _sounds)
        {
            if (sound.Started)
            {
                try
                {
                    sound.Player.Pause();
                }
                catch
                {
                }
            }
            // Pause errors are ignored, and Started is reset for every sound.
            sound.Started = false;
        }
        _masterSound = null;
    }

    // 場面の時計を進める。鳴っている音があれば、その再生位置に時計を合わせる。
    private void AdvanceClock(double dt)
    {
        var next = _clock + dt;
        var wall = _wall.Elapsed.TotalSeconds;
        // The lead, the smoothed start latency, is used only while a leading sound is playing.
        var lead = _masterSound is { Started: true } current && current.Player.IsPlaying ? _soundLead : 0.0;

        for (var i = 0; i < _sounds.Count; i++)
        {
            var sound = _sounds[i];
            // Clip at 2.0, lead 0.04, clock 1.95, dt 0.016: next+lead 2.006 reaches the start, and
            // seek is clamp(1.95+0.04−2.0)=0; clips within 0.05 s of their end are not started.
            if (sound.Started || sound.Duration <= 0 || next + lead < sound.Clip.At - 1e-9 || _clock + lead >= sound.End - 0.05)
                continue;
            try
            {
                // A late start seeks into the clip instead of playing from its beginning.
                var seek = Math.Clamp(_clock + lead - sound.Clip.At, 0.0, sound.Duration);
                sound.Player.Seek(seek);
                sound.Player.Play();
                sound.Started = true;
                sound.PlayWall = wall;
                sound.SeekPos = seek;
                sound.LatencyMeasured = false;
                if (_logSounds)
                    Log(string.Create(CultureInfo.InvariantCulture,
                        $"[Audio] 鳴らし始めた「{sound.Clip.Id}」：場面 {_clock:0.000} 秒・録音の {seek:0.000} 秒から（前倒し {lead * 1000:0}ms）"));
            }
            catch (Exception ex)
            {
                Log($"[Audio] 「{sound.Clip.Id}」を鳴らせない: {ex.Message}");
                sound.Release(false);
                // A sound that fails to start is released and removed, and i steps back.
                _sounds.RemoveAt(i--);
            }
        }

        // 立ち上がりの遅れを測り、前倒しの量を均す。
        foreach (var sound in _sounds)
        {
            if (!sound.Started || sound.LatencyMeasured || !sound.Player.IsPlaying)
                continue;
            var advanced = sound.Player.CurrentPosition - sound.SeekPos;
            if (advanced <= 0.0001)
                continue;
            sound.LatencyMeasured = true;
            // Wall time since Play minus audio progress: Play at 10.000, now 10.100, progress
            // 0.060 gives 0.040. Values inside (0, 0.25) blend 70/30, so 0.05 becomes 0.047.
            var latency = wall - sound.PlayWall - advanced;
            if (latency > 0 && latency < 0.25)
                _soundLead = _soundLead * 0.7 + latency * 0.3;
            if (_logSounds)
                Log(string.Create(CultureInfo.InvariantCulture,
                    $"[Audio] 立ち上がりの遅れ「{sound.Clip.Id}」：{latency * 1000:0}ms（均した値 {_soundLead * 1000:0}ms）"));
        }

        // The leader survives only while playing, or while it started less than 0.25 s ago and is
        // not near its end, which covers a player that does not yet report IsPlaying.
        if (_masterSound is { } master
            && !(master.Started && master.Player.IsPlaying)
            && !(master.Started && _clock < master.End - 0.05 && wall - master.PlayWall < 0.25))
            _masterSound = null;

        if (_masterSound is null)
        {
            // The earliest-started playing sound becomes the leader.
            foreach (var sound in _sounds)
            {
                if (sound.Started && sound.Player.IsPlaying && (_masterSound is null || sound.PlayWall < _masterSound.PlayWall))
                    _masterSound = sound;
            }
        }
        if (_masterSound is null)
        {
            // Failing that, a sound that started recently and is not near its end is used.
            foreach (var sound in _sounds)
            {
                if (sound.Started && _clock < sound.End - 0.05 && wall - sound.PlayWall < 0.25)
                {
                    _masterSound = sound;
                    break;
                }
            }
        }

        // With a leader, dt is ignored: the clock follows the leader's position but never moves
        // back, and holds while the leader is not yet playing.
        if (_masterSound is { } leader)
            next = leader.Player.IsPlaying ? Math.Max(_clock, leader.ScenePos) : _clock;
        _clock = next;

        if (_logSounds)
        {
            foreach (var sound in _sounds)
            {
                if (!sound.Started || !sound.Player.IsPlaying)
                    continue;
                var pos = sound.Player.CurrentPosition;
                // Samples where the player still reports position 0 more than 0.1 s after the clip
                // start are skipped.
                if (pos <= 1e-6 && _clock > sound.Clip.At + 0.1)
                    continue;
                // Records the clock, the drift from the clip's expected time and whether this
                // sound leads.
                _soundLog.Add((_clock, sound.Clip.Id, _clock - (sound.Clip.At + pos), ReferenceEquals(sound, _masterSound)));
            }
        }
    }

    internal PresSign.Info? OpenIssuer { get; private set; }

    /// <summary>この開く作業は片づいたか（やめた・開く途中で頁を離れた・別の作品へ移った）。
    /// <paramref name="sceneId"/>が渡されたときは、開く途中でその作品が外されたときも入る。</summary>
    private bool OpenGaveUp(int seqBefore, string? sceneId = null)
        => _openSeq > seqBefore + 1 || _openGaveUpSeq > seqBefore
           || !RbfxInitialized
           || (sceneId is not null && _requestedSceneId != sceneId);  // 開いている途中で、待っている作品が外された

    // 開く作業の結果の語を返す。
    private string OpenWord(bool ok, int seqBefore, string? sceneId = null) => ok ? "開いた" : OpenGaveUp(seqBefore, sceneId) ? "やめた（開く途中で頁を離れたか別の作品へ移った、残作業 58）" : "開けない";
}
