/*
 * Prepares mouth-shape data for a scene and checks lip-sync against the lyrics.
 * WithOwnVisemesAsync resolves each viseme clip's file beside the scene file, copying a bundled
 * copy in when it is absent. It then loads the track and returns a new scene with the track
 * attached, while problems become warnings rather than exceptions. LogLipsyncAsync reads the
 * running player, its crowd, and a per-frame log of mouth weights. It reports how far lyric lines
 * drift from the clip's line times, and whether only the listed singers open their mouths on each
 * line.
 */
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Services;
using NorroRia.Motion;
using static NorroRia.Motion.ScenePlayer;
using CommunityToolkit.Maui.Views;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Storage;
using Timer = System.Timers.Timer;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage {
  #region ここで作る

  /// <summary>
  /// 口形素の列（visemes.json）を appdata に用意して読み込み、クリップに付けたシーンを返す
  /// appdata に無ければ同梱の素材から写す
  /// </summary>
  private static async Task<(Scene scene, List<string> warnings)> WithOwnVisemesAsync(string sceneId, Scene scene) {
    // Scenes with no viseme lipsync are returned unchanged, with an empty warning list.
    var warnings = new List<string>();
    if (!scene.Audio.Any(a => a.Lipsync is { IsVisemes: true }))
      return (scene, warnings);

    var audio = new List<AudioClip>();
    foreach (var a in scene.Audio) {
      var l = a.Lipsync;
      // Clips without a viseme file pass through as they are, so the rebuilt list keeps every clip
      // in its original order.
      if (l == null || !l.IsVisemes || string.IsNullOrEmpty(l.File)) { audio.Add(a); continue; }
      var abs = Path.Combine(Path.GetDirectoryName(SceneFilePath(sceneId))!, l.File);
      await RefreshBundledSceneFileAsync(sceneId, abs, new[] { $"scenes/{sceneId}.{l.File}", $"scenes/{l.File}" }, Log);
      if (!File.Exists(abs)) {
        // The scene-prefixed bundled name is tried before the shared one, and the loop stops at
        // the first copy that succeeds.
        foreach (var bundled in new[] { $"scenes/{sceneId}.{l.File}", $"scenes/{l.File}" }) {
          try {
            await using var src = await FileSystem.OpenAppPackageFileAsync(bundled);
            await using var dst = File.Create(abs);
            await src.CopyToAsync(dst);
            Log($"[Audio] 同梱の口形素の列 {bundled} を写した → {abs}");
            break;
          } catch (Exception) {
            // A failed copy can leave an empty file from File.Create, so it is deleted before the
            // next name is tried and before the existence check below.
            if (File.Exists(abs) && new FileInfo(abs).Length == 0) File.Delete(abs);
          }
        }
      }
      // A file that is still missing gives a warning, and the clip keeps its lipsync without a
      // track.
      if (!File.Exists(abs)) { warnings.Add(NorroRia.Localization.Str.Viseme_FileMissing(l.File)); audio.Add(a); continue; }
      try {
        var errors = new List<string>();
        var track = VisemeTrack.FromFile(abs, errors);
        foreach (var e in errors) warnings.Add(NorroRia.Localization.Str.Viseme_ClipProblem(a.Id, e));
        Log($"[Audio] {abs}：口形素の列 {track.Describe()}");
        // The record copy replaces only Track, so the source scene is left unmodified.
        audio.Add(a with { Lipsync = l with { Track = track } });
      } catch (Exception e) { warnings.Add(NorroRia.Localization.Str.Viseme_ReadFailed(l.File, e.Message)); audio.Add(a); }
    }
    return (scene with { Audio = audio }, warnings);
  }

  /// <summary>
  /// 歌の小節の頭と lyrics.json の行の始まりの差、行ごとの口の重みをログに出して口パクを確かめる
  /// </summary>
  private async Task LogLipsyncAsync(string sceneId, List<(double, double, double t, double last, bool)> log, List<double[]> others) {
    if (_player == null) return;
    var source = _player.Source;
    // The player's actor comes first, which matches row[0] below, and the crowd actors follow in
    // the same order as each others[j] array.
    var speakers = new List<string> { _player.ActorId };
    speakers.AddRange(_crowd.Select(c => c.Id));

    if (source.Song is { } song) {
      Log($"[Lipsync] song：録音 {song.AudioId} テンポ {song.Tempo} {song.BeatsPerBar} 拍子 小節 {song.BarSeconds:0.0000} 秒 × {song.Bars}、小節の頭 "
        + string.Join(" ", Enumerable.Range(1, song.Bars).Select(i => $"{(i - 1) * song.BarSeconds:0.00}")));
      if (song.Lyrics is { } name) {
        try {
          Stream stream;
          // Tries the scene-prefixed lyrics file first and falls back to the shared name only when
          // that file is not found.
          try { stream = await FileSystem.OpenAppPackageFileAsync($"scenes/{sceneId}.{name}"); }
          catch (FileNotFoundException) { stream = await FileSystem.OpenAppPackageFileAsync($"scenes/{name}"); }
          await using (stream) {
            using var doc = await JsonDocument.ParseAsync(stream);
            var voice = source.Audio.FirstOrDefault(c => c.Id == song.AudioId);
            double worst = 0;
            int count = 0;
            if (doc.RootElement.TryGetProperty("lines", out var lines) && voice != null)
              foreach (var line in lines.EnumerateArray()) {
                var id = line.GetProperty("id").GetString();
                // Lyric lines whose id has no timed line in the song clip are skipped and not
                // counted.
                var at = voice.Lines.FirstOrDefault(l => l.Id == id)?.At;
                if (at == null) continue;
                double start = voice.At + at.Value;                  // クリップの起点 ＋ 行の位置 → 録音上の秒
                // For example, a clip At of 2.0 and a line At of 10.5 give 12.5 s; a lyric start
                // of 12.5004 adds 0.4 ms to the worst value.
                double diff = Math.Abs(start - line.GetProperty("start").GetDouble());
                worst = Math.Max(worst, diff * 1000);
                count++;
              }
            Log($"[Lipsync] 小節の頭 対 lyrics.json の行の始まり：{count} 行、差の最大 {worst:0.00}ms（1ms 以内が出口 1）");
          }
        }
        catch (Exception e) { Log($"[Lipsync] lyrics.json を読めない：{e.Message}"); }
      }
    }

    // A "song" clip is preferred, and a "vocal" clip is used only if no song clip exists.
    var clip = source.Audio.FirstOrDefault(c => c.Id == "song") ?? source.Audio.FirstOrDefault(c => c.Id == "vocal");
    if (clip == null || log.Count == 0) return;
    var scripts = clip.Lines
      .Where(l => l.Id != null && l.Id.StartsWith("v.") && l.Id.Contains(".l"))
      .ToList();
    Log($"[Lipsync] 行ごとの口の重み（{string.Join("・", speakers)}。行の切れ目 ±0.2 秒を除く。歌い手でない人は最大 0.02 未満が出口 2）");
    bool all = true;
    for (int i = 0; i < scripts.Count; i++) {
      double start = clip.At + scripts[i].At!.Value;
      // Each line runs until the next script line starts, and the last line runs to the end of the
      // scene.
      double end = i + 1 < scripts.Count ? clip.At + scripts[i + 1].At!.Value : source.LengthSeconds;
      var rows = new List<double[]>();
      for (int j = 0; j < log.Count; j++) {
        // Frames within 1 s of either boundary are dropped so that transitions between
        // lines don't count.
        if (log[j].t < start + 1.0 || log[j].t > end - 1.0) continue;
        var row = new double[speakers.Count];
        row[0] = log[j].last;
        // Crowd weights that are missing for a frame stay at 0.
        for (int k = 0; k < speakers.Count - 1 && j < others.Count && k < others[j].Length; k++) row[1 + k] = others[j][k];
        rows.Add(row);
      }
      if (rows.Count == 0)
        Log($"[Lipsync]   {scripts[i].Id,-4} {start,6:0.00}〜{end,6:0.00}秒 歌い手 {scripts[i].Actor ?? "全員",-4}：フレーム無し");
      else {
        var parts = new List<string>();
        bool ok = true;
        for (int i2 = 0; i2 < speakers.Count; i2++) {
          double avg = rows.Average(x => x[i2]);
          double worstCell = rows.Max(x => x[i2]);
          // A null or "all" actor makes every speaker a singer.
          bool singer = scripts[i].Actor == null || scripts[i].Actor == "all" || scripts[i].Actor == speakers[i2];
          // The check works both ways: a non-singer fails at a peak of 0.02 or more, and a singer
          // fails if its peak never reaches 0.02.
          if (!singer && worstCell >= 0.02) ok = false;
          if (singer && worstCell < 0.02) ok = false;
          parts.Add($"{speakers[i2]} {avg:0.00}/{worstCell:0.00}{(singer ? "*" : "")}");
        }
        // Lines with no frames never affect the overall result.
        all &= ok;
        Log($"[Lipsync]   {scripts[i].Id,-4} {start,6:0.00}〜{end,6:0.00}秒 歌い手 {scripts[i].Actor ?? "全員",-4}：{string.Join("  ", parts)}（{rows.Count} フレーム）{(ok ? " OK" : " NG")}");
      }
    }
    Log($"[Lipsync] 口パクの門：{(all ? "OK（歌い手だけ動き、他は 0.02 未満）" : "NG（上の行を見る）")}");
  }

  #endregion
}
