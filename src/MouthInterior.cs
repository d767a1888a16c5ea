/*
 * Maps landmark points given on a unit square into a fixed rectangle of the face texture, and
 * stamps a mouth-interior image into that same rectangle. Parse builds the point table from JSON.
 * TryGetUv and StampInto share only UvRect, so the mapped points and the stamped image line up as
 * long as both use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace NorroRia;

/// <summary>
/// 口の中の面。ランドマークごとの点をテクスチャ UV に写し、
/// 単位テクスチャへ口の中の画像を差し込む。
/// </summary>
public sealed class MouthInterior
{
    public const string JsonAssetFileName = "mouth_interior.json";
    public const string ImageAssetFileName = "mouth_interior.png";

    /// <summary>外輪の外を何 px まで帯で埋めるか。</summary>
    const int PadPixels = 40;

    /// <summary>面の差し込み域（テクスチャ UV、v は下が 0）。</summary>
    public static readonly (float U0, float V0, float U1, float V1) UvRect =
        (0.012f, 0.0120f, 0.172f, 0.0752f);

    readonly Dictionary<int, Vector2> _points;

    MouthInterior(Dictionary<int, Vector2> points) => _points = points;

    /// <summary>面の定義を読む。座標は 0〜1、y は下原点。</summary>
    public static MouthInterior Parse(string json)
    {
        var root = JsonNode.Parse(json) ?? throw new InvalidDataException("口の中の定義を読めない。");
        var points = new Dictionary<int, Vector2>();
        // Each key must parse as an integer landmark number, and the first two elements of its
        // array are x and y.
        foreach (var (k, v) in root["points"]!.AsObject())
        {
            var a = v!.AsArray();
            points[int.Parse(k)] = new Vector2(a[0]!.GetValue<float>(), a[1]!.GetValue<float>());
        }
        return new MouthInterior(points);
    }

    /// <summary>ランドマーク番号で一点のテクスチャ UV を引く。</summary>
    public bool TryGetUv(int landmark, out float u, out float v)
    {
        if (!_points.TryGetValue(landmark, out var p))
        {
            u = v = 0;
            return false;
        }
        var (u0, v0, u1, v1) = UvRect;
        // For example, point (0.5, 0.25) maps to u = 0.012 + 0.5 × 0.16 = 0.092 and v = 0.0752 −
        // 0.25 × 0.0632 = 0.0594. So y = 0 lands on v1 and y = 1 lands on v0.
        u = u0 + p.X * (u1 - u0);
        v = v1 - p.Y * (v1 - v0);
        return true;
    }

    /// <summary>単位テクスチャへ面を差し込む。</summary>
    public static void StampInto(Image<Rgba32> texture, Image<Rgba32> mouth)
    {
        var (u0, v0, u1, v1) = UvRect;
        // Texture rows count from the top while v counts from the bottom, so v1 gives the top row.
        // On a 1024 × 1024 texture this yields left 12, right 176, top 947 and bottom 1012.
        int left = (int)MathF.Round(u0 * texture.Width);
        int right = (int)MathF.Round(u1 * texture.Width);
        int top = (int)MathF.Round((1f - v1) * texture.Height);
        int bottom = (int)MathF.Round((1f - v0) * texture.Height);

        // Max(1, …) keeps the Resize dimensions positive on very small textures.
        int w = Math.Max(1, right - left), h = Math.Max(1, bottom - top);

        // 枠の外も端の画素で帯状に埋める。
        using var resized = mouth.Clone(c => c.Resize(w, h, KnownResamplers.Bicubic));
        // Outside the area, coordinates clamp to the resized image's nearest edge pixel. Rows and
        // columns beyond the texture are skipped, and every written pixel gets alpha 255.
        for (int y = top - PadPixels; y < bottom + PadPixels; y++)
        {
            if (y < 0 || y >= texture.Height) continue;
            int ry = Math.Clamp(y - top, 0, h - 1);
            for (int x = left - PadPixels; x < right + PadPixels; x++)
            {
                if (x < 0 || x >= texture.Width) continue;
                var p = resized[Math.Clamp(x - left, 0, w - 1), ry];
                p.A = 255;
                texture[x, y] = p;
            }
        }
    }
}
