/*
 * Controls of the page's second half that only its code names (the live preview box, the stream
 * key state, the song tempo row, the transport and start rows the UI walks look at), and the look
 * of the second half's controls that DemoPage.xaml names: InitPart2Views gives them their spacing,
 * starting visibility and automation ids once the XAML has built them, joins the edit panel's open
 * and back buttons and its tempo row, and lists the page's tab buttons; the panels' code fills,
 * shows and hides them.
 */
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---- 写しの窓 ----
    private readonly ContentView LiveCameraHost = new() { IsVisible = false };
    /// <summary>
    /// Drawn over the live preview; InputTransparent lets touches pass through it to the views
    /// beneath. Like the host and backdrop, it starts hidden.
    /// </summary>
    private readonly GraphicsView LiveCameraOverlay = new() { IsVisible = false, InputTransparent = true };
    /// <summary>
    /// A black sheet at 55% opacity, hidden until the live preview shows it.
    /// </summary>
    private readonly BoxView LiveCameraBackdrop = new() { IsVisible = false, Color = Colors.Black, Opacity = 0.55 };

    // ---- 配信 ----
    private readonly Label StreamKeyState = new() { FontSize = 12 };

    // ---- 編集 ----
    private readonly FlexLayout EditSongTempo = new() { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, IsVisible = false };

    // ---- 再生の列と左の列 ----
    private readonly HorizontalStackLayout TransportButtons = new() { Spacing = 6 };
    /// <summary>
    /// Left-hand start column; its rows are added by the panels' code, so only spacing is set here.
    /// </summary>
    private readonly VerticalStackLayout SecStart = new() { Spacing = 6 };
    /// <summary>
    /// Starts hidden, so the cycle buttons it will hold stay out of view unless code shows it.
    /// </summary>
    private readonly HorizontalStackLayout LegacyCycleButtons = new() { IsVisible = false };

    // XAML の部品に後半の見た目を付ける（InitializeComponent の後に一度）
    private void InitPart2Views()
    {
        // The scene lists get tighter spacing (4) than their selected-item boxes (6).
        ScenesList.Spacing = 4;
        ScenesSelected.Spacing = 6;
        ScenesZipList.Spacing = 4;
        ScenesZipSelected.Spacing = 6;
        // Only the zip selection box starts hidden; the plain selection box keeps whatever
        // visibility the XAML gives it.
        ScenesZipSelected.IsVisible = false;
        ScenesStatus.FontSize = 12;
        // The close button, and the show and redo buttons below, start hidden and get automation
        // ids so UI walks can find them once code reveals them.
        LiveCameraCloseButton.Text = "×";
        LiveCameraCloseButton.IsVisible = false;
        LiveCameraCloseButton.AutomationId = "live_camera_close";
        LiveCameraShowButton.IsVisible = false;
        LiveCameraShowButton.AutomationId = "live_camera_show";
        LivePrepRedoButton.IsVisible = false;
        LivePrepRedoButton.AutomationId = "live_prep_redo";
        LivePanelRedoButton.IsVisible = false;
        LivePanelRedoButton.AutomationId = "live_panel_redo";
        StreamBox.Spacing = 6;
        StreamBox.IsVisible = false;
        StreamSettingsBox.Spacing = 6;
        StreamSettingsBox.IsVisible = false;
        StreamConfirmBox.Spacing = 6;
        StreamConfirmBox.IsVisible = false;
        // IsPassword masks the stream key as it is typed.
        StreamKeyEntry.IsPassword = true;
        StreamKeyEntry.AutomationId = "stream_key";
        StreamTopLabel.FontSize = 14;
        StreamTopLabel.IsVisible = false;
        StreamMicButton.AutomationId = "stream_mic";
        StreamSettingsButton.AutomationId = "stream_settings";
        StreamVoiceNoneButton.AutomationId = "stream_voice_none";
        StreamVoiceLowButton.AutomationId = "stream_voice_low";
        StreamVoiceHighButton.AutomationId = "stream_voice_high";
        ExportAspectButton.AutomationId = "export_aspect";
        ExportLengthButton.AutomationId = "export_length";
        ExportAudioButton.AutomationId = "export_audio";
        ExportWatermarkButton.AutomationId = "export_watermark";
        ExportBackgroundButton.AutomationId = "export_background";
        ExportThumbnailButton.AutomationId = "export_thumbnail";
        ExportStillButton.AutomationId = "export_still";
        ExportSubscribeButton.AutomationId = "export_subscribe";
        // The subscribe button is the only export button that starts hidden.
        ExportSubscribeButton.IsVisible = false;
        ExportEstimateLabel.FontSize = 12;
        EditUndoButton.AutomationId = "edit_undo";
        EditRedoButton.AutomationId = "edit_redo";
        // 編集の区画を開く・閉じるボタンと、曲のテンポの列
        EditButton.Clicked += OnOpenEditClicked;
        // The back button is built here rather than in XAML, so the edit panel's Back exists only
        // after this method runs.
        var editBack = new Button { Text = NorroRia.Localization.Str.Common_Back, AutomationId = "edit_back" };
        editBack.Clicked += OnEditBackClicked;
        // Index 0 puts Back above every child the XAML gave the panel.
        EditPanel.Children.Insert(0, editBack);
        // The index is read after Back is inserted, so the tempo row lands directly under
        // EditTitle. If EditTitle were not a child, IndexOf would return -1 and the row would go
        // to the very top, above Back.
        EditPanel.Children.Insert(EditPanel.Children.IndexOf(EditTitle) + 1, EditSongTempo);
        FloorPlanPanel.Spacing = 6;
        // The floor-plan panel, turn row, and door and window chips all start hidden; the plan
        // code shows them when needed.
        FloorPlanPanel.IsVisible = false;
        SetNormalPanel.Spacing = 6;
        FloorPlanStatus.FontSize = 12;
        PlanTurnRow.Spacing = 6;
        PlanTurnRow.IsVisible = false;
        PlanModeChips.AutomationId = "plan_mode";
        PlanPickChips.AutomationId = "plan_pick";
        RoomWidthChips.AutomationId = "plan_room_w";
        RoomDepthChips.AutomationId = "plan_room_d";
        DoorHingeChips.AutomationId = "plan_door_hinge";
        DoorHingeChips.IsVisible = false;
        DoorSwingChips.AutomationId = "plan_door_swing";
        DoorSwingChips.IsVisible = false;
        WindowSillChips.AutomationId = "plan_window_sill";
        WindowSillChips.IsVisible = false;
        // Transport and cycle buttons only get automation ids here; their look comes from the
        // XAML.
        StopButton.AutomationId = "stop";
        RewindButton.AutomationId = "rewind";
        RailOpenButton.AutomationId = "rail_open";
        SceneCycleButton.AutomationId = "scene_cycle";
        SetCycleButton.AutomationId = "set_cycle";
        GarmentModeButton.AutomationId = "garment_mode";
        // 頁のタブのボタン全部（セットを組む画面が隠し、確かめが読む）
        _tabButtons = [TabSceneButton, TabExportButton, TabLookButton, TabSetButton, TabCameraButton, TabMoveButton, TabVoiceButton,
            TabSongButton, TabShareButton, .. TailorTabButtons];
        // Floor-plan setup runs last, after the plan panel, rows and chips above already have
        // their spacing, ids and starting visibility.
        InitFloorPlan();
    }
}
