/*
 * Defines the page-image record and the renderer contract, and holds a settable factory through
 * which each OS plugs in its renderer. Create returns null where no factory is set, the case
 * NotYet describes. CountPages is static abstract, so it is called on an implementing type rather
 * than an instance.
 */
namespace NorroRia.Media;

/// <summary>PDF の 1 ページを描いた画像——RGBA 8 ビット・上の行から・4 バイト／画素。
/// W/H は画像の画素数、PageW/PageH はページの大きさ。</summary>
public sealed record PdfPageImage(byte[] Rgba, int W, int H, int PageW, int PageH);

/// <summary>PDF のページを順に描き出す・数える口。実物は OS ごとに PdfRenderers.Factory で差し込む。</summary>
public interface IPdfPageRenderer
{
    /// <summary>次のページを描く。終わりなら null。</summary>
    PdfPageImage? NextPage();
    void Dispose();
    /// <summary>ページ数を数える。</summary>
    static abstract int CountPages(string path);
}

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
