/*
 * The host's hook before each engine tick: every modesty cover attached to a body is guarded, so
 * no frame is drawn with a bare chest or groin that a board should hide.
 */
namespace NorroRia.Platforms.MacCatalyst;

internal static class ModestyCover
{
    /// <summary>描く前に毎コマ呼ぶ。</summary>
    public static void BeforeTick() => NorroRia.Rbfx.ModestyCover.GuardAll();
}
