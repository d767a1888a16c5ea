/*
 * Defines the page-image record and holds a settable factory through which each OS plugs in its
 * renderer (IPdfPageRenderer). Create returns null where no factory is set, the case NotYet
 * describes.
 */
namespace NorroRia.Media;

/// <summary>PDF の 1 ページを描いた画像——RGBA 8 ビット・上の行から・4 バイト／画素。
/// W/H は画像の画素数、PageW/PageH はページの大きさ。</summary>
public sealed record PdfPageImage(byte[] Rgba, int W, int H, int PageW, int PageH);

/// <summary>OS ごとの PDF 描画の実物を作る口。</summary>
public static class PdfRenderers
{
    /// <summary>この OS では PDF を描けないときに出すメッセージ。</summary>
    public const string NotYet = "この OS では PDF を描けない";

    /// <summary>実物を作る factory。実物の無い OS では未設定。</summary>
    public static Func<IPdfPageRenderer>? Factory { get; set; }

    /// <summary>実物を作る。Factory が未設定なら null。</summary>
    public static IPdfPageRenderer? Create() =>
        Factory?.Invoke();
}
