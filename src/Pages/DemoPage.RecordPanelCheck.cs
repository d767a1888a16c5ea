/*
 * Runs the demo page's self-checks and exposes page state to outside checks. RecordCheckAsync
 * drives the recording panel from start to finish: it opens the panel, then either places a given
 * WAV file or records live while moving through the sentences on a timer. It then saves
 * screenshots of the panel, plays the take back, closes the panel, and logs the alignments and
 * caption cues of the reopened scene. The internal members give outside checks read access to the
 * panel's status and notes, the Japanese wording left on screen, how much of the forearm and hand
 * mesh is hidden, and a census of the scene's nodes. They also let those checks set the playback
 * clock directly.
 */
using System.Text.Json;
using NorroRia.Rbfx;
using NorroRia.Media;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using RbfxMauiHost.Native;
using NorroRia.Localization;

using System.Globalization;
using NorroRia.Motion;
using SixLabors.ImageSharp.PixelFormats;

using Plugin.Maui.Audio;

using System.Linq;
using SixLabors.Fonts;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Application = Microsoft.Maui.Controls.Application;
using Color = Microsoft.Maui.Graphics.Color;
namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // ----- 録音の確認（attach の「デモ用の録音で確認する」） -----
    private async Task RecordCheckAsync()
    {
        // Parsing and formatting use the invariant culture, so a seconds value such as "2.5" and
        // the logged times do not depend on the machine's locale.
        CultureInfo inv = CultureInfo.InvariantCulture;
        string sceneId = EnvOr("EVSALIA_SCENE", "demo_record");
        Log("[Record] ===== 録音の確認 開始 =====");
        // Every later step needs the panel open; if it fails to open, the status label is logged
        // and the check ends.
        if (!await OpenRecordPanelAsync(sceneId))
        {
            Log("[Record] NG 録音の区画を開けなかった: " + StatusLabel.Text);
            return;
        }

        // If a WAV path is given, that file is placed as the take and the live recording loop is
        // skipped entirely.
        string? wav = Environment.GetEnvironmentVariable("EVSALIA_RECORD_WAV");
        if (!string.IsNullOrEmpty(wav))
        {
            if (!PlaceRecording(wav, "渡した録音 " + System.IO.Path.GetFileName(wav)))
            {
                Log("[Record] NG " + RecordStatus.Text);
                return;
            }
        }
        else
        {
            // Defaults to 35 seconds, which is 70 half-second ticks in the loop below.
            double seconds = double.Parse(EnvOr("EVSALIA_RECORD_SECONDS", "35"), inv);
            if (!await StartRecordingAsync())
            {
                Log("[Record] NG 録り始められなかった: " + RecordStatus.Text);
                return;
            }
            Log("[Record] 合図：録り始めた（外から声を鳴らす）");
            // Steps of 0.5 are exact in binary, so t lands exactly on multiples of 5 and on 11.
            // Those are the points the modulo and equality tests below look for.
            for (double t = 0; t < seconds; t += 0.5)
            {
                await Task.Delay(500);
                // 5 秒ごとに次の文へ送る
                if (_recIndex < _recTexts!.Count - 1 && t > 0 && Math.Abs(t % 5) < 1e-6)
                {
                    // Calls the Next handler the same way a tap would. The index guard stops at
                    // the last sentence, and t > 0 skips the first tick. With 35 seconds and
                    // enough sentences, it advances at t = 5, 10, …, 30.
                    OnRecordNextClicked(null, EventArgs.Empty);
                    Log($"[Record] 次の文 → {_recIndex + 1}：{RecordCurrentText.Text}");
                }
                // When t reaches 11, 23 half-second delays have passed, so this screenshot is
                // taken about 11.5 seconds after recording starts.
                if (Math.Abs(t - 11) < 1e-6)
                    await CaptureRecordPanelAsync("録音中");
            }
            if (!await StopRecordingAsync())
            {
                Log("[Record] NG 止められなかった: " + RecordStatus.Text);
                return;
            }
        }

        Log("[Record] 区画の表示：" + RecordStatus.Text);
        await CaptureRecordPanelAsync("区切りの後");
        foreach (Label line in RecordLines.Children.OfType<Label>())
            Log("[Record]   " + line.Text);

        // Playback gets 1.2 seconds to start before the screenshot, so the logged state and
        // position show a take that is actually playing. Playback is stopped before the panel
        // closes.
        OnRecordPlayClicked(null, EventArgs.Empty);
        await Task.Delay(1200);
        await CaptureRecordPanelAsync("聞き直し中");
        Log($"[Record] 聞き直し：鳴っている={_recPlayer?.IsPlaying}・位置 {_recPlayer?.CurrentPosition:0.00} 秒（ボタン「{RecordPlayButton.Text}」・表示「{RecordCurrentIndex.Text}」）");
        StopRecordPlayback();

        // Closing with true is expected to open the scene; a null _player afterwards counts as
        // failure.
        await CloseRecordPanelAsync(true);
        if (_player == null)
        {
            Log("[Record] NG 場面を開けなかった: " + StatusLabel.Text);
            return;
        }
        foreach (var (name, result) in _lastAlignments)
            Log("[Record] 場面を開いたときの区切り（" + name + "）：" + ScriptAligner.Describe(result, null));
        Log(string.Format(inv, "[Record] 場面の長さ {0:0.00} 秒（after_audio）", _player.LengthSeconds));
        // Each cue goes on one row: kind left-aligned in 7 columns, id in 4, and start and end
        // times in 6 columns with two decimals.
        foreach (ScenePlayer.CaptionCue cue in _player.Captions)
            Log(string.Format(inv, "[Record]   {0,-7} {1,-4} {2,6:0.00}〜{3,6:0.00}秒 「{4}」",
                cue.Kind, cue.Id, cue.Start, cue.End, cue.Text));
        Log("[Record] ===== 録音の確認 終わり =====");
    }

    /// <summary>録音の区画を含む列を画像に撮り、一時フォルダへ保存する。</summary>
    private async Task CaptureRecordPanelAsync(string tag)
    {
        try
        {
            // Captures the whole column that holds the panel, not just the panel. Nothing happens
            // if the parent is not a visual element.
            if (RecordPanel.Parent is not VisualElement column)
                return;
            // A short wait before capturing, so the latest button and label texts are on screen.
            await Task.Delay(500);
            Log($"[Record] 区画の画（{tag}）：ボタン「{RecordToggleButton.Text}」「{RecordPlayButton.Text}」・表示「{RecordCurrentIndex.Text}」");
            var shot = await Microsoft.Maui.ViewExtensions.CaptureAsync(column);
            if (shot == null)
            {
                Log("[Record] 区画の画（" + tag + "）を撮れない");
                return;
            }
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evsalia_demo_record");
            Directory.CreateDirectory(dir);
            // The file name is built from the tag alone, so a later capture with the same tag
            // overwrites the earlier file.
            string path = System.IO.Path.Combine(dir, "録音の区画_" + tag + ".png");
            // Any failure while capturing or writing is caught and logged, so the record check
            // always carries on.
            await using (Stream src = await shot.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png, 100))
            {
                await using FileStream dst = File.Create(path);
                await src.CopyToAsync(dst);
            }
            Log($"[Record] 区画の画（{tag}）→ {path}（{shot.Width}×{shot.Height}）");
        }
        catch (Exception ex)
        {
            Log("[Record] 区画の画（" + tag + "）を撮れない: " + ex.Message);
        }
    }

    private static void SetButtonText(Button b, string text)
    {
        // Leaves the button untouched when its text already matches.
        if (b.Text != text)
            b.Text = text;
    }

    /// <summary>読み上げる文を区画の幅で折り返す。</summary>
    private string WrapForReading(string text)
    {
        // Before layout, the panel width is not positive, so the side column width is used
        // instead. Eight units are subtracted either way; a 320-wide panel wraps at 312.
        double size = RecordCurrentText.FontSize;
        double width = (RecordPanel.Width > 0 ? RecordPanel.Width : SideColumnWidth) - 8;
        // Uses the clip's language, or "ja" when no clip is set. Width is measured at the reading
        // label's current font size.
        List<string> lines = CaptionLayout.Wrap(text, _recClip?.Lang ?? "ja", (float)width,
            s => MeasureReadingWidth(s, size));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns an empty string when the status label has no text.
    /// </summary>
    internal string RecordStatusForCheck => RecordStatus.Text ?? "";

    internal IReadOnlyList<string> RecordNotesForCheck =>
        _recAlign?.Notes.Select(n => n.ToString()).ToList() ?? new List<string>();

    internal bool PlaceRecordingForCheck(string wav) =>
        PlaceRecording(wav, Str.Record_WhatPicked(System.IO.Path.GetFileName(wav)));

    /// <summary>録音の区画に表示されている文言のうち、台本・場面名・型名を除いても
    /// 和文が残るものを集める。</summary>
    internal List<string> RecordJapaneseForCheck()
    {
        // The script sentences, scene id and template names are removed from each text first, so
        // only the panel's own wording is judged. This assumes _recTexts is already filled.
        var known = new List<string>(_recTexts!);
        if (_recSceneId != null)
            known.Add(_recSceneId);
        if (_tplCatalog != null)
            known.AddRange(_tplCatalog.Templates.Select(t => t.Name));

        var found = new List<string>();
        foreach (var element in RecordPanel.GetVisualTreeDescendants())
        {
            // The current sentence is skipped because it shows script text.
            if (ReferenceEquals(element, RecordCurrentText))
                continue;
            string? shown = element switch
            {
                Label { IsVisible: true } label => label.Text,
                Button { IsVisible: true } button => button.Text,
                _ => null,
            };
            if (string.IsNullOrEmpty(shown))
                continue;
            string rest = shown;
            // Empty strings are filtered out because string.Replace throws on an empty oldValue.
            foreach (string k in known.Where(d => d.Length > 0))
                rest = rest.Replace(k, "", StringComparison.Ordinal);
            if (HasJapanese(rest) || JapaneseMarks.IsMatch(rest))
                found.Add(shown);
        }
        return found;
    }

    internal async Task ScrollToRecordStatusForCheck()
    {
        // Walks up to the nearest enclosing ScrollView. If there is none, only the settling delay
        // runs.
        Element? parent = RecordStatus.Parent;
        while (parent != null && parent is not ScrollView)
            parent = parent.Parent;
        if (parent is ScrollView scroll)
            await scroll.ScrollToAsync(RecordStatus, ScrollToPosition.Center, false);
        await Task.Delay(400);
    }

    /// <summary>前腕・手の三角形がどれだけ隠されているか、手が腕からどれだけ離れているかを調べる。</summary>
    internal ArmsProbe? ProbeArmsForCheck()
    {
        // Returns null when the body has no skin or no pose.
        var skin = _scene.BodySkin;
        if (skin == null)
            return null;
        var pose = _scene.BodyPose;
        if (pose == null)
            return null;

        var dead = pose.DeadBones();
        // The forearm set is the union of both lower-arm subtrees. Each hand set is found inside
        // its own side's subtree.
        HashSet<int> lowerL = skin.Subtree("Lower_arm_L");
        HashSet<int> lowerR = skin.Subtree("Lower_arm_R");
        var forearms = new HashSet<int>(lowerL);
        forearms.UnionWith(lowerR);
        HashSet<int> handL = HandBoneSet(skin, lowerL);
        HashSet<int> handR = HandBoneSet(skin, lowerR);

        // 頂点ごとに一番重いボーン
        int nv = skin.VertexCount;
        // Four weights per vertex are stored at v*4+k, and the heaviest one wins. For weights 0.2,
        // 0.7, 0.1, 0 the bone in slot 1 is chosen. Ties keep the earlier slot. A vertex with
        // all-zero weights gets -1, which belongs to no set.
        int[] dom = new int[nv];
        for (int v = 0; v < nv; v++)
        {
            int best = -1;
            float bestWeight = 0f;
            for (int k = 0; k < 4; k++)
            {
                float w = skin.BoneWeights[v * 4 + k];
                if (w > bestWeight)
                {
                    bestWeight = w;
                    best = skin.BoneIndices[v * 4 + k];
                }
            }
            dom[v] = best;
        }

        bool[]? hidden = _scene.HiddenBodyTriangles;
        var idx = skin.Indices;
        int armTris = 0, armHidden = 0, handTris = 0, handHidden = 0;
        // A triangle counts as forearm only if all three of its dominant bones are forearm bones.
        // It counts as hand if all three are hand bones of either side, even mixed. A missing or
        // too-short hidden array counts the triangle as visible.
        for (int i = 0; i + 2 < idx.Length; i += 3)
        {
            int b0 = dom[(int)idx[i]];
            int b1 = dom[(int)idx[i + 1]];
            int b2 = dom[(int)idx[i + 2]];
            if (!forearms.Contains(b0) || !forearms.Contains(b1) || !forearms.Contains(b2))
                continue;
            bool isHidden = hidden != null && i / 3 < hidden.Length && hidden[i / 3];
            armTris++;
            if (isHidden)
                armHidden++;
            bool inHand = (handL.Contains(b0) || handR.Contains(b0))
                       && (handL.Contains(b1) || handR.Contains(b1))
                       && (handL.Contains(b2) || handR.Contains(b2));
            if (inHand)
            {
                handTris++;
                if (isHidden)
                    handHidden++;
            }
        }

        // Hand centres come from the evaluated pose. Each gap is that centre's distance to the
        // combined upper-arm triangles of both sides.
        var pts = pose.Evaluate();
        System.Numerics.Vector3 centerL = HandCenter(handL, nv, dom, pts);
        System.Numerics.Vector3 centerR = HandCenter(handR, nv, dom, pts);
        var arm = new HashSet<int>(skin.Subtree("Upper_arm_L"));
        arm.UnionWith(skin.Subtree("Upper_arm_R"));
        double[] gaps = { DistanceToArm(centerL, arm, dom, idx, pts), DistanceToArm(centerR, arm, dom, idx, pts) };

        return new ArmsProbe(armTris, armHidden, handTris, handHidden, gaps[0], gaps[1], centerL, centerR,
            string.Join("+", _garments))
        {
            HandBones = handL.Count + handR.Count,
            DeadBones = dead.Item1 + (dead.Item2 ? 1 : 0),
        };
    }

    /// <summary>場面のノード数・モデル数と、ルート直下の子ノードの一覧。</summary>
    internal SceneCensus CensusForCheck()
    {
        // Counts all descendants of a node, not the node itself. Below depth 64, or where the
        // child query returns a non-zero status, a branch adds nothing.
        int Descendants(ulong node, int depth)
        {
            if (depth > 64 || (int)RbfxBridge.NodeGetChildrenList(node, out List<ulong> children) != 0)
                return 0;
            int count = children.Count;
            foreach (ulong child in children)
                count += Descendants(child, depth + 1);
            return count;
        }

        RbfxBridge.SceneGetNodeCount(out uint nodeCount);
        // A failed type count is reported as -1, so it can be told apart from a real zero.
        int animated = (int)RbfxBridge.SceneGetComponentCountByType("AnimatedModel", out uint animatedCount) == 0 ? (int)animatedCount : -1;
        int statics = (int)RbfxBridge.SceneGetComponentCountByType("StaticModel", out uint staticCount) == 0 ? (int)staticCount : -1;
        var roots = new List<string>();
        if ((int)RbfxBridge.SceneGetRootChildCount(out uint rootCount) == 0)
        {
            for (uint r = 0; r < rootCount; r++)
            {
                if ((int)RbfxBridge.SceneGetRootChildHandleByIndex(r, out ulong handle) != 0)
                    continue;
                RbfxBridge.NodeGetName(handle, out var name);
                RbfxBridge.NodeGetEnabledEffective(handle, out int enabled);
                // Each entry reads as name, an off marker when the node is not effectively
                // enabled, then the descendant count. An unnamed, disabled node with three
                // descendants gives "(名無し)(切)[3]".
                roots.Add((string.IsNullOrEmpty(name) ? "(名無し)" : name)
                    + (enabled != 0 ? "" : "(切)")
                    + $"[{Descendants(handle, 0)}]");
            }
        }
        // Ordinal sorting keeps the listing in the same order on every run and locale.
        roots.Sort(StringComparer.Ordinal);
        return new SceneCensus((int)nodeCount, animated, statics, roots);
    }

    /// <summary>
    /// Always captures at scale 1.0.
    /// </summary>
    internal Task<byte[]> CaptureSquareForCheck(int size, double t) => CaptureSquareAsync(size, t, 1.0);

    internal static double TailorSpinSecondsForCheck => TailorSpinSeconds;

    internal void SetClockForCheck(double t)
    {
        // The player is evaluated at t and the body pose is applied at once, so the scene matches
        // the clock without the playback loop. Without a player, only the clock changes.
        _clock = t;
        if (_player != null)
        {
            _animator.Apply(_player.Evaluate(t, 0, null, 0, 1, 0));
            _scene.ApplyBodyPoseNow();
        }
    }
}
