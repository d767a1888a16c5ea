/*
 * Gives the reason the floor plan cannot open, checking blocking staging before sitting; null
 * means it can open.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>間取りを開けない理由（演出で場を塞いでいる・座っている）。開けるなら null</summary>
    string? PlanLockReason
    {
        get
        {
            if (_blockingScene) return Str.Plan_LockedBlocking;
            return _sitPlace.HasValue ? Str.Plan_LockedSitting : null;
        }
    }
}
