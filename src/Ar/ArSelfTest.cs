/*
 * Runs a fixed set of checks over the AR math, placement and pose-sync types and returns one named
 * pass/fail Result for each, with a readable detail string. Projection checks project random
 * points with ArMath.ProjectAr and with ArMath.ProjectRbfx, after mapping camera and points
 * through ToRbfxCamera and ToRbfxPoint, and round-trip points through FromRbfxPoint. Matrix checks
 * build view matrices from a known quaternion and eye, in both row-major and column-major form,
 * and require CameraFromView to recover them. Placement and sync checks drive ArPlacement and
 * ArPoseSync through scripted timelines in which each call's time and order decide the expected
 * outcome.
 */
using System.Numerics;

namespace NorroRia.Ar;

/// <summary>
/// 仕掛け同士の写しを試すためのもの（ふだんは動かさない）
/// ----------------------------------------------------------------------
/// 写しが合っているかは、画面の上で目で見ても分からない。
/// 映像に合わせた時の数式（ar_plane.js）と RBFX の側とで、
/// **同じ点を写した時に同じ位置へ行くか**で確かめる。
/// </summary>
public static class ArSelfTest
{
    /// <summary>
    /// Ok is the pass flag; Detail holds the measured figures so a failure can be read without a
    /// debugger.
    /// </summary>
    public sealed record Result(string Name, bool Ok, string Detail);

    public static List<Result> Run()
    {
        var res = new List<Result>();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // A fixed seed makes every run draw the same poses and points, so a failure can be
        // reproduced exactly.
        var rnd = new Random(20261121);
        float Rf(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

        // --- 1. 投影：映像に合わせた字（ar_plane.js の projection / view）で写した位置と、
        // RBFX の側で写した位置が合うか。
        // RBFX のほうは ToRbfxCamera / ToRbfxPoint で同じ状態へ写したものを使う。
        // 主点のずれを入れない場合も一緒に見る：入れない時はずれが出るので、入れた時の
        // 合い方と比べて、主点を入れることの利き目が分かる。
        foreach (float K in new[] { 1f, 0.25f })
        {
            // worst and worstShifted track maxima from 0, while worstNoShift tracks the smallest
            // gap without the principal-point shift, so it starts at double.MaxValue.
            double worst = 0, worstShifted = 0, worstNoShift = double.MaxValue;
            int n = 0;
            // 400 random poses with 5 points each give up to 2000 samples for each scale K.
            for (int t = 0; t < 400; t++)
            {
                var Tx = new Vector3(Rf(-2f, 2f), Rf(-1.5f, -0.5f), Rf(-3f, 0f));
                float yawTx = Rf(-MathF.PI, MathF.PI);
                // 向き：ふつうの向き列を正規化して並びを掛けたもの
                var q = Quaternion.Normalize(new Quaternion(Rf(-1, 1), Rf(-1, 1), Rf(-1, 1), Rf(-1, 1)));
                Vector3 r = Vector3.Transform(Vector3.UnitX, q);      // 画面の右
                Vector3 u = Vector3.Transform(Vector3.UnitY, q);      // 上
                Vector3 fwd = -Vector3.Transform(Vector3.UnitZ, q);   // 前は −Z
                // The eye sits 0.8 to 1.8 above Tx and within ±1 sideways, which keeps it above
                // the origin's floor.
                Vector3 C = Tx + new Vector3(Rf(-1, 1), Rf(0.8f, 1.8f), Rf(-1, 1)); // 目（カメラ）
                float p11 = Rf(1.5f, 3.2f), aspect = Rf(0.45f, 2.2f);
                float p00 = p11 / aspect;
                float p02 = Rf(-0.05f, 0.05f), p12 = Rf(-0.08f, 0.08f);

                var rbfCam = ArMath.ToRbfxCamera(C, r, u, fwd, Tx, yawTx, K, 100f);
                float fovYdeg = ArMath.FovYDeg(p11);
                Vector2 projOffset = ArMath.ProjectionOffset(p02, p12);

                for (int s = 0; s < 5; s++)
                {
                    // Points lie 0.5 to 5 along the viewing direction with up to ±1 offset along
                    // right and up, so most fall in front of the camera.
                    var P = C + fwd * Rf(0.5f, 5f)
                             + r * Rf(-1f, 1f) + u * Rf(-1f, 1f);
                    var arp = ArMath.ProjectAr(P, C, r, u, fwd, p00, p11, p02, p12);
                    var rbf = ArMath.ProjectRbfx(ArMath.ToRbfxPoint(P, Tx, yawTx, K, 100f),
                        rbfCam, fovYdeg, aspect, projOffset);
                    // 主点のずれを実値で調べるための RBFX の転写（0,0 を入れる）
                    var rbfNs = ArMath.ProjectRbfx(ArMath.ToRbfxPoint(P, Tx, yawTx, K, 100f),
                        rbfCam, fovYdeg, aspect, Vector2.Zero);
                    // Either projection may return null; a sample is counted in n only when all
                    // three projections return a value.
                    if (arp is { } ab && rbf is { } rb && rbfNs is { } rn)
                    {
                        n++;
                        worst = Math.Max(worst, Vector2.Distance(ab, rb));
                        double dNs = Vector2.Distance(ab, rn);
                        worstShifted = Math.Max(worstShifted, dNs);
                        worstNoShift = Math.Min(worstNoShift, dNs);
                        // 大きさも合っているか：写し終わった先の点を場面へ戻して確かめる
                        var back = ArMath.FromRbfxPoint(ArMath.ToRbfxPoint(P, Tx, yawTx, K, 100f),
                            Tx, yawTx, K, 100f);
                        // The round-trip error in scene units is scaled by 1e-3 before it joins
                        // the screen-space maximum, so it is held to a looser bound against the
                        // same 1e-4 limit.
                        worst = Math.Max(worst, Vector3.Distance(back, P) * 1e-3);
                    }
                }
            }
            res.Add(new($"写し（大きさ {K.ToString(inv)}）",
                worst < 1e-4, string.Create(inv, $"{n} 点で画面の位置の差 最大 {worst:0.0e0}（正規化デバイス座標）")));
            // This check passes only if even the closest unshifted projection is off by more than
            // 1e-4, which shows the shift has a measurable effect.
            res.Add(new($"主点のずれを入れない時の差（大きさ {K.ToString(inv)}）",
                worstNoShift > 1e-4,
                string.Create(inv, $"{worstNoShift:0.0000}〜{worstShifted:0.0000}（入れれば 0）")));
        }

        // --- 1'. ビュー行列から戻した姿勢で写した時に、同じ位置へ行くか
        // （「目と、胸の前に見る向きを 4 × 4 の行列へ併せたもの」から向きの並びと目を戻す）
        {
            var q = Quaternion.Normalize(new Quaternion(0.2f, -0.5f, 0.1f, 0.8f));
            var pos = new Vector3(0.3f, 1.4f, -0.7f);
            Vector3 r = Vector3.Transform(Vector3.UnitX, q), u = Vector3.Transform(Vector3.UnitY, q),
                    f = Vector3.Transform(Vector3.UnitZ, q);
            // ビュー行列＝「目を逆へさせて、世の中の軸の並びから理に当たる軸の並びへ回す」
            var view = new float[4, 4];
            // Each camera axis becomes one row of the rotation part, and the fourth column holds
            // −dot(axis, eye), so the matrix maps the eye to the origin.
            Vector3[] ax = { r, u, f };
            for (int a = 0; a < 3; a++)
            {
                view[a, 0] = ax[a].X; view[a, 1] = ax[a].Y; view[a, 2] = ax[a].Z;
                view[a, 3] = -Vector3.Dot(ax[a], pos);
            }
            view[3, 3] = 1f;
            var back = ArMath.CameraFromView((i, j) => view[i, j]);
            // Forward is compared with −f because the camera looks along its local −Z.
            double d = Vector3.Distance(back.Position, pos) + Vector3.Distance(back.Right, r)
                     + Vector3.Distance(back.Up, u) + Vector3.Distance(back.Forward, -f);
            res.Add(new("ビュー行列から戻す", d < 1e-5, string.Create(inv, $"差 {d:0.0e0}")));
        }

        // --- 1''. ARCore のビュー行列（列優先）から戻す時に向きと主点のずれが戻るか
        // 投影の 4 × 4 を列優先の 16 個の実数で作り、読み直して戻す
        {
            var q = Quaternion.Normalize(new Quaternion(-0.3f, 0.4f, 0.2f, 0.85f));
            var pos = new Vector3(-0.4f, 1.3f, 0.9f);
            Vector3 r = Vector3.Transform(Vector3.UnitX, q), u = Vector3.Transform(Vector3.UnitY, q),
                    f = Vector3.Transform(Vector3.UnitZ, q);
            var viewRaw = new float[16];
            Vector3[] ax = { r, u, f };
            for (int a = 0; a < 3; a++)
            {
                // In column-major order index col*4+row, so these writes produce the same matrix
                // as the row-major loop above.
                viewRaw[a] = ax[a].X; viewRaw[4 + a] = ax[a].Y; viewRaw[8 + a] = ax[a].Z;
                viewRaw[12 + a] = -Vector3.Dot(ax[a], pos);
            }
            viewRaw[15] = 1f;
            var view = ArMath.RowMajorFromColumnMajor(viewRaw); // 直す側で戻す
            var back = ArMath.CameraFromView((i, j) => view[i * 4 + j]);

            float p00 = 1.6f, p11 = 2.1f, p02 = 0.03f, p12 = -0.05f;
            var projRaw = new float[16]
            {
                p00, 0, 0, 0,
                0, p11, 0, 0,
                p02, p12, -1.001f, -1,
                0, 0, -0.1f, 0
            };
            var proj = ArMath.RowMajorFromColumnMajor(projRaw);
            // After conversion, proj[2] and proj[6] are row 0 and row 1 of column 2, i.e. p02
            // and p12; the check expects the offset to be minus half of each, here (−0.015,
            // 0.025).
            var shift = ArMath.ProjectionOffset(proj[2], proj[6]);

            double d = Vector3.Distance(back.Position, pos) + Vector3.Distance(back.Right, r)
                     + Vector3.Distance(back.Up, u) + Vector3.Distance(back.Forward, -f)
                     + Math.Abs(proj[14] - -1f) + Math.Abs(shift.X + p02 / 2f)
                     + Math.Abs(shift.Y + p12 / 2f) + Math.Abs(ArMath.FovYDeg(proj[5]) - ArMath.FovYDeg(p11));
            res.Add(new("ARCore の列優先の行列から戻す", d < 1e-5,
                string.Create(inv, $"差 {d:0.0e0}・主点のずれ ({shift.X:0.000},{shift.Y:0.000})")));
        }

        // --- 2. 置き方：面の向き・推定の面・仮の床・手で置く・足元の下の面
        {
            // カメラ：原点・高さ 1.4 m・−Z を向く
            var C = new Vector3(0, 1.4f, 0);
            // 面がないとき：まだ置かない
            var placed = new ArPlacement();
            // With the second and third arguments null no placement happens and Update returns
            // false.
            bool pass = !placed.Update(1.0, null, null, C, new Vector3(0, -0.3f, -1));
            pass &= !placed.IsPlaced;

            // 面があったとき：見えた点の上に置く。正面はカメラの向きへ合わせる
            pass &= placed.Update(3.0, new Vector3(0.1f, 0, -1.5f), null, C, new Vector3(0, -0.3f, -1));
            pass &= placed.Placed == ArPlacement.Kind.Plane;
            // Direction from the placed point (0.1, 0, −1.5) toward the camera, flattened to the
            // floor; rotating it by Yaw must give −Z for the check to pass.
            var fwd = Vector3.Normalize(new Vector3(C.X - 0.1f, 0, C.Z + 1.5f)); // 見た先をカメラに合わせる
            float yaw = placed.Yaw;
            var front = new Vector3(fwd.X * MathF.Cos(yaw) + fwd.Z * MathF.Sin(yaw), 0,
                                    -fwd.X * MathF.Sin(yaw) + fwd.Z * MathF.Cos(yaw));
            pass &= Vector3.Distance(front, new Vector3(0, 0, -1)) < 1e-4f;
            res.Add(new("置き方：面が見つかれば置く・正面がカメラ", pass,
                string.Create(inv, $"向き {placed.Yaw * 180f / MathF.PI:0.0}°・場面での向き ({front.X:0.000},{front.Z:0.000})")));

            // 15 秒・面なし：推定の面を見る
            var slow = new ArPlacement();
            // At 14.9 s nothing is placed; at exactly 15.0 s the third argument is used and the
            // kind becomes Estimated.
            bool est = !slow.Update(14.9, null, new Vector3(0, -1.2f, -1), C, new Vector3(0, -0.3f, -1));
            est &= slow.Update(15.0, null, new Vector3(0, -1.2f, -1), C, new Vector3(0, -0.3f, -1))
                && slow.Placed == ArPlacement.Kind.Estimated;
            res.Add(new("置き方：15 秒で推定の面", est, $"{slow.Placed}"));

            // 15 秒・面なし：仮の床に置き、面が見えたら 0.5 秒で移す
            var fb = new ArPlacement();
            bool fall = fb.Update(15.0, null, null, C, new Vector3(0, -0.3f, -1))
                && fb.Placed == ArPlacement.Kind.Provisional;
            // 仮の床：カメラの前 1.5 m・1.3 m 下
            var fwdD = Vector3.Normalize(new Vector3(C.X - C.X, 0, C.Z - 1)); // 向きだけ見る
            var feet = C + fwdD * 1.5f - new Vector3(0, 1.3f, 0);
            fall &= Vector3.Distance(fb.Origin, feet) < 1e-5f;
            var before = fb.Origin;
            fall &= fb.Update(20.0, new Vector3(0.7f, -1.45f, -2.2f), null, C, new Vector3(0, -0.3f, -1));
            // OriginAt evaluates the position at a given time, so the lowering can be sampled
            // midway without another Update.
            var mid = fb.OriginAt(20.25); // 見つかってから 0.25 秒の途中：切らず、仮の床から行く
            // 途中は真下へ下りる（動かしてよいのは高さだけ）：横は仮の床と同じ
            fall &= MathF.Abs(mid.X - before.X) < 1e-6f && MathF.Abs(mid.Z - before.Z) < 1e-6f
                 && mid.Y < before.Y && mid.Y > -1.45f;
            fb.Update(20.6, null, null, C, new Vector3(0, -0.3f, -1));
            // By 20.6 s, 0.6 s after the plane was found, the 0.5 s lowering has ended at the
            // plane height −1.45 and exactly one lowering is counted.
            fall &= MathF.Abs(fb.OriginAt(20.6).Y - -1.45f) < 1e-6f
                 && fb.Placed == ArPlacement.Kind.Plane && fb.Lowerings == 1;
            res.Add(new("置き方：仮の床 → 面が見つかったら高さだけ 0.5 秒で", fall,
                string.Create(inv, $"仮の床 ({before.X:0.00},{before.Y:0.00},{before.Z:0.00}) → 途中 {mid.Y:0.000} → {fb.OriginAt(20.6).Y:0.000}m")));

            // 手で置く：終わる
            bool tapped = fb.Tap(30.0, new Vector3(1, -1.45f, -1), C)
                && fb.Placed == ArPlacement.Kind.Tap && !fb.Tap(31.0, null, C);
            res.Add(new("置き方：タップで置き直す", tapped, $"{fb.Placed}"));

            // 追うかぎり：置いたあと、もっと下の面が 1 秒見え続けたら高さだけ下げる
            var low = new ArPlacement();
            bool prog = low.Tap(40.0, new Vector3(0.5f, -0.68f, -1.2f), C);
            // −0.70 is only 2 cm below the tapped height −0.68, under the 5 cm threshold, so
            // nothing moves.
            prog &= !low.FollowFloor(40.0, -0.68f) && !low.FollowFloor(40.2, -0.70f); // 5 cm は動かさない
            prog &= !low.FollowFloor(40.4, -1.0f) && !low.FollowFloor(40.9, -1.0f);  // 下がる前の 0.5 秒
            // A null floor reading at 41.0 returns false; the floor is seen again at 41.3.
            prog &= !low.FollowFloor(41.0, null) && !low.FollowFloor(41.3, -1.0f);   // 見えていない時
            // 42.3 is exactly 1 s after the floor reappeared at 41.3, and this call starts the
            // lowering.
            prog &= low.FollowFloor(42.3, -1.0f) && low.Follows == 1;               // 見えてから 1 秒
            // 42.55 is 0.25 s into the 0.5 s lowering, so the height must lie strictly between
            // −0.68 and −1.0 while X and Z stay put.
            var lowMid = low.OriginAt(42.55);
            prog &= MathF.Abs(lowMid.X - 0.5f) < 1e-6f && MathF.Abs(lowMid.Z - -1.2f) < 1e-6f
                 && lowMid.Y < -0.68f && lowMid.Y > -1.0f;
            low.Update(42.9, null, null, C, new Vector3(0, -0.3f, -1));              // 面を見ても高さは変えない
            prog &= MathF.Abs(low.OriginAt(42.9).Y - -1.0f) < 1e-6f
                && !low.FollowFloor(43.0, -1.0f);                                    // もう下げない
            res.Add(new("置き方：足元の下の面へ高さだけ（問 AR23、5cm・1 秒・0.5 秒）", prog,
                string.Create(inv, $"−0.68 → 途中 {lowMid.Y:0.000} → {low.OriginAt(42.9).Y:0.000}m・移した {low.Follows} 回")));
        }
        // --- 3. 映像に合わせた元が止まってたら、描かれた時の元へ頼る（ar_pose_sync.js）
        {
            var s = new ArPoseSync();
            var newest = new ArPoseSync.Entry(1.0, new float[16], new float[16], 0.0);
            var later = new ArPoseSync.Entry(1.016, new float[16], new float[16], 0.0);
            // 映像がコマを描く前に 3D が起こる：次に描かれるコマの日付を目当てにする
            bool ok = s.Pick(() => later)?.Timestamp == 1.016 && s.Fallbacks == 1;
            s.RecordShown(newest);
            ok &= s.Pick(() => later)?.Timestamp == 1.0;
            // Picking the already shown timestamp 1.0 again counts once in UsedSame.
            ok &= s.Pick(() => later)?.Timestamp == 1.0 && s.UsedSame == 1; // 同じ日付の 2 回目
            res.Add(new("映像と 3D：映像の側が描いたコマを使う", ok,
                $"新しい {s.UsedNew}・同じ {s.UsedSame}・最新に頼った {s.Fallbacks}"));
        }
        return res;
    }
}
