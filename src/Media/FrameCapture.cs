/*
 * The parts whose frames a review export shoots when no list is given: the close cuts of the
 * head and the feet, which show a garment or an item best (the whole-body cuts are left out).
 */
namespace NorroRia.Media;

/// <summary>見直し用の書き出しで撮る部分（指定が無いとき）。</summary>
public static class FrameCapture
{
    public static readonly IReadOnlyList<string> ExportParts = ["head", "face", "mouth", "portrait", "hat", "feet"];
}
