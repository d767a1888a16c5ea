/*
 * Controls of the page's second half that only its code names: the scenes panel lists, the live
 * preview box and its buttons, the stream panel, the export buttons, the song tempo row, the floor
 * plan chips and rows, and the transport and rail buttons the UI walks look at. Each is built here
 * with the look its users expect; the panels' code fills, shows and hides them.
 */
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---- 場面の一覧 ----
    private readonly VerticalStackLayout ScenesList = new() { Spacing = 4 };
    private readonly VerticalStackLayout ScenesSelected = new() { Spacing = 6 };
    private readonly VerticalStackLayout ScenesZipList = new() { Spacing = 4 };
    private readonly VerticalStackLayout ScenesZipSelected = new() { Spacing = 6, IsVisible = false };
    private readonly Label ScenesStatus = new() { FontSize = 12 };

    // ---- 写しの窓 ----
    private readonly ContentView LiveCameraHost = new() { IsVisible = false };
    private readonly GraphicsView LiveCameraOverlay = new() { IsVisible = false, InputTransparent = true };
    private readonly BoxView LiveCameraBackdrop = new() { IsVisible = false, Color = Colors.Black, Opacity = 0.55 };
    private readonly Button LiveCameraCloseButton = new() { Text = "×", IsVisible = false, AutomationId = "live_camera_close" };
    private readonly Button LiveCameraShowButton = new() { IsVisible = false, AutomationId = "live_camera_show" };
    private readonly Button LivePrepRedoButton = new() { IsVisible = false, AutomationId = "live_prep_redo" };
    private readonly Button LivePanelRedoButton = new() { IsVisible = false, AutomationId = "live_panel_redo" };

    // ---- 配信 ----
    private readonly VerticalStackLayout StreamBox = new() { Spacing = 6, IsVisible = false };
    private readonly VerticalStackLayout StreamSettingsBox = new() { Spacing = 6, IsVisible = false };
    private readonly VerticalStackLayout StreamConfirmBox = new() { Spacing = 6, IsVisible = false };
    private readonly Entry StreamKeyEntry = new() { IsPassword = true, AutomationId = "stream_key" };
    private readonly Label StreamKeyState = new() { FontSize = 12 };
    private readonly Label StreamTopLabel = new() { FontSize = 14, IsVisible = false };
    private readonly Button StreamMicButton = new() { AutomationId = "stream_mic" };
    private readonly Button StreamSettingsButton = new() { AutomationId = "stream_settings" };
    private readonly Button StreamVoiceNoneButton = new() { AutomationId = "stream_voice_none" };
    private readonly Button StreamVoiceLowButton = new() { AutomationId = "stream_voice_low" };
    private readonly Button StreamVoiceHighButton = new() { AutomationId = "stream_voice_high" };

    // ---- 書き出し ----
    private readonly Button ExportAspectButton = new() { AutomationId = "export_aspect" };
    private readonly Button ExportLengthButton = new() { AutomationId = "export_length" };
    private readonly Button ExportAudioButton = new() { AutomationId = "export_audio" };
    private readonly Button ExportWatermarkButton = new() { AutomationId = "export_watermark" };
    private readonly Button ExportBackgroundButton = new() { AutomationId = "export_background" };
    private readonly Button ExportThumbnailButton = new() { AutomationId = "export_thumbnail" };
    private readonly Button ExportStillButton = new() { AutomationId = "export_still" };
    private readonly Button ExportSubscribeButton = new() { AutomationId = "export_subscribe", IsVisible = false };
    private readonly Label ExportEstimateLabel = new() { FontSize = 12 };

    // ---- 編集 ----
    private readonly FlexLayout EditSongTempo = new() { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, IsVisible = false };
    private readonly Button EditUndoButton = new() { AutomationId = "edit_undo" };
    private readonly Button EditRedoButton = new() { AutomationId = "edit_redo" };

    // ---- 平面図 ----
    private readonly VerticalStackLayout FloorPlanPanel = new() { Spacing = 6, IsVisible = false };
    private readonly VerticalStackLayout SetNormalPanel = new() { Spacing = 6 };
    private readonly Label FloorPlanStatus = new() { FontSize = 12 };
    private readonly HorizontalStackLayout PlanTurnRow = new() { Spacing = 6, IsVisible = false };
    private readonly ChipRow PlanModeChips = new() { AutomationId = "plan_mode" };
    private readonly ChipRow PlanPickChips = new() { AutomationId = "plan_pick" };
    private readonly ChipRow RoomWidthChips = new() { AutomationId = "plan_room_w" };
    private readonly ChipRow RoomDepthChips = new() { AutomationId = "plan_room_d" };
    private readonly ChipRow DoorHingeChips = new() { AutomationId = "plan_door_hinge", IsVisible = false };
    private readonly ChipRow DoorSwingChips = new() { AutomationId = "plan_door_swing", IsVisible = false };
    private readonly ChipRow WindowSillChips = new() { AutomationId = "plan_window_sill", IsVisible = false };

    // ---- 再生の列と左の列 ----
    private readonly Grid TransportSlider = new();
    private readonly HorizontalStackLayout TransportButtons = new() { Spacing = 6 };
    private readonly Button StopButton = new() { AutomationId = "stop" };
    private readonly Button RewindButton = new() { AutomationId = "rewind" };
    private readonly Button RailOpenButton = new() { AutomationId = "rail_open" };
    private readonly VerticalStackLayout SecStart = new() { Spacing = 6 };
    private readonly Button SceneCycleButton = new() { AutomationId = "scene_cycle" };
    private readonly Button SetCycleButton = new() { AutomationId = "set_cycle" };
    private readonly Button GarmentModeButton = new() { AutomationId = "garment_mode" };
    private readonly HorizontalStackLayout LegacyCycleButtons = new() { IsVisible = false };
}
