/*
 * Builds the live slide deck on disk and runs the streaming panel. A list of slides (image files
 * or PDF pages, each optionally paired with a video) is staged in a sibling ".new" folder as a
 * scene file, a selection record and thumbnails, then swapped in for the live folder. Helpers save
 * a video's first frame as a PNG and split notes text into per-page notes. The panel part keeps
 * the voice preset, stream key and microphone in Preferences and repaints chips and labels after
 * each change. Stream start is gated by a confirmation box whose answer arrives through a
 * TaskCompletionSource that StreamConfirmEnd completes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Audio;
using NorroRia.LiveStream;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Ui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace NorroRia.Pages;

public partial class DemoPage
{
    //  ライブ配信（StreamSession で YouTube へ流す）と、ライブのスライド

    private static (bool, string) WriteLiveSlidesScene(List<(string file, int? page, string text, LiveSlideVideoSel? video)> items,
        string label, string source, List<string> notes)
    {
        // Empty input fails at once; any notes already collected replace the generic reason, so
        // the caller sees why slides were dropped earlier.
        if (items.Count == 0)
            return (false, notes.Count > 0 ? string.Join("・", notes) : "スライドが 1 枚も無い");
        // Overflow is trimmed rather than rejected: the note gives the original count and the
        // first dropped position (the cap plus one).
        if (items.Count > NorroRia.Motion.ScenePlayer.MaxSlides)
        {
            notes.Add($"スライドは {NorroRia.Motion.ScenePlayer.MaxSlides} 枚まで（{items.Count} 枚。{NorroRia.Motion.ScenePlayer.MaxSlides + 1} 枚目からは外した）");
            items = items.Take(NorroRia.Motion.ScenePlayer.MaxSlides).ToList();
        }
        try
        {
            // Everything is written into a ".new" sibling first, and the live folder is replaced
            // only after all files exist, so a failure before the swap leaves the previous deck
            // untouched.
            var dir = LiveSlidesDir;
            var stage = dir + ".new";
            // A stage left by an earlier failed run is wiped so its files cannot leak into the new
            // deck.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(Path.Combine(stage, "slides"));
            var copied = new Dictionary<string, string>(StringComparer.Ordinal);   // 同じ板が並んでも一枚分だけ

            // CopyIn copies each distinct source once and returns its deck-relative path, and
            // repeats reuse the cached path. The running three-digit prefix comes from the
            // dictionary count, so two sources both named a.png in different folders become
            // 001_a.png and 002_a.png instead of overwriting each other.
            string CopyIn(string src)
            {
                if (copied.TryGetValue(src, out var d)) return d;
                var n = $"{copied.Count + 1:D3}_{SafeName(Path.GetFileName(src))}";
                File.Copy(src, Path.Combine(stage, "slides", n), true);
                copied[src] = d = "slides/" + n;
                return d;
            }

            double defLen = 3600;
            var order = new JsonArray(); var vids = new JsonArray();
            int at = 0;
            // Positions count 1, 2, 3 in slide order. Video entries are keyed by that position, so
            // one video placed on two slides gives two entries that share one copied file.
            foreach (var (f, pg, _, lv) in items)
            {
                at++;
                var it = new JsonObject { ["at"] = (double)at, ["file"] = CopyIn(f) };
                // A page key is written only for PDF slides; its absence marks an image file.
                if (pg is { } pn) it["page"] = pn;
                order.Add(it);
                if (lv is not null)
                    vids.Add(new JsonObject
                    {
                        ["page"] = at, ["file"] = CopyIn(lv.Src),
                        ["duration_s"] = Math.Round(lv.Duration, 3), ["audio"] = lv.Audio, ["volume"] = lv.Volume,
                    });
            }
            // ライブの板のひな形は「一人、正面」：役者 a1 が待機の動きのまま、上半身を映す
            var doc = new JsonObject
            {
                ["schema"] = "atoi-scene-2", ["title"] = label, ["length_s"] = defLen,
                ["presentation"] = new JsonObject { ["advance"] = "time", ["transition"] = "cut" },
                ["set"] = new JsonObject { ["id"] = "room_presentation" },
                ["slides"] = order,
                ["actors"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["id"] = "a1", ["appearance"] = LiveDefaultAppearance(),
                        ["garment_motion"] = "light",
                        ["place"] = new JsonObject { ["at_m"] = new JsonArray { -0.55, 0.0 }, ["yaw_deg"] = 0 },
                        ["tracks"] = new JsonObject
                        {
                            ["full_body"] = new JsonArray
                            {
                                new JsonObject { ["motion"] = "idle", ["at"] = 0.0, ["repeat"] = "until_next" },
                            },
                        },
                    },
                },
                ["camera"] = new JsonArray
                {
                    new JsonObject { ["at"] = 0.0, ["frame"] = "upper_body", ["actor"] = "a1" },
                },
            };
            System.IO.File.WriteAllText(Path.Combine(stage, "scene.json"),
                "// ライブのスライド（ライブモードの仕上げ F-2、引継書 10-15）。画面の「スライド：…」で選び直すたびに書き直す（手で直さない）。\n"
                + "// めくりの at は 1 秒おきの番号で、ライブの間はスライドの板にだけ別の時計を渡してめくる（DemoPage.LiveSlides.cs）\n" +
                doc.ToJsonString(new JsonSerializerOptions
                {
                    WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                }), new UTF8Encoding(false));

            // Records the slide count next to the distinct copied-file count, the note text for
            // each slide in slide order, and a random 12-hex-character deck id that changes on
            // every write, even for the same slides.
            var sel = new JsonObject
            {
                ["label"] = label, ["count"] = items.Count, ["source"] = source, ["files"] = copied.Count,
                ["made"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
                ["notes"] = new JsonArray(items.Select(i => (JsonNode?)JsonValue.Create(i.text)).ToArray()),
                ["deck"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(), ["videos"] = vids,
            };
            // 板の小さな絵（作れない板は飛ばす）
            var shownote = LiveSlidesMakeThumbs(items.Select(i => (i.file, i.page)).ToList(),
                Path.Combine(stage, "thumbs"));
            // A thumbnail failure never fails the deck; it only adds a note.
            if (shownote.Length > 0) notes.Add(shownote);
            System.IO.File.WriteAllText(Path.Combine(stage, "selection.json"),
                sel.ToJsonString(), new UTF8Encoding(false));
            // The old live folder is deleted and the stage renamed into its place.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.Move(stage, dir);
            return (true, string.Join("・", notes));
        }
        catch (Exception ex)
        {
            // On any exception the collected notes are discarded and only the exception message is
            // returned.
            return (false, ex.Message);
        }
    }

    /// <summary>動画 1 本の最初の一コマと動画の形。読めない OS や、壊れていてコマが取れないときは理由を添える。</summary>
    internal static (string? png, VideoClipInfo? info, string why) LiveSlidesVideoFirstFrame(string video)
    {
        // Without a reader for this platform there is no clip info to return, only the reason.
        if (!VideoClipReaders.Available)
            return (null, null, "この OS では動画のコマを読めない");
        try
        {
            using var r = VideoClipReaders.Open(video, 0.0);
            var info = r.Info;
            // The buffer holds 4 bytes per pixel at the reported size, so 1920×1080 needs
            // 8,294,400 bytes.
            var rgba = new byte[info.Width * info.Height * 4];
            if (!r.ReadNext(rgba, out _))
                return (null, info, "コマが 1 枚も無い");
            // The PNG is named from the video's base name in a fixed temp folder, so a later call
            // for a video with the same base name replaces it.
            var dir = Path.Combine(Path.GetTempPath(), "atoi_live_video_first");
            Directory.CreateDirectory(dir);
            var png = Path.Combine(dir, Path.GetFileNameWithoutExtension(video) + "_first.png");
            using var im = SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(rgba, info.Width, info.Height);
            im.SaveAsPng(png);
            return (png, info, "");
        }
        catch (Exception ex)
        {
            // The HEVC hint is appended only when the codec check reports HEVC.
            return (null, null,
                "動画を読めない（" + ex.Message + "）"
                + (Mp4EditList.IsHevc(Mp4EditList.VideoCodec(video)) ? Str.Video_HevcHint : ""));
        }
    }

    /// <summary>番組メモのすじを板の枚数でほどく（<c>---</c>で次の板・<c>--- 5</c> で 5 枚目）。
    /// 同じ板へ二度付いたすじはつなげる。</summary>
    internal static Dictionary<int, string> SplitPageNotes(string text)
    {
        // Keys are 1-based page numbers, and pages that never receive text are absent.
        var res = new Dictionary<int, string>();
        int page = 1;
        var cur = new StringBuilder();
        void Flush()
        {
            var t = cur.ToString().Trim();
            if (t.Length > 0) res[page] = res.TryGetValue(page, out var have) ? have + "\n" + t : t;
            cur.Clear();
        }
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // A separator is three or more dashes with an optional number. "----" and "--- 5"
            // match, while "--- x" does not and stays as note text.
            var m = System.Text.RegularExpressions.Regex.Match(line.Trim(), @"^-{3,}\s*(\d+)?\s*$");
            if (m.Success)
            {
                Flush();
                // For "a / --- / b / --- 5 / c / --- / d" the result is {1:a, 2:b, 5:c, 6:d}. A
                // number of 0, or one too large for int, falls back to page + 1. A "--- 1" after
                // page 3 appends to page 1's note after a newline.
                page = m.Groups[1].Success && int.TryParse(m.Groups[1].Value, out var n) && n >= 1 ? n : page + 1;
            }
            else cur.Append(line).Append('\n');
        }
        // Text after the last separator is only stored by this final flush.
        Flush();
        return res;
    }

    /// <summary>板 1 枚ずつの小さな絵（<paramref name="dir"/> に <c>N.jpg</c>）。
    /// PDF の板は <c>ThumbLong</c> の枠で描き、画像の板は向きを直して長辺 320 px までに縮める。
    /// 作れなかった枚数の説明を返す（全部作れたら空）。</summary>
    internal static string LiveSlidesMakeThumbs(IReadOnlyList<(string file, int? page)> items, string dir)
    {
        // When no PDF renderer is available, every PDF slide counts as a failure while image
        // slides still get thumbnails.
        Directory.CreateDirectory(dir);
        var pdf = PdfRenderers.Create();
        int fail = 0;
        var sw = Stopwatch.StartNew();
        // File numbers match slide positions from 1, so a missing N.jpg marks the slide that
        // failed.
        for (int i = 1; i <= items.Count; i++)
        {
            var (f, pg) = items[i - 1];
            try
            {
                Image<Rgba32> im;
                if (pg is { } pn)
                {
                    if (pdf is null)
                    {
                        fail++;
                        continue;
                    }
                    var pi = pdf.RenderPage(f, pn, ThumbLong, ThumbLong);
                    im = SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(pi.Rgba, pi.W, pi.H);
                }
                else
                {
                    im = SixLabors.ImageSharp.Image.Load<Rgba32>(f);
                    im.Mutate(x => x.AutoOrient());
                    // k never exceeds 1, so small images are not enlarged. A 4000×3000 photo gets
                    // k = 0.08 and becomes 320×240, and Max(1) keeps a thin sliver at least one
                    // pixel wide.
                    var k = Math.Min(1.0, 320.0 / Math.Max(im.Width, im.Height));
                    var (w, h) = (Math.Max(1, (int)Math.Round(im.Width * k)), Math.Max(1, (int)Math.Round(im.Height * k)));
                    // The resize is skipped when the size is unchanged.
                    if (w != im.Width || h != im.Height) im.Mutate(x => x.Resize(w, h));
                }
                // Disposes the image from either branch once the JPEG is saved.
                using (im)
                {
                    using var fs = File.Create(Path.Combine(dir, $"{i}.jpg"));
                    im.SaveAsJpeg(fs, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 75 });
                }
            }
            catch (Exception) { fail++; }
        }
        Console.WriteLine($"[LiveSlides] 板の小さな絵 {items.Count - fail}/{items.Count} 枚（{sw.ElapsedMilliseconds} ms）");
        // An empty string means every thumbnail was made, and the caller then adds no note.
        return fail <= 0 ? "" : $"板の小さな絵を {fail} 枚作れなかった";
    }

    /// <summary>
    /// False when there is no session as well as when it has stopped.
    /// </summary>
    private bool StreamBusy => _stream?.Running == true;

    private void StreamUiInit()
    {
        // The microphone preference defaults to on.
        StreamMicButton.Text = Preferences.Default.Get(StreamMicPref, true) ? Str.Stream_MicOn : Str.Stream_MicOff;
        StreamVoiceRefresh();
        StreamKeyStateRefresh();
    }

    /// <summary>今の声の名前（配信中はその配信の声、無ければ環境変数、無ければ設定）。</summary>
    private string StreamVoiceName()
    {
        // While streaming, the name is the part of the session's description before the first '・',
        // which StreamSetVoice builds as name・shift・quality.
        if (_stream is { Running: true } s)
            return s.VoiceDesc.Split('・')[0];
        // A non-empty ATOI_LIVE_VOICE overrides the saved preference, and "none" is used when
        // neither is set.
        var env = Environment.GetEnvironmentVariable("ATOI_LIVE_VOICE");
        return string.IsNullOrEmpty(env) ? Preferences.Default.Get(StreamVoicePref, "none") : env;
    }

    private void StreamVoiceRefresh()
    {
        static void Mark(Button b, bool on)
        {
            b.BackgroundColor = Theme.ChipBg(on);
            b.TextColor = Theme.ChipText(on);
        }
        var name = StreamVoiceName();
        // Logs only when the shown name changes, so repeated refreshes do not flood the log.
        if (name != _streamVoiceShown)
        {
            _streamVoiceShown = name;
            Log("[Stream] 欄の声：" + name + "（光らせた）");
        }
        // Any name other than high or low, including an unknown environment value, lights the None
        // chip.
        Mark(StreamVoiceNoneButton, name is not ("high" or "low"));
        Mark(StreamVoiceHighButton, name == "high");
        Mark(StreamVoiceLowButton, name == "low");
    }

    private void OnStreamVoiceClicked(object sender, EventArgs e)
    {
        // The preset name is taken from the button's ClassId.
        if (sender is Button b && b.ClassId is { Length: > 0 } name)
            StreamSetVoice(name, "画面");
    }

    private string StreamSetVoice(string name, string via)
    {
        // Rejects names with no preset, and also "" and "off" even if a preset exists for them;
        // nothing is saved in that case.
        if (VoiceShifter.Preset(name) is not { } p || name is "" or "off")
        {
            Log(LST + $"声：知らない名前 {name}（{via}）");
            return "知らない声";
        }
        Preferences.Default.Set(StreamVoicePref, name);
        // A shift of -2 and quality 0.75 under the name low gives "low・-2 半音・質 0.75". A zero shift
        // prints as "0", and the invariant culture keeps a dot as the decimal mark.
        var desc = string.Create(CultureInfo.InvariantCulture, $"{name}・{p.Item1:+0.##;-0.##;0} 半音・質 {p.Item2:0.###}");
        var s = _stream;
        // The voice changes live only when a session is running and SetVoice accepts it; otherwise
        // the saved preference applies to the next stream.
        var msg = s is { Running: true } && s.SetVoice(p.Item1, p.Item2, desc)
            ? "声 " + name + "（配信中に替えた）"
            : "声 " + name + "（次の配信から）";
        Log(LST + msg + "（" + via + "）");
        StreamVoiceRefresh();
        if (_ln is { } ln) LiveBoardPublish(ln, "声");
        return msg;
    }

    private void StreamPanelFor(bool recv)
    {
        StreamBox.IsVisible = recv && StreamParts.Available;
        // Answers any pending confirmation with no, so an awaiting caller never hangs when the
        // panel is rebuilt.
        StreamConfirmEnd(false);
        StreamSettingsBox.IsVisible = false;
        StreamKeyEntry.Text = "";
        StreamUiRefresh();
    }

    /// <summary>
    /// A non-empty ATOI_STREAM_URL lets a stream start without a stored key.
    /// </summary>
    private string? StreamTestUrl =>
        Environment.GetEnvironmentVariable("ATOI_STREAM_URL") is { Length: > 0 } url ? url : null;

    private bool StreamCanStart =>
        StreamParts.Available && (StreamTestUrl != null || StreamParts.Keys.Has());

    private void StreamKeyStateRefresh()
    {
        // With no key store the label is left as it is.
        if (StreamParts.Keys is not { } keys) return;
        StreamKeyState.Text = keys.Has() ? Str.Stream_KeyIn : Str.Stream_KeyOut;
    }

    private void OnStreamSettingsClicked(object sender, EventArgs e)
    {
        StreamConfirmEnd(false);
        // Toggles the settings box and clears the entry each time, so a typed key does not stay on
        // screen.
        StreamSettingsBox.IsVisible = !StreamSettingsBox.IsVisible;
        StreamKeyEntry.Text = "";
        StreamKeyStateRefresh();
    }

    private async void OnStreamKeyPasteClicked(object sender, EventArgs e)
    {
        try
        {
            // Reading the clipboard can throw; only the exception type is logged, never the
            // clipboard text.
            var text = await Clipboard.Default.GetTextAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                StreamKeyState.Text = Str.Stream_KeyClipEmpty;
                return;
            }
            StreamKeySave(text.Trim(), "クリップボード");
        }
        catch (Exception ex)
        {
            Log("[Stream] クリップボードを読めない：" + ex.GetType().Name);
        }
    }

    private void OnStreamKeySaveClicked(object sender, EventArgs e)
    {
        // A blank entry leaves the stored key alone and only repaints its state.
        var key = (StreamKeyEntry.Text ?? "").Trim();
        if (key.Length == 0)
        {
            StreamKeyStateRefresh();
            return;
        }
        StreamKeySave(key, "欄");
    }

    private void StreamKeySave(string key, string via)
    {
        // The entry is cleared before saving, even when there is no key store.
        StreamKeyEntry.Text = "";
        if (StreamParts.Keys is not { } keys) return;
        var ok = keys.Set(key);
        Log(LST + $"キーを残した（{via}から）：{(ok ? "OK" : "NG")}・キー {(keys.Has() ? "入っている" : "入っていない")}");
        StreamKeyState.Text = ok ? Str.Stream_KeySaved : Str.Stream_KeyOut;
        StreamUiRefresh();
        if (_ln is { } ln) LiveBoardPublish(ln, "キー");
    }

    private void OnStreamKeyClearClicked(object sender, EventArgs e)
    {
        StreamParts.Keys?.Clear();
        StreamKeyEntry.Text = "";
        Log("[Stream] キーを消した");
        StreamKeyState.Text = Str.Stream_KeyCleared;
        StreamUiRefresh();
        if (_ln is { } ln) LiveBoardPublish(ln, "キー");
    }

    private void OnStreamMicClicked(object sender, EventArgs e)
    {
        // Flips and persists the setting, and pushes it straight to an existing session.
        var on = !Preferences.Default.Get(StreamMicPref, true);
        Preferences.Default.Set(StreamMicPref, on);
        StreamMicButton.Text = on ? Str.Stream_MicOn : Str.Stream_MicOff;
        if (_stream is { } s) s.MicOn = on;
        Log("[Stream] マイク：" + (on ? "入" : "切") + "（画面）");
    }

    /// <summary>「YouTube に流し始めます」の欄を出して、答えを待つ。</summary>
    private Task<bool> StreamConfirmAsync()
    {
        // The returned task finishes only when StreamConfirmEnd runs; hiding the settings box
        // leaves the confirmation box as the only one shown.
        var tcs = new TaskCompletionSource<bool>();
        _streamConfirmTcs = tcs;
        StreamSettingsBox.IsVisible = false;
        StreamConfirmBox.IsVisible = true;
        Log("[Stream] 「YouTube に流し始めます」を欄に出した");
        return tcs.Task;
    }

    private void StreamConfirmEnd(bool yes)
    {
        // The field is cleared before completing, so a second call finds nothing pending, and
        // TrySetResult does not throw on a task that is already complete.
        var tcs = _streamConfirmTcs;
        _streamConfirmTcs = null;
        StreamConfirmBox.IsVisible = false;
        tcs?.TrySetResult(yes);
    }
}
