/*
 * Code-behind for the pose screen: the constructor builds the XAML layout, whose pickers'
 * selection changes and three buttons' clicks are bound to the handlers below.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Text.Json;

namespace NorroRia.Pages;

/// <summary>
/// MediaPipe Pose Landmarker で姿勢検出を行う機能ページ。
/// ソース切替、ポーズモデル選択、オーバーレイ ON/OFF、保存の操作部を持つ。
/// </summary>
public partial class PoseDetectionPage : ContentPage
{
	public PoseDetectionPage()
	{
		// Creates the named controls declared in the XAML, such as SourcePicker and SaveButton, so
		// they exist only after this call.
		InitializeComponent();
	}

	private void OnRunPoseDetectionClicked(object sender, EventArgs e)
	{
	}

	private void OnSourcePickerChanged(object sender, EventArgs e)
	{
	}

	private void OnStopCameraClicked(object sender, EventArgs e)
	{
	}

	private void OnSaveClicked(object sender, EventArgs e)
	{
	}

	private void OnPoseModelPickerChanged(object sender, EventArgs e)
	{
	}
}
