/*
 * Builds makeup textures in the cache folder while leaving source textures untouched.
 * EnsureFullCompositeAsync checks the composite cache, and on a miss it loads the face, composes
 * off the UI thread, saves the result to the cache or to a throwaway unsaved file, writes the
 * gloss sidecar, and returns the path with a timing breakdown. A separate path composes only the
 * body-applied layers onto a 512-square copy for skin-tone matching. The face region table is read
 * once from the app package and reused.
 */
using System.Diagnostics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Image = SixLabors.ImageSharp.Image;

namespace NorroRia.Storage;

/// <summary>
/// メイク合成のテクスチャ置き場と、body トーンの計算の置き場。
/// 元テクスチャには触れない。
/// </summary>
public static class MakeupTextures
{
    /// <summary>body トーンの計算用の手持ち画像の寸法。</summary>
    public const int BodyToneSize = 512;

    /// <summary>
    /// Filled by the first LoadRegionTableAsync and returned to every later call.
    /// </summary>
    private static FaceRegionTable? s_regionTable;

    public static string WorkDirectory()
    {
        var directory = AppStoragePaths.MakeupCache;
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>実描画に渡すのは常にここを経た複製。</summary>
    public static string CopyForRbfx(string texturePath)
    {
        var directory = WorkDirectory();
        // The tick suffix gives each call a new file name, so a renderer never sees a file that is
        // rewritten in place.
        var cached = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(texturePath)}_{DateTime.UtcNow.Ticks}.png");
        GlossSidecar.CopyWith(texturePath, cached);
        return cached;
    }

    public static async Task<FaceRegionTable> LoadRegionTableAsync()
    {
        if (s_regionTable != null) return s_regionTable;
        await using var stream = await FileSystem.OpenAppPackageFileAsync("face_regions.json");
        using var reader = new StreamReader(stream);
        return s_regionTable = FaceRegionTable.Parse(await reader.ReadToEndAsync());
    }

    public static Task<(string Path, string Message)> EnsureAlbedoAsync(FaceDataStore.FaceData face, FaceRegionTable table) =>
        Task.Run(() => FaceDataStore.EnsureAlbedoAsync(face, table));

    /// <summary>
    /// face_basis の全面再合成。
    /// すでに作ってあれば作り置きを返す。
    /// </summary>
    public static async Task<(string Path, string Message)> EnsureFullCompositeAsync(
        FaceDataStore.FaceData face, string facePath, MakeupSetting setting,
        IReadOnlyDictionary<string, byte[]> strokes, FaceRegionTable table, CancellationToken ct)
    {
        var total = Stopwatch.GetTimestamp();
        // A cache file alone is not a hit when the setting needs specular; its gloss sidecar must
        // also be readable, or the composite is rebuilt.
        var hit = MakeupCompositeCache.TryGet(face.FaceId, setting.SettingId, facePath, setting, out var cachedPath)
            && (!GlossSidecar.NeedsSpecular(setting) || GlossSidecar.TryRead(cachedPath) != null);
        var keyed = Stopwatch.GetTimestamp();
        if (hit)
            return (cachedPath, $"作り置き（鍵{Ms(total, keyed)}）");

        using var basis = await Image.LoadAsync<Rgba32>(facePath, ct);
        var load = Stopwatch.GetTimestamp();
        // Composing runs on the thread pool, and the token only stops it before it starts.
        var result = await Task.Run(() => MakeupComposer.Compose(basis, table, setting, strokes), ct);

        using var composite = result.Composite;
        using var specular = result.Specular;
        var compose = Stopwatch.GetTimestamp();
        string output;
        // A setting with no id has no cache folder, so its result gets a unique tick-named file in
        // the work folder.
        if (string.IsNullOrEmpty(setting.SettingId))
        {
            output = Path.Combine(WorkDirectory(), $"composite_unsaved_{DateTime.UtcNow.Ticks}.png");
            await composite.SaveAsync(output, UncompressedPng, ct);
        }
        else
        {
            output = await MakeupCompositeCache.PutAsync(face.FaceId, setting.SettingId, facePath, setting, composite, ct);
        }
        // The sidecar is written next to the final output path, after PutAsync has pruned older
        // files in the folder.
        GlossSidecar.Write(output, result.Specular, result.SpecularPower);
        // The specular image is owned here, so it is disposed once it has been written.
        result.Specular?.Dispose();
        var done = Stopwatch.GetTimestamp();

        // The message gives the key, load, compose and write times, plus per-layer mask, blur and
        // pixel times summed across layers.
        return (output, $"鍵{Ms(total, keyed)} 読込{Ms(keyed, load)} 合成{Ms(load, compose)} 書き出し{Ms(compose, done)}（合成の内訳 マスク{result.Layers.Sum(l => l.MaskMs)} ぼかし{result.Layers.Sum(l => l.BlurMs)} 画素{result.Layers.Sum(l => l.ApplyMs)}）");
    }

    /// <summary>
    /// body トーンの計算にだけ使う合成画像（保存はしない）。
    /// body にも当てる有効な層がなければ null。
    /// </summary>
    public static Image<Rgba32>? ComposeBodyToneSource(Image<Rgba32> basis512, MakeupSetting setting,
        IReadOnlyDictionary<string, byte[]> strokes, FaceRegionTable table)
    {
        // Only enabled layers marked for the body count, and the caller's setting is not changed
        // because with makes a copy.
        var onBody = setting.Layers.Where(l => l.Enabled && l.ApplyToBody).ToArray();
        // The caller owns the returned image and must dispose it.
        if (onBody.Length == 0) return null;
        var result = MakeupComposer.Compose(basis512, table, setting with { Layers = onBody }, strokes);
        result.Specular?.Dispose();
        return result.Composite;
    }

    /// <summary>
    /// body トーンの計算に使う手持ち画像は 512 角に縮めて持つ。
    /// </summary>
    public static async Task<Image<Rgba32>> LoadResizedAsync(string facePath)
    {
        using var full = await Image.LoadAsync<Rgba32>(facePath);
        // Always 512 by 512, so a non-square face image is stretched instead of cropped.
        return full.Clone(ctx => ctx.Resize(BodyToneSize, BodyToneSize));
    }

    /// <summary>圧縮なし優先。</summary>
    public static readonly PngEncoder UncompressedPng = new() { CompressionLevel = PngCompressionLevel.NoCompression, FilterMethod = PngFilterMethod.None };

    /// <summary>Stopwatch 刻みの差（ミリ秒）。</summary>
    internal static long Ms(long from, long to) => (to - from) * 1000 / Stopwatch.Frequency;
}
