/*
 * One texture for the merged mouth mesh: the teeth picture on the left, tinted by a shade, and a
 * strip on the right holding flat patches of the inner-lip and cavity colours. Teeth maps a teeth
 * UV into the atlas; Lip and Cavity give the UV at the centre of their patches. The atlas is
 * written once per input (picture file, colours, shade) into the cache and reused.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Maui.Storage;
using NorroRia.Morph;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Rbfx;

internal sealed class MouthAtlas
{
    /// <summary>歯の絵に掛ける色（0..1 の RGB の倍率）。</summary>
    internal readonly record struct Shade(float R, float G, float B)
    {
        public static readonly Shade Default = new(0.93f, 0.91f, 0.87f);

        /// <summary>"r g b" か 1 つの数（灰色）。読めなければ fallback。</summary>
        public static Shade Parse(string? text, Shade fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            var p = text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var v = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
                if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return fallback;
            return p.Length switch
            {
                1 => new Shade(v[0], v[0], v[0]),
                3 => new Shade(v[0], v[1], v[2]),
                _ => fallback,
            };
        }
    }

    /// <summary>書いたアトラスの絵のパス。</summary>
    public string Path { get; }
    /// <summary>唇の内側と口の中の色の置き場の真ん中（UV）。</summary>
    public (float U, float V) Lip { get; }
    public (float U, float V) Cavity { get; }
    private readonly float _teethWidthU;

    private MouthAtlas(string path, float teethWidthU, (float, float) lip, (float, float) cavity)
    {
        Path = path;
        _teethWidthU = teethWidthU;
        Lip = lip;
        Cavity = cavity;
    }

    /// <summary>歯の絵の UV をアトラスの UV へ。</summary>
    public (float U, float V) Teeth(float u, float v) => (u * _teethWidthU, v);

    /// <summary>アトラスを作る（同じ入力なら書いたものを使う）。</summary>
    public static MouthAtlas Get(string teethTexture, MouthParts.Picture picture,
        (float R, float G, float B) lip, (float R, float G, float B) cavity, Shade shade)
    {
        // The patch strip is a quarter of the teeth width, split into a lip half and a cavity half.
        int tw = Math.Max(1, picture.Width), th = Math.Max(1, picture.Height);
        int strip = Math.Max(4, tw / 4);
        int w = tw + strip;
        float teethU = tw / (float)w;
        var lipUv = ((tw + strip * 0.5f) / w, 0.25f);
        var cavityUv = ((tw + strip * 0.5f) / w, 0.75f);

        var key = FormattableString.Invariant(
            $"{System.IO.Path.GetFileName(teethTexture)}|{File.GetLastWriteTimeUtc(teethTexture).Ticks}|{lip}|{cavity}|{shade}|{tw}x{th}");
        var hash = (uint)StringComparer.Ordinal.GetHashCode(key);
        foreach (var c in key) hash = (hash ^ c) * 16777619U;
        var dir = System.IO.Path.Combine(FileSystem.CacheDirectory, "mouth_atlas");
        Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(dir, $"atlas_{hash:x8}.png");
        if (!File.Exists(path))
        {
            using var teeth = SixLabors.ImageSharp.Image.Load<Rgba32>(teethTexture);
            using var atlas = new Image<Rgba32>(w, th);
            static byte B(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
            var lipPx = new Rgba32(B(lip.R), B(lip.G), B(lip.B), 255);
            var cavityPx = new Rgba32(B(cavity.R), B(cavity.G), B(cavity.B), 255);
            for (int y = 0; y < th; y++)
            {
                for (int x = 0; x < tw; x++)
                {
                    // Nearest sample of the teeth picture, so a picture of another size still fills its area.
                    var s = teeth[Math.Min(teeth.Width - 1, x * teeth.Width / tw), Math.Min(teeth.Height - 1, y * teeth.Height / th)];
                    atlas[x, y] = new Rgba32(B(s.R / 255f * shade.R), B(s.G / 255f * shade.G), B(s.B / 255f * shade.B), s.A);
                }
                for (int x = tw; x < w; x++)
                    atlas[x, y] = y < th / 2 ? lipPx : cavityPx;
            }
            atlas.SaveAsPng(path);
        }
        return new MouthAtlas(path, teethU, lipUv, cavityUv);
    }
}
