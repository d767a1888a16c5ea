/*
 * Works out which body triangles worn items hide, rebuilds the scene off the UI thread when that
 * set changes, then re-adds each item's shell and card parts and reports the outcome as status
 * text. SwitchItemsAsync builds the mask with HiddenByShells and OrHidden, compares it with
 * _lastHiddenBody through SameHidden, and calls ReassembleAsync only when it differs. _scene,
 * _lastHiddenBody, _lastShells and _lastCards are shared state updated in that order, so parts are
 * added only after the scene they join exists. The static Rigid checks rerun a build delegate and
 * return a one-line summary of how many reruns differed and where.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

/// <summary>
/// 身体のかたちの確かめの画面。
/// </summary>
public partial class DemoPage
{
    /// <summary>
    /// 肌を隠す物の殻が覆う三角形を併せた印にする。三角形の数が身体と合わない
    /// 殻は数えない。
    /// </summary>
    private static bool[] HiddenByShells(
        List<(AppearanceItem Item, BodyShellBuilder.Shell Shell)> shells, int triangleCount)
    {
        // Stays null until a qualifying shell is found, so the result is null (meaning nothing
        // hidden) when no item hides skin.
        bool[] result = null;
        foreach (var (item, shell) in shells)
        {
            var spec = item.Shell;
            if (spec == null || !spec.HidesSkin) continue;
            // A mask of another length would index the wrong triangles, so such a shell adds
            // nothing rather than failing.
            if (shell.CoveredTriangle.Length != triangleCount) continue;
            result ??= new bool[triangleCount];
            // Masks are OR-ed, so a triangle covered by any skin-hiding item stays hidden; for
            // example [T,F,F] and [F,F,T] give [T,F,T].
            for (int t = 0; t < triangleCount; t++)
                result[t] |= shell.CoveredTriangle[t];
        }
        return result;
    }

    private static bool[] OrHidden(bool[] a, bool[] b)
    {
        // A null side means nothing hidden, so the other mask is returned as is, without copying.
        if (a == null) return b;
        if (b == null) return a;
        // On a length mismatch the first mask wins and b is dropped.
        if (a.Length != b.Length) return a;
        var result = new bool[a.Length];
        for (int t = 0; t < result.Length; t++)
            result[t] = a[t] || b[t];
        return result;
    }

    private static bool SameHidden(bool[] a, bool[] b)
    {
        // Null and all-false masks both count as nothing hidden, so null against [false,false]
        // compares equal and no rebuild is triggered.
        bool any(bool[] v) => v != null && v.Any(x => x);
        if (!any(a) && !any(b)) return true;
        // When either side hides something, both must have the same length and identical entries.
        return any(a) && any(b) && a.Length == b.Length && a.AsSpan().SequenceEqual(b);
    }

    /// <summary>
    /// いじる印が変わったとき、板が生み直してあるなら、身体を生み直してから
    /// つなぎ直す。途中で替わった分は、それが終わってからもう一度だけやる。
    /// </summary>
    private async Task<bool> ReassembleAsync(ScenePlayer player, bool[] hidden)
    {
        // The parameter never changes, so after the first pass this repeats only if other code
        // replaced _lastHiddenBody during the await; it is then set back to hidden and the scene
        // is rebuilt once more.
        while (!SameHidden(_lastHiddenBody, hidden))
        {
            // Recorded before the await so that a concurrent call sees this mask as already
            // applied.
            var previous = _lastHiddenBody;
            _lastHiddenBody = hidden;
            // _scene is replaced on the calling thread by a new assembler that copies every part of
            // the current one and differs only in hidden; only the build runs on the worker thread.
            var scene = _scene = new SceneAssembler(
                _scene.Template,
                builder: _scene.Builder,
                correspondence: _scene.Correspondence,
                pattern: _scene.Pattern,
                shoes: _scene.Shoes,
                accessories: _scene.Accessories,
                groom: _scene.Groom,
                cloth: _scene.Cloth,
                bodySkin: _scene.BodySkin,
                bodyRepresentative: _scene.BodyRepresentative,
                burn: _scene.Burn,
                burnOut: _scene.Burn?.OutsideSkin,
                hidden: hidden);
            var spec = await Task.Run(() => Template.Build(scene));
            // If the page's player was swapped while building, the result belongs to a stale scene
            // and is dropped.
            if (player != _player)
                return false;
            EnsureRenderer();
            (PartSpec Spec, string Label) stage;
            try
            {
                stage = AddMainPart(spec);
            }
            catch (Exception ex)
            {
                // A failed main part ends the rebuild with the error in the status label; the
                // caller returns that label text as its message.
                _lastHiddenBody = previous;
                StatusLabel.Text = NorroRia.Localization.Str.Main_SceneNotBuilt(Main.ShortenError(ex.Message));
                return false;
            }
            StatusLabel.Text = Str.Main_StageReady(
                SceneChooserPage.NameOf(SceneDefaults.DemoId), Main.ScatterSummary(spec), stage.Label);
        }
        return true;
    }

    private async Task<(bool Ok, string Message)> SwitchItemsAsync()
    {
        var player = _player;
        if (player == null || _scene.BodySkin == null)
            return (false, Str.Main_SceneNotOpen);

        var shells = BuildShells(_scene.BodySkin);
        // Three indices make one triangle; for example 3000 indices give a mask of 1000 entries.
        bool[] hidden = HiddenByShells(shells,
            _scene.BodySkin.Indices.Length / 3);
        // Unless the variable is exactly "0", the cloth mask and the shell mask are merged; an
        // unset variable also merges, since null differs from "0".
        var toBody = Environment.GetEnvironmentVariable("ATOI_GARMENT_FIX") != "0"
            ? OrHidden(_lastClothHidden, hidden) : _lastClothHidden;
        bool reassembled = false;
        if (!SameHidden(toBody, _lastHiddenBody))
        {
            // A failed or abandoned rebuild stops the switch before any shells or cards are added.
            if (!await ReassembleAsync(player, toBody))
                return (false, StatusLabel.Text);
            reassembled = true;
        }
        else
        {
            // Without a rebuild the old shells are still in the scene and must be removed before
            // new ones are added below.
            _scene.RemoveShells();
        }
        _lastShells = shells;
        _lastCards = BuildCards();
        var notes = new List<string>();
        foreach (var (item, shell) in shells)
            notes.Add(AddShellPart(item, shell).Item2);

        // 板の上の模様も足し直す。
        foreach (var (item, spec) in _lastCards)
            notes.Add(AddCardsPart(item, spec).Item2);
        ApplyHairHide();
        _scene.UpdateGarment(_clock);

        if (_crowd.Count > 0)
        {
            // An empty item list marks the crowd's items as off before the crowd switch runs.
            _itemsOff = _items.Count == 0;
            notes.Add(Str.Main_OtherPeopleNote(await SwitchCrowdItemsAsync()));
        }

        string news = reassembled ? Str.Main_ItemsNoteReassembled(ItemsLabel) : ItemsLabel;
        // With no notes, the Main_NoShells text stands in for the list.
        return (true, $"{news}／{string.Join("／", notes.DefaultIfEmpty(Str.Main_NoShells))}");
    }

    /// <summary>
    /// 作り直してもまとまる点がまるきり動かないかと、右の縁の筒だけを何度も
    /// 解き直しても同じ値になるか、その 1 回目が元の回のフレームと合うか。
    /// </summary>
    private static string RigidFitCheck(
        Func<(BodyShellBuilder.Shell Frames, BodyShellBuilder.Shell Plate, BodyShellBuilder.Shell Paste, GlassesBuilder.Fit Fit)> build,
        (BodyShellBuilder.Shell Frames, BodyShellBuilder.Shell Plate, BodyShellBuilder.Shell Paste, GlassesBuilder.Fit Fit) first,
        RigidSpec rigid)
    {
        // The first build is summarised as a whole and again for its frames and its paste shell
        // alone.
        var report = new System.Text.StringBuilder(
            $"元の回 {ShellHash(first.Frames, first.Plate, first.Paste)}（フレーム {ShellHash(first.Frames)}・パッド {ShellHash(first.Paste)}）");
        var firstParts = GlassesFitParts(first.Fit);
        int moved = 0;
        string whereMoved = null;
        var reruns = new List<string>();
        // Each rebuild is compared with the first fit record by record; only the first differing
        // place is kept for the report.
        for (int n = 0; n < RigidRepeat; n++)
        {
            var again = build();
            reruns.Add(ShellHash(again.Frames, again.Plate, again.Paste));
            var parts = GlassesFitParts(again.Fit);
            var who = FirstDifference(firstParts, parts);
            if (who != null) { moved++; whereMoved ??= who; }
        }
        report.Append($"／作り直し {string.Join(",", reruns)}／合わせ {moved}/{RigidRepeat} 回違う{(whereMoved == null ? "" : "（" + whereMoved + "）")}");

        var spec = rigid.Glasses;
        int tubeSides = spec.TubeSides;
        // trim is the rim radius divided by 10 and is the same value in every tube
        // solve below.
        float trim = (float)(spec.RimRadiusMm / 10.0);
        // Number of tube vertices expected: one ring of tubeSides per outline point, for example
        // 40 points times 8 sides gives 320.
        int floats = first.Fit.OutlineR.Length * tubeSides;

        int rimMoved = 0, rimOnFrame = 0;
        string firstRimAt = null;
        float[] firstRim = null;
        // Runs at least twice; run 0 is the reference, so with RigidRepeat 3 there are 6 runs and
        // 5 comparisons.
        for (int k = 0; k < Math.Max(2, RigidRepeat * 2); k++)
        {
            var rims = new List<Vector3>();
            var idx = new List<uint>();
            GlassesBuilder.Tube(rims, idx, first.Fit.OutlineR, trim, tubeSides,
                closed: true, caps: false, fixedNormal: first.Fit.Forward);
            var got = rims.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray();
            if (k == 0)
            {
                firstRim = got;
                // Only run 0 is checked against the frames' rest positions, for as many vertices
                // as both sides hold.
                for (int q = 0; q < Math.Min(floats, rims.Count); q++)
                    if ((float)first.Frames.RestCm[q].X != rims[q].X
                        || (float)first.Frames.RestCm[q].Y != rims[q].Y
                        || (float)first.Frames.RestCm[q].Z != rims[q].Z)
                        rimOnFrame++;
            }
            else
            {
                // Each run stops at its first differing float and records the vertex as q / 3.
                for (int q = 0; q < got.Length; q++)
                    if (BitConverter.SingleToInt32Bits(got[q]) != BitConverter.SingleToInt32Bits(firstRim[q]))
                    {
                        rimMoved++;
                        firstRimAt ??= $"頂点 {q / 3}";
                        break;
                    }
            }
        }
        report.Append($"／右の縁の筒だけ解き直す：{rimMoved}/{Math.Max(2, RigidRepeat * 2) - 1} 回違う{(firstRimAt == null ? "" : "（最初 " + firstRimAt + "）")}・1 回目と元の回のフレームの違う頂点 {rimOnFrame}/{floats}");
        return report.ToString();
    }

    /// <summary>
    /// ある物を作る動作を通した記録が、もう一度通すたびに変わらないか（値を
    /// ビット列でつき合わせる）。
    /// </summary>
    private static string RigidRecordCheck(Action build)
    {
        // Counts floats whose bit patterns differ; a has to be no longer than b.
        string Short(float[] a, float[] b)
        {
            int n = 0;
            for (int i = 0; i < a.Length; i++)
                if (BitConverter.SingleToInt32Bits(a[i]) != BitConverter.SingleToInt32Bits(b[i]))
                    n++;
            return $"{n}/{a.Length} 個違う";
        }

        var first = RecordGlassesBuild(build);
        int anyChanged = 0;
        string whatChanged = null;
        for (int run = 0; run < RigidRepeat; run++)
        {
            var again = RecordGlassesBuild(build);
            string change = null;
            // A different record count is reported on its own, without comparing contents.
            if (again.Count != first.Count)
                change = $"記録の数 {first.Count}/{again.Count}";
            else
                for (int p = 0; p < first.Count && change == null; p++)
                {
                    var (name, a) = first[p];
                    var b = again[p].Item2;
                    if (a.Length != b.Length)
                    {
                        change = $"{name} の長さ {a.Length}/{b.Length}";
                        break;
                    }
                    // Bit-pattern comparison counts even a sign change of zero or a different NaN
                    // as a difference.
                    for (int i = 0; i < a.Length; i++)
                        if (BitConverter.SingleToInt32Bits(a[i]) != BitConverter.SingleToInt32Bits(b[i]))
                        {
                            int n = 0;
                            float m = 0;
                            // On the first differing value the whole record is rescanned for the
                            // count and the largest absolute gap.
                            for (int j = 0; j < a.Length; j++)
                                if (BitConverter.SingleToInt32Bits(a[j]) != BitConverter.SingleToInt32Bits(b[j]))
                                {
                                    n++;
                                    m = Math.Max(m, Math.Abs(a[j] - b[j]));
                                }
                            change = FormattableString.Invariant(
                                $"記録 {p}「{name}」の点 {i / 3} の {"xyz"[i % 3]}：{a[i]:R} ≠ {b[i]:R}（この記録で {n}/{a.Length} 個違う・最大 {m:G4}）／前の記録「{(p > 0 ? first[p - 1].Item1 : "なし")}」");
                            // Only records named with 頂点, from index 3 on, also report the two
                            // records just before them.
                            if (!name.Contains("頂点") || p < 3)
                                break;
                            change += "／この筒の接線・基準 " + Short(first[p - 2].Item2, again[p - 2].Item2) + "・" + Short(first[p - 1].Item2, again[p - 1].Item2);
                            break;
                        }
                }
            if (change != null)
            {
                anyChanged++;
                whatChanged ??= change;
            }
        }
        return $"記録 {first.Count} 個・{first.Sum(p => p.Item2.Length):N0} 値：{anyChanged}/{RigidRepeat} 回違う{(whatChanged == null ? "" : "（" + whatChanged + "）")}";
    }

    /// <summary>
    /// 作り直した殻の値が、同じスレッドでも別のスレッドでも元の回と変わらないか。
    /// </summary>
    private static string RigidRepeatCheck(
        Func<BodyShellBuilder.Shell[]> build, BodyShellBuilder.Shell[] first)
    {
        var expected = ShellBits(first);
        // The same comparison runs on the calling thread and then on a pool thread; .Result blocks
        // until the second finishes.
        return $"値 {expected.Length:N0} 個：" + RepeatCheckOn(build, first, expected, "同じスレッド")
            + "／" + Task.Run(() => RepeatCheckOn(build, first, expected, "別のスレッド")).Result;
    }
}
