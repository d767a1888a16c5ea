/*
 * Brings a song in on mobile: the audio and lyrics are chosen with the system file picker, copied
 * into a scratch folder under ShotRoot, and the lyrics are parsed to learn how many singer marks
 * they use. A popup built around a SingerPickState object then asks for the singers. If sample
 * actors are chosen, the sample pack is ensured. The scene is built on a background thread while a
 * one-second timer and a stage callback update the status label and a cancel button stays live.
 * The built scene is then opened. The rest of the file holds the camera-trace CSV writer, the
 * frame-aspect logic and the unit conversion between Rbfx and System.Numerics vectors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Audio;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Storage;
using NorroRia.Ui;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// Returns true only when the build finishes and OpenSceneAsync succeeds. Dismissing a picker,
    /// bad lyrics, a cancelled singer choice, a refused sample pack, a stopped build or any
    /// exception all give false.
    /// </summary>
    private async Task<bool> BringSongFromPickerAsync()
    {
        try
        {
            FileResult songPick = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = Str.Song_PickSongTitle,
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    [DevicePlatform.iOS] = new[] { "com.microsoft.waveform-audio", "public.mpeg-4-audio", "public.mp3" },
                    [DevicePlatform.MacCatalyst] = new[] { "com.microsoft.waveform-audio", "public.mpeg-4-audio", "public.mp3" },
                    [DevicePlatform.Android] = new[] { "audio/*" },
                    [DevicePlatform.WinUI] = new[] { ".wav", ".m4a", ".mp3" },
                }),
            });
            // A null result means the picker was dismissed; nothing has been written to disk yet,
            // so there is nothing to clean up.
            if (songPick == null)
                return false;

            FileResult lyrPick = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = Str.Song_PickLyricsTitle,
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    [DevicePlatform.iOS] = new[] { "public.plain-text" },
                    [DevicePlatform.MacCatalyst] = new[] { "public.plain-text" },
                    [DevicePlatform.Android] = new[] { "text/plain" },
                    [DevicePlatform.WinUI] = new[] { ".txt" },
                }),
            });
            if (lyrPick == null)
                return false;

            // The scratch folder is wiped and recreated so files from an earlier pick never mix
            // in. The song keeps its picked extension, lowercased: "Track.MP3" becomes "song.mp3".
            string tmp = Path.Combine(ShotRoot, ".bring_pick");
            if (Directory.Exists(tmp))
                Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            string songPath = Path.Combine(tmp, "song" + Path.GetExtension(songPick.FileName).ToLowerInvariant());
            string lyrPath = Path.Combine(tmp, "lyrics.txt");

            // The picker streams are copied to local files because the build below takes file
            // paths, not streams.
            await using (Stream s = await songPick.OpenReadAsync())
            {
                await using FileStream d = File.Create(songPath);
                await s.CopyToAsync(d);
            }
            await using (Stream s = await lyrPick.OpenReadAsync())
            {
                await using FileStream d = File.Create(lyrPath);
                await s.CopyToAsync(d);
            }

            // Parse signals malformed lyrics with FormatException, which is reported through
            // PickFailed before the scratch folder is deleted.
            LyricSections.Parsed parsed;
            try
            {
                parsed = LyricSections.Parse(await File.ReadAllTextAsync(lyrPath));
            }
            catch (FormatException ex)
            {
                PickFailed(Str.Song_BuildFailed(ex.Message));
                Directory.Delete(tmp, true);
                return false;
            }

            // MarkCount gives the number of singer marks in the lyrics, and MarksUsed gives the
            // marks that actually appear on lines. A null result means the popup closed without a
            // choice.
            List<ActorStore.Actor> singers = await PickSingersAsync(LyricSections.MarkCount(parsed), MarksUsed(parsed));
            if (singers == null)
            {
                Directory.Delete(tmp, true);
                return false;
            }

            // Sample actors need the sample pack, and EnsureSamplesAsync returning false means
            // stop. In its status callback, _pickFailure is cleared for the installing and
            // cancelled messages and set to any other text, so only real failures are kept.
            bool stop = singers.Any(a => StarterAssets.SampleActors.Contains(a.Id));
            if (stop)
            {
                stop = !await PackPrompt.EnsureSamplesAsync(this, t =>
                {
                    StatusLabel.Text = t;
                    _pickFailure = t == Str.Pack_Installing(Str.Pack_Samples) || t == Str.Song_Cancelled ? null : t;
                }, Log);
            }
            if (stop)
            {
                Directory.Delete(tmp, true);
                return false;
            }

            // The scene id is built from local time to the second, e.g. "bring_" followed by
            // yyyyMMdd_HHmmss.
            string id = $"bring_{DateTime.Now:yyyyMMdd_HHmmss}";
            Log($"[BringSongUI] 曲「{songPick.FileName}」・歌詞「{lyrPick.FileName}」・歌う人 {string.Join("・", singers.Select((a, i) => SingerMarks[i] + " " + a.Id))} → 場面「{id}」");

            Stopwatch sw = Stopwatch.StartNew();
            // stageNow is written by the build callback and read by the timer. The timer redraws
            // every second with the elapsed time, so the label keeps moving even while one stage
            // runs long.
            string stageNow = "曲のファイルを読む";
            using (var cts = new CancellationTokenSource())
            {
                // The source is held in _bringCts while the build runs and is cleared in the
                // finally block below, before the using block disposes it.
                _bringCts = cts;
                BringSongCancelButton.IsEnabled = true;
                BringSongCancelButton.IsVisible = true;
                IDispatcherTimer tick = Dispatcher.CreateTimer();
                tick.Interval = TimeSpan.FromSeconds(1);
                tick.Tick += (_, _) => StatusLabel.Text = BringSongProgressText(stageNow, sw.Elapsed.TotalSeconds);
                tick.Start();
                StatusLabel.Text = BringSongProgressText(stageNow, 0);

                BringSongOutcome outcome;
                try
                {
                    // Task.Run keeps the build off the UI thread. The stage callback therefore
                    // runs off the main thread, which is why the label update is posted with
                    // BeginInvokeOnMainThread. Appearances are passed in singer order, so index i
                    // matches SingerMarks[i].
                    outcome = await Task.Run(() => BringSongBuildAsync(songPath, lyrPath, id, null, null, st =>
                    {
                        stageNow = st;
                        MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = BringSongProgressText(st, sw.Elapsed.TotalSeconds));
                    }, singers.Select(a => a.Appearance).ToList(), cts.Token));
                }
                finally
                {
                    // Runs whether the build returns or throws: the timer stops, the token is
                    // released, the cancel button is hidden and the scratch folder is removed.
                    tick.Stop();
                    _bringCts = null;
                    BringSongCancelButton.IsVisible = false;
                    if (Directory.Exists(tmp))
                        Directory.Delete(tmp, true);
                }

                // A non-null Stopped means the build did not complete. "cancelled" shows only the
                // cancelled status; any other reason goes through PickFailed, preferring
                // StoppedDetail when present.
                if (outcome.Stopped != null)
                {
                    if (outcome.Stopped == "cancelled")
                        StatusLabel.Text = Str.Song_Cancelled;
                    else
                        PickFailed(Str.Song_BuildFailed(outcome.StoppedDetail ?? outcome.Stopped));
                    Log("[BringSongUI] 止めた " + outcome.Stopped + "・" + outcome.StoppedDetail);
                    return false;
                }

                // The scene is tagged with the song genre and made current before it opens, so the
                // page state is right even if opening fails.
                StampStudioGenre(id, "song");
                Log($"[BringSongUI] 場面「{id}」を作った（{sw.Elapsed.TotalSeconds:0.0} 秒）→ 開く");
                _uiSceneId = id;
                UpdateButtons();
                return await OpenSceneAsync(id);
            }
        }
        catch (Exception ex)
        {
            PickFailed(Str.Song_BuildFailed(ex.Message));
            Log("[BringSongUI] NG " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns null when the count is acceptable, otherwise a message. The 1–4 range is checked
    /// first. When marks is 0 or less, the lyrics carry no marks and any count from 1 to 4 passes.
    /// With marks 3 and count 2, the message names SingerMarks[2] as the last mark.
    /// </summary>
    internal static string SingerCountProblem(int marks, int count)
    {
        if (count < 1 || count > 4)
            return $"歌う人は 1〜4 人（{count} 人）";
        if (marks <= 0 || count == marks)
            return null;
        return $"歌詞の印は {marks} 人分（①〜{SingerMarks[marks - 1]}）、選んだのは {count} 人";
    }

    /// <summary>
    /// Takes the singer numbers from actor tags of the exact form 'a' plus one digit, so "a2" gives
    /// 2 while "a10" or "b1" are ignored. Lines with null Actors are skipped, and the HashSet
    /// collapses repeats.
    /// </summary>
    private static HashSet<int> MarksUsed(LyricSections.Parsed p)
    {
        return p.Lines
            .Where(l => l.Actors != null)
            .SelectMany(l => l.Actors)
            .Where(a => a.Length == 2 && a[0] == 'a' && char.IsDigit(a[1]))
            .Select(a => a[1] - '0')
            .ToHashSet();
    }

    /// <summary>
    /// Ids are trimmed and blanks skipped. The first unknown id, or an actor chosen twice, returns
    /// a null list with a reason. Otherwise the actors come back in the given order with a null
    /// reason.
    /// </summary>
    private static async Task<(List<ActorStore.Actor>, string)> ResolveSingersAsync(IEnumerable<string> ids)
    {
        var list = new List<ActorStore.Actor>();
        foreach (string id in ids.Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            ActorStore.Actor a = await ActorStore.FindAsync(id);
            if (a == null)
                return (null, "アクター「" + id + "」が無い");
            if (list.Any(x => x.Id == a.Id))
                return (null, "アクター「" + id + "」を 2 か所に選んだ");
            list.Add(a);
        }
        return (list, null);
    }

    /// <summary>
    /// Returns null when no actors exist or the popup closes without a Result. Otherwise it returns
    /// the chosen actors.
    /// </summary>
    private async Task<List<ActorStore.Actor>> PickSingersAsync(int marks, IReadOnlySet<int> used)
    {
        var pick = new SingerPickState
        {
            Page = this,
            Marks = marks,
            Used = used,
        };
        IReadOnlyList<ActorStore.Actor> samples = await ActorStore.SamplesAsync();
        // Sample actors come first, followed by the user's own actors.
        pick.All = samples.Concat(ActorStore.ListMine()).ToList();
        if (pick.All.Count == 0)
        {
            StatusLabel.Text = Str.Pick_ActorNotFound;
            return null;
        }

        pick.Items = pick.All.Select(a => new PickItem(a.Id, a.Name, a.Thumb, null)).ToList();
        // When the lyrics have marks, the count is fixed to the number of marks. Without marks it
        // starts at 4 and the chip row below can change it.
        pick.Count = pick.Marks > 0 ? pick.Marks : 4;
        // Chosen always holds four entries filled by ChoiceAt, whatever Count is.
        pick.Chosen = Enumerable.Range(0, 4).Select(pick.ChoiceAt).ToArray();
        pick.Result = null;
        pick.Popup = new Popup
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.End,
            Padding = 8,
        };
        pick.Title = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold };
        pick.Hint = new Label { FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };

        var body = new VerticalStackLayout { Spacing = 8 };
        pick.Slots = new VerticalStackLayout { Spacing = 8 };
        body.Children.Add(HelpTip.Row(pick.Title, "SongSingers"));
        body.Children.Add(pick.Hint);
        // The count chip row exists only when the lyrics carry no marks; otherwise the field is
        // nulled so later code sees no row.
        if (pick.Marks == 0)
        {
            _singerCount = new ChipRow { Title = Str.Song_PickSingersCount };
            _singerCount.SetItems(Enumerable.Range(1, 4)
                .Select(n => new PickItem(n.ToString(), Str.Song_PickSingersCountItem(n), null, null))
                .ToList());
            _singerCount.Picked += pick.CountPicked;
            body.Children.Add(_singerCount);
        }
        else
        {
            _singerCount = null;
        }
        body.Children.Add(pick.Slots);
        pick.ShowSlots();
        // Preselects the current count after the slots are built. The null-conditional skips this
        // when the row was not created.
        _singerCount?.Select(pick.Count.ToString());

        _singerMake = new Button
        {
            Text = Str.Song_PickSingersMake,
            FontSize = 13,
            Padding = new Thickness(10, 6),
            AutomationId = "bring_pick_make",
            BackgroundColor = Theme.Accent,
            TextColor = Theme.OnAccent,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        _singerMake.Clicked += pick.MakeClicked;
        var cancel = new Button
        {
            Text = Str.Common_Cancel,
            FontSize = 12,
            Padding = new Thickness(6, 4),
            AutomationId = "bring_pick_cancel",
        };
        cancel.Clicked += pick.CancelClicked;

        var buttons = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        buttons.Add(_singerMake, 0, 0);
        buttons.Add(cancel, 1, 0);

        FitPopupToOpArea(pick.Popup);
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
            RowSpacing = 6,
        };
        root.Add(new ScrollView { Content = body }, 0, 0);
        root.Add(buttons, 0, 1);
        pick.Popup.Content = root;
        // _singerPopup, _singerRows, _singerMake and _singerCount are page fields that live only
        // while the popup is open; the finally block below resets them even if showing the popup
        // throws.
        _singerPopup = pick.Popup;

        Log($"[BringSongPick] 選ぶ画面を開く：印 {pick.Marks}（行のある印 {string.Join("・", pick.Used.OrderBy(x => x))}）・アクター {pick.All.Count}（見本 {pick.All.Count(a => a.Sample)}）");
        try
        {
            // Tapping outside closes the popup with Result still null, which the caller treats as
            // a cancel.
            await this.ShowPopupAsync(pick.Popup, new PopupOptions
            {
                PageOverlayColor = Colors.Transparent,
                CanBeDismissedByTappingOutsideOfPopup = true,
                Shadow = null,
            });
        }
        finally
        {
            _singerPopup = null;
            _singerRows.Clear();
            _singerMake = null;
            _singerCount = null;
        }

        Log(pick.Result == null
            ? "[BringSongPick] 閉じた（選ばなかった）"
            : "[BringSongPick] 選んだ：" + string.Join("・", pick.Result.Select((a, i) => $"{SingerMarks[i]} {a.Id}「{a.Name}」")));
        return pick.Result;
    }

    /// <summary>
    /// The setter also pushes the value into SetCaptureAspect so capture follows the override. Null
    /// falls back to the screen aspect through FrameAspect.
    /// </summary>
    private float? _frameAspectOverride
    {
        get => _frameAspectOverrideValue;
        set
        {
            _frameAspectOverrideValue = value;
            SetCaptureAspect(value);
        }
    }

    /// <summary>
    /// Does nothing unless _camTrace exists. Each call adds one comma-separated row formatted with
    /// the invariant culture. The row index is Count-1 taken before the add. With no camera cut,
    /// the row gets -1 and empty fields, and the view column falls back from View to Frame to
    /// empty.
    /// </summary>
    private void TraceCamera(double wall, double dt, double t, ScenePlayer.Frame frame)
    {
        if (_camTrace == null)
            return;
        SceneCamera.Pose pose = CurrentPose();
        ScenePlayer.CameraCut cut = frame.Camera;
        _camTrace.Add(string.Create(CultureInfo.InvariantCulture,
            $"{_camTrace.Count - 1},{wall:0.000000},{dt:0.000000},{t:0.000000},{cut?.At ?? -1:0.0000},{cut?.ActorId ?? ""},{cut?.View ?? cut?.Frame ?? ""},{cut?.Follow ?? ""},{pose.Position.X:0.000000},{pose.Position.Y:0.000000},{pose.Position.Z:0.000000},{pose.Look.X:0.000000},{pose.Look.Y:0.000000},{pose.Look.Z:0.000000},{pose.Distance:0.000000},{pose.AzimuthDeg:0.0000},{pose.ElevationDeg:0.0000}"));
    }

    private float ScreenAspect
    {
        get
        {
            // Returns 16:9 until the surface is laid out. The negated comparisons also catch NaN
            // sizes. A 1080×1920 surface gives 0.5625.
            if (!(Demo3DSurface.Width > 1) || !(Demo3DSurface.Height > 1))
                return 16f / 9f;
            return (float)(Demo3DSurface.Width / Demo3DSurface.Height);
        }
    }

    /// <summary>
    /// The override, when set, wins over the live surface shape.
    /// </summary>
    private float FrameAspect => _frameAspectOverride ?? ScreenAspect;

    /// <summary>
    /// Divides each component by Cm; ToCm below multiplies by Cm, so the two are inverses.
    /// </summary>
    private static Vector3 ToM(RbfxVector3 v) => new Vector3(v.X / Cm, v.Y / Cm, v.Z / Cm);

    private static RbfxVector3 ToCm(Vector3 v) => new RbfxVector3(v.X * Cm, v.Y * Cm, v.Z * Cm);

    private sealed partial class SingerPickState
    {
        /// <summary>
        /// Back reference so the popup handlers can reach the page.
        /// </summary>
        public DemoPage Page;
        public int Marks;
        /// <summary>
        /// Marks that actually have lyric lines, as produced by MarksUsed.
        /// </summary>
        public IReadOnlySet<int> Used;
        public List<ActorStore.Actor> All;
        public List<PickItem> Items;
        public int Count;
        /// <summary>
        /// Actor id per slot, always four entries even when Count is smaller.
        /// </summary>
        public string[] Chosen;
        /// <summary>
        /// Stays null unless a choice is confirmed; PickSingersAsync returns it as is.
        /// </summary>
        public List<ActorStore.Actor> Result;
        public Popup Popup;
        public Label Title;
        public Label Hint;
        public VerticalStackLayout Slots;
    }
}
