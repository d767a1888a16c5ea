/*
 * Renders PDF pages to PNG images on a white background for presentation import, scaled so that
 * neither side exceeds the given limits. PageCount returns 0 for a broken file.
 */
namespace NorroRia.Media;

/// <summary>
/// PDF のページを画像にする口。プレゼン入力の自炊化（D.806: 自炊 PDF はページ画像として取り込む）に使う。
/// レンダラは端末の所定の場所にある（実装が iOS は CoreGraphics の PDFKit など）。端末 ML は使わない。
/// </summary>
public interface IPdfPageRenderer
{
    string Name { get; }
    /// <summary>ページ数。壊れたファイルは 0</summary>
    int PageCount(string path);
    /// <summary>
    /// ページを白地に描いた PNG。すべてのページに図などの影を付ける（PresentationPreprocessor の条件）ので、
    /// 白地が要るのはページの地であって、影のない画像ではない。
    /// 長辺が maxWidth、maxHeight を超えないように縮める（極端に長いページの対策）。
    /// </summary>
    PdfPageImage RenderPage(string path, int page, int maxW, int maxH);
}
