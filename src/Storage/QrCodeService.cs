/*
 * Turns a string into a QR code, either as PNG bytes or as a MAUI ImageSource built from those
 * bytes.
 */
namespace NorroRia.Storage;

/// <summary>
/// 文字列から QR コード画像を作る（QRCoder）。
/// </summary>
public static class QrCodeService
{
    /// <summary>文字列の QR コードを PNG にする（クワイエットゾーン付き）。</summary>
    public static byte[] GeneratePngBytes(string url, int pixelsPerModule = 10)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        // Uses medium error correction.
        using var data = generator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M);
        using var qr = new QRCoder.PngByteQRCode(data);
        return qr.GetGraphic(pixelsPerModule);
    }

    public static ImageSource GenerateImageSource(string url, int pixelsPerModule = 10)
    {
        var bytes = GeneratePngBytes(url, pixelsPerModule);
        // The factory opens a new stream over the same bytes on every call, so the image can be
        // loaded more than once.
        return ImageSource.FromStream(() => new MemoryStream(bytes));
    }
}
