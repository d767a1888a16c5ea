/*
 * The developer tab of the clothing design page. It shows the status and convergence lines and
 * holds the admin and debugging handlers: body choice and loading, torso extraction and the
 * cross-section comparison, step-by-step panel builds and projections, the debug markers, the
 * drape and mesh reset, the held inner layer, the PBR base colour pick, and camera steps. The tab
 * button is marked through DevUi in BuildUi, so the tab shows only while the developer UI is on.
 */
using Microsoft.Maui.Controls;
using NorroRia.Rbfx;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    private View BuildDevTab()
    {
        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Add(StatusLabel);
        stack.Add(ConvergenceStatusLabel);

        // 人体
        var bodyRow = new HorizontalStackLayout { Spacing = 6 };
        bodyRow.Add(SmallButton("◀", "cloth_dev_body_prev", OnBodyPrevClicked));
        bodyRow.Add(BodyNameLabel);
        bodyRow.Add(SmallButton("▶", "cloth_dev_body_next", OnBodyNextClicked));
        bodyRow.Add(new Label { Text = "身長(cm)", FontSize = 11, VerticalOptions = LayoutOptions.Center });
        bodyRow.Add(BodyHeightEntry);
        stack.Add(bodyRow);
        stack.Add(Btn("人体を読む（第三者ユーザー）", "cloth_dev_load_body", OnLoadBodyClicked));
        stack.Add(Btn("人体を読む（管理者）", "cloth_dev_load_body_admin", OnLoadBodyAdminClicked));
        stack.Add(Btn("管理者: 基本トルソを保存", "cloth_dev_extract_torso", OnExtractTorsoClicked));
        stack.Add(Btn("断面を比べる", "cloth_dev_compare_sections", OnCompareCrossSectionsClicked));

        // 型紙と身頃
        stack.Add(GeneratePatternButton);
        stack.Add(Btn("前身頃を作る", "cloth_dev_build_front", OnBuildFrontClicked));
        stack.Add(Btn("後身頃を作る", "cloth_dev_build_back", OnBuildBackClicked));
        stack.Add(Btn("袖を作る", "cloth_dev_build_sleeve", OnBuildSleeveClicked));
        stack.Add(Btn("前身頃を投影", "cloth_dev_project_front", OnProjectFrontClicked));
        stack.Add(Btn("後身頃を投影", "cloth_dev_project_back", OnProjectBackClicked));
        stack.Add(Btn("按分点表示", "cloth_dev_division_points", OnToggleDivisionPointsClicked));
        stack.Add(Btn("拡張凸断面表示", "cloth_dev_clearance_sections", OnToggleClearanceSectionsClicked));

        // ドレープ
        stack.Add(Btn("ドレープ", "cloth_dev_drape", OnDrapeGarmentClicked));
        stack.Add(Btn("メッシュを戻す", "cloth_dev_reset_mesh", OnResetMeshClicked));
        stack.Add(Btn("前の脇を色分け", "cloth_dev_tint_front_sides", OnTintFrontSidesClicked));
        stack.Add(Btn("重ね着（いまの形を内側に）", "cloth_dev_wear_over", OnWearOverClicked));
        stack.Add(Btn("PBR の色の画像を選ぶ", "cloth_dev_pbr_base_color", OnSelectPbrBaseColorClicked));

        // カメラ
        var cameraRow = new HorizontalStackLayout { Spacing = 4 };
        cameraRow.Add(SmallButton("←", "cloth_dev_orbit_left", OnOrbitLeftClicked));
        cameraRow.Add(SmallButton("→", "cloth_dev_orbit_right", OnOrbitRightClicked));
        cameraRow.Add(SmallButton("↑", "cloth_dev_orbit_up", OnOrbitUpClicked));
        cameraRow.Add(SmallButton("↓", "cloth_dev_orbit_down", OnOrbitDownClicked));
        cameraRow.Add(SmallButton("＋", "cloth_dev_zoom_in", OnZoomInClicked));
        cameraRow.Add(SmallButton("−", "cloth_dev_zoom_out", OnZoomOutClicked));
        stack.Add(cameraRow);
        return stack;
    }
}
