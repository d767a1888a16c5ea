/*
 * Declares the export settings for video, a long-edge quality of 1080p or a faster 720p-class
 * option and a portrait, square or landscape aspect, plus the interface that saves exported media
 * to the device's public library. Saving copies the file and leaves the original in place, and any
 * permission is asked for inside the save call. If saving fails, the exported file stays in app
 * storage and its path is returned.
 */
namespace NorroRia.Media;

/// <summary>書き出し動画の長辺（アスペクトに持たせる値。必要なら変える）</summary>
public enum ExportQuality
{
    /// <summary>1080p</summary>
    Standard1080,
    /// <summary>720p 相当（評価用）</summary>
    Fast720,
}

/// <summary>書き出し動画のアスペクト</summary>
public enum ExportAspect
{
    /// <summary>縦（9:16。組み込みの正面テイクの画）</summary>
    Portrait,
    /// <summary>正方（1:1）</summary>
    Square,
    /// <summary>横（16:9）</summary>
    Landscape,
}

/// <summary>
/// 端末の公開領域への保存口（書き出しメディアの新規ライブラリ領域ルールを守るための窓口）。
/// <para>
/// 取り込んだもの（画像・動画・背景音楽）は、端末から直接 AToI Studio の下に実体を持って探す。
/// 保存するのは書き出した動画で、保存先の決め方が OS ごとに違う:
/// Android は MediaStore の権限判定で新規ライブラリ領域を戻し（currently-in-directory と可視値 0 で所有を残す）、
/// Apple は PhotosLibrary の add-only 要求→権限判定→登録の 3 段で所属アルバムを付ける。
/// いずれも権限を足す請求はしない（新規ライブラリ領域ルール）。
/// </para>
/// <para>
/// 保存に失敗しても、書き出したファイルはアプリ内ファイル領域に残り、実体のパスを返す。
/// 端末既定の端末ライブラリへの置き場は持たせない（既定領域ルール）。
/// </para>
/// </summary>
public interface IMediaLibrary
{
    string Name { get; }
    /// <summary>動画を公開領域へ。ファイルはコピーする（元は消さない）。権限が要るなら此処で求める</summary>
    Task<MediaSaveResult> SaveVideoAsync(string path, CancellationToken ct);
    /// <summary>画像を公開領域へ。現状は同じ素朴な公開保存を使う（MediaStore の API >=29 の縛り回避でも、国の公式ページへの直接取り込みでも、必要になってから）。</summary>
    Task<MediaSaveResult> SaveImageAsync(string path, CancellationToken ct);
}
