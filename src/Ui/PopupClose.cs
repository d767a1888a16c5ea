/*
 * Closes a CommunityToolkit popup only when no close of it is already running and its page is on
 * top of the modal stack, and logs not-found and out-of-range errors instead of throwing them. The
 * guard is read once from the environment; with it off, only the not-found catch remains.
 */
using NorroRia.Diagnostics;
using CommunityToolkit.Maui.Views;

namespace NorroRia.Ui;

/// <summary>
/// <see cref="Popup.CloseAsync"/> の置き換え。
///
/// 閉じている途中の二度目の閉じるは何もしない。
/// 板の頁が modal の積みの一番上でない時は閉じない。
/// 板が見つからない時の例外は記録して飲み込む。
///
/// 既定で立つ＝ATOI_POPUP_GUARD=0 で素の CloseAsync に戻せる。
/// </summary>
public static class PopupClose
{
    /// <summary>
    /// Static and unlocked, so it is shared by every call.
    /// </summary>
    private static readonly HashSet<Popup> Closing = new();

    internal static readonly bool GuardOn =
        Environment.GetEnvironmentVariable("ATOI_POPUP_GUARD") != "0";

    public static async Task SafeAsync(Popup popup)
    {
        if (!GuardOn)
        {
            try { await popup.CloseAsync(); }
            catch (Exception e) when (e.GetType().Name == "PopupNotFoundException") { AppLog.Caught(e, "PopupClose"); }
            return;
        }

        // 既に閉じている途中なら二度目の CloseAsync はしない
        if (!Closing.Add(popup)) { Console.WriteLine("[PopupClose] 閉じている途中なので何もしない（2 回目の閉じる）"); return; }
        try
        {
            if (!OnTop(popup, out var why)) { Console.WriteLine("[PopupClose] 閉じない：" + why); return; }
            await popup.CloseAsync();
        }
        catch (Exception e) when (e.GetType().Name == "PopupNotFoundException") { AppLog.Caught(e, "PopupClose"); }
        catch (ArgumentOutOfRangeException e) { AppLog.Caught(e, "PopupClose.Pop"); }
        finally { Closing.Remove(popup); }
    }

    /// <summary>閉じてよいか：板の頁が modal の積みの一番上にあるか。</summary>
    private static bool OnTop(Popup popup, out string why)
    {
        Element? parent = popup.Parent;
        while (parent is not null && parent is not Page) parent = parent.Parent;
        if (parent is not Page page) { why = "板の頁が無い（まだ出ていない・もう閉じた）"; return false; }

        var modal = page.Navigation.ModalStack;
        if (!modal.Contains(page))
        {
            why = "板の頁が modal の積みに居ない（もう閉じた・閉じている途中）";
            // 頁がまだ生きているなら外押しで閉じないようにする
            if (page.Handler is not null) popup.CanBeDismissedByTappingOutsideOfPopup = false;
            return false;
        }
        // Refuses while another page sits above the host page.
        if (!ReferenceEquals(modal[^1], page)) { why = "上に別の頁がある（" + modal[^1].GetType().Name + "）"; return false; }
        why = "";
        return true;
    }
}
