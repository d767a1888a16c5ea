/*
 * Loads the caption font family once and caches it in a static field. A one-slot semaphore guards
 * the first load, so callers that arrive at the same time share a single load. Whichever call
 * loads first decides the source, and later calls return the cached family whatever path they
 * pass.
 */
using System.Diagnostics;
using Microsoft.Maui.Storage;
using SixLabors.Fonts;

namespace NorroRia.Media;

/// <summary>
/// 字幕の字体（Noto Sans JP Bold）を一度だけ読み込んで返す。
/// </summary>
public static class CaptionFont
{
    /// <summary>パッケージに入る字体のパス。</summary>
    public const string PackagePath = "fonts/NotoSansJP-Bold.ttf";

    private static FontFamily? _family;
    private static bool _loaded;
    /// <summary>字体の読み込みにかかった時間（ミリ秒）。0 なら未読み込み。</summary>
    public static double LoadMs { get; private set; }

    /// <param name="filePath">字体ファイルのパス。null ならパッケージ同梱の字体を使う。</param>
    public static async Task<FontFamily> GetAsync(string? filePath = null)
    {
        if (Volatile.Read(ref _loaded) && _family is { } family) return family;
        await Gate.WaitAsync();
        try
        {
            // This is checked again because another caller may have finished loading while this
            // one waited.
            if (_family is { } again) return again;
            // If loading throws, the family stays unset and the gate is still released, so a later
            // call tries again.
            var clock = Stopwatch.StartNew();
            var collection = new FontCollection();
            if (filePath != null)
            {
                _family = collection.Add(filePath);
            }
            else
            {
                // パッケージのストリームは一度メモリに写してから読む
                await using var source = await FileSystem.OpenAppPackageFileAsync(PackagePath);
                var buffered = new MemoryStream();
                await source.CopyToAsync(buffered);
                buffered.Position = 0;
                _family = collection.Add(buffered);
            }
            LoadMs = clock.Elapsed.TotalMilliseconds;
            Volatile.Write(ref _loaded, true);
            return _family.Value;
        }
        finally { Gate.Release(); }
    }

    private static readonly SemaphoreSlim Gate = new(1, 1);
}
