/*
 * Runs on-device diagnostic jobs driven by environment variables and writes JSON, TSV and log
 * results under fresh shot directories. SongLinesCheckAsync times lyric lines against each song,
 * reads the song, derives sections from the line times, and reports timings and memory per stage.
 * SongReadCheckAsync repeats only the song read to measure time and allocation. FillSpeechAsync
 * fills missing spoken lines by synthesising them one at a time behind SpeechSynthGate, checking
 * the caller's stale callback before and after. The remaining members resolve which stage set
 * applies from _uiSet.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using NorroRia.Audio;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
	/// <summary>$ATOI_SONG_LINES の曲と歌詞で走らせ、行の時刻を作って書く。</summary>
	async Task SongLinesCheckAsync()
	{
		Log("[SongLines] ===== 行の時刻 開始 =====");
		// Declared outside the try so the catch can write error.txt, and only once the output
		// directory exists.
		string dir = null;
		try { Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = true; } catch (Exception) { }
		try
		{
			string env = Environment.GetEnvironmentVariable("ATOI_SONG_LINES") ?? "";
			// A missing, unparsable or non-positive repeat count falls back to one run per song.
			int repeat = int.TryParse(Environment.GetEnvironmentVariable("ATOI_SONG_LINES_REPEAT"), out int q) && q > 0 ? q : 1;
			bool deleteInput = Environment.GetEnvironmentVariable("ATOI_SONG_LINES_DELETE_INPUT") == "1";
			bool noPrompt = Environment.GetEnvironmentVariable("ATOI_SONG_LINES_NOPROMPT") == "1";
			// The channel and ASR kind are only written into each run report here.
			string channel = Environment.GetEnvironmentVariable("ATOI_SONG_LINES_ANDROID_CH") is { Length: > 0 } c ? c : "left";
			string asrKind = Environment.GetEnvironmentVariable("ATOI_SONG_LINES_ANDROID_ASR") is { Length: > 0 } asr ? asr : "whisper";
			dir = FreshShotDirectory("atoi_demo_songlines");
			var opts = new System.Text.Json.JsonSerializerOptions
			{
				WriteIndented = true,
				Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
			};
			// 入力「名前=曲.wav|歌詞.txt」。
			var probes = new Dictionary<string, (string Probe, string Missing)>();
			// Each spec is "name=song.wav|lyrics.txt". For example "a=x.wav|y.txt" gives name "a"
			// with both files under ShotRoot. Without '=' the whole spec serves as both the name
			// and the file part.
			foreach (string spec in env.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
			{
				string[] nv = spec.Split('=', 2);
				string name = nv[0];
				string[] mv = nv[^1].Split('|', 2);
				string wav = Path.IsPathRooted(mv[0]) ? mv[0] : Path.Combine(ShotRoot, mv[0]);
				string lyr = mv.Length > 1 ? (Path.IsPathRooted(mv[1]) ? mv[1] : Path.Combine(ShotRoot, mv[1])) : "";
				// A spec with no "|lyrics" part has no lyric path and is skipped here with the
				// other missing-file cases.
				if (!File.Exists(wav) || !File.Exists(lyr)) { Log($"[SongLines] NG {name}：曲か歌詞が無い"); continue; }
				var lang = SpeechLines.LanguageOf(lyr);
				Log($"[SongLines] {name}：歌詞の言語 {lang.Code}");
				// The speech check runs once per song, before any repeat. If something is missing,
				// only an unavailable file is written and the input is not deleted.
				var (probe, missing) = await ProbeSpeechAsync(lang);
				if (missing != null)
				{
					File.WriteAllText(Path.Combine(dir, $"{name}.unavailable.json"),
						System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
						{
							["reason"] = missing,
							["probe"] = probe,
						}, opts));
					Log($"[SongLines] {name}：止めた {missing}");
					continue;
				}
				for (int k = 0; k < repeat; k++)
				{
					// Repeats get numbered tags. With a repeat count of 3, name "a" yields "a.r1"
					// to "a.r3"; a single run keeps the plain name.
					string tag = repeat > 1 ? $"{name}.r{k + 1}" : name;
					using var mem = new MemoryWatch(false);
					// Every run uses the same scratch folder, which is removed right after
					// RunApple so the next repeat starts empty.
					var work = Path.Combine(dir, ".cut");
					var o = await Task.Run(() => SpeechLines.RunApple(wav, lyr, work, mem.Stage));
					if (Directory.Exists(work)) Directory.Delete(work, true);
					NorroRia.Audio.LyricSections.Result secs = null;
					NorroRia.Audio.SongReader.Result rd = null;
					string secErr = null;
					// Song reading and section finding only run when line timing finished. A
					// stopped run still gets its timing and memory report.
					if (o.Stopped == null)
					{
						mem.Stage("曲を読む");
						var swS = Stopwatch.StartNew();
						string wv = wav;
						rd = await Task.Run(() =>
						{
							using var wavIn = File.OpenRead(wv);
							var (samples, sampleRate, _, _) = AudioEnvelope.ReadWav(wavIn);
							return SongReader.Read(samples, sampleRate);
						});
						o.Timings.Add(("曲を読む", swS.Elapsed.TotalMilliseconds));
						mem.Stage("歌い手・段落");
						swS.Restart();
						// The section builder gets the per-line start and end times in lyric
						// order, alongside the song read result.
						var secStarts = o.Lines.Select(x => x.Start).ToList();
						var secEnds = o.Lines.Select(x => x.End).ToList();
						try
						{
							secs = NorroRia.Audio.LyricSections.FromSong(
								NorroRia.Audio.LyricSections.Parse(File.ReadAllText(lyr)), secStarts, secEnds, rd);
						}
						catch (Exception se) when (se is InvalidDataException or FormatException) { secErr = se.Message; }
						o.Timings.Add(("歌い手・段落", swS.Elapsed.TotalMilliseconds));
					}
					mem.Stage("終わり");
					Thread.Sleep(100);
					var stages = mem.Finish();
					var (memEnd, memMaxMb) = ProcessMemory.Read();
					// The ASR output file is written only when there is some.
					if (o.AsrJson.Length > 0)
						File.WriteAllText(Path.Combine(dir, $"{tag}.asr.json"), o.AsrJson);
					var rep = new Dictionary<string, object>
					{
						["where"] = $"アプリ demo-song-lines（{Microsoft.Maui.Devices.DeviceInfo.Current.Model}・{Microsoft.Maui.Devices.DeviceInfo.Current.Platform} {Microsoft.Maui.Devices.DeviceInfo.Current.VersionString}）",
						["asr"] = asrKind,
						["channel"] = channel,
						["timings_ms"] = o.Timings.Select(t => new Dictionary<string, object> { ["stage"] = t.Stage, ["ms"] = Math.Round(t.Ms, 1) }).ToList(),
						["total_ms"] = Math.Round(o.Timings.Sum(t => t.Ms), 1),
						["memory_stages"] = stages.Select(s => new Dictionary<string, object>
						{
							["stage"] = s.Name,
							["start_mb"] = Math.Round(s.StartMb, 1),
							["end_mb"] = Math.Round(s.EndMb, 1),
							["max_mb"] = Math.Round(s.MaxMb, 1),
							["min_available_mb"] = double.IsFinite(s.MinAvailMb) ? Math.Round(s.MinAvailMb, 1) : "測れない",
						}).ToList(),
						["memory_lifetime_max_mb"] = Math.Round(memMaxMb, 1),
						["memory_end_mb"] = Math.Round(memEnd, 1),
						["detail"] = o.Detail,
					};
					// The run report is written before the stop check, so stopped runs still leave
					// timings and memory.
					File.WriteAllText(Path.Combine(dir, $"{tag}.run.json"), System.Text.Json.JsonSerializer.Serialize(rep, opts));
					if (o.Stopped != null)
					{
						File.WriteAllText(Path.Combine(dir, $"{tag}.unavailable.json"),
							System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
							{
								["reason"] = o.Stopped,
								["detail"] = o.StoppedDetail ?? "",
								["probe"] = probe,
							}, opts));
						Log($"[SongLines] {tag}：止めた {o.Stopped}・{o.StoppedDetail}");
						continue;
					}
					// Each lines row reads a.Lines, a.NRead and a.CharTimes at the same index as
					// o.Lines, so the aligned arrays must be at least as long as the line list.
					var a = o.Aligned;
					var line = new Dictionary<string, object>
					{
						["distributed_lines"] = o.Distributed,
						["blocks"] = o.Blocks,
						["no_hit_lines"] = a.NoHitLines,
						["n_asr_chars"] = a.NAsrChars,
						["n_lyric_chars"] = a.NLyricChars,
						["lines"] = Enumerable.Range(0, o.Lines.Length).Select(i => new Dictionary<string, object>
						{
							["start"] = o.Lines[i].Start,
							["start0"] = o.Lines[i].Start0,
							["end"] = o.Lines[i].End,
							["al_start"] = a.Lines[i].Start,
							["al_end"] = a.Lines[i].End,
							["ratio"] = a.Lines[i].Ratio,
							["nread"] = a.NRead[i],
							["n_chars_hit"] = a.CharTimes[i].Length,
						}).ToList(),
					};
					// Serialised without opts, so this file is compact and uses the default
					// escaping.
					File.WriteAllText(Path.Combine(dir, $"{tag}.lines.json"), System.Text.Json.JsonSerializer.Serialize(line));
					var envelope = o.Envelope;
					if (envelope != null)
						LyricLines.WriteEnvelopeTsv(Path.Combine(dir, $"{tag}.env.tsv"), envelope);
					if (rd != null)
						NorroRia.Audio.SongReader.WriteFiles(rd, dir, $"{tag}.read", null);
					// 歌い手・段落：読めなければ song.json は出さない。
					if (secs != null)
					{
						File.WriteAllText(Path.Combine(dir, $"{tag}.lyrics.json"),
							NorroRia.Audio.LyricSections.LyricsJson(secs, "S-8 の行の時刻＋LyricSections（5-52）"));
						File.WriteAllText(Path.Combine(dir, $"{tag}.song.json"),
							NorroRia.Audio.LyricSections.SongJson(secs, $"{tag}.lyrics.json"));
						File.WriteAllText(Path.Combine(dir, $"{tag}.sections.tsv"), NorroRia.Audio.LyricSections.LinesTsv(secs));
						Log($"[SongLines] {tag}：段落 {string.Join(" ", secs.Sections.Select(x => $"{x.Id}@{x.Bar}+{x.Bars}"))}");
					}
					else if (secErr != null)
					{
						File.WriteAllText(Path.Combine(dir, $"{tag}.sections_stopped.json"),
							System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object> { ["reason"] = secErr }, opts));
						Log($"[SongLines] {tag}：歌い手・段落を止めた {secErr}");
					}
					// Counts aligned lines whose ratio reaches 0.8.
					int hits = a.Lines.Count(x => x.Ratio >= 0.8);
					Log($"[SongLines] {tag}：行 {o.Lines.Length}・0.8 以上 {hits}・配った {o.Distributed}・塊 {o.Blocks}・計 {o.Timings.Sum(t => t.Ms):0} ms（{string.Join("・", o.Timings.Select(t => $"{t.Stage} {t.Ms:0}"))}）・起動からの最大 {memMaxMb:0} MB");
				}
				// Inputs are deleted only after every repeat of a song has run, whether or not a
				// run stopped.
				if (deleteInput)
				{
					File.Delete(wav);
					File.Delete(lyr);
					Log($"[SongLines] {name}：読んだ曲と歌詞を消した（残り {(File.Exists(wav) || File.Exists(lyr) ? "あり" : "なし")}）");
				}
			}
			MakeShotsReadable();
			// done.txt is written only if every song was processed without an exception escaping.
			File.WriteAllText(Path.Combine(dir, "done.txt"), DateTime.Now.ToString("O"));
			MakeShotsReadable();
		}
		catch (Exception e)
		{
			Log($"[SongLines] NG {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
			// Writing error.txt must not throw again, so its own failure is swallowed.
			if (dir != null) try { File.WriteAllText(Path.Combine(dir, "error.txt"), e.ToString()); } catch { }
		}
		// These run on both success and failure, restoring the screen timeout and leaving readable
		// outputs.
		MakeShotsReadable();
		try { Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = false; } catch (Exception) { }
		Log("[SongLines] ===== 行の時刻 終了 =====");
	}

	/// <summary>$ATOI_SONG_WAVS の曲を読む仕事を走らせ、書く。</summary>
	async Task SongReadCheckAsync()
	{
		Log("[SongRead] ===== 曲を読む 開始 =====");
		try
		{
			string env = Environment.GetEnvironmentVariable("ATOI_SONG_WAVS") ?? "";
			// Unlike the line check, the read check defaults to three repeats.
			int repeat = int.TryParse(Environment.GetEnvironmentVariable("ATOI_SONG_REPEAT"), out int r) && r > 0 ? r : 3;
			string dir = FreshShotDirectory("atoi_demo_songread");
			foreach (string spec in env.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
			{
				string[] nv = spec.Split('=', 2);
				// Without '=' the name is the file name without its extension, for example "song"
				// for "dir/song.wav".
				string name = nv.Length == 2 ? nv[0] : Path.GetFileNameWithoutExtension(spec);
				string path = nv.Length == 2 ? nv[1] : spec;
				if (!Path.IsPathRooted(path)) path = Path.Combine(ShotRoot, path);
				if (!File.Exists(path)) { Log($"[SongRead] NG {name}：{path} が無い"); continue; }
				await Task.Run(() =>
				{
					var sw = Stopwatch.StartNew();
					using var fs = File.OpenRead(path);
					// The WAV is decoded once and the same samples are reused by every repeat, so
					// the repeat times cover only SongReader.Read.
					var (samples, sampleRate, channels, bits) = AudioEnvelope.ReadWav(fs);
					double readMs = sw.Elapsed.TotalMilliseconds;
					SongReader.Result res = null;
					var totals = new List<double>();
					double approxMb = 0;
					for (int i = 0; i < repeat; i++)
					{
						// Passing true makes the allocation counter precise. The before-and-after
						// difference is the bytes one read allocated, divided by 1048576 to get
						// MB.
						long gctBefore = GC.GetTotalAllocatedBytes(true);
						var t0 = Stopwatch.StartNew();
						res = SongReader.Read(samples, sampleRate);
						totals.Add(t0.Elapsed.TotalMilliseconds);
						// 一回の読みでの割り当ての増え幅。
						approxMb = (GC.GetTotalAllocatedBytes(true) - gctBefore) / 1048576.0;
						Log($"[SongRead] {name} {i + 1} 回目 {totals[totals.Count - 1]:0} ms（{string.Join("・", res.Timings.Select(t => $"{t.Name} {t.Ms:0}"))}）割り当て {approxMb:0.0} MB・使っているメモリ {Environment.WorkingSet / 1048576.0:0} MB");
					}
					// Duration is samples.Length over sampleRate, for example 4,410,000 samples at
					// 44100 Hz give 100 seconds.
					double seconds = samples.Length / (double)sampleRate;
					Log($"[SongRead] {name}：{sampleRate}Hz {channels}ch {bits}bit {seconds:0.000} 秒（読む {readMs:0} ms）→ テンポ {res.Tempo:0.000}・1 小節目 {res.FirstBeatSeconds:0.0000} 秒・{res.Bars} 小節・段落 {string.Join(" ", res.Sections.Select(s => $"{s.Kind}@{s.Bar}+{s.Bars}"))}");
					var meta = new Dictionary<string, object>
					{
						["read_ms"] = Math.Round(readMs, 1),
						["total_ms"] = totals.Select(t => Math.Round(t, 1)).ToList(),
						["allocated_mb"] = Math.Round(approxMb, 1),
						["where"] = $"アプリ demo-song-read（{Microsoft.Maui.Devices.DeviceInfo.Current.Model}・{Microsoft.Maui.Devices.DeviceInfo.Current.Platform} {Microsoft.Maui.Devices.DeviceInfo.Current.VersionString}）",
					};
					// Files come from the last repeat's result, with the list of all repeat times
					// and the last repeat's allocation.
					SongReader.WriteFiles(res, dir, name, Path.Combine(dir, "dump"), meta);
				});
				if (Environment.GetEnvironmentVariable("ATOI_SONG_DELETE_INPUT") == "1")
				{
					File.Delete(path);
					Log($"[SongRead] {name}：読んだ曲を消した（{path}、残り {(File.Exists(path) ? "あり" : "なし")}）");
				}
			}
			Log($"[SongRead] 書いた所 {dir}：{string.Join(" ", Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(Path.GetFileName))}");
		}
		catch (Exception e)
		{
			Log($"[SongRead] NG {e.GetType().Name}: {e.Message}");
		}
		Log("[SongRead] ===== 曲を読む 終了 =====");
	}

	/// <summary>場面の台詞で足りない音をアプリの中で合成し、台詞を埋め直す。</summary>
	async Task<NorroRia.Motion.SpeechResolver.Result> FillSpeechAsync(
		string sceneJson, string sceneDir, Func<bool> stale)
	{
		// The first fill shows which speakers still lack audio. If none do, its result is returned
		// without synthesis.
		var first = NorroRia.Motion.SpeechResolver.Fill(sceneJson, sceneDir);
		if (first.Lacking.Count == 0) return first;
		// Synthesis is refused when other problems exist, or when a lacking line names an engine
		// other than the one accepted name. A null reason means synthesis may go ahead.
		string reason = first.OnlyLacking
			? System.Linq.Enumerable.SelectMany(first.Lacking, m => m.Engines).FirstOrDefault(e => e != "voicevox") is { } eng ? $"声の engine が「{eng}」" : null
			: "ほかの問題がある";
		// The component is only looked up when nothing else has refused synthesis.
		var component = reason == null ? _findVoicevox() : null;
		if (reason == null && component == null) reason = "部品がアプリに無い";
		if (reason != null)
		{
			Log($"[Speech] アプリの中では合成しない：{reason}");
			return first;
		}
		// Only speakers reported as lacking are passed on, so lines that already have audio are
		// not synthesised again.
		var only = first.Lacking.Select(m => m.AudioId).ToHashSet(StringComparer.Ordinal);
		var dir = Path.Combine(sceneDir, "speech");
		// 合成は一度に一つしか走らせない。
		await SpeechSynthGate.WaitAsync();
		try
		{
			// Waiting for the gate can take a while, so staleness is checked again once the gate
			// is held.
			if (stale())
			{
				Log("[Speech] 合成を始める前に別の場面を開いたのでやめた");
				return null;
			}
			_speechSynthRuns++;
			_speechSynthBusy = true;
			// Progress is logged at the start, every 50 lines and at the last one.
			foreach (var w in await Task.Run(() => SynthOffUiThread(component, sceneJson, dir, only, (done, of) =>
				Log(done == 0 ? $"[Speech] {done}/{of}" : (done % 50 == 0 || done == of ? $"[Speech] {done}/{of}" : "")), stale)))
				Log($"[Speech] 録音「{w.AudioId}」の結果を書いた：{w.Lines} 文・{w.DurationSeconds:0.00} 秒 speech/{w.Wav}");
		}
		catch (OperationCanceledException)
		{
			Log("[Speech] 別の場面を開いたので文の区切りで止めた（結果は書いていない）");
			return null;
		}
		catch (Exception ex)
		{
			Log($"[Speech] 合成できなかった（詳細）: {ex}");
			// The first fill result is returned with the synthesis failure placed ahead of its
			// existing problems.
			return first with { Problems = new[] { "台詞を合成できなかった：" + ex.Message }.Concat(first.Problems).ToList() };
		}
		finally
		{
			// Runs on every exit from the try, so the busy flag clears and the gate is released
			// after cancellation and errors too.
			_speechSynthBusy = false;
			SpeechSynthGate.Release();
		}
		// A scene opened during synthesis returns null, but the files already written are kept.
		if (stale())
		{
			Log("[Speech] 合成の後で別の場面を開いていたのでここでやめた（結果は残す）");
			return null;
		}
		// The fill is run again so the lines pick up the audio just written.
		return NorroRia.Motion.SpeechResolver.Fill(sceneJson, sceneDir);
	}

	/// <summary>画面のスレッドの外で走らせる合成本体。CORE はこの呼び出しの中だけで持つ。</summary>
	static IReadOnlyList<NorroRia.Audio.VoicevoxSpeech.Written> SynthOffUiThread(
		NorroRia.Audio.VoicevoxCore.Component component, string sceneJson, string dir,
		IReadOnlySet<string> only, Action<int, int>? progress, Func<bool>? stale)
	{
		void Say(string s) => Log("[Speech] " + s);
		var memFrom = ProcessMemory.Split();
		var stopwatch = Stopwatch.StartNew();
		// The core is created for this call only, and the finally below disposes it even when
		// synthesis throws or is cancelled.
		var core = new VoicevoxCore(component, Say);
		Say($"CORE {core.Version} を用意 {stopwatch.ElapsedMilliseconds}ms・前 {memFrom}／後 {ProcessMemory.Split()}");
		try
		{
			stopwatch.Restart();
			var w = VoicevoxSpeech.SynthScene(core, sceneJson, dir, Say, only, progress, stale);
			Say($"合成と書き込み {stopwatch.ElapsedMilliseconds}ms・{ProcessMemory.Split()}");
			return w;
		}
		finally
		{
			// Memory snapshots around Dispose show how much the core's release returns.
			var memDone = ProcessMemory.Split();
			stopwatch.Restart();
			core.Dispose();
			Say($"CORE を片付けた {stopwatch.ElapsedMilliseconds}ms・前 {memDone}／後 {ProcessMemory.Split()}");
			if (s_speechMemProbe) ProbeRelease(Say);
		}
	}

	/// <summary>GC を回し、malloc の空きを返して、その前後のメモリを記録する。</summary>
	static void ProbeRelease(Action<string> say)
	{
		// The second collection reclaims objects whose finalizers ran during the wait.
		GC.Collect();
		GC.WaitForPendingFinalizers();
		GC.Collect();
		say("GC.Collect の後 " + ProcessMemory.Split());
		say($"malloc の空きを返した（{ProcessMemory.RelieveMalloc():0}MB）後 {ProcessMemory.Split()}");
	}

	/// <summary>
	/// A null _uiSet means the scene's own set, an empty string means no set, and any other value
	/// is a set id.
	/// </summary>
	string StageSetLabel => _uiSet switch
	{
		null => Str.Set_AsSceneNamed(SetLabel(_sceneSetRef)),
		"" => Str.Common_None,
		var id => SetLabel(new StageSet.Ref(id, null, null)),
	};

	/// <summary>
	/// Follows the same three cases as StageSetLabel. Only an explicit id carries the overrides
	/// from ATOI_SET_OVERRIDES, and every result then goes through WithPlanOverrides.
	/// </summary>
	StageSet.Ref EffectiveSetRef(ScenePlayer.Scene scene) => WithPlanOverrides(_uiSet switch
	{
		null => scene?.Set,
		"" => null,
		var id => new StageSet.Ref(id, null, EnvOverrides()),
	});

	/// <summary>
	/// Valid JSON that is not an object gives null. Malformed JSON throws from Parse.
	/// </summary>
	static System.Text.Json.Nodes.JsonObject EnvOverrides() =>
		Environment.GetEnvironmentVariable("ATOI_SET_OVERRIDES") is { Length: > 0 } json
			? System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject
			: null;
}
