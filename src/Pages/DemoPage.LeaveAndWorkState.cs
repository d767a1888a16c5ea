/*
 * Read-only views of the page's leave and busy state for checks; WorkInFlight is true while a
 * pick, any open or build with the counter above zero, a restore or a reinit path is pending.
 */
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 打ち切りの最中か（照合用）。
    internal bool LeavingForCheck => _leaving;

    // 作業中の印（照合用）。
    internal bool WorkInFlightForCheck => WorkInFlight;

    // 打ち切りの回数と待ちの最長（照合用）。
    internal int LeaveAbandonCountForCheck { get; private set; }
    internal long LeaveWaitMaxMsForCheck { get; private set; }

    // 選ぶ・開く／組み立て・開き直し・作り直しのどれかが動いている。
    bool WorkInFlight => _pickBusy || _opsInFlight > 0 || _restoring || _reinitPending;
    string DescribeWork() => $"選ぶ処理 {_pickBusy}・開く／組み立て {_opsInFlight}・開き直し {_restoring}・作り直しの道 {_reinitPending}";
}
