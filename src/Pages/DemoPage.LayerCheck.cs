/*
 * Runs a scripted check of the layering screen and records results through the logger under the
 * LayerCheck tag. RunLayerCheckAsync empties a scratch image folder, opens the first sample actor
 * from the actor hub and waits for the screen to start and for _tailor to be set. It then shows
 * the wear tab and hands over to LayerStepsAsync. HHold pauses playback at each requested time and
 * reads bone rotations, the Root position and morph weights. A finally block always unfreezes,
 * returns home and logs the OK/NG totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using NorroRia.Rbfx;
using NorroRia.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>
/// 仕立ての自動点検（動作検証用・本番には寄せない）。
/// アクターの棚で先頭を開き、仕立ての画面で各段を流しながら、骨の状態を数字で記録する。
/// 画は一時の置き場（OSの一時領域・毎回消す）へ保存する。
/// LayerCheck タグで logger から丸ごと引く。
/// </summary>
public partial class DemoPage : RbfxHostPage
{
    /// <summary>点検を通しで走らせ、最後に OK/NG の数をまとめて記録する。</summary>
    public static async Task RunLayerCheckAsync()
    {
        // The folder sits under the OS temp area and is emptied on every run, so it only holds
        // this run's images.
        _hshots = Path.Combine(Path.GetTempPath(), "evsalia_layer_fabric");
        Directory.CreateDirectory(_hshots);
        // Only files directly inside the folder are deleted; subfolders stay.
        foreach (var old in Directory.GetFiles(_hshots))
            File.Delete(old);
        HLog($"[LayerCheck] ===== 開始：{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString} =====");
        DemoPage demo = null;
        try
        {
            try
            {
                await Task.Delay(1500);
                var actor = (await ActorStore.SamplesAsync())[0];
                await Shell.Current.GoToAsync("//actor");
                if (!await HWait(() => Shell.Current.CurrentPage is ActorHubPage, 20))
                {
                    HNg("アクターの一覧へ行けない");
                    return;
                }
                await Task.Delay(1500);
                var started = new TaskCompletionSource<string>();
                // The completion source must be stored before OpenAsync runs, so the start result
                // can reach it.
                TailorStarted = started;
                await ((ActorHubPage)Shell.Current.CurrentPage).OpenAsync(actor.Id);
                // Waits at most 600000 ms (ten minutes). Instance must also be non-null, or the
                // run counts as failed.
                if (await Task.WhenAny(started.Task, Task.Delay(600000)) != started.Task || Instance is not { } opened)
                {
                    HNg("仕立ての画面が開かない");
                    return;
                }
                demo = opened;
                if (!await HWait(() => demo._tailor != null, 160))
                {
                    HNg("仕立ての画面が用意できない");
                    return;
                }
                // The started task has already finished here, so Result does not block.
                HOk($"仕立ての画面（{actor.Id}）：{started.Task.Result}");
                demo.ShowTabForCheck("a_wear");
                await Task.Delay(1200);
                await demo.LayerStepsAsync();
            }
            catch (Exception ex)
            {
                HNg($"例外：{ex}");
            }
        }
        finally
        {
            // Runs after early returns and exceptions too, but cleans up only if the screen became
            // ready.
            if (demo != null && demo._tailor != null)
            {
                demo.ThawForCheck();
                TailorNameForCheck = "使わない";
                demo.PressBackHome();
                // A null anywhere in the location chain becomes an empty string, which never
                // matches "//actor".
                await HWait(() => (Shell.Current?.CurrentState?.Location?.OriginalString ?? "").StartsWith("//actor", StringComparison.Ordinal), 20);
                TailorNameForCheck = null;
            }
            HLog("[LayerCheck] 画の置き場：" + _hshots);
            HLog($"[LayerCheck] まとめ：OK {_hok}・NG {_hng}");
            HLog("[LayerCheck] ===== 終わり =====");
        }
    }

    /// <summary>指定した時刻ごとに止めて、骨の名前→向き・ルートの位置・モーフの重みを拾って返す。</summary>
    async Task<Dictionary<double, (Dictionary<string, Quaternion> Bones, Vector3 Root, Dictionary<string, float> Morphs)>> HHold(IEnumerable<double> times)
    {
        var got = new Dictionary<double, (Dictionary<string, Quaternion>, Vector3, Dictionary<string, float>)>();
        foreach (var t in times)
        {
            // Stopping playback first keeps the clock at t while the pose is read.
            _running = false;
            _clock = t;
            await Task.Delay(150); // 止めた時刻の姿が反映されるのを待つ
            var bones = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
            // A bone whose rotation read fails is left out of the map, not stored as identity.
            foreach (var (n, h) in _scene.BoneNodes)
                if (RbfxBridge.NodeGetRotation(h, out var q) == RbfxApiResult.Ok)
                    bones[n] = new Quaternion(q.X, q.Y, q.Z, q.W);
            // If there is no Root node or the read fails, Vector3.Zero is recorded.
            var root = _scene.BoneNodes.TryGetValue("Root", out var rh) && RbfxBridge.NodeGetPosition(rh, out var rv) == RbfxApiResult.Ok
                ? new Vector3(rv.X, rv.Y, rv.Z) : Vector3.Zero;
            var morphs = new Dictionary<string, float>(StringComparer.Ordinal);
            // The morph index m is passed as the native index, so MorphNames order must match the
            // model's morph order.
            for (int m = 0; m < _scene.MorphNames.Count; m++)
                if (RbfxBridge.AnimatedModelGetMorphWeight(_scene.BodyModel, (uint)m, out var w) == RbfxApiResult.Ok)
                    morphs[_scene.MorphNames[m]] = w;
            // A repeated time overwrites the earlier sample for that key.
            got[t] = (bones, root, morphs);
        }
        return got;
    }
}
